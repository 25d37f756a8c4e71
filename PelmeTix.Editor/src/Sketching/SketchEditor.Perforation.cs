/*
 * Turns a sketch edge into a bend flange, switches dash patterns on lines, arcs and circles, and
 * formats live measurements for the shape being drawn. Each editing method builds a new sketch
 * from the current Sketch with Replace and AddRange and commits it with a single Apply call. A
 * perforated entity is one with a positive Dash and a Gap, and turning a pattern on also moves the
 * entity to the Cut layer. The bulk methods act on Selection and the PerforationDash and
 * PerforationGap settings. LiveDimensions only reads _tool, the _pending points and the cursor.
 */
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;

namespace PelmeTix.Editor.Sketching;

public sealed partial class SketchEditor
{
    /// <summary>
    /// Příruba hloubky <paramref name="depth"/> podél plné úsečky <paramref name="lineId"/> na stranu
    /// bodu <paramref name="towards"/>: hrana se nahradí děrovanou úsečkou ohybu
    /// (<see cref="SketchEntity.IsPerforation"/>) a přibudou plné obrysové úsečky příruby.
    /// <paramref name="cornerGap"/> zkrátí ohyb u rohů, <paramref name="rangeFrom"/>/<paramref name="rangeTo"/>
    /// omezí přírubu na úsek hrany. <paramref name="inset"/> &gt; 0 (bez omezení úseku) odsadí přírubu
    /// od konců hrany s výřezy <paramref name="reliefWidth"/> × <paramref name="reliefDepth"/> — pak se
    /// <paramref name="cornerGap"/> ignoruje. Null při úspěchu, jinak chyba.
    /// </summary>
    public string? AddFlange(
        Guid lineId,
        double depth,
        Point2D towards,
        double cornerGap = 0,
        double inset = 0,
        double reliefWidth = 0,
        double reliefDepth = 0,
        double rangeFrom = 0,
        double rangeTo = double.NaN)
    {
        // Rejects a missing id, any entity that is not a line, and an edge that is already a bend
        // line. A null return means success.
        if (Sketch.Find(lineId) is not SketchLine line || line.IsPerforation)
            return L.T("Vyberte hranu dílu (plnou úsečku).");
        if (depth < 0.1)
            return L.T("Příruba je příliš malá.");
        var d = line.B - line.A;
        var len = d.Length;
        if (len < 0.1)
            return L.T("Hrana je příliš krátká.");
        // u is the unit direction from A to B, and normal is u turned 90° counterclockwise; for
        // A=(0,0), B=(10,0) they are (1,0) and (0,1).
        var u = new Point2D(d.X / len, d.Y / len);
        var normal = new Point2D(-d.Y / len, d.X / len);
        var mid = new Point2D((line.A.X + line.B.X) / 2, (line.A.Y + line.B.Y) / 2);
        // The sign of the dot product of (towards − mid) with normal picks the flange side;
        // towards=(5,−3) gives −3, so sign −1 and dir=(0,−depth). A point exactly on the edge
        // counts as the positive side.
        var sign = ((towards.X - mid.X) * normal.X + (towards.Y - mid.Y) * normal.Y) >= 0 ? 1.0 : -1.0;
        var dir = new Point2D(normal.X * sign * depth, normal.Y * sign * depth);

        // The range is clamped into [0, len], and a NaN rangeTo means the far end. A span shorter
        // than 1 falls back to the whole edge, so len=10, from 4, to 4.5 flanges the full edge.
        var f = Math.Clamp(rangeFrom, 0, len);
        var tEnd = double.IsNaN(rangeTo) ? len : Math.Clamp(rangeTo, f, len);
        if (tEnd - f < 1.0) { f = 0; tEnd = len; }
        // Any trimmed range disables the inset branch below.
        var ranged = f > 1e-6 || tEnd < len - 1e-6;
        var startPoint = new Point2D(line.A.X + u.X * f, line.A.Y + u.Y * f);
        var endPoint = new Point2D(line.A.X + u.X * tEnd, line.A.Y + u.Y * tEnd);
        // The corner gap applies only at an end where IsAtCorner returns true.
        var cutStart = cornerGap > 0 && IsAtCorner(startPoint) ? cornerGap : 0.0;
        var cutEnd = cornerGap > 0 && IsAtCorner(endPoint) ? cornerGap : 0.0;
        // If the gaps would leave less than 1 unit of bend, both are dropped. For a span of 10
        // with gap 5 at both ends, 10 > 9, so both become zero.
        if (cutStart + cutEnd > tEnd - f - 1.0)
            cutStart = cutEnd = 0;
        // After this, cutStart is measured from A and cutEnd from B, and both include the part
        // outside the range. For len=100, range 20–70 and a start gap of 3, cutStart=23 and
        // cutEnd=30.
        cutStart += f;
        cutEnd += len - tEnd;

        var relief = Math.Max(0.1, reliefWidth);
        var cutDepth = Math.Max(0.1, reliefDepth);
        // The inset flange needs the whole edge and room for both insets and reliefs. For len=50,
        // inset 10 and relief 2, 24 < 49 holds.
        if (!ranged && inset > 0 && 2 * (inset + relief) < len - 1.0)
        {
            // odsazená příruba: děrovaný ohyb mezi body odsazení, u obou konců výřez do hrany
            var paraOut = new Point2D(normal.X * sign, normal.Y * sign);
            // A point `along` the edge from o and `depth` into the part (away from the flange).
            Point2D Pt(Point2D o, double along, double depth) =>
                new(o.X + u.X * along - paraOut.X * depth, o.Y + u.Y * along - paraOut.Y * depth);
            var ci = new Point2D(line.A.X + u.X * inset, line.A.Y + u.Y * inset);
            var cj = new Point2D(line.B.X - u.X * inset, line.B.Y - u.Y * inset);
            var chordLen = (cj - ci).Length;
            // The dash is capped at max(2, chord/6) and the gap at max(1, dash/4). For chord 30,
            // dash setting 8 and gap 3, this gives dash 5 and gap 1.25.
            var hdash = Math.Min(Math.Max(0.1, PerforationDash), Math.Max(2.0, chordLen / 6.0));
            var hgap = Math.Min(Math.Max(0.1, PerforationGap), Math.Max(1.0, hdash / 4.0));
            // The bend line is a copy of the edge record, so Replace swaps it in with the inset
            // endpoints and the pattern.
            var groove = line with { A = ci, B = cj, Dash = hdash, Gap = hgap, GapAtEnds = true, Layer = SketchLayer.Cut };

            // a1 and a2 lie one relief width beyond ci and cj toward the edge ends; the f points
            // sit cutDepth into the part and form the notch floors.
            var a1 = Pt(ci, -relief, 0);
            var f1 = Pt(ci, -relief, cutDepth);
            var f2 = Pt(ci, 0, cutDepth);
            var a2 = Pt(cj, relief, 0);
            var f3 = Pt(cj, relief, cutDepth);
            var f4 = Pt(cj, 0, cutDepth);
            var outI = new Point2D(cj.X + dir.X, cj.Y + dir.Y);
            var outJ = new Point2D(ci.X + dir.X, ci.Y + dir.Y);

            // The list walks from A through the start notch, around the flange's outer side and
            // back through the end notch to B, so the outline stays continuous.
            var entities = new List<SketchEntity>
            {
                new SketchLine(line.A, a1),
                new SketchLine(a1, f1),
                new SketchLine(f1, f2),
                new SketchLine(f2, ci),
                new SketchLine(ci, outJ),
                new SketchLine(outJ, outI),
                new SketchLine(outI, cj),
                new SketchLine(cj, f4),
                new SketchLine(f4, f3),
                new SketchLine(f3, a2),
                new SketchLine(a2, line.B),
            };
            // The replacement and the added outline go into one Apply.
            Apply(Sketch.Replace(groove).AddRange(entities));
            Selection.Clear();
            return null;
        }
        // The flange base runs between the trimmed points, and the outer corners are that base
        // shifted by dir.
        var startFlange = new Point2D(line.A.X + u.X * cutStart, line.A.Y + u.Y * cutStart);
        var endFlange = new Point2D(line.B.X - u.X * cutEnd, line.B.Y - u.Y * cutEnd);
        var outerStart = new Point2D(startFlange.X + dir.X, startFlange.Y + dir.Y);
        var outerEnd = new Point2D(endFlange.X + dir.X, endFlange.Y + dir.Y);
        var flangeLen = (endFlange - startFlange).Length;
        // The same dash and gap caps as above, computed from the trimmed flange length.
        var dash = Math.Min(Math.Max(0.1, PerforationDash), Math.Max(2.0, flangeLen / 6.0));
        var gap = Math.Min(Math.Max(0.1, PerforationGap), Math.Max(1.0, dash / 4.0));
        var spine = line with
        {
            A = startFlange, B = endFlange,
            Dash = dash, Gap = gap, GapAtEnds = true, Layer = SketchLayer.Cut
        };
        // These are the three remaining flange sides, and they keep the edge's layer and colour.
        var rest = new List<SketchEntity>
        {
            new SketchLine(endFlange, outerEnd) { Layer = line.Layer, ColorLayer = line.ColorLayer },
            new SketchLine(outerEnd, outerStart) { Layer = line.Layer, ColorLayer = line.ColorLayer },
            new SketchLine(outerStart, startFlange) { Layer = line.Layer, ColorLayer = line.ColorLayer },
        };
        // The parts of the edge cut off by the corner gap or the range stay as solid lines.
        if (cutStart > 0)
            rest.Add(new SketchLine(line.A, startFlange) { Layer = line.Layer, ColorLayer = line.ColorLayer });
        if (cutEnd > 0)
            rest.Add(new SketchLine(endFlange, line.B) { Layer = line.Layer, ColorLayer = line.ColorLayer });
        Apply(Sketch.Replace(spine).AddRange(rest));
        Selection.Clear();
        return null;
    }

