using PelmeTix.Geometry;

namespace PelmeTix.Dxf;

/// <summary>
/// Chains loose segments of a drawing into contours: drops zero-length and doubled segments,
/// joins ends within <c>chainTolerance</c>, bridges gaps up to <c>closeTolerance</c> with a line and
/// repairs corners whose lines over- or undershoot by up to <c>overshootTolerance</c>. A tolerance
/// of 0 switches gap closing or corner repair off.
/// </summary>
public sealed class ContourChainer(double chainTolerance, double closeTolerance, double duplicateTolerance, double overshootTolerance)
{
    /// <summary>The chains, and what was mended on the way.</summary>
    public sealed record Result(
        List<Contour> Closed,
        List<Contour> Open,
        int DuplicatesRemoved,
        int GapsClosed,
        double MaxClosedGap,
        int BranchPoints,
        int CornersRepaired);

    /// <summary>
    /// True when a closed contour encloses more than a sliver: its area exceeds
    /// <paramref name="tolerance"/> × its length, so a chain folded back on itself is not a part.
    /// </summary>
    public static bool SignificantArea(Contour contour, double tolerance) =>
        Math.Abs(contour.SignedArea) > Math.Max(tolerance, 1e-9) * contour.Length;

    public Result Chain(IEnumerable<CurveSegment> segments)
    {
        var closed = new List<Contour>();
        var pieces = new List<CurveSegment>();
        int duplicates = 0;
        double dup = Math.Max(duplicateTolerance, 1e-9);
        var seen = new Dictionary<(long, long), List<CurveSegment>>();
        foreach (var s in segments)
        {
            if (s.Length <= duplicateTolerance) { duplicates++; continue; }
            // A segment drawn twice (either direction) is kept once; found by its midpoint.
            var mid = Mid(s);
            bool twin = false;
            foreach (var key in Cells(mid, dup))
                if (seen.TryGetValue(key, out var list) && list.Any(o => (Mid(o) - mid).Length <= dup
                        && ((o.Start - s.Start).Length <= dup && (o.End - s.End).Length <= dup
                            || (o.Start - s.End).Length <= dup && (o.End - s.Start).Length <= dup)))
                { twin = true; break; }
            if (twin) { duplicates++; continue; }
            var cell = Cell(mid, dup);
            if (!seen.TryGetValue(cell, out var bucket)) seen[cell] = bucket = [];
            bucket.Add(s);
            if (s is ArcSegment { IsFullCircle: true }) closed.Add(new Contour([s], true));
            else pieces.Add(s);
        }

        var (chains, branches) = Join(pieces, Math.Max(chainTolerance, 1e-9));
        int gaps = 0, corners = 0;
        double maxGap = 0;
        var open = new List<List<CurveSegment>>();
        foreach (var (chain, isClosed) in chains)
            if (isClosed) closed.Add(new Contour(chain, true));
            else open.Add(chain);

        if (overshootTolerance > 0 && open.Count > 0)
        {
            corners = RepairCorners(open);
            if (corners > 0)
            {
                var (again, _) = Join([.. open.SelectMany(c => c)], Math.Max(chainTolerance, 1e-9));
                open.Clear();
                foreach (var (chain, isClosed) in again)
                    if (isClosed) closed.Add(new Contour(chain, true));
                    else open.Add(chain);
            }
        }

        if (closeTolerance > 0)
        {
            // Bridge the nearest free ends of different chains, then close the chains whose own
            // ends are near enough and that enclose a real area.
            if (open.Count > 1)
            {
                (open, int bridged, double widest) = Bridge(open, closeTolerance);
                gaps += bridged;
                maxGap = Math.Max(maxGap, widest);
            }
            for (int i = open.Count - 1; i >= 0; i--)
            {
                var c = open[i];
                double gap = (c[^1].End - c[0].Start).Length;
                if (c.Count < 2 || gap > closeTolerance) continue;
                var loop = new Contour(gap > 0 ? [.. c, new LineSegment(c[^1].End, c[0].Start)] : c, true);
                if (!SignificantArea(loop, closeTolerance)) continue;
                closed.Add(loop);
                open.RemoveAt(i);
                gaps++;
                maxGap = Math.Max(maxGap, gap);
            }
        }

        return new Result(closed, [.. open.Select(c => new Contour(c, false))], duplicates, gaps, maxGap, branches, corners);
    }

