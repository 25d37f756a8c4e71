using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;

namespace PelmeTix.App;

/// <summary>The machine's font catalogue plus text → vector outlines.</summary>
internal static class WindowsFonts
{
    /// <summary>
    /// Built on first read of Families and kept for the process lifetime; fonts installed later are
    /// not picked up.
    /// </summary>
    private static IReadOnlyList<string>? _families;

    /// <summary>Font family names present on this machine.</summary>
    public static IReadOnlyList<string> Families => _families ??=
        Fonts.SystemFontFamilies.Select(f => f.Source).Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>Text → outlines via WPF <see cref="GlyphRun"/>: Y-up glyph paths flattened to polygons and flipped Y-down to
    /// DXF's frame. One entry per visible character (spaces just advance), so string arrays stay index-parallel.</summary>
    public static IReadOnlyList<IReadOnlyList<IReadOnlyList<Point2D>>> Outlines(SketchFontSpec spec, string text)
    {
        // Empty when the face has no glyph table or the height is not positive; callers get no
        // outlines, not an error.
        var result = new List<IReadOnlyList<IReadOnlyList<Point2D>>>();
        var typeface = new Typeface(new FontFamily(spec.Family), spec.Italic ? FontStyles.Italic : FontStyles.Normal,
            spec.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        // The negated comparison also rejects a NaN height.
        if (!typeface.TryGetGlyphTypeface(out var glyph) || !(spec.Height > 0)) return result;

        // Height is the cap height the user asked for; size the em accordingly.
        var capRatio = glyph.CapsHeight > 0.05 ? glyph.CapsHeight : 0.7;
        // Example: a 10 mm cap height on a face whose caps are 0.7 em gives a 14.29 em size.
        var emSize = spec.Height / capRatio;
        double pen = 0;
        for (int i = 0; i < text.Length; i++)
        {
            // A surrogate pair is read as one code point and the index skips its low half, so
            // emoji and astral letters are not split.
            var cp = char.IsSurrogatePair(text, i) ? char.ConvertToUtf32(text, i++) : text[i];
            // Control characters such as tab and newline produce no outline and do not advance the
            // pen.
            if (cp < 32) continue;
            // A missing character falls back to the '?' glyph; if that is missing too, id stays 0.
            if (!glyph.CharacterToGlyphMap.TryGetValue(cp, out var id)) glyph.CharacterToGlyphMap.TryGetValue('?', out id);
            // Advance widths are in em units, so they scale by emSize; an unknown glyph advances
            // half an em.
            double advance = glyph.AdvanceWidths.TryGetValue(id, out var aw) ? aw * emSize : emSize * 0.5;
            if (cp != ' ')
            {
                var run = new GlyphRun(glyph, 0, false, emSize, 1, new[] { id }, new Point(pen, 0), new[] { advance }, null, null, null, null, null, null);
                // Flattening at 0.01 absolute turns curves into line segments at that tolerance in
                // output units.
                var geom = run.BuildGeometry().GetFlattenedPathGeometry(0.01, ToleranceType.Absolute);
                var glyphContours = new List<IReadOnlyList<Point2D>>();
                foreach (var fig in geom.Figures)
                {
                    var ring = new List<Point2D> { Flip(fig.StartPoint) };
                    foreach (var seg in fig.Segments)
                        if (seg is System.Windows.Media.LineSegment ls) ring.Add(Flip(ls.Point));
                        else if (seg is PolyLineSegment pl) foreach (var p in pl.Points) ring.Add(Flip(p));
                    // Figures with fewer than three points enclose no area and are dropped.
                    if (ring.Count >= 3) glyphContours.Add(ring);
                }
                // A visible character whose glyph draws nothing adds an empty entry, which keeps index
                // alignment with the input string.
                result.Add(glyphContours);
            }
            // Spacing is added after every advanced character, including spaces.
            pen += advance + spec.Spacing;
        }
        return result;
    }

    /// <summary>
    /// Glyph space is Y-down in WPF; negating Y gives the Y-up frame the caller expects.
    /// </summary>
    private static Point2D Flip(Point p) => new(p.X, -p.Y);
}
