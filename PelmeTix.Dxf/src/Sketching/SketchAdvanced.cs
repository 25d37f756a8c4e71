/*
 * Static 2D sketch editing helpers: shape builders (slot, ellipse, star), chaining of selected cut
 * entities into closed contours, offset, boolean operations, overlap resolution, text outlining,
 * line extension, alignment, connectivity grouping and area measurement. Closed-contour work
 * follows one path: Contours chains segments, Flatten turns each contour into a Clipper PathD,
 * Clipper2 runs the operation, and ToLines turns the result back into SketchLine entities. The
 * sketch is never edited in place; each edit returns the Sketch produced by Remove, AddRange,
 * Replace or SketchOps.Move, or the input sketch when nothing changes.
 */
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

/// <summary>
/// Pokročilé editační operace výkresu (2D CAD) – primitiva, offset,
/// booleovské operace s uzavřenými obrysy a drobné úpravy čar.
/// </summary>
public static class SketchAdvanced
{
    /// <summary>Tolerance převodu oblouků na body při booleovských
    /// operacích (mm).</summary>
    public const double FlattenTolerance = 0.01;

    /// <summary>
    /// Decimal places passed to every Clipper2 call, so coordinates there are rounded to 0.0001 mm.
    /// </summary>
    const int Precision = 4;

    #region Primitiva

    /// <summary>Drážka (obdélník se zaoblenými konci) tloušťky
    /// <paramref name="width"/> podél osy A→B.</summary>
    public static IReadOnlyList<SketchEntity> Slot(Point2D a, Point2D b, double width)
    {
        // A zero width gives no entities and a zero-length axis gives a circle; both are checked
        // before len is used as a divisor.
        double r = System.Math.Abs(width) / 2;
        var d = b - a;
        double len = d.Length;
        if (r < 1e-9)
            return [];
        if (len < 1e-9)
            return [new SketchCircle(a, r)];
        double angle = System.Math.Atan2(d.Y, d.X);
        // n is the axis direction turned left by 90° and scaled to r. For a=(0,0), b=(10,0), width
        // 4 it is (0,2), so the straight sides run at y=−2 and y=+2 and the arcs get angle ± π/2
        // with π.
        var n = new Point2D(-d.Y / len * r, d.X / len * r);
        return
        [
            new SketchLine(a - n, b - n),
            new SketchArc(b, r, angle - System.Math.PI / 2, System.Math.PI),
            new SketchLine(b + n, a + n),
            new SketchArc(a, r, angle + System.Math.PI / 2, System.Math.PI)
        ];
    }

    /// <summary>Elipsa jako mnohoúhelník s nejvýše
    /// <paramref name="tolerance"/> mm odchylkou od skutečného obrysu.</summary>
    public static IReadOnlyList<SketchEntity> Ellipse(
        Point2D center, double rx, double ry,
        double rotationDegrees = 0, double tolerance = 0.02)
    {
        rx = System.Math.Abs(rx);
        ry = System.Math.Abs(ry);
        if (rx < 1e-9 || ry < 1e-9)
            return [];
        if (System.Math.Abs(rx - ry) < 1e-9)
            return [new SketchCircle(center, rx)];
        double major = System.Math.Max(rx, ry);
        double minor = System.Math.Min(rx, ry);
        // rMin is the smallest radius of curvature, at the ends of the major axis, where the
        // polygon strays furthest from the curve.
        double rMin = minor * minor / major;              // poloměr křivosti
        // From the chord sagitta relation s ≈ c²/(8R), a chord of sqrt(8·R·tol) keeps the error
        // near tol; dividing by major turns that length into a step of the angle parameter. For
        // rx=100, ry=50, tol 0.02: rMin=25, chord 2, step 0.02.
        double step = System.Math.Sqrt(8 * rMin * tolerance) / major;
        // The vertex count is held between 16 and 1440 whatever the tolerance. With the example
        // step, 2π/0.02 ≈ 314.2 gives 315.
        int n = System.Math.Clamp(
            (int)System.Math.Ceiling(2 * System.Math.PI / step), 16, 1440);
        // Adds the remainder modulo 4: 315 becomes 318.
        n += n % 4;
        // Each point is computed in the ellipse's own axes and then rotated by rotationDegrees
        // about the center.
        var (sr, cr) = System.Math.SinCos(rotationDegrees * System.Math.PI / 180);
        var pts = Enumerable.Range(0, n)
            .Select(i =>
            {
                double t = 2 * System.Math.PI * i / n;
                double x = rx * System.Math.Cos(t), y = ry * System.Math.Sin(t);
                return new Point2D(
                    center.X + x * cr - y * sr, center.Y + x * sr + y * cr);
            })
            .ToList();
        // The (i + 1) % n index makes the last line join the last point back to the first, closing
        // the polygon.
        return [.. Enumerable.Range(0, n)
            .Select(i => (SketchEntity)new SketchLine(pts[i], pts[(i + 1) % n]))];
    }

