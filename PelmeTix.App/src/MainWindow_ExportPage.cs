/*
 * Builds the fourth step page of the main window, plus the option sections that export format
 * dialogs can assemble. The left column stacks status cards, grouped tool panes and buttons. The
 * right column hosts the shared result canvas slot. Commands are taken straight from _vm. Every
 * string-path binding resolves against the inherited DataContext, so each control reads and writes
 * view-model properties, and the same setting shows the same value wherever a section is placed.
 * Each section builder returns a new panel on every call, so callers can place the result without
 * detaching it from an earlier parent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using PelmeTix;

namespace PelmeTix.App;

/// <summary>Krok 4 „Export“: nástroje v levém sloupci (souhrn + plechy + export +
/// ukládání + zbytek + sklad) v tažitelných oddělovačích, plátno s výsledkem vpravo.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Assembles the whole page in a fixed order: left column content first, then both columns are
    /// placed into the grid, and only then is the finished grid handed to _panels.SetupPage before
    /// it is returned.
    /// </summary>
    private Grid BuildExportPage()
    {
        // The left column gets a fixed width of 460 units and the right column takes all remaining
        // width. Content is placed only at column indices 0 and 2 further down.
        var layout = ThreeColumns(new GridLength(460), new GridLength(1, GridUnitType.Star));

        // --- levý sloupec: podokna v tažitelných oddělovačích (PanelManager) ---
        var left = new StackPanel { Margin = new Thickness(8, 4, 4, 8) };
        // The header text and subtitle go through L.T, like every user-visible string here, so
        // they follow the current language table.
        left.Children.Add(PageHeader(L.T("4. Export"),
            L.T("Uložení výsledku pro řezací stroj a uložení projektu.")));

        // Varování k exportu – viditelné jen s neprázdným textem.
        var warningBox = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0x98, 0x00)),
            BorderBrush = Brushes.DarkOrange,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(4, 2, 4, 6),
            Child = Ui.BoundText("ExportWarning"),
        };
        // Visibility binds to the same "ExportWarning" path as the text inside the box, so one
        // property change updates both the message and whether the box appears.
        Ui.Bind(warningBox, UIElement.VisibilityProperty, "ExportWarning", converter: Ui.NonEmptyToVisibility.Instance);
        // The warning is added before the unplaced-parts card and the panes, so it sits at the top
        // of the column when visible.
        left.Children.Add(warningBox);

        // Neumístěné kusy: projekt jen se zbývajícími kusy nebo DXF + seznam CSV.
        var unplacedBox = new StackPanel();
        // The card's message comes from "UnplacedText"; the same property also controls the card's
        // visibility below.
        unplacedBox.Children.Add(Ui.BoundText("UnplacedText"));
        var unplacedBtns = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Saves a new project holding only the parts that were not placed, which can be reopened
        // and nested again later.
        unplacedBtns.Children.Add(Ui.Button(L.T("Uložit jako nový projekt…"), _vm.SaveUnplacedProjectCommand,
            tooltip: L.T("Projekt jen se zbývajícími kusy (stejné plechy a nastavení) – otevřete ho později a dorovnáte")));
        // Writes one DXF per unplaced part plus a CSV list into a folder; per the tooltip, the
        // piece count goes into each file name.
        unplacedBtns.Children.Add(Ui.Button(L.T("Exportovat DXF + seznam…"), _vm.ExportUnplacedCommand,
            tooltip: L.T("Do složky uloží DXF každého neumístěného dílu (počet kusů v názvu souboru) a seznam CSV")));
        unplacedBox.Children.Add(unplacedBtns);
        // Uses the same orange styling as the warning box, but it is a separate element with its
        // own visibility binding, so either card can show without the other.
        var unplacedCard = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0x98, 0x00)),
            BorderBrush = Brushes.DarkOrange,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(4, 2, 4, 6),
            Child = unplacedBox,
        };
        // Hiding the card also hides both buttons inside it. The unplaced-parts save and export
        // are reachable from this page only while "UnplacedText" is non-empty.
        Ui.Bind(unplacedCard, UIElement.VisibilityProperty, "UnplacedText", converter: Ui.NonEmptyToVisibility.Instance);
        left.Children.Add(unplacedCard);

        // Summary grid: each AddRow pairs a translated label with a large bound value read from
        // one of the Stat* properties.
        var stats = Ui.FormGrid(130);
        Ui.AddRow(stats, L.T("Využití:"), Big("StatUtilization"));
        Ui.AddRow(stats, L.T("Odpad:"), Big("StatWaste"));
        Ui.AddRow(stats, L.T("Plechů:"), Big("StatSheets"));
        Ui.AddRow(stats, L.T("Umístěno kusů:"), Big("StatParts"));
        Ui.AddRow(stats, L.T("Délka řezu:"), Big("StatCutLength"));

        // Pane content for choosing sheets: select-all and select-none buttons, a muted count
        // text, then the sheet grid.
        var sheetsToExport = new StackPanel();
        var exportSheetButtons = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        exportSheetButtons.Children.Add(Ui.Button(L.T("Vybrat vše"), _vm.SelectAllSheetsForExportCommand));
        exportSheetButtons.Children.Add(Ui.Button(L.T("Zrušit výběr"), _vm.SelectNoSheetsForExportCommand));
        var selectionText = Theme.Muted(Ui.BoundText("ExportSelectionText"));
        selectionText.Margin = new Thickness(8, 0, 0, 0);
        exportSheetButtons.Children.Add(selectionText);
        sheetsToExport.Children.Add(exportSheetButtons);
        // Wraps _vm.Sheets in its own ListCollectionView, so this grid's current item is kept
        // apart from the default view that other controls bound to Sheets would share. Sorting is
        // switched off so rows keep the collection's order. With MaxHeight 260 and RowHeight 32,
        // fewer than nine rows fit (260 / 32 ≈ 8.1, header included) before the grid scrolls.
        var sheetsGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            ItemsSource = new System.Windows.Data.ListCollectionView(_vm.Sheets),
            IsSynchronizedWithCurrentItem = false,
            CanUserSortColumns = false,
            MaxHeight = 260,
            RowHeight = 32,
        };
        StyleGrid(sheetsGrid);
        // The check column edits IsSelectedForExport, and that flag, not the row selection,
        // decides which sheets the bulk export includes. Row selection only drives
        // CurrentSheetTab.
        sheetsGrid.Columns.Add(CheckColumn("✓", "IsSelectedForExport", L.T("Zahrnout plech do hromadného exportu"), 44));
        // The number, format, count and utilization columns are all read-only text bound to
        // preformatted *Text properties. Only the check column is editable.
        sheetsGrid.Columns.Add(new DataGridTextColumn { Header = "#", Binding = new System.Windows.Data.Binding("Number"), IsReadOnly = true, Width = 34 });
        sheetsGrid.Columns.Add(new DataGridTextColumn { Header = L.T("Formát"), Binding = new System.Windows.Data.Binding("FormatText"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        sheetsGrid.Columns.Add(new DataGridTextColumn { Header = L.T("Kusů"), Binding = new System.Windows.Data.Binding("PartsText"), IsReadOnly = true, Width = 72 });
        sheetsGrid.Columns.Add(new DataGridTextColumn { Header = L.T("Využití"), Binding = new System.Windows.Data.Binding("UtilizationText"), IsReadOnly = true, Width = 112 });
        // Záložka plechu na plátně drží VM (CurrentSheetTab) – vzor jako v záložkách plechů.
        sheetsGrid.SetBinding(Selector.SelectedItemProperty, new System.Windows.Data.Binding(nameof(MainViewModel.CurrentSheetTab)) { Mode = System.Windows.Data.BindingMode.TwoWay });
        // The grid is added after the button row, so the selection buttons and the count stay
        // above the list.
        sheetsToExport.Children.Add(sheetsGrid);

        var formats = new StackPanel();
        // All five radios share the group name "exportTarget", so checking one unchecks the
        // others. Each binds to its own boolean view-model property, so the chosen target is read
        // from whichever flag is true.
        formats.Children.Add(Radio("DXF", nameof(MainViewModel.ExportGeneric), "exportTarget", L.T("DXF (CAD, ostatní CAM)")));
        formats.Children.Add(Radio("CypCut (DXF + LXDS)", nameof(MainViewModel.ExportForCypCut), "exportTarget",
            L.T("CypCut – DXF + výkres .lxds s technologií (fiber laser Friendess)")));
        formats.Children.Add(Radio("SVG", nameof(MainViewModel.ExportSvg), "exportTarget", L.T("SVG (Inkscape, LightBurn, prohlížeč)")));
        formats.Children.Add(Radio("LightBurn (.lbrn2)", nameof(MainViewModel.ExportLightBurn), "exportTarget", L.T("LightBurn – projekt .lbrn2 (řez a gravírování ve vrstvách)")));
        formats.Children.Add(Radio(L.T("G-kód"), nameof(MainViewModel.ExportGCode), "exportTarget", L.T("G-kód (NC program – laser, plazma; postprocesor)")));
        // Accented, larger and stretched to the full width as the page's main action. It exports
        // only the checked sheets, and per its tooltip it opens the format options first.
        var exportSelected = Theme.Accented(Ui.Button(L.T("⇩  Exportovat vybrané plechy…"), _vm.ExportSelectedSheetsCommand,
            L.T("Hromadný export zaškrtnutých plechů – nejdřív se zobrazí volby formátu (Ctrl+E exportuje všechny)")));
        exportSelected.FontSize = 15;
        exportSelected.MinHeight = 42;
        exportSelected.Margin = new Thickness(0, 8, 0, 0);
        exportSelected.HorizontalAlignment = HorizontalAlignment.Stretch;
        formats.Children.Add(exportSelected);
        // A one-row, two-column UniformGrid gives "export all" and "format options" equal widths
        // regardless of their label lengths.
        var allExportButtons = new UniformGrid { Rows = 1, Columns = 2, Margin = new Thickness(0, 4, 0, 0) };
        allExportButtons.Children.Add(Ui.Button(L.T("Exportovat vše…"), _vm.ExportDxfCommand, L.T("Všechny plechy (Ctrl+E)")));
        allExportButtons.Children.Add(Ui.Button(L.T("⚙ Volby formátu…"), _vm.ExportOptionsCommand,
            L.T("Volby zvoleného formátu exportu bez exportu (technologie, soubory, zbytek, kostra, gravírování)")));
        formats.Children.Add(allExportButtons);
        // Placement mode toggles: one placement applies to all identical parts.
        var bridgeEditButton = new ToggleButton
        {
            Content = L.T("◆ Umisťovat můstky myší (B)"),
            Margin = new Thickness(0, 4, 0, 2),
            Padding = new Thickness(10, 5, 10, 5),
            HorizontalAlignment = HorizontalAlignment.Left,
            Focusable = false,
            ToolTip = L.T("Levým tlačítkem na obrys dílu na plechu – můstek se přidá na stejné místo všem stejným dílům (na všech plechách); klik na můstek ho odebere. Esc nebo B = konec."),
        };
        // Two-way binding lets the view model end bridge placement itself, for example on Esc or
        // B, and the toggle unchecks to match. Focusable = false keeps keyboard focus where it was
        // when the toggle is clicked.
        bridgeEditButton.SetBinding(ToggleButton.IsCheckedProperty,
            new Binding(nameof(MainViewModel.BridgeEditMode)) { Mode = System.Windows.Data.BindingMode.TwoWay });
        // Shown only while ExportWithTechnology is true; with it false the toggle collapses.
        Ui.Bind(bridgeEditButton, UIElement.VisibilityProperty, "ExportWithTechnology", converter: Ui.BoolToVisibility.Instance);
        formats.Children.Add(bridgeEditButton);
        // Second mouse mode, for choosing where the lead-in starts; per the tooltip, one point
        // applies per contour to all identical parts.
        var leadEditButton = new ToggleButton
        {
            Content = L.T("➤ Zvolit začátek nájezdu myší"),
            Margin = new Thickness(0, 4, 0, 2),
            Padding = new Thickness(10, 5, 10, 5),
            HorizontalAlignment = HorizontalAlignment.Left,
            Focusable = false,
            ToolTip = L.T("Levým tlačítkem na obrys dílu na plechu – nájezd začne na tomto místě u všech stejných dílů (jedno místo na obrys); klik na modrou značku ji odebere. Esc = konec."),
        };
        // Bound two-way to LeadEditMode in the same way as the bridge toggle, so the view model
        // can end the mode and the button follows.
        leadEditButton.SetBinding(ToggleButton.IsCheckedProperty,
            new Binding(nameof(MainViewModel.LeadEditMode)) { Mode = System.Windows.Data.BindingMode.TwoWay });
        // Uses the same visibility rule as the bridge toggle, so both placement modes appear and
        // disappear together.
        Ui.Bind(leadEditButton, UIElement.VisibilityProperty, "ExportWithTechnology", converter: Ui.BoolToVisibility.Instance);
        formats.Children.Add(leadEditButton);

        var save = new StackPanel();
        // Save and Save as share one row at equal widths.
        var saveButtons = new UniformGrid { Rows = 1, Columns = 2 };
        saveButtons.Children.Add(Ui.Button(L.T("Uložit projekt"), _vm.SaveCommand, L.T("Uložit projekt pro pozdější úpravy (Ctrl+S)")));
        saveButtons.Children.Add(Ui.Button(L.T("Uložit projekt jako…"), _vm.SaveAsCommand));
        save.Children.Add(saveButtons);
        // The workshop report opens in the browser, per the tooltip, where it can be printed or
        // saved as PDF. The button stretches to the full width with a minimum height of 38.
        var workReport = Ui.Button(L.T("🖨  Protokol pro dílnu (tisk / PDF)…"), _vm.JobReportCommand,
            L.T("Výkresy plechů s očíslovanými díly, seznam kusů, souhrn po složkách / zakázkách (kusy a m²), odhad času – otevře se v prohlížeči, odtud tisk nebo uložení jako PDF"));
        workReport.HorizontalAlignment = HorizontalAlignment.Stretch;
        workReport.MinHeight = 38;
        save.Children.Add(workReport);
        // Columns is set but Rows is not, so the three buttons wrap into two rows and the third
        // sits alone in the first cell of the second row.
        var reportButtons = new UniformGrid { Columns = 2 };
        reportButtons.Children.Add(Ui.Button(L.T("Protokol CSV…"), _vm.ExportReportCommand, L.T("Souhrn plechů a dílů pro Excel")));
        reportButtons.Children.Add(Ui.Button(L.T("Cenová nabídka…"), _vm.QuoteCommand,
            L.T("Nabídka pro zákazníka: díly, kusy, cena za kus (materiál + pálení s přirážkou) a celkem – otevře se v prohlížeči, odtud tisk nebo PDF")));
        reportButtons.Children.Add(Ui.Button(L.T("Vybraný díl do souboru…"), _vm.ExportPartDxfCommand, L.T("Uloží geometrii jednoho dílu")));
        save.Children.Add(reportButtons);
        // Odhad strojového času; řezná rychlost, čas propalu a cena za hodinu
        // jsou v Nastavení → Výroba (tlačítko ⚙).
        var estimateRow = new DockPanel { Margin = new Thickness(2, 6, 2, 6) };
        // Opens the general settings, where, per the tooltip, cutting speed, pierce time and
        // hourly rate are set.
        var productionButton = Ui.Button("⚙", _vm.SettingsCommand,
            L.T("Řezná rychlost, čas propalu a cena za hodinu: Nastavení → Výroba"));
        // Docked right and added before the estimate text; DockPanel fills by default with its
        // last child, so the text takes the remaining width to the left of the gear.
        DockPanel.SetDock(productionButton, Dock.Right);
        estimateRow.Children.Add(productionButton);
        estimateRow.Children.Add(Ui.BoundText("JobEstimateText"));
        save.Children.Add(estimateRow);
        // Muted text bound to "LastExportText", placed at the bottom of the save pane.
        var lastExport = Theme.Muted(Ui.BoundText("LastExportText"));
        save.Children.Add(lastExport);

        // Warehouse pane: an explanatory note and two buttons, one to deduct used sheets (with a
        // confirmation) and one to open the warehouse.
        var warehouse = new StackPanel();
        warehouse.Children.Add(Note(L.T("Plechy převzaté ze skladu (krok 2) se po nestingu odepíšou podle skutečné spotřeby. Sklad je společný pro všechny projekty.")));
        var warehouseButtons = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        warehouseButtons.Children.Add(Ui.Button(L.T("Odepsat spotřebované plechy ze skladu"), _vm.DeductWarehouseCommand,
            L.T("Odečte ze skladu plechy použité v tomto rozmístění (s potvrzením)")));
        warehouseButtons.Children.Add(Ui.Button(L.T("📦 Sklad plechů…"), _vm.OpenWarehouseCommand, L.T("Otevřít sklad plechů")));
        warehouse.Children.Add(warehouseButtons);

        // Each tuple gives a pane id, its grouped content and a trailing 0, all under the column
        // key "export", which SetupPage receives as well. The remnant group reuses
        // BuildRemnantOptions with includeExport: true and adds a note. The note points out that
        // the remnant cut line itself is switched on in the export format options, which
        // RemnantSkeletonSection supplies.
        left.Children.Add(_panels.Column("export",
            ("summary", Ui.Group(L.T("Souhrn"), stats), 0),
            ("sheets", Ui.Group(L.T("Plechy k exportu"), sheetsToExport), 0),
            ("target", Ui.Group(L.T("Export"), formats), 0),
            ("save", Ui.Group(L.T("Uložit a protokoly"), save), 0),
            ("remnant", Ui.Group(L.T("Zbytek plechu"), BuildRemnantOptions(includeExport: true),
                L.T("Řez zbytku do exportu: „Čára oddělení zbytku plechu“ ve volbách formátu exportu (okno při exportu).")), 0),
            ("store", Ui.Group(L.T("Sklad plechů"), warehouse), 0)));
        // The ScrollViewer lets the tall stack of panes scroll vertically. Its default horizontal
        // setting is Disabled, so the content is held to the 460-unit column width instead of
        // growing sideways.
        Place(layout, new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 0);

        // --- pravý sloupec: plátno s výsledkem ---
        Place(layout, Theme.Card(null, _canvasSlotExport, new Thickness(2, 6, 6, 6)), 2);

        // Called only after both columns are in place, with the same "export" key used for the
        // pane column above.
        _panels.SetupPage("export", layout, 0);
        return layout;
    }

    /// <summary>Volby souborů exportu DXF/SVG: orientace plechu a režim souborů;
    /// pro <paramref name="cypCut"/> místo nich volby výkresu .lxds.</summary>
    internal FrameworkElement ExportFilesSection(bool cypCut)
    {
        // Returns a different set of options for CypCut than for plain DXF and SVG.
        var content = new StackPanel();
        // The CypCut branch returns early with only the .lxds options. Orientation and file mode
        // are left out because, per the note, CypCut output is always written with the sheet in
        // portrait.
        if (cypCut)
        {
            content.Children.Add(Ui.Check(L.T("Také výkres CypCut (.lxds) s technologií"), nameof(MainViewModel.ExportLxds),
                L.T("Soubor .lxds se otevře v CypCutu (Soubor → Otevřít) i s nájezdy, kompenzací, můstky a chladicími body. Nájezdy se umístí tak, aby nezasáhly sousední díl.")));
            content.Children.Add(Ui.Check(L.T("Všechny plechy v jednom souboru jako nesting CypCutu"), nameof(MainViewModel.LxdsAsNest),
                L.T("Jeden soubor .lxds jako po nestingu v CypCutu: každý plech je výsledek nestingu, shodné plechy jednou s počtem, díly s počty kusů. Vypnuto = soubor pro každý plech.")));
            content.Children.Add(Note(L.T("DXF i .lxds se zapíšou s plechem na výšku jako v CypCutu.")));
            return content;
        }
        var fileGrid = Ui.FormGrid(150);
        // SelectedIndex binds two-way to SheetOrientationIndex, so the order of
        // SheetOrientationChoices must match the index values the view model understands.
        var sheetOrientation = new ComboBox { ItemsSource = MainViewModel.SheetOrientationChoices, MinWidth = 220, Margin = new Thickness(0, 2, 0, 2),
            ToolTip = L.T("Plech se ve výkresu otočí o 90°, aby ležel jako na stroji – v CypCutu se pak nemusí otáčet") };
        sheetOrientation.SetBinding(Selector.SelectedIndexProperty,
            new Binding(nameof(MainViewModel.SheetOrientationIndex)) { Mode = System.Windows.Data.BindingMode.TwoWay });
        Ui.AddRow(fileGrid, L.T("Orientace plechu:"), sheetOrientation);
        content.Children.Add(fileGrid);
        // These two radios use the group "exportMode" and the same two properties as
        // LightBurnFilesSection, so the per-sheet versus all-in-one choice is shared between
        // DXF/SVG and LightBurn.
        content.Children.Add(Radio(L.T("Každý plech do samostatného souboru (název_01.dxf, …)"), nameof(MainViewModel.ExportOneFilePerSheet), "exportMode"));
        content.Children.Add(Radio(L.T("Všechny vybrané plechy do jednoho souboru vedle sebe"), nameof(MainViewModel.ExportAllInOne), "exportMode"));
        return content;
    }

    /// <summary>Volby souborů exportu LightBurn (.lbrn2).</summary>
    internal FrameworkElement LightBurnFilesSection()
    {
        // Only the file mode is offered here; there is no orientation combo as in the DXF branch.
        var content = new StackPanel();
        content.Children.Add(Radio(L.T("Každý plech do samostatného souboru (název_01.lbrn2, …)"), nameof(MainViewModel.ExportOneFilePerSheet), "exportMode"));
        content.Children.Add(Radio(L.T("Všechny vybrané plechy do jednoho souboru vedle sebe"), nameof(MainViewModel.ExportAllInOne), "exportMode"));
        // The note states that layer colours come from the received drawing and that power and
        // speed are left to LightBurn.
        content.Children.Add(Note(L.T("Řez a gravírování ve stejných vrstvách (barvách) jako v přijatém výkresu, obrys plechu na pomocné vrstvě T1 (nepálí se). Výkon a rychlost vrstev nastavte v LightBurnu.")));
        return content;
    }

    /// <summary>Volby gravírování popisů kusů.</summary>
    internal FrameworkElement LightBurnEngravingSection()
    {
        // The master checkbox is added outside labelGrid, so it stays usable while the grid below
        // is disabled.
        var engrave = new StackPanel();
        engrave.Children.Add(Ui.Check(L.T("Gravírovat popis každého kusu"), nameof(MainViewModel.EngraveLabels),
            L.T("Jednotahovým písmem do materiálu dílu (vlastní vrstva)")));
        var labelGrid = Ui.FormGrid(170);
        // Index-bound like the orientation combo, so EngraveLabelChoices must stay in step with
        // EngraveLabelContentIndex.
        var labelContent = new ComboBox { ItemsSource = MainViewModel.EngraveLabelChoices, MinWidth = 180, Margin = new Thickness(0, 2, 0, 2) };
        labelContent.SetBinding(Selector.SelectedIndexProperty,
            new Binding(nameof(MainViewModel.EngraveLabelContentIndex)) { Mode = System.Windows.Data.BindingMode.TwoWay });
        Ui.AddRow(labelGrid, L.T("Text popisu:"), labelContent);
        // The height is bound as text. Per the tooltip it is a maximum, since lettering shrinks on
        // small parts so it fits the material.
        Ui.AddRow(labelGrid, L.T("Max. výška písma:"), WithUnit(Ui.Spin(nameof(MainViewModel.EngraveLabelHeightText), 0.5, 0.5, 200, boxWidth: 72, tooltip: L.T("U malých dílů se písmo zmenší, aby se vešlo do materiálu"))));
        // Disables the label text combo and the height spinner together while EngraveLabels is
        // false, without hiding them.
        Ui.Bind(labelGrid, UIElement.IsEnabledProperty, nameof(MainViewModel.EngraveLabels));
        engrave.Children.Add(labelGrid);
        engrave.Children.Add(Note(L.T("Nápisy, loga a QR kódy dílů se gravírují vždy – každý ve své vrstvě z přijatého výkresu.")));
        return engrave;
    }

    /// <summary>Volby obsahu DXF/SVG (popisky, obrys plechu, okraj);
    /// <paramref name="svg"/> mění text poznámky (SVG vrstvy místo DXF verze).</summary>
    internal FrameworkElement DxfContentSection(bool svg = false)
    {
        // The same three layer checkboxes serve DXF and SVG alike; only the closing note depends
        // on the svg flag.
        var content = new StackPanel();
        content.Children.Add(Ui.Check(L.T("Popisky dílů (vrstva LABELS)"), nameof(MainViewModel.ExportLabels)));
        content.Children.Add(Ui.Check(L.T("Obrys plechu (vrstva SHEET)"), nameof(MainViewModel.ExportSheetBoundary)));
        content.Children.Add(Ui.Check(L.T("Okraj plechu (vrstva MARGIN)"), nameof(MainViewModel.ExportMargin)));
        // The SVG note describes millimetre units and Inkscape layers, each with its own stroke
        // colour, while the DXF note refers to the DXF version setting.
        content.Children.Add(Note(svg
            ? L.T("SVG v milimetrech: díly vrstva PARTS, otvory HOLES (vrstvy Inkscapu, každá vrstva vlastní barvou čáry – LightBurn je pozná podle barvy). Oblouky a kružnice zůstávají oblouky.")
            : L.T("Díly: vrstva PARTS, otvory: HOLES. Oblouky a kružnice zůstávají oblouky. Verzi DXF lze změnit v Nastavení → Export.")));
        return content;
    }

    /// <summary>Čára oddělení zbytku plechu + řez kostry.</summary>
    internal FrameworkElement RemnantSkeletonSection()
    {
        // Groups the remnant separation line and the skeleton cut row so a format dialog can place
        // both as one section.
        var content = new StackPanel();
        content.Children.Add(Ui.Check(L.T("Čára oddělení zbytku plechu"), nameof(MainViewModel.ExportRemnantLine),
            L.T("Řez, kterým se nevyužitý zbytek plechu odřízne")));
        // The skeleton row's explanatory text says the cut lines go on their own SKELETON_CUT
        // layer, which should be cut last.
        content.Children.Add(SkeletonRow(L.T("Čáry napříč plechem středem mezer mezi díly – po vypálení se kostra rozpadne na kusy a snadno se vyjme a odnese. Vlastní vrstva SKELETON_CUT (i pro CypCut) – v CAM ji nastavte jako poslední řez.")));
        return content;
    }
}
