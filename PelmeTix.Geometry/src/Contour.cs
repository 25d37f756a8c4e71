namespace PelmeTix.Geometry;

/// <summary>
/// A closed or open sequence of connected segments: one loop of a part outline in its authored precision.
/// </summary>
public sealed class Contour
{
    private readonly CurveSegment[] _segments;

    public int Layer { get; init; } = -1;

    public Contour(IEnumerable<CurveSegment> segments, bool isClosed)
    {
        ArgumentNullException.ThrowIfNull(segments);
        // Segments are copied so later changes to the caller's sequence cannot alter this contour.
        _segments = segments.ToArray();
        if (_segments.Length == 0)
            throw new GeometryException(L.T("Obrys musí obsahovat alespoň jeden úsek."));
        IsClosed = isClosed;
    }

    public IReadOnlyList<CurveSegment> Segments => _segments;

    /// <summary>True when the contour is a closed loop.</summary>
    public bool IsClosed { get; }

    public bool Fill { get; init; }

    public Point2D Start => _segments[0].Start;
    public Point2D End => _segments[^1].End;

    /// <summary>Total length of all segments.</summary>
    public double Length => _segments.Sum(s => s.Length);

    /// <summary>Shoelace area of the loop in mm². Positive = counter-clockwise.</summary>
    public double SignedArea
    {
        get
        {
            double a = 0;
            foreach (var s in _segments) a += s.AreaContribution;
            // An open loop marked closed gets the implicit closing chord's shoelace term, so the
            // area includes that edge.
            if (IsClosed && End != Start) a += 0.5 * (End.X * Start.Y - Start.X * End.Y);
            return a;
        }
    }

    public bool IsCounterClockwise => SignedArea > 0;

    public (double MinX, double MinY, double MaxX, double MaxY) Bounds
    {
        get
        {
            // Every segment extends the sentinels with its endpoints, so the result is finite
            // whenever there is at least one segment.
            double minX = double.MaxValue, minY = double.MaxValue,
                   maxX = double.MinValue, maxY = double.MinValue;
            foreach (var s in _segments) s.ExtendBounds(ref minX, ref minY, ref maxX, ref maxY);
            return (minX, minY, maxX, maxY);
        }
    }

    public Contour Reversed()
    {
        var segs = _segments.Reverse().Select(s => s.Reversed());
        return new Contour(segs, IsClosed) { Layer = Layer, Fill = Fill };
    }

    public Contour Transformed(in Similarity2D t)
    {
        // An in parameter cannot be captured by the lambda below, so it is copied to a local
        // first.
        Similarity2D tt = t;
        return new Contour(_segments.Select(s => s.Transformed(tt)), IsClosed)
        { Layer = Layer, Fill = Fill };
    }

    public Contour WithLayer(int layer) => layer == Layer ? this
        : new Contour(_segments, IsClosed) { Layer = layer, Fill = Fill };

    public Contour WithFill(bool fill) => fill == Fill ? this
        : new Contour(_segments, IsClosed) { Layer = Layer, Fill = fill };

    /// <summary>
    /// Samples the contour into a point list within ±<paramref name="tolerance"/>. Callers that
    /// need a polygon use <see cref="ToPolygon"/>.
    /// </summary>
    /// <param name="materialOnLeft">Which side the material is on along the travel direction: left for an exterior
    /// loop, right for a hole.</param>
    public List<Point2D> Flatten(double tolerance, bool materialOnLeft = true)
    {
        // Each segment appends everything except its own start, so the first start is seeded here
        // once.
        var points = new List<Point2D>(_segments.Length * 2) { _segments[0].Start };
        foreach (var s in _segments) s.AppendFlattened(points, tolerance, materialOnLeft);
        // A closed loop returns to its first point; the duplicate closing vertex is dropped so the
        // polygon has no zero-length edge.
        if (IsClosed && points.Count > 1 && (points[^1] - points[0]).Length < 1e-9)
            points.RemoveAt(points.Count - 1);
        return points;
    }

