using System.Globalization;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

/// <summary>
/// A dimension annotation in the sketch.
///
/// <para>The kind fixes what is measured. <see cref="DimensionKind.Horizontal"/> /
/// <see cref="DimensionKind.Vertical"/> measure the X/Y distance between <see cref="P1"/> and
/// <see cref="P2"/>; <see cref="DimensionKind.Diameter"/> twice the distance from the centre
/// <see cref="P1"/>; <see cref="DimensionKind.Angle"/> the angle at the vertex <see cref="P1"/>
/// between its <see cref="P2"/> and <see cref="P3"/> rays; every other kind the straight-line distance.
/// A linear dimension's line is placed by <see cref="Location"/>; an angular dimension's arc is drawn
/// at the radius of <see cref="Location"/> from the vertex.</para>
///
/// <para><see cref="Ordinate"/> switches an X or Y dimension to ordinate measurement: its line is
/// drawn from <see cref="P2"/>.</para>
/// </summary>
public sealed record SketchDimension(
    DimensionKind Kind, Point2D P1, Point2D P2, Point2D Location) : SketchEntity
{
    /// <summary>
    /// Third measuring point of an <see cref="DimensionKind.Angle"/> dimension — the end of the second ray.
    /// </summary>
    public Point2D P3 { get; init; }

    /// <summary>
    /// The point <see cref="P1"/> was snapped to when it was picked, or <c>null</c> when it was
    /// typed or landed free.
    /// </summary>
    public SketchPointRef? Ref1 { get; init; }
    /// <summary><see cref="Ref1"/> for <see cref="P2"/>.</summary>
    public SketchPointRef? Ref2 { get; init; }

    /// <summary>The geometry the dimension was drawn on, if any.</summary>
    public Guid? Target { get; init; }
    /// <summary>Second target geometry, if any.</summary>
    public Guid? Target2 { get; init; }

    /// <summary>
    /// Driving (the default) holds the measured geometry to <see cref="Value"/>. A non-driving
    /// dimension only reports the size.
    /// </summary>
    public bool Driving { get; init; } = true;

    /// <summary>Optional name an expression may use to refer to this dimension's <see cref="Value"/>.</summary>
    public string? Name { get; init; }

    /// <summary>
    /// Expression that drives the dimension's value, or <c>null</c> for a plain typed number.
    /// </summary>
    public string? Formula { get; init; }

    /// <summary>
    /// Ordinate measurement. Only horizontal and vertical dimensions draw that way; ignored on every other kind.
    /// </summary>
    public bool Ordinate { get; init; }

    /// <summary>The measured value: a length, a diameter, or degrees.</summary>
    public double Value => Kind switch
    {
        DimensionKind.Horizontal => Math.Abs(P2.X - P1.X),
        DimensionKind.Vertical => Math.Abs(P2.Y - P1.Y),
        DimensionKind.Diameter => 2 * (P2 - P1).Length,
        DimensionKind.Angle => AngleDegrees(P2 - P1, P3 - P1),
        _ => (P2 - P1).Length,
    };

    /// <summary>Unsigned angle between two rays, 0–180°.</summary>
    private static double AngleDegrees(Point2D u, Point2D v)
    {
        // Cross and dot of the same pair; the absolute value makes the angle unsigned.
        return Math.Abs(Math.Atan2(u.X * v.Y - u.Y * v.X, u.X * v.X + u.Y * v.Y)) * 180 / Math.PI;
    }

    /// <summary>Text drawn with the dimension, e.g. "R12.5" or "Ø40".</summary>
    public string Label => (Kind switch
    {
        DimensionKind.Radius => "R",
        DimensionKind.Diameter => "Ø",
        _ => "",
    }) + Value.ToString("0.##", CultureInfo.InvariantCulture) + (Kind == DimensionKind.Angle ? "°" : "");

    /// <summary>
    /// The angle's arc: centre at the vertex <see cref="P1"/>, radius out to <see cref="Location"/>,
    /// and a counter-clockwise sweep from the start angle. The arc always spans the smaller angle
    /// between the two rays, starting from whichever ray makes the sweep at most 180°.
    /// </summary>
    public (Point2D Center, double Radius, double StartRad, double Reach) AngleArc
    {
        get
        {
            // Floored to a tiny positive radius so a Location on the vertex still gives a usable
            // arc.
            double reach = Math.Max((Location - P1).Length, 1e-9);
            double a1 = Math.Atan2(P2.Y - P1.Y, P2.X - P1.X);
            double a2 = Math.Atan2(P3.Y - P1.Y, P3.X - P1.X);
            // Normalised so the counter-clockwise sweep from the P2 ray to the P3 ray is compared
            // against a half turn.
            double sweep = SketchMath.NormalizeAngle(a2 - a1);
            // A sweep over 180° is replaced by starting at the P3 ray with the complement; e.g. a
            // sweep of 270° becomes 90° starting at a2.
            return sweep <= Math.PI
                ? (P1, reach, a1, sweep)
                : (P1, reach, a2, 2 * Math.PI - sweep);
        }
    }

    /// <summary>
    /// The dimension line to paint, derived from the two measured points and <see cref="Location"/>.
    /// A linear dimension's line is displaced from the points themselves by <see cref="Location"/>.
    /// The diameter's line runs from the point opposite <see cref="P2"/> through the centre to <see cref="P2"/>.
    /// </summary>
    public (Point2D A, Point2D B) DimensionLine
    {
        get
        {
            switch (Kind)
            {
                case DimensionKind.Horizontal:
                    // Ordinate runs from P2 to the location's height; otherwise both ends sit at that height.
                    return Ordinate
                        ? (P2, new Point2D(P2.X, Location.Y))
                        : (new Point2D(P1.X, Location.Y), new Point2D(P2.X, Location.Y));
                case DimensionKind.Vertical:
                    return Ordinate
                        ? (P2, new Point2D(Location.X, P2.Y))
                        : (new Point2D(Location.X, P1.Y), new Point2D(Location.X, P2.Y));
                case DimensionKind.Aligned:
                    Point2D d = P2 - P1;
                    double len = d.Length;
                    // Coincident points have no direction, so the unit normal cannot be formed;
                    // the line falls back to the points themselves.
                    if (len < 1e-12) return (P1, P2);
                    // Left-hand unit normal of P1→P2; the gap is signed, so Location on either
                    // side of the geometry works.
                    Point2D n = new(-d.Y / len, d.X / len);
                    // The gap is the perpendicular offset of Location from P1, so dragging the
                    // line away from the geometry widens it.
                    double gap = (Location.X - P1.X) * n.X + (Location.Y - P1.Y) * n.Y;
                    return (P1 + n * gap, P2 + n * gap);
                case DimensionKind.Diameter:
                    // From the point opposite P2 through the centre P1 to P2.
                    return (P1 * 2 - P2, P2);
                default: // Radius and every other kind
                    return (P1, P2);
            }
        }
    }

    public override double DistanceTo(Point2D p)
    {
        if (Kind == DimensionKind.Angle)
        {
            (Point2D c, double r, double a1, double sweep) = AngleArc;
            // Angle of the pick measured counter-clockwise from the arc start; beyond the sweep
            // the point is off the arc.
            double da = SketchMath.NormalizeAngle(Math.Atan2(p.Y - c.Y, p.X - c.X) - a1);
            // Only radial distance counts within the sweep; outside it the arc is not pickable and
            // only the label distance remains.
            double arc = da <= sweep
                ? Math.Abs((p - c).Length - r) : double.MaxValue;
            // Or the label at Location, so it can be picked as well.
            return Math.Min(arc, (p - Location).Length);
        }
        (Point2D A, Point2D B) = DimensionLine;
        // The label at Location is pickable too, even when it sits away from the line.
        return Math.Min(SketchMath.DistanceToSegment(p, A, B), (p - Location).Length);
    }

    /// <summary>
    /// P3 is moved as well even for non-angle kinds, so a later kind change keeps all points
    /// consistent.
    /// </summary>
    public override SketchEntity Moved(Point2D delta) => this with { P1 = P1 + delta, P2 = P2 + delta, P3 = P3 + delta, Location = Location + delta };

    public override void ExtendBounds(
        ref double minX, ref double minY, ref double maxX, ref double maxY)
    {
        // Only the arc's end points are added, so a sweep crossing an axis extreme can bulge past
        // these bounds.
        if (Kind == DimensionKind.Angle)
        {
            (Point2D c, double r, double a1, double sweep) = AngleArc;
            // The arc's two ends and the label position.
            Extend(SketchMath.Polar(c, r, a1), ref minX, ref minY, ref maxX, ref maxY);
            Extend(SketchMath.Polar(c, r, a1 + sweep), ref minX, ref minY, ref maxX, ref maxY);
            Extend(Location, ref minX, ref minY, ref maxX, ref maxY);
            return;
        }
        var (A, B) = DimensionLine;
        Extend(A, ref minX, ref minY, ref maxX, ref maxY);
        Extend(B, ref minX, ref minY, ref maxX, ref maxY);
        Extend(Location, ref minX, ref minY, ref maxX, ref maxY);
    }
}

/// <summary>What a <see cref="SketchDimension"/> measures.</summary>
public enum DimensionKind
{
    Horizontal,
    Vertical,
    Aligned,
    Radius,
    Diameter,
    Angle,
}
