using System.Collections.Immutable;
using PelmeTix.Geometry;

namespace PelmeTix.Domain;

/// <summary>
/// Describes the position, orientation, and mirroring of one part
/// instance placed on a sheet.
/// </summary>
public sealed record Placement
{
    /// <summary>Unique identifier of this placement instance.</summary>
    public required Guid Id { get; init; }

    /// <summary>The <see cref="Part"/> being placed.</summary>
    public required Guid PartId { get; init; }

    /// <summary>X coordinate of the part's origin anchor on the sheet, in mm.</summary>
    public double X { get; init; }

    /// <summary>Y coordinate of the part's origin anchor on the sheet, in mm.</summary>
    public double Y { get; init; }

    /// <summary>Rotation angle in degrees, counter-clockwise from the canonical orientation.</summary>
    public double AngleDegrees { get; init; }

    /// <summary>Horizontal mirror applied before rotation. Defaults to <see cref="MirrorMode.None"/>.</summary>
    public MirrorMode Mirror { get; init; } = MirrorMode.None;

    /// <summary>
    /// When <see langword="true"/>, this placement is excluded from optimizer
    /// automatic re-placement and manual drag.
    /// </summary>
    public bool Locked { get; init; }

    /// <summary>Converts this placement to the equivalent <see cref="Transform2D"/>.</summary>
    public Transform2D ToTransform() => new(AngleDegrees, Mirror, GeoUnits.ToInternal(X), GeoUnits.ToInternal(Y));

    /// <summary>
    /// Creates a non-locked placement with a new random ID and the specified
    /// position, orientation, and mirror settings.
    /// </summary>
    public static Placement Create(
        Guid partId,
        double x,
        double y,
        double angle = 0,
        MirrorMode mirror = MirrorMode.None) =>
        new()
        {
            Id = Guid.NewGuid(),
            PartId = partId,
            X = x,
            Y = y,
            AngleDegrees = RotationPolicy.Normalize(angle),
            Mirror = mirror,
        };
}
