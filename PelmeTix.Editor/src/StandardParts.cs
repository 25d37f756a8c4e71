/*
 * Turns a chosen standard shape and a list of dimension values into part geometry. Parameters
 * defines the symbols, labels and defaults of each shape in a fixed order. Defaults, DefaultName
 * and Create all read the value list by that same position, so reordering a shape's parameters
 * changes the meaning of every index used for it. Create first checks the count, finiteness, sign
 * and integrality of the values. It then runs a per-shape branch that checks the dimensions
 * against each other, builds the outer contour from line and arc segments, and collects hole
 * circles. Both go to PartGeometry.Create with the tolerance, and invalid dimensions surface as
 * the GeometryException built by Error.
 */
using System.Globalization;
using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Editor;

/// <summary>
/// Builds standard parametric parts: label names, canonical dimension order and final geometry
/// that fits the editor's hard limits.
/// </summary>
public static class StandardParts
{
    /// <summary>All shapes the wizard offers.</summary>
    public static IReadOnlyList<StandardShape> All { get; } = Enum.GetValues<StandardShape>();

    /// <summary>Display title of the shape.</summary>
    public static string Title(StandardShape shape)
    {
        // Shapes without a case fall back to the enum member name.
        return shape switch
        {
            StandardShape.Rectangle => L.T("Čtverec / obdélník"),
            StandardShape.Circle => L.T("Kruh"),
            StandardShape.Ring => L.T("Prstenec / podložka"),
            StandardShape.Triangle => L.T("Trojúhelník"),
            StandardShape.RoundFlange => L.T("Kruhová příruba"),
            StandardShape.SquareFlange => L.T("Čtvercová příruba"),
            StandardShape.LShape => L.T("Profil L"),
            StandardShape.UShape => L.T("Profil U"),
            StandardShape.Lug => L.T("Oko (úchyt)"),
            StandardShape.BaseWithTwoLugs => L.T("Základna se 2 oky"),
            StandardShape.SlopedSupport => L.T("Podpěra se šikmou hranou"),
            StandardShape.GridPlate => L.T("Deska s otvory v mřížce"),
            StandardShape.TopRoundedPlate => L.T("Podpěra s otvory v řadě"),
            StandardShape.TaperedLug => L.T("Vzpěra s okem"),
            _ => shape.ToString(),
        };
    }

    /// <summary>Parameter labels with symbols in canonical order.</summary>
    public static IReadOnlyList<StandardParameter> Parameters(StandardShape shape)
    {
        // Each entry is built by P as symbol, label, default value and an optional count flag. Its
        // position in the list is the index that Create, DefaultName and Defaults read, e.g. for
        // RoundFlange v[3] is the count n and v[4] the hole diameter o. Entries flagged as counts
        // must be whole numbers in Create. An unknown shape yields an empty list, so Create
        // accepts only an empty value list and then rejects the shape in its default branch.
        return shape switch
        {
            // A šířka, B výška, R rádius rohů
            StandardShape.Rectangle => [P("A", L.T("Šířka"), 200), P("B", L.T("Výška"), 100), P("R", L.T("Rádius rohů"), 0)],
            StandardShape.Circle => [P("D", L.T("Průměr"), 100)],
            StandardShape.Ring => [P("D", L.T("Vnější průměr"), 100), P("d", L.T("Vnitřní průměr"), 50)],
            // A základna, B výška, C posun vrcholu (0 = pravoúhlý)
            StandardShape.Triangle => [P("A", L.T("Základna"), 200), P("B", L.T("Výška"), 150),
                P("C", L.T("Posun vrcholu (0 = pravoúhlý)"), 100)],
            StandardShape.RoundFlange => [P("D", L.T("Vnější průměr"), 200), P("d", L.T("Vnitřní průměr (0 = bez otvoru)"), 80),
                P("k", L.T("Roztečná kružnice"), 150), P("n", L.T("Počet otvorů"), 4, isCount: true), P("o", L.T("Průměr otvorů"), 14)],
            StandardShape.SquareFlange => [P("A", L.T("Strana"), 200), P("R", L.T("Rádius rohů"), 10),
                P("d", L.T("Středový otvor (0 = bez otvoru)"), 60),
                P("e", L.T("Rozteč otvorů"), 150), P("o", L.T("Průměr otvorů"), 14)],
            StandardShape.LShape => [P("A", L.T("Šířka"), 150), P("B", L.T("Výška"), 100), P("t", L.T("Šířka ramene"), 30)],
            StandardShape.UShape => [P("A", L.T("Šířka"), 150), P("B", L.T("Výška"), 100), P("t", L.T("Šířka ramene"), 30)],
            StandardShape.Lug => [P("A", L.T("Šířka"), 100), P("B", L.T("Celková výška"), 110),
                P("d", L.T("Průměr otvoru (0 = bez otvoru)"), 37),
                P("h", L.T("Výška středu otvoru od spodní hrany (0 = střed oblouku)"), 70), P("R", L.T("Rádius spodních rohů"), 0)],
            // A šířka základny, t tloušťka, E rozteč otvorů, d otvor, h výška otvorů, R rádius ok, e rozteč ok, c výška ok
            StandardShape.BaseWithTwoLugs => [P("A", L.T("Šířka základny"), 350), P("t", L.T("Tloušťka základny"), 20),
                P("E", L.T("Rozteč otvorů"), 220), P("d", L.T("Průměr otvorů"), 37),
                P("h", L.T("Výška otvorů od spodní hrany"), 80), P("R", L.T("Rádius ok"), 50),
                P("e", L.T("Rozteč středů ok"), 202.3), P("c", L.T("Výška středů ok od spodní hrany"), 70)],
            // A šířka, B výška levé strany, R rádius oblouku, d otvor, h výška pravé strany
            StandardShape.SlopedSupport => [P("A", L.T("Šířka"), 120), P("B", L.T("Výška levé strany (střed oblouku)"), 75),
                P("R", L.T("Rádius oblouku"), 25), P("d", L.T("Průměr otvoru (0 = bez otvoru)"), 18),
                P("h", L.T("Výška pravé strany"), 30)],
            // A šířka, B výška, R rádius rohů, c sloupce, r řady, X rozteč sloupců, Y rozteč řad, o otvor
            StandardShape.GridPlate => [P("A", L.T("Šířka"), 150), P("B", L.T("Výška"), 220), P("R", L.T("Rádius rohů"), 19),
                P("c", L.T("Sloupců otvorů"), 2, true), P("r", L.T("Řad otvorů"), 2, true), P("X", L.T("Rozteč sloupců"), 100),
                P("Y", L.T("Rozteč řad"), 180), P("o", L.T("Průměr otvorů"), 20)],
            // A šířka, B výška, R rádius horních rohů, n počet otvorů, o otvor, h výška otvorů, e rozteč
            StandardShape.TopRoundedPlate => [P("A", L.T("Šířka"), 250), P("B", L.T("Výška"), 100), P("R", L.T("Rádius horních rohů"), 25),
                P("n", L.T("Počet otvorů"), 3, true), P("o", L.T("Průměr otvorů"), 20),
                P("h", L.T("Výška otvorů od spodní hrany"), 75), P("e", L.T("Rozteč otvorů"), 100)],
            // A šířka základny, B výška středu oka od základny, R rádius oblouku, d otvor
            StandardShape.TaperedLug => [P("A", L.T("Šířka základny"), 100), P("B", L.T("Výška středu oka od základny"), 76),
                P("R", L.T("Rádius oblouku"), 25), P("d", L.T("Průměr otvoru (0 = bez otvoru)"), 20)],
            _ => [],
        };
    }

