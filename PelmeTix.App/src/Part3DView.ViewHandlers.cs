/*
 * Routes mouse input for a 3D part view and holds the small handler objects that its toolbar,
 * layer panel and view cube wire to UI events. Mouse-up and mouse-move each check the active
 * interaction in a fixed priority order: gesture, height drag, flange drag, hover modes, window
 * selection (screen space for bodies, or sketch plane for entities), orbit, then edge, shell or
 * drawing hover. All state is shared through fields on the owning Part3DView. Handlers change
 * those fields and then call its rebuild, refresh or redraw methods, so a rebuild always follows
 * the data change it depends on. The helper classes carry values captured when a command starts,
 * such as a sketch snapshot, a transform or a wall frame, so that later callbacks can re-run the
 * operation from the same starting point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;
using Point2D = PelmeTix.Geometry.Point2D;
using Point3D = System.Windows.Media.Media3D.Point3D;

namespace PelmeTix.App
{
    public sealed partial class Part3DView : UserControl
    {
        private sealed partial class ViewHandlers
        {
            /// <summary>
            /// The branches are tested in order, and each one releases mouse capture and returns,
            /// so only one interaction ends per button release. Gesture and flange ends need the
            /// left button, but a height drag ends on any button.
            /// </summary>
            internal void OnViewMouseUp(object sender, MouseButtonEventArgs e)
            {
                if (owner._gesture != default && e.ChangedButton == MouseButton.Left)
                {
                    owner.GestureUp(e);
                    viewHost.ReleaseMouseCapture();
                    return;
                }
                // Ending a height drag clears the on-screen pill overlays and the typed value
                // buffer _vcb. The extrude tool ends only when the drag was not locked. _active is
                // one-based into _solids, and 0 means no solid layer is active.
                if (owner._heightDrag)
                {
                    owner._heightDrag = false;
                    viewHost.ReleaseMouseCapture();
                    owner._pillLayer.Children.Clear();
                    owner._vcb = "";
                    if (!owner._dragLocked)
                        owner.EndExtrudeTool();
                    if (owner._active > 0)
                    {
                        var pushed = owner._solids[owner._active - 1];
                        // Only non-wall layers with a positive height update _lastPushHeight, and
                        // cuts store it negated. For example, a cut layer of height 5 stores -5,
                        // and a plain layer of height 5 stores 5.
                        if (pushed != null && pushed.Wall is null && pushed.Height > 0)
                            owner._lastPushHeight = pushed.Cut ? -pushed.Height : pushed.Height;
                    }
                    owner.RefreshLayerPanel();
                    if (owner._active > 0)
                    {
                        var layer = owner._solids[owner._active - 1];
                        // A cut layer at base 0 also needs the sketch-derived geometry rebuilt,
                        // and that happens before RebuildSolids runs.
                        if (layer != null && layer.Cut && layer.Base == 0)
                            owner.RebuildFromSketch();
                    }
                    owner.RebuildSolids();
                    return;
                }
                if (owner._flangeEdge is not null && e.ChangedButton == MouseButton.Left)
                {
                    owner.FlangeUp(e);
                    viewHost.ReleaseMouseCapture();
                    return;
                }
                if (e.ChangedButton is MouseButton.Left or MouseButton.Middle)
                {
                    viewHost.ReleaseMouseCapture();
                    // Ends a screen-space body window. If the pointer moved, bodies inside the
                    // rectangle are selected, and Ctrl or Shift makes the selection additive. A
                    // plain click on empty space clears the body selection instead.
                    if (owner._winScreenStart is { } screenStart)
                    {
                        owner._winScreenStart = null;
                        owner._winRect.Visibility = Visibility.Collapsed;
                        if (owner._winMoved)
                        {
                            owner._winMoved = false;
                            owner.SelectBodiesInWindow(screenStart, e.GetPosition(owner._view),
                                (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0);
                            return;
                        }
                        if (owner._bodySel.Count > 0)
                        {
                            owner._bodySel.Clear();
                            owner.RedrawSketch();
                        }
                    }
                    // The sketch-plane window is committed only if the pointer moved. The method
                    // returns only in that case, so a click that did not move can still fall
                    // through to the pick below.
                    if (owner._winStart.HasValue)
                    {
                        bool additive = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
                        if (owner._winMoved)
                        {
                            owner._editor.FinishSelectionWindow(additive);
                            owner.RedrawSketch();
                        }
                        owner._winStart = null;
                        if (owner._winMoved)
                        {
                            owner._winMoved = false;
                            return;
                        }
                    }
                    if (e.ChangedButton == MouseButton.Left && owner._downOrbit && owner._editor is not null && owner._editor.Tool == default)
                    {
                        // A click counts only if the pointer moved less than 4 pixels from the
                        // press point. For example, a drift of (3, 2) has a length of about 3.6,
                        // which still picks, while (3, 3) at about 4.2 does not.
                        if ((e.GetPosition(viewHost) - owner._downAt).Length < 4)
                            owner.PickClick(e);
                    }
                }
            }

            /// <summary>
            /// Active drags come first. A locked gesture or height drag ignores movement but still
            /// returns, so none of the hover or orbit branches below run during it.
            /// </summary>
            internal void OnViewMouseMove(object sender, MouseEventArgs e)
            {
                if (owner._gesture != default)
                {
                    if (!owner._dragLocked)
                        owner.GestureMove(e);
                    return;
                }
                if (owner._heightDrag)
                {
                    if (!owner._dragLocked)
                        owner.HeightDrag(e);
                    return;
                }
                if (owner._flangeEdge is not null)
                {
                    owner.FlangeMove(e);
                    return;
                }
                // Face-picking mode looks up the face under the cursor and redraws on every move,
                // with no change check.
                if (owner.Facing)
                {
                    owner._hoverFace = owner.FaceUnder(e.GetPosition(owner._view));
                    owner.RedrawLive();
                    return;
                }
                if (owner.Flanging)
                {
                    owner.FlangeHover(e);
                    return;
                }
                // Draws the body selection rectangle once the pointer has moved at least 4 pixels
                // from the press point. Dragging leftward (crossing) gives a dashed green outline,
                // and dragging rightward gives a solid blue one. For example, a start of (100, 50)
                // and a cursor at (60, 80) gives a crossing rectangle at left 60, top 50, width
                // 40, height 30.
                if (viewHost.IsMouseCaptured && owner._winScreenStart is { } screenStart)
                {
                    var at = e.GetPosition(owner._view);
                    if (!owner._winMoved && (e.GetPosition(viewHost) - owner._downAt).Length >= 4)
                        owner._winMoved = true;
                    if (owner._winMoved)
                    {
                        bool crossing = at.X < screenStart.X;
                        owner._winRect.Stroke = crossing
                            ? new SolidColorBrush(Color.FromRgb(30, 158, 60))
                            : new SolidColorBrush(Color.FromRgb(31, 111, 208));
                        owner._winRect.Fill = crossing
                            ? new SolidColorBrush(Color.FromArgb(30, 30, 158, 60))
                            : new SolidColorBrush(Color.FromArgb(30, 31, 111, 208));
                        owner._winRect.StrokeDashArray = crossing ? new DoubleCollection { 4, 3 } : null;
                        Canvas.SetLeft(owner._winRect, Math.Min(at.X, screenStart.X));
                        Canvas.SetTop(owner._winRect, Math.Min(at.Y, screenStart.Y));
                        owner._winRect.Width = Math.Abs(at.X - screenStart.X);
                        owner._winRect.Height = Math.Abs(at.Y - screenStart.Y);
                        owner._winRect.Visibility = Visibility.Visible;
                    }
                    return;
                }
                // The sketch-plane window projects the cursor onto the plane. The editor's window
                // is updated only when that projection succeeds, so a miss keeps the last
                // rectangle.
                if (viewHost.IsMouseCaptured && owner._winStart is { } planeStart)
                {
                    var at = e.GetPosition(viewHost);
                    if (!owner._winMoved && (at - owner._downAt).Length >= 4)
                        owner._winMoved = true;
                    if (owner._winMoved && owner.ScreenToPlane(e.GetPosition(owner._view), null) is { } planeEnd)
                    {
                        owner._editor.UpdateSelectionWindow(planeStart, planeEnd);
                        owner.RedrawLive();
                    }
                    return;
                }
                // A captured drag with no window active orbits the camera at half a unit per
                // pixel. Elevation is clamped to [-89, 89], and _drag moves to the cursor each
                // time so that every delta is incremental.
                if (viewHost.IsMouseCaptured)
                {
                    var at = e.GetPosition(viewHost);
                    owner._azimuth -= (at.X - owner._drag.X) * 0.5;
                    owner._elevation = Math.Clamp(owner._elevation + (at.Y - owner._drag.Y) * 0.5, -89, 89);
                    owner._drag = at;
                    owner.UpdateCamera();
                    return;
                }
                if (owner._edgeMode != 0)
                {
                    var hit = owner.EdgeUnder(e.GetPosition(owner._view));
                    var world = hit.HasValue ? owner._lastEdgeWorld : null;
                    var current = owner._hoverEdgeWorld;
                    bool changed;
                    // Edge hover redraws only when the hovered edge changes. Two edges count as
                    // the same if their world polylines have the same point count and the same
                    // first and last points. world is null when no edge is under the cursor.
                    if ((world == null) != (current == null))
                        changed = true;
                    else if (world != null && current != null)
                        changed = world.Length != current.Length || world[0] != current[0] || world[^1] != current[^1];
                    else
                        changed = false;
                    if (changed)
                    {
                        owner._hoverCut = hit;
                        owner._hoverEdgeWorld = world;
                        owner.RedrawLive();
                    }
                }
                else if (owner._shellMode)
                {
                    int face = owner.FaceUnder(e.GetPosition(owner._view));
                    if (face != owner._hoverFace)
                    {
                        // Non-positive face results are stored as -1, and a redraw happens only
                        // when the value differs from the current hover face.
                        owner._hoverFace = face > 0 ? face : -1;
                        owner.RedrawLive();
                    }
                }
                else if (owner.Drawing)
                {
                    owner.Hover(e);
                }
            }

            internal void OnPanelToggle(object sender, RoutedEventArgs e)
            {
                // An unchecked or indeterminate toggle hides the panel.
                panel.Visibility = panelToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }

            internal void UpdateStatusBar()
            {
                // The status bar is collapsed whenever the status text is null, empty or
                // whitespace.
                statusBar.Visibility = string.IsNullOrWhiteSpace(owner._status.Text) ? Visibility.Collapsed : Visibility.Visible;
            }

            internal void OnStatusChanged(object sender, EventArgs e)
            {
                UpdateStatusBar();
            }

            internal void UpdateSummaryMargin()
            {
                // Keeps the summary bar above the status bar. For example, a visible status bar 24
                // high gives a bottom margin of 38, and a hidden one gives 10. The size and
                // visibility handlers below both recompute this margin.
                summaryBar.Margin = new Thickness(0, 0, 0,
                    statusBar.Visibility == Visibility.Visible ? statusBar.ActualHeight + 14 : 10);
            }

            internal void OnStatusBarSizeChanged(object sender, SizeChangedEventArgs e)
            {
                UpdateSummaryMargin();
            }

            internal void OnStatusBarVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
            {
                UpdateSummaryMargin();
            }
        }

        /// <summary>
        /// Mirrors the ortho checkbox into the editor. An indeterminate state counts as off.
        /// </summary>
        private sealed class OrthoHandler
        {
            public CheckBox orthoBox;
            public ViewHandlers scope;

            internal void OnOrthoClick(object sender, RoutedEventArgs e)
            {
                scope.owner._editor.Ortho = orthoBox.IsChecked == true;
            }
        }

        /// <summary>
        /// Holds one preset camera direction for a view button. A click sets azimuth and elevation
        /// and then calls ZoomAll.
        /// </summary>
        private sealed class ViewPresetHandler
        {
            public double az;
            public double el;
            public ViewHandlers scope;

            internal void OnPresetClick(object sender, RoutedEventArgs e)
            {
                scope.owner._azimuth = az;
                scope.owner._elevation = el;
                scope.owner.ZoomAll();
            }
        }

        private sealed class TransparencyHandler
        {
            public TextBlock tpValue;
            public Slider tpSlider;
            public ViewHandlers scope;

            /// <summary>
            /// The slider value is a percentage that is stored as a fraction. For example, 35
            /// becomes 0.35 and is shown as "35 %".
            /// </summary>
            internal void OnTransparencyChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                scope.owner._transparency = e.NewValue / 100;
                tpValue.Text = $"{e.NewValue:0} %";
                scope.owner.ApplyTransparency();
            }

            internal void OnTransparencyReset(object sender, MouseButtonEventArgs e)
            {
                // Setting the slider to 0 raises its value-changed event when the value actually
                // changes, and that event updates the stored fraction and the label.
                tpSlider.Value = 0;
            }
        }

        /// <summary>
        /// Keeps the sketch as it was before the offset, plus the ids of the entities being offset,
        /// so the offset can be redone with another distance.
        /// </summary>
        private sealed class OffsetHandler
        {
            public Sketch before;
            public List<Guid> ids;
            public ViewHandlers scope;

            internal void ApplyOffset(double distance)
            {
                var owner = scope.owner;
                // On success, the method applies the new sketch and notifies listeners. It then
                // rebuilds from the sketch when no solid layer is active (_active 0), or rebuilds
                // the solids otherwise. On failure with a message, the message is shown in red in
                // the status bar.
                var offset = SketchAdvanced.Offset(before, ids, distance, out string error, out _);
                if (offset is not null)
                {
                    owner._editor.Apply(offset);
                    owner._sketchChanged?.Invoke();
                    if (owner._active == 0)
                        owner.RebuildFromSketch();
                    else
                        owner.RebuildSolids();
                    owner.RedrawSketch();
                    return;
                }
                if (error != null)
                {
                    owner._status.Text = error;
                    owner._status.Foreground = new SolidColorBrush(Color.FromRgb(192, 43, 43));
                }
            }

            internal void Remake(double value)
            {
                // Each retry first reloads the stored snapshot, so offsets do not stack on earlier
                // attempts. Distances within 1e-6 of zero are ignored and leave the current sketch
                // unchanged.
                if (Math.Abs(value) > 1e-06)
                {
                    scope.owner._editor.Load(before);
                    ApplyOffset(value);
                }
            }
        }

        /// <summary>
        /// Wraps a remake delegate in an instance method.
        /// </summary>
        private sealed class RemakeHandler
        {
            public Action<double> remake;

            internal void Invoke(double value)
            {
                remake(value);
            }
        }

        private sealed class TopRoundHandler
        {
            public SolidLayer layer;
            public ViewHandlers scope;

            internal void SetTopRound(double value)
            {
                // Clamps the top rounding to the range [0, Height - 0.01]. For example, with
                // height 5, a request of 7 becomes 4.99 and a request of -1 becomes 0.
                layer.TopRound = Math.Max(0, Math.Min(value, layer.Height - 0.01));
                scope.owner.RebuildSolids();
                scope.owner.RefreshLayerPanel();
            }
        }

        private sealed class ShellWallHandler
        {
            public SolidLayer layer;
            public ViewHandlers scope;

            internal void SetShellWall(double value)
            {
                // A negative shell wall thickness is raised to 0.
                layer.ShellWall = Math.Max(0, value);
                scope.owner.RebuildSolids();
                scope.owner.RefreshLayerPanel();
            }
        }

        private sealed class SketchCollector
        {
            public Part3DView owner;
            public List<SketchEntity> all;
            public List<SketchConstraint> constraints;

            internal bool IsSelected(SketchLine line)
            {
                return owner._editor.Selection.Contains(line.Id);
            }

            /// <summary>
            /// The first sketch to claim an entity id keeps it in the owner's _owner map (entity id
            /// to sketch index), and later duplicates of that id are skipped. Constraints are
            /// appended without any such check.
            /// </summary>
            internal void Collect(Sketch sketch, int index)
            {
                foreach (SketchEntity entity in sketch.Entities)
                {
                    if (!owner._owner.ContainsKey(entity.Id))
                    {
                        owner._owner[entity.Id] = index;
                        all.Add(entity);
                    }
                }
                constraints.AddRange(sketch.Constraints);
            }
        }

        /// <summary>
        /// Scales a point about center by factor, rotates it about center using the precomputed
        /// cosA and sinA, and then translates it by offset. angle is passed along to
        /// SketchOps.Transform along with factor.
        /// </summary>
        private sealed class SketchTransform
        {
            public Point2D center;
            public double factor;
            public double cosA;
            public double sinA;
            public Point2D offset;
            public double angle;

            internal Point2D Map(Point2D p)
            {
                // For example, with center (0, 0), factor 2, cosA 0, sinA 1 and offset (1, 0), the
                // point (1, 0) maps to d = (2, 0), then rotates to (0, 2), then ends at (1, 2).
                var d = (p - center) * factor;
                return new Point2D(center.X + d.X * cosA - d.Y * sinA, center.Y + d.X * sinA + d.Y * cosA) + offset;
            }

            internal SketchEntity TransformEntity(SketchEntity entity)
            {
                return SketchOps.Transform(entity, Map, factor, angle, false);
            }

            internal EdgeCut TransformCut(EdgeCut cut)
            {
                // Cuts keep all their other properties. Only each path point is mapped.
                return cut with { Path = cut.Path.Select(Map).ToList() };
            }
        }

        /// <summary>
        /// Expresses points relative to a wall: distance along Dir from A, and depth along Inward.
        /// sign flips which side of the wall depth goes to.
        /// </summary>
        private sealed class WallFrame
        {
            public WallRef wall;
            public double sign;

            internal double DistanceInward(Point2D p)
            {
                // This is the dot product of (p - A) with Inward, which is the projection of p
                // onto the inward direction, measured from A.
                return (p.X - wall.A.X) * wall.Inward.X + (p.Y - wall.A.Y) * wall.Inward.Y;
            }

            internal Point2D PointAt(double along, double depth)
            {
                // For example, with A (0, 0), Dir (1, 0), Inward (0, 1) and sign -1, along 3 and
                // depth 2 give (3, -2).
                return new Point2D(
                    wall.A.X + wall.Dir.X * along + wall.Inward.X * depth * sign,
                    wall.A.Y + wall.Dir.Y * along + wall.Inward.Y * depth * sign);
            }
        }

        private sealed class LayerSketchSplitter
        {
            public Part3DView owner;
            public Dictionary<int, List<SketchEntity>> lists;
            public Dictionary<int, List<SketchConstraint>> cons;

            internal bool IsWallGuide(SketchEntity entity)
            {
                return owner._wallGuide.Contains(entity.Id);
            }

            /// <summary>
            /// An index with no collected entities or constraints still yields a sketch, built from
            /// empty lists.
            /// </summary>
            internal Sketch BuildSketch(int index)
            {
                return Sketch.Empty
                    .AddRange(lists.GetValueOrDefault(index) ?? new List<SketchEntity>())
                    .AddConstraints(cons.GetValueOrDefault(index) ?? new List<SketchConstraint>());
            }
        }

        private sealed class ViewCubeHandler
        {
            public Model3DGroup group;
            public Part3DView owner;
            public Viewport3D view;

            /// <summary>
            /// Builds one view-cube face as a quad from corners given in order bl, br, tr, tl. The
            /// quad is two triangles, 0-1-2 and 0-2-3. Texture v runs downward, so bl maps to (0,
            /// 1), and the 96 by 96 label image appears upright.
            /// </summary>
            internal void AddCubeFace(string text, double az, double el,
                (double X, double Y, double Z) bl, (double X, double Y, double Z) br,
                (double X, double Y, double Z) tr, (double X, double Y, double Z) tl)
            {
                var mesh = new MeshGeometry3D();
                foreach (var corner in new[] { bl, br, tr, tl })
                    mesh.Positions.Add(new Point3D(corner.X, corner.Y, corner.Z));
                mesh.TextureCoordinates.Add(new Point(0, 1));
                mesh.TextureCoordinates.Add(new Point(1, 1));
                mesh.TextureCoordinates.Add(new Point(1, 0));
                mesh.TextureCoordinates.Add(new Point(0, 0));
                foreach (int index in new[] { 0, 1, 2, 0, 2, 3 })
                    mesh.TriangleIndices.Add(index);
                var label = new Border
                {
                    Width = 96,
                    Height = 96,
                    Background = new SolidColorBrush(Color.FromRgb(230, 234, 242)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(138, 148, 168)),
                    BorderThickness = new Thickness(3),
                    Child = new TextBlock
                    {
                        Text = text,
                        FontSize = 17,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(Color.FromRgb(31, 42, 68)),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                var face = new GeometryModel3D(mesh, new DiffuseMaterial(new VisualBrush(label)));
                group.Children.Add(face);
                // Each face model is registered with its camera angles so that a click on it can
                // be resolved to an orientation.
                owner._cubeFaces[face] = (az, el);
            }

            /// <summary>
            /// A press on the cube captures the mouse and marks the event handled, so the main
            /// view's handlers do not also react to it.
            /// </summary>
            internal void OnCubeDown(object sender, MouseButtonEventArgs e)
            {
                owner._cubeDown = e.GetPosition(view);
                owner._cubeDrag = true;
                owner._cubeMoved = false;
                view.CaptureMouse();
                e.Handled = true;
            }

            internal void OnCubeMove(object sender, MouseEventArgs e)
            {
                if (!owner._cubeDrag)
                    return;
                var at = e.GetPosition(view);
                // Cube rotation starts only after 4 pixels of movement. It then turns at 0.7 per
                // pixel, which is faster than the main view's 0.5, and it re-anchors at each move.
                if (!owner._cubeMoved && (at - owner._cubeDown).Length < 4)
                    return;
                owner._cubeMoved = true;
                owner._azimuth -= (at.X - owner._cubeDown.X) * 0.7;
                owner._elevation = Math.Clamp(owner._elevation + (at.Y - owner._cubeDown.Y) * 0.7, -89, 89);
                owner._cubeDown = at;
                owner.UpdateCamera();
                e.Handled = true;
            }

            internal void OnCubeUp(object sender, MouseButtonEventArgs e)
            {
                if (!owner._cubeDrag)
                    return;
                owner._cubeDrag = false;
                view.ReleaseMouseCapture();
                // A release without movement counts as a click, and the camera snaps to the angles
                // of the face under the pointer, if one is hit.
                if (!owner._cubeMoved && owner.CubeFaceAt(view, e.GetPosition(view)) is { } orientation)
                {
                    owner._azimuth = orientation.Item1;
                    owner._elevation = orientation.Item2;
                    owner.UpdateCamera();
                }
                e.Handled = true;
            }
        }

        private sealed class CircleSampler
        {
            public SketchCircle circle;
            public SketchArc arc;

            /// <summary>
            /// Samples the circle at 48 even steps. For example, k 12 is at angle π/2, and k 48
            /// wraps back to the same point as k 0.
            /// </summary>
            internal Point2D CirclePoint(int k)
            {
                return new Point2D(
                    circle.Center.X + circle.Radius * Math.Cos(2 * Math.PI * k / 48),
                    circle.Center.Y + circle.Radius * Math.Sin(2 * Math.PI * k / 48));
            }
        }

        private sealed class ArcSampler
        {
            public int n;
            public CircleSampler outer;

            /// <summary>
            /// Gives n + 1 points for k from 0 to n, running from StartAngle to StartAngle +
            /// SweepAngle. For example, n 4 over a sweep of π gives steps of π/4.
            /// </summary>
            internal Point2D ArcPoint(int k)
            {
                var arc = outer.arc;
                return new Point2D(
                    arc.Center.X + arc.Radius * Math.Cos(arc.StartAngle + arc.SweepAngle * k / n),
                    arc.Center.Y + arc.Radius * Math.Sin(arc.StartAngle + arc.SweepAngle * k / n));
            }
        }

        private sealed class CornerHandler
        {
            public Point2D corner;
            public bool chamfer;
            public Sketch before;
            public Part3DView owner;

            internal bool IsCorner(Point2D p)
            {
                // Two points count as the same corner within 1e-6.
                return (p - corner).Length < 1e-06;
            }

            /// <summary>
            /// The operation always runs on the stored snapshot, so repeated values replace one
            /// another instead of compounding. A failure with a message is shown in red in the
            /// status bar, and null is returned.
            /// </summary>
            internal Sketch Build(double value)
            {
                string error;
                var result = chamfer
                    ? SketchOps.Chamfer(before, corner, value, 0.5, out error, null)
                    : SketchOps.Fillet(before, corner, value, 0.5, out error, null);
                if (result is null && error != null)
                {
                    owner._status.Text = error;
                    owner._status.Foreground = new SolidColorBrush(Color.FromRgb(192, 43, 43));
                }
                return result;
            }

            internal void Apply(double value)
            {
                // The geometry is built with a size of at least 0.1, while the editor's remembered
                // chamfer size or fillet radius is set to the value as it was passed in.
                var result = Build(Math.Max(0.1, value));
                if (result is null)
                    return;
                owner._editor.Apply(result);
                if (chamfer)
                    owner._editor.ChamferSize = value;
                else
                    owner._editor.FilletRadius = value;
                owner._sketchChanged?.Invoke();
                owner.RebuildSolids();
                owner.RefreshLayerPanel();
            }
        }

        /// <summary>
        /// Translates cut paths and points by a fixed delta, leaving the other cut properties as
        /// they were.
        /// </summary>
        private sealed class CutMover
        {
            public Point2D delta;

            internal EdgeCut MoveCut(EdgeCut cut)
            {
                return cut with { Path = cut.Path.Select(Shift).ToList() };
            }

            internal Point2D Shift(Point2D point)
            {
                return point + delta;
            }
        }

        private sealed class GuideLineHandler
        {
            public Point2D nrm;
            public Point2D start;
            public Point2D dir;
            public double ext;
            public Point2D end;
            public Part3DView owner;
            public Sketch before;

            /// <summary>
            /// Adds a construction line parallel to start–end, extended by ext past both ends along
            /// dir, and shifted by nrm times distance. For example, start (0, 0), end (10, 0), dir
            /// (1, 0), ext 2, nrm (0, 1) and distance 3 give the line from (-2, 3) to (12, 3).
            /// </summary>
            internal void PlaceLine(double distance)
            {
                var shift = nrm * distance;
                var line = new SketchLine(start - dir * ext + shift, end + dir * ext + shift)
                {
                    Layer = SketchLayer.Construction
                };
                // The line is added to the snapshot, not to the current sketch, so each placement
                // replaces the previous guide line.
                owner._editor.Apply(before.AddRange(new SketchEntity[] { line }));
                owner._sketchChanged?.Invoke();
                owner.RedrawSketch();
            }

            internal void Remake(double value)
            {
                // Values within 1e-6 of zero are ignored. Other values reload the snapshot and
                // then place the line again.
                if (Math.Abs(value) > 1e-06)
                {
                    owner._editor.Load(before);
                    PlaceLine(value);
                }
            }
        }

        private sealed partial class LayerRow
        {
            /// <summary>
            /// index is the layer's position as used by ActivateLayer and RemoveLayer.
            /// </summary>
            public int index;
            public SolidLayer layer;
            public ToggleButton eye;
            public TextBox heightBox;
            public TextBox scaleBox;
            public ToggleButton lockBtn;
            public Part3DView owner;

            internal void OnSelect(object sender, RoutedEventArgs e)
            {
                // Clicking the row of the already active layer does nothing.
                if (owner._active != index)
                    owner.ActivateLayer(index);
            }

            internal void OnEyeClick(object sender, RoutedEventArgs e)
            {
                // An unchecked eye hides the layer. Hiding a cut layer at base 0 also changes the
                // sketch-derived geometry, so that geometry is rebuilt as well.
                layer.Hidden = eye.IsChecked != true;
                owner.RebuildSolids();
                if (layer.Cut && layer.Base == 0)
                    owner.RebuildFromSketch();
                owner.RefreshLayerPanel();
            }

            internal void CommitHeight()
            {
                // The parsed height goes through ParseNumber with the current height and 0.1.
                // Restack runs before the layer is rebuilt, and the panel is refreshed last.
                layer.Height = ParseNumber(heightBox.Text, layer.Height, 0.1);
                owner.Restack();
                owner.RebuildLayer(layer);
                owner.RefreshLayerPanel();
            }

            internal void CommitScale()
            {
                // The top scale is clamped to the range [0, 100]. Unlike a height commit, there is
                // no restack or panel refresh.
                layer.TopScale = Math.Clamp(ParseNumber(scaleBox.Text, layer.TopScale, 0), 0, 100);
                owner.RebuildLayer(layer);
            }

            internal void OnRemove(object sender, RoutedEventArgs e)
            {
                owner.RemoveLayer(index);
            }
        }
    }
}
