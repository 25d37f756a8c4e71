using PelmeTix.Geometry;
using PelmeTix.Localization;

namespace PelmeTix.Dxf.Sketching;

/// <summary>
/// Editor operations on a sketch – fillets, chamfers, trim, and the copy/transform operations.
/// </summary>
public static class SketchOps
{
    /// <summary>Points within that count as “the same point” when hunting for the lines of a corner.</summary>
    public const double Tolerance = 1e-6;

    /// <summary>
    /// An axis-aligned rectangle as four lines, rounded when <paramref name="radius"/> is positive.
    ///
    /// Each rounded corner is <b>a real arc tangent to the two sides it joins</b>, exactly as
    /// <see cref="Fillet"/> makes them, and starting on its side's end so that corners chain into one
    /// outline. A rounded rectangle is therefore always one closed thing, never loose arcs and bits.
    /// </summary>
    public static IReadOnlyList<SketchEntity> Rectangle(Point2D corner, double width, double height, double radius = 0)
    {
        // Min and max make negative width or height work: the rectangle then extends left or down
        // from the corner, and the outline comes out the same either way.
        double x0 = Math.Min(corner.X, corner.X + width);
        double x1 = Math.Max(corner.X, corner.X + width);
        double y0 = Math.Min(corner.Y, corner.Y + height);
        double y1 = Math.Max(corner.Y, corner.Y + height);
        // The radius is clamped to half the shorter side, so two corner arcs can at most meet. For
        // a 10 × 4 rectangle asked for radius 5, r becomes 2 and the left and right sides shrink
        // to nothing.
        double r = Math.Clamp(radius, 0, Math.Min(x1 - x0, y1 - y0) / 2);
        // A radius that is zero, negative or clamped to almost nothing gives the plain four-line
        // outline.
        if (r < 1e-9)
        {
            Point2D bl = new(x0, y0), br = new(x1, y0), tr = new(x1, y1), tl = new(x0, y1);
            return [new SketchLine(bl, br), new SketchLine(br, tr), new SketchLine(tr, tl), new SketchLine(tl, bl)];
        }
        List<SketchEntity> lines = [];
        void Line(double ax, double ay, double bx, double by)
        {
            // A side shortened to zero length by the full radius is skipped, so no zero-length
            // line enters the sketch. With r at half both sides, only the four arcs remain.
            if (Math.Abs(ax - bx) + Math.Abs(ay - by) > 1e-9)
                lines.Add(new SketchLine(new Point2D(ax, ay), new Point2D(bx, by)));
        }
        // Going around, corner by corner.
        Line(x0 + r, y0, x1 - r, y0);                              // bottom
        // Each corner arc sweeps a quarter turn counter-clockwise from the end of the side before
        // it. The start angles -90°, 0°, 90° and 180° make each arc begin where the previous side
        // ends.
        lines.Add(new SketchArc(new Point2D(x1 - r, y0 + r), r, -Math.PI / 2, Math.PI / 2));
        Line(x1, y0 + r, x1, y1 - r);                              // right
        lines.Add(new SketchArc(new Point2D(x1 - r, y1 - r), r, 0, Math.PI / 2));
        Line(x1 - r, y1, x0 + r, y1);                              // top
        lines.Add(new SketchArc(new Point2D(x0 + r, y1 - r), r, Math.PI / 2, Math.PI / 2));
        Line(x0, y1 - r, x0, y0 + r);                              // left
        lines.Add(new SketchArc(new Point2D(x0 + r, y0 + r), r, Math.PI, Math.PI / 2));
        return lines;
    }

    /// <summary>
    /// A regular polygon inscribed in a circle of the given radius. The vertices are equally spaced (so the polygon
    /// is regular, not merely equilateral), and <paramref name="rotationDegrees"/> rotates the whole outline – 90° by default, putting a vertex
    /// straight up.
    /// </summary>
    public static IReadOnlyList<SketchEntity> Polygon(Point2D center, double radius, int sides, double rotationDegrees = 90)
    {
        // Fewer than three sides is no polygon, so the count is held between 3 and 360.
        sides = Math.Clamp(sides, 3, 360);
        List<Point2D> pts = [.. Enumerable.Range(0, sides).Select(i =>
            SketchMath.Polar(center, radius, (rotationDegrees + 360.0 * i / sides) * Math.PI / 180))];
        // The modulo closes the outline: the last line runs from the last vertex back to the
        // first.
        return [.. Enumerable.Range(0, sides).Select(i => (SketchEntity)new SketchLine(pts[i], pts[(i + 1) % sides]))];
    }

    /// <summary>
    /// The lines with an end at a corner, each with its far end. Only part-layer or filled lines count;
    /// <paramref name="within"/>, when given, limits the search to those ids.
    /// </summary>
    private static List<(SketchLine Line, Point2D Far)> LinesAt(Sketch sketch, Point2D corner, double tolerance,
        IReadOnlyCollection<Guid>? within = null)
    {
        List<(SketchLine Line, Point2D Far)> lines = [];
        foreach (SketchEntity entity in sketch.Entities)
        {
            if (entity is not SketchLine line) continue;
            // Only lines on the part layer, or filled ones, count as corner sides. Other lines can
            // meet at the same point without blocking a fillet or chamfer.
            if (line.Layer != SketchLayer.Cut && !line.Fill) continue;
            if (within is not null && !within.Contains(line.Id)) continue;
            // A line that has both ends at the corner is listed once, by its A end.
            if ((line.A - corner).Length <= tolerance) lines.Add((line, line.B));
            else if ((line.B - corner).Length <= tolerance) lines.Add((line, line.A));
        }
        return lines;
    }

    /// <summary>
    /// Rounds the corner where two lines meet with an arc of the given radius. The arc is tangent to both lines,
    /// and it is the whole connection – not a wedge overlapping it – so nothing is left at the corner.
    /// </summary>
    public static Sketch? Fillet(Sketch sketch, Point2D corner, double radius, double tolerance, out string? error,
        IReadOnlyCollection<Guid>? within = null)
        => CornerOperation(sketch, corner, tolerance, within, out error, (c, u1, u2, len1, len2, ctx) =>
        FilletGeometry(c, u1, u2, len1, len2, radius, ctx));

