/*
 * Builds a modal WPF settings dialog entirely in code and turns its edits into new settings
 * records. The constructor creates every control and assembles the tabs. It then fills them from
 * the input through LoadPresets, LoadRates and Load, so the boxes and grids open with the caller's
 * values. Pressing OK runs Accept, which parses and range-checks each text box and grid row and
 * gathers every problem into one warning. Only when no problem remains does it set ResultSettings,
 * ResultNesting and DialogResult. New values are built as record `with` copies plus a copied
 * panel-layout dictionary, and the two grids edit observable collections of text rows that are
 * converted back on accept.
 */
namespace PelmeTix.App;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using PelmeTix.Dxf;
using PelmeTix.Editor;
using PelmeTix.Domain;

/// <summary>
/// Application settings dialog.  It edits copies of the
/// <see cref="AppSettings"/>/<see cref="NestingSettings"/> it was given; the
/// result is read back from <see cref="ResultSettings"/>/<see cref="ResultNesting"/>.
/// </summary>
public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// The settings passed in. Load reads the control values from it, and Accept starts its result
    /// from it with `with`, so properties this dialog does not edit carry over unchanged.
    /// </summary>
    readonly AppSettings _input;
    /// <summary>
    /// The nesting settings passed in. Load reads the direction, time limit and locked-placement
    /// flag from it, and Accept derives ResultNesting from it through HiddenOptions.Reset and
    /// NestingDirections.Apply.
    /// </summary>
    readonly NestingSettings _nestingInput;
    readonly Dictionary<string, Func<bool>> _validators = new();

    // Appearance
    readonly ComboBox _language;

    // Appearance - autosave
    readonly CheckBox _autosave;
    readonly TextBox _autosaveMinutes;

    // Appearance - application
    readonly CheckBox _confirmExit;
    readonly CheckBox _autoUpdates;

    // Units
    readonly ComboBox _units;
    /// <summary>
    /// Holds whole numbers only; the spinner and Accept both limit it to 0 to 6.
    /// </summary>
    readonly TextBox _decimals;

    // Nesting
    readonly ComboBox _gravity;
    readonly TextBox _timeLimit;
    readonly CheckBox _keepLocked;
    /// <summary>
    /// Load never sets this box, so it starts unchecked each time the dialog opens. When it is
    /// ticked at OK, Accept also copies the edited nesting settings into the application settings.
    /// </summary>
    readonly CheckBox _nestingAsDefault;

    // Nesting - defaults for new projects
    readonly TextBox _defaultSpacing, _defaultMargin;
    readonly TextBox _defaultSheetW, _defaultSheetH, _defaultThickness;
    readonly TextBox _defaultMaterial;

    // Geometry - import
    readonly CheckBox _snapOnDrop;
    readonly ComboBox _importUnits;
    readonly ComboBox _fallbackUnits;
    readonly TextBox _closeTol;
    readonly TextBox _includeLayers, _excludeLayers;

    // Geometry - new-part defaults
    readonly TextBox _defaultQty;
    readonly ComboBox _defaultRotation;
    readonly CheckBox _defaultMirror;
    readonly ComboBox _defaultPriority;

    // Processes - cut timing
    readonly TextBox _cutSpeed, _pierceTime;

    // Quote
    readonly TextBox _hourlyRate, _materialPrice, _markup, _smallPart;
    readonly TextBox _gratePitch, _grateThickness, _grateOffset, _grateBeamOffset, _grateBeamThickness;
    readonly CheckBox _grateAlong;
    readonly TextBox _currency;

    // Appearance
    readonly ComboBox _theme;
    readonly ComboBox _partFill;
    readonly CheckBox _grid;
    readonly TextBox _gridStep;
    readonly CheckBox _snapGrid;
    readonly TextBox _nudge;
    readonly CheckBox _labels, _dims, _margin;

    // Export
    readonly ComboBox _exportVersion, _exportUnits, _exportUsing;
    readonly ComboBox _exportOuterDir, _exportHolesDir;
    readonly CheckBox _exportSingleLayer;
    readonly TextBox _exportPartsLayer, _exportHolesLayer, _exportSheetLayer;
    readonly CheckBox _exportStatistics, _exportBlocks;

    // Steps - panel visibility per step
    readonly IReadOnlyList<StepPanels> _steps;
    /// <summary>
    /// One entry per optional panel on the Steps page, pairing the panel with its check box.
    /// BuildStepsTab fills it, and the show-all button and PanelLayoutFromSteps read it. It stays
    /// empty when no steps are passed, because that tab is then never built.
    /// </summary>
    readonly List<(StepPanel Panel, CheckBox Shown)> _panelBoxes = new();

    // Presets of technologies per plate thickness
    readonly ObservableCollection<PresetRow> _presetRows = new();
    /// <summary>
    /// Assigned by BuildPresetsTab, which is why it is nullable. AddCustom, the remove button and
    /// PresetsFromRows all check it before use.
    /// </summary>
    DataGrid? _presetGrid;
    /// <summary>
    /// Fixed 300 by 300 drawing placed inside a 330-wide framed panel on the right of the presets
    /// tab; UpdatePreview sets its preset.
    /// </summary>
    readonly TechnologyPreview _presetPreview = new() { Width = 300, Height = 300 };
    /// <summary>
    /// Caption above the preview; UpdatePreview rewrites it with the thickness text of the row
    /// being shown.
    /// </summary>
    readonly TextBlock _previewTitle = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        FontSize = 11,
        Margin = new Thickness(0, 0, 0, 6),
    };

    // Cut prices per material and plate thickness
    readonly ObservableCollection<RateRow> _rateRows = new();
    /// <summary>
    /// Assigned by BuildRatesTab; the add and remove buttons and RatesFromRows reach the grid
    /// through it.
    /// </summary>
    DataGrid? _rateGrid;

    /// <summary>
    /// Set only by Accept after validation passes. Until then they hold null despite the
    /// non-nullable type, so read them only after the dialog returned true.
    /// </summary>
    public AppSettings ResultSettings { get; private set; } = null!;
    public NestingSettings ResultNesting { get; private set; } = null!;

    /// <summary>
    /// Builds the tabs over copies of <paramref name="settings"/> and <paramref name="nesting"/>;
    /// <paramref name="steps"/> lists the panels of each step for the Steps page.
    /// </summary>
    public SettingsWindow(AppSettings settings, NestingSettings nesting, IReadOnlyList<StepPanels> steps)
    {
        // The inputs are stored before any tab is built, because BuildStepsTab reads _steps and
        // BuildPresetsTab reads _input.
        _input = settings;
        _nestingInput = nesting;
        _steps = steps;

        Title = L.T("Nastavení");
        // Keeps the window inside the work area minus a 40-pixel border. For example, a work area
        // 1024 pixels wide gives a width of 984 instead of 1100.
        Width = Math.Min(1100, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(760, SystemParameters.WorkArea.Height - 40);
        Ui.DialogLook(this);

        // The combo lists names in L.Languages order. Load and Accept translate between that
        // position and a language code, so the list order is the only link.
        _language = Combo(L.Languages.Select(l => l.Name).ToArray());
        _autosave = Check(L.T("Průběžně zálohovat rozpracovaný projekt"));
        _autosaveMinutes = Box();
        _confirmExit = Check(L.T("Před ukončením programu se zeptat"));
        _autoUpdates = Check(L.T("Automaticky hledat aktualizace"));
        _units = Combo(L.T("palce (in)"), L.T("milimetry (mm)"));
        _decimals = Box();

        // Item order comes from NestingDirections.Choices; NestingDirections.IndexOf and Apply
        // convert between that index and the nesting settings.
        _gravity = Combo(NestingDirections.Choices.ToArray());
        _timeLimit = Box();
        _keepLocked = Check(L.T("Zamčené díly při nestingu ponechat na místě"));
        _nestingAsDefault = Check(L.T("Uložit nastavení nestingu jako výchozí pro nové projekty"));
        _defaultSpacing = Box(); _defaultMargin = Box();
        _defaultSheetW = Box(); _defaultSheetH = Box(); _defaultThickness = Box();
        _defaultMaterial = Box(220);

        _snapOnDrop = Check(L.T("Po přetažení přichytit díl na nejbližší volné místo"));
        // Item 0 is automatic detection. Items 1 to 5 match the DrawingUnits cases in the switches
        // in Load and Accept, so reordering or adding items requires changing both switches.
        _importUnits = Combo(L.T("automaticky podle výkresu"), "mm", "cm", "m", L.T("palce"), L.T("stopy"));
        // This list has no automatic item, so index 0 is millimetres and every unit sits one
        // position lower than in the import list.
        _fallbackUnits = Combo("mm", "cm", "m", L.T("palce"), L.T("stopy"));
        _closeTol = Box();
        _includeLayers = Box(300); _excludeLayers = Box(300);
        _defaultQty = Box();
        // Only the rotation choices before PartOptions.CustomIndex are offered, so a custom
        // rotation cannot become the default. RotationIndexForStep and RotationStep map between
        // index and step.
        _defaultRotation = Combo(PartOptions.RotationChoices.Take(PartOptions.CustomIndex).ToArray());
        _defaultMirror = Check(L.T("Povolit zrcadlení"));
        _defaultPriority = Combo(PartOptions.PriorityChoices.ToArray());

        _cutSpeed = Box(); _pierceTime = Box();
        _hourlyRate = Box(); _materialPrice = Box(); _markup = Box(); _smallPart = Box();
        _gratePitch = Box(); _grateThickness = Box(); _grateOffset = Box();
        _grateBeamOffset = Box(); _grateBeamThickness = Box();
        _grateAlong = Check(L.T("Lamely roštu vedou podél delší strany plechu"));
        _currency = Box(90);

        // Index 1 is the light theme; Load and Accept treat every other index as dark.
        _theme = Combo(L.T("Tmavý"), L.T("Světlý"));
        // The item order must follow the PartFillStyle values, because Load casts the enum to the
        // index and Accept casts the clamped index back.
        _partFill = Combo(L.T("Plná výplň"), L.T("Světlá výplň"), L.T("Jen obrys"));
        _grid = Check(L.T("Zobrazit mřížku"));
        _gridStep = Box();
        _snapGrid = Check(L.T("Přichytávat k mřížce"));
        _nudge = Box();
        _labels = Check(L.T("Popisky dílů"));
        _dims = Check(L.T("Rozměry plechu"));
        _margin = Check(L.T("Okraj plechu"));

        // The items are the ExportVersions entries as text, so the combo index equals the array
        // index.
        _exportVersion = Combo(ExportVersions.Select(v => v.ToString()).ToArray());
        _exportUnits = Combo(L.T("mikrometry"), L.T("milimetry"));
        _exportUsing = Combo(L.T("křivky (polyline)"), L.T("úsečky a oblouky"));
        // The two direction lists are in opposite order. For outlines index 1 means clockwise, and
        // for holes index 0 does; Load and Accept follow that.
        _exportOuterDir = Combo(L.T("proti směru hodin"), L.T("po směru hodin"));
        _exportHolesDir = Combo(L.T("po směru hodin"), L.T("proti směru hodin"));
        _exportSingleLayer = Check(L.T("Obrysy i otvory v jedné vrstvě"));
        _exportPartsLayer = Box(); _exportHolesLayer = Box(); _exportSheetLayer = Box();
        _exportStatistics = Check(L.T("Přidat statistiku rozmístění"));
        _exportBlocks = Check(L.T("Díly jako bloky"));

        var tabs = new TabControl { Margin = new Thickness(8, 8, 8, 0) };
        // Each Form row pairs a label with a control, and an empty label makes the control span
        // the row. The step, minimum and maximum given to N repeat the ranges that Accept
        // validates, for example 1 to 240 minutes.
        tabs.Items.Add(Tab(L.T("Obecné"), Scroll(Form(
            (L.T("Jazyk:"), _language),
            ("", _autosave),
            (L.T("Interval zálohy [min]:"), N(_autosaveMinutes, 1, 1, 240)),
            ("", _confirmExit),
            ("", _autoUpdates),
            (L.T("Jednotky:"), _units),
            (L.T("Desetinná místa:"), N(_decimals, 1, 0, 6))))));
        tabs.Items.Add(Tab(L.T("Vzhled"), Scroll(Form(
            (L.T("Barevný motiv:"), _theme),
            (L.T("Výplň dílů:"), _partFill),
            ("", _grid),
            (L.T("Krok mřížky [mm]:"), N(_gridStep, 10, 0.1, 10_000)),
            ("", _snapGrid),
            (L.T("Krok posunu šipkou [mm]:"), N(_nudge, 1, 0.001, 1_000)),
            ("", _labels),
            ("", _dims),
            ("", _margin)))));
        tabs.Items.Add(Tab(L.T("Nesting"), BuildNestingTab()));
        tabs.Items.Add(Tab(L.T("Import a díly"), Scroll(Form(
            ("", _snapOnDrop),
            (L.T("Jednotky výkresů:"), _importUnits),
            (L.T("Bez jednotek ve výkresu:"), _fallbackUnits),
            (L.T("Uzavření mezer [mm]:"), N(_closeTol, 0.01, 0, 100)),
            (L.T("Jen vrstvy:"), _includeLayers),
            (L.T("Vynechat vrstvy:"), _excludeLayers),
            ("", Note(L.T("Názvy vrstev oddělené čárkou; prázdné = všechny vrstvy."))),
            ("", Note(L.T("Výchozí hodnoty nových dílů:"))),
            (L.T("Počet kusů:"), N(_defaultQty, 1, 1, 1_000_000)),
            (L.T("Otáčení:"), _defaultRotation),
            ("", _defaultMirror),
            (L.T("Priorita:"), _defaultPriority)))));
        tabs.Items.Add(Tab(L.T("Výroba"), Scroll(Form(
            (L.T("Řezná rychlost [mm/min]:"), N(_cutSpeed, 100, 10, 200_000)),
            (L.T("Čas propalu [s]:"), N(_pierceTime, 0.1, 0, 60)),
            (L.T("Cena za hodinu pálení:"), N(_hourlyRate, 100, 0, 1_000_000)),
            (L.T("Cena materiálu za kg:"), N(_materialPrice, 1, 0, 1_000_000)),
            (L.T("Přirážka v nabídce [%]:"), N(_markup, 5, 0, 1_000)),
            (L.T("Malý díl do [mm]:"), N(_smallPart, 5, 0, 1_000)),
            (L.T("Měna:"), _currency),
            ("", Note(L.T("Rošt stolu:"))),
            (L.T("Rozteč lamel [mm]:"), N(_gratePitch, 5, 2, 500)),
            (L.T("Tloušťka lamely [mm]:"), N(_grateThickness, 0.5, 0, 50)),
            (L.T("Poloha první lamely [mm]:"), N(_grateOffset, 5, 0, 500)),
            (L.T("Příčný nosník od okraje [mm]:"), N(_grateBeamOffset, 10, 0, 5_000)),
            (L.T("Tloušťka příčného nosníku [mm]:"), N(_grateBeamThickness, 1, 0, 100)),
            ("", _grateAlong)))));
        // These tabs are built before LoadPresets and LoadRates run. Their grids are bound to the
        // same observable collections, so rows added afterwards still appear.
        tabs.Items.Add(Tab(L.T("Technologie"), BuildPresetsTab()));
        tabs.Items.Add(Tab(L.T("Ceny a rychlosti"), BuildRatesTab()));
        tabs.Items.Add(Tab(L.T("Export DXF"), Scroll(Form(
            (L.T("Verze DXF:"), _exportVersion),
            (L.T("Jednotky:"), _exportUnits),
            (L.T("Obrysy zapsat jako:"), _exportUsing),
            (L.T("Směr vnějších obrysů:"), _exportOuterDir),
            (L.T("Směr otvorů:"), _exportHolesDir),
            ("", _exportSingleLayer),
            (L.T("Vrstva dílů:"), _exportPartsLayer),
            (L.T("Vrstva otvorů:"), _exportHolesLayer),
            (L.T("Vrstva plechu:"), _exportSheetLayer),
            ("", _exportStatistics),
            ("", _exportBlocks)))));
        // The Steps tab exists only when there is at least one step. Accept applies the step
        // layout under the same condition.
        if (_steps.Count > 0) tabs.Items.Add(Tab(L.T("Kroky"), BuildStepsTab()));

        // IsDefault makes Enter press OK, which runs Accept; the cancel button and its handling
        // come from Ui.OkCancel.
        var ok = Theme.Accented(new Button { Content = L.T("OK"), IsDefault = true, MinWidth = 100, Margin = new Thickness(4) });
        ok.Click += OnAcceptClick;
        var buttons = Ui.OkCancel(ok);
        // The buttons are added first and docked to the bottom. The tab control, added last, then
        // fills the remaining space because a DockPanel's last child fills by default.
        var root = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(tabs);
        Content = root;

        // Loading runs last, after every control and grid exists. LoadPresets and LoadRates fill
        // the grid collections, and Load sets the plain controls.
        LoadPresets();
        LoadRates();
        Load();
    }

    /// <summary>
    /// Lists each step's title followed by one check box per panel, each starting from the panel's
    /// current visibility. The boxes are only recorded in _panelBoxes; nothing is written back
    /// until Accept calls PanelLayoutFromSteps.
    /// </summary>
    UIElement BuildStepsTab()
    {
        var stack = new StackPanel { Margin = new Thickness(10) };

        stack.Children.Add(Note(L.T("Zaškrtnuté panely se na stránce kroku zobrazují. Pořadí panelů změníte tažením za záhlaví, výšku tažením za spodní okraj, stranu a výchozí rozložení pravým tlačítkem na záhlaví panelu.")));
        for (int s = 0; s < _steps.Count; ++s)
        {
            var step = _steps[s];
            // Steps are shown numbered from 1, while the loop index s starts at 0.
            stack.Children.Add(new TextBlock
            {
                Text = L.T("Krok {0}: {1}", s + 1, step.StepTitle),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 12, 0, 4),
            });
            var wrap = new WrapPanel { Margin = new Thickness(12, 0, 0, 0) };
            foreach (StepPanel panel in step.Panels)
            {
                var shown = new CheckBox
                {
                    Content = panel.Title,
                    IsChecked = panel.Visible,
                    Margin = new Thickness(0, 2, 18, 2),
                    MinWidth = 180,
                };
                _panelBoxes.Add((panel, shown));
                wrap.Children.Add(shown);
            }
            // A step without optional panels gets a note instead of an empty wrap panel.
            if (step.Panels.Count == 0)
                wrap.Children.Add(Note(L.T("Bez volitelných panelů.")));
            stack.Children.Add(wrap);
        }
        var show = new Button
        {
            Content = L.T("Zobrazit všechny panely"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 14, 0, 0),
            Padding = new Thickness(10, 3, 10, 3),
        };
        // Only ticks the boxes; the panels become visible only if the dialog is then accepted.
        show.Click += (_, _) =>
        {
            foreach ((_, CheckBox shown) in _panelBoxes) shown.IsChecked = true;
        };
        stack.Children.Add(show);
        return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Compiles the layout from the Steps page over the input copy, so a dialog that
    /// was cancelled never leaks into the settings the caller still holds.
    /// </summary>
    IReadOnlyDictionary<string, PanelLayoutState> PanelLayoutFromSteps()
    {
        // Starts from a copy of the stored layout, so entries for panels not listed here, and the
        // other fields of listed panels, are kept. A panel without a stored entry gets its default
        // order and false, false, 0 for the remaining fields.
        var result = new Dictionary<string, PanelLayoutState>(_input.PanelLayout);
        foreach ((StepPanel panel, CheckBox shown) in _panelBoxes)
        {
            PanelLayoutState state = result.TryGetValue(panel.Key, out PanelLayoutState current)
                ? current
                : new PanelLayoutState(panel.DefaultOrder, false, false, 0);
            // An unchecked box, or one whose IsChecked is null, marks the panel hidden; only
            // Hidden changes. If two panels share a key, the later box decides.
            result[panel.Key] = state with { Hidden = shown.IsChecked != true };
        }
        return result;
    }

    // ---------------------------------------------------------------- tabs --

    UIElement BuildNestingTab()
    {
        // The time-limit spinner allows -1 for automatic and 0 for unlimited, and its upper bound
        // of 604,800 seconds is seven days, the same range Accept checks.
        Grid grid = Form((L.T("Směr skládání:"), _gravity),
            (L.T("Časový limit [s]:"), N(_timeLimit, 10, -1, 604_800)),
            ("", Note(L.T("0 = neomezeně, −1 = automaticky"))),
            ("", _keepLocked),
            ("", _nestingAsDefault),
            ("", Note(L.T("Výchozí hodnoty pro nové projekty:"))),
            (L.T("Mezera mezi díly [mm]:"), N(_defaultSpacing, 0.5, 0, 1_000)),
            (L.T("Okraj plechu [mm]:"), N(_defaultMargin, 1, 0, 1_000)),
            (L.T("Plech šířka × výška [mm]:"), Pair(N(_defaultSheetW, 10, 1, 100_000), N(_defaultSheetH, 10, 1, 100_000))),
            (L.T("Tloušťka [mm]:"), N(_defaultThickness, 0.5, 0, 1_000)),
            (L.T("Materiál:"), _defaultMaterial))
            ;

        return new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    // ----------------------------------------------------------- load/save --

    void Load()
    {
        // Copies each stored value into its control and formats numbers with the current culture.
        // Every combo index written here has a mirror mapping in Accept, so changing one side
        // requires the same change on the other.
        AppSettings settings = _input; NestingSettings nesting = _nestingInput;
        CultureInfo culture = CultureInfo.CurrentCulture;
        // FindIndex returns -1 for a language code not in the list, and Math.Max turns that into
        // the first language.
        _language.SelectedIndex = Math.Max(0, L.Languages.ToList().FindIndex(l => l.Code == L.Normalize(settings.Language)));

        _autosave.IsChecked = settings.AutosaveEnabled;
        // Numbers are written in the current culture so the decimal separator matches what the
        // user sees; Accept reads them back through UnitFormatter.TryParseNumber.
        _autosaveMinutes.Text = settings.AutosaveMinutes.ToString(culture);

        _confirmExit.IsChecked = settings.ConfirmOnExit;
        _autoUpdates.IsChecked = settings.AutoUpdates;

        // Index 1 is millimetres; anything else shows as index 0, which Accept reads back as inches.
        _units.SelectedIndex = settings.Units == UnitSystem.Millimeters ? 1 : 0;
        _decimals.Text = settings.DecimalPlaces.ToString(culture);

        // NestingDirections.IndexOf works from the whole nesting settings, and Accept reverses it
        // with NestingDirections.Apply on the selected index.
        _gravity.SelectedIndex = NestingDirections.IndexOf(nesting);
        _timeLimit.Text = nesting.TimeLimitSeconds.ToString(culture);
        _keepLocked.IsChecked = nesting.KeepLockedPlacements;
        _defaultSpacing.Text = settings.DefaultSpacingMm.ToString(culture);
        _defaultMargin.Text = settings.DefaultMarginMm.ToString(culture);
        _defaultSheetW.Text = settings.DefaultSheetWidthMm.ToString(culture);
        _defaultSheetH.Text = settings.DefaultSheetHeightMm.ToString(culture);
        _defaultThickness.Text = settings.DefaultSheetThicknessMm.ToString(culture);
        // Material is free text; Accept only trims it.
        _defaultMaterial.Text = settings.DefaultMaterial;

        _snapOnDrop.IsChecked = settings.SnapToFreePositionOnDrop;
        // These indexes must follow the combo'settings item order; the same mapping in reverse is in
        // Accept. Any other value shows as the first item.
        _importUnits.SelectedIndex = settings.ImportUnits switch
        { DrawingUnits.Millimetres => 1, DrawingUnits.Centimeters => 2, DrawingUnits.Meters => 3,
          DrawingUnits.Inches => 4, DrawingUnits.Feet => 5, _ => 0 };
        _fallbackUnits.SelectedIndex = settings.FallbackUnits switch
        { DrawingUnits.Centimeters => 1, DrawingUnits.Meters => 2, DrawingUnits.Inches => 3, DrawingUnits.Feet => 4, _ => 0 };
        _closeTol.Text = settings.CloseToleranceMm.ToString(culture);
        // Layer filters are comma-separated names kept as typed; Accept only trims them.
        _includeLayers.Text = settings.IncludeLayers;
        _excludeLayers.Text = settings.ExcludeLayers;

        _defaultQty.Text = settings.DefaultQuantity.ToString(culture);
        // PartOptions converts the stored step and priority to combo positions, and Accept uses
        // RotationStep and PriorityValue for the way back.
        _defaultRotation.SelectedIndex = PartOptions.RotationIndexForStep(settings.DefaultRotationStepDegrees);
        _defaultMirror.IsChecked = settings.DefaultAllowMirror;
        _defaultPriority.SelectedIndex = PartOptions.PriorityIndex(settings.DefaultPartPriority);
        _cutSpeed.Text = settings.CutSpeedMmPerMin.ToString(culture);
        _pierceTime.Text = settings.PierceTimeSeconds.ToString(culture);
        _hourlyRate.Text = settings.HourlyRate.ToString(culture);
        _materialPrice.Text = settings.MaterialPricePerKg.ToString(culture);
        _markup.Text = settings.QuoteMarkupPercent.ToString(culture);
        _smallPart.Text = settings.SmallPartMm.ToString(culture);
        _gratePitch.Text = settings.GratePitchMm.ToString(culture);
        _grateThickness.Text = settings.GrateThicknessMm.ToString(culture);
        _grateOffset.Text = settings.GrateOffsetMm.ToString(culture);
        _grateBeamOffset.Text = settings.GrateBeamOffsetMm.ToString(culture);
        _grateBeamThickness.Text = settings.GrateBeamThicknessMm.ToString(culture);
        _grateAlong.IsChecked = settings.GrateAlongLength;
        _currency.Text = settings.Currency;

        _theme.SelectedIndex = settings.Theme == ColorTheme.Light ? 1 : 0;
        // Casts the enum straight to an index, which depends on the combo items following
        // PartFillStyle order.
        _partFill.SelectedIndex = (int)settings.PartFill;
        _grid.IsChecked = settings.ShowGrid;
        _gridStep.Text = settings.GridStepMm.ToString(culture);
        _snapGrid.IsChecked = settings.SnapToGrid;
        _nudge.Text = settings.NudgeStepMm.ToString(culture);
        _labels.IsChecked = settings.ShowLabels;
        _dims.IsChecked = settings.ShowDimensions;
        _margin.IsChecked = settings.ShowMargin;

        // A version missing from ExportVersions gives -1 and therefore shows the first entry, R14.
        _exportVersion.SelectedIndex = Math.Max(0, Array.IndexOf(ExportVersions, settings.ExportVersion));
        _exportUnits.SelectedIndex = settings.ExportUnits == DxfUnits.Millimeters ? 1 : 0;
        // A true value selects item 1, lines and arcs; otherwise the polyline item is shown.
        _exportUsing.SelectedIndex = settings.ExportLinesAndArcs != false ? 1 : 0;
        _exportOuterDir.SelectedIndex = settings.ExportOuterClockwise != false ? 1 : 0;
        // The holes list puts clockwise first, so a true flag selects index 0.
        _exportHolesDir.SelectedIndex = settings.ExportHolesClockwise ? 0 : 1;
        // The check box means "one layer", the inverse of the stored flag; Accept inverts it
        // back.
        _exportSingleLayer.IsChecked = !settings.ExportSeparateHolesLayer;
        // Blank layer names stay blank here; Accept replaces a blank name with PARTS, HOLES or
        // SHEET.
        _exportPartsLayer.Text = settings.ExportPartsLayer;
        _exportHolesLayer.Text = settings.ExportHolesLayer;
        _exportSheetLayer.Text = settings.ExportSheetLayer;
        _exportStatistics.IsChecked = settings.ExportStatistics;
        _exportBlocks.IsChecked = settings.ExportPartsAsBlocks;
    }

    // -------------------------------------------------------------- accept --

    void Accept()
    {
        // Errors are collected rather than thrown, so one warning can list every invalid field.
        // Every conversion runs even after a failure.
        var errors = new List<string>();
        // Accepts only values in min to max inclusive. On failure it records a message naming the
        // field and the range and returns min, a placeholder that is never saved because any error
        // stops Accept before the results are set.
        double D(TextBox tb, string name, double min, double max)
        {
            if (UnitFormatter.TryParseNumber(tb.Text, out double v) && v >= min && v <= max) return v;
            errors.Add(L.T("{0}: zadejte číslo v rozsahu {1}–{2}.", name, min.ToString(CultureInfo.CurrentCulture), max.ToString(CultureInfo.CurrentCulture)));
            return min;
        }
        // Integers go through D and then Math.Round, whose default rounds halves to even: 2.5
        // becomes 2, 3.5 becomes 4 and 2.6 becomes 3.
        int I(TextBox tb, string name, int min, int max) => (int)Math.Round(D(tb, name, min, max));

        // The result is built in several `with` steps, each making a new record from the previous
        // one; properties not named keep the input's values.
        AppSettings settings = _input with
        {
            Language = L.Languages[Math.Max(0, _language.SelectedIndex)].Code,

            AutosaveEnabled = _autosave.IsChecked == true,
            AutosaveMinutes = I(_autosaveMinutes, L.T("Interval zálohy"), 1, 240),

            ConfirmOnExit = _confirmExit.IsChecked == true,
            AutoUpdates = _autoUpdates.IsChecked == true,

            Units = _units.SelectedIndex == 1 ? UnitSystem.Millimeters : UnitSystem.Inches,
            DecimalPlaces = I(_decimals, L.T("Desetinná místa"), 0, 6),
            DefaultSpacingMm = D(_defaultSpacing, L.T("Výchozí mezera"), 0, 1_000),
            DefaultMarginMm = D(_defaultMargin, L.T("Výchozí okraj"), 0, 1_000),
            DefaultSheetWidthMm = D(_defaultSheetW, L.T("Šířka plechu"), 1, 100_000),
            DefaultSheetHeightMm = D(_defaultSheetH, L.T("Výška plechu"), 1, 100_000),
            DefaultSheetThicknessMm = D(_defaultThickness, L.T("Tloušťka"), 0, 1_000),
            DefaultMaterial = _defaultMaterial.Text.Trim(),

            SnapToFreePositionOnDrop = _snapOnDrop.IsChecked == true,
        };
        // These switches reverse the ones in Load. Any index outside 1 to 5, including -1 when
        // nothing is selected, means automatic for import units and millimetres for the fallback.
        settings = settings with
        {
            ImportUnits = _importUnits.SelectedIndex switch
            { 1 => DrawingUnits.Millimetres, 2 => DrawingUnits.Centimeters, 3 => DrawingUnits.Meters,
              4 => DrawingUnits.Inches, 5 => DrawingUnits.Feet, _ => DrawingUnits.Auto },
            FallbackUnits = _fallbackUnits.SelectedIndex switch
            { 1 => DrawingUnits.Centimeters, 2 => DrawingUnits.Meters, 3 => DrawingUnits.Inches,
              4 => DrawingUnits.Feet, _ => DrawingUnits.Millimetres },
        };
        // Math.Max and Math.Clamp turn a missing selection of -1 into the first item instead of an
        // out-of-range index. Blank export layer names fall back to PARTS, HOLES or SHEET.
        settings = settings with
        {
            CloseToleranceMm = D(_closeTol, L.T("Uzavření mezer"), 0, 100),
            IncludeLayers = _includeLayers.Text.Trim(),
            ExcludeLayers = _excludeLayers.Text.Trim(),

            DefaultQuantity = I(_defaultQty, L.T("Výchozí počet kusů"), 1, 1_000_000),
            DefaultRotationStepDegrees = PartOptions.RotationStep(Math.Max(0, _defaultRotation.SelectedIndex)),
            DefaultAllowMirror = _defaultMirror.IsChecked == true,
            DefaultPartPriority = PartOptions.PriorityValue(Math.Max(0, _defaultPriority.SelectedIndex)),
            CutSpeedMmPerMin = D(_cutSpeed, L.T("Řezná rychlost"), 10, 200_000),
            PierceTimeSeconds = D(_pierceTime, L.T("Čas propalu"), 0, 60),
            HourlyRate = D(_hourlyRate, L.T("Cena za hodinu"), 0, 1_000_000),
            MaterialPricePerKg = D(_materialPrice, L.T("Cena materiálu za kg"), 0, 1_000_000),
            QuoteMarkupPercent = D(_markup, L.T("Přirážka v nabídce"), 0, 1_000),
            SmallPartMm = D(_smallPart, L.T("Malý díl"), 0, 1_000),
            GratePitchMm = D(_gratePitch, L.T("Rozteč lamel"), 2, 500),
            GrateThicknessMm = D(_grateThickness, L.T("Tloušťka lamely"), 0, 50),
            GrateOffsetMm = D(_grateOffset, L.T("Poloha první lamely"), 0, 500),
            GrateBeamOffsetMm = D(_grateBeamOffset, L.T("Příčný nosník od okraje"), 0, 5_000),
            GrateBeamThicknessMm = D(_grateBeamThickness, L.T("Tloušťka příčného nosníku"), 0, 100),
            GrateAlongLength = _grateAlong.IsChecked == true,
            Currency = _currency.Text.Trim(),

            Theme = _theme.SelectedIndex == 1 ? ColorTheme.Light : ColorTheme.Dark,
            PartFill = (PartFillStyle)Math.Clamp(_partFill.SelectedIndex, 0, 2),
            ShowGrid = _grid.IsChecked == true,
            GridStepMm = D(_gridStep, L.T("Krok mřížky"), 0.1, 10_000),
            SnapToGrid = _snapGrid.IsChecked == true,
            NudgeStepMm = D(_nudge, L.T("Krok posunu"), 0.001, 1_000),
            ShowLabels = _labels.IsChecked == true,
            ShowDimensions = _dims.IsChecked == true,
            ShowMargin = _margin.IsChecked == true,

            ExportVersion = ExportVersions[Math.Clamp(_exportVersion.SelectedIndex, 0, ExportVersions.Length - 1)],
            ExportUnits = _exportUnits.SelectedIndex == 1 ? DxfUnits.Millimeters : DxfUnits.Microns,
            ExportLinesAndArcs = _exportUsing.SelectedIndex == 1,
            ExportOuterClockwise = _exportOuterDir.SelectedIndex == 1,
            ExportHolesClockwise = _exportHolesDir.SelectedIndex != 1,
            ExportSeparateHolesLayer = _exportSingleLayer.IsChecked != true,
            ExportPartsLayer = string.IsNullOrWhiteSpace(_exportPartsLayer.Text) ? "PARTS" : _exportPartsLayer.Text.Trim(),
            ExportHolesLayer = string.IsNullOrWhiteSpace(_exportHolesLayer.Text) ? "HOLES" : _exportHolesLayer.Text.Trim(),
            ExportSheetLayer = string.IsNullOrWhiteSpace(_exportSheetLayer.Text) ? "SHEET" : _exportSheetLayer.Text.Trim(),
            ExportStatistics = _exportStatistics.IsChecked == true,
            ExportPartsAsBlocks = _exportBlocks.IsChecked == true,
        };

        // The Steps page edits the stored layout; the visibility lives only in the
        // window until here so a cancelled dialog leaks nothing.
        if (_steps.Count > 0) settings = settings with { PanelLayout = PanelLayoutFromSteps() };

        // Both grid conversions add to the same error list, so grid problems appear in the same
        // warning as the form fields.
        settings = settings with
        {
            ThicknessPresets = PresetsFromRows(errors),
            CuttingRates = RatesFromRows(errors),
        };

        // Nesting settings are edited as a copy first; the project copy is only
        // touched when the dialog is accepted, so cancelling never leaks in.
        NestingSettings nesting = NestingDirections.Apply(HiddenOptions.Reset(_nestingInput),
                _gravity.SelectedIndex) with
        {
            TimeLimitSeconds = I(_timeLimit, L.T("Časový limit"), -1, 604_800),
            KeepLockedPlacements = _keepLocked.IsChecked == true,
        };

        // Any error shows the whole list and returns without setting the results or DialogResult,
        // so the dialog stays open with the user's edits intact.
        if (errors.Count > 0)
        {
            // Each message is on its own line, and the window is the owner, so the warning stays
            // in front of the dialog.
            MessageBox.Show(this, string.Join("\n", errors), L.T("Neplatné hodnoty"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // "As a default" also stores the edited nesting settings in the application settings.
        if (_nestingAsDefault.IsChecked == true)
            settings = settings with { Nesting = nesting };

        // The results are assigned only here. Setting DialogResult to true then closes the modal
        // dialog and makes ShowDialog return true.
        ResultSettings = HiddenOptions.Reset(settings);
        ResultNesting = nesting;
        DialogResult = true;
    }

    /// <summary>
    /// Runs all validation and saving from the OK button.
    /// </summary>
    void OnAcceptClick(object sender, RoutedEventArgs e) => Accept();

    // ------------------------------------------------------------- helpers --

    static TabItem Tab(string header, UIElement content) => new() { Header = header, Content = content };

    /// <summary>
    /// Wraps the box in a spinner from Ui.Spin with a fixed width of 96. The limits go only to the
    /// spinner; Accept repeats its own range checks on the text.
    /// </summary>
    static StackPanel N(TextBox box, double step, double min, double max) => Ui.Spin(box, step, min, max, 96);

    /// <summary>
    /// Default width 120; callers pass wider values for free text such as material names and layer
    /// lists.
    /// </summary>
    internal static TextBox Box(double width = 120) => new()
    {
        Width = width,
        HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(0, 2, 0, 2),
    };

    /// <summary>
    /// The strings become ItemsSource, so SelectedIndex matches the position of each string passed
    /// in.
    /// </summary>
    static ComboBox Combo(params string[] items) => new()
    {
        ItemsSource = items,
        MinWidth = 220,
        HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(0, 2, 0, 2),
    };

    static CheckBox Check(string text) => new() { Content = text, Margin = new Thickness(0, 4, 0, 4) };

    static ScrollViewer Scroll(UIElement content) => new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    static TextBlock Note(string text) => new()
    {
        Text = text,
        Opacity = 0.7,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 6, 0, 2),
    };

    /// <summary>Two controls side by side with an "×" between them.</summary>
    static StackPanel Pair(UIElement a, UIElement b)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(a);
        panel.Children.Add(new TextBlock { Text = " × ", VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(b);
        return panel;
    }

    /// <summary>
    /// Builds a grid with a 230-wide label column. Rows without a label span the whole width
    /// through Ui.AddFull, which places check boxes and notes; other rows go through Ui.AddRow.
    /// </summary>
    static Grid Form(params (string Label, UIElement Control)[] rows)
    {
        var grid = Ui.FormGrid(230);
        grid.Margin = new Thickness(10);
        foreach ((string label, UIElement control) in rows)
        {
            if (string.IsNullOrEmpty(label)) Ui.AddFull(grid, control);
            else Ui.AddRow(grid, label, control);
        }
        return grid;
    }

    /// <summary>Column header text with a tooltip.</summary>
    internal static TextBlock TipHeader(string text, string tooltip) => new() { Text = text, ToolTip = tooltip };

    // ---------------------------- presets of technologies per thickness --

    void LoadPresets()
    {
        // Rows appear sorted by thickness, the same order AddCustom keeps when it inserts a row.
        _presetRows.Clear();
        foreach (ThicknessPreset preset in _input.ThicknessPresets.OrderBy(p => p.ThicknessMm))
            _presetRows.Add(PresetRow.From(preset));
    }

    /// <summary>
    /// Table of the thickness presets with a live preview of the selected row.
    /// </summary>
    UIElement BuildPresetsTab()
    {
        DockPanel panel = new() { Margin = new Thickness(10) };

        TextBlock hint = Note(L.T("Pro každou tloušťku plechu hodnoty, které se nastaví samy: v kroku Plechy zvolíte tloušťku (nastaví okraj a mezeru i technologii), okno exportu pro CypCut vezme technologii podle tloušťky plechů. Rozestup můstků 0 = pevný počet na díl; obojí 0 = bez můstků. Kompenzace 0 = bez kompenzace."));
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Margin = new Thickness(0, 0, 0, 8);
        DockPanel.SetDock(hint, Dock.Top);
        panel.Children.Add(hint);

        // Custom thickness: the button or Enter adds a row with default values.
        var addPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        addPanel.Children.Add(new TextBlock
        {
            Text = L.T("Vlastní tloušťka:"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        });
        TextBox custom = new()
        {
            Width = 80,
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = L.T("Tloušťka plechu v mm, např. 2,5 – přidá se řádek s výchozími hodnotami, které pak upravíte"),
        };
        addPanel.Children.Add(custom);
        addPanel.Children.Add(new TextBlock
        {
            Text = "mm",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 8, 0),
        });
        // Adds a row for the thickness typed in the box with default values, or selects the
        // existing row with that thickness.
        void AddCustom()
        {
            double value;
            // A unit such as "3 mm" or "3MM" is stripped, ignoring case, before parsing, and null
            // text is treated as empty.
            string text = (custom.Text ?? "").Replace("mm", "", StringComparison.OrdinalIgnoreCase).Trim();
            // A value above 0 and up to 1000 is rounded to three decimals, so 2.34567 becomes
            // 2.346. Anything else, including empty text, falls back to one more than the thickest
            // parseable row: rows 1, 2 and 3 give 4, and an empty table gives 1.
            if (UnitFormatter.TryParseNumber(text, out value) && value > 0 && value <= 1_000)
                value = Math.Round(value, 3);
            else
                value = _presetRows.Select(r => UnitFormatter.TryParseNumber(r.Thickness, out double v) ? v : 0)
                    .DefaultIfEmpty(0).Max() + 1;   // no valid number: one more than the thickest row

            // Thicknesses less than 0.005 apart count as the same, so 2.003 matches an existing
            // row for 2 and only selects it instead of adding a duplicate.
            PresetRow? existing = _presetRows.FirstOrDefault(r => UnitFormatter.TryParseNumber(r.Thickness, out double v)
                && Math.Abs(v - value) < 0.005);
            PresetRow row = existing ?? PresetRow.From(ThicknessPreset.Create(value));
            if (existing == null)
            {
                // Walks past rows thinner than the new value, so rows 1, 2 and 3 with value 2.5
                // give position 2. The walk also stops at a row whose thickness does not parse.
                int at = 0;
                while (at < _presetRows.Count && UnitFormatter.TryParseNumber(_presetRows[at].Thickness, out double t) && t < value) at++;
                _presetRows.Insert(at, row);
            }
            // Selecting the row also moves the preview to it, through the grid's SelectionChanged
            // handler.
            if (_presetGrid != null)
            {
                _presetGrid.SelectedItem = row;
                _presetGrid.ScrollIntoView(row);
            }
            // Cleared in both cases, so the next thickness can be typed straight away.
            custom.Text = "";
        }
        Button addButton = new()
        {
            Content = L.T("+ Přidat tloušťku"),
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(10, 3, 10, 3),
        };
        addButton.Click += (_, _) => AddCustom();
        custom.KeyDown += (_, e) => { if (e.Key == Key.Return) { AddCustom(); e.Handled = true; } };

        Button remove = new()
        {
            Content = L.T("− Odebrat vybranou"),
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(10, 3, 10, 3),
        };
        remove.Click += (_, _) =>
        {
            // Removes only the selected row and does nothing without a selection; the Delete key
            // also removes rows because CanUserDeleteRows is true.
            if (_presetGrid?.SelectedItem is PresetRow row) _presetRows.Remove(row);
        };

        Button defaults = new()
        {
            Content = L.T("Výchozí předvolby"),
            Padding = new Thickness(10, 3, 10, 3),
        };
        defaults.Click += (_, _) =>
        {
            // Asks first because every row, custom ones included, is replaced; cancelling the
            // whole dialog still leaves the stored presets untouched.
            if (MessageBox.Show(this, L.T("Nahradit všechny předvolby výchozími hodnotami?"),
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _presetRows.Clear();
            foreach (ThicknessPreset row in ThicknessPreset.Defaults) _presetRows.Add(PresetRow.From(row));
        };

        addPanel.Children.Add(addButton);
        addPanel.Children.Add(remove);
        addPanel.Children.Add(defaults);
        DockPanel.SetDock(addPanel, Dock.Bottom);
        panel.Children.Add(addPanel);

        DockPanel preview = new() { Width = 330, Margin = new Thickness(10, 0, 0, 0) };
        DockPanel.SetDock(_previewTitle, Dock.Top);
        preview.Children.Add(_previewTitle);
        preview.Children.Add(_presetPreview);
        Border frame = new()
        {
            Child = preview,
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
        };
        // A resource reference rather than a fixed brush, so the border follows the SN.Border
        // resource when the theme replaces it.
        frame.SetResourceReference(Border.BorderBrushProperty, "SN.Border");
        DockPanel.SetDock(frame, Dock.Right);
        panel.Children.Add(frame);

        // Sorting is off so row order stays the thickness order kept by LoadPresets and AddCustom,
        // and new rows come only from the add controls, not from a blank grid row.
        DataGrid grid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = true,
            CanUserSortColumns = false,
            SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            ItemsSource = _presetRows,
            RowHeight = 28,
        };
        // Text columns update the row when the cell loses focus, so the preview redraws only after
        // the cell is left. Each column gets 4 pixels more than the width passed in.
        void Column(string header, string path, double width, string tooltip) =>
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = TipHeader(header, tooltip),
                Binding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
                Width = width + 4,
            });
        // Check box and combo columns update the row at once, so toggling a flag or choosing a
        // side redraws the preview immediately.
        void CheckColumn(string header, string path, double width, string tooltip) =>
            grid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = TipHeader(header, tooltip),
                Binding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = width + 4,
            });
        void ComboColumn(string header, string path, string[] items, double width, string tooltip) =>
            grid.Columns.Add(new DataGridComboBoxColumn
            {
                Header = TipHeader(header, tooltip),
                ItemsSource = items,
                SelectedItemBinding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = width + 4,
            });
        Column(L.T("Tloušťka [mm]"), nameof(PresetRow.Thickness), 85, L.T("Tloušťka plechu"));
        Column(L.T("Okraj [mm]"), nameof(PresetRow.Margin), 70, L.T("Okraj plechu pro nesting"));
        Column(L.T("Mezera [mm]"), nameof(PresetRow.Spacing), 75, L.T("Mezera mezi díly pro nesting"));
        Column(L.T("Nájezd [mm]"), nameof(PresetRow.Lead), 75, L.T("Délka nájezdu (0 = bez nájezdů)"));
        Column(L.T("Odstup nájezdu [mm]"), nameof(PresetRow.LeadClearance), 120, L.T("Nejmenší vzdálenost nájezdu od sousedního dílu"));
        Column(L.T("Komp. obrysu [mm]"), nameof(PresetRow.Compensation), 95, L.T("Šířka kompenzace vnějšího obrysu (0 = bez kompenzace)"));
        // The combo stores the chosen display text in the row; ToPreset compares that text with
        // the second choice to decide the side.
        ComboColumn(L.T("Strana obrysu"), nameof(PresetRow.OuterSide), OuterSides, 100,
            L.T("Na kterou stranu vnějšího obrysu dílu se dráha paprsku posune"));
        Column(L.T("Komp. otvorů [mm]"), nameof(PresetRow.CompensationHoles), 95, L.T("Šířka kompenzace otvorů (0 = bez kompenzace)"));
        ComboColumn(L.T("Strana otvorů"), nameof(PresetRow.HoleSide), HoleSides, 100,
            L.T("Na kterou stranu otvoru se dráha paprsku posune"));
        Column(L.T("Můstků na díl"), nameof(PresetRow.BridgeCount), 80, L.T("Pevný počet můstků na vnějším obrysu (0 = bez)"));
        Column(L.T("Rozestup můstků [mm]"), nameof(PresetRow.BridgeInterval), 125, L.T("Jeden můstek každých tolik mm obvodu (0 = pevný počet)"));
        Column(L.T("Délka můstku [mm]"), nameof(PresetRow.BridgeSize), 105, L.T("Délka můstku"));
        CheckColumn(L.T("Můstek na konci"), nameof(PresetRow.EndBridge), 85, L.T("Můstek těsně před koncem řezu vnějšího obrysu"));
        CheckColumn(L.T("Chladicí body"), nameof(PresetRow.Cooling), 75, L.T("Chladicí body v ostrých rozích"));
        Column(L.T("Roh ostřejší než [°]"), nameof(PresetRow.CoolingAngle), 115, L.T("Chladicí bod do rohu ostřejšího než tento úhel"));
        // Kept in the field so AddCustom, the remove button and PresetsFromRows can reach the
        // grid.
        _presetGrid = grid;

        // The preview follows the selected row, recomputed the moment a cell is committed.
        PresetRow? shown = null;
        // Shows the selected row, or the first row when nothing is selected. It moves its
        // PropertyChanged subscription from the previously shown row to the new one, so edits in
        // other rows do not redraw the preview.
        void UpdatePreview()
        {
            PresetRow? row = grid.SelectedItem as PresetRow ?? _presetRows.FirstOrDefault();
            if (!ReferenceEquals(row, shown))
            {
                if (shown != null) shown.PropertyChanged -= OnPresetChanged;
                shown = row;
                if (shown != null) shown.PropertyChanged += OnPresetChanged;
            }
            // ToPreset without an error list never rejects a row, because bad cells take fallback
            // values; for example, an unreadable margin is drawn as 10 mm. With no rows at all,
            // the previous preview and title are kept.
            ThicknessPreset? tolerances = row?.ToPreset(null);
            if (tolerances != null)
            {
                _presetPreview.Preset = tolerances;
                // The row is not null here because the preset was made from it.
                _previewTitle.Text = L.T("Ukázka na přírubě – tloušťka {0} mm", row!.Thickness);
            }
        }
        void OnPresetChanged(object? sender, PropertyChangedEventArgs e) => UpdatePreview();
        grid.SelectionChanged += (_, _) => UpdatePreview();
        // Read once from the input settings, so the preview does not follow the direction combo on
        // the Export tab.
        _presetPreview.OuterClockwise = _input.LxdsOuterClockwise;
        // The first row is selected only when nothing is selected yet, so a later
        // Loaded leaves the row being edited alone.
        Loaded += (_, _) =>
        {
            if (grid.SelectedItem == null && _presetRows.Count > 0)
                grid.SelectedIndex = 0;
            // The first row already exists when the window loads, because LoadPresets ran at the
            // end of the constructor.
            UpdatePreview();
        };

        panel.Children.Add(grid);
        return panel;
    }

    /// <summary>
    /// Preset rows to the stored presets: a bad number is reported, and a duplicate
    /// thickness keeps the later row. The result is ordered by thickness.
    /// </summary>
    IReadOnlyList<ThicknessPreset> PresetsFromRows(List<string> errors)
    {
        // Commits a pending cell edit first, so text still in an editing cell reaches its row
        // before conversion.
        _presetGrid?.CommitEdit(DataGridEditingUnit.Row, true);
        // Keyed by the rounded thickness, so rows "2" and "2.0004" both become 2 and the later row
        // replaces the earlier one. Rows with errors return null and are skipped; their messages
        // stop Accept anyway.
        var presets = new Dictionary<double, ThicknessPreset>();
        foreach (PresetRow row in _presetRows)
        {
            ThicknessPreset? preset = row.ToPreset(errors);
            if (preset != null) presets[preset.ThicknessMm] = preset;
        }
        return presets.Values.OrderBy(p => p.ThicknessMm).ToList();
    }

    /// <summary>
    /// The order defines the export combo indexes, with R12 last; Load falls back to the first
    /// entry for any version not listed.
    /// </summary>
    static readonly DxfVersion[] ExportVersions = { DxfVersion.R14, DxfVersion.AutoCad2000,
        DxfVersion.R2004, DxfVersion.R2007, DxfVersion.R2010, DxfVersion.R2013, DxfVersion.R2018, DxfVersion.R12 };

    /// <summary>Choices for <see cref="PresetRow.OuterSide"/>; the first one is the default.</summary>
    static readonly string[] OuterSides = { L.T("ven z dílu"), L.T("dovnitř do dílu") };
    /// <summary>
    /// The first entry is the default, and ToPreset tests only for the second one, so any other
    /// text stored in a row counts as the first choice.
    /// </summary>
    static readonly string[] HoleSides = { L.T("do otvoru"), L.T("do materiálu") };

    /// <summary>One row of the thickness presets, as texts edited in the grid.</summary>
    sealed partial class PresetRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Numbers stay as text until ToPreset parses them, so half-typed values never throw. An
        /// empty field fails validation on accept and falls back to a default in the preview.
        /// </summary>
        string _thickness = "";
        string _margin = "";
        string _spacing = "";
        string _lead = "";
        string _leadClearance = "";
        string _compensation = "";
        string _compensationHoles = "";
        /// <summary>
        /// Both side fields start at the first choice, which is the default side.
        /// </summary>
        string _outerSide = OuterSides[0];
        string _holeSide = HoleSides[0];
        string _bridgeCount = "";
        string _bridgeInterval = "";
        string _bridgeSize = "";
        bool _endBridge;
        bool _cooling;
        string _coolingAngle = "";

        /// <summary>
        /// UpdatePreview listens to this on the row it shows, so cell commits redraw the preview.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when the value really differs, with the property name
        /// supplied by CallerMemberName; setting Margin to its current text raises nothing.
        /// </summary>
        void Set<T>(ref T storage, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return;
            storage = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string Thickness { get => _thickness; set => Set(ref _thickness, value); }
        public string Margin { get => _margin; set => Set(ref _margin, value); }
        public string Spacing { get => _spacing; set => Set(ref _spacing, value); }
        public string Lead { get => _lead; set => Set(ref _lead, value); }
        public string LeadClearance { get => _leadClearance; set => Set(ref _leadClearance, value); }
        public string Compensation { get => _compensation; set => Set(ref _compensation, value); }
        public string CompensationHoles { get => _compensationHoles; set => Set(ref _compensationHoles, value); }
        public string OuterSide { get => _outerSide; set => Set(ref _outerSide, value); }
        public string HoleSide { get => _holeSide; set => Set(ref _holeSide, value); }
        public string BridgeCount { get => _bridgeCount; set => Set(ref _bridgeCount, value); }
        public string BridgeInterval { get => _bridgeInterval; set => Set(ref _bridgeInterval, value); }
        public string BridgeSize { get => _bridgeSize; set => Set(ref _bridgeSize, value); }
        public bool EndBridge { get => _endBridge; set => Set(ref _endBridge, value); }
        public bool Cooling { get => _cooling; set => Set(ref _cooling, value); }
        public string CoolingAngle { get => _coolingAngle; set => Set(ref _coolingAngle, value); }

        /// <summary>The stored preset as texts for the grid; the inverse of <see cref="ToPreset"/>.</summary>
        public static PresetRow From(ThicknessPreset p) => new()
        {
            Thickness = F(p.ThicknessMm),
            Margin = F(p.MarginMm),
            Spacing = F(p.SpacingMm),
            Lead = F(p.LeadLengthMm),
            LeadClearance = F(p.LeadClearanceMm),
            Compensation = F(p.CompensationMm),
            CompensationHoles = F(p.HolesCompensation),
            OuterSide = p.CompensationOuterOutward ? OuterSides[0] : OuterSides[1],
            HoleSide = p.CompensationHolesInward ? HoleSides[0] : HoleSides[1],
            BridgeCount = p.MicroJointCount.ToString(CultureInfo.CurrentCulture),
            BridgeInterval = F(p.MicroJointIntervalMm),
            BridgeSize = F(p.MicroJointSizeMm),
            EndBridge = p.EndMicroJoint,
            Cooling = p.CoolingPoints,
            CoolingAngle = F(p.CoolingMaxCornerDegrees),
            GCodeOuter = p.GCodeOuter!,
            GCodeHole = p.GCodeHole!,
            GCodeSmallHole = p.GCodeSmallHole!,
        };

        /// <summary>
        /// These fields have no grid column. From copies them out of the preset and ToPreset copies
        /// them back, so editing a row keeps them.
        /// </summary>
        public GCodeTechnology GCodeOuter { get; init; }
        public GCodeTechnology GCodeHole { get; init; }
        public GCodeTechnology GCodeSmallHole { get; init; }

        /// <summary>
        /// Formats with up to three decimals in the current culture and drops trailing zeros: 3
        /// gives "3", 1.23456 gives "1.235", and 2.5 gives "2.5" or "2,5" depending on the decimal
        /// separator.
        /// </summary>
        static string F(double v) => v.ToString("0.###", CultureInfo.CurrentCulture);

        /// <summary>
        /// The row as a preset. With an error list a bad number is reported and the
        /// result is null; without one the bad number falls back to a default.
        /// </summary>
        public ThicknessPreset? ToPreset(List<string>? errors)
        {
            // ok turns false on the first bad number, but the whole preset is still built, so each
            // bad cell adds its own message.
            bool ok = true;
            // Captured so each message names the row by its thickness text, even when that text is
            // itself invalid.
            string thickness = Thickness;
            // Accepts min to max inclusive. Otherwise it reports the problem, when an error list
            // is given, and returns the fallback; a lead of 60, for example, exceeds 50 and yields
            // 3.
            double D(string text, string name, double min, double max, double fallback)
            {
                if (UnitFormatter.TryParseNumber(text, out double v) && v >= min && v <= max) return v;
                ok = false;
                errors?.Add(L.T("Technologie {0} mm – {1}: zadejte číslo v rozsahu {2}–{3}.", thickness, name, min.ToString(CultureInfo.CurrentCulture), max.ToString(CultureInfo.CurrentCulture)));
                return fallback;
            }
            // Thickness and both compensations are rounded to three decimals and the bridge count
            // to a whole number. Each side flag is true for any text other than the second choice.
            var preset = new ThicknessPreset
            {
                ThicknessMm = Math.Round(D(Thickness, L.T("tloušťka"), 0.01, 1_000, 1), 3),
                MarginMm = D(Margin, L.T("okraj"), 0, 1_000, 10),
                SpacingMm = D(Spacing, L.T("mezera"), 0, 1_000, 2),
                LeadLengthMm = D(Lead, L.T("nájezd"), 0, 50, 3),
                LeadClearanceMm = D(LeadClearance, L.T("odstup nájezdu"), 0, 20, 0.5),
                CompensationMm = Math.Round(D(Compensation, L.T("kompenzace obrysu"), 0, 5, 0), 3),
                CompensationHolesMm = Math.Round(D(CompensationHoles, L.T("kompenzace otvorů"), 0, 5, 0), 3),
                CompensationOuterOutward = OuterSide != OuterSides[1],
                CompensationHolesInward = HoleSide != HoleSides[1],
                MicroJointCount = (int)Math.Round(D(BridgeCount, L.T("počet můstků"), 0, 20, 0)),
                MicroJointIntervalMm = D(BridgeInterval, L.T("rozestup můstků"), 0, 10_000, 0),
                MicroJointSizeMm = D(BridgeSize, L.T("délka můstku"), 0.1, 50, 1),
                EndMicroJoint = EndBridge,
                CoolingPoints = Cooling,
                CoolingMaxCornerDegrees = D(CoolingAngle, L.T("úhel chlazení"), 10, 179, 120),
                GCodeOuter = GCodeOuter,
                GCodeHole = GCodeHole,
                GCodeSmallHole = GCodeSmallHole,
            };
            // Only a caller with an error list gets null for a bad row; the preview, which passes
            // null, always gets a preset.
            if (!ok && errors != null) return null;
            return preset;
        }
    }

    // --------------------------- cut prices per material and thickness ---

    /// <summary>
    /// One row of the cut prices per material and thickness, as texts edited in the grid.
    /// </summary>
    sealed class RateRow
    {
        /// <summary>
        /// These properties raise no change notification because no preview watches rate rows. A
        /// new row starts with empty material and thickness and zero for the rest, and its empty
        /// thickness fails the 0.01 minimum on accept until it is filled in.
        /// </summary>
        public string Material { get; set; } = "";
        public string Thickness { get; set; } = "";
        public string Price { get; set; } = "0";
        public string Hourly { get; set; } = "0";
        public string Speed { get; set; } = "0";
        public string Pierce1 { get; set; } = "0";
        public string Pierce2 { get; set; } = "0";
        public string Pierce3 { get; set; } = "0";

        /// <summary>
        /// Same format as the preset rows: up to three decimals in the current culture, trailing
        /// zeros dropped.
        /// </summary>
        static string F(double v) => v.ToString("0.###", CultureInfo.CurrentCulture);

        public static RateRow From(CuttingRate r) => new()
        {
            Material = r.Material,
            Thickness = F(r.ThicknessMm),
            Price = F(r.PricePerKg),
            Hourly = F(r.HourlyRate),
            Speed = F(r.CutSpeedMmPerMin),
            Pierce1 = F(r.Pierce1Ms),
            Pierce2 = F(r.Pierce2Ms),
            Pierce3 = F(r.Pierce3Ms),
        };
    }

    /// <summary>
    /// Sorted by material ignoring case in the current culture, then by thickness, so the grid
    /// opens grouped by material.
    /// </summary>
    void LoadRates()
    {
        _rateRows.Clear();
        foreach (CuttingRate rate in _input.CuttingRates
                     .OrderBy(r => r.Material, StringComparer.CurrentCultureIgnoreCase)
                     .ThenBy(r => r.ThicknessMm))
            _rateRows.Add(RateRow.From(rate));
    }

    /// <summary>Table of the prices per material and thickness.</summary>
    UIElement BuildRatesTab()
    {
        DockPanel panel = new() { Margin = new Thickness(10) };

        TextBlock hint = Note(L.T("Pro materiál a tloušťku plechu: cena za kg, cena za hodinu, rychlost pálení a až 3 stupně propalu v ms (čas propalu je jejich součet). Název materiálu pište stejně jako u plechu; prázdný materiál platí pro všechny materiály dané tloušťky. Hodnota 0 = platí obecná hodnota ze záložky Výroba. Používá se v odhadu času, protokolu a cenové nabídce."));
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Margin = new Thickness(0, 0, 0, 8);
        DockPanel.SetDock(hint, Dock.Top);
        panel.Children.Add(hint);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        Button add = new()
        {
            Content = L.T("+ Přidat řádek"),
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(10, 3, 10, 3),
        };
        // The new row is appended at the end, not sorted in, and is selected and scrolled into
        // view.
        add.Click += (_, _) =>
        {
            var row = new RateRow();
            _rateRows.Add(row);
            if (_rateGrid != null)
            {
                _rateGrid.SelectedItem = row;
                _rateGrid.ScrollIntoView(row);
            }
        };
        Button remove = new()
        {
            Content = L.T("− Odebrat vybraný"),
            Padding = new Thickness(10, 3, 10, 3),
        };
        remove.Click += (_, _) =>
        {
            if (_rateGrid?.SelectedItem is RateRow row) _rateRows.Remove(row);
        };
        buttons.Children.Add(add);
        buttons.Children.Add(remove);
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);

        DataGrid grid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = true,
            CanUserSortColumns = false,
            SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            ItemsSource = _rateRows,
            RowHeight = 28,
        };
        // Every rate column is text and updates its row when the cell loses focus; widths are used
        // as given.
        void RateColumn(string header, string path, double width) =>
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
                Width = width,
            });
        RateColumn(L.T("Materiál"), nameof(RateRow.Material), 170);
        RateColumn(L.T("Tloušťka [mm]"), nameof(RateRow.Thickness), 115);
        RateColumn(L.T("Cena za 1 kg"), nameof(RateRow.Price), 100);
        RateColumn(L.T("Cena za 1 h pálení"), nameof(RateRow.Hourly), 120);
        RateColumn(L.T("Řez [mm/min]"), nameof(RateRow.Speed), 100);
        RateColumn(L.T("Propal 1 [ms]"), nameof(RateRow.Pierce1), 95);
        RateColumn(L.T("Propal 2 [ms]"), nameof(RateRow.Pierce2), 95);
        RateColumn(L.T("Propal 3 [ms]"), nameof(RateRow.Pierce3), 95);
        _rateGrid = grid;
        panel.Children.Add(grid);
        return panel;
    }

    /// <summary>
    /// Rate rows to the stored rates: a bad number is reported, and a duplicate
    /// material + thickness (case-insensitive) keeps the later row.
    /// </summary>
    IReadOnlyList<CuttingRate> RatesFromRows(List<string> errors)
    {
        // Commits a cell still being edited so its text is included in the conversion.
        _rateGrid?.CommitEdit(DataGridEditingUnit.Row, true);
        // Keys ignore case, so "Steel" at 2 and "steel" at 2.0 collide on the same key, and the
        // later row replaces the earlier value.
        var rows = new Dictionary<string, CuttingRate>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < _rateRows.Count; ++i)
        {
            RateRow row = _rateRows[i];
            // Row numbers in messages start at 1 and follow the grid order.
            int number = i + 1;
            // Unlike the preset version, this always reports a failure and returns min. Zero is in
            // range for every field except thickness.
            double D(string text, string name, double min, double max)
            {
                if (UnitFormatter.TryParseNumber(text, out double v) && v >= min && v <= max) return v;
                errors.Add(L.T("Cena a rychlost, řádek {0} – {1}: zadejte číslo v rozsahu {2}–{3}.", number, name, min.ToString(CultureInfo.CurrentCulture), max.ToString(CultureInfo.CurrentCulture)));
                return min;
            }
            var rate = new CuttingRate
            {
                Material = (row.Material ?? "").Trim(),
                ThicknessMm = Math.Round(D(row.Thickness, L.T("tloušťka"), 0.01, 1000), 3),
                PricePerKg = D(row.Price, L.T("Cena za 1 kg"), 0, 1_000_000),
                HourlyRate = D(row.Hourly, L.T("Cena za 1 h pálení"), 0, 1_000_000),
                CutSpeedMmPerMin = D(row.Speed, L.T("Řez [mm/min]"), 0, 200_000),
                Pierce1Ms = D(row.Pierce1, L.T("Propal 1 [ms]"), 0, 60_000),
                Pierce2Ms = D(row.Pierce2, L.T("Propal 2 [ms]"), 0, 60_000),
                Pierce3Ms = D(row.Pierce3, L.T("Propal 3 [ms]"), 0, 60_000),
            };
            // Thickness is rounded to three decimals and written in invariant culture before the
            // key is built, so 2.0004 and 2 share a key.
            rows[rate.Material + "|" +
                rate.ThicknessMm.ToString(CultureInfo.InvariantCulture)] = rate;
        }
        // Returned in dictionary order rather than re-sorted; LoadRates sorts them again the next
        // time the dialog opens.
        return rows.Values.ToList();
    }
}
