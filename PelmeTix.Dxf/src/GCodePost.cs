using System.Globalization;
using System.Text;

namespace PelmeTix.Dxf;

/// <summary>
/// Jak mají vyexportované G-kódy vypadat pro určité řízení (plazma nebo laser): formát čísel,
/// řádkové číslování, komentáře, zápis oblouků, zakončení řádků a kódy záhlaví, zakončení,
/// propalu, zapnutí a vypnutí paprsku, prodlevy a kompenzace.
/// </summary>
public sealed record GCodePost
{
    /// <summary>Název, který se zobrazuje.</summary>
    public string Name { get; init; } = "ISO";

    /// <summary>Přípona vytvořeného souboru.</summary>
    public string Extension { get; init; } = ".nc";

    /// <summary>Palce místo milimetrů.</summary>
    public bool Inches { get; init; }

    /// <summary>Na kolik míst se zaokrouhluje každá souřadnice.</summary>
    public int Decimals { get; init; } = 3;

    /// <summary>Zapisovat souřadnice co nejkratším zápisem, bez koncových nul.</summary>
    public bool TrimZeros { get; init; } = true;

    /// <summary>Číslovat řádky programu.</summary>
    public bool LineNumbers { get; init; }

    /// <summary>První číslo řádku.</summary>
    public int LineNumberStart { get; init; } = 10;

    /// <summary>Krok číslování řádků.</summary>
    public int LineNumberStep { get; init; } = 10;

    /// <summary>Komentáře používané k popisu, do závorek nebo za středník.</summary>
    public GCodeCommentStyle Comments { get; init; }

    /// <summary>Jak se zapisují oblouky obrysu.</summary>
    public GCodeArcFormat Arcs { get; init; }

    /// <summary>Celé kružnice rozdělit na více oblouků.</summary>
    public bool SplitCircles { get; init; } = true;

    /// <summary>Tolerance při nahrazování oblouků úsečkami (mm).</summary>
    public double ArcToleranceMm { get; init; } = 0.01;

    /// <summary>Vypouštět kód pohybu, který se nezměnil oproti předchozímu odstavci.</summary>
    public bool ModalMotion { get; init; } = true;

    /// <summary>Vypouštět posuv, který se nezměnil.</summary>
    public bool ModalFeed { get; init; } = true;

    /// <summary>Mezera uvnitř odstavků — bez ní je program kratší, zatímco s ní se lépe čte.</summary>
    public bool SpaceBetweenWords { get; init; } = true;

    /// <summary>Konce řádků CR LF místo LF.</summary>
    public bool WindowsLineEndings { get; init; } = true;

    // Kódy ---------------------------------------------------------------------

    /// <summary>Záhlaví programu. Tokeny ve složených závorkách se dosazují (viz <see cref="Placeholders"/>).</summary>
    public string Header { get; init; } = "";

    /// <summary>Zakončení programu.</summary>
    public string Footer { get; init; } = "";

    /// <summary>Odstavce před každým obrysem.</summary>
    public string ContourStart { get; init; } = "";

    /// <summary>Propal: zapnutí paprsku s prodlevou propalu.</summary>
    public string PierceOn { get; init; } = "";

    /// <summary>Příkaz pro začátek řezu.</summary>
    public string BeamOn { get; init; } = "";

    /// <summary>Příkaz pro konec řezu.</summary>
    public string BeamOff { get; init; } = "";

    /// <summary>Prodleva.</summary>
    public string Dwell { get; init; } = "G4 P{T}";

    /// <summary>Kompenzace vlevo.</summary>
    public string CompensationLeft { get; init; } = "G41";

    /// <summary>Kompenzace vpravo.</summary>
    public string CompensationRight { get; init; } = "G42";

    /// <summary>Zrušení kompenzace.</summary>
    public string CompensationOff { get; init; } = "G40";

    public override string ToString() => Name;

    /// <summary>Výchozí dialekt — první z vestavěných.</summary>
    public static GCodePost Default => BuiltIn[0];

    // Vestavěné ---------------------------------------------------------------

