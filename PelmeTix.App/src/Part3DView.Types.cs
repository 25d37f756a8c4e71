/*
 * Nested helper types for the 3D part view, each holding a few fields (often an owner reference)
 * and exposing methods used as predicates, projections, hit-test callbacks or event handlers.
 * Sketch helpers test points against lines, arcs, rings and bend-line frames. The label editors
 * share one flow: a left mouse-down swaps a Border's child for a TextBox and focuses it later
 * through the dispatcher. Enter, Escape or focus loss then calls Commit, which checks and clears
 * owner._editingLabel, so any second Commit returns early. Commit then applies the parsed value or
 * rebuilds, and refreshes the labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.App;

public sealed partial class Part3DView : UserControl
{
    /// <summary>
    /// Solid shapes the view can create.
    /// </summary>
    public enum Primitive3D { Box, Cylinder, Cone, Frustum, Pyramid, Sphere, Torus }

    /// <summary>
    /// Interactive tools; None means no tool is active.
    /// </summary>
    public enum Tool3D { None, Extrude, MoveBody, Face, Flange, EdgeRound, EdgeChamfer, Shell, Hem, Measure, Split, Offset, Tape }

    /// <summary>
    /// Kind of pointer drag in progress, from moving points and bodies to orbiting or panning the
    /// camera.
    /// </summary>
    private enum Gesture { None, Move, Point, BodyMove, BodyScale, Orbit, Pan }

    // ---------------------------------------------------------------- sketch editor

    private sealed partial class EdgeLineStyler
    {
        /// <summary>
        /// The new segment takes the Layer and ColorLayer of edgeLine, so it keeps that line's
        /// styling.
        /// </summary>
        internal SketchLine StyledSegment(Point2D a, Point2D b)
        => new SketchLine(a, b) { Layer = edgeLine.Layer, ColorLayer = edgeLine.ColorLayer };
    }

    private sealed class EndpointMatch
    {
        public Point2D pt;
        /// <summary>
        /// Precondition: e is a line or an arc, because any other entity fails the cast to
        /// SketchArc; an endpoint within 1e-3 of pt counts as touching.
        /// </summary>
        internal bool TouchesEndpoint(SketchEntity e)
            => e is SketchLine L ? (L.A - pt).Length < 1e-3 || (L.B - pt).Length < 1e-3
                                 : (((SketchArc)e).Start - pt).Length < 1e-3 || (((SketchArc)e).End - pt).Length < 1e-3;
        /// <summary>
        /// Uses a looser tolerance of 0.05 than the endpoint test, measured as distance from pt to
        /// the line.
        /// </summary>
        internal bool LiesOnLine(SketchLine l) => DistanceToLine(l, pt) < 0.05;
    }

    private struct EntityList
    {
        public List<SketchEntity> list;
    }

    private sealed class UnusedFilter
    {
        public HashSet<Guid> used;
        public Func<SketchEntity, bool> test;
        /// <summary>
        /// True when the entity's Id is absent from used.
        /// </summary>
        internal bool IsUnused(SketchEntity x) => !used.Contains(x.Id);
    }

    private sealed class GripMarker
    {
        public bool bent;
        public Part3DView owner;

        /// <summary>
        /// Flat parts map the sketch point straight to (X, Y, z); bent parts delegate to
        /// owner.LiftPoint so the grip follows the folded surface.
        /// </summary>
        internal Vector3 Place(Point2D p, double z)
            => !bent ? new Vector3((float)p.X, (float)p.Y, (float)z) : owner.LiftPoint(p, z);

        /// <summary>
        /// Each grip goes both into the overlay for drawing and into _gripHits with its 2D point
        /// and z, so a hit on the 3D marker can be traced back to sketch coordinates.
        /// </summary>
        internal void AddGrip(Point2D p, double z)
        {
            owner._staticOverlay.GripMarks.Add(Place(p, z));
            owner._gripHits.Add((Place(p, z), p, z));
        }

        /// <summary>
        /// Only selected lines that are neither perforations nor on the construction layer count.
        /// </summary>
        internal bool IsSelectedOutline(SketchLine x)
            => owner._editor.Selection.Contains(x.Id) && !x.IsPerforation && x.Layer != SketchLayer.Construction;
    }

    private sealed class StepButtonFactory
    {
        public TextBox box;
        public double step;
        public Action apply;

        /// <summary>
        /// A negative dir makes a decrement button with its gap on the right; otherwise the gap is
        /// on the left.
        /// </summary>
        internal Button MakeButton(string text, int dir)
        {
            Button b = new()
            {
                Content = text,
                Width = 22,
                Height = 22,
                Padding = new Thickness(0),
                Margin = new Thickness(dir < 0 ? 0 : 2, 0, dir < 0 ? 2 : 0, 0),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Focusable = false,
                ToolTip = dir < 0 ? "−" : "+",
            };
            b.Click += (_, _) =>
            {
                // Shift multiplies the step by 10 and Control by 0.1; when both are held, Shift
                // wins.
                double mult = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : (Keyboard.Modifiers & ModifierKeys.Control) != 0 ? 0.1 : 1;
                // Keeps only digits, separators and minus, then turns '.' into ',' for the cs-CZ
                // parse, whose decimal separator is the comma: "12.5 mm" becomes "12,5".
                string digits = new string(box.Text.Where(c => char.IsDigit(c) || c == ',' || c == '.' || c == '-').ToArray()).Replace('.', ',');
                // Text that still fails to parse counts as 0.
                double value = double.TryParse(digits, NumberStyles.Float, CultureInfo.GetCultureInfo("cs-CZ"), out double parsed) ? parsed : 0;
                // Result is rounded to two decimals and clamped at 0: 12.5 with step 1, dir -1 and
                // Control gives 12.4, while 0.5 with step 1 and dir -1 gives 0.
                box.Text = Math.Max(0, Math.Round((value + dir * step * mult) * 100) / 100).ToString("0.##", CultureInfo.CurrentCulture);
                // apply runs after the box text is updated, so it reads the new value.
                apply();
            };
            return b;
        }
    }

    private sealed class BendLineFrame
    {
        public HandBendLine bl;
        public Point2D n;
        public Point2D u;
        public double len;
        /// <summary>
        /// Signed offset of q from bl.From along n.
        /// </summary>
        internal double Across(Point2D q) => (q.X - bl.From.X) * n.X + (q.Y - bl.From.Y) * n.Y;
        /// <summary>
        /// Position of q along u, measured from bl.From.
        /// </summary>
        internal double Along(Point2D q) => (q.X - bl.From.X) * u.X + (q.Y - bl.From.Y) * u.Y;
        /// <summary>
        /// The segment's projection must reach past 0.5 and start before len - 0.5: with len 100, a
        /// segment from 99.8 to 120 fails because 99.8 is not below 99.5.
        /// </summary>
        internal bool Overlaps(Point2D a, Point2D b) { double pa = Along(a), pb = Along(b); return System.Math.Max(pa, pb) > 0.5 && System.Math.Min(pa, pb) < len - 0.5; }    // run along the line
        /// <summary>
        /// The cross product over the segment length is the sine of the angle to u when u has unit
        /// length; below 0.02 (about 1.15 degrees) counts as parallel, and segments shorter than
        /// 1e-6 never do.
        /// </summary>
        internal bool IsParallel(Point2D a, Point2D b) { Point2D ab = b - a; double l = ab.Length; return l > 1e-6 && System.Math.Abs((ab.X * u.Y - ab.Y * u.X) / l) < 0.02; }  // parallel
    }

    /// <summary>
    /// Same projections and tests as BendLineFrame, with the same tolerances.
    /// </summary>
    private sealed class BendLineSpan
    {
        public HandBendLine bl;
        public Point2D n;
        public Point2D u;
        public double len;
        internal double Across(Point2D q) => (q.X - bl.From.X) * n.X + (q.Y - bl.From.Y) * n.Y;
        internal double Along(Point2D q) => (q.X - bl.From.X) * u.X + (q.Y - bl.From.Y) * u.Y;
        internal bool Overlaps(Point2D a, Point2D b) { double pa = Along(a), pb = Along(b); return System.Math.Max(pa, pb) > 0.5 && System.Math.Min(pa, pb) < len - 0.5; }
        internal bool IsParallel(Point2D a, Point2D b) { Point2D ab = b - a; double l = ab.Length; return l > 1e-6 && System.Math.Abs((ab.X * u.Y - ab.Y * u.X) / l) < 0.02; }
    }

    private sealed class LegSide { public Point2D from; public System.ValueTuple<Point2D, double, double, int, Point2D> leg;
        /// <summary>
        /// True when q lies more than 0.01 ahead of from in the direction leg.Item1.
        /// </summary>
        internal bool IsAhead(Point2D q) => (q.X - from.X) * leg.Item1.X + (q.Y - from.Y) * leg.Item1.Y > 0.01;
    }

    private sealed class EntityParam
    {
        public SketchLine line; public SketchArc arc; public SketchCircle circle;
        /// <summary>
        /// Distance from A divided by the length, so a point behind A also yields a positive value;
        /// the 1e-12 floor keeps a zero-length line from dividing by zero.
        /// </summary>
        internal double LineParam(Point2D x) => (x - line.A).Length / System.Math.Max(1e-12, line.Length);
        /// <summary>
        /// Angle of x around the arc center, taken relative to StartAngle and normalized.
        /// </summary>
        internal double ArcParam(Point2D x) => SketchMath.NormalizeAngle(System.Math.Atan2(x.Y - arc.Center.Y, x.X - arc.Center.X) - arc.StartAngle);
        /// <summary>
        /// Excludes points within 1e-6 of either arc end, so endpoints never count as inside.
        /// </summary>
        internal bool InsideSweep(double t) => t > 1e-6 && t < arc.SweepAngle - 1e-6;
        /// <summary>
        /// Angle measured from the positive X axis around the circle center.
        /// </summary>
        internal double CircleParam(Point2D x) => SketchMath.NormalizeAngle(System.Math.Atan2(x.Y - circle.Center.Y, x.X - circle.Center.X));
    }

    private sealed class RingHit
    {
        public Point2D mp;
        /// <summary>
        /// Rings with fewer than three points never contain the point.
        /// </summary>
        internal bool Contains(List<Point2D> h) => h.Count >= 3 && InRing(h, mp.X, mp.Y);
    }

    private sealed class VertexSnapHit
    {
        public Part3DView owner;
        public Vector3? found;
        public System.Windows.Point at;

        /// <summary>
        /// Hit-test callback: takes the first mesh hit that is not the edge overlay or grid and
        /// snaps to the vertex closest to the cursor on screen.
        /// </summary>
        internal HitTestResultBehavior OnHit(HitTestResult r)
        {
            if (r is not RayMeshGeometry3DHitTestResult hit)
            {
                return HitTestResultBehavior.Continue;
            }

            if (hit.VisualHit == owner._edgeVisual || hit.VisualHit == owner._grid)
            {
                return HitTestResultBehavior.Continue;
            }

            // Hit points and mesh positions are local to the visual, so both go through its
            // Transform when one is set.
            Transform3D t = (hit.VisualHit as ModelVisual3D)?.Transform;
            Point3D p = t is null ? hit.PointHit : t.Transform(hit.PointHit);
            found = new Vector3((float)p.X, (float)p.Y, (float)p.Z);
            // Only vertices projecting within 10 units of the cursor replace the raw hit point;
            // the nearest of them wins, and vertices whose projection is null are skipped.
            double best = 10;
            Point3DCollection positions = hit.MeshHit.Positions;
            for (int i = 0; i < positions.Count; i++)
            {
                Point3D q = t is null ? positions[i] : t.Transform(positions[i]);
                Vector3 v = new((float)q.X, (float)q.Y, (float)q.Z);
                if (owner.Project(v) is System.Windows.Point s && (s - at).Length < best)
                {
                    best = (s - at).Length;
                    found = v;
                }
            }

            // Stops after the first accepted mesh, so later hits cannot override found.
            return HitTestResultBehavior.Stop;
        }
    }

    // ---------------------------------------------------------------- label editing

    private sealed class BendLegLabel
    {
        public System.ValueTuple<Point2D, double, double, int, Point2D> leg;
        public Point2D nn;
        public string text;
        public Border tag;
        public int li;
        public Part3DView owner;

        /// <summary>
        /// Point moved d along nn from the leg's anchor leg.Item5.
        /// </summary>
        internal Point2D OffsetPoint(double d) => new Point2D(leg.Item5.X + nn.X * d, leg.Item5.Y + nn.Y * d);

        internal void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            BendLegEdit edit = new() { label = this };
            // Only the left button starts editing; other buttons leave the event unhandled.
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            e.Handled = true;
            owner._editingLabel = true;
            edit.box = PlainBox(64);
            edit.box.Text = text;
            tag.Child = edit.box;
            edit.box.KeyDown += edit.OnKeyDown;
            edit.box.LostKeyboardFocus += edit.OnLostFocus;
            // Focus is deferred through the dispatcher at Input priority, after the current mouse
            // handling, and then selects the existing text.
            edit.box.Dispatcher.BeginInvoke(new Action(edit.FocusBox), DispatcherPriority.Input);
        }
    }

    private sealed class BendLegEdit
    {
        public TextBox box;
        public BendLegLabel label;

        internal void Commit(bool apply)
        {
            // Returns early if another Commit already cleared the flag.
            if (!label.owner._editingLabel)
            {
                return;
            }

            label.owner._editingLabel = false;
            if (apply)
            {
                label.owner.SetBendLeg(label.li, ParseNumber(box.Text, label.leg.Item3, 0));
            }

            label.owner.UpdateLabels();
        }

        internal void OnKeyDown(object sender, KeyEventArgs k)
        {
            if (k.Key == Key.Enter)
            {
                k.Handled = true;
                Commit(true);
                return;
            }

            if (k.Key == Key.Escape)
            {
                k.Handled = true;
                Commit(false);
            }
        }

        /// <summary>
        /// Losing focus cancels the edit rather than applying it.
        /// </summary>
        internal void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e) => Commit(false);

        internal void FocusBox()
        {
            box.Focus();
            box.SelectAll();
        }
    }

    private sealed class ValueLabel
    {
        public Part3DView owner;
        public string text;
        public Border tag;
        public Action<double> apply;
        public double current;

        internal void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            ValueEdit edit = new() { label = this };
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            e.Handled = true;
            owner._editingLabel = true;
            edit.box = PlainBox(64);
            edit.box.Text = text;
            tag.Child = edit.box;
            edit.box.KeyDown += edit.OnKeyDown;
            edit.box.LostKeyboardFocus += edit.OnLostFocus;
            edit.box.Dispatcher.BeginInvoke(new Action(edit.FocusBox), DispatcherPriority.Input);
        }
    }

    private sealed class ValueEdit
    {
        public TextBox box;
        public ValueLabel label;

        internal void Commit(bool ok)
        {
            if (!label.owner._editingLabel)
            {
                return;
            }

            label.owner._editingLabel = false;
            if (ok)
            {
                // The new value is handed to the apply callback, so this editor does not know what
                // it changes.
                label.apply(ParseNumber(box.Text, label.current, 0));
            }

            label.owner.UpdateLabels();
        }

        internal void OnKeyDown(object sender, KeyEventArgs k)
        {
            if (k.Key == Key.Enter)
            {
                k.Handled = true;
                Commit(true);
                return;
            }

            if (k.Key == Key.Escape)
            {
                k.Handled = true;
                Commit(false);
            }
        }

        internal void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e) => Commit(false);

        internal void FocusBox()
        {
            box.Focus();
            box.SelectAll();
        }
    }

    private sealed class HalfPlane { public Point2D from; public Point2D normal;
        internal bool InFront(Point2D q) => (q.X - from.X) * normal.X + (q.Y - from.Y) * normal.Y > -0.01;
    }

    // ---------------------------------------------------------------- dimension labels

    private sealed class LayerLookup
    {
        public Part3DView owner;
        public double ground;

        internal double LayerBase(int i) => owner._solids[i].Z0;

        internal IEnumerable<List<Point2D>> LayerRings(int i) => owner._solids[i].AllRings;

        internal Sketch LayerSketch(int i)
        {
            // _active counts layers from 1, so index i is the active layer when i + 1 equals
            // _active: with _active 3, index 2 reads the live editor sketch instead of the stored
            // one.
            if (i + 1 != owner._active || owner._editor is null)
            {
                return owner._solids[i].Sketch;
            }

            return owner._editor.Sketch;
        }
    }

    private sealed class LayerDims
    {
        public double maxX;
        public double minX;
        public int li;
        public double maxY;
        public double minY;
        public double z1;
        public SolidLayer l;
        public LayerLookup lookup;
        public Action<double> widthSetter;
        public Action<double> depthSetter;
        public Action<double> heightSetter;

        /// <summary>
        /// Width and depth editors start from the current extent and stretch the layer along X
        /// (true) or Y (false) between its bounds.
        /// </summary>
        internal void EditWidth(Border tg) => lookup.owner.EditDrawingDim(tg, maxX - minX, SetWidth);

        internal void SetWidth(double v) => lookup.owner.StretchLayer(li, true, minX, maxX, v);

        internal void EditDepth(Border tg) => lookup.owner.EditDrawingDim(tg, maxY - minY, SetDepth);

        internal void SetDepth(double v) => lookup.owner.StretchLayer(li, false, minY, maxY, v);

        /// <summary>
        /// Height is shown relative to ground: z1 40 with ground 10 shows 30.
        /// </summary>
        internal void EditHeight(Border tg) => lookup.owner.EditDrawingDim(tg, z1 - lookup.ground, SetHeight);

        internal void SetHeight(double v) => lookup.owner.SetBodyHeightFromGround(l, z1 - lookup.ground, v);
    }

    private sealed class EdgeCutDims
    {
        public EdgeCut cut0;
        public SolidLayer layer0;
        public LayerDims dims;
        public Action<double> radiusSetter;

        internal void EditRadius(Border tg) => dims.lookup.owner.EditDrawingDim(tg, cut0.Radius, SetRadius);

        internal void SetRadius(double v) => dims.lookup.owner.SetEdgeCutRadius(layer0, cut0, v);
    }

    private sealed class DrawingDimEdit
    {
        public Part3DView owner;
        public TextBox box;
        public double current;
        public Action<double> apply;

        internal void Commit(bool ok)
        {
            if (!owner._editingLabel)
            {
                return;
            }

            owner._editingLabel = false;
            if (ok)
            {
                // Parsed with 0.01 where the other editors pass 0; a value within 1e-9 of the
                // current one skips apply.
                double v = ParseNumber(box.Text, current, 0.01);
                if (Math.Abs(v - current) > 1e-9)
                {
                    apply(v);
                }
            }

            owner.UpdateLabels();
        }

        internal void OnKeyDown(object sender, KeyEventArgs k)
        {
            if (k.Key == Key.Enter)
            {
                k.Handled = true;
                Commit(true);
                return;
            }

            if (k.Key == Key.Escape)
            {
                k.Handled = true;
                Commit(false);
            }
        }

        /// <summary>
        /// Unlike the other editors, losing focus commits the typed value.
        /// </summary>
        internal void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e) => Commit(true);

        internal void FocusBox()
        {
            box.Focus();
            box.SelectAll();
        }
    }

    private sealed class RadiusMatch
    {
        public double oldRadius;
        /// <summary>
        /// The arc radius must equal the old radius within 1e-6. Construction-layer arcs are
        /// never matched.
        /// </summary>
        internal bool Matches(SketchArc a) => Math.Abs(a.Radius - oldRadius) < 1e-6 && a.Layer != SketchLayer.Construction;
    }

    private sealed class IdMatch
    {
        public Guid id;
        internal bool Matches(SketchEntity e) => e.Id == id;
    }

    private sealed class DimensionTextEdit
    {
        public Part3DView owner;
        public TextBox box;
        public Guid id;

        internal void Commit(bool apply)
        {
            if (!owner._editingLabel)
            {
                return;
            }

            owner._editingLabel = false;
            // Empty or whitespace text deletes the dimension: the selection is reduced to this id
            // alone so DeleteSelection removes only it.
            if (apply && owner._editor is not null && box.Text.Trim().Length == 0)
            {
                owner._editor.Selection.Clear();
                owner._editor.Selection.Add(id);
                owner._editor.DeleteSelection();
                owner._sketchChanged?.Invoke();
                owner.RebuildFromSketch();
                return;
            }

            if (apply && owner._editor is not null)
            {
                // A non-null result is an error message, shown in red while the labels refresh to
                // the old value.
                string error = owner._editor.SetDimensionText(id, box.Text);
                if (error is not null)
                {
                    owner._status.Text = error;
                    owner._status.Foreground = new SolidColorBrush(Color.FromRgb(192, 43, 43));
                }
                else
                {
                    // On success it notifies listeners, rebuilds from the sketch and returns
                    // without calling UpdateLabels.
                    owner._sketchChanged?.Invoke();
                    owner.RebuildFromSketch();
                    return;
                }
            }

            owner.UpdateLabels();
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Commit(true);
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Commit(false);
            }
        }

        internal void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e) => Commit(false);
    }

    private struct SurfaceFrame
    {
        public Part3DView owner;
        public Point2D an;
        public Vector3 p0;
        public Vector3 tx;
        public Vector3 ty;
    }

    private struct NearestGrip
    {
        public Part3DView owner;
        public System.Windows.Point at;
        public double bestD;
        public (int, Point2D)? best;
    }

    private struct StripMesh
    {
        public MeshGeometry3D mesh;
        public double hw;
    }

    /// <summary>
    /// Position, normal and index collections in the types MeshGeometry3D uses.
    /// </summary>
    private struct MeshBuffers
    {
        public float limit;
        public Point3DCollection pos;
        public Vector3DCollection nor;
        public Int32Collection idx;
    }

    /// <summary>
    /// Entities sorted onto two lists, left and right of a line through a.
    /// </summary>
    private struct SplitSides
    {
        public Point2D a;
        public Point2D n;
        public Point2D u;
        public List<SketchEntity> left;
        public List<SketchEntity> right;
    }

    private struct ViewSize
    {
        public double w;
        public double h;
        public Part3DView owner;
    }

    private struct SegmentList
    {
        public List<Vector3[]> result;
    }

    private struct RunSpan
    {
        public double? runStart;
        public double? runEnd;
        public Vector3 o;
        public Vector3 d;
    }
}