    /// <summary>
    /// Uloží/změní vzorek děrování existující úsečky, kruhu nebo oblouku (<paramref name="dash"/> &lt;= 0
    /// = zpět na plnou čáru).
    /// </summary>
    public string? SetPerforation(Guid lineId, double dash, double gap, bool gapAtEnds)
    {
        var line = Sketch.Find(lineId);
        if (line is not (SketchLine or SketchCircle or SketchArc))
            return L.T("Vyberte úsečku, kruh nebo oblouk.");
        // A gap is required only when a dash pattern is being set.
        if (dash > 0 && gap <= 0)
            return L.T("Mezera musí být větší než 0.");
        // A dash ≤ 0 stores Dash 0 and Gap 0 and keeps the layer. gapAtEnds is stored in either
        // case.
        Apply(Sketch.Replace(line with
        {
            Dash = Math.Max(0, dash), Gap = dash > 0 ? gap : 0, GapAtEnds = gapAtEnds,
            Layer = dash > 0 ? SketchLayer.Cut : line.Layer
        }));
        return null;
    }

    /// <summary>
    /// Hromadně zapne/vypne děrování vybraných úseček, oblouků a kruhů: perforace se u úseček na jednom
    /// řetězci slaďují přes celý řetězec (vzor stejnou metrikou jako u jednotlivé úsečky — hrany
    /// tak dostanou jeden společný vzor místo každá svého). Vrací počet změněných.
    /// </summary>
    public int SetSelectionPerforation(bool perforate)
    {
        var next = Sketch;
        var changed = 0;
        // Only selected lines, circles and arcs whose perforation state differs from the target
        // are taken, so the count reflects real changes.
        var items = Sketch.Entities.Where(e => Selection.Contains(e.Id)
                && e is SketchLine or SketchCircle or SketchArc
                && e.IsPerforation != perforate)
            .ToList();
        if (!perforate)
        {
            // Switching off also clears the chain phase and direction.
            foreach (var e in items)
                next = next.Replace(e with { Dash = 0, Gap = 0, DashPhase = null, DashBackward = false });
            if (items.Count > 0)
                Apply(next);
            return items.Count;
        }
        // Here the settings are only floored at 0.1, with no length-based cap as in AddFlange.
        var dash = Math.Max(0.1, PerforationDash);
        var gap = Math.Max(0.1, PerforationGap);
        var lines = items.Where(e => e is SketchLine or SketchArc)
            .ToList();
        // Lines and arcs are grouped into chains; each element comes with a flag saying whether it
        // runs against the chain direction.
        foreach (var chain in SketchOps.Chains(lines))
        {
            var total = 0.0;
            foreach (var (ent, flipped) in chain)
            {
                // An arc's length is taken as Radius × SweepAngle.
                var len = ent is SketchLine ln ? ln.Length : ((SketchArc)ent).Radius * ((SketchArc)ent).SweepAngle;
                // A lone element gets its own pattern with the GapAtEnds setting. In a longer
                // chain, DashPhase carries the running distance, and a flipped element starts at
                // its far end and runs backward. For two lines of length 10 with the second
                // flipped, the phases are 0 and 20.
                next = next.Replace(chain.Count == 1
                    ? ent with { Dash = dash, Gap = gap, GapAtEnds = PerforationGapAtEnds, DashPhase = null, DashBackward = false, Layer = SketchLayer.Cut }
                    : ent with
                    {
                        Dash = dash, Gap = gap, DashPhase = flipped ? total + len : total, DashBackward = flipped,
                        Layer = SketchLayer.Cut
                    });
                total += len;
                changed++;
            }
        }

        // Circles are never chained; each gets its own pattern.
        foreach (var c in items.OfType<SketchCircle>())
        {
            next = next.Replace(c with { Dash = dash, Gap = gap, GapAtEnds = PerforationGapAtEnds, Layer = SketchLayer.Cut });
            changed++;
        }

        if (changed > 0)
            Apply(next);
        return changed;
    }

