/*
 * Immutable summary of one nesting run, holding its strategy, seed, outcome metrics and,
 * optionally, the resulting layout.
 */
using System;
using System.Collections.Generic;
using PelmeTix.Domain;

namespace PelmeTix.Nesting;

public sealed record NestingAttempt
{
    /// <summary>
    /// Number and Strategy must be set in every object initializer, because the compiler rejects
    /// construction without them.
    /// </summary>
    public required int Number { get; init; }

    public required OptimizationStrategy Strategy { get; init; }
    public int Seed { get; init; }

    public double Utilization { get; init; }

    // = 1 - Utilization.
    public double Waste => 1.0 - Utilization;

    public int Sheets { get; init; }
    public int Placed { get; init; }

    public double CutLengthMm { get; init; }
    public int Pierces { get; init; }

    /// <summary>
    /// Starts as an empty array rather than null when not initialized.
    /// </summary>
    public IReadOnlyList<double> Score { get; init; } = Array.Empty<double>();

    public TimeSpan Elapsed { get; init; }
    public DateTime TimestampUtc { get; init; }
    public bool IsRecord { get; init; }
    public NestingLayout? Layout { get; init; }
}
