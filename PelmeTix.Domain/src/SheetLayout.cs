using System.Collections.Immutable;

namespace PelmeTix.Domain;

/// <summary>
/// The set of <see cref="Placement"/> entries assigned to one specific
/// <see cref="SheetStock"/> instance.  Listing order is the placement order.
/// </summary>
public sealed record SheetLayout
{
    /// <summary>Unique identifier of this layout record.</summary>
    public required Guid Id { get; init; }

    /// <summary>The <see cref="SheetStock"/> this layout was generated for.</summary>
    public required Guid SheetStockId { get; init; }

    /// <summary>
    /// Placements accepted by the optimizer, in order.
    /// The layout does not duplicate part geometry.
    /// </summary>
    public ImmutableList<Placement> Placements { get; init; } = ImmutableList<Placement>.Empty;

    /// <summary>Creates an empty layout for the specified sheet stock.</summary>
    public static SheetLayout Create(Guid sheetStockId) =>
        new()
        {
            Id = Guid.NewGuid(),
            SheetStockId = sheetStockId,
        };
}

/// <summary>
/// The complete layout of all sheets produced by a nesting run.
/// </summary>
public sealed record NestingLayout
{
    /// <summary>Singleton empty value.</summary>
    public static NestingLayout Empty { get; } = new();

    /// <summary>Ordered list of per-sheet layouts.</summary>
    public ImmutableList<SheetLayout> Sheets { get; init; } = ImmutableList<SheetLayout>.Empty;

    /// <summary>Sum of all placements across all sheets.</summary>
    public int PlacementCount => Sheets.Sum(s => s.Placements.Count);

    /// <summary>Returns the placement count for a specific part across all sheets.</summary>
    public int CountPlaced(Guid partId) =>
        Sheets.Sum(s => s.Placements.Count(p => p.PartId == partId));

    /// <summary>
    /// Finds the sheet index and <see cref="Placement"/> for the specified placement,
    /// or <see langword="null"/> when not found.
    /// </summary>
    public (int SheetIndex, Placement Placement)? Find(Guid placementId)
    {
        // Scans sheets in order and stops at the first match, so a placement ID found on two
        // sheets reports the lower sheet index.
        for (var i = 0; i < Sheets.Count; i++)
        {
            // ImmutableList.Find returns the default, null for this record type, when nothing
            // matches, so the null check below is the miss test.
            var p = Sheets[i].Placements.Find(x => x.Id == placementId);
            if (p is not null)
            { return (i, p); }
        }
        // Null covers both an unknown ID and a layout with no sheets.
        return null;
    }
}
