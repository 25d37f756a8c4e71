using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

/// <summary>
/// A drawing primitive. These are not tied to the DXF entity model: they
/// exist so the writer can later offer curved and parametric geometry
/// without rewriting the rest of the tool. Every primitive carries the
/// DXF attributes CNC controllers and laser software actually key off.
/// </summary>
public abstract record SketchEntity
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public SketchLayer Layer { get; init; }
    /// <summary>
    /// ACI color 1-255. Many CAM posts use color as a cutting-parameter key,
    /// so this is independent of the semantic <see cref="Layer"/>.
    /// </summary>
    public int ColorLayer { get; init; } = -1;

    /// <summary>Grouping link, used to treat linked geometry as one item.</summary>
    public Guid? Group { get; init; }

    /// <summary>Whether the item is drawn filled.</summary>
    public bool Fill { get; init; }

    /// <summary>
    /// Perforation: the item is drawn and written as a run of dashes of
    /// length <see cref="Dash"/> with gaps of <see cref="Gap"/> between
    /// them. Zero (the default) is the ordinary continuous item.
    /// </summary>
    /// <remarks>
    /// CAM controllers read toolpaths from a stream of moves, so a line
    /// with a sidecar <c>LTYPE</c> entry would be a file an operator
    /// cannot cut from. The per-entity flat encoding is what makes this
    /// usable: nothing here depends on table definitions, block
    /// references, or line-type records.
    /// </remarks>
    public double Dash { get; init; }
    public double Gap { get; init; }

    /// <summary>
    /// Whether holding points are drawn at both ends. A plain row of
    /// holding points leaves the part attached at the beginning and end
    /// — the usual way a part that would otherwise fall out of plate is
    /// kept in place while the rest is cut.
    /// </summary>
    public bool GapAtEnds { get; init; } = true;

    /// <summary>
    /// Both lengths must be positive. A zero dash or zero gap means a continuous item, since a zero
    /// gap would leave nothing to dash and a zero dash nothing to cut.
    /// </summary>
    public bool IsPerforation => Dash > 0 && Gap > 0;

    /// <summary>
    /// Phase, in world units, of the first dash measured from the
    /// <b>beginning</b> of this item, laid out along
    /// <c>Dash</c>/<c>Gap</c> repeating. <c>null</c> (the default) means
    /// "not in a chain": the item is dashed on its own terms
    /// (<see cref="SketchLine.Dashes"/> on <see cref="SketchLine"/>,
    /// <see cref="SketchPerforation.ArcDashes"/> on arcs) and
    /// <see cref="GapAtEnds"/> applies.
    /// </summary>
    /// <remarks>
    /// A chain — two or more collinear items that should perforate as
    /// though they were one line — needs perforation marched continuously
    /// across the junctions rather than restarting at each end, which a
    /// client can get neither from the file nor from what it draws alone.
    /// The expander owns the space the items were joined in (rotation,
    /// translation, the continuity quantum), so it alone can measure the
    /// phase and carry it onward via <c>with</c>; once an item has one, its
    /// own <see cref="GapAtEnds"/> no longer applies — the chain end caps
    /// do instead, so an interior junction keeps no spurious holding point.
    /// </remarks>
    public double? DashPhase { get; init; }

    /// <summary>
    /// Whether the perforation is laid out from the far end of this
    /// primitive rather than its start. A chain running right-to-left
    /// with forward dashes looks wrong even though the geometry matches,
    /// so the expander sets this when it reversed a member.
    /// </summary>
    public bool DashBackward { get; init; }

    public abstract double DistanceTo(Point2D p);
    public abstract SketchEntity Moved(Point2D delta);
    public abstract void ExtendBounds(ref double minX, ref double minY,
        ref double maxX, ref double maxY);

    /// <summary>Snap candidates for this entity.</summary>
    public virtual IEnumerable<(Point2D Point, SnapKind Kind)> SnapPoints()
        => Array.Empty<(Point2D, SnapKind)>();

    /// <summary>Geometry this entity contributes to the panel outline.</summary>
    public virtual IEnumerable<CurveSegment> Segments()
        => Array.Empty<CurveSegment>();

    /// <summary>
    /// This grows the running box to include p. Callers seed the box and then call it once per
    /// extreme point, and the order of those calls does not matter.
    /// </summary>
    protected static void Extend(Point2D p, ref double minX, ref double minY,
        ref double maxX, ref double maxY)
    {
        if (p.X < minX) { minX = p.X; }
        if (p.Y < minY) { minY = p.Y; }
        if (p.X > maxX) { maxX = p.X; }
        if (p.Y > maxY) { maxY = p.Y; }
    }
}

