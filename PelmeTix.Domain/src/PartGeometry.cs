using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using PelmeTix.Geometry;
using L = PelmeTix.Localization.L;

namespace PelmeTix.Domain;

/// <summary>
/// Geometrie jednoho dílu v jeho vlastním lokálním souřadném systému.
/// Normalizováno: minimum vnějšího obrysu leží v bodě [0,0],
/// vnější obrys je proti směru hodinových ručiček,
/// každý otvor naopak.
/// </summary>
public sealed class PartGeometry
{
    /// <summary>Vnější obrys dílu (uzavřený, proti směru hodinových ručiček).</summary>
    public Contour Outer { get; }

    /// <summary>Vnitřní otvory dílu.</summary>
    public IReadOnlyList<Contour> Holes { get; }

    /// <summary>Značení dílu (text, logo).</summary>
    public IReadOnlyList<Contour> Marking { get; }

    /// <summary>Čáry řezu dílu.</summary>
    public IReadOnlyList<Contour> CutLines { get; }

    /// <summary>Polygonová aproximace dílu (vnější obrys a otvory).</summary>
    public Shape Shape { get; }

    /// <summary>Odchylka aproximace oblouků v mm.</summary>
    public double ToleranceMm { get; }

    /// <summary>Šířka bounding boxu v mm.</summary>
    public double WidthMm { get; }

    /// <summary>Výška bounding boxu v mm.</summary>
    public double HeightMm { get; }

    /// <summary>Čistá plocha v mm² (vnější minus otvory).</summary>
    public double AreaMm2 { get; }

    /// <summary>
    /// Celková délka řezu v mm: vnější obrys, otvory a čáry řezu.
    /// </summary>
    public double CutLengthMm { get; }

    private PartGeometry(Contour outer, IReadOnlyList<Contour> holes, Shape shape, double toleranceMm, IReadOnlyList<Contour> marking, IReadOnlyList<Contour>? cutLines = null)
    {
        Marking = marking;
        // A missing cut-line list becomes empty, so the counts and sums below never see null.
        CutLines = cutLines ?? Array.Empty<Contour>();
        Outer = outer;
        Holes = holes;
        Shape = shape;
        ToleranceMm = toleranceMm;
        // Width and height come from the outer bounds only; after Create the minimum is [0,0], so
        // the maximum equals the size.
        var (x1, y1, x2, y2) = outer.Bounds;
        WidthMm = x2 - x1;
        HeightMm = y2 - y1;
        // Holes are subtracted by absolute area, so their winding does not affect the result.
        // Example: a 100 × 50 outer with one 10 × 10 hole gives 5000 − 100 = 4900 mm².
        AreaMm2 = Math.Abs(outer.SignedArea) - holes.Sum(h => Math.Abs(h.SignedArea));
        CutLengthMm = outer.Length + holes.Sum(h => h.Length) + CutLines.Sum(c => c.Length);
    }

    /// <summary>Vytvoří normalizovanou geometrii (posune se tak, aby min. x,y bylo 0) a otočí na odpovídající orientaci.</summary>
    public static PartGeometry Create(Contour outer, IEnumerable<Contour>? holes, double toleranceMm = 0.01, IEnumerable<Contour>? marking = null, IEnumerable<Contour>? cutLines = null)
    {
        ArgumentNullException.ThrowIfNull(outer);
        if (!outer.IsClosed) throw new GeometryException(L.T("Vnější obrys dílu musí být uzavřený."));
        var holeList = holes?.ToList() ?? new List<Contour>();
        if (holeList.Any(h => !h.IsClosed)) throw new GeometryException(L.T("Otvor dílu musí být uzavřený."));

        // Znormování posunem: min X a min Y na 0.
        var (minX, minY, _, _) = outer.Bounds;
        // The shift comes from the bounds of the outer contour only, so a hole or marking reaching
        // below the outer minimum would keep negative coordinates.
        var shift = new Similarity2D(0, MirrorMode.None, 1, -minX, -minY);
        var normalizedOuter = outer.Transformed(shift);
        if (!normalizedOuter.IsCounterClockwise) normalizedOuter = normalizedOuter.Reversed();
        // Holes must be clockwise, the opposite of the outer contour, so any hole that is
        // counterclockwise after the shift is reversed.
        var normalizedHoles = holeList.Select(h => h.Transformed(shift)).Select(h => h.IsCounterClockwise ? h.Reversed() : h).ToList();
        var normalizedMarking = marking?.Select(m => m.Transformed(shift)).ToList() ?? new List<Contour>();
        // Cut lines without segments are dropped here, which keeps SameCutLines from reading a
        // first segment that does not exist.
        var normalizedCutLines = cutLines?.Where(c => c.Segments.Count > 0).Select(c => c.Transformed(shift)).ToList() ?? new List<Contour>();

        return FromNormalized(normalizedOuter, normalizedHoles, toleranceMm, normalizedMarking, normalizedCutLines);
    }

