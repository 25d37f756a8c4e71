/*
 * Builds the step 2 page, where the project's sheet stocks are listed and edited. The left card
 * stacks a header, a toolbar, the thickness row, the warehouse offer and the stock list; the right
 * column holds the preview, the technology fields and the summary. The list is the hub: the
 * preview, the detail texts and the edit and remove buttons all bind to its SelectedItem, so the
 * right column follows the selected row with no code-behind. Row actions from the keyboard and the
 * context menu go through ExecuteRow, which checks CanExecute first, while the buttons rely on
 * their command bindings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace PelmeTix.App;

/// <summary>Krok 2 „Plechy“: formáty plechu projektu vlevo, náhled vybraného plechu, technologie a souhrn vpravo.</summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Must create _stocksList before the right column, because the preview, texts and buttons bind
    /// with Source = _stocksList and would have no source otherwise. The fields assigned here
    /// (quickMenu, quickButton, thicknessCombo, _stocksList) are shared with the rest of the
    /// partial class.
    /// </summary>
    private Grid BuildSheetsPage()
    {
        var page = ThreeColumns(new GridLength(1, GridUnitType.Star), new GridLength(380));
        // Keeps the stock list at least 520 wide so a row's checkbox, thumbnail, count stepper and
        // priority still fit beside the name.
        page.ColumnDefinitions[0].MinWidth = 520;

        // --- levý sloupec: lišta, tloušťka, nabídka skladu a seznam plechů ---
        var left = new DockPanel { Margin = new Thickness(8, 4, 4, 8) };
        var header = PageHeader(L.T("2. Plechy"), L.T("Formáty plechu, ze kterých smí nesting brát – tabule, zbytky a plechy ze skladu."));
        DockPanel.SetDock(header, Dock.Top);
        left.Children.Add(header);

        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        var add = Icons.With(Ui.Button(L.T("Přidat plech…"), _vm.AddSheetStockCommand, L.T("Zadat rozměr, tloušťku, materiál a počet kusů nové tabule")), "M12 5v14M5 12h14");
        ApplyAccent(add);
        bar.Children.Add(add);
        // Rychlé přidání z typů plechu; nabídka se sestaví při každém otevření (také pravým tlačítkem).
        quickMenu = new ContextMenu();
        quickButton = new Button { Content = L.T("Rychle přidat ▾"), Margin = new Thickness(3), ToolTip = L.T("Přidat tabuli jednoho z uložených rozměrů, nebo zadat nový typ plechu") };
        // The left click and the right-click ContextMenuOpening both go to handlers that fill the
        // same quickMenu, so either way the menu is built fresh from the current sheet types.
        quickButton.Click += OnQuickMenuOpened;
        quickButton.ContextMenu = quickMenu;
        quickButton.ContextMenuOpening += OnQuickMenuOpening;
        bar.Children.Add(quickButton);
        bar.Children.Add(Icons.With(Ui.Button(L.T("Sklad plechů…"), _vm.OpenWarehouseCommand, L.T("Převzít tabule nebo zbytky ze skladu plechů")), "M3 5.5h18v4H3zM3 11.5h14v4H3zM3 17.5h9v3H3z"));
        bar.Children.Add(Ui.Button(L.T("Importovat zbytek…"), _vm.ImportRemnantCommand, L.T("Zbytek plechu z DXF (obrys) do plechů projektu")));
        bar.Children.Add(Ui.Button(L.T("Porovnat formáty…"), _vm.CompareFormatsCommand, L.T("Naskládá díly na každý povolený formát zvlášť a ukáže spotřebu, využití a cenu")));
        bar.Children.Add(Ui.Button(L.T("Povolit vše"), _vm.EnableAllStocksCommand, L.T("Zaškrtnout všechny plechy pro nesting")));
        DockPanel.SetDock(bar, Dock.Top);
        left.Children.Add(bar);

        // Tloušťka projektu: předvolba ze seznamu, nebo napsané číslo (Enter / opuštění pole).
        var thicknessRow = new DockPanel { Margin = new Thickness(0, 2, 0, 6) };
        var thicknessLabel = new TextBlock { Text = L.T("Tloušťka plechu:"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        DockPanel.SetDock(thicknessLabel, Dock.Left);
        thicknessRow.Children.Add(thicknessLabel);
        // The combo is editable, but only SelectedItem is bound (two-way, to the preset). A typed
        // number is not bound; it is taken by the KeyDown and LostKeyboardFocus handlers, which is
        // why Enter or leaving the field is needed.
        thicknessCombo = new ComboBox
        {
            IsEditable = true, Width = 120, Margin = new Thickness(0, 2, 10, 2),
            ToolTip = L.T("Vyberte předvolbu tloušťky, nebo napište vlastní (Enter) – nastaví tloušťku všem plechům projektu a technologii"),
        };
        thicknessCombo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(MainViewModel.ThicknessPresets)));
        thicknessCombo.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty,
            new Binding(nameof(MainViewModel.SelectedThicknessPreset)) { Mode = BindingMode.TwoWay });
        thicknessCombo.KeyDown += OnThicknessKey;
        thicknessCombo.LostKeyboardFocus += OnThicknessLostFocus;
        // Like the technology grid below, the thickness is locked whenever the view model reports
        // the project as not editable.
        Ui.Bind(thicknessCombo, IsEnabledProperty, nameof(MainViewModel.IsEditable));
        DockPanel.SetDock(thicknessCombo, Dock.Left);
        thicknessRow.Children.Add(thicknessCombo);
        var thicknessInfo = Theme.Muted(Ui.BoundText(nameof(MainViewModel.ThicknessInfoText)));
        Ui.Bind(thicknessInfo, ToolTipProperty, nameof(MainViewModel.ThicknessInfoDetail));
        thicknessRow.Children.Add(thicknessInfo);
        DockPanel.SetDock(thicknessRow, Dock.Top);
        left.Children.Add(thicknessRow);

        // Připomínka: ve skladu leží plechy stejné tloušťky.
        var offer = new DockPanel();
        var take = Ui.Button(L.T("Převzít ze skladu"), _vm.UseWarehouseOfferCommand, L.T("Přidat nabízené plechy ze skladu do projektu"));
        DockPanel.SetDock(take, Dock.Right);
        offer.Children.Add(take);
        offer.Children.Add(Ui.BoundText(nameof(MainViewModel.WarehouseOfferText)));
        var offerCard = new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 4, 6, 4),
            Margin = new Thickness(0, 0, 0, 6), Child = offer,
        };
        offerCard.SetResourceReference(Border.BackgroundProperty, Theme.WarningSoft);
        offerCard.SetResourceReference(Border.BorderBrushProperty, Theme.Warning);
        // The offer card is shown only while HasWarehouseOffer is true; otherwise the converter
        // collapses it and it takes no space in the dock.
        Ui.Bind(offerCard, VisibilityProperty, nameof(MainViewModel.HasWarehouseOffer), converter: Ui.BoolToVisibility.Instance);
        DockPanel.SetDock(offerCard, Dock.Top);
        left.Children.Add(offerCard);

        // The list shows the view model's SheetStocks collection directly, so each item is a
        // SheetStockRowViewModel; the pattern checks below rely on that type.
        _stocksList = new ListBox
        {
            ItemsSource = _vm.SheetStocks,
            ItemTemplate = SheetStockTemplate(),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
        };
        // With horizontal scrolling off, each row is measured at the list's width instead of an
        // unlimited one, so the stretched rows fit and long names and size lines trim with an
        // ellipsis rather than running off the edge.
        ScrollViewer.SetHorizontalScrollBarVisibility(_stocksList, ScrollBarVisibility.Disabled);
        _stocksList.MouseDoubleClick += OnListDoubleClick;
        _stocksList.PreviewKeyDown += (_, e) =>
        {
            // Delete is ignored while any TextBox has focus, so deleting characters in a field
            // never removes a sheet. It is also ignored when no row is selected.
            if (e.Key != Key.Delete || Keyboard.FocusedElement is TextBox || _stocksList.SelectedItem is not SheetStockRowViewModel row) return;
            ExecuteRow(_vm.RemoveSheetStockCommand, row);
            // Marked handled even when CanExecute refused, so the key does nothing further in the
            // list.
            e.Handled = true;
        };
        var listMenu = new ContextMenu();
        var editItem = new MenuItem { Header = L.T("Upravit plech…") };
        // Both menu items act on the list's current SelectedItem and do nothing when there is no
        // selection; CanExecute is still checked through ExecuteRow.
        editItem.Click += (_, _) => { if (_stocksList.SelectedItem is SheetStockRowViewModel row) ExecuteRow(_vm.EditSheetStockCommand, row); };
        var removeItem = new MenuItem { Header = L.T("Odebrat plech z projektu") };
        removeItem.Click += (_, _) => { if (_stocksList.SelectedItem is SheetStockRowViewModel row) ExecuteRow(_vm.RemoveSheetStockCommand, row); };
        listMenu.Items.Add(Icons.Decorate(editItem));
        listMenu.Items.Add(Icons.Decorate(removeItem));
        _stocksList.ContextMenu = listMenu;
        left.Children.Add(_stocksList);
        // The left card goes to column 0 and the scrolling right column to column 2, matching the
        // 380-wide column given to ThreeColumns.
        Place(page, Theme.Card(null, left, new Thickness(6, 6, 2, 6)), 0);

        // --- pravý sloupec: vybraný plech, technologie, souhrn ---
        var preview = new SheetPreview { Height = 220, Margin = new Thickness(0, 0, 0, 6) };
        // The path goes through the list's SelectedItem, so with no selection it resolves to
        // nothing and the preview and texts stay empty. The margin and units come from the view
        // model, so the preview redraws when the project margin changes.
        preview.SetBinding(SheetPreview.StockProperty, new Binding("SelectedItem." + nameof(SheetStockRowViewModel.Stock)) { Source = _stocksList });
        Ui.Bind(preview, SheetPreview.MarginMmProperty, nameof(MainViewModel.MarginMm));
        Ui.Bind(preview, SheetPreview.UnitsProperty, nameof(MainViewModel.Units));
        var detailText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        detailText.SetBinding(TextBlock.TextProperty, new Binding("SelectedItem." + nameof(SheetStockRowViewModel.DetailText)) { Source = _stocksList });
        var usageText = Theme.Muted(new TextBlock { TextWrapping = TextWrapping.Wrap });
        usageText.SetBinding(TextBlock.TextProperty, new Binding("SelectedItem." + nameof(SheetStockRowViewModel.UsageText)) { Source = _stocksList });
        var detailButtons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        var edit = Ui.Button(L.T("Upravit…"), _vm.EditSheetStockCommand, L.T("Rozměr, tloušťka, materiál, počet, okraje a vady plechu (dvojklik na plech)"));
        // The parameter is the selected row, or null when nothing is selected, so the command's
        // CanExecute decides whether Edit and Remove are enabled for that selection.
        edit.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandParameterProperty, new Binding(nameof(ListBox.SelectedItem)) { Source = _stocksList });
        detailButtons.Children.Add(edit);
        var remove = Ui.Button(L.T("Odebrat"), _vm.RemoveSheetStockCommand, L.T("Odebrat plech z projektu (Delete; vrátit lze Ctrl+Z)"));
        remove.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandParameterProperty, new Binding(nameof(ListBox.SelectedItem)) { Source = _stocksList });
        detailButtons.Children.Add(remove);
        var detail = new StackPanel();
        detail.Children.Add(preview);
        detail.Children.Add(detailText);
        detail.Children.Add(usageText);
        detail.Children.Add(detailButtons);

        var technology = Ui.FormGrid(130);
        // Each stepper binds its text to a view-model string property and calls separate down and
        // up commands. The step sizes named in the tooltips come from those commands, not from
        // this layout.
        Ui.AddRow(technology, L.T("Mezera mezi díly:"), WithUnit(Stepper(nameof(MainViewModel.SpacingText), _vm.SpacingDownCommand, _vm.SpacingUpCommand,
            L.T("Nejmenší vzdálenost mezi sousedními díly (šířka řezu + rezerva)"), L.T("Ubrat 0,5"), L.T("Přidat 0,5"))));
        Ui.AddRow(technology, L.T("Okraj plechu:"), WithUnit(Stepper(nameof(MainViewModel.MarginText), _vm.MarginDownCommand, _vm.MarginUpCommand,
            L.T("Nevyužitelný pás po obvodu plechu"), L.T("Ubrat 1"), L.T("Přidat 1"))));
        Ui.Bind(technology, IsEnabledProperty, nameof(MainViewModel.IsEditable));

        var summary = Ui.BoundText(nameof(MainViewModel.SelectedStocksSummary));

        // The three groups are handed to the panel manager under the "sheets" page with their own
        // keys, and SetupPage then ties that layout to column 2 of this grid.
        var col = _panels.Column("sheets",
            ("detail", Ui.Group(L.T("Vybraný plech"), detail), 0),
            ("technology", Ui.Group(L.T("Mezery a okraj"), technology), 0),
            ("summary", Ui.Group(L.T("Plechy pro nesting"), summary), 0));
        Place(page, new ScrollViewer { Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 4, 4, 8) }, 2);
        _panels.SetupPage("sheets", page, 2);
        return page;
    }

    /// <summary>
    /// Used by the Delete key and the context menu, which have no command binding to disable them,
    /// so CanExecute is checked with the same row that Execute receives.
    /// </summary>
    private static void ExecuteRow(ICommand command, SheetStockRowViewModel row)
    {
        if (command.CanExecute(row)) command.Execute(row);
    }

    /// <summary>
    /// Řádek plechu: zaškrtnutí pro nesting, miniatura, název a údaje, počet kusů s −/+ a priorita.
    /// </summary>
    private static DataTemplate SheetStockTemplate()
    {
        // Children are docked left, right, right, then the texts last. A DockPanel fills the
        // remaining space with its last child, so the name block takes whatever width is left
        // between the checkbox and thumbnail on the left and the count and priority on the right,
        // and shrinks first.
        var root = new FrameworkElementFactory(typeof(DockPanel));
        root.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 3, 2, 3));

        var enabled = new FrameworkElementFactory(typeof(CheckBox));
        // PropertyChanged updates the row as soon as the box is clicked, not when focus leaves, so
        // enabling a sheet for nesting takes effect immediately.
        enabled.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
            new Binding(nameof(SheetStockRowViewModel.IsEnabled)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        enabled.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        enabled.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        enabled.SetValue(FrameworkElement.ToolTipProperty, L.T("Nesting smí tento plech použít"));
        enabled.SetValue(DockPanel.DockProperty, Dock.Left);
        root.AppendChild(enabled);

        var thumb = new FrameworkElementFactory(typeof(Image));
        thumb.SetBinding(Image.SourceProperty, new Binding(nameof(SheetStockRowViewModel.Thumbnail)));
        thumb.SetValue(FrameworkElement.WidthProperty, 64.0);
        thumb.SetValue(FrameworkElement.HeightProperty, 44.0);
        thumb.SetValue(Image.StretchProperty, Stretch.Uniform);
        thumb.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
        thumb.SetValue(DockPanel.DockProperty, Dock.Left);
        root.AppendChild(thumb);

        // Priorita a počet kusů vpravo; oba prvky používají sdílené šablony seznamu dílů.
        var priority = new FrameworkElementFactory(typeof(ContentPresenter));
        // A path-less binding passes the whole row as content, so the shared priority template
        // resolves its PriorityIndex path against the row itself.
        priority.SetBinding(ContentPresenter.ContentProperty, new Binding());
        priority.SetValue(ContentPresenter.ContentTemplateProperty, PriorityTemplate(nameof(SheetStockRowViewModel.PriorityIndex),
            L.T("Vysoká = nesting bere tento plech přednostně (např. zbytky); nízká = až nakonec")));
        priority.SetValue(FrameworkElement.WidthProperty, 124.0);
        priority.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        priority.SetValue(DockPanel.DockProperty, Dock.Right);
        root.AppendChild(priority);

        var count = new FrameworkElementFactory(typeof(ContentPresenter));
        count.SetBinding(ContentPresenter.ContentProperty, new Binding());
        // The stepper template receives the property and command names as strings and binds them
        // against the row; AvailableText holds the count, including the unlimited case.
        count.SetValue(ContentPresenter.ContentTemplateProperty, StepperTemplate(nameof(SheetStockRowViewModel.AvailableText),
            nameof(SheetStockRowViewModel.DecrementCommand), nameof(SheetStockRowViewModel.IncrementCommand),
            L.T("Kolik kusů plechu je k dispozici (∞ nebo prázdné = neomezeně)")));
        count.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        count.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 8, 0));
        count.SetValue(DockPanel.DockProperty, Dock.Right);
        root.AppendChild(count);

        var texts = new FrameworkElementFactory(typeof(StackPanel));
        texts.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(SheetStockRowViewModel.Name)));
        name.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        texts.AppendChild(name);
        var size = new FrameworkElementFactory(typeof(TextBlock));
        // Joins three row texts with " · ": for example "A", "B" and "C" become "A · B · C". The
        // result is trimmed with an ellipsis like the name.
        size.SetBinding(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0} · {1} · {2}",
            Bindings =
            {
                new Binding(nameof(SheetStockRowViewModel.SizeText)),
                new Binding(nameof(SheetStockRowViewModel.MaterialLine)),
                new Binding(nameof(SheetStockRowViewModel.KindText)),
            },
        });
        size.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        texts.AppendChild(size);
        var usage = new FrameworkElementFactory(typeof(TextBlock));
        usage.SetBinding(TextBlock.TextProperty, new Binding(nameof(SheetStockRowViewModel.UsageText)));
        usage.SetValue(TextBlock.FontSizeProperty, 12.0);
        usage.SetResourceReference(TextBlock.ForegroundProperty, Theme.TextMuted);
        texts.AppendChild(usage);
        root.AppendChild(texts);

        // The factory tree is a blueprint, so each list item gets its own controls bound to its
        // own row.
        return new DataTemplate { VisualTree = root };
    }
}
