/*
 * Runs nesting in an external engine process located by EngineProcessClient, with the hidden time
 * choice resolved for this run only. If an AVX2 engine throws within 10 seconds of starting and
 * the run was not cancelled, the failure is recorded and the run is retried once with a freshly
 * looked-up engine. Results are logged; cancellation and other errors are logged and rethrown to
 * the caller.
 */
using System.Diagnostics;
using System.IO;
using PelmeTix.Domain;
using PelmeTix.Nesting;

namespace PelmeTix.Editor;

/// <summary>Optimalizuje rozmístění v externím výpočetním procesu a přenese výsledek zpět do editoru.</summary>
public sealed class NestingService
{
    private readonly IAppLog _log;

    public NestingService(IAppLog log)
    {
        _log = log;
    }

    public async Task<NestingResult> RunAsync(
        ProjectState state,
        IProgress<NestingProgress>? progress,
        CancellationToken cancellationToken,
        TimeSpan livePreviewInterval = default,
        NestingLayout? carry = null)
    {
        // „Volba za nás“ – doplněná skrytá volba (např. čas) se započítá jen do tohoto běhu;
        // projekt s ní zůstane nedotčený.
        state = OptimizationChoices.ResolveTime(state);

        var s = state.Nesting;
        _log.Info($"Nesting start: dílů {state.Parts.Count}, kusů {state.TotalRequired}, strategie {s.Strategy}, " +
                  $"limit {s.TimeLimitSeconds} s");

        try
        {
            var enginePath = EngineProcessClient.FindEngine()
                ?? throw new InvalidOperationException(L.T("Chybí výpočetní část programu ({0}) – přeinstalujte program.", EngineProcessClient.EngineFileName));

            // The stopwatch covers only the first attempt. The catch filter uses it to tell a
            // quick start-up failure apart from a run that failed after working for some time.
            var sw = Stopwatch.StartNew();
            NestingResult result;
            try
            {
                result = await EngineProcessClient.RunAsync(enginePath, "run", state, progress, livePreviewInterval, cancellationToken, carry).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException &&
                                       EngineProcessClient.IsAvx2Engine(enginePath) &&
                                       sw.Elapsed < TimeSpan.FromSeconds(10) &&
                                       !cancellationToken.IsCancellationRequested)
            {
                // AVX2 engine nesedl (chybí mu instrukce na tomto CPU) a skončil rychle –
                // spustíme základní a příště už rovnou ten.
                _log.Warning("AVX2 engine selhal (" + ex.Message + ") – použije se základní engine.");
                // The failure is recorded before the engine is looked up again. Only this single
                // retry happens.
                EngineProcessClient.MarkAvx2Failed();
                enginePath = EngineProcessClient.FindEngine()
                    ?? throw new InvalidOperationException(L.T("Chybí výpočetní část programu ({0}) – přeinstalujte program.", EngineProcessClient.EngineFileName));
                // Exceptions from the retry are not filtered and go straight to the outer handlers
                // below.
                result = await EngineProcessClient.RunAsync(enginePath, "run", state, progress, livePreviewInterval, cancellationToken, carry).ConfigureAwait(false);
            }

            // Logs the engine that actually produced the result, which after a retry is the second
            // path.
            _log.Info("Nesting engine: " + Path.GetFileName(enginePath));
            _log.Info($"Nesting hotov za {result.Elapsed.TotalSeconds:0.0} s: plechů {result.Metrics.SheetCount}, " +
                      $"umístěno {result.Metrics.Placed}/{result.Metrics.Required}, využití {result.Metrics.Utilization:P1}, " +
                      $"kol optimalizace {result.Generations}, porušení {result.Violations.Count}, zrušeno {result.WasCancelled}");
            _log.Info("Nesting fáze: " + result.PhaseTimesText);
            return result;
        }
        catch (OperationCanceledException)
        {
            _log.Info("Nesting zrušen před nalezením prvního řešení.");
            // The bare rethrow keeps the stack trace and lets callers tell cancellation apart from
            // failure.
            throw;
        }
        catch (Exception ex)
        {
            // This also catches the InvalidOperationException raised when no engine is found, so
            // it is logged before being rethrown.
            _log.Error("Nesting selhal.", ex);
            throw;
        }
    }
}
