using System.Globalization;
using System.IO;
using System.Text;

namespace PelmeTix.Editor;

// Repeat, out of the build: PartListEntry and PartListResult are built from PartListReader.cs.
#if PARTLIST_CSV_RECORDS
/// <summary>One row of a part list = one DXF drawing (the engine's whole unit of work).</summary>
public sealed record PartListEntry(int Line, string File, int Quantity, string? Material = null, double? ThicknessMm = null, string? Order = null, string? Name = null)
{
    public int? Priority { get; init; }
}

/// <summary>Parsing result — the valid entries plus the broken lines with a reason (the placing page shows both).</summary>
public sealed record PartListResult(IReadOnlyList<PartListEntry> Entries, IReadOnlyList<(int Line, string Message)> Problems);
#endif

/// <summary>
/// Part-list I/O (FILE → DXF, QUANTITY, optional material/thickness/order/name/priority/due date) as a tab-,
/// ;- or ,-separated text file with an optional header row. Paths resolve against the list's own folder
/// when relative, a missing ".dxf" extension is added, <c>#</c> lines and blank ones are skipped.
/// </summary>
public static class PartListCsv
{
    public const int UrgentDays = 3;

    static readonly string[] DateFormats = ["d.M.yyyy", "d. M. yyyy", "d.M.yy", "yyyy-MM-dd", "d/M/yyyy", "M/d/yyyy", "yyyy/MM/dd",
        "d.M.yyyy H:mm", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss"];

    static bool TryDate(string text, out DateTime date) =>
        DateTime.TryParseExact(text.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date);

    static int? ParsePriority(string text)
    {
        // Words are matched after TextFold.Simplify, so the accented Czech and Polish forms
        // written by Build ("vysoká", "nízká") read back as "vysoka", "nizka".
        var normalized = Normalize(text).Trim();
        // Numbers win over words, and any whole number collapses to its sign, so "5" gives 1 and
        // "-2" gives -1; a fractional number falls through to the word table and is usually
        // rejected. The minus sign U+2212 is mapped to '-' first so the "−1" shown in the error
        // message parses.
        if (TryNumber(text.Replace('−', '-'), out var number) && Math.Abs(number - Math.Round(number)) < 1e-9)
            return Math.Sign((int)Math.Round(number));
        return normalized switch
        {
            "vysoka" or "wysoki" or "wysoka" or "urgent" or "high" or "hoch" or "spech" or "a" => 1,
            "normal" or "standardni" or "standardna" or "normalni" or "normalna" or "standard" or "normalny" or "b" => 0,
            "nizka" or "niski" or "niska" or "low" or "niedrig" or "c" => -1,
            _ => null,
        };
    }

    public static string Build(PelmeTix.Domain.ProjectState state, string? listFolder = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // The header is always the Czech names with ';', so a built list is re-read by HeaderMap
        // (these names are in HeaderNames) and DetectSeparator picks ';' because the header
        // already contains one.
        sb.Append("Soubor;Počet;Materiál;Tloušťka;Zakázka;Název;Priorita\r\n");
        // Quotes a cell only when it holds ';', '"' or a line break, doubling inner quotes;
        // SplitLine undoes exactly this.
        string Q(string v) => v.IndexOfAny([';', '"', '\n', '\r']) < 0 ? v : "\"" + v.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        foreach (var part in state.Parts)
        {
            var file = part.SourceFile ?? "";
            if (file.Length > 0 && listFolder is { Length: > 0 })
            {
                var rel = Path.GetRelativePath(listFolder, file);
                // Only paths inside the list folder become relative; anything reached through ".."
                // or on another root stays absolute so ResolvePath finds it again.
                if (!rel.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(rel)) file = rel;
            }
            sb.Append(Q(file)).Append(';').Append(part.Quantity.ToString(inv)).Append(';').Append(Q(part.Material)).Append(';')
              .Append(part.ThicknessMm > 0 ? part.ThicknessMm.ToString("0.###", inv).Replace('.', ',') : "")
              .Append(';').Append(Q(part.Order)).Append(';').Append(Q(part.Name)).Append(';')
              .Append(part.Priority > 0 ? "vysoká" : part.Priority < 0 ? "nízká" : "standardní").Append("\r\n");
        }
        return sb.ToString();
    }

    public static PartListResult Load(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var bytes = File.ReadAllBytes(path);
        string text;
        // Strict UTF-8 first so invalid bytes throw; only then is the file decoded as code page
        // 1250. The code-page provider must be registered before GetEncoding(1250) or that call
        // fails.
        try { text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes); }
        catch (DecoderFallbackException)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            text = Encoding.GetEncoding(1250).GetString(bytes);
        }
        return Parse(text, Path.GetDirectoryName(Path.GetFullPath(path)) ?? "");
    }

    static readonly (Column Column, string[] Names)[] HeaderNames =
    [
        (Column.File, ["soubor", "subor", "file", "filename", "datei", "plik", "dxf", "vykres", "drawing", "zeichnung", "cesta", "path"]),
        (Column.Quantity, ["pocet", "ks", "kusu", "kusy", "mnozstvi", "qty", "quantity", "count", "pcs", "anzahl", "menge", "stuck", "ilosc", "szt"]),
        (Column.Material, ["material", "materialu", "werkstoff", "jakost"]),
        (Column.Thickness, ["tloustka", "hrubka", "tl", "thickness", "thk", "dicke", "starke", "grubosc"]),
        (Column.Order, ["zakazka", "objednavka", "order", "job", "auftrag", "zlecenie", "slozka"]),
        (Column.Name, ["nazev", "nazov", "name", "dil", "part", "teil", "nazwa", "oznaceni"]),
        (Column.Priority, ["priorita", "priority", "prioritat", "priorytet", "urgent", "naliehavost"]),
        (Column.Due, ["termin", "deadline", "due", "liefertermin", "datum", "date", "dodani", "dodanie"]),
    ];

    public static PartListResult Parse(string text, string baseFolder) => Parse(text, baseFolder, DateTime.Today);

    public static PartListResult Parse(string text, string baseFolder, DateTime today)
    {
        ArgumentNullException.ThrowIfNull(text);
        var entries = new List<PartListEntry>();
        var problems = new List<(int Line, string Message)>();
        // Splitting on '\n' alone and trimming '\r' per line handles both CRLF and LF files. The
        // line number reported is this index + 1, counting skipped lines too.
        var lines = text.TrimStart('\uFEFF').Split('\n');
        char sep = DetectSeparator(lines);
        Dictionary<Column, int>? map = null;
        for (var i = 0; i < lines.Length; i++)
        {
            var raw = lines[i].TrimEnd('\r');
            // Comment and blank lines are skipped before header detection, so a header may follow
            // them.
            if (string.IsNullOrWhiteSpace(raw) || raw.TrimStart().StartsWith('#')) continue;
            var cells = SplitLine(raw, sep);
            // A column missing from the map, or beyond the row's cell count, reads as empty.
            string Cell(Column c) => map!.TryGetValue(c, out var idx) && idx < cells.Count ? cells[idx].Trim() : "";
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            // Only the first non-empty row can be the header. If it is not, the fixed order File,
            // Quantity, Material, Thickness, Order, Name is assumed and the row is parsed as data;
            // priority and due date are then never read.
            if (map is null)
            {
                map = HeaderMap(cells);
                if (map is not null) continue;                // this is the header row
                map = new Dictionary<Column, int> { [Column.File] = 0, [Column.Quantity] = 1, [Column.Material] = 2, [Column.Thickness] = 3, [Column.Order] = 4, [Column.Name] = 5 };
            }
            var lineNo = i + 1;
            var file = Cell(Column.File);
            if (file.Length == 0) { problems.Add((lineNo, L.T("Chybí soubor výkresu."))); continue; }
            var qtyText = Cell(Column.Quantity);
            // An empty quantity means one piece. A given one must be a whole number from 1 to
            // 1,000,000, so "2,0" passes and "2,5" or "0" is reported.
            int qty = 1;
            if (qtyText.Length > 0)
            {
                if (!TryNumber(qtyText, out var parsed) || parsed < 1 || parsed > 1_000_000 || Math.Abs(parsed - Math.Round(parsed)) > 1e-9)
                { problems.Add((lineNo, L.T("Neplatný počet kusů „{0}“.", qtyText))); continue; }
                qty = (int)Math.Round(parsed);
            }
            double? thickness = null;
            // A "mm" suffix is dropped, so "3 mm" and "3mm" both give 3; the accepted range is
            // above 0 up to 1000.
            var thkText = Cell(Column.Thickness).Replace("mm", "", StringComparison.OrdinalIgnoreCase).Trim();
            if (thkText.Length > 0)
            {
                if (!TryNumber(thkText, out var t) || t <= 0 || t > 1000) { problems.Add((lineNo, L.T("Neplatná tloušťka „{0}“.", Cell(Column.Thickness)))); continue; }
                thickness = t;
            }
            int? priority = null;
            var priText = Cell(Column.Priority);
            if (priText.Length > 0)
            {
                priority = ParsePriority(priText);
                if (priority is null) { problems.Add((lineNo, L.T("Neplatná priorita „{0}“ (vysoká / standardní / nízká nebo 1 / 0 / −1).", priText))); continue; }
            }
            var dueText = Cell(Column.Due);
            if (dueText.Length > 0)
            {
                if (!TryDate(dueText, out var due)) { problems.Add((lineNo, L.T("Neplatný termín „{0}“ (např. 15.11.2026 nebo 2026-11-15).", dueText))); continue; }
                // An explicit priority always wins. Otherwise a due date up to UrgentDays days
                // ahead, or already past, gives priority 1: with today the 10th, due the 13th is
                // urgent, the 14th is not.
                if (priority is null && due.Date <= today.Date.AddDays(UrgentDays)) priority = 1;   // blízký/prošlý termín = vysoká priorita
            }
            entries.Add(new PartListEntry(lineNo, ResolvePath(file, baseFolder), qty,
                NullIfEmpty(Cell(Column.Material)), thickness, NullIfEmpty(Cell(Column.Order)), NullIfEmpty(Cell(Column.Name))) { Priority = priority });
        }
        return new PartListResult(entries, problems);
    }

    static string? NullIfEmpty(string s) => s.Length == 0 ? null : s;

    static string ResolvePath(string file, string baseFolder)
    {
        var candidate = file.Trim().Trim('"');
        if (!Path.IsPathRooted(candidate) && baseFolder.Length > 0) candidate = Path.Combine(baseFolder, candidate);
        if (Path.GetExtension(candidate).Length == 0) candidate += ".dxf";
        return candidate;
    }

    static bool TryNumber(string s, out double value)
    {
        // Drop stray whitespace ("1 000" → 1000); a lone decimal comma becomes a point (1000,5 → 1000.5).
        s = s.Trim().Replace(" ", "", StringComparison.Ordinal).Replace("\u00a0", "", StringComparison.Ordinal);
        // A comma counts as a decimal point only when no point is present; with both ("1,000.5")
        // the comma stays and invariant parsing rejects the string.
        if (s.Contains(',') && !s.Contains('.')) s = s.Replace(',', '.');
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    }

    static Dictionary<Column, int>? HeaderMap(IReadOnlyList<string> cells)
    {
        // Any cell that reads as a number marks a data row, so a header containing a numeric cell
        // is not recognised.
        if (cells.Any(c => TryNumber(c, out _))) return null;       // data row, not a header
        var map = new Dictionary<Column, int>();
        for (var i = 0; i < cells.Count; i++)
        {
            var words = Normalize(cells[i]).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            foreach (var (col, names) in HeaderNames)
                if (!map.ContainsKey(col) && words.Any(w => Array.IndexOf(names, w) >= 0)) { map[col] = i; break; }
        }
        // Without a recognised file column the row is not treated as a header even if other names
        // match.
        return map.ContainsKey(Column.File) ? map : null;            // a known file-column name makes it a header row
    }

    static string Normalize(string text) => PelmeTix.Nesting.TextFold.Simplify(text);

    static char DetectSeparator(string[] lines)
    {
        var sample = lines.Where(l => !string.IsNullOrWhiteSpace(l)).Take(5).ToList();
        int Count(char c) => sample.Sum(l => l.Count(ch => ch == c));
        // Tab beats ';', which beats ','; only the first five non-blank lines are counted.
        if (Count('\t') > 0) return '\t';
        if (Count(';') > 0) return ';';
        return ',';
    }

    static List<string> SplitLine(string line, char sep)
    {
        var cells = new List<string>();
        var sb = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    // Inside quotes a doubled quote is a literal '"'. A separator inside quotes
                    // stays in the cell; an unclosed quote swallows the rest of the line.
                    if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else inQuotes = false;
                }
                else sb.Append(ch);
            }
            else if (ch == '"') inQuotes = true;
            else if (ch == sep) { cells.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(ch);
        }
        cells.Add(sb.ToString());
        return cells;
    }

    private enum Column { File, Quantity, Material, Thickness, Order, Name, Priority, Due }
}
