namespace PelmeTix.Geometry;

/// <summary>
/// Integer point in internal units (1 unit = 100 nm). All nesting-critical geometry uses these.
/// </summary>
public readonly record struct Point2L(long X, long Y)
{
    public static Point2L Zero => default;

    /// <summary>
    /// Addition is not checked for overflow; coordinates limited to ±1e12 keep sums far inside
    /// long.
    /// </summary>
    public static Point2L operator +(Point2L a, Point2L b) => new(a.X + b.X, a.Y + b.Y);
    public static Point2L operator -(Point2L a, Point2L b) => new(a.X - b.X, a.Y - b.Y);
    public static Point2L operator -(Point2L a) => new(-a.X, -a.Y);

    /// <summary>Signed 2D cross product of (a - o) and (b - o): positive when b is CCW of a from o.</summary>
    public static Int128 Cross(Point2L o, Point2L a, Point2L b) =>
        (Int128)(a.X - o.X) * (b.Y - o.Y) - (Int128)(a.Y - o.Y) * (b.X - o.X);

    /// <summary>Dot product of (a - o) and (b - o): positive when both directions are less than 90 degrees apart.</summary>
    public static Int128 Dot(Point2L o, Point2L a, Point2L b) =>
        (Int128)(a.X - o.X) * (b.X - o.X) + (Int128)(a.Y - o.Y) * (b.Y - o.Y);

    public static double DistanceSquared(Point2L a, Point2L b)
    {
        // Converting before subtracting avoids long overflow, at the cost of precision above 2^53.
        double dx = (double)a.X - b.X;
        double dy = (double)a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    public static double Distance(Point2L a, Point2L b) => Math.Sqrt(DistanceSquared(a, b));

    /// <summary>
    /// Coordinates stay in internal units and are not converted to millimetres.
    /// </summary>
    public Point2D ToPoint2D() => new(X, Y);

    public override string ToString() => $"({X}, {Y})";
}
