namespace PelmeTix.Domain;

public sealed record TechnologySettings(double PartSpacingMm, double SheetMarginMm)
{
    /// <summary>
    /// The defaults are 2 mm between parts and a 10 mm sheet margin.
    /// </summary>
    public static TechnologySettings Default { get; } = new(2.0, 10.0);

    public double PartSpacingMm { get; init; } = PartSpacingMm;
    public double SheetMarginMm { get; init; } = SheetMarginMm;

    /// <summary>When true, parts are nested as close together as the kerf allows — one shared cut per boundary.</summary>
    public bool CommonLineCutting { get; init; }

    /// <summary>Kerf in mm for common line cutting (material removed per cut). No gap is added beyond kerf.</summary>
    public double CommonLineGapMm { get; init; } = 0;

    /// <summary>Effective spacing used while nesting the sheet.</summary>
    public double NestingSpacingMm => Math.Max(0,
        CommonLineCutting ? CommonLineGapMm : PartSpacingMm);
}