/// <summary>Straight item, possibly a perforation line.</summary>
public sealed record SketchLine(Point2D A, Point2D B) : SketchEntity
{
    public double Length => (B - A).Length;

    /// <summary>
    /// The straight sub-runs to draw and write: one dash per run of the
    /// perforation. A continuous line is its own single dash, so callers
    /// need no special case.
    /// </summary>
    /// <remarks>
    /// A chained line (<see cref="SketchEntity.DashPhase"/> set) is laid
    /// out along its length starting at the stored phase. The expander
    /// marches phase continuously and stores, with each <c>with</c>, where
    /// the member should start drawing; once dashed this way,
    /// <see cref="SketchEntity.GapAtEnds"/> is no longer consulted (the
    /// chain's own end caps supply the holding points).
    /// </remarks>
    public IReadOnlyList<(Point2D Start, Point2D End)> Dashes()
    {
        // A continuous line returns itself as one dash, so callers treat every line the same way.
        if (!IsPerforation)
        {
            return new[] { (A, B) };
        }

        // Without a phase the line is not part of a chain. It is dashed alone, and its own
        // GapAtEnds decides whether holding points appear at its ends.
        if (DashPhase is not { } phase)
        {
            return SketchPerforation.Dashes(A, B, Dash, Gap, GapAtEnds);
        }

        var length = Length;
        // A zero-length chained line has no direction to divide by, so it yields no dashes. It
        // does not yield a degenerate point dash.
        if (length < 1e-12)
        {
            return Array.Empty<(Point2D, Point2D)>();
        }

        // This is the unit direction, so the phased intervals, which are world-unit distances from
        // A, map straight onto points along the segment.
        var dir = (B - A) * (1 / length);
        return SketchPerforation.PhasedIntervals(
                length, Dash, Gap, phase, DashBackward)
            .Select(i => (A + dir * i.Start, A + dir * i.End))
            .ToList();
    }

    /// <summary>Degrees, counter-clockwise from +X in (-180, 180].</summary>
    public double AngleDegrees => Math.Atan2(B.Y - A.Y, B.X - A.X) * 180 / Math.PI;

    public Point2D Midpoint => new((A.X + B.X) / 2, (A.Y + B.Y) / 2);

    public override double DistanceTo(Point2D p) => SketchMath.DistanceToSegment(p, A, B);

    /// <summary>
    /// Moving returns a copy through with, so every other attribute (Id, Layer, Group, dash
    /// settings) carries over unchanged.
    /// </summary>
    public override SketchEntity Moved(Point2D delta) => this with { A = A + delta, B = B + delta };

    public override void ExtendBounds(ref double minX, ref double minY,
        ref double maxX, ref double maxY)
    {
        Extend(A, ref minX, ref minY, ref maxX, ref maxY);
        Extend(B, ref minX, ref minY, ref maxX, ref maxY);
    }

    public override IEnumerable<(Point2D Point, SnapKind Kind)> SnapPoints()
    {
        yield return (A, SnapKind.Endpoint);
        yield return (B, SnapKind.Endpoint);
        yield return (Midpoint, SnapKind.Midpoint);
    }

    public override IEnumerable<CurveSegment> Segments()
    {
        // Zero-length lines are left out of the outline so no degenerate segment reaches it.
        if (Length > 1e-9)
        {
            yield return new LineSegment(A, B);
        }
    }
}

