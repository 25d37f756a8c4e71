/*
 * These helpers compute the geometry behind sketch snapping: closest points, circumcenters,
 * tangent arcs, and intersections between lines, circles and arcs. Intersections first gets
 * candidate points from RawIntersections, which treats arcs as full circles through CircleOf. It
 * then keeps only the points that OnEntity places on both entities. LineLine, LineCircle and
 * CircleCircle are public and also serve as the raw solvers. Several tolerances scale with entity
 * size, so tests behave alike across drawing units.
 */
using System;
using System.Collections.Generic;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

/// <summary>Small analytic snapping and intersection helpers for the sketch editor.</summary>
public static class SketchMath
{
    public static Point2D Polar(Point2D center, double radius, double angle)
    {
        var (s, c) = Math.SinCos(angle);
        return new Point2D(center.X + radius * c, center.Y + radius * s);
    }

    public static double NormalizeAngle(double a)
    {
        // C# % keeps the dividend's sign, so negative input stays negative and gets Tau added,
        // giving a result in [0, Tau); for example -π/2 becomes 3π/2.
        a %= Math.Tau;
        return a < 0 ? a + Math.Tau : a;
    }

    public static double DistanceToSegment(Point2D p, Point2D a, Point2D b)
        => (p - ClosestOnSegment(p, a, b)).Length;