    /// <summary>Hvězda o <paramref name="points"/> cípech – střídavě
    /// vnější a vnitřní poloměr.</summary>
    public static IReadOnlyList<SketchEntity> Star(
        Point2D center, double outer, double inner, int points, double rotationDegrees = 90)
    {
        // The point count is forced into 3..100.
        points = System.Math.Clamp(points, 3, 100);
        // 2·points vertices are spaced 180/points degrees apart, with even indices on the outer
        // radius and odd ones on the inner. For 5 points at 90° the outer tips sit at 90°, 162°,
        // 234°, 306° and 18°.
        var pts = Enumerable.Range(0, 2 * points)
            .Select(i => SketchMath.Polar(
                center, i % 2 == 0 ? outer : inner,
                (rotationDegrees + 180.0 * i / points) * System.Math.PI / 180))
            .ToList();
        return [.. Enumerable.Range(0, pts.Count)
            .Select(i => (SketchEntity)new SketchLine(pts[i], pts[(i + 1) % pts.Count]))];
    }

    #endregion

    #region Uzavřené obrysy

    /// <summary>Řetěz řezových prvků do uzavřených obrysů (kruhový oblouk
    /// je obrys sám).</summary>
    public static (List<Contour> Closed, int OpenCount) Contours(
        Sketch sketch, IReadOnlyCollection<System.Guid> ids)
    {
        // Only entities that are both selected and on the cut layer are split into segments and
        // passed to the chainer.
        var segs = sketch.Entities
            .Where(e => ids.Contains(e.Id) && e.Layer == SketchLayer.Cut)
            .SelectMany(e => e.Segments())
            .ToList();
        if (segs.Count == 0)
            return ([], 0);

        var chainer = new ContourChainer(FlattenTolerance, FlattenTolerance, 0.001, 0);
        var result = chainer.Chain(segs);
        // Open chains are reported only as a count; callers use it to pick an error message.
        return (result.Closed, result.Open.Count);
    }

