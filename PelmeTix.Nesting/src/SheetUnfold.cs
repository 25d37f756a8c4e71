/*
 * Builds the flat blank of a sheet-metal tray whose outer outline is the given contour and whose
 * walls are bent up 90° along its straight edges. Bend90 supplies the neutral arc length and outer
 * setback. The outline is shrunk by the resulting inset to get the bottom, and each long enough
 * straight edge gets a rectangular flap. All pieces are then unioned into one part with holes.
 * Problems are reported as warnings, and failures return a null part instead of throwing. Sharp
 * bends also get dashed bend marks from Dashes.
 */
using System.Globalization;
using Clipper2Lib;
using PelmeTix.Domain;
using PelmeTix.Geometry;
using PelmeTix.Localization;

namespace PelmeTix.Nesting;

/// <summary>
/// Rozvin vaničky z plechu: dno se stěnami ohnutými o 90° podél rovných hran obrysu.
/// </summary>
public static class SheetUnfold
{
    /// <summary>
    /// Clearance added beyond half the bend length at each end of a flap, so flaps meeting at a
    /// corner keep a gap.
    /// </summary>
    public const double CornerGapMm = 0.5;

    public static SheetUnfoldResult Tray(Contour outer, double heightMm, double thicknessMm,
        double dashMm = 10, double gapMm = 3)
    {
        // A null radius selects a sharp bend, so the K-factor is never used here.
        return Tray(outer, heightMm, thicknessMm, null, dashMm, gapMm, null);
    }

    /// <summary>K-faktor podle DIN 6935 z poměru vnitřního poloměru a tloušťky.</summary>
    public static double KFactorDin6935(double innerRadiusMm, double thicknessMm)
    {
        // Thickness and the radius ratio are floored at 0.1. For example, r = t gives log10(1) =
        // 0, so the result is 0.65 / 2 = 0.325. A ratio of 10 gives 1.15, which is clamped to 1,
        // so the result is 0.5.
        double t = Math.Max(0.1, thicknessMm);
        double ratio = Math.Max(0.1, innerRadiusMm / t);
        return Math.Clamp(0.65 + 0.5 * Math.Log10(ratio), 0.1, 1) / 2;
    }

    /// <summary>Ohyb 90°: délka neutrálního oblouku a vnější přesah ohybu.
    /// Bez poloměru je ohyb ostrý (obojí = tloušťka).</summary>
    public static (double, double) Bend90(double thicknessMm, double? innerRadiusMm, double? kFactor = null)
    {
        double t = Math.Max(0.1, thicknessMm);
        if (!innerRadiusMm.HasValue)
            return (t, t);
        // Example: t = 1, r = 2 gives ratio 2 and k ≈ (0.65 + 0.15) / 2 ≈ 0.40. The arc is then
        // π/2 · 2.4 ≈ 3.77 and the setback is 3.
        double r = Math.Max(0, innerRadiusMm.GetValueOrDefault());
        double k = kFactor ?? KFactorDin6935(r, t);
        return (Math.PI / 2 * (r + k * t), r + t);
    }

