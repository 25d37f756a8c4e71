using System.Windows;
using System.Windows.Controls;

namespace PelmeTix.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Popsané číselné pole s tlačítky − / + (krok <paramref name="step"/>) svázané s modelem
    /// přes <paramref name="path"/>; přidá se na konec <paramref name="panel"/>.
    /// </summary>
    static void NumberBox(Panel panel, string label, string path, double width, double step, double min, double max, string tooltip)
    {
        panel.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });
        panel.Children.Add(Ui.Spin(path, step, min, max, width, tooltip));
    }
}
