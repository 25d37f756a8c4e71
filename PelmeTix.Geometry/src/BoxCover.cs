using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Clipper2Lib;

namespace PelmeTix.Geometry;

/// <summary>
/// Exact test whether a set of rings, or a set of translated placed shapes, covers
/// every unit of an integer box, using winding-number evaluation and recursive
/// subdivision of the box.
/// </summary>
internal static partial class BoxCover
{
    /// <summary>Recursion depth cap.</summary>
    private const int MaxDepth = 14;

    /// <summary>
    /// Coordinate bound (2^29) that keeps the int64 cross products of the sign tests exact.
    /// Rings or boxes beyond it are answered "not covered".
    /// </summary>
    private const long MaxCoordinate = 1L << 29;

    // Each thread owns one workspace that is reset and grown in place, so repeated
    // tests allocate nothing once the arrays are large enough.
    [ThreadStatic]
    private static Work? _work;

    /// <summary>True when <paramref name="rings"/> cover every unit of <paramref name="box"/>.</summary>
    public static bool Covers(Paths64 rings, Box2L box)
    {
        // The ring table is sized up front for rings.Count entries, so AddRing below never needs
        // to grow it in this overload.
        if (rings.Count == 0 || !Begin(box, rings.Count, out var w))
            return false;

        for (int r = 0; r < rings.Count; r++)
        {
            var ring = rings[r];
            int n = ring.Count;
            // Rings with fewer than three points enclose nothing and add no edges.
            if (n < 3)
                continue;

            long minX = long.MaxValue, minY = long.MaxValue, maxX = long.MinValue, maxY = long.MinValue;
            for (int i = 0; i < n; i++)
            {
                var p = ring[i];
                if (p.X < minX)
                    minX = p.X;
                if (p.X > maxX)
                    maxX = p.X;
                if (p.Y < minY)
                    minY = p.Y;
                if (p.Y > maxY)
                    maxY = p.Y;
            }
            // Rings whose bounds miss the box are skipped before the coordinate check, so far-away
            // large rings do not force a "not covered" answer.
            if (maxX < box.MinX || minX > box.MaxX || maxY < box.MinY || minY > box.MaxY)
                continue;

            // Only rings that reach the box must stay within ±2^29, which keeps every cross
            // product in Touches and Crossing inside int64.
            if (-minX > MaxCoordinate || maxX > MaxCoordinate || -minY > MaxCoordinate || maxY > MaxCoordinate)
                return false;

            // Any orientation is accepted; the ring's sign comes from its area. An f64 sum
            // with a clear margin decides directly, a near-degenerate one falls back to the
            // exact Int128 sum, and a zero-area ring answers "not covered".
            double area = 0;
            long x0 = ring[0].X, y0 = ring[0].Y;
            for (int i = 1; i + 1 < n; i++)
            {
                var a = ring[i];
                var b = ring[i + 1];
                area += (double)(a.X - x0) * (b.Y - y0) - (double)(b.X - x0) * (a.Y - y0);
            }
            int sign;
            // The 1e9 margin is far larger than the rounding error of the f64 sum, so its sign is
            // reliable; smaller sums are recomputed exactly.
            if (Math.Abs(area) > 1e9)
            {
                sign = area > 0 ? 1 : -1;
            }
            else
            {
                Int128 exact = default;
                for (int i = 0; i < n; i++)
                {
                    var a = ring[i];
                    var b = ring[i + 1 == n ? 0 : i + 1];
                    exact += (Int128)a.X * b.Y - (Int128)b.X * a.Y;
                }
                // A zero-area ring has no usable orientation, so the whole test answers false
                // instead of guessing a sign.
                if (exact == 0)
                    return false;
                sign = exact > 0 ? 1 : -1;
            }

            int ringIdx = AddRing(w, n, sign, minY, maxY);
            int e = w.RingStart[ringIdx];
            for (int i = 0; i < n; i++)
            {
                var a = ring[i];
                var b = ring[i + 1 == n ? 0 : i + 1];
                w.Ax[e] = a.X; w.Ay[e] = a.Y; w.Bx[e] = b.X; w.By[e] = b.Y; w.EdgeRing[e] = ringIdx;
                e++;
            }
        }
        return Finish(w, box);
    }

