using System;
using System.Collections.Generic;
using System.Text;

namespace PelmeTix.Nesting;

/// <summary>
/// Folds text to the plain lowercase letter / digit form the single-stroke labels can draw: accents and diacritics
/// are dropped (českỳ → cesky, äöü → aou), ligatures expand (ß → ss, æ → ae), case collapses, and anything that
/// is neither a letter nor a digit becomes a space.
/// </summary>
public static class TextFold
{
    /// <summary>Hand-written rather than Unicode-decomposed, because the European specials (ø, ł, œ, đ) refuse to decompose.</summary>
    private static readonly Dictionary<char, string> Map = Build();

    /// <param name="keep">Extra punctuation that survives verbatim (for instance '-').</param>
    public static string Simplify(string text, string keep = "")
    {
        ArgumentNullException.ThrowIfNull(text);
        var sb = new StringBuilder(text.Length);
        foreach (char raw in text)
        {
            // Lowercasing first means only lowercase keys are needed in Map.
            char c = char.ToLowerInvariant(raw);
            if (Map.TryGetValue(c, out var folded))
            {
                sb.Append(folded);
                continue;
            }
            // ASCII and non-letters never reach decomposition; only letters, digits and characters
            // in keep survive, and everything else becomes a space.
            if (c < 128 || !char.IsLetter(c))
            {
                // Every non-mapped character still produces exactly one output character here, so
                // runs of punctuation become runs of spaces.
                sb.Append(char.IsLetterOrDigit(c) || keep.Contains(c) ? c : ' ');
                continue;
            }
            // Other accented letters: decompose, keep the bare letters. Where decomposition is unsupported, keep the character.
            string decomposed;
            try { decomposed = c.ToString().Normalize(NormalizationForm.FormD); }
            catch (PlatformNotSupportedException) { decomposed = c.ToString(); }
            // Combining marks are dropped and the base letters kept, so a letter with an accent
            // outside Map still loses its accent.
            foreach (var d in decomposed)
                if (char.GetUnicodeCategory(d) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(d);
        }
        return sb.ToString();
    }

    private static Dictionary<char, string> Build()
    {
        var m = new Dictionary<char, string>();
        void Add(string chars, string to)
        {
            // A later Add for the same character overwrites the earlier mapping.
            foreach (char c in chars) m[c] = to;
        }
        Add("áàâäãåāăą", "a");
        Add("čćçĉ", "c");
        Add("ďđ", "d");
        Add("éěèêëēėę", "e");
        Add("ğ", "g");
        Add("íìîïīı", "i");
        Add("ľĺł", "l");
        Add("ňńñ", "n");
        Add("óòôöõőø", "o");
        Add("řŕ", "r");
        Add("šśşș", "s");
        Add("ťţț", "t");
        Add("úůùûüűū", "u");
        Add("ýÿ", "y");
        Add("žźż", "z");
        // These map one character to two, so the output can be longer than the input.
        Add("ß", "ss");
        Add("æ", "ae");
        Add("œ", "oe");
        return m;
    }
}
