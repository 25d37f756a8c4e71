/*
 * Edits one sheet format in a modal window. The constructor fills the boxes from the given stock:
 * lengths in the user's unit through UnitFormatter, thickness, count and price as plain culture
 * numbers. Accept parses every field back, records one error per invalid field, and builds the new
 * record with `with` from the original, so Id and any property not listed carry over. Only an
 * error-free pass sets Result and closes the dialog with true; otherwise one message lists all
 * problems and the window stays open.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PelmeTix.Domain;
using PelmeTix.Editor;

namespace PelmeTix.App;

/// <summary>
/// Úprava jednoho formátu plechu: rozměr, tloušťka, materiál, počet kusů, priorita, cena a okraje.
/// Pracuje na kopii; výsledek je v <see cref="Result"/> a nese Id původního plechu.
/// </summary>
public sealed class SheetStockDialog : Window
{
    /// <summary>
    /// The original is the base for `with` in Accept and supplies a remnant's fixed width and
    /// height.
    /// </summary>
    private readonly SheetStock _stock;
    /// <summary>
    /// Converts both ways between millimetres, which the stock stores, and the unit shown and
    /// typed.
    /// </summary>
    private readonly UnitFormatter _units;
    private readonly TextBox _name = SettingsWindow.Box(220);
    private readonly TextBox _width = SettingsWindow.Box();
    private readonly TextBox _height = SettingsWindow.Box();
    private readonly TextBox _thickness = SettingsWindow.Box();
    private readonly TextBox _material = SettingsWindow.Box(220);
    private readonly TextBox _count = SettingsWindow.Box();
    /// <summary>
    /// The list position stands for a priority; PriorityIndex and PriorityValue translate in each
    /// direction.
    /// </summary>
    private readonly ComboBox _priority = new() { ItemsSource = PartOptions.PriorityChoices, MinWidth = 160, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox _price = SettingsWindow.Box();
    /// <summary>
    /// These four boxes are added in this order, matching the left, right, bottom, top label of
    /// their row.
    /// </summary>
    private readonly TextBox _edgeLeft = SettingsWindow.Box(), _edgeRight = SettingsWindow.Box(), _edgeBottom = SettingsWindow.Box(), _edgeTop = SettingsWindow.Box();
    private readonly CheckBox _enabled = new() { Content = L.T("Použít při nestingu"), Margin = new Thickness(0, 4, 0, 4) };

    /// <summary>Upravený plech; platí po <c>ShowDialog() == true</c>.</summary>
    public SheetStock? Result { get; private set; }

    public SheetStockDialog(SheetStock stock, bool isNew, UnitFormatter units)
    {
        _stock = stock;
        _units = units;
        Title = isNew ? L.T("Nový plech") : L.T("Upravit plech");
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        Ui.DialogLook(this);

        CultureInfo culture = CultureInfo.CurrentCulture;
        _name.Text = stock.Name;
        _width.Text = units.FormatValue(stock.WidthMm);
        _height.Text = units.FormatValue(stock.HeightMm);
        // Thickness and price are not unit-converted; "0.###" shows up to three decimals, so 2.0
        // shows as "2" and 1.25 as "1.25".
        _thickness.Text = stock.ThicknessMm.ToString("0.###", culture);
        _material.Text = stock.Material;
        _count.Text = stock.AvailableCount.ToString(culture);
        _priority.SelectedIndex = PartOptions.PriorityIndex(stock.Priority);
        _price.Text = stock.PricePerKg.ToString("0.###", culture);
        _edgeLeft.Text = units.FormatValue(stock.EdgeLeftMm);
        _edgeRight.Text = units.FormatValue(stock.EdgeRightMm);
        _edgeBottom.Text = units.FormatValue(stock.EdgeBottomMm);
        _edgeTop.Text = units.FormatValue(stock.EdgeTopMm);
        _enabled.IsChecked = stock.Enabled;
        // A remnant's size comes from its outline, so it is shown but not edited.
        _width.IsEnabled = _height.IsEnabled = !stock.IsRemnant;

        string unitSymbol = units.Symbol;
        var size = new StackPanel { Orientation = Orientation.Horizontal };
        size.Children.Add(_width);
        size.Children.Add(new TextBlock { Text = " × ", VerticalAlignment = VerticalAlignment.Center });
        size.Children.Add(_height);
        var edges = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (TextBox box in new[] { _edgeLeft, _edgeRight, _edgeBottom, _edgeTop })
        {
            box.Width = 64;
            box.Margin = new Thickness(0, 2, 6, 2);
            edges.Children.Add(box);
        }

        var form = Ui.FormGrid(200);
        form.Margin = new Thickness(12);
        form.AddRow(L.T("Název:"), _name);
        form.AddRow(L.T("Rozměr [{0}]:", unitSymbol), size);
        form.AddRow(L.T("Tloušťka [mm]:"), _thickness);
        form.AddRow(L.T("Materiál:"), _material);
        form.AddRow(L.T("Počet kusů (0 = neomezeně):"), _count);
        form.AddRow(L.T("Priorita:"), _priority);
        form.AddRow(L.T("Cena za kg (0 = neuvedeno):"), _price);
        form.AddRow(L.T("Okraje vlevo, vpravo, dole, nahoře [{0}]:", unitSymbol), edges);
        form.AddFull(_enabled);

        var ok = Theme.Accented(new Button { Content = L.T("OK"), IsDefault = true, MinWidth = 100, Margin = new Thickness(4) });
        ok.Click += (_, _) => Accept();
        var buttons = Ui.OkCancel(ok);

        var root = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(form);
        Content = root;
        // Focus is set once the window is loaded, and SelectAll lets typing replace the whole
        // name.
        Loaded += (_, _) => { _name.Focus(); _name.SelectAll(); };
    }

    private void Accept()
    {
        var errors = new List<string>();
        // Each bad field is reported and gives min, so one message lists every problem.
        double Length(TextBox box, string name, double min)
        {
            // Width and height use min 1 and edges use min 0, so "0" in the width box reports an
            // error and yields 1.
            if (_units.TryParseToMm(box.Text, out double mm) && mm >= min) return mm;
            errors.Add(L.T("{0}: zadejte číslo alespoň {1}.", name, _units.FormatValue(min)));
            return min;
        }
        double Number(TextBox box, string name, double min, double max)
        {
            // The value is read as a bare number without a unit and must lie within min..max
            // inclusive.
            if (UnitFormatter.TryParseNumber(box.Text, out double v) && v >= min && v <= max) return v;
            errors.Add(L.T("{0}: zadejte číslo v rozsahu {1}–{2}.", name, min.ToString(CultureInfo.CurrentCulture), max.ToString(CultureInfo.CurrentCulture)));
            return min;
        }

        // A remnant keeps its stored size, and its disabled size boxes are neither read nor
        // checked.
        double width = _stock.IsRemnant ? _stock.WidthMm : Length(_width, L.T("Šířka"), 1);
        double height = _stock.IsRemnant ? _stock.HeightMm : Length(_height, L.T("Výška"), 1);
        // The record is built even when fields are invalid, but in that case it is discarded below
        // and Result stays unset.
        var stock = _stock with
        {
            Name = string.IsNullOrWhiteSpace(_name.Text) ? _stock.Name : _name.Text.Trim(),
            WidthMm = width,
            HeightMm = height,
            ThicknessMm = Number(_thickness, L.T("Tloušťka"), 0.01, 1_000),
            Material = _material.Text.Trim(),
            AvailableCount = (int)Math.Round(Number(_count, L.T("Počet kusů"), 0, 1_000_000)),
            Priority = PartOptions.PriorityValue(Math.Max(0, _priority.SelectedIndex)),
            PricePerKg = Number(_price, L.T("Cena za kg"), 0, 1_000_000),
            EdgeLeftMm = Length(_edgeLeft, L.T("Okraj vlevo"), 0),
            EdgeRightMm = Length(_edgeRight, L.T("Okraj vpravo"), 0),
            EdgeBottomMm = Length(_edgeBottom, L.T("Okraj dole"), 0),
            EdgeTopMm = Length(_edgeTop, L.T("Okraj nahoře"), 0),
            Enabled = _enabled.IsChecked == true,
        };
        if (errors.Count > 0)
        {
            MessageBox.Show(this, string.Join("\n", errors), L.T("Neplatné hodnoty"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Result = stock;
        // Setting DialogResult on a window opened with ShowDialog closes it and makes ShowDialog
        // return true.
        DialogResult = true;
    }
}
