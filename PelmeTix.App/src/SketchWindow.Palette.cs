/*
 * Wires the sketch window's option controls, theme switching, inline dimension editor and colour
 * palette strip to the editor object, and to the 3D view when it is visible. Palette clicks, mode
 * radios and hide/lock toggles change editor state, then UpdatePalette reads that state back so
 * the strip always shows the current colour. The inline editor shares a queue of dimension ids and
 * an index across EditDimensions, ShowInline, PlaceInline, OnInlineKey and HideInline.
 * EditDimensions fills the queue, ShowInline opens the box on the next id that still resolves to a
 * dimension, Enter commits and advances, Tab moves, and Escape closes. _updatingMode stops the
 * mode radios from reacting to their own programmatic updates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelmeTix.Dxf;
using PelmeTix.Editor.Sketching;

namespace PelmeTix.App;

/// <summary>Okno editoru jako nástroj – 2D náčrt LightBurn DXF a jeho převzetí do 3D modelu.</summary>
public sealed partial class SketchWindow : Window
{
    private void InitOptionControls()
    {
        // Item i is cast directly to DimensionOrientation value i, so the order of these four
        // items must follow that enum's numeric order.
        _orientation.Items.Add(L.T("Automaticky"));
        _orientation.Items.Add(L.T("Vodorovně"));
        _orientation.Items.Add(L.T("Svisle"));
        _orientation.Items.Add(L.T("Šikmo"));
        _orientation.SelectedIndex = 0;
        _orientation.ToolTip = L.T("Orientace inteligentní kóty");
        // Math.Max(0, …) maps SelectedIndex -1 (nothing selected) to enum value 0 instead of an
        // undefined negative value.
        _orientation.SelectionChanged += (_, _) =>
            _editor.SmartOrientation = (DimensionOrientation)Math.Max(0, _orientation.SelectedIndex);
        _intelli.Click += (_, _) => _editor.IntelliSketch = _intelli.IsChecked == true;

        _ortho.Checked += (_, _) => _editor.Ortho = true;
        _ortho.Unchecked += (_, _) => _editor.Ortho = false;
        // The snap checkbox and the grid size box both route to ApplySnap, so every keystroke in
        // the grid box re-applies snapping.
        _snap.Checked += (_, _) => ApplySnap();
        _snap.Unchecked += (_, _) => ApplySnap();
        _gridSize.TextChanged += (_, _) => ApplySnap();

        // The item order here must match the switch below: index 0 is "off", and indexes 1–4
        // become 15, 30, 45 and 90 degrees.
        foreach (var angle in new[] { 0, 15, 30, 45, 90 })
            _polar.Items.Add(angle == 0 ? L.T("vypnuto") : angle.ToString(CultureInfo.CurrentCulture) + "°");
        _polar.SelectedIndex = 0;
        _polar.ToolTip = L.T("Úhlové krokování: směr od posledního bodu se přichytí k násobkům úhlu");
        _polar.SelectionChanged += (_, _) =>
            _editor.PolarStep = _polar.SelectedIndex switch { 1 => 15, 2 => 30, 3 => 45, 4 => 90, _ => 0 };
    }

    // ---------------------------------------------------------------- vzhled

    /// <summary>Kapky Fluent dialogů a prvků se řídí motivem okna.</summary>
    private void ApplyFluent(bool dark)
    {
#pragma warning disable WPF0001 // ThemeMode is marked for evaluation in WPF.
        // If setting ThemeMode throws one of the listed exception types, the exception is
        // swallowed, so SetDark still applies the resource theme and the canvas palette
        // afterwards.
        try { ThemeMode = dark ? ThemeMode.Dark : ThemeMode.Light; }
#pragma warning restore WPF0001
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or System.IO.IOException) { }
    }

    private void SetDark(bool dark)
    {
        // The flag is stored first so any code run by the later steps already sees the new theme.
        _dark = dark;
        ApplyFluent(dark);
        Theme.Apply(Resources, dark);
        _canvas.SetPalette(dark ? CanvasPalette.Dark : CanvasPalette.Light);
        // The icon swap is skipped while the theme button does not exist yet; the rest of the
        // theme is still applied.
        if (_themeButton != null)
            _themeButton.Content = Icons.Image(dark
                    ? "M12 8a4 4 0 1 1 0 8a4 4 0 1 1 0-8zM12 2v2M12 20v2M2 12h2M20 12h2M4.9 4.9l1.4 1.4M17.7 17.7l1.4 1.4M4.9 19.1l1.4-1.4M17.7 6.3l1.4-1.4"
                    : "M20 14.5A8 8 0 1 1 9.5 4a6.5 6.5 0 0 0 10.5 10.5z");
        // Listeners are notified last, after the window's own resources and canvas have already
        // switched.
        _themeChanged?.Invoke(dark);
    }

    private void AutoDimensions()
    {
        // Snapshots the existing dimension ids so the new ones can be found by difference. For
        // example, before {a, b} and after {a, b, c, d} gives fresh = [c, d], and the inline
        // editor then walks c and then d.
        var before = _editor.Sketch.Entities.OfType<PelmeTix.Dxf.Sketching.SketchDimension>()
            .Select(d => d.Id).ToHashSet();
        var count = _editor.AutoDimension();
        // On failure the error is shown and neither the note nor the inline editor appears.
        if (_editor.LastError != null) { _message.Text = _editor.LastError; return; }
        Note(L.T("Přidáno kót: {0}.", count));
        // nově přidané kóty rovnou do inline editoru
        var fresh = _editor.Sketch.Entities.OfType<PelmeTix.Dxf.Sketching.SketchDimension>()
            .Where(d => !before.Contains(d.Id)).Select(d => d.Id).ToList();
        if (fresh.Count > 0) EditDimensions(fresh);
    }

    /// <summary>Inline editor kót – kóty se procházejí jedna po druhé: kóta se vybere a nad ní
    /// se otevře editační pole. Enter hodnotu potvrdí a tvar se změní,
    /// Tab přejde na další kótu (Shift+Tab zpět), Esc editor zavře.</summary>
    private void EditDimensions(IReadOnlyList<Guid> ids)
    {
        // Replaces any earlier queue and restarts at its first entry.
        _inlineQueue.Clear();
        _inlineQueue.AddRange(ids);
        _inlineIndex = 0;
        // Switches to Select unless the current tool is Select or one of the dimension tools.
        if (_editor.Tool is not (SketchTool.Select or SketchTool.SmartDimension or SketchTool.DimensionLinear
            or SketchTool.DimensionAligned or SketchTool.DimensionRadius or SketchTool.DimensionDiameter))
            SetTool(SketchTool.Select);
        ShowInline();
    }

    private void ShowInline()
    {
        // Skips ids whose entity no longer exists or is no longer a dimension, for example one
        // deleted while the queue was open.
        while (_inlineIndex < _inlineQueue.Count && _editor.Sketch.Find(_inlineQueue[_inlineIndex]) is not PelmeTix.Dxf.Sketching.SketchDimension)
            _inlineIndex++;
        // Both the range check and the type test are repeated here to bind dim. When the queue is
        // exhausted, the editor closes instead.
        if (_inlineIndex >= _inlineQueue.Count || _editor.Sketch.Find(_inlineQueue[_inlineIndex]) is not PelmeTix.Dxf.Sketching.SketchDimension dim)
        {
            HideInline();
            return;
        }
        _editor.Selection.Clear();
        _editor.Selection.Add(dim.Id);
        // A formula is shown with a leading "=" so it can be edited as an expression. Otherwise
        // the value is shown with at most three decimals in the current culture, so 3.14159
        // becomes "3.142" and 12.5 becomes "12.5".
        _inline.Text = dim.Formula != null ? "=" + dim.Formula
            : dim.Value.ToString("0.###", CultureInfo.CurrentCulture);
        _inline.Visibility = Visibility.Visible;
        // Must follow the Visible assignment, because PlaceInline does nothing while the box is
        // hidden.
        PlaceInline();
        Refresh();
        _inline.Focus();
        _inline.SelectAll();
        _prompt.Text = _inlineQueue.Count > 1
            ? L.T("Kóta {0} z {1}: napište rozměr a Enter – tvar se změní. Tab = další kóta, Esc = konec.", _inlineIndex + 1, _inlineQueue.Count)
            : L.T("Napište rozměr a Enter – tvar se změní. Esc = konec.");
    }

    /// <summary>
    /// Centres the box on the dimension's label point and keeps it inside the canvas. It does
    /// nothing if the box is hidden, the id is no longer a dimension, or the canvas reports no
    /// label point.
    /// </summary>
    private void PlaceInline()
    {
        if (_inline.Visibility != Visibility.Visible || _inlineIndex >= _inlineQueue.Count
            || _editor.Sketch.Find(_inlineQueue[_inlineIndex]) is not PelmeTix.Dxf.Sketching.SketchDimension dim
            || _canvas.LabelPoint(dim) is not System.Windows.Point pt)
            return;
        // Forces a layout pass so ActualWidth reflects the text just set.
        _inline.UpdateLayout();
        var w = _inline.ActualWidth;
        var h = Math.Max(_inline.ActualHeight, 26);
        // Example: on an 800-wide canvas with a 60-wide box, a label at x=10 gives -20, clamped to
        // 0, and a label at x=790 gives 760, clamped to 740. The Math.Max(0, …) keeps the upper
        // bound from dropping below the lower one when the box is wider than the canvas, since
        // Math.Clamp throws in that case.
        Canvas.SetLeft(_inline, Math.Clamp(pt.X - w / 2, 0, Math.Max(0, _canvas.ActualWidth - w)));
        Canvas.SetTop(_inline, Math.Clamp(pt.Y - h / 2, 0, Math.Max(0, _canvas.ActualHeight - h)));
    }

    private void HideInline()
    {
        // Returns early when the box is already hidden, so repeated calls leave the queue and
        // selection alone.
        if (_inline.Visibility != Visibility.Visible)
            return;
        _inline.Visibility = Visibility.Collapsed;
        _inlineQueue.Clear();
        // With the Select tool, the last edited dimension stays selected; with any other tool, the
        // selection is cleared.
        if (_editor.Tool != SketchTool.Select) _editor.Selection.Clear();
        _canvas.Focus();
        Refresh();
    }

    private void OnInlineKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
            {
                var id = _inlineQueue[_inlineIndex];
                // SetDimensionText returns an error message, or null on success.
                var error = _editor.SetDimensionText(id, _inline.Text);
                if (error != null)
                {
                    _message.Text = error;
                    // On error the same dimension stays open with its text selected for retyping.
                    _inline.SelectAll();
                }
                else
                {
                    _message.Text = "";
                    // On success the editor advances. Past the last entry, ShowInline closes the
                    // editor.
                    _inlineIndex++;
                    ShowInline();
                }
                e.Handled = true;
                break;
            }
            case Key.Tab:
                // Shift+Tab steps back but stops at 0; Tab past the last entry closes the editor.
                // Stepping back onto a deleted id makes ShowInline skip forward again.
                _inlineIndex = (Keyboard.Modifiers & ModifierKeys.Shift) != 0
                    ? Math.Max(0, _inlineIndex - 1) : _inlineIndex + 1;
                ShowInline();
                e.Handled = true;
                break;
            case Key.Escape:
                HideInline();
                e.Handled = true;
                break;
        }
    }

    private void Note(string text)
    {
        // Clears any earlier error so only the note is visible.
        _message.Text = "";
        _note.Text = text;
    }

    // ------------------------------------------------------------------ UI

    private static Button SmallButton(string text, string tooltip, Action action)
    {
        // The right and bottom margins space buttons apart when a WrapPanel wraps them.
        var button = new Button
        {
            Content = text,
            ToolTip = tooltip,
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 4, 4),
        };
        button.Click += (_, _) => action();
        return button;
    }

    private UIElement BuildPalette()
    {
        var panel = new WrapPanel { Margin = new Thickness(8, 2, 8, 0) };
        panel.Children.Add(Theme.Muted(new TextBlock
        {
            Text = L.T("Barva čar:"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        }));
        // Layer -1 is the leading "none" swatch, which is wider; layers 0 and up map one-to-one
        // onto LightBurnPalette.Colors.
        for (int layer = -1; layer < LightBurnPalette.Colors.Count; layer++)
        {
            // A for loop shares one variable across iterations, so the closure below needs this
            // per-iteration copy. Without it, every swatch would see the final loop value.
            var layerForClick = layer;
            var swatch = new Border
            {
                Width = layer < 0 ? 34 : 20, Height = 20,
                Margin = new Thickness(1), CornerRadius = new CornerRadius(3),
                BorderThickness = new Thickness(2), Cursor = Cursors.Hand,
            };
            if (layer < 0)
            {
                swatch.Child = new TextBlock
                {
                    Text = L.T("bez"), FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                swatch.SetResourceReference(Border.BackgroundProperty, "SN.SurfaceAlt");
                swatch.ToolTip = Tip(L.T("Bez barvy"), L.T("Výchozí vrstva (v LightBurnu podle druhu – řez, gravírování)."));
            }
            else
            {
                var argb = LightBurnPalette.Colors[layer];
                // Takes red from bits 16–23, green from bits 8–15 and blue from bits 0–7, and
                // ignores any alpha byte; 0xFF8000 gives (255, 128, 0). Freezing makes the brush
                // immutable.
                var brush = new SolidColorBrush(Color.FromRgb((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
                brush.Freeze();
                swatch.Background = brush;
                swatch.ToolTip = Tip("C" + layer.ToString("00", CultureInfo.InvariantCulture),
                    L.T("Klik = tato barva pro vybrané čáry i nové čáry (vrstva LightBurnu)."));
            }
            swatch.MouseLeftButtonUp += (_, _) =>
            {
                var view = _view3d;
                // When the visible 3D view has selected bodies, only those bodies are recoloured
                // and the current colour is set. Sketch entities are not touched in that case.
                if (view is { Visibility: Visibility.Visible } && view.HasBodySelection)
                {
                    _editor.CurrentColor = layerForClick;
                    var recolored = view.RecolorSelectedBodies(layerForClick);
                    Note(L.T("Přebarveno těles: {0}.", recolored));
                    UpdatePalette();
                    return;
                }
                // SetColor returns the number of recoloured entities; a note appears only when at
                // least one changed. Clicking "none" passes -1.
                var changed = _editor.SetColor(layerForClick);
                if (changed > 0)
                    Note(L.T("Přebarveno prvků: {0}.", changed));
                UpdatePalette();
                _canvas.Focus();
            };
            // Recorded so UpdatePalette can restyle every swatch later.
            _swatches.Add((layer, swatch));
            panel.Children.Add(swatch);
        }
        panel.Children.Add(Theme.Muted(new TextBlock
        {
            Text = L.T("Barva dělá:"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 6, 0),
        }));
        _modeCut = new RadioButton
        {
            Content = L.T("Čára"), GroupName = "colormode",
            Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = Tip(L.T("Čára"), L.T("Všechny čáry této barvy jsou čáry (vrstva Line v LightBurnu): řežou se jako obrys dílu a otvory. Řez, nebo jen značení určí výkon a rychlost, které nastavíte v LightBurnu. Platí i pro nově kreslené čáry v této barvě.")),
        };
        _modeFill = new RadioButton
        {
            Content = L.T("Výplň"), GroupName = "colormode",
            Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = Tip(L.T("Výplň"), L.T("Všechny tvary této barvy se vyplní (vrstva Fill v LightBurnu) – neřežou se skrz.")),
        };
        // RadioButton si foreground bere z globálního stylu aplikace – fallback dle motivu.
        foreach (var (rb, mode) in new[] { (_modeCut, ColorMode.Cut), (_modeFill, ColorMode.Fill) })
        {
            // A resource reference, so the foreground follows later theme switches.
            rb.SetResourceReference(Control.ForegroundProperty, "SN.Text");
            rb.Checked += (_, _) =>
            {
                // Ignores Checked events raised by UpdatePalette itself, and events raised while
                // no colour is current (-1).
                if (_updatingMode || _editor.CurrentColor < 0)
                    return;
                var changed = _editor.SetColorMode(_editor.CurrentColor, mode);
                // The mode is mirrored in the 3D view only while that view is visible.
                if (_view3d is { Visibility: Visibility.Visible } v)
                    v.ApplyColorModeAll(_editor.CurrentColor, mode);
                var what = mode == ColorMode.Fill ? L.T("Výplň") : L.T("Čára");
                Note(L.T("Barva C{0}: {1} – změněno prvků: {2}.",
                    _editor.CurrentColor.ToString("00", CultureInfo.InvariantCulture), what, changed));
                UpdatePalette();
                _canvas.Focus();
            };
            panel.Children.Add(rb);
        }

        // Not focusable, so clicking the toggle leaves keyboard focus where it was.
        _hideColor = new System.Windows.Controls.Primitives.ToggleButton
        {
            Style = _iconToggleStyle,
            Content = Icons.Image("M3 3l18 18M10.6 6.1A9.6 9.6 0 0 1 12 6c6 0 9 6 9 6a15 15 0 0 1-2.8 3.5M6.4 7.7C4.2 9.3 3 12 3 12s3 6 9 6a9 9 0 0 0 3.4-.7", 18, stroke: 2.2),
            Width = 32, Height = 26, Margin = new Thickness(10, 0, 2, 0),
            Focusable = false, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = Tip(L.T("Skrýt barvu"), L.T("Skryje všechny čáry vybrané barvy – nekreslí se, nevybírají se a nepřichytávají; do výkresu a exportu to nic nemění.")),
        };
        _lockColor = new System.Windows.Controls.Primitives.ToggleButton
        {
            Style = _iconToggleStyle,
            Content = Icons.Image("M6 11h12v9H6zM8 11V8a4 4 0 0 1 8 0v3", 18, stroke: 2.2),
            Width = 32, Height = 26, Margin = new Thickness(2, 0, 2, 0),
            Focusable = false, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = Tip(L.T("Zamknout barvu"), L.T("Čáry vybrané barvy zůstanou vidět, ale nedají se vybrat, posunout ani smazat – při úpravě ostatních se nehýbou.")),
        };
        _hideColor.Click += (_, _) =>
        {
            // With no current colour the click changes nothing, and UpdatePalette then resets
            // IsChecked from editor state.
            if (_editor.CurrentColor >= 0)
                _editor.SetColorHidden(_editor.CurrentColor, _hideColor.IsChecked == true);
            UpdatePalette();
            _canvas.Focus();
        };
        _lockColor.Click += (_, _) =>
        {
            if (_editor.CurrentColor >= 0)
                _editor.SetColorLocked(_editor.CurrentColor, _lockColor.IsChecked == true);
            UpdatePalette();
            _canvas.Focus();
        };
        // Both toggles show only an icon, so these names give assistive tools a text label.
        AutomationProperties.SetName(_hideColor, L.T("Skrýt barvu"));
        AutomationProperties.SetName(_lockColor, L.T("Zamknout barvu"));
        panel.Children.Add(_hideColor);
        panel.Children.Add(_lockColor);

        panel.Children.Add(Theme.Muted(new TextBlock
        {
            Text = L.T("Otočit °:"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 6, 0),
        }));
        var rotateBox = new TextBox
        {
            Width = 64, Text = "90", HorizontalContentAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = Tip(L.T("Otočit °"), L.T("Úhel ve stupních a Enter – vybrané tvary se otočí kolem svého středu (kladný úhel proti směru hodin).")),
        };
        rotateBox.KeyDown += (_, e) =>
        {
            // Only Enter applies the rotation; the box keeps its text, so pressing Enter again
            // rotates again by the same angle.
            if (e.Key != Key.Enter)
                return;
            Do(() => _editor.RotateSelection(N(rotateBox)));
            e.Handled = true;
            _canvas.Focus();
        };
        panel.Children.Add(rotateBox);

        // Syncs the new controls with the editor state once before the panel is returned.
        UpdatePalette();
        return panel;
    }

    private void UpdatePalette()
    {
        // The null checks let UpdatePalette run before BuildPalette has created these controls.
        if (_modeCut != null && _modeFill != null)
        {
            var mode = _editor.GetColorMode(_editor.CurrentColor);
            // While this flag is set, the Checked handler returns early, so these assignments do
            // not re-apply the mode or post a note.
            _updatingMode = true;
            _modeCut.IsEnabled = _modeFill.IsEnabled = _editor.CurrentColor >= 0;
            _modeCut.IsChecked = mode != ColorMode.Fill;
            _modeFill.IsChecked = mode == ColorMode.Fill;
            _updatingMode = false;
        }
        if (_hideColor != null && _lockColor != null)
        {
            _hideColor.IsEnabled = _lockColor.IsEnabled = _editor.CurrentColor >= 0;
            _hideColor.IsChecked = _editor.CurrentColor >= 0 && _editor.HiddenColors.Contains(_editor.CurrentColor);
            _lockColor.IsChecked = _editor.CurrentColor >= 0 && _editor.LockedColors.Contains(_editor.CurrentColor);
        }
        foreach (var (layer, swatch) in _swatches)
        {
            // Hidden colours are dimmed to 30 % opacity; the "none" swatch is never dimmed.
            swatch.Opacity = layer >= 0 && _editor.HiddenColors.Contains(layer) ? 0.3 : 1;
            if (layer >= 0)
            {
                var mode = _editor.GetColorMode(layer);
                var argb2 = LightBurnPalette.Colors[layer];
                // Weighted luminance with 0.299/0.587/0.114. Pure blue (0, 0, 255) gives about 29,
                // which is below 140, so the letter is white. Yellow (255, 255, 0) gives about
                // 226, so the letter is black.
                var lum = 0.299 * (byte)(argb2 >> 16) + 0.587 * (byte)(argb2 >> 8) + 0.114 * (byte)argb2;
                // "V" marks fill mode and "L" marks a locked colour, so a locked fill colour shows
                // "VL". With neither flag the swatch has no child at all.
                var flags = (mode == ColorMode.Fill ? "V" : "") + (_editor.LockedColors.Contains(layer) ? "L" : "");
                swatch.Child = flags.Length == 0 ? null : new TextBlock
                {
                    Text = flags, FontSize = 11, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = lum < 140 ? Brushes.White : Brushes.Black,
                    IsHitTestVisible = false,
                };
            }
            // The current colour gets the accent border; when no colour is current (-1), the
            // "none" swatch gets it.
            if (layer == _editor.CurrentColor) swatch.SetResourceReference(Border.BorderBrushProperty, "SN.Accent");
            else swatch.SetResourceReference(Border.BorderBrushProperty, "SN.Border");
        }
    }
}
