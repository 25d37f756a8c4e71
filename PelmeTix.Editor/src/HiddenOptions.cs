using PelmeTix.Domain;

namespace PelmeTix.Editor;

/// <summary>
/// Skryté možnosti výpočtu a editoru, které v dialozích chybí, takže je nelze vrátit na výchozí
/// hodnoty dialogem; tady se vracejí najednou.
/// </summary>
public static class HiddenOptions
{
    /// <summary>Vrátí skryté možnosti výpočtu na výchozí hodnoty; ostatní hodnoty nechá.</summary>
    public static NestingSettings Reset(NestingSettings n) => n with
    {
        Seed = 0,
        MaxAttempts = 0,
        StagnationGenerations = NestingSettings.Default.StagnationGenerations,
        MaxHeuristicAngles = NestingSettings.Default.MaxHeuristicAngles,
        SimplifyToleranceMm = NestingSettings.Default.SimplifyToleranceMm,
        PairParts = NestingSettings.Default.PairParts,
        Criteria = NestingSettings.Default.Criteria,
        CriterionWeights = NestingSettings.Default.CriterionWeights,
    };

    /// <summary>Vrátí skryté možnosti editoru na výchozí hodnoty (včetně výpočtu <see cref="Reset(NestingSettings)"/>); ostatní hodnoty nechá.</summary>
    public static AppSettings Reset(AppSettings s)
    {
        var defaults = AppSettings.Default;
        return s with
        {
            MaxThreads = 0,
            UndoLimit = defaults.UndoLimit,
            ArcToleranceMm = defaults.ArcToleranceMm,
            CurveToleranceMm = defaults.CurveToleranceMm,
            ChainToleranceMm = defaults.ChainToleranceMm,
            Nesting = Reset(s.Nesting) with { MaxThreads = 0 },
        };
    }
}
