namespace PelmeTix.Editor.Sketching;

using System;
using System.Collections.Generic;
using System.Linq;
using global::PelmeTix.Dxf.Sketching;
using global::PelmeTix.Geometry;

/// <summary>
/// Insertion and the keyboard input.
/// </summary>
public sealed partial class SketchEditor
{
    /// <summary>Adds the entities to the sketch and selects them.</summary>
    public void Insert(IReadOnlyList<SketchEntity> entities)
    {
        if (entities.Count == 0) return;

        // Geometry goes in first; dimensions follow once it is in place and can be bound to it.
        var next = Sketch.AddRange(entities.Where(e => e is not SketchDimension));

        // IntelliSketch relates the new geometry to its neighbours before the dimensions
        // below are bound, so they find those constraints already in place.
        if (IntelliSketch)
        {
            var ids = entities.Where(SketchRefs.IsGeometry).Select(e => e.Id).ToList();
            next = SketchRelations.AutoRelate(next, ids);
            var none = new InferOptions
            {
                // Of the missing relations only equal radii are taken, and only between circles.
                Coincident = false, Tangent = false, Concentric = false, HorizontalVertical = false, EqualRadius = true,
                Tolerance = 1e-6
            };
            // Missing works on the whole sketch. Only the new ids are passed, and anything that is
            // not EqualRadius between two circles is filtered out here in addition to the options.
            var constraints = SketchRelations.Missing(next, ids, none)
                .Where(c => c.Kind is ConstraintKind.Equal
                    && next.Find(c.E1.Value) is SketchCircle && next.Find(c.E2.Value) is SketchCircle);
            next = next.AddConstraints(constraints);
        }

        var bound = 0;
        foreach (var original in entities.OfType<SketchDimension>())
        {
            // Bind it to the geometry, give it a name, and let one that is redundant against
            // the constraints already there start out as a reference.
            var d = SketchSolver.Bind(next, original, 1e-6) ?? original;
            // Numbering continues from the next free name, and the counter advances only for
            // dimensions that arrive unnamed. For example, with the next name "D4" and three
            // unnamed dimensions, they get D4, D5 and D6, while named ones keep their own names.
            var name = original.Name ?? "D" + (int.Parse(NextDimensionName().AsSpan(1), System.Globalization.CultureInfo.InvariantCulture) + bound++).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A dimension stays driving only if it could be bound to geometry. An unbound one is
            // added as a reference, so it never pushes on the solver.
            d = d with { Name = name, Driving = SketchSolver.IsBound(next, d) && d.Driving };
            // The redundancy check runs against the sketch as built so far. Of two dimensions that
            // fix the same value, the later one becomes the reference.
            if (d.Driving && SketchSolver.IsRedundant(next, d)) d = d with { Driving = false };
            next = next.Add(d);
        }
        Apply(next);

        Selection.Clear();
        foreach (var e in entities) Selection.Add(e.Id);
        Changed?.Invoke();
    }

