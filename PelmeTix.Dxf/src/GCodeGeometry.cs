/*
 * Offsets a closed loop of line and arc segments by a signed distance, where a positive distance
 * is to the left of travel. Offset shifts each segment with OffsetSegment, then joins neighbouring
 * pieces: an arc around the original vertex on the outer side of a turn, otherwise a trim at the
 * nearest crossing found by Intersect, or a straight bridge. The result is rejected with null if a
 * piece inverts, the pieces fail to chain end to start, or the path comes too close to the source.
 * OffsetByPolygon is a separate route that flattens the loop, offsets it as a polygon and returns
 * only lines.
 */
using PelmeTix.Geometry;

namespace PelmeTix.Dxf;

internal static class GCodeGeometry
{
    const double Eps = 1e-9;

    /// <summary>
    /// Unit direction of travel at the start or end. For an arc, the derivative of (cos, sin) is
    /// flipped by the sweep sign so that clockwise arcs point forward. A line under Eps long falls
    /// back to +X, so the code never divides by zero.
    /// </summary>
    public static Point2D Tangent(CurveSegment s, bool atEnd)
    {
        if (s is ArcSegment a)
        {
            double ang = atEnd ? a.EndAngle : a.StartAngle;
            double sgn = double.Sign(a.SweepAngle);
            return new Point2D(-Math.Sin(ang) * sgn, Math.Cos(ang) * sgn);
        }

        var d = s.End - s.Start;
        double len = d.Length;
        return len < Eps ? new Point2D(1, 0) : d * (1.0 / len);
    }

    /// <summary>
    /// Rotates a vector 90° counter-clockwise, giving the left normal of a tangent.
    /// </summary>
    public static Point2D Left(Point2D t) => new(-t.Y, t.X);

    /// <summary>
    /// Signed angle from a to b, from atan2 of their cross and dot products. A positive value is a
    /// left turn: +X to +Y gives π/2.
    /// </summary>
    public static double Turn(Point2D a, Point2D b)
        => Math.Atan2(a.X * b.Y - a.Y * b.X, a.X * b.X + a.Y * b.Y);

    /// <summary>
    /// Piece of s between the distances d0 and d1, clamped to the segment. A zero-length segment
    /// comes back whole. On a length-8 arc, d0 = 2 and d1 = 6 keep the middle half of the sweep.
    /// </summary>
    public static CurveSegment Sub(CurveSegment s, double d0, double d1)
    {
        double len = s.Length;
        double t0 = len > 0 ? double.Clamp(d0 / len, 0.0, 1.0) : 0.0;
        double t1 = len > 0 ? double.Clamp(d1 / len, 0.0, 1.0) : 1.0;
        if (s is ArcSegment a)
            return new ArcSegment(a.Center, a.Radius, a.StartAngle + a.SweepAngle * t0, a.SweepAngle * (t1 - t0));

        var p0 = s.Start;
        var dv = s.End - p0;
        return new LineSegment(p0 + dv * t0, p0 + dv * t1);
    }

    public static Point2D PointAt(CurveSegment s, double d)
    {
        double len = s.Length;
        double t = len > 0 ? double.Clamp(d / len, 0.0, 1.0) : 0.0;
        if (s is ArcSegment a)
            return a.PointAt(a.StartAngle + a.SweepAngle * t);

        return s.Start + (s.End - s.Start) * t;
    }

    /// <summary>
    /// A counter-clockwise arc has its centre on its left, so the radius shrinks. With radius 10
    /// and left 2, a positive sweep gives 8 and a clockwise arc gives 12. A radius of 1e-6 or less
    /// returns null, which Offset treats as a dropped segment.
    /// </summary>
    public static CurveSegment OffsetSegment(CurveSegment s, double left)
    {
        if (s is ArcSegment a)
        {
            double r = a.Radius - left * double.Sign(a.SweepAngle);
            return r <= 1e-6 ? null : new ArcSegment(a.Center, r, a.StartAngle, a.SweepAngle);
        }

        var n = Left(Tangent(s, false)) * left;
        return new LineSegment(s.Start + n, s.End + n);
    }

