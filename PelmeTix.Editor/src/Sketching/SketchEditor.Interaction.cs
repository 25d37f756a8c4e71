/*
 * Handles pointer interaction for the sketch editor. It snaps the cursor and constrains it with
 * ortho, polar steps and locks; it resets tool state on escape or cancel; and it routes each click
 * either to selection or to a step of the active tool. MoveCursor stores the final snapped and
 * locked position in Cursor, and Click and the pick helpers read it, so every click acts on the
 * position from the last move. Sketch changes go through Result or ApplyModified, which set
 * LastError and call Apply, and most paths end by raising Changed so the view redraws.
 */
namespace PelmeTix.Editor.Sketching;

using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Localization;

/// <summary>Interakce náčrtu – stav nástroje, výběr a přichycení kurzoru.</summary>
public sealed partial class SketchEditor
{
    /// <summary>Obsahuje výběr skupinu, která se rozpadne na víc samostatných
    /// tvarů?</summary>
    public bool ExplodeGivesShapes()
    {
        // Only selected entities that carry a group are bucketed by group value. Each bucket's
        // geometry ids go to SketchAdvanced.Groups, and any bucket that splits into more than one
        // group makes the answer true.
        foreach (var g in Sketch.Entities.Where(e => e.Group.HasValue && Selection.Contains(e.Id)).GroupBy(e => e.Group!.Value))
        {
            if (SketchAdvanced.Groups(Sketch, g.Where(SketchRefs.IsGeometry).Select(m => m.Id).ToHashSet()).Count > 1) return true;
        }
        // Also reached when nothing selected belongs to a group.
        return false;
    }

    /// <summary>Escape: zruší akci, bez akce zruší výběr. Vrací, zda běžela akce.</summary>
    public bool Escape()
    {
        // Any tool other than Select counts as a running action. It is read before Cancel, and
        // Escape then returns to Select while keeping the selection; in Select mode the selection
        // is dropped instead.
        bool hadAction = _tool != SketchTool.Select;
        Cancel();
        if (hadAction) Tool = SketchTool.Select; else Selection.Clear();
        Changed?.Invoke();
        return hadAction;
    }

    /// <summary>
    /// Clears every piece of in-progress tool state (typed length, pending and tracked points,
    /// chain, smart dimension picks, relation picks, corner, mirror axis, drags, previews) but
    /// keeps the current tool; the selection is cleared only in Select mode.
    /// </summary>
    public void Cancel()
    {
        _typedLength = null;
        TextAnchor = null;
        _tracked.Clear();
        _pending.Clear();
        _repeatCircle = null;
        _dimCircle = null;
        // Both are cleared together, so line-arc mode no longer sees a tangent to continue from.
        _chainStart = _lastTangent = null;
        _smart1 = null;
        _smartPoint2 = null;
        _smartLine2 = null;
        _relatePicks.Clear();
        _cornerFirst = null;
        _mirrorAxis = null;
        _pointDrag = null;
        _radiusDrag = null;
        DragPreview = null;
        PendingText = null;
        if (_tool == SketchTool.Select) Selection.Clear();
        Changed?.Invoke();
    }

