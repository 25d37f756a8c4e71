namespace PelmeTix.Editor;

/// <summary>
/// One entry of a part list: its source line, the resolved part file, quantity, material,
/// optional sheet thickness, order and part name, plus an optional priority.
/// </summary>
public sealed record PartListEntry(int Line, string FilePath, int Quantity, string Material, double? ThicknessMm,
                                   string Order, string Name)
{
    /// <summary>Optional nesting priority of the entry.</summary>
    public int? Priority { get; init; }
}

/// <summary>Entries read from a part list together with the per-line errors.</summary>
public sealed record PartListResult(IReadOnlyList<PartListEntry> Entries, IReadOnlyList<(int line, string message)> Errors);
