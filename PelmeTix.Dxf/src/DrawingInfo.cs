/*
 * Derives quantity, material and sheet thickness for a drawing by matching regexes against its
 * text lines or its path. FromTexts scans trimmed lines in order and fills each field from the
 * first line that yields it. FromPath reads the file name, then up to two parent folder names, for
 * a missing material or thickness. Or merges two results, with the receiver's values winning.
 * TryMm and Normalize are shared by both paths, so every thickness is range-checked and every
 * material string cased the same way.
 */
using System.Text.RegularExpressions;

namespace PelmeTix.Dxf;

/// <summary>
/// Metadata odvoditelná z jednoho výkresu: počet kusů, materiál a tloušťka.
/// </summary>
public sealed record DrawingInfo(int? Quantity, string? Material, double? ThicknessMm)
{
    private const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Label word, then up to six digits, e.g. "Počet kusů: 12" gives 12; the lookbehind stops a
    /// match inside a longer word.
    /// </summary>
    private static readonly Regex QtyLabel =
        new(@"(?<![\p{L}])(?:po[čc]et(?:\s+kus[ůuy]?)?|mno[žz]stv[íi]|qty|quantity|anzahl|st[üu]ckzahl|pcs|ks)" +
            @"\s*[.:=]?\s*(\d{1,6})\b", Opt);

    /// <summary>
    /// Number followed by a unit, e.g. "5 ks"; the lookbehind keeps digits of a decimal or longer
    /// number out, the lookahead requires the unit to end there.
    /// </summary>
    private static readonly Regex QtySuffix =
        new(@"(?<![\d.,])(\d{1,6})\s*(?:ks|kus[ůuy]?|pcs|pc|st[üu]ck|stk)(?![\p{L}])", Opt);

    /// <summary>
    /// Captures the rest of the line up to a line break, ';' or '|'.
    /// </summary>
    private static readonly Regex MaterialLabel =
        new(@"(?:(?:materi[áa]l|werkstoff)(?![\p{L}])|mat\.)\s*[.:=]?\s*([^\r\n;|]+)", Opt);

    /// <summary>
    /// The matched text is passed through Normalize before it is stored.
    /// </summary>
    private static readonly Regex MaterialGrade =
        new(@"\b(S\s?2[37]5\s?(?:JR|J0|J2|MC)?(?:G[1-4]|\+N|\+AR|\+M)?" +
            @"|S\s?355\s?(?:JR|J0|J2|MC|N|M|ML)?(?:G[1-4]|\+N|\+AR|\+M)?" +
            @"|S\s?420\s?MC|S\s?700\s?MC" +
            @"|11\s?3[2-7]\d(?:\.\d)?|11\s?5[0-3]\d(?:\.\d)?" +
            @"|DC0[1-6]|DD1[1-4]|DX5[1-4]D?(?:\+Z\d+)?" +
            @"|1\.4[0-9]{3}|AISI\s?\d{3}L?" +
            @"|17\s?24[01]|17\s?348" +
            @"|EN\s?AW[- ]?\d{4}(?:[- ]?H\d+)?|AlMg\d(?:\.\d)?|AlMgSi\d?|Al\s?99[.,]5" +
            @"|CuZn\d+" +
            @"|Hardox\s?\d{3}|Domex\s?\d{3}\s?MC|Strenx\s?\d{3}" +
            @"|pozink(?:ovan[ýy])?|nerez|hlin[íi]k|m[ěe]d|mosaz|Zn)\b", Opt);

    /// <summary>
    /// Label, then one or two digits with up to two decimals and an optional "mm", e.g. "tl. 2,5
    /// mm" gives "2,5".
    /// </summary>
    private static readonly Regex Thickness =
        new(@"(?<![\p{L}])(?:tl\.?|tlou[šs][ťt]ka|thk|thickness|blech|plech|t\s*=|s\s*=)\s*[.:=]?\s*" +
            @"(\d{1,2}(?:[.,]\d{1,2})?)\s*(?:mm)?(?![\d])", Opt);

    /// <summary>
    /// Bare number directly followed by "mm", used where no thickness label is present.
    /// </summary>
    private static readonly Regex MmInName =
        new(@"(?<![\d.,])(\d{1,2}(?:[.,]\d{1,2})?)\s*mm\b", Opt);

    public static readonly DrawingInfo Empty = new(null, null, null);

    /// <summary>Je prázdné, když se z textu/jména nepovedlo nic odvodit.</summary>
    public bool IsEmpty => Quantity == null && Material == null && ThicknessMm == null;

    /// <summary>Co z téhle info ještě chybí, doplní se z argumentu.</summary>
    public DrawingInfo Or(DrawingInfo other) => new(
        Quantity ?? other.Quantity,
        Material ?? other.Material,
        ThicknessMm ?? other.ThicknessMm
    );