    /// <summary>
    /// Changes an existing arc's radius. When both neighboring lines meet at that arc, the corner is rebuilt at
    /// the new size through <see cref="Fillet"/>, so the lines stay trimmed and tangent; when there is no corner
    /// to speak of, only the arc changes.
    /// </summary>
    public static Sketch? ChangeArcRadius(Sketch sketch, SketchArc arc, double radius, out string? error)
    {
        error = null;
        if (!(radius > 0))
        {
            error = L.T("Poloměr zaoblení musí být kladný.");
            return null;
        }
        if (sketch.Entities.FirstOrDefault(e => e.Id == arc.Id) is not SketchArc original)
        {
            error = L.T("Oblouk v náčrtu není.");
            return null;
        }
        // The search tolerance grows with the arc, but it is never below 0.0001. For a radius of
        // 500 it is 0.0005.
        double tol = Math.Max(0.0001, original.Radius * SketchOps.Tolerance);
        var atStart = LinesAt(sketch, original.Start, tol, null);
        var atEnd = LinesAt(sketch, original.End, tol, null);
        // The corner is rebuilt only when exactly one line touches each end of the arc and those
        // lines differ. Anything else only resizes the arc in place.
        if (atStart.Count == 1 && atEnd.Count == 1 && atStart[0].Line.Id != atEnd[0].Line.Id)
        {
            var (first, firstFar) = atStart[0];
            var (second, secondFar) = atEnd[0];
            // Where the two lines would meet were there no arc at all. The neighbors are extended back to that
            // corner and the corner is filleted again, so it is exactly what a fillet makes of it.
            Point2D? corner = SketchMath.LineIntersection(firstFar, original.Start, secondFar, original.End);
            // Parallel neighbours have no meeting point. They fall through to the plain radius
            // change below.
            if (corner is { } c)
            {
                SketchLine To(SketchLine line, Point2D touch)
                    => ((line.A - touch).Length <= (line.B - touch).Length) ? line with { A = c } : line with { B = c };
                Sketch sharp = sketch.Remove(original.Id).Replace(To(first, original.Start)).Replace(To(second, original.End));
                // The fillet is limited to the two neighbours, so other lines that also pass
                // through the rebuilt corner do not make it ambiguous. If the new radius does not
                // fit, the null and its error are returned as they are.
                Sketch? rounded = Fillet(sharp, c, radius, tol, out error, [first.Id, second.Id]);
                if (rounded is not null)
                {
                    // The new arc keeps the original arc's identity and properties, with the new geometry.
                    SketchArc? fresh = rounded.Entities.OfType<SketchArc>().LastOrDefault(a =>
                        sharp.Entities.All(e => e.Id != a.Id));
                    if (fresh is not null)
                        rounded = rounded.Remove(fresh.Id).Add(original with
                        {
                            Center = fresh.Center, Radius = fresh.Radius,
                            StartAngle = fresh.StartAngle, SweepAngle = fresh.SweepAngle,
                        });
                }
                return rounded;
            }
        }
        // Only the radius changes here. The neighbouring lines are not trimmed or moved.
        return sketch.Replace(original with { Radius = radius });
    }

    /// <summary>Cuts the corner where two lines meet at the given distance back from it, joining the cuts with a new line.
    /// When both lines still reach the corner, trimming leaves exactly the chamfer there.</summary>
    public static Sketch? Chamfer(Sketch sketch, Point2D corner, double distance, double tolerance, out string? error,
        IReadOnlyCollection<Guid>? within = null)
        => CornerOperation(sketch, corner, tolerance, within, out error, (c, u1, u2, len1, len2, ctx) =>
        {
            // The negated test also rejects NaN.
            if (!(distance > 0)) { ctx.Error = L.T("Sražení musí být kladné."); return null; }
            // The 1e-9 slack lets a chamfer use the whole line. That line is then removed in
            // CornerOperation rather than left at zero length.
            if (distance > len1 + 1e-9 || distance > len2 + 1e-9) { ctx.Error = L.T("Sražení je delší než úsečka."); return null; }
            Point2D ta = c + u1 * distance, tb = c + u2 * distance;
            return ((Point2D Ta, Point2D Tb, SketchEntity Apex))(ta, tb, new SketchLine(ta, tb));
        });

    private sealed class CornerContext { public string? Error { get; set; } }

    /// <summary>
    /// The geometry of a corner: the point each line is trimmed to and the entity joining the two, or null with
    /// the reason left in the context when it cannot be made.
    /// </summary>
    private delegate (Point2D T1, Point2D T2, SketchEntity Apex)? CornerGeometry(
        Point2D corner, Point2D u1, Point2D u2, double len1, double len2, CornerContext ctx);

    /// <summary>
    /// Shared by the fillet and the chamfer: finds the two lines at the corner, lets the geometry build the joining
    /// entity, and trims the lines back to it (a line trimmed down to nothing goes).
    /// </summary>
    private static Sketch? CornerOperation(Sketch sketch, Point2D corner, double tolerance,
        IReadOnlyCollection<Guid>? within, out string? error, CornerGeometry geometry)
    {
        var lines = LinesAt(sketch, corner, tolerance, within);
        // Exactly two lines must meet. The two errors tell "too few" from "too many" apart.
        if (lines.Count != 2)
        {
            error = lines.Count < 2 ? L.T("V tomto bodě se nestýkají dvě úsečky.") : L.T("V bodě se stýká víc než dvě úsečky.");
            return null;
        }
        var (first, firstFar) = lines[0];
        var (second, secondFar) = lines[1];

        // Trim one line back to the new entity, on its end at the corner.
        Point2D apexOfCorner = (first.A - corner).Length <= tolerance ? first.A : first.B;
        SketchLine Trim(SketchLine line, Point2D newEnd) =>
            (line.A - apexOfCorner).Length <= (line.B - apexOfCorner).Length ? line with { A = newEnd } : line with { B = newEnd };

        Point2D d1 = firstFar - apexOfCorner, d2 = secondFar - apexOfCorner;
        double len1 = d1.Length, len2 = d2.Length;
        if (len1 < 1e-9 || len2 < 1e-9) { error = L.T("Nulová úsečka."); return null; }
        Point2D u1 = d1 * (1 / len1), u2 = d2 * (1 / len2);
        // The cross product of the unit directions is the sine of the corner angle. Near zero, the
        // lines are collinear or fold back on each other, and no fillet or chamfer exists.
        double cross = u1.X * u2.Y - u1.Y * u2.X;
        if (Math.Abs(cross) < 1e-9) { error = L.T("Úsečky leží v jedné přímce – není co zaoblit."); return null; }

        CornerContext ctx = new();
        (Point2D t1, Point2D t2, SketchEntity apex)? geo = geometry(apexOfCorner, u1, u2, len1, len2, ctx);
        if (geo is null) { error = ctx.Error; return null; }
        var (t1, t2, apex) = geo.Value;

        Sketch result = sketch;
        // A line whose trim point reaches its far end is removed rather than kept at zero length.
        result = (t1 - firstFar).Length < 1e-9 ? result.Remove(first.Id) : result.Replace(Trim(first, t1));
        result = (t2 - secondFar).Length < 1e-9 ? result.Remove(second.Id) : result.Replace(Trim(second, t2));
        error = null;
        // The new entity takes the first line's colour layer. When that is negative, it takes the
        // second line's.
        return result.Add(apex with { ColorLayer = first.ColorLayer >= 0 ? first.ColorLayer : second.ColorLayer });
    }

