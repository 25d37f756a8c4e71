using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Threading;
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Editor;
using PelmeTix.Geometry;
using PelmeTix.Infrastructure;
using PelmeTix.Licensing;
using PelmeTix.Nesting;

namespace PelmeTix.App;

/// <summary>
/// Jádro hlavního modelu: relace s historií, služby (import, nesting, soubory, licence), automatická záloha
/// a obnova všech seznamů a textů po každé změně projektu.
/// </summary>
public sealed partial class MainViewModel
{
    private readonly Stopwatch _runClock = new();
    private readonly Stopwatch _flyClock = new();
    private readonly MaxedSheets _maxedSheets = new();
    private readonly Dictionary<Guid, List<ImportIssue>> _partIssues = new();
    private List<(Guid PartId, double OffsetX, double OffsetY, double Angle, MirrorMode Mirror)>? _clipboard;
    private IReadOnlyDictionary<Guid, PlacementStatus> _statuses = new Dictionary<Guid, PlacementStatus>();
    private IReadOnlyList<ThicknessPreset> _presetList = [];
    private int _currentSheetIndex = -1;
    private int _animationStep = 1;
    private DateTimeOffset _nextAutoUpdateCheck;
    private double _warehouseOfferDeclinedFor = -1;
    private bool _overviewUnfitted;
    private ICommand? _selectStocks;
    private string _statusText = "";
    private string _windowTitle = "";
    private string _cursorText = "";
        private string _progressText = "";
    private string _orderFilter = AllOrdersChoice;
    private string _importOrder = "";
    private string _bulkOrder = "";
    private string _bulkQuantity = "";
    private string _bulkMaterial = "";
    private string _bulkThickness = "";
    private int _bulkRotationIndex = -1;
    private int _bulkPriorityIndex = -1;
    private string _checkedPartsText = "";
    private string _selectedStocksSummary = "";
    private string _propHeader = "";
    private string _propInfo = "";
    private string _propName = "";
    private string _propQuantity = "";
    private string _propX = "";
    private string _propY = "";
    private string _propRotation = "";
    private int _propPriorityIndex = -1;
    private string _propMaterial = "";
    private string _propThickness = "";
    private string _propRotationCustom = "";
    private string _propPreferredAngle = "";
    private string _statUtilization = "–";
    private string _statWaste = "–";
    private string _statSheets = "0";
    private string _statParts = "";
    private string _statCutLength = "–";
    private string _statEffective = "–";
    private string _statPierces = "–";
    private string _statSheetUtilization = "–";
    private string _statSheetWaste = "–";
    private string _statSheetParts = "–";
    private string _statSheetUsed = "–";
    private string _spacingText = "";
    private string _marginText = "";
    private string _commonLineGapText = "";
    private string _timeLimitText = "";
    private bool _isOptimize;
    private bool _partInPart;
    private bool _autoMirror;
    private string _optAttemptText = "";
    private string _optBestText = "";
    private string _optWasteText = "";
    private string _optStrategyText = "";
    private string _optTimeText = "";
    private string _optStateText = "";
    private string _newBestText = "";
    private string _resultSummary = "";
    private string _grateRiskText = "";
    private string _warehouseOfferText = "";
    private string _lastQuoteCustomer = "";
    private string _step1Summary = "";
    private string _step2Summary = "";
    private string _step3Summary = "";
    private string _step4Summary = "";
    private string _step5Summary = "";
    private string _stepHint = "";
    private string _nextStepText = "";
    private string _sheetEstimateText = "";
    private string _jobEstimateText = "";
    private string _exportWarning = "";
    private string _lastExportText = "";

