/*
 * Parses a G-code program into a list of moves in millimetres, and each move can turn itself into
 * a line or arc segment. Read strips comments from each line and splits the rest into
 * letter–number words. It then keeps modal state across lines: motion mode, feed, unit factor,
 * arc-centre mode and current position. Every move starts where the previous one ended, beginning
 * at the origin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PelmeTix.Geometry;
using PelmeTix.Localization;

namespace PelmeTix.Dxf;

/// <summary>One move of a G-code program (a line or a circular arc), in millimetres.</summary>
public sealed record GCodeMove(bool Rapid, Point2D From, Point2D To, Point2D? Center, bool Clockwise, double Feed)
{
    /// <summary>The move as a geometry path segment.</summary>
    public CurveSegment Segment
    {
        get
        {
            // Moves without a centre are straight lines, rapid or cut.
            if (Center is not { } center)
                return new LineSegment(From, To);
            double radius = (From - center).Length;
            double a0 = Math.Atan2(From.Y - center.Y, From.X - center.X);
            // The raw angle difference is pushed into the arc's direction, so clockwise sweeps end
            // up negative and counter-clockwise ones positive. For example, a start at 0 and an
            // end at π/2 with Clockwise give −3π/2. Equal start and end points give a full ±2π
            // circle, not zero.
            double sweep = Math.Atan2(To.Y - center.Y, To.X - center.X) - a0;
            if (Clockwise)
            {
                while (sweep >= -1e-9) sweep -= Math.PI * 2;
            }
            else
            {
                while (sweep <= 1e-9) sweep += Math.PI * 2;
            }
            return new ArcSegment(center, radius, a0, sweep);
        }
    }
}

/// <summary>
/// Small G-code reader: understands absolute G0/G00 (rapid) and G1/G01 (cut) moves, the two arc forms
/// (G2/G3 with IJ or R), dwells (G4), the unit words and the arc centre modes (G90.1/G91.1). Meant for
/// inspecting and comparing the plugin's own output in tests and tooling, not for arbitrary programs:
/// whitespace inside a number is tolerated (copy-paste from printouts). Everything is returned in millimetres.
/// </summary>
public static class GCodeReader
{
    /// <summary>Parses the program into the list of successive moves starting from the origin.</summary>
    public static List<GCodeMove> Read(string text, GCodePost? post = null)
    {
        post ??= GCodePost.Default;
        var moves = new List<GCodeMove>();
        // The post's unit is the starting scale only; G20/G70 or G21/G71 in the program change it
        // for every later line, including feeds.
        double toMm = post.Inches ? 25.4 : 1.0;
        bool centerAbsolute = post.Arcs == GCodeArcFormat.CenterAbsolute;

        // -1 means no motion word has been seen yet, so coordinates before the first G0–G3 produce
        // no move.
        int gMotion = -1;
        double feed = 0.0;
        var pos = new Point2D(0.0, 0.0);
        int lineNo = 0;

        // lineNo counts blank and comment-only lines too, so error messages match the text's own
        // line numbers.
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            lineNo++;
            string s = StripComments(raw).Trim().ToUpperInvariant();
            if (s.Length == 0 || s == "%") continue;
            bool dwell = false;
            double? x = null, y = null, i = null, j = null, r = null, f = null;
            int? motion = null;
            foreach ((char letter, double value) in Words(s, lineNo))
            {
                switch (letter)
                {
                    case 'G':
                        // Scaling by ten keeps decimal G codes distinct: G1 and G01 become 10,
                        // G90.1 becomes 901, and G4 becomes 40. Codes not listed here, G90 among
                        // them, are ignored.
                        int g = (int)Math.Round(value * 10);
                        switch (g)
                        {
                            case 0: case 10: case 20: case 30: motion = g / 10; break;
                            case 40: dwell = true; break;
                            case 200: case 700: toMm = 25.4; break;
                            case 210: case 710: toMm = 1.0; break;
                            case 910: throw new FormatException(L.T("Řádek {0}: přírůstkové souřadnice (G91) nejsou podporované.", lineNo));
                            case 901: centerAbsolute = true; break;
                            case 911: centerAbsolute = false; break;
                        }
                        break;
                    case 'X': x = value; break;
                    case 'Y': y = value; break;
                    case 'I': i = value; break;
                    case 'J': j = value; break;
                    case 'R': r = value; break;
                    case 'F': f = value; break;
                }
            }
            if (motion is { } mv) gMotion = mv;
            // Feed is modal. An F on a dwell line is not taken as a feed rate.
            if (f is { } fv && !dwell) feed = fv * toMm;
            // Lines with only modal words, such as units, feed or a bare G code, update state but
            // add no move.
            if (dwell || (x is null && y is null) || gMotion < 0)
                continue;
            // A missing axis keeps the current coordinate.
            var target = new Point2D(x is { } xv ? xv * toMm : pos.X, y is { } yv ? yv * toMm : pos.Y);
            if (gMotion is 2 or 3)
            {
                // R wins over I/J when both are present. In absolute-centre mode I/J are the
                // centre itself; otherwise they are offsets from the start point.
                Point2D center = r is { } rv
                    ? CenterFromRadius(pos, target, rv * toMm, clockwise: gMotion == 2)
                    : centerAbsolute
                        ? new Point2D((i ?? 0.0) * toMm, (j ?? 0.0) * toMm)
                        : new Point2D(pos.X + (i ?? 0.0) * toMm, pos.Y + (j ?? 0.0) * toMm);
                moves.Add(new GCodeMove(false, pos, target, center, gMotion == 2, feed));
            }
            else
            {
                moves.Add(new GCodeMove(gMotion == 0, pos, target, null, false, feed));
            }
            pos = target;
        }
        return moves;
    }

    private static string StripComments(string line)
    {
        // A semicolon ends the line. Each (…) comment is replaced by a space so the words on
        // either side stay apart, and an unclosed parenthesis drops the rest of the line.
        int semi = line.IndexOf(';');
        if (semi >= 0) line = line.Substring(0, semi);
        for (;;)
        {
            int open = line.IndexOf('(');
            if (open < 0) break;
            int close = line.IndexOf(')', open);
            line = close < 0 ? line.Substring(0, open) : line.Substring(0, open) + " " + line.Substring(close + 1);
        }
        return line;
    }

    /// <summary>The program's words: a letter followed by the signed number, whitespace in between allowed.</summary>
    private static List<(char Letter, double Value)> Words(string line, int lineNo)
    {
        var result = new List<(char, double)>();
        int k = 0;
        while (k < line.Length)
        {
            char c = line[k];
            if (!char.IsLetter(c)) { k++; continue; }
            int start = ++k;
            // Consume the number, tolerating whitespace inside it (printouts sometimes break words up).
            while (k < line.Length && (char.IsDigit(line[k]) || line[k] is '.' or '-' or '+' or ' '))
            {
                // A space ends the number only when a letter follows it. So "X 12 .5 Y3" reads X
                // as 12.5 and then Y as 3.
                if (line[k] == ' ' && k > start && NextIsLetter(line, k))
                    break;
                k++;
            }
            string text = line[start..k].Replace(" ", "");
            if (text.Length == 0)
                continue;
            // Words whose text does not parse, such as a lone "-", are dropped silently.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                result.Add((c, value));
        }
        return result;
    }

    private static bool NextIsLetter(string line, int k)
    {
        while (k < line.Length && line[k] == ' ') k++;
        return k < line.Length && char.IsLetter(line[k]);
    }

    private static Point2D CenterFromRadius(Point2D a, Point2D b, double r, bool clockwise)
    {
        Point2D mid = a + (b - a) * 0.5;
        double chord = (b - a).Length;
        // Coincident endpoints give no usable chord, so the start point is returned as the centre.
        if (chord < 1e-12)
            return a;
        double radius = Math.Abs(r);
        // The offset is clamped to zero when the radius is shorter than half the chord, which
        // places the centre at the chord's midpoint.
        double offset = Math.Sqrt(Math.Max(0.0, radius * radius - chord * chord / 4.0));
        var normal = new Point2D(-(b.Y - a.Y) / chord, (b.X - a.X) / chord);
        // normal points left of a→b. A positive R with clockwise motion puts the centre on the
        // right; a negative R or counter-clockwise motion flips it. For a=(0,0), b=(10,0), R=5 the
        // offset is 0 and the centre is (5,0).
        return clockwise == r > 0.0 ? mid - normal * offset : mid + normal * offset;
    }
}
