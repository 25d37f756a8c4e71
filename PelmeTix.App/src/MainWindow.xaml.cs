/*
 * Builds the main window's header menu, left rail and compact step strip in code, and swaps step
 * pages as the view model changes. OnViewModelPropertyChanged reacts to view model notifications:
 * it hides the home page once parts exist, calls ShowStep on a step change, jumps to the nesting
 * step when nesting starts, and rebuilds the recent-files submenu when Settings change. ShowStep
 * commits pending edits, moves the one shared canvas panel into the nesting or export slot, and
 * shows the step's page. The checkable menu items subscribe to PropertyChanged and recompute
 * IsChecked themselves, so their marks follow the view model.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PelmeTix.Domain;
using PelmeTix.Editor;
using Dock = System.Windows.Controls.Dock;

namespace PelmeTix.App;

/// <summary>
/// Hlavní okno: vlevo krokový panel s ikonami a štítky, uprostřed výkres plechu.
/// </summary>
public sealed partial class MainWindow : Window, IUiServices
{
    /// <summary>
    /// The home-page check runs on every notification, whatever the property name, so any change
    /// that leaves Parts non-empty hides the page; _homeShownByUser keeps a home page the user
    /// opened on purpose.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Jakmile projekt obsahuje díly, úvodní stránka se skryje
        // (pokud ji uživatel neotevřel sám).
        if (!_homeShownByUser && _home.Visibility == Visibility.Visible && _vm.State.Parts.Count > 0)
            HideHome();

        // Only these three property names do more; any other notification only passes through the
        // home-page check above.
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.CurrentStep):
                ShowStep(_vm.CurrentStep);
                break;
            // The comparison with StepNesting keeps the assignment from repeating when the nesting
            // page is already current.
            case nameof(MainViewModel.IsNesting):
                // Nesting se rozběhl na jiné stránce než Rozmístění → přepnout na Rozmístění.
                if (_vm.IsNesting && _vm.CurrentStep != MainViewModel.StepNesting)
                    _vm.CurrentStep = MainViewModel.StepNesting;
                break;
            // The recent-files list is read from Settings, so a new Settings value refills that
            // submenu.
            case nameof(MainViewModel.Settings):
                RefreshRecentMenu();
                break;
        }
    }

    /// <summary>
    /// Out-of-range steps are ignored: with four pages, step 4 or -1 returns without changing
    /// anything.
    /// </summary>
    private void ShowStep(int step)
    {
        if (step < 0 || step >= _pages.Count) return;

        // V režimu celé obrazovky přepnutí kroku jen ukončí celou obrazovku.
        if (_fullScreen)
        {
            // In full screen the requested page is not shown and the host keeps its current page,
            // even though the view model's CurrentStep has already changed.
            ExitFullScreen();
            return;
        }

        // přesun stránky mezi sloty: neukončené DataGrid i text v polích commitnout
        // PŘED přemístěním, jinak tato úprava typicky zmizí.
        if (Keyboard.FocusedElement is TextBox tb)
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // Every part grid commits its open row, so values still being edited reach their items
        // before the page leaves the visual tree.
        foreach (DataGrid g in _partGrids)
            g.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

        // přemístění canvasu podle kroku: Rozmístění a Export sdílejí ten samý canvas
        if (step == MainViewModel.StepNesting)
        {
            // The other slot is cleared first because a WPF element can have only one logical
            // parent. Assigning _canvasPanel to a second ContentControl while the first still
            // holds it throws InvalidOperationException.
            _canvasSlotExport.Content = null;
            _canvasSlotNesting.Content = _canvasPanel;
        }
        else if (step == MainViewModel.StepExport)
        {
            _canvasSlotNesting.Content = null;
            _canvasSlotExport.Content = _canvasPanel;
        }

        // _pages is indexed by step number, so the page order must match the step constants.
        _stepHost.Content = _pages[step];

        // ve skladu vybrat první plech, pokud není vybrán žádný
        if (step == MainViewModel.StepSheets && _stocksList.SelectedIndex < 0 && _stocksList.Items.Count > 0)
            _stocksList.SelectedIndex = 0;
        // Fitting is queued at Loaded priority so it runs after the new page and the moved canvas
        // have been laid out; run at once it could measure a stale or zero size.
        if (step is MainViewModel.StepNesting or MainViewModel.StepExport)
            Dispatcher.BeginInvoke(new System.Action(() => { _canvas.FitToSheet(); _canvas.Focus(); }),
                System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // ---------------------------------------------------------- hlavní nabídka

    private Menu BuildMenu()
    {
        // A short local alias; the menu tables below read many commands from it.
        MainViewModel vm = _vm;
        // Starts empty; RefreshRecentMenu fills it from Settings.RecentFiles.
        _recentMenu = new MenuItem { Header = L.T("Poslední projekty") };

        var menu = new Menu();

        // Underscores in headers mark WPF access keys, e.g. _Soubor opens with Alt+S. The gesture
        // strings are passed to Ui.Item alongside each command.
        menu.Items.Add(Ui.Menu(L.T("_Soubor"),
            Ui.Item(L.T("_Nový projekt"), vm.NewCommand, "Ctrl+N"),
            Ui.Item(L.T("_Otevřít…"), vm.OpenCommand, "Ctrl+O"),
            _recentMenu,
            new Separator(),
            Ui.Item(L.T("_Uložit"), vm.SaveCommand, "Ctrl+S"),
            Ui.Item(L.T("Uložit _jako…"), vm.SaveAsCommand, "Ctrl+Shift+S"),
            new Separator(),
            Ui.Item(L.T("_Vybrat soubory k importu…"), vm.ImportDxfCommand, "Ctrl+I"),
            Ui.Item(L.T("Importovat _složky zakázek…"), vm.ImportFoldersCommand),
            Ui.Item(L.T("Importovat seznam _dílů (CSV)…"), vm.ImportPartListCommand),
            Ui.Item(L.T("Exportovat seznam dílů (CSV)…"), vm.ExportPartListCommand),
            Ui.Item(L.T("_Exportovat rozmístění do DXF…"), vm.ExportDxfCommand, "Ctrl+E"),
            Ui.Item(L.T("Exportovat vybraný _díl do DXF…"), vm.ExportPartDxfCommand),
            Ui.Item(L.T("Exportovat po _zakázkách…"), vm.ExportByOrdersCommand),
            new Separator(),
            Ui.Item(L.T("_Konec"), new RelayCommand(Close), "Alt+F4")));

        // Edit commands on the selection, including rotation, mirroring and locking, all taken
        // from the view model.
        menu.Items.Add(Ui.Menu(L.T("Ú_pravy"),
            Ui.Item(L.T("_Zpět"), vm.UndoCommand, "Ctrl+Z"),
            Ui.Item(L.T("Z_novu"), vm.RedoCommand, "Ctrl+Y"),
            new Separator(),
            Ui.Item(L.T("_Kopírovat"), vm.CopyCommand, "Ctrl+C"),
            Ui.Item(L.T("_Vložit"), vm.PasteCommand, "Ctrl+V"),
            Ui.Item(L.T("_Duplikovat"), vm.DuplicateCommand, "Ctrl+D"),
            Ui.Item(L.T("_Odebrat z plechu"), vm.DeleteCommand, "Delete"),
            Ui.Item(L.T("Vybrat _vše"), vm.SelectAllCommand, "Ctrl+A"),
            new Separator(),
            Ui.Item(L.T("Otočit proti směru hodin"), vm.RotateCcwCommand, "R"),
            Ui.Item(L.T("Otočit po směru hodin"), vm.RotateCwCommand, "Shift+R"),
            Ui.Item(L.T("Zrcadlit"), vm.MirrorCommand, "M"),
            Ui.Item(L.T("Zamknout / odemknout"), vm.ToggleLockCommand, "L"),
            new Separator(),
            Ui.Item(L.T("Sloučit shodné díly"), vm.MergeIdenticalCommand)));

        // The step items and toggles in this menu update their check marks through their own
        // PropertyChanged subscriptions rather than through bindings.
        menu.Items.Add(Ui.Menu(L.T("_Zobrazení"),
            StepItem(MainViewModel.StepParts, "Ctrl+1"),
            StepItem(MainViewModel.StepSheets, "Ctrl+2"),
            StepItem(MainViewModel.StepNesting, "Ctrl+3"),
            StepItem(MainViewModel.StepExport, "Ctrl+4"),
            new Separator(),
            Ui.Item(L.T("_Přizpůsobit plech oknu"), vm.FitCommand, "F"),
            SheetViewMenu(),
            Ui.Item(L.T("Předchozí plech"), vm.PrevSheetCommand, "PgUp"),
            Ui.Item(L.T("Další plech"), vm.NextSheetCommand, "PgDn"),
            new Separator(),
            PartFillMenu(),
            ToggleItem(L.T("Animace: díly přilétají na plech"), vm.ToggleFlyInCommand,
                s => s.FlyInAnimation),
            FlySpeedMenu(),
            ToggleItem(L.T("Mřížka"), vm.ToggleGridCommand, s => s.ShowGrid),
            ToggleItem(L.T("Rošt stolu"), vm.ToggleGrateCommand, s => s.ShowGrate),
            Ui.Item(L.T("Navrhnout můstky (rošt)"), vm.SuggestBridgesCommand),
            ToggleItem(L.T("Přichytávat posun k mřížce"), vm.ToggleSnapCommand, s => s.SnapToGrid),
            ToggleItem(L.T("Popisky dílů"), vm.ToggleLabelsCommand, s => s.ShowLabels),
            ToggleItem(L.T("Kóty vybraného dílu"), vm.ToggleDimensionsCommand, s => s.ShowDimensions),
            ToggleItem(L.T("Okraj plechu"), vm.ToggleMarginCommand, s => s.ShowMargin),
            new Separator(),
            PanelsMenu(),
            new Separator(),
            Ui.Item(L.T("Přepnout světlý / tmavý motiv"), vm.ToggleThemeCommand)));

        // Controls for the automatic nesting run and for the sheets in the layout.
        menu.Items.Add(Ui.Menu("_Nesting",
            Ui.Item(L.T("_Spustit automatický nesting"), vm.StartNestingCommand, "F5"),
            Ui.Item(L.T("_Zastavit a ponechat nejlepší řešení"), vm.StopNestingCommand),
            Ui.Item(L.T("Z_rušit výpočet"), vm.CancelNestingCommand),
            new Separator(),
            Ui.Item(L.T("Přidat prázdný plech"), vm.AddEmptySheetCommand),
            Ui.Item(L.T("Odebrat aktuální plech"), vm.RemoveSheetCommand),
            Ui.Item(L.T("Vyčistit aktuální plech"), vm.ClearSheetCommand),
            Ui.Item(L.T("Vyčistit všechny plechy"), vm.ClearAllCommand),
            new Separator(),
            Ui.Item(L.T("_Zkontrolovat kolize a mezery"), vm.ValidateCommand),
            Ui.Item(L.T("_Historie pokusů optimalizace…"), vm.ShowHistoryCommand)));

        // The icon path strings here match those of the rail buttons, so the same action looks
        // alike in both places.
        menu.Items.Add(Ui.Menu(L.T("_2D CAD"),
            Icons.WithIcon(Ui.Item(L.T("Otevřít 2D CAD – nakreslit díl…"), vm.DrawPartCommand, "Ctrl+Shift+D"),
                "M4 20l1-5L15.5 4.5l4 4L9 19zM13.5 6.5l4 4M3 21h18"),
            Icons.WithIcon(Ui.Item(L.T("_Importovat soubor do 2D CAD (DXF, SVG, LightBurn, obrázky)…"), vm.ImportToDrawingCommand),
                "M14 3H7a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V8zM14 3v5h5M9 13h6M9 17h4"),
            Icons.WithIcon(Ui.Item(L.T("Přidat _standardní díl…"), vm.StandardPartCommand, "Ctrl+Shift+N"),
                "M4 4h9v6h7v10H4zM9 14.5a2 2 0 1 1 0 .1")));

        menu.Items.Add(Ui.Menu(L.T("Nás_troje"),
            Ui.Item(L.T("_Nastavení…"), vm.SettingsCommand),
            new Separator(),
            Ui.Item(L.T("Otevřít složku s logy"), vm.OpenLogFolderCommand),
            Ui.Item(L.T("Otevřít složku automatických záloh"), vm.OpenAutosaveFolderCommand)));

        menu.Items.Add(Ui.Menu(L.T("Nápo_věda"),
            Ui.Item(L.T("_Klávesové zkratky"), vm.ShortcutsCommand),
            Ui.Item(L.T("Ukázková _DXF (vytvořit a importovat)"), vm.SamplesCommand),
            new Separator(),
            Ui.Item(L.T("_Licence…"), vm.LicenseCommand),
            Ui.Item(L.T("Zkontrolovat _aktualizace…"), vm.CheckUpdateCommand),
            Ui.Item(L.T("_O programu"), vm.AboutCommand)));

        return menu;
    }

    /// <summary>
    /// Steps are zero-based, so the header shows step + 1: step index 2 reads "Krok 3". The lambda
    /// captures the step parameter, so each item sets its own step.
    /// </summary>
    private MenuItem StepItem(int step, string gesture) =>
        Ui.Item(L.T("Krok {0}: {1}", step + 1, MainViewModel.StepTitles[step]),
            new RelayCommand(() => _vm.CurrentStep = step), gesture);

    // Vzhled dílů v pohledu.
    internal static (PartFillStyle Style, string Name)[] PartFillNames =>
    [
        (PartFillStyle.Filled, L.T("Plné barvy")),
        (PartFillStyle.Light, L.T("Světlé barvy")),
        (PartFillStyle.Outline, L.T("Jen barevný obrys"))
    ];

    // Pohled na plech.
    internal static (SheetViewMode Mode, string Name)[] SheetViewNames =>
    [
        (SheetViewMode.Auto, L.T("Automaticky")),
        (SheetViewMode.AsNested, L.T("Na šířku")),
        (SheetViewMode.Portrait, L.T("Na výšku"))
    ];

    /// <summary>
    /// Builds one radio-like item per SheetViewNames entry; all of them share SheetViewCommand and
    /// differ only in CommandParameter.
    /// </summary>
    private MenuItem SheetViewMenu()
    {
        var root = new MenuItem { Header = L.T("Pohled na plech") };
        foreach ((SheetViewMode mode, string name) in SheetViewNames)
        {
            var item = new MenuItem { Header = name, Command = _vm.SheetViewCommand, CommandParameter = mode };
            // Each iteration declares its own item and mode, so each Update closure sets the check
            // mark on its own item only.
            void Update() => item.IsChecked = _vm.Settings.SheetView == mode;
            Update();
            // Settings is the name watched because the sheet view is stored in Settings; a change
            // to another property leaves the marks as they are.
            _vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.Settings)) Update(); };
            root.Items.Add(item);
        }
        return root;
    }

    /// <summary>
    /// The index of each FlySpeedChoices entry is the speed value sent to FlySpeedCommand and
    /// compared with Settings.FlyInSpeed; the third entry is checked when FlyInSpeed is 2.
    /// </summary>
    private MenuItem FlySpeedMenu()
    {
        var root = new MenuItem { Header = L.T("Rychlost animace") };
        for (int i = 0; i < MainViewModel.FlySpeedChoices.Count; i++)
        {
            // Copying i into a local is required: a for-loop variable is shared by all iterations,
            // so closures capturing i would all see the final value, Count, and no item would ever
            // be checked.
            int speed = i;
            var item = new MenuItem { Header = MainViewModel.FlySpeedChoices[i], Command = _vm.FlySpeedCommand, CommandParameter = speed };
            void Update() => item.IsChecked = _vm.Settings.FlyInSpeed == speed;
            Update();
            _vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.Settings)) Update(); };
            root.Items.Add(item);
        }
        return root;
    }

    private MenuItem PartFillMenu()
    {
        var root = new MenuItem { Header = L.T("Vzhled dílů") };
        foreach ((PartFillStyle style, string name) in PartFillNames)
        {
            var item = new MenuItem { Header = name, Command = _vm.PartFillCommand, CommandParameter = style };
            // PartFill is a view model property, not part of Settings, so these items listen for
            // the PartFill notification instead.
            void Update() => item.IsChecked = _vm.PartFill == style;
            Update();
            _vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.PartFill)) Update(); };
            root.Items.Add(item);
        }
        return root;
    }

    /// <summary>Položka menu se zaškrtnutím podle nastavení.</summary>
    private MenuItem ToggleItem(string header, ICommand command, Func<AppSettings, bool> isChecked)
    {
        // IsCheckable is false, so a click does not flip the check mark itself; the mark changes
        // only when Update reads the new Settings value after the command has run.
        var item = new MenuItem { Header = header, Command = command, IsCheckable = false };
        void Update() => item.IsChecked = isChecked(_vm.Settings);
        Update();
        _vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.Settings)) Update(); };
        return item;
    }

    /// <summary>
    /// The submenu is rebuilt from scratch on each call; each path is both the header and the
    /// parameter for OpenRecentCommand, and an empty list leaves the submenu disabled.
    /// </summary>
    private void RefreshRecentMenu()
    {
        _recentMenu.Items.Clear();
        foreach (string path in _vm.Settings.RecentFiles)
            _recentMenu.Items.Add(new MenuItem { Header = path, Command = _vm.OpenRecentCommand, CommandParameter = path });
        _recentMenu.IsEnabled = _recentMenu.Items.Count > 0;
    }

    // ------------------------------------------------------------------ rozložení

    private Border BuildHeader()
    {
        Menu menu = BuildMenu();
        menu.Background = Brushes.Transparent;
        menu.VerticalAlignment = VerticalAlignment.Center;
        // The default menu font is about 12, so 14.5 makes the menu roughly a quarter larger.
        menu.FontSize = 14.5;   // hlavní nabídka o čtvrtinu větší

        var panel = new Border { Child = menu, Padding = new Thickness(8, 1, 8, 1), BorderThickness = new Thickness(0, 0, 0, 1) };
        // SetResourceReference keeps a dynamic link to the resource key, so switching the theme
        // recolours the header without rebuilding it.
        panel.SetResourceReference(Border.BackgroundProperty, "SN.Header");
        panel.SetResourceReference(Border.BorderBrushProperty, "SN.Border");
        return panel;
    }

    // ---------------------------------------------------------------- krokový panel

    /// <summary>Levá lišta: logo, hlavní akce, postup a spodní tlačítka.</summary>
    private Border BuildRail()
    {
        MainViewModel vm = _vm;

        // Local factory for the rail's icon buttons, with a minimum height of 38 so icon rows line
        // up.
        Button NavItem(string icon, string text, ICommand command, string tooltip)
        {
            // Focusable is false so a click does not pull keyboard focus away from the canvas or a
            // grid, and their keyboard shortcuts keep working.
            var b = new Button
            {
                Content = text,
                Command = command,
                ToolTip = tooltip,
                MinHeight = 38,
                Margin = new Thickness(0, 1, 0, 1),
                Focusable = false,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            return Icons.With(Theme.Ghost(b), icon);
        }

        // plochá tlačítka bez ikony
        Button Action(string text, ICommand command, string tooltip)
        {
            var b = new Button
            {
                Content = text,
                Command = command,
                ToolTip = tooltip,
                Margin = new Thickness(0, 1, 0, 1),
                Focusable = false,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            return Theme.Ghost(b);
        }

        // The order of children matters with LastChildFill: the logo and navTop dock to the top,
        // navBottom to the bottom, and the step list, added last, fills the space between.
        var panel = new DockPanel { LastChildFill = true };

        // logo
        var logo = Logo.CreateBadge(40);
        logo.HorizontalAlignment = HorizontalAlignment.Left;
        logo.Margin = new Thickness(16, 14, 16, 12);
        DockPanel.SetDock(logo, Dock.Top);
        panel.Children.Add(logo);

        var navTop = new StackPanel { Margin = new Thickness(8, 0, 8, 6) };
        navTop.Children.Add(NavItem("M12 5v14M5 12h14", L.T("Nový projekt"), vm.NewCommand, L.T("Začít nový projekt (Ctrl+N)")));
        navTop.Children.Add(NavItem("M3 7a2 2 0 0 1 2-2h4l2 2h8a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2z",
            L.T("Otevřít projekt"), vm.OpenCommand, L.T("Otevřít uložený projekt (Ctrl+O)")));
        navTop.Children.Add(NavItem("M4 4h9v6h7v10H4zM9 14.5a2 2 0 1 1 0 .1",
            L.T("Standardní díly"), vm.StandardPartCommand, L.T("Přidat standardní díl – příruba, oko, trojúhelník… (Ctrl+Shift+N)")));
        navTop.Children.Add(NavItem("M4 20l1-5L15.5 4.5l4 4L9 19zM13.5 6.5l4 4M3 21h18",
            L.T("2D CAD – kreslení"), vm.DrawPartCommand, L.T("Nakreslit vlastní díl (Ctrl+Shift+D)")));
        navTop.Children.Add(NavItem("M3 5.5h18v4H3zM3 11.5h14v4H3zM3 17.5h9v3H3z",
            L.T("Sklad plechů"), vm.OpenWarehouseCommand, L.T("Plechy a zbytky ve skladu")));
        // The muted heading sits at the end of navTop, so it appears directly above the step list
        // that follows it.
        var flowHeading = Theme.Muted(new TextBlock
        {
            Text = L.T("Postup"),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(14, 12, 0, 2)
        });
        navTop.Children.Add(flowHeading);
        DockPanel.SetDock(navTop, Dock.Top);
        panel.Children.Add(navTop);

        // spodek lišty: domů, uložení, úpravy a nastavení
        var navBottom = new StackPanel { Margin = new Thickness(8, 8, 8, 10) };
        // Home calls ShowHome directly; it has no command in the view model.
        navBottom.Children.Add(Action(L.T("⌂ Domů"), new RelayCommand(ShowHome),
            L.T("Úvodní obrazovka: nový nebo poslední projekt")));
        navBottom.Children.Add(Action(L.T("💾 Uložit"), vm.SaveCommand, L.T("Uložit projekt (Ctrl+S)")));
        // The star column gives Undo the remaining width, and the Auto column keeps the Redo arrow
        // as narrow as its glyph.
        var undoRedo = new Grid();
        undoRedo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        undoRedo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        undoRedo.Children.Add(Action(L.T("↶ Zpět"), vm.UndoCommand, L.T("Vrátit poslední změnu (Ctrl+Z) – platí i pro nesting")));
        var redoBtn = Action("↷", vm.RedoCommand, L.T("Znovu (Ctrl+Y)"));
        Grid.SetColumn(redoBtn, 1);
        undoRedo.Children.Add(redoBtn);
        navBottom.Children.Add(undoRedo);
        // Same two-column layout as the undo row: a wide Settings button and a narrow theme toggle
        // beside it.
        var settingsRow = new Grid();
        settingsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        settingsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        settingsRow.Children.Add(Action(L.T("⚙ Nastavení"), vm.SettingsCommand, L.T("Nastavení programu, jazyk a výchozí hodnoty")));
        var themeBtn = Action("◐", vm.ToggleThemeCommand, L.T("Přepnout světlý / tmavý motiv"));
        Grid.SetColumn(themeBtn, 1);
        settingsRow.Children.Add(themeBtn);
        navBottom.Children.Add(settingsRow);
        navBottom.Children.Add(Icons.With(Action(L.T("O programu"), vm.AboutCommand, L.T("Verze programu a licence")),
            "M12 3a9 9 0 1 1 0 18a9 9 0 1 1 0-18zM9.5 9.5a2.5 2.5 0 1 1 3.5 2.3c-.7.4-1 .9-1 1.7M12 17h.01"));
        DockPanel.SetDock(navBottom, Dock.Bottom);
        panel.Children.Add(navBottom);

        panel.Children.Add(BuildStepList(compact: false));

        // The rail width is fixed at 238, so long translated labels must fit in it.
        var rail = new Border { Child = panel, Width = 238, BorderThickness = new Thickness(0, 0, 1, 0) };
        rail.SetResourceReference(Border.BackgroundProperty, "SN.Header");
        rail.SetResourceReference(Border.BorderBrushProperty, "SN.Border");
        return rail;
    }

    /// <summary>Kompaktní proužek s postupem: tlačítko Domů a kroky bez textů.</summary>
    private Border BuildStepStrip()
    {
        // In this strip the home button docks left and the compact step list, added last, fills
        // the rest of the width.
        var strip = new DockPanel { LastChildFill = true, Margin = new Thickness(4, 2, 4, 2) };

        var home = new Button
        {
            Content = "⌂",
            Command = new RelayCommand(ShowHome),
            ToolTip = L.T("Úvodní obrazovka: nový nebo poslední projekt"),
            Width = 44,
            MinHeight = 44,
            Margin = new Thickness(2),
            Focusable = false,
            FontSize = 18
        };
        var homeGhost = Theme.Ghost(home);
        DockPanel.SetDock(homeGhost, Dock.Left);
        strip.Children.Add(homeGhost);
        strip.Children.Add(BuildStepList(compact: true));

        // výchozí stav: skrytý
        var border = new Border { Child = strip, BorderThickness = new Thickness(0, 0, 0, 1), Visibility = Visibility.Collapsed };
        // The strip starts collapsed, so it takes no space until something makes it visible.
        border.SetResourceReference(Border.BackgroundProperty, "SN.Header");
        border.SetResourceReference(Border.BorderBrushProperty, "SN.Border");
        return border;
    }
}
