using System.Collections.Immutable;
using PelmeTix.Geometry;

namespace PelmeTix.Domain;

/// <summary>
/// Immutabilní snímek celého projektu.
/// Každá úprava vrací nový snímek, starý zůstává beze změny.
/// Díky tomu je undo/redo triviální a bez defensivního kopírování.
/// </summary>
public sealed record ProjectState
{
    public string Name { get; init; }

    public ImmutableList<Part> Parts { get; init; }

    public ImmutableList<SheetStock> SheetStocks { get; init; }

    public TechnologySettings Technology { get; init; }

    public NestingSettings Nesting { get; init; }

    public NestingLayout Layout { get; init; }

    /// <summary>Prázdný projekt.</summary>
    public static ProjectState Empty { get; } = new();

    /// <summary>Vytvoří projekt se sensible výchozími hodnotami.</summary>
    public ProjectState()
    {
        // Every new snapshot, Empty included, starts with one 3000 x 1500 x 2 sheet stock rather
        // than none.
        Name = L.T("Nový projekt");
        Parts = ImmutableList<Part>.Empty;
        SheetStocks = ImmutableList.Create(SheetStock.Create(3000, 1500, 2, "Mild Steel"));
        Technology = TechnologySettings.Default;
        Nesting = NestingSettings.Default;
        Layout = NestingLayout.Empty;
    }

    /// <summary>Najde díl podle jeho identifikátoru (může vrátit <c>null</c>).</summary>
    public Part? FindPart(Guid id) => Parts.Find(p => p.Id == id);

    /// <summary>Najde typ plechu podle identifikátoru (může vrátit <c>null</c>).</summary>
    public SheetStock? FindSheetStock(Guid id) => SheetStocks.Find(s => s.Id == id);

    /// <summary>Kolik kusů daného dílu je rozmístěno.</summary>
    public int PlacedCount(Guid partId) => Layout.CountPlaced(partId);

    /// <summary>Kolik kusů daného dílu ještě zbývá rozmístit.</summary>
    public int RemainingCount(Part part) => Math.Max(0, part.Quantity - PlacedCount(part.Id));

    /// <summary>Celkový počet požadovaných kusů napříč všemi díly.</summary>
    public int TotalRequired => Parts.Sum(p => p.Quantity);

    /// <summary>Celkový počet rozmístěných kusů.</summary>
    public int TotalPlaced => Layout.PlacementCount;

    /// <summary>Změní definici existujícího dílu.</summary>
    public ProjectState WithPart(Part part)
    {
        // Only replaces an existing part; an unknown id throws rather than adding, unlike
        // WithSheetStock.
        int index = Parts.FindIndex(p => p.Id == part.Id);
        if (index < 0) throw new InvalidOperationException(L.T("Díl {0} neexistuje.", part.Id));
        return this with { Parts = Parts.SetItem(index, part) };
    }

    /// <summary>Odebere díl a všechna jeho rozmístění.</summary>
    public ProjectState WithoutPart(Guid partId)
    {
        // Placements of the part are removed from every sheet too, so no placement is left
        // pointing at a missing part.
        var parts = Parts.RemoveAll(p => p.Id == partId);
        var sheets = Layout.Sheets
            .Select(s => s with { Placements = s.Placements.RemoveAll(p => p.PartId == partId) })
            .ToImmutableList();
        return this with { Parts = parts, Layout = Layout with { Sheets = sheets } };
    }

    /// <summary>Přidá nebo nahradí typ plechu podle identifikátoru.</summary>
    public ProjectState WithSheetStock(SheetStock stock)
    {
        // Matching on Id makes this an upsert: a new id appends, a known id replaces in place.
        int index = SheetStocks.FindIndex(s => s.Id == stock.Id);
        return this with
        {
            SheetStocks = index < 0
                ? SheetStocks.Add(stock)
                : SheetStocks.SetItem(index, stock),
        };
    }

    /// <summary>
    /// Nahradí existující rozmístění podle <see cref="Placement.Id"/>.
    /// Používá se po ručním přesunu jednoho nebo více dílů na plachtě.
    /// </summary>
    public ProjectState WithPlacements(IEnumerable<Placement> updated)
    {
        // ToDictionary throws on duplicate placement ids in the input.
        var map = updated.ToDictionary(p => p.Id);
        if (map.Count == 0) return this;
        // Sheets with no matching placement are reused as they are; placement order within a sheet
        // is kept, and ids not found anywhere are ignored.
        var sheets = Layout.Sheets.Select(s =>
            s.Placements.Any(p => map.ContainsKey(p.Id))
                ? s with { Placements = s.Placements.Select(p => map.TryGetValue(p.Id, out var r) ? r : p).ToImmutableList() }
                : s).ToImmutableList();
        return this with { Layout = Layout with { Sheets = sheets } };
    }

    /// <summary>
    /// Odebere konkrétní instance rozmístěných dílů podle <see cref="Placement.Id"/>.
    /// </summary>
    public ProjectState WithoutPlacements(IEnumerable<Guid> placementIds)
    {
        // Duplicate ids collapse in the set; an empty input returns the same instance.
        var set = placementIds.ToHashSet();
        if (set.Count == 0) return this;
        var sheets = Layout.Sheets.Select(s =>
            s.Placements.Any(p => set.Contains(p.Id))
                ? s with { Placements = s.Placements.RemoveAll(p => set.Contains(p.Id)) }
                : s).ToImmutableList();
        return this with { Layout = Layout with { Sheets = sheets } };
    }

    /// <summary>
    /// Přidá seznam konkrétních instancí rozmístění do požadované plachty.
    /// Všechny přidávané items mají mít unikátní <see cref="Placement.Id"/>.
    /// </summary>
    public ProjectState WithAddedPlacements(int sheetIndex, IEnumerable<Placement> placements)
    {
        // Only existing sheets can be targeted; this never creates a new sheet.
        if (sheetIndex < 0 || sheetIndex >= Layout.Sheets.Count)
            throw new ArgumentOutOfRangeException(nameof(sheetIndex));
        var sheet = Layout.Sheets[sheetIndex];
        return this with
        {
            Layout = Layout with
            {
                Sheets = Layout.Sheets.SetItem(
                    sheetIndex,
                    sheet with { Placements = sheet.Placements.AddRange(placements) }),
            },
        };
    }

    /// <summary>
    /// Přesune dříve vytvořená rozmístění do cílové plachty pod zachováním
    /// konkrétních <see cref="Placement.Id"/>.
    /// </summary>
    public ProjectState WithPlacementsMovedToSheet(IEnumerable<Guid> placementIds, int targetSheetIndex)
    {
        // The placements are collected before removal, because WithoutPlacements would drop them
        // from the layout.
        var ids = placementIds.ToHashSet();
        var moved = Layout.Sheets
            .SelectMany(s => s.Placements)
            .Where(p => ids.Contains(p.Id))
            .ToList();

        // Placements keep their Ids, so removing first avoids the same Id appearing twice when the
        // target is their own sheet. An invalid target index throws here, after the removal, but
        // since snapshots are immutable this state is unchanged.
        return WithoutPlacements(ids).WithAddedPlacements(targetSheetIndex, moved);
    }

    /// <summary>Vrací dílovou obrysovou cestu v globálních souřadnicích plachty.</summary>
    public Shape? PlacedShape(Placement placement)
    {
        // A placement whose part no longer exists yields null rather than throwing.
        var part = FindPart(placement.PartId);
        if (part is null) return null;
        return part.Geometry.Shape.Transformed(placement.ToTransform());
    }
}
