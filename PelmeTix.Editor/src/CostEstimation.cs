/*
 * Immutable records hold the cost results of a nesting job, one per part and one per sheet.
 * Per-piece figures are computed on each read by dividing totals by the placed count, and they
 * return 0 when nothing was placed.
 */
namespace PelmeTix.Editor;

/// <summary>Cost summary for one part of a nesting job.</summary>
public sealed record PartCostSummary(
    Guid PartId, string Name, string Order, int Placed,
    double PartAreaM2, double ShareM2, double MaterialKg, double MaterialPrice)
{
    public double MaterialKgPerPiece => Placed > 0 ? MaterialKg / Placed : 0;

    public double MaterialPricePerPiece => Placed > 0 ? MaterialPrice / Placed : 0;

    /// <summary>
    /// These init-only totals are not constructor parameters, so they stay at their default values
    /// unless an object initializer sets them.
    /// </summary>
    public TimeSpan Time { get; init; }
    public double Cost { get; init; }

    public double CostPerPiece => Placed > 0 ? Cost / Placed : 0;

    /// <summary>
    /// Material price and cost are summed before dividing: material 30 plus cost 10 over 4 placed
    /// gives 10.
    /// </summary>
    public double PricePerPiece => Placed > 0 ? (MaterialPrice + Cost) / Placed : 0;
}

/// <summary>Summary for one nested sheet.</summary>
public sealed record SheetJobSummary(
    int Number, string Format, int Pieces, double Utilization, double CutLengthMm, int Pierces, double TravelMm,
    TimeSpan Time, double? RemnantMm)
{
    /// <summary>
    /// Sheet totals are also init-only and default to zero unless set when the record is created.
    /// </summary>
    public double MaterialKg { get; init; }
    public double MaterialPrice { get; init; }
    public double Cost { get; init; }
}
