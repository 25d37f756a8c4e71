namespace PelmeTix.Geometry;

public sealed class Polygon
{
    private readonly Point2L[] _points;
    private readonly System.Int128 _signedArea2;
    private readonly Box2L _bounds;

    public Polygon(IEnumerable<Point2L> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        _points = Normalize(points);
        // The count is taken after duplicates are removed, so [a,b,a] counts as 2 vertices and is
        // rejected.
        if (_points.Length < 3)
            throw new GeometryException(Localization.L.T("Polygon musí mít alespoň 3 různé vrcholy (má {0}).", _points.Length));
        foreach (var p in _points)
            if (!GeoUnits.IsInRange(p.X) || !GeoUnits.IsInRange(p.Y))
                throw new GeometryException(Localization.L.T("Vrchol {0} je mimo povolený rozsah souřadnic.", p));
        _signedArea2 = ComputeSignedArea2(_points);
        _bounds = Box2L.FromPoints(_points);
    }

    /// <summary>
    /// Trusts the caller to pass points already normalized and range-checked, with an area and
    /// bounds that match them; nothing is recomputed here.
    /// </summary>
    private Polygon(Point2L[] normalizedPoints, System.Int128 signedArea2, Box2L bounds)
    {
        _points = normalizedPoints;
        _signedArea2 = signedArea2;
        _bounds = bounds;
    }

    /// <summary>Created a polygon from the input.</summary>
    public static Polygon? TryCreate(IEnumerable<Point2L> points) =>
        TryCreateNormalized(Normalize(points));

    /// <summary>Creates a polygon taking ownership of an array the caller guarantees is not mutated
    /// afterwards (e.g. one freshly built by this library's own helpers); skips the defensive copy.</summary>
    internal static Polygon? TryCreateOwned(Point2L[] points) =>
        TryCreateNormalized(NormalizeArray(points, owned: true));

    private static Polygon? TryCreateNormalized(Point2L[] normalized)
    {
        // Same checks as the public constructor, but a failure returns null instead of throwing.
        if (normalized.Length < 3) return null;
        foreach (var p in normalized)
            if (!GeoUnits.IsInRange(p.X) || !GeoUnits.IsInRange(p.Y)) return null;
        return new Polygon(normalized, ComputeSignedArea2(normalized), Box2L.FromPoints(normalized));
    }

    public static Polygon Rectangle(long x, long y, long width, long height)
    {
        if (width <= 0 || height <= 0)
            throw new GeometryException(Localization.L.T("Obdélník musí mít kladnou šířku i výšku."));
        return new Polygon(new[]
        {
            new Point2L(x, y),
            new Point2L(x + width, y),
            new Point2L(x + width, y + height),
            new Point2L(x, y + height)
        });
    }

    /// <summary>Count.</summary>
    public int Count => _points.Length;

    public Point2L this[int index] => _points[index];

    /// <summary>Points.</summary>
    public ReadOnlySpan<Point2L> Points => _points;

    /// <summary>Signed area2.</summary>
    public System.Int128 SignedArea2 => _signedArea2;

    /// <summary>Signed area.</summary>
    public double SignedArea => (double)_signedArea2 / 2.0;

    /// <summary>Area.</summary>
    public double Area => Math.Abs(SignedArea);

    /// <summary>Is counter clockwise.</summary>
    public bool IsCounterClockwise => _signedArea2 > 0;

    /// <summary>Bounds.</summary>
    public Box2L Bounds => _bounds;

    /// <summary>Perimeter.</summary>
    public double Perimeter
    {
        get
        {
            double sum = 0;
            // j trails i, so the first step is the closing edge from the last vertex back to the
            // first.
            for (int i = 0, j = _points.Length - 1; i < _points.Length; j = i++)
                sum += Point2L.Distance(_points[j], _points[i]);
            return sum;
        }
    }