    private static (Point2D T1, Point2D T2, SketchEntity Apex)? FilletGeometry(
        Point2D apexOfCorner, Point2D u1, Point2D u2, double len1, double len2, double radius, CornerContext ctx)
    {
        if (!(radius > 0)) { ctx.Error = L.T("Poloměr zaoblení musí být kladný."); return null; }
        // The clamp keeps rounding error in the dot product from pushing Acos outside its domain,
        // which would give NaN.
        double angle = Math.Acos(Math.Clamp(u1.X * u2.X + u1.Y * u2.Y, -1.0, 1.0));
        // The trim distance is r / tan(θ/2). At a right angle, tan 45° = 1, so each line is cut
        // back by exactly the radius.
        double trim = radius / Math.Tan(angle / 2);            // how far back along each line from the corner
        // The largest radius that fits is the shorter line times tan(θ/2). That value is reported
        // in the error.
        if (trim > len1 + 1e-9 || trim > len2 + 1e-9) { ctx.Error = L.T("Poloměr je pro tento roh příliš velký (nejvýš {0:0.###}).", Math.Min(len1, len2) * Math.Tan(angle / 2)); return null; }
        Point2D t1 = apexOfCorner + u1 * trim, t2 = apexOfCorner + u2 * trim;

        Point2D bisector = u1 + u2;
        bisector *= 1 / bisector.Length;
        // The centre lies on the bisector at r / sin(θ/2) from the corner. At 90° this is r·√2,
        // which puts it r away from both lines.
        Point2D center = apexOfCorner + bisector * (radius / Math.Sin(angle / 2));
        double a1 = Math.Atan2(t1.Y - center.Y, t1.X - center.X);
        double a2 = Math.Atan2(t2.Y - center.Y, t2.X - center.X);
        double sweep = SketchMath.NormalizeAngle(a2 - a1);
        // The arc always takes the short way between the tangent points, at most half a turn. It
        // starts from whichever point makes the sweep positive.
        SketchArc arc = sweep <= Math.PI ? new SketchArc(center, radius, a1, sweep) : new SketchArc(center, radius, a2, 2 * Math.PI - sweep);
        return (t1, t2, arc);
    }

    /// <summary>
    /// Rounds every shared corner among the selected lines at once. A corner takes part only where exactly two of
    /// the selection's lines meet there – a corner where more than two lines come together is left alone, since
    /// rounding it is no longer a single well-defined operation. Returns how many corners were done and how many
    /// were skipped, so the caller can report the split.
    /// </summary>
    public static Sketch CornersOfSelection(Sketch sketch, IReadOnlyCollection<Guid> selection, double size,
        bool chamfer, out int done, out int skipped)
    {
        // Every endpoint one of the selected lines has, taken once – the same spot counts as one corner.
        List<Point2D> endpoints = [];
        // The endpoints come from the sketch before any corner is done. Each one is checked again
        // against the current sketch below, because earlier corners may already have trimmed lines
        // away from it.
        foreach (SketchLine line in sketch.Entities.OfType<SketchLine>().Where(l => selection.Contains(l.Id)))
            foreach (Point2D p in new[] { line.A, line.B })
                if (!endpoints.Any(q => (q - p).Length < SketchOps.Tolerance))
                    endpoints.Add(p);

        HashSet<Guid> members = [.. selection];
        done = skipped = 0;
        foreach (Point2D corner in endpoints)
        {
            // Corners with other than two selected lines are counted neither as done nor as
            // skipped.
            if (LinesAt(sketch, corner, SketchOps.Tolerance, members).Count != 2)
                continue;                               // nothing is here, or more than two meet here
            Sketch? next = chamfer
                ? Chamfer(sketch, corner, size, SketchOps.Tolerance, out _, members)
                : Fillet(sketch, corner, size, SketchOps.Tolerance, out _, members);
            if (next is null) skipped++;                // the size does not fit the corner
            else { sketch = next; done++; }
        }
        return sketch;
    }

