/*
 * Draws and edits a sketch in a WPF element that holds two child visuals. The static layer holds
 * the grid, the sketch entities and the relation glyphs, and is redrawn only when a cache key or
 * the view changes. The dynamic layer holds previews, handles, the cursor and the rubber band, and
 * is redrawn on every render. Mouse events turn into SketchEditor calls through a small drag state
 * machine: press picks a gesture, move updates it, release commits it. Lines, arcs and circles are
 * kept as frozen world-space geometry and placed on screen by a view matrix, so a pan or zoom
 * reuses them without rebuilding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PelmeTix.Dxf;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;

namespace PelmeTix.App;

/// <summary>Površina za crtanje skice: prikaz, hvatanje, selekcija i rukovanje gumbima selekcije.</summary>
internal sealed class SketchCanvas : FrameworkElement
{
    /// <summary>
    /// The editor owns the sketch, selection, tool and cursor snapping; this element only turns
    /// mouse input into editor calls and draws editor state.
    /// </summary>
    private readonly SketchEditor _editor;
    /// <summary>
    /// Maps between world units (y up) and screen pixels (y down); every hit radius in pixels is
    /// turned into world units through it.
    /// </summary>
    private readonly ViewTransform _view = new();
    private CanvasPalette _palette;
    private bool _hover;
    private Point _lastMouse;
    private bool _panning;
    /// <summary>
    /// Current left-button gesture, chosen in OnMouseDown, driven in OnMouseMove, committed and
    /// reset to None in OnMouseUp.
    /// </summary>
    private enum Drag { None, Window, Move, Point, Scale, Rotate }
    private Drag _drag = Drag.None;
    /// <summary>
    /// Rotation pivot: the centre of the selection bounds, taken from the rotate handle when it is
    /// grabbed.
    /// </summary>
    private Point2D _rotateCenter;
    private double _rotateStart;       // radijani od središta do miša u času prihvata
    /// <summary>
    /// Live rotation angle in whole degrees (or 15° steps with Shift); applied to the selection
    /// only on release.
    /// </summary>
    private double _rotateDegrees;
    private Point2D _scaleAnchor;      // fiksna točka (suprotni kut selekcije)
    private Point2D _scaleCorner;      // kut selekcije u času prihvata
    /// <summary>
    /// Live X and Y scale factors around _scaleAnchor; equal unless LockRatio is off, and reset to
    /// 1 after each scale gesture.
    /// </summary>
    private double _scaleFactor = 1, _scaleFactorY = 1;
    /// <summary>
    /// When true, the scale gesture uses one factor taken by projecting the mouse onto the
    /// anchor-to-corner diagonal; when false each axis is scaled on its own.
    /// </summary>
    public bool LockRatio { get; set; } = true;
    /// <summary>
    /// World point where a move or window gesture began; moves are applied as the cursor offset
    /// from it.
    /// </summary>
    private Point2D _dragStart;
    /// <summary>
    /// Screen point of the left press; a release within 4 px (Manhattan) of it counts as a click
    /// rather than a drag.
    /// </summary>
    private Point _downScreen;
    private bool _doubleClick;
    /// <summary>
    /// Pixel radii turned into world lengths for cursor snapping and for picking entities and
    /// relations.
    /// </summary>
    private const double SnapPixels = 10;
    private const double PickPixels = 7;
    private const double HandlePixels = 7;
    /// <summary>
    /// Unit normal of the line grabbed by its mid handle; while set, the move offset is projected
    /// onto it so the side slides only across itself.
    /// </summary>
    private Point2D? _sideNormal;
    /// <summary>
    /// Selection saved before a side drag narrows it to one line; put back by EndSideDrag without
    /// ids that no longer exist.
    /// </summary>
    private List<Guid>? _sideRestore;
    /// <summary>
    /// Outline of the selected entities in world coordinates, reused by the move, scale and rotate
    /// previews until the sketch reference or the selection hash changes.
    /// </summary>
    private System.Windows.Media.Geometry? _selectionGeometry;
    private object? _selectionGeometryKey;

    /// <summary>
    /// Points where open contour ends are expected; RenderSketch draws no open-end marker within
    /// 0.01 of any of them.
    /// </summary>
    public IReadOnlyList<Point2D> CutLineEnds { get; set; } = Array.Empty<Point2D>();

    // Statični sloj: cijela skica.
    private readonly DrawingVisual _staticLayer = new();
    // Dinamički sloj: pregled, gumbi, cursor, selekcija — uvijek trenutan.
    private readonly DrawingVisual _dynamicLayer = new();
    /// <summary>
    /// Frozen palette-layer pens, keyed also by thickness and dark mode because layer 0 uses the
    /// text brush in the dark theme.
    /// </summary>
    private readonly Dictionary<(int layer, double thickness, bool dark), Pen> _colorPens = new();
    /// <summary>
    /// Cache key and view state the static layer was last drawn with; OnRender compares them to
    /// decide between reuse, transform or redraw.
    /// </summary>
    private object? _staticKey;
    private (double, double, double) _staticView;
    /// <summary>
    /// Restarts on each view change; when it fires 200 ms after the last one it clears _viewMoving
    /// and forces a full redraw.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _settle;
    private bool _viewMoving;

    // Renderiranje u svjetskim koordinatama i view transformom.
    private readonly List<(Pen, StreamGeometry, StreamGeometryContext?)> _world = new();
    /// <summary>
    /// Filled closed contours per colour layer, rebuilt together with _world.
    /// </summary>
    private readonly List<(Brush, StreamGeometry)> _fills = new();
    /// <summary>
    /// Screen-space batches of selected entities, one per pen, filled during RenderSketch and
    /// emptied by FlushBatches in the same pass.
    /// </summary>
    private readonly List<(Pen, StreamGeometry, StreamGeometryContext?)> _batches = new();
    /// <summary>
    /// State _world was built for; a different sketch reference, theme darkness or line width makes
    /// RenderSketch rebuild it.
    /// </summary>
    private Sketch? _worldSketch;
    private bool _worldDark;
    private double _worldWidth;

    /// <summary>
    /// Both layers must be added as visual children here, and VisualChildrenCount and
    /// GetVisualChild must report them, or WPF will not render them.
    /// </summary>
    public SketchCanvas(SketchEditor editor, CanvasPalette palette)
    {
        _editor = editor;
        _palette = palette;
        Focusable = true;
        ClipToBounds = true;
        AddVisualChild(_staticLayer);
        AddVisualChild(_dynamicLayer);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        // Hides the cursor glyph and live dimension box, which are drawn only while the mouse is
        // over the canvas.
        _hover = false;
        InvalidateVisual();
    }

    public void SetPalette(CanvasPalette palette)
    {
        _palette = palette;
        // Clearing the world sketch forces the world geometries to be rebuilt with pens from the
        // new palette.
        _worldSketch = null;
        InvalidateVisual();
    }

    /// <summary>
    /// In the light theme a fixed accent brush replaces the palette's selection brush; dimension
    /// and relation colours likewise switch on IsDark.
    /// </summary>
    private Brush SelectionBrush => _palette.IsDark ? _palette.Selection : AccentBlue;
    private Brush DrivingBrush => _palette.IsDark ? DrivingDark : DrivingLight;
    private Brush DrivenBrush => _palette.IsDark ? DrivenDark : DrivenLight;
    private Brush RelationFill => _palette.IsDark ? RelationFillDark : RelationFillLight;
    public bool ShowDimensionNames { get; set; }
    /// <summary>
    /// World spacing of the finest grid lines; zero or less turns the grid off.
    /// </summary>
    public double GridStep { get; set; }

    public event Action? TextPlaced;
    public event Action? RightClicked;
    public event Action? Rendered;

    #region View

    /// <summary>
    /// The view as a (zoom, x, y) tuple that RestoreView accepts back.
    /// </summary>
    public (double zoom, double x, double y) SaveView() => _view.State;

    public void RestoreView((double zoom, double x, double y) s)
    {
        _view.Restore(s);
        ViewChanged();
        InvalidateVisual();
    }

    public void ZoomExtents()
    {
        // Before layout the size is zero and fitting would divide by it, so nothing is done.
        if (ActualWidth <= 0 || ActualHeight <= 0)
            return;
        // An empty sketch has no bounds, so a 300 × 200 area from the origin is fitted instead.
        var (min, max) = _editor.Sketch.Bounds ?? (new Point2D(0, 0), new Point2D(300, 200));
        // Each extent is at least 10 world units, so a single point or a straight line still gets
        // a usable zoom. Example: bounds 0..100 by 0..5 give m = 100, n = 10, and the fitted box
        // is (-10, -1) to (110, 6) with 24 px padding.
        double m = Math.Max(SnapPixels, max.X - min.X), n = Math.Max(SnapPixels, max.Y - min.Y);
        _view.Fit(min.X - m * 0.1, min.Y - n * 0.1, max.X + m * 0.1, max.Y + n * 0.1, ActualWidth, ActualHeight, 24);
        InvalidateVisual();
    }

    private Point2D World(Point p) => _view.ScreenToWorld(new Point2D(p.X, p.Y));
    /// <summary>
    /// The world point goes through the view transform twice, once for each screen coordinate.
    /// </summary>
    private Point Screen(Point2D w) => new(_view.WorldToScreen(w).X, _view.WorldToScreen(w).Y);

    #endregion

    protected override void OnMouseMove(MouseEventArgs e)
    {
        _hover = true;
        var pos = e.GetPosition(this);
        // Middle-button pan changes only the view; the cursor is not snapped and the static layer
        // is moved by a transform until the settle timer redraws it.
        if (_panning)
        {
            _view.Pan(pos.X - _lastMouse.X, pos.Y - _lastMouse.Y);
            _lastMouse = pos;
            ViewChanged(); // samo pan: sloj se transformira pa renderira kad stane
        }
        else
        {
            // The snapped cursor is updated first on every move, because move and point drags
            // below read _editor.Cursor.Point rather than the raw mouse.
            _editor.MoveCursor(World(pos), _view.ScreenToWorldLength(SnapPixels));
            if (_drag == Drag.Rotate)
            {
                var w = World(pos);
                // Angle from the pivot to the mouse, minus the angle at grab time; IEEERemainder
                // folds it into -180..180 so crossing the ±π line does not jump by 360.
                double cur = Math.Atan2(w.Y - _rotateCenter.Y, w.X - _rotateCenter.X);
                double deg = Math.IEEERemainder((cur - _rotateStart) * 180 / Math.PI, 360);
                double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 15 : 1;
                // Rounded to whole degrees, or to 15° steps with Shift. Example: 37.6° gives 38,
                // or 45 with Shift. A redraw happens only when the rounded value changes.
                deg = Math.Round(deg / step) * step;
                _lastMouse = pos;
                if (deg != _rotateDegrees)
                {
                    _rotateDegrees = deg;
                    InvalidateVisual();
                }
                return;
            }
            if (_drag == Drag.Scale)
            {
                // u is the grabbed corner and v the mouse, both relative to the fixed opposite
                // corner.
                Point2D u = _scaleCorner - _scaleAnchor;
                Point2D v = World(pos) - _scaleAnchor;
                double d2 = u.X * u.X + u.Y * u.Y;
                // Uniform factor = projection of v on u divided by |u|², kept at least 0.01 so the
                // selection never flips or collapses. Example: u = (10, 0), v = (20, 5) gives 200
                // / 100 = 2.
                _scaleFactor = d2 < 1e-12 ? 1 : Math.Max(0.01, (v.X * u.X + v.Y * u.Y) / d2);
                _scaleFactorY = _scaleFactor;
                if (!LockRatio) // bez zaključavanja: svaka os odvojeno
                {
                    // Each axis is v/u on its own, with factor 1 on an axis where the corner has
                    // no extent. With u = (10, 0), v = (20, 5) this gives X = 2 and Y = 1.
                    _scaleFactor = Math.Abs(u.X) < 1e-9 ? 1 : Math.Max(0.01, v.X / u.X);
                    _scaleFactorY = Math.Abs(u.Y) < 1e-9 ? 1 : Math.Max(0.01, v.Y / u.Y);
                }
                CursorMoved?.Invoke();
                InvalidateVisual();
                return;
            }
            if (_drag == Drag.Window)
            {
                _editor.UpdateSelectionWindow(_dragStart, World(pos));
            }
            else if (_drag == Drag.Move)
            {
                // The cursor offset is projected onto the line normal. Example: a line from (0,0)
                // to (10,0) has normal (0,1), so a cursor offset of (3,4) becomes a drag of (0,4).
                if (_sideNormal is { } n) // seitengriff: nur senkrecht zum Segment
                {
                    var dp = _editor.Cursor.Point - _dragStart;
                    double dot = dp.X * n.X + dp.Y * n.Y;
                    _editor.UpdateDrag(new Point2D(n.X * dot, n.Y * dot));
                }
                else
                    _editor.UpdateDrag(_editor.Cursor.Point - _dragStart);
            }
            else if (_drag == Drag.Point && (Math.Abs(pos.X - _downScreen.X) + Math.Abs(pos.Y - _downScreen.Y) > 4))
            {
                _editor.UpdatePointDrag(_editor.Cursor.Point);
            }
            CursorMoved?.Invoke();
            InvalidateVisual();
        }
    }

    public event Action? CursorMoved;
    public event Action<SketchDimension>? DimensionClicked;

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        // Taking focus lets the canvas receive the key and text input used for typed dimensions.
        Focus();
        var pos = e.GetPosition(this);
        if (e.ChangedButton == MouseButton.Middle)
        {
            // Middle double-click zooms to extents; a single middle press starts a pan that holds
            // mouse capture until release.
            if (e.ClickCount == 2)
                ZoomExtents();
            else
            {
                _panning = true;
                _lastMouse = pos;
                CaptureMouse();
            }
        }
        else if (e.ChangedButton == MouseButton.Right)
        {
            // True means the current tool used the right click itself, so no context menu is
            // raised and the cursor is snapped again.
            if (_editor.RightClick())
            {
                _editor.MoveCursor(World(pos), _view.ScreenToWorldLength(SnapPixels));
                InvalidateVisual();
                e.Handled = true;
                return;
            }
            // desni klik na liniju koja nije u selekciji selektira nju (grupu) — kontekstni izbornici djeluju na selekciju
            if (_editor.Tool == SketchTool.Select)
            {
                var hit = _editor.Pick(World(pos), _view.ScreenToWorldLength(PickPixels));
                if (hit != null && !_editor.Selection.Contains(hit.Id))
                {
                    _editor.Selection.Clear();
                    foreach (var gid in _editor.GroupOf(hit)) _editor.Selection.Add(gid);
                    InvalidateVisual();
                }
            }
            RightClicked?.Invoke();
            e.Handled = true;
        }
        else if (e.ChangedButton == MouseButton.Left)
        {
            // Snapping must happen before any tool logic, since BeginPointDrag, drag starts and
            // Click read the editor cursor.
            _editor.MoveCursor(World(pos), _view.ScreenToWorldLength(SnapPixels));
            if (_editor.Tool == SketchTool.Select)
            {
                _downScreen = pos;
                _doubleClick = e.ClickCount == 2;
                double r = _view.ScreenToWorldLength(PickPixels);
                // Gesture precedence for the select tool: double-click on a dimension, rotate
                // handle, side handle, corner scale handle, point drag, then pick-and-move or a
                // selection window. Each branch returns or captures the mouse so later ones do not
                // run.
                if (e.ClickCount == 2 && _editor.Pick(World(pos), r, x => x is SketchDimension) is SketchDimension dim)
                {
                    _editor.Selection.Clear();
                    _editor.Selection.Add(dim.Id);
                    DimensionClicked?.Invoke(dim);
                    return;
                }
                // rotacijski gumb (4 kutna gumba izvan okvira)
                if (RotateHandleAt(pos) is { } rot)
                {
                    _rotateCenter = rot.center;
                    var wp = World(pos);
                    _rotateStart = Math.Atan2(wp.Y - rot.center.Y, wp.X - rot.center.X);
                    _rotateDegrees = 0;
                    _drag = Drag.Rotate;
                    CaptureMouse();
                    return;
                }
                // seitengriff: schiebt nur die Seite
                if (Keyboard.Modifiers == ModifierKeys.None && MidHandleAt(pos) is { } line)
                {
                    // The selection is narrowed to the grabbed line so the move affects only that
                    // side, and the earlier selection is kept for EndSideDrag.
                    _sideRestore = _editor.Selection.ToList(); // Auswahl nach dem Ziehen wiederherstellen
                    _editor.Selection.Clear();
                    _editor.Selection.Add(line.Id);
                    // Normale = senkrecht zur Strecke
                    var dir = line.B - line.A;
                    double len = dir.Length;
                    // Left-hand unit normal (-dy, dx)/len; the side handles list only lines longer
                    // than 1e-6, so len is not zero here.
                    _sideNormal = new Point2D(-dir.Y / len, dir.X / len);
                    var mid = new Point2D((line.A.X + line.B.X) / 2, (line.A.Y + line.B.Y) / 2);
                    // The cursor is put exactly on the line midpoint (tiny snap radius) so the
                    // drag starts at a zero offset.
                    _editor.MoveCursor(mid, 1e-6);
                    _dragStart = mid;
                    // Lets dimensions attached to the side give way during the drag; turned off
                    // again in EndSideDrag.
                    _editor.ReleaseDimensionsOnDrag = true;
                    _drag = Drag.Move;
                    CaptureMouse();
                    return;
                }
                // kutni gumbi na okviru selekcije: skaliranje od suprotnog kuta
                if (Keyboard.Modifiers == ModifierKeys.None && HandleAt(pos) is { } scale)
                {
                    _scaleCorner = scale.corner;
                    _scaleAnchor = scale.opposite;
                    _scaleFactor = 1;
                    _scaleFactorY = 1;
                    _drag = Drag.Scale;
                    CaptureMouse();
                    return;
                }
                // A press on a relation glyph must not start a point drag or pick the geometry
                // under it, so the glyph check runs first.
                bool onRelation = _editor.ShowRelations && _editor.PickConstraint(World(pos), r) != null;
                if (!onRelation && Keyboard.Modifiers == ModifierKeys.None && _editor.BeginPointDrag(World(pos), r, true))
                {
                    _drag = Drag.Point;
                    CaptureMouse();
                }
                else
                {
                    var hit = onRelation ? null : _editor.Pick(World(pos), r);
                    // Clicking an unselected entity without modifiers replaces the selection with
                    // its group before the move starts; with modifiers the selection is left for
                    // the click on release.
                    if (hit != null && !_editor.Selection.Contains(hit.Id) && Keyboard.Modifiers == ModifierKeys.None)
                    {
                        _editor.Selection.Clear();
                        foreach (var gid in _editor.GroupOf(hit)) _editor.Selection.Add(gid);
                    }
                    var hs = Handles();
                    // An empty press inside the corner-handle rectangle (corners 0 and 2 are the
                    // min and max corners) also moves the selection.
                    bool onHandles = hit == null && !onRelation && Keyboard.Modifiers == ModifierKeys.None
                        && hs.Count >= 3 && new Rect(hs[0].screen, hs[2].screen).Contains(pos);
                    // A move starts from the snapped cursor so the dropped geometry snaps; a
                    // window starts from the raw mouse point.
                    _dragStart = (hit != null || onHandles) ? _editor.Cursor.Point : World(pos);
                    _drag = hit != null || onHandles ? Drag.Move : Drag.Window;
                    CaptureMouse();
                }
            }
            else
            {
                // Ids of existing dimensions are recorded so a dimension made by this click can be
                // found and its dialog opened at once.
                var dimsBefore = _editor.Sketch.Entities.OfType<SketchDimension>().Select(d => d.Id).ToHashSet();
                _editor.Click(_view.ScreenToWorldLength(PickPixels),
                    (Keyboard.Modifiers & ModifierKeys.Shift) != 0,
                    (Keyboard.Modifiers & ModifierKeys.Alt) != 0);
                InvalidateVisual();
                if (_editor.Tool == SketchTool.Text && _editor.TextAnchor != null)
                    TextPlaced?.Invoke();
                // dimenzija koja se upravo kreirala odmah otvara svoj dijalog
                var made = _editor.Sketch.Entities.OfType<SketchDimension>().LastOrDefault(d => !dimsBefore.Contains(d.Id) && !d.Ordinate);
                if (made != null)
                    DimensionClicked?.Invoke(made);
            }
        }
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle && _panning)
        {
            _panning = false;
            ReleaseMouseCapture();
            return;
        }
        if (e.ChangedButton != MouseButton.Left || _drag == Drag.None)
            return;
        var pos = e.GetPosition(this);
        // Same 4 px Manhattan threshold as the point drag start in OnMouseMove; Ctrl or Shift
        // makes a click or window add to or toggle the selection.
        bool moved = Math.Abs(pos.X - _downScreen.X) + Math.Abs(pos.Y - _downScreen.Y) > 4;
        bool toggle = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
        if (_drag == Drag.Point)
        {
            // A point drag with no real movement is cancelled and handled as an ordinary click, so
            // selecting a point still works.
            if (moved)
                _editor.FinishPointDrag();
            else
            {
                // bez pomaka: kao običan klik
                _editor.CancelPointDrag();
                _editor.Click(_view.ScreenToWorldLength(PickPixels), toggle, (Keyboard.Modifiers & ModifierKeys.Alt) != 0);
            }
        }
        else if (_drag == Drag.Scale)
        {
            // Equal factors use the uniform scale call; different factors use the per-axis one. A
            // release without movement applies nothing.
            if (moved && Math.Abs(_scaleFactor - _scaleFactorY) < 1e-9)
                _editor.ScaleSelectionAround(_scaleAnchor, _scaleFactor);
            else if (moved)
                _editor.ScaleSelectionAroundXY(_scaleAnchor, _scaleFactor, _scaleFactorY);
            _scaleFactor = 1;
            _scaleFactorY = 1;
        }
        else if (_drag == Drag.Rotate)
        {
            if (moved && Math.Abs(_rotateDegrees) > 1e-9)
                _editor.RotateSelectionAround(_rotateCenter, _rotateDegrees);
            _rotateDegrees = 0;
        }
        else if (_drag == Drag.Move && moved)
            _editor.FinishDrag((Keyboard.Modifiers & ModifierKeys.Control) != 0);
        else if (_drag == Drag.Window && moved)
            _editor.FinishSelectionWindow(toggle);
        else
        {
            // Neither a drag nor a window: drop pending gesture state and treat the release as a
            // click at the snapped cursor.
            _editor.ClearGestures();
            // A plain double-click clears the selection and clicks with the Alt flag set; this is
            // the only place the flag is forced on.
            if (_doubleClick && !toggle)
            {
                _editor.Selection.Clear();
                _editor.Click(_view.ScreenToWorldLength(PickPixels), false, true);
            }
            else
                _editor.Click(_view.ScreenToWorldLength(PickPixels), toggle, (Keyboard.Modifiers & ModifierKeys.Alt) != 0);
            // selektirana dimenzija odmah otvara svoj dijalog
            if (!toggle && _editor.Selection.Count == 1 && _editor.Sketch.Find(_editor.Selection.First()) is SketchDimension dim)
            {
                // Cleanup happens before raising DimensionClicked, so a dialog opened by the
                // handler sees no leftover drag state or capture.
                EndSideDrag();
                _drag = Drag.None;
                ReleaseMouseCapture();
                InvalidateVisual();
                DimensionClicked?.Invoke(dim);
                return;
            }
        }
        // Every left gesture ends here with the side-drag state restored, the drag reset and
        // capture released.
        EndSideDrag();
        _drag = Drag.None;
        ReleaseMouseCapture();
        InvalidateVisual();
    }

    /// <summary>Seitengriff-Sonderfall beenden: Normale zurücksetzen und alte Auswahl wiederherstellen.</summary>
    private void EndSideDrag()
    {
        // Only a side drag sets _sideNormal, so every other gesture returns here and leaves the
        // selection as it is.
        if (_sideNormal == null)
            return;
        _sideNormal = null;
        _editor.ReleaseDimensionsOnDrag = false;
        if (_sideRestore is { } back)
        {
            _editor.Selection.Clear();
            foreach (var id in back)
                if (_editor.Sketch.Find(id) != null) _editor.Selection.Add(id);
        }
        _sideRestore = null;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        var pos = e.GetPosition(this);
        // Each notch zooms by 1.2 at the mouse point (or by 1/1.2); only the sign of Delta is
        // used.
        _view.ZoomAt(new Point2D(pos.X, pos.Y), e.Delta > 0 ? 1.2 : 1 / 1.2);
        ViewChanged();
        e.Handled = true;
    }

    /// <summary>
    /// Text of a typed dimension value, shown after the live dimensions in the cursor box while the
    /// mouse is over the canvas.
    /// </summary>
    public Func<string?>? TypedPreview { get; set; }

    /// <summary>Upisani znak za polje dimenzije.</summary>
    public event Action<string>? TypedText;

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        // Control characters such as backspace or enter are left to other handlers; only printable
        // text is raised as TypedText.
        if (!string.IsNullOrEmpty(e.Text) && !char.IsControl(e.Text[0]))
        {
            TypedText?.Invoke(e.Text);
            e.Handled = true;
        }
    }

    #region Rendering

    /// <summary>
    /// The static layer is child 0 and draws first; the dynamic layer draws over it.
    /// </summary>
    protected override int VisualChildrenCount => 2;
    protected override Visual GetVisualChild(int index) => index == 0 ? _staticLayer : _dynamicLayer;

    private object StaticKey(Sketch sketch)
    {
        // suma hash-ova selekcije kao dio ključa cachiranja
        long selHash = _editor.Selection.Count;
        // Count plus the sum of id hashes gives a key that ignores order; a collision can leave a
        // stale selection highlight until something else changes the key.
        foreach (var gid in _editor.Selection) selHash += gid.GetHashCode();
        // Any change to the sketch reference, size, palette, selection, display flags, cut ends,
        // grid settings, scale drag state or pen widths makes the static layer redraw.
        return (sketch, ActualWidth, ActualHeight, _palette, selHash, _editor.ShowRelations, ShowDimensionNames, (CutLineEnds, GridStep, GridStrength, _drag == Drag.Scale, _editor.LineWidth, _editor.DimensionWidth));
    }

    // Tijekom pan/zoom-a statični sloj se samo transformira; 200 ms nakon zadnje promjene ponovno se renderira.
    private void ViewChanged()
    {
        // The timer is made once on first use; Stop then Start resets its 200 ms countdown on
        // every pan or zoom step.
        _settle ??= new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(200),
            System.Windows.Threading.DispatcherPriority.Background, (_, _) =>
            {
                _settle!.Stop();
                _viewMoving = false;
                InvalidateVisual();
            }, Dispatcher);
        _viewMoving = true;
        _settle.Stop();
        _settle.Start();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(_palette.Background, null, new Rect(0, 0, ActualWidth, ActualHeight));
        // Drags and other previews show the editor's preview sketch in place of the stored one,
        // filtered by what the editor makes visible.
        var sketch = _editor.Visible(_editor.DragPreview ?? _editor.Sketch);
        // Relation glyph spacing is set before the key is built, so glyph positions follow the
        // current zoom.
        _editor.GlyphOffset = _view.ScreenToWorldLength(14); // razmak relacijske oznake ~14 px

        var key = StaticKey(sketch);
        var v = (_view.Scale, _view.OriginX, _view.OriginY);
        bool sameKey = Equals(key, _staticKey);
        // Same content while the view moves: the old bitmap is stretched by the zoom ratio z and
        // shifted by the origin change times the current scale. The y term has the opposite sign
        // because world y points up.
        if (sameKey && v != _staticView && _viewMoving)
        {
            double z = v.Item1 / _staticView.Item1;
            _staticLayer.Transform = new MatrixTransform(z, 0, 0, z,
                (_staticView.Item2 - v.Item2) * v.Item1, (v.Item3 - _staticView.Item3) * v.Item1);
        }
        else if (!sameKey || v != _staticView)
        {
            _staticLayer.Transform = null;
            using (var sdc = _staticLayer.RenderOpen())
                RenderSketch(sdc, sketch);
            _staticKey = key;
            _staticView = v;
        }
        else
            _staticLayer.Transform = null;

        // The overlay is redrawn on every render because it follows the cursor and the live
        // gestures.
        using (var ddc = _dynamicLayer.RenderOpen())
            RenderOverlay(ddc, sketch);
        Rendered?.Invoke();
    }

    private void RenderSketch(DrawingContext dc, Sketch sketch)
    {
        DrawGrid(dc);
        DrawOrigin(dc);
        // Marking strokes are drawn at 0.8 of the line width; dimensions use their own width.
        double lw = _editor.LineWidth, dw = _editor.DimensionWidth;
        var pen = new Pen(_palette.Text, lw);
        var gravurFacePen = new Pen(_palette.Marking, lw * 0.8);
        var constructPen = new Pen(_palette.Muted, lw) { DashStyle = DashStyles.DashDot };
        var driving = new Pen(DrivingBrush, dw);
        var driven = new Pen(DrivenBrush, dw);
        var sel = SelectionBrush.Clone();
        sel.Opacity = 0.4;
        sel.Freeze();
        // Selection is a 4 px translucent stroke drawn under the normal stroke, so the entity
        // stays visible inside a halo.
        var selectedPen = new Pen(sel, 4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();
        gravurFacePen.Freeze();
        selectedPen.Freeze();
        var outlinePen = new Pen(SelectionBrush, 1.2);

        // The world geometry is rebuilt only when the sketch object, the theme darkness or the
        // line width changes; otherwise the frozen geometry from an earlier pass is drawn again
        // with the new view.
        bool rebuild = !ReferenceEquals(_worldSketch, sketch) || _worldDark != _palette.IsDark || _worldWidth != lw;
        if (rebuild)
            _world.Clear();
        foreach (var e in sketch.Entities)
        {
            bool selected = _editor.Selection.Contains(e.Id);
            // A selected dimension is drawn only as a thin outline in the selection colour and
            // skips its normal pen.
            if (selected && e is SketchDimension)
            {
                Draw(dc, e, outlinePen, SelectionBrush); // selektirana dimenzija: tanka linija u boji selekcije
                continue;
            }
            // Selected lines, arcs and circles go into a screen-space batch; other selected
            // entities are drawn one by one with the halo pen.
            if (selected && !Batch(e, selectedPen))
                Draw(dc, e, selectedPen, SelectionBrush);
            // Pen priority: dimension driving/driven, then construction (dash-dot), then an
            // explicit colour layer, then marking, then the default text pen.
            Pen p = e is SketchDimension dim ? (dim.Driving ? driving : driven)
                : e.Layer == SketchLayer.Construction ? constructPen
                : e.ColorLayer >= 0 ? ColorPen(e.ColorLayer, e.Layer == SketchLayer.Marking ? lw * 0.8 : lw)
                : e.Layer == SketchLayer.Marking ? gravurFacePen : pen;
            // Non-perforated lines, arcs and circles are added to the world geometry only during a
            // rebuild; otherwise the cached geometry already holds them.
            if (Batchable(e))
            {
                if (rebuild) AddWorld(e, p);
            }
            else
                Draw(dc, e, p, e is SketchDimension d ? (d.Driving ? DrivingBrush : DrivenBrush) : _palette.Text);
        }
        // The selection halos are drawn before the world strokes, so the normal strokes lie on top
        // of them.
        FlushBatches(dc);
        DrawWorld(dc, sketch, rebuild);
        if (_editor.ShowRelations)
            DrawRelations(dc, sketch);
        // otvoreni krajevi kontura (osim krajeva linija reza)
        foreach (var end in sketch.OpenEnds(0.01))
            if (!CutLineEnds.Any(q => (end - q).Length < 0.01))
                dc.DrawEllipse(null, new Pen(_palette.CollisionStroke, 2), Screen(end), 5, 5);
    }

    private void RenderOverlay(DrawingContext dc, Sketch sketch)
    {
        var preview = new Pen(SelectionBrush, 1.2) { DashStyle = DashStyles.Dash };
        if (_editor.DragOffset is { } offset)
            DrawSelectionPreview(dc, preview, new TranslateTransform(offset.X, offset.Y).Value);
        // Preview strokes use the current colour layer's brush when one is set, otherwise the text
        // brush.
        var previewPen = new Pen(_editor.CurrentColor >= 0 ? ColorPen(_editor.CurrentColor, 1).Brush : _palette.Text, 1.2) { DashStyle = DashStyles.Dash };
        foreach (var e in _editor.Preview)
            Draw(dc, e, previewPen, SelectionBrush);
        DrawScaleHandles(dc, preview);
        // Points the active tool has collected so far are drawn as 6 px squares.
        foreach (var pending in _editor.Pending)
        {
            var s = Screen(pending);
            dc.DrawRectangle(SelectionBrush, null, new Rect(s.X - 3, s.Y - 3, 6, 6));
        }
        if (_editor.TextAnchor is { } anchor)
        {
            var a = Screen(anchor);
            var cross = new Pen(SelectionBrush, 1.5);
            dc.DrawLine(cross, new Point(a.X - 6, a.Y), new Point(a.X + 6, a.Y));
            dc.DrawLine(cross, new Point(a.X, a.Y - 6), new Point(a.X, a.Y + 6));
        }
        if (_editor.SelectionWindow is { } window)
        {
            // A window dragged right-to-left is a crossing selection: dashed border and a
            // different fill.
            bool crossing = window.Item2.X < window.Item1.X; // zdesna nalijevo: presijecanje
            var from = Screen(window.Item1);
            var to = Screen(window.Item2);
            var border = new Pen(SelectionBrush, 1) { DashStyle = crossing ? DashStyles.Dash : DashStyles.Solid };
            dc.DrawRectangle(crossing ? _palette.RubberBandCrossing : _palette.RubberBandWindow, border, new Rect(from, to));
        }
        if (_hover)
            DrawCursor(dc);
        if (_hover && _editor.LiveDimensions is { } live)
        {
            var typed = TypedPreview?.Invoke();
            // The typed value is shown after the editor's live dimensions, with a keyboard mark
            // before it and an enter mark after it.
            DrawLiveDimensions(dc, live + (!string.IsNullOrEmpty(typed) ? "   ⌨ " + typed + "  ↵" : ""));
        }
    }

    private void DrawRelations(DrawingContext dc, Sketch sketch)
    {
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface(Theme.UiFont, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        // najviše jedna oznaka po ćeliji od 14 px (selektirane uvijek)
        var occupied = new HashSet<(int, int, bool)>();
        foreach (var c in sketch.Constraints)
        {
            if (SketchRelations.GlyphPosition(sketch, c, _editor.GlyphOffset) is not { } pos)
                continue;
            var p = Screen(pos);
            bool selected = _editor.Selection.Contains(c.Id);
            if (!selected && !occupied.Add(((int)Math.Floor(p.X / 14), (int)Math.Floor(p.Y / 14), c.Kind == ConstraintKind.Coincident)))
                continue;
            var brush = selected ? SelectionBrush : RelationBrush;
            if (c.Kind == ConstraintKind.Coincident)
            {
                // Coincidence is a 3 px dot moved down-left by 0.7 of the glyph offset, so it sits
                // beside the shared point instead of on it.
                dc.DrawEllipse(brush, null, Screen(pos - new Point2D(_editor.GlyphOffset * 0.7, _editor.GlyphOffset * 0.7)), 3, 3);
            }
            else
            {
                // Other relations draw their glyph text in bold 10 pt inside a rounded box with 3
                // px side padding.
                var text = new FormattedText(c.Glyph, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 10, brush, dpi);
                var box = new Rect(p.X - text.Width / 2 - 3, p.Y - text.Height / 2 - 1, text.Width + 6, text.Height + 2);
                dc.DrawRoundedRectangle(RelationFill, new Pen(brush, selected ? 1.6 : 1), box, 3, 3);
                dc.DrawText(text, new Point(box.X + 3, box.Y + 1));
            }
        }
    }

    /// <summary>Boja sloja iz LightBurn palete.</summary>
    private Pen ColorPen(int layer, double thickness)
    {
        // Pens are created once per (layer, thickness, darkness) and frozen, so repeated renders
        // reuse the same pen objects.
        if (_colorPens.TryGetValue((layer, thickness, _palette.IsDark), out var pen))
            return pen;
        // boja 0 u tamnoj temi: boja teksta
        Pen p;
        if (layer == 0 && _palette.IsDark)
            p = new Pen(_palette.Text, thickness);
        else
        {
            // Out-of-range layers are clamped to the palette ends; the int holds red, green and
            // blue as 0xRRGGBB bytes.
            int rgb = LightBurnPalette.Colors[Math.Clamp(layer, 0, LightBurnPalette.Colors.Count - 1)];
            p = new Pen(Freeze(new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb))), thickness);
        }
        p.Freeze();
        return _colorPens[(layer, thickness, _palette.IsDark)] = p;
    }

    /// <summary>Linija, luk ili krug koji se crta u svjetskim koordinatama s view transformom.</summary>
    private static bool Batchable(SketchEntity e) => e is SketchLine or SketchArc or SketchCircle && !e.IsPerforation;

    private void AddWorld(SketchEntity e, Pen pen)
    {
        StreamGeometryContext? gc = null;
        // One geometry per pen, matched by reference; entities with equal pens share a figure
        // stream, so the world is drawn with one call per pen.
        foreach (var b in _world)
            if (ReferenceEquals(b.Item1, pen)) { gc = b.Item3; break; }
        if (gc == null)
        {
            var g = new StreamGeometry();
            gc = g.Open();
            _world.Add((pen, g, gc));
        }
        Point P(Point2D p) => new(p.X, p.Y);
        switch (e)
        {
            case SketchLine l:
                gc.BeginFigure(P(l.A), false, false);
                gc.LineTo(P(l.B), true, false);
                break;
            case SketchArc an:
                gc.BeginFigure(P(an.Start), false, false);
                // Arcs are stored in world coordinates (y up) and go clockwise here; the view
                // matrix flips y, so on screen they turn counterclockwise like the screen-space
                // arcs. The large-arc flag is set when the sweep exceeds π.
                gc.ArcTo(P(an.End), new System.Windows.Size(an.Radius, an.Radius), 0, an.SweepAngle > Math.PI, SweepDirection.Clockwise, true, false);
                break;
            case SketchCircle c:
                // krug kao dva polukruga
                gc.BeginFigure(new Point(c.Center.X + c.Radius, c.Center.Y), false, true);
                gc.ArcTo(new Point(c.Center.X - c.Radius, c.Center.Y), new System.Windows.Size(c.Radius, c.Radius), 0, false, SweepDirection.Clockwise, true, false);
                gc.ArcTo(new Point(c.Center.X + c.Radius, c.Center.Y), new System.Windows.Size(c.Radius, c.Radius), 0, false, SweepDirection.Clockwise, true, false);
                break;
        }
    }

    /// <summary>Zatvorene konture s ispunom, grupirane po sloju boje.</summary>
    private void BuildFills(Sketch sketch)
    {
        _fills.Clear();
        // Only filled, batchable entities count, grouped by colour layer; EvenOdd filling makes
        // inner closed contours into holes.
        foreach (var grp in sketch.Entities.Where(e => e.Fill && Batchable(e)).GroupBy(e => e.ColorLayer))
        {
            var g = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (var gc = g.Open())
            {
                foreach (var c in grp.OfType<SketchCircle>())
                {
                    gc.BeginFigure(new Point(c.Center.X + c.Radius, c.Center.Y), true, true);
                    gc.ArcTo(new Point(c.Center.X - c.Radius, c.Center.Y), new System.Windows.Size(c.Radius, c.Radius), 0, false, SweepDirection.Clockwise, false, false);
                    gc.ArcTo(new Point(c.Center.X + c.Radius, c.Center.Y), new System.Windows.Size(c.Radius, c.Radius), 0, false, SweepDirection.Clockwise, false, false);
                }
                // Lines and arcs are joined into chains within 0.0001; each item carries its
                // entity and whether it is traversed reversed.
                foreach (var comp in SketchOps.Chains(grp.Where(e => e is SketchLine or SketchArc).ToList(), 0.0001))
                {
                    var (fe, fr) = comp[0];
                    var (le, lr) = comp[comp.Count - 1];
                    // A chain of one line can never close, so it is skipped.
                    if (comp.Count < 2 && fe is SketchLine)
                        continue;
                    // A chain closes when the start of its first item meets the end of its last
                    // within 1e-3; Pt(e, true) is the B/End point, so a reversed item starts at
                    // its end.
                    if ((Pt(fe, fr) - Pt(le, !lr)).Length > 1e-3)
                        continue; // otvoren kontur se ne puni
                    bool first = true;
                    foreach (var (e, rev) in comp)
                    {
                        var s = Pt(e, rev);
                        var t = Pt(e, !rev);
                        if (first)
                            gc.BeginFigure(P(s), true, true);
                        first = false;
                        if (e is SketchArc a)
                            gc.ArcTo(P(t), new System.Windows.Size(a.Radius, a.Radius), 0, a.SweepAngle > Math.PI, rev ? SweepDirection.Counterclockwise : SweepDirection.Clockwise, false, false);
                        else
                            gc.LineTo(P(t), false, false);
                    }
                }
            }
            g.Freeze();
            // Fill uses the layer brush, or the text brush for no layer, at 0.85 opacity.
            var fill = (grp.Key >= 0 ? ColorPen(grp.Key, 1).Brush : _palette.Text).Clone();
            fill.Opacity = 0.85;
            fill.Freeze();
            _fills.Add((fill, g));
        }
        Point P(Point2D y) => new(y.X, y.Y);
        // Pt only handles lines and arcs, which is all the chains can contain.
        Point2D Pt(SketchEntity e, bool end) => e is SketchLine l ? (end ? l.B : l.A) : (end ? ((SketchArc)e).End : ((SketchArc)e).Start);
    }

    private void DrawWorld(DrawingContext dc, Sketch sketch, bool rebuild)
    {
        if (rebuild)
        {
            // On rebuild the fills are recomputed and every open world context is closed and
            // frozen, then the state that caused the rebuild is stored.
            BuildFills(sketch);
            // zatvaranje geometrija čiji su konteksti još otvoreni
            for (int i = 0; i < _world.Count; i++)
            {
                var (pen, g, gc) = _world[i];
                gc?.Close();
                g.Freeze();
                _world[i] = (pen, g, null);
            }
            _worldSketch = sketch;
            _worldDark = _palette.IsDark;
            _worldWidth = _editor.LineWidth;
        }
        var o = _view.WorldToScreen(new Point2D(0, 0));
        // World to screen: scale x, scale and flip y, then move to the screen position of the
        // world origin.
        var xf = new MatrixTransform(new Matrix(_view.Scale, 0, 0, -_view.Scale, o.X, o.Y));
        xf.Freeze();
        foreach (var (brush, g) in _fills)
        {
            // GeometryGroup nosi view transform
            var gg = new GeometryGroup { Transform = xf, FillRule = FillRule.EvenOdd };
            gg.Children.Add(g);
            gg.Freeze();
            dc.DrawGeometry(brush, null, gg);
        }
        foreach (var (pen, g, _) in _world)
        {
            var gg = new GeometryGroup { Transform = xf };
            gg.Children.Add(g);
            gg.Freeze();
            dc.DrawGeometry(null, pen, gg);
        }
    }

    /// <summary>Dodaje liniju, luk ili krug u skupnu geometriju za zadanu olovku; false = nije moguće.</summary>
    private bool Batch(SketchEntity e, Pen pen)
    {
        // Same entity filter as Batchable; false tells the caller to draw the entity by itself.
        if (e is not SketchLine and not SketchArc and not SketchCircle || e.IsPerforation)
            return false;
        StreamGeometryContext? gc = null;
        foreach (var b in _batches)
            if (ReferenceEquals(b.Item1, pen)) { gc = b.Item3; break; }
        if (gc == null)
        {
            var g = new StreamGeometry();
            gc = g.Open();
            _batches.Add((pen, g, gc));
        }
        switch (e)
        {
            case SketchLine l:
                gc.BeginFigure(Screen(l.A), false, false);
                gc.LineTo(Screen(l.B), true, false);
                break;
            case SketchArc an:
            {
                double r = an.Radius * _view.Scale;
                gc.BeginFigure(Screen(an.Start), false, false);
                // Here points are already in screen space (y down), so arcs and circles go
                // counterclockwise and radii are scaled by the view scale.
                gc.ArcTo(Screen(an.End), new System.Windows.Size(r, r), 0, an.SweepAngle > Math.PI, SweepDirection.Counterclockwise, true, false);
                break;
            }
            case SketchCircle c:
            {
                double r = c.Radius * _view.Scale;
                var cp = Screen(c.Center);
                gc.BeginFigure(new Point(cp.X + r, cp.Y), false, true);
                gc.ArcTo(new Point(cp.X - r, cp.Y), new System.Windows.Size(r, r), 0, false, SweepDirection.Counterclockwise, true, false);
                gc.ArcTo(new Point(cp.X + r, cp.Y), new System.Windows.Size(r, r), 0, false, SweepDirection.Counterclockwise, true, false);
                break;
            }
        }
        return true;
    }

    private void FlushBatches(DrawingContext dc)
    {
        // Every batch context is still open at this point; it is closed and frozen before drawing
        // and the list is emptied for the next render.
        foreach (var (pen, g, gc) in _batches)
        {
            gc!.Close();
            g.Freeze();
            dc.DrawGeometry(null, pen, g);
        }
        _batches.Clear();
    }

    private static Geometry.Point2D TextCenter(SketchText t)
    {
        // The anchor is the lower-left corner and the box turns around it, so the centre is the
        // anchor plus the half-size vector turned by the angle. Example: width 10, height 4 at 90°
        // gives anchor + (-2, 5).
        double a = t.RotationDegrees * Math.PI / 180;
        double w2 = t.Width / 2, h2 = t.Height / 2;
        // rotacija oko sidra (donji lijevi kut); centar = sidro + R(a)·(w/2, h/2)
        return new Geometry.Point2D(
            t.Position.X + w2 * Math.Cos(a) - h2 * Math.Sin(a),
            t.Position.Y + w2 * Math.Sin(a) + h2 * Math.Cos(a));
    }

    private void DrawGrid(DrawingContext dc)
    {
        if (GridStep <= 0)
            return;
        // korak se povećava dok razmak linija ne bude barem 10 px
        double step = GridStep;
        // The step grows ×10 if even ×5 would stay under 10 px, otherwise ×5. Example: step 1 at
        // scale 0.5 gives 0.5 px → 10 (5 px) → 50 (25 px). The 1e7 cap ends the loop when the
        // scale is zero or tiny.
        while (step * _view.Scale < 10 && step < 1e7)
            step *= step * 5 * _view.Scale < 10 ? 10 : 5;
        var topLeft = World(new Point(0, 0));
        var bottomRight = World(new Point(ActualWidth, ActualHeight));
        var fine = new StreamGeometry();
        var medium = new StreamGeometry();
        var major = new StreamGeometry();
        int columns = (int)((bottomRight.X - topLeft.X) / step) + 2;
        int rows = (int)((topLeft.Y - bottomRight.Y) / step) + 2;
        // Grids needing more than 400 lines in either direction are not drawn at all.
        if (columns > 400 || rows > 400)
            return;
        using (var fineCtx = fine.Open())
        using (var mediumCtx = medium.Open())
        using (var majorCtx = major.Open())
        {
            long x0 = (long)Math.Floor(topLeft.X / step), x1 = (long)Math.Ceiling(bottomRight.X / step);
            long y0 = (long)Math.Floor(bottomRight.Y / step), y1 = (long)Math.Ceiling(topLeft.Y / step);
            for (long x = x0; x <= x1; x++)
            {
                // Each line is rounded to a whole pixel plus 0.5, so a 1 px line lands on one
                // pixel column instead of blurring across two.
                double px = Math.Round(Screen(new Point2D(x * step, 0)).X) + 0.5;
                // Every 25th line counting from the world origin is major and every 5th is medium,
                // so the heavier lines stay at fixed world positions while panning.
                var ctx = x % 25 == 0 ? majorCtx : x % 5 == 0 ? mediumCtx : fineCtx;
                ctx.BeginFigure(new Point(px, 0), false, false);
                ctx.LineTo(new Point(px, ActualHeight), true, false);
            }
            for (long y = y0; y <= y1; y++)
            {
                double py = Math.Round(Screen(new Point2D(0, y * step)).Y) + 0.5;
                var ctx = y % 25 == 0 ? majorCtx : y % 5 == 0 ? mediumCtx : fineCtx;
                ctx.BeginFigure(new Point(0, py), false, false);
                ctx.LineTo(new Point(ActualWidth, py), true, false);
            }
        }
        fine.Freeze();
        medium.Freeze();
        major.Freeze();
        // GridStrength 50 keeps the base opacities; 0 hides the grid and 100 or more doubles them,
        // capped at full opacity.
        double strength = Math.Clamp(GridStrength / 50, 0, 2);
        Pen GridPen(double opacity, double width)
        {
            var brush = _palette.Text.CloneCurrentValue();
            brush.Opacity = Math.Clamp(opacity * strength, 0, 1);
            brush.Freeze();
            var p = new Pen(brush, width);
            p.Freeze();
            return p;
        }
        dc.DrawGeometry(null, GridPen(0.12, 1), fine);
        dc.DrawGeometry(null, GridPen(0.26, 1), medium);
        dc.DrawGeometry(null, GridPen(0.46, 1.4), major);
    }

    private void DrawOrigin(DrawingContext dc)
    {
        var o = Screen(new Point2D(0, 0));
        var pen = new Pen(_palette.Muted, 1);
        dc.DrawLine(pen, o, new Point(o.X + 16, o.Y));
        dc.DrawLine(pen, o, new Point(o.X, o.Y - 16));
        dc.DrawEllipse(null, pen, o, 2, 2);
    }

    /// <summary>Četiri kutna gumba okvira selekcije: položaj na ekranu, kut i suprotni kut.</summary>
    private List<(Point screen, Point2D corner, Point2D opposite)> Handles()
    {
        var handles = new List<(Point screen, Point2D corner, Point2D opposite)>();
        // Handles exist only with the select tool and selected geometry that has bounds; a
        // selection with no width or height has none.
        if (_editor.Tool != SketchTool.Select || _editor.SelectionGeometryBounds is not { } bounds)
            return handles;
        var (min, max) = bounds;
        if (max.X - min.X < 1e-9 && max.Y - min.Y < 1e-9)
            return handles;
        // Corners in order min, (max.X, min.Y), max, (min.X, max.Y), so the opposite corner is two
        // indices on and corners 0 and 2 span the box.
        var canon = new[] { min, new Point2D(max.X, min.Y), max, new Point2D(min.X, max.Y) };
        for (int i = 0; i < 4; i++)
            handles.Add((Screen(canon[i]), canon[i], canon[(i + 2) % 4]));
        return handles;
    }

    /// <summary>Obris selekcije transformiran zadanom matricom (u svjetskim koordinatama).</summary>
    private void DrawSelectionPreview(DrawingContext dc, Pen pen, Matrix worldTransform)
    {
        // Same order-independent selection hash as StaticKey; together with the sketch reference
        // it decides whether the cached outline can be reused.
        long selHash = _editor.Selection.Count;
        foreach (var gid in _editor.Selection) selHash += gid.GetHashCode();
        var key = (_editor.Sketch, selHash);
        if (!Equals(key, _selectionGeometryKey))
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                Point P(Point2D p) => new(p.X, p.Y);
                void Add(SketchEntity e)
                {
                    switch (e)
                    {
                        case SketchLine l:
                            ctx.BeginFigure(P(l.A), false, false);
                            ctx.LineTo(P(l.B), true, false);
                            break;
                        case SketchArc an:
                            ctx.BeginFigure(P(an.Start), false, false);
                            ctx.ArcTo(P(an.End), new System.Windows.Size(an.Radius, an.Radius), 0, an.SweepAngle > Math.PI, SweepDirection.Clockwise, true, false);
                            break;
                        case SketchCircle c:
                            ctx.BeginFigure(new Point(c.Center.X + c.Radius, c.Center.Y), false, true);
                            ctx.ArcTo(new Point(c.Center.X - c.Radius, c.Center.Y), new System.Windows.Size(c.Radius, c.Radius), 0, false, SweepDirection.Clockwise, true, false);
                            ctx.ArcTo(new Point(c.Center.X + c.Radius, c.Center.Y), new System.Windows.Size(c.Radius, c.Radius), 0, false, SweepDirection.Clockwise, true, false);
                            break;
                        // Outline-font text adds its font contours through the same switch; other
                        // text adds the segments of the stroke font.
                        case SketchText t when t.IsOutlineFont:
                            foreach (var p in SketchFonts.Paths(t))
                                Add(p);
                            break;
                        case SketchText t:
                            foreach (var c in Geometry.StrokeFont.Render(t.Text, TextCenter(t), t.Height, t.RotationDegrees))
                                foreach (var s in c.Segments)
                                {
                                    ctx.BeginFigure(P(s.Start), false, false);
                                    ctx.LineTo(P(s.End), true, false);
                                }
                            break;
                    }
                }
                // Built from the stored sketch, not the drag preview, because the preview
                // transform is applied on top of it; dimensions are left out.
                foreach (var e in _editor.Sketch.Entities)
                    if (_editor.Selection.Contains(e.Id) && e is not SketchDimension)
                        Add(e);
            }
            g.Freeze();
            _selectionGeometry = g;
            _selectionGeometryKey = key;
        }
        var o = _view.WorldToScreen(new Point2D(0, 0));
        // The preview transform is applied in world space first, then the view matrix, so a move
        // offset or rotation angle is in world units.
        var m = worldTransform * new Matrix(_view.Scale, 0, 0, -_view.Scale, o.X, o.Y);
        var group = new GeometryGroup { Transform = new MatrixTransform(m) };
        group.Children.Add(_selectionGeometry!);
        dc.DrawGeometry(null, pen, group);
    }

    /// <summary>Rotacijski gumbi: 16 px izvan kutova selekcije, u smjeru dijagonale.</summary>
    private List<(Point screen, Point2D center, Point corner)> RotateHandles()
    {
        var handles = new List<(Point screen, Point2D center, Point corner)>();
        if (_editor.Tool != SketchTool.Select || _editor.SelectionGeometryBounds is not { } bounds)
            return handles;
        var (min, max) = bounds;
        var center = new Point2D((min.X + max.X) / 2, (min.Y + max.Y) / 2);
        var sc = Screen(center);
        // Same corner order as Handles. Each rotate handle sits 16 px from its corner in each
        // axis, pointing away from the box centre on screen.
        foreach (var c in new[] { min, new Point2D(max.X, min.Y), max, new Point2D(min.X, max.Y) })
        {
            var p = Screen(c);
            // An axis where the corner and the centre meet (a flat selection) gives sign 0, so the
            // handle moves only along the other axis.
            double dx = Math.Sign(p.X - sc.X), dy = Math.Sign(p.Y - sc.Y);
            handles.Add((new Point(p.X + dx * 16, p.Y + dy * 16), center, p));
        }
        return handles;
    }

    private (Point screen, Point2D center)? RotateHandleAt(Point p)
    {
        foreach (var (pos, center, _) in RotateHandles())
            if (Math.Abs(pos.X - p.X) <= 9 && Math.Abs(pos.Y - p.Y) <= 9)
                return (pos, center);
        return null;
    }

    /// <summary>Seitengriff: Mittelpunkte selektierter Strecken, die auf dem Bildschirm mindestens 24 px lang sind.</summary>
    private List<(Point screen, SketchLine line)> MidHandles()
    {
        var handles = new List<(Point screen, SketchLine line)>();
        // Side handles are limited to 1–64 selected items and hidden during move, scale and rotate
        // gestures, so they are not drawn or grabbed then.
        if (_editor.Tool != SketchTool.Select || _editor.Selection.Count == 0 || _editor.Selection.Count > 64
            || _drag is Drag.Move or Drag.Scale or Drag.Rotate)
            return handles;
        foreach (var id in _editor.Selection)
            if (_editor.Sketch.Find(id) is SketchLine l && l.Layer != SketchLayer.Construction && (l.B - l.A).Length > 1e-6)
            {
                var mid = Screen(new Point2D((l.A.X + l.B.X) / 2, (l.A.Y + l.B.Y) / 2));
                // Lines shorter than 24 px on screen get no handle, so it does not cover the
                // corner handles or the line ends.
                if ((Screen(l.A) - Screen(l.B)).Length >= 24)
                    handles.Add((mid, l));
            }
        return handles;
    }

    private SketchLine? MidHandleAt(Point p)
    {
        foreach (var (pos, line) in MidHandles())
            if (Math.Abs(pos.X - p.X) <= 7 && Math.Abs(pos.Y - p.Y) <= 7)
                return line;
        return null;
    }

    private (Point2D corner, Point2D opposite)? HandleAt(Point p)
    {
        foreach (var (pos, corner, opp) in Handles())
            if (Math.Abs(pos.X - p.X) <= 7 && Math.Abs(pos.Y - p.Y) <= 7)
                return (corner, opp);
        return null;
    }

    private void DrawScaleHandles(DrawingContext dc, Pen preview)
    {
        // Live values use up to two decimals in the current culture.
        string F(double v) => v.ToString("0.##", CultureInfo.CurrentCulture);
        var handles = Handles();
        if (handles.Count == 0)
            return;
        var outline = new Pen(_palette.Muted, 1) { DashStyle = DashStyles.Dash };
        var area = new Rect(handles[0].screen, handles[2].screen);
        dc.DrawRectangle(null, outline, area);
        foreach (var (pos, _, _) in handles)
            dc.DrawRectangle(_palette.Background, new Pen(SelectionBrush, 1.4), new Rect(pos.X - 4, pos.Y - 4, 8, 8));
        foreach (var (pos, _) in MidHandles())
            dc.DrawRectangle(SelectionBrush, new Pen(_palette.Background, 1), new Rect(pos.X - 4, pos.Y - 4, 8, 8));
        foreach (var (pos, _, corner) in RotateHandles())
        {
            // Signs point from the corner out to the handle; they place a 10 px arc with an arrow
            // head, and the sweep direction follows the quadrant so the arrow curls the same way
            // at every corner.
            double dx = Math.Sign(pos.X - corner.X), dy = Math.Sign(pos.Y - corner.Y);
            var a = new Point(pos.X - dx * 8, pos.Y + dy * 3);
            var b = new Point(pos.X + dx * 3, pos.Y - dy * 8);
            var geo = new StreamGeometry();
            using (var gc = geo.Open())
            {
                gc.BeginFigure(a, false, false);
                gc.ArcTo(b, new System.Windows.Size(10, 10), 0, false, (dx * dy) > 0 ? SweepDirection.Counterclockwise : SweepDirection.Clockwise, true, false);
                gc.BeginFigure(new Point(b.X - dx * 4, b.Y - dy * 1), false, false);
                gc.LineTo(b, true, false);
                gc.LineTo(new Point(b.X + dx * 1, b.Y + dy * 4), true, false);
            }
            geo.Freeze();
            dc.DrawEllipse(_palette.Background, null, pos, 10, 10);
            dc.DrawGeometry(null, new Pen(SelectionBrush, 2), geo);
        }
        // While rotating, the outline preview turns by the live angle around the pivot and the
        // angle is shown at the cursor; the scale preview is skipped.
        if (_drag == Drag.Rotate) // obris zakrenut za privremeni kut + numeričko očitanje
        {
            var m = Matrix.Identity;
            m.RotateAt(_rotateDegrees, _rotateCenter.X, _rotateCenter.Y);
            DrawSelectionPreview(dc, preview, m);
            DrawLiveDimensions(dc, _rotateDegrees.ToString("0.#", CultureInfo.CurrentCulture) + "°   (Shift = po 15°)");
            return;
        }
        if (_drag != Drag.Scale)
            return;
        // pregled skalirane selekcije
        var m2 = Matrix.Identity;
        // Scaling around the fixed corner; the readout shows the new width and height and one
        // percentage, or one per axis when the factors differ.
        m2.ScaleAt(_scaleFactor, _scaleFactorY, _scaleAnchor.X, _scaleAnchor.Y);
        DrawSelectionPreview(dc, preview, m2);
        var (min, max) = _editor.SelectionGeometryBounds!.Value;
        DrawLiveDimensions(dc, F((max.X - min.X) * _scaleFactor) + " × " + F((max.Y - min.Y) * _scaleFactorY)
            + (Math.Abs(_scaleFactor - _scaleFactorY) < 1e-9 ? "   (" + F(_scaleFactor * 100) + " %)" : "   (" + F(_scaleFactor * 100) + " % × " + F(_scaleFactorY * 100) + " %)"));
    }

    private void DrawLiveDimensions(DrawingContext dc, string text)
    {
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var tx = new FormattedText(text, CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, LabelFace, 13, _palette.Text, dpi);
        var c = Screen(_editor.Cursor.Point);
        double w = tx.Width + 10, h = tx.Height + 4;
        // The box sits 16 px right and 18 px below the cursor, and moves to the other side of the
        // cursor on any edge where it would leave the canvas.
        double x = c.X + 16, y = c.Y + 18;
        if (x + w > ActualWidth)
            x = c.X - 16 - w;
        if (y + h > ActualHeight)
            y = c.Y - 18 - h;
        var rect = new Rect(x, y, w, h);
        dc.DrawRoundedRectangle(_palette.Background, new Pen(SelectionBrush, 1), rect, 3, 3);
        dc.DrawText(tx, new Point(x + 5, y + 2));
    }

    private static Brush Freeze(Brush b)
    {
        b.Freeze();
        return b;
    }
    private static readonly Brush AccentBlue = Freeze(new SolidColorBrush(Color.FromRgb(0x1F, 0x7A, 0xE0)));
    private static readonly Brush DrivingDark = Freeze(new SolidColorBrush(Color.FromRgb(0xE3, 0xC5, 0x6A)));
    private static readonly Brush DrivingLight = Freeze(new SolidColorBrush(Color.FromRgb(0xB4, 0x53, 0x09)));
    private static readonly Brush DrivenDark = Freeze(new SolidColorBrush(Color.FromRgb(0x64, 0xB5, 0xF6)));
    private static readonly Brush DrivenLight = Freeze(new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)));
    private static readonly Brush RelationBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)));
    private static readonly Brush RelationFillDark = Freeze(new SolidColorBrush(Color.FromArgb(0xC0, 0x0B, 0x13, 0x24)));
    private static readonly Brush RelationFillLight = Freeze(new SolidColorBrush(Color.FromArgb(0xD0, 0xFF, 0xFF, 0xFF)));

    /// <summary>
    /// Static, so every canvas in the process shares one grid strength; it is part of the static
    /// cache key, so a change shows on the next render.
    /// </summary>
    public static double GridStrength { get; set; } = 50;

    private void DrawCursor(DrawingContext dc)
    {
        if (_editor.Tool == SketchTool.Select)
        {
            // With the select tool, only an endpoint snap is shown, and only when something is
            // selected, as a hint that the point can be dragged.
            if (_editor.Cursor.Kind == SnapKind.Endpoint && _editor.Selection.Count > 0)
            {
                var q = Screen(_editor.Cursor.Point);
                dc.DrawRectangle(null, new Pen(_palette.Spacing, 1.6), new Rect(q.X - 5, q.Y - 5, 10, 10));
            }
            return;
        }
        // While the cursor is on a line or arc but not snapped to its midpoint, that midpoint is
        // marked so the user can see where a midpoint snap would land.
        if (_editor.Cursor.Kind != SnapKind.Midpoint && _editor.Cursor.Entity is Guid mv)
        {
            var hit = _editor.Sketch.Find(mv);
            if (hit is SketchLine or SketchArc)
            {
                var m = Screen(hit is SketchLine l ? l.Midpoint : ((SketchArc)hit).Midpoint);
                dc.DrawEllipse(null, new Pen(_palette.Muted, 1.6), m, 4, 4);
                dc.DrawEllipse(_palette.Muted, null, m, 1.5, 1.5);
            }
        }
        var track = new Pen(_palette.Spacing, 1.2);
        // Tracked points (used for alignment snapping) are drawn as small crosses.
        foreach (var t in _editor.Tracked)
        {
            var c = Screen(t);
            dc.DrawLine(track, new Point(c.X - 4, c.Y - 4), new Point(c.X + 4, c.Y + 4));
            dc.DrawLine(track, new Point(c.X - 4, c.Y + 4), new Point(c.X + 4, c.Y - 4));
        }
        var p = Screen(_editor.Cursor.Point);
        // With no snap there is no glyph; a snap kind not listed below gets a small filled dot.
        if (_editor.Cursor.Kind == SnapKind.None)
            return;
        var bright = new Pen(_palette.Spacing, 2);
        switch (_editor.Cursor.Kind)
        {
            case SnapKind.Endpoint:
                dc.DrawRectangle(null, bright, new Rect(p.X - 6, p.Y - 6, 12, 12));
                break;
            case SnapKind.Midpoint:
                // The midpoint glyph gets a wide background ring first so it stays readable over
                // strokes.
                dc.DrawEllipse(null, new Pen(_palette.Background, 4), p, 6, 6);
                dc.DrawEllipse(_palette.Spacing, new Pen(_palette.Text, 1.2), p, 5, 5);
                break;
            case SnapKind.Center:
                dc.DrawEllipse(null, bright, p, 7, 7);
                break;
            case SnapKind.Intersection:
                var geo = new StreamGeometry();
                using (var gc = geo.Open())
                {
                    gc.BeginFigure(new Point(p.X, p.Y - 7), false, true);
                    gc.LineTo(new Point(p.X + 7, p.Y), true, false);
                    gc.LineTo(new Point(p.X, p.Y + 7), true, false);
                    gc.LineTo(new Point(p.X - 7, p.Y), true, false);
                }
                dc.DrawGeometry(null, bright, geo);
                break;
            case SnapKind.Quadrant:
                dc.DrawLine(bright, new Point(p.X - 6, p.Y - 6), new Point(p.X + 6, p.Y + 6));
                dc.DrawLine(bright, new Point(p.X - 6, p.Y + 6), new Point(p.X + 6, p.Y - 6));
                break;
            case SnapKind.Perpendicular:
                dc.DrawEllipse(null, bright, new Point(p.X, p.Y + 3), 5, 5);
                dc.DrawLine(bright, new Point(p.X - 8, p.Y - 2), new Point(p.X + 8, p.Y - 2));
                break;
            case SnapKind.Tangent:
                dc.DrawLine(bright, new Point(p.X - 7, p.Y + 6), new Point(p.X + 7, p.Y + 6));
                dc.DrawLine(bright, new Point(p.X, p.Y + 6), new Point(p.X, p.Y - 8));
                break;
            case SnapKind.Alignment:
                var ap = new Pen(_palette.Spacing, 1.4) { DashStyle = DashStyles.Dash };
                // Dashed guides run from each aligned reference point to the cursor, one per axis
                // that matched.
                if (_editor.Cursor.AlignX is { } ax)
                    dc.DrawLine(ap, Screen(ax), p);
                if (_editor.Cursor.AlignY is { } ay)
                    dc.DrawLine(ap, Screen(ay), p);
                dc.DrawLine(bright, new Point(p.X - 4, p.Y), new Point(p.X + 4, p.Y));
                dc.DrawLine(bright, new Point(p.X, p.Y - 4), new Point(p.X, p.Y + 4));
                break;
            default:
                dc.DrawEllipse(_palette.Spacing, null, p, 3, 3);
                break;
        }
    }

    private void Draw(DrawingContext dc, SketchEntity e, Pen pen, Brush textBrush)
    {
        switch (e)
        {
            case SketchLine l when l.IsPerforation:
                // perforacija: točkasta cijela linija i pune crtice
                dc.DrawLine(new Pen(_palette.Muted, 0.6) { DashStyle = DashStyles.Dot }, Screen(l.A), Screen(l.B));
                foreach (var (a2, b2) in l.Dashes())
                    dc.DrawLine(pen, Screen(a2), Screen(b2));
                break;
            case SketchLine l:
                dc.DrawLine(pen, Screen(l.A), Screen(l.B));
                break;
            case SketchCircle c when c.IsPerforation:
                dc.DrawEllipse(null, new Pen(_palette.Muted, 0.6) { DashStyle = DashStyles.Dot }, Screen(c.Center), c.Radius * _view.Scale, c.Radius * _view.Scale);
                foreach (var a in c.DashArcs())
                    DrawArc(dc, pen, a);
                break;
            case SketchArc a when a.IsPerforation:
                DrawArc(dc, new Pen(_palette.Muted, 0.6) { DashStyle = DashStyles.Dot }, a);
                foreach (var d in a.DashArcs())
                    DrawArc(dc, pen, d);
                break;
            case SketchCircle c:
                dc.DrawEllipse(null, pen, Screen(c.Center), c.Radius * _view.Scale, c.Radius * _view.Scale);
                break;
            case SketchArc a:
                DrawArc(dc, pen, a);
                break;
            case SketchText t when t.IsOutlineFont:
                // tekst s obrisnim fontom: konture iz fonta, po želji s ispunom
                if (SketchFonts.Paths(t) is { Count: > 0 } paths)
                {
                    var g = new StreamGeometry { FillRule = FillRule.EvenOdd };
                    using (var gc = g.Open())
                    {
                        Geometry.Point2D? moveTo = null;
                        foreach (var l in paths.OfType<SketchLine>())
                        {
                            // Contour segments are joined into one figure while each starts where
                            // the last ended (within 1e-6); a gap starts a new figure, which is
                            // filled only when the text is filled.
                            if (moveTo is not { } mv || (mv - l.A).Length > 1e-6)
                            {
                                gc.BeginFigure(Screen(l.A), t.Fill, true);
                            }
                            gc.LineTo(Screen(l.B), true, false);
                            moveTo = l.B;
                        }
                    }
                    g.Freeze();
                    Brush? fill = null;
                    if (t.Fill)
                    {
                        fill = (t.ColorLayer >= 0 ? ColorPen(t.ColorLayer, 1).Brush : _palette.Text).Clone();
                        fill.Opacity = 0.85;
                        fill.Freeze();
                    }
                    dc.DrawGeometry(fill, pen, g);
                }
                else
                {
                    foreach (var c in Geometry.StrokeFont.Render(t.Text, TextCenter(t), t.Height, t.RotationDegrees))
                        foreach (var s in c.Segments)
                            dc.DrawLine(pen, Screen(s.Start), Screen(s.End));
                }
                break;
            case SketchText t:
                foreach (var c in Geometry.StrokeFont.Render(t.Text, TextCenter(t), t.Height, t.RotationDegrees))
                    foreach (var s in c.Segments)
                        dc.DrawLine(pen, Screen(s.Start), Screen(s.End));
                break;
            case SketchDimension d:
                DrawDimension(dc, d, pen, textBrush);
                break;
        }
    }

    private void DrawArc(DrawingContext dc, Pen pen, SketchArc a)
    {
        var geo = new StreamGeometry();
        using (var gc = geo.Open())
        {
            gc.BeginFigure(Screen(a.Start), false, false);
            double r = a.Radius * _view.Scale;
            // Screen space (y down) means counterclockwise here; the radius is scaled to pixels
            // and the large-arc flag set past π.
            gc.ArcTo(Screen(a.End), new System.Windows.Size(r, r), 0, a.SweepAngle > Math.PI, SweepDirection.Counterclockwise, true, false);
        }
        dc.DrawGeometry(null, pen, geo);
    }

    /// <summary>
    /// With names shown and a named dimension: "name = formula (value)", or "name = value" without
    /// a formula; otherwise only the value label.
    /// </summary>
    private string DimensionText(SketchDimension d) =>
        ShowDimensionNames && d.Name != null
            ? $"{d.Name} = {d.Formula ?? d.Label}" + (d.Formula != null ? " (" + d.Label + ")" : "")
            : d.Label;

    private void DrawDimension(DrawingContext dc, SketchDimension d, Pen pen, Brush brush)
    {
        var (from, to) = d.DimensionLine;
        var a = Screen(from);
        var b = Screen(to);
        if (d.Ordinate)
        {
            // linija od točke koordinate do natpisa
            double ddx = b.X - a.X, ddy = b.Y - a.Y, L = Math.Sqrt(ddx * ddx + ddy * ddy);
            // The leader starts 3 px from the measured point so it does not cover it, and is
            // skipped under 4 px.
            if (L > 4)
                dc.DrawLine(pen, new Point(a.X + ddx / L * 3, a.Y + ddy / L * 3), b);
            // A zero-length leader has no direction, so horizontal ordinates fall back to π/2 and
            // all others to 0.
            OrdinateLabel(dc, DimensionText(d), b, L > 1e-9 ? Math.Atan2(ddy, ddx) : d.Kind == DimensionKind.Horizontal ? Math.PI / 2 : 0, brush);
            return;
        }
        switch (d.Kind)
        {
            case DimensionKind.Horizontal:
            case DimensionKind.Vertical:
            case DimensionKind.Aligned:
                // Extension lines from both measured points, the dimension line, arrows at both
                // ends, then the label at the middle along the line.
                Extension(dc, pen, Screen(d.P1), a);
                Extension(dc, pen, Screen(d.P2), b);
                dc.DrawLine(pen, a, b);
                Arrow(dc, pen, b, a);
                Arrow(dc, pen, a, b);
                var mid = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                Label(dc, DimensionText(d), mid, Math.Atan2(b.Y - a.Y, b.X - a.X), brush);
                break;
            case DimensionKind.Angle:
            {
                var (center, radius, start, sweep) = d.AngleArc;
                // A small minimum sweep keeps a zero angle drawable as an arc.
                var arcc = new SketchArc(center, radius, start, Math.Max(sweep, 1e-6));
                DrawArc(dc, pen, arcc);
                // pomoćne linije od krakova do krajeva luka
                var endA = Screen(arcc.Start);
                var endB = Screen(arcc.End);
                // Each leader goes from the arm at min(radius, arm length) out to the arc end; if
                // the arm already reaches the arc, the leader has zero length.
                dc.DrawLine(pen, Screen(SketchMath.Polar(center, Math.Min(radius, (d.P2 - center).Length), start)), endA);
                dc.DrawLine(pen, Screen(SketchMath.Polar(center, Math.Min(radius, (d.P3 - center).Length), start + sweep)), endB);
                // Arrow tips are 0.2 rad from each arc end, or a third of the sweep when that is
                // smaller, so the two arrows do not overlap on small angles.
                var tipA = Screen(SketchMath.Polar(center, radius, start + Math.Min(0.2, sweep / 3)));
                var tipB = Screen(SketchMath.Polar(center, radius, start + sweep - Math.Min(0.2, sweep / 3)));
                Arrow(dc, pen, tipA, endA);
                Arrow(dc, pen, tipB, endB);
                var lab = Screen(SketchMath.Polar(center, radius, start + sweep / 2));
                Label(dc, DimensionText(d), lab, 0, brush);
                break;
            }
            default:
                // Diameter: arrows at both ends of the line through the circle. Other kinds: one
                // arrow from P1 to the line end. Both then run a leader to Location for the label.
                if (d.Kind == DimensionKind.Diameter)
                {
                    dc.DrawLine(pen, a, b);
                    Arrow(dc, pen, a, b);
                    Arrow(dc, pen, b, a);
                }
                else
                {
                    dc.DrawLine(pen, Screen(d.P1), b);
                    Arrow(dc, pen, Screen(d.P1), b);
                }
                var end = Screen(d.Location);
                dc.DrawLine(pen, b, end);
                Label(dc, DimensionText(d), end, 0, brush);
                break;
        }
    }

    private static void Extension(DrawingContext dc, Pen pen, Point from, Point to)
    {
        double dx = to.X - from.X, dy = to.Y - from.Y, len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 4)
            return;
        dx /= len;
        dy /= len;
        // The line starts 3 px off the feature and runs 3 px past the dimension line; under 4 px
        // it is left out.
        dc.DrawLine(pen, new Point(from.X + dx * 3, from.Y + dy * 3), new Point(to.X + dx * 3, to.Y + dy * 3));
    }

    private static void Arrow(DrawingContext dc, Pen pen, Point from, Point to)
    {
        double dx = to.X - from.X, dy = to.Y - from.Y, len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 1)
            return;
        dx /= len;
        dy /= len;
        const double size = 7, half = 2;
        var geo = new StreamGeometry();
        using (var gc = geo.Open())
        {
            gc.BeginFigure(to, true, true);
            // A filled triangle with its tip at 'to', 7 px long and 4 px wide, pointing from
            // 'from' towards 'to'; under 1 px there is no direction, so nothing is drawn.
            gc.LineTo(new Point(to.X - dx * size - dy * half, to.Y - dy * size + dx * half), false, false);
            gc.LineTo(new Point(to.X - dx * size + dy * half, to.Y - dy * size - dx * half), false, false);
        }
        geo.Freeze();
        dc.DrawGeometry(pen.Brush, null, geo);
    }

    /// <summary>Položaj natpisa mjere na ekranu.</summary>
    public Point? LabelPoint(SketchDimension d)
    {
        var (from, to) = d.DimensionLine;
        var a = Screen(from);
        var b = Screen(to);
        if (d.Ordinate)
            return b;
        switch (d.Kind)
        {
            case DimensionKind.Horizontal:
            case DimensionKind.Vertical:
            case DimensionKind.Aligned:
            {
                double ang = Math.Atan2(b.Y - a.Y, b.X - a.X);
                // Same flip as Label, then 9 px along the normal on the text side, which puts the
                // point near the middle of the drawn label.
                if (ang > Math.PI / 2 || ang < -Math.PI / 2)
                    ang += Math.PI;
                var mid = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                return new Point(mid.X + Math.Sin(ang) * 9, mid.Y - Math.Cos(ang) * 9);
            }
            case DimensionKind.Angle:
            {
                var (center, radius, start, sweep) = d.AngleArc;
                return Screen(SketchMath.Polar(center, radius, start + sweep / 2));
            }
            default:
                return Screen(d.Location);
        }
    }

    private void Label(DrawingContext dc, string text, Point at, double angle, Brush brush)
    {
        // Angles past ±90° turn by 180° so the text never reads upside down; the text sits centred
        // just above the line.
        if (angle > Math.PI / 2 || angle < -Math.PI / 2)
            angle += Math.PI; // tekst uvijek uspravan
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var tx = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, LabelFace, 12, brush, dpi);
        dc.PushTransform(new TranslateTransform(at.X, at.Y));
        dc.PushTransform(new RotateTransform(angle * 180 / Math.PI));
        dc.DrawText(tx, new Point(-tx.Width / 2, -tx.Height - 1));
        dc.Pop();
        dc.Pop();
    }

    /// <summary>Natpis koordinatne mjere uz kraj linije, okrenut da ostane čitljiv.</summary>
    private void OrdinateLabel(DrawingContext dc, string text, Point end, double angle, Brush brush)
    {
        // Flips when the leader points left or straight down on screen (π/2, within 1e-6), but not
        // straight up; the text then turns 180° and is drawn right-aligned 4 px beyond the end, so
        // it reads from left to right.
        bool flip = angle > Math.PI / 2 - 1e-6 || angle < -Math.PI / 2 - 1e-6;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var tx = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, LabelFace, 12, brush, dpi);
        dc.PushTransform(new TranslateTransform(end.X, end.Y));
        dc.PushTransform(new RotateTransform((flip ? angle + Math.PI : angle) * 180 / Math.PI));
        dc.DrawText(tx, new Point(flip ? -tx.Width - 4 : 4, -tx.Height / 2));
        dc.Pop();
        dc.Pop();
    }
    private static readonly Typeface LabelFace = new(Theme.UiFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    #endregion
}
