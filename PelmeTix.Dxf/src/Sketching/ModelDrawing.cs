using System.Globalization;
using PelmeTix.Geometry;
using PelmeTix.Localization;

namespace PelmeTix.Dxf.Sketching;

/// <summary>
/// Compiles an orthogonal three-view technical drawing (front, top, left view) from
/// already computed orthogonal projections. First-angle projection: the
/// front view in the lower left corner, the top view below it, the left view to its right.
///
/// Each view is shifted into one shared coordinate system and dimensioned:
/// chains of levels, overall length and height, circle diameters and arc radii.
/// </summary>
public static class ModelDrawing
{
    // maximum number of dimensions per individual dimension chain
    private const int MaxChain = 7;

    /// <summary>
    /// Creates the technical drawing from the three views without hidden lines.
    /// An empty sketch is returned for an empty front view.
    /// </summary>
    public static Sketch Create(
        IReadOnlyList<(Point2D A, Point2D B)> front,
        IReadOnlyList<(Point2D A, Point2D B)> top,
        IReadOnlyList<(Point2D A, Point2D B)> left,
        double toleranceMm = 0.06)
        => Create(front, top, left, null, null, null, toleranceMm);

    /// <summary>
    /// Creates the technical drawing from the three views; hidden lines of each
    /// projection, if given, are drawn on the construction layer.
    /// An empty sketch is returned for an empty front view.</summary>
    public static Sketch Create(
        IReadOnlyList<(Point2D A, Point2D B)> front,
        IReadOnlyList<(Point2D A, Point2D B)> top,
        IReadOnlyList<(Point2D A, Point2D B)> left,
        IReadOnlyList<(Point2D A, Point2D B)>? frontHidden,
        IReadOnlyList<(Point2D A, Point2D B)>? topHidden,
        IReadOnlyList<(Point2D A, Point2D B)>? leftHidden,
        double toleranceMm = 0.06)
    {
        var fb = Bounds(front);
        var tb = Bounds(top);
        var lb = Bounds(left);
        // The front view anchors the layout, so without it nothing is placed, even if the top or
        // left view exists.
        if (fb is null) return Sketch.Empty;

        var (fx1, fy1, fx2, fy2) = fb.Value;
        // The larger side of the front view, or of the top view if that is larger, sets the scale
        // for the dimension spacing. For a part 300 mm wide, row = 18 and gap = 96.
        var xSize = Math.Max(fx2 - fx1, fy2 - fy1);
        if (tb is { } t0) xSize = Math.Max(xSize, Math.Max(t0.x2 - t0.x1, t0.y2 - t0.y1));
        // Never below 8 mm, so small parts still get readable dimension rows.
        var row = Math.Max(8.0, 0.06 * xSize); // row height for dimension spacing
        var gap = 4.5 * row + 15.0;            // free space between views for dimensions

        var sketch = Sketch.Empty;
        // the front view keeps its own lower left corner at the origin, the top view goes
        // below it, the left view to the right of the front view.
        sketch = AddView(sketch, front, frontHidden, -fx1, -fy1, L.T("NÁRYS"), row, toleranceMm);
        if (tb is { } t)
            sketch = AddView(sketch, top, topHidden, -fx1, -gap - t.y2, L.T("PŮDORYS"), row, toleranceMm);
        if (lb is { } l)
            sketch = AddView(sketch, left, leftHidden, fx2 - fx1 + gap - l.x1, -fy1, L.T("BOKORYS ZLEVA"), row, toleranceMm);
        return sketch;
    }

    // bounding box of the view segments
    private static (double x1, double y1, double x2, double y2)? Bounds(
        IReadOnlyList<(Point2D A, Point2D B)> segs)
    {
        // null tells the caller the view is empty and should not be placed.
        if (segs.Count == 0) return null;
        double x1 = double.MaxValue, y1 = double.MaxValue, x2 = double.MinValue, y2 = double.MinValue;
        foreach (var (a, b) in segs)
            foreach (var p in new[] { a, b })
            {
                x1 = Math.Min(x1, p.X); y1 = Math.Min(y1, p.Y);
                x2 = Math.Max(x2, p.X); y2 = Math.Max(y2, p.Y);
            }
        return (x1, y1, x2, y2);
    }

