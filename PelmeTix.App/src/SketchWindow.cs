/*
 * Builds the sketch window's code-made UI pieces: a context menu of 3D primitives and plane
 * sketches that leads to a modal dimension dialog, one shared flyout popup with a title row and
 * close button, and factory helpers for numeric boxes, option checkboxes, a font combo and icon
 * toggles. The numeric boxes push each valid keystroke through LiveEdit so the geometry follows
 * the typing. Enter or Escape ends the entry through CloseLiveEntry, and Escape first reverts
 * through _liveRevert. The flyout records its owning toggle in _flyoutOwner so CloseFlyout can
 * release it, and ShowFlyout closes any open flyout before filling the single _flyout popup again.
 */
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using PelmeTix.Editor.Sketching;
using Media = System.Windows.Media;

namespace PelmeTix.App;

/// <summary>
/// Sketch-editing window: tool buttons, option flyouts and a live drawing area.
/// </summary>
public sealed partial class SketchWindow : Window
{
    // Menu of 3D primitives plus the two plane sketches, shown beside the anchor.
    private void ShowPrimitiveMenu(FrameworkElement anchor)
    {
        // Without a 3D view the menu is never built or opened, so the click does nothing.
        if (_view3d == null) return;

        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Right };

        // Local helper that captures the menu. Each item passes its own title, labels and defaults
        // to AskPrimitive, which reads defaults[i] for every label, so both arrays must be the
        // same length.
        void AddPrimitive(string title, Part3DView.Primitive3D kind, string[] labels, double[] defaults)
        {
            var item = new MenuItem { Header = title };
            item.Click += (_, _) => AskPrimitive(kind, title, labels, defaults);
            menu.Items.Add(item);
        }

        AddPrimitive(L.T("Kvádr"), Part3DView.Primitive3D.Box,
            new[] { L.T("Délka"), L.T("Šířka"), L.T("Výška") }, new[] { 100d, 60d, 30d });
        AddPrimitive(L.T("Válec"), Part3DView.Primitive3D.Cylinder,
            new[] { L.T("Průměr"), L.T("Výška") }, new[] { 50d, 40d });
        AddPrimitive(L.T("Kužel"), Part3DView.Primitive3D.Cone,
            new[] { L.T("Průměr základny"), L.T("Výška") }, new[] { 100d, 50d });
        AddPrimitive(L.T("Komolý kužel"), Part3DView.Primitive3D.Frustum,
            new[] { L.T("Průměr základny"), L.T("Průměr horní plochy"), L.T("Výška") }, new[] { 100d, 50d, 50d });
        AddPrimitive(L.T("Jehlan"), Part3DView.Primitive3D.Pyramid,
            new[] { L.T("Strana čtvercové základny"), L.T("Výška") }, new[] { 80d, 60d });
        AddPrimitive(L.T("Koule"), Part3DView.Primitive3D.Sphere,
            new[] { L.T("Průměr") }, new[] { 60d });
        AddPrimitive(L.T("Torus"), Part3DView.Primitive3D.Torus,
            new[] { L.T("Vnější průměr"), L.T("Průměr trubky") }, new[] { 80d, 20d });

        menu.Items.Add(new Separator());

        // The Side flag goes unchanged to AddPlaneSketch: false for the front-plane entry, true
        // for the side-plane entry.
        var planes = new (string Text, bool Side)[]
        {
            (L.T("Náčrt na rovině zepředu (profil → do hloubky)"), false),
            (L.T("Náčrt na rovině zboku (profil → do šířky)"), true),
        };
        foreach (var (text, side) in planes)
        {
            var item = new MenuItem { Header = text };
            // The null check is repeated because the click can come after the menu was built.
            item.Click += (_, _) => _view3d?.AddPlaneSketch(side);
            menu.Items.Add(item);
        }