    public static IReadOnlyList<GCodePost> BuiltIn { get; } =
    [
        new()
        {
            Name = "ISO / Fanuc – laser",
            Extension = ".nc",
            LineNumbers = true,
            Header = "%\n({PROGRAM} – PLECH {SHEET}/{SHEETS}, {COUNT}x)\n({SHEET_W} x {SHEET_H} TL {THICKNESS} {MATERIAL})\n(DELKA REZU {CUT_LENGTH} MM, PROPALU {PIERCES}, CAS {TIME} MIN)\n{G_UNITS}\nG90\nG17\nG40",
            Footer = "M05\nG0 X0 Y0\nM30\n%",
            ContourStart = "({KIND} {PART})",
            PierceOn = "M03 S{S}\nG04 X{PIERCE}",
            BeamOn = "M03 S{S}",
            BeamOff = "M05",
            Dwell = "G04 X{T}",
        },
        new()
        {
            Name = "LinuxCNC – plazma",
            Extension = ".ngc",
            Header = "({PROGRAM} – PLECH {SHEET}/{SHEETS}, {COUNT}x, {SHEET_W} x {SHEET_H} TL {THICKNESS})\n{G_UNITS}\nG90\nG17\nG40\nG64 P0.05",
            Footer = "M5\nG0 X0 Y0\nM2",
            ContourStart = "({KIND} {PART})",
            PierceOn = "M3 S{S}\nG4 P{PIERCE}",
            BeamOn = "M3 S{S}",
            BeamOff = "M5",
            Dwell = "G4 P{T}",
            WindowsLineEndings = false,
        },
        new()
        {
            Name = "Mach3 / Mach4 – plazma",
            Extension = ".tap",
            LineNumbers = true,
            LineNumberStep = 5,
            Header = "({PROGRAM} – PLECH {SHEET}/{SHEETS}, {COUNT}x, {SHEET_W} x {SHEET_H} TL {THICKNESS})\n{G_UNITS}\nG90\nG40\nG91.1",
            Footer = "M5\nG0 X0 Y0\nM30",
            ContourStart = "({KIND} {PART})",
            PierceOn = "M3\nG4 P{PIERCE}",
            BeamOn = "M3",
            BeamOff = "M5",
            Dwell = "G4 P{T}",
        },
        new()
        {
            Name = "Siemens Sinumerik – laser",
            Extension = ".mpf",
            Comments = GCodeCommentStyle.Semicolon,
            LineNumbers = true,
            Header = "; {PROGRAM} – PLECH {SHEET}/{SHEETS}, {COUNT}x\n; {SHEET_W} x {SHEET_H} TL {THICKNESS} {MATERIAL}\n{G_UNITS_SIEMENS}\nG90\nG17\nG40",
            Footer = "M5\nG0 X0 Y0\nM30",
            ContourStart = "; {KIND} {PART}",
            PierceOn = "M3 S{S}\nG4 F{PIERCE}",
            BeamOn = "M3 S{S}",
            BeamOff = "M5",
            Dwell = "G4 F{T}",
        },
        new()
        {
            Name = "GRBL – laser (LightBurn)",
            Extension = ".gcode",
            Comments = GCodeCommentStyle.Semicolon,
            Header = "; {PROGRAM} – PLECH {SHEET}/{SHEETS}, {COUNT}x, {SHEET_W} x {SHEET_H}\n{G_UNITS}\nG90\nG17\nM5",
            Footer = "M5\nG0 X0 Y0\nM2",
            ContourStart = "; {KIND} {PART}",
            PierceOn = "M4 S{S}\nG4 P{PIERCE}",
            BeamOn = "M4 S{S}",
            BeamOff = "M5",
            Dwell = "G4 P{T}",
            WindowsLineEndings = false,
        },
        new()
        {
            Name = "Hypertherm EDGE / Phoenix – plazma",
            Extension = ".txt",
            Header = "({PROGRAM} – PLECH {SHEET}/{SHEETS}, {COUNT}x, {SHEET_W} x {SHEET_H} TL {THICKNESS})\n{G_UNITS}\nG90\nG40",
            Footer = "M08\nM02",
            ContourStart = "({KIND} {PART})",
            PierceOn = "M07",
            BeamOn = "M07",
            BeamOff = "M08",
            Dwell = "G04 X{T}",
        },
    ];