    // translates the view segments into the shared coordinate system, simplifies them
    // and snaps circle and arc centers and radii to the grid.
    private static List<SketchEntity> Lines(
        IReadOnlyList<(Point2D A, Point2D B)> segs,
        double dx, double dy, double tol, SketchLayer layer)
    {
        var items = segs.Select(s => (SketchEntity)new SketchLine(
            new Point2D(s.A.X + dx, s.A.Y + dy),
            new Point2D(s.B.X + dx, s.B.Y + dy)) { Layer = layer }).ToList();
        // Nothing to simplify; this also avoids calling the simplifier with an empty id list.
        if (items.Count == 0) return items;

        var sk0 = Sketch.Empty.AddRange(items);
        // simplify the traced segments; circles and arcs keep their Center/Radius,
        // which are snapped below
        var ids = items.Select(l => l.Id).ToList();
        var m = SketchSimplify.Simplify(sk0, ids, tol);
        // A null result from Simplify leaves the translated lines unchanged.
        if (m is not null) sk0 = m.Value.Item1;

        return sk0.Entities
            .Select(e =>
            {
                // Snapping uses the same tolerance as simplification, so a fitted radius of 4.98
                // mm becomes 5.0 when tol is 0.06.
                if (e is SketchCircle c)
                    return c with
                    {
                        Center = new Point2D(Snap(c.Center.X, tol), Snap(c.Center.Y, tol)),
                        Radius = Snap(c.Radius, tol),
                        Layer = layer,
                    };
                if (e is SketchArc arc)
                    return arc with
                    {
                        Center = new Point2D(Snap(arc.Center.X, tol), Snap(arc.Center.Y, tol)),
                        Radius = Snap(arc.Radius, tol),
                        Layer = layer,
                    };
                return e with { Layer = layer };
            })
            .ToList();
    }

    // adds one view: segments of the visible edges + (if they exist) hidden edges,
    // dimension chains of the levels, overall length and height, circle diameters
    // and arc radii, and the view title.
    private static Sketch AddView(
        Sketch sketch,
        IReadOnlyList<(Point2D A, Point2D B)> segs,
        IReadOnlyList<(Point2D A, Point2D B)>? hiddenSegs,
        double dx, double dy, string title, double row, double tol)
    {
        if (segs.Count == 0) return sketch;

        var vis = Lines(segs, dx, dy, tol, SketchLayer.Cut);
        var hid = hiddenSegs is null
            ? new List<SketchEntity>()
            : Lines(hiddenSegs, dx, dy, tol, SketchLayer.Construction);
        var entsX = vis.Concat(hid).ToList();

        // bounding box and coordinate levels are taken only from the visible outline; hidden
        // lines must not expand the measured length.
        var x1 = double.MaxValue; var y1 = double.MaxValue;
        var x2 = double.MinValue; var y2 = double.MinValue;
        // Starts from MaxValue/MinValue. The view always holds at least one segment here, because
        // the empty case returned earlier.
        foreach (var e in vis) e.ExtendBounds(ref x1, ref y1, ref x2, ref y2);

        var snapGap = 0.001;
        var xs = new List<double> { x1, x2 };
        var ys = new List<double> { y1, y2 };
        foreach (var e in vis)
        {
            switch (e)
            {
                case SketchLine l:
                    // Axis-parallel edges give a vertical (x) or horizontal (y) level; oblique
                    // edges give both coordinates of both ends.
                    bool xp = Math.Abs(l.A.X - l.B.X) < snapGap;
                    bool yp = Math.Abs(l.A.Y - l.B.Y) < snapGap;
                    if (xp) xs.Add(l.A.X);
                    else if (yp) ys.Add(l.A.Y);
                    else { xs.Add(l.A.X); xs.Add(l.B.X); ys.Add(l.A.Y); ys.Add(l.B.Y); }
                    break;
                // Feature centers also enter the horizontal and vertical chains.
                case SketchCircle c:
                    xs.Add(c.Center.X); ys.Add(c.Center.Y);
                    break;
                case SketchArc ar:
                    xs.Add(ar.Center.X); ys.Add(ar.Center.Y);
                    break;
            }
        }
        // Horizontal hidden lines add their height as a level.
        foreach (var l in hid.OfType<SketchLine>())
            if (Math.Abs(l.A.Y - l.B.Y) < snapGap) ys.Add(l.A.Y);

        // Levels are quantized to a 0.1 mm grid within the tolerance.
        var lx = Levels(xs, x1, x2, tol);
        var ly = Levels(ys, y1, y2, tol);
        // The outer levels replace the raw bounds so that overall dimensions and chain ends share
        // the same snapped values. Levels always holds at least these two bounds, so [0] and [^1]
        // exist.
        x1 = lx[0]; x2 = lx[^1];
        y1 = ly[0]; y2 = ly[^1];
        // The overall dimension spans the whole view; when a chain is drawn it moves one row further out.
        var dims = new List<SketchEntity>();
        // The first dimension row sits 1.5 rows below the view. When a chain is drawn, the overall
        // dimension moves one more row outward so the two do not overlap.
        var rowY = y1 - row * 1.5;
        // horizontal chain only between at least 3 distinct levels (2+ steps)
        if (lx.Count > 2 && lx.Count <= MaxChain)
        {
            for (int i = 0; i + 1 < lx.Count; i++)
                dims.Add(Dim(DimensionKind.Horizontal,
                    new Point2D(lx[i], y1), new Point2D(lx[i + 1], y1),
                    new Point2D((lx[i] + lx[i + 1]) / 2, rowY)));
            rowY -= row;
        }
        // A view with zero width, such as a single vertical line, gets no overall horizontal
        // dimension.
        if (x2 - x1 > snapGap)
            dims.Add(Dim(DimensionKind.Horizontal,
                new Point2D(x1, y1), new Point2D(x2, y1),
                new Point2D((x1 + x2) / 2, rowY)));
        var colX = x1 - row * 1.5;
        // vertical chain, only between ≥3 levels (≥ 2 steps; see horizontal chain)
        if (ly.Count > 2 && ly.Count <= MaxChain)
        {
            for (int i = 0; i + 1 < ly.Count; i++)
                dims.Add(Dim(DimensionKind.Vertical,
                    new Point2D(x1, ly[i]), new Point2D(x1, ly[i + 1]),
                    new Point2D(colX, (ly[i] + ly[i + 1]) / 2)));
            colX -= row;
        }
        if (y2 - y1 > snapGap)
            dims.Add(Dim(DimensionKind.Vertical,
                new Point2D(x1, y1), new Point2D(x1, y2),
                new Point2D(colX, (y1 + y2) / 2)));

        // each visible radius is dimensioned once, largest first
        var seen = new HashSet<long>();
        foreach (SketchCircle c in vis.OfType<SketchCircle>().OrderByDescending(c => c.Radius))
        {
            // Radii are keyed in 0.01 mm steps, so circles of equal size (for example a hole
            // pattern) get one diameter dimension. Only the largest-first order decides which of
            // them carries it.
            if (!seen.Add((long)Math.Round(c.Radius * 100))) continue;
            // All diameter leaders point at 45°, up and to the right.
            var dir = new Point2D(Math.Cos(Math.PI / 4), Math.Sin(Math.PI / 4));
            dims.Add(Dim(DimensionKind.Diameter, c.Center, c.Center + dir * c.Radius,
                c.Center + dir * (c.Radius + row * 1.5)) with { Target = c.Id });
        }
        seen.Clear();
        foreach (SketchArc a in vis.OfType<SketchArc>().OrderByDescending(a => a.Radius))
        {
            if (!seen.Add((long)Math.Round(a.Radius * 100))) continue;
            // The radius leader goes through the middle of the arc's sweep, so it always touches
            // the drawn part of the arc.
            double mid = a.StartAngle + a.SweepAngle / 2.0;
            var dir = new Point2D(Math.Cos(mid), Math.Sin(mid));
            dims.Add(Dim(DimensionKind.Radius, a.Center, a.Center + dir * a.Radius,
                a.Center + dir * (a.Radius + row * 1.5)) with { Target = a.Id });
        }

        // Text is at least 3.5 mm high; it is placed one row above the top edge of the view.
        var textH = Math.Max(3.5, row * 0.6);
        var label = new SketchText(new Point2D(x1, y2 + row), textH, title, 0)
        {
            Layer = SketchLayer.Marking,
        };

        // Hidden lines are added to the sketch but did not affect the bounds or the vertical
        // levels, except through horizontal hidden edges.
        return sketch.AddRange(entsX).AddRange(dims).Add(label);
    }
    /// Unified dimension style used for all measures of the technical drawing.
    private static SketchDimension Dim(DimensionKind kind, Point2D p1, Point2D p2, Point2D at)
        => new(kind, p1, p2, at)
        {
            // Technical drawing dimensions are reference-only; they do not drive the shape.
            Driving = false,
        };