    /// <summary>
    /// Stav děrování výběru: první hodnota = je aspoň jedna plná (ne-děrovaná) úsečka/kruh/oblouk,
    /// druhá = je aspoň jedna perforovaná.
    /// </summary>
    public (bool plain, bool perforated) SelectionPerforationState()
    {
        var plain = false;
        var perforated = false;
        // Both flags can be true for a mixed selection, and both are false when nothing eligible
        // is selected.
        foreach (var e in Sketch.Entities.Where(e => Selection.Contains(e.Id) && e is SketchLine or SketchCircle or SketchArc))
            if (e.IsPerforation)
                perforated = true;
            else
                plain = true;
        return (plain, perforated);
    }

    /// <summary>
    /// Živé míry rozpracovaného tvaru u kurzoru: délka a úhel úsečky, měření či kóty, rozměry
    /// obdélníku, elipsy a drážky, poloměr kruhu, oblouku a mnohoúhelníku. Jinak null.
    /// </summary>
    public string? LiveDimensions
    {
        get
        {
            // Nothing is shown until the tool has at least one pending point.
            if (_pending.Count == 0)
                return null;
            var cursor = Cursor.Point;
            var last = _pending[^1];

            string F(double v) => v.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
            string LengthAngle(Point2D a, Point2D b)
            {
                var d = b - a;
                var deg = Math.Atan2(d.Y, d.X) * 180.0 / Math.PI;
                // The angle is normalised to [0, 360); d=(0,−5) gives −90, which becomes 270°.
                if (deg < 0)
                    deg += 360;
                return F(d.Length) + "  ∠ " + deg.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + "°";
            }

            switch (_tool)
            {
                case SketchTool.Line:
                {
                    // In tangent-arc mode only the radius is shown, or null if TangentArc returns
                    // null.
                    if (LineArcMode && _lastTangent is { } t)
                    {
                        var ab = SketchMath.TangentArc(last, t, cursor);
                        return ab is null ? null : "R " + F(ab.Radius);
                    }
                    return (cursor - last).Length > 1e-9 ? LengthAngle(last, cursor) : null;
                }
                case SketchTool.Measure:
                case SketchTool.Perforation:
                    return (cursor - last).Length > 1e-9 ? LengthAngle(last, cursor) : null;
                case SketchTool.Slot when (cursor - _pending[0]).Length > 1e-9:
                    return LengthAngle(_pending[0], cursor) + "  š " + F(SlotWidth);
                case SketchTool.Rectangle:
                {
                    // RectCorners orders the corners, and the text is width × height.
                    var (p1, p2) = RectCorners(_pending[0], cursor);
                    return F(Math.Abs(p2.X - p1.X)) + " × " + F(Math.Abs(p2.Y - p1.Y));
                }
                case SketchTool.Ellipse:
                    // The first point is the centre, so the full axes are twice the cursor
                    // offsets.
                    return F(2 * Math.Abs(cursor.X - _pending[0].X)) + " × " + F(2 * Math.Abs(cursor.Y - _pending[0].Y));
                case SketchTool.Circle when !CircleByThreePoints:
                {
                    var r = (cursor - _pending[0]).Length;
                    return r > 1e-9 ? "R " + F(r) + "  ⌀ " + F(2 * r) : null;
                }
                // A three-point circle with two points placed shows the diameter through the
                // circumcenter of both points and the cursor.
                case SketchTool.Circle when _pending.Count == 2:
                    return SketchMath.Circumcenter(_pending[0], _pending[1], cursor) is { } cc
                        ? "⌀ " + F(2 * (_pending[0] - cc).Length)
                        : null;
                case SketchTool.Polygon or SketchTool.Star when (cursor - _pending[0]).Length > 1e-9:
                    return "R " + F((cursor - _pending[0]).Length);
                case SketchTool.Arc when _pending.Count == 2:
                    return ArcFromPending(cursor) is { } a ? "R " + F(a.Radius) : null;
                // Centre-mode circles are caught earlier, so the circle case here is only a
                // three-point circle with one point placed.
                case SketchTool.Circle or SketchTool.Arc or SketchTool.DimensionLinear or SketchTool.DimensionAligned
                    when _pending.Count == 1:
                    return (cursor - last).Length > 1e-9 ? LengthAngle(last, cursor) : null;
                // Guarded cases whose condition fails, such as a slot with the cursor on its first
                // point, also end here with null.
                default:
                    return null;
            }
        }
    }
}