    /// <summary>
    /// Direct form of the shape path: every part (outer +1, holes -1) of the
    /// indexed shapes is translated on the fly, so the caller never materializes a
    /// cover ring set, and rings whose bounding box misses the window are dropped at
    /// this single per-part bounds check. Returns whether the shapes cover the box.
    /// </summary>
    public static bool Covers(IReadOnlyList<PlacedShape> clip, List<int> indices, Box2L box)
    {
        // The initial guess is four rings per shape; Add grows the table when a shape has more
        // holes than that.
        if (indices.Count == 0 || !Begin(box, 4 * indices.Count, out var w))
            return false;
        foreach (int i in indices)
        {
            var (shape, dx, dy) = clip[i];
            // The outer counts +1 and holes count -1 regardless of point order, so callers must
            // supply outers and holes in the right lists.
            if (!Add(shape.Outer, 1, dx, dy))
                return false;
            foreach (var hole in shape.Holes)
                if (!Add(hole, -1, dx, dy))
                    return false;
        }
        return Finish(w, box);

        bool Add(Polygon poly, int sign, long dx, long dy)
        {
            var bounds = poly.Bounds;
            long minX = bounds.MinX + dx;
            long maxX = bounds.MaxX + dx;
            long minY = bounds.MinY + dy;
            long maxY = bounds.MaxY + dy;
            // Returning true means the part was skipped, not that it failed; only the bound check
            // below aborts the test.
            if (maxX < box.MinX || minX > box.MaxX || maxY < box.MinY || minY > box.MaxY)
                return true;
            if (-minX > MaxCoordinate || maxX > MaxCoordinate || -minY > MaxCoordinate || maxY > MaxCoordinate)
                return false;
            var p = poly.Points;
            int n = p.Length;
            if (n < 3)
                return true;

            // This overload cannot know the hole count in advance, so the ring tables are grown
            // here before AddRing writes to them.
            if (w.RingsIn >= w.RingStart.Length)
                Grow(w, w.RingsIn + 1);
            int ring = AddRing(w, n, sign, minY, maxY);
            int e = w.RingStart[ring];
            var ax = w.Ax; var ay = w.Ay; var bx = w.Bx; var by = w.By; var er = w.EdgeRing;
            for (int i = 0; i < n; i++)
            {
                var a = p[i];
                var b = p[i + 1 == n ? 0 : i + 1];
                ax[e] = a.X + dx; ay[e] = a.Y + dy; bx[e] = b.X + dx; by[e] = b.Y + dy; er[e] = ring;
                e++;
            }
            return true;
        }
    }

    /// <summary>Resets the thread workspace and sizes its ring tables for <paramref name="ringCapacity"/> rings spanning <paramref name="box"/>.</summary>
    private static bool Begin(Box2L box, int ringCapacity, out Work w)
    {
        w = _work ??= new Work();
        // The box is checked against the same ±2^29 bound as the rings, because its corners also
        // enter the cross products.
        if (box.IsEmpty ||
            Math.Abs(box.MinX) > MaxCoordinate || Math.Abs(box.MaxX) > MaxCoordinate ||
            Math.Abs(box.MinY) > MaxCoordinate || Math.Abs(box.MaxY) > MaxCoordinate)
            return false;                                        // box exceeds the coordinate bound

        if (w.RingStart.Length < ringCapacity)
            Grow(w, ringCapacity);
        // All counters are reset but the arrays are kept, so leftover data past these counts is
        // never read.
        w.BinsUsed = 0;
        w.ItemsUsed = 0;
        w.EdgesUsed = 0;
        w.RingsIn = 0;
        w.Vertices = 0;
        return true;
    }

    private static void Grow(Work w, int rings)
    {
        // Capacity at least doubles, so repeated single-ring growth stays amortized linear.
        int cap = Math.Max(rings, w.RingStart.Length * 2);
        Array.Resize(ref w.RingStart, cap);
        Array.Resize(ref w.RingCount, cap);
        Array.Resize(ref w.RingSign, cap);
        Array.Resize(ref w.RingMark, cap);
        Array.Resize(ref w.BinFirst, cap);
        Array.Resize(ref w.BinCount, cap);
        Array.Resize(ref w.RingMinY, cap);
        Array.Resize(ref w.BinSize, cap);
        // The per-quadrant stamp arrays are indexed by ring id and must stay as long as the ring
        // tables.
        for (int c = 0; c < w.Marks.Length; c++)
            Array.Resize(ref w.Marks[c], cap);
        Array.Resize(ref w.RingQueries, cap);
    }