    public static SheetUnfoldResult Tray(Contour outer, double heightMm, double thicknessMm,
        double? innerRadiusMm, double dashMm = 10, double gapMm = 3, double? kFactor = null)
    {
        var warnings = new List<string>();
        double t = Math.Max(0.1, thicknessMm);
        var (bendLength, setback) = Bend90(t, innerRadiusMm, kFactor);
        // The inset is how far the bend start lies inside the outer outline. The flap runs from
        // that point through half the arc plus the straight wall. Example: a sharp bend with t = 1
        // and height 20 gives inset 0.5 and flap height 19.5.
        double inset = setback - bendLength / 2;
        double flapHeight = bendLength / 2 + heightMm - setback;
        bool sharp = !innerRadiusMm.HasValue;

        // Beyond the setback, the wall needs a straight part of at least half a thickness.
        if (heightMm - setback < t / 2)
            return new SheetUnfoldResult(null, [],
                [L.T("Stěna je nižší než tloušťka plechu – není co ohýbat.")]);

        var corners = new List<Point2D>();
        var straight = new List<bool>();
        // corners[i] starts edge i, and straight[i] says whether that edge may carry a flap.
        // Curves are flattened at 0.05 mm, and their points are marked non-straight.
        foreach (var seg in outer.Segments)
        {
            corners.Add(seg.Start);
            straight.Add(seg is LineSegment);
            if (seg is not LineSegment)
            {
                var pts = new List<Point2D>();
                seg.AppendFlattened(pts, 0.05, true);
                for (int j = 0; j + 1 < pts.Count; j++)
                {
                    corners.Add(pts[j]);
                    straight.Add(false);
                }
            }
        }
        if (corners.Count < 3)
            return new SheetUnfoldResult(null, [],
                [L.T("Obrys dna není mnohoúhelník.")]);

        // Shoelace sum of twice the signed area. A negative sum means clockwise order, so it is
        // reversed to counter-clockwise.
        double area2 = 0;
        for (int j = 0; j < corners.Count; j++)
        {
            var p = corners[j];
            var q = corners[(j + 1) % corners.Count];
            area2 += p.X * q.Y - q.X * p.Y;
        }
        if (area2 < 0)
        {
            corners.Reverse();
            var reversed = new List<bool>(straight.Count);
            for (int j = 0; j < straight.Count; j++)
                reversed.Add(straight[(straight.Count * 2 - 2 - j) % straight.Count]);
            straight = reversed;
        }

        var basePath = new PathD(corners.Select(p => new PointD(p.X, p.Y)));
        // A negative delta shrinks the outline, using a miter limit of 10 and 6 decimals of
        // precision.
        var inner = Clipper.InflatePaths(new PathsD { basePath }, -inset,
            JoinType.Miter, EndType.Polygon, 10, 6);
        // Edges must still match the straight flags one to one, so an offset that drops or adds
        // vertices is rejected.
        if (inner.Count != 1 || inner[0].Count != corners.Count)
            return new SheetUnfoldResult(null, [],
                [L.T("Dno je pro tuto tloušťku plechu příliš malé nebo tvarově složité.")]);

        // Rotates and orients the bottom so that bottom[e] corresponds to corners[e].
        var bottom = AlignTo(inner[0], corners);
        var pieces = new PathsD { new PathD(bottom) };
        var bendLines = new List<(Point2D, Point2D)>();
        var flaps = new List<PathD>();
        int n = bottom.Count;
        double margin = bendLength / 2 + CornerGapMm;

        for (int e = 0; e < n; e++)
        {
            if (!straight[e])
                continue;
            var a = bottom[e];
            var b = bottom[(e + 1) % n];
            double dx = b.x - a.x;
            double dy = b.y - a.y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // The edge must hold both end margins plus one dash for a sharp bend, or one thickness
            // otherwise. With t = 1 and a 10 mm dash, edges of 12 mm or less get no wall.
            if (len <= 2 * margin + (sharp ? dashMm : t))
            {
                warnings.Add(L.T("Hrana {0} mm je na chlopeň příliš krátká – stěna tam není.",
                    new object[] { len.ToString("0.#", CultureInfo.CurrentCulture) }));
                continue;
            }
            double ux = dx / len;
            double uy = dy / len;
            // The edge direction rotated clockwise, which points outward on a counter-clockwise
            // bottom.
            double nx = uy;
            double ny = -ux;
            var s0 = new PointD(a.x + ux * margin, a.y + uy * margin);
            var s1 = new PointD(b.x - ux * margin, b.y - uy * margin);
            var flap = new PathD
            {
                s0,
                s1,
                new PointD(s1.x + nx * flapHeight, s1.y + ny * flapHeight),
                new PointD(s0.x + nx * flapHeight, s0.y + ny * flapHeight),
            };
            // The union copy starts 0.01 mm inside the bottom so the two overlap instead of
            // touching along a hairline. The warning test uses the exact flap.
            var joined = new PathD
            {
                new PointD(s0.x - nx * 0.01, s0.y - ny * 0.01),
                new PointD(s1.x - nx * 0.01, s1.y - ny * 0.01),
                flap[2],
                flap[3],
            };
            flaps.Add(flap);
            pieces.Add(joined);
            bendLines.Add((new Point2D(s0.x, s0.y), new Point2D(s1.x, s1.y)));
        }
        if (bendLines.Count == 0)
            warnings.Add(L.T("Žádná rovná hrana pro stěnu."));

        // Pairwise flap test. Setting i past the end stops after the first overlap, so only one
        // warning is added.
        for (int i = 0; i < flaps.Count; i++)
        {
            for (int j = i + 1; j < flaps.Count; j++)
            {
                var overlap = Clipper.Intersect(new PathsD { flaps[i] }, new PathsD { flaps[j] }, FillRule.NonZero, 6);
                if (overlap.Sum(p => Math.Abs(Clipper.Area(p))) > 0.001)
                {
                    warnings.Add(L.T("Stěny se v rozvinu překrývají (vnitřní roh obrysu) – vaničku nejde rozvinout v jednom kuse."));
                    i = flaps.Count;
                    break;
                }
            }
        }

        // All pieces are made positive so the NonZero union adds them instead of cancelling them.
        for (int j = 0; j < pieces.Count; j++)
        {
            if (!Clipper.IsPositive(pieces[j]))
            {
                var flipped = new PathD(pieces[j]);
                flipped.Reverse();
                pieces[j] = flipped;
            }
        }

        var united = Clipper.Union(pieces, null, FillRule.NonZero, 6);
        // The largest positive path is the outer edge, and negative paths larger than 0.001 become
        // holes.
        var outline = united.Where(Clipper.IsPositive)
            .OrderByDescending(p => Clipper.Area(p))
            .FirstOrDefault();
        if (outline == null)
            return new SheetUnfoldResult(null, bendLines,
                [.. warnings, L.T("Rozvin se nepodařilo sestavit.")]);

        var outerContour = Polygon(Clipper.SimplifyPath(outline, 0.0001, true));
        var holes = united
            .Where(p => !Clipper.IsPositive(p) && Math.Abs(Clipper.Area(p)) > 0.001)
            .Select(p => Polygon(Clipper.SimplifyPath(p, 0.0001, true)))
            .ToList();
        // Bend marks are drawn only for sharp bends.
        var marks = sharp
            ? bendLines.SelectMany(b => Dashes(b.Item1, b.Item2, dashMm, gapMm)).ToList()
            : new List<Contour>();
        var part = PartGeometry.Create(outerContour, holes, 0.01, null, marks);

        var bounds = outerContour.Bounds;
        // Bend lines are offset by the first two components of the outline's Bounds.
        var shifted = bendLines
            .Select(b => (new Point2D(b.Item1.X - bounds.Item1, b.Item1.Y - bounds.Item2),
                          new Point2D(b.Item2.X - bounds.Item1, b.Item2.Y - bounds.Item2)))
            .ToList();
        return new SheetUnfoldResult(part, shifted, warnings);
    }