    /// <summary>Kurzor přichází; přichycení k nejbližším bodům/hranám v dosahu.</summary>
    public void MoveCursor(Point2D world, double snapRadius)
    {
        // Přichycení se u čáry vztahuje k poslednímu bodu; tečný oblouk
        // (lineArcMode) ho nemá.
        var last = _tool == SketchTool.Line && _pending.Count > 0
            && !(LineArcMode && _lastTangent.HasValue)
            ? _pending[^1] : (Point2D?)null;
        // Starts from the sketch's visible entities and is reassigned with the result of AddRange
        // when external entities are added.
        var visible = Visible(Sketch);
        // Cizí náčrt pro přichycení – jen mimo nástroj výběru.
        if (_tool != SketchTool.Select)
        {
            // ExternalSnap is an optional callback; another sketch's entities join the snap
            // candidates only while a drawing tool is active.
            var snapper = ExternalSnap?.Invoke();
            if (snapper != null && snapper.Entities.Count > 0) visible = visible.AddRange(snapper.Entities);
        }
        // The last pending line point and the tracked points are passed so the snapper can relate
        // the cursor to them.
        var snap = SketchSnap.Find(visible, world, snapRadius, Snap, null, last, _tracked);
        // Sledované body (nejvýš 3) pro vodicí přímky.
        if (_tool != SketchTool.Select && snap.Kind is SnapKind.Midpoint or SnapKind.Endpoint
            && !_tracked.Any(t => (t - snap.Point).Length < 1e-9))
        {
            // Points closer than 1e-9 to an existing tracked point are skipped; the oldest is
            // dropped first, so at most three remain.
            _tracked.Add(snap.Point);
            if (_tracked.Count > 3) _tracked.RemoveAt(0);
        }
        // Ortho takes precedence over polar stepping, and both apply only to weak snaps, so exact
        // endpoint, midpoint or center snaps keep their position. Example: pending (0,0), cursor
        // (5,3); since 5 ≥ 3 the result is (5,0).
        if (Ortho && _pending.Count > 0
            && snap.Kind is SnapKind.None or SnapKind.Nearest or SnapKind.Intersection or SnapKind.Alignment
            && _tool != SketchTool.Circle)
        {
            // |Δx| ≥ |Δy| → vodorovně, jinak svisle; při rovnosti vyhrává vodorovná.
            var p = _pending[^1]; var c = snap.Point;
            snap = Math.Abs(c.X - p.X) >= Math.Abs(c.Y - p.Y)
                ? new SnapResult(new(c.X, p.Y), SnapKind.None)   // vodorovně
                : new SnapResult(new(p.X, c.Y), SnapKind.None);  // svisle
        }
        else if (PolarStep > 0 && _pending.Count > 0
            && snap.Kind is SnapKind.None or SnapKind.Nearest or SnapKind.Intersection or SnapKind.Alignment
            && _tool != SketchTool.Circle)
        {
            // Zero-length offsets are skipped because they have no direction to round.
            var p = _pending[^1]; var d = snap.Point - p; var len = d.Length;
            if (len > 1e-9)
            {
                // Example with PolarStep 15: 47° rounds to 45°, within 3°, so the point moves to
                // 45° at the same distance; 50° also rounds to 45° but is 5° off and stays free.
                var deg = Math.Atan2(d.Y, d.X) * 180.0 / Math.PI;
                var step = Math.Round(deg / PolarStep) * PolarStep;
                if (Math.Abs(deg - step) <= 3.0)
                    snap = new SnapResult(SketchMath.Polar(p, len,
                        step * Math.PI / 180.0), SnapKind.None);
            }
        }
        // Locks run last, so they override the ortho or polar result.
        Cursor = ApplyLocks(snap);
    }

    private SnapResult ApplyLocks(SnapResult snap)
    {
        // Without a pending point there is no reference to measure locks from, so the snap passes
        // through unchanged.
        if (_pending.Count == 0) return snap;
        var last = _pending[^1];
        var p = snap.Point;
        switch (_tool)
        {
            // Not used while drawing a tangent arc in line-arc mode.
            case SketchTool.Line when !(LineArcMode && _lastTangent.HasValue)
                && (LockLength.HasValue || LockAngle.HasValue || _typedLength.HasValue):
            {
                var d = p - last;
                // LockAngle is in degrees; without it the current cursor direction is kept.
                var ang = LockAngle.HasValue
                    ? LockAngle.Value * Math.PI / 180.0 : Math.Atan2(d.Y, d.X);
                var dir = new Point2D(Math.Cos(ang), Math.Sin(ang));
                // Napsaná délka vyhrává nad zámkem.
                var len = _typedLength ?? LockLength ?? Math.Max(0, d.X * dir.X + d.Y * dir.Y);
                return new SnapResult(last + dir * len, SnapKind.None);
            }
            case SketchTool.Circle when !CircleByThreePoints && LockDiameter.HasValue
                && LockDiameter.Value > 0:
            {
                var d = p - last; var len = d.Length;
                // A cursor sitting on the last point has no direction, so +X is used.
                var dir = len < 1e-12 ? new Point2D(1, 0) : d * (1 / len);
                // The point is placed half the locked diameter away from the last pending point.
                return new SnapResult(last + dir * (LockDiameter.Value / 2), SnapKind.None);
            }
            case SketchTool.Rectangle when LockWidth.HasValue || LockHeight.HasValue:
            {
                // Each axis keeps the side the cursor is on.
                var sx = p.X < last.X ? -1.0 : 1.0;
                var sy = p.Y < last.Y ? -1.0 : 1.0;
                // From the center, the locked sizes are halved. Example: LockWidth 10, last (0,0),
                // cursor (-2,7), no height lock gives (-5,7).
                var f = RectangleFromCenter ? 0.5 : 1.0;
                var w = LockWidth.HasValue ? LockWidth.Value * f : Math.Abs(p.X - last.X);
                var h = LockHeight.HasValue ? LockHeight.Value * f : Math.Abs(p.Y - last.Y);
                return new SnapResult(new Point2D(last.X + sx * w, last.Y + sy * h), SnapKind.None);
            }
            default: return snap;
        }
    }

