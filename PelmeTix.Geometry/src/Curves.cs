namespace PelmeTix.Geometry;

/// <summary>
/// A segment of a part boundary. Integer-point polygons remain the boolean substrate; general
/// curves are approximated before they cross into that substrate.
/// <para>
/// Immutable curve value. <see cref="Reversed"/> flips the segment's endpoints and its
/// geometric direction, so traversing a boundary "backwards" means reversing each segment and
/// the order they appear in — not flipping individual sweep flags.
/// </para>
/// </summary>
public abstract record CurveSegment
{
    public abstract Point2D Start { get; }

    public abstract Point2D End { get; }

    public abstract double Length { get; }

    public abstract CurveSegment Reversed();

    public abstract CurveSegment Transformed(in Similarity2D t);

    /// <summary>
    /// Signed shoelace area contributed by this segment. For a line:
    /// <c>(x1*y2 - x2*y1) / 2</c>.
    /// </summary>
    public abstract double AreaContribution { get; }

    /// <summary>
    /// Appends points approximating the segment <i>excluding</i> its start. <paramref name="materialOnLeft"/>
    /// is relative to travel direction and decides which side of the true curve the conservative
    /// approximation may use.
    /// </summary>
    public abstract void AppendFlattened(List<Point2D> output, double tolerance, bool materialOnLeft);

    /// <summary>
    /// Grows the given bounds so that they include the segment.
    /// </summary>
    public abstract void ExtendBounds(ref double minX, ref double minY, ref double maxX, ref double maxY);
}

public sealed record LineSegment(Point2D From, Point2D To) : CurveSegment
{
    public override Point2D Start
    {
        get
        {
            return From;
        }
    }

    public override Point2D End
    {
        get
        {
            return To;
        }
    }

    public override double Length
    {
        get
        {
            return (To - From).Length;
        }
    }

    public override CurveSegment Reversed()
    {
        return new LineSegment(To, From);
    }

    public override CurveSegment Transformed(in Similarity2D t)
    {
        return new LineSegment(t.Apply(From), t.Apply(To));
    }

    public override double AreaContribution
    {
        get
        {
            // The line contributes half the cross product of its endpoints about the origin;
            // summed around a closed loop, this gives the enclosed signed area.
            return 0.5 * ((From.X * To.Y) - (To.X * From.Y));
        }
    }

    public override void AppendFlattened(List<Point2D> output, double tolerance, bool materialOnLeft)
    {
        // Only the end is added, because the start was already emitted by the previous segment. A
        // straight line has no deviation, so the tolerance and the material side do not matter
        // here.
        output.Add(To);
    }

    public override void ExtendBounds(ref double minX, ref double minY, ref double maxX, ref double maxY)
    {
        LineSegment.Extend(From, ref minX, ref minY, ref maxX, ref maxY);
        LineSegment.Extend(To, ref minX, ref minY, ref maxX, ref maxY);
    }

    /// <summary>
    /// Each bound only grows, so callers start from infinities that the first point replaces.
    /// </summary>
    internal static void Extend(Point2D p, ref double minX, ref double minY, ref double maxX, ref double maxY)
    {
        if (p.X < minX)
        {
            minX = p.X;
        }

        if (p.Y < minY)
        {
            minY = p.Y;
        }

        if (p.X > maxX)
        {
            maxX = p.X;
        }

        if (p.Y > maxY)
        {
            maxY = p.Y;
        }
    }
}