    /// <summary>Podle názvu: nejprve přesná shoda, pak shoda části názvu bez ohledu na mezery.</summary>
    public static GCodePost? Find(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var n = name.Trim();
        return BuiltIn.FirstOrDefault(p => string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase))
            ?? BuiltIn.FirstOrDefault(p => p.Name.Replace(" ", "").Contains(n.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Tokeny, které lze v kódech použít, s popisem.
    /// </summary>
    public static IReadOnlyList<(string Token, string Description)> Placeholders =>
    [
        ("{PROGRAM}", L.T("název programu (souboru)")),
        ("{DATE} {CLOCK}", L.T("datum a čas exportu")),
        ("{SHEET} {SHEETS}", L.T("číslo plechu a počet plechů")),
        ("{COUNT}", L.T("kolikrát se plech pálí (shodné plechy)")),
        ("{SHEET_W} {SHEET_H}", L.T("rozměry plechu")),
        ("{THICKNESS} {MATERIAL} {STOCK}", L.T("tloušťka, materiál a název formátu")),
        ("{PARTS} {CUT_LENGTH} {PIERCES} {TIME}", L.T("kusů na plechu, délka řezu (mm), propalů, odhad času (min)")),
        ("{UNITS} {G_UNITS} {G_UNITS_SIEMENS}", L.T("")),
        ("{KIND} {PART} {N}", L.T("druh obrysu, název dílu, pořadí obrysu (jen u obrysu)")),
        ("{S} {F} {TECH} {D}", L.T("výkon, posuv, číslo technologie (jen u obrysu)")),
        ("{PIERCE} {PIERCE_MS}", L.T("doba propalu v s a ms")),
        ("{T} {T_MS}", L.T("doba chladicího bodu v s a ms (prodleva)")),
        ("{COMP}", L.T("kompenzace obrysu (G41/G42)")),
        ("{X} {Y}", L.T("místo propalu (souřadnice stroje)")),
    ];

    // ---- Zapisování čísel: odtud jde každá souřadnice v programu ----

    internal string Length(double mm) => Number(Inches ? mm / 25.4 : mm, Decimals);

    internal string Number(double value) => Number(value, Decimals);

    internal string Number(double value, int decimals)
    {
        var v = Math.Round(value, Math.Clamp(decimals, 0, 8), MidpointRounding.AwayFromZero);
        if (v == 0) v = 0;       // bez záporného -0,000
        var s = v.ToString("F" + Math.Clamp(decimals, 0, 8), CultureInfo.InvariantCulture);
        if (TrimZeros && s.Contains('.')) s = s.TrimEnd('0').TrimEnd('.');
        return s == "-0" ? "0" : s;
    }

    internal string? Comment(string text)
    {
        var safe = Ascii(text).Replace('(', '[').Replace(')', ']').Replace(';', ',');
        return Comments switch
        {
            GCodeCommentStyle.Parentheses => "(" + safe + ")",
            GCodeCommentStyle.Semicolon => "; " + safe,
            _ => null,
        };
    }

    /// <summary>
    /// Jen tisknutelné ASCII: diakritika se odstraní, pomlčky, × , ° a ² se přepíší, ostatní znaky nahradí podtržítkem.
    /// </summary>
    internal static string Ascii(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            var c = ch switch { '–' or '—' => '-', '×' => 'x', '°' => 'd', '²' => '2', _ => ch };
            sb.Append(c is >= ' ' and <= '~' ? c : '_');
        }

        return sb.ToString();
    }
}

/// <summary>How comments are written (in the order of the post editor's list).</summary>
public enum GCodeCommentStyle
{
    Parentheses,
    Semicolon,
    /// <summary>No comments.</summary>
    None,
}

/// <summary>How arcs are written (in the order of the post editor's list).</summary>
public enum GCodeArcFormat
{
    /// <summary>G2/G3 with I J relative to the start.</summary>
    Center,
    /// <summary>G2/G3 with I J absolute.</summary>
    CenterAbsolute,
    /// <summary>G2/G3 with R.</summary>
    Radius,
    /// <summary>Only G1 lines.</summary>
    Lines,
}
