/*
 * Builds the app's WPF palette brushes, button styles and card containers in code. Apply writes
 * frozen brushes under fixed string keys into a ResourceDictionary. It picks one set of surface
 * and text colours for dark mode and another for light, then writes accent and status colours that
 * both modes share, and on its first call adds the button and toggle styles. The styles, Card and
 * the extension methods look colours and styles up by key through DynamicResourceExtension or
 * SetResourceReference. So Apply must have run on a dictionary in scope, and calling it again
 * re-skins what is already built.
 */
namespace PelmeTix.App;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

/// <summary>
/// Applies the dark/light palettes as WPF resources. Palette brushes are rewritten on every call and
/// styles reference them dynamically, so windows re-skin live on a theme toggle.
/// </summary>
public static class Theme
{
    /// <summary>
    /// Every brush key is written either in both theme branches of Apply or in its shared block. A
    /// key set in only one branch would keep the other theme's brush after a toggle, because
    /// entries are overwritten but never removed.
    /// </summary>
    public const string Background = "SN.Background";
    public const string Surface = "SN.Surface";
    public const string SurfaceAlt = "SN.SurfaceAlt";
    public const string Header = "SN.Header";
    public const string BorderBrush = "SN.Border";
    public const string Text = "SN.Text";
    public const string TextMuted = "SN.TextMuted";
    public const string Accent = "SN.Accent";
    public const string AccentHover = "SN.AccentHover";
    public const string AccentPressed = "SN.AccentPressed";
    public const string AccentSoft = "SN.AccentSoft";
    public const string AccentText = "SN.AccentText";
    public const string Hover = "SN.Hover";
    public const string Pressed = "SN.Pressed";
    public const string Success = "SN.Success";

    /// <summary>Go — the primary workflow action.</summary>
    public const string Go = "SN.Go";
    public const string GoHover = "SN.GoHover";
    public const string GoPressed = "SN.GoPressed";
    public const string GoButtonStyle = "SN.GoButton";
    public const string Warning = "SN.Warning";
    public const string WarningSoft = "SN.WarningSoft";
    public const string Danger = "SN.Danger";
    public const string Remnant = "SN.Remnant";
    /// <summary>
    /// The style keys name Style objects rather than brushes, and Apply adds them only when
    /// AccentButtonStyle is not yet present.
    /// </summary>
    public const string AccentButtonStyle = "SN.AccentButton";
    public const string GhostButtonStyle = "SN.GhostButton";
    public const string StepButtonStyle = "SN.StepButton";

    /// <summary>
    /// Base reference size for button text.
    /// </summary>
    public const double BaseFontSize = 14.5;

    /// <summary>
    /// UI font — “Segoe UI Variable Text” with a Segoe UI fallback.
    /// </summary>
    public static FontFamily UiFont { get; } = new("Segoe UI Variable Text, Segoe UI");

    /// <summary>
    /// Heading font (“Segoe UI Variable Display” with Segoe UI fallbacks) used for card titles.
    /// </summary>
    public static FontFamily HeadingFont { get; } = new("Segoe UI Variable Display, Segoe UI Semibold, Segoe UI");
    /// <summary>
    /// These are structs copied into each template and card when it is built. Changing them affects
    /// only elements built afterwards.
    /// </summary>
    public static readonly CornerRadius ControlRadius = new(8);
    public static readonly CornerRadius CardRadius = new(12);

    /// <summary>
    /// Pass the dictionary the windows resolve resources from, and call again with the other flag
    /// to toggle themes. Only the entries keyed by the constants are touched, and anything bound
    /// through a resource reference re-resolves to the new brush.
    /// </summary>
    public static void Apply(ResourceDictionary resources, bool dark)
    {
        // The alpha defaults to 255 (opaque), though every call here passes it explicitly. The
        // brush is frozen, so it cannot be edited in place; a theme change must store a new brush
        // under the key, and that replacement is what makes dynamic references update.
        static void Brush(string key, byte r, byte g, byte b, byte a = 255, ResourceDictionary resources = null)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            resources[key] = brush;
        }
        // Each branch writes the same eleven keys, so toggling either way replaces every
        // mode-specific brush.
        if (dark)
        {
            Brush(Background, 0x0B, 0x11, 0x1E, 255, resources);
            Brush(Surface, 0x14, 0x1C, 0x2E, 255, resources);
            Brush(SurfaceAlt, 0x20, 0x2A, 0x3F, 255, resources);
            Brush(Header, 0x0F, 0x16, 0x26, 255, resources);
            Brush(BorderBrush, 0x23, 0x2E, 0x44, 255, resources);
            Brush(Text, 0xE8, 0xED, 0xF4, 255, resources);
            Brush(TextMuted, 0x93, 0xA0, 0xB4, 255, resources);
            Brush(Hover, 0x1F, 0x2D, 0x4A, 255, resources);
            Brush(Pressed, 0x28, 0x3A, 0x5E, 255, resources);
            // The RGB matches Accent, but alpha is 0x33 (51/255, about 20%) here versus 0x1F
            // (31/255, about 12%) in light mode, so the brush tints whatever lies beneath it.
            Brush(AccentSoft, 0x1F, 0x7A, 0xE0, 0x33, resources);
            Brush(WarningSoft, 0xF5, 0x9E, 0x0B, 0x2A, resources);
        }
        else
        {
            Brush(Background, 0xF1, 0xF4, 0xF8, 255, resources);
            Brush(Surface, 0xFF, 0xFF, 0xFF, 255, resources);
            Brush(SurfaceAlt, 0xE9, 0xED, 0xF3, 255, resources);
            Brush(Header, 0xFF, 0xFF, 0xFF, 255, resources);
            Brush(BorderBrush, 0xE2, 0xE8, 0xF0, 255, resources);
            Brush(Text, 0x0F, 0x17, 0x2A, 255, resources);
            Brush(TextMuted, 0x64, 0x74, 0x8B, 255, resources);
            Brush(Hover, 0xE8, 0xF1, 0xFC, 255, resources);
            Brush(Pressed, 0xD6, 0xE6, 0xFA, 255, resources);
            Brush(AccentSoft, 0x1F, 0x7A, 0xE0, 0x1F, resources);
            Brush(WarningSoft, 0xF5, 0x9E, 0x0B, 0x22, resources);
        }