    public MainViewModel(AppSettings settings, ISettingsStore store, IAppLog log, AppPaths paths, LicenseManager licenseManager)
    {
        _settings = settings;
        _settingsStore = store;
        _log = log;
        _paths = paths;
        License = licenseManager;
        _units = new UnitFormatter(settings.Units, settings.DecimalPlaces);
        _importService = new ImportService(log);
        _nestingService = new NestingService(log);
        _fileService = new ProjectFileService(log);
        Session = new EditorSession(settings.CreateNewProject(), settings.UndoLimit);
        Session.Changed += OnSessionChanged;
        // Stav licence se může změnit ve vlákně kontroly online; titulek se obnoví ve vlákně okna.
        var dispatcher = Dispatcher.CurrentDispatcher;
        // The dispatcher is captured in the constructor, so the model must be created on the
        // window thread. Otherwise title updates would be queued to the wrong dispatcher.
        License.StatusChanged += (_, _) => dispatcher.BeginInvoke(UpdateTitle);
        CreateCommands();
        // The interval is at least one minute, so an autosave setting of 0 or below still
        // autosaves every minute. Without the floor, a negative value would be rejected by
        // DispatcherTimer.
        _autosaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(Math.Max(1, settings.AutosaveMinutes)) };
        _autosaveTimer.Tick += (_, _) => Autosave();
        _autosaveTimer.Start();
        ResetOptimizationProgress();
    }

    /// <summary>Služby okna (dialogy, zprávy); okno je předá při svém vytvoření.</summary>
    private IUiServices Ui => _ui;

    /// <summary>Okno se předá modelu dřív, než se staví jeho stránky; pak se naplní všechny seznamy a texty.</summary>
    public void AttachUi(IUiServices ui)
    {
        _ui = ui;
        RefreshFromSession();
    }

    /// <summary>Upravovaný projekt s historií zpět/znovu.</summary>
    public EditorSession Session { get; }

    /// <summary>Zobrazovaný stav: průběžný náhled výpočtu, jinak aktuální projekt.</summary>
    public ProjectState State => Session.Displayed;

    public AppSettings Settings => _settings;
    public UnitFormatter Units => _units;
    public string UnitSymbol => _units.Symbol;
    public PlacementChecker Checker { get; } = new();

    public ObservableCollection<PartRowViewModel> Parts { get; } = [];
    public ObservableCollection<SheetStockRowViewModel> SheetStocks { get; } = [];
    public ObservableCollection<SheetTabViewModel> Sheets { get; } = [];
    public ObservableCollection<IssueRowViewModel> Issues { get; } = [];
    public ObservableCollection<AttemptRowViewModel> AttemptHistory { get; } = [];
    public ObservableCollection<string> OrderNames { get; } = [];
    public ObservableCollection<string> OrderChoices { get; } = [];
    public ObservableCollection<OrientationPreview> Orientations { get; } = [];

    /// <summary>Vybrané kusy (umístění) na aktuálním plechu.</summary>
    public HashSet<Guid> Selection { get; } = [];

    /// <summary>Právě tažené kusy s náhledem polohy; mimo tažení <c>null</c>.</summary>
    public DragState? Drag { get; private set; }

    /// <summary>Body grafu průběhu: čas běhu (s) a nejlepší využití.</summary>
    public List<(double Seconds, double Utilization)> ProgressPoints { get; } = [];

    /// <summary>Vytížení procesoru během běhu: čas (s) a podíl 0–1.</summary>
    public List<(double Seconds, double Load)> CpuSamples { get; } = [];

    /// <summary>Zlepšení posledního bodu grafu v procentních bodech (NaN u prvního).</summary>
    public double LastImprovementPoints { get; private set; } = double.NaN;

    /// <summary>Prodleva mezi starty letu kusů (ms) na aktuální desce.</summary>
    public double FlyStaggerMs { get; private set; } = 1;

    public event EventHandler? CanvasContentChanged;
    public event EventHandler? CanvasOverlayChanged;
    public event EventHandler? FitRequested;
    public event EventHandler? ThemeChanged;

    public bool IsNesting
    {
        get => _isNesting;
        private set
        {
            if (!Set(ref _isNesting, value)) return;
            OnPropertyChanged(nameof(IsNotNesting));
            OnPropertyChanged(nameof(IsEditable));
            OnPropertyChanged(nameof(IsRenesting));
            // Po konci běhu se celé zobrazení sladí s výsledkem (během běhu jen rychlý přehled plechů).
            if (value) RefreshWorkflow();
            else RefreshFromSession();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsNotNesting => !IsNesting;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!Set(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(IsEditable));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Projekt jde upravovat: neběží výpočet ani import či export.</summary>
    public bool IsEditable => !IsNesting && !IsBusy;

    public string StatusText { get => _statusText; set => Set(ref _statusText, value ?? ""); }
    public string WindowTitle { get => _windowTitle; private set => Set(ref _windowTitle, value); }
    public string CursorText { get => _cursorText; private set => Set(ref _cursorText, value); }
    public double ProgressValue { get => _progressValue; private set => Set(ref _progressValue, value); }
    public string ProgressText { get => _progressText; private set => Set(ref _progressText, value ?? ""); }

    /// <summary>Model žádá otevřít (true) nebo zavřít přehled všech plechů.</summary>
    public bool OverviewUnfitted => _overviewUnfitted;

    public bool LivePreview
    {
        get => _settings.LivePreview;
        set
        {
            if (value == _settings.LivePreview) return;
            UpdateSettings(s => s with { LivePreview = value });
            OnPropertyChanged();
        }
    }

    public PartFillStyle PartFill
    {
        get => _settings.PartFill;
        set
        {
            if (value == _settings.PartFill) return;
            UpdateSettings(s => s with { PartFill = value }, redraw: true);
        }
    }

    public SheetViewMode SheetView
    {
        get => _settings.SheetView;
        set
        {
            if (value == _settings.SheetView) return;
            UpdateSettings(s => s with { SheetView = value }, redraw: true);
            FitRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Předvolby časového limitu pro výběr (lze napsat i vlastní).</summary>
    public IReadOnlyList<string> TimeLimitChoices { get; } =
        OptimizationChoices.TimePresets.Select(OptimizationChoices.FormatTime).ToList();

    /// <summary>Z kroku Nesting zpět na výběr plechů.</summary>
    public ICommand SelectStocksCommand => _selectStocks ??= new RelayCommand(() => CurrentStep = StepSheets);

    public int CurrentSheetIndex
    {
        get => _currentSheetIndex;
        set
        {
            int count = State.Layout.Sheets.Count;
            // The index is clamped to existing sheets, and -1 means no sheet. With 3 sheets, 7
            // becomes 2 and -5 becomes 0. With no sheets, any value gives -1.
            int index = count == 0 ? -1 : Math.Clamp(value, 0, count - 1);
            // Choosing the sheet that is already current changes nothing and keeps the selection.
            if (index == _currentSheetIndex) return;
            _currentSheetIndex = index;
            // Výběr patří k plechu – na jiném plechu začíná prázdný.
            Selection.Clear();
            OnPropertyChanged();
            OnPropertyChanged(nameof(CurrentSheet));
            OnPropertyChanged(nameof(CurrentSheetTab));
            OnPropertyChanged(nameof(SheetNavText));
            UpdateStatuses();
            RefreshStatistics();
            RefreshProperties();
            CanvasContentChanged?.Invoke(this, EventArgs.Empty);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public SheetLayout? CurrentSheet =>
        _currentSheetIndex >= 0 && _currentSheetIndex < State.Layout.Sheets.Count ? State.Layout.Sheets[_currentSheetIndex] : null;

    public SheetStock? CurrentStock => CurrentSheet is { } sheet ? State.FindSheetStock(sheet.SheetStockId) : null;

    public SheetTabViewModel? CurrentSheetTab
    {
        get => _currentSheetIndex >= 0 && _currentSheetIndex < Sheets.Count ? Sheets[_currentSheetIndex] : null;
        // Null and tabs that are not in Sheets are ignored. The tab's position in Sheets becomes
        // the sheet index.
        set { if (value is not null && Sheets.IndexOf(value) is >= 0 and var i) CurrentSheetIndex = i; }
    }

    /// <summary>
    /// Změní nastavení; <paramref name="redraw"/> překreslí plech, <paramref name="save"/> = false nechá změnu
    /// jen v paměti (uloží se s další ukládanou změnou).
    /// </summary>
    public void UpdateSettings(Func<AppSettings, AppSettings> change, bool redraw = false, bool save = true)
    {
        var before = _settings;
        var next = change(before);
        // Settings are compared by value. A change that yields equal settings is neither saved nor
        // announced.
        if (next == before) return;
        _settings = next;
        if (save) _settingsStore.Save(next);
        // The timer interval is only touched when the autosave minutes actually changed.
        if (next.AutosaveMinutes != before.AutosaveMinutes)
            _autosaveTimer.Interval = TimeSpan.FromMinutes(Math.Max(1, next.AutosaveMinutes));
        OnPropertyChanged(nameof(Settings));
        if (next.PartFill != before.PartFill) OnPropertyChanged(nameof(PartFill));
        if (next.SheetView != before.SheetView) OnPropertyChanged(nameof(SheetView));
        if (next.Theme != before.Theme) ThemeChanged?.Invoke(this, EventArgs.Empty);
        if (next.Units != before.Units || next.DecimalPlaces != before.DecimalPlaces || next.Theme != before.Theme)
        {
            // Jednotky a motiv se propíší do všech textů, tabulek a náhledů.
            _units = new UnitFormatter(next.Units, next.DecimalPlaces);
            OnPropertyChanged(nameof(Units));
            OnPropertyChanged(nameof(UnitSymbol));
            RefreshFromSession();
        }
        else if (redraw)
        {
            // Only needed in this branch, because the full refresh above already raises
            // CanvasContentChanged.
            CanvasContentChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnSessionChanged(object? sender, ChangeKind kind)
    {
        // Průběžný náhled výpočtu mění jen plechy – stačí rychlý přehled a překreslení.
        if (kind == ChangeKind.Preview && IsNesting)
        {
            SyncSheetCount();
            CanvasContentChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        RefreshFromSession();
    }

    /// <summary>Sladí seznamy, texty a plátno se stavem relace.</summary>
    public void RefreshFromSession()
    {
        var state = State;
        // Výběr smí držet jen kusy, které v rozmístění ještě jsou.
        Selection.RemoveWhere(id => state.Layout.Find(id) is null);
        SyncParts(state);
        SyncStocks(state);
        SyncOrders(state);
        // During a run only the number of sheet tabs is kept in step. The full sheet sync happens
        // when IsNesting turns false.
        if (IsNesting) SyncSheetCount();
        else SyncSheets();
        UpdateStatuses();
        RefreshStockSummary(state);
        RefreshStatistics();
        RefreshNestingPanel();
        RefreshProperties();
        SyncBulkValues();
        RefreshWorkflow();
        UpdateTitle();
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(CurrentSheet));
        OnPropertyChanged(nameof(Unplaced));
        OnPropertyChanged(nameof(ProjectThicknessMm));
        OnPropertyChanged(nameof(ExportSummaryText));
        OnPropertyChanged(nameof(ExportPresetText));
        CanvasContentChanged?.Invoke(this, EventArgs.Empty);
        CommandManager.InvalidateRequerySuggested();
    }

    private void SyncParts(ProjectState state)
    {
        // The lookup is built before any removal. Rows removed below are still in it, but their
        // parts are no longer in the state, so they are never looked up. ToDictionary needs unique
        // row ids.
        var existing = Parts.ToDictionary(r => r.Id);
        // Rows are removed from the end so the indexes still to be visited stay valid.
        for (var i = Parts.Count - 1; i >= 0; i--)
            if (state.FindPart(Parts[i].Id) is null) Parts.RemoveAt(i);
        for (var i = 0; i < state.Parts.Count; i++)
        {
            var part = state.Parts[i];
            if (!existing.TryGetValue(part.Id, out var row))
            {
                row = new PartRowViewModel(this, part.Id);
                // Rows are inserted or moved so that, after step i, the first i+1 rows follow the
                // order of state.Parts. Existing rows are updated in place instead of being
                // recreated.
                Parts.Insert(Math.Min(i, Parts.Count), row);
            }
            else if (Parts.IndexOf(row) is var at && at != i)
            {
                // The target is clamped because rows later in the order may not have been
                // positioned yet.
                Parts.Move(at, Math.Min(i, Parts.Count - 1));
            }
            // All import issues of the part go into one text, one per line. The text is null when
            // the part has none.
            string? issues = _partIssues.TryGetValue(part.Id, out var list) && list.Count > 0
                ? string.Join("\n", list.Select(x => x.Message)) : null;
            row.Update(part, state.PlacedCount(part.Id), _units, issues, IsPartMarkedWithError(part));
        }
    }

    /// <summary>Po zpět/znovu: výběr bez zmizelých kusů a vlastnosti podle něj.</summary>
    private void RefreshSelection()
    {
        Selection.RemoveWhere(id => FindPlacement(id) is null);
        RefreshProperties();
        CanvasOverlayChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Zastaví animaci skládání a ukáže plech celý.</summary>
    public void StopAnimation()
    {
        // Calling this when no animation runs does nothing.
        if (_animationTimer is null) return;
        _animationTimer.Stop();
        _animationTimer = null;
        _animationLimit = null;
        _flyClock.Stop();
        OnPropertyChanged(nameof(IsAnimating));
        CommandManager.InvalidateRequerySuggested();
        CanvasContentChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---- výpočet ----

    /// <summary>Zastaví výpočet; engine vrátí nejlepší dosavadní řešení. <paramref name="forSave"/> = zastavení před uložením.</summary>
    private void StopNesting(bool forSave)
    {
        // This is a no-op outside a run, and also when the run was already asked to stop. A second
        // request keeps the first status text and the first stop time.
        if (!IsNesting || _nestingCts is null || _nestingCts.IsCancellationRequested) return;
        // The first stop request's time is kept; later requests do not move it.
        _cancelRequestedAt ??= _runClock.Elapsed;
        StatusText = forSave ? L.T("Zastavuji výpočet před uložením…") : L.T("Zastavuji výpočet – ponechám nejlepší řešení…");
        _nestingCts.Cancel();
    }

    /// <summary>Zruší výpočet a jeho výsledek zahodí; rozmístění zůstane, jak bylo.</summary>
    private void CancelNesting()
    {
        if (!IsNesting) return;
        // The flag is set before the token is cancelled, so the awaiting run sees it when the
        // engine returns.
        _discardNestingResult = true;
        StopNesting(false);
        // This replaces the "stopping" message written by StopNesting.
        StatusText = L.T("Ruším výpočet…");
    }

    /// <summary>Interval živého náhledu: u větších zakázek řidší, ať překreslování nebrzdí výpočet.</summary>
    private static TimeSpan LiveInterval(ProjectState state) =>
        TimeSpan.FromMilliseconds(Math.Clamp(200 + 2 * state.TotalRequired, 250, 1500));

    private void OnNestingProgress(NestingProgress p)
    {
        // Hlášení doputují přes dispečer i po konci běhu – ta už nic nemění.
        if (!IsNesting) return;
        OnOptimizationProgress(p);
        // Best layouts without any placement do not replace the last useful one.
        if (p.BestLayout is { PlacementCount: > 0 } best) _lastBestLayout = best;
        // The bar only moves forward and stops at 100. A report of 35 after 40 leaves it at 40.
        if (p.Percent > ProgressValue) ProgressValue = Math.Min(100, p.Percent);
        ProgressText = L.T("Nesting: {0:0} % · plechů {1} · využití {2}", ProgressValue, p.SheetsUsed,
            p.BestUtilization.ToString("P1", CultureInfo.CurrentCulture));
        _progressTextAt = _runClock.Elapsed;
        // The live preview is throttled to at most one update per 100 ms of tick count. It is
        // built on the current project, with only the layout swapped.
        if (p.LiveLayout is { } live && Environment.TickCount64 >= _liveNextTicks)
        {
            _liveNextTicks = Environment.TickCount64 + 100;
            Session.SetPreview(Session.Current with { Layout = live });
            // The first preview with sheets selects the first sheet if none was shown.
            if (_currentSheetIndex < 0 && live.Sheets.Count > 0) CurrentSheetIndex = 0;
        }
    }

    /// <summary>
    /// Průběh výpočtu jednoho plechu v hromadné úloze: zpráva do průběhu a rozpracovaný plech do náhledu
    /// (kusy zamčené jen pro výpočet se ukážou s původním zámkem).
    /// </summary>
    private void HandleSharedLayoutProgress(ProjectState current, IReadOnlySet<Guid> userLocked, NestingProgress p)
    {
        if (!IsNesting) return;
        if (!string.IsNullOrEmpty(p.Message))
        {
            ProgressText = p.Message;
            _progressTextAt = _runClock.Elapsed;
        }
        // Only reports carrying exactly one sheet are shown. A sheet id not found in the current
        // layout is ignored.
        if (p.LiveLayout is not { Sheets.Count: 1 } live) return;
        var sheet = live.Sheets[0];
        int index = current.Layout.Sheets.FindIndex(s => s.Id == sheet.Id);
        if (index < 0) return;
        var shown = sheet with
        {
            Placements = [.. sheet.Placements.Where(pl => current.FindPart(pl.PartId) is not null)
                .Select(pl => pl with { Locked = userLocked.Contains(pl.Id) })],
        };
        Session.SetPreview(current with { Layout = current.Layout with { Sheets = current.Layout.Sheets.SetItem(index, shown) } });
    }

    /// <summary>Využití celé úlohy po plechách do panelu průběhu.</summary>
    private void ShowSheetJobUtilization(double utilization)
    {
        var culture = CultureInfo.CurrentCulture;
        OptBestText = L.T("Nejlepší využití*: {0}", utilization.ToString("P2", culture));
        // Waste is the complement of utilization. For example, 0.8734 shows as 87.34 % used and
        // 12.66 % waste.
        OptWasteText = L.T("Odpad: {0}", (1 - utilization).ToString("P2", culture));
    }

    /// <summary>Zlepšené rozmístění úlohy po plechách: bod grafu, využití a překreslení.</summary>
    private void ShowSheet(ProjectState working)
    {
        double utilization = LayoutAnalysis.ComputeMetrics(working).EffectiveUtilization;
        // The first point is always added; later points only when utilization improves. This keeps
        // the graph rising.
        if (ProgressPoints.Count == 0 || utilization > ProgressPoints[^1].Utilization) AddProgressPoint(utilization);
        ShowSheetJobUtilization(utilization);
        CanvasContentChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Doplní chybějící kusy: dosavadní rozmístění jde do výpočtu jako výchozí, zamčené kusy zůstanou na místě.
    /// </summary>
    private async Task PlaceRemaining()
    {
        // A second start while a run is active is ignored.
        if (IsNesting) return;
        // The starting state is captured before the run. It is both the initial layout and the
        // baseline for the count of newly placed pieces.
        ProjectState start = Session.Current;
        StopAnimation();
        _nestingCts = new CancellationTokenSource();
        _discardNestingResult = false;
        // Setting IsNesting raises its refresh and disables editing before the run starts.
        IsNesting = true;
        ProgressValue = 0;
        ProgressText = L.T("Nesting: 0 %");
        ResetOptimizationProgress();
        StartRunClock();
        BeginWatchdog(0);
        Selection.Clear();
        StatusText = L.T("Umisťuji zbývající kusy…");
        try
        {
            // One pass (Fast) from the current layout: an Optimize search would also try layouts without it.
            var input = start with { Nesting = start.Nesting with { KeepLockedPlacements = true, MaxThreads = _settings.MaxThreads, Strategy = NestingStrategy.Fast } };
            NestingResult result = await _nestingService.RunAsync(input, new Progress<NestingProgress>(OnNestingProgress),
                _nestingCts.Token, TimeSpan.Zero, start.Layout);
            // Returning here still runs the finally block, so the run state is always cleared.
            if (_discardNestingResult)
            {
                StatusText = L.T("Nesting zrušen, rozmístění nezměněno.");
                return;
            }
            // The count is taken from the captured start. With 40 placements before and 52 after,
            // the message reports 12. The Max keeps the number from going negative if the result
            // holds fewer placements.
            int before = start.Layout.PlacementCount;
            // Applying through the session makes the result one undoable step, which the status
            // text points to.
            Session.Execute(L.T("Umístit zbývající kusy"), s => ProjectOperations.ApplyLayout(s, result.Layout));
            ApplyOptimizationResult(result);
            StatusText = L.T("Umístěno dalších {0} ks; neumístěno zůstává {1} ks. Vrátit Ctrl+Z.",
                Math.Max(0, result.Layout.PlacementCount - before), result.Unplaced.Values.Sum());
        }
        catch (OperationCanceledException)
        {
            StatusText = L.T("Nesting zrušen.");
        }
        catch (Exception ex)
        {
            _log.Error("Umístění zbývajících kusů selhalo.", ex);
            Ui.ShowError("Nesting", L.T("Při výpočtu došlo k chybě: ") + ex.Message);
        }
        finally
        {
            // Clearing IsNesting triggers the full refresh from the session. Disposing and nulling
            // the token source makes later stop requests no-ops.
            IsNesting = false;
            StopRunClock();
            ProgressValue = 0;
            ProgressText = "";
            _nestingCts?.Dispose();
            _nestingCts = null;
        }
    }

    /// <summary>Kontrola rozmístění: porušení do seznamu Problémy a zvýraznění na plechu.</summary>
    private void ValidateLayout()
    {
        var violations = LayoutAnalysis.Validate(State);
        UpdateStatuses();
        // At most 50 violations are listed, while the status still gives the full count. For
        // example, 120 violations give 50 rows and a message saying 120.
        foreach (var v in violations.Take(50))
            Issues.Add(new IssueRowViewModel(ImportSeverity.Error, L.T("Plech {0}: {1}", v.SheetIndex + 1, v.Message), null, L.T("Kontrola")));
        StatusText = violations.Count == 0
            ? L.T("Kontrola rozmístění: bez kolizí, mezery i okraje jsou v pořádku.")
            : L.T("Kontrola rozmístění: {0} porušení pravidel (kolize, mezery nebo okraj) – podrobnosti na kartě Problémy.", violations.Count);
        CanvasOverlayChanged?.Invoke(this, EventArgs.Empty);
        if (violations.Count > 0) Ui.ShowInfo(L.T("Kontrola rozmístění"), StatusText);
    }

    /// <summary>Okno nastavení: program i nesting projektu; změna jazyka nabídne restart.</summary>
    private void OpenSettings()
    {
        if (Ui.EditSettings(_settings, State.Nesting) is not { } result) return;
        // Language codes are compared ignoring case, so a change only in letter case does not
        // offer a restart.
        bool languageChanged = !string.Equals(result.Settings.Language, _settings.Language, StringComparison.OrdinalIgnoreCase);
        UpdateSettings(_ => result.Settings, redraw: true);
        // Project nesting settings from the dialog are only applied while the project is editable.
        // During a run or an import they are dropped.
        if (IsEditable && result.ProjectNesting != State.Nesting)
            Session.Execute(L.T("Nastavení nestingu"), s => ProjectOperations.SetNesting(s, result.ProjectNesting));
        RefreshGCodeProperties();
        // An empty property name tells WPF bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
        // A restart happens only if the user agrees to both the restart and discarding unsaved
        // changes. The discard question is only asked after a yes to the restart.
        if (languageChanged && Ui.Confirm(L.T("Jazyk"), L.T("Jazyk se projeví po restartu programu. Restartovat teď?")) && ConfirmDiscardChanges())
            Ui.Restart(Session.FilePath);
    }

    private string AboutText =>
        "PelmeTix\n© Jan Novák\nwww.nesting-software.example\n\n" + LicenseTexts.Headline(License.Status) + "\n\n"
        + L.T("Rozmisťování útvarů na plech, výkresový editor a export strojního DXF formátu.");
}
