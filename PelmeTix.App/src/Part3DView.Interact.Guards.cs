/*
 * Decides what a single mouse press in the 3D view grabs by testing hit categories in a fixed
 * priority order and acting on the first that matches. The order runs: the bottom cap, body rotate
 * and scale handles, grips, direction arrows, mesh bodies, move-body mode, bent-plate vertices and
 * lines, wall regions and walls, solids, sketch points and entities, raised cuts, closed regions,
 * and finally bare faces. A drag is started by setting shared fields: _gesture picks the kind,
 * _gStart and _gestureAt hold the press in plane and screen space, _gMoved starts false, and the
 * body-move or body-scale baselines are filled before the mouse is captured. A press that only
 * selects sets _bodySelected or the editor selection and calls RedrawSketch so the view shows the
 * change.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;

namespace PelmeTix.App
{
    public sealed partial class Part3DView
    {
        // =====================================================================
        // Press handling: what a mouse press grabs.
        //
        // GestureDownAt only records intent and captures the mouse; the move
        // handlers do the dragging and the mouse-up ends it. It returns true when
        // the press was consumed and false when nothing was hit.
        //
        // Handle-first: both _rotHits and _scaleHits are checked before bodies, so
        // a press on a handle twists or scales rather than grabbing the body.
        // =====================================================================

        private bool GestureDownAt(Point at)
        {
            if (_editor == null) return false;
            // Cleared at the start of every press, so no earlier gesture's setting for
            // ReleaseDimensionsOnDrag carries into this one.
            _editor.ReleaseDimensionsOnDrag = false;
            _bottomSelected = false;
            // Clicking the bottom cap selects that cap, unless a front face lies nearer.
            if ((Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) == ModifierKeys.None)
            {
                // Only layers above zero count here; those map to _solids[index - 1], and layer 0
                // has no entry in _solids. A negative result from FaceUnderT means no face, so a
                // cap with nothing in front of it wins outright.
                int bottomAt = BottomFaceUnder(at, out double bottomT);
                if (bottomAt > 0 && (FaceUnderT(at, out double frontT) < 0 || bottomT < frontT))
                {
                    CloseEditPill();
                    if (bottomAt != _active) ActivateLayer(bottomAt);
                    _editor.Selection.Clear();
                    _bodySelected = true;
                    _bottomSelected = true;
                    _bottomLayer = bottomAt;
                    RedrawSketch();
                    return true;
                }
            }
            // Every later branch needs a plane point, so a press that misses the sketch plane is
            // not consumed.
            var cursorAt = ScreenToPlane(at);
            if (!cursorAt.HasValue) return false;
            var downAt = cursorAt.Value;
            // Plane-space size of 12 screen pixels at the press. It is the tolerance handed to the
            // editor's cursor, point-drag and pick calls, so picking feels the same at any zoom.
            double pixel = PixelsToMm(at, 12);
            CloseEditPill();

            _bottomSelected = false;
            // A rotate handle of the selected body starts a twist about its center.
            if (_bodySelected && _active > 0 && _solids[_active - 1] is { HasProfile: true } scaling)
                foreach (var p in _rotHits)
                    if (Project(p) is { } head && (head - at).Length <= 13)
                        if (ScreenToPlane(at, TopOf(_active)) is { } cursor)
                        {
                            // Reuses the body-move gesture with _bmRotate forced on, so no Shift
                            // is needed. The move and rotate baselines are stored so the drag can
                            // be applied relative to the body's state at the press.
                            _gesture = Gesture.BodyMove;
                            _gMoved = false;
                            _gestureAt = at;
                            _bmStart = cursor;
                            _gStart = cursor;
                            _bmMoveX0 = scaling.MoveX;
                            _bmMoveY0 = scaling.MoveY;
                            _bmRot0 = scaling.RotateDeg;
                            _bmRotate = true;
                            // Baseline angle from the body center to the cursor, e.g. center (0,0)
                            // and cursor (10,10) give atan2(10,10) = π/4.
                            _bmAng0 = Math.Atan2(cursor.Y - scaling.Center.Y,
                                cursor.X - scaling.Center.X);
                            _viewHost.CaptureMouse();
                            _fromHandle = true;
                            return true;
                        }
            // A scale handle of the selected body starts a resize about its footprint's center.
            if (_bodySelected && _active > 0 && _solids[_active - 1] is { HasProfile: true } resizing
                && resizing.TopRing.Count >= 3)
                foreach (var p in _scaleHits)
                    if (Project(p) is { } handle && (handle - at).Length <= 10)
                        if (ScreenToPlane(at, TopOf(_active)) is { } cursor)
                        {
                            // The scale center is the middle of the top ring's bounding box, not
                            // its centroid. A ring spanning X 0..20 and Y 0..10 gives (10,5).
                            var box = resizing.TopRing;
                            _bsCenter = new Point2D((box.Min(q => q.X) + box.Max(q => q.X)) / 2,
                                (box.Min(q => q.Y) + box.Max(q => q.Y)) / 2);
                            // Baseline distance from that center. A cursor at (13,9) gives 5, and
                            // a press exactly on the center is raised to 0.001 so it stays
                            // positive.
                            _bsDist0 = Math.Max(0.001, (cursor - _bsCenter).Length);
                            _bsScale0 = resizing.ScalePercent;
                            _gesture = Gesture.BodyScale;
                            _gMoved = false;
                            _gestureAt = at;
                            _gStart = cursor;
                            _viewHost.CaptureMouse();
                            _fromHandle = true;
                            return true;
                        }

            // Grip handles are hit within 9 screen pixels. If the editor refuses the point drag,
            // the loop tries the next grip, leaving _gestureZ and the cursor as set for the failed
            // one.
            foreach (var (gripWorld, gripAt, gripZ) in _gripHits)
                if (Project(gripWorld) is { } screen && (screen - at).Length <= 9)
                {
                    _gestureZ = gripZ;
                    _editor.MoveCursor(gripAt, pixel);
                    // The drag tolerance is 1.5 times the pixel size, with a floor of 1.0 plane
                    // units.
                    if (_editor.BeginPointDrag(gripAt, Math.Max(pixel * 1.5, 1.0)))
                    {
                        _gesture = Gesture.Point;
                        _gStart = gripAt;
                        _gMoved = false;
                        _gestureAt = at;
                        _viewHost.CaptureMouse();
                        _fromHandle = true;
                        return true;
                    }
                }

            // A direction arrow selects its line and starts a move of it.
            foreach (var (arrowWorld, arrowId, arrowZ) in _arrowHits)
                if (Project(arrowWorld) is { } screen && (screen - at).Length <= 30)
                {
                    // On the active bent plate the arrow's line is grabbed at its midpoint
                    // instead of projecting the press onto the plane.
                    Geometry.Point2D? grab = _active == 0 && BentPlate
                        && _editor.Sketch.Find(arrowId) is SketchLine arrowTopLine
                        ? new Geometry.Point2D((arrowTopLine.A.X + arrowTopLine.B.X) / 2,
                            (arrowTopLine.A.Y + arrowTopLine.B.Y) / 2)
                        : ScreenToPlane(at, arrowZ);
                    // An arrow whose grab point cannot be found is skipped, and the next arrow is
                    // tried.
                    if (grab is { } grabbed)
                    {
                        _editor.Selection.Clear();
                        _editor.Selection.Add(arrowId);
                        _clickLine = arrowId;
                        _gesture = Gesture.Move;
                        _gestureZ = arrowZ;
                        // Arrow drags are handle drags, so _fromHandle is set; the plain line and
                        // point drags further down leave it untouched.
                        _editor.MoveCursor(grabbed, pixel);
                        _gStart = grabbed;
                        _gMoved = false;
                        _gestureAt = at;
                        _viewHost.CaptureMouse();
                        _bodySelected = false;
                        _fromHandle = true;
                        RedrawSketch();
                        return true;
                    }
                }

            // Outside move-body mode, a non-prism mesh body in front of the active face
            // only gets selected.
            if (!_moveBodyMode)
            {
                // The mesh body is taken only when no face is under the cursor or its depth is
                // smaller than the front face's, the same nearest-wins rule used throughout.
                int meshAt = MeshBodyUnder(at, out double meshT);
                if (meshAt > 0 && NotPrism(_solids[meshAt - 1])
                    && (FaceUnderT(at, out double frontT) < 0 || meshT < frontT))
                {
                    if (meshAt != _active) ActivateLayer(meshAt);
                    _bodySelected = true;
                    RedrawSketch();
                    return true;
                }
            }
            // A non-prism mesh body in front of the active face is selected and dragged;
            // Shift twists it instead of moving it.
            int band = MeshBodyUnder(at, out double bandT);
            // This test repeats the one above. Outside move-body mode that block has already
            // returned on the same hit, so in practice this drag only starts in move-body mode.
            if (band > 0 && NotPrism(_solids[band - 1])
                && (FaceUnderT(at, out double bandFrontT) < 0 || bandT < bandFrontT))
            {
                if (band != _active) ActivateLayer(band);
                _bodySelected = true;
                // The solid is read through _active, so it is the pressed body only once the
                // activation above has taken effect.
                var body = _solids[_active - 1];
                // If the press cannot be placed on the body's top plane, the body stays selected
                // but no drag starts, and the later branches still run.
                if (ScreenToPlane(at, TopOf(_active)) is { } cursor)
                {
                    _gesture = Gesture.BodyMove;
                    _gMoved = false;
                    _gestureAt = at;
                    _bmStart = cursor;
                    _gStart = cursor;
                    _bmMoveX0 = body.MoveX;
                    _bmMoveY0 = body.MoveY;
                    _bmRot0 = body.RotateDeg;
                    // A body move rotates instead of translating while Shift is held at the press.
                    // The choice is fixed for the whole drag.
                    _bmRotate = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                    _bmAng0 = Math.Atan2(cursor.Y - body.Center.Y, cursor.X - body.Center.X);
                    _viewHost.CaptureMouse();
                    RedrawSketch();
                    return true;
                }
            }

            if (_moveBodyMode)
            {
                // Only a raised layer other than the active one is switched to, so the drag below
                // moves the body under the cursor. Layer 0 is never activated here.
                if (FaceUnder(at) is int seen && seen > 0 && seen != _active) ActivateLayer(seen);
            }
            // In move-body mode a press anywhere that reaches the active body's top plane drags
            // that body, even off its footprint.
            if (_moveBodyMode && _active > 0 && _solids[_active - 1]?.HasProfile == true
                && ScreenToPlane(at, TopOf(_active)) is Geometry.Point2D cursorPoint)
            {
                _gesture = Gesture.BodyMove;
                _gMoved = false;
                _gestureAt = at;
                _bmStart = cursorPoint;
                _gStart = cursorPoint;
                _bmMoveX0 = _solids[_active - 1].MoveX;
                _bmMoveY0 = _solids[_active - 1].MoveY;
                _bmRot0 = _solids[_active - 1].RotateDeg;
                _bmRotate = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                _bmAng0 = Math.Atan2(cursorPoint.Y - _solids[_active - 1].Center.Y,
                    cursorPoint.X - _solids[_active - 1].Center.X);
                _viewHost.CaptureMouse();
                return true;
            }
            // Clears line and depth state from earlier presses before the remaining branches,
            // which set only what they need.
            _gestureZ = null;
            _clickLine = null;
            _gMoved = false;
            _gestureAt = at;
            // With Shift or Ctrl held, most grab branches are skipped and picks add to the
            // selection instead of replacing it.
            bool additive = (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != ModifierKeys.None;
            bool bentActive = _active == 0 && BentPlate;

            // On the active bent plate a vertex near the press is dragged when it lies no
            // farther on screen than the nearest line; otherwise that line is grabbed.
            if (bentActive)
            {
                double lineDistance = LineNearScreen(at, 8) is { } meshEdgeId
                    && _editor.Sketch.Find(meshEdgeId) is SketchLine meshEdgeLine0
                    ? ScreenDistanceToLine(at, meshEdgeLine0)
                    : double.MaxValue;
                if (!additive && VertexNearScreen(at, 9) is { } mid
                    && (Project(LiftPoint(mid, _planeZ)) is not { } midScreen
                        || (midScreen - at).Length <= lineDistance + 3))
                {
                    // Bent-plate point drags use fixed tolerances of 0.05 and 0.5 plane units
                    // rather than the pixel size.
                    _editor.MoveCursor(mid, 0.05);
                    if (_editor.BeginPointDrag(mid, 0.5))
                    {
                        _gesture = Gesture.Point;
                        _gStart = mid;
                        _viewHost.CaptureMouse();
                        _bodySelected = false;
                        return true;
                    }
                }
                if (LineNearScreen(at, 8) is { } meshEdgeId2
                    && _editor.Sketch.Find(meshEdgeId2) is SketchLine meshEdgeLine)
                {
                    // A plain press makes the line the only selection; an additive press adds it,
                    // and a line already selected is kept as it is.
                    if (!additive || !_editor.Selection.Contains(meshEdgeId2))
                    {
                        if (!additive) _editor.Selection.Clear();
                        _editor.Selection.Add(meshEdgeId2);
                    }
                    _clickLine = meshEdgeId2;
                    _gesture = Gesture.Move;
                    // The press is projected onto the line and clamped to its ends. With A(0,0),
                    // B(10,0) and a press at (4,3), the dot product is 40 of 100, so the fraction
                    // is 0.4 and the start is (4,0). A press at (15,2) clamps to 1, which gives B,
                    // and a zero-length line gives A.
                    var direction = meshEdgeLine.B - meshEdgeLine.A;
                    double denominator = direction.X * direction.X + direction.Y * direction.Y;
                    double fraction = denominator < 1e-12 ? 0
                        : Math.Clamp((downAt.X - meshEdgeLine.A.X) * direction.X
                        + (downAt.Y - meshEdgeLine.A.Y) * direction.Y, 0, denominator) / denominator;
                    _gStart = new Geometry.Point2D(
                        meshEdgeLine.A.X + direction.X * fraction,
                        meshEdgeLine.A.Y + direction.Y * fraction);
                    _viewHost.CaptureMouse();
                    _bodySelected = false;
                    RedrawSketch();
                    return true;
                }
            }
            // With a wall active, a press in a region selects that region and drags it.
            if (!additive && ActiveWall != null && RegionAt(downAt) is { } wallRegion)
            {
                // The region's members and its second item are kept in _pending, and
                // _extrudeFromRegion marks the drag as an extrusion of that region.
                _pending = (wallRegion.Item1, wallRegion.Item2);
                _editor.Selection.Clear();
                foreach (var member in wallRegion.Item1)
                    _editor.Selection.Add(member);
                _extrudeFromRegion = true;
                _gesture = Gesture.Move;
                _gStart = downAt;
                _gMoved = false;
                _gestureAt = at;
                _fromHandle = true;
                _viewHost.CaptureMouse();
                RedrawSketch();
                UpdateLabels();
                return true;
            }
            // A round wall's side under the cursor; it bounds the wall picks below.
            var roundBand = !(additive | bentActive) ? WallRoundAnyUnder(at) : null;
            // A sibling's wall in front of everything else activates that sibling.
            if (!additive && !bentActive && WallAnyUnder(at, true) is { } predictedWall
                && predictedWall.Item1 != _active
                && (!roundBand.HasValue || predictedWall.Item3 < roundBand.Value.Item4))
            {
                // The sibling wall's depth must beat both the active layer's front face and the
                // active wall. This branch only activates and does not return, so the wall-band
                // test below runs against the new active layer.
                int siblingFront = FaceUnderT(at, out double activeFrontT);
                var activeWall = WallUnder(at);
                if ((siblingFront < 0 || predictedWall.Item3 < activeFrontT)
                    && (!activeWall.HasValue || predictedWall.Item3 < activeWall.Value.Item4))
                {
                    ActivateLayer(predictedWall.Item1);
                    _bodySelected = true;
                }
            }
            // The active profile's wall band selects its line and drags it, unless a front
            // face lies nearer or the band is the plate's own thick edge under a face.
            if (!additive && !bentActive && WallUnder(at) is { } wallBand1
                && (!roundBand.HasValue || wallBand1.Item4 < roundBand.Value.Item4))
            {
                // On the plate, a band at least half the Thickness up counts as its thick edge.
                // For example, with Thickness 2 any band height from about 1 up qualifies, and
                // that band is taken only when no face is under the cursor.
                bool thickPlate = _active == 0 && wallBand1.Item3 > Thickness / 2 - 1e-6;
                bool frontNearer = FaceUnderT(at, out double wallFrontT) >= 0
                    && wallFrontT < wallBand1.Item4 - 1e-6;
                if ((!thickPlate || FaceUnder(at) < 0) && !frontNearer)
                {
                    _editor.Selection.Clear();
                    _editor.Selection.Add(wallBand1.Item1.Id);
                    _clickLine = wallBand1.Item1.Id;
                    _gesture = Gesture.Move;
                    _gestureZ = wallBand1.Item3;
                    _editor.MoveCursor(wallBand1.Item2, pixel);
                    _gStart = wallBand1.Item2;
                    _viewHost.CaptureMouse();
                    _bodySelected = false;
                    RedrawSketch();
                    return true;
                }
            }
            // A round wall's side in front of the active face starts a point drag there.
            if (roundBand is { } bandHit
                && (FaceUnderT(at, out double roundFrontT) < 0 || bandHit.Item4 < roundFrontT))
            {
                // The round side's own layer is activated, and the drag starts at its hit point
                // with its depth as _gestureZ.
                if (bandHit.Item1 != _active) ActivateLayer(bandHit.Item1);
                _gestureZ = bandHit.Item3;
                _editor.MoveCursor(bandHit.Item2, pixel);
                if (_editor.BeginPointDrag(bandHit.Item2, Math.Max(pixel * 1.5, 1)))
                {
                    _gesture = Gesture.Point;
                    _gStart = bandHit.Item2;
                    _viewHost.CaptureMouse();
                    _bodySelected = false;
                    return true;
                }
            }
            // Mesh bodies are tried first, and BodyUnder is asked only when none is hit.
            int under = MeshBodyUnder(at, out double underT);
            if (under <= 0)
            {
                under = BodyUnder(at, out underT);
            }
            if (!additive && under > 0)
            {
                // A solid in front of everything else wins the press.
                if (FaceUnderT(at, out double frontT) < 0 || underT < frontT)
                {
                    if (under != _active) ActivateLayer(under);
                    _bodySelected = true;
                    // Only prism bodies with a profile start a height drag; non-prism bodies are
                    // just selected. _hdZ0 is reset to null so the drag takes a fresh baseline.
                    if (_solids[_active - 1] is { HasProfile: true } solid && !NotPrism(_solids[_active - 1]))
                    {
                        _heightDrag = true;
                        _hdZ0 = null;
                        _viewHost.CaptureMouse();
                    }
                    RedrawSketch();
                    return true;
                }
            }
            // A raised, plain active body under the cursor keeps the press from starting
            // a point drag or line pick that would move its source lines.
            bool bodyAtCursor = _active > 0 && _active <= _solids.Count
                && _solids[_active - 1] is { HasProfile: true, Cut: false, Wall: null } raisable
                && raisable.Height > 0 && raisable.TopRing.Count >= 3
                && FaceUnder(at) == _active;
            // The editor cursor is placed at the press before any point drag or pick, whether or
            // not one follows.
            _editor.MoveCursor(downAt, pixel);
            if (!additive && !bodyAtCursor
                && _editor.BeginPointDrag(downAt, pixel))
            {
                _gesture = Gesture.Point;
                _gStart = downAt;
                _viewHost.CaptureMouse();
                _bodySelected = false;
                return true;
            }
            if (!bodyAtCursor
                && _editor.Pick(downAt, pixel) is SketchEntity picked)
            {
                // Re-pressing an already selected entity keeps a multi-selection, so the move
                // drags all of it. When a body was selected, the selection is replaced instead.
                if (!additive && (!_editor.Selection.Contains(picked.Id) || _bodySelected))
                {
                    _editor.Selection.Clear();
                    _editor.Selection.Add(picked.Id);
                }
                _clickLine = picked.Id;
                _gesture = Gesture.Move;
                _gStart = downAt;
                _viewHost.CaptureMouse();
                _bodySelected = false;
                RedrawSketch();
                return true;
            }
            // On a raised cut, pressing the surface starts a height drag.
            if (!additive && CutUnder(at) is var cutAt and > 0)
            {
                if (cutAt != _active) ActivateLayer(cutAt);
                _editor.Selection.Clear();
                _heightDrag = true;
                _hdZ0 = null;
                _bodySelected = true;
                _viewHost.CaptureMouse();
                RedrawSketch();
                return true;
            }
            if (!additive && _active >= 0 && RegionAt(downAt) is null)
            {
                // Called only when the press lies in no region of the active sketch. It may
                // rewrite downAt, so the region tests below use the adjusted point.
                OtherSketchRegionHit(at, ref downAt);
            }
            // A press in a closed region selects that region to extrude, unless the
            // active body is raised and the region already takes every drawn curve.
            if (!additive && _active >= 0 && RegionAt(downAt) is { } extrudable
                && (_active == 0 || _solids[_active - 1].Height <= 0
                    || extrudable.Item1.Count < _editor.Sketch.Entities.Count(
                        x => x is SketchLine or SketchArc or SketchCircle)))
            {
                var region = (extrudable.Item1, extrudable.Item2);
                _pending = region;
                _editor.Selection.Clear();
                foreach (var member in region.Item1)
                    _editor.Selection.Add(member);
                _extrudeFromRegion = true;
                _gesture = Gesture.Move;
                _gStart = downAt;
                _gMoved = false;
                _gestureAt = at;
                _viewHost.CaptureMouse();
                RedrawSketch();
                UpdateLabels();
                return true;
            }
            // A hole region of the plate, pressed where no raised face lies.
            if (!additive && _active > 0 && FaceUnder(at) <= 0 && PlateHoleRegionHit(at, ref downAt)
                && RegionAt(downAt) is { } carved)
            {
                // Same region drag as above, for a hole of the plate found by PlateHoleRegionHit,
                // which also moves downAt into the hole.
                _pending = (carved.Item1, carved.Item2);
                _editor.Selection.Clear();
                foreach (var member in carved.Item1)
                    _editor.Selection.Add(member);
                _extrudeFromRegion = true;
                _gesture = Gesture.Move;
                _gStart = downAt;
                _gMoved = false;
                _gestureAt = at;
                _viewHost.CaptureMouse();
                RedrawSketch();
                UpdateLabels();
                return true;
            }
            // Last fallback: a bare face under the cursor, tried only for a non-additive press.
            int under1 = FaceUnder(at);
            if (under1 >= 0 && !additive)
            {
                if (under1 != _active)
                {
                    ActivateLayer(under1);
                    _bodySelected = true;
                    // Pressing a different face activates it and returns true even when neither a
                    // height drag nor a region drag starts.
                    if (under1 > 0 && _solids[under1 - 1] is { HasProfile: true, Cut: false, Wall: null } pressedBody && pressedBody.TopRing.Count >= 3)
                    {
                        _heightDrag = true;
                        _hdZ0 = null;
                        _viewHost.CaptureMouse();
                    }
                    else if (under1 == 0 && ScreenToPlane(at) is { } backgroundDown
                        && RegionAt(backgroundDown) is { } pressedShape)
                    {
                        _pending = (pressedShape.Item1, pressedShape.Item2);
                        _editor.Selection.Clear();
                        foreach (var member in pressedShape.Item1)
                            _editor.Selection.Add(member);
                        _extrudeFromRegion = true;
                        _gesture = Gesture.Move;
                        _gStart = backgroundDown;
                        _gMoved = false;
                        _gestureAt = at;
                        _viewHost.CaptureMouse();
                        RedrawSketch();
                        UpdateLabels();
                    }
                    return true;
                }
                // A press on the already active solid starts a height drag. Unlike the branch
                // above, walls are not excluded here.
                if (_active > 0 && _solids[_active - 1] is { HasProfile: true, Cut: false } activeBody
                    && _solids[_active - 1].TopRing.Count >= 3)
                {
                    _heightDrag = true;
                    _hdZ0 = null;
                    _bodySelected = true;
                    _viewHost.CaptureMouse();
                    return true;
                }
                // Pressing the active face elsewhere selects everything.
                if (_editor.Sketch.Entities.Count > 0)
                {
                    // Only reached when the active layer has no solid that can be height-dragged
                    // and its sketch is not empty.
                    _editor.SelectAll();
                    _bodySelected = true;
                    RedrawSketch();
                    return true;
                }
            }
            // Nothing was hit, so the body is deselected and the press is left to other handlers.
            _bodySelected = false;
            return false;
        }
    }
}
