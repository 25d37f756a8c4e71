/*
 * Plain data classes with no behaviour of their own, carrying layouts, attempt history, progress
 * snapshots, metrics and violations between parts of the program. They nest: a LayoutDto holds
 * SheetLayoutDto entries, which hold PlacementDto items, and AttemptDto and ProgressDto may carry
 * a LayoutDto. ResultDto gathers a layout, metrics, violations, attempt history and phase timings.
 * Every collection property starts as an empty instance, so a freshly built object can be read
 * without null checks on those collections.
 */
using System.Collections.Generic;

namespace PelmeTix.EngineProtocol;

public sealed class SheetLayoutDto
{
    public System.Guid Id { get; set; }
    /// <summary>
    /// Links the sheet to a stock entry by Guid only; SheetMetricsDto.SheetStockId holds a key of
    /// the same type.
    /// </summary>
    public System.Guid SheetStockId { get; set; }
    public List<PlacementDto> Placements { get; set; } = new();
}

public sealed class LayoutDto
{
    public List<SheetLayoutDto> Sheets { get; set; } = new();
}

public sealed class AttemptDto
{
    public int Number { get; set; }
    public string Strategy { get; set; } = "";
    public int Seed { get; set; }
    /// <summary>
    /// A list of doubles rather than one number, so it can hold several values; nothing here fixes
    /// its length or order.
    /// </summary>
    public List<double> Score { get; set; } = new();
    public double Utilization { get; set; }
    public int Sheets { get; set; }
    public int Placed { get; set; }
    public double CutLengthMm { get; set; }
    public int Pierces { get; set; }
    public double ElapsedMs { get; set; }
    public System.DateTime TimestampUtc { get; set; }
    public bool IsRecord { get; set; }
    /// <summary>
    /// Stays null unless a layout is attached, so readers must check it before use.
    /// </summary>
    public LayoutDto? Layout { get; set; }
}

public sealed class ProgressDto
{
    public string Phase { get; set; } = "";
    public string Message { get; set; } = "";
    public double Percent { get; set; }

    public int Generation { get; set; }
    public int SheetsUsed { get; set; }
    public int Placed { get; set; }
    public int Total { get; set; }
    public double BestUtilization { get; set; }
    public double BestEffectiveUtilization { get; set; }
    /// <summary>
    /// Independent of LiveLayout below; either, both or neither may be set.
    /// </summary>
    public LayoutDto? BestLayout { get; set; }

    public int Attempt { get; set; }
    public int MaxAttempts { get; set; }
    public string? Strategy { get; set; }
    public double ElapsedMs { get; set; }
    public bool IsNewBest { get; set; }
    public double Improvement { get; set; }
    public AttemptDto? LastAttempt { get; set; }
    public LayoutDto? LiveLayout { get; set; }
}

public sealed class SheetMetricsDto
{
    public int SheetIndex { get; set; }
    public System.Guid SheetStockId { get; set; }
    public int PartCount { get; set; }
    public double PartAreaMm2 { get; set; }
    public double SheetAreaMm2 { get; set; }
    public double UsedLengthMm { get; set; }
    public double CutLengthMm { get; set; }
    public double UsedAreaMm2 { get; set; }
    public int PierceCount { get; set; }
    public string Gravity { get; set; } = "";
}

public sealed class MetricsDto
{
    public int Placed { get; set; }
    public int Required { get; set; }
    public double TravelMm { get; set; }
    public List<SheetMetricsDto> Sheets { get; set; } = new();
}

public sealed class ViolationDto
{
    public int SheetIndex { get; set; }
    public System.Guid PlacementId { get; set; }
    /// <summary>
    /// Nullable, so a violation can be recorded with no second placement; PlacementId, by contrast,
    /// is never null and reads as Guid.Empty if left unset.
    /// </summary>
    public System.Guid? OtherPlacementId { get; set; }
    public string Kind { get; set; } = "";
    public string Message { get; set; } = "";
    public double DistanceMm { get; set; }
}

public sealed class PhaseDto
{
    public string Phase { get; set; } = "";
    public double DurationMs { get; set; }
    public double CpuPercent { get; set; }
}

/// <summary>A part that a run could not place, with the count it stopped at (EngineResult.UnplacedParts).</summary>
public sealed class UnplacedPartDto
{
    public System.Guid PartId { get; set; }
    public int Count { get; set; }
}

public sealed class ResultDto
{
    /// <summary>
    /// Layout and Metrics start as empty objects rather than null, unlike Pool, which stays null
    /// until assigned.
    /// </summary>
    public LayoutDto Layout { get; set; } = new();
    public MetricsDto Metrics { get; set; } = new();
    /// <summary>
    /// A dictionary holds at most one int per Guid: indexer assignment replaces an earlier count,
    /// while Add with a duplicate key throws.
    /// </summary>
    public Dictionary<System.Guid, int> Unplaced { get; set; } = new();
    public List<ViolationDto> Violations { get; set; } = new();
    public List<AttemptDto> History { get; set; } = new();
    public List<string> Messages { get; set; } = new();
    public bool WasCancelled { get; set; }
    public int Generations { get; set; }
    public int Evaluations { get; set; }
    public string? BestStrategy { get; set; }
    public int Seed { get; set; }
    public double ElapsedMs { get; set; }
    public LayoutDto? Pool { get; set; }
    public List<PhaseDto> Phases { get; set; } = new();
}
