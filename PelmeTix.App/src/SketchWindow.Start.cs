using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor;
using PelmeTix.Editor.Sketching;

namespace PelmeTix.App;

/// <summary>The window's start: its controls and layout, the keyboard, and the refresh of every panel from the editor.</summary>
public sealed partial class SketchWindow
{
    /// <summary>Opens the drawing editor. <paramref name="send"/> takes the drawn parts and returns an error text or
    /// null; <paramref name="drawing"/> and <paramref name="title"/> start it with a drawing and its name;
    /// the two callbacks let the host keep the theme and the tool settings for the next time.</summary>
    public SketchWindow(UnitFormatter units, int defaultQuantity, bool dark,
        Func<IReadOnlyList<StandardPartResult>, string?> send, Sketch? drawing, string? title,
        Action<bool>? themeChanged, SketchPreferences? preferences, Action<SketchPreferences>? preferencesChanged)
    {
        _units = units;
        _defaultQuantity = defaultQuantity;
        _dark = dark;
        _send = send!;
        _themeChanged = themeChanged!;
        _preferencesChanged = preferencesChanged!;
        Title = title ?? L.T("2D CAD – kreslení");
        FontFamily = Theme.UiFont;
        FontSize = Theme.BaseFontSize;
        Width = Math.Min(1400, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(900, SystemParameters.WorkArea.Height - 40);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, Theme.Background);
        SetResourceReference(ForegroundProperty, Theme.Text);

        // The drawing window hosts the outline fonts: text in an installed font becomes outlines
        // through WPF, for the editor and for every sketch the fonts expand (canvas, export, parts).
        SketchFonts.Outlines = WindowsFonts.Outlines;
        _editor = new SketchEditor(drawing) { FontOutlines = WindowsFonts.Outlines };
        if (preferences is not null) _editor.ApplyPreferences(preferences);
        _canvas = new SketchCanvas(_editor, dark ? CanvasPalette.Dark : CanvasPalette.Light);
        _iconToggleStyle = CreateIconToggleStyle();

        // Command line and messages.
        _command = new TextBox { Width = 260, Margin = new Thickness(6, 2, 8, 2), VerticalAlignment = VerticalAlignment.Top,
            ToolTip = L.T("Zadání čísly: x,y · @dx,dy · @délka<úhel · délka; Enter potvrdí, Esc ukončí") };
        _prompt = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        _message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _message.SetResourceReference(TextBlock.ForegroundProperty, Theme.Danger);
        _note = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _note.SetResourceReference(TextBlock.ForegroundProperty, Theme.Success);
        _coords = Theme.Muted(new TextBlock { MinWidth = 190, TextAlignment = TextAlignment.Right, Margin = new Thickness(12, 6, 0, 0) });
        _textBar = new WrapPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 2) };
        _sizeBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 2, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        _sizeW = Num("");
        _sizeH = Num("");
        _sizeLock = new ToggleButton { Width = 32, Height = 26, Margin = new Thickness(4, 0, 4, 0), Focusable = false,
            Content = Icons.Image(SketchIcons.Lock, 18, false, 2.2) };
        _sizeLock.IsChecked = _canvas.LockRatio;

        // Part card and the selected element.
        _name = new TextBox { Text = title ?? "", Margin = new Thickness(0, 2, 0, 6) };
        _quantity = new TextBox { Text = Math.Max(1, defaultQuantity).ToString(CultureInfo.CurrentCulture), Width = 80,
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 6) };
        _contours = Theme.Muted(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        _dof = Theme.Muted(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) });
        _selectionInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
        _dimValue = Num("");
        _dimValue.Width = 110;
        _dimName = new TextBox { Width = 110 };
        _dimDriving = new CheckBox { Content = L.T("Řídicí kóta (mění tvar)"), Margin = new Thickness(0, 4, 0, 2) };
        _dimPanel = new StackPanel { Visibility = Visibility.Collapsed };
        _props = new StackPanel();
        _variables = new StackPanel();

        // Option controls shared by the flyouts.
        _orientation = new ComboBox { Width = 130 };
        _polar = new ComboBox { Width = 110 };
        _intelli = new CheckBox { Content = L.T("Vazby automaticky při kreslení"), IsChecked = _editor.IntelliSketch, Margin = new Thickness(0, 4, 0, 2) };
        _ortho = new CheckBox { Content = L.T("Ortogonálně (F8)"), IsChecked = _editor.Ortho, Margin = new Thickness(0, 4, 0, 2) };
        _snap = new CheckBox { Content = L.T("Přichytávání k objektům (F3)"), IsChecked = true, Margin = new Thickness(0, 4, 0, 2) };
        _gridSize = Num("10");
        _gridSize.Width = 48;
        _offset = Num("2");
        _dx = Num("10");
        _dy = Num("0");
        _angle = Num("90");
        _scale = Num("100");
        _cols = Num("3");
        _rows = Num("2");
        _pitchX = Num("50");
        _pitchY = Num("50");
        _polarCount = Num("6");
        _polarX = Num("0");
        _polarY = Num("0");
        _fillW = Num("1000");
        _fillH = Num("500");
        _fillGap = Num("5");
        _flyout = new Popup { StaysOpen = true, AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade };
        _drawBar = new WrapPanel { Orientation = Orientation.Vertical, Margin = new Thickness(6, 4, 2, 6) };

        // Overlay over the canvas: the inline dimension box and the toast.
        _inline = new TextBox { Width = 90, Visibility = Visibility.Collapsed, HorizontalContentAlignment = HorizontalAlignment.Center };
        _toast = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 8, 16, 8), IsHitTestVisible = false,
            Visibility = Visibility.Collapsed, Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x1E, 0x7B, 0x34)) };
        _overlay = new Canvas();
        _overlay.Children.Add(_inline);
        InitOptionControls();

        var toolbar = BuildToolbar();
        _palettePanel = BuildPalette();
        var commandBar = BuildCommandBar();
        _drawingHost = new Grid();
        _drawingHost.Children.Add(_canvas);
        _drawingHost.Children.Add(_overlay);
        var root = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(_palettePanel, Dock.Top);
        DockPanel.SetDock(commandBar, Dock.Bottom);
        DockPanel.SetDock(_drawBar, Dock.Left);
        root.Children.Add(toolbar);
        root.Children.Add(_palettePanel);
        root.Children.Add(commandBar);
        root.Children.Add(_drawBar);
        var drawingFrame = new Border { Child = _drawingHost, BorderThickness = new Thickness(1), Margin = new Thickness(0, 4, 8, 4) };
        drawingFrame.SetResourceReference(Border.BorderBrushProperty, Theme.BorderBrush);
        root.Children.Add(drawingFrame);
        Content = root;
        // EditsPart is set after the constructor (init), so the part card, whose button names the
        // action, is built when the window is first shown.
        SourceInitialized += (_, _) =>
        {
            _sidePanel = BuildSidePanel();
            DockPanel.SetDock(_sidePanel, Dock.Right);
            root.Children.Insert(root.Children.IndexOf(drawingFrame), _sidePanel);
        };
        // The theme is applied without SetDark, which would report it to the host as a choice.
        ApplyFluent(dark);
        Theme.Apply(Resources, dark);
        ApplySnap();

        _editor.Changed += Refresh;
        _canvas.CursorMoved += UpdateCoords;
        _canvas.Rendered += PlaceInline;
        _canvas.RightClicked += ShowCanvasMenu;
        _canvas.DimensionClicked += EditDimension;
        _canvas.TextPlaced += FocusCommand;
        _canvas.TypedText += HandleTypedText;
        _canvas.TypedPreview = CommandPreview;
        _command.TextChanged += RedrawOnCommandChange;
        _command.TextChanged += UpdateLiveText;
        _command.PreviewKeyDown += OnCommandKey;
        _inline.PreviewKeyDown += OnInlineKey;
        _inline.LostKeyboardFocus += HideInlineOnFocusLoss;
        _dimValue.KeyDown += InlineKeyDown;
        PreviewKeyDown += OnWindowKey;
        GotKeyboardFocus += MoveCaretToEndOnFocus;
        LocationChanged += RepositionFlyout;
        SizeChanged += (s, e) => RepositionFlyout(s, e);
        Loaded += ZoomAll;
        Closing += WindowClosing;
        Closed += WindowClosed;
        Refresh();
    }

    // ---------------------------------------------------------------- refresh

    private string? _shownError;
    private Sketch? _infoFor;

    /// <summary>Brings every panel in line with the editor; runs on each editor change.</summary>
    private void Refresh()
    {
        var sketch = _editor.Sketch;
        SyncTools3D();
        // A new editor error or measurement is shown once; texts set by the window stay otherwise.
        if (!ReferenceEquals(_editor.LastError, _shownError))
        {
            _shownError = _editor.LastError;
            if (_shownError is not null) _message.Text = _shownError;
        }
        if (!ReferenceEquals(_editor.MeasureText, _lastMeasure))
        {
            _lastMeasure = _editor.MeasureText;
            if (_lastMeasure is not null) Note(_lastMeasure);
        }
        var single = _editor.Selection.Count == 1 ? sketch.Find(_editor.Selection.First()) : null;
        _selectionInfo.Text = Describe(single);
        if (single is SketchDimension dim)
        {
            _dimPanel.Visibility = Visibility.Visible;
            if (!_dimValue.IsKeyboardFocusWithin)
                _dimValue.Text = dim.Formula is { } formula ? "=" + formula : dim.Value.ToString("0.###", CultureInfo.CurrentCulture);
            if (!_dimName.IsKeyboardFocusWithin) _dimName.Text = dim.Name ?? "";
            _dimDriving.IsChecked = dim.Driving;
        }
        else _dimPanel.Visibility = Visibility.Collapsed;
        if (!ReferenceEquals(single, _propsFor)) BuildProperties(single);
        UpdateSizeBar();
        UpdatePalette();
        UpdateSketchInfo(sketch);
        UpdateCoords();
        _canvas.InvalidateVisual();
    }

    /// <summary>Contours, degrees of freedom, the dimension list and the cut-line ends; only when the drawing changed.</summary>
    private void UpdateSketchInfo(Sketch sketch)
    {
        if (ReferenceEquals(sketch, _infoFor)) return;
        _infoFor = sketch;
        var geometry = sketch.Entities.Where(e => SketchRefs.IsGeometry(e) && e.Layer != SketchLayer.Construction)
            .Select(e => e.Id).ToList();
        var (_, _, closed, open) = SketchAdvanced.Measure(sketch, geometry);
        _contours.Text = geometry.Count == 0 ? L.T("Výkres je prázdný.")
            : L.T("Uzavřené obrysy: {0}", closed) + (open > 0 ? " · " + L.T("otevřené: {0} (červené body)", open) : "");
        // Degrees of freedom mean something only once the drawing has relations or dimensions.
        _dof.Text = sketch.Constraints.Count > 0 || sketch.Entities.Any(e => e is SketchDimension)
            ? L.T("Stupně volnosti: {0} (0 = tvar je plně určený)", _editor.DegreesOfFreedom) : "";
        // Perforation lines are cut lines: their ends are open on purpose and get no red mark.
        _canvas.CutLineEnds = sketch.Entities.Where(e => e.IsPerforation)
            .SelectMany(e => e.Segments()).SelectMany(s => new[] { s.Start, s.End }).ToList();
        UpdateVariables(sketch);
    }

    /// <summary>The Kóty card: every dimension with its value or formula; a click opens it for editing.</summary>
    private void UpdateVariables(Sketch sketch)
    {
        var dims = sketch.Entities.OfType<SketchDimension>().ToList();
        string key = string.Join("|", dims.Select(d => $"{d.Id}:{d.Name}:{d.Value:0.###}:{d.Formula}:{d.Driving}"));
        if (key == _variablesKey) return;
        _variablesKey = key;
        _variables.Children.Clear();
        if (dims.Count == 0)
        {
            _variables.Children.Add(Hint(L.T("Zatím žádné kóty – přidejte je nástrojem Inteligentní kóta nebo Automatické kóty.")));
            return;
        }
        foreach (var d in dims)
        {
            string text = (d.Name ?? "?") + " = " + d.Value.ToString("0.###", CultureInfo.CurrentCulture)
                + (d.Formula is { } f ? "  (=" + f + ")" : "") + (d.Driving ? "" : "  " + L.T("(měřená)"));
            var row = new Button { Content = text, HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 0, 1) };
            row.SetResourceReference(StyleProperty, Theme.GhostButtonStyle);
            row.Click += (_, _) => EditDimension(d);
            _variables.Children.Add(row);
        }
    }

    private void UpdateCoords()
    {
        var p = _editor.Cursor.Point;
        _coords.Text = $"X {_units.FormatValue(p.X)}   Y {_units.FormatValue(p.Y)} {_units.Symbol}";
    }

    /// <summary>One-line description of the selected element for the Vybraný prvek card.</summary>
    private string Describe(SketchEntity? e)
    {
        string F(double mm) => _units.Format(mm);
        string A(double degrees) => degrees.ToString("0.##", CultureInfo.CurrentCulture) + "°";
        string Perforated(SketchEntity x) => x.IsPerforation ? " · " + L.T("perforace {0} / {1}", F(x.Dash), F(x.Gap)) : "";
        return e switch
        {
            null when _editor.Selection.Count > 1 => L.T("Vybráno prvků: {0}.", _editor.Selection.Count),
            null when _view3d is { Visibility: Visibility.Visible } view && view.HasBodySelection
                => L.T("Vybrané těleso ve 3D – barvu dáte klikem do palety, zámek v nabídce pravého tlačítka."),
            null => L.T("Nic není vybráno – klikněte na čáru, kótu nebo text."),
            SketchLine l => L.T("Úsečka: délka {0}, úhel {1}", F(l.Length), A(l.AngleDegrees)) + Perforated(l),
            SketchCircle c => L.T("Kruh: průměr {0}", F(2 * c.Radius)) + Perforated(c),
            SketchArc a => L.T("Oblouk: poloměr {0}, úhel {1}", F(a.Radius), A(a.SweepAngle * 180 / Math.PI)) + Perforated(a),
            SketchText t => L.T("Text „{0}“, výška {1}", t.Text, F(t.Height)),
            SketchDimension d => L.T("Kóta {0} = {1}", d.Name ?? "", d.Value.ToString("0.###", CultureInfo.CurrentCulture))
                + (d.Driving ? "" : " " + L.T("(měřená)")),
            _ => L.T("Vybrán 1 prvek."),
        } + (e is { Layer: SketchLayer.Construction } ? " · " + L.T("konstrukční") : "");
    }

    /// <summary>The host keeps the tool settings for the next drawing.</summary>
    private void SavePreferences() => _preferencesChanged?.Invoke(_editor.ToPreferences());

    private void RenameSelectedDimension()
    {
        // Only a single selected dimension is renamed, and only when the name changed.
        if (_editor.Selection.Count != 1 || _editor.Sketch.Find(_editor.Selection.First()) is not SketchDimension dim
            || _dimName.Text.Trim() == (dim.Name ?? "")) return;
        _message.Text = _editor.RenameDimension(dim.Id, _dimName.Text) ?? "";
        Refresh();
    }

    // ---------------------------------------------------------------- controls

    /// <summary>A short number box, right-aligned.</summary>
    private static TextBox Num(string text) => new()
    {
        Text = text, Width = 64, HorizontalContentAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 1, 4, 1),
    };

    /// <summary>− / + beside a number box: steps the box by <paramref name="delta"/>, which applies the value as typing does.</summary>
    private static Button StepButton(string text, double delta)
    {
        var button = new Button { Content = text, Width = 26, Padding = new Thickness(0), Margin = new Thickness(0, 1, 2, 1), Focusable = false };
        button.Click += (_, _) =>
        {
            if (button.Parent is Panel panel && panel.Children.OfType<TextBox>().FirstOrDefault() is { } box)
                box.Text = (N(box) + delta).ToString("0.###", CultureInfo.CurrentCulture);
        };
        return button;
    }

    /// <summary>A 3D tool in the draw bar: hidden until the 3D view is shown (SyncTools3D); a click on the active tool drops it.</summary>
    private ToggleButton Tool3DButton(Part3DView.Tool3D tool, string icon, string name, string tip)
    {
        var button = IconToggle(icon, name, tip);
        button.Visibility = Visibility.Collapsed;
        button.Click += (_, _) =>
        {
            if (_view3d is null) return;
            CloseFlyout();
            // A 3D tool takes over the drag, so a 2D input in progress is dropped.
            _editor.Cancel();
            _view3d.SetTool3D(_view3d.CurrentTool3D == tool ? Part3DView.Tool3D.None : tool);
            SyncTools3D();
        };
        _tools3d[tool] = button;
        return button;
    }

    /// <summary>The grid step in the grid box; not ok, with 10 mm, when the box holds no step of at least 0.01.</summary>
    private (bool ok, double size) ReadGridSize() =>
        N(_gridSize) is var v && v >= 0.01 ? (true, Math.Min(v, 10000)) : (false, 10);

    /// <summary>Writes a grid step into the grid box; its TextChanged applies it (ApplySnap).</summary>
    private void SetGridSize(double size) =>
        _gridSize.Text = Math.Clamp(size, 0.01, 10000).ToString("0.###", CultureInfo.CurrentCulture);

    // ---------------------------------------------------------------- live entry of option boxes

    /// <summary>The tool settings from before an entry's first change; <see cref="Revert"/> puts them back.</summary>
    private sealed class LiveRevert(Action revert)
    {
        public void Revert() => revert();
    }

    private LiveRevert? _liveRevert;
    private bool _liveCached, _liveRestoring, _suppressRevert;
    /// <summary>Checked while an entry is being closed (<see cref="CloseLiveEntry"/>); not shown.</summary>
    private readonly ToggleButton _closingEntry = new();

    /// <summary>Applies a typed option value at once (preview and display follow); the first change of an entry
    /// keeps the settings before it, so Escape can go back.</summary>
    private void LiveEdit(Action apply)
    {
        if (!_liveCached && !_liveRestoring && _closingEntry.IsChecked != true)
        {
            var preferences = _editor.ToPreferences();
            var text = (_editor.TextHeight, _editor.TextSpacing);
            var locks = (_editor.LockLength, _editor.LockAngle, _editor.LockWidth, _editor.LockHeight, _editor.LockDiameter);
            _liveRevert = new LiveRevert(() =>
            {
                _editor.ApplyPreferences(preferences);
                (_editor.TextHeight, _editor.TextSpacing) = text;
                (_editor.LockLength, _editor.LockAngle, _editor.LockWidth, _editor.LockHeight, _editor.LockDiameter) = locks;
            });
            _liveCached = true;
        }
        apply();
        Refresh();
    }

    /// <summary>Closes the live entry of an option box: Enter (<see cref="_suppressRevert"/>) keeps the new values,
    /// otherwise the settings from before the entry come back.</summary>
    private void CloseLiveEntry()
    {
        if (!_suppressRevert)
        {
            _liveRestoring = true;
            _liveRevert?.Revert();
            _liveRestoring = false;
        }
        _liveRevert = null;
        _liveCached = false;
    }

    // ---------------------------------------------------------------- keyboard

    /// <summary>Window keys: Esc, F3, F8 everywhere; the drawing shortcuts only when no text box has the keyboard.</summary>
    private void OnWindowKey(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        bool inBox = Keyboard.FocusedElement is TextBox box && !ReferenceEquals(box, _command);
        if (key == Key.Escape)
        {
            if (_flyout.IsOpen) { CloseFlyout(); e.Handled = true; }
            // Option and inline boxes take their own Escape.
            else if (!inBox)
            {
                _command.Clear();
                EscapeTool();
                _canvas.Focus();
                e.Handled = true;
            }
            return;
        }
        if (key == Key.F3) { _snap.IsChecked = _snap.IsChecked != true; e.Handled = true; return; }
        if (key == Key.F8) { _ortho.IsChecked = _ortho.IsChecked != true; e.Handled = true; return; }
        // Keys in a text box, the command box included, and in the 3D view belong to them.
        if (Keyboard.FocusedElement is TextBox || _view3d is { Visibility: Visibility.Visible }) return;
        bool handled = true;
        if (mods == ModifierKeys.Control)
        {
            switch (key)
            {
                case Key.Z: _editor.Undo(); break;
                case Key.Y: _editor.Redo(); break;
                case Key.C: CopySelection(); break;
                case Key.V: Paste(); break;
                case Key.A:
                    _editor.Selection.Clear();
                    foreach (var entity in _editor.Sketch.Entities) _editor.Selection.Add(entity.Id);
                    break;
                case Key.G: _editor.GroupSelection(); break;
                case Key.U: _editor.ExplodeSelection(); break;
                default:
                    var shortcut = ToolShortcuts.FirstOrDefault(t => t.Value.Key == key);
                    if (shortcut.Value.Hint is null) handled = false;
                    else SetTool(shortcut.Key);
                    break;
            }
        }
        else if (mods == (ModifierKeys.Control | ModifierKeys.Shift) && key == Key.Z) _editor.Redo();
        else if (mods == ModifierKeys.None && key == Key.Delete) _editor.DeleteSelection();
        else if (mods == ModifierKeys.None && key == Key.Home) _canvas.ZoomExtents();
        else if (mods == ModifierKeys.None && key == Key.Enter) SubmitCommand();
        else if (mods == ModifierKeys.None && key == Key.Back && _command.Text.Length > 0)
            _command.Text = _command.Text[..^1];
        // Plain letters pick a tool only from the pointer with nothing typed; elsewhere they are input
        // (R5, D50, A, U …) and reach the command box through the canvas.
        else if (mods == ModifierKeys.None && _editor.Tool == SketchTool.Select && _command.Text.Length == 0
                 && PlainTools.TryGetValue(key, out var tool))
            SetTool(tool);
        else handled = false;
        if (handled)
        {
            e.Handled = true;
            Refresh();
        }
    }

    private void OnCommandKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        SubmitCommand();
        e.Handled = true;
    }

    /// <summary>Enter: the typed input goes to the editor (a point, a length, a text …); empty, it confirms the current point.</summary>
    private void SubmitCommand()
    {
        string text = _command.Text;
        _command.Clear();
        if (text.Trim().Length == 0) _editor.ConfirmEmpty();
        else _message.Text = _editor.Input(text) ?? "";
        _canvas.Focus();
        Refresh();
    }
}