    // reduces a set of values to quantized unique levels in ascending order, limited to
    // the range [min, max]; levels closer than 0.01 mm collapse into one.
    private static List<double> Levels(List<double> values, double min, double max, double tol)
        => values
            .Where(v => v >= min - 1e-6 && v <= max + 1e-6)
            .Select(v => Snap(v, tol))
            .OrderBy(v => v)
            .Aggregate(new List<double>(), (acc, v) =>
            {
                // Keeps a value only if it lies more than 0.01 mm above the last kept level.
                // Sorted input makes this a single pass, e.g. 10.0, 10.005 and 10.02 give the
                // levels 10.0 and 10.02.
                if (acc.Count == 0 || v - acc[^1] > 0.01) acc.Add(v);
                return acc;
            });

    // quantization of the level: if the value deviates from the nearest nice (0.1 mm) value by at most tol,
    // replace it by that value; otherwise keep it.
    private static double Snap(double v, double tol)
    {
        // AwayFromZero rounds both halves away from zero. With tol 0.06, 12.34 becomes 12.3, but
        // 12.25 stays 12.25 because its nearest grid value, 12.3, is 0.05 away. That is within
        // tol, so it actually snaps to 12.3. A value like 12.37 with tol 0.02 stays unchanged.
        var nice = Math.Round(v * 10, MidpointRounding.AwayFromZero) / 10; // grid 0.1 mm
        return Math.Abs(nice - v) <= tol ? nice : v;
    }

    /// <summary>"H 24.00"-style record for the tests: kind + value in mm.</summary>
    public static IEnumerable<string> DimensionTexts(Sketch sketch)
        => sketch.Entities.OfType<SketchDimension>().Select(d =>
            (d.Kind switch
            {
                DimensionKind.Horizontal => "H",
                DimensionKind.Vertical => "V",
                DimensionKind.Diameter => "D",
                DimensionKind.Radius => "R",
                _ => "?",
            }) + d.Value.ToString("0.##", CultureInfo.InvariantCulture));
}
