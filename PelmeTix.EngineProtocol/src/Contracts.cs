/*
 * Defines the JSON contracts exchanged with the engine: a request record, a message record, and
 * the progress, result, layout and phase records nested inside them. The static From methods build
 * these records from engine and analysis objects. EngineJsonContext registers the request, message
 * and layout types for System.Text.Json source generation, which also covers the record types
 * reachable through their properties.
 */
using System;
using System.Text.Json.Serialization;
using PelmeTix.Analysis;
using PelmeTix.Engine;

namespace PelmeTix.EngineProtocol;

/// <summary>
/// Everything after Command is optional and defaults to null. Setting JsonPropertyName fixes the
/// "Command" JSON key even if the context applies a naming policy.
/// </summary>
internal sealed record EngineRequest(
    string ProtocolVersion,
    [property: JsonPropertyName("Command")] string Command,
    int? SheetIndex = null,
    int? Candidate = null,
    string? Ignore = null,
    byte[]? ProjectBytes = null,
    byte[]? CarryBytes = null,
    EngineOptions? Criteria = null,
    string? Language = null,
    int? LivePreviewMs = null,
    PhaseDto[]? Required = null
);

internal sealed record EngineMessage(
    string ProtocolVersion,
    [property: JsonPropertyName("Command")] string Command,
    ProgressDto? Progress = null,
    ResultDto? Result = null,
    string? Error = null,
    string? Language = null,
    double? Utilization = null,
    double? TravelMm = null,
    PhaseDto[]? Phases = null,
    SheetLayoutDto? Layout = null,
    int? SheetIndex = null,
    int? Candidate = null,
    double? X = null,
    double? Y = null
);

internal sealed record ProgressDto(
    int Generation,
    int Evaluations,
    double BestUtilization,
    double BestEffectiveUtilization,
    int SheetsUsed,
    int Total,
    int Placed,
    double CutLengthMm,
    int Pierces,
    double Score,
    long ElapsedMs,
    string StrategyName,
    string Message,
    string? PhaseName,
    double? PhaseProgress,
    string? CandidateLine
)
{
    /// <summary>
    /// The cast truncates the elapsed time to whole milliseconds, so 1234.9 ms is sent as 1234.
    /// </summary>
    public static ProgressDto From(EngineProgress progress) => new(
        progress.Generation,
        progress.Evaluations,
        progress.BestUtilization,
        progress.BestEffectiveUtilization,
        progress.SheetsUsed,
        progress.Total,
        progress.Placed,
        progress.CutLengthMm,
        progress.Pierces,
        progress.Score,
        (long)progress.Elapsed.TotalMilliseconds,
        progress.StrategyName,
        progress.Message,
        progress.PhaseName,
        progress.PhaseProgress,
        progress.CandidateLine);
}

internal sealed record SheetLayoutDto(
    Guid SheetStockId,
    PlacementDto[] Placements,
    string? Label,
    int PartCount,
    double PartAreaMm2,
    int PlacedPartCount,
    double SheetAreaMm2,
    double UsedAreaMm2,
    bool IsLabelModel,
    double RequestedSpacingMm
)
{
    public static SheetLayoutDto From(SheetLayout layout)
    {
        // This is a three-state flag: null when the layout has no metrics, otherwise the metrics'
        // label-model flag.
        var label = layout.Metrics is null ? (bool?)null : layout.Metrics.IsLabelModel;
        // Sheets that are label models send a null Label. When metrics are false or missing, the
        // stock's label is sent instead.
        return new SheetLayoutDto(
            layout.Stock.Id,
            Array.ConvertAll(layout.Placements, placement => new PlacementDto(placement.PartId, placement.X, placement.Y, placement.AngleDegrees, placement.Mirror, placement.Locked)),
            label switch { true => null, _ => layout.Stock.Label },
            layout.PartCount,
            layout.PartAreaMm2,
            layout.PlacedPartCount,
            layout.SheetAreaMm2,
            layout.UsedAreaMm2,
            layout.Metrics is not null && layout.Metrics.IsLabelModel,
            layout.Metrics?.RequestedSpacingMm ?? layout.Metrics?.SpacingMm ?? default);
    }
}

internal sealed record SheetMetricsDto(
    double UsedLengthMm,
    double UsedAreaMm2,
    int PierceCount,
    double RequestedSpacingMm,
    double Gravity
);

/// <summary>
/// Holds one placed part with its position, rotation, mirror and lock flags. SheetLayoutDto.From
/// copies these fields one by one from each engine placement.
/// </summary>
internal sealed record PlacementDto(Guid PartId, double X, double Y, double AngleDegrees, bool Mirror, bool Locked);

internal sealed record ResultDto(
    double Utilization,
    int SheetsUsed,
    int Total,
    int Placed,
    double CutLengthMm,
    int Pierces,
    double Score,
    int Generations,
    int Evaluations,
    long ElapsedMs,
    string Message,
    bool WasCancelled,
    SheetLayoutDto[]? BestLayout,
    string BestStrategy,
    AttemptDto[]? History
);

/// <summary>
/// Describes one optimisation attempt. LiveLayout is optional and, when present, carries the full
/// layout snapshot for that attempt.
/// </summary>
internal sealed record AttemptDto(
    int Attempt,
    int MaxAttempts,
    string Strategy,
    double Utilization,
    string[] Messages,
    double Score,
    bool IsNewBest,
    double Improvement,
    bool LastAttempt,
    LayoutDto? LiveLayout
);

internal sealed record LayoutDto(
    SheetLayoutDto[] Metrics,
    PointDto[] Unplaced,
    ViolationDto[] Violations
)
{
    /// <summary>
    /// Converts each array element by element, keeping order and length. Array.ConvertAll throws
    /// ArgumentNullException if any of the three source arrays is null.
    /// </summary>
    public static LayoutDto From(LayoutMetrics metrics) => new(
        Array.ConvertAll(metrics.Sheets, SheetLayoutDto.From),
        Array.ConvertAll(metrics.Unplaced, point => new PointDto(point.X, point.Y)),
        Array.ConvertAll(metrics.Violations, violation => new ViolationDto(violation.Kind, violation.PlacementId, violation.OtherPlacementId, violation.DistanceMm))
    );
}

internal sealed record PointDto(double X, double Y);

internal sealed record ViolationDto(string Kind, int PlacementId, int OtherPlacementId, double DistanceMm);

internal sealed record PhaseDto(
    string Phase,
    double DurationMs,
    double CpuPercent
)
{
    /// <summary>
    /// Copies the phase name, duration and CPU share unchanged.
    /// </summary>
    public static PhaseDto From(AnalysisPhase phase) => new(
        phase.Phase,
        phase.DurationMs,
        phase.CpuPercent);
}

[JsonSerializable(typeof(EngineRequest))]
[JsonSerializable(typeof(EngineMessage))]
[JsonSerializable(typeof(LayoutDto))]
internal sealed partial class EngineJsonContext : JsonSerializerContext;
