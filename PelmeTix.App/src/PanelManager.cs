using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PelmeTix.Editor;

namespace PelmeTix.App;

/// <summary>
/// Лёгкая раскладка боковых колонок: панели стоят в потоке столбца друг за другом. Каждую панель можно скрыть,
/// свернуть или сбросить её высоту из меню по правому клику. Порядок, видимость, свёрнутость, высота, ширина
/// боковой колонки и её сторона сохраняются в настройках.
/// </summary>
public sealed class PanelManager
{
    private readonly MainViewModel                          _vm;
    private readonly Dictionary<string, List<PanelColumn>>  _columns   = new();          //  страница -> столбцы с панелями
    private readonly Dictionary<string, PageSides>          _pages     = new();          //  страница -> боковые колонки, которые можно менять местами
    private readonly Dictionary<LayoutPanel, int>           _defaults  = new();          //  панель -> порядок по умолчанию

    public PanelManager(MainViewModel vm)
    {
        _vm = vm;
        // Replacing the whole Settings object, for example by loading other settings, re-applies
        // only panel visibility. Order, collapse and height stay as they are.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.Settings)) ApplyHiddenFromSettings(); };
    }

    /// <summary>
    /// Каталог панелей: для каждой страницы её заголовок и панели в порядке по умолчанию вместе с их видимостью.
    /// </summary>
    public IReadOnlyList<StepPanels> Catalog(IReadOnlyList<string> pages, IReadOnlyList<string> stepTitles)
    {
        // When there are fewer step titles than pages, the page name is used as the title.
        return pages.Select((p, i) => new StepPanels(
            i < stepTitles.Count ? stepTitles[i] : p,
            PanelsOf(p).OrderBy(pl => _defaults.GetValueOrDefault(pl))
                .Select(pl => new StepPanel(Key(pl.Page, pl.Id), pl.Title, _defaults.GetValueOrDefault(pl), !pl.Hidden)).ToList()))
            .ToList();
    }

    /// <summary>
    /// Переносит скрытость панелей из изменившихся настроек. Перерисовывается лишь тот столбец, где
    /// видимость действительно поменялась.
    /// </summary>
    private void ApplyHiddenFromSettings()
    {
        var saved = _vm.Settings.PanelLayout;
        foreach (var column in _columns.Values.SelectMany(c => c))
        {
            var changed = false;
            foreach (var p in column.Panels)
            {
                // A panel with no saved entry counts as visible.
                var hidden = saved.TryGetValue(Key(p.Page, p.Id), out var st) && st.Hidden;
                if (hidden == p.Hidden) continue;
                p.Hidden = hidden;
                changed = true;
            }
            if (changed) column.Relayout();
        }
    }

    /// <summary>
    /// Создаёт столбец и добавляет в него панели по порядку. Видимость, порядок, свёрнутость и высота читаются
    /// из настроек; без сохранённого состояния действует порядок <paramref name="panels"/>.
    /// </summary>
    public PanelColumn Column(string page, params (string Id, Border Content, double Height)[] panels)
    {
        var column = new PanelColumn(page);
        var saved  = _vm.Settings.PanelLayout;

        for (var i = 0; i < panels.Length; i++)
        {
            var (id, content, height) = panels[i];
            var panel = new LayoutPanel(page, id, content, height, this) { Order = i };
            // Defaults are keyed by panel instance. Reset and Catalog use them to restore the
            // order in which the panels were passed here.
            _defaults[panel] = i;
            if (saved.TryGetValue(Key(page, id), out var st))
            {
                panel.Order        = st.Order;
                panel.Hidden       = st.Hidden;
                panel.Collapsed    = st.Collapsed;
                panel.CustomHeight = st.Height;
            }
            column.Add(panel);
        }

        column.Relayout();
        // A page can have several columns, and PanelsOf and ResetPage treat them together.
        if (!_columns.TryGetValue(page, out var list)) _columns[page] = list = new List<PanelColumn>();
        list.Add(column);
        return column;
    }

