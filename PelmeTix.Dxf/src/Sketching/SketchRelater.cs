using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

/// <summary>Which inferred constraints to apply.</summary>
public sealed record InferOptions
{
    public bool Coincident { get; init; } = true;
    public bool Tangent { get; init; } = true;
    public bool Concentric { get; init; } = true;
    public bool HorizontalVertical { get; init; } = true;
    /// <summary>
    /// The options from here down are off unless set, while the four above default to true.
    /// </summary>
    public bool PointOnCurve { get; init; }
    public bool Midpoint { get; init; }
    public bool EqualRadius { get; init; }
    public bool Perpendicular { get; init; }
    /// <summary>
    /// Tolerance is a thousand times Precision.Epsilon, while AngleTolerance uses the plain
    /// epsilon.
    /// </summary>
    public double Tolerance { get; init; } = Precision.Epsilon * 1e3;
    public double AngleTolerance { get; init; } = Precision.Epsilon;
}

/// <summary>One pick a user made on canvas — an entity, or a point within it.</summary>
public readonly record struct RelatePick(Guid Entity, SketchPointRef? Point, Point2D At);

/// <summary>Numeric precision of sketch geometry.</summary>
public static class Precision
{
    /// <summary>Smallest difference treated as real: 1e-9 (mm, or radians for angles).</summary>
    public const double Epsilon = 1e-9;
}
