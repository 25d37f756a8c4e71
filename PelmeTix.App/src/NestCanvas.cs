/*
 * Draws the current sheet of a nesting layout and turns mouse, keyboard and drag-and-drop input
 * into view model calls. It stacks three child visuals: part content and a pulsing red highlight
 * layer, both in world coordinates under the view matrix, and a screen-space overlay with text,
 * selection outlines, drag previews and the selection rectangle. Pan and zoom only swap the world
 * visuals' transforms and re-record the overlay; content is re-recorded once the scale has drifted
 * and the user pauses. A single `_mode` field drives each gesture: mouse down picks the mode, move
 * advances it, up commits it, and lost capture or Escape cancels it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PelmeTix.Domain;
using PelmeTix.Editor;
using PelmeTix.Geometry;
using Point2D = PelmeTix.Geometry.Point2D;

namespace PelmeTix.App;

public sealed partial class NestCanvas : FrameworkElement
{
    /// <summary>
    /// Data format under which a dropped part id is read as a string; `OnDrop` parses it as a
    /// `Guid` and ignores it if parsing fails.
    /// </summary>
    public const string PartDragFormat = "PelmeTix.PartId";

    /// <summary>
    /// Gesture states. PendingSelect means the button went down on a part but the cursor has not
    /// yet moved more than 4 px, so it can still become a click or a drag.
    /// </summary>
    private enum Mode { None, PendingSelect, DragParts, RubberBand, Pan, ZoomWindow }

    /// <summary>
    /// Each view model event that changes content or overlay re-records the matching visual through
    /// this reference.
    /// </summary>
    private readonly MainViewModel _vm;
    /// <summary>
    /// Recorded in world coordinates and shown through `ViewMatrix`, so panning and zooming only
    /// replace its transform.
    /// </summary>
    private readonly DrawingVisual _content = new();
    /// <summary>
    /// Drawn directly in screen pixels with no transform, so it must be re-recorded after every
    /// view change.
    /// </summary>
    private readonly DrawingVisual _overlay = new();
    /// <summary>
    /// Shares the content transform and is fully redrawn on each pulse tick, so the highlight
    /// animates without re-recording the content.
    /// </summary>
    private readonly DrawingVisual _risk = new();
    /// <summary>
    /// Continuous time base for the pulse phase, so the sine does not depend on how regularly the
    /// timer fires.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _pulseClock = System.Diagnostics.Stopwatch.StartNew();
    private readonly DispatcherTimer _pulseTimer;
    private readonly DispatcherTimer _rerecordTimer;
    /// <summary>
    /// Scale at which content was last recorded; `ApplyViewTransform` schedules a re-record when
    /// the current scale differs by more than 5 %, or when this is zero or less.
    /// </summary>
    private double _recordedScale;
    /// <summary>
    /// Each entry holds a shape, its placement matrix and a flag; flagged entries pulse faster (0.9
    /// s against 1.4 s) and more strongly.
    /// </summary>
    private List<(System.Windows.Media.Geometry Geom, Matrix Xf, bool Shard)> _riskItems = new();
    private readonly ViewTransform _view = new();
    private CanvasPalette _palette = CanvasPalette.Dark;

    private Mode _mode;
    /// <summary>
    /// Press position in screen and world coordinates. Drag deltas, the rubber band and the zoom
    /// window are all measured from here.
    /// </summary>
    private Point _mouseDownScreen;
    private Point2D _mouseDownWorld;
    /// <summary>
    /// Previous mouse position; panning moves the view by the step from this point, and the rubber
    /// band uses it as its moving corner.
    /// </summary>
    private Point _lastScreen;
    private Point2D _currentWorld;
    /// <summary>
    /// Placement hit at the press; a PendingSelect gesture turns into a drag only when this is set.
    /// </summary>
    private Guid? _pressedPlacement;
    /// <summary>
    /// While Space is held, the left button pans instead of selecting.
    /// </summary>
    private bool _spaceDown;
    /// <summary>
    /// While Z is held, a left press draws a zoom window instead of selecting.
    /// </summary>
    private bool _zoomKeyDown;
    /// <summary>
    /// Button that started the current gesture; a release of any other button is ignored.
    /// </summary>
    private MouseButton _modeButton;
    /// <summary>
    /// Raised instead of zooming out (wheel or '-') when the view is already within 1 % of the fit
    /// scale and a handler is attached.
    /// </summary>
    public event EventHandler? ZoomedOutBeyondFit;

    // Nejlepší přítomný měřítkový faktor — zmenšení pohledu pod něj otevře celé rozložení.
    private double _fitScale;

    private SheetLayout? _skeletonPending;
    private (Guid, PartGeometry, double, System.Windows.Media.Geometry)? _marginCache;

    /// <summary>
    /// Stays true until a fit runs with a non-zero size; `FitToSheet` sets it back whenever the
    /// element has no size yet.
    /// </summary>
    private bool _needsFit = true;

    /// <summary>
    /// Children are added as content, risk, overlay, matching `GetVisualChild`, so the overlay is
    /// drawn on top.
    /// </summary>
    public NestCanvas(MainViewModel vm)
    {
        _vm = vm;
        // Focusable so the key handlers receive input; every mouse press calls `Focus()`.
        Focusable = true;
        FocusVisualStyle = null;
        AllowDrop = true;
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        AddVisualChild(_content);
        AddVisualChild(_risk);
        AddVisualChild(_overlay);

        // Each 50 ms tick redraws only the risk layer.
        _pulseTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(50) };
        _pulseTimer.Tick += (_, _) => DrawRisk();
        // Průběžný zoom mění měřítko každou snímku animace — obsah se přepíše až po
        // krátké prodlevě, což zůstane ostré i s velmi detailními (obrysovými) díly.
        _rerecordTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(120) };
        // Stopped first so it fires once per restart, acting as a debounce for
        // `ApplyViewTransform`.
        _rerecordTimer.Tick += (_, _) =>
        {
            _rerecordTimer.Stop();
            RecordContent();
        };

        // The overlay is re-recorded as well because selection outlines, labels and dimensions
        // depend on the content.
        vm.CanvasContentChanged += (_, _) =>
        {
            RecordContent();
            RecordOverlay();
        };
        vm.CanvasOverlayChanged += (_, _) => RecordOverlay();
        vm.FitRequested += (_, _) => FitToSheet();
        // First sized layout fits the sheet. If the view is still within 2 % of the fit scale it
        // re-fits to follow the resize (fit 0.5, current 0.505: 0.01 < 0.02, so re-fit). Otherwise
        // only the screen-space overlay is redrawn.
        SizeChanged += (_, _) =>
        {
            if (_needsFit && ActualWidth > 0)
            {
                FitToSheet();
                _needsFit = false;
            }
            else if (_fitScale > 0 && Math.Abs(_view.Scale / _fitScale - 1) < 0.02 && ActualWidth > 0 && ActualHeight > 0)
            {
                FitToSheet();
            }
            else
            {
                RecordOverlay();
            }
        };
    }

    /// <summary>
    /// Frozen brushes can be held in static fields and shared by every instance, and WPF does not
    /// need to watch them for changes.
    /// </summary>
    private static Brush CreateFrozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static readonly Brush SkeletonBrush = CreateFrozen(Color.FromRgb(168, 85, 247));
    private static readonly Brush BridgeBrush = CreateFrozen(Color.FromRgb(245, 158, 11));
    private static readonly Brush LeadBrush = CreateFrozen(Color.FromRgb(31, 122, 224));
    private static readonly Brush PreviewBridgeBrush = Frozen(new SolidColorBrush(Color.FromRgb(255, 213, 0)));
    private static readonly Brush GrateBrush = Frozen(new SolidColorBrush(Color.FromArgb(112, 138, 147, 166)));

    /// <summary>
    /// `InvalidateVisual` repaints the background from `OnRender`, and both visuals are re-recorded
    /// because their brushes come from the palette.
    /// </summary>
    public CanvasPalette Palette
    {
        get => _palette;
        set { _palette = value; InvalidateVisual(); RecordContent(); RecordOverlay(); }
    }

    /// <summary>
    /// Must equal the number of children `GetVisualChild` can return.
    /// </summary>
    protected override int VisualChildrenCount => 3;

    private static Brush Frozen(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Index 0 is the bottom layer; any index of 2 or more returns the overlay.
    /// </summary>
    protected override Visual GetVisualChild(int index) =>
        index switch { 0 => _content, 1 => _risk, _ => _overlay };

    /// <summary>
    /// Only the background is painted here; child visuals are drawn above it.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(_palette.Background, null, new Rect(0, 0, ActualWidth, ActualHeight));
    }

    /// <summary>
    /// Copies the view's world matrix into a WPF `Matrix`. It serves as the transform of the world
    /// visuals and is post-multiplied onto placement matrices when the overlay draws in screen
    /// space.
    /// </summary>
    private Matrix ViewMatrix
    {
        get
        {
            var m = _view.WorldMatrix;
            return new Matrix(m.a, m.b, m.c, m.d, m.offsetX, m.offsetY);
        }
    }

    /// <summary>Je zobrazení otočené o šířku plechu, aby výška byla na obrazovce?</summary>
    private bool ViewRotated => _view.Quarter != 0;

    /// <summary>
    /// Returns the number of quarter turns, 0 or 1. Only landscape stock (width greater than
    /// height) can turn. Portrait always turns, AsNested never does, and otherwise the view turns
    /// only when the element is more than 5 % taller than wide and its window is also taller than
    /// wide (element 800 × 900: 900 &gt; 840).
    /// </summary>
    private int WantedQuarter(SheetStock? stock)
    {
        if (stock == null || stock.WidthMm <= stock.HeightMm) return 0;
        return _vm.Settings.SheetView switch
        {
            SheetViewMode.Portrait => 1,
            SheetViewMode.AsNested => 0,
            _ => ActualHeight > ActualWidth * 1.05
                 && Window.GetWindow(this) is { ActualHeight: > 0 } w
                 && w.ActualHeight > w.ActualWidth
                    ? 1
                    : 0,
        };
    }

    private Point2D ToWorld(Point screen) => _view.ScreenToWorld(new Point2D(screen.X, screen.Y));

    private Point ToScreen(Point2D world)
    {
        var s = _view.WorldToScreen(world);
        return new Point(s.X, s.Y);
    }

    /// <summary>
    /// With zero size it only marks `_needsFit`, and `SizeChanged` retries later.
    /// </summary>
    public void FitToSheet()
    {
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            _needsFit = true;
            return;
        }

        var stock = _vm.CurrentStock;
        // Without stock, a 3000 × 1500 mm area is fitted.
        double sheetW = stock?.WidthMm ?? 3000, sheetH = stock?.HeightMm ?? 1500;
        // Starts from the sheet rectangle and grows it by every placement's bounds, so parts lying
        // outside the sheet stay in view.
        double minX = 0, minY = 0, maxX = sheetW, maxY = sheetH;

        var sheet = _vm.CurrentSheet;
        if (sheet != null)
        {
            foreach (var p in sheet.Placements)
            {
                var part = _vm.State.FindPart(p.PartId);
                // Placements whose part cannot be found are left out of the bounds.
                if (part == null) continue;
                var (pminX, pminY, pmaxX, pmaxY) = ProjectOperations.BoundsOf(part, p);
                minX = Math.Min(minX, pminX);
                minY = Math.Min(minY, pminY);
                maxX = Math.Max(maxX, pmaxX);
                maxY = Math.Max(maxY, pmaxY);
            }
        }

        // The orientation is chosen before `Fit` runs.
        _view.Quarter = WantedQuarter(stock);
        _view.Fit(minX, minY, maxX, maxY, ActualWidth, ActualHeight, paddingPixels: 30);
        // Saved for the zoom-out limit and for the re-fit test in `SizeChanged`.
        _fitScale = _view.Scale;
        RecordContent();
        RecordOverlay();
    }

    /// <summary>
    /// New transforms are cheap. The content keeps its recorded detail until the scale drifts by
    /// more than 5 % (recorded 2.0, now 2.12 = 6 %). Each call restarts the 120 ms timer, so
    /// continuous zooming re-records only once it pauses.
    /// </summary>
    private void ApplyViewTransform()
    {
        _content.Transform = new MatrixTransform(ViewMatrix);
        _risk.Transform = new MatrixTransform(ViewMatrix);
        if (_recordedScale <= 0 || Math.Abs(_view.Scale / _recordedScale - 1) > 0.05)
        {
            _rerecordTimer.Stop();
            _rerecordTimer.Start();
        }

        RecordOverlay();
    }

    /// <summary>
    /// `RenderOpen` clears the layer, so an empty list leaves it blank.
    /// </summary>
    private void DrawRisk()
    {
        using var dc = _risk.RenderOpen();
        if (_riskItems.Count == 0)
        {
            return;
        }

        // One screen pixel in world units; pens are defined in world space, so 2.2 × this gives
        // about 2.2 px on screen at any zoom.
        double hairline = 1 / Math.Max(1e-9, _view.Scale);
        double t = _pulseClock.Elapsed.TotalSeconds;
        foreach (var (geom, xf, shard) in _riskItems)
        {
            double period = shard ? 0.9 : 1.4;
            // `pulse` runs between 0 and 1. At its peak, flagged fills reach alpha 220 (70 + 150)
            // and the others 160 (40 + 120); the stroke peaks at 255.
            double pulse = 0.5 + 0.5 * Math.Sin(2 * Math.PI * t / period);
            var fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(shard ? 70 + 150 * pulse : 40 + 120 * pulse), 229, 27, 27));
            var pen = new Pen(new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(120 + 135 * pulse), 255, 48, 48)), 2.2 * hairline)
            {
                LineJoin = PenLineJoin.Round,
            };
            dc.PushTransform(new MatrixTransform(xf));
            dc.DrawGeometry(fill, pen, geom);
            dc.Pop();
        }
    }

    /// <summary>Detail letícího dílu v čase normalizovaném k bodu usazení (t = 1). Za ním se
    /// dil rozpuáí, točí, zvětšuje a padá dolů — proto není letu pevná doba, ale podíl.</summary>
    private static void DrawFlying(
        DrawingContext dc, Part part, Placement p, SheetStock stock, double t,
        double spin, double grow, Brush fill, Pen pen)
    {
        // Eases the offset by t. At t = 0, settle = 1 − 2.2 + 1.2 = 0, so back = 1 and the full
        // offset applies. At t = 1, back = 0 and the part sits at its placement. At t = 0.5,
        // settle = 1 − 0.275 + 0.3 = 1.025, a slight overshoot.
        double settle = 1 + 2.2 * Math.Pow(t - 1, 3) + 1.2 * Math.Pow(t - 1, 2);
        double back = 1 - settle;
        var (minx, miny, maxx, maxy) = ProjectOperations.BoundsOf(part, p);
        double cx = (minx + maxx) / 2, cy = (miny + maxy) / 2;
        // The start offset is 55 % of the sheet height plus the part's own height along Y, with a
        // sideways shift of −15 % of that.
        double drop = stock.HeightMm * 0.55 + (maxy - miny);

        var matrix = RenderCache.PlacementMatrix(p);
        // Applied after the placement matrix: scale and rotation pivot on the placed bounding-box
        // centre, then the offset is added.
        matrix.ScaleAt(1 + grow * back, 1 + grow * back, cx, cy);
        // The spin factor reaches zero at t ≈ 0.87, so rotation stops before the part settles.
        matrix.RotateAt(spin * Math.Max(0, 1 - Math.Min(1, t * 1.15)), cx, cy);
        matrix.Translate(-0.15 * drop * back, drop * back);
        // Fully opaque from t = 0.4 on.
        dc.PushOpacity(Math.Clamp(t * 2.5, 0, 1));
        dc.PushTransform(new MatrixTransform(matrix));
        dc.DrawGeometry(fill, pen, RenderCache.GeometryOf(part.Geometry));
        // Two pops match the opacity and transform pushes.
        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// Status checks come before the lock check, so a locked part that collides or lies outside
    /// still shows the warning colours. A spacing violation keeps the part fill and changes only
    /// the outline.
    /// </summary>
    private (Brush Fill, Brush Stroke) BrushesFor(Part part, Placement p, PlacementStatus status)
    {
        return status switch
        {
            PlacementStatus.Collision => (_palette.Collision, _palette.CollisionStroke),
            PlacementStatus.OutsideSheet => (_palette.Outside, _palette.CollisionStroke),
            PlacementStatus.SpacingViolation => (RenderCache.BrushesOf(part.ColorArgb).Fill, _palette.Spacing),
            _ when p.Locked || part.Locked => (_palette.LockedFill, _palette.LockedStroke),
            _ => (RenderCache.BrushesOf(part.ColorArgb).Fill, RenderCache.BrushesOf(part.ColorArgb).Outline),
        };
    }

    /// <summary>
    /// Everything here is in screen pixels: points pass through `ToScreen`, and outlines use
    /// placement matrices multiplied by `ViewMatrix`.
    /// </summary>
    private void RecordOverlay()
    {
        using var dc = _overlay.RenderOpen();
        var state = _vm.State;
        var settings = _vm.Settings;
        var matrix = ViewMatrix;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        var sheet = _vm.CurrentSheet;
        var stock = _vm.CurrentStock;
        if (stock != null)
        {
            // With no sheet, the header shows a hint; otherwise it shows a 1-based sheet number
            // out of the total.
            string header = sheet == null
                ? L.T("Žádný plech – {0}. Importujte DXF (Ctrl+I) a spusťte nesting (F5), nebo přetáhněte díl ze seznamu.", stock.Name)
                : L.T("Plech {0} / {1} · {2} × {3} {4} · {5} {6}", _vm.CurrentSheetIndex + 1, state.Layout.Sheets.Count, _vm.Units.FormatValue(stock.WidthMm), _vm.Units.FormatValue(stock.HeightMm), _vm.Units.Symbol, stock.Material, _vm.Units.Format(stock.ThicknessMm));
            DrawText(dc, header, new Point(10, 8), 12, _palette.Text, typeface, dpi);

            // Zřetelný popisek rozměru plechu vlastní barvou.
            var bl = ToScreen(new Point2D(0, 0));
            var tr = ToScreen(new Point2D(stock.WidthMm, stock.HeightMm));
            // Corners are sorted because rotation or an axis flip can swap which projected corner
            // is left or top.
            double left = Math.Min(bl.X, tr.X), right = Math.Max(bl.X, tr.X);
            double top = Math.Min(bl.Y, tr.Y), bottom = Math.Max(bl.Y, tr.Y);
            // Width and height swap when the view is rotated, so each label names the extent shown
            // along its screen axis.
            double shownW = ViewRotated ? stock.HeightMm : stock.WidthMm;
            double shownH = ViewRotated ? stock.WidthMm : stock.HeightMm;
            DrawText(dc, _vm.Units.FormatValue(shownW) + " " + _vm.Units.Symbol,
                new Point((left + right) / 2, bottom + 8), 12, _palette.Muted, typeface, dpi, center: true);

            // Které místo zaberou postupně ukládané díly.
            if (sheet != null && _vm.CurrentSheetUsedLengthMm > 0)
            {
                DrawText(dc, L.T("využito {0} {1}", _vm.Units.FormatValue(_vm.CurrentSheetUsedLengthMm), _vm.Units.Symbol),
                    new Point((left + right) / 2, bottom + 26), 12, _palette.Text, typeface, dpi, center: true);
            }
            var vertLabel = new FormattedText(
                _vm.Units.FormatValue(shownH) + " " + _vm.Units.Symbol,
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 12, _palette.Muted, dpi);
            double midY = (top + bottom) / 2;
            // The vertical size label is turned −90° about a point 10 px left of the sheet's
            // mid-height.
            dc.PushTransform(new RotateTransform(-90, left - 10, midY));
            dc.DrawText(vertLabel, new Point(left - 10 - vertLabel.Width / 2, midY - vertLabel.Height));
            dc.Pop();

            // Ukazatel zbytku je čas **plánu**, ne přehrávání: ukazuje celkové
            // důsledky rozložení (kolik zabralo, kolik zbylo). Schovává se jen metrika
            // zbytku plechu — jednorázový název listu se nadále zobrazuje, aby bylo
            // vždy jisté, který list právě vidím.
            if (sheet != null && settings.ShowRemnantLine && _vm.AnimationLimit == null)
            {
                var gravity = SheetGeometry.SheetGravity(state, sheet, state.Nesting.Gravity);
                var cut = SheetGeometry.ComputeRemnantCut(
                    state, sheet, stock, gravity, settings.RemnantGapMm,
                    settings.MinRemnantLengthMm, settings.RemnantAlongParts);
                if (cut != null)
                {
                    var (remX, remY, remW, remH) = SheetGeometry.StraightRemnantRect(
                        stock, gravity, cut.StraightPosition);
                    var center = ToScreen(new Point2D(remX + remW / 2, remY + remH / 2));
                    var label = new FormattedText(
                        L.T("zbytek {0} × {1} {2}", _vm.Units.FormatValue(remW), _vm.Units.FormatValue(remH), _vm.Units.Symbol),
                        CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 13, _palette.Remnant, dpi);
                    // Pixel extent of the remnant along the gravity axis. The label is drawn if
                    // that extent exceeds the label height or width plus 6 px. It is rotated when
                    // that axis runs horizontally on screen and is narrower than the label: with
                    // 40 px against a 120 × 18 label, it is drawn and rotated.
                    double screenW = (gravity.IsHorizontal() ? remW : remH) * _view.Scale;
                    if (screenW > label.Height + 6 || screenW > label.Width + 6)
                    {
                        bool rotateLabel = gravity.IsHorizontal() != ViewRotated && screenW < label.Width + 8;
                        if (rotateLabel)
                        {
                            dc.PushTransform(new RotateTransform(-90, center.X, center.Y));
                        }
                        dc.DrawText(label, new Point(center.X - label.Width / 2, center.Y - label.Height / 2));
                        if (rotateLabel)
                        {
                            dc.Pop();
                        }
                    }
                }
            }
        }

        if (sheet != null)
        {
            // Two screen pixels in world units, because the pen is scaled by the pushed
            // placement-times-view matrix.
            double hair = 2.0 / _view.Scale;
            var selectionPen = new Pen(_palette.Selection, hair);
            selectionPen.Freeze();
            // Parts being dragged are drawn later from the preview, so their stale outlines are
            // skipped here.
            var dragIds = _vm.Drag?.Ids.ToHashSet() ?? new HashSet<Guid>();
            foreach (var id in _vm.Selection)
            {
                if (dragIds.Contains(id)) continue;
                var p = sheet.Placements.Find(x => x.Id == id);
                var part = p == null ? null : state.FindPart(p.PartId);
                // Hidden parts and ids without a placement on this sheet get no outline.
                if (p == null || part == null || part.Hidden) continue;
                var geometry = RenderCache.GeometryOf(part.Geometry);
                var matrixP = RenderCache.PlacementMatrix(p) * matrix;
                dc.PushTransform(new MatrixTransform(matrixP));
                dc.DrawGeometry(null, selectionPen, geometry);
                dc.Pop();
            }

            if (_vm.Drag is { } drag)
            {
                foreach (var id in drag.Ids)
                {
                    // Positions come from the drag preview layout, not the committed state. A
                    // missing status counts as Ok, and Ok parts get the selection pen instead of
                    // the status stroke.
                    var p = drag.Preview.Layout.Find(id)?.Placement;
                    var part = p == null ? null : state.FindPart(p.PartId);
                    if (p == null || part == null) continue;
                    var status = drag.Statuses.TryGetValue(id, out var s) ? s : PlacementStatus.Ok;
                    var (fill, stroke) = BrushesFor(part, p, status);
                    var pen = new Pen(status == PlacementStatus.Ok ? _palette.Selection : stroke, hair);
                    pen.Freeze();
                    dc.PushTransform(new MatrixTransform(RenderCache.PlacementMatrix(p) * matrix));
                    dc.DrawGeometry(fill, pen, RenderCache.GeometryOf(part.Geometry));
                    dc.Pop();
                }
            }

            if (settings.ShowLabels && _vm.AnimationLimit == null)
            {
                DrawLabels(dc, state, sheet, typeface, dpi);
            }

            // Drawn after the labels, so the grey veil also covers them.
            if (stock != null && _vm.IsSheetDimmed(sheet))
            {
                var dimBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(120, 110, 110, 110));
                dimBrush.Freeze();
                dc.DrawRectangle(dimBrush, null, new Rect(ToScreen(new Point2D(0, 0)), ToScreen(new Point2D(stock.WidthMm, stock.HeightMm))));
            }

            if (settings.ShowDimensions && _vm.Selection.Count == 1)
            {
                var id = _vm.Selection.First();
                // During a drag the preview layout is used, so the numbers follow the moving part.
                var p = (_vm.Drag?.Preview ?? state).Layout.Find(id)?.Placement;
                var part = p == null ? null : state.FindPart(p.PartId);
                if (p != null && part != null)
                {
                    DrawDimensions(dc, part, p, typeface, dpi);
                }
            }
        }

        if (_mode is Mode.RubberBand or Mode.ZoomWindow)
        {
            var a = _mouseDownScreen;
            var b = _lastScreen;
            var rect = new Rect(a, b);
            // A leftward drag selects by crossing and gets dashed edges; the zoom window is always
            // dashed and uses the window fill.
            bool crossing = b.X < a.X;
            // Okno vybírá to, co je celé uvnitř; protínání sahá i za hranu pásu.
            var fill = _mode == Mode.ZoomWindow
                ? _palette.RubberBandWindow
                : crossing ? _palette.RubberBandCrossing : _palette.RubberBandWindow;
            var pen = new Pen(_palette.Selection, 1)
            {
                DashStyle = crossing || _mode == Mode.ZoomWindow ? DashStyles.Dash : DashStyles.Solid,
            };
            pen.Freeze();
            dc.DrawRectangle(fill, pen, rect);
        }
    }

    /// <summary>
    /// Labels each visible placement as "name #n". It returns once 1500 labels have been drawn, and
    /// `LabelPlacer` may fall back to "#n" or skip a label.
    /// </summary>
    private void DrawLabels(DrawingContext dc, ProjectState state, SheetLayout sheet, Typeface typeface, double dpi)
    {
        var instanceOf = new Dictionary<Guid, int>();
        int drawn = 0;
        var visible = _view.VisibleWorld(ActualWidth, ActualHeight);
        // Popisky se umísťují kaskádově, aby těsně u sebe ležící kusy nesly
        // čitelné názvy — viz LabelPlacer.
        var labelPlacer = new PelmeTix.Editor.LabelPlacer();
        foreach (var p in sheet.Placements)
        {
            var part = state.FindPart(p.PartId);
            if (part == null || part.Hidden) continue;
            // Counted before the visibility cull, so instance numbers stay the same while panning.
            // Hidden parts are not counted.
            instanceOf[p.PartId] = instanceOf.TryGetValue(p.PartId, out var n) ? n + 1 : 1;

            var (minx, miny, maxx, maxy) = ProjectOperations.BoundsOf(part, p);
            // Culled by bounding box against the visible world rectangle.
            if (maxx < visible.minX || minx > visible.maxX || maxy < visible.minY || miny > visible.maxY) continue;
            double width = (maxx - minx) * _view.Scale, height = (maxy - miny) * _view.Scale;
            if (ViewRotated) (width, height) = (height, width);
            // Parts smaller than 14 px on their shorter screen side get no label.
            if (Math.Min(width, height) < 14) continue;

            if (drawn >= 1500) return; // patro proti obrovským rozložením
            // Font size is one sixth of the shorter side, clamped to 9–13 (60 px gives 10).
            double size = Math.Clamp(Math.Min(width, height) / 6, 9, 13);
            var center = ToScreen(new Point2D((minx + maxx) / 2, (miny + maxy) / 2));
            int inst = instanceOf[p.PartId];
            var placed = labelPlacer.Place(
                $"{part.Name} #{inst}", $"#{inst}",
                center.X, center.Y, width, height, size,
                (text, fontSize) =>
                {
                    var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        typeface, fontSize, _palette.Text, dpi);
                    return (ft.Width, ft.Height);
                });
            // A null result means no text fitted, and the part stays unlabelled.
            if (placed is not { } label) continue;
            drawn++;
            var labelText = new FormattedText(label.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                typeface, label.Size, _palette.Text, dpi);
            dc.DrawText(labelText, new Point(label.X, label.Y));
        }
    }

    private void DrawDimensions(DrawingContext dc, Part part, Placement p, Typeface typeface, double dpi)
    {
        var (minx, miny, maxx, maxy) = ProjectOperations.BoundsOf(part, p);
        var pen = new Pen(_palette.Dimension, 1);
        pen.Freeze();
        var a = ToScreen(new Point2D(minx, miny));
        var b = ToScreen(new Point2D(maxx, maxy));
        double left = Math.Min(a.X, b.X), right = Math.Max(a.X, b.X);
        double top = Math.Min(a.Y, b.Y), bottom = Math.Max(a.Y, b.Y);

        var tl = new Point(left, top);
        var tr = new Point(right, top);
        var br = new Point(right, bottom);

        // Swapped when rotated, so each number matches the screen edge it labels.
        double horizontalLength = ViewRotated ? maxy - miny : maxx - minx;
        double verticalLength = ViewRotated ? maxx - minx : maxy - miny;

        double dimTop = tl.Y - 14;
        dc.DrawLine(pen, new Point(tl.X, dimTop), new Point(tr.X, dimTop));
        dc.DrawLine(pen, new Point(tl.X, tl.Y - 3), new Point(tl.X, dimTop - 4));
        dc.DrawLine(pen, new Point(tr.X, tr.Y - 3), new Point(tr.X, dimTop - 4));
        DrawText(dc, _vm.Units.Format(horizontalLength), new Point((tl.X + tr.X) / 2, dimTop - 16), 11, _palette.Dimension, typeface, dpi, center: true);

        double dimRight = tr.X + 14;
        dc.DrawLine(pen, new Point(dimRight, tr.Y), new Point(dimRight, br.Y));
        dc.DrawLine(pen, new Point(tr.X + 3, tr.Y), new Point(dimRight + 4, tr.Y));
        dc.DrawLine(pen, new Point(br.X + 3, br.Y), new Point(dimRight + 4, br.Y));
        DrawText(dc, _vm.Units.Format(verticalLength), new Point(dimRight + 6, (tr.Y + br.Y) / 2 - 8), 11, _palette.Dimension, typeface, dpi);

        var origin = new Point(left, bottom);
        string info = $"X {_vm.Units.FormatValue(minx)}  Y {_vm.Units.FormatValue(miny)}  ∠ {p.AngleDegrees:0.##}°" +
                      (p.Mirror != MirrorMode.None ? L.T("  zrcadleno") : "") +
                      (p.Locked ? L.T("  zamčeno") : "");
        DrawText(dc, info, new Point(origin.X, origin.Y + 6), 11, _palette.Dimension, typeface, dpi);
    }

    /// <summary>
    /// `center` centres only horizontally; Y stays the top of the text.
    /// </summary>
    private static void DrawText(DrawingContext dc, string text, Point at, double size, Brush brush, Typeface typeface, double dpi, bool center = false)
    {
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, size, brush, dpi);
        dc.DrawText(ft, center ? new Point(at.X - ft.Width / 2, at.Y) : at);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        var position = e.GetPosition(this);
        // Marked handled even when the event is raised instead of zooming.
        e.Handled = true;
        if (e.Delta < 0 && _fitScale > 0 && _view.Scale <= _fitScale * 1.01 && ZoomedOutBeyondFit != null)
        {
            ZoomedOutBeyondFit(this, EventArgs.Empty);
            return;
        }
        // Each 120-unit notch scales by 1.2 (−120 gives about 0.833), anchored at the cursor.
        _view.ZoomAt(new Point2D(position.X, position.Y), Math.Pow(1.2, e.Delta / 120.0));
        ApplyViewTransform();
    }

    private void ZoomCenter(double factor)
    {
        _view.ZoomAt(new Point2D(ActualWidth / 2, ActualHeight / 2), factor);
        ApplyViewTransform();
    }

    /// <summary>
    /// Uses typed characters, so '&lt;', '&gt;', '+' and '-' respond to the character produced
    /// rather than a physical key. Unlisted characters return without marking the event handled.
    /// </summary>
    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        base.OnTextInput(e);
        switch (e.Text)
        {
            case "b" or "B":
                _vm.BridgeEditMode = !_vm.BridgeEditMode;
                break;
            case "<":
                Execute(_vm.RotateCcwCommand);
                break;
            case ">":
                Execute(_vm.RotateCwCommand);
                break;
            case "+":
                ZoomCenter(1.25);
                break;
            case "-":
                // Same zoom-out limit as the mouse wheel; 0.8 is the inverse of 1.25.
                if (_fitScale > 0 && _view.Scale <= _fitScale * 1.01 && ZoomedOutBeyondFit != null)
                {
                    ZoomedOutBeyondFit(this, EventArgs.Empty);
                }
                else
                {
                    ZoomCenter(0.8);
                }
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        // Any press stops a running animation.
        _vm.StopAnimation();
        if (_mode != Mode.None)
        {
            e.Handled = true;
            // A second button pressed during a gesture is swallowed and does not start another.
            return; // právě probíhá jiné gesto
        }
        _modeButton = e.ChangedButton;
        var p = e.GetPosition(this);
        _mouseDownScreen = p;
        _lastScreen = p;
        _mouseDownWorld = ToWorld(p);

        // Right drag, or left drag with Space held, pans.
        if (e.ChangedButton == MouseButton.Right || (e.ChangedButton == MouseButton.Left && _spaceDown))
        {
            _mode = Mode.Pan;
            Cursor = Cursors.ScrollAll;
            CaptureMouse();
            e.Handled = true;
            return;
        }

        if (e.ChangedButton == MouseButton.Middle)
        {
            // Prostřední kliknutí vybere kus pod kurzorem; bez cíle aplikace nechá gesto nevyužité.
            var hit = HitTesting.PlacementAt(_vm.State, _vm.CurrentSheetIndex, _mouseDownWorld, _vm.Checker, 2 / _view.Scale);
            if (hit is { } mid && !_vm.Selection.Contains(mid))
            {
                _vm.SetSelection([mid], false);
            }
            return;
        }

        if (e.ChangedButton != MouseButton.Left) return;

        // Lead editing is checked before bridge editing, so it wins if both are on. Both consume
        // the click with a 6 px hit tolerance.
        if (_vm.LeadEditMode)
        {
            if (_vm.ToggleLeadStartAt(_mouseDownWorld, 6.0 / _view.Scale))
            {
                InvalidateVisual();
            }
            e.Handled = true;
            return;
        }

        if (_vm.BridgeEditMode)
        {
            if (_vm.ToggleMicroJointAt(_mouseDownWorld, 6.0 / _view.Scale))
            {
                InvalidateVisual();
            }
            e.Handled = true;
            return;
        }

        if (_zoomKeyDown)
        {
            _mode = Mode.ZoomWindow;
            CaptureMouse();
            e.Handled = true;
            return;
        }

        bool additive = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
        // Two screen pixels expressed in world units.
        var tolerance = 2 / _view.Scale;
        var hitPlacement = HitTesting.PlacementAt(_vm.State, _vm.CurrentSheetIndex, _mouseDownWorld, _vm.Checker, tolerance);

        _pressedPlacement = hitPlacement;
        if (hitPlacement is Guid id)
        {
            if (additive) _vm.ToggleSelection(id);
            else if (!_vm.Selection.Contains(id)) _vm.SetSelection([id], false);
            _mode = Mode.PendingSelect;
        }
        else
        {
            // Empty space clears the selection unless Ctrl or Shift is held, then starts a rubber
            // band.
            if (!additive) _vm.ClearSelection();
            _mode = Mode.RubberBand;
        }
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = e.GetPosition(this);
        _currentWorld = ToWorld(p);
        // Reported on every move, including during gestures.
        _vm.ReportCursor(_currentWorld);

        if (_mode == Mode.None)
        {
            // Resets only the edit-mode cross, so a Hand or SizeAll cursor set elsewhere is left
            // alone.
            if (_vm.BridgeEditMode || _vm.LeadEditMode) Cursor = Cursors.Cross;
            else if (Cursor == Cursors.Cross) Cursor = null;
        }

        switch (_mode)
        {
            case Mode.Pan:
                _view.Pan(p.X - _lastScreen.X, p.Y - _lastScreen.Y);
                ApplyViewTransform();
                break;
            case Mode.PendingSelect:
                // A drag starts only after moving more than 4 px from a press on a part.
                if ((p - _mouseDownScreen).Length > 4 && _vm.Selection.Count > 0 && _pressedPlacement is { })
                {
                    if (_vm.BeginDrag(_vm.Selection.ToList()))
                    {
                        _mode = Mode.DragParts;
                        Cursor = Cursors.SizeAll;
                    }
                    else
                    {
                        // If `BeginDrag` refuses, the mode is cleared before the capture is
                        // released, so the lost-capture handler has nothing to cancel.
                        _mode = Mode.None;
                        if (IsMouseCaptured) ReleaseMouseCapture();
                    }
                }
                break;
            case Mode.DragParts:
                // Delta from the press point rather than the last move, so snapping rounds the
                // total offset (step 5 mm, 12.4 mm becomes 10 mm).
                double deltaX = _currentWorld.X - _mouseDownWorld.X;
                double deltaY = _currentWorld.Y - _mouseDownWorld.Y;
                if (_vm.Settings.SnapToGrid && _vm.Settings.GridStepMm > 0)
                {
                    double step = _vm.Settings.GridStepMm;
                    deltaX = Math.Round(deltaX / step) * step;
                    deltaY = Math.Round(deltaY / step) * step;
                }
                _vm.UpdateDrag(deltaX, deltaY);
                break;
            case Mode.RubberBand or Mode.ZoomWindow:
                _lastScreen = p;
                RecordOverlay();
                break;
        }

        _lastScreen = p;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        // Only the button that started the gesture ends it.
        if (_mode == Mode.None || e.ChangedButton != _modeButton) return;
        var p = e.GetPosition(this);

        switch (_mode)
        {
            case Mode.DragParts:
                _vm.EndDrag(commit: true);
                break;
            case Mode.RubberBand:
                // A release within 3 px is a plain click, and the selection already set at press
                // stays as it is.
                if ((p - _mouseDownScreen).Length > 3)
                {
                    bool crossing = p.X < _mouseDownScreen.X;
                    var ids = HitTesting.PlacementsInRectangle(
                        _vm.State, _vm.CurrentSheetIndex, _mouseDownWorld, ToWorld(p), crossing, _vm.Checker);
                    _vm.SetSelection(ids, additive: (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0);
                }
                break;
            case Mode.ZoomWindow:
                // A zoom window needs more than 5 px of drag and is fitted with 10 px padding.
                if ((p - _mouseDownScreen).Length > 5)
                {
                    var a = ToWorld(_mouseDownScreen);
                    var b = ToWorld(p);
                    _view.Fit(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y),
                        ActualWidth, ActualHeight, paddingPixels: 10);
                    RecordContent();
                }
                break;
        }

        // The mode is cleared before the capture is released, so `OnLostMouseCapture` does not
        // cancel a drag that was just committed.
        _mode = Mode.None;
        _pressedPlacement = null;
        // Returns to the Hand cursor if Space is still held.
        Cursor = _spaceDown ? Cursors.Hand : null;
        if (IsMouseCaptured) ReleaseMouseCapture();
        RecordOverlay();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        // During a gesture the last cursor report is kept.
        if (_mode == Mode.None) _vm.ReportCursor(null);
    }

    /// <summary>
    /// Losing capture for any outside reason cancels a drag without committing it and clears the
    /// gesture.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (_mode == Mode.DragParts) _vm.EndDrag(commit: false);
        if (_mode != Mode.None)
        {
            _mode = Mode.None;
            RecordOverlay();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var modifiers = Keyboard.Modifiers;
        bool shift = (modifiers & ModifierKeys.Shift) != 0;
        bool ctrl = (modifiers & ModifierKeys.Control) != 0;
        // Nudge step is ten times larger with Shift.
        double step = _vm.Settings.NudgeStepMm * (shift ? 10 : 1);

        switch (e.Key)
        {
            case Key.Space:
                // Guarded so key repeat does not reset the cursor again; the early return skips
                // the rest of the switch.
                if (!_spaceDown)
                {
                    _spaceDown = true;
                    Cursor = Cursors.Hand;
                }
                e.Handled = true;
                return;
            case Key.Escape:
                if (_vm.BridgeEditMode) _vm.BridgeEditMode = false;
                if (_vm.LeadEditMode) _vm.LeadEditMode = false;
                // The drag is cancelled and the mode cleared before the capture is released, so
                // the lost-capture handler does not end the drag twice.
                if (_mode == Mode.DragParts) _vm.EndDrag(commit: false);
                _mode = Mode.None;
                if (IsMouseCaptured) ReleaseMouseCapture();
                _vm.ClearSelection();
                e.Handled = true;
                break;
            // Letter shortcuts apply only without Ctrl, so Ctrl combinations are not handled here.
            case Key.Z when !ctrl:
                _zoomKeyDown = true;
                Cursor = Cursors.Cross;
                e.Handled = true;
                break;
            case Key.F when !ctrl:
                FitToSheet();
                e.Handled = true;
                break;
            case Key.R when !ctrl:
                Execute(shift ? _vm.RotateCwCommand : _vm.RotateCcwCommand);
                e.Handled = true;
                break;
            case Key.M when !ctrl:
                Execute(shift ? _vm.MirrorVerticalCommand : _vm.MirrorCommand);
                e.Handled = true;
                break;
            case Key.L when !ctrl:
                Execute(_vm.ToggleLockCommand);
                e.Handled = true;
                break;
            case Key.Delete:
                Execute(_vm.DeleteCommand);
                e.Handled = true;
                break;
            case Key.Left:
                // Without a selection, Left and Right switch sheets; Up and Down always nudge,
                // with positive world Y for Up.
                if (_vm.Selection.Count > 0) _vm.NudgeSelection(-step, 0);
                else Execute(_vm.PrevSheetCommand);
                e.Handled = true;
                break;
            case Key.Right:
                if (_vm.Selection.Count > 0) _vm.NudgeSelection(step, 0);
                else Execute(_vm.NextSheetCommand);
                e.Handled = true;
                break;
            case Key.Up:
                _vm.NudgeSelection(0, step);
                e.Handled = true;
                break;
            case Key.Down:
                _vm.NudgeSelection(0, -step);
                e.Handled = true;
                break;
            case Key.PageUp:
                Execute(_vm.PrevSheetCommand);
                e.Handled = true;
                break;
            case Key.PageDown:
                Execute(_vm.NextSheetCommand);
                e.Handled = true;
                break;
        }
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.Key == Key.Space)
        {
            _spaceDown = false;
            Cursor = null;
            e.Handled = true;
        }
        // Releasing Z is not marked handled.
        if (e.Key == Key.Z)
        {
            _zoomKeyDown = false;
            Cursor = null;
        }
    }

    /// <summary>
    /// Key-up events are missed once focus leaves, so both held-key flags are cleared here; the
    /// cursor is kept only while a gesture runs.
    /// </summary>
    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        _spaceDown = false;
        _zoomKeyDown = false;
        if (_mode == Mode.None) Cursor = null;
    }

    private static void Execute(ICommand command)
    {
        // Commands that cannot run are skipped silently.
        if (command.CanExecute(null)) command.Execute(null);
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // Returned without marking the event handled, so it bubbles to the window.
            return; // padající soubory vyřizuje okno
        }
        // Copy is offered only for the part format while the project is editable.
        e.Effects = e.Data.GetDataPresent(PartDragFormat) && _vm.IsEditable ? DragDropEffects.Copy : DragDropEffects.None;
        _vm.ReportCursor(ToWorld(e.GetPosition(this)));
        e.Handled = true;
    }

    protected override void OnDrop(DragEventArgs e)
    {
        base.OnDrop(e);
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return; // padající soubory vyřizuje okno
        }
        // Missing or unparsable ids are ignored, yet the event is still marked handled.
        if (e.Data.GetData(PartDragFormat) is string text && Guid.TryParse(text, out var partId))
        {
            _vm.DropPart(partId, ToWorld(e.GetPosition(this)));
            Focus();
        }
        e.Handled = true;
    }
}