    /// <summary>
    /// Accepts typed input: either a value, or the x,y of the next point.
    /// Returns the problem - or null if it was accepted.
    /// </summary>
    public string? Input(string text)
    {
        var s = text.Trim();
        // Whitespace alone is not an input; an empty Enter goes through ConfirmEmpty instead.
        if (s.Length == 0) return null;

        try
        {
            if (_tool == SketchTool.Text)
            {
                // Height is set, not placed - the text follows at that height.
                if (TryHeight(s, out var h))
                {
                    TextHeight = h;
                    Changed?.Invoke();
                    return null;
                }
                // Without an H, the text is either placed at an anchor already set or held until
                // one is picked.
                if (TextAnchor is { } anchor)
                {
                    // The anchor is already set - the text is placed there.
                    PlaceText(s, anchor);
                    TextAnchor = null;
                    Changed?.Invoke();
                    return null;
                }

                PendingText = s;
                Changed?.Invoke();
                return null;
            }

            switch (_tool)
            {
                case SketchTool.Select:
                    // Exact numbers go through the solver; a @dx,dy switches the same field to
                    // the familiar move.
                    if (Selection.Count == 1 && Sketch.Find(Selection.First()) is SketchDimension dim
                        && !s.StartsWith('@'))
                        return SetDimensionText(dim.Id, s);

                    if (Selection.Count == 0)
                        return L.T("Nejdřív vyberte, co posunout.");
                    // Only "@dx,dy" is a move here, and an absolute "x,y" is rejected. Entities no
                    // longer in the sketch are skipped.
                    var delta = s[0] == '@' && ParsePair(s[1..]) is { } pair
                        ? pair : (Point2D?)null;
                    if (delta is null)
                        return L.T("Posun zadejte jako @dx,dy.");

                    var moved = Sketch;
                    foreach (var id in Selection)
                    {
                        var e = moved.Find(id);
                        if (e is not null) moved = moved.Replace(e.Moved(delta.Value));
                    }
                    Apply(moved);
                    return null;

                case SketchTool.Fillet or SketchTool.Chamfer:
                    // A leading R is allowed, so "R5" and "5" give the same size.
                    if (!TryNumber(s.TrimStart('R', 'r'), out var size) || size <= 0)
                        return L.T("Zadejte kladné číslo.");
                    if (_tool == SketchTool.Fillet) FilletRadius = size; else ChamferSize = size;
                    Changed?.Invoke();
                    return null;

                case SketchTool.Rectangle when s[0] is 'R' or 'r':
                    // Corner radius - stays for the next rectangle, like the fillet radius.
                    if (!TryNumber(s[1..], out var radius) || radius < 0)
                        return L.T("Zadejte poloměr zaoblení (R a číslo, R0 = ostré rohy).");
                    CornerRadius = radius;
                    Changed?.Invoke();
                    return null;

                case SketchTool.Slot when s[0] is 'W' or 'w':
                    if (!TryNumber(s[1..], out var width) || width <= 0)
                        return L.T("Zadejte kladné číslo.");
                    SlotWidth = width;
                    Changed?.Invoke();
                    return null;

                // ParsePair must fail first, so "x,y" still places the second point as usual. Only
                // a single positive number is taken as a length.
                case SketchTool.Slot when _pending.Count == 1
                    && ParsePair(s) is null && TryNumber(s, out var slotLength) && slotLength > 0:
                {
                    var at = Cursor.Point - _pending[0];
                    // If the cursor sits on the first point, there is no direction, so the slot
                    // runs along +x. Otherwise the cursor direction is scaled to the typed length,
                    // e.g. cursor at (3,4) from the start and 10 typed gives (6,8).
                    AddPoint(_pending[0] + (at.Length < 1e-9
                        ? new Point2D(slotLength, 0) : at * (slotLength / at.Length)));
                    return null;
                }

                case SketchTool.Ellipse when _pending.Count == 1 && ParsePair(s) is { } radiusPair:
                    // Signs are dropped, so either quadrant gives the same ellipse.
                    AddEllipse(_pending[0], Math.Abs(radiusPair.X), Math.Abs(radiusPair.Y));
                    return null;

                case SketchTool.Star when s[0] is 'N' or 'n':
                    if (!int.TryParse(s[1..].Trim(), out var n) || n < 3 || n > 100)
                        return L.T("Počet cípů 3 až 100 (např. N5).");
                    StarPoints = n;
                    Changed?.Invoke();
                    return null;

                case SketchTool.Star when _pending.Count == 1 && ParsePair(s) is null
                    && TryNumber(s, out var starRadius) && starRadius > 0:
                    AddStar(_pending[0], _pending[0] + new Point2D(0, starRadius));
                    return null;

                case SketchTool.Polygon when s[0] is 'N' or 'n':
                    if (!int.TryParse(s[1..].Trim(), out var sides) || sides < 3 || sides > 360)
                        return L.T("Počet stran 3 až 360 (např. N8).");
                    PolygonSides = sides;
                    Changed?.Invoke();
                    return null;

                case SketchTool.Polygon when _pending.Count == 1 && ParsePair(s) is null
                    && TryNumber(s, out var polyRadius) && polyRadius > 0:
                    AddPolygon(_pending[0], _pending[0] + new Point2D(0, polyRadius));
                    return null;

                case SketchTool.Line when s.Equals("A", StringComparison.OrdinalIgnoreCase)
                    || s.Equals("L", StringComparison.OrdinalIgnoreCase):
                    LineArcMode = s.Equals("A", StringComparison.OrdinalIgnoreCase);
                    Changed?.Invoke();
                    return null;

                case SketchTool.Stretch when _pending.Count == 2 && s.StartsWith('@')
                    && ParsePair(s[1..]) is { } vector:
                    Stretch(vector);
                    _pending.Clear();
                    Changed?.Invoke();
                    // Stretch reports through LastError, so a failure comes back as this method's
                    // result even though the pending points are already cleared.
                    return LastError;

                case SketchTool.Line when _pending.Count > 0:
                    // An arc tangent to the previous segment takes no length.
                    if (LineArcMode && _lastTangent is not null)
                        break;

                    // A bare number typed while drawing a line is its length; the next one is
                    // its direction in degrees.
                    if (!s.StartsWith('@') && ParsePair(s) is null && TryNumber(s, out var taken))
                    {
                        // The first bare number is held as the length and the second is the angle.
                        // Typing 50 and then 90 draws 50 straight up.
                        if (_typedLength is double held)
                        {
                            // A length is already held: this number is the direction.
                            var from = _pending[^1];
                            _typedLength = null;
                            // The angle is typed in degrees and Polar takes radians.
                            AddPoint(SketchMath.Polar(from, held, taken * Math.PI / 180));
                            return null;
                        }
                        // The length is checked, but the angle is not: any finite direction is
                        // accepted.
                        if (taken <= 0)
                            return L.T("Zadejte kladnou délku.");
                        _typedLength = taken;
                        // Reapplying the locks makes the rubber-band line show the held length
                        // right away, without waiting for the mouse to move.
                        Cursor = ApplyLocks(Cursor);   // the guide bends to the held length
                        Changed?.Invoke();
                        return null;
                    }
                    break;

                case SketchTool.Circle when _pending.Count == 0 && _repeatCircle is not null
                    && TryNumber(s.StartsWith('D') || s.StartsWith('d') ? s[1..] : s, out var repeated)
                    && repeated > 0:
                    _repeatCircle = _lastCircleRadius = s.StartsWith('D') || s.StartsWith('d') ? repeated / 2 : repeated;
                    Changed?.Invoke();
                    return null;

                case SketchTool.Circle when _pending.Count == 1:
                {
                    var diameter = s.StartsWith('D') || s.StartsWith('d');
                    if (!TryNumber(diameter ? s[1..] : s, out var r) || r <= 0)
                        return L.T("Zadejte poloměr (nebo D a průměr).");
                    AddCircle(_pending[0], diameter ? r / 2 : r);
                    return null;
                }

                // The @ guard keeps relative points out of this case, so "@dx,dy" still goes to
                // ParsePoint as a corner.
                case SketchTool.Rectangle when _pending.Count == 1 && !s.StartsWith('@') && ParsePair(s) is { } extent:
                {
                    // Width, height - the signs follow the quadrant the cursor is already in.
                    var z = _pending[0];
                    var sx = Cursor.Point.X < z.X ? -1.0 : 1.0;
                    var sy = Cursor.Point.Y < z.Y ? -1.0 : 1.0;
                    var k = RectangleFromCenter ? 0.5 : 1;
                    // From a centre, half of each extent goes each way. For example, 40,20 with
                    // the cursor below-left of (0,0) gives the corner (-20,-10) when centred, or
                    // (-40,-20) otherwise.
                    AddRectangle(z, new Point2D(z.X + sx * Math.Abs(extent.X) * k, z.Y + sy * Math.Abs(extent.Y) * k));
                    return null;
                }

                case SketchTool.DimensionLinear when _pending.Count == 2 && TryNumber(s, out var offset):
                {
                    var (a, b) = (_pending[0], _pending[1]);
                    var line = LinearDimension(a, b, Cursor.Point).DimensionLine;
                    // The dimension line's midpoint shows which side the cursor picked. Only its
                    // direction is used; the typed value sets the distance.
                    var picked = new Point2D((line.A.X + line.B.X) / 2, (line.A.Y + line.B.Y) / 2);
                    var mid = new Point2D((_pending[0].X + _pending[1].X) / 2, (_pending[0].Y + _pending[1].Y) / 2);
                    var normal = picked - mid;
                    var offsetLength = normal.Length;
                    // With the dimension line through the midpoint of the two points, there is no
                    // side to offset towards.
                    if (offsetLength < 1e-9)
                        return L.T("Posuňte myš na stranu, kde má kóta být.");
                    // The sign of the typed offset is dropped, so the side always comes from the
                    // cursor.
                    AddPoint(mid + normal * (Math.Abs(offset) / offsetLength));
                    return null;
                }
            }

            // "U" closes the chain back to its start point and then ends the tool, like an empty
            // Enter with nothing pending.
            if (_tool == SketchTool.Line && s.Equals("U", StringComparison.OrdinalIgnoreCase))
            {
                if (_chainStart is not { } start || _pending.Count == 0)
                    return L.T("Není co uzavřít.");
                AddPoint(start);
                Cancel();
                return null;
            }

            // Anything else is a point.
            if (ParsePoint(s) is not { } p)
                return L.T("Nerozumím zadání „{0}“.", s);

            AddPoint(p);
            return null;
        }
        catch (FormatException)
        {
            // An expression the evaluator cannot read throws, and it is reported like any other
            // unreadable input.
            return L.T("Nerozumím zadání „{0}“.", s);
        }
    }

