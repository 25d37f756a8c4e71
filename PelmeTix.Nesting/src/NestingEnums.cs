/*
 * Enumerations for model views, run phases, optimisation strategies, pattern kinds, solid
 * operations and placement violations; none sets explicit values, so members number from zero in
 * declaration order.
 */
namespace PelmeTix.Nesting;

/// <summary>Which view of the model is shown.</summary>
public enum ModelView { Front, Top, Left }

/// <summary>
/// The numeric order follows the declaration, so Preparing is 0 and Finished is 4.
/// </summary>
public enum NestingPhase
{
    Preparing,
    Heuristic,
    Optimizing,
    Validating,
    Finished,
}

public enum OptimizationStrategy
{
    LargestFirst,
    AreaFirst,
    LongestEdgeFirst,
    WidthFirst,
    HeightFirst,
    CornerPacking,
    GapFilling,
    RotationSearch,
    CompactPacking,
    RandomizedSearch,
    LocalImprovement,
    Hybrid,
    Lattice,
    OverlapMinimization,
    RectanglePacking,
    KitInterleave,
    RectAlongLength,
}

public enum PatternKind
{
    None,
    Linear,
    Circular,
}

public enum SolidOp
{
    Add,
    Cut,
    Intersect,
}

public enum ViolationKind
{
    Overlap,
    SpacingTooSmall,
    OutsideWorkingArea,
}
