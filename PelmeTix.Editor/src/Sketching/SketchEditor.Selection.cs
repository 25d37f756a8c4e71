/*
 * Drives the sketch editor's selection editing: dragging the selected entities, previewing what
 * the active tool would draw, window and crossing selection, and move, rotate, mirror, scale and
 * resize transforms. The methods share the editor's `Sketch`, `Selection`, `DragOffset`,
 * `SelectionWindow` and pending tool clicks, and most of them raise `Changed` after altering that
 * state. A drag follows `UpdateDrag`, then any number of `DragResultPreview` calls, then
 * `FinishDrag`, which applies `MovedSketch` and clears the offset. A window selection follows
 * `UpdateSelectionWindow`, then `FinishSelectionWindow`. Transforms go through `EditSelection` or
 * call `Apply` directly, and failures are reported through `LastError`.
 */
using System.Globalization;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;

namespace PelmeTix.Editor.Sketching;

public sealed partial class SketchEditor
{
    /// <summary>When set, a drag move releases the driving dimensions that reference the moved geometry and makes them driving again after the move.</summary>
    public bool ReleaseDimensionsOnDrag { get; set; }

    /// <summary>
    /// What dragging the selection by the current offset would produce, or <c>null</c>
    /// without a drag, with an empty selection or when the drag would not move anything.
    /// </summary>
    public Sketch? DragResultPreview()
    {
        // An offset of length 1e-9 or less counts as no drag, the same threshold `FinishDrag`
        // uses.
        if (DragOffset is not Point2D d || d.Length <= 1e-9) return null;
        if (Selection.Count == 0) return null;
        // The preview always shows a plain move, never a copy, so it also takes the
        // dimension-release path when that flag is set.
        return MovedSketch(d, copy: false);
    }

    /// <summary>
    /// Applies a selection move to the sketch. With <see cref="ReleaseDimensionsOnDrag"/> set,
    /// driving dimensions that reference moved geometry are released for the move and made
    /// driving again afterwards. Otherwise the key points of the selected geometry move, so
    /// attached entities follow; without such points the selection is moved as a whole.
    /// </summary>
    private Sketch MovedSketch(Point2D d, bool copy)
    {
        Sketch? s;

        // Dimensions are released only for a plain move; a copy goes straight to `SketchOps.Move`
        // at the end.
        if (ReleaseDimensionsOnDrag && !copy)
        {
            // `r` collects the sketch with the matched dimensions made non-driving; the live
            // `Sketch` stays unchanged until the swap below.
            var r = Sketch;
            var released = new List<Guid>();
            var selPts = new List<Point2D>();
            // An entity counts as touched when it is selected, or when it is geometry with a key
            // point within 1e-6 of a key point of selected geometry. For example, a line that
            // shares an endpoint with a selected line is touched. `selPts` is filled by the loop
            // below before this is first called.
            bool Touching(Guid id)
            {
                if (Selection.Contains(id)) return true;
                var x = Sketch.Find(id);
                // Unknown ids and unselected non-geometry entities never count as touched.
                if (x == null || !SketchRefs.IsGeometry(x)) return false;
                foreach (var kp in SketchRefs.KeyPoints(x))
                    if (SketchRefs.Point(x, kp.Role) is Point2D pp &&
                        selPts.Any(sp => (sp - pp).Length < 1e-6))
                        return true;
                return false;
            }

            // The key points of the selected geometry are gathered first, because `Touching`
            // compares against them.
            foreach (var e in Sketch.Entities.Where(x => Selection.Contains(x.Id) &&
                         SketchRefs.IsGeometry(x)))
                foreach (var kp in SketchRefs.KeyPoints(e))
                    if (SketchRefs.Point(e, kp.Role) is Point2D p) selPts.Add(p);
            foreach (var dim in Sketch.Entities.OfType<SketchDimension>())
            {
                // Dimensions that are already non-driving are left alone and are not added to
                // `released`, so they stay non-driving after the move.
                if (!dim.Driving) continue;
                // A dimension is released when any one of its first reference, second reference or
                // target entity is touched.
                if ((dim.Ref1 is { } a && Touching(a.Entity)) ||
                    (dim.Ref2 is { } b && Touching(b.Entity)) ||
                    (dim.Target is { } t && Touching(t)))
                {
                    released.Add(dim.Id);
                    r = r.Replace(dim with { Driving = false });
                }
            }
            // When nothing was released, control falls through to the ordinary move below on the
            // unchanged sketch.
            if (released.Count > 0)
            {
                // The recursive call reads `Sketch` and the flag, so both are swapped first: the
                // flag is cleared so the call takes the ordinary path instead of recursing again.
                // The `finally` block restores both even if the move throws, and setting the flag
                // back to true is correct because this branch is entered only when it was set.
                var hold = Sketch;
                Sketch = r;
                try
                {
                    ReleaseDimensionsOnDrag = false;
                    s = MovedSketch(d, copy);
                }
                finally { Sketch = hold; ReleaseDimensionsOnDrag = true; }
                // Each released dimension is looked up in the moved result so that any values the
                // move gave it are kept; a dimension the move removed is skipped.
                foreach (var id in released)
                    if (s.Find(id) is SketchDimension dim) s = s.Replace(dim with { Driving = true });
                return s;
            }
        }

        s = null;
        if (!copy)
        {
            // the key points of the selected geometry move together, so attached entities follow
            var refs = Sketch.Entities
                .Where(e => Selection.Contains(e.Id) && SketchRefs.IsGeometry(e))
                .SelectMany(SketchRefs.KeyPoints).ToList();
            // Without key points, `s` stays null and the whole selection moves through
            // `SketchOps.Move`.
            if (refs.Count > 0)
            {
                // A null result from `MovePoints` also falls back to `SketchOps.Move`.
                var moved = SketchModify.MovePoints(Sketch, refs, d, out _);
                if (moved is not null)
                {
                    s = moved;
                    // selected non-geometry entities that the point move left untouched are moved as a whole
                    foreach (var src in Sketch.Entities.Where(e => Selection.Contains(e.Id) && !SketchRefs.IsGeometry(e)))
                    {
                        var cur = s.Find(src.Id);
                        // A selected non-geometry entity that was removed, or already changed by
                        // the point move, is not moved a second time.
                        if (cur is null || !cur.Equals(src)) continue; // refs moved it already
                        s = s.Replace(src.Moved(d));
                    }
                }
            }
        }

        // Copies always take this path, as does every case in which the point move produced no
        // result.
        return s ?? SketchOps.Move(Sketch, Selection, d, copy);
    }

