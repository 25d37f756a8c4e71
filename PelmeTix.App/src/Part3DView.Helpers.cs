/*
 * Event handlers and geometry helpers for the 3D body editor. The face and flange toggles switch
 * picking modes, and the mouse wheel either zooms about the cursor or, with Ctrl, edits a pending
 * region or the selected layer's height. A one-shot timer rebuilds the solids, and load and unload
 * attach and detach the sketch editor hooks and the window key handlers. AddLayerRow builds the
 * panel controls for each body, and the static helpers do grid keys, segment tests, point walks
 * along entities and side tests against a split line. State is shared through fields such as
 * _active (0 has no body, k > 0 means _solids[k - 1]), _pending, _editor and the camera's _center
 * and _distance.
 */
using System.Globalization;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using PelmeTix.Domain;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Localization;
using System.Text.Json;

namespace PelmeTix.App;

/// <summary>
/// 3D editor: every body is a sketch profile extruded from its own drawing plane.
/// Each body keeps its own height and can be hidden or locked.
/// </summary>
public sealed partial class Part3DView : UserControl
{
    /// <summary>
    /// Window that received the key handlers in OnViewLoaded, so OnViewUnloaded removes them from
    /// that same window and uses Window.GetWindow only when nothing was stored.
    /// </summary>
    private Window _keyWindow;
    private void OnFaceButtonClick(object sender, RoutedEventArgs e)
    {
        // Turning face mode on forces the Select tool and turns flange mode and its button off, so
        // at most one picking mode is active.
        _faceMode = _faceButton.IsChecked == true;
        if (_faceMode)
        {
            _editor.Tool = SketchTool.Select;
            _flangeMode = false; // the two modes are mutually exclusive
            if (_flangeButton != null) _flangeButton.IsChecked = false;
        }
        // The hover index is reset so a highlight from the previous mode is not redrawn.
        _hoverFace = -1;
        RedrawSketch();
    }

    private void OnFlangeButtonClick(object sender, RoutedEventArgs e)
    {
        // Mirror of OnFaceButtonClick: flange mode on forces Select and clears face mode and its
        // button.
        _flangeMode = _flangeButton.IsChecked == true;
        if (_flangeMode)
        {
            _editor.Tool = SketchTool.Select;
            _faceMode = false; // the two modes are mutually exclusive
            if (_faceButton != null) _faceButton.IsChecked = false;
        }
        _hoverEdge = null;
        RedrawSketch();
    }

