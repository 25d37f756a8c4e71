using PelmeTix.Domain;
using PelmeTix.Dxf;

namespace PelmeTix.Editor;

/// <summary>
/// Típica technológia egy vastagság-csoporthoz; az alkalmazásgombokra kötve.
/// </summary>
public sealed record ThicknessPreset
{
    /// <summary>Vastagság mm-ben — a csoport kulcsa.</summary>
    public double ThicknessMm { get; init; }

    /// <summary>Lemez-él margó (mm).</summary>
    public double MarginMm { get; init; } = 10;

    /// <summary>Alkatrészek közötti távolság (mm).</summary>
    public double SpacingMm { get; init; } = 2;

    /// <summary>Csapozási szár hossza (mm).</summary>
    public double LeadLengthMm { get; init; } = 3;

    /// <summary>Csapozási vágásrés (mm).</summary>
    public double LeadClearanceMm { get; init; } = 0.5;

    /// <summary>Körkompenzáció (mm).</summary>
    public double CompensationMm { get; init; }

    /// <summary><see langword="null"/> = furatra ugyanaz, ami kinnre.</summary>
    public double? CompensationHolesMm { get; init; }

    /// <summary>A furatokra ténylegesen érvényes kompenzáció.</summary>
    public double HolesCompensation => CompensationHolesMm ?? CompensationMm;

    /// <summary>Külső kontúr irányának tartása.</summary>
    public bool CompensationOuterOutward { get; init; } = true;

    /// <summary>Furat irányának tartása.</summary>
    public bool CompensationHolesInward { get; init; } = true;

    /// <summary>Microjoint pontok száma a csapozottakon.</summary>
    public int MicroJointCount { get; init; }

    /// <summary>Microjoint intervallum; ≤0 = a szám az irányadó.</summary>
    public double MicroJointIntervalMm { get; init; }

    /// <summary>Microjoint tartósáv (maradékperemként meghagyott anyag) hossza.</summary>
    public double MicroJointSizeMm { get; init; } = 1;

    /// <summary>Csapozottaknál a vágás utolsó szakaszának végén is legyen microjoint.</summary>
    public bool EndMicroJoint { get; init; }

    /// <summary>Sarki hűtőpontok bekapcsolva.</summary>
    public bool CoolingPoints { get; init; }

    /// <summary>Hűtőpont legnagyobb sarkolása (fok).</summary>
    public double CoolingMaxCornerDegrees { get; init; } = 120;

    /// <summary>Külső kontúr G-kód-technológiája.</summary>
    public GCodeTechnology? GCodeOuter { get; init; }

    /// <summary>Közepes/nagy furat G-kód-technológiája.</summary>
    public GCodeTechnology? GCodeHole { get; init; }

    /// <summary>Kicsi furat G-kód-technológiája.</summary>
    public GCodeTechnology? GCodeSmallHole { get; init; }

    /// <summary>Egy vastagságra nem-UI alapértékek.</summary>
    public static ThicknessPreset Create(double t) => new()
    {
        ThicknessMm = t,
        SpacingMm = Math.Clamp(Math.Round(t), 2, 15),
        MarginMm = Math.Clamp(Math.Round(t), 5, 15),
        LeadLengthMm = t <= 1 ? 2 : t <= 3 ? 3 : t <= 6 ? 4 : t <= 10 ? 5 : 6,
        LeadClearanceMm = 0.5,
        MicroJointSizeMm = t <= 3 ? 0.5 : t <= 8 ? 1.0 : 1.5,
        CoolingPoints = t >= 6
    };

    /// <summary>A mai beállításokból kiindulva az adott vastagságra (az UI ezt szerkeszti).</summary>
    public static ThicknessPreset FromSettings(double thicknessMm, AppSettings s, TechnologySettings tech) => new()
    {
        ThicknessMm = thicknessMm,
        MarginMm = tech.SheetMarginMm,
        SpacingMm = tech.PartSpacingMm,
        LeadLengthMm = s.LeadLengthMm,
        LeadClearanceMm = s.LeadClearanceMm,
        CompensationMm = s.CompensationMm,
        CompensationHolesMm = s.CompensationHolesMm,
        CompensationOuterOutward = s.CompensationOuterOutward,
        CompensationHolesInward = s.CompensationHolesInward,
        MicroJointCount = s.MicroJointCount,
        MicroJointIntervalMm = s.MicroJointByLength ? s.MicroJointIntervalMm : 0,
        MicroJointSizeMm = s.MicroJointSizeMm,
        EndMicroJoint = s.EndMicroJoint,
        CoolingPoints = s.CoolingPoints,
        CoolingMaxCornerDegrees = s.CoolingMaxCornerDegrees,
        GCodeOuter = s.GCodeOuter,
        GCodeHole = s.GCodeHole,
        GCodeSmallHole = s.GCodeSmallHole
    };

