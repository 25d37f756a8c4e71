using System.Collections.Immutable;
using PelmeTix.Geometry;

namespace PelmeTix.Domain;

/// <summary>Stock sheet available for nesting.</summary>
public sealed record SheetStock
{
    public required Guid Id { get; init; }
    public string Name { get; init; } = L.T("Plech");
    public double WidthMm { get; init; } = 3000;
    public double HeightMm { get; init; } = 1500;
    public double ThicknessMm { get; init; } = 2.0;
    public string Material { get; init; } = "Mild Steel";
    /// <summary>Number of sheets in stock. 0 = unlimited.</summary>
    public int AvailableCount { get; init; } = 0;

    /// <summary>Whether this entry participates in nesting. Disabled entries are kept in the list but skipped during layout.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Priority for stock-plan fallback ordering.</summary>
    public int Priority { get; init; }

    /// <summary>When set, this stock is an arbitrary remnant (polygon) rather than a rectangle.
    /// WidthMm/HeightMm then refer to the outline bounds.</summary>
    public PartGeometry? Outline { get; init; }

    /// <summary>Price per kg. 0 = not specified.</summary>
    public double PricePerKg { get; init; } = 0;

    /// <summary>Edge trim (mm) along the left X=0 side. Parts may not start in this band.</summary>
    public double EdgeLeftMm { get; init; }
    /// <summary>Edge trim (mm) along the right X=W side.</summary>
    public double EdgeRightMm { get; init; }
    public double EdgeBottomMm { get; init; }
    public double EdgeTopMm { get; init; }

    /// <summary>Defect zones on this sheet. Parts are not placed over these.</summary>
    public ImmutableList<SheetZone> Defects { get; init; } = ImmutableList<SheetZone>.Empty;

    /// <summary>Keep-out regions: <see cref="Defects"/> plus the edge-trim bands derived from the edge properties.
    /// Recomputed from the current edge values, so changing the trim takes effect immediately.</summary>
    public IReadOnlyList<SheetZone> Keepouts
    {
        get
        {
            // Nothing to exclude returns a shared empty array, so callers should treat the result
            // as read-only and not rely on getting a new list each time.
            if (Defects.Count == 0 && EdgeLeftMm <= 0 && EdgeRightMm <= 0 && EdgeBottomMm <= 0 && EdgeTopMm <= 0)
                return Array.Empty<SheetZone>();
            // Defects come first and the edge bands after them, in the order left, right, bottom,
            // top. Bands overlap at the corners, which is harmless for keep-out tests.
            var keepouts = new List<SheetZone>(Defects);
            if (EdgeLeftMm > 0) keepouts.Add(new SheetZone(0, 0, EdgeLeftMm, HeightMm));
            // The right band starts at WidthMm - EdgeRightMm. For example, a 3000 mm sheet with a
            // 20 mm trim gives a zone from X=2980 that is 20 mm wide.
            if (EdgeRightMm > 0) keepouts.Add(new SheetZone(WidthMm - EdgeRightMm, 0, EdgeRightMm, HeightMm));
            if (EdgeBottomMm > 0) keepouts.Add(new SheetZone(0, 0, WidthMm, EdgeBottomMm));
            // Zero or negative trims add no band. No trim is clamped to the sheet size, so an
            // oversized trim gives a zone with a negative origin.
            if (EdgeTopMm > 0) keepouts.Add(new SheetZone(0, HeightMm - EdgeTopMm, WidthMm, EdgeTopMm));
            return keepouts;
        }
    }

    /// <summary>
    /// Any count of zero or below counts as unlimited, not only the documented 0.
    /// </summary>
    public bool IsUnlimited => AvailableCount <= 0;
    public bool IsRemnant => Outline is not null;
    /// <summary>
    /// Remnants use the polygon area rather than the bounding box, so a remnant's area is usually
    /// smaller than WidthMm * HeightMm.
    /// </summary>
    public double AreaMm2 => Outline?.AreaMm2 ?? WidthMm * HeightMm;

    /// <summary>
    /// The generated name uses invariant formatting, so 3000.5 prints as "3000.5" whatever the
    /// culture, and up to two decimals are kept.
    /// </summary>
    public static SheetStock Create(double widthMm, double heightMm,
        double thicknessMm = 2.0, string material = "Mild Steel",
        int availableCount = 0) => new()
        {
            Id = Guid.NewGuid(),
            Name = FormattableString.Invariant($"{widthMm:0.##} × {heightMm:0.##}"),
            WidthMm = widthMm,
            HeightMm = heightMm,
            ThicknessMm = thicknessMm,
            Material = material,
            AvailableCount = availableCount,
        };

    /// <summary>Build a stock from an arbitrary polygon (e.g. a remnant).
    /// Remnants default to a higher priority than full sheets.</summary>
    public static SheetStock FromRemnant(string name, PartGeometry outline,
        double thicknessMm = 2.0, string material = "Mild Steel", int availableCount = 1)
    {
        // Outline is dereferenced for the bounds below, so a null outline must fail here.
        ArgumentNullException.ThrowIfNull(outline);
        return new SheetStock
        {
            Id = Guid.NewGuid(),
            Name = string.IsNullOrWhiteSpace(name) ? L.T("Zbytek") : name,
            WidthMm = outline.WidthMm,
            HeightMm = outline.HeightMm,
            ThicknessMm = thicknessMm,
            Material = material,
            AvailableCount = availableCount,
            Outline = outline,
            Priority = 1,
        };
    }
}
