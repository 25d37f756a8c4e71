using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;

namespace PelmeTix.App;

/// <summary>
/// Line icons for the command bar: one adopted visual language everywhere
/// instead of random Unicode glyphs. Every icon is a row of 24x24 path data
/// drawn at the text size, colored by the surrounding control's foreground
/// (so hover/pressed/disabled states and theme changes recolor it).
///
/// Two ways to bring icons in: build the content explicitly
/// (<c>Content(icon, text)</c> / <c>menuItem.WithIcon(icon)</c>), or just keep
/// the usual text — the global <see cref="Register"/> handlers split a leading
/// icon glyph off button content and menu headers and turn it into an icon,
/// with the remaining text serving as the fallback AutomationProperties.Name.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Path data is in a 24x24 coordinate space; Image places it on a 24x24 canvas and the Viewbox
    /// scales it, so points outside 0..24 would be clipped or shift the icon.
    /// </summary>
    public const string Add = "M12 5v14M5 12h14";
    public const string Delete = "M4 7h16M9 7V4.5h6V7M6.5 7l1 13h9l1-13M10.5 11v5.5M13.5 11v5.5";
    public const string Edit = "M4 20h4.5L19.5 9a2.1 2.1 0 0 0-3-3L5.5 17v3zM14.5 8l3 3";
    public const string FullScreen = "M4 9V4h5M20 9V4h-5M4 15v5h5M20 15v5h-5";
    public const string Undo = "M9 14 4 9l5-5M4 9h11a5 5 0 0 1 0 10h-4";
    public const string Redo = "M15 14l5-5-5-5M20 9H9a5 5 0 0 0 0 10h4";
    public const string Settings = "M4 6h10M18 6h2M4 12h4M12 12h8M4 18h12M20 18h0M16 4a2 2 0 1 1 0 4a2 2 0 1 1 0-4zM10 10a2 2 0 1 1 0 4a2 2 0 1 1 0-4zM18 16a2 2 0 1 1 0 4a2 2 0 1 1 0-4z";
    public const string Theme = "M12 3a9 9 0 1 1 0 18a9 9 0 1 1 0-18zM12 3v18M12 7.5h4.5M12 12h6M12 16.5h4.5";
    public const string Stock = "M3 5.5h18v4H3zM3 11.5h14v4H3zM3 17.5h9v3H3z";
    public const string Remnant = "M3 4h18v16H3zM14 4v16M14 9h7M17.5 4v5";
    public const string CheckAll = "M4 4h16v16H4zM8 12.5l3 3 5-6";
    public const string AllSheets = "M3 4h8v6H3zM13 4h8v6h-8zM3 14h8v6H3zM13 14h8v6h-8zM5 6h2v2H5zM15 16h3v2h-3z";
    public const string Save = "M5 3h11l3 3v15H5zM8 3v5h7V3M8 21v-6h8v6";
    public const string Close = "M6 6l12 12M18 6 6 18";
    public const string Check = "m5 12 5 5 9-10";
    public const string Rotate = "M20 11a8 8 0 1 0-2.3 5.7M20 4v7h-7";
    public const string MirrorH = "M12 3v18M9 7 4 17h5zM15 7l5 10h-5z";
    public const string MirrorV = "M3 12h18M7 9 17 4v5zM7 15l10 5v-5z";
    public const string Lock = "M5 11h14v10H5zM8 11V7.5a4 4 0 0 1 8 0V11M12 15v2";
    public const string Renest = "M3 3h18v18H3zM7 7h4v4H7zM13 13h4v4h-4zM14.5 7.5h3v3M9.5 16.5h-3v-3M17.5 7.5l-3 3M6.5 16.5l3-3";
    public const string Fit = "M3 8V3h5M21 8V3h-5M3 16v5h5M21 16v5h-5M7.5 8.5h9v7h-9z";
    public const string Bridge = "M3 8h7v8H3zM14 8h7v8h-7zM10 12h4";
    public const string Play = "M7 4.5v15l12.5-7.5z";
    public const string Stop = "M6.5 6.5h11v11h-11z";
    public const string Next = "M9 6l6 6-6 6";
    public const string Previous = "M15 6l-6 6 6 6";
    public const string Dxf = "M14 3H7a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V8zM14 3v5h5M9 13h6M9 17h4";
    public const string StandardPart = "M4 4h9v6h7v10H4zM9 14.5a2 2 0 1 1 0 .1";
    public const string Open = "M3 7a2 2 0 0 1 2-2h4l2 2h8a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2z";
    public const string Help = "M12 3a9 9 0 1 1 0 18a9 9 0 1 1 0-18zM9.5 9.5a2.5 2.5 0 1 1 3.5 2.3c-.7.4-1 .9-1 1.7M12 17h.01";
    public const string Draw = "M4 20l1-5L15.5 4.5l4 4L9 19zM13.5 6.5l4 4M3 21h18";
    public const string Samples = "m12 3 9 5-9 5-9-5zM3 13l9 5 9-5";
    public const string Columns = "M3 4h18v16H3zM9 4v16M15 4v16";
    public const string Nest = "M3 3h18v18H3zM7 7h4v4H7zM13 7h4v6h-4zM7 13h4v4H7z";
    public const string Export = "M12 3v12M7 10l5 5 5-5M4 21h16";
    public const string More = "M4.5 12a1.5 1.5 0 1 0 3 0a1.5 1.5 0 1 0-3 0zM10.5 12a1.5 1.5 0 1 0 3 0a1.5 1.5 0 1 0-3 0zM16.5 12a1.5 1.5 0 1 0 3 0a1.5 1.5 0 1 0-3 0z";

    /// <summary>
    /// Icons whose glyph looks closed/filled are also filled with the foreground.
    /// </summary>
    private static readonly HashSet<string> Filled = new(StringComparer.Ordinal)
    {
        Play, Stop,
    };

    /// <summary>
    /// Leading glyph -> icon (+ mirror for the counter-clockwise rotate).
    /// </summary>
    private static readonly Dictionary<string, (string Icon, bool Flip)> Symbols = new(StringComparer.Ordinal)
    {
        ["🗑"] = (Delete, false),
        ["✎"] = (Edit, false),
        ["⛶"] = (FullScreen, false),
        ["↶"] = (Undo, false),
        ["↷"] = (Redo, false),
        ["⚙"] = (Settings, false),
        ["◐"] = (Theme, false),
        ["📦"] = (Stock, false),
        ["⬚"] = (Remnant, false),
        ["☑"] = (CheckAll, false),
        ["▦"] = (AllSheets, false),
        ["💾"] = (Save, false),
        ["✕"] = (Close, false),
        ["✓"] = (Check, false),
        ["⟳"] = (Rotate, false),
        ["⟲"] = (Rotate, true),
        ["⇋"] = (MirrorH, false),
        ["⇵"] = (MirrorV, false),
        ["🔒"] = (Lock, false),
        ["♻"] = (Renest, false),
        ["⤢"] = (Fit, false),
        ["⋯"] = (More, false),
        ["◆"] = (Bridge, false),
        ["■"] = (Stop, false),
        ["+"] = (Add, false),
        ["▶"] = (Play, false),
        ["◀"] = (Previous, false),
    };

    /// <summary>
    /// Parsed geometries keyed by the exact path string; the lock in GeometryOf guards it, and
    /// frozen entries can be shared across elements.
    /// </summary>
    private static readonly Dictionary<string, System.Windows.Media.Geometry> Geometries = new(StringComparer.Ordinal);

    /// <summary>
    /// Installs the global handlers that brand existing text buttons and menu
    /// items on load (explicit icon content on command buttons is left alone).
    /// </summary>
    public static void Register()
    {
        // Registering a class handler twice would run Apply twice per Loaded, so repeat calls are
        // ignored.
        if (_registered)
        {
            return;
        }

        _registered = true;
        // Loaded can fire again when an element is re-parented; Apply then sees non-string content
        // and leaves it alone.
        EventManager.RegisterClassHandler(typeof(ButtonBase), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => Apply((ButtonBase)s)));
        EventManager.RegisterClassHandler(typeof(MenuItem), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => Apply((MenuItem)s)));
    }

    private static bool _registered;

    private static System.Windows.Media.Geometry GeometryOf(string icon)
    {
        lock (Geometries)
        {
            if (Geometries.TryGetValue(icon, out var geometry))
            {
                return geometry;
            }

            // Freezing makes the cached geometry read-only and usable from any thread; without it
            // sharing one instance across paths would not be possible.
            geometry = System.Windows.Media.Geometry.Parse(icon);
            geometry.Freeze();
            Geometries[icon] = geometry;
            return geometry;
        }
    }

    /// <summary>
    /// The line icon itself, <paramref name="size"/> device-independent pixels square.
    /// </summary>
    public static FrameworkElement Image(string icon, double size = 16, bool flip = false, double stroke = 0)
    {
        // Membership is by exact string, so only the Play and Stop constants themselves get
        // filled, not an equal path built elsewhere.
        bool filled = Filled.Contains(icon);
        var path = new Path { Data = GeometryOf(icon) };
        // Filled glyphs get a thinner outline so the stroke does not swell the solid shape; an
        // explicit positive stroke always wins.
        path.StrokeThickness = stroke > 0 ? stroke : (filled ? 1.2 : 1.9);
        path.StrokeLineJoin = PenLineJoin.Round;
        path.StrokeStartLineCap = PenLineCap.Round;
        path.StrokeEndLineCap = PenLineCap.Round;
        path.Width = 24;
        path.Height = 24;
        // Snapping would shift the scaled strokes onto whole device pixels and distort small
        // icons.
        path.SnapsToDevicePixels = false;
        // Track the host control's Foreground (state recolors) even though the
        // path sits inside its own little Canvas/Viewbox.
        var brush = new Binding { Path = new PropertyPath(TextElement.ForegroundProperty), RelativeSource = RelativeSource.Self };
        // Binding to the inherited TextElement.Foreground on the path itself picks up the nearest
        // ancestor's value, so theme and state changes recolor without rebuilding.
        path.SetBinding(Shape.StrokeProperty, brush);
        if (filled)
        {
            path.SetBinding(Shape.FillProperty, brush);
        }

        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(path);
        var box = new Viewbox
        {
            Width = size,
            Height = size,
            Child = canvas,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (flip)
        {
            // Mirroring about the centre keeps the flipped icon in place; with the default origin
            // it would move a full width to the left.
            box.RenderTransformOrigin = new Point(0.5, 0.5);
            box.RenderTransform = new ScaleTransform(-1, 1);
        }

        return box;
    }

    /// <summary>
    /// Icon + (optional) text content value for a Button.
    /// </summary>
    public static object Content(string icon, string? text, double size = 16, bool flip = false)
    {
        // An icon-only button gets the icon 2 units larger, e.g. 18 instead of 16, to fill the
        // space the text would take.
        if (string.IsNullOrEmpty(text))
        {
            return Image(icon, size + 2, flip);
        }

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var img = Image(icon, size, flip);
        img.Margin = new Thickness(0, 0, 7, 0);
        panel.Children.Add(img);
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// Sets icon + text content and keeps the old text content as the
    /// accessible name.
    /// </summary>
    public static T With<T>(this T button, string icon) where T : ContentControl
    {
        // Only plain string content is kept as the accessible name; other content leaves the name
        // untouched.
        if (button.Content is string raw)
        {
            AutomationProperties.SetName(button, raw);
        }

        button.Content = Content(icon, button.Content as string, IconSize(button));
        return button;
    }

    /// <summary>
    /// Adds an icon to a context-menu item.
    /// </summary>
    public static MenuItem WithIcon(this MenuItem item, string icon)
    {
        item.Icon = Image(icon, 15);
        return item;
    }

    /// <summary>
    /// Icons track the font with a 15 floor, e.g. FontSize 12 gives 15 and FontSize 16 gives 18.
    /// </summary>
    private static double IconSize(Control c) => Math.Max(15, c.FontSize + 2);

    private static bool TrySplit(string text, out string icon, out bool flip, out string rest)
    {
        rest = icon = "";
        flip = false;
        var trimmed = text.TrimStart();
        // Dictionary order decides which glyph wins, so no key may be a prefix of another unless
        // the longer one is checked first.
        foreach (var (glyph, (i, f)) in Symbols)
        {
            if (!trimmed.StartsWith(glyph, StringComparison.Ordinal))
            {
                continue;
            }

            // The variation selector U+FE0F is stripped so emoji-style glyphs leave no invisible
            // character in front of the text.
            rest = trimmed[glyph.Length..].TrimStart('\uFE0F', ' ');
            // If nothing was trimmed after "+", it runs straight into the text, e.g. "+5 mm" stays
            // text.
            if (glyph == "+" && rest.Length == trimmed.Length - 1)
            {
                return false; // "+" glued to the following text, not the add command
            }

            icon = i;
            flip = f;
            if (glyph == "▶" && rest.Length == 0)
            {
                icon = Next; // a lone ▶ means "next", not a Run action
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Also usable directly as a XAML Loaded handler for chips and other
    /// markup-level buttons: Icons.OnLoaded.
    /// </summary>
    public static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is ButtonBase button)
        {
            Apply(button);
        }
        else if (sender is MenuItem item)
        {
            Apply(item);
        }
    }

    private static void Apply(ButtonBase button)
    {
        // Bound or non-string content is left alone, since replacing it would break the binding or
        // discard a custom visual.
        if (button.Content is not string text || BindingOperations.IsDataBound(button, ContentControl.ContentProperty)
            || !TrySplit(text, out var icon, out var flip, out var rest))
        {
            return;
        }

        // An existing name is kept; for a bare glyph the tooltip is used, falling back to the raw
        // text including the glyph.
        if (string.IsNullOrEmpty(AutomationProperties.GetName(button)))
        {
            AutomationProperties.SetName(button, rest.Length > 0 ? rest : (button.ToolTip as string ?? text));
        }

        button.Content = Content(icon, rest, IconSize(button), flip);
    }

    /// <summary>
    /// Element-level twin of <see cref="OnLoaded"/>: call it at the end of a
    /// builder that assigns Content to an element of arbitrary type.
    /// </summary>
    public static T Decorate<T>(T element) where T : FrameworkElement
    {
        if (element is MenuItem item)
        {
            Apply(item);
        }
        else if (element is ButtonBase button)
        {
            Apply(button);
        }

        return element;
    }

    private static void Apply(MenuItem item)
    {
        // Menu items are only changed when text remains, since a header of just a glyph would lose
        // its label; an explicit Icon is never overwritten.
        if (item.Header is not string text || item.Icon is not null || BindingOperations.IsDataBound(item, HeaderedItemsControl.HeaderProperty)
            || !TrySplit(text, out var icon, out var flip, out var rest) || rest.Length == 0)
        {
            return;
        }

        item.Header = rest;
        item.Icon = Image(icon, 15, flip);
    }
}
