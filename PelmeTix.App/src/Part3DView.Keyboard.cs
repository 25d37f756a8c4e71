/*
 * Routes keyboard input for the 3D part view and finishes its mouse gestures. Window-level key and
 * text handlers go through a fixed chain: digits typed during a drag build a buffer (_vcb) that
 * Enter parses and passes to ApplyTypedValue, and otherwise keys trigger array entry, standard
 * views, body duplication, Escape handling or body deletion. ApplyTypedValue writes the typed
 * value into the active height drag, region extrude, body move, body scale or sketch move, then
 * finishes most of these with a synthesized left-button mouse-up. GestureUpCore resets the shared
 * gesture state (buffer, axis lock, copy flag, extrude flag) and commits body moves and scales
 * into the sketch. TryDropBody, PickClick and the edit pill handle re-basing a body, clicks in the
 * view and exact move distances afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using WpfMedia3D = System.Windows.Media.Media3D;

namespace PelmeTix.App;

public sealed partial class Part3DView : UserControl
{
    /// <summary>Numeric entry for the active move/height/extrude (Enter applies).</summary>
    public event Action<string>? TypedText;

    /// <summary>Expression being typed.</summary>
    public System.Func<string>? TypedPreview { get; set; }

    /// <summary>Redraws the live scene when this view is visible.</summary>
    public void RefreshLive() { if (IsVisible) RedrawLive(); }

    /// <summary>
    /// True only when face mode is on, an editor exists and its current tool is Select.
    /// </summary>
    private bool Facing => _faceMode && _editor is not null && _editor.Tool == SketchTool.Select;

    /// <summary>
    /// Forwards typed characters only while a drawing is visible, no height drag or gesture is
    /// running and no TextBox has focus, so text fields keep their own input.
    /// </summary>
    private void OnWindowText(object sender, TextCompositionEventArgs e)
    {
        if (!IsVisible || !Drawing || _heightDrag || _gesture != Gesture.None ||
            Keyboard.FocusedElement is TextBox || string.IsNullOrEmpty(e.Text))
            return;
        // Only the first character is checked against TypedChars, but the whole composed text is
        // forwarded, and marking the event handled stops it from travelling further.
        if (TypedText is null || !TypedChars.Contains(e.Text[0])) return;
        TypedText(e.Text);
        e.Handled = true;
    }

    /// <summary>
    /// Handlers run in a fixed order and the first one that consumes the key returns. Drag keys
    /// come before array keys, so digits typed during a gesture always go into the drag buffer.
    /// </summary>
    private void OnWindowKey(object sender, KeyEventArgs e)
    {
        // Typed value for the running drag or height gesture.
        if (IsVisible && _editor is not null && (_heightDrag || _gesture != Gesture.None)
                      && HandleDragKey(e))
        {
            e.Handled = true;
            return;
        }
        // Keyboard array entry, only between gestures.
        if (IsVisible && _editor is not null && _gesture == Gesture.None && !_heightDrag
            && HandleArrayKey(e)) { e.Handled = true; return; }
        // Ctrl+1..8 (digit row or numpad) = standard views.
        if (IsVisible && (Keyboard.Modifiers & ModifierKeys.Control) != 0
            && Keyboard.FocusedElement is not TextBox)
        {
            // This relies on the digit keys being consecutive in the Key enum. For example, Ctrl+3
            // gives Key.D3 − Key.D0 = 3, which selects (180, 0). Any other key gives 0 and falls
            // through to the later checks.
            int view = (e.Key is >= Key.D1 and <= Key.D8 ? (int)e.Key - (int)Key.D0
                      : e.Key is >= Key.NumPad1 and <= Key.NumPad8 ? (int)e.Key - (int)Key.NumPad0
                      : 0);
            // In case 8, Math.Round uses banker's rounding. An azimuth of 130 snaps to 90, 135
            // (1.5) snaps to 180 and 45 (0.5) snaps to 0. An elevation of 60 snaps to 90 and −30
            // snaps to 0.
            if (view > 0)
            {
                // 1 = isometric, 2..7 = the six axis views; 8 snaps the current
                // orbit to the nearest axis view.
                (double az, double el) = view switch
                {
                    1 => (35d, 35d),
                    2 => (0d, 0d),
                    3 => (180d, 0d),
                    4 => (0d, 90d),
                    5 => (0d, -90d),
                    6 => (90d, 0d),
                    7 => (-90d, 0d),
                    _ => (Math.Round(_azimuth / 90) * 90,
                          Math.Abs(_elevation) > 45 ? Math.Sign(_elevation) * 90d : 0),
                };
                // Both angles are set before UpdateCamera so the camera is rebuilt once with the
                // new view.
                _azimuth = az;
                _elevation = el;
                UpdateCamera();
                e.Handled = true;
                return;
            }
        }
        // Ctrl+D = Duplicate: a copy of the active body (the root plate is not a body).
        if (IsVisible && e.Key == Key.D && (Keyboard.Modifiers & ModifierKeys.Control) != 0
            && _editor is not null && Keyboard.FocusedElement is not TextBox
            && _bodySelected && _editor.Selection.Count == 0 && _active > 0)
        {
            // _active > 0 excludes the root plate at index 0. The empty element selection makes
            // sure the whole body is meant rather than some of its elements.
            DuplicateBody(_active);
            e.Handled = true;
            return;
        }
        // Escape at the view level: leaves any active air chain and ends the extrude tool.
        if (IsVisible && e.Key == Key.Escape
            && Keyboard.FocusedElement is not TextBox)
        {
            // Escape is not marked handled here. The Delete check below returns because the key
            // differs, so other handlers can still react to Escape.
            ClearAirChain();
            EndExtrudeTool();
        }
        // Delete removes selected bodies; element selections are left to the editor.
        if (!IsVisible || e.Key != Key.Delete || _editor is null) return;
        if (Keyboard.FocusedElement is TextBox) return;
        // A pill-selected set of bodies takes precedence over the single active body.
        if (_bodySel.Count > 0)
        {
            // Pill-selected stack: delete top-down so re-stacking stays valid.
            foreach (int idx in _bodySel.OrderByDescending(x => x).ToList())
                if (idx <= _solids.Count) RemoveLayer(idx);
            _bodySel.Clear();
            _bodySelected = false;
            e.Handled = true;
        }
        else if (_bodySelected && _editor.Selection.Count == 0 && _active > 0)
        {
            RemoveLayer(_active);
            _bodySelected = false;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns true when the key was consumed, so OnWindowKey stops there. The buffer collects
    /// characters until Enter, Backspace or Escape. Digit-row keys pressed with Shift are not taken
    /// as digits, and comma, period and the numpad decimal key all become ','.
    /// </summary>
    private bool HandleDragKey(KeyEventArgs e)
    {
        char? digit = e.Key switch
        {
            >= Key.D0 and <= Key.D9 when (Keyboard.Modifiers & ModifierKeys.Shift) == 0 => (char)('0' + (e.Key - Key.D0)),
            >= Key.NumPad0 and <= Key.NumPad9 => (char)('0' + (e.Key - Key.NumPad0)),
            Key.OemComma or Key.OemPeriod or Key.Decimal => ',',
            Key.OemMinus or Key.Subtract => '-',
            _ => null,
        };
        if (digit is { } ch)
        {
            // A minus is accepted only as the first character and a second comma is ignored, but
            // both keys still count as consumed. For example, the keys -, 1, ., 5 build "-1,5".
            if (ch == '-' && _vcb.Length > 0) return true;
            if (ch == ',' && _vcb.Contains(',')) return true;
            _vcb += ch;
            ShowLivePillText(_lastMoveAt, L.T("zadání: {0} (Enter)", _vcb));
            return true;
        }
        // Backspace on an empty buffer returns false and reaches the later handlers.
        if (e.Key == Key.Back && _vcb.Length > 0)
        {
            _vcb = _vcb[..^1];
            ShowLivePillText(_lastMoveAt, L.T("zadání: {0} (Enter)", _vcb));
            return true;
        }
        // Escape first clears a non-empty buffer. Only when the buffer is empty does Escape reach
        // the view-level handling in OnWindowKey.
        if (e.Key == Key.Escape && _vcb.Length > 0)
        {
            _vcb = "";
            _pillLayer.Children.Clear();
            return true;
        }

        // Arrow keys lock the move to an axis (→ = X, ← = Y; the same key again unlocks).
        if ((e.Key == Key.Left || e.Key == Key.Right)
            && (_gesture == Gesture.Move || _gesture == Gesture.BodyMove))
        {
            // Right selects 1 (X) and Left selects 2 (Y). Pressing the same key again sets the
            // lock back to 0, and pressing the other key switches the axis directly.
            int want = e.Key == Key.Right ? 1 : 2;
            _axisLock = _axisLock == want ? 0 : want;
            _status.Text = _axisLock == 1 ? L.T("Přesun zamčen na osu X (→ znovu = odemknout).")
                : _axisLock == 2 ? L.T("Přesun zamčen na osu Y (← znovu = odemknout).")
                : L.T("Osa odemčena.");
            _status.Foreground = _axisLock == 1 ? AxisBrush(AxisX)
                : _axisLock == 2 ? AxisBrush(AxisY) : Brushes.DimGray;
            return true;
        }

        // Enter with an empty buffer returns false. The buffer is emptied before parsing, and the
        // comma is turned into a point for invariant parsing, so "-1,5" becomes −1.5.
        if (e.Key == Key.Enter && _vcb.Length > 0)
        {
            string raw = _vcb;
            _vcb = "";
            // Text that does not parse, such as a lone "-", is discarded and only the pill is
            // cleared.
            if (!double.TryParse(raw.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
            {
                _pillLayer.Children.Clear();
                return true;
            }
            ApplyTypedValue(v);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Checks the states in a fixed order: height drag, region extrude, body move, body scale, then
    /// plain sketch move. The synthesized mouse-up event lets GestureUp finish a gesture as if the
    /// button had been released.
    /// </summary>
    private void ApplyTypedValue(double v)
    {
        if (_editor is null) return;
        var fake = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
        { RoutedEvent = MouseUpEvent };
        if (_heightDrag && _active > 0 && _solids[_active - 1] is { } hs)
        {
            // Returning here leaves the height drag running. The buffer is already empty, so the
            // user can type again.
            if (Math.Abs(v) < 0.01) return;      // zero height = no body
            // For a body without a wall the sign chooses cut or add: −5 gives Cut = true and
            // Height = 5. A wall body keeps its cut flag and leaves _lastPushHeight unchanged.
            if (hs.Wall is null) hs.Cut = v < 0;   // '+'/'-' allowed on typed entry
            hs.Height = Math.Abs(v);
            _lastPushHeight = hs.Wall is null ? v : _lastPushHeight;
            _heightDrag = false;
            _viewHost.ReleaseMouseCapture();
            _pillLayer.Children.Clear();
            Restack();
            // A cut standing on base 0 (the plate) is rebuilt from the sketch before the solids
            // are rebuilt.
            if (hs.Cut && hs.Base == 0) RebuildFromSketch();
            RebuildSolids();
            RefreshLayerPanel();
            return;
        }
        if (_gesture == Gesture.Move && _extrudeFromRegion)
        {
            // Typed height finishes the extrude from a region; a negative value cuts.
            _extrudeFromRegion = false;
            _gesture = Gesture.None;
            _viewHost.ReleaseMouseCapture();
            // The extrude is begun with the typed magnitude (at least 0.1). On success the new
            // active body takes the sign and magnitude of the typed value.
            if (BeginExtrudeFromRegion(Math.Max(0.1, Math.Abs(v))) && _active > 0
                && _solids[_active - 1] is { } rs)
            {
                rs.Cut = v < 0;   // negative = cut
                rs.Height = Math.Abs(v);
                _lastPushHeight = v;
                Restack();
                if (rs.Cut && rs.Base == 0) RebuildFromSketch();
                RebuildSolids();
                RefreshLayerPanel();
            }
            return;
        }
        if (_gesture == Gesture.BodyMove && _active > 0
            && _solids[_active - 1] is { } bs)
        {
            // The typed angle is added to the angle at gesture start: a start of 30 and a typed 15
            // give 45.
            if (_bmRotate) bs.RotateDeg = _bmRot0 + v;
            else
            {
                // Move: value along the drag direction; lock axis snaps it.
                double ux = bs.MoveX - _bmMoveX0, uy = bs.MoveY - _bmMoveY0;
                double len = Math.Sqrt(ux * ux + uy * uy);
                if (_axisLock == 1 || len < 1e-9) { ux = 1; uy = 0; len = 1; }
                else if (_axisLock == 2) { ux = 0; uy = 1; len = 1; }
                bs.MoveX = _bmMoveX0 + ux / len * v;
                bs.MoveY = _bmMoveY0 + uy / len * v;
            }
            // Marking the gesture as moved makes the finishing code commit the new values instead
            // of treating the release as a click.
            _gMoved = true;
            GestureUp(fake);
            _viewHost.ReleaseMouseCapture();
            return;
        }
        if (_gesture == Gesture.BodyScale && _active > 0
            && _solids[_active - 1] is { } ss)
        {
            // Up to 10 is a factor, above that a percentage.
            double factor = Math.Abs(v) <= 10 ? Math.Abs(v) : Math.Abs(v) / 100;
            if (factor < 0.01) return;   // no zero/negative bodies
            ss.ScalePercent = _bsScale0 * factor;
            _gMoved = true;
            GestureUp(fake);
            _viewHost.ReleaseMouseCapture();
            return;
        }
        if (_gesture == Gesture.Move)
        {
            // With no drag offset yet the direction defaults to +X. The axis locks keep the sign
            // of the dragged component and treat zero as positive: an offset of (−3, 2) with an X
            // lock and 20 typed gives UpdateDrag(−20, 0).
            Point2D off = _editor.DragOffset ?? new Point2D(1, 0);
            Point2D direction = MoveInfo(off).Dir;   // drag direction
            if (_axisLock == 1)
                direction = new Point2D(Math.Sign(off.X == 0 ? 1 : off.X), 0);
            else if (_axisLock == 2)
                direction = new Point2D(0, Math.Sign(off.Y == 0 ? 1 : off.Y));
            _editor.UpdateDrag(new Point2D(direction.X * v, direction.Y * v));
            _gMoved = true;
            // Clearing the live sketch here makes GestureUpCore skip its live-sketch branch.
            _liveSketch = null;
            GestureUp(fake);
            _viewHost.ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// Records which gesture ended and resets the shared gesture state. Body scale and body move
    /// are then committed into the sketch and return early. Other gestures finish a point drag or
    /// element drag, or are treated as a click.
    /// </summary>
    private void GestureUpCore(MouseButtonEventArgs e)
    {
        if (_editor is null)
        {
            _gesture = Gesture.None;
            return;
        }
        // A single dragged line lets its dimensions follow the move.
        _editor.ReleaseDimensionsOnDrag = _gesture == Gesture.Move && !_extrudeFromRegion
            && _editor.Selection.Count == 1
            && _editor.Sketch.Find(_editor.Selection.First()) is SketchLine;
        Gesture ended = _gesture;
        _gesture = Gesture.None;
        _dragStaticHidden = false;
        // After an unlocked region drag that actually moved, the extrude tool is ended.
        if (_extrudeFromRegion && !_dragLocked && _gMoved) EndExtrudeTool();
        if ((ended is Gesture.Point or Gesture.Move) && _gMoved)
            Dispatcher.BeginInvoke(new Action(UpdateLabels), System.Windows.Threading.DispatcherPriority.Background);
        // Ctrl held at release arms a copy, but the flag is kept only when the ended gesture is a
        // body move.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) _copyMove = true;
        if (ended != Gesture.BodyMove) _copyMove = false;
        _lastCopy = null;
        _arrayVcb = "";
        _extrudeFromRegion = false;
        _axisLock = 0;
        _vcb = "";
        // A live preview sketch is dropped and the plate is marked dirty so the solids are
        // requested again.
        if (_liveSketch is not null)
        {
            _liveSketch = null;
            _plateDirty = true;
            RequestSolids();
        }

        if (ended == Gesture.BodyScale)
        {
            _pillLayer.Children.Clear();
            if (_active > 0 && _solids[_active - 1] is { } scaled)
            {
                // The scale is applied to the sketch; the layer returns to its start value.
                double factor = scaled.ScalePercent / Math.Max(1e-6, _bsScale0);
                scaled.ScalePercent = _bsScale0;
                if (_gMoved && Math.Abs(factor - 1) > 1e-6)
                {
                    // The selection serves as a temporary handle: everything is selected, scaled
                    // and then cleared, so any earlier element selection is gone afterwards.
                    _editor.SelectAll();
                    _editor.ScaleSelectionAround(_bsCenter, factor);
                    _editor.Selection.Clear();
                }
            }
            RefreshLayerPanel();
            RebuildSolids();
            return;
        }

        if (ended == Gesture.BodyMove)
        {
            _pillLayer.Children.Clear();
            if (_active > 0 && _solids[_active - 1] is { } moved)
            {
                double dx = moved.MoveX - _bmMoveX0, dy = moved.MoveY - _bmMoveY0;
                double dRot = moved.RotateDeg - _bmRot0;
                // A copy is made only for a Ctrl move that actually moved, has a nonzero offset
                // and no rotation.
                bool copy = _gMoved && _copyMove && Math.Abs(dRot) < 1e-9
                    && (Math.Abs(dx) > 1e-9 || Math.Abs(dy) > 1e-9);
                _copyMove = false;
                if (copy)
                {
                    // Ctrl-move leaves the original in place and drops a copy at the offset.
                    moved.MoveX = _bmMoveX0;
                    moved.MoveY = _bmMoveY0;
                    if (DuplicateBody(_active, new Point2D(dx, dy)) > 0) return;
                }
                // A body that is not a prism keeps its layer offset and rotation as they are.
                if (NotPrism(moved))
                {
                    RefreshLayerPanel();
                    RebuildSolids();
                    return;
                }
                // A prism body moves its sketch instead of keeping a layer offset.
                moved.MoveX = _bmMoveX0;
                moved.MoveY = _bmMoveY0;
                moved.RotateDeg = _bmRot0;
                if (_gMoved && (Math.Abs(dx) > 1e-9 || Math.Abs(dy) > 1e-9 || Math.Abs(dRot) > 1e-9))
                {
                    _editor.SelectAll();
                    if (Math.Abs(dRot) > 1e-9)
                        _editor.RotateSelectionAround(moved.Center, dRot);
                    if (Math.Abs(dx) > 1e-9 || Math.Abs(dy) > 1e-9)
                        _editor.MoveSelection(new Point2D(dx, dy), false);
                    _editor.Selection.Clear();
                }
            }
            RefreshLayerPanel();
            RebuildSolids();
            return;
        }

        // The click tolerance is 12 pixels converted to mm at the release point when that point
        // hits the plane, otherwise 1 mm. Shift or Ctrl adds to the selection.
        Point at = e.GetPosition(_view);
        double tol = ScreenToPlane(at) is not null ? PixelsToMm(at, 12) : 1;
        bool add = (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0;
        _pillLayer.Children.Clear();
        if (ended == Gesture.Point)
        {
            // A point drag that never moved is cancelled and handled as a click instead.
            if (_gMoved) _editor.FinishPointDrag();
            else
            {
                _editor.CancelPointDrag();
                _editor.Click(tol, add, false);
            }
        }
        else if (_gMoved)
        {
            // The move info is captured from the drag offset before FinishDrag runs. The body drop
            // is skipped when Ctrl is held at release.
            var info = MoveInfo(_editor.DragOffset ?? new Point2D(0, 0));
            _editor.FinishDrag((Keyboard.Modifiers & ModifierKeys.Control) != 0);
            if (_bodySelected && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
                TryDropBody();
            // Only a nonzero move is stored in _lastMove. ApplyMoveValue and the edit pill later
            // read it.
            if (info.Length > 1e-6)
            {
                _lastMove = info;
                ShowEditPill(at);
            }
        }
        else
        {
            _editor.ClearGestures();
            // A click without movement on the line recorded in _clickLine selects only that line
            // and opens its size pill. With Shift or Ctrl held, or when the line is not found, the
            // release goes to the editor instead, unless a body is selected.
            if (_clickLine is { } lineId && !add && _editor.Sketch.Find(lineId) is { } line)
            {
                _editor.Selection.Clear();
                _editor.Selection.Add(lineId);
                ShowSizePill(line, at);
            }
            else if (!_bodySelected)
            {
                _editor.Click(tol, add, (Keyboard.Modifiers & ModifierKeys.Alt) != 0);
            }
        }
        RedrawSketch();
        UpdateLabels();
    }

    /// <summary>After a body move, re-bases the active body on the highest body
    /// (or the plate) under the centre of the sketch's extent.</summary>
    private void TryDropBody()
    {
        // Wall bodies, cut bodies and bodies without positive height are never re-based.
        if (_editor is null || _active <= 0 || _active > _solids.Count) return;
        var body = _solids[_active - 1];
        if (body.Wall is not null || body.Cut || body.Height <= 0) return;

        // The extent skips perforations, construction entities and dimensions. Circles add their
        // bounding square, and other entities add only segment endpoints.
        double x0 = double.MaxValue, x1 = double.MinValue;
        double y0 = double.MaxValue, y1 = double.MinValue;
        void Add(double x, double y)
        {
            x0 = Math.Min(x0, x);
            x1 = Math.Max(x1, x);
            y0 = Math.Min(y0, y);
            y1 = Math.Max(y1, y);
        }
        // True when the layer stands on the active body (directly or through others).
        bool Above(int idx)
        {
            // Follows Base links downward from idx for at most 100 steps. Reaching _active means
            // that layer stands on the active body, so it must not become its base. The step limit
            // ends a chain that loops.
            for (int guard = 0; idx > 0 && guard < 100; guard++)
            {
                if (idx == _active) return true;
                idx = _solids[idx - 1].Base;
            }
            return false;
        }

        foreach (SketchEntity entity in _editor.Sketch.Entities)
        {
            if (entity.IsPerforation || entity.Layer == SketchLayer.Construction || entity is SketchDimension)
                continue;
            if (entity is SketchCircle circle)
            {
                Add(circle.Center.X - circle.Radius, circle.Center.Y - circle.Radius);
                Add(circle.Center.X + circle.Radius, circle.Center.Y + circle.Radius);
            }
            else
            {
                foreach (CurveSegment seg in entity.Segments())
                {
                    Add(seg.Start.X, seg.Start.Y);
                    Add(seg.End.X, seg.End.Y);
                }
            }
        }
        // An empty sketch leaves x0 at MaxValue, above x1, so nothing is dropped.
        if (x0 > x1) return;

        double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
        int target = -1;
        double bestTop = double.MinValue;
        // Chooses the highest top among candidate bodies whose top ring contains the centre. With
        // the centre inside body 2 (top 10) and body 3 (top 25), body 3 wins.
        for (int n = 1; n <= _solids.Count; n++)
        {
            var other = _solids[n - 1];
            if (n != _active && !other.Hidden && !other.Cut && other.Wall is null && other.HasProfile
                && !(other.Height <= 0) && other.TopRing.Count >= 3 && !Above(n)
                && InRing(other.TopRing, cx, cy) && TopOf(n) > bestTop)
            {
                target = n;
                bestTop = TopOf(n);
            }
        }
        // The plate (target 0) is a fallback only for bodies standing on the ground.
        if (target < 0 && body.Ground && _plateRing is { Count: >= 3 } && InRing(_plateRing, cx, cy))
            target = 0;
        // Nothing changes when there is no target, or when the body already sits on it and is not
        // grounded. A grounded body on the same base is still switched off the ground.
        if (target < 0 || (body.Base == target && !body.Ground)) return;

        body.Base = target;
        body.Ground = false;
        Restack();
        RebuildSolids();
        RefreshLayerPanel();
    }

    /// <summary>Click in the 3D view: toggles a bent-plate line when no body is
    /// active, otherwise forwards the click to the editor at the plane point.</summary>
    private void PickClick(MouseButtonEventArgs e)
    {
        if (_editor is null) return;
        var sp = e.GetPosition(_view);

        // Bent plate with no active body: a click near a line toggles its selection.
        if (_active == 0 && BentPlate)
        {
            // Without Shift or Ctrl the selection is replaced. Selection.Add returning false means
            // the line was already selected, so it is removed and the click toggles it.
            if (LineNearScreen(sp, 8) is { } bid)
            {
                if ((Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) == 0)
                    _editor.Selection.Clear();
                if (!_editor.Selection.Add(bid)) _editor.Selection.Remove(bid);
                _bodySelected = false;
                _pending = null;
                RedrawSketch();
                UpdatePrompt();
                UpdateLabels();
                return;
            }
        }
        // Clicks off the plane are ignored. MoveCursor runs before Click so the editor resolves
        // the click at the same point.
        if (ScreenToPlane(sp) is not { } p) return;
        double tol = PixelsToMm(sp, 8);

        _editor.MoveCursor(p, tol);
        _editor.Click(tol, (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0,
            (Keyboard.Modifiers & ModifierKeys.Alt) != 0);
        // An empty selection after the click also drops the body selection, the pending action and
        // any pill.
        if (_editor.Selection.Count == 0)
        {
            // Click on empty space closes the stack-body element selection.
            _bodySelected = false;
            _bottomSelected = false;
            _pending = null;
            _bodySel.Clear();
            _pillLayer.Children.Clear();
            RedrawSketch();
            UpdatePrompt();
        }
        UpdateLabels();
    }

    /// <summary>Applies a typed move distance along the direction of the last move.</summary>
    internal void ApplyMoveValue(double v)
    {
        // _lastMove holds the unit direction and the last distance, and only the difference is
        // dragged. A last distance of 20 and a typed 25 move the selection 5 along the direction.
        if (_editor is null || _lastMove is not { } last) return;
        var (u, val) = last;
        double d = v - val;
        if (Math.Abs(d) > 1e-9)
        {
            // Dimensions are released for this one edit and restored afterwards.
            _editor.UpdateDrag(new Point2D(u.X * d, u.Y * d));
            _editor.ReleaseDimensionsOnDrag = true;
            // The finally block restores the flag even if FinishDrag throws.
            try { _editor.FinishDrag(false); }
            finally { _editor.ReleaseDimensionsOnDrag = false; }
        }
        _lastMove = (u, v);
        _sketchChanged?.Invoke();
        // Plate edits and cuts standing on the plate are rebuilt from the sketch. Other bodies
        // only rebuild their solids.
        if (_active == 0 || _solids[_active - 1] is { Cut: true, Base: 0 })
            RebuildFromSketch();
        else RebuildSolids();
        RedrawSketch();
        UpdateLabels();
    }

    private void ShowEditPill(Point at)
    {
        if (_lastMove is not { } last) return;
        double cur = last.Length;
        var box = PlainBox(70);
        // The box shows the last distance in the current culture, for example 12.345 as "12.35"
        // (or "12,35").
        box.Text = cur.ToString("0.##", CultureInfo.CurrentCulture);
        box.ToolTip = L.T("Přesný posun v mm – přepište a stiskněte Enter");
        var pill = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xE0, 0x6A)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2)
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock
        {
            Text = L.T("posun"), Foreground = Brushes.Black,
            VerticalAlignment = VerticalAlignment.Center, FontSize = 12,
            Margin = new Thickness(0, 0, 4, 0)
        });
        // The stepper callback raises a synthetic Enter on the box, so each step is applied
        // through the same KeyDown handler as typing. It throws if the box has no presentation
        // source.
        row.Children.Add(Stepper(box, 1, () => box.RaiseEvent(new KeyEventArgs(
            Keyboard.PrimaryDevice,
            PresentationSource.FromVisual(box) ?? throw new System.InvalidOperationException(),
            0, Key.Enter) { RoutedEvent = Keyboard.KeyDownEvent })));
        row.Children.Add(new TextBlock
        {
            Text = "mm", Foreground = Brushes.Black,
            VerticalAlignment = VerticalAlignment.Center, FontSize = 12,
            Margin = new Thickness(4, 0, 0, 0)
        });
        pill.Child = row;
        // The pill is placed 30 px right of the release point, but never past the view width minus
        // 190. It is placed 66 px above the point, but never above the top edge.
        Canvas.SetLeft(pill, Math.Min(at.X + 30, Math.Max(0, _view.ActualWidth - 190)));
        Canvas.SetTop(pill, Math.Max(0, at.Y - 66));
        _pillLayer.Children.Add(pill);
        box.KeyDown += (_, k) =>
        {
            // Each Enter applies the whole typed distance, and the text stays selected for the
            // next entry.
            if (k.Key == Key.Enter && _lastMove is { } current)
            {
                ApplyMoveValue(ParseNumber(box.Text, current.Length, 0));
                k.Handled = true;
                box.SelectAll();
                return;
            }
            if (k.Key == Key.Escape)
            {
                k.Handled = true;
                CloseEditPill();
            }
        };
        // Focus and selection are queued at Input priority, so they run after the pill has been
        // added and the current input has been handled.
        box.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
            () => { box.Focus(); box.SelectAll(); });
    }
}
