/*
 * Evaluates a rational B-spline from control points, weights and a nondecreasing knot vector, and
 * turns it into a polyline. The constructor checks the inputs and supplies unit weights when
 * needed. Evaluate clamps the parameter, finds its knot span by binary search and blends weighted
 * coordinates. Flatten seeds evenly spaced parameters and then lets Subdivide halve each interval
 * while samples stray from the chord, with all points appended to one shared list in curve order.
 */
using PelmeTix.Geometry;

namespace PelmeTix.Dxf;

// Non-uniform rational B-spline evaluation (DXF SPLINE entities) with
// adaptive polyline flattening. Curve parameters are absolute knot values
// as in the DXF specification.
internal sealed class Nurbs
{
    private readonly Point2D[] _ctrl;
    private readonly double[] _weights;
    private readonly double[] _knots;
    private readonly int _degree;

    public Nurbs(
        IReadOnlyList<Point2D> controlPoints, IReadOnlyList<double> knots,
        IReadOnlyList<double> weights, int degree)
    {
        if (degree < 1)
            throw new ArgumentException(L.T("Stupeň splajnu musí být alespoň 1."));
        if (controlPoints.Count < degree + 1)
            throw new ArgumentException(L.T("Splajn stupně {0} potřebuje alespoň {1} řídicích bodů.", degree, degree + 1));
        // The count must equal control points plus degree plus one, e.g. 4 points of degree 3 need
        // 8 knots.
        if (knots.Count != controlPoints.Count + degree + 1)
            throw new ArgumentException(L.T("Počet uzlů ({0}) neodpovídá počtu řídicích bodů ({1}) a stupni ({2}).", knots.Count, controlPoints.Count, degree));
        for (int i = 1; i < knots.Count; i++)
            if (knots[i] < knots[i - 1])
                throw new ArgumentException(L.T("Uzlový vektor musí být neklesající."));
        _ctrl = controlPoints.ToArray();
        _knots = knots.ToArray();
        _degree = degree;
        // Weights are used only when their count matches the control points; otherwise every
        // weight is 1.0, which gives a non-rational B-spline.
        _weights = weights is { Count: > 0 } && weights.Count == controlPoints.Count
            ? weights.ToArray()
            : Enumerable.Repeat(1.0, controlPoints.Count).ToArray();
        // Written as a negation so that NaN weights are rejected as well as zero or negative ones.
        if (_weights.Any(w => !(w > 0)))
            throw new ArgumentException(L.T("Váhy splajnu musí být kladné."));
    }

    /// <summary>
    /// With degree 3, 4 control points and knots 0 0 0 0 1 1 1 1, Start is 0 and End is 1.
    /// </summary>
    public double Start => _knots[_degree];
    public double End => _knots[_ctrl.Length];

    public Point2D Evaluate(double t)
    {
        t = Math.Clamp(t, Start, End);
        int span = FindSpan(t);

        // Homogeneous de Boor recursion.
        var x = new double[_degree + 1];
        var y = new double[_degree + 1];
        var w = new double[_degree + 1];
        for (int i = 0; i <= _degree; i++)
        {
            // Only the degree + 1 control points ending at the span influence the point at t.
            int idx = span - _degree + i;
            double wi = _weights[idx];
            x[i] = _ctrl[idx].X * wi;
            y[i] = _ctrl[idx].Y * wi;
            w[i] = wi;
        }
        for (int k = 1; k <= _degree; k++)
        {
            for (int i = _degree; i >= k; i--)
            {
                int idx = span - _degree + i;
                double denom = _knots[idx + _degree - k + 1] - _knots[idx];
                // Repeated knots make the interval zero wide; a is forced to 0 instead of dividing
                // by zero.
                double a = denom == 0 ? 0 : (t - _knots[idx]) / denom;
                x[i] = (1 - a) * x[i - 1] + a * x[i];
                y[i] = (1 - a) * y[i - 1] + a * y[i];
                w[i] = (1 - a) * w[i - 1] + a * w[i];
            }
        }
        // Dividing by the blended weight projects the homogeneous result back to plane
        // coordinates.
        return new Point2D(x[_degree] / w[_degree], y[_degree] / w[_degree]);
    }

    // Adaptive subdivision of each knot span. Tolerance is the maximum
    // allowed deviation of sampled curve points from the chord — a
    // cheap, safe-over-flattening criterion for industrial data.
    public List<Point2D> Flatten(double tolerance)
    {
        var parameters = new List<double>();
        for (int s = _degree; s < _ctrl.Length; s++)
        {
            double a = _knots[s], b = _knots[s + 1];
            // Zero-width spans from repeated knots are skipped so they add no duplicate
            // parameters.
            if (b <= a)
                continue;
            const int minimum = 4;
            for (int j = 0; j < minimum; j++)
                parameters.Add(a + (b - a) * j / minimum);
        }
        parameters.Add(End);

        // Each Subdivide call appends only its end point, so result[^1] is always the previous
        // interval's end and no point is repeated.
        var result = new List<Point2D> { Evaluate(parameters[0]) };
        for (int i = 1; i < parameters.Count; i++)
        {
            Subdivide(
                parameters[i - 1], parameters[i],
                result[^1], Evaluate(parameters[i]),
                tolerance, 0, result);
        }
        return result;
    }

    private void Subdivide(
        double t0, double t1, Point2D p0, Point2D p1,
        double tol, int depth, List<Point2D> output)
    {
        double tm = 0.5 * (t0 + t1);
        Point2D pm = Evaluate(tm);
        // Sampling at the thirds as well as the midpoint catches S-shaped pieces whose midpoint
        // happens to sit on the chord.
        Point2D c1 = Evaluate(t0 + (t1 - t0) / 3.0);
        Point2D c2 = Evaluate(t0 + 2.0 * (t1 - t0) / 3.0);
        double deviation = Math.Max(
            DistanceToSegment(pm, p0, p1),
            Math.Max(DistanceToSegment(c1, p0, p1), DistanceToSegment(c2, p0, p1)));
        // The depth limit caps each seeded interval at 2^16 pieces.
        if (deviation > tol && depth < 16)
        {
            Subdivide(t0, tm, p0, pm, tol, depth + 1, output);
            Subdivide(tm, t1, pm, p1, tol, depth + 1, output);
        }
        else
        {
            output.Add(p1);
        }
    }

    private int FindSpan(double t)
    {
        int n = _ctrl.Length - 1;
        // At End the search condition t < knots[mid + 1] could never hold, so the last span is
        // returned directly.
        if (t >= _knots[n + 1])
            return n;
        int low = _degree, high = n + 1;
        int mid = (low + high) / 2;
        while (t < _knots[mid] || t >= _knots[mid + 1])
        {
            if (t < _knots[mid])
                high = mid;
            else
                low = mid;
            mid = (low + high) / 2;
        }
        return mid;
    }

    internal static double DistanceToSegment(Point2D p, Point2D a, Point2D b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double lengthSq = dx * dx + dy * dy;
        // u is the projection of p onto the segment, clamped to its ends; a zero-length segment
        // measures from a.
        double u = lengthSq == 0
            ? 0
            : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSq, 0, 1);
        double ex = a.X + u * dx - p.X, ey = a.Y + u * dy - p.Y;
        return Math.Sqrt(ex * ex + ey * ey);
    }
}
