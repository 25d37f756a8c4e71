/*
 * Integer axis-aligned box with inclusive bounds, represented by its four corner coordinates. An
 * empty box has inverted sides, and Empty sets them to extreme sentinel values so the Min and Max
 * comparisons in Union and Include work on it. Every operation returns a new value. Empty inputs
 * are handled first so that no arithmetic runs on the sentinels.
 */
using System;
using System.Numerics;
using Clipper2Lib;

namespace PelmeTix.Geometry;

/// <summary>
/// Integer axis-aligned bounding box (inclusive on all sides).
/// A box is <em>empty</em> when <c>MaxX &lt; MinX</c> or <c>MaxY &lt; MinY</c>.
/// </summary>
public readonly record struct Box2L(long MinX, long MinY, long MaxX, long MaxY)
{
    public long MinX
    {
        get;
        init;
    } = MinX;

    public long MinY
    {
        get;
        init;
    } = MinY;

    public long MaxX
    {
        get;
        init;
    } = MaxX;

    public long MaxY
    {
        get;
        init;
    } = MaxY;

    /// <summary>The additive identity for <see cref="Union"/> and <see cref="Include"/>.</summary>
    public static Box2L Empty => new(long.MaxValue, long.MaxValue, long.MinValue, long.MinValue);

    /// <summary>
    /// A single-point box such as (5,5,5,5) is not empty.
    /// </summary>
    public bool IsEmpty => MinX > MaxX || MinY > MaxY;

    /// <summary>
    /// This is MaxX − MinX, so a single-point box has width 0 even though it covers one unit. Empty
    /// boxes report 0 rather than a negative or overflowing difference.
    /// </summary>
    public long Width => IsEmpty ? 0 : MaxX - MinX;
    public long Height => IsEmpty ? 0 : MaxY - MinY;

    public Point2L Min => new(MinX, MinY);
    public Point2L Max => new(MaxX, MaxY);

    /// <summary>Center in floating point.</summary>
    public Point2D Center => new((MinX + (double)MaxX) / 2, (MinY + (double)MaxY) / 2);

    /// <summary>
    /// The multiplication is done in double so large widths cannot overflow long.
    /// </summary>
    public double Area => (double)Width * Height;

    public static Box2L FromPoints(ReadOnlySpan<Point2L> points)
    {
        // An empty span returns Empty. Otherwise the scan starts from the same sentinels as Empty,
        // so the first point sets all four bounds.
        if (points.IsEmpty)
            return Empty;
        long minX = long.MaxValue, minY = long.MaxValue, maxX = long.MinValue, maxY = long.MinValue;
        foreach (var p in points)
        {
            if (p.X < minX)
                minX = p.X;
            if (p.Y < minY)
                minY = p.Y;
            if (p.X > maxX)
                maxX = p.X;
            if (p.Y > maxY)
                maxY = p.Y;
        }
        return new Box2L(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Orders the corners, so (4,1) and (2,7) give (2,1,4,7).
    /// </summary>
    public static Box2L FromCorners(Point2L a, Point2L b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    /// <summary>Inclusive overlap: boxes sharing only an edge or corner intersect.</summary>
    public bool Intersects(Box2L other) =>
        !IsEmpty && !other.IsEmpty &&
        MinX <= other.MaxX && other.MinX <= MaxX &&
        MinY <= other.MaxY && other.MinY <= MaxY;

    /// <summary>
    /// Both boxes must be non-empty, so an empty box is not reported as contained.
    /// </summary>
    public bool Contains(Box2L other) =>
        !IsEmpty && !other.IsEmpty &&
        other.MinX >= MinX && other.MaxX <= MaxX && other.MinY >= MinY && other.MaxY <= MaxY;

    public bool Contains(Point2L p) =>
        !IsEmpty && p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY;

    public Box2L Union(Box2L other)
    {
        // An empty side acts as the identity, so the other box is returned unchanged.
        if (IsEmpty)
            return other;
        if (other.IsEmpty)
            return this;
        return new Box2L(
            Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY),
            Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));
    }

    public Box2L Include(Point2L p)
    {
        // Including a point in an empty box yields the single-point box at that point.
        if (IsEmpty)
            return new Box2L(p.X, p.Y, p.X, p.Y);
        return new Box2L(
            Math.Min(MinX, p.X), Math.Min(MinY, p.Y),
            Math.Max(MaxX, p.X), Math.Max(MaxY, p.Y));
    }

    /// <summary>Grows (or shrinks, for negative delta) each side by the given amount.</summary>
    public Box2L Inflate(long delta)
    {
        if (IsEmpty)
            return this;
        // A negative delta can cross the sides. For example, (0,0,3,3) with −2 gives (2,2,1,1),
        // which is normalized to Empty.
        var box = new Box2L(MinX - delta, MinY - delta, MaxX + delta, MaxY + delta);
        return box.IsEmpty ? Empty : box;
    }

    /// <summary>
    /// Empty boxes are returned as-is so the sentinels are never shifted.
    /// </summary>
    public Box2L Translate(long dx, long dy) =>
        IsEmpty ? this : new Box2L(MinX + dx, MinY + dy, MaxX + dx, MaxY + dy);

    /// <summary>Squared distance between the closest points of two non-empty boxes (0 if they intersect).</summary>
    public double DistanceSquared(Box2L other)
    {
        // Any empty operand gives positive infinity.
        if (IsEmpty || other.IsEmpty)
            return double.PositiveInfinity;
        // Casting to double before subtracting avoids long overflow, and overlapping axes clamp to
        // 0. For example, (0,0,2,2) against (5,1,6,1) gives dx = 3 and dy = 0, so the result is 9.
        double dx = Math.Max(0, Math.Max((double)other.MinX - MaxX, (double)MinX - other.MaxX));
        double dy = Math.Max(0, Math.Max((double)other.MinY - MaxY, (double)MinY - other.MaxY));
        return dx * dx + dy * dy;
    }
}
