namespace PelmeTix.Geometry;

/// <summary>
/// Minkowski sum boundary of two polygons with exact integer geometry: A ⊕ B = { a + b | a ∈ A, b ∈ B }.
///
/// A is convex, B simple — concave is allowed. The walk follows B's edges; each B vertex carries an
/// attached A vertex. At a left turn of B the attached vertex advances over the A edges that lie angularly
/// between the incoming and outgoing B edge, at a right turn it steps back, so the produced points trace
/// the convolution cycle of the two boundaries.
///
/// Returns null when either polygon is degenerate or not counter-clockwise, when B repeats a vertex, or
/// when the walk does not return to the A vertex it started from. Each inner step is bounded by A's vertex
/// count.
/// </summary>
public static class MinkowskiConvolution
{
    public static Point2L[]? Cycle(Polygon convex, Polygon simple)
    {
        ArgumentNullException.ThrowIfNull(convex);
        ArgumentNullException.ThrowIfNull(simple);

        var a = convex.Points;
        var b = simple.Points;
        int n = a.Length;
        int m = b.Length;
        // Both inputs must be counter-clockwise (positive doubled area), which the angular walk
        // depends on.
        if (n < 3 || m < 3 || convex.SignedArea2 <= 0 || simple.SignedArea2 <= 0)
            return null;

        // A repeated vertex in B would make the walk revisit a corner.
        var distinct = new HashSet<Point2L>(m);
        foreach (var v in b)
            if (!distinct.Add(v)) return null;

        // Attach B's first vertex to the A vertex whose outgoing edge comes first counter-clockwise from
        // B's first edge; edges in the same direction as that edge are skipped.
        Point2L first = b[1] - b[0];
        int start = -1;
        for (int k = 0; k < n; k++)
        {
            Point2L e = Edge(a, k, n);
            if (IsZero(first, e)) continue;
            // The chosen A edge is the one that follows the first B edge most closely
            // counter-clockwise.
            if (start < 0 || CompareRel(first, e, Edge(a, start, n)) < 0) start = k;
        }
        if (start < 0) return null;

        var sum = new List<Point2L>(m + 2 * n) { b[0] + a[start] };
        int fwd = start;

        for (int i = 0; i < m; i++)
        {
            Point2L q = b[i + 1 < m ? i + 1 : 0];
            Point2L eb = b[i + 1 < m ? i + 1 : 0] - b[i];
            Point2L nxt = b[i + 2 < m ? i + 2 : (i + 2) % m] - q;

            sum.Add(q + a[fwd]);
            // The cross product decides the turn and the dot product separates a straight run from
            // a reversal; Int128 keeps both exact for 64-bit coordinates.
            var crm = (System.Int128)eb.X * nxt.Y - (System.Int128)eb.Y * nxt.X;
            var dot = (System.Int128)eb.X * nxt.X + (System.Int128)eb.Y * nxt.Y;
            // A reversal (collinear, opposite direction) is handled like a left turn, sweeping A
            // edges through half a turn.
            if (crm > 0 || (crm == 0 && dot < 0))
            {
                // A left turn: advance over the A edges that lie angularly between eb and the next B edge.
                for (int guard = 0; guard < n && CompareRel(eb, Edge(a, fwd, n), nxt) <= 0; guard++)
                {
                    fwd = (fwd + 1) % n;
                    sum.Add(q + a[fwd]);
                }
            }
            else if (crm < 0)
            {
                // A right turn: step the attached vertex back over A edges until one comes after eb
                // relative to the next B edge, or runs in the next B edge's direction.
                for (int guard = 0; guard < n; guard++)
                {
                    var back = Edge(a, fwd - 1, n);
                    if (IsZero(nxt, back) || CompareRel(nxt, back, eb) > 0) break;
                    fwd = (fwd - 1 + n) % n;
                    sum.Add(q + a[fwd]);
                }
            }
        }

        // The walk must end on the A vertex it started from.
        if (fwd != start) return null;

        // The last point added repeats the first, because the walk returns to B's first vertex
        // with A's start vertex.
        sum.RemoveAt(sum.Count - 1);
        return sum.ToArray();
    }

    private static Point2L Edge(ReadOnlySpan<Point2L> c, int k, int n)
    {
        // Double modulo maps negative indices such as -1 to n - 1.
        k = (k % n + n) % n;
        return c[(k + 1) % n] - c[k];
    }

    private static bool IsZero(Point2L basis, Point2L v) =>
        (System.Int128)basis.X * v.Y - (System.Int128)basis.Y * v.X == 0
        && (System.Int128)basis.X * v.X + (System.Int128)basis.Y * v.Y > 0;

    /// <summary>
    /// Angular order of <paramref name="a"/> and <paramref name="b"/> relative to <paramref name="basis"/>:
    /// negative when `a` comes first counter-clockwise, positive when `b` does, and 0 for the same direction.
    /// Directions are first split by the half-plane of the basis, then ordered by their cross product.
    /// </summary>
    private static int CompareRel(Point2L basis, Point2L a, Point2L b)
    {
        int ha = Half(basis, a);
        int hb = Half(basis, b);
        // Directions in the half-plane counter-clockwise of basis (including basis itself) sort
        // before those in the other half.
        if (ha != hb)
            return ha.CompareTo(hb);
        var cross = (System.Int128)a.X * b.Y - (System.Int128)a.Y * b.X;
        if (cross > 0) return -1;
        if (cross < 0) return 1;
        return 0;
    }

    private static int Half(Point2L basis, Point2L v)
    {
        var cross = (System.Int128)basis.X * v.Y - (System.Int128)basis.Y * v.X;
        if (cross > 0) return 0;
        if (cross < 0) return 1;
        // A direction collinear with basis counts in the first half when it points along basis and
        // in the second when it points against it.
        return ((System.Int128)basis.X * v.X + (System.Int128)basis.Y * v.Y) > 0 ? 0 : 1;
    }

}