    /// <summary>Follows the segments end to end; a chain that returns to its first point is closed.</summary>
    private static (List<(List<CurveSegment> Chain, bool Closed)> Chains, int Branches) Join(List<CurveSegment> pieces, double tol)
    {
        // Ends closer than tol share a node; a node is the first end that landed there.
        var nodes = new List<(Point2D At, List<(int Segment, bool AtEnd)> Ends)>();
        var grid = new Dictionary<(long, long), List<int>>();
        var nodeOf = new int[pieces.Count, 2];
        for (int i = 0; i < pieces.Count; i++)
            for (int e = 0; e < 2; e++)
            {
                var p = e == 0 ? pieces[i].Start : pieces[i].End;
                int node = -1;
                foreach (var key in Cells(p, tol))
                    if (grid.TryGetValue(key, out var list))
                        foreach (int n in list)
                            if ((nodes[n].At - p).Length <= tol && (node < 0 || (nodes[n].At - p).Length < (nodes[node].At - p).Length))
                                node = n;
                if (node < 0)
                {
                    node = nodes.Count;
                    nodes.Add((p, []));
                    var cell = Cell(p, tol);
                    if (!grid.TryGetValue(cell, out var list)) grid[cell] = list = [];
                    list.Add(node);
                }
                nodes[node].Ends.Add((i, e == 1));
                nodeOf[i, e] = node;
            }

        var used = new bool[pieces.Count];
        // Leaves the node along the unused segment turning least from the incoming direction.
        (int Segment, bool Forward)? Next(int node, Point2D direction)
        {
            (int, bool)? best = null;
            double bestTurn = double.MaxValue;
            foreach (var (s, atEnd) in nodes[node].Ends)
            {
                if (used[s]) continue;
                var seg = atEnd ? pieces[s].Reversed() : pieces[s];
                double turn = Math.Abs(Angle(direction, StartDirection(seg)));
                if (turn < bestTurn) { bestTurn = turn; best = (s, !atEnd); }
            }
            return best;
        }

        var chains = new List<(List<CurveSegment>, bool)>();
        for (int first = 0; first < pieces.Count; first++)
        {
            if (used[first]) continue;
            used[first] = true;
            var chain = new LinkedList<CurveSegment>([pieces[first]]);
            int startNode = nodeOf[first, 0], endNode = nodeOf[first, 1];
            bool isClosed = startNode == endNode;
            while (!isClosed && Next(endNode, EndDirection(chain.Last!.Value)) is var (s, forward))
            {
                used[s] = true;
                chain.AddLast(forward ? pieces[s] : pieces[s].Reversed());
                endNode = nodeOf[s, forward ? 1 : 0];
                isClosed = endNode == startNode;
            }
            while (!isClosed && Next(startNode, Negate(StartDirection(chain.First!.Value))) is var (s, forward))
            {
                // Walking backwards: the segment leaving the start is appended reversed in front.
                used[s] = true;
                chain.AddFirst(forward ? pieces[s].Reversed() : pieces[s]);
                startNode = nodeOf[s, forward ? 1 : 0];
                isClosed = endNode == startNode;
            }
            chains.Add(([.. chain], isClosed));
        }
        return (chains, nodes.Count(n => n.Ends.Count > 2));
    }

