/*
 * Holds an export's outcome: the written file list, the collected warnings, and a GCodeStats total
 * that can be summed with + and scaled with Times.
 */
using System.Collections.Generic;

namespace PelmeTix.Dxf;

/// <summary>An export's totals.</summary>
public sealed record GCodeStats
{
    public double CutLengthMm { get; init; }

    public double MarkLengthMm { get; init; }

    public double RapidLengthMm { get; init; }

    public int Pierces { get; init; }

    /// <summary>Cycle time in seconds.</summary>
    public double Seconds { get; init; }

    /// <summary>
    /// Adds each of the five totals field by field into a new record, leaving both operands
    /// unchanged.
    /// </summary>
    public static GCodeStats operator +(GCodeStats a, GCodeStats b)
        => new()
        {
            CutLengthMm = a.CutLengthMm + b.CutLengthMm,
            MarkLengthMm = a.MarkLengthMm + b.MarkLengthMm,
            RapidLengthMm = a.RapidLengthMm + b.RapidLengthMm,
            Pierces = a.Pierces + b.Pierces,
            Seconds = a.Seconds + b.Seconds,
        };

    /// <summary>
    /// Multiplies every total by count, for example Pierces 4 with count 3 gives 12, while a count
    /// of zero zeroes all five.
    /// </summary>
    public GCodeStats Times(int count)
        => new()
        {
            CutLengthMm = CutLengthMm * count,
            MarkLengthMm = MarkLengthMm * count,
            RapidLengthMm = RapidLengthMm * count,
            Pierces = Pierces * count,
            Seconds = Seconds * count,
        };
}

/// <param name="Files">The files written.</param>
/// <param name="Warnings">The warnings collected during export.</param>
/// <param name="Stats">The export's totals.</param>
public sealed record GCodeExportResult(
    IReadOnlyList<string> Files,
    IReadOnlyList<string> Warnings,
    GCodeStats Stats);