    /// <summary>The current point is accepted as typed - an empty <c>Enter</c>.</summary>
    public void ConfirmEmpty()
    {
        // The first <Enter> holds the drawn length, rounded; the next one places the point.
        if (_tool == SketchTool.Line && _pending.Count > 0
            && (!LineArcMode || _lastTangent is null))
        {
            var from = _pending[^1];
            var drawn = (Cursor.Point - from).Length;
            // The first Enter only holds the drawn length, rounded to two decimals (e.g. 37.4562
            // becomes 37.46). It returns before placing anything.
            if (_typedLength is null && drawn > 1e-6)
            {
                _typedLength = Math.Round(drawn, 2);            // shown, editable, held
                Cursor = ApplyLocks(Cursor);
                Changed?.Invoke();
                return;
            }
            // The second Enter places the point where the locked cursor now is. A cursor on the
            // last point falls through instead.
            if (_typedLength is double length && drawn > 1e-9)
            {
                var at = Cursor.Point;
                _typedLength = null;
                AddPoint(at);
                return;
            }
        }

        // These tools still need another point, so Enter uses the cursor. If the cursor is on the
        // last point, or nothing is pending, Enter cancels.
        var needsPoint = _pending.Count > 0 && _tool is SketchTool.Rectangle or SketchTool.Circle
            or SketchTool.Arc or SketchTool.Polygon or SketchTool.Slot or SketchTool.Ellipse or SketchTool.Star or SketchTool.Perforation;
        if (needsPoint && (Cursor.Point - _pending[^1]).Length > 1e-9)
            AddPoint(Cursor.Point);
        else
            Cancel();
    }