    /// <summary>
    /// Moves pairs of free line ends to the crossing of their lines when it lies within the
    /// overshoot tolerance of both (an undershoot is extended, an overshoot trimmed).
    /// </summary>
    private int RepairCorners(List<List<CurveSegment>> open)
    {
        var ends = new List<(int Chain, bool AtEnd)>();
        for (int i = 0; i < open.Count; i++) { ends.Add((i, false)); ends.Add((i, true)); }
        var candidates = new List<(double Cost, int A, int B, Point2D At)>();
        var tips = ends.Select(e => e.AtEnd ? open[e.Chain][^1].End : open[e.Chain][0].Start).ToList();
        foreach (var (a, b, _) in NearPairs(tips, 2 * overshootTolerance))
        {
            if (ends[a].Chain == ends[b].Chain && open[ends[a].Chain].Count < 2) continue;
            if (FreeLine(open, ends[a]) is not var (pa, da) || FreeLine(open, ends[b]) is not var (pb, db)) continue;
            double cross = da.X * db.Y - da.Y * db.X;
            if (Math.Abs(cross) < 1e-9) continue;
            // Tip + t·direction: t > 0 extends the line past its tip, t < 0 trims it back.
            var w = pb - pa;
            double ta = (w.X * db.Y - w.Y * db.X) / cross, tb = (w.X * da.Y - w.Y * da.X) / cross;
            if (Math.Abs(ta) > overshootTolerance || Math.Abs(tb) > overshootTolerance) continue;
            if (-ta >= LineLength(open, ends[a]) || -tb >= LineLength(open, ends[b])) continue;
            candidates.Add((Math.Max(Math.Abs(ta), Math.Abs(tb)), a, b, pa + da * ta));
        }
        var done = new HashSet<int>();
        int repaired = 0;
        foreach (var (_, a, b, at) in candidates.OrderBy(c => c.Cost))
        {
            if (done.Contains(a) || done.Contains(b)) continue;
            done.Add(a); done.Add(b);
            MoveTip(open, ends[a], at);
            MoveTip(open, ends[b], at);
            repaired++;
        }
        return repaired;
    }

    /// <summary>The tip of a free end on a line and the unit direction pointing out of the chain.</summary>
    private static (Point2D Tip, Point2D Out)? FreeLine(List<List<CurveSegment>> open, (int Chain, bool AtEnd) end)
    {
        var seg = end.AtEnd ? open[end.Chain][^1] : open[end.Chain][0];
        if (seg is not LineSegment line) return null;
        var (tip, from) = end.AtEnd ? (line.To, line.From) : (line.From, line.To);
        var d = tip - from;
        return (tip, d * (1 / d.Length));
    }

    private static double LineLength(List<List<CurveSegment>> open, (int Chain, bool AtEnd) end) =>
        (end.AtEnd ? open[end.Chain][^1] : open[end.Chain][0]).Length;

    private static void MoveTip(List<List<CurveSegment>> open, (int Chain, bool AtEnd) end, Point2D at)
    {
        var chain = open[end.Chain];
        if (end.AtEnd) chain[^1] = new LineSegment(chain[^1].Start, at);
        else chain[0] = new LineSegment(at, chain[0].End);
    }

