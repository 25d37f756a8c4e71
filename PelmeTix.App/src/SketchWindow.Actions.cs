/*
 * Handles the sketch window's file and workflow actions: saving the sketch through export filters,
 * opening a DXF into the editor, clearing for a new sketch, switching between the 2D canvas and a
 * 3D view created on first use, and turning closed outlines into parts handed to the _send
 * callback. Shared state decides when work may be discarded without asking: SaveDrawing clears the
 * editor's IsDirty flag and SendToParts sets _sent, while OpenDxf and WindowClosing check them
 * before prompting and NewSketch resets them. Keyboard and text-box handlers route typed
 * characters to the command box, and '+' or '-' first try to adjust letter spacing. A timer hides
 * the toast again after four seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Geometry = PelmeTix.Geometry;
using Microsoft.Win32;
using PelmeTix.Dxf;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;

namespace PelmeTix.App;

public sealed partial class SketchWindow : Window
{
    /// <summary>Set when the window edits an existing part; sending then replaces the source shape.</summary>
    public bool EditsPart { get; init; }

    /// <summary>
    /// Pairs five tools with a Key and a separate hint string; the hint is written by hand and is
    /// not built from the key, so other tools have no entry here.
    /// </summary>
    private static readonly Dictionary<SketchTool, (Key Key, string Hint)> ToolShortcuts = new()
    {
        [SketchTool.Line] = (Key.L, "L, Ctrl+L"),
        [SketchTool.Rectangle] = (Key.R, "R, Ctrl+R"),
        [SketchTool.Circle] = (Key.D, "C, Ctrl+D"),
        [SketchTool.Ellipse] = (Key.E, "E, Ctrl+E"),
        [SketchTool.Text] = (Key.T, "X, Ctrl+T"),
    };

    /// <summary>
    /// Twelve single keys each select a tool; in this table T selects Trim and X selects Text.
    /// </summary>
    private static readonly Dictionary<Key, SketchTool> PlainTools = new()
    {
        [Key.L] = SketchTool.Line,
        [Key.A] = SketchTool.Arc,
        [Key.R] = SketchTool.Rectangle,
        [Key.C] = SketchTool.Circle,
        [Key.E] = SketchTool.Ellipse,
        [Key.T] = SketchTool.Trim,
        [Key.F] = SketchTool.Fillet,
        [Key.H] = SketchTool.Chamfer,
        [Key.D] = SketchTool.SmartDimension,
        [Key.M] = SketchTool.Measure,
        [Key.X] = SketchTool.Text,
        [Key.V] = SketchTool.Select,
    };

    private bool SaveDrawing()
    {
        // _path is null until a DXF is opened or saved, and GetFileNameWithoutExtension then
        // yields null, so the pattern falls back to SafeName of the part name, as it also does for
        // an empty stem.
        string? stem = Path.GetFileNameWithoutExtension(_path);
        var dialog = new SaveFileDialog
        {
            Title = PelmeTix.Localization.L.T("Uložit výkres"),
            Filter = SketchExport.SaveFilter,
            FileName = stem is { Length: > 0 } ? stem : SafeName(_name.Text),
            DefaultExt = ".dxf",
            AddExtension = true,
        };
        // Cancelling returns false, which NewSketch and WindowClosing treat as a reason to abort.
        if (dialog.ShowDialog(this) != true) return false;
        try
        {
            SketchExport.Save(_editor.Sketch, dialog.FileName);
            // Only a .dxf target becomes the remembered _path; saving to another format leaves
            // _path alone, so the next dialog still proposes the last DXF name.
            if (Path.GetExtension(dialog.FileName).Equals(".dxf", StringComparison.OrdinalIgnoreCase))
                _path = dialog.FileName;
            // The sketch counts as saved whatever format was written, so the close prompt stops
            // asking.
            _editor.IsDirty = false;
            _message.Text = "";
            _prompt.Text = PelmeTix.Localization.L.T("Uloženo: {0}", dialog.FileName);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only I/O, access and invalid-operation failures are reported here; any other
            // exception propagates to the caller.
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private void OpenDxf()
    {
        // Asks only when there are unsaved changes and the sketch has entities; a dirty but empty
        // sketch is replaced without asking.
        if (_editor.IsDirty && _editor.Sketch.Entities.Count > 0
            && MessageBox.Show(this, PelmeTix.Localization.L.T("Nahradit současný výkres? Neuložené změny se ztratí."),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        var dialog = new OpenFileDialog
        {
            Title = PelmeTix.Localization.L.T("Otevřít DXF do kreslení"),
            Filter = PelmeTix.Localization.L.T("Výkres DXF (*.dxf)|*.dxf"),
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // skipped receives the number of entities the loader left out, and a non-zero count is
            // reported below.
            Sketch sketch = SketchDxf.Load(dialog.FileName, out int skipped);
            _editor.Load(sketch);
            // Path and name follow the loaded file, so a later SaveDrawing proposes the same stem.
            _path = dialog.FileName;
            _name.Text = Path.GetFileNameWithoutExtension(dialog.FileName);
            _canvas.ZoomExtents();
            // When nothing was skipped, any earlier message is cleared.
            _message.Text = skipped > 0
                ? PelmeTix.Localization.L.T("Nenačteno {0} prvků (bloky, elipsy, splajny) – pro ně použijte import DXF.", skipped)
                : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                       or FormatException or ArgumentException)
        {
            MessageBox.Show(this, PelmeTix.Localization.L.T("Výkres nelze načíst: {0}", ex.Message), Title,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void NewSketch()
    {
        // A 3D view that was never created counts as having no 3D content.
        bool has3D = _view3d?.Has3DContent ?? false;
        // Nothing to lose: returns without touching _path or _sent.
        if (_editor.Sketch.Entities.Count == 0 && !has3D) return;
        var answer = MessageBox.Show(this,
            has3D
                ? PelmeTix.Localization.L.T("Uložit současný díl (3D projekt) před založením nového?\n\nAno = uložit, Ne = zahodit, Zrušit = zůstat.")
                : PelmeTix.Localization.L.T("Uložit současný výkres před založením nového?\n\nAno = uložit (DXF, SVG nebo LightBurn), Ne = zahodit, Zrušit = zůstat."),
            Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Yes)
        {
            // With 3D content the project dialog saves the work, and a missing view counts as
            // cancelled; otherwise the 2D save dialog runs. A failed or cancelled save leaves
            // everything as it was.
            bool cancelled = has3D ? _view3d is null || !_view3d.SaveProjectDialog() : !SaveDrawing();
            if (cancelled) return;
        }
        else if (answer != MessageBoxResult.No) return;

        _editor.Load(Sketch.Empty);
        // ResetAll runs between the two loads, so the editor is empty again after whatever the 3D
        // reset does.
        _view3d?.ResetAll();
        _editor.Load(Sketch.Empty);
        // With _path cleared, the next save proposes a name from the part name; clearing _sent
        // makes the close prompt apply again.
        _path = null;
        _sent = false;
        _message.Text = "";
        _prompt.Text = PelmeTix.Localization.L.T("Nový výkres.");
        _canvas.ZoomExtents();
    }

    /// <summary>
    /// Builds a new text block on each call, adds the shared _toast to the overlay only once, and
    /// centres it over the canvas 16 px from the top, at least 8 px from the left. For example, a
    /// canvas 800 wide and a toast 300 wide give 250; a toast 900 wide gives max(8, -50) = 8.
    /// </summary>
    private void ShowToast(string text)
    {
        _toast.Child = new TextBlock
        {
            Text = text, Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.SemiBold,
        };
        if (!_overlay.Children.Contains(_toast)) _overlay.Children.Add(_toast);
        _toast.Visibility = Visibility.Visible;
        _toast.UpdateLayout();
        // Measuring with unbounded size gives the natural width that the centring uses.
        _toast.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(_toast, Math.Max(8, (_canvas.ActualWidth - _toast.DesiredSize.Width) / 2));
        Canvas.SetTop(_toast, 16);
        // The timer is created once. Removing the handler before adding it keeps a single
        // subscription, and Stop then Start restarts the countdown, so each toast stays the full
        // four seconds.
        _toastTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _toastTimer.Tick -= HideToast;
        _toastTimer.Tick += HideToast;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void HideToast(object? sender, EventArgs e)
    {
        // Stopping the timer makes each ShowToast hide the toast only once.
        _toastTimer?.Stop();
        _toast.Visibility = Visibility.Collapsed;
    }

    private void SetFull3D(bool on)
    {
        // Full-screen 3D hides the side and palette panels, which are null-checked because either
        // may not exist.
        var visibility = on ? Visibility.Collapsed : Visibility.Visible;
        if (_sidePanel is not null) _sidePanel.Visibility = visibility;
        if (_palettePanel is not null) _palettePanel.Visibility = visibility;
        if (on)
        {
            WindowStyle = WindowStyle.None;
            // Setting Normal before Maximized makes an already maximized window maximize again
            // under the borderless style.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            return;
        }
        // Leaving full screen restores the border but leaves WindowState as it is.
        WindowStyle = WindowStyle.SingleBorderWindow;
    }

    private void Set3D(bool on)
    {
        // Without the host panel there is nowhere to place the 3D view, so both directions do
        // nothing.
        if (_drawingHost is null) return;
        if (on)
        {
            // Any 2D operation in progress is cancelled and the flyout closed before the canvas is
            // hidden.
            _editor.Cancel();
            CloseFlyout();
            // The view is created on first entry and kept, so the event wiring below, including
            // the TextChanged and PreviewKeyDown handlers, is attached only once.
            if (_view3d is null)
            {
                _view3d = new Part3DView(null, 0, _editor, default(Geometry.Point2D), () => Refresh());
                _view3d.FullScreenChanged += SetFull3D;
                _view3d.ToolChanged += _ => SyncTools3D();
                _view3d.BodySelectionChanged += () =>
                {
                    // The selection text is reset with Describe(null) only when no 2D entities are
                    // selected.
                    if (_editor.Selection.Count == 0) _selectionInfo.Text = Describe(null);
                };
                // Characters typed in the 3D view are appended to the command box with the caret
                // at the end, as HandleTypedText does for 2D.
                _view3d.TypedText += c =>
                {
                    _command.Focus();
                    _command.Text += c;
                    _command.CaretIndex = _command.Text.Length;
                };
                _view3d.TypedPreview = () => _command.Text;
                _command.TextChanged += (_, _) => _view3d?.RefreshLive();
                _view3d.ContextMenuRequested += ShowCanvasMenu;
                _view3d.OpenIn2DRequested += () =>
                {
                    if (_toggle3d is not null) _toggle3d.IsChecked = false;
                    Set3D(false);
                };
                // A drawing produced from the 3D view opens in a new, separate SketchWindow that
                // gets this window's settings and callbacks.
                _view3d.DrawingCreated += (drawing, title) =>
                    new SketchWindow(_units, _defaultQuantity, _dark, _send, drawing, title, _themeChanged, null,
                        _preferencesChanged).Show();
                _drawingHost.Children.Add(_view3d);
                PreviewKeyDown += (_, e) =>
                {
                    // F11 toggles full screen only while the 3D view is visible and offers a
                    // full-screen button; the key is then marked handled.
                    if (e.Key == Key.F11 && _view3d.Visibility == Visibility.Visible
                        && _view3d.FullScreenButton is { } button)
                    {
                        button.IsChecked = button.IsChecked != true;
                        SetFull3D(button.IsChecked == true);
                        e.Handled = true;
                    }
                };
            }
            // Saves the 2D view and the window state before switching, then maximizes the window
            // for 3D.
            _canvasViewBefore3d = _canvas.SaveView();
            _canvas.Visibility = Visibility.Collapsed;
            _overlay.Visibility = Visibility.Collapsed;
            _view3d.Visibility = Visibility.Visible;
            _stateBefore3d = WindowState;
            WindowState = WindowState.Maximized;
            _view3d.Reload();
            SyncTools3D();
            return;
        }

        _view3d?.ExitTo2D();
        _view3d?.SetTool3D(Part3DView.Tool3D.None);
        // FaceIn2D is read before the view is hidden; when true, the canvas zooms to extents
        // instead of restoring the saved view.
        bool faceIn2D = _view3d?.FaceIn2D ?? false;
        if (_view3d is not null)
        {
            _view3d.Visibility = Visibility.Collapsed;
            if (_view3d.FullScreenButton is { } fullScreen) fullScreen.IsChecked = false;
        }
        SetFull3D(false);
        _canvas.Visibility = Visibility.Visible;
        _overlay.Visibility = Visibility.Visible;
        _canvas.InvalidateVisual();
        // Deferred to Loaded priority so the canvas is laid out again after becoming visible
        // before its view is set.
        if (!faceIn2D && _canvasViewBefore3d is { } view)
            Dispatcher.BeginInvoke((Action)(() => _canvas.RestoreView(view)), DispatcherPriority.Loaded);
        else
            Dispatcher.BeginInvoke((Action)(() => _canvas.ZoomExtents()), DispatcherPriority.Loaded);
        SyncTools3D();
    }

    private void SendToParts()
    {
        // Parsed as an integer in the current culture; "0", "-2" or "1.5" fail and nothing is
        // sent.
        if (!int.TryParse(_quantity.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int quantity) || quantity < 1)
        {
            _message.Text = PelmeTix.Localization.L.T("Počet kusů musí být kladné celé číslo.");
            return;
        }
        // A blank or whitespace-only name falls back to a localized default.
        string name = _name.Text.Trim().Length > 0 ? _name.Text.Trim() : PelmeTix.Localization.L.T("Nakreslený díl");
        DxfImportResult result = SketchDxf.ToParts(_editor.Sketch, name, (DxfImportOptions?)null);
        // Only Error-severity issues are collected, and at most five are shown in each dialog.
        var problems = result.Issues.Where(i => i.Severity == ImportSeverity.Error).Select(i => i.Message).ToList();
        if (result.Parts.Count == 0)
        {
            MessageBox.Show(this,
                PelmeTix.Localization.L.T("Výkres neobsahuje žádný uzavřený obrys.")
                + (problems.Count > 0 ? "\n\n" + string.Join("\n", problems.Take(5)) : ""),
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // When some outlines produced errors but parts exist, the user must confirm before the
        // rest are sent.
        if (problems.Count > 0 && MessageBox.Show(this,
                PelmeTix.Localization.L.T("Některé čáry netvoří uzavřený obrys a vynechají se:") + "\n\n"
                + string.Join("\n", problems.Take(5)) + "\n\n"
                + PelmeTix.Localization.L.T("Přidat {0} díl(y) i tak?", result.Parts.Count),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // A single part keeps the plain name; several get suffixes such as "Part 1", "Part 2",
        // each with the same quantity.
        var parts = result.Parts
            .Select((p, i) => new StandardPartResult(result.Parts.Count == 1 ? name : $"{name} {i + 1}", p.Geometry, quantity))
            .ToList();
        // _send returns null on success or a message that is shown; on failure _sent stays
        // unchanged.
        string? error = _send(parts);
        if (error is not null)
        {
            _message.Text = error;
            return;
        }
        // _sent stops WindowClosing from prompting about unsaved work.
        _sent = true;
        _message.Text = "";
        ShowToast(EditsPart
            ? PelmeTix.Localization.L.T("✔ Díl uložen – tvar v projektu nahrazen.")
            : parts.Count == 1
                ? PelmeTix.Localization.L.T("✔ Díl {0} ({1} ks) odeslán do nestingu.", parts[0].Name, quantity)
                : PelmeTix.Localization.L.T("✔ Odesláno {0} dílů do nestingu.", parts.Count));
        _prompt.Text = EditsPart
            ? PelmeTix.Localization.L.T("Díl {0} uložen – tvar v projektu nahrazen.", parts[0].Name)
            : parts.Count == 1
                ? PelmeTix.Localization.L.T("Díl {0} ({1} ks) odeslán do ALVOVIK.", parts[0].Name, quantity)
                : PelmeTix.Localization.L.T("Odesláno {0} dílů do ALVOVIK.", parts.Count);
    }

    /// <summary>File name derived from the part name, with characters invalid in file names replaced.</summary>
    private static string SafeName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Each character that is invalid in file names becomes '_', so "a/b" gives "a_b"; a result
        // that trims to empty falls back to "vykres".
        string safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return safe.Trim().Length > 0 ? safe.Trim() : "vykres";
    }

    private void HideInlineOnFocusLoss(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The inline editor is hidden when focus moves to anything other than a TextBox.
        if (e.NewFocus is not TextBox) HideInline();
    }

    /// <summary>
    /// Wraps one dimension's Id in an array and passes it to the multi-dimension editor.
    /// </summary>
    private void EditDimension(SketchDimension dimension) => EditDimensions(new[] { dimension.Id });

    private void FocusCommand()
    {
        _command.Focus();
        _command.CaretIndex = _command.Text.Length;
        Refresh();
    }

    /// <summary>Typed characters go to the command box; '+' and '−' adjust letter spacing of the pending
    /// or selected text first.</summary>
    private void HandleTypedText(string text)
    {
        // '+' and '-' are special only in the Text tool with pending text, or in the Select tool.
        if (text is "+" or "-"
            && (_editor.Tool == SketchTool.Text && _editor.PendingText is not null || _editor.Tool == SketchTool.Select))
        {
            // Each press changes spacing by 0.5 in the first tuple component; the second stays 0.
            double delta = text == "+" ? 0.5 : -0.5;
            bool adjusted = _editor.Tool == SketchTool.Text
                ? _editor.AdjustPendingText((delta, 0))
                : _editor.AdjustSelectedText((delta, 0));
            if (adjusted)
            {
                Refresh();
                return;
            }
            // If nothing was adjusted, the Text tool drops the key, while Select lets it fall
            // through to the command box as typed text.
            if (_editor.Tool != SketchTool.Select) return;
        }
        _command.Focus();
        _command.Text += text;
        _command.CaretIndex = _command.Text.Length;
    }

    private string CommandPreview() => _command.Text;

    private void RedrawOnCommandChange(object sender, TextChangedEventArgs e) => _canvas.InvalidateVisual();

    private void UpdateLiveText(object sender, TextChangedEventArgs e)
    {
        // Live text is updated only for non-empty input, so clearing the box leaves the editor's
        // last live text unchanged.
        if (_editor.Tool == SketchTool.Text && _command.Text.Length > 0)
            _editor.SetLiveText(_command.Text);
    }

    private void InlineKeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter applies the value; other keys pass through unhandled.
        if (e.Key != Key.Enter) return;
        ApplyDimensionValue();
        e.Handled = true;
    }

    /// <summary>When a text box gains focus, the caret goes to the end of its contents.</summary>
    private void MoveCaretToEndOnFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Read-only and multiline boxes and the inline dimension box are left alone; the caret
        // move is queued at Input priority so it runs after the focus event has finished.
        if (e.OriginalSource is TextBox tb && !tb.IsReadOnly && !tb.AcceptsReturn
            && !ReferenceEquals(tb, _inline))
            tb.Dispatcher.BeginInvoke((Action)(() =>
            {
                // Since && binds tighter than ||, the caret moves when the box has focus and no
                // selection, or whenever the whole text is selected, which an empty box also
                // satisfies.
                if (tb.IsKeyboardFocusWithin && tb.SelectionLength == 0 || tb.SelectionLength == tb.Text.Length)
                    tb.CaretIndex = tb.Text.Length;
            }), DispatcherPriority.Input);
    }

    private void RepositionFlyout(object? sender, EventArgs e)
    {
        // Does nothing while the flyout is closed.
        if (!_flyout.IsOpen) return;
        _flyout.HorizontalOffset += 0.01;   // re-resolve the anchor
        _flyout.HorizontalOffset -= 0.01;
    }

    /// <summary>Closes the flyout and saves preferences when the window goes away.</summary>
    private void WindowClosed(object? sender, EventArgs e)
    {
        // Preferences are saved both here and in WindowClosing.
        CloseFlyout();
        SavePreferences();
    }

    /// <summary>Warns before the window closes with unsaved work.</summary>
    private void WindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        SavePreferences();
        // No prompt once parts have been sent, when nothing changed, or when the sketch is empty.
        if (_sent || !_editor.IsDirty || _editor.Sketch.Entities.Count == 0) return;
        switch (MessageBox.Show(this,
            PelmeTix.Localization.L.T("Uložit výkres před zavřením? Jinak se nakreslené tvary ztratí.\n\nAno = uložit (DXF, SVG nebo LightBurn), Ne = zavřít bez uložení."),
            Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
        {
            // A failed or cancelled save keeps the window open, as does any answer other than Yes
            // or No.
            case MessageBoxResult.Yes: if (!SaveDrawing()) e.Cancel = true; break;
            case MessageBoxResult.No: break;   // discard and close
            default: e.Cancel = true; break;
        }
    }

    /// <summary>Switches to the Line tool and fits all entities into view.</summary>
    private void ZoomAll(object sender, RoutedEventArgs e)
    {
        // Fitting all entities into view comes after the tool switch, then keyboard focus returns
        // to the canvas.
        SetTool(SketchTool.Line);
        _canvas.ZoomExtents();
        _canvas.Focus();
    }

    /// <summary>Numeric value of a dimension/size box, treating the decimal separator and minus sign sanely.</summary>
    internal static double DecimalValue(TextBox t) =>
        double.TryParse(t.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
}