    /// <summary>Klik – vybere (add = přidat/odebrat k výběru, single = bez
    /// navazujícího řetězce), nebo provede krok aktivního nástroje.</summary>
    public void Click(double pickRadius, bool add = false, bool single = false)
    {
        // ── Zrcadlení: klik na osu zrcadlí výběr ──
        if (_tool == SketchTool.Select && _mirrorAxis is { } horizontal)
        {
            // The armed mirror is consumed by any click, so a miss reports an error and needs
            // re-arming.
            _mirrorAxis = null;
            if (Pick(Cursor.Point, pickRadius, e => e is SketchLine) is { } ax)
            {
                var picked = Selection.ToList();
                // The selection is cleared only when the mirror succeeds.
                if (Result(SketchOps.MirrorAboutLine(Sketch, picked, ax.Id,
                    horizontal, horizontal, out var why), why)) Selection.Clear();
            }
            else LastError = L.T("Klikněte na úsečku – osu zrcadlení.");
            Changed?.Invoke();
            return;
        }
        if (_tool == SketchTool.Select)
        {
            // Without add, a click replaces the selection, and a click on empty space just
            // deselects.
            if (!add) Selection.Clear();
            // Rovnou klik na kótu – soupeří s tělem o klik.
            if (ShowRelations && PickConstraint(Cursor.Point, pickRadius) is { } pick)
            {
                if (!Selection.Remove(pick.Id)) Selection.Add(pick.Id);
                Changed?.Invoke();
                return;
            }
            var hit = Pick(Cursor.Point, pickRadius);
            if (hit != null)
            {
                // The hit is widened to its group, and the toggle direction is decided by the hit
                // entity alone.
                var groupIds = GroupOf(hit);
                bool wasIn = Selection.Contains(hit.Id);
                var target = new HashSet<Guid>(groupIds);
                // Klik na úsečku nebo oblouk přibere celý navazující řetězec;
                // se single jen samotnou skupinu.
                if (!single && hit is SketchLine or SketchArc)
                {
                    // ExpandChains works on Selection, so the current selection is saved, replaced
                    // by the group, expanded, captured into target and then restored; without the
                    // restore an additive click would lose the earlier picks.
                    var before = Selection.ToHashSet();
                    Selection.Clear();
                    foreach (var id in groupIds) Selection.Add(id);
                    ExpandChains();
                    target.UnionWith(Selection);
                    Selection.Clear();
                    foreach (var id in before) Selection.Add(id);
                }
                // The whole target is removed or added together.
                if (wasIn) foreach (var id in target) Selection.Remove(id);
                else foreach (var id in target) Selection.Add(id);
            }
            Changed?.Invoke();   // i prázdný klik = deselect, musí se překreslit
            return;
        }

        switch (_tool)
        {
            case SketchTool.SmartDimension:
                SmartClick(pickRadius);
                Changed?.Invoke();
                return;

            case SketchTool.Relate:
                RelateClick(pickRadius);
                Changed?.Invoke();
                return;

            case SketchTool.TrimCorner:
                // Roh: první klik zapamatuje úsečku a místo, druhý klik na jinou
                // úsečku obě zkrátí/prodlouží do rohu.
                if (Pick(Cursor.Point, pickRadius, e => e is SketchLine) is { } tc)
                {
                    // The second line click trims or extends both lines into a corner. A click
                    // that misses a line leaves the first pick waiting.
                    if (_cornerFirst is { } first)
                    {
                        _cornerFirst = null;
                        // The stored first point and the current cursor point tell the operation
                        // which side of each line to keep.
                        Result(SketchModify.TrimCorner(Sketch, first.Item1, first.Item2, tc.Id, Cursor.Point, out var why), why);
                    }
                    else _cornerFirst = (tc.Id, Cursor.Point);
                }
                Changed?.Invoke();
                return;

            case SketchTool.Split:
                if (Pick(Cursor.Point, pickRadius, SketchRefs.IsGeometry) is { } sp)
                    Result(SketchModify.Split(Sketch, sp.Id, Cursor.Point, out var why), why);
                Changed?.Invoke();
                return;

            case SketchTool.Fillet:
            case SketchTool.Chamfer:
            {
                // Zaoblení/sražení rohu u kurzoru.
                string? error = null;
                // Both operations search around the cursor with pickRadius themselves; null means
                // failure and the error explains why.
                var next = _tool == SketchTool.Fillet
                    ? SketchOps.Fillet(Sketch, Cursor.Point, FilletRadius, pickRadius, out error)
                    : SketchOps.Chamfer(Sketch, Cursor.Point, ChamferSize, pickRadius, out error);
                if (next == null) LastError = error;
                else { LastError = null; ApplyModified(next); }
                Changed?.Invoke();
                return;
            }

            case SketchTool.Extend:
                if (Pick(Cursor.Point, pickRadius, e => e is SketchLine) is { } ext)
                {
                    // Null means nothing lies ahead of the line to extend it to.
                    var next = SketchAdvanced.Extend(Sketch, ext.Id, Cursor.Point);
                    if (next != null) { LastError = null; ApplyModified(next); }
                    else LastError = L.T("Ve směru úsečky není žádná čára, ke které ji prodloužit.");
                }
                Changed?.Invoke();
                return;

            case SketchTool.Trim:
                // Zkrátit chytne kteroukoli křivku.
                if (Pick(Cursor.Point, pickRadius, e => e is SketchLine or SketchCircle or SketchArc) is { } tr)
                    ApplyModified(SketchOps.Trim(Sketch, tr.Id, Cursor.Point));
                Changed?.Invoke();
                return;

            case SketchTool.DimensionDiameter:
            case SketchTool.DimensionRadius:
                // The first click only stores the center and radius of the picked circle or arc,
                // and a miss leaves it unset for another try. Once set, break falls through to
                // AddPoint for the following points.
                if (_dimCircle == null)
                {
                    // První klik vybere kružnici nebo oblouk; další body jdou do AddPoint.
                    if (Pick(Cursor.Point, pickRadius, e
                            => e is SketchCircle or SketchArc) is { } dimg)
                        _dimCircle = dimg is SketchCircle cc ? (cc.Center, cc.Radius)
                            : dimg is SketchArc ca ? (ca.Center, ca.Radius) : null;
                    Changed?.Invoke();
                    return;
                }
                break;
        }

        // Reached by drawing tools and by later dimension clicks; it uses the snapped and locked
        // cursor.
        AddPoint(Cursor.Point);
    }

