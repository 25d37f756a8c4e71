namespace PelmeTix.Nesting;

using System;

/// <summary>
/// Mass estimate per nested sheet: <c>area × thickness × density</c>.
/// Density is derived from the grade name on the sheet stock — tolerant of
/// the spellings workshops actually use, since the name is operator-entered
/// text (e.g. "nerez", "1.4301", "AlMg3", "DC01", "CuZn37", "S235JR").
/// </summary>
public static class MaterialCost
{
    /// <summary>Structural steel fallback.</summary>
    public const double DefaultDensityGcm3 = 7.85;

    // Ordered table: the FIRST rule with a matching needle wins, so the more
    // specific rules go earlier (nerez before generic "ocel"). Needles in the
    // first list match as substrings; those in the second only as whole words.
    private static readonly (string[] Contains, string[] ExactWord, double Density)[] Table =
    [
        (["nerez", "stainless", "inox", "1.4301", "1.4404", "1.4571"], ["aisi", "a2", "a4"], 7.90),
        (["hlinik", "alumin", "almg", "alu"], ["al"], 2.70),
        (["mosaz", "brass", "messing", "cuzn"], [], 8.50),
        (["bronz"], [], 8.80),
        (["copper", "kupfer"], ["med", "cu"], 8.96),
        (["titan"], ["ti"], 4.50),
        (["ocel", "steel", "stahl", "pozink", "galvan"], ["dc01", "dd11", "s235", "s355", "s275", "fe"], 7.85),
        (["zinek", "zinc"], ["zn"], 7.14),
    ];

    /// <summary>Density in g/cm³ for a stock grade name; structural steel when unknown.</summary>
    public static double DensityGcm3(string? material)
    {
        // Null, empty or blank names fall back to structural steel.
        if (string.IsNullOrWhiteSpace(material)) return DefaultDensityGcm3;

        // Normalising first lets the needles stay in one lower-case spelling.
        string name = Normalize(material);
        // Whole words of the normalised name.
        string[] words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Short symbols such as "al", "cu" or "fe" match only as whole words, because as
        // substrings they would occur inside unrelated names; the first matching row wins.
        foreach (var (contains, exactWord, density) in Table)
        {
            foreach (string needle in contains)
                if (name.Contains(needle, StringComparison.Ordinal)) return density;
            foreach (string needle in exactWord)
                if (Array.IndexOf(words, needle) >= 0) return density;
        }
        return DefaultDensityGcm3;
    }

    /// <summary>Mass in kilograms of a part of the given net area, thickness, and density.</summary>
    public static double WeightKg(double areaMm2, double thicknessMm, double densityGcm3)
    {
        // mm³ → cm³ is ÷1000; ×g/cm³ density then g → kg is ÷1000: the units
        // cancel to a straight ÷1e6. A non-finite or non-positive result is
        // reported as 0.
        double kg = areaMm2 * thicknessMm * densityGcm3 / 1.0e6;
        // A zero, negative, NaN or infinite product yields 0, so callers never receive a negative
        // or non-finite mass.
        return double.IsFinite(kg) && kg > 0 ? kg : 0;
    }

    private static string Normalize(string text) => TextFold.Simplify(text, ".");
}
