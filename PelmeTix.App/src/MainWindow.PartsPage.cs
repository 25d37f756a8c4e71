/*
 * Builds the parts page of the main window in code: a three-column grid with the parts list on the
 * left, a splitter in the middle and a scrollable column of detail panels on the right. The left
 * side stacks a header, a toolbar and a bulk bar above the parts data grid, and an empty-state
 * card lies over the grid. Nearly every control is wired to the window's view model by command or
 * by property name. Editing the selected part therefore goes through the view model's Prop*
 * properties, not through the row objects. The grid is kept in the _partsGrid field so that the
 * Delete key, the context menu and the column chooser all act on the same instance. The right-hand
 * panels are registered with _panels under the key "parts".
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using PelmeTix.Editor;
using PelmeTix.Geometry;
using PelmeTix.Infrastructure;
using PelmeTix.Localization;
using PelmeTix.Licensing;
using PelmeTix.Persistence;

namespace PelmeTix.App;

public sealed partial class MainWindow : Window, IUiServices
{
    /// <summary>
    /// Assembles and returns the whole parts page. The view model's commands are read while the
    /// controls are built, so _vm must already be assigned when this runs. The three right-hand
    /// panels are registered with _panels before the page is returned.
    /// </summary>
    private Grid BuildPartsPage()
    {
        var page = new Grid();
        // The column layout assumes the splitter sits in column 1. Because that column is Auto,
        // the splitter takes only its own width. The list column takes the remaining space but
        // never drops below 520 px, and the detail column starts at 380 px and cannot be dragged
        // below 320 px.
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 520 });
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380), MinWidth = 320 });

        // --- levý sloupec: hlavička + lišta + seznam dílů ---
        var left = new DockPanel { Margin = new Thickness(8, 4, 4, 8) };
        var header = PageHeader(L.T("1. Díly"),
            L.T("Načtěte díly z výkresů DXF, SVG nebo LightBurn (nebo je přetáhněte z Průzkumníka), zadejte počet kusů a otáčení. " +
            "Více dílů najednou: zaškrtněte je a nastavte v liště nad seznamem."));
        DockPanel.SetDock(header, Dock.Top);
        left.Children.Add(header);

        // A WrapPanel lets the toolbar buttons flow onto a second row when the list column is
        // narrowed.
        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        var importBtn = Icons.With(Ui.Button(L.T("Vybrat soubory…"), _vm.ImportDxfCommand, L.T("Načíst díly z jednoho nebo více souborů DXF, SVG nebo LightBurn (Ctrl+I)")),
            "M14 3H7a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V8zM14 3v5h5M9 13h6M9 17h4");
        importBtn.Padding = new Thickness(14, 4, 14, 4);                        // hlavní akce – poněkud větší
        ApplyAccent(importBtn);
        bar.Children.Add(importBtn);
        bar.Children.Add(Icons.With(Ui.Button(L.T("Standardní díl…"), _vm.StandardPartCommand, L.T("Vytvořit obdélník, kruh, prstenec, trojúhelník, přírubu nebo profil L/U přímo v programu (Ctrl+Shift+N)")),
            "M4 4h9v6h7v10H4zM9 14.5a2 2 0 1 1 0 .1"));                       // šablona
        bar.Children.Add(Icons.With(Ui.Button(L.T("Nakreslit díl…"), _vm.DrawPartCommand, L.T("Nakreslit vlastní tvar: úsečky, oblouky, kruhy, kóty, text; uložit DXF nebo přidat do dílů (Ctrl+Shift+D)")),
            "M4 20l1-5L15.5 4.5l4 4L9 19zM13.5 6.5l4 4M3 21h18"));             // tužka (free-form)
        bar.Children.Add(Icons.With(Ui.Button(L.T("Ukázková data"), _vm.SamplesCommand, L.T("Vytvořit a načíst ukázkové díly")),
            "m12 3 9 5-9 5-9-5zM3 13l9 5 9-5"));                               // vrstvy
        // An empty fixed-width Border acts as a 16 px gap between the import buttons and the order
        // controls.
        bar.Children.Add(new Border { Width = 16 });
        // The order bar's own margin is reset to zero so it lines up with the toolbar buttons next
        // to it.
        bar.Children.Add(Ui.Also(BuildOrderBar(false), o => o.Margin = new Thickness(0)));  // zakázky
        DockPanel.SetDock(bar, Dock.Top);
        left.Children.Add(bar);

        var bulk = BuildBulkBar();
        DockPanel.SetDock(bulk, Dock.Top);
        left.Children.Add(bulk);

        // The grid is stored in the field before the columns and handlers are set up. The lambdas
        // below capture the field rather than a local, so they act on whatever grid the field
        // holds when they fire.
        _partsGrid = CreatePartsGrid();
        _partsGrid.RowHeight = 48;                                             // větší miniatury, aby díly šly poznat
        _partsGrid.Columns.Add(CheckColumn("✓", nameof(PartRowViewModel.IsChecked),
            L.T("Zaškrtnout – nad seznamem se objeví lišta pro nastavení více dílů najednou"), 38));
        _partsGrid.Columns.Add(TemplateColumn("", 52, ImageTemplate(nameof(PartRowViewModel.Thumbnail)))); // miniatura
        _partsGrid.Columns.Add(TemplateColumn("", 14, ColorTemplate()));        // barva dílu
        _partsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = L.T("Název"), Binding = new Binding(nameof(PartRowViewModel.Name)), IsReadOnly = true,
            Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 140,
            // výchozí text sloupce je srovnaný vlevo; názvy i zakázky jsou vystředěné
            ElementStyle = CenteredText
        });
        // Unlike the name column, the order cell is editable. Its value is written back to the row
        // when the editor loses focus, not on every keystroke.
        _partsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = L.T("Zakázka"), Binding = new Binding(nameof(PartRowViewModel.Order))
            { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }, Width = 120, MinWidth = 100,
            ElementStyle = CenteredText
        });
        // Columns are added in display order, so the shared quantity and rotation columns appear
        // between the order and priority columns.
        foreach (var c in PartOptionColumns(L.T("Počet kusů")))             // sdílený rozpis sloupců
            _partsGrid.Columns.Add(c);
        // The priority cell binds to an index property, so the template's choice list must be in
        // the order the row view model expects.
        _partsGrid.Columns.Add(TemplateColumn(L.T("Priorita"), 124,
            PriorityTemplate(nameof(PartRowViewModel.PriorityIndex), L.T("Vysoká = díl se skládá dříve a na první plechy (např. naléhavá zakázka); nízká = až nakonec."))));
        _partsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = L.T("Materiál"), Binding = new Binding(nameof(PartRowViewModel.MaterialText)), IsReadOnly = true,
            Width = 120, MinWidth = 100, ElementStyle = CenteredText
        });
        _partsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = L.T("Rozměr"), Binding = new Binding(nameof(PartRowViewModel.SizeText)), IsReadOnly = true,
            Width = 130, MinWidth = 110, ElementStyle = CenteredText
        });
        // The "nest" checkbox binds to the row's IsVisible property; unchecking it removes the
        // part from nesting.
        _partsGrid.Columns.Add(CheckColumn(L.T("Nestovat"), nameof(PartRowViewModel.IsVisible),
            L.T("Zahrnout díl do nestingu"), 80));
        _partsGrid.Columns.Add(new DataGridTextColumn
        {
            Header = L.T("Stav"), Binding = new Binding(nameof(PartRowViewModel.IssueMark)), IsReadOnly = true,
            Width = 90, MinWidth = 90, ElementStyle = CenteredText
        });
        // The handler uses PreviewKeyDown so it runs before the DataGrid's own key handling.
        // Setting Handled stops the grid from processing Delete itself.
        _partsGrid.PreviewKeyDown += (_, e) =>
        {
            // When a TextBox has focus, for example while editing a cell, Delete is left alone so
            // it still deletes characters instead of whole parts.
            if (e.Key == Key.Delete && Keyboard.FocusedElement is not TextBox)
            {
                RemoveParts(_partsGrid);                        // Delete = odebrat vybrané díly
                e.Handled = true;
            }
        };

        // The column chooser menu is built once and reused. The button only sets the grid as its
        // placement target and opens it, so the menu pops up over the list.
        var columnsMenu = ColumnChooser(_partsGrid);
        var columnsBtn = Icons.With(Ui.Button(L.T("Sloupce…"),
            new RelayCommand(() => { columnsMenu.PlacementTarget = _partsGrid; columnsMenu.IsOpen = true; }),
            L.T("Zobrazit nebo skrýt sloupce seznamu (také pravým tlačítkem na záhlaví)")),
            "M3 4h18v16H3zM9 4v16M15 4v16");
        // This button can only be created once the grid exists, so it is appended last and appears
        // at the end of the toolbar, after the order controls.
        bar.Children.Add(columnsBtn);

        // pravý klik na seznam dílů → menu s akcemi pro vybrané díly
        var partMenu = new ContextMenu();
        // Removal uses a Click handler instead of a command and calls the same RemoveParts as the
        // Delete key, so both routes behave identically.
        var removeItem = new MenuItem { Header = L.T("Odebrat díl z projektu") };
        removeItem.Click += (_, _) => RemoveParts(_partsGrid);
        partMenu.Items.Add(removeItem);
        // These items pass no parameter, so each command works on the view model's current
        // selection rather than on the checked rows.
        partMenu.Items.Add(Ui.Item(L.T("Upravit ve 2D CAD…"), _vm.EditPartInDrawingCommand));
        partMenu.Items.Add(Ui.Item(L.T("Zobrazit ve 3D…"), _vm.ShowPartIn3DCommand));
        partMenu.Items.Add(Ui.Item(L.T("Exportovat díl do DXF…"), _vm.ExportPartDxfCommand));
        partMenu.Items.Add(Ui.Item(L.T("Vyplnit tímto dílem volné místo plechů…"), _vm.FillWithPartsCommand));
        // Hodnoty dílu ve vlastnostech se přenesou na zaškrtnuté díly.
        var checkedIds = () => _vm.Parts.Where(p => p.IsChecked).Select(p => p.Id).ToList();
        // The checked IDs are collected at click time, so the list reflects the checkboxes as they
        // are when the item is chosen. The selected part supplies the values, and the checked
        // parts receive them.
        partMenu.Items.Add(Ui.Also(new MenuItem { Header = L.T("Otáčení a zrcadlení tohoto dílu zaškrtnutým dílům") },
            m => m.Click += (_, _) => ExecuteForParts(_vm.ApplyOrientationToPartsCommand, checkedIds())));
        partMenu.Items.Add(Ui.Also(new MenuItem { Header = L.T("Počet kusů tohoto dílu zaškrtnutým dílům") },
            m => m.Click += (_, _) => ExecuteForParts(_vm.ApplyQuantityToPartsCommand, checkedIds())));
        _partsGrid.ContextMenu = partMenu;

        // The empty-state card is placed after the grid in the same host cell, so it is drawn on
        // top and covers the list. It is visible only while HasParts is false.
        var empty = new Border
        {
            BorderThickness = new Thickness(2), CornerRadius = Theme.CardRadius, Margin = new Thickness(40), Padding = new Thickness(24),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = L.T("Zatím nejsou načtené žádné díly.\n\nPřetáhněte sem soubory DXF, SVG nebo LightBurn z Průzkumníka\nnebo klikněte na „Vybrat soubory…“."),
                FontSize = 16, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Opacity = 0.75
            }
        };
        // Resource references are dynamic, so the border and background brushes follow theme
        // changes without rebuilding the page.
        empty.SetResourceReference(Border.BorderBrushProperty, "SN.Border");
        empty.SetResourceReference(Border.BackgroundProperty, "SN.SurfaceAlt");
        Ui.Bind(empty, VisibilityProperty, nameof(MainViewModel.HasParts), converter: Ui.BoolToVisibility.Inverted);

        var host = new Grid();
        host.Children.Add(_partsGrid);
        host.Children.Add(empty);
        left.Children.Add(host);

        // The left column's content goes into a card in grid column 0; the splitter is then added
        // to column 1.
        Place(page, Theme.Card(null, left, new Thickness(6, 6, 2, 6)), 0);

        AddSplitter(page, 1);

        // --- pravý sloupec: rychlý náhled, vlastnosti a problémy importu ---
        var preview = CreatePartPreview(showDimensions: true, emptyText: L.T("Vyberte díl v seznamu."));
        // The preview's rotation is driven by the view model's PreviewAngle rather than set here.
        Ui.Bind(preview, PartPreview.AngleProperty, nameof(MainViewModel.PreviewAngle));
        // The preview starts 170 px high, and a MinHeight of 0 imposes no lower limit of its own.
        preview.Height = 170;                                                   // výchozí výška náhledu dílu
        preview.MinHeight = 0;

        // otočení o preferovaný úhel (lišta s tlačítky pod náhledem)
        var rotBar = new WrapPanel { Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
        // Both arrow buttons share one command; the parameter selects the direction. By their
        // tooltips, +1 steps to the next allowed angle counterclockwise and -1 clockwise.
        rotBar.Children.Add(new Button { Content = "⟲", Command = _vm.RotatePreferredCommand, CommandParameter = 1, Margin = new Thickness(2), Padding = new Thickness(10, 2, 10, 2), ToolTip = L.T("Preferovaný úhel – další povolený úhel proti směru hodin") });
        // The current preferred angle is displayed between the two buttons, followed by a degree
        // label.
        var rotCurrent = Ui.BoundText(nameof(MainViewModel.PropPreferredAngle)); rotCurrent.VerticalAlignment = VerticalAlignment.Center; rotCurrent.Margin = new Thickness(8, 0, 2, 0);
        rotBar.Children.Add(rotCurrent);
        rotBar.Children.Add(Theme.Muted(new TextBlock { Text = L.T("° preferovaný"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) }));
        rotBar.Children.Add(new Button { Content = "⟳", Command = _vm.RotatePreferredCommand, CommandParameter = -1, Margin = new Thickness(2), Padding = new Thickness(10, 2, 10, 2), ToolTip = L.T("Preferovaný úhel – další povolený úhel po směru hodin") });

        var props = Ui.BoundText(nameof(MainViewModel.PropInfo));
        props.Opacity = 0.85;
        props.Margin = new Thickness(2, 6, 2, 0);

        // hint zůstává na místě (nepřepíná se proti prázdnému panelu); pod ním se v režimu
        // výběru zobrazují náhled, ovládání a vlastnosti označeného dílu
        var right = new StackPanel();
        var hint = Note(L.T("Klikněte na díl v seznamu."));
        hint.ToolTip = L.T("Klikněte na díl v seznamu – zobrazí se jeho náhled a všechny vlastnosti (priorita, materiál, vlastní krok otáčení, preferovaný úhel…).");
        // The hint and the detail content use opposite converters on HasPart, so exactly one of
        // them is visible at any time.
        Ui.Bind(hint, VisibilityProperty, nameof(MainViewModel.HasPart), converter: Ui.BoolToVisibility.Inverted);
        right.Children.Add(hint);
        var detailContent = new StackPanel();
        detailContent.Children.Add(preview);
        detailContent.Children.Add(rotBar);
        detailContent.Children.Add(props);
        // úprava dílu v 2D CAD editoru – pod hintem/náhledem; při zdvojkliknutí náhledu
        // se otevře tentýž editor
        var editBtn = Icons.With(Ui.Button(L.T("Upravit ve 2D CAD…"), _vm.EditPartInDrawingCommand, L.T("Otevřít díl v kreslení (2D CAD), upravit tvar, otvory, text… a uložit zpět do dílu")),
            "M4 20l1-5L15.5 4.5l4 4L9 19zM13.5 6.5l4 4M3 21h18");
        editBtn.HorizontalAlignment = HorizontalAlignment.Center;
        editBtn.Margin = new Thickness(0, 8, 0, 2);
        editBtn.Padding = new Thickness(14, 5, 14, 5);
        ApplyAccent(editBtn);                                                   // hlavní akce – výrazněji
        detailContent.Children.Add(editBtn);
        // Only the second press of a double click (ClickCount 2) triggers editing. The CanExecute
        // check makes a double click do nothing while the command is disabled, and single clicks
        // pass through unhandled.
        preview.MouseLeftButtonDown += (_, e) =>                                // dvojklik na náhled = úprava
        {
            if (e.ClickCount == 2 && _vm.EditPartInDrawingCommand.CanExecute(null))
                _vm.EditPartInDrawingCommand.Execute(null);
        };
        Ui.Bind(detailContent, VisibilityProperty, nameof(MainViewModel.HasPart), converter: Ui.BoolToVisibility.Instance);
        right.Children.Add(detailContent);
        // The hint and the detail content are grouped into the "Selected part" panel, which is the
        // first panel in the right column.
        var detail = Ui.Group(L.T("Vybraný díl"), right);

        // vybraný díl – podrobné vlastnosti (viditelné až při označení dílu)
        var propertyForm = Ui.FormGrid(130);
        Ui.AddRow(propertyForm, L.T("Název:"), Ui.Field(nameof(MainViewModel.PropName)));
        // Quantity has a stepper whose down and up commands live on the view model; according to
        // the tooltip, 0 keeps the part out of nesting.
        Ui.AddRow(propertyForm, L.T("Počet kusů:"), Stepper(nameof(MainViewModel.PropQuantity), _vm.PropQuantityDownCommand, _vm.PropQuantityUpCommand,
            L.T("Počet kusů (0 = díl se nenestuje). Šipky ↑ ↓ přidají / uberou kus."), width: 60));
        var prioCombo = new ComboBox { ItemsSource = PartOptions.PriorityChoices, Margin = new Thickness(0, 2, 0, 2), ToolTip = L.T("Vysoká = díl se skládá dříve a na první plechy; nízká = až nakonec.") };
        // SelectedIndex is bound two-way to an index property, so the order of
        // PartOptions.PriorityChoices must match the index values the view model uses. The same
        // applies to the rotation and colour combos below.
        prioCombo.SetBinding(Selector.SelectedIndexProperty, new Binding(nameof(MainViewModel.PropPriorityIndex)) { Mode = BindingMode.TwoWay });
        Ui.AddRow(propertyForm, L.T("Priorita:"), prioCombo);
        var rotCombo = new ComboBox { ItemsSource = PartOptions.RotationChoices, Margin = new Thickness(0, 2, 0, 2), ToolTip = L.T("O kolik stupňů smí nesting díl otáčet. Jemnější krok = lepší využití, ale delší výpočet.") };
        rotCombo.SetBinding(Selector.SelectedIndexProperty, new Binding(nameof(MainViewModel.PropRotationIndex)) { Mode = BindingMode.TwoWay });
        Ui.AddRow(propertyForm, L.T("Otáčení:"), rotCombo);
        // vlastní úhly – krok (např. 7.5) nebo konkrétní úhly oddělené středníkem (např. 0; 90; 180; 270);
        // viditelné jen když je zvoleno „Vlastní…“
        var custom = Ui.Field(nameof(MainViewModel.PropRotationCustom), tooltip: L.T("Krok ve stupních (např. 7,5), nebo úhly oddělené středníkem (např. 0; 90; 180; 270). Enter = potvrdit."));
        // The 130 px left margin matches the label width passed to FormGrid(130). This keeps the
        // custom-angle field aligned under the other inputs even though it is added as a
        // full-width row.
        var customPanel = new DockPanel { Margin = new Thickness(130, 0, 0, 0) };
        var customLabel = Theme.Muted(new TextBlock { Text = L.T("krok nebo úhly:"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        DockPanel.SetDock(customLabel, Dock.Left);
        customPanel.Children.Add(customLabel);
        customPanel.Children.Add(custom);
        // The custom step or angle field appears only while PropRotationIsCustom is true.
        Ui.Bind(customPanel, VisibilityProperty, nameof(MainViewModel.PropRotationIsCustom), converter: Ui.BoolToVisibility.Instance);
        Ui.AddFull(propertyForm, customPanel);
        Ui.AddRow(propertyForm, L.T("Zrcadlení:"), Ui.Check(L.T("Smí se zrcadlit (převrátit)"), nameof(MainViewModel.PropMirror),
            L.T("Nesting smí díl převrátit. Nepovolujte u dílů, kde záleží na líci a rubu (fólie, broušený povrch).")));
        Ui.AddRow(propertyForm, L.T("Materiál:"), Ui.Field(nameof(MainViewModel.PropMaterial)));
        // Thickness changes in 0.5 mm steps and is limited to the range 0–1000.
        Ui.AddRow(propertyForm, L.T("Tloušťka:"), Ui.Spin(nameof(MainViewModel.PropThickness), step: 0.5, min: 0, max: 1000, boxWidth: 80,
            tooltip: L.T("Tloušťka materiálu dílu v mm (prázdné = libovolná)")));
        var colorCombo = new ComboBox { ItemsSource = MainViewModel.ColorChoices, Margin = new Thickness(0, 2, 0, 2),
            ItemTemplate = ColorChoiceTemplate() };
        colorCombo.SetBinding(Selector.SelectedIndexProperty,
            new Binding(nameof(MainViewModel.PropColorIndex)) { Mode = BindingMode.TwoWay });
        Ui.AddRow(propertyForm, L.T("Barva:"), colorCombo);
        // zrcadlení TVARU dílu (natrvalo; texty zůstanou čitelné) a vytvoření zrcadlového protějšku
        var geomBar = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        // The geometry buttons take their targets from EditTargets() at click time, whereas the
        // context-menu copy actions use the list of checked IDs.
        geomBar.Children.Add(Ui.Also(new Button { Content = L.T("⇋ Zrcadlit tvar dílu"), Margin = new Thickness(2), Padding = new Thickness(10, 3, 10, 3),
            ToolTip = L.T("Natrvalo převrátí tvar vybraných dílů (levý ↔ pravý). Texty zůstanou čitelné.") },
            b => { b.Click += (_, _) => ExecuteForParts(_vm.MirrorPartGeometryCommand, EditTargets()); }));
        geomBar.Children.Add(Ui.Also(new Button { Content = L.T("+ Zrcadlová kopie"), Margin = new Thickness(2), Padding = new Thickness(10, 3, 10, 3),
            ToolTip = L.T("Přidá k vybraným dílům jejich zrcadlový protějšek (pravý k levému) se stejným počtem kusů") },
            b => { b.Click += (_, _) => ExecuteForParts(_vm.AddMirroredCopyCommand, EditTargets()); }));
        Ui.AddFull(propertyForm, geomBar);
        // The whole form, including the mirror buttons, is enabled or disabled together through
        // IsEditable.
        Ui.Bind(propertyForm, IsEnabledProperty, nameof(MainViewModel.IsEditable));
        var propertyGroup = Ui.Group(L.T("Vlastnosti vybraného dílu"), propertyForm);
        // The properties panel is shown only while a part is selected. The import-issues card has
        // no such binding, so it stays visible.
        Ui.Bind(propertyGroup, VisibilityProperty, nameof(MainViewModel.HasPart), converter: Ui.BoolToVisibility.Instance);

        // problémy importu dílů
        var issues = BuildIssuesList();
        // The issues list has a fixed height of 220 px, so the space it takes in the scrolling
        // column does not depend on how many issues there are.
        issues.Height = 220;
        var issuesCard = Ui.Group(L.T("Problémy importu"), issues);

        // tři panely pravého sloupce (Výběr dílu, Vlastnosti, Problémy importu)
        var col = _panels.Column("parts", ("preview", detail, 0), ("properties", propertyGroup, 0), ("issues", issuesCard, 0));
        // A single vertical ScrollViewer scrolls all three panels together when they are taller
        // than the window.
        var scroller = new ScrollViewer
        {
            Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 4, 4, 8)
        };
        // The scroller goes into grid column 2, and SetupPage is then called with that same page
        // and column index.
        Place(page, scroller, 2);
        _panels.SetupPage("parts", page, 2);

        return page;
    }
}