    /// <summary>
    /// Регистрирует колонки страницы. Сторона панелей и сохранённая ширина боковой колонки читаются из настроек,
    /// а ширина после перетаскивания разделителя сохраняется.
    /// </summary>
    public void SetupPage(string page, Grid grid, int panelColumn)
    {
        var sides = new PageSides(grid, panelColumn);
        _pages[page] = sides;

        if (_vm.Settings.PageSidesSwapped.TryGetValue(page, out var swapped) && swapped) sides.Swap();

        // Saved widths of 50 or less are ignored, and the page keeps its shipped widths.
        if (_vm.Settings.PageSideWidths.TryGetValue(page, out var width) && width > 50)
        {
            grid.ColumnDefinitions[sides.PanelColumn].Width    = new GridLength(width);
            // This assumes a three-column grid with the splitter in the middle, so 2 - PanelColumn
            // is the opposite side. The other side takes the remaining space.
            grid.ColumnDefinitions[2 - sides.PanelColumn].Width = new GridLength(1, GridUnitType.Star);
        }

        foreach (var splitter in grid.Children.OfType<GridSplitter>())
        {
            splitter.DragCompleted += (_, _) =>
            {
                // In rows mode the panel column's ActualWidth is the full grid width, so saving it
                // would overwrite the side width.
                if (sides.Stacked) return;          //  в режиме рядов «ширина» уже не ширина
                var sideWidth = grid.ColumnDefinitions[sides.PanelColumn].ActualWidth;
                Update(s => s with { PageSideWidths = With(s.PageSideWidths, page, sideWidth) });
            };
        }
    }

    /// <summary>
    /// Колонка сетки, в которой страница держит свои панели; 0, если страница не зарегистрирована.
    /// </summary>
    public int PanelColumnOf(string page) => _pages.TryGetValue(page, out var sides) ? sides.PanelColumn : 0;

    /// <summary>
    /// Переключает колонки страницы в ряды и обратно.
    /// </summary>
    public void SetStacked(string page, bool stacked)
    {
        if (_pages.TryGetValue(page, out var sides)) sides.SetStacked(stacked);
    }

    internal void Changed(LayoutPanel panel)
    {
        // The panel is laid out again only while it belongs to a column. Its state is saved either
        // way.
        if (panel.Parent is PanelColumn column) column.Relayout();
        Save(panel);
    }

    /// <summary>
    /// Сохраняет состояние всех панелей колонки одной записью, чтобы изменённый порядок запомнили все панели сразу.
    /// </summary>
    internal void SaveColumn(PanelColumn column)
    {
        // The copy starts from the current settings, so entries for other pages and columns are
        // kept. Writing every panel of the column in one update keeps the stored orders consistent
        // with each other.
        var layout = new Dictionary<string, PanelLayoutState>(_vm.Settings.PanelLayout);
        foreach (var p in column.Panels) layout[Key(p.Page, p.Id)] = State(p);
        Update(s => s with { PanelLayout = layout });
    }

    private void Save(LayoutPanel p) =>
        Update(s => s with { PanelLayout = With(s.PanelLayout, Key(p.Page, p.Id), State(p)) });

    private static PanelLayoutState State(LayoutPanel p) =>
        new(p.Order, p.Hidden, p.Collapsed, p.CustomHeight);

    /// <summary>
    /// The change updates the in-memory settings with save: false.
    /// </summary>
    private void Update(Func<AppSettings, AppSettings> change) => _vm.UpdateSettings(change, save: false);

    /// <summary>
    /// Keys have the form "page.id". ResetPage relies on this prefix when it removes a page's
    /// entries.
    /// </summary>
    private static string Key(string page, string id) => page + "." + id;

    private static IReadOnlyDictionary<string, T> With<T>(IReadOnlyDictionary<string, T> source, string key, T value) =>
        new Dictionary<string, T>(source) { [key] = value };

    /// <summary>
    /// Панели страницы по порядку — плоским списком поверх всех столбцов, чтобы пункты меню виделись вместе, а не по одному столбцу.
    /// </summary>
    public IReadOnlyList<LayoutPanel> PanelsOf(string page) =>
        _columns.TryGetValue(page, out var columns)
            ? columns.SelectMany(c => c.Panels).OrderBy(p => p.Order).ToList()
            : Array.Empty<LayoutPanel>();

    public ContextMenu BuildMenu(string page, LayoutPanel current)
    {
        var menu = new ContextMenu();
        foreach (var item in MenuItems(page, current)) menu.Items.Add(item);
        return menu;
    }

