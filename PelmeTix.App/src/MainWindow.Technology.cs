/*
 * Builds, in code, the WPF panels for the cutting-technology and export settings of the main
 * window. These cover skeleton cuts, engraving, the LXDS technology panel with its
 * thickness-preset bar and live preview, LXDS machine and layer choices, G-code program format,
 * the per-mode technology table and G-code path options. Every control binds by property-name path
 * to MainViewModel properties through the DataContext it inherits, except the table fields, which
 * bind to their own row object. Each method returns a new element tree for the caller to place,
 * and many controls have IsEnabled bound to a bool view-model flag, so they grey out without any
 * event code.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using Size = System.Windows.Size;
using Cursors = System.Windows.Input.Cursors;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using PelmeTix.Editor;
using PelmeTix.Infrastructure;

namespace PelmeTix.App;

public sealed partial class MainWindow : Window, IUiServices
{
    // Řádek řezů kostry: zapnutí, způsob a směr řezů
    internal static FrameworkElement SkeletonRow(string tooltip)
    {
        // A horizontal row: the on/off checkbox first, then the cut-method combo, then the
        // cut-direction combo.
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(Ui.Check(L.T("Řezy kostry"), nameof(MainViewModel.ExportSkeletonCuts), tooltip));
        var cut = new ComboBox { ItemsSource = MainViewModel.SkeletonCutChoices, MinWidth = 170, Margin = new Thickness(8, 2, 0, 2) };
        // The view model keeps the choice as an index into SkeletonCutChoices, so the order of
        // that array decides what each stored index means.
        cut.SetBinding(Selector.SelectedIndexProperty, new Binding(nameof(MainViewModel.SkeletonCutIndex)));
        // Both combos bind IsEnabled to the same ExportSkeletonCuts property that the checkbox
        // toggles, so unchecking it disables them at once.
        Ui.Bind(cut, IsEnabledProperty, nameof(MainViewModel.ExportSkeletonCuts));
        panel.Children.Add(cut);
        var dir = new ComboBox { ItemsSource = MainViewModel.SkeletonCutDirectionChoices, MinWidth = 150, Margin = new Thickness(8, 2, 0, 2),
            ToolTip = L.T("Směr řezů kostry: napříč plechem (dělí využitou délku), po délce (dělí šířku plechu, jen po využitou délku), nebo obojí – kostra se rozpadne na menší kusy") };
        dir.SetBinding(Selector.SelectedIndexProperty, new Binding(nameof(MainViewModel.SkeletonCutDirectionIndex)));
        Ui.Bind(dir, IsEnabledProperty, nameof(MainViewModel.ExportSkeletonCuts));
        panel.Children.Add(dir);
        return panel;
    }

    // Sekce gravírování popisu dílů
    internal FrameworkElement EngravingOptions(bool cypCut, bool svg = false)
    {
        // The remnant-engraving and label-engraving checkboxes always appear; svg hides only the
        // part-marking checkbox, and cypCut only adds the layer-mapping note.
        var panel = new StackPanel();
        panel.Children.Add(Ui.Check(L.T("Gravírovat na zbytek rozměr a materiál (pro sklad)"), nameof(MainViewModel.EngraveRemnant),
            L.T("Na zbytek plechu se do vrstvy ENGRAVING napíše např. „ZBYTEK 1250 x 1500 TL 6 S235“ – ve skladu je hned vidět, co to je")));
        if (!svg)
        {
            panel.Children.Add(Ui.Check(L.T("Gravírování dílů (nápisy, loga, texty) → samostatná vrstva"), nameof(MainViewModel.ExportMarking),
                L.T("Nápisy a výplně z SVG / LightBurnu a texty a čáry z hladin GRAV/POPIS/TEXT/MARK… se neřežou, ale gravírují (export do LightBurnu je zapíše vždy)")));
        }
        panel.Children.Add(Ui.Check(L.T("Gravírovat popis každého kusu"), nameof(MainViewModel.EngraveLabels), L.T("Jednotahovým písmem do materiálu dílu (vrstva ENGRAVING)")));
        // Every form grid in this class is created with the same 170 passed in, so the labels of
        // the different sections line up.
        var grid = Ui.FormGrid(170);
        var contentChoice = new ComboBox { ItemsSource = MainViewModel.EngraveLabelChoices, MinWidth = 180, Margin = new Thickness(0, 2, 0, 2) };
        contentChoice.SetBinding(Selector.SelectedIndexProperty, new Binding(nameof(MainViewModel.EngraveLabelContentIndex)));
        Ui.AddRow(grid, L.T("Text popisu:"), contentChoice);
        // The arguments follow the order of Field in GCodeTechTable: step 0.5, range 0.5 to 200,
        // width 72, then the tooltip; WithUnit wraps the spin before it goes into the row.
        Ui.AddRow(grid, L.T("Max. výška písma:"), WithUnit(Ui.Spin(nameof(MainViewModel.EngraveLabelHeightText), 0.5, 0.5, 200.0, 72,
            L.T("U malých dílů se písmo zmenší, aby se vešlo do materiálu"))));
        // IsEnabled is bound on the whole grid, so the content combo and the height spin are
        // disabled together while EngraveLabels is false.
        Ui.Bind(grid, IsEnabledProperty, nameof(MainViewModel.EngraveLabels));
        panel.Children.Add(grid);
        if (cypCut)
        {
            panel.Children.Add(Note(L.T("CypCut: při importu DXF přiřaďte vrstvu CUTTING řezání a ENGRAVING vrstvě s gravírovací technologií "
                + "(např. vrstva 15 – zpracuje se první).")));
        }
        return panel;
    }

    // Nabídka vrstev CypCutu v LXDS se šablonou položky z Ui.LayerChoiceTemplate
    private static ComboBox LayerChoice(string path, string tooltip)
    {
        // A combo over LxdsLayerChoices whose items are drawn by the shared layer template; only
        // the selected index is written back through the given path.
        var combo = new ComboBox
        {
            ItemsSource = MainViewModel.LxdsLayerChoices,
            ItemTemplate = Ui.LayerChoiceTemplate(),
            MinWidth = 220,
            Margin = new Thickness(0, 2, 0, 2),
            ToolTip = tooltip
        };
        combo.SetBinding(Selector.SelectedIndexProperty, new Binding(path));
        return combo;
    }

    /// <summary>
    /// An index-bound combo shared by the sections below; callers such as CompensationRow change
    /// MinWidth and Margin after it returns.
    /// </summary>
    private static ComboBox Choice(string[] items, string path, string tooltip)
    {
        var combo = new ComboBox { ItemsSource = items, MinWidth = 220, Margin = new Thickness(0, 2, 0, 2), ToolTip = tooltip };
        combo.SetBinding(Selector.SelectedIndexProperty, new Binding(path));
        return combo;
    }

    // Horní lišta předvolby (výběr tloušťky + uložit) a ve stejném panelu technologie LXDS pro vybranou předvolbu
    internal FrameworkElement LxdsTechnologyPanel()
    {
        var panel = new StackPanel();
        // The save button is docked right and added before the combo, because DockPanel leaves the
        // remaining space to the last child.
        var presetBar = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
        presetBar.Children.Add(new TextBlock
        {
            Text = L.T("Předvolba (tloušťka):"), Width = 170, VerticalAlignment = VerticalAlignment.Center,
            FontWeight = System.Windows.FontWeights.SemiBold
        });
        var saveButton = Ui.Button(L.T("💾 Uložit do předvolby"), _vm.SaveExportPresetCommand,
            L.T("Zapamatuje hodnoty níže pro tuto tloušťku – příště se nastaví samy"));
        DockPanel.SetDock(saveButton, Dock.Right);
        presetBar.Children.Add(saveButton);
        var presetCombo = new ComboBox
        {
            MinWidth = 120,
            Margin = new Thickness(0, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = L.T("Hodnoty technologie podle tloušťky plechu – předvolby upravíte v Nastavení → Technologie")
        };
        // ItemsSource is bound rather than assigned, so changes to the preset list in the view
        // model reach the combo. SelectedItem binds to the ExportPreset object itself, not to an
        // index.
        presetCombo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(MainViewModel.ThicknessPresets)));
        presetCombo.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(MainViewModel.ExportPreset)));
        presetBar.Children.Add(presetCombo);
        panel.Children.Add(presetBar);
        // Text bound to ExportPresetText, muted and wrapped, with space below before the form
        // grid.
        var presetText = Theme.Muted(Ui.BoundText(nameof(MainViewModel.ExportPresetText)));
        presetText.TextWrapping = TextWrapping.Wrap;
        presetText.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(presetText);
        var grid = Ui.FormGrid(170);
        // Step 0.5, range 0 to 50; per the tooltip, 0 turns lead-ins off.
        Ui.AddRow(grid, L.T("Délka nájezdu:"), WithUnit(Ui.Spin(nameof(MainViewModel.LeadLengthText), 0.5, 0.0, 50.0, 72,
            L.T("0 = bez nájezdů. Nájezd kolmo k obrysu – vnější obrys zvenku, otvor zevnitř"))));
        Ui.AddRow(grid, L.T("Odstup nájezdu od dílů:"), WithUnit(Ui.Spin(nameof(MainViewModel.LeadClearanceText), 0.1, 0.0, 20.0, 72,
            L.T("Kde by nájezd byl blíž sousednímu dílu, zkusí se jiné místo obrysu, případně kratší nájezd"))));
        // Each compensation row pairs a width spin with a combo that chooses the side of the
        // offset; outer contours and holes use separate properties.
        Ui.AddRow(grid, L.T("Kompenzace obrysu:"), CompensationRow(nameof(MainViewModel.CompensationText),
            MainViewModel.CompensationOuterChoices, nameof(MainViewModel.CompensationOuterIndex),
            L.T("Šířka kompenzace vnějšího obrysu (např. 0,25); 0 = bez kompenzace. Šipky + / − po 0,01 mm"),
            L.T("Na kterou stranu vnějšího obrysu dílu se dráha paprsku posune")));
        Ui.AddRow(grid, L.T("Kompenzace otvorů:"), CompensationRow(nameof(MainViewModel.CompensationHolesText),
            MainViewModel.CompensationHolesChoices, nameof(MainViewModel.CompensationHolesIndex),
            L.T("Šířka kompenzace otvorů (např. 0,2); 0 = bez kompenzace"),
            L.T("Na kterou stranu otvoru se dráha paprsku posune (platí i pro otvory dílů vložených do otvorů jiných dílů)")));
        var microMode = new ComboBox { ItemsSource = MainViewModel.MicroJointModeChoices, MinWidth = 180, Margin = new Thickness(0, 2, 0, 2) };
        microMode.SetBinding(Selector.SelectedIndexProperty, new Binding(nameof(MainViewModel.MicroJointModeIndex)));
        Ui.AddRow(grid, L.T("Můstky:"), microMode);
        // The count spin is enabled by MicroJointByCount and the interval spin by
        // MicroJointByLength, so each can be switched on or off by its own flag.
        var microCount = Ui.Spin(nameof(MainViewModel.MicroJointCountText), 1, 0, 20, 72,
            L.T("Počet můstků na vnějším obrysu dílu (0 = bez můstků) – uprostřed nejdelších hran, mimo nájezd"));
        Ui.Bind(microCount, IsEnabledProperty, nameof(MainViewModel.MicroJointByCount));
        Ui.AddRow(grid, L.T("Počet na díl:"), microCount);
        // Step 10, range 10 to 10000 mm of outer-contour perimeter per joint.
        var microInterval = WithUnit(Ui.Spin(nameof(MainViewModel.MicroJointIntervalText), 10, 10, 10000, 72,
            L.T("Jeden můstek každých tolik mm obvodu vnějšího obrysu (rovnoměrně, mimo rohy)")));
        Ui.Bind(microInterval, IsEnabledProperty, nameof(MainViewModel.MicroJointByLength));
        Ui.AddRow(grid, L.T("Rozestup můstků:"), microInterval);
        Ui.AddRow(grid, L.T("Délka můstku:"), WithUnit(Ui.Spin(nameof(MainViewModel.MicroJointSizeText), 0.1, 0.1, 50, 72, null)));
        // An empty label places the checkbox in the value column, aligned with the inputs above
        // it.
        Ui.AddRow(grid, "", Ui.Check(L.T("Můstek těsně před koncem řezu"), nameof(MainViewModel.EndMicroJoint),
            L.T("Řez vnějšího obrysu skončí kousek před místem nájezdu – díl zůstane držet v kostře a řez je kratší (šetří čas)")));
        var cooling = new StackPanel { Orientation = Orientation.Horizontal };
        cooling.Children.Add(Ui.Check(L.T("v rozích ostřejších než"), nameof(MainViewModel.CoolingPoints),
            L.T("Chladicí bod (krátká prodleva) v ostrých rozích obrysu – roh se nepřepálí")));
        // Angle range 10 to 179 degrees in steps of 5; the spin is enabled only while the
        // CoolingPoints checkbox beside it is on.
        var coolingAngle = Ui.Spin(nameof(MainViewModel.CoolingAngleText), 5, 10, 179, 56, null);
        coolingAngle.Margin = new Thickness(6, 0, 0, 0);
        Ui.Bind(coolingAngle, IsEnabledProperty, nameof(MainViewModel.CoolingPoints));
        cooling.Children.Add(coolingAngle);
        cooling.Children.Add(new TextBlock { Text = "°", Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        Ui.AddRow(grid, L.T("Chladicí body:"), cooling);
        panel.Children.Add(grid);
        // Live preview of the current technology settings, placed under the form grid.
        var preview = new TechnologyPreview { Height = 300, Margin = new Thickness(0, 10, 0, 0) };
        // One handler instance is kept so that Unloaded removes the same delegate that Loaded
        // added; a new lambda there would not match and would leave the view model holding the
        // preview.
        var onChanged = new PropertyChangedEventHandler((_, _) => preview.Refresh());
        // Refresh on load picks up changes made while the preview was detached; after that, every
        // view-model property change triggers a full Refresh, whichever property changed.
        preview.Loaded += (_, _) =>
        {
            preview.Refresh();
            _vm.PropertyChanged += onChanged;
        };
        // Unsubscribes when the preview leaves the visual tree, which ends updates until the next
        // Loaded.
        preview.Unloaded += (_, _) => _vm.PropertyChanged -= onChanged;
        panel.Children.Add(preview);
        return panel;
    }

    // Radek kompenzace: rozmer + co kompenzuji (vnejsi obrys / otvory) + na kterou stranu
    private FrameworkElement CompensationRow(string sizePath, string[] sides, string sidePath, string sizeTip, string sideTip)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // Width spin with step 0.01, range 0 to 5 and width 58; Choice creates the combo at 220
        // wide, and it is narrowed to 140 here to fit the row.
        row.Children.Add(WithUnit(Ui.Spin(sizePath, 0.01, 0, 5, 58, sizeTip)));
        var combo = Choice(sides, sidePath, sideTip);
        combo.MinWidth = 140;
        combo.Margin = new Thickness(8, 2, 0, 2);
        row.Children.Add(combo);
        return row;
    }

    // Sekce LXDS – rizeni stroje: smer a poradi rezu, zacatek najezdu, vyber vrstev CypCutu
    internal FrameworkElement LxdsMachineSection()
    {
        // Each row writes only an index into the view model: cut direction, cut order, lead-in
        // placement and three CypCut layers.
        var grid = Ui.FormGrid(170);
        Ui.AddRow(grid, L.T("Směr řezu:"), Choice(MainViewModel.CutDirectionChoices, nameof(MainViewModel.CutDirectionIndex),
            L.T("Směr, kterým stroj obrys objede – většina strojů řeže vnější obrys po směru hodinových ručiček a otvory proti")));
        Ui.AddRow(grid, L.T("Pořadí řezání dílů:"), Choice(MainViewModel.CutOrderChoices, nameof(MainViewModel.CutOrderIndex),
            L.T("V jakém pořadí stroj díly vyřezává: jak jsou naskládané, od spodního okraje plechu, shora, zleva, zprava, " +
                "od středu ven, nebo od okrajů ke středu. Díly uvnitř otvorů jiných dílů se řežou vždy napřed.")));
        Ui.AddRow(grid, L.T("Začátek nájezdu:"), Choice(MainViewModel.LeadPlacementChoices, nameof(MainViewModel.LeadPlacementIndex),
            L.T("Kde na obrysu nájezd začíná: automaticky (nejdelší úsek), přednostně na rovném úseku (ploše), nebo na oblouku (rádiusu). " +
                "Místa zvolená ručně myší mají vždy přednost. Nájezd se vždy vyhne sousedním dílům.")));
        // The outer-contour, hole and remnant/skeleton layer combos are independent, so any two of
        // them may name the same layer.
        Ui.AddRow(grid, L.T("Vrstva obrysů:"), LayerChoice(nameof(MainViewModel.LxdsOuterLayerIndex),
            L.T("Vrstva (barva) CypCutu s parametry řezu pro vnější obrysy dílů")));
        Ui.AddRow(grid, L.T("Vrstva otvorů:"), LayerChoice(nameof(MainViewModel.LxdsHoleLayerIndex),
            L.T("Vrstva (barva) CypCutu pro otvory – např. jiná vrstva pro otvory s pomalejší rychlostí")));
        Ui.AddRow(grid, L.T("Vrstva zbytku a kostry:"), LayerChoice(nameof(MainViewModel.LxdsSkeletonLayerIndex),
            L.T("Ořez zbytku plechu a řezy kostry – Process Last = řežou se až po všech dílech")));
        return grid;
    }

    // Sekce G-kód – formát programu: předvolba (šablona) pro řídicí systém
    internal FrameworkElement GCodePostSection()
    {
        var panel = new StackPanel();
        var presetBar = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
        // The same docking pattern as the preset bar: the edit button docks right and the
        // program-format combo takes the rest of the row.
        var editButton = Ui.Button(L.T("✎ Upravit…"), _vm.EditGCodePostCommand,
            L.T("Šablony a formát programu (záhlaví, propal, vypnutí paprsku, prodleva, oblouky, čísla řádků) – uloží se jako vlastní profil"));
        DockPanel.SetDock(editButton, Dock.Right);
        presetBar.Children.Add(editButton);
        var postCombo = new ComboBox
        {
            MinWidth = 260,
            Margin = new Thickness(0, 2, 6, 2),
            ToolTip = L.T("Formát programu pro řízení stroje. Nevíte-li, začněte profilem ISO / Fanuc a porovnejte s programem, " +
                          "který stroj zná.")
        };
        // Profile names are bound as a list of strings, and the chosen name is stored as a string,
        // not an index.
        postCombo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(MainViewModel.GCodePostNames)));
        postCombo.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(MainViewModel.GCodePostName)));
        presetBar.Children.Add(postCombo);
        panel.Children.Add(presetBar);
        // Muted, wrapping description bound to GCodePostInfo for the selected profile.
        var info = Theme.Muted(Ui.BoundText(nameof(MainViewModel.GCodePostInfo)));
        info.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(info);
        panel.Children.Add(Note(L.T("První program vyzkoušejte v simulátoru (např. NCViewer, CAMotics) a na stroji nasucho bez paprsku.")));
        return panel;
    }

    // Tabulka technologií: jeden řádek na režim řezu, sloupce posuv/výkon/propal/číslo
    internal FrameworkElement GCodeTechTable()
    {
        var grid = new Grid();
        // Column 0 is fixed at 130 for the mode labels, and the four auto-width columns hold feed,
        // power, pierce time and technology number.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        for (var c = 0; c < 4; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // headers and tips are parallel arrays: header c sits in column c + 1, and Field reads
        // tips[col - 1], so both must keep this order.
        var headers = new[] { L.T("Posuv mm/min"), L.T("Výkon {S}"), L.T("Propal s"), L.T("Technologie") };
        var tips = new[]
        {
            L.T("Řezná rychlost {F}"),
            L.T("Hodnota pro {S} – podle stroje % výkonu, W, nebo 0–1000 u GRBL"),
            L.T("Doba propalu {PIERCE} (prodleva po zapálení)"),
            L.T("Číslo technologie / řezné tabulky řízení {TECH}, např. M{TECH} nebo T{TECH} v šabloně")
        };
        // Places an element at a given row and column and adds it to the grid; both loops below go
        // through it.
        void Cell(UIElement el, int row, int col)
        {
            Grid.SetRow(el, row);
            Grid.SetColumn(el, col);
            grid.Children.Add(el);
        }
        // Headers go in row 0, shifted one column right, because column 0 holds the row labels.
        for (var c = 0; c < headers.Length; c++)
        {
            Cell(new TextBlock { Text = headers[c], ToolTip = tips[c], FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new Thickness(4, 0, 4, 2), HorizontalAlignment = HorizontalAlignment.Center }, 0, c + 1);
        }
        // Data rows start at 1 below the header row.
        var rowIndex = 1;
        // The grid is built once from the rows present at call time; rows added to GCodeTechRows
        // later do not appear.
        foreach (var row in _vm.GCodeTechRows)
        {
            // The row definition is added before any cell is placed in that row.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Cell(new TextBlock { Text = row.Label, ToolTip = row.Tooltip, VerticalAlignment = VerticalAlignment.Center }, rowIndex, 0);
            // The local function captures the loop variables row and rowIndex; it is called inside the
            // same iteration, so each field lands in the row being built.
            FrameworkElement Field(string path, double step, double min, double max, int col, double width)
            {
                // The tooltip comes from the column, for example col 3 gives tips[2], the
                // pierce-time text.
                var spin = Ui.Spin(path, step, min, max, width, tips[col - 1]);
                // Setting DataContext overrides the inherited view model, so path resolves against
                // this GCodeTechRow.
                spin.DataContext = row;   // pole jednoho řádku
                Cell(spin, rowIndex, col);
                return spin;
            }
            // Ranges: feed step 100 from 1 to 200000, power step 10 up to 1000000, pierce step 0.1
            // up to 60 s, and technology number 0 to 99999.
            Field(nameof(GCodeTechRow.FeedText), 100, 1, 200000, 1, 70);         // posuv
            Field(nameof(GCodeTechRow.PowerText), 10, 0, 1000000, 2, 64);        // výkon
            Field(nameof(GCodeTechRow.PierceText), 0.1, 0, 60, 3, 52);           // propal
            Field(nameof(GCodeTechRow.NumberText), 1, 0, 99999, 4, 44);          // číslo technologie
            rowIndex++;
        }
        var panel = new StackPanel();
        panel.Children.Add(grid);
        // The table values are kept only through the thickness preset's save button, as the note
        // tells the user.
        panel.Children.Add(Note(L.T("Hodnoty se zapamatují v předvolbě tloušťky tlačítkem „Uložit do předvolby“.")));
        return panel;
    }

    // Sekce G-kód – dráha dílu a nájezdů (kompenzace, typ nájezdu, malý otvor, přejezd, výjezd, chladicí bod)
    internal FrameworkElement GCodePathSection()
    {
        // G-code path rows: compensation mode, lead-in shape, small-hole threshold, overcut,
        // lead-out, pierce after a joint and cooling dwell.
        var grid = Ui.FormGrid(170);
        Ui.AddRow(grid, L.T("Kompenzace:"), Choice(MainViewModel.GCodeCompensationChoices, nameof(MainViewModel.GCodeCompensationIndex),
            L.T("V programu: dráha se posune o kompenzaci z technologie (funguje na každém řízení). " +
                "Řízením: dráha po obrysu dílu, stroj ji posune podle své korekce (G41/G42 na nájezdu, G40 na výjezdu).")));
        Ui.AddRow(grid, L.T("Tvar nájezdu:"), Choice(MainViewModel.GCodeLeadTypeChoices, nameof(MainViewModel.GCodeLeadTypeIndex),
            L.T("Délku a odstup nájezdu nastavíte v technologii řezu")));
        // Diameter threshold with step 1 and range 0 to 1000; per the tooltip, 0 treats all holes
        // alike.
        Ui.AddRow(grid, L.T("Malý otvor pod průměr:"), WithUnit(Ui.Spin(nameof(MainViewModel.GCodeSmallHoleText), 1, 0, 1000, 72,
            L.T("Otvory menší než tento průměr dostanou technologii „Malý otvor“; 0 = nerozlišovat"))));
        Ui.AddRow(grid, "", Ui.Check(L.T("Malé kruhové otvory propálit ve středu"), nameof(MainViewModel.GCodeCenterPierce),
            L.T("Kruhový otvor, do kterého se nájezd nevejde, se propálí ve středu a do obrysu se najede po poloměru")));
        // Overcut and lead-out both allow 0 to 50, with 0 turning the feature off; they differ
        // only in step (0.1 against 0.5).
        Ui.AddRow(grid, L.T("Přejezd přes začátek:"), WithUnit(Ui.Spin(nameof(MainViewModel.GCodeOvercutText), 0.1, 0, 50, 72,
            L.T("Obrys se dořízne s přesahem přes místo nájezdu – díl se spolehlivě oddělí; 0 = bez přejezdu"))));
        Ui.AddRow(grid, L.T("Výjezd:"), WithUnit(Ui.Spin(nameof(MainViewModel.GCodeLeadOutText), 0.5, 0, 50, 72,
            L.T("Po dořezání obrysu ještě kus od obrysu (do odpadu); 0 = bez výjezdu"))));
        Ui.AddRow(grid, "", Ui.Check(L.T("Za můstkem znovu propal"), nameof(MainViewModel.GCodePierceAfterJoint),
            L.T("Vypnuto = za můstkem se paprsek jen zapne (letmo); zapnuto = nový propal (silný plech, plazma)")));
        var cooling = new StackPanel { Orientation = Orientation.Horizontal };
        // Dwell spin with range 0 to 60 s in steps of 0.1; the seconds sign is its own text block,
        // not a WithUnit wrapper.
        cooling.Children.Add(Ui.Spin(nameof(MainViewModel.GCodeCoolingSecondsText), 0.1, 0, 60, 60,
            L.T("Prodleva v chladicím bodu {T} – chladicí body zapnete v technologii řezu")));
        cooling.Children.Add(new TextBlock { Text = "s", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        Ui.AddRow(grid, L.T("Chladicí bod:"), cooling);
        return grid;
    }
}