/// <summary>Full circle, possibly a perforation line of arc dashes.</summary>
public sealed record SketchCircle(Point2D Center, double Radius) : SketchEntity
{
    /// <summary>
    /// A full circle has no ends to hold, so it always passes true for GapAtEnds and sweeps the
    /// whole 2π from angle 0. DashPhase and DashBackward are not consulted here.
    /// </summary>
    public IReadOnlyList<SketchArc> DashArcs()
        => SketchPerforation.ArcDashes(Center, Radius, 0, 2 * Math.PI, Dash, Gap, true);

    public override double DistanceTo(Point2D p) => Math.Abs((p - Center).Length - Radius);

    public override SketchEntity Moved(Point2D delta) => this with { Center = Center + delta };

    public override void ExtendBounds(ref double minX, ref double minY,
        ref double maxX, ref double maxY)
    {
        // The box uses the full circle's square, which is exact for a complete circle.
        Extend(new Point2D(Center.X - Radius, Center.Y - Radius), ref minX, ref minY, ref maxX, ref maxY);
        Extend(new Point2D(Center.X + Radius, Center.Y + Radius), ref minX, ref minY, ref maxX, ref maxY);
    }

    public override IEnumerable<(Point2D Point, SnapKind Kind)> SnapPoints()
    {
        yield return (Center, SnapKind.Center);
        for (var k = 0; k < 4; k++)
        {
            // The quadrant points are at 0, π/2, π and 3π/2, taken as angles from +X.
            yield return (SketchMath.Polar(Center, Radius, k * Math.PI / 2), SnapKind.Quadrant);
        }
    }

    public override IEnumerable<CurveSegment> Segments()
    {
        if (Radius > 1e-9)
        {
            yield return new ArcSegment(Center, Radius, 0, 2 * Math.PI);
        }
    }
}

/// <summary>
/// Arc item, possibly a perforation line. A chained arc
/// (<see cref="SketchEntity.DashPhase"/> set) is an arc-length sweep — the
/// expander places phase along <c>Radius * SweepAngle</c> — so each
/// dash becomes its own sub-arc rather than a chord.
/// </summary>
public sealed record SketchArc(Point2D Center, double Radius, double StartAngle, double SweepAngle) : SketchEntity
{
    public IReadOnlyList<SketchArc> DashArcs()
    {
        // A chained arc is dashed in arc length, Radius * SweepAngle. Each interval is mapped back
        // to angles by dividing by Radius, which is why a radius of zero is excluded here. For
        // example, with Radius 10, an interval of 5 to 8 gives a start of StartAngle + 0.5 and a
        // sweep of 0.3.
        if (DashPhase is { } phase && IsPerforation && Radius > 0)
        {
            return SketchPerforation.PhasedIntervals(
                    Radius * SweepAngle, Dash, Gap, phase, DashBackward)
                .Select(i => new SketchArc(
                    Center,
                    Radius,
                    StartAngle + i.Start / Radius,
                    (i.End - i.Start) / Radius))
                .ToList();
        }

        // An arc that is not chained, not a perforation or has no radius falls through to
        // ArcDashes. That path honours this arc's own GapAtEnds.
        return SketchPerforation.ArcDashes(
            Center, Radius, StartAngle, SweepAngle, Dash, Gap, GapAtEnds);
    }

    public Point2D Start => SketchMath.Polar(Center, Radius, StartAngle);
    public Point2D End => SketchMath.Polar(Center, Radius, StartAngle + SweepAngle);
    public Point2D Midpoint => SketchMath.Polar(Center, Radius, StartAngle + SweepAngle / 2);

    /// <summary>Whether an angle (normalized into the arc's own range) lies within the sweep.</summary>
    public bool Contains(double angle)
        => SketchMath.NormalizeAngle(angle - StartAngle) <= SweepAngle + 1e-12;