    public static Point2D ClosestOnSegment(Point2D p, Point2D a, Point2D b)
    {
        var ab = b - a;
        double len2 = ab.X * ab.X + ab.Y * ab.Y;
        // A zero-length segment has no direction to project onto, so its single point is the
        // answer.
        if (len2 < 1e-24) return a;
        // The projection parameter is clamped to the segment; for a=(0,0), b=(10,0), p=(15,3),
        // t=1.5 is clamped to 1 and b is returned.
        double t = Math.Clamp(((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / len2, 0, 1);
        return a + ab * t;
    }

    public static Point2D? Circumcenter(Point2D a, Point2D b, Point2D c)
    {
        // d is twice the cross product of the triangle's edges and is zero for collinear points.
        // The threshold uses the squared side length, so the collinearity test does not depend on
        // drawing units, and collinear or coincident points give null.
        double d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        double scale = Math.Max(1, Math.Max((b - a).Length, (c - a).Length));
        if (Math.Abs(d) < 1e-9 * scale * scale) return null;
        double a2 = a.X * a.X + a.Y * a.Y, b2 = b.X * b.X + b.Y * b.Y, c2 = c.X * c.X + c.Y * c.Y;
        return new Point2D(
            (a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / d,
            (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / d);
    }

    /// <summary>Closest point on an entity to <paramref name="p"/> (lines, circles and arcs).</summary>
    public static Point2D? Nearest(SketchEntity e, Point2D p) => e switch
    {
        SketchLine l => ClosestOnSegment(p, l.A, l.B),
        SketchCircle c when (p - c.Center).Length > 1e-12
            => Polar(c.Center, c.Radius, Math.Atan2(p.Y - c.Center.Y, p.X - c.Center.X)),
        SketchArc a => a.Contains(Math.Atan2(p.Y - a.Center.Y, p.X - a.Center.X))
            ? Polar(a.Center, a.Radius, Math.Atan2(p.Y - a.Center.Y, p.X - a.Center.X))
            : (p - a.Start).Length < (p - a.End).Length ? a.Start : a.End,
        _ => null,
    };

    /// <summary>Every genuine intersection (within both entities).</summary>
    public static IEnumerable<Point2D> Intersections(SketchEntity a, SketchEntity b)
    {
        // LineLine and LineCircle already clip to segments, but arcs arrive here as whole circles,
        // so this filter is what drops points outside an arc's sweep.
        foreach (Point2D p in RawIntersections(a, b))
            if (OnEntity(a, p) && OnEntity(b, p)) yield return p;
    }

    private static IEnumerable<Point2D> RawIntersections(SketchEntity a, SketchEntity b)
    {
        // The case order matters: line-line comes first, then a line against a circle or arc in
        // either order, then two round entities. Any other pairing, such as text, falls through
        // and yields nothing.
        switch (a, b)
        {
            case (SketchLine a1, SketchLine b1):
                if (LineLine(a1.A, a1.B, b1.A, b1.B) is { } hit) yield return hit;
                yield break;

            case (SketchLine l, _) when CircleOf(b) is { } circleB:
                foreach (Point2D p in LineCircle(l.A, l.B, circleB.C, circleB.R)) yield return p;
                yield break;

            case (_, SketchLine l) when CircleOf(a) is { } circleA:
                foreach (Point2D p in LineCircle(l.A, l.B, circleA.C, circleA.R)) yield return p;
                yield break;

            case var _ when CircleOf(a) is { } first && CircleOf(b) is { } second:
                foreach (Point2D p in CircleCircle(first.C, first.R, second.C, second.R)) yield return p;
                yield break;
        }
    }

    /// <summary>
    /// An arc reduces to its full circle here; its angular limits are applied afterwards by
    /// OnEntity.
    /// </summary>
    private static (Point2D C, double R)? CircleOf(SketchEntity e) => e switch
    {
        SketchCircle c => (c.Center, c.Radius),
        SketchArc a => (a.Center, a.Radius),
        _ => null,
    };

    /// <summary>
    /// Raw points already lie on an arc's circle, so only the angle is checked. Lines use a
    /// tolerance relative to their length, and circles and every other entity accept the point.
    /// </summary>
    private static bool OnEntity(SketchEntity e, Point2D p) => e switch
    {
        SketchLine l => DistanceToSegment(p, l.A, l.B) < 1e-6 * Math.Max(1, l.Length),
        SketchArc a => a.Contains(Math.Atan2(p.Y - a.Center.Y, p.X - a.Center.X)),
        _ => true,
    };

    /// <summary>Segment–segment intersection (within both, including endpoints).</summary>
    public static Point2D? LineLine(Point2D a1, Point2D a2, Point2D b1, Point2D b2)
    {
        var d1 = a2 - a1;
        var d2 = b2 - b1;
        double den = d1.X * d2.Y - d1.Y * d2.X;
        // den is the cross product of the two directions; near zero means parallel or collinear
        // segments, and no point is reported even if they overlap.
        if (Math.Abs(den) < 1e-12 * Math.Max(1, d1.Length * d2.Length)) return null;
        var w = b1 - a1;
        // t runs along segment a and u along segment b. For (0,0)-(2,0) against (1,-1)-(1,1),
        // den=4 and t=u=0.5, giving (1,0). The 1e-9 slack lets touching endpoints count.
        double t = (w.X * d2.Y - w.Y * d2.X) / den;
        double u = (w.X * d1.Y - w.Y * d1.X) / den;
        if (t < -1e-9 || t > 1 + 1e-9 || u < -1e-9 || u > 1 + 1e-9) return null;
        return a1 + d1 * t;
    }

    /// <summary>Infinite-line intersection.</summary>
    public static Point2D? LineIntersection(Point2D a1, Point2D a2, Point2D b1, Point2D b2)
    {
        var d1 = a2 - a1;
        var d2 = b2 - b1;
        double den = d1.X * d2.Y - d1.Y * d2.X;
        // This is the same solve as LineLine without the range check, so the result may lie beyond
        // either segment.
        if (Math.Abs(den) < 1e-12 * Math.Max(1, d1.Length * d2.Length)) return null;
        var w = b1 - a1;
        double t = (w.X * d2.Y - w.Y * d2.X) / den;
        return a1 + d1 * t;
    }

    public static double DistanceToLine(Point2D p, Point2D a, Point2D b)
    {
        var d = b - a;
        double len = d.Length;
        // A degenerate line falls back to the distance to its point; otherwise the absolute cross
        // product divided by the length gives the perpendicular distance.
        if (len < 1e-12) return (p - a).Length;
        return Math.Abs(d.X * (p.Y - a.Y) - d.Y * (p.X - a.X)) / len;
    }

    /// <summary>
    /// Tangent arc from start to end with the given tangent direction at the start point.
    /// Null when degenerate; use the straight line then.
    /// </summary>
    public static SketchArc? TangentArc(Point2D start, Point2D tangent, Point2D end)
    {
        double tl = tangent.Length;
        if (tl < 1e-12) return null;
        var u = tangent * (1 / tl);
        var n = new Point2D(-u.Y, u.X); // normal at start
        var w = end - start;
        double wn = w.X * n.X + w.Y * n.Y;
        // An end point on the tangent line itself needs an infinite radius, so null is returned.
        if (Math.Abs(wn) < 1e-9 * Math.Max(1, w.Length)) return null;
        // The center lies on start + n·s and must be as far from end as from start, which gives s
        // = |w|²/(2·w·n). For start (0,0), tangent (1,0), end (1,1), s=1, the center is (0,1) and
        // the sweep runs from -π/2 through π/2 counterclockwise.
        double signedRadius = (w.X * w.X + w.Y * w.Y) / (2 * wn);
        var c = start + n * signedRadius;
        double r = Math.Abs(signedRadius);
        double a1 = Math.Atan2(start.Y - c.Y, start.X - c.X);
        double a2 = Math.Atan2(end.Y - c.Y, end.X - c.X);
        // A negative radius puts the center on the right, so the arc turns clockwise and is stored
        // counterclockwise from end to start.
        return signedRadius > 0
            ? new SketchArc(c, r, a1, NormalizeAngle(a2 - a1))
            : new SketchArc(c, r, a2, NormalizeAngle(a1 - a2));
    }

    /// <summary>All intersections of a segment with a circle, in parameter order.</summary>
    public static IEnumerable<Point2D> LineCircle(Point2D a, Point2D b, Point2D c, double r)
    {
        var d = b - a;
        var f = a - c;
        double A = d.X * d.X + d.Y * d.Y;
        double B = 2 * (f.X * d.X + f.Y * d.Y);
        double C = f.X * f.X + f.Y * f.Y - r * r;
        // A zero-length segment yields no points.
        if (A < 1e-24) yield break;
        double disc = B * B - 4 * A * C;
        if (disc < 0) yield break;
        double sq = Math.Sqrt(disc);
        // A near-zero discriminant is treated as one tangent point. Otherwise the two roots come
        // in increasing t, and only those on the segment, with slack, are kept.
        foreach (double t in disc < 1e-18 ? new double[] { -B / (2 * A) } : new double[] { (-B - sq) / (2 * A), (-B + sq) / (2 * A) })
            if (t >= -1e-9 && t <= 1 + 1e-9) yield return a + d * t;
    }

    public static IEnumerable<Point2D> CircleCircle(Point2D c1, double r1, Point2D c2, double r2)
    {
        var d = c2 - c1;
        double dist = d.Length;
        // Nothing is returned for concentric or identical circles, circles too far apart, or one
        // circle inside the other.
        if (dist < 1e-12 || dist > r1 + r2 + 1e-9 || dist < Math.Abs(r1 - r2) - 1e-9) yield break;
        double al = (r1 * r1 - r2 * r2 + dist * dist) / (2 * dist);
        // al is the distance from c1 to the chord's midpoint and h is the half-chord; Max guards
        // against small negatives allowed by the tolerance. For r1=r2=5 and centers 8 apart, al=4
        // and h=3.
        double h = Math.Sqrt(Math.Max(0, r1 * r1 - al * al));
        var mid = c1 + d * (al / dist);
        var perp = new Point2D(-d.Y / dist, d.X / dist);
        yield return mid + perp * h;
        // A near-zero h means the circles touch, so only one point is returned.
        if (h > 1e-9) yield return mid - perp * h;
    }
}