    /// <summary>
    /// A point as typed: <c>x,y</c>, <c>@dx,dy</c>, <c>@distance&lt;angle</c>, or a bare distance
    /// towards the cursor from the last point.
    /// </summary>
    private Point2D? ParsePoint(string s)
    {
        Point2D? last = _pending.Count > 0 ? _pending[^1] : null;

        if (s.StartsWith('@'))
        {
            // A relative point needs a last point. Without one, the input is not understood.
            if (last is not { } origin) return null;
            var rest = s[1..];
            var angleAt = rest.IndexOf('<');
            if (angleAt >= 0)
            {
                // "@d<a" is a distance and an angle in degrees from the last point. For example,
                // "@10<90" goes 10 straight up.
                if (!TryNumber(rest[..angleAt], out var distance) || !TryNumber(rest[(angleAt + 1)..], out var angle))
                    return null;
                return SketchMath.Polar(origin, distance, angle * Math.PI / 180);
            }
            if (ParsePair(rest) is not { } relative) return null;
            return origin + relative;
        }

        if (ParsePair(s) is { } absolute) return absolute;

        if (last is { } start && TryNumber(s, out var length))
        {
            var direction = Cursor.Point - start;
            var norm = direction.Length;
            // With the cursor on the start point, the distance runs along +x. A negative length
            // goes away from the cursor.
            direction = norm < 1e-9 ? new Point2D(1, 0) : direction * (1 / norm);
            return start + direction * length;
        }
        return null;
    }

    /// <summary>Two numbers separated by a semicolon, or else by a comma.</summary>
    private Point2D? ParsePair(string s)
    {
        // A semicolon takes precedence, so "1,5;2" splits into "1,5" and "2", and the comma inside
        // a part reaches TryNumber intact. Without a semicolon, the comma is the separator.
        var parts = s.Contains(';') ? s.Split(';') : s.Split(',');
        if (parts.Length != 2) return null;
        if (!TryNumber(parts[0], out var x) || !TryNumber(parts[1], out var y)) return null;
        return new Point2D(x, y);
    }

    /// <summary>A number or an expression, which may use the named dimensions.</summary>
    private bool TryNumber(string s, out double v) =>
        SketchExpression.TryEvaluate(s.Trim(), out v, DimensionVariable) && double.IsFinite(v);

    /// <summary>The value of the dimension with this name, regardless of case.</summary>
    public double? DimensionVariable(string name) =>
        Sketch.Entities.OfType<SketchDimension>()
            .FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>A text height typed as <c>H</c> and a positive number.</summary>
    private bool TryHeight(string s, out double h)
    {
        h = 0;
        // Only an H followed by a positive number counts as a height. A bare "H" or "H0" falls
        // through and is taken as text.
        return s.Length > 1 && s[0] is 'H' or 'h' && TryNumber(s[1..], out h) && h > 0;
    }
}