    private void OnViewSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateLabels();
    }

    /// <summary>Wheel zooms the 3D view about the point under the cursor.</summary>
    private void OnViewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Ctrl+wheel changes the pending region or the current layer's height — unless its block is locked.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            // Because && binds tighter than ||, this is true for a pending region, or for a
            // selected body with _active above 0; otherwise the wheel falls through to zooming.
            if (_pending != null || _bodySelected && _active > 0)
            {
                if (_editor != null)
                {
                    // Shift (plus Ctrl) gives finer steps.
                    double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 0.1 : 1;
                    // For a pending region, wheel-up starts the extrusion at step and wheel-down
                    // asks for −0.5, but Math.Max floors both at 0.5. So plain wheel-up gives 1,
                    // and Shift+wheel-up gives 0.5 rather than 0.1.
                    if (_pending != null) BeginExtrudeFromRegion(Math.Max(0.5, e.Delta > 0 ? step : -0.5));
                    else if (_active > 0)
                    {
                        SolidLayer cur = _solids[_active - 1];
                        if (cur != null && cur.HasProfile && !BlockLocked(_active))
                        {
                            // Signed height: negative = material removed. Wheel-up grows
                            // the magnitude (deeper), wheel-down shrinks it through zero
                            // into the other sign, so cut layers can cross zero too.
                            double signedH = (cur.Cut ? -cur.Height : cur.Height) + (e.Delta > 0 ? step : -step);
                            // The sign of the summed height decides Cut, and the magnitude is
                            // floored at 0.1 so a layer never reaches zero thickness. Example: a cut
                            // of depth 0.5 wheeled down by 1 gives −0.5 − 1 = −1.5, a deeper cut;
                            // wheeled up by 1 it gives +0.5, a 0.5 mm boss.
                            cur.Cut = signedH < 0;
                            cur.Height = Math.Max(0.1, Math.Abs(signedH));
                            // The stack is recomputed and the solids rebuilt, then the panel is
                            // rebuilt so its height box shows the new value.
                            Restack(); RebuildSolids(); RefreshLayerPanel();
                            // The pill at the cursor shows the signed result, for example "−1.5
                            // mm" for a cut.
                            ShowLivePillText(e.GetPosition(_view), (cur.Cut ? "−" : "") + cur.Height.ToString("0.##", CultureInfo.CurrentCulture) + " mm");
                        }
                    }
                    // The event is consumed whenever an editor exists, even if the layer is locked
                    // or has no profile, so Ctrl+wheel over a selection never zooms.
                    e.Handled = true;
                    return;
                }
            }
        }
        // Wheel-up moves the camera 10% closer and wheel-down 10% farther, clamped to 5 … 1 000
        // 000.
        double factor = e.Delta > 0 ? 0.9 : 1.1;
        double distance = Math.Clamp(_distance * factor, 5, 1000000);
        // The ratio is taken after clamping, so the centre shift below matches the distance
        // actually applied.
        double ratio = distance / _distance;
        Point3D? aim = PointUnderCursor(e.GetPosition(_view));
        if (aim is { } ap)
        {
            // The centre is scaled toward the point under the cursor by the same ratio, which
            // keeps that point fixed on screen. Example: aim (0,0,0), centre (10,0,0), ratio 0.9
            // gives centre (9,0,0). With no point under the cursor the zoom is about the current
            // centre.
            _center = new Point3D(ap.X + (_center.X - ap.X) * ratio, ap.Y + (_center.Y - ap.Y) * ratio, ap.Z + (_center.Z - ap.Z) * ratio);
        }
        _distance = distance;
        UpdateCamera();
        // The grid is rebuilt only when the distance differs by more than 10% from _gridDistance,
        // and the divisor is guarded against zero. Example: _gridDistance 100 and new distance 111
        // gives 0.11, so the grid is rebuilt.
        if (Math.Abs(_distance / Math.Max(1e-9, _gridDistance) - 1) > 0.1) RefreshGrid();
    }

    private void OnCommitRequested(object sender, EventArgs e)
    {
        CommitState();
    }

    private void OnRebuildTimer(object sender, EventArgs e)
    {
        // The timer is stopped first, so each start gives exactly one tick; restarting it before
        // it fires postpones the rebuild.
        _rebuildTimer.Stop();
        // No work is done without an editor or while the view is hidden.
        if (_editor == null || !IsVisible) return;
        _lastSketch = _editor.Sketch;
        // When a body is active and it is not a cut with Base 0, only the solids are rebuilt;
        // otherwise the whole model is rebuilt from the sketch.
        if (_active != 0 && (!_solids[_active - 1].Cut || _solids[_active - 1].Base != 0))
        {
            RebuildSolids();
            return;
        }
        RebuildFromSketch();
    }

    /// <summary>The sketch editor and window keys are hooked only while the view is loaded.</summary>
    private void OnViewLoaded(object sender, RoutedEventArgs e)
    {
        // The editor gets snap targets from the other layers, and its undo and redo are routed
        // through this view's state history.
        _editor.Changed += OnEditorChanged;
        _editor.ExternalSnap = OtherLayersForSnap;
        _editor.UndoHook = UndoState;
        _editor.RedoHook = RedoState;
        CommitState();
        var win = Window.GetWindow(this);
        _keyWindow = win;
        // handledEventsToo is true, so the window handlers still see keys and text that a focused
        // child has already marked handled.
        win?.AddHandler(PreviewKeyDownEvent, (KeyEventHandler)OnWindowKey, true);
        win?.AddHandler(PreviewTextInputEvent, (TextCompositionEventHandler)OnWindowText, true);
    }

    private void OnViewUnloaded(object sender, RoutedEventArgs e)
    {
        // Reverses every hook made in OnViewLoaded. Stopping the timer keeps a queued rebuild from
        // running after unload.
        _editor.Changed -= OnEditorChanged;
        _editor.ExternalSnap = null;
        _editor.UndoHook = null;
        _editor.RedoHook = null;
        _rebuildTimer.Stop();
        var win = _keyWindow ?? Window.GetWindow(this);
        _keyWindow = null;
        win?.RemoveHandler(PreviewKeyDownEvent, (KeyEventHandler)OnWindowKey);
        win?.RemoveHandler(PreviewTextInputEvent, (TextCompositionEventHandler)OnWindowText);
    }

    /// <summary>Key of a point on a 0.02 mm grid.</summary>
    private static (long, long) SnapKey(Point2D p) =>
        ((long)Math.Round(p.X / 0.02), (long)Math.Round(p.Y / 0.02));

    /// <summary>
    /// 3D direction of a face-plane step: forward if the stepped point lies on the face,
    /// otherwise backward, or none.
    /// </summary>
    private Vector3? FaceDirection(Point2D dir, Point2D anchor, Vector3 origin, Func<Point2D, bool> onFace)
    {
        // Tries the step forward first and returns the vector from origin to the lifted point. If
        // that point is off the face, it tries the opposite step and negates the vector, so the
        // result still points along dir.
        if (onFace(anchor + dir)) return LiftPoint(anchor + dir, 0) - origin;
        Point2D back = new(-dir.X, -dir.Y);
        if (onFace(anchor + back)) return origin - LiftPoint(anchor + back, 0);
        return null;
    }

    /// <summary>
    /// Maps q, taken relative to anchor, onto the face basis starting at origin and projects it to
    /// the screen; the result is null when the projection fails.
    /// </summary>
    private Point? ProjectOnFace(Point2D q, Point2D anchor, Vector3 origin, Vector3 axisX, Vector3 axisY) =>
        Project(origin + axisX * (float)(q.X - anchor.X) + axisY * (float)(q.Y - anchor.Y));

    /// <summary>Keeps the ring corner nearest to the screen point; nearly straight runs are skipped.</summary>
    private void NearestCorner(int layer, List<Point2D> ring, double z, Point at, ref double bestD, ref (int, Point2D)? best)
    {
        // Fewer than three points do not form a corner-bearing ring.
        if (ring == null || ring.Count < 3) return;
        for (int i = 0; i < ring.Count; i++)
        {
            // Neighbours wrap around, so the first and last points are also tested as corners.
            Point2D prev = ring[(i + ring.Count - 1) % ring.Count];
            Point2D cur = ring[i];
            Point2D next = ring[(i + 1) % ring.Count];
            double ax = cur.X - prev.X, ay = cur.Y - prev.Y;
            double bx = next.X - cur.X, by = next.Y - cur.Y;
            double la = Math.Sqrt(ax * ax + ay * ay);
            double lb = Math.Sqrt(bx * bx + by * by);
            // Zero-length edges and gentle bends are skipped. A cosine above 0.94 means a turn
            // under about 20°: a straight run (cos 1) is skipped, a right angle (cos 0) is kept.
            if (la < 1e-6 || lb < 1e-6 || (ax * bx + ay * by) / (la * lb) > 0.94) continue;
            // Corners that cannot be projected at height z are ignored.
            if (Project(new Vector3((float)cur.X, (float)cur.Y, (float)z)) is { } screen)
            {
                double d = (screen - at).Length;
                // bestD and best are passed by ref, so several rings and layers compete across
                // calls; the caller sets the initial bestD as the search radius.
                if (d < bestD)
                {
                    bestD = d;
                    best = (layer, cur);
                }
            }
        }
    }

    /// <summary>One row of the layer panel: selector, height, top size, delete, visibility, lock and options.</summary>
    private void AddLayerRow(int index, string name)
    {
        // The LayerRow object receives references to this row's controls and layer and handles all
        // of their events.
        var handler = new LayerRow { index = index, owner = this };
        // Every row shares one group name, so checking one radio unchecks the others.
        var radio = new RadioButton
        {
            Content = name,
            GroupName = "vrstva",
            IsChecked = _active == index,
            Margin = new System.Windows.Thickness(0, 3, 0, 1),
            FontWeight = FontWeights.SemiBold
        };
        radio.Checked += handler.OnSelect;
        _layerPanel.Children.Add(radio);
        // Row 0 has only a selector and no body controls.
        if (index == 0) return;

        SolidLayer layer = _solids[index - 1];
        handler.layer = layer;
        var eye = new ToggleButton
        {
            Content = layer.Hidden ? "◌" : "👁",
            IsChecked = !layer.Hidden,
            Padding = new System.Windows.Thickness(4, 0, 4, 0),
            Margin = new System.Windows.Thickness(4, 2, 0, 2),
            ToolTip = L.T("Zobrazit / skrýt vrstvu")
        };
        handler.eye = eye;
        eye.Click += handler.OnEyeClick;

        TextBox height = PlainBox(60);
        height.Text = layer.Height.ToString("0.##", CultureInfo.CurrentCulture);
        height.ToolTip = L.T("Výška vysunutí v mm");
        handler.heightBox = height;
        CommitBox(height, handler.CommitHeight);

        TextBox scale = PlainBox(52);
        scale.Text = layer.TopScale.ToString("0.##", CultureInfo.CurrentCulture);
        scale.ToolTip = L.T("Velikost horní plochy v % dolní: 100 = hranol / válec, 0 = kužel / jehlan, mezi tím komolé těleso");
        handler.scaleBox = scale;
        CommitBox(scale, handler.CommitScale);

        bool cut = layer.Cut;
        var delete = new Button
        {
            Content = "✕",
            Padding = new System.Windows.Thickness(6, 1, 6, 1),
            Margin = new System.Windows.Thickness(6, 2, 0, 2),
            ToolTip = L.T("Smazat vrstvu")
        };
        delete.Click += handler.OnRemove;

        var lockButton = new ToggleButton
        {
            Content = layer.Locked ? "🔒" : "🔓",
            IsChecked = layer.Locked,
            Padding = new System.Windows.Thickness(4, 0, 4, 0),
            Margin = new System.Windows.Thickness(4, 2, 0, 2),
            ToolTip = L.T("Zamknout těleso na místě: nejde táhnout, přesunout, měnit ani smazat (znovu klik = odemknout)")
        };
        handler.lockBtn = lockButton;
        lockButton.Click += handler.OnLockClick;

        // A locked body disables height, scale and delete, but the lock button stays enabled so
        // the body can be unlocked.
        height.IsEnabled = scale.IsEnabled = delete.IsEnabled = !layer.Locked;

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new System.Windows.Thickness(18, 0, 0, 0) };
        row.Children.Add(new TextBlock { Text = cut ? L.T("hloubka") : L.T("výška"), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(height);
        // The extent choice is offered only for cuts that have no Wall.
        if (cut && layer.Wall == null)
        {
            var extent = new ComboBox
            {
                Margin = new System.Windows.Thickness(6, 2, 0, 2),
                VerticalAlignment = VerticalAlignment.Center,
                IsEnabled = !layer.Locked,
                ToolTip = L.T("Do hloubky = zadaná hloubka; k další ploše = skrz materiál pod náčrtem, až kde končí; skrz vše = skrz všechna tělesa pod náčrtem (hloubka se dopočítá sama i po změně výšek)")
            };
            extent.Items.Add(L.T("do hloubky"));
            extent.Items.Add(L.T("k další ploše"));
            extent.Items.Add(L.T("skrz vše"));
            // ThroughAll takes precedence over UpToNext when both are set.
            extent.SelectedIndex = layer.ThroughAll ? 2 : layer.UpToNext ? 1 : 0;
            extent.SelectionChanged += (_, _) => SetCutExtent(layer, height, extent.SelectedIndex);
            row.Children.Add(extent);
            // With either automatic extent the depth is computed, so the height box is disabled.
            if (layer.ThroughAll || layer.UpToNext) height.IsEnabled = false;
        }
        // Top-face scaling is offered only for added material, not for cuts.
        if (!cut)
        {
            row.Children.Add(new TextBlock { Text = L.T("horní %"), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(scale);
        }
        row.Children.Add(delete);
        row.Children.Add(eye);
        row.Children.Add(lockButton);
        _layerPanel.Children.Add(row);

        if (IsPlaneBody(layer) && layer.Wall is { } wall)
        {
            var planeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new System.Windows.Thickness(18, 0, 0, 0) };
            // Offset is the dot product of the wall point A with the Inward vector. Example: A
            // (10,5) and Inward (0,1) give 5.
            double offset = wall.A.X * wall.Inward.X + wall.A.Y * wall.Inward.Y;
            TextBox offsetBox = PlainBox(60);
            offsetBox.Text = offset.ToString("0.##", CultureInfo.CurrentCulture);
            offsetBox.ToolTip = L.T("Poloha roviny kolmo k ní v mm (posune profil i těleso)");
            CommitBox(offsetBox, () => CommitPlaneOffset(layer, offsetBox));
            var symmetric = new CheckBox
            {
                Content = L.T("souměrně"),
                IsChecked = layer.Symmetric,
                Margin = new System.Windows.Thickness(8, 2, 0, 2),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = L.T("Vytáhnout na obě strany roviny (polovina hloubky na každou stranu)")
            };
            symmetric.Click += (_, _) => SetSymmetric(layer, symmetric.IsChecked == true);
            offsetBox.IsEnabled = symmetric.IsEnabled = !layer.Locked;
            planeRow.Children.Add(new TextBlock { Text = L.T("rovina"), VerticalAlignment = VerticalAlignment.Center });
            planeRow.Children.Add(offsetBox);
            planeRow.Children.Add(symmetric);
            _layerPanel.Children.Add(planeRow);
        }

        Expander options = BuildLayerOptions(layer);
        // The whole options expander is disabled while the body is locked.
        options.IsEnabled = !layer.Locked;
        _layerPanel.Children.Add(options);
    }

    /// <summary>Lines, arcs and circles of a sketch, without perforations and construction geometry.</summary>
    private static void CollectProfileEntities(Sketch sk, List<SketchEntity> list)
    {
        // A null sketch leaves the list unchanged; entities are appended, and the list is never
        // cleared.
        if (sk == null) return;
        foreach (SketchEntity entity in sk.Entities)
        {
            bool curve = entity is SketchLine || entity is SketchArc || entity is SketchCircle;
            if (curve && !entity.IsPerforation && entity.Layer != SketchLayer.Construction)
                list.Add(entity);
        }
    }

    /// <summary>True when segment a–b crosses segment c–d away from the ends of a–b.</summary>
    private static bool SegmentsCross(Point2D a, Point2D b, Point2D c, Point2D d)
    {
        Point2D r = b - a;
        Point2D s = d - c;
        double denom = r.X * s.Y - r.Y * s.X;
        // Parallel and collinear segments never count as crossing.
        if (Math.Abs(denom) < 1e-12) return false;
        // t is the crossing parameter along a–b, and u is the crossing parameter along c–d.
        double t = ((c.X - a.X) * s.Y - (c.Y - a.Y) * s.X) / denom;
        double u = ((c.X - a.X) * r.Y - (c.Y - a.Y) * r.X) / denom;
        // A 0.5 mm margin is converted to parameter units. For a–b 10 long, tolT is 0.05, so the
        // crossing must lie at least 0.5 mm inside both ends of a–b. For c–d 5 long, tolU is 0.1,
        // so c–d may miss by up to 0.5 mm past its ends.
        double tolT = 0.5 / Math.Max(1e-9, r.Length);
        double tolU = 0.5 / Math.Max(1e-9, s.Length);
        return t > tolT && t < 1 - tolT && u >= -tolU && u <= 1 + tolU;
    }

    private static double DistanceToLine(SketchLine l, Point2D q)
    {
        Point2D ab = l.B - l.A;
        double len2 = ab.X * ab.X + ab.Y * ab.Y;
        // t is clamped to 0 … 1 to measure to the nearest point of the segment; a zero-length line
        // measures to A.
        double t = len2 < 1e-12 ? 0 : Math.Clamp(((q.X - l.A.X) * ab.X + (q.Y - l.A.Y) * ab.Y) / len2, 0, 1);
        return (q - (l.A + ab * t)).Length;
    }

    /// <summary>Key of a vector on a 0.001 grid.</summary>
    private static (long, long) MicroKey(Point2D v) =>
        ((long)Math.Round(v.X * 1000), (long)Math.Round(v.Y * 1000));

    private static (Point2D, Point2D) Endpoints(SketchEntity e)
    {
        if (e is SketchLine line) return (line.A, line.B);
        // Every entity that is not a line is cast to an arc, so callers must pass only lines or
        // arcs; any other type throws InvalidCastException.
        var arc = (SketchArc)e;
        return (arc.Start, arc.End);
    }

    /// <summary>Points along an entity, starting from the end nearer to <paramref name="from"/> (that end itself excluded).</summary>
    private static List<Point2D> WalkPoints(SketchEntity e, Point2D from)
    {
        var (a, b) = Endpoints(e);
        // The walk starts from A when A is at least as near to from as B is.
        bool forward = (a - from).Length <= (b - from).Length;
        var points = new List<Point2D>();
        if (e is SketchLine line)
        {
            // A line is sampled about once per unit of length, with 1 to 400 steps. Example:
            // length 2.3 gives 3 steps. i starts at 1, so the start point is excluded and the far
            // end is included.
            int steps = Math.Clamp((int)Math.Ceiling(line.Length), 1, 400);
            for (int i = 1; i <= steps; i++)
                points.Add(forward ? a + (b - a) * ((double)i / steps) : b + (a - b) * ((double)i / steps));
        }
        else
        {
            // Curves use their segment endpoints, reversed when walking from the far end; Skip(1)
            // drops the starting end.
            List<Point2D> flat = e.Segments().SelectMany(sg => new[] { sg.Start, sg.End }).ToList();
            if (!forward) flat.Reverse();
            points.AddRange(flat.Skip(1));
        }
        return points;
    }

    private static void AddRingRibbon(MeshGeometry3D mesh, List<Point2D> ring, double z, double halfWidth)
    {
        if (ring == null || ring.Count < 3) return;
        // The first point is appended so the ribbon also covers the closing edge.
        AddRibbon(mesh, ring.Append(ring[0]).ToList(), z, halfWidth);
    }

    /// <summary>
    /// Components are rounded to a 0.001 grid, so vertices within rounding share a key.
    /// </summary>
    private static (long, long, long) VertexKey(Vector3 v) =>
        ((long)MathF.Round(v.X / 0.001f), (long)MathF.Round(v.Y / 0.001f), (long)MathF.Round(v.Z / 0.001f));

    /// <summary>
    /// Points count as the same within 0.5 units.
    /// </summary>
    private static bool Near(Point2D p, Point2D q) => (p - q).Length < 0.5;

    /// <summary>Signed distance of a point from the split line along its normal.</summary>
    private static double SideOf(Point2D q, Point2D origin, Point2D normal) =>
        (q.X - origin.X) * normal.X + (q.Y - origin.Y) * normal.Y;

    /// <summary>Position of a point along the split line.</summary>
    private static double AlongOf(Point2D q, Point2D origin, Point2D direction) =>
        (q.X - origin.X) * direction.X + (q.Y - origin.Y) * direction.Y;

    private static void ClassifyPiece(SketchEntity piece, Point2D mid, Point2D origin, Point2D normal, List<SketchEntity> left, List<SketchEntity> right)
    {
        // A piece whose midpoint lies on the line (side 0) goes to the left list.
        if (SideOf(mid, origin, normal) >= 0)
        {
            left.Add(piece);
            return;
        }
        right.Add(piece);
    }

    private void AddPlanContour(Contour c, Brush stroke, Brush fill, double w, double h)
    {
        var polygon = new System.Windows.Shapes.Polygon
        {
            Stroke = stroke,
            StrokeThickness = 1.4,
            Fill = fill,
            StrokeLineJoin = PenLineJoin.Round
        };
        // The flattening tolerance is 1/400 of the larger plan size, floored at 0.05. Example: w
        // 100, h 40 gives 0.25.
        foreach (Point2D p in c.Flatten(Math.Max(0.05, Math.Max(w, h) / 400), true))
            polygon.Points.Add(ToPlan(p.X, p.Y));
        _plan.Children.Add(polygon);
    }

    private static Vector3 V3(double x, double y, double z) => new((float)x, (float)y, (float)z);

    /// <summary>Emits the current run as a line if it has length, then resets it.</summary>
    private static void FlushRun(List<Vector3[]> result, Vector3 origin, Vector3 dir, ref double? runStart, ref double? runEnd)
    {
        // A run is emitted only when both ends are set and it is longer than 0.0001. Both ends are
        // reset either way, so the next run starts fresh.
        if (runStart is { } start && runEnd is { } end && end - start > 0.0001)
            result.Add(new[] { origin + dir * (float)start, origin + dir * (float)end });
        runStart = runEnd = null;
    }

    private static Sketch SketchFromBase64(string b64)
    {
        // The text is Base64-decoded into memory and parsed as DXF; the loader's out value is
        // discarded, and invalid Base64 throws FormatException.
        using var stream = new System.IO.MemoryStream(Convert.FromBase64String(b64));
        return SketchDxf.Load(stream, out _);
    }

    /// <summary>Collects polylines, lifted into 3D and optionally densified.</summary>
    private sealed partial class PolySink
    {
        /// <summary>
        /// When Lift is null, points are placed at (x, y, z) directly and no densifying is done.
        /// </summary>
        public Func<Point2D, double, Vector3> Lift;
        public Func<double> DensifyStep;

        public void Add(IReadOnlyList<Point2D> pts, double z)
        {
            if (pts.Count < 2) return;
            // Densifying runs only when Lift is set and DensifyStep returns a positive value.
            double step = Lift != null ? DensifyStep?.Invoke() ?? 0 : 0;
            if (step > 0)
            {
                var dense = new List<Point2D> { pts[0] };
                for (int i = 1; i < pts.Count; i++)
                {
                    Point2D a = pts[i - 1];
                    Point2D b = pts[i];
                    // Each segment is split into ceil(length / step) pieces, 1 to 400. Example:
                    // length 1 and step 0.3 give 4 pieces of 0.25.
                    int n = Math.Clamp((int)Math.Ceiling((b - a).Length / step), 1, 400);
                    for (int k = 1; k <= n; k++)
                        dense.Add(new Point2D(a.X + (b.X - a.X) * k / n, a.Y + (b.Y - a.Y) * k / n));
                }
                pts = dense;
            }
            var line = new Vector3[pts.Count];
            for (int k = 0; k < line.Length; k++)
                line[k] = Lift == null ? new Vector3((float)pts[k].X, (float)pts[k].Y, (float)z) : Lift(pts[k], z);
            // Each call with at least two points appends one polyline to Lines.
            Lines.Add(line);
        }

        public void Clear()
        {
            Lines.Clear();
        }
    }
}