    /// <summary>Upraví výkres s překrývajícími se obrysy: největší obrys se
    /// zachová a obrysy, které ho protínají a zároveň přesahují, se od něj
    /// odečtou. Vrací stejný výkres, pokud není co upravit.</summary>
    public static Sketch ResolveOverlaps(Sketch sketch)
    {
        // Every cut-layer line, arc and circle that is not a perforation is included, not just a
        // selection.
        var allCutIds = sketch.Entities
            .Where(e => e.Layer == SketchLayer.Cut && !e.IsPerforation
                 && (e is SketchLine || e is SketchArc || e is SketchCircle))
            .Select(e => e.Id).ToHashSet();
        var (closed, _) = Contours(sketch, allCutIds);
        // Fewer than two closed contours cannot overlap, so the same sketch instance comes back.
        if (closed.Count < 2)
            return sketch;

        var paths = closed.Select(c =>
        {
            var p = Flatten(c);
            // All paths get positive orientation, so under NonZero each contour counts as filled
            // area and none of them acts as a hole.
            if (!Clipper.IsPositive(p)) // kladně orientované (vnější) obrysy
                p.Reverse();
            return p;
        }).ToList();

        // Zachovaný je hlavní (největší) obrys; odečtou se ty, které ho
        // protínají a zároveň z něj vyčnívají.
        int keep = Enumerable.Range(0, paths.Count)
            .MaxBy(i => System.Math.Abs(Clipper.Area(paths[i])));
        var keepPaths = new PathsD { paths[keep] };
        var inner = new List<int>();
        for (int i = 0; i < paths.Count; i++)
        {
            if (i == keep)
                continue;
            var other = new PathsD { paths[i] };
            // A contour qualifies only when it both overlaps the kept one and leaves area outside
            // it after subtracting the kept one. A contour fully inside the kept one has an empty
            // difference and is left alone, and so is one that is fully outside.
            bool overlaps = Clipper.Intersect(
                keepPaths, other, FillRule.NonZero, Precision).Count > 0;
            bool extends = Clipper.Difference(
                other, keepPaths, FillRule.NonZero, Precision).Count > 0;
            if (overlaps && extends)
                inner.Add(i);
        }
        if (inner.Count == 0)
            return sketch;

        // Odstraní se prvky, které začínají na některém z dotčených obrysů.
        var removed = new List<System.Guid>();
        // The kept contour is in this set as well, so its own entities are removed and replaced by
        // the rebuilt outline.
        var innerSet = inner.Append(keep).Select(i => closed[i]).ToList();
        foreach (var e in sketch.Entities)
        {
            if (!allCutIds.Contains(e.Id))
                continue;
            var first = e.Segments().FirstOrDefault();
            if (first is null)
                continue;
            var pt = first.Start;
            // An entity is matched by where its first segment starts, within 0.02 mm of the start
            // of any segment in an affected contour.
            if (innerSet.Any(c => c.Segments.Any(s => (s.Start - pt).Length < 0.02)))
                removed.Add(e.Id);
        }
        var union = Clipper.Difference(keepPaths,
            new PathsD(inner.Select(i => paths[i])), FillRule.NonZero, Precision);
        // If the subtraction leaves nothing, the sketch is returned unchanged rather than having
        // its entities removed.
        var restored = ToLines(union);
        if (restored.Count == 0)
            return sketch;

        return sketch.Remove(removed).AddRange(restored);
    }

    static PathD Flatten(Contour c)
    {
        // The list is seeded with the first start point, and each segment is then given the shared
        // list, the tolerance and the winding from the sign of SignedArea.
        var pts = new List<Point2D> { c.Segments[0].Start };
        bool ccw = c.SignedArea > 0;
        foreach (var s in c.Segments)
            s.AppendFlattened(pts, FlattenTolerance, ccw);
        var path = new PathD(pts.Count);
        foreach (var p in pts)
            path.Add(new PointD(p.X, p.Y));
        return path;
    }

    /// <summary>Sjednotí kontury proražených znaků do čar – budoucím
    /// uzavřeným obrysům. <paramref name="weld"/> svaří znaky v jeden
    /// obrys; výsledek se posune o <paramref name="origin"/>.</summary>
    public static IReadOnlyList<SketchEntity> OutlineText(
        IReadOnlyList<IReadOnlyList<IReadOnlyList<Point2D>>> glyphs,
        Point2D origin, bool weld)
    {
        // Converts one glyph's point lists to Clipper paths, dropping lists of fewer than three
        // points, which enclose no area.
        PathsD Paths(IReadOnlyList<IReadOnlyList<Point2D>> contours)
        {
            var p = new PathsD();
            foreach (var c in contours)
            {
                if (c.Count < 3)
                    continue;
                var path = new PathD(c.Count);
                foreach (var pt in c)
                    path.Add(new PointD(pt.X, pt.Y));
                p.Add(path);
            }
            return p;
        }

        var result = new List<SketchEntity>();
        // With weld, all glyphs go through one Union, so glyphs that touch or overlap merge into
        // one outline. Without it, each glyph is united on its own, so overlapping glyphs stay
        // separate outlines. Under NonZero, a counter in a glyph stays a hole only if it winds
        // opposite to its outer contour.
        if (weld)
        {
            var all = new PathsD();
            foreach (var glyph in glyphs)
                all.AddRange(Paths(glyph));
            result.AddRange(ToLines(Clipper.Union(all, null, FillRule.NonZero, Precision)));
        }
        else
        {
            foreach (var glyph in glyphs)
                result.AddRange(ToLines(Clipper.Union(
                    Paths(glyph), null, FillRule.NonZero, Precision)));
        }

        // A default origin skips the Moved copy of each entity.
        return origin == default
            ? result
            : [.. result.Select(e => e.Moved(origin))];
    }

