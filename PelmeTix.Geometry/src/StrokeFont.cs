// Glyph data: fonts/rowmans.jhf (Hershey simplex Roman) from Debian's hershey-fonts-data, under the
// Hershey font licence (any use, provided these acknowledgements go with the data):
// - The Hershey Fonts were originally created by Dr. A. V. Hershey while working at the U. S.
//   National Bureau of Standards.
// - The format of the Font data in this distribution was originally created by James Hurt,
//   Cognition, Inc., 900 Technology Park Drive, Billerica, MA 01821.
namespace PelmeTix.Geometry;

/// <summary>
/// Built-in single-stroke font for engraved and marked text: every glyph is a set of open
/// polylines. Text is one line; the height is the cap height. Czech accented letters are drawn as
/// the base letter plus an accent stroke.
/// </summary>
public static class StrokeFont
{
    // Font units, y down: capitals run from CapTop to Baseline, lower case starts at XHeight.
    private const double Baseline = 9, CapTop = -12, XHeight = -5;
    private const string Accented = "áčďéěíňóřšťúůýžÁČĎÉĚÍŇÓŘŠŤÚŮÝŽ";
    private const string Bases = "acdeeinorstuuyzACDEEINORSTUUYZ";
    // a = acute, c = caron, r = ring; one entry per letter of each half of Accented.
    private const string Marks = "accacacacccarac";

    private sealed record Glyph(double Left, double Right, List<Point2D[]> Strokes)
    {
        public double Advance => Right - Left;
    }

    private static readonly Lazy<Dictionary<char, Glyph>> Glyphs = new(Load);

    /// <summary>Advance width in mm of <paramref name="text"/> at cap height <paramref name="height"/>.</summary>
    public static double MeasureWidth(string text, double height) => Units(text) * height / (Baseline - CapTop);

    /// <summary>
    /// Stroke contours of <paramref name="text"/>, centred on <paramref name="origin"/>: across the
    /// <see cref="MeasureWidth"/> advance and on the middle of the capitals (baseline half a
    /// <paramref name="height"/> below), then turned counter-clockwise about it.
    /// </summary>
    public static IReadOnlyList<Contour> Render(string text, Point2D origin, double height, double rotationDegrees)
    {
        var result = new List<Contour>();
        double s = height / (Baseline - CapTop);
        var (sin, cos) = Math.SinCos(rotationDegrees * Math.PI / 180);
        Point2D Place(double u, double v) => new(origin.X + u * cos - v * sin, origin.Y + u * sin + v * cos);
        double pen = -Units(text) / 2;
        foreach (char c in text)
        {
            if (!Glyphs.Value.TryGetValue(c, out var g))
            {
                pen += Missing;
                continue;
            }
            foreach (var stroke in g.Strokes)
            {
                var pts = stroke.Select(p => Place((pen + p.X - g.Left) * s, (Baseline - p.Y) * s - height / 2)).ToList();
                var segs = pts.Zip(pts.Skip(1)).Where(ab => ab.First != ab.Second)
                    .Select(ab => (CurveSegment)new LineSegment(ab.First, ab.Second)).ToList();
                if (segs.Count > 0)
                    result.Add(new Contour(segs, false));
            }
            pen += g.Advance;
        }
        return result;
    }

    /// <summary>A character the font lacks leaves a gap as wide as an "n".</summary>
    private static double Missing => Glyphs.Value['n'].Advance;

    private static double Units(string text) =>
        text.Sum(c => Glyphs.Value.TryGetValue(c, out var g) ? g.Advance : Missing);

    private static Dictionary<char, Glyph> Load()
    {
        using var stream = typeof(StrokeFont).Assembly.GetManifestResourceStream("PelmeTix.Geometry.fonts.rowmans.jhf")!;
        using var reader = new StreamReader(stream);
        var glyphs = new Dictionary<char, Glyph>();
        // Glyphs come in ASCII order from the space on. Columns 0–4 hold the Hershey number, 5–7
        // the count of coordinate pairs (the left/right bounds first); a long glyph may wrap.
        char code = ' ';
        for (string? line; (line = reader.ReadLine()) != null;)
        {
            if (line.Trim().Length == 0) continue;
            int pairs = int.Parse(line.AsSpan(5, 3));
            string data = line[8..];
            while (data.Length < 2 * pairs && reader.ReadLine() is { } more) data += more;
            var strokes = new List<Point2D[]>();
            var cur = new List<Point2D>();
            for (int k = 1; k <= pairs; k++)
            {
                // " R" lifts the pen; other pairs are coordinates offset by 'R'.
                if (k == pairs || data[2 * k] == ' ')
                {
                    if (cur.Count > 1) strokes.Add(cur.ToArray());
                    cur.Clear();
                    continue;
                }
                cur.Add(new Point2D(data[2 * k] - 'R', data[2 * k + 1] - 'R'));
            }
            glyphs[code++] = new Glyph(data[0] - 'R', data[1] - 'R', strokes);
        }
        for (int i = 0; i < Accented.Length; i++)
            glyphs[Accented[i]] = Compose(glyphs[Bases[i]], Bases[i], Marks[i % Marks.Length]);
        return glyphs;
    }

    private static Glyph Compose(Glyph b, char letter, char mark)
    {
        // í takes the stem of i without its dot.
        var strokes = b.Strokes.Where(st => letter != 'i' || st.Any(p => p.Y >= XHeight)).ToList();
        double minX = strokes.Min(st => st.Min(p => p.X)), maxX = strokes.Max(st => st.Max(p => p.X));
        double cx = (minX + maxX) / 2, right = b.Right;
        // Bottom of the accent: above the capitals, or above the x-height for lower case.
        double y = char.IsUpper(letter) ? CapTop - 2 : XHeight - 3;
        if (mark == 'c' && letter is 'd' or 't')
        {
            // ď and ť carry the caron as a short tick beside the ascender.
            strokes.Add([new(maxX + 2, CapTop), new(maxX + 1, CapTop + 3)]);
            right = Math.Max(right, maxX + 3);
        }
        else
            strokes.Add(mark switch
            {
                'a' => [new(cx - 1, y), new(cx + 2, y - 4)],
                'c' => [new(cx - 3, y - 3), new(cx, y), new(cx + 3, y - 3)],
                _ => Enumerable.Range(0, 9).Select(k => new Point2D(
                    cx + 1.5 * Math.Cos(k * Math.PI / 4), y - 1.5 - 1.5 * Math.Sin(k * Math.PI / 4))).ToArray(),
            });
        return new Glyph(b.Left, right, strokes);
    }
}