    /// <summary>Aplikuj upravený náčrt; se zapnutým IntelliSketch nejdřív
    /// automaticky naváže vazby na nové a změněné entity.</summary>
    private void ApplyModified(Sketch next)
    {
        if (IntelliSketch)
        {
            // Collects geometry that is new or not equal to the same id in the current sketch, so
            // unchanged entities are not re-related.
            var added = next.Entities.Where(e => SketchRefs.IsGeometry(e) && !Equals(Sketch.Find(e.Id), e))
                                     .Select(e => e.Id).ToList();
            // Prune runs before AutoRelate, and only the collected ids are related.
            next = SketchRelations.AutoRelate(SketchSolver.Prune(next), added);
        }
        Apply(next);
    }

    /// <summary>Aplikuj výsledek nástroje, nebo ukaž proč nejde.</summary>
    private bool Result(Sketch? next, string? error)
    {
        // Success clears any old error; the return value tells callers such as mirroring whether
        // to clear the selection.
        LastError = next == null ? error : null;
        if (next != null) Apply(next);
        return next != null;
    }

    /// <summary>Kóta, jejíž značka leží nejblíž bodu v dosahu.</summary>
    public SketchConstraint? PickConstraint(Point2D p, double radius)
    {
        SketchConstraint? best = null;
        // Starting at the radius limits hits to glyphs within reach; with <= a later constraint at
        // equal distance wins.
        var bestDist = radius;
        foreach (var c in Sketch.Constraints)
        {
            // Constraints without a glyph position cannot be picked.
            if (SketchRelations.GlyphPosition(Sketch, c, GlyphOffset) is not { } glyph) continue;
            var dist = (glyph - p).Length;
            if (dist <= bestDist) { bestDist = dist; best = c; }
        }
        return best;
    }