    /// <summary>Appends one ring region and returns its id; the caller fills its edges.</summary>
    private static int AddRing(Work w, int n, int sign, long y0, long y1)
    {
        int edgeBase = w.EdgesUsed;
        if (edgeBase + n > w.Ax.Length)
        {
            int cap = Math.Max(edgeBase + n, w.Ax.Length * 2);
            Array.Resize(ref w.Ax, cap);
            Array.Resize(ref w.Ay, cap);
            Array.Resize(ref w.Bx, cap);
            Array.Resize(ref w.By, cap);
            Array.Resize(ref w.EdgeRing, cap);
        }
        int ring = w.RingsIn++;
        w.RingStart[ring] = edgeBase;
        w.RingCount[ring] = n;
        w.RingSign[ring] = sign;
        w.RingQueries[ring] = 0;
        // -1 marks the ring as having no bin index yet; WindingAt builds the index lazily.
        w.BinFirst[ring] = -1;
        w.RingMinY[ring] = y0;
        // BinSize is the inclusive y span, for example y0 = 10 and y1 = 19 gives 10, so every y in
        // range maps to a bin below the bin count.
        w.BinSize[ring] = y1 - y0 + 1;
        w.EdgesUsed = edgeBase + n;
        w.Vertices += n;
        return ring;
    }

    /// <summary>Runs the containment recursion over the prepared workspace.</summary>
    private static bool Finish(Work w, Box2L box)
    {
        int rings = w.RingsIn;
        int edges = w.EdgesUsed;
        if (rings == 0)
            return false;

        // edge-test budget for the recursion, proportional to the input size
        w.Budget = 24L * w.Vertices + 4096;

        // root setup: edges touching the box are the recursion candidates and their
        // rings are marked; every unmarked ring has a constant winding over the whole
        // box, so it is evaluated once at the box corner.
        var rootEdges = w.Edges[0];
        var rootRings = w.Rings[0];
        rootEdges.Clear();
        rootRings.Clear();
        // A fresh stamp makes earlier marks stale without clearing the mark array.
        int s = ++w.Stamp;
        var rm0 = w.Marks[0];
        for (int e = 0; e < edges; e++)
        {
            if (Touches(w.Ax[e], w.Ay[e], w.Bx[e], w.By[e], box))
            {
                rootEdges.Add(e);
                int r = w.EdgeRing[e];
                if (rm0[r] != s)
                {
                    rm0[r] = s;
                    rootRings.Add(r);
                }
            }
        }
        // Rings with no edge touching the box have the same winding at every point of the box, so
        // one corner sample stands for the whole box.
        long aboveWindingSum = 0;
        for (int r = 0; r < rings; r++)
            if (rm0[r] != s)
                aboveWindingSum += WindingAt(w, r, box.MinX, box.MinY);
        // Coverage means a total winding of exactly 1 everywhere, so overlapping parts with
        // winding 2 do not count as covered.
        return Node(w, box, 0, aboveWindingSum, rootEdges, rootRings) == 1;
    }

    /// <summary>
    /// The winding that is the same over the whole <paramref name="box"/>, or
    /// <see cref="int.MinValue"/> when it differs inside the box or the depth or edge budget ends
    /// first. <paramref name="above"/> is the summed winding of the rings that touch no edge here.
    /// </summary>
    private static int Node(Work w, Box2L box, int depth, long above, List<int> edges, List<int> rings)
    {
        if (edges.Count == 0)
            return (int)above;
        w.Budget -= edges.Count;
        if (depth >= MaxDepth || w.Budget < 0 || box.Width < 2 || box.Height < 2)
            return int.MinValue;

        // Four quadrants sharing the middle lines; child lists of this level start at baseSlot.
        long mx = box.MinX + box.Width / 2, my = box.MinY + box.Height / 2;
        Span<Box2L> quads = [new(box.MinX, box.MinY, mx, my), new(mx, box.MinY, box.MaxX, my),
                             new(box.MinX, my, mx, box.MaxY), new(mx, my, box.MaxX, box.MaxY)];
        int baseSlot = 4 * (depth + 1);
        int s = ++w.Stamp;
        for (int j = 0; j < 4; j++)
        {
            var childEdges = w.Edges[baseSlot + j];
            var childRings = w.Rings[baseSlot + j];
            var marks = w.Marks[j];
            childEdges.Clear();
            childRings.Clear();
            foreach (int e in edges)
            {
                if (!Touches(w.Ax[e], w.Ay[e], w.Bx[e], w.By[e], quads[j]))
                    continue;
                childEdges.Add(e);
                int r = w.EdgeRing[e];
                if (marks[r] != s)
                {
                    marks[r] = s;
                    childRings.Add(r);
                }
            }
        }

        int result = int.MinValue;
        for (int j = 0; j < 4; j++)
        {
            // The recursion into earlier quadrants restamps the marks, so they are restored first.
            if (j > 0)
                s = RestoreMarks(w, baseSlot, j);
            long sum = above;
            foreach (int r in rings)
                if (w.Marks[j][r] != s)
                    sum += WindingAt(w, r, quads[j].MinX, quads[j].MinY);
            int v = Node(w, quads[j], depth + 1, sum, w.Edges[baseSlot + j], w.Rings[baseSlot + j]);
            if (v == int.MinValue || (j > 0 && v != result))
                return int.MinValue;
            result = v;
        }
        return result;
    }