    /// <summary>Factory defaults in <see cref="Parameters(StandardShape)"/> order.</summary>
    public static double[] Defaults(StandardShape shape) => [.. Parameters(shape).Select(p => p.DefaultValue)];

    /// <summary>Initial part name such as <c>Deska 150×200</c>.</summary>
    public static string DefaultName(StandardShape shape, IReadOnlyList<double> v)
    {
        // Formats with at most two decimals in the current culture, so 150 prints as 150 and 202.3
        // keeps its one decimal with the culture's separator.
        static string F(double x) => x.ToString("0.##", CultureInfo.CurrentCulture);
        // Reads v by the Parameters order and needs at least that many values. Some names show a
        // derived overall height rather than one input. BaseWithTwoLugs adds lug radius and lug
        // center height (defaults 50 + 70 give 350×120). SlopedSupport and TaperedLug add the arc
        // radius to the arc-center height (75 + 25 = 100, 76 + 25 = 101). Rectangle uses the
        // square name only when A equals B exactly.
        return shape switch
        {
            StandardShape.Rectangle => (v[0] == v[1] ? L.T("Čtverec") : L.T("Obdélník")) + $" {F(v[0])}×{F(v[1])}",
            StandardShape.Circle => L.T("Kruh") + $" D{F(v[0])}",
            StandardShape.Ring => L.T("Prstenec") + $" D{F(v[0])}/{F(v[1])}",
            StandardShape.Triangle => L.T("Trojúhelník") + $" {F(v[0])}×{F(v[1])}",
            StandardShape.RoundFlange => L.T("Příruba") + $" D{F(v[0])}",
            StandardShape.SquareFlange => L.T("Příruba") + $" {F(v[0])}×{F(v[0])}",
            StandardShape.LShape => L.T("Profil L") + $" {F(v[0])}×{F(v[1])}×{F(v[2])}",
            StandardShape.UShape => L.T("Profil U") + $" {F(v[0])}×{F(v[1])}×{F(v[2])}",
            StandardShape.Lug => L.T("Oko") + $" {F(v[0])}×{F(v[1])}" + (v[2] > 0 ? $"-{F(v[2])}" : ""),
            StandardShape.BaseWithTwoLugs => L.T("Základna") + $" {F(v[0])}×{F(v[5] + v[7])}",
            StandardShape.SlopedSupport => L.T("Podpěra") + $" {F(v[0])}×{F(v[1] + v[2])}",
            StandardShape.GridPlate => L.T("Deska") + $" {F(v[0])}×{F(v[1])}",
            StandardShape.TopRoundedPlate => L.T("Podpěra") + $" {F(v[0])}×{F(v[1])}",
            StandardShape.TaperedLug => L.T("Vzpěra") + $" {F(v[0])}×{F(v[1] + v[2])}",
            _ => shape.ToString(),
        };
    }