        // The menu belongs to no element's ContextMenu property; setting IsOpen shows it to the
        // right of PlacementTarget.
        menu.IsOpen = true;
    }

    // Small modal dialog asking for the primitive's dimensions in mm.
    private void AskPrimitive(Part3DView.Primitive3D kind, string title, string[] labels, double[] defaults)
    {
        var win = new Window
        {
            Title = title,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
        };
        // A resource reference rather than a fixed brush, so the dialog background follows the
        // SN.Surface theme resource.
        win.SetResourceReference(Control.BackgroundProperty, "SN.Surface");

        var panel = new StackPanel { Margin = new Thickness(16) };
        var boxes = new List<TextBox>();
        for (int i = 0; i < labels.Length; i++)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // Fixed label and box widths keep every row's columns aligned, whatever the label
            // length.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var label = new TextBlock { Text = labels[i], VerticalAlignment = VerticalAlignment.Center };
            var box = new TextBox
            {
                Text = defaults[i].ToString("0.##", System.Globalization.CultureInfo.CurrentCulture),
                Padding = new Thickness(4, 3, 4, 3),
            };
            // Whole text is selected on focus so a typed number replaces the default.
            box.GotKeyboardFocus += (_, _) => box.SelectAll();
            // The first click only focuses the box and is swallowed, so the mouse does not place a
            // caret and undo the SelectAll. Later clicks in a focused box behave normally.
            box.PreviewMouseLeftButtonDown += (_, e) =>
            {
                if (!box.IsKeyboardFocusWithin)
                {
                    box.Focus();
                    e.Handled = true;
                }
            };
            Grid.SetColumn(box, 1);
            var unit = new TextBlock { Text = " mm", VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(unit, 2);

            row.Children.Add(label);
            row.Children.Add(box);
            row.Children.Add(unit);
            panel.Children.Add(row);
            boxes.Add(box);
        }

        var insert = new Button
        {
            Content = L.T("Vložit"),
            IsDefault = true,
            Padding = new Thickness(18, 5, 18, 5),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 0, 0),
        };
        panel.Children.Add(insert);
        win.Content = panel;

        insert.Click += (_, _) =>
        {
            // DecimalValue runs once per box in label order, so values[i] lines up with labels[i]
            // and defaults[i].
            double[] values = boxes.Select(DecimalValue).ToArray();
            // Any value of zero or below keeps the dialog open and adds nothing.
            if (values.Any(x => x <= 0)) return;
            // Setting DialogResult closes the modal dialog; the primitive is added right after.
            win.DialogResult = true;
            double first = values[0];
            // Maps the entered values onto three arguments. Box 100/60/30 gives 100, 60, 30.
            // Frustum 100/50/50 gives 100, 50, 50. Cylinder 50/40 gives 50, 0, 40. Sphere 60 gives
            // 60, 0, 60, because the last value is also the first. Torus 80/20 gives 80, 20, 80.
            double second = values.Length == 3 || kind == Part3DView.Primitive3D.Torus ? values[1] : 0;
            double third = kind == Part3DView.Primitive3D.Torus ? values[0] : values[values.Length - 1];
            _view3d?.AddPrimitive(kind, first, second, third);
        };
        // Focuses the first box once the dialog is shown. Every menu entry supplies at least one
        // label, so boxes[0] exists.
        win.Loaded += (_, _) =>
        {
            boxes[0].Focus();
            boxes[0].SelectAll();
        };
        // Blocks until the dialog closes, through Vložit or the window's close button.
        win.ShowDialog();
    }

    /// <summary>
    /// Tooltip with the bold name over wrapped text, capped at 340 px wide.
    /// </summary>
    private static ToolTip Tip(string name, string text)
    {
        var body = new StackPanel { MaxWidth = 340 };
        body.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold });
        body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        return new ToolTip { Content = body };
    }

    // Flyout content: a title row with a close (X) button, then the controls. Closes
    // on Esc (the Window handles that) or the X; owner is shown pressed while open.
    private void ShowFlyout(System.Windows.Controls.Primitives.ToggleButton owner, string title, UIElement content, bool focusFirst = false)
    {
        // Closing first unchecks the previous owner and detaches its content, so the single popup
        // never shows two flyouts' state.
        CloseFlyout();

        var close = new Button
        {
            Content = Icons.Image("M6 6l12 12M18 6 6 18", 13),
            Width = 26, Height = 26, MinHeight = 0, Padding = new Thickness(0),
            ToolTip = L.T("Zavřít (Esc)"),
        };
        // Ghost style via resource reference so the button follows the current theme.
        close.SetResourceReference(StyleProperty, "SN.GhostButton");
        close.Click += (_, _) => CloseFlyout();

        var titleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The close button is docked right and added first, so the title, as last child, fills the
        // remaining width.
        DockPanel.SetDock(close, Dock.Right);
        titleRow.Children.Add(close);
        titleRow.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });

        var panel = new StackPanel();
        panel.Children.Add(titleRow);
        panel.Children.Add(content);

        var border = new Border
        {
            Child = panel,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 8, 12, 12),
            Margin = new Thickness(0, 0, 14, 14),
            MinWidth = 230, MaxWidth = 460,
            Effect = new Media.Effects.DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Opacity = 0.35 },
        };
        border.SetResourceReference(Border.BackgroundProperty, "SN.Surface");
        border.SetResourceReference(Border.BorderBrushProperty, "SN.Border");
        border.SetResourceReference(Control.ForegroundProperty, "SN.Text");

        _flyout.Child = border;
        // Toggles of the draw bar open their flyout to the right, all others below.
        bool horizontal = _drawBar.Children.Contains(owner);
        _flyout.Placement = horizontal ? PlacementMode.Right : PlacementMode.Bottom;
        _flyout.VerticalOffset = horizontal ? 0 : 4;
        _flyout.HorizontalOffset = horizontal ? 4 : 0;
        _flyout.PlacementTarget = owner;
        _flyoutOwner = owner;
        // The owner stays pressed while its flyout is open; CloseFlyout clears the flag again.
        owner.IsChecked = true;
        _flyout.IsOpen = true;

        if (focusFirst)
        {
            // After layout, so the freshly opened flyout owns the keyboard and the
            // first numeric field is ready for Tab-tab-Enter entry.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Depth-first search over the logical tree. If the content holds no TextBox, focus
                // stays where it is.
                var first = FindFirst<TextBox>(content);
                if (first != null)
                {
                    first.Focus();
                    first.SelectAll();
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void CloseFlyout()
    {
        // Owners found among _toolButtons keep their checked state; only other toggles are reset
        // here.
        if (_flyoutOwner is { } owner && !_toolButtons.ContainsValue(owner))
            owner.IsChecked = false;
        _flyoutOwner = null;
        _flyout.IsOpen = false;
        // Detaching the border frees the content's parent. A WPF element can have only one logical
        // parent, and the cached font box may be placed in a later flyout.
        _flyout.Child = null;
    }

    /// <summary>
    /// Pre-order walk of the logical tree that returns the root itself when it matches, otherwise
    /// the first match among its children in order, or null.
    /// </summary>
    private static T? FindFirst<T>(DependencyObject root) where T : DependencyObject
    {
        if (root is T hit) return hit;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            var found = FindFirst<T>(child);
            if (found != null) return found;
        }
        return null;
    }

    // Flyout body: the rows stacked one under another.
    private static StackPanel Rows(params UIElement[] rows)
    {
        var panel = new StackPanel();
        // Each row is passed through Free before it is stacked, in the order given.
        foreach (var row in rows) panel.Children.Add(Free(row));
        return panel;
    }

    /// <summary>
    /// Muted, wrapped explanatory line under a flyout's controls, capped at 400 px wide.
    /// </summary>
    private static TextBlock Hint(string text) => Theme.Muted(new TextBlock
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 6, 0, 0),
        MaxWidth = 400,
    });

    // Editable dimension box: typing moves the geometry live (SketchWindow.LiveEdit),
    // so accepting just leaves the result in place. `min` bounds the committed value.
    private System.Windows.Controls.TextBox LiveValue(double value, Action<double> set, double min = 0)
    {
        // Shows up to three decimals in the current culture; for example 12.5 becomes "12.5" and 3
        // becomes "3".
        var box = Num(value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture));
        box.Width = 70;
        box.TextChanged += (_, _) =>
        {
            // _liveRestoring is raised only while the foreground is recoloured and lowered before
            // LiveEdit runs.
            _liveRestoring = true;
            bool ok = double.TryParse(box.Text?.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out var v);
            // Valid text keeps the normal colour and invalid text turns red. Invalid text calls no
            // setter, so the geometry keeps the last valid value.
            box.Foreground = new SolidColorBrush(ok && v >= min
                ? System.Windows.Media.Color.FromRgb(0xCD, 0xD4, 0xF2)
                : System.Windows.Media.Color.FromRgb(0xFF, 0x80, 0x80));
            _liveRestoring = false;
            // With min 0, "-1" parses but fails v >= min, so the box turns red and nothing moves;
            // "4" moves the geometry live.
            if (ok && v >= min) LiveEdit(() => set(v));
        };
        // Enter accepts the value; Escape discards the typed entry in this box only.
        box.KeyDown += (_, e) =>
        {
            // Every other key passes through to normal text editing.
            if (e.Key != Key.Escape && e.Key != Key.Enter) return;
            if (e.Key == Key.Escape)
            {
                // Escape drops the cached live state and reverts through the stored revert object.
                // It then clears the object so a second Escape reverts nothing further.
                _liveCached = false;
                _liveRevert?.Revert();
                _liveRevert = null;
            }
            // Enter sets the flag so closing the entry keeps the live result; Escape clears it
            // so the revert goes through.
            _suppressRevert = e.Key == Key.Enter;
            // _closingEntry is checked only for the duration of CloseLiveEntry and is
            // released straight after.
            _closingEntry.IsChecked = true;
            CloseLiveEntry();
            _closingEntry.IsChecked = false;
            // Refresh redraws after the entry closes. Focus returns to the box for the next value,
            // and marking the key handled stops it routing further.
            Refresh();
            box.Focus();
            e.Handled = true;
        };
        return box;
    }

    // Optional value: an empty box means "free", a number locks the parameter.
    private System.Windows.Controls.TextBox LockValue(double? value, Action<double?> set)
    {
        // A null value shows an empty box, which means the parameter is free.
        var box = Num(value?.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) ?? "");
        box.Width = 70;
        box.ToolTip = L.T("Prázdné pole = volně, číslo = zamčeno.");
        box.TextChanged += (_, _) =>
        {
            _liveRestoring = true;
            string text = box.Text?.Trim() ?? "";
            // Empty text is valid, and so is any number strictly above zero. Zero or a negative
            // number turns red and is not applied.
            bool ok = text.Length == 0 || (double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out var v) && v > 0);
            box.Foreground = new SolidColorBrush(ok
                ? System.Windows.Media.Color.FromRgb(0xCD, 0xD4, 0xF2)
                : System.Windows.Media.Color.FromRgb(0xFF, 0x80, 0x80));
            _liveRestoring = false;
            // Empty text passes null to the setter, unlocking the parameter; otherwise the text
            // that TryParse accepted is parsed again in the same culture.
            if (ok) LiveEdit(() => set(text.Length == 0
                ? null
                : double.Parse(text, System.Globalization.CultureInfo.CurrentCulture)));
        };
        // Enter accepts the value; Escape discards the typed entry in this box only.
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape && e.Key != Key.Enter) return;
            if (e.Key == Key.Escape)
            {
                _liveCached = false;
                _liveRevert?.Revert();
                _liveRevert = null;
            }
            // Same end-of-entry handling as LiveValue: Enter keeps the live result, Escape has
            // already reverted above.
            _suppressRevert = e.Key == Key.Enter;
            _closingEntry.IsChecked = true;
            CloseLiveEntry();
            _closingEntry.IsChecked = false;
            Refresh();
            box.Focus();
            e.Handled = true;
        };
        return box;
    }

    private System.Windows.Controls.CheckBox Option(string text, bool value, Action<bool> set)
    {
        var cb = new System.Windows.Controls.CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 4, 0, 2) };
        // Click fires on user toggles, after IsChecked has changed, so the new state is passed to
        // the setter.
        cb.Click += (_, _) =>
        {
            set(cb.IsChecked == true);
            // Outside the text tool a changed option cancels the pending operation.
            if (_editor.Tool != SketchTool.Text)
                _editor.Cancel();
            Refresh();
        };
        return cb;
    }

    // − [entry] + mm spacing stepper. Stateless, so the panel may rebuild it.
    private UIElement SpacingStepper()
    {
        // double.MinValue as the lower bound lets any number, negative ones included, update the
        // spacing live.
        var box = LiveValue(_editor.TextSpacing, v => _editor.TextSpacing = v, double.MinValue);
        box.Width = 56;
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Step buttons either side of the box, with steps of −0.5 and +0.5.
        panel.Children.Add(StepButton("−", -0.5));
        panel.Children.Add(box);
        panel.Children.Add(StepButton("+", 0.5));
        panel.Children.Add(Theme.Muted(new TextBlock
            { Text = "mm", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) }));
        return panel;
    }

    // The one font selector: first entry "Jednočarové" = LFF (no embedded font),
    // otherwise the installed TrueType family. Created once and reused.
    private System.Windows.Controls.ComboBox FontBox()
    {
        // Cached: every caller gets the same ComboBox, which is why CloseFlyout detaches flyout
        // content.
        if (_fontBox != null) return _fontBox;
        var fonts = new System.Windows.Controls.ComboBox { Width = 200, IsEditable = true, IsTextSearchEnabled = true };
        fonts.Items.Add(L.T("Jednočarové (gravírování)"));
        foreach (var f in WindowsFonts.Families) fonts.Items.Add(f);
        // An empty TextFont selects entry 0. A name not in the list gives IndexOf −1, which Max
        // turns into entry 0 as well.
        fonts.SelectedIndex = string.IsNullOrEmpty(_editor.TextFont) ? 0
            : Math.Max(0, fonts.Items.IndexOf(_editor.TextFont));
        fonts.SelectionChanged += (_, _) =>
        {
            // Index 0, or −1 when editable text matches no item, stores the empty string; any
            // other entry stores its family name.
            _editor.TextFont = fonts.SelectedIndex <= 0 ? "" : fonts.SelectedItem as string ?? "";
            Refresh();
        };
        return _fontBox = fonts;
    }

    /// <summary>
    /// Fixed 110 px label width so boxes in stacked fields line up.
    /// </summary>
    private static UIElement Field(string label, UIElement box) => Row(
        new TextBlock { Text = label, Width = 110, VerticalAlignment = VerticalAlignment.Center },
        box);

    // Icon-only toggle: square, no chrome at rest, a hover wash behind the icon, and
    // the accent as a soft tint + ring when checked.
    private static Style CreateIconToggleStyle()
    {
        // The template replaces the default chrome with a rounded border whose brushes come from
        // the button's own properties.
        var s = new Style(typeof(ToggleButton));
        s.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        s.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
        s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        s.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("SN.Text")));
        s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        s.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        s.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        // No dotted focus rectangle is drawn around the icon.
        s.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(ToggleButton.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(ToggleButton.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(ToggleButton.BorderThicknessProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        s.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(ToggleButton)) { VisualTree = border }));
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("SN.Hover")));
        s.Triggers.Add(hover);
        // Added after the hover trigger, so a checked button that is also hovered keeps the accent
        // tint; the later trigger wins in WPF.
        var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        on.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("SN.AccentSoft")));
        on.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("SN.Accent")));
        s.Triggers.Add(on);
        return s;
    }

    private ToggleButton IconToggle(string icon, string name, string tip)
    {
        var button = new ToggleButton
        {
            // Touch-sized action button: 39×40, glyph 25.
            Content = Icons.Image(icon, 25, stroke: 2.5),
            ToolTip = Tip(name, tip),
            Width = 39,
            Height = 40,
            Margin = new Thickness(0.5, 1, 0.5, 1),
            Style = _iconToggleStyle,
        };
        // The content is only an image, so the name is set for UI automation and screen readers.
        AutomationProperties.SetName(button, name);
        return button;
    }
}