    /// <summary>Uzavřené obrysy zpět na úsečky.</summary>
    static List<SketchEntity> ToLines(Clipper2Lib.PathsD paths)
    {
        var result = new List<SketchEntity>();
        // Simplification with 0.0005 tolerance treats the paths as closed, removing nearly
        // collinear vertices before the lines are made.
        foreach (var path in Clipper.SimplifyPaths(paths, 0.0005, true))
        {
            if (path.Count < 3)
                continue;
            for (int i = 0; i < path.Count; i++)
            {
                var u = path[i];
                // The modulo index adds the closing edge from the last vertex back to the first.
                var v = path[(i + 1) % path.Count];
                // Edges shorter than 1e-9 by Manhattan length are skipped, so duplicate vertices
                // give no zero-length lines.
                if (System.Math.Abs(u.x - v.x) + System.Math.Abs(u.y - v.y) < 1e-9)
                    continue;
                result.Add(new SketchLine(
                    new Point2D(u.x, u.y), new Point2D(v.x, v.y)));
            }
        }
        return result;
    }

    #endregion

    #region Offset

    static bool IsCircle(Contour c, out Point2D center, out double radius)
    {
        center = default;
        radius = 0;
        // Only a contour made of exactly one full-circle arc segment counts as a circle.
        if (c.Segments.Count == 1 && c.Segments[0] is ArcSegment { IsFullCircle: true } a)
        {
            center = a.Center;
            radius = a.Radius;
            return true;
        }
        return false;
    }

    /// <summary>Offset uzavřených obrysů o <paramref name="distance"/>:
    /// kladná hodnota ven, záporná dovnitř. Vrací nový výkres a seznam
    /// nově vytvořených prvků – originály zůstávají. <c>null</c> + důvod
    /// <paramref name="error"/>, pokud není co pojet.</summary>
    public static Sketch? Offset(
        Sketch sketch, IReadOnlyCollection<System.Guid> ids, double distance,
        out string? error, out List<SketchEntity> created)
    {
        created = [];
        error = null;
        // Zero distance is rejected before any contour work, with an error text and a null sketch.
        if (System.Math.Abs(distance) < 1e-9)
        {
            error = L.T("Vzdálenost offsetu nesmí být nulová.");
            return null;
        }
        var (closed, opens) = Contours(sketch, ids);
        if (closed.Count == 0)
        {
            // The message tells apart a selection of open chains and one with no usable cut
            // geometry at all.
            error = opens > 0
                ? L.T("Vybrané čáry netvoří uzavřený obrys.")
                : L.T("Vyberte uzavřený tvar.");
            return null;
        }

        foreach (var c in closed)
        {
            // Kruhový obrys se nepřevádí na mnohoúhelník: offsetem je opět
            // kružnice.
            if (IsCircle(c, out var cc, out var cr))
            {
                // A circle shrunk to zero or below is dropped. For radius 5 and distance −5
                // nothing is added, and if every contour vanishes this way the error below is
                // reported.
                if (cr + distance > 1e-6)
                    created.Add(new SketchCircle(cc, cr + distance));
                continue;
            }
            var path = Flatten(c);
            // Positive orientation makes a positive delta grow the polygon and a negative one
            // shrink it, because Clipper2 inflates positive paths and deflates negative ones.
            if (!Clipper.IsPositive(path))
                path.Reverse();
            var source = new PathsD { path };
            // Round joins keep the offset corners arc-like. The 2.0 miter limit applies only to
            // miter joins, and arcTolerance sets how finely those round joins are divided.
            var offset = Clipper.InflatePaths(
                source, distance, JoinType.Round, EndType.Polygon,
                2.0, Precision, arcTolerance: FlattenTolerance);

            created.AddRange(ToLines(offset));
        }

        if (created.Count == 0)
        {
            error = L.T("Offset dovnitř je větší než tvar – nic nezbylo.");
            return null;
        }
        // The new entities are added next to the originals; the created list lets the caller find
        // them.
        return sketch.AddRange(created);
    }

    #endregion

    #region Booleovské operace