    /// <summary>
    /// Cuts the line, circle or arc at the picked point away up to the nearest crossings with everything else
    /// in the sketch; with nothing left of it, the entity goes. The picked point must be where an entity is.
    /// </summary>
    public static Sketch Trim(Sketch sketch, Guid id, Point2D pick)
    {
        SketchEntity? e = sketch.Find(id);
        if (e is null) return sketch;
        // Crossings are taken with lines, circles and arcs only. Text and dimensions never cut.
        List<Point2D> hits = [.. sketch.Entities.Where(o => o.Id != id && o is SketchLine or SketchCircle or SketchArc)
            .SelectMany(o => SketchMath.Intersections(e, o))];
        if (e is SketchLine line)
        {
            Point2D d = line.B - line.A;
            double len2 = d.X * d.X + d.Y * d.Y;
            // A line of no length has nothing to keep, so it is removed outright.
            if (len2 < 1e-18) return sketch.Remove(id);
            // This is the parameter along the line: 0 at A and 1 at B. For a line from (0,0) to
            // (10,0), the point (4,3) gives 0.4.
            double Tp(Point2D p) => ((p.X - line.A.X) * d.X + (p.Y - line.A.Y) * d.Y) / len2;
            // Crossings at the very ends are dropped, and 0 and 1 are added, so consecutive cuts
            // bound each piece of the line.
            var cuts = hits.Select(Tp).Where(t => t > 1e-9 && t < 1 - 1e-9).Append(0d).Append(1d).Distinct().OrderBy(t => t).ToList();
            double tp = Math.Clamp(Tp(pick), 0, 1);
            int i = Math.Max(0, cuts.FindLastIndex(t => t <= tp));
            // This keeps i + 1 a valid index when the pick lies at or past the last cut.
            i = Math.Min(i, cuts.Count - 2);
            double t0 = cuts[i], t1 = cuts[i + 1];
            Sketch result = sketch.Remove(id);
            // The pieces outside the picked span survive. Only the layer carries over to them.
            if (t0 > 1e-9) result = result.Add(new SketchLine(line.A, line.A + d * t0) { Layer = line.Layer });
            if (t1 < 1 - 1e-9) result = result.Add(new SketchLine(line.A + d * t1, line.B) { Layer = line.Layer });
            return result;
        }
        if (e is SketchCircle c)
        {
            var angles = hits.Select(p => SketchMath.NormalizeAngle(Math.Atan2(p.Y - c.Center.Y, p.X - c.Center.X))).Distinct(new AngleComparer()).OrderBy(a => a).ToList();
            // A circle with fewer than two distinct crossings is removed whole. A single touch
            // cannot bound a piece to cut out.
            if (angles.Count < 2) return sketch.Remove(id);   // a tangent touch isn't a cut
            double ap = SketchMath.NormalizeAngle(Math.Atan2(pick.Y - c.Center.Y, pick.X - c.Center.X));
            int hi = angles.FindLastIndex(a => a <= ap);
            // A pick below the smallest crossing angle lies in the span that wraps past zero,
            // between the last crossing and the first.
            double from = hi < 0 ? angles[^1] : angles[hi];            // the cuts on either side of the pick …
            double to = hi < 0 ? angles[0] : angles[(hi + 1) % angles.Count];
            double sweep = SketchMath.NormalizeAngle(from - to);                // … and what remains runs from the later one round to the earlier
            // A remainder of next to no sweep means nothing is left, so the circle goes.
            if (sweep < 1e-12) return sketch.Remove(id);
            return sketch.Remove(id).Add(new SketchArc(c.Center, c.Radius, to, sweep) { Layer = c.Layer });
        }
        if (e is SketchArc a)
        {
            // Angles are measured from the arc's start, so a crossing is kept only when it lies
            // strictly inside the sweep.
            var cuts = hits.Select(p => SketchMath.NormalizeAngle(Math.Atan2(p.Y - a.Center.Y, p.X - a.Center.X) - a.StartAngle))
                .Where(t => t > 1e-9 && t < a.SweepAngle - 1e-9).Append(0d).Append(a.SweepAngle).Distinct().OrderBy(t => t).ToList();
            double tp = Math.Clamp(SketchMath.NormalizeAngle(Math.Atan2(pick.Y - a.Center.Y, pick.X - a.Center.X) - a.StartAngle), 0, a.SweepAngle);
            // This is the same span lookup as for a line, with the cut index held so that i + 1
            // exists.
            int i = Math.Min(Math.Max(0, cuts.FindLastIndex(t => t <= tp)), cuts.Count - 2);
            double t0 = cuts[i], t1 = cuts[i + 1];
            Sketch result = sketch.Remove(id);
            if (t0 > 1e-9) result = result.Add(new SketchArc(a.Center, a.Radius, a.StartAngle, t0) { Layer = a.Layer });      // the parts of it that remain
            if (t1 < a.SweepAngle - 1e-9) result = result.Add(new SketchArc(a.Center, a.Radius, a.StartAngle + t1, a.SweepAngle - t1) { Layer = a.Layer });
            return result;
        }
        return sketch.Remove(id);
    }

    /// <summary>
    /// Returns a copy of the entity with its points mapped through <paramref name="map"/>. Radii and text heights
    /// are multiplied by <paramref name="scale"/>; an arc takes its start angle from its mapped start point (the
    /// mapped end for a mirror, which reverses it); text turns by <paramref name="rotationRadians"/>, negated for a
    /// mirror. Other kinds of entity come back unchanged.
    /// </summary>
    public static SketchEntity Transform(SketchEntity e, Func<Point2D, Point2D> map, double scale, double rotationRadians, bool mirror)
    {
        switch (e)
        {
            case SketchLine l:
                return l with { A = map(l.A), B = map(l.B) };
            case SketchCircle c:
                // A line needs only its points mapped. A circle's radius also has to follow the
                // scale.
                return c with { Center = map(c.Center), Radius = c.Radius * scale };
            case SketchArc a:
            {
                Point2D newCenter = map(a.Center);
                // Mirroring flips the sweep's winding; recompute the start angle from the transformed start
                // point and let the sweep keep its magnitude.
                Point2D newStart = map(mirror ? a.End : a.Start);
                return a with
                {
                    Center = newCenter,
                    Radius = a.Radius * scale,
                    StartAngle = Math.Atan2(newStart.Y - newCenter.Y, newStart.X - newCenter.X),
                };
            }
            case SketchText t:
                return t with
                {
                    Position = map(t.Position),
                    Height = t.Height * scale,
                    RotationDegrees = t.RotationDegrees + rotationRadians * 180 / Math.PI * (mirror ? -1 : 1),
                };
            case SketchDimension d:
                // Dimension points are mapped, but nothing about a dimension is scaled.
                return d with { P1 = map(d.P1), P2 = map(d.P2), P3 = map(d.P3), Location = map(d.Location) };
            default:
                return e;
        }
    }

