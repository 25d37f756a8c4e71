using System.Collections.Immutable;
using PelmeTix.Domain;

namespace PelmeTix.Editor;

/// <summary>
/// Listy, které se od označení nezměnily.
/// </summary>
public sealed class MaxedSheets
{
    /// <summary>
    /// Stores the placement list instance, not a copy of its contents, so the check compares
    /// identity.
    /// </summary>
    private readonly Dictionary<Guid, ImmutableList<Placement>> _sheets = [];

    /// <summary>
    /// Zapamatuje si list v jeho nynějším stavu.
    /// </summary>
    /// <param name="sheet">List ve stejném stavu, jaký byl posledně viděn.</param>
    public void Mark(SheetLayout sheet) => _sheets[sheet.Id] = sheet.Placements;

    /// <summary>
    /// Zda je list označen a jeho umístění se od té doby nezměnila.
    /// </summary>
    /// <param name="sheet">List.</param>
    public bool Contains(SheetLayout sheet) => _sheets.TryGetValue(sheet.Id, out var seen) && ReferenceEquals(seen, sheet.Placements);
}
