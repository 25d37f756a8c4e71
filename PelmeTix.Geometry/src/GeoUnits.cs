namespace PelmeTix.Geometry;

/// <summary>
/// Fixed-point unit conversions. One internal unit = 100 nm.
///
/// 1 mm = 10,000 units. int64 holds ±9.2e18, i.e. ±9.2e14 mm — far beyond any vendor DXF, and leaves room
/// for cross products (int128) on the order of (1e18)^2 without overflow anywhere in the geometry stack.
/// </summary>
public static class GeoUnits
{
    /// <summary>Units per millimetre. 10,000 = 0.1 µm per unit, finer than any machine tolerance used here.</summary>
    public const long PerMillimeter = 10_000;

    /// <summary>
    /// Hard bound on authored coordinates, deliberately far tighter than int64 range. It keeps
    /// <see cref="ToInternal"/> safely inside both double round-trip precision and int128 area products.
    /// </summary>
    public const double MaxAbsMillimeters = 100_000_000;

    /// <summary>Bound used by constructor-level validation, in internal units.</summary>
    public const long MaxAbsCoordinate = 1_000_000_000_000; // 1e12 internal units == 1e8 mm

    public static long ToInternal(double millimeters)
    {
        if (!double.IsFinite(millimeters))
            throw new GeometryException(L.T("Souřadnice není konečné číslo: {0}.", millimeters));
        // A value within ±1e8 mm times 10,000 is at most 1e12 units, well inside the 2^53 range
        // where doubles are exact integers.
        if (Math.Abs(millimeters) > MaxAbsMillimeters)
            throw new GeometryException(L.T("Souřadnice {0} mm je mimo povolený rozsah ±{1} mm.", millimeters, MaxAbsMillimeters));
        // Banker's rounding keeps halfway values unbiased; 1.23456789 mm becomes 12,346 units.
        return (long)Math.Round(millimeters * PerMillimeter, MidpointRounding.ToEven);
    }

    public static double ToMillimeters(long units) => units / (double)PerMillimeter;
    public static double ToMillimeters(double units) => units / PerMillimeter;

    /// <summary>Area in internal units² → mm² (divide by 1e8).</summary>
    public static double AreaToSquareMillimeters(double areaUnits) => areaUnits / (PerMillimeter * (double)PerMillimeter);

    /// <summary>
    /// Matches the limit of ToInternal: 1e8 mm times 10,000 units per mm.
    /// </summary>
    public static bool IsInRange(long coordinate) => coordinate is >= -MaxAbsCoordinate and <= MaxAbsCoordinate;
}