    /// <summary>
    /// Maps the selected entities through <paramref name="f"/>. With <paramref name="copy"/>, the originals stay and
    /// the mapped entities are added under new ids, with copies of the constraints lying wholly in the selection;
    /// references to anything outside the selection are dropped from the copies. A selected dimension that also
    /// measures something outside the selection is left out of a copy, and on a move only its label moves.
    /// Dimensions outside the selection that measure part of it follow it. With <paramref name="mirror"/>,
    /// references to the start and end of a selected arc swap, as the arc now runs the other way.
    /// </summary>
    private static Sketch Apply(Sketch sketch, IReadOnlyCollection<Guid> ids, bool copy,
        Func<SketchEntity, SketchEntity> f, bool mirror = false)
    {
        // A set passed in is used as it is; any other collection is copied into one for the
        // membership tests.
        ISet<Guid> set = ids as ISet<Guid> ?? ids.ToHashSet();
        Sketch result = sketch;
        Dictionary<Guid, Guid> map = [];
        foreach (SketchEntity e in sketch.Entities.Where(e => set.Contains(e.Id)))
            if (copy) map[e.Id] = Guid.NewGuid();                       // every old id gets its new one up front

        // A mirrored arc runs the other way round, so its start and end trade places.
        HashSet<Guid> flipped = mirror
            ? [.. sketch.Entities.Where(e => set.Contains(e.Id) && e is SketchArc).Select(e => e.Id)]
            : [];
        PointRole SlotKept(SketchPointRef r) => flipped.Contains(r.Entity) ? r.Role switch
        {
            PointRole.Start => PointRole.End,
            PointRole.End => PointRole.Start,
            _ => r.Role,
        } : r.Role;
        Guid Remap(Guid id) => map.TryGetValue(id, out Guid n) ? n : id;
        // A reference to a copied entity goes to its copy; on a copy, a reference to anything else is dropped.
        SketchPointRef? Point(SketchPointRef? r) => r is { } p
            ? (map.ContainsKey(p.Entity)
                ? new SketchPointRef(map[p.Entity], SlotKept(p))
                : copy ? null
                : flipped.Contains(p.Entity) ? new SketchPointRef(p.Entity, SlotKept(p)) : p)
            : null;

        foreach (SketchEntity e in sketch.Entities.Where(e => set.Contains(e.Id)).ToList())
        {
            SketchEntity moved = f(e);
            // Only dimensions tied to geometry need this check. Free dimensions move with the
            // rest.
            if (e is SketchDimension dim && Sketch.DimensionRefs(dim).Any())
            {
                // Some of the dimension's references stay behind: a copy leaves it out, a move keeps it in place
                // and shifts only its label.
                if (!Sketch.DimensionRefs(dim).All(set.Contains))
                {
                    // On a copy, this dimension is left out entirely.
                    if (!copy) result = result.Replace(dim with { Location = ((SketchDimension)moved).Location });
                    continue;
                }
            }
            if (copy)
            {
                moved = moved with { Id = map[e.Id] };
                if (moved is SketchDimension d)
                    moved = d with
                    {
                        Ref1 = Point(d.Ref1),
                        Ref2 = Point(d.Ref2),
                        Target = d.Target is { } t1 && map.ContainsKey(t1) ? Remap(t1) : null,
                        Target2 = d.Target2 is { } t2 && map.ContainsKey(t2) ? Remap(t2) : null,
                        Name = null,
                    };
                result = result.Add(moved);
            }
            else result = result.Replace(moved);
        }
        if (copy)
        {
            // A constraint is copied only when every entity it touches is copied. A half-copied
            // constraint would tie the copy to the original.
            foreach (SketchConstraint c in sketch.Constraints.Where(c => c.Entities().All(map.ContainsKey)))
                result = result.AddConstraint(c with
                {
                    Id = Guid.NewGuid(),
                    P1 = Point(c.P1),
                    P2 = Point(c.P2),
                    E1 = c.E1 is { } e1 ? Remap(e1) : null,
                    E2 = c.E2 is { } e2 ? Remap(e2) : null,
                });
            return result;
        }
        if (flipped.Count > 0)
        {
            // Constraints and dimensions on a mirrored arc follow its swapped ends.
            result = result with { Constraints = result.Constraints.ConvertAll(c => c with { P1 = Point(c.P1), P2 = Point(c.P2) }) };
            foreach (SketchDimension d in result.Entities.OfType<SketchDimension>().ToList())
                if (Sketch.DimensionRefs(d).Any(flipped.Contains))
                    result = result.Replace(d with { Ref1 = Point(d.Ref1), Ref2 = Point(d.Ref2) });
        }
        // Dimensions outside the selection that measure part of it follow it.
        foreach (SketchDimension outside in sketch.Entities.OfType<SketchDimension>())
            if (!set.Contains(outside.Id) && Sketch.DimensionRefs(outside).Any(set.Contains))
                if (SketchSolver.Follow(sketch, result, outside) is { } followed)
                    result = result.Replace(followed);

        return result;
    }

    /// <summary>
    /// Everything the selection refers to, as a sketch again: the entities themselves and the constraints among
    /// them only — constraints to the rest of the sketch are dropped.
    /// </summary>
    public static Sketch Extract(Sketch sketch, IReadOnlyCollection<Guid> ids)
    {
        ISet<Guid> set = ids as ISet<Guid> ?? ids.ToHashSet();
        return Sketch.Empty with
        {
            Entities = sketch.Entities.RemoveAll(e => !set.Contains(e.Id)),
            Constraints = sketch.Constraints.RemoveAll(c => !c.Entities().All(set.Contains)),
        };
    }

    /// <summary>An exact copy of the part shifted by the offset, on its own.</summary>
    public static Sketch Clone(Sketch part, Point2D offset)
    {
        IReadOnlyCollection<Guid> ids = [.. part.Entities.Select(e => e.Id)];
        // The original entities and constraints are recorded by id first, so they can be told
        // apart from the copy's fresh ids afterwards.
        Sketch copy = Move(part, ids, offset, copy: true);
        // Only the copy remains: the original entities and constraints are dropped.
        HashSet<Guid> original = [.. ids], originalConstraints = [.. part.Constraints.Select(c => c.Id)];
        return Sketch.Empty with
        {
            Entities = copy.Entities.RemoveAll(e => original.Contains(e.Id)),
            Constraints = copy.Constraints.RemoveAll(c => originalConstraints.Contains(c.Id)),
        };
    }

    /// <summary>
    /// Moves the entities by <paramref name="delta"/>. With <paramref name="copy"/>, the selection stays and a moved
    /// copy is added as new geometry instead.
    /// </summary>
    public static Sketch Move(Sketch sketch, IReadOnlyCollection<Guid> ids, Point2D delta, bool copy = false)
        => Apply(sketch, ids, copy, e => e.Moved(delta));

    public static Sketch Rotate(Sketch sketch, IReadOnlyCollection<Guid> ids, Point2D center, double degrees, bool copy = false)
    {
        double r = degrees * Math.PI / 180;
        (double s, double c) = Math.SinCos(r);
        return Apply(sketch, ids, copy,
            e => Transform(e, p => { Point2D d = p - center; return new Point2D(center.X + d.X * c - d.Y * s, center.Y + d.X * s + d.Y * c); }, 1, r, false));
    }

    /// <summary>Mirrors the entities about a vertical (<paramref name="vertical"/> <c>true</c>) or horizontal line passing through <paramref name="axis"/>. With <paramref name="copy"/>, the selection stays and its mirror image is added.</summary>
    public static Sketch Mirror(Sketch sketch, IReadOnlyCollection<Guid> ids, Point2D axis, bool vertical, bool copy = false)
        => Apply(sketch, ids, copy, e => Transform(e, p => vertical
            ? new Point2D(2 * axis.X - p.X, p.Y)
            : new Point2D(p.X, 2 * axis.Y - p.Y), 1, 0, true), mirror: true);