    public override double DistanceTo(Point2D p)
    {
        // Angle of the nearest point on the underlying circle; if it lies
        // outside the sweep, the nearest part of the arc is an endpoint.
        var angle = Math.Atan2(p.Y - Center.Y, p.X - Center.X);
        // If the point's angle is within the sweep, the nearest point is on the circle itself.
        // Otherwise the nearest point is one of the two endpoints.
        if (Contains(angle))
        {
            return Math.Abs((p - Center).Length - Radius);
        }

        return Math.Min((p - Start).Length, (p - End).Length);
    }

    public override SketchEntity Moved(Point2D delta) => this with { Center = Center + delta };

    public override void ExtendBounds(ref double minX, ref double minY,
        ref double maxX, ref double maxY)
    {
        Extend(Start, ref minX, ref minY, ref maxX, ref maxY);
        Extend(End, ref minX, ref minY, ref maxX, ref maxY);
        // The extremes of an arc lie at its endpoints or at whichever of the four axis angles fall
        // inside the sweep. Only those points are added, which keeps the box tighter than the full
        // circle's.
        for (var k = 0; k < 4; k++)
        {
            var angle = k * Math.PI / 2;
            if (Contains(angle))
            {
                Extend(SketchMath.Polar(Center, Radius, angle), ref minX, ref minY, ref maxX, ref maxY);
            }
        }
    }

    public override IEnumerable<(Point2D Point, SnapKind Kind)> SnapPoints()
    {
        yield return (Start, SnapKind.Endpoint);
        yield return (End, SnapKind.Endpoint);
        yield return (Midpoint, SnapKind.Midpoint);
        yield return (Center, SnapKind.Center);
        for (var k = 0; k < 4; k++)
        {
            if (Contains(k * Math.PI / 2))
            {
                yield return (SketchMath.Polar(Center, Radius, k * Math.PI / 2), SnapKind.Quadrant);
            }
        }
    }

    public override IEnumerable<CurveSegment> Segments()
    {
        // Arcs with a negligible radius or sweep add nothing to the outline.
        if (Radius > 1e-9 && SweepAngle > 1e-12)
        {
            // The sweep is capped at one full turn so the outline never wraps past a complete
            // circle.
            yield return new ArcSegment(Center, Radius, StartAngle, Math.Min(SweepAngle, 2 * Math.PI));
        }
    }

    /// <summary>The arc through three non-collinear points, swept counter-clockwise from the first.</summary>
    public static SketchArc? ThroughPoints(Point2D start, Point2D mid, Point2D end)
    {
        var center = SketchMath.Circumcenter(start, mid, end);
        if (center is null)
        {
            return null;
        }

        var radius = (start - center.Value).Length;
        var startAngle = Math.Atan2(start.Y - center.Value.Y, start.X - center.Value.X);
        var midSweep = SketchMath.NormalizeAngle(
            Math.Atan2(mid.Y - center.Value.Y, mid.X - center.Value.X) - startAngle);
        var endSweep = SketchMath.NormalizeAngle(
            Math.Atan2(end.Y - center.Value.Y, end.X - center.Value.X) - startAngle);

        // Both sweeps are measured counter-clockwise from start in the normalized range. If mid
        // comes before end, the counter-clockwise arc from start to end passes through mid and
        // keeps start as its first point.
        if (midSweep <= endSweep)
        {
            return new SketchArc(center.Value, radius, startAngle, endSweep);
        }

        // The middle point lies on the other side of the start angle:
        // sweep the long way round.
        var newStart = Math.Atan2(end.Y - center.Value.Y, end.X - center.Value.X);
        // Sweeping clockwise from start to end is the same as sweeping counter-clockwise from end
        // back to start, so the arc starts at end and covers the remaining 2π − endSweep. Start
        // and end swap roles, and the result still passes through mid.
        return new SketchArc(center.Value, radius, newStart, 2 * Math.PI - endSweep);
    }
}

/// <summary>Role of a sketch entity: cut, engraved (marking), or a construction aid that is never exported.</summary>
public enum SketchLayer
{
    Cut,
    Construction,
    Marking,
}
