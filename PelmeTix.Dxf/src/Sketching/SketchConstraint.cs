using System;
using System.Collections.Generic;

namespace PelmeTix.Dxf.Sketching;

/// <summary>
/// One geometric relation between sketch points and/or sketch entities.
/// </summary>
public sealed record SketchConstraint(ConstraintKind Kind)
{
    /// <summary>Identity, for dimension edits and delete-by-id.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Point refs — Coincident, PointOnCurve, Symmetric, Fix.</summary>
    public SketchPointRef? P1 { get; init; }
    /// <summary>
    /// P2 is the second point ref, used by two-point relations such as Coincident and Symmetric; it
    /// stays null for single-point kinds like Fix.
    /// </summary>
    public SketchPointRef? P2 { get; init; }

    /// <summary>
    /// Entity refs — for constraints that relate one or two whole entities.
    /// </summary>
    public Guid? E1 { get; init; }
    /// <summary>
    /// E2 is the second entity ref, set only for relations between two whole entities;
    /// single-entity kinds like Horizontal leave it null.
    /// </summary>
    public Guid? E2 { get; init; }

    /// <summary>
    /// Every sketch entity this constraint references — the entity of each
    /// point ref, plus the entity refs. This is the single place a constraint's
    /// reach is enumerated: deleting an entity removes all the constraints that
    /// use it, and dimension labels are drawn on the entities a constraint
    /// references.
    /// </summary>
    public IEnumerable<Guid> Entities()
    {
        // Yields in the order P1, P2, E1, E2, skipping nulls. Duplicates are not removed, so a
        // Coincident between two points of one line yields that line twice.
        if (P1 is { } p1) yield return p1.Entity;
        if (P2 is { } p2) yield return p2.Entity;
        if (E1 is { } e1) yield return e1;
        if (E2 is { } e2) yield return e2;
    }

    /// <summary>Canvas/inspector glyph.</summary>
    public string Glyph => Kind switch
    {
        ConstraintKind.Coincident     => "●",
        ConstraintKind.PointOnCurve   => "◦",
        ConstraintKind.Horizontal     => "H",
        ConstraintKind.Vertical       => "V",
        ConstraintKind.Parallel       => "∥",
        ConstraintKind.Perpendicular  => "⊥",
        ConstraintKind.Collinear      => "≡",
        ConstraintKind.Tangent        => "T",
        ConstraintKind.Equal          => "=",
        ConstraintKind.Concentric     => "◎",
        ConstraintKind.Midpoint       => "M",
        ConstraintKind.Symmetric      => "S",
        ConstraintKind.Fix            => "⚓",
        _ => "?"
    };
}

/// <summary>Kind of a <see cref="SketchConstraint"/>. Names are stored in DXF XDATA (<see cref="SketchDxf"/>).</summary>
public enum ConstraintKind
{
    Coincident,
    PointOnCurve,
    Horizontal,
    Vertical,
    Parallel,
    Perpendicular,
    Collinear,
    Tangent,
    Equal,
    Concentric,
    Midpoint,
    Symmetric,
    Fix,
}