    /// <summary>
    /// Mirrors about a line drawn in the sketch (CAD "mirror about line"). With <paramref name="copy"/> and
    /// <paramref name="symmetric"/>, each copy is tied back to its original with a
    /// <see cref="ConstraintKind.Symmetric"/> constraint per key point (<see cref="SketchRefs.KeyPoints"/>), about the
    /// picked line. With <paramref name="symmetric"/> <c>false</c>, no such constraint is added and the copy is just
    /// a fixed mirror image; the constraint is also skipped for a key point that lies exactly on the axis, where it
    /// would be trivially satisfied.
    /// </summary>
    public static Sketch? MirrorAboutLine(Sketch sketch, IReadOnlyCollection<Guid> ids, Guid axisId, bool copy, bool symmetric, out string? error)
    {
        error = null;
        SketchEntity? entity = sketch.Find(axisId);
        if (entity is not SketchLine axis || axis.Length < 1e-9)
        {
            error = L.T("Osou zrcadlení musí být úsečka.");
            return null;
        }
        // The axis line itself is never mirrored, even when it is selected.
        List<Guid> selected = [.. ids.Where(id => id != axisId)];
        if (selected.Count == 0)
        {
            error = L.T("Nejdřív vyberte, co zrcadlit.");
            return null;
        }
        Point2D u = (axis.B - axis.A) * (1.0 / axis.Length);
        HashSet<Guid> before = [.. sketch.Entities.Select(e => e.Id)];
        Sketch result = Apply(sketch, selected, copy, e => Transform(e, p =>
        {
            Point2D d = p - axis.A;
            double along = d.X * u.X + d.Y * u.Y;
            // The foot of the perpendicular, doubled, minus the point gives the point's
            // reflection. With the axis on the x-axis, (3,2) has foot (3,0) and maps to (3,−2).
            return (axis.A + u * along) * 2 - p;              // the point's foot on the line, then down the far side
        }, 1, 0, mirror: true), mirror: true);
        // A move, or a copy without symmetry, needs no constraints.
        if (!copy || !symmetric) return result;

        // The copies, paired with their originals in order, are each tied to the original about the picked line.
        List<SketchEntity> originals = [.. sketch.Entities.Where(e => selected.Contains(e.Id) && SketchRefs.IsGeometry(e))];
        // Copies are paired with originals by position. Both lists follow entity order, with
        // non-geometry filtered out of each.
        List<SketchEntity> copies = [.. result.Entities.Where(e => !before.Contains(e.Id) && SketchRefs.IsGeometry(e))];
        for (int i = 0; i < Math.Min(originals.Count, copies.Count); i++)
        {
            SketchEntity src = originals[i], copyEntity = copies[i];
            foreach (SketchPointRef r in SketchRefs.KeyPoints(src))
            {
                // A mirrored arc runs the other way, so the original's start pairs with the copy's end.
                PointRole role = src is SketchArc ? r.Role switch { PointRole.Start => PointRole.End, PointRole.End => PointRole.Start, _ => r.Role } : r.Role;
                if (SketchRefs.Point(src, r.Role) is not { } p) continue;
                // A key point on the axis would mirror onto itself, so it gets no constraint.
                if (SketchMath.DistanceToLine(p, axis.A, axis.B) < Tolerance) continue;  // on the axis: nothing to tie
                result = result.AddConstraint(
                    new SketchConstraint(ConstraintKind.Symmetric) { P1 = r, P2 = new SketchPointRef(copyEntity.Id, role), E1 = axisId });
            }
            // Circles also keep the same diameter — a mirror copy should read as the same hole, not merely a circle in the same place.
            if (src is SketchCircle)
                result = result.AddConstraint(
                    new SketchConstraint(ConstraintKind.Equal) { E1 = src.Id, E2 = copyEntity.Id });
        }
        return result;
    }

    /// <summary>
    /// Joins lines and arcs into chains end to end – walked from the free ends first, each entity with a flag telling
    /// whether it is traversed backwards. A closed loop starts anywhere; where several entities meet, the walk takes
    /// the first one not yet used. Endpoints match within the given distance.
    /// </summary>
    public static List<List<(SketchEntity Entity, bool Reversed)>> Chains(IReadOnlyList<SketchEntity> items, double tolerance = 1e-4)
    {
        (Point2D A, Point2D B) Span(SketchEntity e) => e is SketchLine l ? (l.A, l.B) : (((SketchArc)e).Start, ((SketchArc)e).End);
        (long X, long Y) Key(Point2D p) => ((long)Math.Round(p.X / tolerance), (long)Math.Round(p.Y / tolerance));
        Dictionary<(long, long), List<int>> at = [];
        for (int i = 0; i < items.Count; i++)
        {
            (Point2D a, Point2D b) = Span(items[i]);
            foreach (var p in new[] { a, b })
            {
                if (!at.TryGetValue(Key(p), out var list)) at[Key(p)] = list = [];
                list.Add(i);
            }
        }
        int Count(Point2D p) => at.TryGetValue(Key(p), out var list) ? list.Count : 0;
        bool[] used = new bool[items.Count];
        List<List<(SketchEntity, bool)>> chains = [];

        // Start from the free ends, so an open chain is walked whole; a closed loop has none, starts anywhere.
        foreach (int start in Enumerable.Range(0, items.Count).OrderBy(i => (Count(Span(items[i]).A) == 1
            || Count(Span(items[i]).B) == 1) ? 0 : 1).ToList())
        {
            if (used[start]) continue;
            List<(SketchEntity, bool)> chain = [];
            (Point2D a, Point2D b) = Span(items[start]);
            // Start backwards when only the entity's end is free, so the walk runs away from it.
            bool reversed = Count(b) == 1 && Count(a) != 1;
            int i = start;
            while (true)
            {
                used[i] = true;
                chain.Add((items[i], reversed));
                (Point2D p, Point2D q) = Span(items[i]);
                Point2D tail = reversed ? p : q;
                if (!at.TryGetValue(Key(tail), out var list)) break;
                // Where several entities meet, the first unused one in insertion order is taken.
                int next = list.FirstOrDefault(j => !used[j], -1);
                if (next < 0) break;
                // The next entity is reversed unless its A lies at the tail. The doubled tolerance
                // allows for both ends having drifted.
                reversed = (Span(items[next]).A - tail).Length > tolerance * 2;
                i = next;
            }
            chains.Add(chain);
        }
        return chains;
    }

