using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace PelmeTix.App;

/// <summary>Pole a pomocné prvky hlavního okna sdílené stránkami kroků a dialogy.</summary>
public sealed partial class MainWindow
{
    /// <summary>Klíče stránek kroků 1–4 pro panely (PanelManager) – v pořadí kroků.</summary>
    static readonly string[] PageIds = ["parts", "sheets", "nesting", "export"];

    /// <summary>Sdílený styl textových sloupců seznamu dílů: svisle na střed, dlouhý text s výpustkou.</summary>
    static readonly Style CenteredText = CreateCenteredText();

    /// <summary>Barva tečky běžících hodin nestingu (jako barva úspěchu v motivu).</summary>
    static readonly SolidColorBrush ImprovementGreen = Freeze(new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E)));

    // Plocha nestingu: lišta nástrojů, nabídka „⋯ Další“, spodní lišta a pole polohy vybraného dílu.
    WrapPanel _tools = null!;
    ContextMenu _moreMenu = null!;
    Button _more = null!;
    DockPanel _bottom = null!;
    WrapPanel _placement = null!;
    bool _stackedBottom;

    // Stránka plechů: rychlá nabídka typů plechu a pole tloušťky.
    ContextMenu quickMenu = null!;
    Button quickButton = null!;
    ComboBox thicknessCombo = null!;

    /// <summary>Vzhled tabulek podle motivu: barvy z prostředků vzhledu, jen vodorovné čáry, bez záhlaví řádků.</summary>
    static void StyleGrid(DataGrid grid)
    {
        grid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        grid.HeadersVisibility = DataGridHeadersVisibility.Column;
        grid.BorderThickness = new Thickness(1);
        grid.SetResourceReference(Control.BackgroundProperty, Theme.Surface);
        grid.SetResourceReference(DataGrid.RowBackgroundProperty, Theme.Surface);
        grid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, Theme.SurfaceAlt);
        grid.SetResourceReference(Control.ForegroundProperty, Theme.Text);
        grid.SetResourceReference(Control.BorderBrushProperty, Theme.BorderBrush);
        grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, Theme.BorderBrush);
    }

    /// <summary>Pole s jednotkou délky (mm / in) za ním; jednotka sleduje nastavení.</summary>
    static StackPanel WithUnit(FrameworkElement field)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(field);
        var unit = Theme.Muted(new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
        unit.SetBinding(TextBlock.TextProperty, new Binding(nameof(MainViewModel.Units) + "." + nameof(PelmeTix.Editor.UnitFormatter.Symbol)));
        panel.Children.Add(unit);
        return panel;
    }

    /// <summary>Textové pole dialogu mimo vazby: každá změna textu jde hned do <paramref name="apply"/>.</summary>
    static TextBox TextField(string value, Action<string> apply, double width)
    {
        var box = new TextBox { Text = value, Width = width, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 2) };
        box.TextChanged += (_, _) => apply(box.Text);
        return box;
    }

    /// <summary>Zaškrtávátko dialogu mimo vazby: každá změna jde hned do <paramref name="apply"/>.</summary>
    static System.Windows.Controls.CheckBox CheckBox(string text, bool value, Action<bool> apply, string? tooltip = null)
    {
        var box = new System.Windows.Controls.CheckBox
        {
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            IsChecked = value, ToolTip = tooltip, Margin = new Thickness(0, 3, 10, 3), VerticalAlignment = VerticalAlignment.Center,
        };
        box.Checked += (_, _) => apply(true);
        box.Unchecked += (_, _) => apply(false);
        return box;
    }

    /// <summary>Výběr položky podle indexu; vybraný index jde hned do <paramref name="apply"/>.</summary>
    static ComboBox NumberPicker(string[] items, int selected, Action<int> apply, string? tooltip = null)
    {
        var combo = new ComboBox { ItemsSource = items, SelectedIndex = selected, MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 2), ToolTip = tooltip };
        combo.SelectionChanged += (_, _) => { if (combo.SelectedIndex >= 0) apply(combo.SelectedIndex); };
        return combo;
    }

    /// <summary>
    /// Víceřádková šablona kódů: profil drží konce řádků jako "\n", v poli se ukazují jako konce řádků systému
    /// a při každé úpravě se vrátí na "\n".
    /// </summary>
    static TextBox EditableTemplate(string value, Action<string> apply, int lines)
    {
        var box = new TextBox
        {
            Text = value.Replace("\n", Environment.NewLine), FontFamily = new FontFamily("Consolas"), AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap, MinHeight = 18 * lines + 8, Margin = new Thickness(0, 2, 0, 2),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        box.TextChanged += (_, _) => apply(box.Text.Replace("\r\n", "\n").Replace('\r', '\n'));
        return box;
    }

    /// <summary>Číselné pole se štítkem a šipkami do lišty polohy dílu.</summary>
    static void NumberBox(Panel panel, string label, string path, double width, double step, double min, double max, string tip)
    {
        panel.Children.Add(Theme.Muted(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) }));
        panel.Children.Add(Ui.Spin(path, step, min, max, width, tip));
    }

    /// <summary>Tlačítko „⋯ Další“ se podbarví, dokud běží ruční umisťování můstků (zapíná se z jeho nabídky).</summary>
    void ApplyBridgeEditModeTool()
    {
        if (_vm.BridgeEditMode) _more.SetResourceReference(Control.BackgroundProperty, Theme.AccentSoft);
        else _more.ClearValue(Control.BackgroundProperty);
    }

    /// <summary>
    /// Úzká spodní lišta nestingu: pravé prvky (statistika, rošt, můstky) se přesunou nad polohu dílu. Hystereze:
    /// pod 880 se skládá, zpět až nad 980, aby se rozložení nepřeklápělo sem a tam.
    /// </summary>
    void OnNestingBottomSizeChanged(object sender, SizeChangedEventArgs e)
    {
        bool stacked = _stackedBottom ? _bottom.ActualWidth < 980 : _bottom.ActualWidth < 880;
        if (stacked == _stackedBottom) return;
        _stackedBottom = stacked;
        foreach (var item in _bottomBarRight)
            DockPanel.SetDock(item, stacked ? Dock.Top : Dock.Right);
    }

    /// <summary>Nabídka sloupců tabulky: zaškrtnuté sloupce jsou vidět. Otevře ji tlačítko i pravý klik na záhlaví.</summary>
    static ContextMenu ColumnChooser(DataGrid grid)
    {
        var menu = new ContextMenu();
        menu.Opened += (_, _) =>
        {
            menu.Items.Clear();
            foreach (var column in grid.Columns)
            {
                // Sloupce bez textového záhlaví (miniatura, barva) se nenabízejí.
                if (column.Header is not string header || header.Length == 0) continue;
                var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = column.Visibility == Visibility.Visible, StaysOpenOnClick = true };
                item.Click += (_, _) => column.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
                menu.Items.Add(item);
            }
        };
        var headerStyle = new Style(typeof(DataGridColumnHeader), grid.ColumnHeaderStyle);
        headerStyle.Setters.Add(new Setter(ContextMenuProperty, menu));
        grid.ColumnHeaderStyle = headerStyle;
        return menu;
    }

    /// <summary>Null → <see cref="Visibility.Visible"/>, cokoli jiného → <see cref="Visibility.Collapsed"/> (nápověda bez plechu).</summary>
    public sealed class NullToVisibility : IValueConverter
    {
        public static NullToVisibility Instance { get; } = new();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is null ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
