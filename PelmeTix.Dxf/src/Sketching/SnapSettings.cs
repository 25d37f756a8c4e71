using System;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

/// <summary>Implicit snap targets.</summary>
public sealed record SnapSettings
{
    public bool Endpoint { get; init; } = true;
    public bool Midpoint { get; init; } = true;
    public bool Center { get; init; } = true;
    public bool Quadrant { get; init; } = true;
    public bool Intersection { get; init; } = true;
    public bool Nearest { get; init; } = true;
    public bool Tangent { get; init; } = true;
    public bool Perpendicular { get; init; } = true;
    public bool Alignment { get; init; } = true;
    /// <summary>
    /// Grid spacing for snapping; the default of zero leaves the value unset.
    /// </summary>
    public double Grid { get; init; }
}

public readonly record struct SnapResult(Point2D Point, SnapKind Kind, Guid? Entity = null)
{
    /// <summary>For Alignment snaps: the X/Y of the aligned-to points.</summary>
    public Point2D? AlignX { get; init; }
    /// <summary>
    /// Both are null unless the snap aligns to another point's X or Y.
    /// </summary>
    public Point2D? AlignY { get; init; }
}

/// <summary>Kind of point a <see cref="SnapResult"/> snapped to.</summary>
public enum SnapKind
{
    None,
    Endpoint,
    Midpoint,
    Center,
    Quadrant,
    Intersection,
    Nearest,
    Tangent,
    Perpendicular,
    /// <summary>Aligned in X and/or Y with other (tracked) points.</summary>
    Alignment,
    Grid,
}