    /// <summary>
    /// Пункты контекстного меню страницы: действия с текущей панелью, видимость панелей, смена стороны и сброс раскладки.
    /// </summary>
    public IEnumerable<object> MenuItems(string page, LayoutPanel? current)
    {
        if (current is not null)
        {
            var toggleCollapse = new MenuItem
            {
                Header = current.Collapsed ? L.T("Rozbalit panel") : L.T("Sbalit panel"),
            };
            toggleCollapse.Click += (_, _) => { current.Collapsed = !current.Collapsed; Changed(current); };
            yield return toggleCollapse;

            // A CustomHeight of 0 means automatic height, so the reset item appears only after the
            // user has resized the panel.
            if (current.CustomHeight > 0)
            {
                var reset = new MenuItem { Header = L.T("Automatická výška panelu") };
                reset.Click += (_, _) => { current.CustomHeight = 0; Changed(current); };
                yield return reset;
            }

            yield return new Separator();
        }

        var panels = PanelsOf(page);
        if (panels.Count > 0)
        {
            yield return new MenuItem { Header = L.T("Zobrazené panely:"), IsEnabled = false };
            foreach (var panel in panels)
            {
                // StaysOpenOnClick keeps the menu open so that several panels can be toggled in a
                // row.
                var item = new MenuItem { Header = panel.Title, IsCheckable = true, IsChecked = !panel.Hidden,
                                          StaysOpenOnClick = true };
                item.Click += (_, _) => { panel.Hidden = !item.IsChecked; Changed(panel); };
                yield return item;
            }
            yield return new Separator();
        }

        // Swapping is offered only in column mode. Swap itself can still handle rows when it is
        // called from SetupPage or ResetPage.
        if (_pages.TryGetValue(page, out var sides) && !sides.Stacked)
        {
            var swap = new MenuItem { Header = L.T("Panely na druhou stranu") };
            swap.Click += (_, _) =>
            {
                sides.Swap();
                // The new flag is the inverse of the stored one. An absent entry counts as not
                // swapped, so the first swap stores true.
                var swapped = !(_vm.Settings.PageSidesSwapped.TryGetValue(page, out var wasSwapped) && wasSwapped);
                Update(st => st with { PageSidesSwapped = With(st.PageSidesSwapped, page, swapped) });
            };
            yield return swap;
        }

        var resetPage = new MenuItem { Header = L.T("Výchozí rozložení této stránky") };
        resetPage.Click += (_, _) => ResetPage(page);
        yield return resetPage;
    }

    /// <summary>
    /// Восстанавливает раскладку, в которой поставляется страница: порядок, видимость, свёрнутость, высоту панелей,
    /// ширину колонок и, если стороны переставляли, исходную сторону. Сохранённое состояние страницы удаляется.
    /// </summary>
    public void ResetPage(string page)
    {
        if (_columns.TryGetValue(page, out var columns))
        {
            foreach (var column in columns)
            foreach (var p in column.Panels.ToList())
            {
                // Visibility is cleared before Update. When the settings change triggers
                // ApplyHiddenFromSettings, it finds no saved entries and panels that are already
                // visible, so nothing is laid out twice.
                p.Hidden       = false;
                p.Collapsed    = false;
                p.CustomHeight = 0;
            }
        }

        var prefix = page + ".";
        // This removes every key that starts with the page name and a dot, which is the format
        // produced by Key.
        var layout = _vm.Settings.PanelLayout.Where(kv => !kv.Key.StartsWith(prefix, StringComparison.Ordinal)).ToDictionary(kv => kv.Key, kv => kv.Value);

        // The grid is swapped back only if the page is registered and its swapped state was
        // persisted, since only then do the grid sides differ from the shipped layout.
        if (_vm.Settings.PageSidesSwapped.TryGetValue(page, out var swapped) && swapped && _pages.TryGetValue(page, out var sides))
            sides.Swap();
        if (_pages.TryGetValue(page, out var revert)) revert.ResetWidths();

        Update(st => st with
        {
            PanelLayout       = layout,
            PageSideWidths    = st.PageSideWidths.Where(kv => kv.Key != page).ToDictionary(kv => kv.Key, kv => kv.Value),
            PageSidesSwapped  = st.PageSidesSwapped.Where(kv => kv.Key != page).ToDictionary(kv => kv.Key, kv => kv.Value),
        });

        // Order is restored from the per-panel defaults after the saved state is dropped, and each
        // column is then laid out once.
        if (columns is null) return;
        foreach (var column in columns)
        {
            foreach (var p in column.Panels) p.Order = _defaults.GetValueOrDefault(p);
            column.Relayout();
        }
    }

    /// <summary>
    /// Боковые колонки сетки страницы, которые можно менять местами. В режиме рядов колонки сохраняются,
    /// а сетка перестраивается в ряды; при возврате колонки восстанавливаются.
    /// </summary>
    private sealed class PageSides
    {
        private readonly Grid _grid;
        private readonly (GridLength Width, double MinWidth)[] _defaults;
        private bool _stacked;
        private ColumnDefinition[]? _savedColumns;

        public PageSides(Grid grid, int panelColumn)
        {
            _grid        = grid;
            PanelColumn  = panelColumn;
            _defaults    = grid.ColumnDefinitions.Select(c => (c.Width, c.MinWidth)).ToArray();
        }

        public int PanelColumn { get; private set; }

        public bool Stacked => _stacked;

