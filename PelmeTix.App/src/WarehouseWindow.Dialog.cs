/*
 * Shows the sheet warehouse as a modal WPF window: every warehouse item becomes a row view model
 * in one observable collection, and the grid sees those rows through a default collection view
 * filtered by thickness. The toolbar actions add sheets through SheetStockDialog, import remnants
 * through a callback supplied by the caller, edit, remove, or purge empty rows. Each of these
 * actions rebuilds the thickness choices and the summary line so their counts stay current.
 * Finish, or closing the window, stores in Result a new SheetWarehouse built from all rows,
 * together with the ticked rows that should go into the project.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using PelmeTix.Domain;
using PelmeTix.Editor;

namespace PelmeTix.App;

/// <summary>
/// Dialog pro sklad plechů: přidání / úprava / odebrání položek včetně zbytků z DXF a přímá úprava
/// počtu přímo v tabulce. Sklad je společný pro všechny projekty a ukládá se okamžitě.
/// </summary>
public sealed class WarehouseWindow : Window
{
    /// <summary>
    /// Holds every row whatever the filter. The grid sees it only through _view, so
    /// CurrentWarehouse still includes rows that are hidden.
    /// </summary>
    private readonly ObservableCollection<WarehouseRowViewModel> _rows = [];
    private readonly UnitFormatter _units;
    /// <summary>
    /// Caller-supplied import of remnant stock. An empty list adds no rows and leaves the selection
    /// alone.
    /// </summary>
    private readonly Func<Task<IReadOnlyList<SheetStock>>> _importRemnants;
    /// <summary>
    /// Ids of stock already in the project. They are read only while the initial rows are built.
    /// </summary>
    private readonly IReadOnlySet<Guid> _inProject;
    private readonly DataGrid _grid;
    private readonly TextBlock _summary;
    private readonly ComboBox _thickness;
    private readonly ICollectionView _view;
    private readonly double _projectThicknessMm;
    /// <summary>
    /// Set while FillThicknessChoices swaps ItemsSource and SelectedItem. Without it, the
    /// SelectionChanged handler would run mid-rebuild and could overwrite _thicknessFilter, for
    /// example with null when the old selection is dropped.
    /// </summary>
    private bool _fillingThickness;
    /// <summary>
    /// Null means all thicknesses are shown. Set values are rounded to two decimals, the same way
    /// as the combo choices.
    /// </summary>
    private double? _thicknessFilter;

    public WarehouseWindow(SheetWarehouse warehouse, UnitFormatter units,
                           IReadOnlySet<Guid> stockIdsInProject,
                           Func<Task<IReadOnlyList<SheetStock>>> importRemnants,
                           bool allowTake, double projectThicknessMm = 0)
    {
        _units = units;
        _importRemnants = importRemnants;
        _inProject = stockIdsInProject;
        _projectThicknessMm = projectThicknessMm;

        Title = L.T("Sklad plechů");
        FontFamily = Theme.UiFont;
        FontSize = 14.5;
        SetResourceReference(BackgroundProperty, "SN.Background");
        SetResourceReference(ForegroundProperty, "SN.Text");
        // The window is capped at 1180×680 but stays 40 px smaller than the work area on small
        // screens.
        Width = Math.Min(1180, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(680, SystemParameters.WorkArea.Height - 40);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        foreach (WarehouseItem item in warehouse.Items)
        {
            // The in-project flag is decided only here. Rows created later use the constructor
            // without it.
            _rows.Add(new WarehouseRowViewModel(item, units, _inProject.Contains(item.Stock.Id)));
        }

        // Filtr podle tloušťky: materiály se stejným označením, ale jinou tloušťkou (3 a 5 mm)
        // se v jednom seznamu nepletou. Výchozí výběr = tloušťka projektu.
        if (projectThicknessMm > 0)
        {
            // Rounding matches the combo values, so the initial filter finds its choice in
            // FillThicknessChoices.
            _thicknessFilter = Math.Round(projectThicknessMm, 2);
        }
        _view = CollectionViewSource.GetDefaultView(_rows);
        // The predicate reads _thicknessFilter each time it runs. Changing the field alone does
        // not re-filter the grid, which is why every change is followed by _view.Refresh().
        _view.Filter = o => o is WarehouseRowViewModel row && Matches(row.ThicknessMm);

        _summary = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        _thickness = new ComboBox { MinWidth = 170, Margin = new Thickness(3), VerticalContentAlignment = VerticalAlignment.Center };
        // This runs before the handler below is attached and while _grid is still null. The
        // handler touches _grid only when it fires later.
        FillThicknessChoices();
        _thickness.SelectionChanged += (_, _) =>
        {
            if (_fillingThickness) return;
            _thicknessFilter = (_thickness.SelectedItem as ThicknessChoice)?.Value;
            // A pending row edit is committed, or cancelled if the commit fails, before Refresh.
            // WPF does not allow refreshing a view while an item edit transaction is open.
            if (!_grid.CommitEdit(DataGridEditingUnit.Row, true)) _grid.CancelEdit(DataGridEditingUnit.Row);
            _view.Refresh();
            UpdateSummary();
        };

        Button Accented(Button b) => Theme.Accented(b);

        // Toolbar 1: filtr + přidání
        var tools = new WrapPanel { Margin = new Thickness(6, 6, 6, 2) };
        tools.Children.Add(new TextBlock
        {
            Text = L.T("Tloušťka:"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(3, 3, 0, 3),
        });
        tools.Children.Add(_thickness);

        var addSheet = Accented(new Button
        {
            Content = L.T("+ Přidat tabuli…"),
            Margin = new Thickness(3),
            ToolTip = L.T("Nový formát plechu na sklad (rozměr, materiál, tloušťka, počet)"),
        });
        addSheet.Click += (_, _) => AddSheet();
        tools.Children.Add(addSheet);

        var addRemnant = new Button
        {
            Content = L.T("⬚ Přidat zbytek z DXF…"),
            Margin = new Thickness(3),
            ToolTip = L.T("Obrys zbytku plechu z DXF (libovolný tvar, otvory = vady)"),
        };
        // The handler awaits the import, so the resulting rows are added on the UI thread after
        // the callback finishes.
        addRemnant.Click += async (_, _) => await AddRemnantsAsync();
        tools.Children.Add(addRemnant);

        var editBtn = new Button { Content = L.T("✎ Upravit…"), Margin = new Thickness(3) };
        editBtn.Click += (_, _) => EditSelected();
        tools.Children.Add(editBtn);

        var removeBtn = new Button
        {
            Content = L.T("🗑 Odebrat"),
            Margin = new Thickness(3),
            ToolTip = L.T("Odebrat vybranou položku ze skladu"),
        };
        removeBtn.Click += (_, _) => RemoveSelected();
        tools.Children.Add(removeBtn);

        var purgeBtn = new Button { Content = L.T("Odebrat vyčerpané (0 ks)"), Margin = new Thickness(3) };
        purgeBtn.Click += (_, _) =>
        {
            // Only empty rows of the currently shown thickness are removed. The ToList snapshot is
            // needed because removing from _rows while the Where query enumerates it would throw.
            foreach (WarehouseRowViewModel row in _rows.Where(r => r.Quantity == 0 && Matches(r.ThicknessMm)).ToList())
            {
                _rows.Remove(row);
            }
            // Removing rows changes the per-thickness counts and may remove a thickness from the
            // choices.
            FillThicknessChoices();
            UpdateSummary();
        };
        tools.Children.Add(purgeBtn);

        // Tabulka — obdoba seznamu součástí v kroku 1: viditelné mřížky, náhled obrysu, spinner.
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            Margin = new Thickness(6),
            RowHeight = 44,
        };
        // The grid binds to the filtered view, not to _rows, so the thickness filter applies to
        // what it shows.
        _grid.ItemsSource = _view;
        _grid.BorderThickness = new Thickness(0);
        _grid.Background = Brushes.Transparent;
        _grid.RowBackground = Brushes.Transparent;
        _grid.GridLinesVisibility = DataGridGridLinesVisibility.All;
        _grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "SN.Border");

        if (allowTake)
        {
            // The Take and "In project" columns exist only when the caller allows taking sheets
            // into the project.
            _grid.Columns.Add(CheckColumn(L.T("Vzít"), nameof(WarehouseRowViewModel.Take),
                L.T("Vzít plech do projektu (krok 2)"), width: 54));
        }
        _grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "",
            Width = 70,
            CellTemplate = ImageTemplate(),
        });
        _grid.Columns.Add(TextColumn(L.T("Název"), nameof(WarehouseRowViewModel.Name), 150, star: true));
        _grid.Columns.Add(TextColumn(L.T("Druh"), nameof(WarehouseRowViewModel.KindText), 70));
        _grid.Columns.Add(TextColumn(L.T("Tloušťka"), nameof(WarehouseRowViewModel.ThicknessText), 80));
        _grid.Columns.Add(TextColumn(L.T("Rozměr"), nameof(WarehouseRowViewModel.SizeText), 150));
        _grid.Columns.Add(TextColumn(L.T("Materiál"), nameof(WarehouseRowViewModel.MaterialText), 120));
        _grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = L.T("Kusů"),
            Width = 136,
            MinWidth = 136,
            CellTemplate = QuantityTemplate(),
        });
        _grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = L.T("Priorita"),
            Width = 120,
            MinWidth = 110,
            CellTemplate = PriorityTemplate(),
        });
        // Location and note are the only plain text columns edited in place; the other text
        // columns are read-only.
        _grid.Columns.Add(EditColumn(L.T("Umístění"), nameof(WarehouseRowViewModel.Location), 110));
        _grid.Columns.Add(EditColumn(L.T("Poznámka"), nameof(WarehouseRowViewModel.Note), 170));
        if (allowTake)
        {
            _grid.Columns.Add(TextColumn(L.T("V projektu"), nameof(WarehouseRowViewModel.InProjectText), 104));
        }

        // A double-click opens the edit dialog unless it started inside a TextBox (quantity,
        // location, note) or a button (− / +), so those controls keep their own double-click
        // behaviour.
        _grid.MouseDoubleClick += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject d
                && FindParent<TextBox>(d) is null
                && FindParent<ButtonBase>(d) is null)
            {
                EditSelected();
            }
        };

        var bottom = new DockPanel { Margin = new Thickness(6) };
        var closeBtn = new Button { Content = L.T("Zavřít"), MinWidth = 100, Margin = new Thickness(4), IsCancel = true };
        // IsCancel also ties this button to Escape. Finish(false) stores the current warehouse
        // with an empty take list, with no checks.
        closeBtn.Click += (_, _) => Finish(false);
        DockPanel.SetDock(closeBtn, Dock.Right);
        bottom.Children.Add(closeBtn);

        if (allowTake)
        {
            var take = Accented(new Button
            {
                Content = L.T("Vzít zaškrtnuté do projektu"),
                MinWidth = 220,
                Margin = new Thickness(4),
                ToolTip = L.T("Zaškrtnuté plechy se přidají do kroku 2 s počtem kusů ze skladu. Po nestingu odepíšete spotřebu v kroku 4."),
            });
            take.Click += (_, _) => Finish(true);
            DockPanel.SetDock(take, Dock.Right);
            bottom.Children.Add(take);
        }

        bottom.Children.Add(_summary);

        var note = Theme.Muted(new TextBlock
        {
            Text = L.T("Sklad je společný pro všechny projekty a ukládá se automaticky. Volbou tloušťky zobrazíte jen plechy jedné tloušťky (např. 3 a 5 mm se nepletou). Počet kusů: − / + nebo přepsat číslo. Umístění a poznámku lze psát přímo do tabulky."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 0, 10, 4),
            FontSize = 12,
        });

        var root = new DockPanel();
        DockPanel.SetDock(tools, Dock.Top);
        DockPanel.SetDock(note, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(tools);
        root.Children.Add(note);
        root.Children.Add(bottom);
        root.Children.Add(_grid);

        Content = root;
        UpdateSummary();

        // Zavření křížkem = nic se nebere do projektu, aby dialog nikdy nevrátil null.
        Closing += (_, _) => Result ??= new WarehouseDialogResult(CurrentWarehouse(), []);
    }

    /// <summary>Výsledek dialogu.</summary>
    public WarehouseDialogResult? Result { get; private set; }

    /// <summary>
    /// Builds a new warehouse from every row in display-collection order, including rows hidden by
    /// the filter. Removed rows are simply absent.
    /// </summary>
    private SheetWarehouse CurrentWarehouse() => new()
    {
        Items = _rows.Select(r => r.Item).ToImmutableList(),
    };

    // ---- dokončení ------------------------------------------------------

    private void Finish(bool take)
    {
        // Only ticked rows with at least one piece count. A ticked row with 0 pieces is left out;
        // if every ticked row is empty, the user sees the message below.
        List<WarehouseItem> taken = take
            ? _rows.Where(r => r.Take && r.Quantity > 0).Select(r => r.Item).ToList()
            : [];
        // The dialog stays open after the message, so the user can correct the ticks.
        if (take && taken.Count == 0)
        {
            MessageBox.Show(this, L.T("Zaškrtněte ve sloupci „Vzít“ plechy s alespoň jedním kusem."),
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Tloušťková kontrola: do projektu vzít plech jiné tloušťky než má projekt je nejspíš omyl,
        // proto se výslovně ptá; jde potvrdit i tak.
        var foreign = _projectThicknessMm > 0
            ? taken.Where(i => !SameThickness(i.Stock.ThicknessMm, _projectThicknessMm)).ToList()
            : [];
        if (foreign.Count > 0)
        {
            // At most five names are listed, to keep the warning short. The check still covers all
            // foreign rows.
            string names = string.Join(", ", foreign.Take(5)
                .Select(i => $"{i.Stock.Name} ({FormatThickness(i.Stock.ThicknessMm)})"));
            // No is the default button, so pressing Enter keeps the dialog open.
            if (MessageBox.Show(this,
                    L.T("Projekt má tloušťku {0}, ale vybrané plechy mají jinou tloušťku: {1}. Přesto je vzít do projektu?",
                        FormatThickness(_projectThicknessMm), names),
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        Result = new WarehouseDialogResult(CurrentWarehouse(), taken);
        // Setting DialogResult closes the modal window. The Closing handler then finds Result
        // already set and leaves it as is.
        DialogResult = true;
    }

    // ---- akce s položkami -----------------------------------------------

    private WarehouseRowViewModel? Selected => _grid.SelectedItem as WarehouseRowViewModel;

    private void AddSheet()
    {
        // Default thickness for a new sheet: the active filter first, then the project thickness,
        // else 2 mm, so a new sheet lands in the gauge being viewed.
        double thicknessMm = _thicknessFilter ?? (_projectThicknessMm > 0 ? _projectThicknessMm : 2.0);
        // A 3000×1500 template is only a starting value for the dialog. If the dialog is
        // cancelled, nothing is added.
        var stock = EditStock(SheetStock.Create(3000, 1500, thicknessMm, "Mild Steel", 1), isNew: true);
        if (stock is null) return;

        // The quantity is at least 1, even if the dialog returned a count of 0.
        var row = new WarehouseRowViewModel(WarehouseItem.Create(stock, Math.Max(1, stock.AvailableCount)), _units);
        _rows.Add(row);
        ShowRow(row);
    }

    /// <summary>
    /// Makes a new or edited row visible and selected. If its thickness is filtered out, the filter
    /// switches to it; for example, a 3 mm filter with a new 5 mm row becomes a 5 mm filter.
    /// </summary>
    private void ShowRow(WarehouseRowViewModel row)
    {
        if (!Matches(row.ThicknessMm))
        {
            _thicknessFilter = Math.Round(row.ThicknessMm, 2);
        }
        // Choices are rebuilt before Refresh, so the combo offers the new thickness with updated
        // counts and selects the current filter.
        FillThicknessChoices();
        _view.Refresh();
        _grid.SelectedItem = row;
        _grid.ScrollIntoView(row);
        UpdateSummary();
    }

    /// <summary>
    /// Returns true for every thickness when no filter is set.
    /// </summary>
    private bool Matches(double thicknessMm) =>
        _thicknessFilter is not { } filter || SameThickness(thicknessMm, filter);

    /// <summary>
    /// The 0.005 mm tolerance lets 2.004 match 2.0. Values rounded to two decimals differ by at
    /// least 0.01, so two distinct choices never match each other.
    /// </summary>
    private static bool SameThickness(double a, double b) => Math.Abs(a - b) < 0.005;

    /// <summary>
    /// "0.##" drops trailing zeros and rounds to two places: 3.0 gives "3 mm", 1.256 gives "1.26
    /// mm".
    /// </summary>
    internal static string FormatThickness(double mm) => $"{mm:0.##} mm";

    private void FillThicknessChoices()
    {
        _fillingThickness = true;
        try
        {
            var thicknesses = _rows.Select(r => Math.Round(r.ThicknessMm, 2)).ToList();
            // The project thickness and the current filter are always offered, even when no row
            // has them; their count is then 0 ks.
            if (_projectThicknessMm > 0) thicknesses.Add(Math.Round(_projectThicknessMm, 2));
            if (_thicknessFilter is { } current) thicknesses.Add(current);

            var choices = new List<ThicknessChoice> { new(null, L.T("Všechny tloušťky")) };
            // Distinct works on the rounded values, and the choices are listed in ascending order
            // after "All thicknesses".
            foreach (double thickness in thicknesses.Distinct().OrderBy(t => t))
            {
                // Pieces are summed over all rows, not just visible ones. For example, rows of 3
                // mm ×4 and 3.001 mm ×2 both round to 3 and give "3 mm (6 ks)".
                int quantity = _rows.Where(r => SameThickness(r.ThicknessMm, thickness)).Sum(r => r.Quantity);
                string text = FormatThickness(thickness) + L.T(" ({0} ks)", quantity);
                if (_projectThicknessMm > 0 && SameThickness(thickness, _projectThicknessMm)) text += L.T(" – projekt");
                choices.Add(new ThicknessChoice(thickness, text));
            }

            _thickness.ItemsSource = choices;
            // Selects the choice that matches the filter, or "All thicknesses" at index 0 when the
            // filter is null. Because the filter value is always added above, a set filter always
            // finds its choice.
            _thickness.SelectedItem = choices.FirstOrDefault(c =>
                c.Value is { } v && _thicknessFilter is { } filter && SameThickness(v, filter))
                ?? choices[0];
        }
        finally
        {
            _fillingThickness = false;
        }
    }

    private async Task AddRemnantsAsync()
    {
        IReadOnlyList<SheetStock> remnants = await _importRemnants();
        WarehouseRowViewModel? last = null;
        foreach (SheetStock remnant in remnants)
        {
            // Each imported remnant gets at least one piece, like a newly added sheet.
            last = new WarehouseRowViewModel(
                WarehouseItem.Create(remnant, Math.Max(1, remnant.AvailableCount), L.T("Import z DXF")), _units);
            _rows.Add(last);
        }
        if (last is not null)
        {
            // Only the last remnant is selected and decides the filter. Earlier remnants of
            // another thickness can stay hidden until the filter changes.
            ShowRow(last);
        }
    }

    private void EditSelected()
    {
        WarehouseRowViewModel? row = Selected;
        if (row is null) return;

        // The dialog edits a copy whose AvailableCount carries the row quantity, so the user sees
        // and edits the warehouse count there.
        SheetStock? updated = EditStock(row.Item.Stock with { AvailableCount = row.Quantity }, isNew: false);
        if (updated is null) return;

        // The original Id is restored and the count moves from the stock to the item. For example,
        // row quantity 7 is shown as 7, the user enters 5, and the item gets Quantity 5 with
        // Stock.AvailableCount 0.
        row.Replace(row.Item with { Stock = updated with { Id = row.Item.Stock.Id, AvailableCount = 0 }, Quantity = updated.AvailableCount });
        ShowRow(row);
    }

    private SheetStock? EditStock(SheetStock stock, bool isNew)
    {
        var dialog = new SheetStockDialog(stock, isNew, _units) { Owner = this };
        // Result is read only when ShowDialog returns true. Cancel or closing the dialog gives
        // null.
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    private void RemoveSelected()
    {
        WarehouseRowViewModel? row = Selected;
        if (row is null) return;

        var answer = MessageBox.Show(this, L.T("Odebrat „{0}“ ({1} ks) ze skladu?", row.Name, row.Quantity),
            Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Removal happens only after an explicit Yes. The row is removed from the list, and
        // nothing else is changed until Result is built.
        if (answer != MessageBoxResult.Yes) return;

        _rows.Remove(row);
        FillThicknessChoices();
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // The totals follow the filter, so they describe exactly the rows the grid shows.
        var visibleRows = _rows.Where(r => Matches(r.ThicknessMm)).ToList();
        int sheets = visibleRows.Where(r => !r.Item.Stock.IsRemnant).Sum(r => r.Quantity);
        int remnants = visibleRows.Where(r => r.Item.Stock.IsRemnant).Sum(r => r.Quantity);
        // mm² are turned into m² by dividing by 1,000,000. For example, quantity 2 with AreaMm2
        // 4,500,000 gives 9 m².
        double area = visibleRows.Sum(r => r.Quantity * r.Item.Stock.AreaMm2) / 1_000_000.0;
        // Argument {3} carries the formatted filter thickness and appears only in the filtered
        // variant of the text.
        _summary.Text = _thicknessFilter is { } filter
            ? L.T("Na skladě {3}: {0} tabulí, {1} zbytků, celkem {2:0.##} m²", sheets, remnants, area, FormatThickness(filter))
            : L.T("Na skladě: {0} tabulí, {1} zbytků, celkem {2:0.##} m²", sheets, remnants, area);
    }

    // ---- buňky tabulky --------------------------------------------------

    private static DataGridTextColumn TextColumn(string header, string path, double width, bool star = false)
    {
        // A read-only display column. Values come only from the row view model.
        var column = new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path),
            IsReadOnly = true,
        };
        if (star)
        {
            // Zbývající šířka.
            column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        }
        else
        {
            column.Width = new DataGridLength(width);
        }
        // MinWidth also applies to the star column, so the name column never shrinks below its
        // given width.
        column.MinWidth = width;
        column.ElementStyle = CenteredStyle();
        return column;
    }

    private static DataGridTextColumn EditColumn(string header, string path, double width)
    {
        var column = new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
            Width = width,
            MinWidth = width,
        };
        column.ElementStyle = CenteredStyle();
        return column;
    }

    /// <summary>
    /// Each call creates a new Style instance, so the columns do not share one style object.
    /// </summary>
    private static Style CenteredStyle() => new(typeof(TextBlock))
    {
        Setters =
        {
            new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center),
            new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
        },
    };

    private static DataGridTemplateColumn CheckColumn(string header, string path, string tooltip, double width)
    {
        var factory = new FrameworkElementFactory(typeof(CheckBox));
        factory.SetBinding(ToggleButton.IsCheckedProperty,
            new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        factory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        factory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        factory.SetValue(ToolTipProperty, tooltip);
        return new DataGridTemplateColumn
        {
            Header = header,
            Width = width,
            MinWidth = width,
            CellTemplate = new DataTemplate { VisualTree = factory },
        };
    }

    /// <summary>Náhled kusu ze skladu (zbytky / kopie tabulí), jako v kroku 1.</summary>
    private static DataTemplate ImageTemplate()
    {
        var factory = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
        // Shows the row's Thumbnail scaled uniformly to fit the 70 px column and the 44 px row.
        factory.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding(nameof(WarehouseRowViewModel.Thumbnail)));
        factory.SetValue(System.Windows.Controls.Image.StretchProperty, System.Windows.Media.Stretch.Uniform);
        factory.SetValue(MarginProperty, new Thickness(3));
        return new DataTemplate { VisualTree = factory };
    }

    private static DataTemplate PriorityTemplate()
    {
        var factory = new FrameworkElementFactory(typeof(ComboBox));
        // SelectedIndex binds to PriorityIndex, so the order of the shared PriorityChoices list
        // decides which index means which priority.
        factory.SetValue(ItemsControl.ItemsSourceProperty, PartOptions.PriorityChoices);
        factory.SetBinding(Selector.SelectedIndexProperty,
            new Binding(nameof(WarehouseRowViewModel.PriorityIndex)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        factory.SetValue(MarginProperty, new Thickness(2));
        factory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        factory.SetValue(ToolTipProperty, L.T("Vysoká priorita: plech se při nestingu vždy použije (a do projektu se vezme sám). Nízká: použije se jen, když nic jiného nestačí."));
        return new DataTemplate { VisualTree = factory };
    }

    /// <summary>Sloupec „Kusů" rozdělený jako v kroku 2: tlačítka − a + vedle pole, aby ani
    /// u čtyřmístného čísla nepřetékal text.</summary>
    private static DataTemplate QuantityTemplate()
    {
        static FrameworkElementFactory Small(string text, string command)
        {
            var button = new FrameworkElementFactory(typeof(Button));
            button.SetValue(ContentControl.ContentProperty, text);
            // The command binding resolves against each row's data context, so − and + act on
            // their own row.
            button.SetBinding(ButtonBase.CommandProperty, new Binding(command));
            button.SetValue(MinHeightProperty, 26.0);
            button.SetValue(WidthProperty, 28.0);
            button.SetValue(Control.PaddingProperty, new Thickness(0));
            button.SetValue(MarginProperty, new Thickness(1, 0, 1, 0));
            // The buttons cannot take focus. Clicking them does not pull focus away from other
            // controls.
            button.SetValue(FocusableProperty, false);
            return button;
        }

        var factory = new FrameworkElementFactory(typeof(StackPanel));
        factory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        factory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        factory.AppendChild(Small("−", nameof(WarehouseRowViewModel.DecrementCommand)));

        var box = new FrameworkElementFactory(typeof(TextBox));
        box.SetBinding(TextBox.TextProperty,
            new Binding(nameof(WarehouseRowViewModel.QuantityText))
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
            });
        box.SetValue(WidthProperty, 52.0);
        box.SetValue(MinWidthProperty, 0.0);
        box.SetValue(HeightProperty, 28.0);
        box.SetValue(TextBox.TextAlignmentProperty, TextAlignment.Center);
        box.SetValue(FontWeightProperty, FontWeights.SemiBold);
        box.SetValue(TemplateProperty, PelmeTix.App.MainWindow.PlainBoxTemplate);   // bez Windows 11 oranžového rámu
        box.SetValue(BorderThicknessProperty, new Thickness(1));
        box.SetResourceReference(BackgroundProperty, "SN.Surface");
        box.SetResourceReference(ForegroundProperty, "SN.Text");
        box.SetResourceReference(BorderBrushProperty, "SN.Border");
        factory.AppendChild(box);

        factory.AppendChild(Small("+", nameof(WarehouseRowViewModel.IncrementCommand)));
        return new DataTemplate { VisualTree = factory };
    }

    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        DependencyObject? current = child;
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }
            // Elements that are not Visual, such as a Run inside a TextBlock, have no visual
            // parent; VisualTreeHelper.GetParent throws for them, so the logical tree is used
            // instead.
            current = current is Visual
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }

    /// <summary>
    /// A null Value stands for "All thicknesses". ToString supplies the combo text, because the
    /// combo sets no display member.
    /// </summary>
    private sealed record ThicknessChoice(double? Value, string Text)
    {
        public override string ToString() => Text;
    }
}