    /// <summary>Applies the drag to the sketch when it moves anything, then ends the drag.</summary>
    public void FinishDrag(bool copy)
    {
        // `Changed` fires and the offset is cleared even when nothing was applied, which ends the
        // drag either way.
        if (DragOffset is Point2D d && d.Length > 1e-9 && Selection.Count > 0) Apply(MovedSketch(d, copy));
        DragOffset = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Set by `EditSelection` and `ScaleSelectionAroundXY` when nothing is selected, and reset to
    /// null when an edit goes ahead.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Formats with at most three decimals and a dot separator, so 1.23456 becomes "1.235" and 2.5
    /// becomes "2.5".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>The shape the current tool would create at the cursor.</summary>
    public IReadOnlyList<SketchEntity> Preview
    {
        get
        {
            // Each tool builds its preview from the clicks already collected in `_pending` plus
            // the live cursor point.
            var p = Cursor.Point;
            var g = new List<SketchEntity>();
            switch (_tool)
            {
                case SketchTool.Perforation:
                    if (_pending.Count > 0) g.Add(NewPerforation(_pending[0], p));
                    break;
                case SketchTool.Line:
                    if (_pending.Count > 0)
                    {
                        // In arc mode with a known tangent, the arc starts at the last click and
                        // leaves along that tangent toward the cursor; when `TangentArc` returns
                        // null, nothing is shown.
                        if (LineArcMode && _lastTangent is Point2D last)
                        {
                            var lastTangent = last; // the arc goes back onto a straight segment tangentially
                            var arc = SketchMath.TangentArc(_pending[^1], lastTangent, p);
                            if (arc is not null) g.Add(arc);
                        }
                        else g.Add(new SketchLine(_pending[^1], p));
                    }
                    break;
                case SketchTool.SmartDimension:
                    // a picked side drags the distance; otherwise the picked reference
                    // draws a preview of the line that would be measured
                    if (_smart1 is not RelatePick p1) break;
                    // A dimension at the cursor takes precedence; otherwise a line runs from the
                    // first pick's resolved point to the cursor.
                    if (SmartDimensionAt(p) is { } dim) g.Add(dim);
                    else if (p1.Point is { } rp1 && SketchRefs.Point(Sketch, rp1) is { } r1)
                        g.Add(new SketchLine(r1, p));
                    break;
                case SketchTool.Stretch:
                    if (_pending.Count >= 1)
                    {
                        // The first click and the second click (or the cursor) are opposite
                        // corners of an axis-aligned box. With c=(0,0) and t=(4,3), the edges are
                        // (0,0)-(4,0)-(4,3)-(0,3)-(0,0). After a third click, an extra line runs
                        // from it to the cursor.
                        var c = _pending[0];
                        var t = _pending.Count >= 2 ? _pending[1] : p;
                        g.Add(new SketchLine(c, new Point2D(t.X, c.Y)));
                        g.Add(new SketchLine(new Point2D(t.X, c.Y), t));
                        g.Add(new SketchLine(t, new Point2D(c.X, t.Y)));
                        g.Add(new SketchLine(new Point2D(c.X, t.Y), c));
                        if (_pending.Count == 3) g.Add(new SketchLine(_pending[2], p));
                    }
                    break;
                case SketchTool.Rectangle:
                    if (_pending.Count > 0)
                    {
                        var (a, b) = RectCorners(_pending[0], p);
                        // A rectangle with zero width or height is not previewed.
                        if (Math.Abs(b.X - a.X) > 1e-9 && Math.Abs(b.Y - a.Y) > 1e-9)
                            g.AddRange(SketchOps.Rectangle(a, b.X - a.X, b.Y - a.Y, CornerRadius));
                    }
                    break;
                case SketchTool.Circle:
                    // In three-point mode, one click shows a chord to the cursor, and two clicks
                    // show the circle through both clicks and the cursor when `Circumcenter`
                    // yields a center. In center mode with no click, a repeat radius makes a
                    // circle follow the cursor; otherwise the first click is the center and the
                    // cursor sets the radius.
                    if (CircleByThreePoints && _pending.Count == 1) g.Add(new SketchLine(_pending[0], p));
                    else if (CircleByThreePoints && _pending.Count == 2)
                    {
                        if (SketchMath.Circumcenter(_pending[0], _pending[1], p) is Point2D cc)
                            g.Add(new SketchCircle(cc, (_pending[0] - cc).Length));
                    }
                    else if (!CircleByThreePoints && _pending.Count == 0 && _repeatCircle is double rr) g.Add(new SketchCircle(p, rr));
                    else if (!CircleByThreePoints && _pending.Count > 0 && (p - _pending[0]).Length > 1e-9)
                        g.Add(new SketchCircle(_pending[0], (p - _pending[0]).Length));
                    break;
                case SketchTool.Slot:
                    if (_pending.Count > 0 && (p - _pending[0]).Length > 1e-9) g.AddRange(SketchAdvanced.Slot(_pending[0], p, SlotWidth));
                    break;
                case SketchTool.Ellipse:
                    // The semi-axes are the absolute cursor offsets from the center, so a center
                    // of (0,0) and a cursor at (3,-2) give 3 and 2.
                    if (_pending.Count > 0) g.AddRange(SketchAdvanced.Ellipse(_pending[0], Math.Abs(p.X - _pending[0].X), Math.Abs(p.Y - _pending[0].Y)));
                    break;
                case SketchTool.Star:
                    if (_pending.Count > 0 && (p - _pending[0]).Length > 1e-9) g.AddRange(StarFrom(_pending[0], p));
                    break;
                case SketchTool.Measure:
                    if (_pending.Count > 0) g.Add(new SketchLine(_pending[0], p)); // show what is measured
                    break;
                case SketchTool.Polygon:
                    // The radius is the distance to the cursor, and the start angle is its
                    // direction in degrees: a cursor straight above the center gives 90.
                    if (_pending.Count > 0 && (p - _pending[0]).Length > 1e-9)
                        g.AddRange(SketchOps.Polygon(_pending[0], (p - _pending[0]).Length, PolygonSides, Math.Atan2(p.Y - _pending[0].Y, p.X - _pending[0].X) * 180.0 / Math.PI));
                    break;
                case SketchTool.Arc:
                    // One click shows a line to the cursor; after two clicks, `ArcFromPending`
                    // supplies the arc, or nothing if it returns none.
                    if (_pending.Count == 1) g.Add(new SketchLine(_pending[0], p));
                    else if (_pending.Count == 2 && ArcFromPending(p) is SketchArc arc) g.Add(arc);
                    break;
                case SketchTool.DimensionLinear:
                case SketchTool.DimensionAligned:
                    // After two points, the cursor places the dimension line.
                    if (_pending.Count == 1) g.Add(new SketchLine(_pending[0], p));
                    else if (_pending.Count == 2) g.Add(LinearDimension(_pending[0], _pending[1], p));
                    break;
                case SketchTool.DimensionOrdinate:
                    if (_pending.Count == 2) g.Add(OrdinateDimension(_pending[0], _pending[1], p));
                    break;
                case SketchTool.DimensionRadius:
                case SketchTool.DimensionDiameter:
                    // `_dimCircle` holds the center and radius of the circle picked for the radius
                    // or diameter dimension.
                    if (_dimCircle is { } dc) g.Add(CircleDimension(dc.center, dc.radius, p));
                    break;
                case SketchTool.Text:
                    // Only non-empty text is previewed, at the fixed anchor if one is set,
                    // otherwise at the cursor; a plain text on the construction layer is the
                    // fallback when outlining yields nothing.
                    if (PendingText is { Length: > 0 } pt)
                    {
                        var at = TextAnchor ?? p;
                        var outlined = OutlineText(pt, at);
                        if (outlined is not null) g.AddRange(outlined);
                        else g.Add(new SketchText(at, TextHeight, pt) { Layer = SketchLayer.Construction });
                    }
                    break;
            }
            return g;
        }
    }

    public void SelectAll()
    {
        // The selection is replaced rather than extended, and hidden and locked entities are left
        // out.
        Selection.Clear();

        foreach (var entity in Sketch.Entities.Where(e => !IsHiddenEntity(e) && !IsLockedEntity(e)))
            Selection.Add(entity.Id);

        Changed?.Invoke();
    }

    public void UpdateSelectionWindow(Point2D a, Point2D b)
    {
        SelectionWindow = (a, b);
        Changed?.Invoke();
    }

    public void FinishSelectionWindow(bool add)
    {
        // Without an open window this returns without raising `Changed`.
        if (SelectionWindow is not var (first, last)) return;

        SelectionWindow = null;
        // Dragging right to left makes a crossing window, which also takes entities that only
        // overlap it. For example, a first point of (10,0) and a last point of (0,5) form a
        // crossing box spanning 0..10 by 0..5.
        var crossing = last.X < first.X;
        var left = Math.Min(first.X, last.X);
        var right = Math.Max(first.X, last.X);
        var bottom = Math.Min(first.Y, last.Y);
        var top = Math.Max(first.Y, last.Y);

        if (!add) Selection.Clear();

        foreach (var entity in Sketch.Entities)
        {
            if (IsHiddenEntity(entity) || IsLockedEntity(entity)) continue;

            // The bounds start inverted so that `ExtendBounds` can only grow them; an entity that
            // adds nothing keeps x1 at MinValue and fails both tests.
            var x0 = double.MaxValue;
            var y0 = double.MaxValue;
            var x1 = double.MinValue;
            var y1 = double.MinValue;
            entity.ExtendBounds(ref x0, ref y0, ref x1, ref y1);
            var inside = x0 >= left && x1 <= right && y0 >= bottom && y1 <= top;
            var touches = x1 >= left && x0 <= right && y1 >= bottom && y0 <= top;
            if (inside || (crossing && touches)) Selection.Add(entity.Id);
        }

        // Groups and chains are expanded only after the window hits are collected.
        ExpandGroups();
        ExpandChains();
        Changed?.Invoke();
    }

    public void ClearGestures()
    {
        // No `Changed` event is raised here, unlike the other gesture methods.
        SelectionWindow = null;
        DragOffset = null;
    }

    public void UpdateDrag(Point2D offset)
    {
        DragOffset = offset;
        Changed?.Invoke();
    }

    /// <summary>Middle of the selection's bounding box, or null when nothing with bounds is selected.</summary>
    public Point2D? SelectionCenter
    {
        get
        {
            if (SketchOps.Bounds(Sketch, Selection) is not var (min, max)) return null;
            return new Point2D((min.X + max.X) / 2, (min.Y + max.Y) / 2);
        }
    }

    /// <summary>Runs an edit on the selected entities and applies it; reports an error when nothing is selected.</summary>
    private bool EditSelection(Func<Sketch, IReadOnlyCollection<Guid>, Sketch> op)
    {
        // The op receives a snapshot list of the selected ids.
        if (Selection.Count == 0)
        {
            LastError = L.T("Nejdřív vyberte, co upravit.");
            Changed?.Invoke();
            return false;
        }

        LastError = null;
        Apply(op(Sketch, Selection.ToList()));
        return true;
    }

    public bool MoveSelection(Point2D delta, bool copy) => EditSelection((s, ids) => SketchOps.Move(s, ids, delta, copy));
    public bool RotateSelectionAround(Point2D center, double degrees) => EditSelection((s, ids) => SketchOps.Rotate(s, ids, center, degrees));

    /// <summary>Rotation and mirroring turn around the middle of the selection's bounding box.</summary>
    public bool RotateSelection(double degrees, bool copy = false)
    {
        // When there is no center, this returns false without setting `LastError`.
        if (SelectionCenter is Point2D c) return EditSelection((s, ids) => SketchOps.Rotate(s, ids, c, degrees, copy));
        return false;
    }
    public bool MirrorSelection(bool vertical, bool copy = false)
    {
        if (SelectionCenter is Point2D c) return EditSelection((s, ids) => SketchOps.Mirror(s, ids, c, vertical, copy));
        return false;
    }
    public bool ScaleSelectionAround(Point2D anchor, double factor) =>
        factor > 0 && Math.Abs(factor - 1) > 1e-9 && EditSelection((s, ids) => SketchOps.Scale(s, ids, anchor, factor));

    public bool ScaleSelectionAroundXY(Point2D anchor, double sx, double sy)
    {
        // A non-positive factor, or both factors equal to 1, returns false without a message.
        if (sx <= 0 || sy <= 0 || (Math.Abs(sx - 1) < 1e-9 && Math.Abs(sy - 1) < 1e-9)) return false;
        if (Selection.Count == 0) { LastError = L.T("Nejdřív vyberte, co upravit."); Changed?.Invoke(); return false; }
        LastError = null;
        // `scaled` reports the ids the scale produced; they replace the old selection below.
        var image = SketchOps.ScaleXY(Sketch, Selection.ToList(), anchor, sx, sy, out var scaled);
        Apply(image);
        // The entities the scale produced become the selection.
        Selection.Clear();
        foreach (var id in scaled) Selection.Add(id);
        Changed?.Invoke();
        return true;
    }

    /// <summary>Bounding box over the selected geometry and text, or null when none of it is selected.</summary>
    public (Point2D Min, Point2D Max)? SelectionGeometryBounds
    {
        get
        {
            // Only selected geometry and text count toward the bounds; other selected entities,
            // such as dimensions, do not.
            var ids = Selection.Where(id =>
            {
                var e = Sketch.Find(id);
                return e != null && (SketchRefs.IsGeometry(e) || e is SketchText);
            }).ToList();
            if (ids.Count == 0) return null;
            return SketchOps.Bounds(Sketch, ids);
        }
    }

    /// <summary>Resizes the selection to a new bounding-box width/height around its middle; LockRatio keeps both axes equalized when only one size is given.</summary>
    public bool ResizeSelectionTo(double? width, double? height, bool lockRatio)
    {
        if (SelectionGeometryBounds is not var (min, max)) return false;
        var w0 = max.X - min.X;
        var h0 = max.Y - min.Y;
        // A missing or non-positive size, or an axis with zero extent, leaves that factor at 1.
        // With w0=20 and a width of 30, sx is 1.5.
        var sx = width is > 0 && w0 > 1e-9 ? width.Value / w0 : 1;
        var sy = height is > 0 && h0 > 1e-9 ? height.Value / h0 : 1;
        // With the ratio locked and only a width of 30 given for w0=20, both factors become 1.5;
        // when both sizes are given, they scale independently.
        if (lockRatio)
        {
            if (width is not null && height is null) sy = sx; // only the width was given
            else if (height is not null && width is null) sx = sy; // only the height was given
        }
        var center = new Point2D((min.X + max.X) / 2, (min.Y + max.Y) / 2);
        // When both factors end up at 1, this returns false and nothing changes.
        return ScaleSelectionAroundXY(center, sx, sy);
    }
}
