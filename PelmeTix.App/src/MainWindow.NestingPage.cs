/*
 * Builds the nesting page as a three-column grid: a scrollable left column of grouped settings, a
 * splitter column, and a center column with the sheet preview, its tool bars and a bottom status
 * bar. Nearly every control is tied to the view model `_vm`, either by a binding to a
 * MainViewModel property name or by one of its commands, so this page mostly lays out and wires
 * controls. Several elements are kept in window fields (`_nestingGrid`, `_tools`, `_moreMenu`,
 * `_more`, `_bottom`, `_placement`), and the right-hand bottom-bar items go into
 * `_bottomBarRight`. The center DockPanel relies on the order children are added: top bars first,
 * then the bottom bar, and `_canvasSlotNesting` last so it fills the space left over.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using PelmeTix.Domain;
using PelmeTix.Geometry;
using PelmeTix.Infrastructure;

namespace PelmeTix.App;

/// <summary>Hlavní okno aplikace.</summary>
public sealed partial class MainWindow : Window, IUiServices
{
    /// <summary>
    /// Creates and returns the page grid, and also has side effects. It overwrites the window
    /// fields listed above and adds a new handler to `_vm.PropertyChanged` and to
    /// `_bottom.SizeChanged` on every call. Building the page twice would therefore leave two
    /// BridgeEditMode handlers on the view model.
    /// </summary>
    private Grid BuildNestingPage()
    {
        // Column 0 is a fixed 340 px that can shrink to 260, column 1 is Auto for the splitter
        // added later by `AddSplitter(page, 1)`, and column 2 takes the rest with a minimum of 400
        // for the sheet preview.
        Grid page = new ()
        {
            // Úzký panel parametrů: musí zbýt volné místo pro náhled plechu a nástroje.
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength (340), MinWidth = 260 },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star), MinWidth = 400 },
            },
        };
        // The grid is stored in the field before it is filled, so the field refers to this same
        // instance once the method returns.
        _nestingGrid = page;

        // Vertical stack for the left column: the page header first, then the whole grouped panel
        // column built near the end of the method.
        StackPanel col = new () { Margin = new Thickness (8, 4, 4, 8) };
        col.Children.Add (PageHeader (L.T ("3. Nesting"), L.T ("Automatické rozmístění a ruční doladění.")));

        // The stocks group shows a text bound to SelectedStocksSummary above a left-aligned button
        // that runs SelectStocksCommand. `minWidth: 0` keeps the button no wider than its label.
        TextBlock summary = Ui.BoundText ("SelectedStocksSummary");
        Button editStocks = Ui.Button (L.T ("Upravit plechy (krok 2)"), _vm.SelectStocksCommand, minWidth: 0);
        editStocks.HorizontalAlignment = HorizontalAlignment.Left;
        StackPanel stocksBody = new StackPanel (); stocksBody.Children.Add (summary); stocksBody.Children.Add (editStocks);
        Border stocksGroup = Ui.Group (L.T ("Plechy k dispozici"), stocksBody);

        // One panel holds the strategy radios, the time limit, the direction, and both
        // smart-nesting checkboxes. Its IsEnabled is bound once to IsEditable (below), which
        // enables or disables the whole parameter group together.
        StackPanel radios = new ();
        radios.Children.Add (Radio (L.T ("Rychlé"), "IsFast", "strategy", L.T ("Rychlá heuristika (několik sekund)")));
        radios.Children.Add (Radio (L.T ("Optimalizace"), "IsOptimize", "strategy", L.T ("Optimalizace (lepší využití, běží do časového limitu)")));
        Grid form = Ui.FormGrid (150);
        // The first form column is switched to Auto so it sizes to the label text instead of
        // keeping a fixed width.
        form.ColumnDefinitions [0].Width = GridLength.Auto;
        // The time limit is bound as text (TimeLimitText) with presets from
        // `_vm.TimeLimitChoices`. Per the tooltip, the user may also type a custom value rather
        // than only pick a preset.
        Ui.AddRow (form, L.T ("Časový limit:"), ChoiceBox (_vm.TimeLimitChoices, "TimeLimitText", L.T ("Jak dlouho smí optimalizace hledat lepší řešení. Vyberte předvolbu nebo napište vlastní (např. 90 s, 2 min). Neomezeně = do Stop nebo dokud se výsledek nepřestane zlepšovat.")));
        radios.Children.Add (form);
        radios.Children.Add (new TextBlock { Text = L.T ("Směr skládání:"), Margin = new Thickness (0, 6, 0, 2) });
        ComboBox direction = new ()
        {
            ItemsSource = MainViewModel.DirectionChoices,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness (0, 2, 0, 2),
            ToolTip = L.T ("Kam se díly tlačí a od kterého rohu plechu se začíná. Zbytek plechu zůstane souvislý na protější straně (u skládání doprava vlevo, nahoru dole)."),
        };
        // Direction is bound by SelectedIndex, two-way, so DirectionIndex is a position in
        // MainViewModel.DirectionChoices. Reordering that list changes which direction a stored
        // index means.
        direction.SetBinding (Selector.SelectedIndexProperty, new Binding (nameof (MainViewModel.DirectionIndex)) { Mode = BindingMode.TwoWay });
        radios.Children.Add (direction);
        radios.Children.Add (new TextBlock { Text = L.T ("Chytré skládání:"), Margin = new Thickness (0, 8, 0, 2) });
        radios.Children.Add (Ui.Check (L.T ("Automaticky zrcadlit"), nameof (MainViewModel.AutoMirror),
            L.T ("Nesting sám převrátí nesouměrné díly, pokud se tak lépe poskládají. Vypněte u plechu s fólií nebo s rubem a lícem.")));
        radios.Children.Add (Ui.Check (L.T ("Díl v dílu"), nameof (MainViewModel.PartInPart),
            L.T ("Menší díly se umisťují i do otvorů větších dílů – např. podložky do středu přírub")));
        // IsEnabled is bound here on the container, not on each child, so the radios, the
        // time-limit box, the direction combo and the checkboxes all follow IsEditable as one.
        radios.Bind (UIElement.IsEnabledProperty, nameof (MainViewModel.IsEditable));
        Border paramGroup = Ui.Group (L.T ("Parametry"), radios);

        StackPanel run = new ();
        TextBlock runHint = Note (L.T ("Nesting spustíte tlačítkem ▶ Spustit nesting nad plechem (F5)."));
        // The hint uses the inverted converter and the status panel below uses the normal one,
        // both bound to IsNesting. The run hint shows only while no nesting runs; the live status
        // replaces it while one does.
        runHint.Bind (UIElement.VisibilityProperty, nameof (MainViewModel.IsNesting), BindingMode.OneWay, UpdateSourceTrigger.Default, Ui.BoolToVisibility.Inverted);
        run.Children.Add (runHint);
        StackPanel status = new () { Margin = new Thickness (0, 6, 0, 0) };
        status.Children.Add (Theme.Muted (Ui.BoundText ("OptStateText")));
        TextBlock newBest = Ui.BoundText ("NewBestText", bold: true);
        // SetResourceReference looks the brush up dynamically, so the "SN.Success" colour follows
        // a theme switch without rebuilding the page.
        newBest.SetResourceReference (TextBlock.ForegroundProperty, "SN.Success");
        newBest.Margin = new Thickness (0, 4, 0, 0);
        status.Children.Add (newBest);
        status.Bind (UIElement.VisibilityProperty, nameof (MainViewModel.IsNesting), BindingMode.OneWay, UpdateSourceTrigger.Default, Ui.BoolToVisibility.Instance);
        run.Children.Add (status);
        StackPanel animInfo = new () { Margin = new Thickness (0, 6, 0, 0) };
        CheckBox livePreview = Ui.Check (L.T ("Živý náhled skládání (zpomaluje výpočet)"), nameof (MainViewModel.LivePreview),
            L.T ("Plech se během výpočtu průběžně překresluje: při prvním skládání díly přibývají, při optimalizaci se ukazují zkoušená rozmístění. Překreslování zatěžuje procesor – nesting je pomalejší."));
        // Live preview and the automatic re-nest option are disabled while IsEditable is false.
        // The sound and animation checkboxes added after them stay enabled at all times.
        livePreview.Bind (UIElement.IsEnabledProperty, nameof (MainViewModel.IsEditable));
        animInfo.Children.Add (livePreview);
        CheckBox autoRenestOpt = Ui.Check (L.T ("Po výpočtu automaticky doladit plechy"), nameof (MainViewModel.AutoRenestAfterNesting),
            L.T ("Po dokončení nestingu program každý plech ještě doladí: díly zhustí a volné místo doplní kusy z dalších plechů (jako „♻ Doladit všechny plechy“). Plechy jsou hustší a poslední plechy se vyprázdní; výpočet trvá o něco déle. Vrátit Ctrl+Z."));
        autoRenestOpt.Bind (UIElement.IsEnabledProperty, nameof (MainViewModel.IsEditable));
        animInfo.Children.Add (autoRenestOpt);
        animInfo.Children.Add (Ui.Check (L.T ("Zvuk při zlepšení"), nameof (MainViewModel.ImprovementSoundOn), L.T ("Když se při výpočtu zlepší využití, ozve se lehké cinknutí")));
        animInfo.Children.Add (Ui.Check (L.T ("Po dokončení přehrát animaci skládání"), nameof (MainViewModel.AnimateNesting), L.T ("Díly se na plech postupně „poskládají“ v pořadí, v jakém je nesting umístil")));
        animInfo.Children.Add (Ui.Check (L.T ("Animace: díly přilétají na plech"), nameof (MainViewModel.FlyInAnimation), L.T ("Díly přilétají na plech jeden po druhém a usazují se na své místo (také menu Zobrazení)")));
        // The left margin of 28 indents the speed picker under the fly-in checkbox. The panel is
        // shown only while FlyInAnimation is true.
        StackPanel flyOpts = new () { Orientation = Orientation.Horizontal, Margin = new Thickness (28, 2, 0, 4) };
        flyOpts.Children.Add (new TextBlock { Text = L.T ("Rychlost:"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness (0, 0, 8, 0) });
        ComboBox flySpeedCombo = new () { ItemsSource = MainViewModel.FlySpeedChoices, MinWidth = 150, ToolTip = L.T ("Každý kus zvlášť = kus přiletí, otočí se a dosedne, pak další (dlouhé u stovek kusů – zastavit lze klikem do plechu)") };
        // FlySpeed is bound two-way as an index into MainViewModel.FlySpeedChoices, the same way
        // DirectionIndex is.
        flySpeedCombo.SetBinding (Selector.SelectedIndexProperty, new Binding (nameof (MainViewModel.FlySpeed)) { Mode = BindingMode.TwoWay });
        flyOpts.Children.Add (flySpeedCombo);
        flyOpts.Bind (UIElement.VisibilityProperty, nameof (MainViewModel.FlyInAnimation), BindingMode.OneWay, UpdateSourceTrigger.Default, Ui.BoolToVisibility.Instance);
        animInfo.Children.Add (flyOpts);
        WrapPanel animButtons = new ();
        animButtons.Children.Add (Ui.Button (L.T ("▶ Přehrát skládání"), _vm.PlayAnimationCommand, L.T ("Přehrát animaci skládání od aktuálního plechu")));
        animButtons.Children.Add (Ui.Button (L.T ("■ Zastavit"), _vm.StopAnimationCommand, L.T ("Zastavit animaci skládání")));
        animInfo.Children.Add (animButtons);
        run.Children.Add (animInfo);
        Border runGroup = Ui.Group (L.T ("Průběh"), run);

        // Result rows use the large value style except "Využití*" (StatEffective), whose asterisk
        // is explained by the full-width note added right after.
        Grid stats = Ui.FormGrid (130);
        Ui.AddRow (stats, L.T ("Využití:"), Big ("StatUtilization"));
        Ui.AddRow (stats, L.T ("Odpad:"), Big ("StatWaste"));
        Ui.AddRow (stats, L.T ("Plechů:"), Big ("StatSheets"));
        Ui.AddRow (stats, L.T ("Umístěno kusů:"), Big ("StatParts"));
        Ui.AddRow (stats, L.T ("Délka řezu:"), Big ("StatCutLength"));
        Ui.AddRow (stats, L.T ("Propaly:"), Big ("StatPierces"));
        Ui.AddRow (stats, L.T ("Využití*:"), Ui.BoundText ("StatEffective"));
        Ui.AddFull (stats, Note (L.T ("* poslední plech počítán jen do využité délky (zbytek lze použít jindy)")));
        TextBlock resultSummary = Theme.Muted (Ui.BoundText ("ResultSummary"));
        resultSummary.Margin = new Thickness (0, 6, 0, 2);
        Ui.AddFull (stats, resultSummary);
        Border statsGroup = Ui.Group (L.T ("Výsledek"), stats);

        // `includeExport: false` builds the remnant options for this page without the export part.
        Border remnantGroup = Ui.Group (L.T ("Zbytek plechu"), BuildRemnantOptions (includeExport: false));

        // Inside this DockPanel the hint is docked to the top and the button to the bottom. The
        // grid is added last so it takes the height between them; adding it earlier would break
        // that layout.
        DockPanel unplaced = new ();
        DataGrid unplacedGrid = CreatePartsGrid ();
        // A fixed height keeps the grid inside its group. The left column sits in a ScrollViewer,
        // which gives unlimited height, so without this the DataGrid would grow to fit every row.
        unplacedGrid.Height = 230;
        unplacedGrid.RowHeight = 46;
        unplacedGrid.Columns.Add (TemplateColumn ("", 60, ImageTemplate ("Thumbnail")));
        unplacedGrid.Columns.Add (new DataGridTextColumn { Header = L.T ("Název"), Binding = new Binding (nameof (PartRowViewModel.Name)), IsReadOnly = true, Width = new DataGridLength (1, DataGridLengthUnitType.Star) });
        unplacedGrid.Columns.Add (new DataGridTextColumn { Header = L.T ("Umístěno"), Binding = new Binding (nameof (PartRowViewModel.PlacedText)), IsReadOnly = true, Width = 74 });
        // Makes rows draggable, matching the hint that a part is dragged from this list onto the
        // sheet.
        EnablePartDrag (unplacedGrid);
        TextBlock unplacedHint = Note (L.T ("Díl ze seznamu přetáhněte myší na plech. Na plechu: tažení = posun, R = otočit, M = převrátit, Delete = odebrat."));
        DockPanel.SetDock (unplacedHint, Dock.Top);
        unplaced.Children.Add (unplacedHint);
        Button placeRemaining = Ui.Button (L.T ("Umístit zbývající automaticky"), _vm.PlaceRemainingCommand, L.T ("Nestuje jen chybějící kusy; uzamčené díly zůstanou na místě"));
        DockPanel.SetDock (placeRemaining, Dock.Bottom);
        unplaced.Children.Add (placeRemaining);
        unplaced.Children.Add (unplacedGrid);
        Border unplacedGroup = Ui.Group (L.T ("Ruční umístění"), unplaced);

        // The groups are registered with `_panels` under keys inside the "nesting" column. The
        // order given here (run, stocks, params, result, remnant, manual) is not the order in
        // which they were built above.
        col.Children.Add (_panels.Column ("nesting",
            ("run", runGroup, 0), ("stocks", stocksGroup, 0),
            ("params", paramGroup, 0), ("result", statsGroup, 0),
            ("remnant", remnantGroup, 0), ("manual", unplacedGroup, 0)));
        // Only the left column is wrapped in a ScrollViewer with an automatic vertical bar,
        // because its groups can be taller than the window.
        Place (page,
            new ScrollViewer { Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            column: 0);
        AddSplitter (page, 1);

        // Střední sloupec: náhled plechu s nástroji.
        _panels.SetupPage ("nesting", page, 0);
        DockPanel center = new ();
        // Tool strip above the sheet. A WrapPanel lets the buttons flow onto a second line when
        // the center column is narrow.
        _tools = new WrapPanel { Margin = new Thickness (2, 0, 2, 6) };
        AddTool (_tools, "⟲", _vm.RotateCcwCommand, L.T ("Otočit vybrané díly proti směru hodin (R)"), 17);
        AddTool (_tools, "⟳", _vm.RotateCwCommand, L.T ("Otočit vybrané díly po směru hodin (Shift+R)"), 17);
        AddTool (_tools, L.T ("⇋ Zrcadlit"), _vm.MirrorCommand, L.T ("Zrcadlit vybrané díly zleva doprava (M)"));
        AddTool (_tools, L.T ("✕ Odebrat"), _vm.DeleteCommand, L.T ("Odebrat vybrané díly z plechu (Delete)"));
        // A 1 px wide Border with the "SN.Border" theme brush serves as a vertical divider between
        // the edit tools and the view tools.
        _tools.Children.Add (new Border { Width = 1, Margin = new Thickness (6, 6, 6, 6) }.Also (x => x.SetResourceReference (Border.BackgroundProperty, "SN.Border")));
        AddTool (_tools, L.T ("♻ Doladit plech"), _vm.RenestSheetCommand,
            L.T ("Doladit tento plech: díly se zhustí a volné místo se doplní kusy z dalších plechů (od posledního). Když tažením myší vyberete kusy, doladí se jen ty (ostatní zůstanou na místě)."));
        AddTool (_tools, L.T ("⤢ Celý plech"), _vm.FitCommand, L.T ("Zobrazit celý plech (F)"));
        // ToggleFullScreen is a window method rather than a view-model command, so it is wrapped
        // in a RelayCommand to fit AddTool.
        AddTool (_tools, L.T ("⛶ Celá obrazovka"), new RelayCommand (ToggleFullScreen), L.T ("Plech přes celou obrazovku (F11, dvojklik na plech v seznamu; Esc = zpět)"));
        AddTool (_tools, L.T ("Historie pokusů…"), _vm.ShowHistoryCommand, L.T ("Všechny pokusy optimalizace se strategií a výsledkem; vybraný lze zobrazit a použít"));
        // Méně používané úpravy plechu se schovají do menu „⋯ Další“.
        _moreMenu = new ContextMenu ();
        _moreMenu.Items.Add (Ui.Item (L.T ("⇵ Zrcadlit shora dolů"), _vm.MirrorVerticalCommand, "Shift+M"));
        _moreMenu.Items.Add (Ui.Item (L.T ("🔒 Zamknout / odemknout"), _vm.ToggleLockCommand, "L"));
        _moreMenu.Items.Add (new Separator ());
        _moreMenu.Items.Add (Ui.Item (L.T ("+ Přidat prázdný plech"), _vm.AddEmptySheetCommand));
        _moreMenu.Items.Add (Ui.Item (L.T ("♻ Doladit všechny plechy"), _vm.RenestAllSheetsCommand));
        _moreMenu.Items.Add (Ui.Item (L.T ("Vyplnit volné místo plechů vybraným dílem…"), _vm.FillWithPartsCommand));
        _moreMenu.Items.Add (new Separator ());
        _moreMenu.Items.Add (Ui.Item (L.T ("Vyčistit aktuální plech"), _vm.ClearSheetCommand));
        _moreMenu.Items.Add (Ui.Item (L.T ("Vyčistit všechny plechy"), _vm.ClearAllCommand));
        _moreMenu.Items.Add (new Separator ());
        // Ruční můstky: klik na obrys dílu přidá nebo odebere můstek; exportují se do .lxds.
        MenuItem bridgeMode = new () { Header = L.T ("◆ Ruční můstky (klik na obrys dílu)"), IsCheckable = true, ToolTip = L.T ("Ruční můstky: klik na obrys dílu přidá můstek na stejné místo všem kusům tohoto dílu, klik na můstek ho odebere (Esc = konec). Exportují se do výkresu CypCut (.lxds); díl s ručními můstky nedostane automatické.") };
        bridgeMode.SetBinding (MenuItem.IsCheckedProperty, new Binding (nameof (MainViewModel.BridgeEditMode)) { Mode = BindingMode.TwoWay });
        _moreMenu.Items.Add (Icons.Decorate (bridgeMode));
        _moreMenu.Items.Add (Ui.Item (L.T ("Navrhnout můstky (rošt)"), _vm.SuggestBridgesCommand));
        _moreMenu.Items.Add (Ui.Item (L.T ("✓ Zkontrolovat kolize a mezery"), _vm.ValidateCommand));
        // A do-nothing RelayCommand is passed only because AddTool takes a command. The real
        // action is the Click handler below, which opens the menu.
        _more = AddTool (_tools, L.T ("⋯ Další ▾"), new RelayCommand (() => { }), L.T ("Další úpravy plechu: zrcadlit svisle, zamknout, přidat plech, doladit vše, vyčistit, ruční můstky, kontrola"));
        _more.Click += (_, _) =>
        {
            // Placement is set on every click, anchoring the menu directly below the button before
            // it opens.
            _moreMenu.PlacementTarget = _more;
            _moreMenu.Placement = PlacementMode.Bottom;
            _moreMenu.IsOpen = true;
        };
        // Keeps the tool strip in step with BridgeEditMode however the mode changes. The lambda
        // holds the window alive through `_vm` and is never unsubscribed.
        _vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof (MainViewModel.BridgeEditMode)) ApplyBridgeEditModeTool (); };

        DockPanel.SetDock (_tools, Dock.Top);
        // Both the run bar and `_tools` dock to the top, and the run bar is added first, so it
        // sits above the tool strip.
        Border runBar = BuildRunBar ();
        DockPanel.SetDock (runBar, Dock.Top);
        center.Children.Add (runBar);
        center.Children.Add (_tools);
        // In the bottom bar, elements docked Right stack from the right edge inward in the order
        // they are added. That gives footerStatus, then the grate warning, then the suggest
        // button, then cancel, then accept. `_placement` has no dock set, so it docks left, and
        // hintPlaceholder, added last, fills the remainder.
        _bottom = new DockPanel { Margin = new Thickness (2, 6, 2, 0) };
        TextBlock footerStatus = new () { VerticalAlignment = VerticalAlignment.Center, FontSize = 13.5, Margin = new Thickness (12, 0, 0, 0) };
        footerStatus.Muted ();
        // A MultiBinding with StringFormat puts the four current-sheet values into one line. For
        // example, the values 82 %, 18 %, 12 and 1 200 mm fill {0} to {3} in order.
        footerStatus.SetBinding (TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = L.T ("Plech: využití {0} · odpad {1} · {2} ks · délka {3}"),
            Bindings =
            {
                new Binding (nameof (MainViewModel.StatSheetUtilization)),
                new Binding (nameof (MainViewModel.StatSheetWaste)),
                new Binding (nameof (MainViewModel.StatSheetParts)),
                new Binding (nameof (MainViewModel.StatSheetUsed)),
            },
        });
        DockPanel.SetDock (footerStatus, Dock.Right);
        _bottom.Children.Add (footerStatus);
        TextBlock gratePanel = Ui.BoundText (nameof (MainViewModel.GrateRiskText), bold: true);
        gratePanel.FontSize = 13.5;
        gratePanel.VerticalAlignment = VerticalAlignment.Center;
        gratePanel.Foreground = new SolidColorBrush (Color.FromRgb (0xE5, 0x39, 0x35)); // bezpečnostní varování: červeně i pro výrazně barevné motivy
        DockPanel.SetDock (gratePanel, Dock.Right);
        _bottom.Children.Add (gratePanel);
        // `Focusable = false` keeps keyboard focus on the sheet, so shortcuts such as R or Delete
        // still reach it after a click here. The button is visible only while CanSuggestBridges is
        // true.
        Button sugBridges = new () { Content = L.T ("Navrhnout můstky"), Command = _vm.SuggestBridgesCommand, Margin = new Thickness (12, 0, 0, 0), Padding = new Thickness (10, 3, 10, 3), VerticalAlignment = VerticalAlignment.Center, Focusable = false, ToolTip = L.T ("Navrhne dva můstky dílům, které se po vyříznutí na roštu převrátí nebo propadnou. Je to jen pomůcka – kontrola zůstává na obsluze.") };
        Button sugBtn = sugBridges.Ghost ().With ("M3 8h7v8H3zM14 8h7v8h-7zM10 12h4");
        // WPF's BooleanToVisibilityConverter maps false to Collapsed, so the hidden button takes
        // no space in the bar.
        sugBtn.SetBinding (VisibilityProperty, new Binding (nameof (MainViewModel.CanSuggestBridges)) { Converter = new System.Windows.Controls.BooleanToVisibilityConverter () });
        DockPanel.SetDock (sugBtn, Dock.Right);
        _bottom.Children.Add (sugBtn);
        Button accBridges = new () { Content = L.T ("Přijmout můstky"), Command = _vm.AcceptBridgesCommand, Margin = new Thickness (12, 0, 0, 0), Padding = new Thickness (10, 3, 10, 3), VerticalAlignment = VerticalAlignment.Center, Focusable = false, ToolTip = L.T ("Přidá navržené (žluté) můstky po potvrzení varování. Jde vrátit krokem Zpět.") };
        // Accept and cancel are both bound to BridgePreviewActive. They appear and disappear
        // together while a bridge suggestion is being previewed.
        Button accBtn = accBridges.With ("m5 12 5 5 9-10");
        accBtn.SetBinding (VisibilityProperty, new Binding (nameof (MainViewModel.BridgePreviewActive)) { Converter = new System.Windows.Controls.BooleanToVisibilityConverter () });
        Button cancelBridges = new () { Content = L.T ("Zrušit návrh"), Command = _vm.CancelBridgesCommand, Margin = new Thickness (6, 0, 0, 0), Padding = new Thickness (10, 3, 10, 3), VerticalAlignment = VerticalAlignment.Center, Focusable = false };
        Button cancelBtn = cancelBridges.Ghost ().With ("M6 6l12 12M18 6 6 18");
        cancelBtn.SetBinding (VisibilityProperty, new Binding (nameof (MainViewModel.BridgePreviewActive)) { Converter = new System.Windows.Controls.BooleanToVisibilityConverter () });
        DockPanel.SetDock (cancelBtn, Dock.Right);
        _bottom.Children.Add (cancelBtn);
        // Accept is docked after cancel, so it stands to the left of the cancel button.
        DockPanel.SetDock (accBtn, Dock.Right);
        _bottom.Children.Add (accBtn);
        // Shows the selected placement's properties. It is visible only while HasPlacement is
        // true; the placeholder below uses the inverted binding, so exactly one of the two shows.
        _placement = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        TextBlock propHeader = Ui.BoundText (nameof (MainViewModel.PropHeader), bold: true);
        propHeader.Margin = new Thickness (0, 0, 10, 0);
        // The header is capped at 260 px and cut with an ellipsis on one line, so a long part name
        // cannot push the number boxes off the bar.
        propHeader.MaxWidth = 260;
        propHeader.TextTrimming = TextTrimming.CharacterEllipsis;
        propHeader.TextWrapping = TextWrapping.NoWrap;
        _placement.Children.Add (propHeader);
        // The `1` and `90` arguments match the tooltips' step sizes of 1 mm and 90°. The next two
        // numbers bound X and Y to ±1,000,000 and the angle to ±360.
        NumberBox (_placement, "X", nameof (MainViewModel.PropX), 80, 1, -1_000_000, 1_000_000, L.T ("Poloha dílu X; tlačítka − / + posunou o 1 mm (1 in)"));
        NumberBox (_placement, "Y", nameof (MainViewModel.PropY), 80, 1, -1_000_000, 1_000_000, L.T ("Poloha dílu Y; tlačítka − / + posunou o 1 mm (1 in)"));
        NumberBox (_placement, L.T ("Úhel °"), nameof (MainViewModel.PropRotation), 64, 90, -360, 360, L.T ("Natočení dílu; tlačítka − / + otočí o 90°"));
        ComboBox propMirror = new () { ItemsSource = MainViewModel.MirrorChoices, Margin = new Thickness (6, 2, 4, 2), MinWidth = 120 };
        // PropMirrorIndex is an index into MainViewModel.MirrorChoices. PropMirrorEnabled can
        // disable the combo while it still shows the current value.
        propMirror.SetBinding (Selector.SelectedIndexProperty, new Binding (nameof (MainViewModel.PropMirrorIndex)) { Mode = BindingMode.TwoWay });
        propMirror.Bind (UIElement.IsEnabledProperty, nameof (MainViewModel.PropMirrorEnabled));
        _placement.Children.Add (propMirror);
        _placement.Children.Add (Ui.Check (L.T ("Zamčeno"), nameof (MainViewModel.PropPlacementLocked)));
        _placement.Bind (UIElement.VisibilityProperty, nameof (MainViewModel.HasPlacement), BindingMode.OneWay, UpdateSourceTrigger.Default, Ui.BoolToVisibility.Instance);
        _bottom.Children.Add (_placement);
        // Bez výběru: prázdný stav místo prázdného řádku.
        TextBlock hintPlaceholder = Theme.Muted (new TextBlock { Text = L.T ("Klikněte na díl na plechu."), ToolTip = L.T ("Klikněte na díl na plechu – tady pak upravíte jeho polohu a otočení. Tažením myší vyberete víc dílů."), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        hintPlaceholder.Bind (UIElement.VisibilityProperty, nameof (MainViewModel.HasPlacement), BindingMode.OneWay, UpdateSourceTrigger.Default, Ui.BoolToVisibility.Inverted);
        _bottom.Children.Add (hintPlaceholder);
        // These are the same five elements that were docked Right above, collected in one list.
        _bottomBarRight.AddRange (new FrameworkElement [] { footerStatus, gratePanel, sugBtn, cancelBtn, accBtn });
        hintPlaceholder.TextTrimming = TextTrimming.CharacterEllipsis;
        // The flag is reset to false before the SizeChanged handler is attached, so every fresh
        // build starts from the same state.
        _stackedBottom = false;
        _bottom.SizeChanged += OnNestingBottomSizeChanged;
        DockPanel.SetDock (_bottom, Dock.Bottom);
        center.Children.Add (_bottom);
        // `_canvasSlotNesting` is added last so it fills all the space the top and bottom bars
        // leave in the center DockPanel.
        center.Children.Add (_canvasSlotNesting);
        // The center panel goes into grid column 2, inside a card with its own outer margin.
        Place (page, Theme.Card (null, center, new Thickness (2, 6, 6, 6)), column: 2);

        return page;
    }
}