    /// <summary>
    /// The entities gathered under one shared <see cref="SketchEntity.Group"/>. Entities that are not geometry
    /// keep whatever groups they have.
    /// </summary>
    public static IReadOnlyList<SketchEntity> Grouped(IEnumerable<SketchEntity> entities)
    {
        Guid group = Guid.NewGuid();
        // One new group id is shared by every geometry entity in this call.
        return [.. entities.Select(e => SketchRefs.IsGeometry(e) ? e with { Group = group } : e)];
    }

    /// <summary>
    /// Drops the dimensions whose points no longer lie on any geometry. With <paramref name="before"/>, only
    /// dimensions that were already there and still sound in that picture are dropped – one that was loose before
    /// the operation stays as it was.
    /// </summary>
    public static Sketch RemoveOrphanDimensions(Sketch sketch, Sketch? before = null, double tolerance = 0.01)
    {
        List<SketchDimension> dims = [.. sketch.Entities.OfType<SketchDimension>()];
        // A sketch without dimensions has nothing to drop.
        if (dims.Count == 0) return sketch;

        // The dimensions with a point that no geometry of the sketch reaches.
        static HashSet<Guid> Orphans(Sketch sketch, List<SketchDimension> dims, double tolerance)
        {
            List<SketchEntity> geometry = [.. sketch.Entities.Where(SketchRefs.IsGeometry)];
            bool OnSketch(Point2D p) => geometry.Any(e =>
                e.DistanceTo(p) <= tolerance || e is SketchCircle c && (c.Center - p).Length <= tolerance ||
                e is SketchArc a && (a.Center - p).Length <= tolerance);
            bool AtArcCenter(Point2D p) => geometry.Any(e =>
                e is SketchCircle c && (c.Center - p).Length <= tolerance ||
                e is SketchArc a && (a.Center - p).Length <= tolerance);
            bool Broken(SketchDimension d) => d.Kind switch
            {
                DimensionKind.Radius or DimensionKind.Diameter => !AtArcCenter(d.P1),
                DimensionKind.Angle => !OnSketch(d.P2) || !OnSketch(d.P3),
                _ => d.Ordinate ? !OnSketch(d.P2) : !OnSketch(d.P1) || !OnSketch(d.P2),
            };
            return [.. dims.Where(Broken).Select(d => d.Id)];
        }
        HashSet<Guid> orphans = Orphans(sketch, dims, tolerance);
        if (before is not null && orphans.Count > 0)
        {
            // Only dimensions that existed before and were sound then count as lost by the operation.
            orphans.IntersectWith(before.Entities.OfType<SketchDimension>().Select(d => d.Id));
            // A dimension that was already broken before the operation is left alone. Only those
            // this operation broke are removed.
            orphans.ExceptWith(Orphans(before, [.. before.Entities.OfType<SketchDimension>().Where(d => orphans.Contains(d.Id))], tolerance));
        }
        return orphans.Count == 0 ? sketch : sketch.Remove(orphans);
    }

    /// <summary>Scales the entities about a point by a positive <paramref name="factor"/>; radii and text heights scale too.</summary>
    public static Sketch Scale(Sketch sketch, IReadOnlyCollection<Guid> ids, Point2D center, double factor)
    {
        // A zero, negative or NaN factor leaves the sketch unchanged.
        if (!(factor > 0)) return sketch;
        return Apply(sketch, ids, copy: false, e => Transform(e,
            p => center + (p - center) * factor, factor, 0, false));
    }

    /// <summary>
    /// Scale with independent X/Y factors about <paramref name="anchor"/> (CAD "scale outline"). Positions scale per
    /// axis; circles and arcs become elliptic outlines of lines (<see cref="CurveToScaledLines"/>), and text takes
    /// the Y factor for its height. <paramref name="result"/> receives the ids standing for the selection afterwards.
    /// Equal factors are a plain <see cref="Scale"/>.
    /// </summary>
    public static Sketch ScaleXY(Sketch sketch, IReadOnlyCollection<Guid> ids, Point2D anchor, double sx, double sy, out IReadOnlyCollection<Guid> result)
    {
        result = ids;
        if (!(sx > 0) || !(sy > 0)) return sketch;
        // Equal factors keep circles as circles, so the uniform path is taken.
        if (Math.Abs(sx - sy) < 1e-9) return Scale(sketch, ids, anchor, sx);
        ISet<Guid> set = ids.ToHashSet();
        Sketch next = sketch;
        HashSet<Guid> scaledEntityIds = [];
        List<Guid> resultIds = [];

        foreach (SketchEntity e in sketch.Entities.Where(x => set.Contains(x.Id)).ToList())
        {
            if (e is SketchCircle or SketchArc)
            {
                List<SketchEntity> lines = CurveToScaledLines(e, p => new Point2D(
                    anchor.X + (p.X - anchor.X) * sx, anchor.Y + (p.Y - anchor.Y) * sy), sx, sy);
                // Curves are swapped for lines before Apply. Their ids are not in scaledEntityIds,
                // so they are not scaled a second time.
                next = next.Remove(e.Id).AddRange(lines);
                resultIds.AddRange(lines.Select(l => l.Id));
            }
            else
            {
                scaledEntityIds.Add(e.Id);
                resultIds.Add(e.Id);
            }
        }
        result = resultIds;
        return Apply(next, scaledEntityIds, copy: false, e =>
        {
            if (e is SketchText t)
                return t with { Position = new Point2D(anchor.X + (t.Position.X - anchor.X) * sx,
                    anchor.Y + (t.Position.Y - anchor.Y) * sy), Height = t.Height * sy };
            return Transform(e, p => new Point2D(anchor.X + (p.X - anchor.X) * sx,
                anchor.Y + (p.Y - anchor.Y) * sy), 1, 0, false);
        });
    }