    /// <summary>Centroid.</summary>
    public Point2D Centroid
    {
        get
        {
            // With zero area the centroid formula would divide by zero, so the vertex average is
            // used instead.
            if (_signedArea2 == 0)
            {
                // degenerate (zero area): average of the vertices
                double sx = 0, sy = 0;
                foreach (var p in _points) { sx += p.X; sy += p.Y; }
                return new Point2D(sx / _points.Length, sy / _points.Length);
            }
            // Translate the working frame to a vertex and accumulate in double: integral
            // coordinates can be hundreds of millions of micrometres, so the naive cross products
            // (each on the order of MaxCoordinate²) would overflow a 64-bit intermediate even though
            // the final quotient is well within range.
            Point2L o = _points[0];
            double cxfac = 0, cyfac = 0, area2 = 0;
            for (int i = 0, j = _points.Length - 1; i < _points.Length; j = i++)
            {
                double jx = (double)_points[j].X - o.X, jy = (double)_points[j].Y - o.Y;
                double px = (double)_points[i].X - o.X, py = (double)_points[i].Y - o.Y;
                double cross = jx * py - px * jy;
                area2 += cross;
                cxfac += (jx + px) * cross;
                cyfac += (jy + py) * cross;
            }
            // Weighted centroid, shifted back by o. For a 2×2 square at the origin: area2 = 8 and
            // cxfac = 24, so x = 24/24 = 1.
            return new Point2D(o.X + cxfac / (3 * area2), o.Y + cyfac / (3 * area2));
        }
    }

    /// <summary>Reversed.</summary>
    public Polygon Reversed()
    {
        var rev = (Point2L[])_points.Clone();
        Array.Reverse(rev);
        // Reversing the vertex order flips the sign of the area. The set of vertices is unchanged,
        // so the bounds are too.
        return new Polygon(rev, -_signedArea2, _bounds);
    }

    /// <summary>Returns the polygon with counter-clockwise orientation.</summary>
    public Polygon WithCounterClockwiseOrientation() =>
        _signedArea2 < 0 ? Reversed() : this;

    /// <summary>Returns the polygon with clockwise orientation.</summary>
    public Polygon WithClockwiseOrientation() =>
        _signedArea2 > 0 ? Reversed() : this;

    public Polygon Translated(long dx, long dy)
    {
        if (dx == 0 && dy == 0) return this;

        var pts = new Point2L[_points.Length];
        for (int i = 0; i < pts.Length; i++)
            pts[i] = new Point2L(_points[i].X + dx, _points[i].Y + dy);

        var newBounds = new Box2L(
            _bounds.MinX + dx, _bounds.MinY + dy,
            _bounds.MaxX + dx, _bounds.MaxY + dy);
        // If the moved bounds leave the allowed range, the public constructor rejects the polygon
        // with a GeometryException rather than returning it.
        if (!GeoUnits.IsInRange(newBounds.MinX) || !GeoUnits.IsInRange(newBounds.MinY) ||
            !GeoUnits.IsInRange(newBounds.MaxX) || !GeoUnits.IsInRange(newBounds.MaxY))
            return new Polygon(pts); // goes through full validation/normalization

        // A translation changes neither the area nor the orientation, so the cached area is
        // reused.
        return new Polygon(pts, _signedArea2, newBounds);
    }

    /// <summary>Negated.</summary>
    public Polygon Negated()
    {
        var pts = new Point2L[_points.Length];
        for (int i = 0; i < pts.Length; i++) pts[i] = -_points[i];
        // Negating both coordinates is a 180° rotation, so the signed area keeps its sign. Min and
        // max swap because negation reverses their order.
        return new Polygon(pts, _signedArea2, new Box2L(-_bounds.MaxX, -_bounds.MaxY, -_bounds.MinX, -_bounds.MinY));
    }

    public Polygon Transformed(in Transform2D transform)
    {
        var pts = new Point2L[_points.Length];
        for (int i = 0; i < pts.Length; i++) pts[i] = transform.Apply(_points[i]);
        // The transformed points go through full validation, because a transform may create
        // duplicates or values out of range.
        return new Polygon(pts);
    }

    /// <summary>Remove vertices that are collinear with their neighbours (and exact duplicates introduced
    /// by the normalisation). Returns <c>null</c> if the polygon degenerates below 3 vertices.</summary>
    public Polygon? WithoutCollinearVertices()
    {
        var pts = new List<Point2L>(_points);
        bool changed = true;
        // Repeat the pass, because removing one vertex can make its neighbours collinear.
        while (changed && pts.Count >= 3)
        {
            changed = false;
            for (int i = 0; i < pts.Count && pts.Count >= 3; i++)
            {
                var prev = pts[(i - 1 + pts.Count) % pts.Count];
                var next = pts[(i + 1) % pts.Count];
                if (Point2L.Cross(prev, pts[i], next) == 0)
                {
                    pts.RemoveAt(i);
                    changed = true;
                    // Step back so the vertex that moved into slot i is tested against its new
                    // neighbours.
                    i--;
                }
            }
        }
        // TryCreate applies the range and count checks again and returns null below 3 vertices.
        return TryCreate(pts);
    }

