namespace PelmeTix.Geometry;

/// <summary>
/// Circular arc from <see cref="StartAngle"/> to <see cref="StartAngle"/>+<see cref="SweepAngle"/>
/// around <see cref="Center"/>. A positive sweep is counter-clockwise. A sweep of up to one full turn in
/// either direction is allowed.
/// </summary>
public sealed record ArcSegment : CurveSegment
{
    public ArcSegment(Point2D center, double radius, double startAngle, double sweepAngle)
    {
        // The negated comparison also rejects NaN, which fails every ordered comparison.
        if (!(radius > 0) || !double.IsFinite(radius))
            throw new GeometryException(L.T("Poloměr oblouku musí být kladný (je {0}).", radius));
        // Zero sweep is rejected because it has no direction; the 1e-9 slack admits a full turn
        // computed with rounding error before it is clamped below.
        if (!double.IsFinite(startAngle) || !double.IsFinite(sweepAngle) || sweepAngle == 0
            || Math.Abs(sweepAngle) > Math.Tau + 1e-9)
            throw new GeometryException(L.T("Neplatný úhel oblouku (start {0}, průběh {1}).", startAngle, sweepAngle));
        Center = center;
        Radius = radius;
        StartAngle = startAngle;
        // A sweep a hair past a full turn is clamped to exactly one turn.
        SweepAngle = Math.Clamp(sweepAngle, -Math.Tau, Math.Tau);
    }

    public Point2D Center { get; }
    public double Radius { get; }
    public double StartAngle { get; }
    public double SweepAngle { get; }
    public double EndAngle => StartAngle + SweepAngle;
    public bool IsFullCircle => Math.Abs(Math.Abs(SweepAngle) - Math.Tau) < 1e-9;

    public override Point2D Start => PointAt(StartAngle);
    public override Point2D End => PointAt(EndAngle);
    public override double Length => Radius * Math.Abs(SweepAngle);

    public Point2D PointAt(double angle)
    {
        (double sin, double cos) = Math.SinCos(angle);
        return new Point2D(Center.X + Radius * cos, Center.Y + Radius * sin);
    }

    /// <summary>
    /// Swapping the ends and negating the sweep traces the same points backwards, so area
    /// contribution changes sign.
    /// </summary>
    public override CurveSegment Reversed() => new ArcSegment(Center, Radius, EndAngle, -SweepAngle);

    public override CurveSegment Transformed(in Similarity2D t)
    {
        Point2D center = t.Apply(Center);
        Point2D start = t.Apply(Start);
        // The start angle is recomputed from the transformed start point, so rotation and
        // mirroring are absorbed into it rather than added to the old angle.
        double startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
        // A mirroring transform reverses the direction of travel.
        double sweep = t.ReversesOrientation ? -SweepAngle : SweepAngle;
        return new ArcSegment(center, Radius * Math.Abs(t.Scale), startAngle, sweep);
    }

    /// <summary>Area contribution of the arc, `A = ½ r² Δθ + ½ r (cx (sinθ₂−sinθ₁) − cy (cosθ₂−cosθ₁))`.</summary>
    public override double AreaContribution
    {
        get
        {
            double a1 = StartAngle;
            double a2 = EndAngle;
            double r = Radius;
            // Summed with the other segments' contributions this gives the shoelace area; for a
            // full circle at the origin with r = 2 it is ½·4·2π = 4π.
            return 0.5 * (r * r * SweepAngle
                + r * (Center.X * (Math.Sin(a2) - Math.Sin(a1)) - Center.Y * (Math.Cos(a2) - Math.Cos(a1))));
        }
    }

    public override void AppendFlattened(List<Point2D> output, double tolerance, bool materialOnLeft)
    {
        // The approximation side is chosen from the sweep direction and material side so the
        // flattened polygon errs toward the material the caller asked for.
        ArcApproximation side = CurveFlattening.ConservativeSide(SweepAngle, materialOnLeft);
        var pts = CurveFlattening.Arc(Center, Radius, StartAngle, SweepAngle, tolerance, side);
        // Index 0 is skipped because the previous segment already emitted this arc's start point.
        for (int i = 1; i < pts.Count; i++) output.Add(pts[i]);
    }

    public override void ExtendBounds(ref double minX, ref double minY, ref double maxX, ref double maxY)
    {
        LineSegment.Extend(Start, ref minX, ref minY, ref maxX, ref maxY);
        LineSegment.Extend(End, ref minX, ref minY, ref maxX, ref maxY);
        // Besides the endpoints, an arc can only reach an extreme X or Y at 0, 90, 180 or 270
        // degrees, so only those axis angles that lie on the sweep are added.
        for (int k = 0; k < 4; k++)
        {
            double a = k * Math.PI / 2;
            if (ContainsAngle(a)) LineSegment.Extend(PointAt(a), ref minX, ref minY, ref maxX, ref maxY);
        }
    }

    /// <summary>True when the arc's sweep passes through this angle (directed, not ±).</summary>
    public bool ContainsAngle(double angle)
    {
        if (IsFullCircle) return true;
        double turn = Math.Tau;
        // For a clockwise sweep the offset is measured the other way, so rel is always a distance
        // along the travel direction.
        double rel = SweepAngle > 0 ? angle - StartAngle : StartAngle - angle;
        // C# % keeps the sign of the dividend, hence the correction for negative results on the
        // next line.
        rel %= turn;
        if (rel < 0) rel += turn;
        return rel <= Math.Abs(SweepAngle) + 1e-12;
    }

    /// <summary>Builds an arc (or a degenerate line) from a DXF/DWG bulge between two points.</summary>
    public static CurveSegment FromBulge(Point2D p1, Point2D p2, double bulge)
    {
        double chord = (p2 - p1).Length;
        if (bulge == 0 || chord < 1e-12 || !double.IsFinite(bulge))
            return new LineSegment(p1, p2);
        // Bulge is tan(sweep/4), so bulge 1 gives a sweep of π, a half circle whose radius is half
        // the chord.
        double sweep = 4 * Math.Atan(bulge);
        // Radius = chord / (2·|sin(sweep/2)|).
        double radius = chord / (2 * Math.Abs(Math.Sin(sweep / 2)));
        var mid = new Point2D((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
        // The centre lies on the chord's perpendicular bisector at r·cos(sweep/2); for sweeps
        // beyond a half turn the cosine goes negative and moves it to the other side.
        double offset = radius * Math.Cos(sweep / 2) * Math.Sign(sweep);
        var dir = new Point2D((p2.X - p1.X) / chord, (p2.Y - p1.Y) / chord);
        var left = new Point2D(-dir.Y, dir.X);
        var center = new Point2D(mid.X + left.X * offset, mid.Y + left.Y * offset);
        double start = Math.Atan2(p1.Y - center.Y, p1.X - center.X);
        return new ArcSegment(center, radius, start, sweep);
    }

    /// <summary>Inverse of <see cref="FromBulge"/>; used when exporting.</summary>
    public double Bulge => Math.Tan(SweepAngle / 4);

    public override string ToString() => L.TI("Arc(c={0}, r={1}, start={2}, sweep={3})",
        Center, Radius, StartAngle, SweepAngle);
}