    /// <summary>Sjednocení, rozdíl (největší obrys minus zbytek) nebo průnik
    /// alespoň dvou uzavřených obrysů. Vybrané čáry, oblouky a kružnice se
    /// nahradí výsledkem. Oblouky se převádějí na mnohoúhelník o chordové
    /// toleranci 0,01 mm.</summary>
    public static Sketch? Boolean(
        Sketch sketch, IReadOnlyCollection<System.Guid> ids, SketchBoolean op,
        out string? error)
    {
        error = null;
        var (closed, _) = Contours(sketch, ids);
        if (closed.Count < 2)
        {
            error = L.T("Vyberte aspoň dva uzavřené tvary.");
            return null;
        }

        var paths = closed.Select(c =>
        {
            var p = Flatten(c);
            if (!Clipper.IsPositive(p))
                p.Reverse();
            return p;
        }).ToList();
        // subject is used only as the starting value of the intersection fold.
        var subject = new PathsD { paths[0] };

        PathsD result;
        switch (op)
        {
            case SketchBoolean.Union:
                result = Clipper.Union(new PathsD(paths), null, FillRule.NonZero, Precision);
                break;
            // Which contour is the minuend is set by area, not by selection order or by the order
            // in which the contours were chained.
            case SketchBoolean.Difference:
            {
                // Rozdílem je vždy hlavní obrys (ten s největší plochou)
                // minus zbytek.
                int biggest = Enumerable.Range(0, paths.Count)
                    .MaxBy(i => System.Math.Abs(Clipper.Area(paths[i])));
                var rest = new PathsD(paths.Where((p, i) => i != biggest));
                result = Clipper.Difference(
                    new PathsD { paths[biggest] }, rest, FillRule.NonZero, Precision);
                break;
            }
            default: // Intersection
                result = subject;
                // Each remaining contour is intersected in turn with the running result, and the
                // loop stops early once the result is empty.
                for (int i = 1; i < paths.Count && result.Count > 0; i++)
                    result = Clipper.Intersect(
                        result, new PathsD { paths[i] }, FillRule.NonZero, Precision);
                break;
        }
        var lines = ToLines(result);
        if (lines.Count == 0)
        {
            error = op == SketchBoolean.Intersection
                ? L.T("Tvary se nepřekrývají – průnik je prázdný.")
                : L.T("Výsledek je prázdný.");
            return null;
        }
        // Vstupní čáry, oblouky a kružnice se nahradí výsledkem.
        var usedIds = sketch.Entities
            .Where(e => ids.Contains(e.Id) && e.Layer == SketchLayer.Cut
                 && (e is SketchLine || e is SketchArc || e is SketchCircle))
            .Select(e => e.Id).ToList();
        return sketch.Remove(usedIds).AddRange(lines);
    }

    #endregion

    #region Úpravy čar

    /// <summary>Prodlouží konec úsečky, který je u <paramref name="pick"/>,
    /// až k prvnímu jinému prvku v natažené trase. null = nebylo o co.</summary>
    public static Sketch? Extend(Sketch sketch, System.Guid lineId, Point2D pick)
    {
        if (sketch.Find(lineId) is not SketchLine line || line.Length < 1e-9)
            return null;
        // The end nearer to pick is extended, and a tie goes to B. d is the unit direction
        // pointing out of that end.
        bool far = (pick - line.B).Length <= (pick - line.A).Length;
        Point2D o = far ? line.B : line.A;       // prodlužovaný konec
        var d = (far ? line.B - line.A : line.A - line.B) * (1 / line.Length);
        double bestT = double.MaxValue;
        foreach (var e in sketch.Entities)
        {
            if (e.Id == lineId || e is not (SketchLine or SketchCircle or SketchArc))
                continue;
            // Hits with t ≤ 1e-6 are ignored, so the entity touching the extended end itself does
            // not stop the extension; the smallest positive t wins.
            foreach (double t in RayHits(o, d, e))
                if (t > 1e-6 && t < bestT)
                    bestT = t;
        }
        // With no hit the result is null and the sketch is not replaced.
        if (bestT == double.MaxValue)
            return null;
        var tip = o + d * bestT;
        return sketch.Replace(far
            ? line with { B = tip }
            : line with { A = tip });
    }

