namespace PelmeTix.Licensing;

using System.Linq;

/// <summary>Client-side helpers for the TELROVIK order key (<c>XXXXX-XXXXX-XXXXX-XXXXX-XXXXX</c>).</summary>
public static class LicenseKey
{
    /// <summary>Uppercases and normalizes any separators/whitespace into the canonical dashed form.</summary>
    public static string Normalize(string input)
    {
        var cleaned = (input ?? "").Trim().ToUpperInvariant();
        var plain = new string(cleaned.Where(c => (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9')).ToArray());

        // Only exactly 25 letters and digits are reformatted; any other count returns the trimmed
        // uppercase input unchanged, so LooksValid then fails unless it happens to be 29 long.
        if (plain.Length != 25)
        {
            return cleaned;
        }

        return string.Join('-', Enumerable.Range(0, 5).Select(i => plain.Substring(i * 5, 5)));
    }

    /// <summary>
    /// 29 is 25 key characters plus four dashes.
    /// </summary>
    public static bool LooksValid(string input) => Normalize(input).Length == 29;

    /// <summary>
    /// Shorter keys are hidden entirely; a full key shows only its first and last group.
    /// </summary>
    public static string Mask(string key) =>
        key.Length < 29 ? "…" : $"{key[..5]}-…-{key[^5..]}";
}
