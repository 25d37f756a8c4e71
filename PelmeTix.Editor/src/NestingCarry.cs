using System.Security.Cryptography;
using PelmeTix.Domain;
using PelmeTix.Nesting;
using PelmeTix.Persistence;

namespace PelmeTix.Editor;

/// <summary>
/// Porovnání opakovaného hledání s předešlým.
/// </summary>
public static class NestingCarry
{
    /// <summary>
    /// Otisk soupisu dílů.
    /// </summary>
    /// <param name="state">Stav uložení, bez jména, koláže a nastavení hledání.</param>
    public static string Fingerprint(ProjectState state)
    {
        // Name, layout and run limits are blanked, so changing only those gives the same
        // fingerprint and the parts still count as unchanged.
        var content = state with { Name = "", Layout = NestingLayout.Empty, Nesting = state.Nesting with { TimeLimitSeconds = 0, MaxAttempts = 0, Seed = 0, MaxThreads = 0 } };
        return Convert.ToHexString(SHA256.HashData(ProjectSerializer.ContentBytes(content)));
    }

    /// <summary>Zda je nový výsledek horší než předešlý.</summary>
    /// <param name="candidate">Nový pokus.</param>
    /// <param name="previous">Předešlý pokus.</param>
    public static bool IsWorse(LayoutMetrics candidate, LayoutMetrics previous) => candidate.Placed < previous.Placed || candidate.Placed == previous.Placed && candidate.EffectiveUtilization < previous.EffectiveUtilization;
}