        public void SetStacked(bool stacked)
        {
            // Repeating the current mode does nothing. Without this check, ToRows would add a
            // second set of rows.
            if (stacked == _stacked) return;
            _stacked = stacked;
            if (stacked) ToRows();
            else ToColumns();
        }

        private void ToRows()
        {
            // The same ColumnDefinition objects are kept and re-added by ToColumns, so any widths
            // set on them while in rows mode survive the return to columns.
            var saved = _savedColumns = _grid.ColumnDefinitions.ToArray();
            foreach (var column in saved)
            {
                var auto   = column.Width.IsAuto;
                // A star column becomes a row with twice its weight, for example 1* becomes 2* and
                // 0.5* becomes 1*. A fixed-pixel column becomes 1*. Auto stays Auto and gets no
                // minimum height.
                var weight = column.Width.IsStar ? column.Width.Value * 2 : 1;
                _grid.RowDefinitions.Add(new RowDefinition
                {
                    Height    = auto ? GridLength.Auto : new GridLength(weight, GridUnitType.Star),
                    MinHeight = auto ? 0 : 140,
                });
            }
            _grid.ColumnDefinitions.Clear();
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Each child's row is taken from its former column index, so the row order matches the
            // left-to-right column order.
            foreach (UIElement child in _grid.Children)
            {
                var index = Grid.GetColumn(child);
                Grid.SetRow(child, index);
                Grid.SetColumn(child, 0);
                if (child is GridSplitter splitter)
                {
                    // NaN clears the fixed width so the splitter stretches across the single
                    // column as a 5-pixel horizontal bar.
                    splitter.Width              = double.NaN;
                    splitter.Height             = 5;
                    splitter.HorizontalAlignment = HorizontalAlignment.Stretch;
                    splitter.VerticalAlignment  = VerticalAlignment.Center;
                    splitter.ResizeDirection    = GridResizeDirection.Rows;
                }
            }
        }

        private void ToColumns()
        {
            _grid.RowDefinitions.Clear();
            _grid.ColumnDefinitions.Clear();
            // This is null when the grid was never turned into rows, and then no definitions are
            // added back.
            if (_savedColumns is not null)
            {
                foreach (var column in _savedColumns) _grid.ColumnDefinitions.Add(column);
                _savedColumns = null;
            }
            foreach (UIElement child in _grid.Children)
            {
                // This reverses ToRows: the row index goes back to being the column index.
                var row = Grid.GetRow(child);
                Grid.SetColumn(child, row);
                Grid.SetRow(child, 0);
                if (child is GridSplitter splitter)
                {
                    splitter.Height              = double.NaN;
                    splitter.Width               = 5;
                    splitter.HorizontalAlignment = HorizontalAlignment.Stretch;
                    splitter.VerticalAlignment   = VerticalAlignment.Stretch;
                    splitter.ResizeDirection     = GridResizeDirection.Auto;
                }
            }
        }

        /// <summary>
        /// Переставляет боковые колонки местами, в том числе когда сетка показана рядами.
        /// </summary>
        public void Swap()
        {
            // Rows mode keeps the column definitions aside, so SwapColumns (which indexes
            // ColumnDefinitions[0] and [2]) can only run in column mode. The grid is unstacked for
            // the swap and stacked again afterwards, so the saved columns carry the swapped widths
            // back into rows.
            var stacked = _stacked;
            if (stacked) SetStacked(false);

            SwapColumns();

            if (stacked) SetStacked(true);
        }

        private void SwapColumns()
        {
            foreach (UIElement child in _grid.Children)
            {
                var col = Grid.GetColumn(child);
                if (col == 0) Grid.SetColumn(child, 2);
                else if (col == 2) Grid.SetColumn(child, 0);
            }

            var left  = _grid.ColumnDefinitions[0];
            var right = _grid.ColumnDefinitions[2];
            (left.Width, right.Width)       = (right.Width, left.Width);
            (left.MinWidth, right.MinWidth) = (right.MinWidth, left.MinWidth);
            // PanelColumn tracks the side that now holds the panels, so later width reads and
            // writes follow the swap.
            PanelColumn = 2 - PanelColumn;
        }

        /// <summary>
        /// Возвращает боковые колонки к доле, с которой поставляется страница.
        /// </summary>
        public void ResetWidths()
        {
            var stacked = _stacked;
            if (stacked) SetStacked(false);

            for (var i = 0; i < _defaults.Length; i++)
            {
                _grid.ColumnDefinitions[i].Width    = _defaults[i].Width;
                _grid.ColumnDefinitions[i].MinWidth = _defaults[i].MinWidth;
            }

            if (stacked) SetStacked(true);
        }
    }
}
