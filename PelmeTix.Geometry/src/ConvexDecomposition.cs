using System.Diagnostics.CodeAnalysis;

namespace PelmeTix.Geometry;

/// <summary>
/// Ear-clip triangulation and greedy convex merge, together with the exact convex Minkowski sum.
/// A concave piece is triangulated, the triangles are merged back into few convex pieces, and a
/// convex + convex sum is computed in linear time (§8.2, §8.3).
/// <para>
/// The merge is greedy: pieces sharing an edge are fused wherever both junction vertices stay
/// convex, taking the smallest-index pending piece first so results do not depend on hash or
/// enumeration order. Every output presents the same input area (§22.5).
/// </para>
/// <para>
/// Triangulation is delegated to Clipper2's exact ear clipping. Everything below works on
/// whatever triangles it is handed.
/// </para>
/// </summary>
public static partial class ConvexDecomposition
{
    /// <summary>
    /// Decomposes a simple polygon with one outer ring and no holes into convex pieces. A convex
    /// polygon decomposes to itself; anything else is triangulated and merged greedily back into
    /// few pieces. Null where the triangulation fails or does not account for the whole area.
    /// For a shape with holes, partition its material first and decompose each piece.
    /// </summary>
    public static IReadOnlyList<Polygon> Decompose(Polygon polygon)
    {
        return Decompose(polygon, reference: !IncrementalMerge);
    }

    /// <summary>
    /// With <paramref name="reference"/> set, the merge rescans from the first piece after each
    /// fusion — the reference model the incremental merge is checked against.
    /// </summary>
    internal static IReadOnlyList<Polygon> Decompose(Polygon polygon, bool reference)
    {
        ArgumentNullException.ThrowIfNull(polygon);
        // The convexity test, the area check and the ear merge all assume counter-clockwise order.
        Polygon ccw = polygon.WithCounterClockwiseOrientation();
        if (IsConvex(ccw.Points))
        {
            return [ccw];
        }

        Clipper2Lib.Paths64 subject = [];
        subject.Add(ClipperAdapter.ToPath64(ccw));
        // Clipper2 reports failure through its result code; an empty solution is treated as a
        // failure too.
        if (Clipper2Lib.Clipper.Triangulate(subject, out Clipper2Lib.Paths64 solution, true) != Clipper2Lib.TriangulateResult.success || solution.Count == 0)
        {
            return null;
        }

        List<List<Point2L>> pieces = new List<List<Point2L>>(solution.Count);
        foreach (Clipper2Lib.Path64 tri in solution)
        {
            if (tri.Count < 3)
            {
                continue;
            }

            // Degenerate triangles are dropped; clockwise ones are turned counter-clockwise.
            List<Point2L> triPoints = tri.Select(p => new Point2L(p.X, p.Y)).ToList();
            // Cross is zero for collinear points, so a triangle with no area is dropped before it
            // can join a merge.
            Int128 d0 = Point2L.Cross(triPoints[0], triPoints[1], triPoints[2]);
            if (d0 == 0)
            {
                continue;
            }

            if (d0 < 0)
            {
                triPoints.Reverse();
            }

            pieces.Add(triPoints);
        }

        if (pieces.Count == 0)
        {
            return null;
        }

        // Cross-check the cut against exact arithmetic end to end, not against a library area.
        Int128 total = 0;
        foreach (List<Point2L> piece in pieces)
        {
            total += DoubleArea(piece);
        }

        // If the triangles do not add up to exactly twice the polygon's area, the decomposition is
        // rejected instead of being returned with part of the area missing.
        if (total != ccw.SignedArea2)
        {
            return null;
        }

        if (reference)
        {
            MergeConvex(pieces);
        }
        else
        {
            MergeConvexIncremental(pieces);
        }

        List<Polygon> result = new List<Polygon>(pieces.Count);
        foreach (List<Point2L> piece in pieces)
        {
            Polygon created = Polygon.TryCreate(piece);
            // Pieces that reduced to nothing or ended up clockwise are left out of the result.
            if (created != null && created.SignedArea2 > 0)
            {
                result.Add(created);
            }
        }

        return result;
    }