    /// <summary>
    /// Start and End give, for each input index, where its piece begins and ends along the returned
    /// path. A dropped segment has equal values.
    /// </summary>
    public static (List<CurveSegment> Geometry, double[] Start, double[] End)? Offset(
        IReadOnlyList<CurveSegment> segs, double left)
    {
        int n = segs.Count;
        if (n == 0)
            return null;

        if (n == 1)
        {
            var o = OffsetSegment(segs[0], left);
            return o is null ? null : ([o], new double[1], [o.Length]);
        }

        var off = new CurveSegment[n];
        for (int i = 0; i < n; i++)
            off[i] = OffsetSegment(segs[i], left);

        // Lists the indices that still have an offset piece. Corners are joined between
        // consecutive survivors, wrapping from the last to the first.
        var v = Enumerable.Range(0, n).Where(i => off[i] is not null).ToList();
        if (v.Count == 0)
            return null;

        var joint = new List<CurveSegment>[n];
        for (int k = 0; k < v.Count; k++)
        {
            int p = v[k];
            int q = v[(k + 1) % v.Count];
            if (v.Count == 1)
                break;

            var e1 = off[p];
            var e2 = off[q];
            var x = e1.End;
            var sx = e2.Start;
            var s = segs[p].End;
            double turn = Turn(Tangent(segs[p], true), Tangent(segs[q], false));
            // The pieces already meet, as at a tangent joint, so nothing is added.
            if ((x - sx).Length < 1e-7)
                continue;

            // A negative product of left and turn puts the offset on the outer side of the corner,
            // where the pieces leave a gap; for example left 2 with turn -π/2. The gap is filled
            // by an arc of radius |left| around the original vertex s, from x through the turn
            // angle. This applies only when q directly follows p, because across a dropped segment
            // s is not the shared vertex.
            if (left * turn < 0 && q == (p + 1) % n)
            {
                double r = double.Abs(left);
                double a0 = Math.Atan2(x.Y - s.Y, x.X - s.X);
                joint[p] = [new ArcSegment(s, r, a0, turn)];
                continue;
            }

            // Here the pieces overlap, so both are cut back to the crossing nearest the original
            // vertex. If no crossing lies within both pieces, a straight line bridges the gap.
            var ix = Intersect(e1, e2, s);
            if (ix is { } pt)
            {
                off[p] = TrimEnd(e1, pt);
                off[q] = TrimStart(off[q], pt);
            }
            else
            {
                joint[p] = [new LineSegment(x, sx)];
            }
        }

        for (int i = 0; i < n; i++)
        {
            if (off[i] is not { } seg)
                continue;

            // Trimming can shrink a piece to nothing, so it is dropped.
            if (seg.Length < 1e-7)
            {
                off[i] = null;
                continue;
            }

            // A line piece whose direction points against its source line was trimmed past itself,
            // so the whole offset is rejected.
            if (seg is LineSegment && segs[i] is LineSegment)
            {
                var fd = segs[i].End - segs[i].Start;
                var od = seg.End - seg.Start;
                if (fd.X * od.X + fd.Y * od.Y <= 0)
                    return null;
            }
        }

        var path = new List<CurveSegment>();
        var startP = new double[n];
        var endP = new double[n];
        double pos = 0;
        // Lays the pieces and joints end to end. The joint after segment i is counted after
        // endP[i], so it falls outside that segment's span.
        for (int i = 0; i < n; i++)
        {
            startP[i] = pos;
            if (off[i] is { } x)
            {
                path.Add(x);
                pos += x.Length;
            }

            endP[i] = pos;
            var jn = joint[i];
            if (jn is not null)
                foreach (var c in jn)
                {
                    path.Add(c);
                    pos += c.Length;
                }
        }

        // Each element must end within 1e-4 of the next one's start, last to first included, or
        // the loop is open.
        for (int idx = 0; idx < path.Count; idx++)
        {
            var next = path[(idx + 1) % path.Count];
            if ((path[idx].End - next.Start).Length > 1e-4)
            {
                return null;
            }
        }

        if (!KeepsDistance(segs, path, double.Abs(left)))
        {
            return null;
        }

        return (path, startP, endP);
    }

    /// <summary>
    /// Probes each path segment at its start, midpoint and end, and fails if a probe lies nearer
    /// the source than distance minus 2e-3. Probes outside the source bounds grown by distance are
    /// skipped, because they are already at least that far away.
    /// </summary>
    static bool KeepsDistance(IReadOnlyList<CurveSegment> original, List<CurveSegment> path, double distance)
    {
        var inner = new Contour(original, isClosed: true);
        var (xMin, yMin, xMax, yMax) = inner.Bounds;
        double probeDistance = distance - 2e-3;
        foreach (var segment in path)
        {
            for (int sample = 0; sample < 3; sample++)
            {
                var point = PointAt(segment, segment.Length * sample / 2.0);
                if (point.X < xMin - distance || point.X > xMax + distance || point.Y < yMin - distance || point.Y > yMax + distance)
                {
                    continue;
                }

                if (inner.Nearest(point).Distance < probeDistance)
                {
                    return false;
                }
            }
        }

        return true;
    }

