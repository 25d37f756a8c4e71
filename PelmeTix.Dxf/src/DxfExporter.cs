using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf;

/// <summary>
/// Export rozmístění a dílů do DXF (jeden soubor na plech nebo všechny plechy vedle sebe, vrstvy a popisy podle
/// <see cref="DxfExportOptions"/>) – stejné kreslení plechu jako u SVG a LightBurnu (<see cref="SvgExporter"/>),
/// jen jiný zapisovač. Gravírované popisy dílů a zbytků počítá i pro ostatní exporty.
/// </summary>
public static partial class DxfExporter
{
    public static IReadOnlyList<string> ExportLayout(ProjectState state, string filePath, DxfExportOptions? options = null)
    {
        options ??= DxfExportOptions.Default;
        return SvgExporter.ExportLayout(state, filePath, options, (_, _, o) => new DxfDocument(o), ".dxf");
    }

    /// <summary>One part in its own coordinates: holes and cut lines first, then the outline, then marking.</summary>
    public static void ExportPart(PartGeometry geometry, string filePath, DxfExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        options ??= DxfExportOptions.Default;
        var doc = new DxfDocument(options);
        SvgExporter.WritePart(doc, geometry, Similarity2D.Identity, options);
        SvgExporter.Save(doc, filePath);
    }

    /// <summary>
    /// Gravírovaný popis umístěného dílu jednotahovým písmem (souřadnice plechu), vodorovně v místě s nejvíc materiálu;
    /// prázdný, když se nevejde ani v <see cref="DxfExportOptions.EngraveLabelMinHeightMm"/>.
    /// </summary>
    public static IReadOnlyList<Contour> EngravedLabel(PartGeometry geometry, Placement placement, string text, DxfExportOptions options)
        => EngravedLabelSpot(geometry, placement, text, options) is var (spot, height)
            ? StrokeFont.Render(text, spot, height, 0)
            : [];

    /// <summary>
    /// Střed a výška popisu dílu: největší výška do <see cref="DxfExportOptions.EngraveLabelHeightMm"/>, s níž se text
    /// vejde do materiálu (mimo otvory); <c>null</c>, když se nevejde.
    /// </summary>
    public static (Point2D Spot, double Height)? EngravedLabelSpot(PartGeometry geometry, Placement placement, string text, DxfExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(options);
        var contours = geometry.TransformedContours(placement).ToList();
        if (contours[0].ToPolygon(geometry.ToleranceMm, true) is not { } outer)
            return null;
        var holes = contours.Skip(1).Select(h => h.ToPolygon(geometry.ToleranceMm, false)).OfType<Polygon>();
        return Spot(new Shape(outer, holes), text, options.EngraveLabelHeightMm, options.EngraveLabelMinHeightMm);
    }

    /// <summary>Gravírovaný popis zbytku plechu („ZBYTEK 1250 x 1500 TL 6 S235") jednotahovým písmem.</summary>
    public static IReadOnlyList<Contour> RemnantLabel(RemnantCut remnant, SheetStock stock, DxfExportOptions options)
        => RemnantLabelSpot(remnant, stock, options) is var (text, spot, height)
            ? StrokeFont.Render(text, spot, height, 0)
            : [];

    /// <summary>
    /// Text, střed a výška popisu zbytku: rozměr největšího kusu zbytku, tloušťka a materiál, nejvýš
    /// <see cref="DxfExportOptions.RemnantLabelHeightMm"/> vysoko; <c>null</c>, když zbytek není nebo se text nevejde.
    /// </summary>
    public static (string Text, Point2D Spot, double Height)? RemnantLabelSpot(RemnantCut remnant, SheetStock stock, DxfExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(remnant);
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(options);
        if (remnant.LargestRemnant is not { } piece)
            return null;
        var box = piece.Bounds;
        string text = L.TI("ZBYTEK {0:0} x {1:0} TL {2:0.##} {3}",
            GeoUnits.ToMillimeters(box.Width), GeoUnits.ToMillimeters(box.Height), stock.ThicknessMm, stock.Material).Trim();
        return Spot(piece, text, options.RemnantLabelHeightMm, options.EngraveLabelMinHeightMm) is var (spot, height)
            ? (text, spot, height)
            : null;
    }

    /// <summary>
    /// Centre (the point of the material farthest from its edges) and the largest height from
    /// <paramref name="maxHeight"/> down, in steps, whose text box fits into the material; the box is
    /// the advance width by 1.5 × the cap height (descenders and accents).
    /// </summary>
    private static (Point2D Spot, double Height)? Spot(Shape material, string text, double maxHeight, double minHeight)
    {
        if (string.IsNullOrWhiteSpace(text) || !(maxHeight > 0) || InteriorPoint.Find(material) is not var (point, clearance))
            return null;
        var centre = new Point2D(GeoUnits.ToMillimeters(point.X), GeoUnits.ToMillimeters(point.Y));
        double k = StrokeFont.MeasureWidth(text, 1);
        // A box whose half diagonal is within the clearance always fits.
        double safe = Math.Min(maxHeight, GeoUnits.ToMillimeters(clearance) / Math.Sqrt(k * k / 4 + 0.5625));
        double height = maxHeight;
        while (height > safe && !Fits(material, centre, k * height, 1.5 * height))
            height *= 0.85;
        height = Math.Max(height, safe);
        return height >= minHeight ? (centre, height) : null;
    }

    private static bool Fits(Shape material, Point2D centre, double width, double height)
    {
        var box = Shape.Rectangle(GeoUnits.ToInternal(centre.X - width / 2), GeoUnits.ToInternal(centre.Y - height / 2),
            Math.Max(1, GeoUnits.ToInternal(width)), Math.Max(1, GeoUnits.ToInternal(height)));
        return PolygonOps.Difference(box, material).Sum(s => s.Area) <= 1e-6 * box.Area;
    }
}