    // ── Vazby ──

    /// <summary>Výběr pro vazbu pod kurzorem: přichycený bod (volitelně i
    /// polovina), jinak celá entita v dosahu.</summary>
    private RelatePick? PickAtCursor(double pickRadius, bool midpoints = true)
    {
        // A snapped center, endpoint or optional midpoint is mapped back to its point reference
        // with a tight tolerance; otherwise the whole entity in reach is picked.
        if (Cursor.Kind is SnapKind.Center or SnapKind.Endpoint
            || (midpoints && Cursor.Kind is SnapKind.Midpoint))
            if (SketchRefs.Find(Sketch, Cursor.Point, 1e-6) is { } snapped)
                return new RelatePick(snapped.Entity, snapped, Cursor.Point);
        var e = Pick(Cursor.Point, pickRadius, SketchRefs.IsGeometry);
        if (e == null) return null;
        return new RelatePick(e.Id, null, Cursor.Point);
    }

    /// <summary>Klik přidá výběr pro vazbu; po posledním potřebném výběru
    /// vazbu vytvoří.</summary>
    private void RelateClick(double pickRadius)
    {
        if (PickAtCursor(pickRadius) is not { } picked) return;
        var count = _relatePicks.Count;
        switch (RelateKind)
        {
            case ConstraintKind.Horizontal or ConstraintKind.Vertical when count == 0:
                // Bez bodu nebo se středem se vodorovnost/svislost týká celé entity.
                if (picked.Point is not { } pp || pp.Role == PointRole.Center)
                    picked = picked with { Point = null };
                break;
            // A second horizontal or vertical pick must be a point.
            case ConstraintKind.Horizontal or ConstraintKind.Vertical when count == 1 && picked.Point is null:
                LastError = L.T("Klikněte na druhý bod."); return;
            case ConstraintKind.Horizontal or ConstraintKind.Vertical:
                break;
            // Coincident, point-on-curve and symmetric need a point first; symmetric also needs
            // one on its second pick.
            case ConstraintKind.Coincident or ConstraintKind.PointOnCurve or ConstraintKind.Symmetric
                when (count == 0 || (RelateKind == ConstraintKind.Symmetric && count == 1)) && picked.Point is null:
                LastError = L.T("Klikněte na bod (koncový bod, střed)."); return;
            case ConstraintKind.Coincident:
                break;
            case ConstraintKind.PointOnCurve or ConstraintKind.Symmetric
                when count == 0 || (RelateKind == ConstraintKind.Symmetric && count == 1):
                break;
            // Jinak se vazba týká entity jako celku.
            default: picked = picked with { Point = null }; break;
        }
        LastError = null;
        _relatePicks.Add(picked);
        // The required count depends on the kind and the first pick.
        if (_relatePicks.Count < SketchRelations.PicksNeeded(RelateKind, _relatePicks[0])) return;
        var picks = _relatePicks.ToList();
        // Picks are copied and cleared before Create, so a failed relation still starts a fresh
        // set.
        _relatePicks.Clear();
        Result(SketchRelations.Create(Sketch, RelateKind, picks, out var error), error);
    }
}
