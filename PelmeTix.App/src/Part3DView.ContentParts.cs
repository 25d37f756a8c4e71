/*
 * Routes mouse clicks and toolbar toggles on the 3D part view to the owning Part3DView, and holds
 * small selector helpers for sketch geometry. ContentParts keeps references to the view's controls
 * and to its owner; each handler reads a control's state, writes the matching owner field, then
 * asks the owner to redraw or rebuild. OnViewHostMouseDown checks the active tool modes in a fixed
 * order, and the first matching mode handles the click and returns. Only clicks that no mode
 * claims reach the selection window setup and the pan or orbit drag at the end. Selectors gathers
 * one-line predicates and projections over sketch entities, segments and points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PelmeTix.Dxf;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;

namespace PelmeTix.App;

public sealed partial class Part3DView : UserControl
{
    private sealed partial class Selectors
    {
        /// <summary>
        /// True for lines and arcs that are not perforations and not on the construction layer;
        /// circles are never cut edges here.
        /// </summary>
        internal bool IsCutEdge(SketchEntity e) =>
            e is SketchLine or SketchArc
            && !e.IsPerforation
            && e.Layer != SketchLayer.Construction;

        /// <summary>
        /// Converts both coordinates with GeoUnits.ToInternal into a Point2L.
        /// </summary>
        internal Point2L ToInternal(Point2D v) =>
            new Point2L(GeoUnits.ToInternal(v.X), GeoUnits.ToInternal(v.Y));

        /// <summary>
        /// Strict interior test with a 1e-6 tolerance at both ends: t = 0.5 is inner, while t =
        /// 1e-7 or t = 0.9999995 count as endpoints.
        /// </summary>
        internal bool IsInnerParameter(double t) => t > 1e-6 && t < 0.999999;

        /// <summary>
        /// Identity projection, returning the parameter unchanged; the numbered variants below do
        /// the same.
        /// </summary>
        internal double ByParameter(double t) => t;

        internal double ByParameter2(double t) => t;

        internal double ByParameter3(double t) => t;

        internal double ByParameter4(double t) => t;

        /// <summary>
        /// Type test only; unlike IsCutEdge it ignores layer and perforation.
        /// </summary>
        internal bool IsLineOrArc(SketchEntity e) => e is SketchLine or SketchArc;

        internal bool IsLineOrArc2(SketchEntity e) => e is SketchLine or SketchArc;

        internal Guid ArcId(SketchArc a) => a.Id;

        /// <summary>
        /// Area in square millimetres, read from the part's geometry.
        /// </summary>
        internal double PartArea(ImportedPart p) => p.Geometry.AreaMm2;

        /// <summary>
        /// The &amp;&amp; binds only to the SketchCircle pattern result as a whole, so all three
        /// types are excluded when they sit on the construction layer.
        /// </summary>
        internal bool IsProfileCurve(SketchEntity e) =>
            e is SketchLine or SketchArc or SketchCircle && e.Layer != SketchLayer.Construction;

        /// <summary>
        /// Breaks an entity into its curve segments through the Segments extension.
        /// </summary>
        internal IEnumerable<CurveSegment> SegmentsOf(SketchEntity e) => e.Segments();

        /// <summary>
        /// Yields exactly two points per segment, start then end, so a shared corner appears once
        /// from each touching segment.
        /// </summary>
        internal IEnumerable<Point2D> EndsOf(CurveSegment sg) => new[] { sg.Start, sg.End };

        internal IEnumerable<CurveSegment> SegmentsOf2(SketchEntity e) => e.Segments();

        internal IEnumerable<Point2D> EndsOf2(CurveSegment sg) => new[] { sg.Start, sg.End };

        internal double XOf(Point2D p) => p.X;

        internal double YOf(Point2D p) => p.Y;

        internal double XOf2(Point2D p) => p.X;

        internal double YOf2(Point2D p) => p.Y;

        internal double YOf3(Point2D p) => p.Y;

        internal double XOf3(Point2D p) => p.X;

        internal double XOf4(Point2D p) => p.X;

        /// <summary>
        /// Formats with at most two decimals and no trailing zeros in the current culture: 2.5
        /// gives "2.5" and 3.0 gives "3".
        /// </summary>
        internal string FormatValue(double v) => v.ToString("0.##", CultureInfo.CurrentCulture);
    }

    private sealed partial class ContentParts
    {
        /// <summary>
        /// Controls read by the handlers below; they and owner must be assigned before any handler
        /// runs, since each handler dereferences them without checks.
        /// </summary>
        public CheckBox gridBox;
        public WrapPanel views;
        public Button displayButton;
        public ToggleButton sketchButton;
        public ToggleButton dimButton;
        public ToggleButton fullButton;
        public Border viewHost;
        public Border panel;
        public ToggleButton panelToggle;
        public Border statusBar;
        public Border summaryBar;
        /// <summary>
        /// Back reference to the view whose fields and methods every handler drives.
        /// </summary>
        public Part3DView owner;

        internal void OnGridClick(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate box counts as off.
            _gridOn = gridBox.IsChecked == true;
            owner.UpdateGrid(true);
        }

        /// <summary>
        /// Adds one camera preset button to the views panel, with azimuth and elevation given in
        /// whatever units the preset's handler expects.
        /// </summary>
        internal void AddViewButton(string text, double az, double el)
        {
            // Each button gets its own ViewPreset object, so the click handler carries that
            // button's angles without needing a closure.
            var preset = new ViewPreset { parts = this, az = az, el = el };
            var button = new Button
            {
                Content = text,
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(0, 0, 3, 3),
                FontSize = 12,
            };
            button.Click += preset.OnClick;
            views.Children.Add(button);
        }

        /// <summary>
        /// Builds a fresh menu on every click, so the check marks always reflect the owner's
        /// current display, edge, grid and section state.
        /// </summary>
        internal void OnDisplayClick(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = displayButton, Placement = PlacementMode.Bottom };
            menu.Items.Add(MakeCheckItem(L.T("Stínované"), !owner._xray, owner.SetSolidDisplay));
            menu.Items.Add(MakeCheckItem(L.T("Rentgen (průhledné)"), owner._xray, owner.SetXrayDisplay));
            menu.Items.Add(new Separator());
            menu.Items.Add(MakeCheckItem(L.T("Zobrazit hrany"), owner._showEdges, owner.ToggleEdges));
            menu.Items.Add(MakeCheckItem(L.T("Mřížka"), _gridOn, owner.ToggleGrid));
            menu.Items.Add(new Separator());
            // Section values 0 to 3 mean off, X plane, Y plane and Z plane; exactly one of these
            // four items is checked.
            menu.Items.Add(MakeCheckItem(L.T("Řez: vypnuto"), owner._section == 0, owner.SelectSection0));
            menu.Items.Add(MakeCheckItem(L.T("Řez rovinou X (zleva / zprava)"), owner._section == 1, owner.SelectSection1));
            menu.Items.Add(MakeCheckItem(L.T("Řez rovinou Y (zepředu / zezadu)"), owner._section == 2, owner.SelectSection2));
            menu.Items.Add(MakeCheckItem(L.T("Řez rovinou Z (shora)"), owner._section == 3, owner.SelectSection3));
            menu.IsOpen = true;
        }

        internal void OnSketchClick(object sender, RoutedEventArgs e)
        {
            // Stores the toggle state on the owner before redrawing, because RedrawSketch reads
            // _showSketch.
            owner._showSketch = sketchButton.IsChecked == true;
            owner.RedrawSketch();
        }

        internal void OnDimsClick(object sender, RoutedEventArgs e)
        {
            owner._showDims = dimButton.IsChecked == true;
            owner.UpdateLabels();
        }

        internal void OnFullClick(object sender, RoutedEventArgs e)
        {
            // Only raises the event; the view itself does not resize here.
            owner.FullScreenChanged?.Invoke(fullButton.IsChecked == true);
        }

        /// <summary>
        /// Each branch handles one mode and returns; their order sets priority when several mode
        /// flags are set at once, e.g. offset mode wins over tape mode.
        /// </summary>
        internal void OnViewHostMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A middle double click fits everything in view, whatever mode is active.
            if (e.ChangedButton == MouseButton.Middle && e.ClickCount == 2)
            {
                owner.ZoomAll();
                e.Handled = true;
                return;
            }

            // Offset mode works on any face index from 0 up, provided the block under the cursor
            // is not locked.
            if (e.ChangedButton == MouseButton.Left && owner._offsetMode && owner._editor != null)
            {
                Point at = e.GetPosition(owner._view);
                int face = owner.FaceUnder(at);
                if (face >= 0 && !owner.BlockLocked(face))
                {
                    var offset = new OffsetState { parts = this };
                    if (face != owner._active)
                        owner.ActivateLayer(face);
                    // The sketch is captured before the first Apply so the offset can be
                    // recomputed from the same original when the value changes.
                    offset.before = owner._editor.Sketch;
                    // Only real geometry ids are offset; perforations and construction entities
                    // stay as they are.
                    offset.ids = offset.before.Entities
                        .Where(x => SketchRefs.IsGeometry(x) && !x.IsPerforation && x.Layer != SketchLayer.Construction)
                        .Select(x => x.Id)
                        .ToList();
                    // Starting offset is negative, i.e. inward: size 100 gives min(10, 5) = 5, so
                    // -5; size 400 caps at -10; size 10 gives Round(0.5) = 0, lifted to 1 by Max,
                    // so -1.
                    double start = -Math.Max(1, Math.Round(Math.Min(10, owner._size * 0.05)));
                    offset.Apply(start);
                    owner.ShowValuePill(at, L.T("odsazení"), start, offset.OnValue);
                    owner._status.Text = L.T("Odsazení: záporné číslo = dovnitř, kladné = ven (Enter). Vzniklý tvar jde vytáhnout.");
                    owner._status.Foreground = Brushes.DimGray;
                }
                // The click is consumed even when no usable face is under the cursor, so it never
                // falls through to orbiting.
                e.Handled = true;
                return;
            }

            if (e.ChangedButton == MouseButton.Left && owner._tapeMode && owner._editor != null)
            {
                Point at = e.GetPosition(owner._view);
                int face = owner.FaceUnder(at);
                if (face >= 0 && !owner.BlockLocked(face))
                {
                    // On face 0 of a bent plate the point is projected with a null plane instead
                    // of the face's top.
                    Point2D? hit = face == 0 && owner.BentPlate
                        ? owner.ScreenToPlane(at, null)
                        : owner.ScreenToPlane(at, owner.TopOf(face));
                    if (hit.HasValue)
                    {
                        if (face != owner._active)
                            owner.ActivateLayer(face);
                        // AddGuideLine returns an error message or null; on success it also yields
                        // the initial distance and a callback that rebuilds the line for a new
                        // distance.
                        string error = owner.AddGuideLine(hit.Value, out double distance, out Action<double> remake);
                        if (error != null)
                        {
                            owner._status.Text = error;
                            owner._status.Foreground = new SolidColorBrush(Color.FromRgb(192, 43, 43));
                        }
                        else
                        {
                            owner.ShowValuePill(at, L.T("vzdálenost"), distance, v => remake(v));
                            owner._status.Text = L.T("Vodicí čára: vzdálenost od hrany (Enter, záporná = na druhou stranu). Kreslení se na ni přichytává; smaže se jako čára.");
                            owner._status.Foreground = Brushes.DimGray;
                        }
                    }
                }
                e.Handled = true;
                return;
            }

            // Split takes two clicks: the first stores the layer and point in _splitFirst, the
            // second finishes the cut.
            if (e.ChangedButton == MouseButton.Left && owner._splitMode && owner._editor != null)
            {
                Point at = e.GetPosition(owner._view);
                if (!owner._splitFirst.HasValue)
                {
                    int face = owner.FaceUnder(at);
                    // Face 0 is excluded, so only layers above it can be split.
                    if (face > 0 && !owner.BlockLocked(face))
                    {
                        Point2D? first = owner.ScreenToPlane(at, owner.TopOf(face));
                        if (first.HasValue)
                        {
                            owner._splitFirst = (face, first.Value);
                            owner._status.Text = L.T("Klikněte na druhý bod čáry řezu (Shift = vodorovně / svisle).");
                            owner._status.Foreground = Brushes.DimGray;
                        }
                    }
                }
                else
                {
                    // The second point is projected onto the same layer top as the first, even if
                    // the cursor is now over another face.
                    Point2D? second = owner.ScreenToPlane(at, owner.TopOf(owner._splitFirst.Value.Item1));
                    if (second.HasValue)
                    {
                        Point2D end = second.Value;
                        (int layerIndex, Point2D start) = owner._splitFirst.Value;
                        // Shift snaps to the dominant axis: start (0,0) and end (10,3) give end
                        // (10,0), since 10 >= 3.
                        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                        {
                            end = Math.Abs(end.X - start.X) >= Math.Abs(end.Y - start.Y)
                                ? new Point2D(end.X, start.Y)
                                : new Point2D(start.X, end.Y);
                        }
                        // Cleared before splitting, so a failed split also restarts at the first
                        // point.
                        owner._splitFirst = null;
                        string error = owner.SplitBody(layerIndex, start, end);
                        owner._status.Text = error ?? L.T("Těleso je rozdělené na dvě.");
                        owner._status.Foreground = error == null
                            ? Brushes.DimGray
                            : new SolidColorBrush(Color.FromRgb(192, 43, 43));
                    }
                }
                e.Handled = true;
                return;
            }

            if (e.ChangedButton == MouseButton.Left && owner._measureMode)
            {
                Vector3? picked = owner.PickSurface(e.GetPosition(owner._view));
                if (picked.HasValue)
                {
                    // A leftover pair is cleared first, so a new pick always starts a fresh
                    // measurement.
                    if (owner._measure.Count >= 2)
                    {
                        owner._measure.Clear();
                        owner._measureFlat.Clear();
                    }
                    owner._measure.Add(picked.Value);
                    // A flat-plate corner is recorded next to each 3D point, keeping both lists
                    // the same length for the dimension call.
                    owner._measureFlat.Add(owner.BentPlateCornerUnder(e.GetPosition(owner._view)));
                    if (owner._measure.Count == 2)
                    {
                        // The second pick creates the dimension from both points, placing it
                        // relative to the current cursor position.
                        owner.AddTwoPointDimension(owner._measure[0], owner._measure[1], e.GetPosition(owner._view),
                            owner._measureFlat[0], owner._measureFlat[1]);
                        owner._measure.Clear();
                        owner._measureFlat.Clear();
                    }
                    owner.UpdateLabels();
                }
                e.Handled = true;
                return;
            }

            if (e.ChangedButton == MouseButton.Left && owner._edgeMode != 0 && owner._editor != null)
            {
                Point at = e.GetPosition(owner._view);
                // If no edge cut is applied at the cursor, the click instead looks for a top edge
                // near it.
                if (!owner.ApplyEdgeCut(at, (Keyboard.Modifiers & ModifierKeys.Shift) != 0))
                    owner.FindTopEdgeNear(at);
                e.Handled = true;
                return;
            }

            if (e.ChangedButton == MouseButton.Left && owner._shellMode && owner._editor != null)
            {
                Point at = e.GetPosition(owner._view);
                int face = owner.FaceUnder(at);
                // Shell walls apply only to solid layers, which sit at _solids[face - 1], so face
                // 0 is excluded.
                if (face > 0 && !owner.BlockLocked(face))
                {
                    if (face != owner._active)
                        owner.ActivateLayer(face);
                    SolidLayer layer = owner._solids[owner._active - 1];
                    // A layer with no shell wall yet starts at 2, so the first click already
                    // produces a visible shell.
                    if (layer.ShellWall <= 0)
                        layer.ShellWall = 2;
                    owner.RebuildSolids();
                    owner.RefreshLayerPanel();
                    owner.ShowValuePill(at, L.T("stěna"), layer.ShellWall, v =>
                    {
                        // Negative input is clamped to 0, and every new value rebuilds the solids
                        // and refreshes the layer panel.
                        layer.ShellWall = Math.Max(0, v);
                        owner.RebuildSolids();
                        owner.RefreshLayerPanel();
                    });
                }
                e.Handled = true;
                return;
            }

            // In face-picking mode the nearest candidate under the cursor wins: a planar body
            // face, then a wall, then a plain face, compared by their last tuple item (faceT for
            // faces).
            if (e.ChangedButton == MouseButton.Left && owner.Facing)
            {
                Point at = e.GetPosition(owner._view);
                int face = owner.FaceUnderT(at, out double faceT);
                var wall = owner.WallAnyUnder(at, false);
                var round = owner.RoundWallTangentUnder(at);
                // A round wall's tangent hit replaces the straight wall hit only when its depth is
                // smaller.
                if (round.HasValue && (!wall.HasValue || round.Value.Item3 < wall.Value.Item3))
                    wall = round;

                var plane = owner.PlaneFaceUnder(at);
                // The planar face is used only if it is nearer than both the face and the wall,
                // and only if adding the sketch succeeds; otherwise the checks below still run.
                if (plane.HasValue
                    && (face < 0 || plane.Value.Item4 < faceT)
                    && (!wall.HasValue || plane.Value.Item4 < wall.Value.Item3)
                    && owner.AddSketchOnPlaneBodyFace(plane.Value.Item1, plane.Value.Item2, plane.Value.Item3))
                {
                    // Each successful pick leaves face mode, unchecks its button, clears the hover
                    // highlight and reports the new tool.
                    owner._faceMode = false;
                    if (owner._faceButton != null)
                        owner._faceButton.IsChecked = false;
                    owner._hoverFace = -1;
                    owner.ToolChanged?.Invoke(owner.CurrentTool3D);
                    e.Handled = true;
                    return;
                }

                if (wall.HasValue && wall.Value.Item1 >= 1 && (face < 0 || wall.Value.Item3 < faceT))
                {
                    owner._faceMode = false;
                    if (owner._faceButton != null)
                        owner._faceButton.IsChecked = false;
                    owner._hoverFace = -1;
                    owner.AddWallLayer(wall.Value.Item1, wall.Value.Item2);
                    owner.ToolChanged?.Invoke(owner.CurrentTool3D);
                    e.Handled = true;
                    return;
                }

                if (face >= 0)
                {
                    owner._faceMode = false;
                    if (owner._faceButton != null)
                        owner._faceButton.IsChecked = false;
                    owner._hoverFace = -1;
                    owner.AddSolidLayer(face, false, true);
                    owner.ToolChanged?.Invoke(owner.CurrentTool3D);
                }
                e.Handled = true;
                return;
            }

            // Runs when a flat, visible, uncut, non-wall layer exists, and then falls through
            // without returning, so the handlers below still see the click.
            if (e.ChangedButton == MouseButton.Left && !owner.Drawing && owner._editor != null
                && owner._editor.Tool == SketchTool.Select && !owner._shellMode
                && owner._solids.Any(s => s != null && s.Height <= 0 && s.Wall == null && !s.Cut && !s.Hidden))
            {
                Point2D region = default;
                owner.OtherSketchRegionHit(e.GetPosition(owner._view), ref region);
            }

            // A hit on a height handle starts a height drag, and mouse capture keeps drag events
            // coming when the cursor leaves the view.
            if (e.ChangedButton == MouseButton.Left && !owner.Drawing && owner.HandleHit(e))
            {
                owner._dragLocked = false;
                owner._heightDrag = true;
                owner._hdZ0 = null;
                viewHost.CaptureMouse();
                e.Handled = true;
                return;
            }

            if (e.ChangedButton == MouseButton.Left && owner.Flanging)
            {
                owner.FlangeDown(e);
                e.Handled = true;
                return;
            }

            if (e.ChangedButton == MouseButton.Left && owner.Drawing)
            {
                owner.DrawClick(e);
                e.Handled = true;
                return;
            }

            // A double click in select mode first tries to repeat the last push or pull on the
            // clicked layer.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2 && !owner.Drawing && owner._editor != null
                && owner._editor.Tool == SketchTool.Select && !owner.Facing)
            {
                Point at = e.GetPosition(owner._view);
                if (owner._lastPushHeight != 0)
                {
                    int face = owner.FaceUnder(at);
                    if (face > 0)
                    {
                        SolidLayer layer = owner._solids[face - 1];
                        // Only plain, unlocked prism layers that have a profile take the repeated
                        // height.
                        if (layer != null && layer.HasProfile && layer.Wall == null && !layer.Locked && !NotPrism(layer))
                        {
                            owner._heightDrag = false;
                            viewHost.ReleaseMouseCapture();
                            if (face != owner._active)
                                owner.ActivateLayer(face);
                            // The sign picks the direction: a last height of -5 makes a cut 5
                            // deep, while +5 extrudes 5.
                            layer.Cut = owner._lastPushHeight < 0;
                            layer.Height = Math.Abs(owner._lastPushHeight);
                            owner.Restack();
                            // A cut starting at base 0 also rebuilds from the sketch before the
                            // solids are rebuilt.
                            if (layer.Cut && layer.Base == 0)
                                owner.RebuildFromSketch();
                            owner.RebuildSolids();
                            owner.RefreshLayerPanel();
                            owner._status.Text = L.T("Zopakováno vytažení {0} mm.",
                                owner._lastPushHeight.ToString("0.##", CultureInfo.CurrentCulture));
                            owner._status.Foreground = Brushes.DimGray;
                            e.Handled = true;
                            return;
                        }
                    }
                }

                int hitFace = owner.FaceUnderT(at, out double hitT);
                var wall = owner.WallAnyUnder(at, false);
                var round = owner.RoundWallTangentUnder(at);
                if (round.HasValue && (!wall.HasValue || round.Value.Item3 < wall.Value.Item3))
                    wall = round;
                // If no push was repeated, a double click on a wall nearer than the face adds a
                // wall layer and asks for the 2D editor.
                if (wall.HasValue && wall.Value.Item1 >= 1 && (hitFace < 0 || wall.Value.Item3 < hitT))
                {
                    owner._gesture = Gesture.None;
                    owner.AddWallLayer(wall.Value.Item1, wall.Value.Item2);
                    owner.OpenIn2DRequested?.Invoke();
                    e.Handled = true;
                    return;
                }
            }

            if (e.ChangedButton == MouseButton.Left && owner._editor != null && owner._editor.Tool == SketchTool.Select
                && !owner.Facing && owner.GestureDown(e))
            {
                e.Handled = true;
                return;
            }

            // While drawing, a right click clears the air chain and passes the click on to the
            // editor.
            if (e.ChangedButton == MouseButton.Right && owner.Drawing)
            {
                owner.ClearAirChain();
                owner._editor.RightClick();
                owner.RedrawSketch();
                e.Handled = true;
                return;
            }

            if (e.ChangedButton == MouseButton.Right && !owner.Drawing && owner._editor != null)
            {
                Point at = e.GetPosition(owner._view);
                // The mesh body hit is tried first, falling back to the face index when it gives 0
                // or less.
                int body = owner.MeshBodyUnder(at, out _);
                if (body <= 0)
                    body = owner.FaceUnder(at);
                // The body is selected only when nothing else is selected; the context menu is
                // requested either way.
                if (body > 0 && owner._bodySel.Count == 0 && owner._editor.Selection.Count == 0)
                {
                    if (body != owner._active)
                        owner.ActivateLayer(body);
                    owner._bodySelected = true;
                    owner.RedrawSketch();
                    owner.UpdatePrompt();
                }
                owner.ContextMenuRequested?.Invoke();
                e.Handled = true;
                return;
            }

            bool windowStarted = false;
            // Alt starts a selection window anchored on the sketch plane; without Alt the anchor
            // below is stored in screen coordinates.
            if (e.ChangedButton == MouseButton.Left && owner._editor != null && owner._editor.Tool == SketchTool.Select
                && !owner.Facing && (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
            {
                Point2D? start = owner.ScreenToPlane(e.GetPosition(owner._view), null);
                if (start.HasValue)
                {
                    owner._winStart = start;
                    owner._winMoved = false;
                    windowStarted = true;
                }
            }

            if (!windowStarted && e.ChangedButton == MouseButton.Left && owner._editor != null
                && owner._editor.Tool == SketchTool.Select && !owner.Facing && !owner.Flanging
                && owner._edgeMode == 0 && !owner._shellMode)
            {
                owner._winScreenStart = e.GetPosition(owner._view);
                owner._winMoved = false;
            }

            // Left and middle buttons record the drag origin and capture the mouse; only the left
            // button marks the drag as an orbit.
            if (e.ChangedButton == MouseButton.Left || e.ChangedButton == MouseButton.Middle)
            {
                owner._drag = e.GetPosition(viewHost);
                owner._downAt = owner._drag;
                owner._downOrbit = e.ChangedButton == MouseButton.Left;
                viewHost.CaptureMouse();
            }
        }
    }
}