    /// <summary>Final geometry of the standard part: all limits checked (thin rectangles, rings, triangles…).</summary>
    public static PartGeometry Create(StandardShape shape, IReadOnlyList<double> v, double toleranceMm = 0.01)
    {
        var parameters = Parameters(shape);
        // A value list of the wrong length raises ArgumentException, unlike dimension problems,
        // which raise GeometryException through Error.
        if (v.Count != parameters.Count)
        {
            throw new ArgumentException(L.T("Neplatný počet parametrů."), nameof(v));
        }
        // every dimension must be a finite, non-negative number
        for (var i = 0; i < parameters.Count; i++)
        {
            // Rejects NaN, infinities and negatives up front, so the per-shape branches only need
            // to enforce strict positivity and relations between dimensions.
            if (!double.IsFinite(v[i]) || v[i] < 0)
            {
                throw Error(L.T("{0} musí být nezáporné číslo.", parameters[i].Symbol));
            }
            // Count parameters must be whole, so the later (int) casts never truncate: 2.5 holes
            // is rejected rather than becoming 2.
            if (parameters[i].IsCount && v[i] != Math.Floor(v[i]))
            {
                throw Error(L.T("{0} musí být celé číslo.", parameters[i].Symbol));
            }
        }
        // Each branch must assign outer and may add any number of holes.
        var holes = new List<Contour>();
        Contour outer;

        switch (shape)
        {
            case StandardShape.Rectangle:
            {
                var (a, b, r) = (v[0], v[1], v[2]);
                Positive(("A", a), ("B", b));
                // The 1e-9 slack lets R equal exactly half the shorter side despite rounding. With
                // A=200, B=100, R=50 the short sides become full semicircles, and RoundedRectangle
                // drops their zero-length straight parts.
                if (2 * r > Math.Min(a, b) + 1e-9)
                {
                    throw Error(L.T("Rádius rohů může být nejvýš polovina kratší strany."));
                }
                outer = RoundedRectangle(0, 0, a, b, r);
                break;
            }
            case StandardShape.Circle:
                Positive(("D", v[0]));
                // The circle is centered at (D/2, D/2), so its bounding box starts at the origin
                // like the rectangles.
                outer = Contour.Circle(new Point2D(v[0] / 2, v[0] / 2), v[0] / 2);
                break;
            case StandardShape.Ring:
            {
                var (d, inner) = (v[0], v[1]);
                // Unlike the flanges, a ring requires a positive inner diameter. An inner diameter
                // equal to D is rejected as well.
                Positive(("D", d), ("d", inner));
                if (inner >= d)
                {
                    throw Error(L.T("Vnitřní průměr musí být menší než vnější."));
                }
                var center = new Point2D(d / 2, d / 2);
                outer = Contour.Circle(center, d / 2);
                holes.Add(Contour.Circle(center, inner / 2));
                break;
            }
            case StandardShape.Triangle:
            {
                var (a, b, c) = (v[0], v[1], v[2]);
                Positive(("A", a), ("B", b));
                // C runs from 0 (apex straight above the origin, right angle there) to A (apex
                // above the right corner), so the apex always stays over the base.
                if (c > a)
                {
                    throw Error(L.T("Posun vrcholu může být nejvýš rovný základně."));
                }
                // Vertices run counterclockwise: along the base left to right, then up to the
                // apex.
                outer = Contour.FromPoints(new[] { new Point2D(0, 0), new Point2D(a, 0), new Point2D(c, b) });
                break;
            }
            case StandardShape.RoundFlange:
            {
                // The count comes from v[3] and the hole diameter from v[4], matching the
                // Parameters order n, o.
                var (d, inner, k, o, boltCount) = (v[0], v[1], v[2], v[4], (int)v[3]);
                Positive(("D", d));
                var center = new Point2D(d / 2, d / 2);
                outer = Contour.Circle(center, d / 2);
                // Here an inner diameter of 0 means no bore, so only the upper bound is checked;
                // negatives were already rejected.
                if (inner >= d)
                {
                    throw Error(L.T("Vnitřní průměr musí být menší než vnější."));
                }
                // With zero bolt holes, k and o are not validated and may be 0.
                if (boltCount > 0)
                {
                    Positive(("k", k), ("o", o));
                    if (boltCount > 360)
                    {
                        throw Error(L.T("Počet otvorů může být nejvýš {0}.", 360));
                    }
                    // Hole centers sit on radius k/2, so their outer edges reach k/2 + o/2;
                    // requiring k + o < D keeps them inside the rim. Defaults give 150 + 14 = 164
                    // < 200.
                    if (k + o >= d)
                    {
                        throw Error(L.T("Otvory zasahují do vnějšího okraje (k + o musí být menší než D)."));
                    }
                    // The inner hole edges at k/2 − o/2 must stay outside the bore radius d/2;
                    // defaults give 150 − 14 = 136 > 80.
                    if (inner > 0 && k - o <= inner)
                    {
                        throw Error(L.T("Otvory zasahují do vnitřního otvoru (k − o musí být větší než d)."));
                    }
                    // Adjacent centers on a circle of diameter k are k·sin(π/n) apart, which is
                    // the chord over angle 2π/n, and that distance must exceed one hole diameter.
                    // Defaults give 150·sin(π/4) ≈ 106.1 > 14. A single hole has no neighbour, so
                    // the test is skipped.
                    if (boltCount > 1 && k * Math.Sin(Math.PI / boltCount) <= o)
                    {
                        throw Error(L.T("Otvory se navzájem překrývají – zmenšete počet nebo průměr otvorů."));
                    }
                    for (var i = 0; i < boltCount; i++)
                    {
                        // Holes step counterclockwise by 2π/n starting at π/2; with n = 4 they
                        // land at 90°, 180°, 270° and 360°.
                        var angle = Math.PI / 2 + 2 * Math.PI * i / boltCount; // first bolt on top
                        holes.Add(Contour.Circle(new Point2D(center.X + k / 2 * Math.Cos(angle), center.Y + k / 2 * Math.Sin(angle)), o / 2));
                    }
                }
                if (inner > 0)
                {
                    holes.Add(Contour.Circle(center, inner / 2));
                }
                break;
            }
            case StandardShape.SquareFlange:
            {
                var (a, r, inner, e, o) = (v[0], v[1], v[2], v[3], v[4]);
                Positive(("A", a));
                // Same half-side rule as the rectangle, with both sides equal to A.
                if (2 * r > a + 1e-9)
                {
                    throw Error(L.T("Rádius rohů může být nejvýš polovina kratší strany."));
                }
                outer = RoundedRectangle(0, 0, a, a, r);
                // c is the plate center on both axes; the four holes sit at c ± e/2 and form a
                // square of side e.
                var c = a / 2;
                // Corner holes are made only when their diameter is positive, and only then must e
                // be positive.
                if (o > 0)
                {
                    Positive(("e", e));
                    // The outermost hole edge lies at c + e/2 + o/2, which stays below A exactly
                    // when e + o < A; defaults give 150 + 14 = 164 < 200.
                    if (e + o >= a)
                    {
                        throw Error(L.T("Otvory zasahují do okraje (e + o musí být menší než A)."));
                    }
                    // Neighbouring holes along an edge are e apart center to center, so they touch
                    // once e reaches o.
                    if (e <= o)
                    {
                        throw Error(L.T("Otvory se navzájem překrývají – zvětšete rozteč nebo zmenšete otvory."));
                    }
                    var cx = c + e / 2;
                    // The rounded corner can cut a hole only when the hole center cx lies beyond A
                    // − R. Along the diagonal, that center is √2·(cx − (A − R)) from the corner
                    // arc center; adding o/2 and comparing with R tests whether the hole reaches
                    // the arc. Defaults give cx = 175, below A − R = 190, so the test is skipped.
                    if (r > 0 && cx > a - r && Math.Sqrt(2) * (cx - (a - r)) + o / 2 >= r)
                    {
                        throw Error(L.T("Otvory zasahují do zaobleného rohu – zmenšete rádius nebo rozteč."));
                    }
                    // Each hole center is e/√2 from the plate center, so its near edge at e/√2 −
                    // o/2 must clear the bore radius d/2. Defaults give about 106.1 − 7 = 99.1 >
                    // 30.
                    if (inner > 0 && e / Math.Sqrt(2) - o / 2 <= inner / 2)
                    {
                        throw Error(L.T("Otvory zasahují do středového otvoru."));
                    }
                    foreach (var (sx, sy) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                    {
                        holes.Add(Contour.Circle(new Point2D(c + sx * e / 2, c + sy * e / 2), o / 2));
                    }
                }
                // The bore is checked and added only when requested; a bore as wide as A or wider
                // is rejected.
                if (inner > 0)
                {
                    if (inner >= a)
                    {
                        throw Error(L.T("Středový otvor je větší než příruba."));
                    }
                    holes.Add(Contour.Circle(new Point2D(c, c), inner / 2));
                }
                break;
            }
            case StandardShape.LShape:
            {
                var (a, b, t) = (v[0], v[1], v[2]);
                Positive(("A", a), ("B", b), ("t", t));
                // t must be below both A and B, or the inner corner (t, t) would fall on or
                // outside the outline.
                if (t >= a || t >= b)
                {
                    throw Error(L.T("Šířka ramene musí být menší než šířka i výška."));
                }
                // Counterclockwise outline of a bottom arm of height t and a left arm of width t
                // meeting at the origin.
                outer = Contour.FromPoints(new[] { new Point2D(0, 0), new Point2D(a, 0), new Point2D(a, t),
                    new Point2D(t, t), new Point2D(t, b), new Point2D(0, b) });
                break;
            }
            case StandardShape.UShape:
            {
                var (a, b, t) = (v[0], v[1], v[2]);
                Positive(("A", a), ("B", b), ("t", t));
                // Two arms of width t must leave a gap between them, so 2t < A; defaults give 60 <
                // 150.
                if (2 * t >= a || t >= b)
                {
                    throw Error(L.T("Šířka ramene musí být menší než polovina šířky a menší než výška."));
                }
                // Counterclockwise outline of a U opening upward: up the right arm, down its inner
                // edge to height t, across to the left arm's inner edge and up again.
                outer = Contour.FromPoints(new[] { new Point2D(0, 0), new Point2D(a, 0), new Point2D(a, b),
                    new Point2D(a - t, b), new Point2D(a - t, t), new Point2D(t, t), new Point2D(t, b), new Point2D(0, b) });
                break;
            }
            case StandardShape.Lug:
            {
                // Side view of a wall lug; A = width (= 2 × radius of the top arc), B = total height.
                var (width, height, d, h, r) = (v[0], v[1], v[2], v[3], v[4]);
                Positive(("A", width), ("B", height));
                // The top is a semicircle spanning the full width, so its radius is A/2 and the
                // straight sides end at B − A/2. Defaults give radius 50 and flatHeight 60.
                var radius = width / 2;
                var flatHeight = height - radius;
                if (flatHeight < 0)
                {
                    throw Error(L.T("Výška musí být aspoň polovina šířky (horní půlkruh)."));
                }
                if (d >= width)
                {
                    throw Error(L.T("Otvor musí být menší než šířka oka."));
                }
                // h = 0 places the hole at the arc center, which is also the top of the straight
                // sides.
                var holeCenterY = h > 0 ? h : flatHeight;
                if (d > 0 && holeCenterY - d / 2 <= 0)
                {
                    throw Error(L.T("Otvor zasahuje do spodní hrany – zvětšete výšku nebo zmenšete otvor."));
                }
                // Only a hole centered above flatHeight can reach the semicircle, and then (h −
                // flatHeight) + d/2 must stay below A/2. Defaults give 70 − 60 + 18.5 = 28.5 < 50.
                if (d > 0 && holeCenterY > flatHeight && holeCenterY - flatHeight + d / 2 >= radius)
                {
                    throw Error(L.T("Otvor zasahuje do horního oblouku – snižte výšku otvoru nebo ho zmenšete."));
                }
                // Two bottom fillets must fit across the width, and each must fit within the
                // straight side height.
                if (r > 0 && (2 * r > width + 1e-9 || r > flatHeight + 1e-9))
                {
                    throw Error(L.T("Rádius spodních rohů je příliš velký."));
                }
                // Segments run counterclockwise from the bottom edge. Each ArcSegment takes
                // center, radius, start angle and sweep, so the bottom-right fillet goes from −π/2
                // to 0 and the top semicircle from 0 to π.
                var segs = new List<CurveSegment>();
                Add(new Point2D(r, 0), new Point2D(width - r, 0));
                if (r > 0)
                {
                    segs.Add(new ArcSegment(new Point2D(width - r, r), r, -Math.PI / 2, Math.PI / 2));
                }
                Add(new Point2D(width, r), new Point2D(width, flatHeight));
                segs.Add(new ArcSegment(new Point2D(radius, flatHeight), radius, 0, Math.PI));
                Add(new Point2D(0, flatHeight), new Point2D(0, r));
                if (r > 0)
                {
                    segs.Add(new ArcSegment(new Point2D(r, r), r, Math.PI, Math.PI / 2));
                }
                outer = new Contour(segs, isClosed: true);
                if (d > 0)
                {
                    // The hole is centered horizontally, under the arc center.
                    holes.Add(Contour.Circle(new Point2D(radius, holeCenterY), d / 2));
                }
                break;

                // Drops zero-length lines, e.g. the sides when R equals flatHeight or the bottom
                // edge when 2R equals A, so the contour has no degenerate segments.
                void Add(Point2D p, Point2D q)
                {
                    if ((q - p).Length > 1e-9)
                    {
                        segs.Add(new LineSegment(p, q));
                    }
                }
            }
            case StandardShape.BaseWithTwoLugs:
            {
                // Flat base with two wall lugs on top; two holes E apart at height h.
                var (a, t, bolt, holeDiameter, holeHeight, r, boltDistance, centerHeight) =
                    (v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7]);
                // Hole size and position are checked only later and only when a hole diameter is
                // given; E and h are not required to be positive.
                Positive(("A", a), ("t", t), ("R", r), ("e", boltDistance), ("c", centerHeight));
                // Lug centers sit symmetrically about the middle of the base, e apart: defaults
                // give x1 = 175 − 101.15 = 73.85 and x2 = 276.15.
                var x1 = a / 2 - boltDistance / 2;
                var x2 = a / 2 + boltDistance / 2;
                if (x1 - r < -1e-9 - a || x2 + r > 2 * a)
                {
                    throw Error(L.T("Rozměry ok neodpovídají základně."));
                }
                var c1c = new Point2D(x1, centerHeight);
                var c2c = new Point2D(x2, centerHeight);
                var b1 = new Point2D(0, t);
                var b2 = new Point2D(a, t);
                // The flanks leave the top corners of the base, (0, t) and (A, t), tangent to the
                // lug arcs. Side −1 on the left and +1 on the right pick the tangent point on the
                // outer, upper side. With the defaults, the left corner is ≈ 89.2 from its lug
                // center, giving ≈ −3.52 rad before normalization.
                var aStart = TangentAngle(b1, c1c, r, -1);
                var aEnd = TangentAngle(b2, c2c, r, 1);
                if (double.IsNaN(aStart) || double.IsNaN(aEnd))
                {
                    throw Error(L.T("Roh základny leží uvnitř oblouku oka – zmenšete rádius ok nebo zvětšete základnu."));
                }
                // With the defaults, normalizing maps the left angle to ≈ 2.76 rad and leaves the
                // right one at ≈ 0.38 rad.
                aStart = NormalizeAngle(aStart);
                aEnd = NormalizeAngle(aEnd);
                // The right arc must sweep counterclockwise up to π/2. An angle that normalized
                // above π/2 (e.g. −0.2 becoming ≈ 6.08) is shifted back by 2π, so the sweep π/2 −
                // aEnd stays positive and short.
                if (aEnd > Math.PI / 2)
                {
                    aEnd -= 2 * Math.PI;
                }
                var segs = new List<CurveSegment>();
                // Counterclockwise: along the base, up the right side, along the flank to the
                // right arc, over it to its top, straight across to the left lug top, over the
                // left arc, down the left flank and back to the origin.
                Add(new Point2D(0, 0), new Point2D(a, 0));
                Add(new Point2D(a, 0), b2);
                Add(b2, ArcPoint(c2c, aEnd));
                segs.Add(new ArcSegment(c2c, r, aEnd, Math.PI / 2 - aEnd));
                Add(ArcPoint(c2c, Math.PI / 2), ArcPoint(c1c, Math.PI / 2));
                segs.Add(new ArcSegment(c1c, r, Math.PI / 2, aStart - Math.PI / 2));
                Add(ArcPoint(c1c, aStart), b1);
                Add(b1, new Point2D(0, 0));
                outer = new Contour(segs, isClosed: true);
                if (holeDiameter > 0)
                {
                    // Each hole must stay below the lug tops at c + R and above the base thickness
                    // t. Defaults give 80 + 18.5 = 98.5 < 120 and 80 − 18.5 = 61.5 > 20.
                    if (holeHeight + holeDiameter / 2 >= centerHeight + r || holeHeight - holeDiameter / 2 <= t)
                    {
                        throw Error(L.T("Otvor zasahuje do okraje – změňte jeho výšku nebo průměr."));
                    }
                    // The holes are spaced by E (v[2]), independent of the lug spacing e.
                    holes.Add(Contour.Circle(new Point2D(a / 2 - bolt / 2, holeHeight), holeDiameter / 2));
                    holes.Add(Contour.Circle(new Point2D(a / 2 + bolt / 2, holeHeight), holeDiameter / 2));
                }
                break;

                void Add(Point2D p, Point2D q)
                {
                    if ((q - p).Length > 1e-9)
                    {
                        segs.Add(new LineSegment(p, q));
                    }
                }

                // Point on a lug arc at angle ang, using the shared lug radius r.
                Point2D ArcPoint(Point2D arcCenter, double ang)
                    => new(arcCenter.X + r * Math.Cos(ang), arcCenter.Y + r * Math.Sin(ang));
            }
            case StandardShape.SlopedSupport:
            {
                // Flat base with an arc on the left and a hole; the right edge has a fixed height and the top meets it on a straight
                // slope tangent to the arc.
                var (width, leftHeight, r, boltDiameter, rightHeight) = (v[0], v[1], v[2], v[3], v[4]);
                // The arc center is (R, B), so the arc touches the left edge at height B and must
                // not reach the right edge.
                Positive(("A", width), ("B", leftHeight), ("R", r), ("h", rightHeight));
                if (r >= width)
                {
                    throw Error(L.T("Rádius oblouku musí být menší než šířka."));
                }
                var o = new Point2D(r, leftHeight);
                var p2 = new Point2D(width, rightHeight);
                var dx = p2.X - o.X;
                var dy = p2.Y - o.Y;
                var length = Math.Sqrt(dx * dx + dy * dy);
                // The right top corner must lie outside the arc for a tangent line to exist.
                if (length <= r + 1e-9)
                {
                    throw Error(L.T("Šikmá hrana: pravý horní roh leží uvnitř oblouku."));
                }
                // atan2 gives the direction from the arc center to the right corner, and
                // acos(R/length) gives the angle between that direction and the radius to the
                // tangent point; adding it picks the upper tangent. Defaults (center (25, 75),
                // corner (120, 30)) give −0.442 + 1.331 ≈ 0.889 rad and t1 ≈ (40.8, 94.4).
                var tangentAngle = Math.Atan2(dy, dx) + Math.Acos(r / length);
                var t1 = new Point2D(o.X + r * Math.Cos(tangentAngle), o.Y + r * Math.Sin(tangentAngle));
                // Counterclockwise: along the base, up the right edge, up the slope to the tangent
                // point, along the arc from tangentAngle to π where it meets (0, B), then down the
                // left edge.
                outer = new Contour(new List<CurveSegment>
                {
                    new LineSegment(new Point2D(0, 0), new Point2D(width, 0)),
                    new LineSegment(new Point2D(width, 0), p2),
                    new LineSegment(p2, t1),
                    new ArcSegment(o, r, tangentAngle, Math.PI - tangentAngle),
                    new LineSegment(new Point2D(0, leftHeight), new Point2D(0, 0)),
                }, isClosed: true);
                if (boltDiameter > 0)
                {
                    // The hole shares the arc center and must be smaller than the arc diameter 2R.
                    if (boltDiameter >= 2 * r)
                    {
                        throw Error(L.T("Otvor musí být menší než oblouk."));
                    }
                    holes.Add(Contour.Circle(o, boltDiameter / 2));
                }
                break;
            }
            case StandardShape.GridPlate:
            {
                var (width, height, r, columns, rows, spacingX, spacingY, boltDiameter) =
                    (v[0], v[1], v[2], (int)v[3], (int)v[4], v[5], v[6], v[7]);
                Positive(("A", width), ("B", height));
                if (2 * r > Math.Min(width, height) + 1e-9)
                {
                    throw Error(L.T("Rádius rohů může být nejvýš polovina kratší strany."));
                }
                outer = RoundedRectangle(0, 0, width, height, r);
                // Holes are made only when the diameter, columns and rows are all positive;
                // otherwise the plate stays plain.
                if (boltDiameter > 0 && columns > 0 && rows > 0)
                {
                    // && binds tighter than ||, so a spacing is required only along an axis with
                    // more than one hole.
                    if (columns > 1 && spacingX <= 0 || rows > 1 && spacingY <= 0)
                    {
                        throw Error(L.T("Rozteč otvorů musí být větší než 0."));
                    }
                    // The grid is centered on the plate. Defaults (A 150, B 220, 2×2, X 100, Y
                    // 180) put centers at x 25 and 125, and at y 20 and 200.
                    var left = width / 2 - (columns - 1) * spacingX / 2;
                    var bottom = height / 2 - (rows - 1) * spacingY / 2;
                    var right = left + (columns - 1) * spacingX;
                    var top = bottom + (rows - 1) * spacingY;
                    // Every hole edge must stay strictly inside the plate. Defaults give 25 − 10 =
                    // 15 > 0, 125 + 10 = 135 < 150, 20 − 10 = 10 > 0 and 200 + 10 = 210 < 220.
                    if (left - boltDiameter / 2 <= 0 || right + boltDiameter / 2 >= width
                        || bottom - boltDiameter / 2 <= 0 || top + boltDiameter / 2 >= height)
                    {
                        throw Error(L.T("Otvory v mřížce nesedí na desku – zmenšete rozteč nebo průměr otvorů."));
                    }
                    for (var i = 0; i < columns; i++)
                    {
                        for (var j = 0; j < rows; j++)
                        {
                            holes.Add(Contour.Circle(new Point2D(left + i * spacingX, bottom + j * spacingY), boltDiameter / 2));
                        }
                    }
                }
                break;
            }
            case StandardShape.TopRoundedPlate:
            {
                // Base plate with rounded upper corners and n holes in a row, centered horizontally at height h with spacing e.
                var (width, height, r, count, boltDiameter, holeCenterY, spacing) = (v[0], v[1], v[2], (int)v[3], v[4], v[5], v[6]);
                Positive(("A", width), ("B", height));
                // Two top fillets must fit across the width, and each must fit within the height.
                if (2 * r > width + 1e-9 || r > height + 1e-9)
                {
                    throw Error(L.T("Rádius horních rohů je příliš velký."));
                }
                // Counterclockwise from the bottom edge; the bottom corners stay square and only
                // the top two get arcs.
                var segs = new List<CurveSegment>();
                Add(new Point2D(0, 0), new Point2D(width, 0));
                Add(new Point2D(width, 0), new Point2D(width, height - r));
                if (r > 0)
                {
                    segs.Add(new ArcSegment(new Point2D(width - r, height - r), r, 0, Math.PI / 2));
                }
                Add(new Point2D(width - r, height), new Point2D(r, height));
                if (r > 0)
                {
                    segs.Add(new ArcSegment(new Point2D(r, height - r), r, Math.PI / 2, Math.PI / 2));
                }
                Add(new Point2D(0, height - r), new Point2D(0, 0));
                outer = new Contour(segs, isClosed: true);
                if (boltDiameter > 0 && count > 0)
                {
                    if (count > 1 && spacing <= 0)
                    {
                        throw Error(L.T("Rozteč otvorů musí být větší než 0."));
                    }
                    // The row is centered horizontally. Defaults (A 250, n 3, e 100, o 20) give
                    // centers at 25, 125 and 225, with edges spanning 15 to 235.
                    var left = width / 2 - (count - 1) * spacing / 2;
                    if (left - boltDiameter / 2 <= 0 || left + (count - 1) * spacing + boltDiameter / 2 >= width
                        || holeCenterY - boltDiameter / 2 <= 0 || holeCenterY + boltDiameter / 2 >= height)
                    {
                        throw Error(L.T("Otvor zasahuje do okraje – změňte jeho výšku nebo průměr."));
                    }
                    for (var i = 0; i < count; i++)
                    {
                        holes.Add(Contour.Circle(new Point2D(left + i * spacing, holeCenterY), boltDiameter / 2));
                    }
                }
                break;

                void Add(Point2D p, Point2D q)
                {
                    if ((q - p).Length > 1e-9)
                    {
                        segs.Add(new LineSegment(p, q));
                    }
                }
            }
            case StandardShape.TaperedLug:
            {
                // A = base width, B = height of the lug center above the base; the flanks run from the base corners
                // tangent to the arc. Optional hole Ø d in the arc center.
                var (width, heightAboveBase, r, boltDiameter) = (v[0], v[1], v[2], v[3]);
                Positive(("A", width), ("B", heightAboveBase), ("R", r));
                // The arc center sits at mid-width, height B, and the flanks start at the bottom
                // corners, so the base spans the full width A.
                var center = new Point2D(width / 2, heightAboveBase);
                var bottomLeft = new Point2D(0, 0);
                var bottomRight = new Point2D(width, 0);
                // Side −1 and +1 pick the outer tangent points on each side. Defaults (A 100, B
                // 76, R 25) give about −3.44 rad on the left and 0.30 rad on the right.
                var a0 = TangentAngle(bottomLeft, center, r, -1);
                var aE = TangentAngle(bottomRight, center, r, 1);
                if (double.IsNaN(a0) || double.IsNaN(aE))
                {
                    throw Error(L.T("Roh základny leží uvnitř oblouku oka – zmenšete rádius ok nebo zvětšete základnu."));
                }
                // Normalizing lifts the left angle to ≈ 2.84 rad, so the arc from aE sweeps a0 −
                // aE ≈ 2.54 rad counterclockwise over the top.
                a0 = NormalizeAngle(a0);
                aE = NormalizeAngle(aE);
                if (aE > Math.PI / 2)
                {
                    aE -= 2 * Math.PI; // so the arc passes over the top, not through the base
                }
                // Counterclockwise: along the base, up the right flank to the tangent point, over
                // the top along the arc, and down the left flank back to the origin.
                outer = new Contour(new List<CurveSegment>
                {
                    new LineSegment(bottomLeft, bottomRight),
                    new LineSegment(bottomRight, ArcPoint(aE)),
                    new ArcSegment(center, r, aE, a0 - aE),
                    new LineSegment(ArcPoint(a0), bottomLeft),
                }, isClosed: true);

                if (boltDiameter > 0)
                {
                    if (boltDiameter >= 2 * r)
                    {
                        throw Error(L.T("Otvor musí být menší než oblouk."));
                    }
                    holes.Add(Contour.Circle(center, boltDiameter / 2));
                }
                break;

                Point2D ArcPoint(double ang)
                    => new(center.X + r * Math.Cos(ang), center.Y + r * Math.Sin(ang));
            }
            default:
                // Reached only by shapes outside those handled here, for which Parameters returned
                // an empty list.
                throw new ArgumentOutOfRangeException(nameof(shape));
        }

        // The outline and holes go to PartGeometry.Create together with the caller's tolerance,
        // which is 0.01 by default.
        return PartGeometry.Create(outer, holes, toleranceMm);
    }