    static CurveSegment TrimEnd(CurveSegment s, Point2D x)
    {
        if (s is ArcSegment a)
            return new ArcSegment(a.Center, a.Radius, a.StartAngle, a.SweepAngle * ArcParam(a, x));

        return new LineSegment(s.Start, x);
    }

    static CurveSegment TrimStart(CurveSegment s, Point2D x)
    {
        if (s is ArcSegment a)
        {
            double t = ArcParam(a, x);
            return new ArcSegment(a.Center, a.Radius, a.StartAngle + a.SweepAngle * t, a.SweepAngle * (1 - t));
        }

        return new LineSegment(x, s.End);
    }

    /// <summary>
    /// Returns the fraction of the sweep at which x's angle lies, measured in the sweep direction
    /// and wrapped to [0, 2π). An angle just before the start would wrap to nearly 2π, so within
    /// 1e-7 it becomes a tiny negative value instead. For sweep π/2 and u = 2π - 1e-8 the result is
    /// about -6.4e-9, which Intersect's -1e-6 tolerance accepts.
    /// </summary>
    static double ArcParam(ArcSegment a, Point2D x)
    {
        double u = (Math.Atan2(x.Y - a.Center.Y, x.X - a.Center.X) - a.StartAngle) *
                   double.Sign(a.SweepAngle);
        u %= Math.Tau;
        if (u < 0)
            u += Math.Tau;

        double param = u / double.Abs(a.SweepAngle);
        if (param > 1 && Math.Tau - u < 1e-7)
            param = -(Math.Tau - u) / double.Abs(a.SweepAngle);

        return param;
    }

    /// <summary>
    /// For a line, projects x onto the direction and divides by the squared length, giving 0 at the
    /// start and 1 at the end.
    /// </summary>
    static double Param(CurveSegment s, Point2D x)
    {
        if (s is ArcSegment a)
            return ArcParam(a, x);

        var d = s.End - s.Start;
        double l2 = d.X * d.X + d.Y * d.Y;
        return l2 < Eps ? 0 : ((x.X - s.Start.X) * d.X + (x.Y - s.Start.Y) * d.Y) / l2;
    }

    /// <summary>
    /// Keeps the candidates that lie within both pieces, with a small tolerance, and returns the
    /// one closest to v, or null.
    /// </summary>
    static Point2D? Intersect(CurveSegment e1, CurveSegment e2, Point2D v)
    {
        Point2D? best = null;
        double bestDist = double.MaxValue;
        foreach (var p in Candidates(e1, e2))
        {
            double t1 = Param(e1, p);
            double t2 = Param(e2, p);
            if (t1 < -1e-6 || t1 > 1.000001 || t2 < -1e-6 || t2 > 1.000001)
                continue;

            double d = (p - v).Length;
            if (d < bestDist)
            {
                bestDist = d;
                best = p;
            }
        }

        return best;
    }

    /// <summary>
    /// Crossings of the full lines or circles; Intersect filters them to the pieces. Parallel lines
    /// yield nothing.
    /// </summary>
    static IEnumerable<Point2D> Candidates(CurveSegment e1, CurveSegment e2)
    {
        if (e1 is LineSegment && e2 is LineSegment)
        {
            var o1 = e1.Start;
            var d1 = e1.End - e1.Start;
            var o2 = e2.Start;
            var d2 = e2.End - e2.Start;
            double det = d1.X * d2.Y - d1.Y * d2.X;
            if (double.Abs(det) < 1e-14)
                yield break;

            double t = ((o2.X - o1.X) * d2.Y - (o2.Y - o1.Y) * d2.X) / det;
            yield return o1 + d1 * t;
            yield break;
        }

        if (e1 is ArcSegment a1 && e2 is ArcSegment a2)
        {
            foreach (var p in CircleCircle(a1.Center, a1.Radius, a2.Center, a2.Radius))
                yield return p;
            yield break;
        }

        var line = e1 as LineSegment ?? (LineSegment)e2;
        var arc = e1 as ArcSegment ?? (ArcSegment)e2;
        foreach (var p in LineCircle(line.Start, line.End, arc.Center, arc.Radius))
            yield return p;
    }