    public string Describe()
    {
        var parts = new List<string>();
        // Only present values add a part, so an empty info describes as an empty string.
        if (Quantity is { } qty) parts.Add(L.T("{0} ks", qty));
        if (Material is { } m) parts.Add(L.T("materiál {0}", m));
        // Up to two decimals in the current culture, e.g. 2.5 prints as "2,5" under a Czech
        // culture.
        if (ThicknessMm is { } t) parts.Add(L.T("tl. {0} mm", t.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)));
        return string.Join(", ", parts);
    }

    /// <summary>Odvodí metadata z textů výkresu.</summary>
    public static DrawingInfo FromTexts(IEnumerable<string> texts)
    {
        int? qty = null;
        string? material = null;
        double? thickness = null;

        foreach (var raw in texts)
        {
            var t = raw.Trim();
            if (t.Length == 0) continue;

            // Each field is set once; later lines never override an earlier value.
            if (qty == null)
            {
                Match m = QtyLabel.Match(t);
                // The label form is preferred; the unit-suffix form is the fallback.
                if (!m.Success) m = QtySuffix.Match(t);
                if (m.Success && int.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var q) && q > 0)
                {
                    qty = q;

                    // Více počtů spojených „+“ nebo „a“ na jednom řádku se sečte.
                    MatchCollection all = QtySuffix.Matches(t);
                    // E.g. "3 ks + 2 ks" yields two suffix matches and a "+", so qty becomes 5,
                    // replacing even a value taken from a label.
                    if (all.Count > 1 && Regex.IsMatch(t, @"\+|\s(?:a|and|und)\s", Opt))
                    {
                        var sum = 0;
                        foreach (Match e in all)
                            if (int.TryParse(e.Groups[1].Value, System.Globalization.NumberStyles.Integer,
                                    System.Globalization.CultureInfo.InvariantCulture, out var v)) sum += v;
                        if (sum > 0) qty = sum;
                    }
                }
            }

            if (material == null)
            {
                Match m = MaterialLabel.Match(t);
                if (m is { Success: true })
                {
                    // Tloušťka uvedená na stejném řádku za materiálem se odřízne.
                    var value = Regex.Split(m.Groups[1].Value,
                            @"\s+(?:tl\.?|tlou[šs][ťt]ka|t\s*=|thk)\b", Opt)[0]
                        .Trim(' ', ',', ':', '-');
                    // The value must be non-empty and at most 40 characters; if rejected, the
                    // grade pattern is not tried on this line and later lines may still set
                    // material.
                    if (value is [_, ..] and { Length: <= 40 }) material = value;
                }
                else
                {
                    Match g = MaterialGrade.Match(t);
                    if (g is { Success: true }) material = Normalize(g.Value);
                }
            }

            if (thickness == null)
            {
                Match m = Thickness.Match(t);
                // TryMm also rejects values outside its range, leaving thickness open for later
                // lines.
                if (m is { Success: true } && TryMm(m.Groups[1].Value, out var w)) thickness = w;
            }
        }

        return new DrawingInfo(qty, material, thickness);
    }

    /// <summary>
    /// Odvodí metadata z názvu souboru a z názvů nejvýše dvou složek nad ním.
    /// </summary>
    public static DrawingInfo FromPath(string path)
    {
        // Null, empty or whitespace paths give Empty.
        if (string.IsNullOrWhiteSpace(path)) return Empty;

        // Underscores become spaces so that word boundaries and lookarounds separate name parts,
        // e.g. "plech_2mm" becomes "plech 2mm".
        var name = Path.GetFileNameWithoutExtension(path).Replace('_', ' ');

        int? qty;
        Match q = QtySuffix.Match(name);
        qty = q.Success && int.TryParse(q.Groups[1].Value, out var n) && n > 0 ? n : null;

        Match gm = MaterialGrade.Match(name);
        string? material = gm.Success ? Normalize(gm.Value) : null;

        Match tm = Thickness.Match(name);
        // A labelled thickness wins; otherwise a bare "mm" number is used.
        double? thickness = tm is { Success: true } && TryMm(tm.Groups[1].Value, out var v)
            ? v
            : MmInName.Match(name) is { Success: true } mm && TryMm(mm.Groups[1].Value, out v)
                ? v
                : null;

        // Co v názvu souboru chybí, hledá se v názvech nadřazených složek.
        var dir = Path.GetDirectoryName(path);
        // The hop counter limits the search to two parent folders; quantity is never taken from
        // folders.
        for (var hop = 0; hop < 2 && !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir), hop++)
        {
            var folder = Path.GetFileName(dir);
            if (thickness == null
                && MmInName.Match(folder) is { Success: true } fm
                && TryMm(fm.Groups[1].Value, out var fv)) thickness = fv;
            // The length check skips two-letter grade matches such as "Zn" in folder names.
            if (material == null
                && MaterialGrade.Match(folder) is { Success: true, Length: >= 3 } fg)
                material = Normalize(fg.Value);
        }

        return new DrawingInfo(qty, material, thickness);
    }

    private static bool TryMm(string s, out double v)
    {
        if (double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v))
            return v is > 0.1 and <= 60;
        return false;
    }

    private static string Normalize(string m)
    {
        // Runs of whitespace collapse to one space before the name lookup.
        var s = Regex.Replace(m.Trim(), @"\s+", " ");
        return s.ToLowerInvariant() switch
        {
            "pozink" or "pozinkovaný" or "pozinkovany" or "zn" => "Pozink",
            "nerez" => "Nerez",
            "hliník" or "hlinik" => "Hliník",
            "měď" or "med" => "Měď",
            "mosaz" => "Mosaz",
            _ => s.ToUpperInvariant()
                .Replace("ALMG", "AlMg")
                .Replace("AlMgSI", "AlMgSi")
                .Replace("CUZN", "CuZn")
                .Replace("HARDOX", "Hardox")
                .Replace("DOMEX", "Domex")
                .Replace("STRENX", "Strenx"),
        };
    }
}