    /// <summary>Square/rectangle with rounded corners (R = 0 → plain rectangle).</summary>
    public static Contour RoundedRectangle(double x, double y, double width, double height, double r)
    {
        // A non-positive radius falls back to the plain rectangle contour.
        if (r <= 0)
        {
            return Contour.Rectangle(x, y, width, height);
        }
        // Edges and quarter arcs alternate counterclockwise from the bottom edge, and each arc
        // begins where the previous line ends. For example, the bottom-right arc starts at −π/2
        // and sweeps π/2 to end at (right, y + r).
        var right = x + width;
        var top = y + height;
        var segs = new List<CurveSegment>();
        // Zero-length straight pieces are skipped. This happens when r is exactly half a side:
        // with width 200, height 100 and r 50, the vertical edges vanish.
        void Line(Point2D p, Point2D q)
        {
            if ((q - p).Length > 1e-9)
            {
                segs.Add(new LineSegment(p, q));
            }
        }
        Line(new Point2D(x + r, y), new Point2D(right - r, y));
        segs.Add(new ArcSegment(new Point2D(right - r, y + r), r, -Math.PI / 2, Math.PI / 2));
        Line(new Point2D(right, y + r), new Point2D(right, top - r));
        segs.Add(new ArcSegment(new Point2D(right - r, top - r), r, 0, Math.PI / 2));
        Line(new Point2D(right - r, top), new Point2D(x + r, top));
        segs.Add(new ArcSegment(new Point2D(x + r, top - r), r, Math.PI / 2, Math.PI / 2));
        Line(new Point2D(x, top - r), new Point2D(x, y + r));
        segs.Add(new ArcSegment(new Point2D(x + r, y + r), r, Math.PI, Math.PI / 2));
        return new Contour(segs, isClosed: true);
    }

