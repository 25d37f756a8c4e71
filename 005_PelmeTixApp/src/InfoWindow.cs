using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelmeTix.App;

/// <summary>
/// Okno s textem podle druhu: „O programu“ (značka a text) a „Klávesové zkratky“ (text
/// písmem s pevnou šířkou, aby zkratky lícovaly).
/// </summary>
public sealed class InfoWindow : Window
{
    public InfoWindow(string title, string text, WindowKind kind)
    {
        Title = title;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        FontFamily = Theme.UiFont;
        FontSize = 14.5;
        SetResourceReference(BackgroundProperty, "SN.Background");
        SetResourceReference(ForegroundProperty, "SN.Text");
        bool shortcuts = kind == WindowKind.Shortcuts;
        Width = shortcuts ? 720 : 520;
        Height = shortcuts ? Math.Min(640, SystemParameters.WorkArea.Height - 40) : 340;

        var body = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            TextWrapping = shortcuts ? TextWrapping.NoWrap : TextWrapping.Wrap,
            FontFamily = shortcuts ? new FontFamily("Consolas, Courier New") : Theme.UiFont,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        body.SetResourceReference(ForegroundProperty, "SN.Text");

        var close = new Button { Content = L.T("Zavřít"), IsCancel = true, IsDefault = true, MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        if (kind == WindowKind.About)
        {
            var logo = Logo.CreateBadge(44);
            logo.Margin = new Thickness(0, 0, 0, 12);
            DockPanel.SetDock(logo, Dock.Top);
            root.Children.Add(logo);
        }
        root.Children.Add(body);
        Content = root;
    }
}

/// <summary>Otevření okna s textem podle druhu přes služby okna.</summary>
public static class InfoWindowExtensions
{
    /// <summary>
    /// Ukáže text v okně druhu <paramref name="kind"/> nad hlavním oknem; <paramref name="adjust"/>
    /// ještě upraví okno před zobrazením (např. výšku).
    /// </summary>
    public static void ShowInfo(this IUiServices ui, string title, string text, WindowKind kind, Action<Window>? adjust = null)
    {
        var window = new InfoWindow(title, text, kind) { Owner = ui as Window ?? Application.Current?.MainWindow };
        adjust?.Invoke(window);
        window.ShowDialog();
    }
}