    /// <summary>
    /// Joins open chains at their nearest free ends (closest pairs first, each end once) with a
    /// line across the gap; end <c>2·chain</c> is a chain's start, <c>2·chain + 1</c> its end.
    /// </summary>
    private static (List<List<CurveSegment>> Chains, int Bridged, double Widest) Bridge(List<List<CurveSegment>> open, double tol)
    {
        int n = open.Count;
        Point2D At(int e) => e % 2 == 1 ? open[e / 2][^1].End : open[e / 2][0].Start;
        var link = Enumerable.Repeat(-1, 2 * n).ToArray();
        var root = Enumerable.Range(0, n).ToArray();
        int Find(int c) { while (root[c] != c) c = root[c] = root[root[c]]; return c; }
        int bridged = 0;
        double widest = 0;
        foreach (var (e, f, gap) in NearPairs([.. Enumerable.Range(0, 2 * n).Select(At)], tol).OrderBy(p => p.Distance))
        {
            // A pair on one chain (or joined group) would close it: left to the closing step.
            if (link[e] >= 0 || link[f] >= 0 || Find(e / 2) == Find(f / 2)) continue;
            root[Find(e / 2)] = Find(f / 2);
            link[e] = f;
            link[f] = e;
            bridged++;
            widest = Math.Max(widest, gap);
        }

        var result = new List<List<CurveSegment>>();
        var done = new bool[n];
        for (int c = 0; c < n; c++)
        {
            if (done[c]) continue;
            // Run to one end of the joined group, then collect it from there.
            int e = 2 * c;
            while (link[e] >= 0) e = link[e] ^ 1;
            var chain = new List<CurveSegment>();
            while (true)
            {
                done[e / 2] = true;
                var part = e % 2 == 0 ? open[e / 2] : Reverse(open[e / 2]);
                if (chain.Count > 0 && (part[0].Start - chain[^1].End).Length > 0)
                    chain.Add(new LineSegment(chain[^1].End, part[0].Start));
                chain.AddRange(part);
                if (link[e ^ 1] < 0) break;
                e = link[e ^ 1];
            }
            result.Add(chain);
        }
        return (result, bridged, widest);
    }

    /// <summary>Pairs (i &lt; j) of the points at most <paramref name="maxDistance"/> apart.</summary>
    private static List<(int I, int J, double Distance)> NearPairs(IReadOnlyList<Point2D> points, double maxDistance)
    {
        double size = Math.Max(maxDistance, 1e-9);
        var grid = new Dictionary<(long, long), List<int>>();
        var pairs = new List<(int, int, double)>();
        for (int i = 0; i < points.Count; i++)
        {
            foreach (var key in Cells(points[i], size))
                if (grid.TryGetValue(key, out var list))
                    foreach (int j in list)
                        if ((points[i] - points[j]).Length is var d && d <= maxDistance)
                            pairs.Add((j, i, d));
            var cell = Cell(points[i], size);
            if (!grid.TryGetValue(cell, out var own)) grid[cell] = own = [];
            own.Add(i);
        }
        return pairs;
    }

    private static List<CurveSegment> Reverse(List<CurveSegment> chain) =>
        [.. Enumerable.Reverse(chain).Select(s => s.Reversed())];

    private static Point2D Mid(CurveSegment s) => s is ArcSegment a
        ? a.PointAt(a.StartAngle + a.SweepAngle / 2)
        : new Point2D((s.Start.X + s.End.X) / 2, (s.Start.Y + s.End.Y) / 2);

    private static Point2D StartDirection(CurveSegment s) => s is ArcSegment a
        ? new Point2D(-Math.Sin(a.StartAngle), Math.Cos(a.StartAngle)) * Math.Sign(a.SweepAngle)
        : s.End - s.Start;

    private static Point2D EndDirection(CurveSegment s) => s is ArcSegment a
        ? new Point2D(-Math.Sin(a.EndAngle), Math.Cos(a.EndAngle)) * Math.Sign(a.SweepAngle)
        : s.End - s.Start;

    private static Point2D Negate(Point2D p) => new(-p.X, -p.Y);

    private static double Angle(Point2D a, Point2D b) => Math.Atan2(a.X * b.Y - a.Y * b.X, a.X * b.X + a.Y * b.Y);

    private static (long, long) Cell(Point2D p, double size) => ((long)Math.Floor(p.X / size), (long)Math.Floor(p.Y / size));

    private static IEnumerable<(long, long)> Cells(Point2D p, double size)
    {
        var (x, y) = Cell(p, size);
        for (long dx = -1; dx <= 1; dx++)
            for (long dy = -1; dy <= 1; dy++)
                yield return (x + dx, y + dy);
    }
}
