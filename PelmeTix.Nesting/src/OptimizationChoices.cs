/*
 * Holds the presets, display texts and parsers for the nesting time limit and attempt count, plus
 * display names for optimization strategies. A time limit of -1 means automatic. ResolveTime swaps
 * it for the value from AutoSeconds, which estimates search time from the visible parts' total
 * area and the largest enabled sheet. The parsers accept the texts their matching Format methods
 * produce, so a formatted value reads back as the same number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PelmeTix.Domain;

namespace PelmeTix.Nesting;

public static class OptimizationChoices
{
    /// <summary>
    /// Marks the automatic time limit in TimePresets, FormatTime, TryParseTime and ResolveTime.
    /// FormatTime shows 0 and any other non-positive value as unlimited.
    /// </summary>
    private const int TimeLimitAutomatic = -1;

    // -1 ⇒ automaticky (spočítá se z velikosti a náročnosti úlohy).
    public static IReadOnlyList<int> TimePresets { get; } = new[]
    {
        TimeLimitAutomatic,
        10, 30, 60, 300, 900, 1800, 0,
    };

    /// <summary>
    /// 0 means automatic here: FormatAttempts shows every value at or below 0 as the automatic
    /// text.
    /// </summary>
    public static IReadOnlyList<int> AttemptPresets { get; } = new[] { 0, 10, 50, 100, 500, 1000, 5000 };

    // Nejdelší přijatelný časový limit (7 dní).
    private const int MaxUsefulSeconds = 604800;

    /// <summary>Doba hledání, kterou zvolí samotný systém podle velikosti a náročnosti úlohy (uložená v sekundách).</summary>
    public static int AutoSeconds(ProjectState state)
    {
        // Hidden parts count toward neither the demand nor the part total.
        var parts = state.Parts.Where(p => !p.Hidden).ToList();
        var totalDemand = parts.Sum(p => p.Geometry.AreaMm2 * p.Quantity);
        var totalParts = parts.Sum(p => p.Quantity);
        // Uses the largest enabled sheet with a positive area, or 0 when none exists.
        var sheetArea = state.SheetStocks.Where(s => s.Enabled && s.AreaMm2 > 0).Select(s => s.AreaMm2).DefaultIfEmpty(0).Max();

        // Kolikrát se poptávka vejde na jeden (největší) plech, s rezervou na ztráty při vkládání dílů.
        var fill = sheetArea > 0 ? totalDemand / (0.75 * sheetArea) : 1;

        // Example: a demand of 3,000,000 mm² on a 2,000,000 mm² sheet gives fill 2, so 27 s, which
        // rounds up to 30 s. With no usable sheet, fill is 1, giving 21 s, which rounds up to 25
        // s.
        var seconds = 15.0 + 6.0 * fill;
        // Fill 3 gives 33 s, which this floor raises to 45 s.
        if (fill >= 3) seconds = Math.Max(seconds, 45);
        if (totalParts > 2000) seconds = Math.Max(seconds, 120);
        // Zaokrouhleno nahoru na krok 5 s: jinak by přesně dopočítaný limit často vypadal uměle (32 s, 47 s…)
        // místo běžného vstupu pro člověka.
        return (int)(Math.Ceiling(Math.Clamp(seconds, 15, 300) / 5) * 5);
    }

    /// <summary>Převede hodnotu „automaticky“ (-1) na čas dopočítaný pro tuto úlohu;
    /// už uložený čas vrací beze změny (nikdy ho nepřepisuje).</summary>
    public static ProjectState ResolveTime(ProjectState state) =>
        state.Nesting.TimeLimitSeconds == TimeLimitAutomatic
            ? state with { Nesting = state.Nesting with { TimeLimitSeconds = AutoSeconds(state) } }
            : state;

    // ---------- čas ----------

    public static string FormatTime(int seconds) =>
        seconds == TimeLimitAutomatic ? L.T("Automaticky")
        : seconds <= 0 ? L.T("Neomezeně")
        : seconds % 3600 == 0 ? L.T("{0} h", seconds / 3600)
        : seconds % 60 == 0 ? L.T("{0} min", seconds / 60)
        : L.T("{0} s", seconds);

    public static bool TryParseTime(string? text, out int seconds)
    {
        // Set before the early returns, so the unlimited text and "∞" return true with 0.
        seconds = 0;
        var t = (text ?? "").Trim();
        if (t.Length == 0) return false;
        if (string.Equals(t, FormatTime(0), StringComparison.CurrentCultureIgnoreCase) || t == "∞") return true;
        if (string.Equals(t, FormatTime(TimeLimitAutomatic), StringComparison.CurrentCultureIgnoreCase))
        {
            seconds = TimeLimitAutomatic;
            return true;
        }

        var factor = 1;
        var num = t;
        // Localized suffixes are tried before the raw ones, and the first suffix that matches
        // wins. The unit.Length check skips an empty translation, which every string would
        // otherwise end with.
        foreach (var (unit, f) in new[] { (L.T("h"), 3600), ("h", 3600), (L.T("min"), 60), ("min", 60), (L.T("s"), 1), ("s", 1) })
        {
            if (unit.Length > 0 && t.EndsWith(unit, StringComparison.CurrentCultureIgnoreCase))
            {
                num = t[..^unit.Length].Trim();
                factor = f;
                break;
            }
        }

        // Falls back to the invariant culture, so "1.5 h" still parses under a decimal-comma
        // culture and gives 5400 s.
        if (!double.TryParse(num, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
            && !double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return false;
        var total = value * factor;
        // The negated comparison also rejects NaN. A typed "-1" fails here, so automatic can only
        // be entered by its word.
        if (!(total >= 0) || total > MaxUsefulSeconds) return false;
        // Fractional results are rounded to the nearest second.
        seconds = (int)Math.Round(total);
        return true;
    }

    // ---------- počet pokusů ----------

    public static string FormatAttempts(int attempts) =>
        attempts <= 0 ? L.T("Automaticky") : attempts.ToString("N0", CultureInfo.CurrentCulture);

    public static bool TryParseAttempts(string? text, out int attempts)
    {
        attempts = 0;
        var t = (text ?? "").Trim();
        if (t.Length == 0) return false;
        // The automatic text yields 0. A typed "0" also yields 0 further down, which means the
        // same thing.
        if (string.Equals(t, FormatAttempts(0), StringComparison.CurrentCultureIgnoreCase)) return true;
        // Removes plain, non-breaking and narrow non-breaking spaces, which N0 formatting can emit
        // as group separators, so formatted output parses back.
        t = t.Replace(" ", "", StringComparison.Ordinal).Replace("\u00A0", "", StringComparison.Ordinal)
             .Replace("\u202F", "", StringComparison.Ordinal);
        // A leading sign is allowed by the parse styles, but the range check then rejects negative
        // values. The accepted range is 0 to 10,000,000.
        return int.TryParse(t, NumberStyles.AllowThousands | NumberStyles.AllowLeadingWhite
                             | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign,
                   CultureInfo.CurrentCulture, out attempts) && attempts >= 0 && attempts <= 10_000_000;
    }

    // ---------- pojmenování strategií ----------

    /// <summary>Lidský název možnosti optimalizace.</summary>
    public static string DisplayName(this OptimizationStrategy strategy) => strategy switch
    {
        OptimizationStrategy.LargestFirst => L.T("A – největší díly první"),
        OptimizationStrategy.AreaFirst => L.T("B – podle plochy"),
        OptimizationStrategy.LongestEdgeFirst => L.T("C – nejdelší hrana první"),
        OptimizationStrategy.WidthFirst => L.T("D – podle šířky"),
        OptimizationStrategy.HeightFirst => L.T("E – podle výšky"),
        OptimizationStrategy.CornerPacking => L.T("F – vyplnění rohů"),
        OptimizationStrategy.GapFilling => L.T("G – vyplnění mezer"),
        OptimizationStrategy.RotationSearch => L.T("H – hledání natočení"),
        OptimizationStrategy.CompactPacking => L.T("I – dotlačení (kompaktní celek)"),
        OptimizationStrategy.RandomizedSearch => L.T("J – řízená náhoda"),
        OptimizationStrategy.LocalImprovement => L.T("K – lokální zlepšení"),
        OptimizationStrategy.Hybrid => L.T("L – hybrid"),
        OptimizationStrategy.Lattice => L.T("Pravidelná mřížka"),
        OptimizationStrategy.OverlapMinimization => L.T("M – zhušťování (minimalizace překryvů)"),
        OptimizationStrategy.RectanglePacking => L.T("N – skládání obdélníků (MaxRects)"),
        OptimizationStrategy.KitInterleave => L.T("O – sady (druhy dílů střídavě)"),
        OptimizationStrategy.RectAlongLength => L.T("P – obdélníky napřed podél délky plechu"),
        _ => strategy.ToString(),
    };
}