    /// <summary>
    /// Solves |a + t(b - a) - c|² = r² as A t² + B t + cc = 0. A slightly negative discriminant,
    /// within Eps scaled by A r², counts as a touch and yields one point.
    /// </summary>
    static IEnumerable<Point2D> LineCircle(Point2D a, Point2D b, Point2D c, double r)
    {
        var d = b - a;
        var f = a - c;
        double A = d.X * d.X + d.Y * d.Y;
        if (A < Eps)
            yield break;

        double B = 2 * (f.X * d.X + f.Y * d.Y);
        double cc = f.X * f.X + f.Y * f.Y - r * r;
        double disc = B * B - 4 * A * cc;
        if (disc < 0)
        {
            if (disc > -Eps * double.Max(1, A * r * r))
                disc = 0;
            else
                yield break;
        }

        double sq = Math.Sqrt(disc);
        yield return a + d * ((-B - sq) / (2 * A));
        if (sq > 0)
            yield return a + d * ((-B + sq) / (2 * A));
    }

    /// <summary>
    /// Concentric, separate or nested circles yield nothing. a is the distance from c1 to the chord
    /// midpoint m, and h is half the chord. For centres (0,0) and (8,0), both with radius 5: a = 4
    /// and h = 3, giving (4,3) and (4,-3).
    /// </summary>
    static IEnumerable<Point2D> CircleCircle(Point2D c1, double r1, Point2D c2, double r2)
    {
        var d = c2 - c1;
        double dist = d.Length;
        if (dist < Eps || dist > r1 + r2 + Eps || dist < double.Abs(r1 - r2) - Eps)
            yield break;

        double a = (r1 * r1 - r2 * r2 + dist * dist) / (2 * dist);
        double h2 = r1 * r1 - a * a;
        double h = h2 > 0 ? Math.Sqrt(h2) : 0;
        var m = c1 + d * (a / dist);
        var perp = new Point2D(-d.Y / dist, d.X / dist);
        yield return m + perp * h;
        if (h > 0)
            yield return m - perp * h;
    }

    public static List<CurveSegment> OffsetByPolygon(IReadOnlyList<CurveSegment> segs, double left, Point2D near)
    {
        var contour = new Contour(segs, isClosed: true);
        bool counterClockwise = contour.IsCounterClockwise;
        // The left of a counter-clockwise loop is its inside, so a negative left grows it; a
        // clockwise loop flips this.
        bool outward = counterClockwise ? left < 0 : left > 0;

        var polygon = Polygon.TryCreate(contour.Flatten(2e-3).Select(p => Point2D.FromMillimeters(p.X, p.Y)));
        if (polygon is null)
        {
            return null;
        }

        long distance = GeoUnits.ToInternal(double.Abs(left)) * (outward ? 1 : -1);
        // Offsets a counter-clockwise copy and keeps the largest of the first rings of the
        // resulting shapes.
        var grown = PolygonOps.Offset(new Shape(polygon.WithCounterClockwiseOrientation()), distance, arcTolerance: 10)
            .Select(s => s.Rings.First()).OrderByDescending(r => r.Area).FirstOrDefault();
        if (grown is null || grown.Count < 3)
        {
            return null;
        }

        var grownMm = new List<Point2D>(grown.Count);
        foreach (var p in grown.Points)
        {
            grownMm.Add(new Point2D(GeoUnits.ToMillimeters(p.X), GeoUnits.ToMillimeters(p.Y)));
        }

        // Restores the source direction of travel.
        if (grown.IsCounterClockwise != counterClockwise)
        {
            grownMm.Reverse();
        }

        // Rotates the loop so that it starts at the vertex closest to near.
        int start = 0;
        double bestDistance = double.MaxValue;
        for (int i = 0; i < grownMm.Count; i++)
        {
            double d = (grownMm[i] - near).Length;
            if (d < bestDistance)
            {
                bestDistance = d;
                start = i;
            }
        }

        var path = new List<CurveSegment>(grownMm.Count);
        // The last edge wraps to the start vertex and closes the loop; repeated vertices are
        // skipped.
        for (int i = 0; i < grownMm.Count; i++)
        {
            var a = grownMm[(start + i) % grownMm.Count];
            var b = grownMm[(start + i + 1) % grownMm.Count];
            if ((b - a).Length <= Eps)
            {
                continue;
            }

            path.Add(new LineSegment(a, b));
        }

        return path.Count > 0 ? path : null;
    }
}
