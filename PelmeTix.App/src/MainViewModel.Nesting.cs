/*
 * Runs one automatic nesting pass from the view model. It first warns about visible parts with
 * geometry errors from import, then decides whether to refine: if the project fingerprint matches
 * the one stored in _nestingCarry, the stored pool is passed to the nesting service as a seed.
 * While the service runs, it races against the _abandon task, which BeginWatchdog arms. A finished
 * result is applied to the session as a named operation, unless the run was discarded or, when
 * refining, scored worse than the current layout. Busy state is reset in finally, before the
 * optional follow-up sheet jobs and the animation start.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using PelmeTix.Domain;
using PelmeTix.Editor;
using PelmeTix.Licensing;
using PelmeTix.Nesting;
using PelmeTix.Dxf;
using PelmeTix.Geometry;
using PelmeTix.Persistence;
using Microsoft.Win32;
using System.Collections.Immutable;

namespace PelmeTix.App;

public sealed partial class MainViewModel : ObservableObject
{
    // ---------------------------------------------------------------
    // Nesting
    // ---------------------------------------------------------------

    private async Task RunNestingAsync()
    {
        // Re-entry guard: calling this while a run is active does nothing.
        if (IsNesting) return;
        // Díly s chybou geometrie (zjištěnou při importu) jsou vyznačené v seznamu
        // dílů; před nestingem to uživatel dostane na vědomí.
        List<string> brokenParts = Session.Current.Parts
            .Where(p => !p.Hidden
                && _partIssues.TryGetValue(p.Id, out List<ImportIssue>? issues)
                && issues.Any(i => i.Severity == ImportSeverity.Error))
            .Select(p => p.Name)
            .ToList();
        // Hidden parts are not counted, and only the first ten names appear in the dialog.
        // Declining returns before any state is touched.
        if (brokenParts.Count > 0 &&
            !Ui.Confirm(L.T("Díly s chybami geometrie"),
                L.T("Některé díly mají chyby geometrie z importu:\n{0}\n\nPokračovat v nestingu? (Díly lze skrýt v seznamu dílů.)",
                    string.Join(", ", brokenParts.Take(10)))))
        {
            return;
        }

        OfferWarehouseBeforeNesting();
        // This snapshot is taken after the warehouse offer, so both the fingerprint and the run
        // see whatever that step left in the session.
        ProjectState working = Session.Current;

        string carrySignature = NestingCarry.Fingerprint(working);
        // Refinement needs both a matching fingerprint and the Optimize strategy. If anything
        // changes the fingerprint, seed stays null and the search starts fresh.
        bool refine = _nestingCarry is { Signature: var sig } && sig == carrySignature &&
            working.Nesting.Strategy == NestingStrategy.Optimize;
        NestingLayout? seed = refine ? _nestingCarry!.Value.Seed : null;

        StopAnimation();
        // Each run gets its own token source, which finally disposes and clears.
        _nestingCts = new CancellationTokenSource();
        // Cleared here so the result is applied unless the flag is set during this run.
        _discardNestingResult = false;
        IsNesting = true;
        ProgressValue = 0;
        ProgressText = L.T("Nesting: 0 %");
        StatusText = refine
            ? L.T("Probíhá nesting – navazuje na minulý výpočet…")
            : _settings.LivePreview
                ? L.T("Probíhá nesting se živým náhledem (výpočet je pomalejší)…")
                : L.T("Probíhá nesting…");
        ResetOptimizationProgress(false);
        StartRunClock();

        // The preview shows an empty layout during the run. working still holds the old layout,
        // which the refine comparison below relies on.
        Session.SetPreview(Session.Current with { Layout = NestingLayout.Empty });
        Selection.Clear();

        NestingResult result;
        var progress = new Progress<NestingProgress>(OnNestingProgress);
        bool autoRenest = false;
        try
        {
            // With live preview off, the interval is zero.
            TimeSpan live = _settings.LivePreview ? LiveInterval(working) : TimeSpan.Zero;
            _liveNextTicks = 0;
            Task<NestingResult> task = _nestingService.RunAsync(
                working with { Nesting = working.Nesting with { MaxThreads = _settings.MaxThreads } },
                progress, _nestingCts.Token, live, seed);
            // Define the automatic time before the search starts so the busy indicator is useful from the first moment.
            ProjectState automatic = OptimizationChoices.ResolveTime(working);
            // -1 marks an automatic time limit. The service receives the unresolved state, while
            // the resolved seconds are only shown here and passed to the watchdog.
            if (working.Nesting.TimeLimitSeconds == -1)
            {
                StatusText = L.T("Automatický čas výpočtu: {0} s", automatic.Nesting.TimeLimitSeconds);
            }

            // For the Fast strategy the watchdog gets 0 instead of the resolved time.
            BeginWatchdog(working.Nesting.Strategy == NestingStrategy.Fast ? 0 : automatic.Nesting.TimeLimitSeconds);
            Task finished = await Task.WhenAny(task, _abandon.Task);
            // If _abandon completes first, the service task is not awaited. It goes to
            // ObserveAbandoned, and the method returns without applying anything.
            if (finished != task)
            {
                ObserveAbandoned(task);
                Session.ClearPreview();
                ApplyAbandoned();
                return;
            }
            result = await task;
            Session.ClearPreview();
            if (_discardNestingResult)
            {
                StatusText = L.T("Nesting zrušen, rozmístění nezměněno.");
                return;
            }

            if (result.Pool.Count > 0)
            {
                // The pool is stored with its fingerprint before the worse-result check, so even a
                // rejected run seeds the next refinement.
                _nestingCarry = (carrySignature, new NestingLayout { Sheets = result.Pool.ToImmutableList() });
            }
            // Opakovaný nesting smí výsledek jen zpřesnit: horší výsledek se
            // na plechu nenechá.
            if (refine && working.Layout.PlacementCount > 0 &&
                NestingCarry.IsWorse(result.Metrics, LayoutAnalysis.ComputeMetrics(working)))
            {
                _log.Info($"Opakovaný nesting: výsledek {result.Metrics.EffectiveUtilization:P2} horší než předchozí, předchozí ponechán.");
                StatusText = L.T("Předchozí výsledek byl lepší a zůstal na plechu.");
                return;
            }
            Session.Execute(L.T("Automatický nesting"), s => ProjectOperations.ApplyLayout(s, result.Layout));
            // The field is set to -1 first, so that assigning 0 through the property differs from
            // the stored value even when the previous index was already 0.
            _currentSheetIndex = -1;
            CurrentSheetIndex = 0;
            ApplyOptimizationResult(result);
            LayoutMetrics m = result.Metrics;
            StatusText = L.T("Nesting {0} za {1:0.0} s: plechů {2}, umístěno {3}/{4}, využití {5}, pokusů {6}.",
                result.WasCancelled ? L.T("zastaven – použito nejlepší řešení") : L.T("hotov"),
                result.Elapsed.TotalSeconds, m.SheetCount, m.Placed, m.Required,
                m.Utilization.ToString("P1", CultureInfo.CurrentCulture), result.Evaluations);
            _log.Info(string.Create(CultureInfo.InvariantCulture,
                $"Optimalizace: pokusů {result.Evaluations}, rekordů {result.History.Count(a => a.IsRecord)}, nejlepší strategie {result.BestStrategy}, semínko {result.Seed}"));

            foreach (string line in result.Messages)
                Issues.Add(new IssueRowViewModel(ImportSeverity.Warning, line, null, "Nesting"));

            // At most 50 violations are listed. SheetIndex is zero-based, so sheet 0 is shown as
            // "Plech 1".
            foreach (LayoutViolation v in result.Violations.Take(50))
                Issues.Add(new IssueRowViewModel(ImportSeverity.Error,
                    L.T("Plech {0}: {1}", v.SheetIndex + 1, v.Message), null, L.T("Kontrola")));

            if (result.Unplaced.Count > 0)
            {
                // Unplaced parts trigger a dialog that repeats every nesting message.
                Ui.ShowInfo("Nesting", string.Join("\n", result.Messages));
            }

            if (_settings.AnimateNesting || _settings.FlyInAnimation)
            {
                if (result.Layout.PlacementCount > 0)
                {
                    _pendingAnimation = true;
                }
            }

            // Auto re-nesting follows only a run that was not cancelled and produced at least one
            // sheet.
            autoRenest = _settings.AutoRenestAfterNesting && !result.WasCancelled &&
                result.Layout.Sheets.Count > 0;
        }
        catch (OperationCanceledException)
        {
            // Token cancellation leaves the committed layout untouched; only the preview is
            // dropped.
            Session.ClearPreview();
            StatusText = L.T("Nesting zrušen.");
        }
        catch (Exception ex)
        {
            Session.ClearPreview();
            _log.Error("Nesting selhal.", ex);
            Ui.ShowError("Nesting", L.T("Při výpočtu došlo k chybě: ") + ex.Message);
        }
        finally
        {
            IsNesting = false;
            StopRunClock();
            ProgressValue = 0;
            ProgressText = "";
            _nestingCts?.Dispose();
            _nestingCts = null;
        }

        // This runs after finally, so IsNesting is already false when the sheet jobs start.
        if (autoRenest)
        {
            await RunSheetJobsAsync(true);
        }

        if (_pendingAnimation)
        {
            _pendingAnimation = false;
            // Both conditions are re-checked because the awaited sheet jobs above may have changed
            // the state or started another run.
            if (!IsNesting && State.Layout.PlacementCount > 0)
            {
                CurrentSheetIndex = 0;
                StartAnimation();
            }
        }
    }
}