    /// <summary>Průsečíky poloprimky <i>o + t·d</i> s entitou.</summary>
    static IEnumerable<double> RayHits(Point2D o, Point2D d, SketchEntity e)
    {
        if (e is SketchLine l)
        {
            var s = l.B - l.A;
            // den is the 2D cross product of the ray direction and the segment; near zero the two
            // are parallel and yield nothing.
            double den = d.X * s.Y - d.Y * s.X;
            if (System.Math.Abs(den) < 1e-12)
                yield break;
            var w = l.A - o;
            // Solving o + t·d = A + u·s with cross products gives t along the ray and u along the
            // segment. Only u in [0,1], with a 1e-9 slack, counts, and t may be negative, which
            // the caller filters out.
            double t = (w.X * s.Y - w.Y * s.X) / den;
            double u = (w.X * d.Y - w.Y * d.X) / den;
            if (u is >= -1e-9 and <= 1 + 1e-9)
                yield return t;
        }
        else if (e is SketchCircle c)
        {
            foreach (double t in RayCircle(o, d, c.Center, c.Radius))
                yield return t;
        }
        else if (e is SketchArc a)
        {
            foreach (double t in RayCircle(o, d, a.Center, a.Radius))
            {
                var p = o + d * t;
                // A hit on the arc's full circle is kept only if its polar angle about the center
                // passes the arc's Contains check.
                if (a.Contains(System.Math.Atan2(p.Y - a.Center.Y, p.X - a.Center.X)))
                    yield return t;
            }
        }
    }

    static IEnumerable<double> RayCircle(Point2D o, Point2D d, Point2D c, double r)
    {
        // With d of unit length, |m + t·d|² = r² reduces to t² + 2bt + k = 0, so t = −b ± sqrt(b²
        // − k). For o=(0,0), d=(1,0), center (5,0), r=2: b=−5, k=21, disc=4, t=3 and 7. Extend
        // always passes a unit d; a tangent ray gives the same t twice.
        var m = o - c;
        double b = m.X * d.X + m.Y * d.Y;
        double k = m.X * m.X + m.Y * m.Y - r * r;
        double disc = b * b - k;
        if (disc < 0)
            yield break;
        double sq = System.Math.Sqrt(disc);
        yield return -b - sq;
        yield return -b + sq;
    }

    /// <summary>Zarovná vybrané prvky podle společného ohraničení (vlevo,
    /// vpravo, dolů, nahoru nebo na vodorovný/svislý střed). Spojité skupiny
    /// se zarovnají jako tuhý celek.</summary>
    public static Sketch Align(
        Sketch sketch, IReadOnlyCollection<System.Guid> ids, SketchAlign align)
    {
        // The target edges come from the bounds of the whole selection. Each connected group is
        // then moved as a block so that its own bounds meet them.
        var all = SketchOps.Bounds(sketch, ids);
        if (all is null)
            return sketch;
        var (lo, hi) = all.Value;
        var s = sketch;
        foreach (var group in Groups(sketch, ids))
        {
            // Group bounds are read from the input sketch while moves go to s; because the groups
            // do not share entities, earlier moves do not change the bounds read for later groups.
            var b = SketchOps.Bounds(sketch, group);
            if (b is null)
                continue;
            (var glo, var ghi) = b.Value;
            // For CenterHorizontal with overall X 0..100 and a group spanning 20..40, d.X = (100 −
            // 60)/2 = 20, so the group lands at 40..60. Every value not listed, CenterVertical
            // included, takes the vertical-center arm.
            Point2D d = align switch
            {
                SketchAlign.Left => new Point2D(lo.X - glo.X, 0),
                SketchAlign.Right => new Point2D(hi.X - ghi.X, 0),
                SketchAlign.Bottom => new Point2D(0, lo.Y - glo.Y),
                SketchAlign.Top => new Point2D(0, hi.Y - ghi.Y),
                SketchAlign.CenterHorizontal =>
                    new Point2D((lo.X + hi.X - glo.X - ghi.X) / 2, 0),
                _ => new Point2D(0, (lo.Y + hi.Y - glo.Y - ghi.Y) / 2)
            };
            if (d.Length > 1e-12)
                s = SketchOps.Move(s, group, d, copy: false);
        }
        return s;
    }