        // These eleven brushes are identical in both modes but are still rewritten on every call.
        Brush(Accent, 0x1F, 0x7A, 0xE0, 255, resources);
        Brush(AccentHover, 0x3B, 0x8E, 0xEA, 255, resources);
        Brush(AccentPressed, 0x15, 0x5F, 0xB3, 255, resources);
        Brush(AccentText, 0xFF, 0xFF, 0xFF, 255, resources);
        Brush(Success, 0x22, 0xC5, 0x5E, 255, resources);
        Brush(Go, 0x16, 0xA3, 0x4A, 255, resources);
        Brush(GoHover, 0x22, 0xC5, 0x5E, 255, resources);
        Brush(GoPressed, 0x15, 0x80, 0x3D, 255, resources);
        Brush(Warning, 0xF5, 0x9E, 0x0B, 255, resources);
        Brush(Danger, 0xEF, 0x44, 0x44, 255, resources);
        Brush(Remnant, 0xFF, 0x6B, 0x6B, 255, resources);

        // Styles are created once; later calls only refresh the brushes they reference.
        if (!resources.Contains(AccentButtonStyle))
        {
            // A style keyed by typeof(Button) is implicit: it applies to every Button in scope
            // that has no Style of its own. The named styles below apply only when a button opts
            // in, for example through Accented.
            var buttonStyle = CreateButtonStyle(Surface, Hover, Pressed, Text, BorderBrush);
            resources[typeof(Button)] = buttonStyle;
            resources[AccentButtonStyle] = CreateButtonStyle(Accent, AccentHover, AccentPressed, AccentText, Accent, bold: true);
            // A null background and border become Transparent in CreateButtonStyle, so a ghost
            // button shows a fill only while hovered or pressed.
            resources[GhostButtonStyle] = CreateButtonStyle(null, Hover, Pressed, Text, null);
            resources[GoButtonStyle] = CreateButtonStyle(Go, GoHover, GoPressed, AccentText, Go, bold: true);
            resources[StepButtonStyle] = CreateStepStyle();
        }
    }

    /// <summary>
    /// The string arguments are resource keys, not brushes, and each setter resolves them
    /// dynamically. Background and border may be null for a transparent brush; foreground, hover
    /// and pressed must be real keys.
    /// </summary>
    private static Style CreateButtonStyle(string background, string hover, string pressed, string foreground, string border, bool bold = false)
    {
        var style = new Style(typeof(Button));
        // None of these styles is based on another, so each one needs its own EventSetter to run
        // Icons.OnLoaded when a button loads.
        style.Setters.Add(new EventSetter(FrameworkElement.LoadedEvent, new RoutedEventHandler(Icons.OnLoaded)));
        // Transparent rather than null keeps the template Border hit-testable across its whole
        // area, so IsMouseOver fires anywhere on the button.
        style.Setters.Add(new Setter(Control.BackgroundProperty, background == null ? Brushes.Transparent : new DynamicResourceExtension(background)));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, border == null ? Brushes.Transparent : new DynamicResourceExtension(border)));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension(foreground)));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(14, 6, 14, 6)));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 36.0));
        style.Setters.Add(new Setter(Control.FontFamilyProperty, UiFont));
        style.Setters.Add(new Setter(Control.FontSizeProperty, BaseFontSize));
        if (bold)
            style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        // With the dashed focus rectangle removed, keyboard focus shows only through the focus
        // trigger below, which recolours the border.
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        // The template binds Background, BorderBrush, BorderThickness and Padding, so these
        // setters and the triggers below show through it.
        style.Setters.Add(new Setter(Control.TemplateProperty, RoundedTemplate(typeof(Button))));

        // When several triggers set the same property, the later one wins. The press trigger is
        // added after hover, so while the mouse is down over the button the pressed colour shows.
        var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(hover)));
        style.Triggers.Add(hoverTrigger);

        var pressTrigger = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(pressed)));
        style.Triggers.Add(pressTrigger);

        // Only the border changes here, so a ghost button, whose border is otherwise transparent,
        // gains an Accent outline when focused from the keyboard.
        var focusTrigger = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focusTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension(Accent)));
        style.Triggers.Add(focusTrigger);

        var disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        style.Triggers.Add(disabledTrigger);

        return style;
    }

    // Shared by the Button and ToggleButton styles.
    private static ControlTemplate RoundedTemplate(Type target)
    {
        // The visual tree is a Border holding a ContentPresenter. The control's Padding becomes
        // the Border's padding, so content sits inside the rounded frame.
        var border = new FrameworkElementFactory(typeof(Border));
        // The radius is a fixed value rather than template-bound, so every button and step toggle
        // gets ControlRadius and a single control cannot override it.
        border.SetValue(Border.CornerRadiusProperty, ControlRadius);
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        // With access keys recognised, an underscore in string content marks the keyboard access
        // key.
        content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        border.AppendChild(content);

        // The template's target type must match the styled control so the Control property
        // bindings resolve. That is why it is called once for Button and once for ToggleButton.
        var template = new ControlTemplate(target) { VisualTree = border };
        return template;
    }

    /// <summary>
    /// The 3-pixel left border acts as a selection bar. It stays transparent until IsChecked sets
    /// it to Accent.
    /// </summary>
    private static Style CreateStepStyle()
    {
        var style = new Style(typeof(ToggleButton));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension(Text)));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(3, 0, 0, 0)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(9, 8, 8, 8)));
        style.Setters.Add(new Setter(Control.FontFamilyProperty, UiFont));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        style.Setters.Add(new Setter(Control.TemplateProperty, RoundedTemplate(typeof(ToggleButton))));

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(Hover)));
        style.Triggers.Add(hover);

        // This trigger is added after hover, so a checked step keeps AccentSoft even while the
        // mouse is over it.
        var active = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        active.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(AccentSoft)));
        active.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension(Accent)));
        style.Triggers.Add(active);

        return style;
    }

    /// <summary>
    /// A card: flat surface with a subtle border and an optional title header.
    /// When a title is given, the returned <see cref="Border.Tag"/> holds a <see cref="CardParts"/> record (title text, header
    /// <see cref="DockPanel"/>, and the content element) so callers can enrich the header later.
    /// </summary>
    public static Border Card(string title, UIElement content, Thickness? margin = null, string headerTip = null)
    {
        // The header is docked to the top and the content is added last, so with LastChildFill the
        // content takes the remaining space.
        var outer = new DockPanel { LastChildFill = true };
        DockPanel header = null;

        // A null or empty title gives no header and a null Tag, so code that reads CardParts from
        // the Tag must check for null.
        if (!string.IsNullOrEmpty(title))
        {
            header = new DockPanel
            {
                LastChildFill = true,
                Margin = new Thickness(0, 0, 0, 8),
                Background = Brushes.Transparent,
            };

            var titleBlock = new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                FontFamily = HeadingFont,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = headerTip,
            };
            header.Children.Add(titleBlock);

            DockPanel.SetDock(header, Dock.Top);
            outer.Children.Add(header);
        }

        outer.Children.Add(content);

        // With no margin given, the card uses 6 on every side.
        var border = new Border
        {
            CornerRadius = CardRadius,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = margin ?? new Thickness(6),
            Child = outer,
            Tag = header != null ? new CardParts(title, header, content) : null,
        };
        // Resource references rather than direct brushes let the card follow later Apply calls.
        border.SetResourceReference(Border.BackgroundProperty, Surface);
        border.SetResourceReference(Border.BorderBrushProperty, BorderBrush);
        return border;
    }

    /// <summary>Named parts of a card produced by <see cref="Card"/>, stored in its Border.Tag.</summary>
    public sealed record CardParts(string Title, DockPanel Header, UIElement Content);

    public static Button Accented(this Button button)
    {
        // The style is set as a resource reference to the key, so it replaces the implicit Button
        // style and resolves once Apply has added the accent style. The same button is returned so
        // calls can be chained.
        button.SetResourceReference(FrameworkElement.StyleProperty, AccentButtonStyle);
        return button;
    }

    /// <summary>Primary workflow action — Go green, white bold text.</summary>
    public static Button Green(this Button button)
    {
        button.SetResourceReference(FrameworkElement.StyleProperty, GoButtonStyle);
        return button;
    }

    /// <summary>
    /// The button gets the transparent ghost style, whose fill appears only while hovered or
    /// pressed.
    /// </summary>
    public static Button Ghost(this Button button)
    {
        button.SetResourceReference(FrameworkElement.StyleProperty, GhostButtonStyle);
        return button;
    }

    public static T Muted<T>(this T element) where T : FrameworkElement
    {
        // TextBlock.ForegroundProperty shares its identity with Control.ForegroundProperty, so
        // this works on any FrameworkElement. Descendants inherit the muted colour unless they set
        // their own.
        element.SetResourceReference(TextBlock.ForegroundProperty, TextMuted);
        return element;
    }
}
