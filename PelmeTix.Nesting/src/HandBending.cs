namespace PelmeTix.Nesting;

using PelmeTix.Geometry;

/// <summary>
/// Hand bending: a line across the layout where the operator folds one
/// part up or down by a chosen angle. The layout stores fold lines and their
/// settings, never 3D fold toolpaths.
/// </summary>
public sealed record HandBendLine(
    int Index,
    Point2D From,
    Point2D To,
    int Dashes,
    bool ExtendStart = true,
    bool ExtendEnd = true);

/// <summary>
/// A fold's parameters — direction, angle, radius and order — kept separate from
/// the line geometry.
/// </summary>
public sealed record HandBendSetting(
    int LineIndex,
    bool Up = true,
    double AngleDeg = 90,
    double? RadiusMm = null,
    int Order = 0);