    /// <summary>
    /// Vytvoří geometrii z již normalizovaných obrysů bez dalšího posunu.
    /// </summary>
    public static PartGeometry FromNormalized(Contour outer, IReadOnlyList<Contour> holes, double toleranceMm, IReadOnlyList<Contour>? marking = null, IReadOnlyList<Contour>? cutLines = null)
    {
        ArgumentNullException.ThrowIfNull(outer);
        ArgumentNullException.ThrowIfNull(holes);
        // The negated comparison also rejects NaN, which a plain `toleranceMm <= 0` check would
        // let through.
        if (!(toleranceMm > 0)) throw new ArgumentOutOfRangeException(nameof(toleranceMm));
        // An outer contour that collapses to fewer than three distinct points is an error, but a
        // degenerate hole is only skipped below.
        var outerPolygon = outer.ToPolygon(toleranceMm, isOuter: true) ?? throw new GeometryException(L.T("Vnější obrys dílu je degenerovaný (méně než 3 různé body)."));
        var holePolygons = new List<Polygon>();
        foreach (var h in holes)
        {
            var p = h.ToPolygon(toleranceMm, isOuter: false);
            // Holes with zero area are left out of the shape but stay in Holes, so they still
            // count toward the net area and cut length.
            if (p is not null && p.SignedArea2 != 0) holePolygons.Add(p);
        }
        return new PartGeometry(outer, holes, new Shape(outerPolygon, holePolygons), toleranceMm, marking ?? Array.Empty<Contour>(), cutLines);
    }

    /// <summary>
    /// Obdélníkový díl zadaných rozměrů s počátkem v bodě [0,0].
    /// </summary>
    public static PartGeometry Rectangle(double widthMm, double heightMm, double toleranceMm = 0.01)
        => Create(Contour.Rectangle(0, 0, widthMm, heightMm), null, toleranceMm);

    /// <summary>Vnější obrys a otvory v souřadném systému dílu umístěného do plechu.</summary>
    public IEnumerable<Contour> TransformedContours(Placement placement)
    {
        var t = Similarity2D.FromPlacement(placement.AngleDegrees, placement.Mirror, placement.X, placement.Y);
        yield return Outer.Transformed(t);
        foreach (var h in Holes) yield return h.Transformed(t);
    }

    /// <summary>Čáry řezů v souřadném systému dílu umístěného do plechu.</summary>
    public IEnumerable<Contour> TransformedCutLines(Placement placement)
    {
        // With no cut lines the placement transform is not built at all.
        if (CutLines.Count == 0) yield break;
        var t = Similarity2D.FromPlacement(placement.AngleDegrees, placement.Mirror, placement.X, placement.Y);
        foreach (var c in CutLines) yield return c.Transformed(t);
    }

    /// <summary>Značení v souřadném systému dílu umístěného do plechu.</summary>
    public IEnumerable<Contour> TransformedMarking(Placement placement)
    {
        var t = Similarity2D.FromPlacement(placement.AngleDegrees, placement.Mirror, placement.X, placement.Y);
        foreach (var m in Marking) yield return m.Transformed(t);
    }

    /// <summary>Nová geometrie dílu zrcadlená v rámci rámu zadaných rozměrů.</summary>
    public PartGeometry Mirrored(MirrorMode axes, double frameWidthMm, double frameHeightMm)
    {
        // No mirror returns the same instance rather than a copy.
        if (axes == MirrorMode.None) return this;
        long mx = (axes & MirrorMode.Horizontal) != 0 ? GeoUnits.ToInternal(frameWidthMm) : 0;
        long my = (axes & MirrorMode.Vertical) != 0 ? GeoUnits.ToInternal(frameHeightMm) : 0;
        // The shape is mirrored in internal integer units and the contours in millimetres from the
        // same rounded offsets, so both stay aligned. Example: with a frame width of 100 mm and a
        // horizontal mirror, x = 10 maps to 90.
        var shape = Shape.Transformed(new Transform2D(0, axes, mx, my));
        var t = new Similarity2D(0, axes, 1, GeoUnits.ToMillimeters(mx), GeoUnits.ToMillimeters(my));
        // A mirror flips winding, so contours are reversed to keep the outer counterclockwise and
        // the holes clockwise.
        bool reverse = t.ReversesOrientation;
        Contour Map(Contour c)
        {
            var r = c.Transformed(t);
            return reverse ? r.Reversed() : r;
        }

        // Marking and cut lines get the mirror transform but are never reversed, because only
        // outer and holes carry an orientation rule.
        return new PartGeometry(Map(Outer), Holes.Select(Map).ToList(), shape, ToleranceMm, Marking.Select(m => m.Transformed(t)).ToList(), CutLines.Select(c => c.Transformed(t)).ToList());
    }

    /// <summary>Geometrie se stejnou normalizovanou vnější geometrií, otvory, tolerancí a novým značením.</summary>
    public PartGeometry WithMarking(IReadOnlyList<Contour> marking) => new(Outer, Holes, Shape, ToleranceMm, marking, CutLines);

    /// <summary>
    /// Zjistí, zda mají dvě geometrie shodné čáry řezu (počet segmentů, délka a počáteční bod).
    /// </summary>
    public bool SameCutLines(PartGeometry other)
    {
        if (CutLines.Count != other.CutLines.Count) return false;
        for (int i = 0; i < CutLines.Count; i++)
        {
            var a = CutLines[i];
            var b = other.CutLines[i];
            // Length and start point are compared with a 1e-6 mm tolerance; lines are matched by
            // index, so the same lines in a different order count as different.
            if (a.Segments.Count != b.Segments.Count || Math.Abs(a.Length - b.Length) > 1e-6) return false;
            // Segments[0] is read only after the counts match, so a cut line with no segments on
            // both sides would throw here; Create drops empty cut lines, but FromNormalized and
            // WithMarking pass them through unchecked.
            if ((a.Segments[0].Start - b.Segments[0].Start).Length > 1e-6) return false;
        }
        return true;
    }
}
