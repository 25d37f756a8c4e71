using System.Runtime.CompilerServices;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

/// <summary>Outline fonts: glyph outlines interpreted into plain entities, so nothing downstream
/// knows text exists.  The host registers the outline supplier.</summary>
public static class SketchFonts
{
    /// <summary>Character outlines as +Y-up path tables, one table per line: each table is its
    /// contours.</summary>
    public static Func<SketchFontSpec, string, IReadOnlyList<IReadOnlyList<IReadOnlyList<Point2D>>>>? Outlines { get; set; }

    /// <summary>Expanded paths per text entity.</summary>
    private static readonly ConditionalWeakTable<SketchText, IReadOnlyList<SketchEntity>> Cache = new();

    /// <summary>Paths of an outline font's text — entities positioned absolutely: offset by the
    /// text's position, rotated about it, stamped with its layer.  Empty for plain fonts or
    /// before registration.</summary>
    public static IReadOnlyList<SketchEntity> Paths(SketchText t)
    {
        // Cached per text instance; weak keys let entries go with their texts.
        if (!t.IsOutlineFont || Outlines is null) return Array.Empty<SketchEntity>();
        // The generator runs only on a miss; later edits to the text make a new record instance
        // and so a new entry.
        return Cache.GetValue(t, text =>
        {
            var spec = new SketchFontSpec(text.Font, text.Bold, text.Italic, text.Height, text.Spacing);
            var tables = Outlines(spec, text.Text);
            // Welding and measurement are unrotated local-space work; the rotation is
            // applied once while emitting the path.
            var local = SketchAdvanced.OutlineText(tables, default, text.Weld);
            double radians = text.RotationDegrees * Math.PI / 180;
            double cos = Math.Cos(radians), sin = Math.Sin(radians);
            // Standard counter-clockwise rotation about the text's position, then offset by it.
            Point2D Place(Point2D p) => new(
                text.Position.X + p.X * cos - p.Y * sin,
                text.Position.Y + p.X * sin + p.Y * cos);
            // Lines are rotated and placed, other entities moved by the text's position; all take
            // the text's layers, and fill applies only on the marking layer.
            var result = (from e in local
                          select e is SketchLine s
                              ? s with { A = Place(s.A), B = Place(s.B) }
                              : e.Moved(text.Position)
                          into e
                          select e with
                          {
                              Layer = text.Layer,
                              ColorLayer = text.ColorLayer,
                              Fill = text.Fill && text.Layer == SketchLayer.Marking,
                          }).ToList();
            return result;
        });
    }

    /// <summary>Rightmost extent of the text's outlines in local space; 0 before registration.</summary>
    public static double LocalWidth(SketchText t)
    {
        // Calls the supplier directly, so nothing here is cached.
        if (Outlines is null) return 0;
        double width = 0;
        foreach (var line in Outlines(new SketchFontSpec(t.Font, t.Bold, t.Italic, t.Height, t.Spacing), t.Text))
            foreach (var contour in line)
                foreach (var p in contour)
                    width = Math.Max(width, p.X);
        return width;
    }

    /// <summary>Replaces outline-font texts with their paths, so output that walks the cut
    /// segments sees them.</summary>
    public static Sketch ExpandTexts(Sketch sketch)
    {
        var texts = sketch.Entities.OfType<SketchText>().Where(t => t.IsOutlineFont).ToList();
        // Without a supplier the outline texts are kept rather than removed with nothing to
        // replace them.
        if (texts.Count == 0 || Outlines is null) return sketch;
        // Removing first also detaches dimensions that referenced the texts, since their ids do
        // not carry over to the paths.
        var s = sketch.Remove(texts.Select(t => t.Id).ToList());
        foreach (var t in texts) s = s.AddRange(Paths(t));
        return s;
    }
}