    // ------------------------------------------------------------------
    // Point location
    // ------------------------------------------------------------------

    public PointLocation Locate(Point2L p)
    {
        // Boundary points lie inside the bounds, so this quick rejection never hides an OnBoundary
        // result.
        if (!_bounds.Contains(p)) return PointLocation.Outside;

        int windingNumber = 0; // non-zero winding; boundary handled separately
        int n = _points.Length;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            var a = _points[j];
            var b = _points[i];
            // The boundary is tested before any crossing is counted, so points on an edge are
            // never reported as Inside or Outside.
            if (SegmentMath.IsPointOnSegment(p, a, b)) return PointLocation.OnBoundary;

            // Standard winding-number crossing test, exact in integer arithmetic.
            if (a.Y <= p.Y)
            {
                // An upward edge counts only when p is strictly to its left. Together with the
                // half-open Y test, this keeps a vertex on the ray from being counted twice.
                if (b.Y > p.Y && Point2L.Cross(a, b, p) > 0) windingNumber++;
            }
            else
            {
                if (b.Y <= p.Y && Point2L.Cross(a, b, p) < 0) windingNumber--;
            }
        }
        return windingNumber != 0 ? PointLocation.Inside : PointLocation.Outside;
    }

    /// <summary>
    /// The index wraps, so the last edge joins the final vertex to the first one.
    /// </summary>
    public (Point2L A, Point2L B) Edge(int index) =>
        (_points[index], _points[(index + 1) % _points.Length]);

    /// <summary>To string.</summary>
    public override string ToString() =>
        Localization.L.T("Polygon[{0} vrcholů, plocha {1:F3} mm²]", _points.Length, GeoUnits.AreaToSquareMillimeters(Area));

    private static Point2L[] Normalize(IEnumerable<Point2L> points)
    {
        // Fast path for arrays: check for exact adjacent duplicates (no alloc) and only fall back
        // to the allocating normalization when actual dedup/closure removal is needed.
        if (points is Point2L[] arr) return NormalizeArray(arr, owned: false);

        return NormalizeList(points);
    }

    private static Point2L[] NormalizeArray(Point2L[] points, bool owned)
    {
        int n = points.Length;
        // A closing point that repeats the first one, or any repeated neighbour, sends the array
        // through the list path. Otherwise the array is used as is.
        bool needsWork = n >= 2 && points[0] == points[n - 1];
        for (int i = 1; !needsWork && i < n; i++)
            if (points[i] == points[i - 1]) needsWork = true;

        // Passing the array as an IEnumerable drops the `owned` flag. The list path always builds
        // a new array, so the caller's array is never kept.
        if (needsWork) return NormalizeList(points);
        // points is already normalized -- reuse it directly when safe to do so; copying
        // is only needed for arbitrary caller-supplied, possibly-mutated input.
        return owned ? points : (Point2L[])points.Clone();
    }

    private static Point2L[] NormalizeList(IEnumerable<Point2L> points)
    {
        var tmp = new List<Point2L>(points is ICollection<Point2L> col ? col.Count : 8);

        // Remove exact adjacent duplicates and duplicated closing point.
        foreach (var p in points)
        {
            // Only neighbouring repeats are dropped, so [a,b,a,c] keeps both a's. The trailing
            // loop then strips closing copies of the first point but always leaves at least one
            // point.
            if (tmp.Count == 0 || tmp[^1] != p) tmp.Add(p);
        }
        while (tmp.Count > 1 && tmp[0] == tmp[^1]) tmp.RemoveAt(tmp.Count - 1);

        return tmp.ToArray();
    }

    // Shoelace formula (exact, integer): sum(x_i * y_{i+1} - x_{i+1} * y_i) / 2
    private static System.Int128 ComputeSignedArea2(Point2L[] pts)
    {
        Int128 sum = 0;
        for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
            sum += (Int128)pts[j].X * pts[i].Y - (Int128)pts[i].X * pts[j].Y;
        return sum;
    }
}
