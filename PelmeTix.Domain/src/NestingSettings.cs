using System.Collections.Immutable;

namespace PelmeTix.Domain;

public sealed record NestingSettings
{
    /// <summary>
    /// This is a shared instance; use with-expressions to vary it.
    /// </summary>
    public static NestingSettings Default { get; } = new();
    /// <summary>Sentinel for <see cref="TimeLimitSeconds"/>: auto-size the limit from the problem.</summary>
    public const int AutoTimeLimit = -1;

    public NestingStrategy Strategy { get; init; } = NestingStrategy.Optimize;
    public NestingGravity Gravity { get; init; } = NestingGravity.Left;

    /// <summary>Start nesting from the far side of the sheet.</summary>
    public bool StartAtFarSide { get; init; }

    /// <summary>Nesting time limit in seconds. Set <see cref="AutoTimeLimit"/> (-1) to size it automatically.</summary>
    public int TimeLimitSeconds { get; init; } = 60;

    /// <summary>Hard cap on attempts. 0 = built-in default.</summary>
    public int MaxAttempts { get; init; } = 0;

    /// <summary>Ordered optimization criteria.</summary>
    public ImmutableArray<NestingCriterion> Criteria { get; init; }
        = [NestingCriterion.Utilization, NestingCriterion.CutLength];

    /// <summary>Weight per criterion, parallel to <see cref="Criteria"/>.</summary>
    public ImmutableArray<double> CriterionWeights { get; init; }
        = NestingCriterion.DefaultWeights([NestingCriterion.Utilization, NestingCriterion.CutLength]);

    /// <summary>Stop after this many generations without improvement (0 = run until the time limit).</summary>
    public int StagnationGenerations { get; init; } = 500;

    /// <summary>RNG seed for reproducible results; 0 = non-deterministic.</summary>
    public int Seed { get; init; } = 0;
    /// <summary>
    /// Zero means Environment.ProcessorCount, so the actual value depends on the machine that runs
    /// the search.
    /// </summary>
    public int MaxThreads { get; init; } = 0; // 0 = Environment.ProcessorCount
    public double SimplifyToleranceMm { get; init; } = 0.15;
    public int MaxHeuristicAngles { get; init; } = 6;

    /// <summary>Keep parts locked at their current positions (Locked); only the rest are re-nested around them.</summary>
    public bool KeepLockedPlacements { get; init; }

    /// <summary>Let opposite-rotation forms interlock along a shared curved edge (yin-yang pairing).</summary>
    public bool PairParts { get; init; } = true;

    /// <summary>Let small parts nest into the cavity of a concave larger part.</summary>
    public bool PartInPart { get; init; } = true;

    /// <summary>Allow a part and its flipped copy to be treated together.</summary>
    public bool AutoMirror { get; init; } = true;

    /// <summary>Keep each intake order on its own sheets.</summary>
    public bool SeparateOrders { get; init; }

    /// <summary>
    /// This hand-written equality is needed because ImmutableArray compares by reference. Without
    /// it, two settings with the same criteria lists would be unequal. The criteria and weights are
    /// compared element by element, in order.
    /// </summary>
    public bool Equals(NestingSettings? other) =>
        other is not null
        && Strategy == other.Strategy
        && Gravity == other.Gravity
        && StartAtFarSide == other.StartAtFarSide
        && TimeLimitSeconds == other.TimeLimitSeconds
        && StagnationGenerations == other.StagnationGenerations
        && Seed == other.Seed
        && MaxThreads == other.MaxThreads
        && SimplifyToleranceMm.Equals(other.SimplifyToleranceMm)
        && MaxHeuristicAngles == other.MaxHeuristicAngles
        && KeepLockedPlacements == other.KeepLockedPlacements
        && PairParts == other.PairParts
        && PartInPart == other.PartInPart
        && AutoMirror == other.AutoMirror
        && SeparateOrders == other.SeparateOrders
        && MaxAttempts == other.MaxAttempts
        && Criteria.AsSpan().SequenceEqual(other.Criteria.AsSpan())
        && CriterionWeights.AsSpan().SequenceEqual(other.CriterionWeights.AsSpan());

    /// <summary>
    /// The hash must hash the same fields as Equals, including each element of the arrays. Any
    /// property added to the record needs adding to both methods.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Strategy);
        hash.Add(Gravity);
        hash.Add(StartAtFarSide);
        hash.Add(TimeLimitSeconds);
        hash.Add(StagnationGenerations);
        hash.Add(Seed);
        hash.Add(MaxThreads);
        hash.Add(SimplifyToleranceMm);
        hash.Add(MaxHeuristicAngles);
        hash.Add(KeepLockedPlacements);
        hash.Add(PairParts);
        hash.Add(PartInPart);
        hash.Add(AutoMirror);
        hash.Add(SeparateOrders);
        hash.Add(MaxAttempts);
        // Element order feeds the hash, matching the order-sensitive SequenceEqual in Equals.
        foreach (var criterion in Criteria.AsSpan())
            hash.Add(criterion);
        foreach (var weight in CriterionWeights.AsSpan())
            hash.Add(weight);
        return hash.ToHashCode();
    }
}