    /// <summary>Angle of the tangent point on the arc seen from the corner; NaN when the corner lies inside the arc.</summary>
    internal static double TangentAngle(Point2D corner, Point2D center, double radius, int side)
    {
        // d is the distance from the arc center to the corner. The tangent touches where the
        // radius meets the line at a right angle, so the angle at the center between the corner
        // direction and the tangent point is acos(radius / d).
        var dx = corner.X - center.X;
        var dy = corner.Y - center.Y;
        var d = Math.Sqrt(dx * dx + dy * dy);
        // A corner on or inside the circle has no tangent; the callers check for NaN and raise a
        // geometry error.
        if (d <= radius + 1e-9) // corner inside the arc
        {
            return double.NaN;
        }
        // side −1 or +1 chooses which of the two tangent points is returned; the result is not
        // normalized.
        return Math.Atan2(dy, dx) + side * Math.Acos(radius / d);
    }

    internal static double NormalizeAngle(double a)
    {
        a %= 2 * Math.PI;
        // % keeps the sign of the dividend, so negative remainders are lifted by 2π into the range
        // 0 to 2π: −0.2 becomes ≈ 6.083.
        return a < 0 ? a + 2 * Math.PI : a;
    }

    /// <summary>
    /// Shorthand that Parameters uses to build each entry.
    /// </summary>
    private static StandardParameter P(string symbol, string label, double value, bool isCount = false)
        => new(symbol, label, value, isCount);

    private static void Positive(params (string Symbol, double Value)[] values)
    {
        foreach (var (symbol, value) in values)
        {
            // !(value > 0) rejects zero and NaN alike; the first failing symbol, in argument
            // order, is reported.
            if (!(value > 0))
            {
                throw Error(L.T("{0} musí být větší než 0.", symbol));
            }
        }
    }

    /// <summary>
    /// Returned rather than thrown, so call sites read throw Error(...) and each failing branch
    /// visibly ends there.
    /// </summary>
    private static GeometryException Error(string message) => new(message);
}
