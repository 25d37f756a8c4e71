using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelmeTix.App;

/// <summary>
/// Úvodní obrazovka přes celé okno: začít nový projekt, otevřít projekt nebo nedávný soubor,
/// importovat výkresy, nakreslit díl nebo otevřít ukázky. Každá volba obrazovku skryje
/// (<c>hide</c>) a spustí příkaz modelu.
/// </summary>
public sealed class HomeView : Border
{
    private readonly MainViewModel _vm;
    private readonly Action _hide;
    /// <summary>
    /// Kept as a field so Refresh can rebuild the recent-file buttons in place inside the scroll
    /// viewer.
    /// </summary>
    private readonly StackPanel _recent = new();

    public HomeView(MainViewModel vm, Action hide)
    {
        _vm = vm;
        _hide = hide;
        SetResourceReference(BackgroundProperty, "SN.Background");

        var actions = new StackPanel { Width = 320, Margin = new Thickness(0, 0, 40, 0) };
        actions.Children.Add(Choice(L.T("Nový projekt"), vm.NewCommand));
        actions.Children.Add(Choice(L.T("Otevřít projekt…"), vm.OpenCommand));
        actions.Children.Add(Choice(L.T("Importovat výkresy (DXF, SVG, LightBurn)…"), vm.ImportDxfCommand));
        actions.Children.Add(Choice(L.T("Nakreslit díl"), vm.DrawPartCommand));
        actions.Children.Add(Choice(L.T("Standardní díl…"), vm.StandardPartCommand));
        actions.Children.Add(Choice(L.T("Ukázkové výkresy"), vm.SamplesCommand));
        var proceed = Theme.Accented(new Button { Content = L.T("Pokračovat v otevřeném projektu"), MinHeight = 40, Margin = new Thickness(0, 14, 0, 0) });
        // Continuing only hides this screen; no command runs and the open project stays as it is.
        proceed.Click += (_, _) => _hide();
        actions.Children.Add(proceed);

        var recent = new StackPanel { Width = 420 };
        recent.Children.Add(new TextBlock { Text = L.T("Nedávné soubory"), FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        // Capped at 360 units so a long history scrolls instead of pushing the page past the
        // window.
        recent.Children.Add(new ScrollViewer { Content = _recent, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var columns = new StackPanel { Orientation = Orientation.Horizontal };
        columns.Children.Add(actions);
        columns.Children.Add(recent);

        var page = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var logo = Logo.CreateBadge(56);
        logo.Margin = new Thickness(0, 0, 0, 28);
        page.Children.Add(logo);
        page.Children.Add(columns);
        Child = page;
        // Fills the list once; later changes to RecentFiles show only after another Refresh call.
        Refresh();
    }

    /// <summary>Znovu načte seznam nedávných souborů z nastavení.</summary>
    public void Refresh()
    {
        // Cleared first so repeated calls do not duplicate entries.
        _recent.Children.Clear();
        foreach (string path in _vm.Settings.RecentFiles)
        {
            var item = Theme.Ghost(new Button
            {
                Content = new TextBlock { Text = System.IO.Path.GetFileName(path), TextTrimming = TextTrimming.CharacterEllipsis },
                ToolTip = path,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 1, 0, 1),
            });
            // Each button captures its own path, since foreach declares a fresh variable per
            // iteration.
            item.Click += (_, _) => Run(_vm.OpenRecentCommand, path);
            _recent.Children.Add(item);
        }
        if (_recent.Children.Count == 0)
            _recent.Children.Add(Theme.Muted(new TextBlock { Text = L.T("Zatím žádné.") }));
    }

    private Button Choice(string text, ICommand command)
    {
        var button = new Button { Content = text, MinHeight = 40, Margin = new Thickness(0, 3, 0, 3), HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(14, 4, 14, 4) };
        button.Click += (_, _) => Run(command, null);
        return button;
    }

    /// <summary>Hides the home screen first, so dialogs the command opens appear over the project.</summary>
    private void Run(ICommand command, object? parameter)
    {
        // A disabled command leaves the home screen visible and does nothing.
        if (!command.CanExecute(parameter)) return;
        _hide();
        command.Execute(parameter);
    }
}