    private static List<SketchEntity> CurveToScaledLines(SketchEntity e, Func<Point2D, Point2D> map, double sx, double sy)
    {
        Point2D center; double radius, start, sweep;
        if (e is SketchCircle c) { center = c.Center; radius = c.Radius; start = 0; sweep = 2 * Math.PI; }
        else { SketchArc a = (SketchArc)e; center = a.Center; radius = a.Radius; start = a.StartAngle; sweep = a.SweepAngle; }
        Point2D mc = map(center);
        double rx = radius * sx, ry = radius * sy;
        // The step is chosen so the chord error stays within 0.02 at the ellipse's tightest curvature, b²/a.
        double aR = Math.Max(rx, ry), bR = Math.Min(rx, ry);
        // b²/a is the smallest radius of curvature on an ellipse with semi-axes a ≥ b.
        double minR = bR * bR / aR;
        // A chord of angle θ on radius R sags by about Rθ²/8. Solving for a 0.02 sag gives the
        // step. For rx = 10 and ry = 5, minR = 2.5, the step is about 0.063, and a full circle
        // takes 100 lines.
        double thetaMax = Math.Sqrt(8 * minR * 0.02) / aR;
        // The count is held between 8 and 1440. The Tolerance floor keeps a degenerate ellipse
        // from dividing by zero.
        int n = Math.Clamp((int)Math.Ceiling(Math.Abs(sweep) / Math.Max(thetaMax, Tolerance)), 8, 1440);
        if (e is SketchCircle) n = (n + 3) / 4 * 4;  // a multiple of 4, so the points on the axes are vertices
        List<Point2D> pts = [.. Enumerable.Range(0, n + 1).Select(i => {
            double th = start + sweep * i / n;
            return new Point2D(mc.X + rx * Math.Cos(th), mc.Y + ry * Math.Sin(th));
        })];
        // The closing point is set exactly equal to the first, so the outline closes without a
        // rounding gap.
        if (e is SketchCircle) pts[^1] = pts[0];
        return [.. Enumerable.Range(0, n).Select(i =>
            new SketchLine(pts[i], pts[i + 1]) { Layer = e.Layer, ColorLayer = e.ColorLayer, Group = e.Group, Fill = e.Fill, Dash = e.Dash, Gap = e.Gap, GapAtEnds = e.GapAtEnds })];
    }

    /// <summary>
    /// Linear array (CAD ARRAY command): <paramref name="rows"/>×<paramref name="columns"/> grid with
    /// <paramref name="dx"/>/<paramref name="dy"/> pitch. The original sits at row 0, column 0; the rest are copies,
    /// stepped by the pitch.
    /// </summary>
    public static Sketch ArrayGrid(Sketch sketch, IReadOnlyCollection<Guid> ids, int columns, int rows, double dx, double dy)
    {
        Sketch result = sketch;
        // Zero or negative counts act as 1. Copies are offset by c·dx and r·dy, so 3 columns at dx
        // = 20 add copies at 20 and 40.
        for (int r = 0; r < Math.Max(1, rows); r++)
            for (int c = 0; c < Math.Max(1, columns); c++)
            {
                if (r == 0 && c == 0) continue;
                // Each copy is taken from the original ids in the growing result, so copies of
                // copies never occur.
                result = LinkCopies(result, ids, Move(result, ids, new Point2D(c * dx, r * dy), copy: true));
            }
        return result;
    }

    /// <summary>
    /// Polar array (CAD ARRAY command): <paramref name="count"/> instances of the selection, the original included,
    /// rotated about <paramref name="center"/>. A full 360° divides the circle into <paramref name="count"/> steps
    /// (step = 360°/N); any other sweep runs from the original to the last instance (step = given/(N-1)).
    /// </summary>
    public static Sketch ArrayPolar(Sketch sketch, IReadOnlyCollection<Guid> ids, Point2D center, int count, double totalDegrees = 360)
    {
        Sketch result = sketch;
        // At exactly 360° the last instance would land on the original, so the circle is split
        // into N steps. Six instances step 60°, while four over 90° step 30°.
        double step = Math.Abs(totalDegrees - 360) < 1e-9
            ? 360.0 / Math.Max(1, count)
            : totalDegrees / Math.Max(1, count - 1);
        // A count of 1 or less adds no copies.
        for (int i = 1; i < count; i++)
            result = LinkCopies(result, ids, Rotate(result, ids, center, i * step, copy: true));
        return result;
    }

    /// <summary>
    /// An array copy stays tied to its original: each copied circle gets an equal-size constraint to its original,
    /// and a driving radius or diameter dimension on such a copy becomes driven, so the original's size rules
    /// every copy.
    /// </summary>
    private static Sketch LinkCopies(Sketch before, IReadOnlyCollection<Guid> ids, Sketch after)
    {
        HashSet<Guid> known = [.. before.Entities.Select(e => e.Id)];
        // Originals and copies are paired by position, both in entity order and filtered to
        // geometry alike.
        List<SketchEntity> strip = [.. before.Entities.Where(e => ids.Contains(e.Id) && SketchRefs.IsGeometry(e))];
        List<SketchEntity> made = [.. after.Entities.Where(e => !known.Contains(e.Id) && SketchRefs.IsGeometry(e))];
        HashSet<Guid> driven = [];
        for (int i = 0; i < Math.Min(strip.Count, made.Count); i++)
            if (strip[i] is SketchCircle c1 && made[i] is SketchCircle c2)
            {
                // A copy's circles stay siblings: equal radii, so resizing the original resizes every copy.
                after = after.AddConstraint(new SketchConstraint(ConstraintKind.Equal) { E1 = c1.Id, E2 = c2.Id });
                driven.Add(c2.Id);
            }
        // The copied size dimension would fight the equal constraint, so it only reports the size.
        foreach (SketchDimension dim in after.Entities.OfType<SketchDimension>().Where(d => !known.Contains(d.Id)).ToList())
            if (dim.Driving && dim.Kind is DimensionKind.Radius or DimensionKind.Diameter && dim.Target is { } t && driven.Contains(t))
                after = after.Replace(dim with { Driving = false });
        return after;
    }

    /// <summary>The bounding box of the given entities, or null when none of them is in the sketch.</summary>
    public static (Point2D Min, Point2D Max)? Bounds(Sketch sketch, IReadOnlyCollection<Guid> ids)
    {
        List<SketchEntity> selected = [.. sketch.Entities.Where(e => ids.Contains(e.Id))];
        if (selected.Count == 0) return null;
        // Starting from the extreme values, the first entity always sets the box.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (SketchEntity e in selected)
            e.ExtendBounds(ref minX, ref minY, ref maxX, ref maxY);
        return (new Point2D(minX, minY), new Point2D(maxX, maxY));
    }

    private sealed class AngleComparer : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-9;

        /// <summary>
        /// Every value hashes the same, so values within 1e-9 of each other still meet in Equals. A
        /// value-based hash would put near-equal angles in different buckets.
        /// </summary>
        public int GetHashCode(double a) => 0;
    }
}