    /// <summary>A preset beleírása a beállításokba; a tartományon kívüli értékeket korlátozza.</summary>
    public AppSettings ApplyTo(AppSettings s) => s with
    {
        LeadLengthMm = Math.Max(0, LeadLengthMm),
        LeadClearanceMm = Math.Max(0, LeadClearanceMm),
        CompensationMm = Math.Max(0, CompensationMm),
        CompensationHolesMm = CompensationHolesMm.HasValue ? Math.Max(0, CompensationHolesMm.Value) : null,
        CompensationOuterOutward = CompensationOuterOutward,
        CompensationHolesInward = CompensationHolesInward,
        MicroJointCount = Math.Clamp(MicroJointCount, 0, 20),
        MicroJointByLength = MicroJointIntervalMm > 0,
        MicroJointIntervalMm = MicroJointIntervalMm > 0 ? Math.Max(10, MicroJointIntervalMm) : s.MicroJointIntervalMm,
        MicroJointSizeMm = MicroJointSizeMm > 0 ? MicroJointSizeMm : s.MicroJointSizeMm,
        EndMicroJoint = EndMicroJoint,
        CoolingPoints = CoolingPoints,
        CoolingMaxCornerDegrees = Math.Clamp(CoolingMaxCornerDegrees, 10, 179),
        GCodeOuter = GCodeOuter ?? s.GCodeOuter,
        GCodeHole = GCodeHole ?? s.GCodeHole,
        GCodeSmallHole = GCodeSmallHole ?? s.GCodeSmallHole
    };

    /// <summary>A technológián a margót és a távot írja.</summary>
    public TechnologySettings ApplyTo(TechnologySettings tech) => tech with
    {
        SheetMarginMm = Math.Max(0, MarginMm),
        PartSpacingMm = Math.Max(0, SpacingMm)
    };

    /// <summary>A preset a gombsoron/legördülőben.</summary>
    public string Label => $"{ThicknessMm:0.##} mm";

    /// <summary>
    /// The label doubles as the display text when a preset sits directly in a combo box or list.
    /// </summary>
    public override string ToString() => Label;

    /// <summary>Preset vastagságra; null, ha nincs hozzá (pl. anyagtárban szereplő, presetben nem).</summary>
    public static ThicknessPreset? Find(IEnumerable<ThicknessPreset> presets, double thicknessMm)
        => thicknessMm <= 0 ? null : presets.FirstOrDefault(p => Math.Abs(p.ThicknessMm - thicknessMm) < 0.005);

    /// <summary>
    /// A projekt egyetlen vastagsága: a lemezek vastagsága — ha nincs lemez, a bekapcsolt anyagtáré, végül
    /// az összes anyagtáré; a 0 vastagság nem számít. Ha több különböző vastagság van, <c>0</c>.
    /// </summary>
    public static double ProjectThickness(ProjectState state)
    {
        // Sheets whose stock id no longer resolves are dropped instead of counting as thickness 0.
        List<double> sheets = state.Layout.Sheets
            .Select(sh => state.FindSheetStock(sh.SheetStockId))
            .Where(st => st != null)
            .Select(st => st!.ThicknessMm)
            .ToList();
        // The fallbacks apply only when no placed sheet resolves to a stock: first the enabled
        // stocks, then all of them.
        if (sheets.Count == 0)
            sheets = state.SheetStocks.Where(st => st.Enabled).Select(st => st.ThicknessMm).ToList();
        if (sheets.Count == 0)
            sheets = state.SheetStocks.Select(st => st.ThicknessMm).ToList();

        // Rounding to 2 decimals lets 2.999 and 3.001 both count as 3, so they are not seen as two
        // thicknesses. Zero or negative thicknesses are ignored before the count.
        List<double> sizes = sheets.Where(t => t > 0).Select(t => Math.Round(t, 2)).Distinct().ToList();
        // 0 means either no usable thickness or a mix of thicknesses. Find treats 0 as "no
        // preset", so callers get null in both cases.
        return sizes.Count == 1 ? sizes[0] : 0;
    }

    /// <summary>Az alapértelmezett vastagságsor presetjei.</summary>
    public static IReadOnlyList<ThicknessPreset> Defaults { get; } =
        new double[] { 1, 1.5, 2, 3, 4, 5, 6, 8, 10, 12, 15, 20 }.Select(Create).ToList();
}
