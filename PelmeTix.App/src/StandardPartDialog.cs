/*
 * Dialog for choosing a parametric shape, entering its dimensions, a name and a quantity, with a
 * live preview. Selecting a shape rebuilds the form at that shape's defaults. Every edit to a
 * field re-parses all fields, regenerates the geometry and refreshes the preview. Accept validates
 * again, builds the geometry once more and only then sets Result and closes. Lengths are typed in
 * the display unit and converted to millimetres; counts are used exactly as typed.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PelmeTix.Domain;
using PelmeTix.Editor;
using PelmeTix.Geometry;

namespace PelmeTix.App;

/// <summary>
/// Standardní (parametrický) díl: tvar ze <see cref="StandardParts.All"/>, jeho rozměry, název a
/// počet kusů s náhledem. Díl vyrábí <see cref="StandardParts.Create"/>; výsledek je v
/// <see cref="Result"/>.
/// </summary>
public sealed class StandardPartDialog : Window
{
    /// <summary>
    /// Converts lengths both ways between millimetres and the display unit; the same formatter is
    /// also handed to the preview.
    /// </summary>
    private readonly UnitFormatter _units;
    private readonly ListBox _shapes = new() { Width = 230, Margin = new Thickness(0, 0, 10, 0) };
    private readonly Grid _form = Ui.FormGrid(260);
    /// <summary>
    /// One entry per parameter of the current shape, in the order StandardParts.Parameters returns
    /// them; the values array passed to StandardParts.Create uses the same order.
    /// </summary>
    private readonly List<(StandardParameter Parameter, TextBox Box)> _fields = [];
    private readonly TextBox _name = new() { Width = 240, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 2) };
    private readonly TextBox _quantity = new() { Width = 90, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 2) };
    private readonly PartPreview _preview = new() { Width = 340, Height = 340, ShowDimensions = true };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Foreground = System.Windows.Media.Brushes.IndianRed };
    /// <summary>The name still shows the default of the current values, so it follows them.</summary>
    private string _autoName = "";

    /// <summary>Vytvořený díl; platí po <c>ShowDialog() == true</c>.</summary>
    public StandardPartResult? Result { get; private set; }

    /// <summary>
    /// A defaultQuantity of 0 or less is shown as 1; okText, if given, replaces the default button
    /// caption.
    /// </summary>
    public StandardPartDialog(UnitFormatter units, int defaultQuantity, string? okText = null)
    {
        _units = units;
        Title = L.T("Standardní díl");
        // The size is capped at the work area minus 40, so a work area 1000 wide gives a dialog
        // 960 wide instead of 1080.
        Width = Math.Min(1080, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(640, SystemParameters.WorkArea.Height - 40);
        Ui.DialogLook(this);
        _preview.Units = units;
        _quantity.Text = Math.Max(1, defaultQuantity).ToString(CultureInfo.CurrentCulture);

        foreach (StandardShape shape in StandardParts.All)
            _shapes.Items.Add(new ListBoxItem { Content = StandardParts.Title(shape), Tag = shape });
        _shapes.SelectionChanged += (_, _) => ShowShape();

        // IsDefault makes Enter trigger Accept.
        var ok = Theme.Accented(new Button { Content = okText ?? L.T("Přidat do projektu"), IsDefault = true, MinWidth = 140, Margin = new Thickness(4) });
        ok.Click += (_, _) => Accept();
        var buttons = Ui.OkCancel(ok);

        var middle = new StackPanel();
        middle.Children.Add(_form);
        middle.Children.Add(_message);

        var body = new DockPanel { Margin = new Thickness(12, 12, 12, 0) };
        DockPanel.SetDock(_shapes, Dock.Left);
        body.Children.Add(_shapes);
        DockPanel.SetDock(_preview, Dock.Right);
        body.Children.Add(_preview);
        body.Children.Add(new ScrollViewer { Content = middle, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var root = new DockPanel();
        // Buttons are added before the body so they take the bottom edge and the body fills what
        // is left.
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(body);
        Content = root;

        // Runs last because selecting an item raises SelectionChanged, and ShowShape needs the
        // form and preview to exist already.
        _shapes.SelectedIndex = 0;
    }

    /// <summary>
    /// Falls back to the first shape whenever the list has no selected item.
    /// </summary>
    private StandardShape Shape => _shapes.SelectedItem is ListBoxItem { Tag: StandardShape shape } ? shape : StandardParts.All[0];

    /// <summary>Fills the form with the parameters of the chosen shape at their defaults.</summary>
    private void ShowShape()
    {
        StandardShape shape = Shape;
        // Old rows and fields are removed so that _fields only ever describes the shape currently
        // selected.
        _form.Children.Clear();
        _form.RowDefinitions.Clear();
        _fields.Clear();
        foreach (StandardParameter parameter in StandardParts.Parameters(shape))
        {
            // Counts are plain numbers; lengths are shown and typed in the display unit.
            var box = new TextBox
            {
                Width = 100,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 0, 2),
                Text = parameter.IsCount
                    ? parameter.DefaultValue.ToString(CultureInfo.CurrentCulture)
                    : _units.FromMm(parameter.DefaultValue).ToString("0.###", CultureInfo.CurrentCulture),
            };
            // Every keystroke re-parses all fields and rebuilds the preview.
            box.TextChanged += (_, _) => UpdatePreview();
            _fields.Add((parameter, box));
            string unit = parameter.IsCount ? "" : $" [{_units.Symbol}]";
            _form.AddRow($"{parameter.Symbol} – {parameter.Label}{unit}:", box);
        }
        _form.AddRow(L.T("Název:"), _name);
        _form.AddRow(L.T("Počet kusů:"), _quantity);
        // On a shape change the name resets to the default, replacing any name the user typed for
        // the previous shape.
        _autoName = StandardParts.DefaultName(shape, StandardParts.Defaults(shape));
        _name.Text = _autoName;
        UpdatePreview();
    }

    /// <summary>Reads the values in millimetres; a field that does not parse is reported by name.</summary>
    private double[]? Values(List<string> errors)
    {
        // Every field is checked, so all the bad ones are reported together. A partly filled array
        // is never returned: any error gives null. A count field holding 3 yields 3 unchanged.
        var values = new double[_fields.Count];
        for (int i = 0; i < _fields.Count; i++)
        {
            (StandardParameter parameter, TextBox box) = _fields[i];
            if (UnitFormatter.TryParseNumber(box.Text, out double v))
                values[i] = parameter.IsCount ? v : _units.ToMm(v);
            else
                errors.Add(L.T("{0}: zadejte číslo.", parameter.Label));
        }
        return errors.Count == 0 ? values : null;
    }

    /// <summary>
    /// When any field fails to parse, only the message is updated; the previous preview and name
    /// stay as they were.
    /// </summary>
    private void UpdatePreview()
    {
        var errors = new List<string>();
        double[]? values = Values(errors);
        if (values is null)
        {
            _message.Text = string.Join("\n", errors);
            return;
        }
        // The name follows the dimensions until the user types a name of their own.
        string name = StandardParts.DefaultName(Shape, values);
        // A name equal to the last generated one has not been edited, so it follows the new
        // values. Once the user types something else, it stays, because _autoName no longer
        // matches it.
        if (_name.Text == _autoName) _name.Text = name;
        _autoName = name;
        try
        {
            // Create can reject a combination of values; those two exception types clear the
            // preview and show the message, and any other exception propagates.
            PartGeometry geometry = StandardParts.Create(Shape, values);
            _preview.Part = Part.Create(name, geometry);
            _message.Text = "";
        }
        catch (Exception ex) when (ex is ArgumentException or GeometryException)
        {
            _preview.Part = null;
            _message.Text = ex.Message;
        }
    }

    private void Accept()
    {
        var errors = new List<string>();
        double[]? values = Values(errors);
        // The quantity must be a whole number in the current culture, at least 1, so "0" and "2.5"
        // are both rejected.
        if (!int.TryParse(_quantity.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out int quantity) || quantity < 1)
            errors.Add(L.T("Počet kusů: zadejte celé číslo alespoň 1."));
        // Parameter errors and quantity errors appear together in one warning.
        if (values is null || errors.Count > 0)
        {
            MessageBox.Show(this, string.Join("\n", errors), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        PartGeometry geometry;
        try
        {
            // The geometry is rebuilt from the values just parsed, so the result matches the
            // fields as they are now.
            geometry = StandardParts.Create(Shape, values);
        }
        catch (Exception ex) when (ex is ArgumentException or GeometryException)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A blank name falls back to the default name for the current values; otherwise the name
        // is used trimmed.
        string name = string.IsNullOrWhiteSpace(_name.Text) ? StandardParts.DefaultName(Shape, values) : _name.Text.Trim();
        Result = new StandardPartResult(name, geometry, quantity);
        // Setting DialogResult closes the modal dialog, and ShowDialog then returns true.
        DialogResult = true;
    }
}