    /// <summary>Counter-clockwise outer polygon or clockwise hole polygon at the given tolerance.</summary>
    public Polygon? ToPolygon(double toleranceMm, bool isOuter)
    {
        // The material is on the left when the loop's winding matches its role: a
        // counter-clockwise outer or a clockwise hole.
        bool materialOnLeft = IsCounterClockwise == isOuter;
        var pts = Flatten(toleranceMm, materialOnLeft);
        // Flattened points are in millimetres and are converted to internal units here; TryCreate
        // may return null for a degenerate polygon.
        return Polygon.TryCreate(pts.Select(p => Point2D.FromMillimeters(p.X, p.Y)));
    }

    public static Contour Circle(Point2D center, double radius) =>
        new([new ArcSegment(center, radius, 0, Math.Tau)], true);

    public static Contour Rectangle(double x, double y, double width, double height)
    {
        var a = new Point2D(x, y);
        var b = new Point2D(x + width, y);
        var c = new Point2D(x + width, y + height);
        var d = new Point2D(x, y + height);
        return new Contour([new LineSegment(a, b), new LineSegment(b, c), new LineSegment(c, d), new LineSegment(d, a)], true);
    }

    /// <summary>
    /// The segment within this loop closest to <paramref name="q"/>, with the exact distance.
    /// O(segments).
    /// </summary>
    public (int Segment, double T, Point2D Point, double Distance) Nearest(Point2D q)
    {
        int bestIndex = 0;
        double bestT = 0;
        Point2D best = Start;
        double bestD = double.MaxValue;
        for (int i = 0; i < _segments.Length; i++)
        {
            double t;
            Point2D p;
            if (_segments[i] is ArcSegment arc)
            {
                double a = Math.Atan2(q.Y - arc.Center.Y, q.X - arc.Center.X);
                t = (a - arc.StartAngle) / arc.SweepAngle;
                // Wrap the parameter into one full turn; outside the arc, snap to the nearer end.
                double turns = Math.PI * 2 / Math.Abs(arc.SweepAngle);
                t -= Math.Floor(t / turns) * turns;
                // Past t = 1 the query is outside the arc, and it snaps to whichever end is nearer
                // in parameter measured around the circle.
                t = t <= 1 ? t : t - 1 < turns - t ? 1.0 : 0.0;
                p = arc.PointAt(arc.StartAngle + arc.SweepAngle * t);
            }
            else
            {
                Point2D a = _segments[i].Start, b = _segments[i].End;
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len2 = dx * dx + dy * dy;
                // A zero-length segment projects every query onto its start.
                t = len2 == 0 ? 0 : Math.Clamp(((q.X - a.X) * dx + (q.Y - a.Y) * dy) / len2, 0, 1);
                p = new Point2D(a.X + dx * t, a.Y + dy * t);
            }
            double d = Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y));
            if (d < bestD) (bestIndex, bestT, best, bestD) = (i, t, p, d);
        }
        return (bestIndex, bestT, best, bestD);
    }

    /// <summary>
    /// The loop position `t` along segment `segment`, `0 = start` and `1 = end`, matching the projection
    /// <see cref="Nearest"/> returns. Linear interpolation of the two endpoints would miss an arc's bulge,
    /// so an arc is evaluated at its angle.
    /// </summary>
    public Point2D PointAt(int segment, double t)
    {
        // An out-of-range index is clamped to the first or last segment rather than throwing.
        CurveSegment s = _segments[Math.Clamp(segment, 0, _segments.Length - 1)];
        if (s is ArcSegment arc) return arc.PointAt(arc.StartAngle + arc.SweepAngle * t);
        return new Point2D(
            s.Start.X + (s.End.X - s.Start.X) * t,
            s.Start.Y + (s.End.Y - s.Start.Y) * t);
    }

    /// <summary>
    /// A polygon outline from its vertices, closed.
    /// </summary>
    public static Contour FromPoints(IEnumerable<Point2D> points)
    {
        var pts = points.ToList();
        if (pts.Count < 3) throw new GeometryException(L.T("Obrys z bodů potřebuje alespoň 3 body."));
        var segs = new List<CurveSegment>();
        // The modulo wraps the last edge back to the first point, closing the loop.
        for (int i = 0; i < pts.Count; i++) segs.Add(new LineSegment(pts[i], pts[(i + 1) % pts.Count]));
        return new Contour(segs, true);
    }
}
