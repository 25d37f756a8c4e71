/*
 * Implements the layout animation, the settings toggles that drive it, the creation of the
 * window's commands, and creating, opening and saving projects. StartAnimation picks a sheet and
 * starts a DispatcherTimer. On each tick, AnimationTick or FlyTick raises _animationLimit, the
 * number of pieces shown on the sheet, then moves to the next sheet; StopAnimation ends the run.
 * The fly-in mode also uses _flyClock and FlyStaggerMs, which StartFlySheet resets for every
 * sheet. Opening and creating projects ask ConfirmDiscardChanges first, then rebuild state through
 * Session.Reset, and opening and saving record the path through AddRecent.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using PelmeTix.Domain;
using PelmeTix.Editor;
using PelmeTix.Geometry;
using PelmeTix.Dxf;
using PelmeTix.Persistence;
using PelmeTix.Licensing;

namespace PelmeTix.App;

/// <summary>
/// View-model hlavního okna: projekt, výběr, příkazy, postupy (princip MVVM).
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    // ---- animace rozmisťování ----

    /// <summary>
    /// Prodleva po doletu posledního kusu desky (ms), než animace přejde na další desku.
    /// </summary>
    private const double FlyLingerMs = 350;

    /// <summary>
    /// Čas od startu vletu aktuální desky (ms); mimo vlet <c>null</c>.
    /// Na každé desce se hodiny spouštějí znovu.
    /// </summary>
    public double? FlyTimeMs => _settings.FlyInAnimation && _animationTimer is not null ? _flyClock.Elapsed.TotalMilliseconds : null;

    /// <summary>Délka letu kusu (ms) podle zvoleného tempa.</summary>
    public double FlyDurationMs => FlySpeed switch
    {
        0 => 650,
        1 => 600,
        _ => 420,
    };

    /// <summary>Úhel vrtění kusu za letu (°) podle zvoleného tempa.</summary>
    public double FlySpinDegrees => FlySpeed switch
    {
        0 => 360,
        1 => 360,
        _ => 28,
    };

    /// <summary>Zvětšení kusu za letu (1 = bez něj) podle zvoleného tempa.</summary>
    public double FlyGrow => FlySpeed switch
    {
        0 => 1.5,
        1 => 1.2,
        _ => 0.6,
    };

    /// <summary>
    /// Tempo vletu (index do <see cref="FlySpeedChoices"/>), uložené v nastavení.
    /// 0 = každý kus zvlášť, 1 = více kusů najednou, 2 = rychle.
    /// </summary>
    public int FlySpeed
    {
        // The getter clamps whatever is stored in the settings, so a stored 5 reads as 2 and a
        // stored -1 reads as 0.
        get => Math.Clamp(_settings.FlyInSpeed, 0, 2);
        set
        {
            // The value is clamped before the comparison, so setting 7 when 2 is stored changes
            // nothing and raises no notification.
            value = Math.Clamp(value, 0, 2);
            if (value == _settings.FlyInSpeed) return;
            // Settings are replaced through a copy made with `with`, not edited in place.
            UpdateSettings(s => s with { FlyInSpeed = value });
            OnPropertyChanged();
        }
    }

    /// <summary>Popisky voleb tempa vletu.</summary>
    public static IReadOnlyList<string> FlySpeedChoices =>
    [
        L.T("Každý kus zvlášť"),
        L.T("Více kusů najednou"),
        L.T("Rychle"),
    ];

    /// <summary>
    /// The command is created on first use. It acts only on a boxed int parameter; any other type,
    /// such as the string "1", is ignored.
    /// </summary>
    public System.Windows.Input.ICommand FlySpeedCommand => _flySpeed ??= new RelayCommand<object>(p =>
    {
        if (p is int s) FlySpeed = s;
    });

    /// <summary>Zvuk nalezeného zlepšení při nestingu (nastavení).</summary>
    public bool ImprovementSoundOn
    {
        get => _settings.ImprovementSound;
        set
        {
            if (value == _settings.ImprovementSound) return;
            UpdateSettings(s => s with { ImprovementSound = value });
            OnPropertyChanged();
            // The sound plays only when the option is switched on, as a preview of what will be
            // heard.
            if (value) ImprovementSound.Play();
        }
    }

    /// <summary>
    /// Volitelný vlet rozmisťovaných kusů. Zapnutí zároveň zapne animaci nestingu
    /// a u hotového rozmístění ji rovnou spustí.
    /// </summary>
    public bool FlyInAnimation
    {
        get => _settings.FlyInAnimation;
        set
        {
            if (value == _settings.FlyInAnimation) return;
            // Switching fly-in on also forces AnimateNesting on. Switching it off leaves
            // AnimateNesting as it was, which is why both properties are notified.
            UpdateSettings(s => s with { FlyInAnimation = value, AnimateNesting = value || s.AnimateNesting });
            OnPropertyChanged();
            OnPropertyChanged(nameof(AnimateNesting));
            // zapnutí u hotového rozmístění rovnou spustí animaci
            if (value && !IsNesting && State.Layout.PlacementCount > 0) StartAnimation();
        }
    }

    /// <summary>
    /// The toggle goes through the property so that its side effects run, including the immediate
    /// start of the animation.
    /// </summary>
    public System.Windows.Input.ICommand ToggleFlyInCommand => _toggleFlyIn ??= new RelayCommand(() => FlyInAnimation = !FlyInAnimation);

    /// <summary>Spustí animaci rozmístění od aktuální desky — vletem, nebo postupným přidáváním kusů.</summary>
    private void StartAnimation()
    {
        // Any running animation is stopped first, so calling this again restarts from the current
        // sheet instead of stacking a second timer.
        StopAnimation();
        var sheets = State.Layout.Sheets;
        if (sheets.Count == 0) return;
        // Sheets that all have no placements have nothing to show, so no timer is started.
        if (sheets.Sum(s => s.Placements.Count) == 0) return;
        // _currentSheetIndex can be -1, for example right after a project is opened, and is then
        // clamped to the first sheet.
        _animationSheet = Math.Clamp(_currentSheetIndex, 0, sheets.Count - 1);

        if (_settings.FlyInAnimation)
        {
            // The stagger and the clock must be set before the first tick reads them.
            StartFlySheet();
            // A limit of 0 hides every piece, so the sheet starts empty and pieces appear one
            // after another.
            _animationLimit = 0;
            Selection.Clear();
            CurrentSheetIndex = _animationSheet;
            // A 16 ms interval at Render priority gives about 60 frames a second. FlyTick works
            // from the stopwatch, so late ticks do not slow the animation down.
            _animationTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
            _animationTimer.Tick += (_, _) => FlyTick();
            _animationTimer.Start();
            OnPropertyChanged(nameof(IsAnimating));
            CommandManager.InvalidateRequerySuggested();
            CanvasContentChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Counts the pieces from the starting sheet to the last one. The minimum of 1 prevents a
        // division by zero below.
        var total = Math.Max(1, sheets.Skip(_animationSheet).Sum(s => s.Placements.Count));
        // Spreads the reveal over about 2.5 s. For example, 50 pieces give a 50 ms interval, while
        // 500 pieces give 5 ms, which is raised to the 16 ms floor.
        var intervalMs = Math.Clamp(2500.0 / total, 16.0, 90.0);
        // When the interval hits its floor, several pieces are added per tick so the total time
        // stays near 2.5 s. For 500 pieces at 16 ms that is ceil(500*16/2500) = 4; for 50 pieces
        // at 50 ms it is 1.
        _animationStep = Math.Max(1, (int)Math.Ceiling(total * intervalMs / 2500.0));
        _animationLimit = 0;
        Selection.Clear();
        // The overlay is refreshed because the selection was just cleared.
        CanvasOverlayChanged?.Invoke(this, EventArgs.Empty);
        CurrentSheetIndex = _animationSheet;
        _animationTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(intervalMs) };
        _animationTimer.Tick += (_, _) => AnimationTick();
        _animationTimer.Start();
        OnPropertyChanged(nameof(IsAnimating));
        CommandManager.InvalidateRequerySuggested();
        CanvasContentChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Krok animace bez vletu: přidá další kusy, po zaplnění desky přejde na další.</summary>
    private void AnimationTick()
    {
        var sheets = State.Layout.Sheets;
        // Stops if the timer was cleared or the layout shrank below the sheet being animated.
        if (_animationTimer is null || _animationSheet >= sheets.Count)
        {
            StopAnimation();
            return;
        }
        var count = sheets[_animationSheet].Placements.Count;
        // A null limit counts as 0.
        var limit = (_animationLimit ?? 0) + _animationStep;
        // The first step past the end is clamped so the last pieces still appear. For 10 pieces
        // and a step of 4, the limit goes 0, 4, 8, 10; on the next tick 14 > 10 with 10 not below
        // 10, so the animation moves to the next sheet. A sheet with no pieces is skipped on its
        // first tick.
        if (limit > count && (_animationLimit ?? 0) < count)
        {
            limit = count;
        }
        else if (limit > count)
        {
            // There is no sheet after the last one, so the animation ends and the last sheet stays
            // fully shown.
            if (_animationSheet + 1 >= sheets.Count)
            {
                StopAnimation();
                return;
            }
            _animationSheet++;
            // The next sheet starts hidden and fills from zero.
            limit = 0;
            CurrentSheetIndex = _animationSheet;
        }
        _animationLimit = limit;
        CanvasContentChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Připraví vlet aktuální desky: prodlevu mezi kusy podle tempa a hodiny od nuly.</summary>
    private void StartFlySheet()
    {
        var sheets = State.Layout.Sheets;
        // Values below 1 are raised to 1, so an empty sheet still gives a finite stagger.
        var pieces = Math.Max(1, sheets[_animationSheet].Placements.Count);
        var remainingSheets = Math.Max(1, sheets.Count - _animationSheet);
        if (FlySpeed == 0)
        {
            // At speed 0, each piece starts when the previous one is 85% through its flight, which
            // is 650*0.85 = 552.5 ms.
            FlyStaggerMs = FlyDurationMs * 0.85;
        }
        else if (FlySpeed == 1)
        {
            // At speed 1, the whole sheet fits in about 3.5 s. For example, 20 pieces give
            // (3500-600)/20 = 145 ms, and 100 pieces give 29 ms; the result stays within 12 to 150
            // ms.
            FlyStaggerMs = Math.Clamp((3500.0 - FlyDurationMs) / pieces, 12.0, 150.0);
        }
        else
        {
            // At speed 2, about 9 s is shared among the sheets still to come, with each sheet
            // getting 1.3 to 2.6 s. For 3 sheets, 3000 is clamped to 2600; with 40 pieces the
            // stagger is (2600-420)/40 ≈ 54.5 ms.
            var sheetWindowMs = Math.Clamp(9000.0 / remainingSheets, 1300.0, 2600.0);
            FlyStaggerMs = Math.Clamp((sheetWindowMs - FlyDurationMs) / pieces, 4.0, 140.0);
        }
        // The clock restarts for every sheet, so FlyTimeMs and the tick logic measure from the
        // start of this sheet.
        _flyClock.Restart();
    }

    /// <summary>Krok vletu: podle uplynulého času pustí další kusy, po doletu posledního přejde na další desku.</summary>
    private void FlyTick()
    {
        var sheets = State.Layout.Sheets;
        if (_animationTimer is null || _animationSheet >= sheets.Count)
        {
            StopAnimation();
            return;
        }
        var count = sheets[_animationSheet].Placements.Count;
        var elapsed = _flyClock.Elapsed.TotalMilliseconds;
        // A sheet is done when its last piece has started at (count-1)*stagger, finished its
        // flight and lingered. For example, 10 pieces, a 54.5 ms stagger and a 420 ms flight give
        // 490.5+420+350 = 1260.5 ms.
        if (elapsed > (count - 1) * FlyStaggerMs + FlyDurationMs + FlyLingerMs)
        {
            if (_animationSheet + 1 >= sheets.Count)
            {
                StopAnimation();
                return;
            }
            _animationSheet++;
            CurrentSheetIndex = _animationSheet;
            StartFlySheet();
            // The new sheet is timed from zero, with the stagger StartFlySheet just computed for
            // it.
            elapsed = 0;
        }
        // Piece i starts at i*stagger, and the +1 shows the first piece at time 0. For example,
        // 120 ms at a 54.5 ms stagger gives 2+1 = 3 pieces, never more than count.
        _animationLimit = Math.Min(count, (int)(elapsed / FlyStaggerMs) + 1);
        CanvasContentChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---- příkazy ----

    public ICommand NewCommand { get; private set; } = null!;
    public ICommand OpenCommand { get; private set; } = null!;
    public ICommand OpenRecentCommand { get; private set; } = null!;
    public ICommand SaveCommand { get; private set; } = null!;
    public ICommand SaveAsCommand { get; private set; } = null!;
    public ICommand ImportDxfCommand { get; private set; } = null!;
    public ICommand ImportPartListCommand { get; private set; } = null!;
    public ICommand ExportPartListCommand { get; private set; } = null!;
    public ICommand MergeIdenticalCommand { get; private set; } = null!;
    public ICommand StandardPartCommand { get; private set; } = null!;
    public ICommand DrawPartCommand { get; private set; } = null!;
    public ICommand ImportToDrawingCommand { get; private set; } = null!;
    public ICommand EditPartInDrawingCommand { get; private set; } = null!;
    public ICommand ExportDxfCommand { get; private set; } = null!;
    public ICommand ExportPartDxfCommand { get; private set; } = null!;
    public ICommand UndoCommand { get; private set; } = null!;
    public ICommand RedoCommand { get; private set; } = null!;
    public ICommand DeleteCommand { get; private set; } = null!;
    public ICommand SelectAllCommand { get; private set; } = null!;
    public ICommand CopyCommand { get; private set; } = null!;
    public ICommand PasteCommand { get; private set; } = null!;
    public ICommand DuplicateCommand { get; private set; } = null!;
    public ICommand RotateCwCommand { get; private set; } = null!;
    public ICommand RotateCcwCommand { get; private set; } = null!;
    public ICommand MirrorCommand { get; private set; } = null!;
    public ICommand MirrorVerticalCommand { get; private set; } = null!;
    public ICommand MirrorPartGeometryCommand { get; private set; } = null!;
    public ICommand AddMirroredCopyCommand { get; private set; } = null!;
    public ICommand ToggleLockCommand { get; private set; } = null!;
    public ICommand MoveToSheetCommand { get; private set; } = null!;
    public ICommand FitCommand { get; private set; } = null!;
    public ICommand StartNestingCommand { get; private set; } = null!;
    public ICommand StopNestingCommand { get; private set; } = null!;
    public ICommand CancelNestingCommand { get; private set; } = null!;
    public ICommand ClearSheetCommand { get; private set; } = null!;
    public ICommand ClearAllCommand { get; private set; } = null!;
    public ICommand AddEmptySheetCommand { get; private set; } = null!;
    public ICommand RemoveSheetCommand { get; private set; } = null!;
    public ICommand PrevSheetCommand { get; private set; } = null!;
    public ICommand NextSheetCommand { get; private set; } = null!;
    public ICommand AddSheetStockCommand { get; private set; } = null!;
    public ICommand EditSheetStockCommand { get; private set; } = null!;
    public ICommand RemoveSheetStockCommand { get; private set; } = null!;
    public ICommand RemovePartsCommand { get; private set; } = null!;
    public ICommand PlaceRemainingCommand { get; private set; } = null!;
    public ICommand SettingsCommand { get; private set; } = null!;
    public ICommand ValidateCommand { get; private set; } = null!;
    public ICommand ShortcutsCommand { get; private set; } = null!;
    public ICommand AboutCommand { get; private set; } = null!;
    public ICommand OpenLogFolderCommand { get; private set; } = null!;
    public ICommand OpenAutosaveFolderCommand { get; private set; } = null!;
    public ICommand SamplesCommand { get; private set; } = null!;
    public ICommand ToggleGridCommand { get; private set; } = null!;
    public ICommand PartFillCommand { get; private set; } = null!;
    public ICommand SheetViewCommand { get; private set; } = null!;
    public ICommand ToggleSnapCommand { get; private set; } = null!;
    public ICommand ToggleLabelsCommand { get; private set; } = null!;
    public ICommand ToggleDimensionsCommand { get; private set; } = null!;
    public ICommand ToggleMarginCommand { get; private set; } = null!;
    public ICommand ToggleThemeCommand { get; private set; } = null!;
    public ICommand ClearIssuesCommand { get; private set; } = null!;

    /// <summary>
    /// Lets a synchronous command action start an async operation; the command returns at the
    /// operation's first await, and the task is not awaited by the caller.
    /// </summary>
    private static async void Fire(Func<Task> operation)
    {
        await operation();
    }

    /// <summary>
    /// Assigns every command property declared above. Most can-execute checks require IsNotNesting
    /// or IsEditable, and WPF re-evaluates them after CommandManager.InvalidateRequerySuggested.
    /// </summary>
    private void CreateCommands()
    {
        NewCommand = new RelayCommand(NewProject, () => IsNotNesting);
        OpenCommand = new RelayCommand(OnOpenProject, () => IsNotNesting);
        // A recent-file entry is enabled only when it carries a path.
        OpenRecentCommand = new RelayCommand<string>(p => Fire(() => OpenProjectAsync(p)), p => IsNotNesting && p is not null);
        SaveCommand = new RelayCommand(() => Fire(() => SaveAsync(false)), () => IsNotNesting);
        SaveAsCommand = new RelayCommand(() => Fire(() => SaveAsync(true)), () => IsNotNesting);
        ImportDxfCommand = new RelayCommand(OnImportDxf, () => IsEditable);
        ImportPartListCommand = new RelayCommand(() => Fire(() => ImportPartListAsync(null)), () => IsEditable);
        ExportPartListCommand = new RelayCommand(ExportPartList, () => IsEditable);
        // Merging needs at least two parts to compare.
        MergeIdenticalCommand = new RelayCommand(MergeIdenticalParts, () => IsEditable && Session.Current.Parts.Count > 1);
        StandardPartCommand = new RelayCommand(AddStandardPart, () => IsEditable);
        DrawPartCommand = new RelayCommand(DrawPart, () => IsEditable);
        ImportToDrawingCommand = new RelayCommand(OnDrawPart, CanDrawPart);
        ExportDxfCommand = new RelayCommand(ExportDxf, () => IsEditable && State.Layout.PlacementCount > 0);
        ExportPartDxfCommand = new RelayCommand(ExportPartDxf, () => IsEditable && Selection.Count == 1);
        EditPartInDrawingCommand = new RelayCommand(EditPartInDrawing, () => IsEditable && Selection.Count == 1);
        ShowPartIn3DCommand = new RelayCommand(ShowPartIn3D, HasPropertiesPart);
        // The selection is refreshed after undo or redo because the restored state may no longer
        // contain the selected placements.
        UndoCommand = new RelayCommand(() => { Session.Undo(); RefreshSelection(); }, () => IsNotNesting && Session.CanUndo);
        RedoCommand = new RelayCommand(() => { Session.Redo(); RefreshSelection(); }, () => IsNotNesting && Session.CanRedo);
        DeleteCommand = new RelayCommand(DeleteSelection, HasEditableSelection);
        SelectAllCommand = new RelayCommand(OnSelectAll, () => IsNotNesting && State.Layout.PlacementCount > 0);
        CopyCommand = new RelayCommand(CopySelection, () => IsNotNesting && Selection.Count > 0);
        PasteCommand = new RelayCommand(Paste, () => IsEditable && _clipboard is not null);
        DuplicateCommand = new RelayCommand(DuplicateSelection, HasEditableSelection);
        // -1 turns clockwise and +1 counterclockwise.
        RotateCwCommand = new RelayCommand(() => RotateSelection(-1), HasEditableSelection);
        RotateCcwCommand = new RelayCommand(() => RotateSelection(1), HasEditableSelection);
        MirrorCommand = new RelayCommand(OnMirrorHorizontal, HasEditableSelection);
        MirrorVerticalCommand = new RelayCommand(OnMirrorVertical, HasEditableSelection);
        MirrorPartGeometryCommand = new RelayCommand<List<Guid>>(OnMirrorPartShape, ids => IsNotNesting && ids is { Count: > 0 });
        AddMirroredCopyCommand = new RelayCommand<List<Guid>>(OnMirrorCopy, ids => IsNotNesting && ids is { Count: > 0 });
        ToggleLockCommand = new RelayCommand(ToggleLockSelection, () => IsNotNesting && Selection.Count > 0);
        // The parameter is a 0-based sheet index. The current sheet and indexes outside the sheet
        // list move nothing.
        MoveToSheetCommand = new RelayCommand<object>(OnMoveToSheet, CanMoveToSheet);
        // Fitting the view has no can-execute condition, so it stays available during nesting.
        FitCommand = new RelayCommand(() => FitRequested?.Invoke(this, EventArgs.Empty));
        StartNestingCommand = new RelayCommand(OnRunNesting, () => IsNotNesting && Session.Current.Parts.Count > 0);
        StopNestingCommand = new RelayCommand(StopNestingCore, () => IsNesting);
        CancelNestingCommand = new RelayCommand(CancelNesting, () => IsNesting);
        ClearSheetCommand = new RelayCommand(ClearSheet, () => IsNotNesting && State.Layout.PlacementCount > 0);
        ClearAllCommand = new RelayCommand(ClearLayout, () => IsNotNesting && State.Layout.PlacementCount > 0);
        AddEmptySheetCommand = new RelayCommand(AddEmptySheet, () => IsNotNesting);
        RemoveSheetCommand = new RelayCommand(RemoveCurrentSheet, () => IsNotNesting && HasCurrentSheet());
        // Sheet navigation is disabled at the first and last sheet, but it is not blocked while
        // nesting runs.
        PrevSheetCommand = new RelayCommand(() => CurrentSheetIndex--, () => CurrentSheetIndex > 0);
        NextSheetCommand = new RelayCommand(() => CurrentSheetIndex++, () => CurrentSheetIndex + 1 < State.Layout.Sheets.Count);
        AddSheetStockCommand = new RelayCommand(AddSheetStock, () => IsNotNesting);
        EditSheetStockCommand = new RelayCommand<SheetStockRowViewModel>(EditSheetStock, r => IsNotNesting && r is not null);
        RemoveSheetStockCommand = new RelayCommand<SheetStockRowViewModel>(RemoveSheetStock, CanDeleteSheets);
        RemovePartsCommand = new RelayCommand<IReadOnlyList<Guid>>(RemoveParts, ids => IsEditable && ids is { Count: > 0 });
        // PlaceRemaining is async and is started through Fire.
        PlaceRemainingCommand = new RelayCommand(() => Fire(PlaceRemaining), () => IsEditable && Unplaced.Count > 0);
        SettingsCommand = new RelayCommand(OpenSettings, () => IsNotNesting);
        ValidateCommand = new RelayCommand(ValidateLayout, () => IsNotNesting && State.Layout.PlacementCount > 0);
        ShortcutsCommand = new RelayCommand(OpenShortcuts);
        AboutCommand = new RelayCommand(OpenAbout);
        OpenLogFolderCommand = new RelayCommand(OpenLogFolder);
        OpenAutosaveFolderCommand = new RelayCommand(OpenAutosaveFolder);
        SamplesCommand = new RelayCommand(ImportSamples, () => IsNotNesting);
        ToggleGridCommand = new RelayCommand(ToggleGrid);
        PartFillCommand = new RelayCommand<PartFillStyle>(style => PartFill = style);
        SheetViewCommand = new RelayCommand<object>(ChangeSheetView);
        ToggleSnapCommand = new RelayCommand(ToggleSnap);
        ToggleLabelsCommand = new RelayCommand(ToggleLabels);
        ToggleDimensionsCommand = new RelayCommand(ToggleDimensions);
        ToggleMarginCommand = new RelayCommand(ToggleMargin);
        ToggleThemeCommand = new RelayCommand(ToggleTheme);
        ClearIssuesCommand = new RelayCommand(ClearIssues, CanClearIssues);
        // The workflow, sheet and bulk commands are assigned in separate methods, after the ones
        // above.
        CreateWorkflowCommands();
        CreateSheetCommands();
        CreateBulkCommands();
    }

    /// <summary>Při neuložených změnách se zeptá, zda je uložit; vrací, zda se smí pokračovat.</summary>
    public bool ConfirmDiscardChanges()
    {
        // A session with no unsaved changes continues without asking.
        if (!Session.IsDirty) return true;
        // Save continues only if SaveSync succeeds, so a cancelled or failed save keeps the
        // current project. Discard continues, and any other answer cancels.
        return Ui.AskSaveChanges(State.Name) switch
        {
            SaveChoice.Save => SaveSync(),
            SaveChoice.Discard => true,
            _ => false,
        };
    }

    private void NewProject()
    {
        if (!ConfirmDiscardChanges()) return;
        _partIssues.Clear();
        Issues.Clear();
        Selection.Clear();
        // The new project has no file path, so the first save asks where to store it.
        Session.Reset(_settings.CreateNewProject(), null);
        CurrentStep = StepParts;
        StatusText = L.T("Nový projekt.");
        FitRequested?.Invoke(this, EventArgs.Empty);
    }

    // ---- soubory (argv, příkaz, recent) ----

    /// <summary>Otevře / importuje soubory: projekt nebo zakázku NFB (mezi nimi první), ostatní jako DXF výkresy.</summary>
    public async Task OpenFilesAsync(IEnumerable<string> paths)
    {
        var files = new List<string>();
        foreach (var p in paths)
        {
            // Existing files are taken as they are. Paths that are neither a file nor a folder are
            // dropped without a message.
            if (File.Exists(p)) { files.Add(p); continue; }
            if (Directory.Exists(p)) // celá složka dílů — přidat najednou
            {
                // Folders are searched recursively. An I/O or permission error is logged and skips
                // only that folder.
                try { files.AddRange(DrawingFiles.Enumerate(p, SearchOption.AllDirectories)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _log.Warning($"Složku {p} nelze projít: {ex.Message}"); }
            }
        }
        // Nothing happens while the project cannot be edited, even if files were found.
        if (files.Count == 0 || !IsEditable) return;
        // první projekt otevřít, ostatní soubory i složky jako díly
        var project = files.FirstOrDefault(f => ProjectSerializer.IsProjectFile(f) || NfbImporter.IsNfb(f));
        // Only the first project or NFB file is opened, and the DXF import waits until it has
        // loaded.
        if (project is not null) await OpenProjectAsync(project);
        var dxfs = files.Where(DrawingFiles.IsImportable).ToList();
        if (dxfs.Count > 0) await ImportDxfAsync(dxfs);
    }

    public async Task OpenProjectAsync(string? path)
    {
        if (!ConfirmDiscardChanges()) return;
        // With no path given, a file dialog asks for one; cancelling it returns null and ends the
        // method.
        path ??= Ui.OpenFiles(L.T("Otevřít projekt"), ProjectOpenFilter, false).FirstOrDefault();
        if (path is null) return;

        IsBusy = true;
        try
        {
            // Zakázka NFB se otevře jako nový projekt bez cesty (uloží se jako projekt) a s hláškami importu.
            bool nfb = NfbImporter.IsNfb(path);
            // Only an NFB order yields import issues; a project file comes with an empty list.
            var (loaded, issues) = nfb ? await _fileService.LoadNfbAsync(path) : (await _fileService.LoadAsync(path), []);
            _partIssues.Clear();
            Issues.Clear();
            Selection.Clear();
            // The sheet index is set to -1 before the reset, so the previous project's index is
            // not carried over.
            _currentSheetIndex = -1;
            // An NFB order gets no path, so saving it asks for a new project file. It is still
            // added to the recent list.
            Session.Reset(loaded, nfb ? null : path);
            AddRecent(path);
            // Each import issue is shown with the name of the order file it came from.
            foreach (var i in issues) Issues.Add(new IssueRowViewModel(i.Severity, i.Message, i.PartName, Path.GetFileName(path)));
            StatusText = L.T("Otevřen projekt {0}.", Path.GetFileName(path));
            FitRequested?.Invoke(this, EventArgs.Empty);
            // animace rozmístění proběhne už při otevření — "vidět rozmístění"
            if (_settings.FlyInAnimation && State.Layout.PlacementCount > 0) { CurrentSheetIndex = 0; StartAnimation(); }
        }
        catch (ProjectFormatException ex)
        {
            // Only ProjectFormatException is reported here; IsBusy is cleared in every case.
            _log.Error($"Otevření projektu {path} selhalo.", ex);
            Ui.ShowError(L.T("Projekt nelze otevřít"), ex.Message);
        }
        finally { IsBusy = false; }
    }

    private async Task<bool> SaveAsync(bool saveAs)
    {
        // A legacy file maps to the same name with the current extension. For example, "a.nest"
        // becomes "a" plus ProjectSerializer.Extension, unless that file already exists; then the
        // result is null and the dialog opens.
        var path = SavePathOf(Session.FilePath);
        if (saveAs || path is null)
        {
            // Save As, or having no usable path, opens the dialog with a suggested name.
            // Cancelling it returns false.
            path = Ui.SaveFile(L.T("Uložit projekt"), ProjectFilter, SuggestedFileName() + ProjectSerializer.Extension);
            if (path is null) return false;
        }
        IsBusy = true;
        try
        {
            // The session object is captured before the await, so the write covers exactly this
            // state.
            var snapshot = Session.Current;
            await _fileService.SaveAsync(snapshot, path);
            // zůstane dirty, když se mezitím rozpracovala dodatečná změna snapshotu
            if (ReferenceEquals(snapshot, Session.Current)) Session.MarkSaved(path);
            AddRecent(path);
            StatusText = L.T("Uloženo: {0}", path);
            return true;
        }
        catch (ProjectFormatException ex)
        {
            _log.Error("Uložení selhalo.", ex);
            Ui.ShowError(L.T("Projekt nelze uložit"), ex.Message);
            return false;
        }
        finally { IsBusy = false; }
    }

    // starší formát (.nest) je jen čtecí — ukládá se do nového projektu (ProjectSerializer.Extension); existuje-li už, cesta se nechá vybrat znovu
    private static string? SavePathOf(string? path) =>
        path is null || !ProjectSerializer.IsLegacyFile(path) ? path
        : !File.Exists(Path.ChangeExtension(path, ProjectSerializer.Extension)) ? Path.ChangeExtension(path, ProjectSerializer.Extension) : null;

    /// <summary>
    /// This synchronous save is what ConfirmDiscardChanges calls. Unlike SaveAsync, it does not set
    /// IsBusy and asks for a path only when SavePathOf yields none.
    /// </summary>
    private bool SaveSync()
    {
        var path = SavePathOf(Session.FilePath) ?? Ui.SaveFile(L.T("Uložit projekt"), ProjectFilter, SuggestedFileName() + ProjectSerializer.Extension);
        if (path is null) return false;
        try
        {
            ProjectSerializer.Save(Session.Current, path, true);
            Session.MarkSaved(path);
            AddRecent(path);
            return true;
        }
        catch (ProjectFormatException ex)
        {
            Ui.ShowError(L.T("Projekt nelze uložit"), ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The recent list is kept in the settings and updated by the WithRecentFile copy.
    /// </summary>
    private void AddRecent(string path) => UpdateSettings(s => s.WithRecentFile(path));

    // ---- import DXF ----

    public Task ImportDxfAsync(IReadOnlyList<string> files) => ImportDxfAsync(files, null);
}
