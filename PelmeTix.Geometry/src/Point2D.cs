namespace PelmeTix.Geometry;

/// <summary>
/// Floating-point point, used for arcs, rotations and other intermediate geometry, and as the DXF
/// exchange format. Exact geometry uses <see cref="Point2L"/>; <see cref="Round"/> converts coordinates
/// already in internal units, <see cref="FromMillimeters"/> converts millimetres.
///
/// Fields are double for trigonometry (sin/cos of arc angles); callers convert to <see cref="Point2L"/>
/// before any exact geometry and never compare doubles with ==.
/// </summary>
public readonly record struct Point2D(double X, double Y)
{
    public static Point2D operator +(Point2D a, Point2D b) => new(a.X + b.X, a.Y + b.Y);
    public static Point2D operator -(Point2D a, Point2D b) => new(a.X - b.X, a.Y - b.Y);
    public static Point2D operator *(Point2D a, double s) => new(a.X * s, a.Y * s);

    public double Length => Math.Sqrt(X * X + Y * Y);

    /// <summary>Rounds each coordinate, already in internal units, to the nearest integer (banker's rounding).</summary>
    public Point2L Round()
    {
        // A NaN or infinite value cast to long has no meaningful result, so it is rejected first.
        if (!double.IsFinite(X) || !double.IsFinite(Y))
            throw new GeometryException(L.T("Bod ({0}, {1}) nemá konečné souřadnice.", X, Y));
        // 1e12 units is the same bound as GeoUnits.MaxAbsCoordinate, so rounded points stay in the
        // validated range.
        if (Math.Abs(X) > 1e12 || Math.Abs(Y) > 1e12)
            throw new GeometryException(L.T("Bod ({0}, {1}) je mimo povolený rozsah souřadnic.", X, Y));
        return new Point2L(
            (long)Math.Round(X, MidpointRounding.ToEven),
            (long)Math.Round(Y, MidpointRounding.ToEven));
    }

    /// <summary>
    /// Each coordinate goes through ToInternal, so range and finiteness errors appear here as
    /// GeometryException.
    /// </summary>
    public static Point2L FromMillimeters(double xMm, double yMm) =>
        new(GeoUnits.ToInternal(xMm), GeoUnits.ToInternal(yMm));

    public override string ToString() => FormattableString.Invariant($"({X}, {Y})");
}
