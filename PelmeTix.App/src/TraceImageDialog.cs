/*
 * Loads a bitmap into per-pixel gray and optional alpha buffers and shows it in a modal window,
 * where sliders and checkboxes set the tracing options. Every option change restarts a short
 * timer, and when it fires the image is traced again on a background task. Only the newest run's
 * segments are kept in _result and drawn as a red path over the picture. The picture can be zoomed
 * and panned through one shared render matrix. Accept turns the last traced segments into sketch
 * entities scaled so the image width equals the typed width in millimetres, and the caller reads
 * them from Entities.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using PelmeTix.Dxf.Sketching;
using Path = System.Windows.Shapes.Path;

namespace PelmeTix.App;

/// <summary>
/// Trasování bitmapy do obrysů; výstupem jsou entity náčrtu (SketchEntity).
/// </summary>
public sealed partial class TraceImageDialog : Window
{
    // 3000 px při 0,1 mm/px = 300 mm šířka desky.
    private const int MaxSide = 3000;

    /// <summary>
    /// Gray and Alpha hold one byte per pixel, row by row, with length Width*Height. Alpha is null
    /// when no pixel has alpha below 128.
    /// </summary>
    public sealed record LoadedImage(
        BitmapSource Preview, byte[] Gray, byte[]? Alpha, int Width, int Height, double DefaultWidthMm);

    private readonly LoadedImage _image;
    private readonly Slider _threshold;
    private readonly Slider _ignore;
    private readonly Slider _smooth;
    private readonly CheckBox _invert;
    private readonly CheckBox _showImage;
    private readonly CheckBox _centerline;
    private readonly TextBox _widthMm;
    private readonly TextBlock _status;
    private readonly TextBlock _size;
    private readonly Path _contours;
    private readonly Image _picture;
    private readonly Canvas _drawing;
    private readonly Border _view;
    private readonly MatrixTransform _transform;
    private bool _zoomed;
    private Point? _panFrom;
    private readonly Button _ok;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Cancellation source of the newest retrace; a completed run compares its own source with this
    /// one to tell whether it is stale.
    /// </summary>
    private CancellationTokenSource? _running;
    /// <summary>
    /// Segments from the last completed trace, null until one finishes; Insert stays disabled
    /// unless it holds at least one segment.
    /// </summary>
    private List<TracedContour>? _result;

    /// <summary>Nalezené úseky po Accept; délky jsou v mm.</summary>
    public IReadOnlyList<SketchEntity> Entities { get; private set; } = [];

    /// <summary>Posuvník se dá ovládat kolečkem: Ctrl = posun po
    /// jednotkách, jinak po setině rozsahu, minimálně po jedné.</summary>
    public static void WheelControls(Slider slider) => slider.MouseWheel += (_, e) =>
    {
        // Without Ctrl the step is the range divided by 100, rounded, but at least one: the
        // threshold range 1..254 gives 3, the speck range 1..500 gives 5, and smoothing 0..10
        // gives 0, raised to 1.
        double step = Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
            ? 1
            : Math.Max(1, Math.Round((slider.Maximum - slider.Minimum) / 100));
        // Only the sign of Delta is used, so any wheel event moves by exactly one step; the clamp
        // keeps the value inside the slider range.
        slider.Value = Math.Clamp(
            slider.Value + Math.Sign(e.Delta) * step, slider.Minimum, slider.Maximum);
        // Marking the event handled stops it from bubbling further, for example into the
        // ScrollViewer that holds the sliders.
        e.Handled = true;
    };

    public static LoadedImage Load(string path)
    {
        BitmapSource frame;
        using (var stream = File.OpenRead(path))
        {
            // OnLoad reads all pixels while the stream is open, so the frame stays usable after
            // the using block disposes the stream. Only the first frame is used.
            var decoder = BitmapDecoder.Create(stream,
                BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.OnLoad);
            frame = decoder.Frames[0];
        }

        // A DPI outside the range 1 to 10000 is treated as 96. Example: 1200 px at 300 DPI gives
        // 1200*25.4/300 = 101.6 mm. The width is taken before any downscaling, so it reflects the
        // file's own size.
        double dpi = frame.DpiX > 1 && frame.DpiX < 10000 ? frame.DpiX : 96;
        double widthMm = frame.PixelWidth * 25.4 / dpi;

        int largest = Math.Max(frame.PixelWidth, frame.PixelHeight);
        // Example: a 6000×4000 image gets factor 0.5 and becomes 3000×2000.
        if (largest > MaxSide)
        {
            double factor = (double)MaxSide / largest;
            frame = new TransformedBitmap(frame, new ScaleTransform(factor, factor));
        }
        // Bgra32 fixes the layout at four bytes per pixel (blue, green, red, alpha), which the
        // loop and the stride width*4 depend on.
        var converted = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);

        int width = converted.PixelWidth, height = converted.PixelHeight;
        byte[] bgra = new byte[width * height * 4];
        converted.CopyPixels(bgra, width * 4, 0);

        var gray = new byte[width * height];
        var alpha = new byte[width * height];
        bool anyTransparent = false;
        for (int p = 0; p < gray.Length; p++)
        {
            int o = p * 4;
            // Luma weights 0.299 R, 0.587 G and 0.114 B, with blue at offset 0. A pure red pixel
            // gives 0.299*255 = 76.2, stored as 76.
            gray[p] = (byte)Math.Clamp(Math.Round(0.114 * bgra[o] + 0.587 * bgra[o + 1]
                                                  + 0.299 * bgra[o + 2]), 0, 255);
            alpha[p] = bgra[o + 3];
            // 128 is the same cutoff Contrast uses to count a pixel as opaque.
            anyTransparent |= alpha[p] < 128;
        }
        // Průhledný obrázek s téměř jednotným jasem neprůhledných pixelů kreslí jen
        // průhledností; jas se pak vynuluje a tvar určí alfa kanál.
        if (anyTransparent && Contrast(gray, alpha) < 5)
        {
            // All gray values become zero, while the alpha buffer is kept and still passed on.
            Array.Clear(gray);
        }

        // The preview is built at 96 DPI from the same BGRA bytes, so one layout unit equals one
        // image pixel and matches the canvas sized in pixels. Freezing makes it read-only.
        var preview = BitmapSource.Create(width, height, 96, 96,
            PixelFormats.Bgra32, null, bgra, width * 4);
        preview.Freeze();

        return new LoadedImage(preview, gray, anyTransparent ? alpha : null, width, height,
            Math.Round(Math.Max(1, widthMm), 1));
    }

    /// <summary>
    /// Population standard deviation of gray over pixels with alpha of at least 128, computed as
    /// mean of squares minus squared mean. Max(0, …) absorbs tiny negative rounding results, and no
    /// opaque pixel gives 0. Example: opaque grays 100 and 110 give 11050 − 11025 = 25, so the
    /// result is 5.
    /// </summary>
    private static double Contrast(byte[] gray, byte[] alpha)
    {
        double sum = 0, sumSq = 0;
        int count = 0;
        for (int i = 0; i < gray.Length; i++)
        {
            if (alpha[i] < 128)
                continue;
            sum += gray[i];
            sumSq += (double)gray[i] * gray[i];
            count++;
        }
        if (count == 0)
            return 0;
        double mean = sum / count;
        return Math.Sqrt(Math.Max(0, sumSq / count - mean * mean));
    }

    public TraceImageDialog(LoadedImage image, string fileName)
    {
        _image = image;
        Title = L.T("Trasovat obrázek") + " – " + fileName;
        FontFamily = Theme.UiFont;
        FontSize = 14.5;
        SetResourceReference(BackgroundProperty, "SN.Background");
        SetResourceReference(ForegroundProperty, "SN.Text");
        Width = Math.Min(1040, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(700, SystemParameters.WorkArea.Height - 40);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        // Computed once; it presets the threshold slider, feeds the inversion guess and is
        // restored by the Automatic button.
        int auto = ImageTracer.AutoThreshold(image.Gray, image.Alpha);
        _threshold = new Slider { Minimum = 1, Maximum = 254, Value = auto,
                                  IsSnapToTickEnabled = true, TickFrequency = 1 };
        // The sliders snap to whole numbers, so the int casts in Options lose nothing.
        _ignore = new Slider { Minimum = 1, Maximum = 500, Value = 8,
                               IsSnapToTickEnabled = true, TickFrequency = 1 };
        _smooth = new Slider { Minimum = 0, Maximum = 10, Value = 2,
                               IsSnapToTickEnabled = true, TickFrequency = 1 };
        _invert = new CheckBox
        {
            Content = L.T("Obrátit (světlé tvary na tmavém pozadí)"),
            IsChecked = ImageTracer.LooksInverted(image.Gray,
                image.Width, image.Height, auto, image.Alpha),
            Margin = new Thickness(0, 8, 0, 0),
        };
        // Tenké čáry z bitmapy nejdou vystihnout obrysem: dva obrysy vzdálené půl milimetru
        // obrobí rýhu normálním frézováním, typicky tenší než bit. Najdou se osy.
        _centerline = new CheckBox
        {
            Content = new TextBlock
            {
                Text = L.T("Středová čára (jedna čára místo obrysu, pro tenké čáry a gravírování)"),
                TextWrapping = TextWrapping.Wrap,
            },
            Margin = new Thickness(0, 6, 0, 0),
        };
        _showImage = new CheckBox
        {
            Content = L.T("Zobrazit obrázek pod obrysy"), IsChecked = true,
            Margin = new Thickness(0, 6, 0, 0),
        };
        _widthMm = new TextBox
        {
            Text = image.DefaultWidthMm.ToString("0.##", CultureInfo.CurrentCulture),
            Width = 90, HorizontalAlignment = HorizontalAlignment.Left,
            Template = MainWindow.PlainBoxTemplate,
        };
        _size = new TextBlock { Margin = new Thickness(0, 4, 0, 0), Opacity = 0.8 };
        _status = new TextBlock
        {
            Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap,
        };

        var panel = new StackPanel { Margin = new Thickness(12) };
        var autoButton = new Button
        {
            Content = L.T("Automaticky"),
            Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
        };
        autoButton.Click += (_, _) => _threshold.Value = auto;
        // Each row links wheel control and a live value label, and every value change schedules a
        // retrace. The label and the right-aligned value share one grid cell, which puts them on
        // one line.
        void Row(string label, Slider slider, UIElement? extra = null)
        {
            WheelControls(slider);
            var value = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
            value.Text = slider.Value.ToString("0", CultureInfo.CurrentCulture);
            slider.ValueChanged += (_, _) => { value.Text = slider.Value.ToString("0", CultureInfo.CurrentCulture); Schedule(); };
            var head = new Grid { Margin = new Thickness(0, 10, 0, 2) };
            head.Children.Add(new TextBlock { Text = label });
            head.Children.Add(value);
            panel.Children.Add(head);
            panel.Children.Add(slider);
            if (extra is not null) panel.Children.Add(extra);
        }
        Row(L.T("Práh jasu"), _threshold, autoButton);
        Row(L.T("Vynechat skvrny menší než (px)"), _ignore);
        Row(L.T("Vyhlazení"), _smooth);
        panel.Children.Add(_invert);
        panel.Children.Add(_centerline);
        // Both states of these two boxes retrace. The show-image box only changes visibility and
        // never retraces.
        void Toggle(ToggleButton b)
        {
            b.Checked += (_, _) => Schedule();
            b.Unchecked += (_, _) => Schedule();
        }
        Toggle(_invert);
        Toggle(_centerline);
        panel.Children.Add(_showImage);
        panel.Children.Add(new TextBlock
        {
            Text = L.T("Šířka v mm"), Margin = new Thickness(0, 14, 0, 2),
        });
        panel.Children.Add(_widthMm);
        panel.Children.Add(_size);
        panel.Children.Add(_status);
        panel.Children.Add(new TextBlock
        {
            Text = L.T("Kolečko myši = přiblížení, tažení = posun, dvojklik = celý obrázek"),
            Margin = new Thickness(0, 14, 0, 0), Opacity = 0.75, TextWrapping = TextWrapping.Wrap,
        });
        // Width edits do not retrace, because tracing works in pixels and the width is applied
        // only in Accept.
        _widthMm.TextChanged += (_, _) => UpdateSize();

        // Bitmapa drží 96 DPI, takže LayoutTransform by ji zvětšil na monitoru s vyšším DPI;
        // RenderTransform mění jen zobrazení.
        _transform = new MatrixTransform();
        // The starting thickness is the longest image side divided by 700. UpdateStroke replaces
        // it whenever the view scale changes.
        _contours = new Path
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0xE0, 0x1F, 0x3A)),
            StrokeThickness = Math.Max(image.Width, image.Height) / 700.0,
        };
        // The canvas is sized in image pixels and carries the render transform, so the picture and
        // the contours zoom and pan together. The host canvas clips the overflow.
        _drawing = new Canvas
        {
            Width = image.Width, Height = image.Height, Background = Brushes.White,
            RenderTransform = _transform,
        };
        _picture = new Image
        {
            Source = image.Preview, Width = image.Width, Height = image.Height,
            Opacity = 0.6, Stretch = Stretch.Fill,
        };
        _drawing.Children.Add(_picture);
        _drawing.Children.Add(_contours);
        var host = new Canvas { Background = Brushes.Transparent, ClipToBounds = true };
        host.Children.Add(_drawing);
        var view = new Border
        {
            Margin = new Thickness(12, 12, 0, 12),
            BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray,
            Child = host, Cursor = Cursors.Hand,
        };
        _view = view;
        // A resize refits the image only until the user has zoomed or panned.
        view.SizeChanged += (_, _) => { if (!_zoomed) FitView(); };
        view.MouseWheel += (_, e) =>
        {
            // Each notch zooms in by 1.25 or out by 0.8 around the cursor position in host
            // coordinates.
            ZoomAt(e.GetPosition(host), e.Delta > 0 ? 1.25 : 0.8);
            e.Handled = true;
        };
        view.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2) { FitView(); return; }
            _panFrom = e.GetPosition(host);
            // Capturing the mouse keeps move and release events coming while the cursor is outside
            // the view.
            view.CaptureMouse();
        };
        view.MouseMove += (_, e) =>
        {
            if (_panFrom is not Point from) return;
            var at = e.GetPosition(host);
            var matrix = _transform.Matrix;
            // Translate adds the offset after the scale, so a drag moves the image by the same
            // number of screen pixels at any zoom. Updating _panFrom makes each move incremental.
            matrix.Translate(at.X - from.X, at.Y - from.Y);
            _transform.Matrix = matrix;
            _panFrom = at;
            _zoomed = true;
        };
        view.MouseLeftButtonUp += (_, _) => { _panFrom = null; view.ReleaseMouseCapture(); };
        _showImage.Click += (_, _) => _picture.Visibility =
            _showImage.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Grid.SetRowSpan(view, 2);
        var scroll = new ScrollViewer
        {
            Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Grid.SetColumn(scroll, 1);
        _ok = new Button
        {
            Content = L.T("Vložit do výkresu"), MinWidth = 140, Margin = new Thickness(0, 0, 6, 0),
            IsDefault = true, IsEnabled = false,
        };
        _ok = Theme.Accented(_ok);
        _ok.Click += (_, _) => Accept();
        var cancel = new Button { Content = L.T("Zrušit"), MinWidth = 80, IsCancel = true };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12),
        };
        buttons.Children.Add(_ok);
        buttons.Children.Add(cancel);
        Grid.SetColumn(buttons, 1);
        Grid.SetRow(buttons, 1);
        grid.Children.Add(view);
        grid.Children.Add(scroll);
        grid.Children.Add(buttons);
        Content = grid;

        // Each Schedule restarts this 120 ms countdown, so a run of slider changes causes one
        // Retrace after input pauses. Tick stops the timer, so each countdown fires only once.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _timer.Tick += (_, _) => { _timer.Stop(); Retrace(); };
        // The first trace and size text wait for Loaded. Closing stops a pending tick and cancels
        // a running trace.
        Loaded += (_, _) => { UpdateSize(); Retrace(); };
        Closed += (_, _) => { _timer.Stop(); _running?.Cancel(); };
    }

    /// <summary>
    /// The matrix only ever gets equal X and Y scale plus translation, so M11 is the whole zoom
    /// factor.
    /// </summary>
    public double ViewScale => _transform.Matrix.M11;

    public void FitView()
    {
        // Two units are subtracted for the one-unit border on each side. Example: an 802×602 view
        // and a 1600×900 image give min(0.5, 0.667) = 0.5, with offsets 0 and (600 − 450)/2 = 75.
        double viewable = _view.ActualWidth - 2;
        double height = _view.ActualHeight - 2;
        // Before layout the sizes are zero, so nothing is changed.
        if (viewable <= 0 || height <= 0) return;
        double scale = Math.Min(viewable / _image.Width, height / _image.Height);
        _transform.Matrix = new Matrix(scale, 0, 0, scale,
            (viewable - _image.Width * scale) / 2, (height - _image.Height * scale) / 2);
        _zoomed = false;
        UpdateStroke();
    }

    public void ZoomAt(Point at, double factor)
    {
        double viewable = Math.Max(1, _view.ActualWidth - 2);
        double height = Math.Max(1, _view.ActualHeight - 2);
        double fit = Math.Min(viewable / _image.Width, height / _image.Height);
        // The resulting total scale is clamped between half the fit scale and the larger of fit
        // and 64, then divided back into a relative factor. Example: fit 0.5, scale 60 and factor
        // 1.25 give 75, clamped to 64, so the factor becomes 64/60 ≈ 1.067.
        factor = Math.Clamp(ViewScale * factor, fit * 0.5, Math.Max(fit, 64)) / ViewScale;
        var matrix = _transform.Matrix;
        // ScaleAt keeps the point under the cursor in place.
        matrix.ScaleAt(factor, factor, at.X, at.Y);
        _transform.Matrix = matrix;
        _zoomed = true;
        UpdateStroke();
    }

    // Tloušťka tahu je určená v pixelech zobrazení, ne v pixelech obrázku: při velkém
    // zvětšení by jinak obrys obrostl výplní a přestal být k hodnocení.
    private void UpdateStroke()
    {
        // Dividing by the scale keeps the stroke at 1.5 screen units at every zoom. Above 3× the
        // pixels are drawn as sharp blocks, so single pixels can be judged.
        _contours.StrokeThickness = 1.5 / Math.Max(1e-6, ViewScale);
        RenderOptions.SetBitmapScalingMode(_picture,
            ViewScale > 3 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
    }

    private void Schedule()
    {
        // Stopping before starting restarts the countdown instead of letting an earlier one fire.
        _timer?.Stop();
        _timer?.Start();
    }

    /// <summary>
    /// Read on the UI thread before the background task starts, because the controls cannot be read
    /// from the worker.
    /// </summary>
    private ImageTraceOptions Options() => new(
        (int)_threshold.Value, _invert.IsChecked == true, (int)_ignore.Value,
        (int)_smooth.Value, _centerline.IsChecked == true);

    /// <summary>Shows the drawing size the width gives (the height follows the image's aspect) and
    /// enables Insert once the width is valid and the last trace found a contour.</summary>
    private void UpdateSize()
    {
        var mm = WidthMm();
        // The height follows the aspect ratio: 100 mm on a 3000×2000 image gives 66.67 mm.
        _size.Text = mm is double w
            ? L.T("Velikost ve výkresu: {0} × {1} mm", w.ToString("0.##", CultureInfo.CurrentCulture),
                (w * _image.Height / _image.Width).ToString("0.##", CultureInfo.CurrentCulture))
            : L.T("Zadejte kladnou šířku v mm.");
        _ok.IsEnabled = mm is not null && _result is { Count: > 0 };
    }

    private double? WidthMm()
    {
        // Parses in the current culture. Unparseable text, zero, negative values and values of 1e6
        // or more give null.
        if (!double.TryParse(_widthMm.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double mm)
            || mm <= 0 || mm >= 1e6)
        {
            return null;
        }
        return mm;
    }

    private async void Retrace()
    {
        _running?.Cancel();
        // The local copy lets this run check later whether a newer Retrace has replaced it.
        var cts = _running = new CancellationTokenSource();
        var options = Options();
        var image = _image;
        _status.Text = L.T("Hledám obrysy…");
        int smooth = options.Smooth;
        try
        {
            var traced = await Task.Run(() =>
            {
                var segments = ImageTracer.Trace(image.Gray, image.Width, image.Height, options,
                                                 cts.Token, image.Alpha);
                // Scale 1 keeps preview entities in image pixels, and the tolerance comes from the
                // smoothing level. Accept repeats the conversion in millimetres.
                var entities = ImageTracer.ToEntities(segments, image.Height, 1, Tolerance(smooth));
                cts.Token.ThrowIfCancellationRequested();
                // The geometry is built and frozen on the worker thread; freezing is what allows
                // the UI thread to use it.
                var geometry = new StreamGeometry();
                using (var ctx = geometry.Open())
                {
                    // Mirrors y about the image height, turning the entity coordinates back into
                    // canvas coordinates, where y grows downward.
                    Point Flip(double x, double y) => new(x, image.Height - y);
                    void Arc(StreamGeometryContext ctx, double cx, double cy, double r,
                             double start, double sweep)
                    {
                        const double MaxStep = Math.PI / 36;
                        // Arcs are drawn as straight pieces of at most 5 degrees, with at least
                        // two: a quarter arc gives 18 pieces and a full circle 72.
                        int parts = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / MaxStep));
                        // Figures are neither filled nor closed, so only outlines are stroked.
                        ctx.BeginFigure(Flip(cx + r * Math.Cos(start), cy + r * Math.Sin(start)), false, false);
                        for (int i = 1; i <= parts; i++)
                        {
                            double a = start + sweep * i / parts;
                            ctx.LineTo(Flip(cx + r * Math.Cos(a), cy + r * Math.Sin(a)), true, false);
                        }
                    }
                    foreach (var entity in entities)
                    {
                        // Entity types other than line, arc and circle are left out of the
                        // preview.
                        switch (entity)
                        {
                            case SketchLine l:
                                ctx.BeginFigure(Flip(l.A.X, l.A.Y), false, false);
                                ctx.LineTo(Flip(l.B.X, l.B.Y), true, false);
                                break;
                            case SketchArc a:
                                Arc(ctx, a.Center.X, a.Center.Y, a.Radius, a.StartAngle, a.SweepAngle);
                                break;
                            case SketchCircle c:
                                Arc(ctx, c.Center.X, c.Center.Y, c.Radius, 0, Math.PI * 2);
                                break;
                        }
                    }
                }
                geometry.Freeze();
                return (segments, geometry, entities.Count);
            }, cts.Token);
            // A newer Retrace has started, so this result is dropped even when it finished before
            // noticing the cancellation.
            if (cts != _running) return;
            _result = traced.segments;
            _contours.Data = traced.geometry;
            // The status counts traced segments, with different wording in centerline mode. The
            // second line counts the lines and arcs made from them.
            _status.Text = traced.segments.Count == 0
                ? L.T("Nenalezen žádný obrys – změňte práh nebo zkuste Obrátit.")
                : options.Centerline
                    ? L.T("Nalezeno čar: {0}", traced.segments.Count)
                    : L.T("Nalezeno obrysů: {0}", traced.segments.Count);
            if (traced.segments.Count > 0)
                _status.Text += "\n" + L.T("Úseček a oblouků: {0}", traced.Count);
            // Re-evaluates whether Insert can be enabled now that _result has changed.
            UpdateSize();
        }
        catch (OperationCanceledException)
        {
            // Předchozí běh byl zrušen novějším, jeho výsledek se už nepoužije.
        }
    }

    /// <summary>
    /// Tolerance in image pixels: smoothing 0 gives 0.35, 2 gives 0.65 and 10 gives 1.85.
    /// </summary>
    private static double Tolerance(int smooth) => 0.35 + 0.15 * smooth;

    private void Accept()
    {
        // Works on the segments of the last completed trace and does nothing without a valid width
        // or at least one segment.
        if (WidthMm() is not double mm || _result is not { Count: > 0 } traced) return;
        // Millimetres per pixel: 100 mm over 3000 px gives about 0.0333, so smoothing 2 gives a
        // tolerance of 0.65 × 0.0333 ≈ 0.0217 mm.
        double pixel = mm / _image.Width;
        double smooth = pixel * Tolerance((int)_smooth.Value);
        Entities = ImageTracer.ToEntities(traced, _image.Height, pixel, smooth);
        // Setting DialogResult closes the window; the caller then reads Entities.
        DialogResult = true;
    }
}
