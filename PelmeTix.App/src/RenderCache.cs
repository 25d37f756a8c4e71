/*
 * Builds and caches the frozen WPF geometries, brushes, pens and images used to draw parts and
 * sheets. Per-geometry results are kept in weak tables keyed by the PartGeometry instance, so each
 * is computed once and can be collected along with its geometry. GeometryOf turns fixed-point
 * rings into millimetre figures, and ContoursGeometry and FilledGeometry flatten contours.
 * LayersOf groups contours into per-layer runs, which DrawLayers (live drawing) and
 * AddLayerDrawings (sheet thumbnails) color by layer. ThumbnailOf and SheetThumbnail compose these
 * pieces into DrawingImages whose y axis is flipped about the height, and the mutable FillStyle
 * steers most brush and width choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Editor;
using PelmeTix.Geometry;

namespace PelmeTix.App;

/// <summary>Frozen, shared render resources.</summary>
public static class RenderCache
{
    /// <summary>
    /// Freezes the object in place and returns the same instance, so building and freezing fit in
    /// one expression; a frozen freezable is read-only and can be shared across threads.
    /// </summary>
    internal static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    /// <summary>
    /// Read by PartOutlinePixels, the one-argument BrushesOf, SheetThumbnail and ThumbnailBrushes;
    /// ThumbnailOf ignores it and always uses Filled.
    /// </summary>
    public static PartFillStyle FillStyle { get; set; } = PartFillStyle.Filled;
    /// <summary>
    /// Keep-out zones are a translucent red (alpha 96 of 255, about 38 percent opaque).
    /// </summary>
    public static readonly Brush KeepoutFill = Frozen(
        new SolidColorBrush(Color.FromArgb(96, 0xd9, 0x4a, 0x4a)));

    /// <summary>Part outline width in pixels for the current style.</summary>
    public static double PartOutlinePixels =>
        FillStyle == PartFillStyle.Outline ? 1.7 : 1.0;
    /// <summary>
    /// Weak tables hold an entry only while its PartGeometry key is reachable, and they match keys
    /// by reference, not by value.
    /// </summary>
    private static readonly ConditionalWeakTable<PartGeometry, StreamGeometry> Geometries = new();
    private static readonly ConditionalWeakTable<PartGeometry, StreamGeometry> Markings = new();
    private static readonly ConditionalWeakTable<PartGeometry, StreamGeometry> CutLineGeometries = new();
    private static readonly ConditionalWeakTable<PartGeometry, IReadOnlyList<LayerGeometry>> Layered = new();
    /// <summary>
    /// Per geometry, a dictionary of thumbnails keyed by ARGB color.
    /// </summary>
    private static readonly ConditionalWeakTable<PartGeometry, Dictionary<uint, DrawingImage>> Thumbnails = new();
    /// <summary>
    /// Keyed by color and style together, so switching FillStyle reuses the pairs already built for
    /// each style; BrushesOf locks it.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<(uint Argb, PartFillStyle Style), (SolidColorBrush Fill, SolidColorBrush Outline)> Brushes = new();

    /// <summary>A run of contours on one layer, drawn in one color.</summary>
    public sealed record LayerGeometry(int Layer, bool Marking, bool Filled, StreamGeometry Geometry);

    public static StreamGeometry GeometryOf(PartGeometry geometry)
    {
        // Two callers that miss at the same time both build a geometry, and AddOrUpdate keeps the
        // last one.
        if (Geometries.TryGetValue(geometry, out var cached))
            return cached;

        // Even-odd filling makes inner rings cut holes out of the outer ring whatever their
        // winding.
        var result = new StreamGeometry { FillRule = FillRule.EvenOdd };
        using (var ctx = result.Open())
        {
            foreach (var ring in geometry.Shape.Rings)
            {
                var pts = ring.Points;
                // A ring with fewer than three points encloses no area and is skipped.
                if (pts.Length < 3) continue;
                ctx.BeginFigure(ToMm(pts[0]), isFilled: true, isClosed: true);
                var rest = new List<System.Windows.Point>(pts.Length - 1);
                for (int i = 1; i < pts.Length; i++)
                    rest.Add(ToMm(pts[i]));
                ctx.PolyLineTo(rest, isStroked: true, isSmoothJoin: false);
            }
        }
        // Frozen before caching so the one shared instance is read-only.
        result.Freeze();
        Geometries.AddOrUpdate(geometry, result);
        return result;
    }

    public static StreamGeometry MarkingOf(PartGeometry geometry)
    {
        if (Markings.TryGetValue(geometry, out var cached)) return cached;
        // Markings are built as stroked paths with no fill.
        var g = ContoursGeometry(geometry.Marking);
        Markings.AddOrUpdate(geometry, g);
        return g;
    }

    /// <summary>The geometry's cut paths flattened, for the preview. Computed once.</summary>
    public static StreamGeometry CutLinesOf(PartGeometry geometry)
    {
        if (CutLineGeometries.TryGetValue(geometry, out var cached)) return cached;
        var g = ContoursGeometry(geometry.CutLines);
        CutLineGeometries.AddOrUpdate(geometry, g);
        return g;
    }

    /// <summary>The contours grouped into per-layer runs. Marking contours form
    /// their own runs, split by whether they are closed filled areas; those are
    /// filled with the even-odd rule, so nested loops open holes.</summary>
    public static IReadOnlyList<LayerGeometry> LayersOf(PartGeometry geometry)
    {
        if (Layered.TryGetValue(geometry, out var cached)) return cached;

        var result = new List<LayerGeometry>();
        // Contours with a negative layer are left out of these runs.
        var all = new[] { geometry.Outer }
            .Concat(geometry.Holes)
            .Concat(geometry.CutLines)
            .Where(c => c.Layer >= 0);
        // One run per layer: for example, an outer ring on layer 0 and two holes on layer 3 give
        // two runs, with the layer 3 run holding both holes.
        foreach (var group in all.GroupBy(c => c.Layer))
            result.Add(new LayerGeometry(group.Key, false, false, ContoursGeometry(group)));
        // Markings are not filtered by layer, so negative-layer markings also form runs; Item2 is
        // true only for markings that are both filled and closed.
        foreach (var group in geometry.Marking.GroupBy(c => (c.Layer, c.Fill && c.IsClosed)))
        {
            result.Add(new LayerGeometry(
                group.Key.Layer, true, group.Key.Item2,
                group.Key.Item2 ? FilledGeometry(group) : ContoursGeometry(group)));
        }

        Layered.AddOrUpdate(geometry, result);
        return result;
    }

    /// <summary>A closed filled area with the even-odd rule.</summary>
    public static StreamGeometry FilledGeometry(IEnumerable<Contour> contours)
    {
        var geometry = new StreamGeometry { FillRule = FillRule.EvenOdd };
        using (var context = geometry.Open())
            foreach (var contour in contours)
            {
                // Flattening tolerance is 0.02 in contour units; the figure closes the outline.
                var pts = contour.Flatten(0.02);
                // Fewer than three points cannot bound an area.
                if (pts.Count < 3) continue;
                context.BeginFigure(new System.Windows.Point(pts[0].X, pts[0].Y),
                    isFilled: true, isClosed: true);
                // Not stroked: these runs are drawn with a fill brush only.
                context.PolyLineTo(pts.Skip(1).Select(p => new System.Windows.Point(p.X, p.Y)).ToList(),
                    isStroked: false, isSmoothJoin: false);
            }

        geometry.Freeze();
        return geometry;
    }

    /// <summary>Frozen brush for a layer's color — preview strokes and fills.</summary>
    private static readonly Dictionary<int, SolidColorBrush> LayerBrushes = new();

    public static SolidColorBrush LayerBrush(int layer)
    {
        if (LayerBrushes.TryGetValue(layer, out var cached)) return cached;
        // Out-of-range layers clamp to the first or last palette entry; the packed 0xRRGGBB value
        // is split by shifts, with each byte cast keeping the low 8 bits, e.g. 0xFF8000 gives
        // 0xFF, 0x80, 0x00.
        var rgb = LightBurnPalette.Colors[Math.Clamp(layer, 0, LightBurnPalette.Colors.Count - 1)];
        var brush = new SolidColorBrush(Color.FromRgb(
            (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        brush.Freeze();
        // The assignment both caches the brush and returns it.
        return LayerBrushes[layer] = brush;
    }

    /// <summary>Draws the per-layer runs of a geometry under an optional
    /// placement transform — only when a contour carries a layer or the part
    /// has markings, so plain areas keep their surface brushes untouched. <paramref name="black"/>
    /// is the frontend-supplied inverse-surface ink (white on dark, black
    /// on light) used for the black default layer, so a part with a
    /// black cut pass stays visible on dark backing.</summary>
    public static void DrawLayers(DrawingContext dc, PartGeometry geometry,
        System.Windows.Media.Transform transform, double thickness,
        Brush black, Brush marking)
    {
        // Nothing carries a layer or a marking, so nothing is drawn and LayersOf is never built;
        // AddLayerDrawings uses the same test.
        if (geometry.Marking.Count == 0
            && geometry.Outer.Layer < 0
            && geometry.Holes.All(h => h.Layer < 0)
            && geometry.CutLines.All(c => c.Layer < 0))
            return;
        foreach (var layer in LayersOf(geometry))
        {
            // Negative layers can only come from markings and get the marking brush, layer 0 gets
            // the caller's ink, and other layers get the palette.
            var brush = layer.Layer < 0 ? marking
                : layer.Layer == 0 ? black : LayerBrush(layer.Layer);
            System.Windows.Media.Geometry geo = layer.Geometry;
            if (transform != null)
            {
                // The cached geometry is frozen and shared, so the transform goes on a new
                // wrapping group instead.
                var group = new GeometryGroup { Transform = transform };
                // The group combines its children by its own fill rule; even-odd for filled runs
                // keeps their holes open.
                group.FillRule = layer.Filled ? System.Windows.Media.FillRule.EvenOdd
                    : System.Windows.Media.FillRule.Nonzero;
                group.Children.Add(layer.Geometry);
                geo = group;
            }
            // Filled runs get a fill and no pen; stroked runs get a pen and no fill.
            if (layer.Filled)
                dc.DrawGeometry(brush, null, geo);
            else
                dc.DrawGeometry(null, new System.Windows.Media.Pen(brush,
                    layer.Marking ? thickness * 0.85 : thickness), geo);
        }
    }

    /// <summary>Open polyline paths (cut lines or markings) flattened to one geometry.</summary>
    public static StreamGeometry ContoursGeometry(IEnumerable<Contour> contours)
    {
        var result = new StreamGeometry();
        using (var ctx = result.Open())
        {
            foreach (var contour in contours)
            {
                var pts = contour.Flatten(0.02);
                // A single point makes no segment; figures are unfilled and only closed when the
                // contour is.
                if (pts.Count < 2) continue;
                ctx.BeginFigure(new System.Windows.Point(pts[0].X, pts[0].Y), isFilled: false, isClosed: contour.IsClosed);
                ctx.PolyLineTo(pts.Skip(1).Select(p => new System.Windows.Point(p.X, p.Y)).ToList(), isStroked: true, isSmoothJoin: false);
            }
        }
        result.Freeze();
        return result;
    }

    /// <summary>A part geometry as a DrawingImage: fill plus outline, in mm,
    /// y down. Cached per geometry and ARGB.</summary>
    public static DrawingImage ThumbnailOf(PartGeometry geometry, uint argb)
    {
        // GetValue creates the inner dictionary on first use; lookups after that go to the
        // dictionary directly.
        var byColor = Thumbnails.GetValue(geometry, _ => new Dictionary<uint, DrawingImage>());
        if (byColor.TryGetValue(argb, out var cached)) return cached;
        var (fill, outline) = BrushesOf(argb, PartFillStyle.Filled);
        // The outline is one fortieth of the larger side: a 200 by 50 mm part gets a 5 mm pen.
        var linePen = new Pen(outline,
            Math.Max(geometry.WidthMm, geometry.HeightMm) / 40);
        linePen.Freeze();
        var group = new DrawingGroup
        {
            Transform = new MatrixTransform(1, 0, 0, -1, 0, geometry.HeightMm),
            Children = { new GeometryDrawing(fill, linePen, GeometryOf(geometry)) },
        };
        group.Freeze();
        var image = new DrawingImage(group);
        image.Freeze();
        byColor[argb] = image;
        return image;
    }

    public static (SolidColorBrush Fill, SolidColorBrush Outline) BrushesOf(uint argb)
        => BrushesOf(argb, FillStyle);
    public static (SolidColorBrush Fill, SolidColorBrush Outline) BrushesOf(uint argb, PartFillStyle style)
    {
        lock (Brushes)
        {
            if (Brushes.TryGetValue((argb, style), out var pair)) return pair;
            byte r = (byte)(argb >> 16), g = (byte)(argb >> 8), b = (byte)argb;
            // Fill alpha is 56 for Light, 0 for Outline (outline only) and 140 otherwise; the
            // outline drops the ARGB alpha byte and is fully opaque.
            byte fillAlpha = style == PartFillStyle.Light ? (byte)56
                : style == PartFillStyle.Outline ? (byte)0
                : (byte)140;
            var fill = new SolidColorBrush(Color.FromArgb(fillAlpha, r, g, b));
            var line = new SolidColorBrush(Color.FromRgb(r, g, b));
            fill.Freeze();
            line.Freeze();
            Brushes[(argb, style)] = (fill, line);
            return (fill, line);
        }
    }

    /// <summary>
    /// Unlike BrushesOf, keeps the top alpha byte.
    /// </summary>
    public static Color ToColor(uint argb) => Color.FromArgb(
        (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    public static System.Windows.Media.Matrix PlacementMatrix(Placement p)
    {
        var matrix = System.Windows.Media.Matrix.Identity;
        // Mirror works as flags: bit 1 flips x and bit 2 flips y.
        var scaleX = ((int)p.Mirror & 1) != 0 ? -1 : 1;
        var scaleY = ((int)p.Mirror & 2) != 0 ? -1 : 1;
        // Matrix methods append, so the part is mirrored, then rotated about its origin, then
        // moved: with x mirrored, 90 degrees and a position of (10, 0), the point (1, 0) goes to
        // (-1, 0), then (0, -1), then (10, -1).
        if (scaleX != 1 || scaleY != 1) matrix.Scale(scaleX, scaleY);
        if (p.AngleDegrees != 0) matrix.Rotate(p.AngleDegrees);
        matrix.Translate(p.X, p.Y);
        return matrix;
    }

    /// <summary>A sheet layout — stock, keep-out zones and every visible
    /// placement — as a DrawingImage in mm, y down. Callers own its lifetime
    /// (new per export), unlike the cached part thumbnails.</summary>
    public static DrawingImage SheetThumbnail(ProjectState state, SheetLayout sheet, SheetStock stock, bool dark)
    {
        var group = new DrawingGroup();
        var sheetBrush = new SolidColorBrush(dark
            ? Color.FromRgb(0x1b, 0x27, 0x40) : Color.FromRgb(0xff, 0xff, 0xff));
        sheetBrush.Freeze();
        var sheetPen = new Pen(new SolidColorBrush(dark
            ? Color.FromRgb(0x94, 0xa3, 0xb8) : Color.FromRgb(0x47, 0x55, 0x69)),
            Math.Max(stock.WidthMm, stock.HeightMm) / 120);
        sheetPen.Freeze();
        // A custom stock outline is used when present, otherwise a plain rectangle.
        System.Windows.Media.Geometry outline = stock.Outline is { } sheetOutline
            ? GeometryOf(sheetOutline)
            : new RectangleGeometry(new Rect(0, 0, stock.WidthMm, stock.HeightMm));
        group.Children.Add(new GeometryDrawing(sheetBrush, sheetPen, outline));
        foreach (var zone in stock.Keepouts)
            group.Children.Add(new GeometryDrawing(KeepoutFill, null,
                new RectangleGeometry(new Rect(zone.X, zone.Y, zone.WidthMm, zone.HeightMm))));
        // Line width is the larger sheet side over 700 in Filled style and over 450 otherwise: a
        // 1400 mm sheet gives 2 mm or about 3.1 mm.
        double linePixels = FillStyle == PartFillStyle.Filled ? 700d : 450d;
        double lineWidth = Math.Max(stock.WidthMm, stock.HeightMm) / linePixels;
        foreach (var placement in sheet.Placements)
        {
            var part = state.FindPart(placement.PartId);
            // Placements whose part is missing or hidden are left out.
            if (part == null || part.Hidden) continue;
            var (fillBrush, linePen) = ThumbnailBrushes(part.ColorArgb, lineWidth);
            var partGroup = new DrawingGroup { Transform = new MatrixTransform(PlacementMatrix(placement)) };
            partGroup.Children.Add(new GeometryDrawing(fillBrush, linePen, GeometryOf(part.Geometry)));
            // Added after the part fill, so layer strokes sit on top of it.
            AddLayerDrawings(partGroup, part.Geometry, lineWidth, dark);
            group.Children.Add(partGroup);
        }
        // The whole sheet is flipped once about the stock height, as in ThumbnailOf.
        var flipped = new DrawingGroup
        {
            Transform = new MatrixTransform(1, 0, 0, -1, 0, stock.HeightMm),
            Children = { group },
        };
        flipped.Freeze();
        var image = new DrawingImage(flipped);
        image.Freeze();
        return image;
    }

    /// <summary>Draws a geometry's layer runs into another drawing group (thumbnail pass).</summary>
    private static void AddLayerDrawings(DrawingGroup target, PartGeometry geometry, double thickness, bool dark)
    {
        if (geometry.Marking.Count == 0
            && geometry.Outer.Layer < 0
            && geometry.Holes.All(h => h.Layer < 0)
            && geometry.CutLines.All(c => c.Layer < 0))
            return;
        // Inverse-surface ink for the default cut layer:
        // white pass on dark theme, black pass on light.
        var black = dark ? new SolidColorBrush(Color.FromRgb(0xe2, 0xe8, 0xf0)) : System.Windows.Media.Brushes.Black;
        var marking = new SolidColorBrush(dark ? Color.FromRgb(0xff, 0x7a, 0xe0) : Color.FromRgb(0xc0, 0x1e, 0x9a));
        // Same brush choice as DrawLayers, but the drawings take no transform because the target
        // group already carries the placement.
        foreach (var layer in LayersOf(geometry))
        {
            var brush = layer.Layer < 0 ? marking
                : layer.Layer == 0 ? black : LayerBrush(layer.Layer);
            if (layer.Filled)
                target.Children.Add(new GeometryDrawing(brush, null, layer.Geometry));
            else
                target.Children.Add(new GeometryDrawing(null,
                    new Pen(brush, layer.Marking ? thickness * 0.85 : thickness), layer.Geometry));
        }
    }

    private static (Brush Fill, Pen Outline) ThumbnailBrushes(uint argb, double width)
    {
        byte r = (byte)(argb >> 16), g = (byte)(argb >> 8), b = (byte)argb;
        // Light uses alpha 72, Outline uses no fill brush at all, and Filled and any other style
        // use alpha 216.
        Brush fill = FillStyle switch
        {
            PartFillStyle.Light => Frozen(new SolidColorBrush(Color.FromArgb(72, r, g, b))),
            PartFillStyle.Outline => null!,
            _ => Frozen(new SolidColorBrush(Color.FromArgb(216, r, g, b))),
        };
        var lineColor = FillStyle switch
        {
            PartFillStyle.Filled => Color.FromRgb((byte)(r * 0.55), (byte)(g * 0.55), (byte)(b * 0.55)),
            _ => Color.FromRgb(r, g, b),
        };
        var pen = new Pen(Frozen(new SolidColorBrush(lineColor)), width) { LineJoin = PenLineJoin.Round };
        pen.Freeze();
        return (fill, pen);
    }

    /// <summary>
    /// Point2L values are fixed-point at 10000 units per millimetre: 25000 becomes 2.5 mm.
    /// </summary>
    private static System.Windows.Point ToMm(Point2L p) => new(p.X / 10000.0, p.Y / 10000.0);
}