    /// <summary>Srovná body odsazeného obrysu tak, aby začínaly u prvního rohu
    /// a šly stejným směrem jako rohy.</summary>
    private static List<PointD> AlignTo(PathD path, List<Point2D> corners)
    {
        // Starts at the offset vertex nearest corners[0]. It walks backward when the path is
        // clockwise, to match the counter-clockwise corners.
        int count = path.Count;
        int start = 0;
        double best = double.MaxValue;
        for (int j = 0; j < count; j++)
        {
            double dx = path[j].x - corners[0].X;
            double dy = path[j].y - corners[0].Y;
            double d2 = dx * dx + dy * dy;
            if (d2 < best)
            {
                best = d2;
                start = j;
            }
        }
        var result = new List<PointD>(count);
        bool ccw = Clipper.IsPositive(path);
        for (int j = 0; j < count; j++)
            result.Add(path[ccw ? (start + j) % count : (start - j + count) % count]);
        return result;
    }

    /// <summary>
    /// Makes a closed contour of straight segments, including the closing edge from the last point
    /// back to the first.
    /// </summary>
    private static Contour Polygon(PathD path)
    {
        var segments = new List<CurveSegment>(path.Count);
        for (int j = 0; j < path.Count; j++)
        {
            var p = path[j];
            var q = path[(j + 1) % path.Count];
            segments.Add(new LineSegment(new Point2D(p.x, p.y), new Point2D(q.x, q.y)));
        }
        return new Contour(segments, true);
    }

    /// <summary>Čárkovaná čára ohybu (alespoň dvě čárky).</summary>
    public static IEnumerable<Contour> Dashes(Point2D from, Point2D to, double dash, double gap)
    {
        double len = (to - from).Length;
        if (len < 1e-6)
            yield break;
        double ux = (to.X - from.X) / len;
        double uy = (to.Y - from.Y) / len;
        // At least two dashes are made. Their length is stretched so that count dashes and count+1
        // gaps fill the line exactly. Example: len 50, dash 10, gap 3 gives floor(47/13) = 3
        // dashes of (50 − 12) / 3 ≈ 12.67.
        int count = Math.Max(2, (int)Math.Floor((len - gap) / (dash + gap)));
        double d = (len - (count + 1) * gap) / count;
        // On short lines, the gaps shrink to 0.5 and the dashes stay at least 0.5 long.
        if (d <= 0.5)
        {
            d = Math.Max(0.5, (len - (count + 1) * 0.5) / count);
            gap = 0.5;
        }
        double s = gap;
        for (int j = 0; j < count; j++)
        {
            yield return new Contour(
                [new LineSegment(new Point2D(from.X + ux * s, from.Y + uy * s),
                                 new Point2D(from.X + ux * (s + d), from.Y + uy * (s + d)))],
                false);
            s += d + gap;
        }
    }
}