    /// <summary>
    /// Stamps the rings of the child lists <paramref name="from"/>..3 at
    /// <paramref name="baseSlot"/> with a fresh stamp in their quadrant marks and returns it.
    /// </summary>
    private static int RestoreMarks(Work w, int baseSlot, int from)
    {
        int s = ++w.Stamp;
        for (int j = from; j < 4; j++)
        {
            var src = w.Rings[baseSlot + j];
            var marks = w.Marks[j];
            foreach (int r in src)
                marks[r] = s;
        }
        return s;
    }

    /// <summary>Inclusive segment/box relation: any intersection, including tangencies.</summary>
    private static bool Touches(long ax, long ay, long bx, long by, Box2L q)
    {
        long loX = Math.Min(ax, bx), hiX = Math.Max(ax, bx);
        long loY = Math.Min(ay, by), hiY = Math.Max(ay, by);
        if (hiX < q.MinX || loX > q.MaxX || hiY < q.MinY || loY > q.MaxY)
            return false;
        if ((ax >= q.MinX && ax <= q.MaxX && ay >= q.MinY && ay <= q.MaxY) ||
            (bx >= q.MinX && bx <= q.MaxX && by >= q.MinY && by <= q.MaxY))
            return true;
        long dx = bx - ax, dy = by - ay;
        int s1 = Math.Sign(dx * (q.MinY - ay) - dy * (q.MinX - ax));
        int s2 = Math.Sign(dx * (q.MinY - ay) - dy * (q.MaxX - ax));
        int s3 = Math.Sign(dx * (q.MaxY - ay) - dy * (q.MinX - ax));
        int s4 = Math.Sign(dx * (q.MaxY - ay) - dy * (q.MaxX - ax));
        // The segment crosses the box when the four corners are not all strictly on one side of
        // its line; a zero sign counts as touching.
        return (s1 <= 0 || s2 <= 0 || s3 <= 0 || s4 <= 0) &&
               (s1 >= 0 || s2 >= 0 || s3 >= 0 || s4 >= 0);
    }

    /// <summary>
    /// Winding number of ring <paramref name="r"/> at (<paramref name="px"/>, <paramref name="py"/>);
    /// large rings switch to a y-binned edge index after a few linear queries.
    /// </summary>
    private static int WindingAt(Work w, int r, long px, long py)
    {
        var ax = w.Ax; var ay = w.Ay; var bx = w.Bx; var by = w.By;
        int n = w.RingCount[r];
        // Outside the ring's closed y span no edge can cross the rightward ray, so the winding is
        // 0 without scanning.
        if (py < w.RingMinY[r] || py >= w.RingMinY[r] + w.BinSize[r])
            return 0;
        // Rings under 32 edges, and the first two queries on larger ones, scan linearly; bins are
        // built only for rings that are queried repeatedly.
        if (n < 32 || (w.BinFirst[r] < 0 && ++w.RingQueries[r] < 3))
        {
            int start = w.RingStart[r];
            int end = start + n;
            int w0 = 0;
            for (int e = start; e < end; e++)
                w0 += Crossing(ax[e], ay[e], bx[e], by[e], px, py);
            return w0;
        }

        if (w.BinFirst[r] < 0)
            BuildBins(w, r);

        int bins = w.BinCount[r];
        // For example py - minY = 5, 4 bins and size 10 gives bin 5 * 4 / 10 = 2; py < minY + size
        // keeps the bin below the bin count.
        int bin = (int)((py - w.RingMinY[r]) * bins / w.BinSize[r]);
        int slot = w.BinFirst[r] + bin;
        int ws = 0;
        var items = w.BinItems;
        for (int m = w.BinStart[slot], mEnd = w.BinStart[slot + 1]; m < mEnd; m++)
        {
            int e = items[m];
            ws += Crossing(ax[e], ay[e], bx[e], by[e], px, py);
        }
        return ws;
    }

    /// <summary>The standard ±1 winding-number crossing rule for a rightward ray.</summary>
    private static int Crossing(long ax, long ay, long bx, long by, long px, long py)
    {
        // Half-open y rules (ay <= py < by upward, by <= py < ay downward) count a vertex exactly
        // on the ray once, not twice.
        if (ay <= py)
        {
            if (by > py && (bx - ax) * (py - ay) - (px - ax) * (by - ay) > 0)
                return 1;
        }
        else if (by <= py && (bx - ax) * (py - ay) - (px - ax) * (by - ay) < 0)
        {
            return -1;
        }
        return 0;
    }