    /// <summary>
    /// True where no vertex turns right walking CCW: every vertex turns left or stays straight.
    /// </summary>
    public static bool IsConvex(ReadOnlySpan<Point2L> ccwPoints)
    {
        int n = ccwPoints.Length;
        for (int i = 0; i < n; i++)
        {
            // Collinear vertices give a cross of zero and are accepted, so a convex ring with
            // straight-through vertices still counts as convex. A ring of fewer than three points
            // has no right turn and also passes.
            if (Point2L.Cross(ccwPoints[i], ccwPoints[(i + 1) % n], ccwPoints[(i + 2) % n]) < 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Exact Minkowski sum of two convex polygons, in linear time over the edges. Both operands
    /// should be counter-clockwise; the result is the CCW convex polygon of sums.
    /// </summary>
    public static Polygon MinkowskiSumConvex(Polygon a, Polygon b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // The linear merge needs both operands to be counter-clockwise with positive area;
        // anything else takes the quadratic path.
        if (a.SignedArea2 > 0 && b.SignedArea2 > 0)
        {
            Polygon merged = MergeEdges(a.Points, b.Points);
            if (merged != null)
            {
                return merged;
            }
        }

        // Fallback: all pairwise sums, then hull.
        Point2L[] sums = new Point2L[a.Count * b.Count];
        int k = 0;
        foreach (Point2L pa in a.Points)
        {
            foreach (Point2L pb in b.Points)
            {
                sums[k++] = pa + pb;
            }
        }

        return ConvexHull.Compute(sums);
    }

    /// <summary>Index of the lowest vertex (smallest Y, then smallest X).</summary>
    private static int Lowest(ReadOnlySpan<Point2L> p)
    {
        int best = 0;
        for (int i = 1; i < p.Length; i++)
        {
            if (p[i].Y < p[best].Y || (p[i].Y == p[best].Y && p[i].X < p[best].X))
            {
                best = i;
            }
        }

        return best;
    }

    // With A's edges sorted by direction, the direction-sorted edges of aⱼ⊕B are just A's sorted
    // edges translated by bⱼ, so the sum is a direction-sorted merge of A's k and B's m edges.
    [SuppressMessage("Minor Code Smell", "S109:Magic numbers should not be used", Justification = "The direction comparison tie cases. The parameter is a contract: order of the two edges to be compared, named by the cross product sign it produces.")]
    private static Polygon MergeEdges(ReadOnlySpan<Point2L> a, ReadOnlySpan<Point2L> b)
    {
        int n = a.Length;
        int m = b.Length;
        if (n < 3 || m < 3)
        {
            return null;
        }

        // Rotate each operand to start at its lowest vertex so edge direction is angle-ordered.
        int ia0 = Lowest(a);
        int ib0 = Lowest(b);

        Point2L[] result = new Point2L[n + m];
        int k = 0;
        int i = 0;
        int j = 0;
        while (i < n || j < m)
        {
            Point2L pa = a[(ia0 + i) % n];
            Point2L pb = b[(ib0 + j) % m];
            // Every step emits the current pair sum, so the output has at most n + m vertices.
            result[k++] = pa + pb;

            // Once one walk is exhausted it stops advancing and only the other one moves on.
            if (i == n)
            {
                j++;
            }
            else if (j == m)
            {
                i++;
            }
            else
            {
                Point2L ea = a[(ia0 + i + 1) % n];
                Point2L eb = b[(ib0 + j + 1) % m];
                Int128 ax = ea.X - pa.X;
                Int128 ay = ea.Y - pa.Y;
                Int128 bx = eb.X - pb.X;
                Int128 by = eb.Y - pb.Y;
                // The sign of the cross product orders the two edges by direction: a positive
                // value means A's edge turns first, so it advances. Parallel edges advance
                // together and add only one vertex.
                Int128 cross = (ax * by) - (ay * bx);
                if (cross > 0)
                {
                    i++;
                }
                else if (cross < 0)
                {
                    j++;
                }
                else
                {
                    i++;
                    j++;
                }
            }
        }

        // Collinear sums from parallel edges may remain; TryCreate decides what is accepted.
        return Polygon.TryCreate(new ArraySegment<Point2L>(result, 0, k));
    }

    [SuppressMessage("Minor Code Smell", "S109:Magic numbers should not be used", Justification = "A prefix join takes a + 1 and b + 2 vertices, and the pieces need at least 3 total; the offsets are the construction, not incidental values.")]
    private static void MergeConvex(List<List<Point2L>> pieces)
    {
        bool merged = true;
        while (merged)
        {
            merged = false;
            Dictionary<(Point2L, Point2L), (int Piece, int Edge)> edges = new Dictionary<(Point2L, Point2L), (int Piece, int Edge)>();
            for (int p = 0; p < pieces.Count; p++)
            {
                List<Point2L> pts = pieces[p];
                for (int k = 0; k < pts.Count; k++)
                {
                    // The key is a directed edge, so the neighbour across it is found under the
                    // reversed pair. When an edge repeats, the later piece overwrites the earlier
                    // one.
                    edges[(pts[k], pts[(k + 1) % pts.Count])] = (p, k);
                }
            }

            bool[] dead = new bool[pieces.Count];
            for (int p = 0; p < pieces.Count; p++)
            {
                if (dead[p])
                {
                    continue;
                }

                List<Point2L> pts = pieces[p];
                for (int k = 0; k < pts.Count; k++)
                {
                    Point2L from = pts[k];
                    Point2L to = pts[(k + 1) % pts.Count];
                    // An edge counts as shared only if the reverse edge belongs to a different
                    // piece that is still alive.
                    if (!edges.TryGetValue((to, from), out (int Piece, int Edge) other) || other.Piece == p || dead[other.Piece])
                    {
                        continue;
                    }

                    // A merge is valid only where the union stays convex; a failing join yields
                    // a concave polygon, which the convexity test then rejects.
                    List<Point2L> united = Join(pts, k, pieces[other.Piece], other.Edge);
                    if (united != null && IsConvex(united.ToArray()))
                    {
                        pieces[p] = united;
                        dead[other.Piece] = true;
                        merged = true;
                        // After one fusion the edge table is stale, so the scan restarts from
                        // scratch. This makes the merge quadratic or worse, and that is why it
                        // serves as the reference.
                        break;
                    }
                }

                if (merged)
                {
                    break;
                }
            }

            if (merged)
            {
                // Pieces are removed from the back, so earlier indices stay valid while the list
                // shrinks.
                for (int p = pieces.Count - 1; p >= 0; p--)
                {
                    if (dead[p])
                    {
                        pieces.RemoveAt(p);
                    }
                }
            }
        }
    }

    // Incremental merge: only a merged piece's neighbours can gain a mergeable edge, so only
    // they are rechecked instead of rescanning from the first piece. The smallest-index pending
    // piece is taken first and fused with its first neighbour across a shared edge where both
    // junction vertices stay convex.
    private static void MergeConvexIncremental(List<List<Point2L>> pieces)
    {
        int n = pieces.Count;
        bool[] alive = new bool[n];
        Array.Fill(alive, true);
        // Directed edge to owning piece and edge index; the neighbour across an edge is found
        // under the reversed key.
        Dictionary<(Point2L, Point2L), (int Piece, int Edge)> edges = new Dictionary<(Point2L, Point2L), (int Piece, int Edge)>(n * 3);
        void AddEdges(int p)
        {
            List<Point2L> pts = pieces[p];
            for (int k = 0; k < pts.Count; k++)
            {
                edges[(pts[k], pts[(k + 1) % pts.Count])] = (p, k);
            }
        }

        void RemoveEdges(int p)
        {
            List<Point2L> pts = pieces[p];
            for (int k = 0; k < pts.Count; k++)
            {
                // Only this piece's own entry may go; a neighbour's edge stays.
                (Point2L, Point2L) key = (pts[k], pts[(k + 1) % pts.Count]);
                if (edges.TryGetValue(key, out (int Piece, int Edge) owner) && owner.Piece == p)
                {
                    edges.Remove(key);
                }
            }
        }

        for (int p = 0; p < n; p++)
        {
            AddEdges(p);
        }

        SortedSet<int> dirty = new SortedSet<int>(Enumerable.Range(0, n));
        while (dirty.Count > 0)
        {
            // Smallest-index pending piece first, so the order is deterministic.
            int p = dirty.Min;
            dirty.Remove(p);
            List<Point2L> pts = pieces[p];
            for (int k = 0; k < pts.Count; k++)
            {
                Point2L from = pts[k];
                Point2L to = pts[(k + 1) % pts.Count];
                if (!edges.TryGetValue((to, from), out (int Piece, int Edge) other) || other.Piece == p)
                {
                    continue;
                }

                int o = other.Piece;
                List<Point2L> opts = pieces[o];
                int io = other.Edge;
                // Both junction vertices must not turn right after the join. A left turn or a
                // straight run passes, and that matches what IsConvex accepts.
                if (Point2L.Cross(pts[(k - 1 + pts.Count) % pts.Count], from, opts[(io + 2) % opts.Count]) < 0
                    || Point2L.Cross(opts[(io - 1 + opts.Count) % opts.Count], to, pts[(k + 2) % pts.Count]) < 0)
                {
                    continue;
                }

                List<Point2L> united = Join(pts, k, opts, io);
                if (united is null)
                {
                    continue;
                }

                RemoveEdges(p);
                RemoveEdges(o);
                alive[o] = false;
                // A piece that has been absorbed must never be taken from the pending set again.
                dirty.Remove(o);
                pieces[p] = united;
                AddEdges(p);
                // The merged piece goes back into the pending set because its new edges may allow
                // further fusions.
                dirty.Add(p);
                for (int m = 0; m < united.Count; m++)
                {
                    // The neighbours of the merged piece may now have a mergeable edge; recheck them.
                    if (edges.TryGetValue((united[(m + 1) % united.Count], united[m]), out (int Piece, int Edge) winner) && winner.Piece != p)
                    {
                        dirty.Add(winner.Piece);
                    }
                }

                // Once a piece is replaced, its indices are stale, so the scan stops and the piece
                // is picked up again later from the pending set.
                break;
            }
        }

        // The surviving pieces are compacted in order, which keeps the index order of the output
        // deterministic.
        int write = 0;
        for (int read = 0; read < n; read++)
        {
            if (alive[read])
            {
                pieces[write++] = pieces[read];
            }
        }

        pieces.RemoveRange(write, n - write);
    }

    // The edges pts[ia]→pts[ia+1] and other[ib]→other[ib+1] are removed; the remaining vertices
    // are emitted in order around both rings, giving a single CCW ring through the join.
    private static List<Point2L> Join(List<Point2L> a, int ia, List<Point2L> b, int ib)
    {
        List<Point2L> united = new List<Point2L>(a.Count + b.Count - 2);
        // The walk goes from a[ia+1] all the way around to a[ia], and then on to b's vertices
        // after the shared pair. For example, two triangles give 3 + 1 = 4 vertices.
        for (int k = 1; k <= a.Count; k++)
        {
            united.Add(a[(ia + k) % a.Count]);
        }

        for (int k = 2; k < b.Count; k++)
        {
            united.Add(b[(ib + k) % b.Count]);
        }

        return united.Count < 3 ? null : united;
    }

    // Twice the signed area by the shoelace formula: positive for a CCW piece.
    private static Int128 DoubleArea(List<Point2L> pts)
    {
        Int128 sum = 0;
        for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
        {
            // Products are taken in Int128, so coordinates at the full range of long cannot
            // overflow.
            sum += ((Int128)pts[j].X * pts[i].Y) - ((Int128)pts[i].X * pts[j].Y);
        }

        return sum;
    }

    /// <summary>Global switch for the incremental merge; <c>SN_CONVEXINC=0</c> restores the
    /// restart rule for A/B measurement.</summary>
    internal static readonly bool IncrementalMerge = Environment.GetEnvironmentVariable("SN_CONVEXINC") != "0";
}
