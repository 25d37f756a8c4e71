using System.Diagnostics.CodeAnalysis;

namespace PelmeTix.Geometry;

/// <summary>
/// Exact convex hull by Andrew's monotone chain. Collinear boundary points are not included
/// (strict turns only), which is the tighter envelope.
/// </summary>
public static class ConvexHull
{
    /// <summary>
    /// Hull of the given points, counter-clockwise, integer vertices. Null where fewer than three
    /// distinct points exist or all points are collinear, so no hull polygon is possible.
    /// </summary>
    [SuppressMessage("Minor Code Smell", "S109:Magic numbers should not be used", Justification = "The doubling of the chain buffer and the scan for its start are the construction, not incidental values.")]
    public static Polygon Compute(IEnumerable<Point2L> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        // Duplicates are removed first, so repeated points cannot create zero-length hull edges or
        // meet the count check.
        Point2L[] distinct = points.Distinct().ToArray();
        if (distinct.Length < 3)
        {
            return null;
        }

        Array.Sort(distinct, static (a, b) => a.X == b.X ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
        int n = distinct.Length;
        Point2L[] hull = new Point2L[n * 2];
        int k = 0;
        for (int i = 0; i < n; i++)
        {
            Point2L p = distinct[i];
            // A cross of zero or less pops the point, so collinear points are dropped and only
            // strict left turns stay.
            while (k >= 2 && Point2L.Cross(hull[k - 2], hull[k - 1], p) <= 0)
            {
                k--;
            }

            hull[k++] = p;
        }

        // t marks the end of the lower chain, so the upper chain never pops into it.
        for (int i = n - 2, t = k + 1; i >= 0; i--)
        {
            Point2L p = distinct[i];
            while (k >= t && Point2L.Cross(hull[k - 2], hull[k - 1], p) <= 0)
            {
                k--;
            }

            hull[k++] = p;
        }

        // The last point repeats the first, so it is cut off before the polygon is built.
        Polygon result = Polygon.TryCreate(hull.AsSpan(0, k - 1).ToArray());
        return result is null || result.SignedArea2 == 0 ? null : result;
    }

    /// <summary>
    /// Hull of the points of a shape's outer ring (§7.5).
    /// </summary>
    public static Polygon Compute(Shape shape)
    {
        return Compute([.. shape.Outer.Points]);
    }
}