    private static void BuildBins(Work w, int r)
    {
        int n = w.RingCount[r];
        int start = w.RingStart[r];
        // About eight edges per bin, capped at 512 bins; for example 100 edges gives 12 bins and
        // 5000 edges gives 512.
        int bins = Math.Clamp(n / 8, 1, 512);
        long minY = w.RingMinY[r], size = w.BinSize[r];
        int wb = w.BinsUsed;
        if (wb + bins + 1 > w.BinStart.Length)
            Array.Resize(ref w.BinStart, Math.Max(wb + bins + 1, w.BinStart.Length * 2));
        if (w.Fill.Length < bins)
            w.Fill = new int[Math.Max(bins, w.Fill.Length * 2)];
        int[] fill = w.Fill;
        Array.Clear(fill, 0, bins);
        // the fill array is shared across rings; only this ring's [0, bins) prefix is
        // re-zeroed and read below. Every edge is inserted into each bin its closed
        // y-interval touches.
        for (int e = start; e < start + n; e++)
        {
            BinSpan(e, out int b0, out int b1, w, minY, bins, size);
            for (int b = b0; b <= b1; b++)
                fill[b]++;
        }
        int items = w.ItemsUsed;
        // After the running prefix sum, fill holds each bin's write cursor for the second pass.
        for (int b = 0; b < bins; b++)
        {
            w.BinStart[wb + b] = items;
            items += fill[b];
            fill[b] = w.BinStart[wb + b];
        }
        w.BinStart[wb + bins] = items;
        if (items > w.BinItems.Length)
            Array.Resize(ref w.BinItems, Math.Max(items, w.BinItems.Length * 2));
        for (int e = start; e < start + n; e++)
        {
            BinSpan(e, out int b0, out int b1, w, minY, bins, size);
            for (int b = b0; b <= b1; b++)
                w.BinItems[fill[b]++] = e;
        }
        w.BinFirst[r] = wb;
        w.BinCount[r] = bins;
        w.BinsUsed = wb + bins + 1;
        w.ItemsUsed = items;
    }

    /// <summary>Bins covering edge <paramref name="e"/>'s closed y-interval, in ring-local bin space.</summary>
    private static void BinSpan(int e, out int b0, out int b1, Work w, long minY, int bins, long size)
    {
        long lo = Math.Min(w.Ay[e], w.By[e]) - minY;
        long hi = Math.Max(w.Ay[e], w.By[e]) - minY;
        // The same floor division as in WindingAt keeps an edge's bins consistent with the bin a
        // query y maps to.
        b0 = (int)(lo * bins / size);
        b1 = (int)(hi * bins / size);
    }

    /// <summary>
    /// Reusable mutable state for one cover test. Slots are sized on demand by
    /// <see cref="Begin"/>/<see cref="Grow"/>; the per-level child lists are a fixed
    /// pool, cleared but never dropped.
    /// </summary>
    private sealed class Work
    {
        private static List<int>[] NewLists()
        {
            // A fixed pool of 64 lists holds four child slots per level, so the recursion depth is
            // limited by the pool size.
            var lists = new List<int>[64];
            for (int i = 0; i < lists.Length; i++)
                lists[i] = new List<int>();
            return lists;
        }

        // edge endpoints and the ring each edge belongs to
        public long[] Ax = new long[256], Ay = new long[256], Bx = new long[256], By = new long[256];
        public int[] EdgeRing = new int[256];
        public int[] RingStart = new int[32], RingCount = new int[32], RingSign = new int[32];
        public int[] RingMark = new int[32];
        public int[] BinFirst = new int[32], BinCount = new int[32];   // per-ring bins slab + range
        public long[] RingMinY = new long[32], BinSize = new long[32];
        public int BinsUsed, ItemsUsed, EdgesUsed, RingsIn;
        public long Vertices, Budget;
        public int Stamp;                                       // per-quadrant ring marking round
        // shared bin slab: each indexed ring gets its own contiguous segment;
        // BinFirst holds the ring's first slot, or -1 when it has no bins
        public int[] BinStart = new int[64], BinItems = new int[256], Fill = new int[64];
        // per-level edge and ring lists, one slot per quadrant
        public readonly List<int>[] Edges = NewLists(), Rings = NewLists();
        // per-quadrant ring stamps, and the count of linear winding queries a ring
        // has answered before it gets its bin index
        public int[][] Marks = { new int[32], new int[32], new int[32], new int[32] };
        public int[] RingQueries = new int[32];
    }
}
