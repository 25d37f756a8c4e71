/*
 * Drives the live feedback and per-sheet jobs of a nesting run: a ticking clock, a blinking
 * activity dot, a utilization-over-time graph with CPU samples, and a watchdog that stops a run
 * that overshoots its limit or abandons one that ignores cancellation. The nesting-panel
 * properties write each user change into the project session as a named undoable step and write
 * nothing back while RefreshNestingPanel is mirroring the project into them. The three jobs
 * (format comparison, filling free space, re-nesting sheets) follow one sequence: refuse to start
 * while IsNesting, create a cancellation source, raise _sheetJob and IsNesting, reset progress,
 * start the clock, arm the watchdog with limit 0, then run their sheet loop. Each job resets all
 * that state in a finally block, and only afterwards commits the result with a single
 * Session.Execute call so one undo reverts the whole job.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows.Threading;
using PelmeTix.Domain;
using PelmeTix.Editor;
using PelmeTix.Nesting;
using NestingService = PelmeTix.Editor.NestingService;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace PelmeTix.App;

public sealed partial class MainViewModel : ObservableObject
{
    // ──────────────────────────── průběh běhu ────────────────────────────
    /// <summary>Text fáze běhu.</summary>
    public string RunPhaseText => OptStateText;

    /// <summary>Graf průběhu se vykresluje mimo databinding — změna se hlásí touto událostí.</summary>
    public event EventHandler? ProgressGraphChanged;

    // ──────────────────────────── ubíhající hodiny běhu ────────────────────────────
    private string _runClockText = "";
    /// <summary>
    /// Clock line shown during a run; UpdateRunClock rewrites it on every timer tick, and
    /// StopRunClock replaces it with a finished text or clears it.
    /// </summary>
    public string RunClockText
    {
        get => _runClockText;
        private set => Set(ref _runClockText, value);
    }

    /// <summary>Běží úloha po plechech (doladění, vyplnění, porovnání formátů)?</summary>
    public bool IsRenesting => _sheetJob;

    /// <summary>Je viditelný tabulkový přehled?</summary>
    public bool OverviewVisible { get; set; }

    /// <summary>Uplynulé sekundy běhu.</summary>
    public double RunSeconds => _runClock.Elapsed.TotalSeconds;

    /// <summary>Doladí jen aktuální plech.</summary>
    public System.Windows.Input.ICommand RenestSheetCommand => _renestSheetCommand ??= new RelayCommand(
        () => Fire(RenestCurrentSheetAsync),
        () => IsEditable && CurrentSheet?.Placements is { Count: > 0 });

    /// <summary>
    /// Resets all per-run graph data before restarting the stopwatch, so the graph and CPU samples
    /// from the previous run never mix with this one.
    /// </summary>
    private void StartRunClock()
    {
        ProgressPoints.Clear();
        LastImprovementPoints = double.NaN;
        // A value of minus one second lets a sound play at the very start, because 0 − (−1) = 1 s
        // already meets the one-second gap required in AddProgressPoint.
        _lastDingAt = TimeSpan.FromSeconds(-1);
        CpuSamples.Clear();
        // The CPU baseline is taken here so that the first sample in SampleCpu measures only the
        // CPU time used since the start.
        _lastCpuTime = CurrentCpuTime();
        _lastCpuAt = 0;
        ProgressGraphChanged?.Invoke(this, EventArgs.Empty);
        _lastImprovementAt = TimeSpan.Zero;
        _runClock.Restart();
        // The timer is created once and reused across runs, so its Tick handler is attached only
        // once.
        _runTimer ??= CreateRunTimer();
        _runTimer.Start();
        // Updates at once so the clock text does not wait for the first 250 ms tick.
        UpdateRunClock();
    }

    private DispatcherTimer CreateRunTimer()
    {
        // Each 250 ms tick runs UpdateRunClock, which also drives the watchdog and CPU sampling,
        // so those checks are no finer than this interval.
        var timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, _) => UpdateRunClock();
        return timer;
    }

    private void StopRunClock()
    {
        _runClock.Stop();
        _runTimer?.Stop();
        RunDotOpacity = 0;
        // The "done" text is shown only when the run recorded at least one utilization point;
        // otherwise the clock line is cleared.
        RunClockText = ProgressPoints.Count > 0 ? L.T("⏱ {0} · hotovo", FormatClock(_runClock.Elapsed)) : "";
    }

    /// <summary>Uplynulé sekundy od posledního zlepšení.</summary>
    public double SecondsSinceImprovement => ProgressPoints.Count == 0
        ? double.PositiveInfinity
        : (_runClock.Elapsed - _lastImprovementAt).TotalSeconds;

    private double _runDotOpacity;
    /// <summary>
    /// Opacity of the activity dot: 0 after a stop, and during a run one of the blink values set in
    /// UpdateRunClock.
    /// </summary>
    public double RunDotOpacity
    {
        get => _runDotOpacity;
        private set => Set(ref _runDotOpacity, value);
    }

    /// <summary>
    /// Ticks that arrive while no nesting is running do nothing, so a timer that is still running
    /// after a stop cannot change the display.
    /// </summary>
    private void UpdateRunClock()
    {
        if (!IsNesting)
        {
            return;
        }

        Watchdog();
        TimeSpan elapsed = _runClock.Elapsed;
        SampleCpu(elapsed.TotalSeconds);
        OptTimeText = L.T("Čas: {0}", FormatClock(elapsed));
        if (!_sheetJob && _watchLimitSeconds > 0)
        {
            // Odhad průběhu z uplynulého času vůči limitu; nad 99 % nejde, dokud výpočet neskončí.
            var fallback = Math.Min(99, elapsed.TotalSeconds / _watchLimitSeconds * 100);
            // ProgressValue only ever rises here. For example, with a 60 s limit, 30 s gives 50 %
            // and 80 s is capped at 99 %. A higher value reported by the computation is never
            // lowered.
            if (fallback > ProgressValue)
            {
                ProgressValue = fallback;
            }
            // The text is refreshed only when a best utilization exists and at least 1.5 s of run
            // time has passed since _progressTextAt.
            if (_bestSoFar > 0 && elapsed - _progressTextAt > TimeSpan.FromSeconds(1.5))
            {
                // Text s nejlepším výsledkem obnovuje i časovač, když výpočet dlouho nic nehlásil.
                ProgressText = L.T(
                    "Nesting: {0:0} % · plechů {1} · využití {2}",
                    ProgressValue,
                    _bestSheets,
                    _bestSoFar.ToString("P1", CultureInfo.CurrentCulture));
            }
        }

        // Srdce běhu: po čerstvém zlepšení tečka bliká rychle, po třech sekundách bez zlepšení pomaleji.
        int heart = ++_heartbeat;
        bool fresh = SecondsSinceImprovement < 3;
        // A fresh improvement toggles the dot on every tick (250 ms). Otherwise bit 2 of the
        // counter switches only every second tick: for heart values 1, 2, 3, 4 the results are
        // 1.0, 0.3, 0.3, 1.0.
        RunDotOpacity = fresh ? (heart % 2 == 0 ? 1.0 : 0.15) : ((heart & 2) == 0 ? 1.0 : 0.3);
        RunClockText = ProgressPoints.Count == 0
            ? L.T("⏱ {0} · pracuje…", FormatClock(elapsed))
            : L.T("⏱ {0} · poslední zlepšení před {1:0} s", FormatClock(elapsed), (elapsed - _lastImprovementAt).TotalSeconds);
    }

    // ──────────────────────────── časová ochrana nestingu ────────────────────────────
    /// <summary>Připraví hlídání běhu: po překročení limitu (s rezervou) se výpočet zastaví sám
    /// a výpočet, který na zastavení nereaguje, se opustí.</summary>
    private void BeginWatchdog(int limitSeconds)
    {
        // RunContinuationsAsynchronously keeps code that awaits _abandon from running inline
        // inside the TrySetResult call in Watchdog. A limit of 0 turns the automatic stop off,
        // which is what all three sheet jobs pass.
        _abandon = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _lastBestLayout = null;
        _cancelRequestedAt = null;
        _autoStopped = false;
        _watchLimitSeconds = limitSeconds;
    }

    private void Watchdog()
    {
        TimeSpan elapsed = _runClock.Elapsed;
        // The automatic stop fires once per run, only if no cancellation was requested yet, and
        // only after the limit plus max(30, limit) seconds. A 60 s limit stops at 120 s; a 10 s
        // limit stops at 40 s.
        if (_watchLimitSeconds > 0 && !_autoStopped && _cancelRequestedAt == null
            && elapsed.TotalSeconds > _watchLimitSeconds + Math.Max(30, _watchLimitSeconds))
        {
            _autoStopped = true;
            _log.Warning($"Nesting překročil časový limit {_watchLimitSeconds} s (běží {elapsed.TotalSeconds:0} s) – zastavuji.");
            StopNesting(false);
            StatusText = L.T("Výpočet překročil časový limit – zastavuji a ponechám nejlepší řešení…");
        }

        // After a cancellation has been requested and AbandonAfterCancel has elapsed since then,
        // the abandon signal is completed. TrySetResult makes the repeated completion on later
        // ticks harmless.
        if (_cancelRequestedAt is { } asked && elapsed - asked > AbandonAfterCancel)
        {
            _abandon?.TrySetResult(true);
        }
    }

    private void ObserveAbandoned(Task<NestingResult> run)
    {
        // Výjimku opuštěného výpočtu je třeba pozorovat, jinak by zůstala jako nepozorovaná výjimka úlohy.
        _log.Warning("Nesting nereagoval na zastavení – výpočet opuštěn (doběhne na pozadí).");
        // Reading t.Exception marks the fault as observed. The continuation runs on the default
        // scheduler, not the UI thread, and its task is deliberately discarded.
        _ = run.ContinueWith(t => t.Exception, TaskScheduler.Default);
    }

    private void ApplyAbandoned()
    {
        // The last best layout is applied only when the result is not being discarded and the
        // layout holds at least one placement; otherwise the layout stays as it was.
        if (_discardNestingResult || _lastBestLayout is not { PlacementCount: > 0 } layout)
        {
            StatusText = L.T("Výpočet nereagoval a byl ukončen – rozmístění nezměněno.");
            return;
        }

        Session.Execute(L.T("Automatický nesting"), s => ProjectOperations.ApplyLayout(s, layout));
        // Setting the index to −1 first makes the assignment of 0 count as a change, so the sheet
        // view refreshes even if sheet 0 was already shown.
        _currentSheetIndex = -1;
        CurrentSheetIndex = 0;
        StatusText = L.T("Výpočet nereagoval a byl ukončen – použito nejlepší nalezené rozmístění.");
    }

    // ──────────────────────────── CPU výpočtu ────────────────────────────
    private static TimeSpan CurrentCpuTime()
    {
        // Výpočet běží i v samostatném procesu enginu — jeho čas procesoru se přičítá k času aplikace.
        using Process own = Process.GetCurrentProcess();
        // This is the sum of the application's own processor time and the engine process's CPU
        // time.
        return own.TotalProcessorTime + EngineProcessClient.EngineCpuTime();
    }

    private void SampleCpu(double now)
    {
        // Samples at most once per second of run time, however often the timer ticks.
        if (now - _lastCpuAt < 1.0)
        {
            return;
        }

        TimeSpan cpu = CurrentCpuTime();
        // The share is CPU time used divided by wall time times core count. For example, 6
        // CPU-seconds over 2 s on 4 cores gives 0.75; the value is clamped to 0–1 before storing.
        double share = (cpu - _lastCpuTime).TotalSeconds / ((now - _lastCpuAt) * Environment.ProcessorCount);
        _lastCpuTime = cpu;
        _lastCpuAt = now;
        CpuSamples.Add((now, Math.Clamp(share, 0, 1)));
        ProgressGraphChanged?.Invoke(this, EventArgs.Empty);
    }

    private void AddProgressPoint(double utilization)
    {
        // A non-positive utilization adds no graph point and does not reset the time since the
        // last improvement.
        if (utilization <= 0)
        {
            return;
        }

        _lastImprovementAt = _runClock.Elapsed;
        // The gain is measured in percentage points: 0.712 after 0.705 gives 0.7. The first point
        // gives NaN, and NaN fails the >= test below, so the first point never plays a sound.
        LastImprovementPoints = ProgressPoints.Count > 0
            ? (utilization - ProgressPoints[^1].Utilization) * 100.0
            : double.NaN;
        // Zvuk jen při zlepšení aspoň o ImprovementSoundMinPoints bodů a nejvýš jednou za sekundu.
        if (_settings.ImprovementSound && LastImprovementPoints >= ImprovementSoundMinPoints
            && _runClock.Elapsed - _lastDingAt >= TimeSpan.FromSeconds(1))
        {
            _lastDingAt = _runClock.Elapsed;
            ImprovementSound.Play();
        }

        // Each point pairs run seconds with utilization for the graph, which is redrawn through
        // ProgressGraphChanged rather than data binding.
        ProgressPoints.Add((_runClock.Elapsed.TotalSeconds, utilization));
        ProgressGraphChanged?.Invoke(this, EventArgs.Empty);
    }

    // ──────────────────────────── nastavení nestingu ────────────────────────────
    public string TimeLimitText
    {
        get => _timeLimitText;
        set
        {
            // Stops when the value did not change, or when RefreshNestingPanel is writing project
            // values into the panel; the second case stops the refresh from creating undo steps.
            if (!Set(ref _timeLimitText, value) || _refreshingProperties)
            {
                return;
            }

            // Projekt nelze upravovat → vrátit panel na hodnoty projektu.
            if (!IsEditable)
            {
                RefreshNestingPanel();
                return;
            }

            // A parsed value equal to the project's limit creates no undo step; the text is only
            // re-formatted into the project's canonical form.
            if (OptimizationChoices.TryParseTime(value, out int limit))
            {
                if (limit != Session.Current.Nesting.TimeLimitSeconds)
                {
                    Session.Execute(L.T("Změnit časový limit"), s => ProjectOperations.SetNesting(
                        s, s.Nesting with { TimeLimitSeconds = limit }));
                }
                else
                {
                    // Stejná hodnota → jen sladit text.
                    RefreshNestingPanel();
                }
            }
            else
            {
                // Nesrozumitelný zápis → vrátit text do okna, ale projekt nechat.
                RefreshNestingPanel();
            }
        }
    }

    public bool IsOptimize
    {
        get => _isOptimize;
        set
        {
            // Maps the check box to the two strategies: checked means Optimize and unchecked means
            // Fast.
            if (!Set(ref _isOptimize, value) || _refreshingProperties)
            {
                return;
            }

            if (!IsEditable)
            {
                RefreshNestingPanel();
                return;
            }

            Session.Execute(value ? L.T("Strategie: optimalizace") : L.T("Strategie: rychlá"), s => ProjectOperations.SetNesting(
                s, s.Nesting with { Strategy = value ? NestingStrategy.Optimize : NestingStrategy.Fast }));
        }
    }

    public static IReadOnlyList<string> DirectionChoices => NestingDirections.Choices;

    public int DirectionIndex
    {
        get => _directionIndex;
        set
        {
            // A negative index is neither stored nor applied to the project.
            if (value < 0 || !Set(ref _directionIndex, value) || _refreshingProperties)
            {
                return;
            }

            if (!IsEditable)
            {
                RefreshNestingPanel();
                return;
            }

            // NestingDirections.Apply turns the list index into the project's nesting settings,
            // and IndexOf in RefreshNestingPanel maps the settings back to an index.
            Session.Execute(L.T("Změnit směr skládání"), s => ProjectOperations.SetNesting(
                s, NestingDirections.Apply(s.Nesting, value)));
        }
    }

    public bool PartInPart
    {
        get => _partInPart;
        set
        {
            // Same guard as the other panel setters: the project changes only for a real user edit
            // on an editable project.
            if (!Set(ref _partInPart, value) || _refreshingProperties)
            {
                return;
            }

            if (!IsEditable)
            {
                RefreshNestingPanel();
                return;
            }

            Session.Execute(value ? L.T("Díl v dílu zapnuto") : L.T("Díl v dílu vypnuto"), s => ProjectOperations.SetNesting(
                s, s.Nesting with { PartInPart = value }));
        }
    }

    public bool AutoMirror
    {
        get => _autoMirror;
        set
        {
            // When the project is read-only, the refresh below puts the check box back to the
            // project value.
            if (!Set(ref _autoMirror, value) || _refreshingProperties)
            {
                return;
            }

            if (!IsEditable)
            {
                RefreshNestingPanel();
                return;
            }

            Session.Execute(value ? L.T("Automatické zrcadlení zapnuto") : L.T("Automatické zrcadlení vypnuto"), s => ProjectOperations.SetNesting(
                s, s.Nesting with { AutoMirror = value }));
        }
    }

    private void RefreshNestingPanel()
    {
        // The previous flag is restored instead of false, so a refresh that runs inside another
        // refresh leaves the outer one still guarded.
        bool before = _refreshingProperties;
        _refreshingProperties = true;
        try
        {
            ProjectState state = Session.Current;
            SpacingText = _units.FormatValue(state.Technology.PartSpacingMm);
            CommonLineCutting = state.Technology.CommonLineCutting;
            CommonLineGapText = _units.FormatValue(state.Technology.CommonLineGapMm);
            MarginText = _units.FormatValue(state.Technology.SheetMarginMm);
            TimeLimitText = OptimizationChoices.FormatTime(state.Nesting.TimeLimitSeconds);
            IsOptimize = state.Nesting.Strategy == NestingStrategy.Optimize;
            DirectionIndex = NestingDirections.IndexOf(state.Nesting);
            PartInPart = state.Nesting.PartInPart;
            AutoMirror = state.Nesting.AutoMirror;
            SeparateOrders = state.Nesting.SeparateOrders;
            // These properties are derived from the project rather than stored, so they are only
            // re-announced here.
            OnPropertyChanged(nameof(UnitSymbol));
            OnPropertyChanged(nameof(SelectedThicknessPreset));
            OnPropertyChanged(nameof(ThicknessInfoText));
            OnPropertyChanged(nameof(ThicknessInfoDetail));
        }
        finally
        {
            _refreshingProperties = before;
        }
    }

    /// <summary>Doladí všechny plechy od prvního do posledního; ušetřený plech rovnou odpadne.</summary>
    public System.Windows.Input.ICommand RenestAllSheetsCommand => _renestAllCommand ??= new RelayCommand(
        () => Fire(() => RunSheetJobsAsync(all: true)),
        () => IsEditable && State.Layout.Sheets.Count > 0);

    /// <summary>Doladí jen aktuální plech.</summary>
    private Task RenestCurrentSheetAsync() => RunSheetJobsAsync(all: false);

    /// <summary>
    /// The command is enabled only when more than one stock format is a candidate, since comparing
    /// needs at least two.
    /// </summary>
    public System.Windows.Input.ICommand CompareFormatsCommand => _compareFormatsCommand ??= new RelayCommand(
        () => Fire(CompareFormatsAsync),
        () => IsEditable && FormatComparison.Candidates(State).Count > 1);

    private async Task CompareFormatsAsync()
    {
        if (IsNesting)
        {
            return;
        }

        ProjectState start = Session.Current;
        var options = _settings.ToReportOptions(start.Nesting.Gravity);
        int candidates = FormatComparison.Candidates(start).Count;
        // The run's limit (60 s when unset) is split across the candidates and clamped to 5–30 s.
        // For example, 120 s over 3 formats gives 40, clamped to 30; 60 s over 20 formats gives 3,
        // raised to 5.
        int perStock = Math.Clamp(Math.Max(1, start.Nesting.TimeLimitSeconds <= 0 ? 60 : start.Nesting.TimeLimitSeconds) / Math.Max(1, candidates), 5, 30);

        StopAnimation();
        _nestingCts = new CancellationTokenSource();
        _discardNestingResult = false;
        _sheetJob = true;
        IsNesting = true;
        ResetOptimizationProgress(keepHistory: true);
        StartRunClock();
        BeginWatchdog(0); // bez hlídače limitu — formáty se počítají jeden po druhém a běh jde zrušit

        IReadOnlyList<FormatOption> results = Array.Empty<FormatOption>();
        try
        {
            results = await FormatComparison.CompareAsync(
                start,
                perStock,
                _settings.MaxThreads,
                options,
                (sub, pr, t) => _nestingService.RunAsync(sub, pr, t),
                (i, n) =>
                {
                    OptStateText = L.T("Porovnání formátu {0} / {1}…", i + 1, n);
                    // Progress counts finished formats: the second of four formats (i = 1) shows
                    // 25 %.
                    ProgressValue = 100d * i / n;
                    ProgressText = OptStateText;
                },
                _nestingCts.Token);
        }
        catch (Exception ex)
        {
            // On failure results stays empty, so the code below returns without offering a choice.
            _log.Error("Porovnání formátů selhalo.", ex);
            Ui.ShowError(L.T("Porovnat formáty plechu"), L.T("Při výpočtu došlo k chybě: ") + ex.Message);
        }
        finally
        {
            // Runs whether the comparison succeeded, failed or was cancelled, so the UI always
            // leaves the nesting state.
            IsNesting = false;
            _sheetJob = false;
            StopRunClock();
            ProgressValue = 0;
            ProgressText = "";
            _nestingCts?.Dispose();
            _nestingCts = null;
        }

        if (results.Count == 0)
        {
            // Zrušeno, nebo žádný formát nevyhověl.
            return;
        }

        // A null result means the user closed the choice without picking a format; nothing is
        // applied.
        FormatOption? chosen = Ui.ChooseFormat(results, options.Currency);
        if (chosen is null)
        {
            return;
        }

        // The chosen format is applied as one undoable step, and the sheet index is then reset to
        // −1 and 0 so the view redraws from the first sheet.
        Session.Execute(L.T("Použít formát {0}", chosen.Stock.Name), s => FormatComparison.Apply(s, chosen));
        _currentSheetIndex = -1;
        CurrentSheetIndex = 0;
        RefreshFromSession();
        StatusText = L.T("Použit formát {0}: plechů {1}. Vrátit Ctrl+Z.", chosen.Stock.Name, chosen.Sheets);
    }

    /// <summary>
    /// Zaplní volné místo plechů kusy zaškrtnutých dílů, případně dílu zobrazeného ve vlastnostech.
    /// Počet plechů se nemění.
    /// </summary>
    public System.Windows.Input.ICommand FillWithPartsCommand => _fillWithPartsCommand ??= new RelayCommand(
        () => Fire(FillWithPartsAsync),
        () => IsEditable && State.Layout.Sheets.Count > 0 && (HasCheckedParts || PropertiesPart is not null));

    private async Task FillWithPartsAsync()
    {
        if (IsNesting || State.Layout.Sheets.Count == 0)
        {
            return;
        }

        ProjectState start = Session.Current;
        // Checked parts are used first; the part in the properties panel is used only when none is
        // checked.
        var fillers = Parts.Where(p => p.IsChecked && p.Part is not null).Select(p => p.Part!.Id).ToList();
        if (fillers.Count == 0 && PropertiesPart is { } selected)
        {
            fillers.Add(selected.Id);
        }

        if (fillers.Count == 0)
        {
            return;
        }

        // Answering yes fills the whole last sheet, which is why keepRemnant is the negation of
        // the confirmation.
        bool keepRemnant = !Ui.Confirm(
            L.T("Vyplnit volné místo plechů"),
            L.T("Vyplnit i zbytek posledního plechu?\n\nAno = celý plech. Ne = jen do využité délky, zbytek plechu zůstane použitelný."));
        int total = Math.Max(1, start.Nesting.TimeLimitSeconds <= 0 ? 60 : start.Nesting.TimeLimitSeconds);
        // A single sheet gets the whole time budget; otherwise each sheet gets a third of it,
        // clamped to 5–30 s. For example, 90 s gives 30 per sheet and 12 s gives 5.
        int perSheet = start.Layout.Sheets.Count == 1 ? total : Math.Clamp(total / 3, 5, 30);

        StopAnimation();
        _nestingCts = new CancellationTokenSource();
        _discardNestingResult = false;
        _sheetJob = true;
        IsNesting = true;
        ResetOptimizationProgress(keepHistory: true);
        StartRunClock();
        BeginWatchdog(0);
        Selection.Clear();

        ProjectState working = start;
        int added = 0;
        try
        {
            // Each sheet is filled on the state returned for the previous sheet, and the loop
            // re-reads the sheet count from that working state.
            for (int i = 0; i < working.Layout.Sheets.Count; i++)
            {
                if (_nestingCts.IsCancellationRequested)
                {
                    break;
                }

                OptStateText = L.T("Vyplňování plechu {0} / {1}…", i + 1, working.Layout.Sheets.Count);
                ProgressValue = 100d * i / working.Layout.Sheets.Count;
                ProgressText = OptStateText;
                // The index is clamped to the committed state's sheets, because the preview state
                // can differ from it.
                CurrentSheetIndex = Math.Min(i, State.Layout.Sheets.Count - 1);

                var refill = await SheetRefill.FillSheetWithPartsAsync(working, i, fillers, keepRemnant, perSheet,
                    _settings.MaxThreads, (sub, pr, t) => _nestingService.RunAsync(sub, pr, t), null, _nestingCts.Token);
                // A null refill leaves the sheet unchanged. Otherwise the working state advances
                // and is shown as a preview without creating an undo step.
                if (refill is { } filled)
                {
                    working = filled.State;
                    added += filled.Added.Values.Sum();
                    Session.SetPreview(working);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // zrušeno — dosud vyplněné plechy zůstávají
        }
        catch (Exception ex)
        {
            _log.Error("Vyplnění plechů selhalo.", ex);
            Ui.ShowError(L.T("Vyplnit volné místo plechů"), L.T("Při výpočtu došlo k chybě: ") + ex.Message);
        }
        finally
        {
            // The preview is always removed; only the commit below makes changes permanent.
            Session.ClearPreview();
            IsNesting = false;
            _sheetJob = false;
            StopRunClock();
            ProgressValue = 0;
            ProgressText = "";
            _nestingCts?.Dispose();
            _nestingCts = null;
        }

        // Nothing is committed when no piece was added, including when the run was cancelled
        // before any piece was placed.
        if (added == 0)
        {
            StatusText = L.T("Do volného místa plechů se vybraný díl nevejde.");
            return;
        }

        // The part quantities are raised to cover the added pieces, and the lambda ignores the
        // session state and returns this precomputed state.
        ProjectState final = SheetRefill.ApplyFillerQuantities(working, fillers);
        Session.Execute(L.T("Vyplnit volné místo plechů ({0} ks)", added), _ => final);
        RefreshFromSession();
        StatusText = L.T("Přidáno {0} ks do volného místa plechů, plechů nepřibylo. Počet kusů dílu se zvýšil. Vrátit Ctrl+Z.", added);
    }

    /// <summary>Plechy s dokončeným výpočtem v hromadném doladění — stínují se, ať je jasné, co je hotové.</summary>
    private readonly HashSet<Guid> _jobDoneSheets = [];

    /// <summary>
    /// The check is membership in _maxedSheets, which RunSheetJobsAsync fills with sheets that
    /// failed to improve.
    /// </summary>
    public bool IsMaxedSheet(SheetLayout sheet) => _maxedSheets.Contains(sheet);

    /// <summary>
    /// Dimming is keyed by sheet Id, so a sheet whose layout object was replaced stays dimmed while
    /// the job runs.
    /// </summary>
    public bool IsSheetDimmed(SheetLayout sheet) => _jobDoneSheets.Contains(sheet.Id);

    private async Task RunSheetJobsAsync(bool all)
    {
        if (IsNesting || State.Layout.Sheets.Count == 0)
        {
            return;
        }

        ProjectState start = Session.Current;
        // A single-sheet run starts at the shown sheet; an index of −1 becomes 0.
        int first = all ? 0 : Math.Max(0, _currentSheetIndex);
        if (first >= start.Layout.Sheets.Count)
        {
            return;
        }

        // Only a single-sheet run limits the re-nest to the current selection; the all-sheets run
        // passes null instead.
        var selected = all ? new HashSet<Guid>() : Selection.ToHashSet();
        int total = Math.Max(1, start.Nesting.TimeLimitSeconds <= 0 ? 60 : start.Nesting.TimeLimitSeconds);
        // The all-sheets run gives each sheet a third of the limit, clamped to 5–30 s, while a
        // single sheet gets the whole limit. For example, a limit of 0 becomes 60 s, so each sheet
        // gets 20 s.
        int perSheet = all ? Math.Clamp(total / 3, 5, 30) : total;

        StopAnimation();
        _nestingCts = new CancellationTokenSource();
        _discardNestingResult = false;
        _sheetJob = true;
        IsNesting = true;
        ResetOptimizationProgress(keepHistory: true);
        StartRunClock();
        // The current utilization is added as the first graph point, so improvements are measured
        // against the layout that existed before the run.
        LayoutMetrics baseline = LayoutAnalysis.ComputeMetrics(start);
        int placedAtStart = baseline.Placed;
        double graphBest = baseline.EffectiveUtilization;
        AddProgressPoint(graphBest);
        ShowSheetJobUtilization(graphBest);
        BeginWatchdog(0); // bez hlídače limitu — běh jde zrušit, hotové plechy zůstanou
        Selection.Clear();

        ProjectState working = start;
        int improved = 0;
        int skippedMaxed = 0;
        int sheetsBefore = start.Layout.Sheets.Count;
        try
        {
            // The count is re-read on every pass because a re-nest can remove a sheet whose pieces
            // were moved elsewhere.
            for (int i = first; i < working.Layout.Sheets.Count; i++)
            {
                if (_nestingCts.IsCancellationRequested)
                {
                    break;
                }

                // These per-iteration copies are captured by the progress callback, so late
                // reports from this sheet still use this sheet's state and index.
                int index = i;
                int count = working.Layout.Sheets.Count;
                var current = working;
                // Only the all-sheets run skips sheets already known as unimprovable; a
                // single-sheet run always tries again.
                if (all && _maxedSheets.Contains(current.Layout.Sheets[index]))
                {
                    skippedMaxed++;
                    _jobDoneSheets.Add(current.Layout.Sheets[index].Id);
                    Session.SetPreview(working);
                    continue; // plech už lépe rozmístit nejde
                }

                // Pieces the user locked on this sheet are collected once and passed to the
                // progress handler with each report.
                var userLocked = current.Layout.Sheets[index].Placements.Where(pl => pl.Locked).Select(pl => pl.Id).ToHashSet();
                OptStateText = all ? L.T("Dolaďování plechu {0} / {1}…", index + 1, count) : L.T("Dolaďování plechu {0}…", index + 1);
                // For example, with first = 0 and four sheets, working on index 2 shows 50 %; a
                // single-sheet run stays at 0.
                ProgressValue = all ? 100d * (index - first) / Math.Max(1, count - first) : 0;
                ProgressText = OptStateText;
                CurrentSheetIndex = Math.Min(index, State.Layout.Sheets.Count - 1);

                // A Progress instance created on the UI thread posts its callbacks back to that
                // thread.
                var onProgress = new Progress<NestingProgress>(p => HandleSharedLayoutProgress(current, userLocked, p));
                ProjectState? renested = await SheetRefill.RenestSheetAsync(working, index, all ? null : selected,
                    perSheet, _settings.MaxThreads,
                    (sub, pr, t) => _nestingService.RunAsync(sub, pr, t), onProgress, _nestingCts.Token,
                    msg => { ProgressText = msg; _progressTextAt = _runClock.Elapsed; },
                    fill: true);

                if (renested is not null)
                {
                    working = renested;
                    improved++;
                    // If the re-nest removed the sheet so that the index is now out of range, no
                    // Id is recorded for dimming.
                    if (index < working.Layout.Sheets.Count)
                    {
                        _jobDoneSheets.Add(working.Layout.Sheets[index].Id);
                    }
                    Session.SetPreview(working);
                    ShowSheet(working); // zlepšený plech ukážeme hned, ne až na konci běhu
                }
                else if (!_nestingCts.IsCancellationRequested)
                {
                    // A sheet is marked unimprovable only when there was no selection limit and
                    // the attempt was not cancelled, because a limited or interrupted attempt
                    // proves nothing about the whole sheet.
                    if (selected.Count == 0)
                    {
                        // Plech se zlepšit nepodařilo — další hromadný běh ho přeskočí.
                        _maxedSheets.Mark(working.Layout.Sheets[index]);
                        _jobDoneSheets.Add(working.Layout.Sheets[index].Id);
                        Session.SetPreview(working);
                    }
                }

                // A single-sheet run stops after its one sheet.
                if (!all)
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // zrušeno — dosud doladěné plechy zůstávají
        }
        catch (Exception ex)
        {
            _log.Error("Přeskládání plechů selhalo.", ex);
            Ui.ShowError(L.T("Doladit plech"), L.T("Při výpočtu došlo k chybě: ") + ex.Message);
        }
        finally
        {
            // Dimming is only for the duration of the job, so finished marks are cleared on every
            // exit path.
            _jobDoneSheets.Clear();
            Session.ClearPreview();
            IsNesting = false;
            _sheetJob = false;
            StopRunClock();
            ProgressValue = 0;
            ProgressText = "";
            _nestingCts?.Dispose();
            _nestingCts = null;
        }

        // working is replaced only when a re-nest returns a new state, so an unchanged reference
        // means nothing improved and nothing is committed.
        if (ReferenceEquals(working, start))
        {
            // The second message is chosen when every sheet from first onward was skipped as
            // already maxed; for example, 3 skipped out of 3 sheets starting at 0.
            StatusText = _discardNestingResult
                ? L.T("Doladění zrušeno, rozmístění nezměněno.")
                : (all && skippedMaxed == working.Layout.Sheets.Count - first)
                    ? L.T("Všechny plechy jsou hotové, doladění už nic lepšího nenašlo. Znovu lze spustit doladění jednoho plechu.")
                    : L.T("Rozmístění je už doladěné – nic lepšího se nenašlo.");
            SyncSheets(); // i v nezměněném rozmístění sladí zobrazené plechy
            return;
        }

        // The whole run is committed as one undoable step, and the lambda returns the precomputed
        // state.
        Session.Execute(all ? L.T("Doladit všechny plechy") : L.T("Doladit plech {0}", first + 1), _ => working);
        _currentSheetIndex = -1; // vynutí překreslení, i kdyby index zůstal na stejném čísle
        CurrentSheetIndex = Math.Min(first, State.Layout.Sheets.Count - 1);
        int sheets = working.Layout.Sheets.Count;
        // When a sheet was saved, for example going from 5 to 4 sheets, the message reports 1
        // saved sheet along with the count of improved sheets.
        StatusText = sheets < sheetsBefore
            ? L.T("Doladěno plechů: {0}. Ušetřeno plechů: {1} ({2} → {3}). Vrátit Ctrl+Z.", improved, sheetsBefore - sheets, sheetsBefore, sheets)
            : L.T("Doladěno plechů: {0}, plechů zůstává {1}. Vrátit Ctrl+Z.", improved, sheets);
    }

    // ──────────────────────────── zbytek materiálu ────────────────────────────
    public System.Windows.Input.ICommand ImportRemnantCommand { get; private set; } = null!;
    public System.Windows.Input.ICommand SaveRemnantToStockCommand { get; private set; } = null!;
}