    #endregion
    /// <summary>Rozdělí výběr na spojité skupiny – prvky, které se dotýkají
    /// koncovými body (úsečka i oblouk).</summary>
    public static List<HashSet<System.Guid>> Groups(
        Sketch sketch, IReadOnlyCollection<System.Guid> ids)
    {
        var items = sketch.Entities.Where(e => ids.Contains(e.Id)).ToList();
        // Union–find over item indexes, where Find does path halving.
        var parent = Enumerable.Range(0, items.Count).ToArray();
        int Find(int i)
        {
            while (parent[i] != i)
                i = parent[i] = parent[parent[i]];
            return i;
        }
        // Koncové body se porovnávají na mřížce s krokem 1e-5 mm.
        var byEnd = new Dictionary<(long, long), int>();
        void Endpoint(int i, Point2D p)
        {
            // Coordinates are scaled by 100000 and rounded. 1.000004 and 1.000006 map to 100000
            // and 100001, so endpoints within tolerance can still fall into different cells and
            // stay unjoined.
            var key = ((long)System.Math.Round(p.X * 100000),
                       (long)System.Math.Round(p.Y * 100000));
            // The first item at a key is recorded, and each later item with an endpoint in that
            // cell is merged into its set.
            if (byEnd.TryGetValue(key, out int other))
                parent[Find(i)] = Find(other);
            else
                byEnd[key] = i;
        }
        // Only lines and arcs add endpoints, so a circle or any other selected entity ends up in a
        // group of its own.
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i] is SketchLine l)
            {
                Endpoint(i, l.A);
                Endpoint(i, l.B);
            }
            else if (items[i] is SketchArc a)
            {
                Endpoint(i, a.Start);
                Endpoint(i, a.End);
            }
        }
        // Grouping by root index produces one HashSet per connected set.
        return Enumerable.Range(0, items.Count)
            .GroupBy(Find)
            .Select(g => g.Select(i => items[i].Id).ToHashSet())
            .ToList();
    }

    #region Podklady

    /// <summary>Plocha vybraných uzavřených obrysů v plošných milimetrech
    /// (otvory se odečítají), celková délka obrysů, počet uzavřených obrysů
    /// a počet otevřených řetězů.</summary>
    public static (double Area, double Length, int ContourCount, int OpenCount) Measure(
        Sketch sketch, IReadOnlyCollection<System.Guid> ids)
    {
        var (closed, opens) = Contours(sketch, ids);
        // The length is summed over closed contours only; open chains appear only in the count.
        double length = closed.Sum(c => c.Length);
        // Obrys v sudé hloubce vnoření se přičte, v liché (otvor) odečte.
        double defect = 0;
        for (int i = 0; i < closed.Count; i++)
        {
            // A contour's nesting depth is the number of larger contours that contain its first
            // point. For a 100×100 outline with a 10×10 hole, the hole has depth 1 and the area is
            // 10000 − 100 = 9900.
            var probe = closed[i].Segments[0].Start;
            int depth = Enumerable.Range(0, closed.Count)
                .Count(j => j != i
                    && System.Math.Abs(closed[j].SignedArea)
                       > System.Math.Abs(closed[i].SignedArea)
                    && Inside(closed[j], probe));
            defect += (depth % 2 == 0 ? 1 : -1)
                      * System.Math.Abs(closed[i].SignedArea);
        }
        return (defect, length, closed.Count, opens);
    }

    static bool Inside(Contour c, Point2D p)
    {
        var path = Flatten(c);
        // A point lying on the boundary counts as inside.
        return Clipper.PointInPolygon(
            new PointD(p.X, p.Y), path) != PointInPolygonResult.IsOutside;
    }

    #endregion
}

/// <summary>Boolean operation on closed shapes.</summary>
public enum SketchBoolean
{
    Union,
    Difference,
    /// <summary>
    /// Boolean's switch treats this value, and any value besides Union and Difference, as
    /// intersection.
    /// </summary>
    Intersection,
}

/// <summary>Edge or centre line selected items are aligned to.</summary>
public enum SketchAlign
{
    Left,
    CenterHorizontal,
    Right,
    Top,
    /// <summary>
    /// Align handles this value through the default arm of its switch.
    /// </summary>
    CenterVertical,
    Bottom,
}
