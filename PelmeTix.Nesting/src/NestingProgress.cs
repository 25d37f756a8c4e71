/*
 * Immutable snapshot reported while nesting runs, combining phase and percentage, placed counts,
 * best utilization so far, attempt bookkeeping and optional layouts.
 */
using System;
using PelmeTix.Domain;

namespace PelmeTix.Nesting;

public sealed record NestingProgress
{
    /// <summary>
    /// Phase holds the enum's zero value when it is not initialized.
    /// </summary>
    public NestingPhase Phase { get; init; }

    public double Percent { get; init; }

    public int Generation { get; init; }

    public int SheetsUsed { get; init; }

    public int Placed { get; init; }

    public int Total { get; init; }

    public double BestUtilization { get; init; }
    public double BestEffectiveUtilization { get; init; }
    /// <summary>
    /// Defaults to an empty string so Message is non-null when not initialized.
    /// </summary>
    public string Message { get; init; } = "";

    public NestingLayout? BestLayout { get; init; }        // current live best
    public int Attempt { get; init; }
    public int MaxAttempts { get; init; }
    public OptimizationStrategy? Strategy { get; init; }   // strategy that produced the latest attempt
    public TimeSpan Elapsed { get; init; }
    public bool IsNewBest { get; init; }
    public double Improvement { get; init; }
    public NestingAttempt? LastAttempt { get; init; }      // record of the just-finished attempt
    public NestingLayout? LiveLayout { get; init; }        // in-flight layout
}
