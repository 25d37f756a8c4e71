using System.Collections.Immutable;
using PelmeTix.Domain;
using PelmeTix.Nesting;

namespace PelmeTix.Editor;

/// <summary>
/// Porovnání rozměrů plechu: pro každý kandidátní formát se stejně dlouho nestuje tentýž projekt
/// a výsledky se seřadí podle neumístěných dílů, ceny a plochy plechu.
/// </summary>
public static class FormatComparison
{
    /// <summary>Formáty, nad kterými porovnání běží: desky (ne zbytky) s kladnými rozměry, na které se vejde aspoň jeden viditelný díl.</summary>
    public static IReadOnlyList<SheetStock> Candidates(ProjectState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Hidden parts and parts with zero quantity do not qualify a format.
        var parts = state.Parts.Where(p => !p.Hidden && p.Quantity > 0).ToList();
        return state.SheetStocks
            .Where(s => !s.IsRemnant && s.WidthMm > 0 && s.HeightMm > 0
                        && parts.Any(p => SheetRefill.FitsStock(p, s)))
            .ToList();
    }

    /// <summary>
    /// Postupně nestuje projekt vždy jen na jednom kandidátním formátu a vrátí seřazené výsledky;
    /// <paramref name="onFormat"/> hlásí pořadí právě počítaného formátu.
    /// </summary>
    public static async Task<IReadOnlyList<FormatOption>> CompareAsync(
        ProjectState state, int secondsPerFormat, int maxThreads,
        JobReportOptions options,
        Func<ProjectState, IProgress<NestingProgress>?, CancellationToken, Task<NestingResult>> run,
        Action<int, int>? onFormat, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(run);
        var candidates = Candidates(state);
        var results = new List<FormatOption>();
        for (var i = 0; i < candidates.Count && !token.IsCancellationRequested; i++)
        {
            onFormat?.Invoke(i, candidates.Count);
            var stock = candidates[i];
            // Each run sees only this one stock and an empty layout; AvailableCount = 0 is passed
            // unchanged, and locked placements and attempt limits are cleared so every format gets
            // the same time budget.
            var sub = state with
            {
                SheetStocks = ImmutableList.Create(stock with { AvailableCount = 0, Enabled = true }),
                Layout = new NestingLayout(),
                Nesting = state.Nesting with
                {
                    KeepLockedPlacements = false,
                    TimeLimitSeconds = secondsPerFormat,
                    MaxAttempts = 0,
                    MaxThreads = maxThreads,
                },
            };
            NestingResult? result;
            try
            {
                result = await SheetRefill.RunUntilStall(run, sub, secondsPerFormat, null, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Cancellation ends the comparison but still returns the formats finished so far,
                // sorted.
                break;
            }
            if (result is null) continue;
            var sheets = result.Layout.Sheets.Count;
            var metrics = LayoutAnalysis.ComputeMetrics(sub with { Layout = result.Layout });
            // Converts mm² to m²; for example 3 000 000 mm² is 3.0 m².
            var sheetArea = metrics.SheetAreaMm2 / 1_000_000.0;
            // The weight per sheet uses the full stock area, multiplied by the number of sheets
            // used.
            var kg = sheets * JobReport.MaterialKg(stock, stock.AreaMm2, options);
            var entry = new FormatOption(stock, result.Layout, sheets,
                result.Unplaced.Values.Sum(), sheetArea, metrics.Utilization, kg,
                JobReport.MaterialPriceOf(stock, kg, options));
            results.Add(entry);
        }
        return results.OrderBy(o => o.Unplaced)
            .ThenBy(o => o.Price > 0 ? o.Price : double.MaxValue)
            .ThenBy(o => o.SheetAreaM2)
            .ToList();
    }

    /// <summary>Použije vybraný formát: zapne jeho desku, ostatní desky kromě zbytků vypne a převezme rozložení.</summary>
    public static ProjectState Apply(ProjectState state, FormatOption option)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(option);
        var stocks = state.SheetStocks
            .Select(s => s.Id == option.Stock.Id
                ? s with
                {
                    Enabled = true,
                    // Omezená zásoba se navýší na počet plechů, které rozložení potřebuje.
                    AvailableCount = s.IsUnlimited || s.AvailableCount >= option.Sheets ? s.AvailableCount : option.Sheets,
                }
                : s.IsRemnant ? s : s with { Enabled = false })
            .ToImmutableList();
        return state with { SheetStocks = stocks, Layout = option.Layout };
    }
}
