/*
 * Turns a grayscale image, optionally with alpha, into closed outlines or stroke centerlines in
 * pixel coordinates, then fits such point chains with circles, arcs and lines in millimetres.
 * Trace pads the image with a one-pixel paper frame, may blur it and flip small specks, and then
 * either runs marching squares (Contours) or thins the ink to a skeleton that Branches splits and
 * Prune tidies. ToEntities and FitContour pass points through WholeCircle, FitClosed, FitPiece and
 * FitRun, which use Longest, FitsLine and ArcOf, with SharpenCorners joining long lines last.
 * Corners is shared by the smoothing and the splitting at corners, and AutoThreshold and
 * LooksInverted can supply Threshold and Invert before Trace is called.
 */
namespace PelmeTix.Dxf.Sketching;

using PelmeTix.Geometry;

/// <summary>
/// Převede rastrový obraz na obrysy v pixelových souřadnicích (počátek vlevo nahoře, osa y dolů)
/// a obrysy pak proloží kružnicemi, oblouky a úsečkami.
/// </summary>
public static class ImageTracer
{
    /// <summary>
    /// Smallest absolute turn, in radians, that Corners accepts as a corner candidate.
    /// </summary>
    private const double CornerAngle = 0.9;
    /// <summary>
    /// Upper bound for the span that FitContour and FitClosed pass to Corners.
    /// </summary>
    private const int CornerSpan = 6;
    private const int CornerTrim = 5;
    private const int ArcMinPoints = 8;

    /// <summary>
    /// Převede obrazová data na obrysy, případně na středové linie tahů.
    /// </summary>
    public static List<TracedContour> Trace(
        byte[] gray,
        int width,
        int height,
        ImageTraceOptions options,
        CancellationToken cancellationToken = default,
        byte[]? alpha = null)
    {
        // An empty array passes this check when width or height is zero, and the next check then
        // returns an empty list.
        if (gray.Length != width * height)
            throw new ArgumentException("Velikost pole neodpovídá rozměrům obrázku.", nameof(gray));
        if (width <= 0 || height <= 0)
            return new List<TracedContour>();

        // Pixel values are mirrored at the same time when inverting, so value < level then means
        // the original value was above Threshold; for example Threshold 100 with Invert gives
        // level 155. The clamp keeps paper (255) above the level and pure black below it.
        var level = Math.Clamp(options.Invert ? 255 - options.Threshold : options.Threshold, 1, 254);

        // Rozostření a značkování se dějí nad rámem zleva, zprava, shora i zdola, který odpovídá bílému
        // papíru. Rám drží okraje bílé, takže obrysy u okraje obrazu zůstanou uzavřené.
        const float paperValue = 255f;
        // Pixel (x, y) is stored at (y + 1) * paddedWidth + (x + 1); later stages rely on the
        // frame staying paper, so neighbour lookups around any ink pixel stay inside the array.
        var paddedWidth = width + 2;
        var paddedHeight = height + 2;
        var field = new float[paddedWidth * paddedHeight];
        Array.Fill(field, paperValue);

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                float value = options.Invert ? 255 - gray[y * width + x] : gray[y * width + x];
                // Transparency fades a pixel toward paper: alpha 255 keeps the value, alpha 0
                // gives 255, and value 0 with alpha 128 gives about 127.
                if (alpha is not null)
                    value = 255f - ((255f - value) * alpha[y * width + x] / 255f);
                field[(y + 1) * paddedWidth + (x + 1)] = value;
            }
        }

        // Smooth only switches on a fixed 3×3 blur here; its size sets the point-smoothing radius
        // further down.
        if (options.Smooth > 0)
            Blur(field, paddedWidth, paddedHeight, radius: 1);
        cancellationToken.ThrowIfCancellationRequested();

        // Regions with fewer than IgnoreBelow pixels are flipped to the opposite side before
        // tracing.
        if (options.IgnoreBelow > 1)
            RemoveSpecks(field, paddedWidth, paddedHeight, level, options.IgnoreBelow);

        cancellationToken.ThrowIfCancellationRequested();
        // The centerline path returns here, so the outline smoothing below does not apply to it;
        // Centerlines smooths its own branches.
        if (options.Centerline)
            return Centerlines(field, paddedWidth, paddedHeight, level, options, cancellationToken);

        var contours = Contours(field, paddedWidth, paddedHeight, level, options.IgnoreBelow, cancellationToken);
        if (options.Smooth <= 0)
            return contours;

        // The smoothing radius is twice Smooth, capped at 20, so Smooth 3 averages over up to 6
        // points on each side.
        return contours.Select(k => k with
        {
            Points = SmoothKeepingCorners(k.Points.ToList(), closed: true, 2 * Math.Min(options.Smooth, 10)),
        }).ToList();
    }

    /// <summary>
    /// Works on the padded field: the frame is 255, above any level, so the frame never enters the
    /// mask, and the eight neighbours of every mask pixel exist.
    /// </summary>
    private static List<TracedContour> Centerlines(float[] field, int w, int h, int threshold, ImageTraceOptions options, CancellationToken cancellationToken)
    {
        var mask = new bool[field.Length];
        var pixels = new List<int>();
        for (var i = 0; i < field.Length; i++)
        {
            if (field[i] < threshold)
            {
                mask[i] = true;
                pixels.Add(i);
            }
        }

        if (pixels.Count == 0)
            return new List<TracedContour>();

        // The ink area is counted before thinning, because the width estimate below compares it
        // with the skeleton length.
        var area = pixels.Count;
        Thin(mask, pixels, w, cancellationToken);

        // Průměrná tloušťka tahu: plocha tahu dělená délkou jeho kostry.
        var strokeWidth = Math.Max(1d, (double)area / Math.Max(1, pixels.Count));
        var branches = Branches(mask, pixels, w, out var nodes);
        // Spurs shorter than 1.2 stroke widths, but at least 3 pixels, are dropped; width 5 gives
        // 6 pixels.
        Prune(branches, nodes, Math.Max(3d, 1.2 * strokeWidth));
        // IgnoreBelow acts as an area here, so its square root is a length: 100 drops branches
        // under 10 pixels, and small values fall back to 3.
        var minLength = Math.Max(3d, Math.Sqrt(Math.Max(1, options.IgnoreBelow)));

        var result = new List<TracedContour>();
        foreach (var branch in branches)
        {
            if (Length(branch.Points, branch.Closed) < minLength)
                continue;

            // Even Smooth 0 averages with radius 2, which evens out the pixel steps of the
            // skeleton.
            var smoothed = SmoothKeepingCorners(branch.Points, branch.Closed, 2 + 2 * Math.Min(options.Smooth, 10));
            if (!branch.Closed)
            {
                // Volné konce kostry se prodlouží o polovinu tloušťky tahu, který ztenčení zkrátilo.
                if (branch.Start < 0)
                    smoothed[0] = Extended(smoothed, true, strokeWidth / 2);
                if (branch.End < 0)
                    smoothed[^1] = Extended(smoothed, false, strokeWidth / 2);
            }

            // The padded pixel index px maps to px - 0.5, the centre of original pixel px - 1,
            // which is the same frame that Contours uses.
            result.Add(new TracedContour(smoothed.Select(p => new Point2D(p.X - 0.5, p.Y - 0.5)).ToList(), branch.Closed));
        }

        return result;
    }

    /// <summary>Ztenčí masku na kostru široku jeden pixel (Zhang–Suen).</summary>
    private static void Thin(bool[] mask, List<int> pixels, int w, CancellationToken cancellationToken)
    {
        // Zhang–Suen deletes pixels in two subpasses per round and repeats until a full round
        // deletes nothing.
        var toRemove = new List<int>();
        var changed = true;
        while (changed)
        {
            cancellationToken.ThrowIfCancellationRequested();
            changed = false;
            for (var pass = 0; pass < 2; pass++)
            {
                toRemove.Clear();
                foreach (var p in pixels)
                {
                    // All eight lookups stay in range because mask pixels never lie on the paper
                    // frame.
                    var north = mask[p - w];
                    var northEast = mask[p - w + 1];
                    var east = mask[p + 1];
                    var southEast = mask[p + w + 1];
                    var south = mask[p + w];
                    var southWest = mask[p + w - 1];
                    var west = mask[p - 1];
                    var northWest = mask[p - w - 1];

                    var neighbours = (north ? 1 : 0) + (northEast ? 1 : 0) + (east ? 1 : 0) + (southEast ? 1 : 0)
                        + (south ? 1 : 0) + (southWest ? 1 : 0) + (west ? 1 : 0) + (northWest ? 1 : 0);
                    // A pixel with at most one neighbour is a stroke end, and one with seven or
                    // eight lies inside a blob; neither is removed.
                    if (neighbours < 2 || neighbours > 6)
                        continue;

                    // Counts background-to-ink steps going clockwise from north; exactly one means
                    // the ink neighbours form a single run, so removing the pixel cannot split the
                    // stroke.
                    var transitions = (!north && northEast ? 1 : 0) + (!northEast && east ? 1 : 0)
                        + (!east && southEast ? 1 : 0) + (!southEast && south ? 1 : 0)
                        + (!south && southWest ? 1 : 0) + (!southWest && west ? 1 : 0)
                        + (!west && northWest ? 1 : 0) + (!northWest && north ? 1 : 0);
                    if (transitions != 1)
                        continue;

                    // Subpass 0 removes a pixel only when N·E·S and E·S·W are both zero, and
                    // subpass 1 uses N·E·W and N·S·W, so the two subpasses peel opposite sides of
                    // the stroke.
                    var keep = pass == 0
                        ? (north && east && south) || (east && south && west)
                        : (north && east && west) || (north && south && west);
                    if (!keep)
                        toRemove.Add(p);
                }

                if (toRemove.Count == 0)
                    continue;

                changed = true;
                // Deletion is deferred until the whole subpass is scanned, so every decision in a
                // subpass sees the same mask.
                foreach (var p in toRemove)
                    mask[p] = false;
                // Keeps the pixel list in step with the mask for the next subpass and for
                // Branches.
                pixels.RemoveAll(i => !mask[i]);
            }
        }
    }

    /// <summary>Rozdělí kostru na větve mezi uzly (shluky rozvětvení) a volnými konci.</summary>
    private static List<Branch> Branches(bool[] mask, List<int> pixels, int w, out List<Point2D> nodes)
    {
        // Turns a ring direction into an index step in the padded array.
        int Offset(int direction) => RingY[direction] * w + RingX[direction];
        // Coordinates are padded pixel indices, the same frame as the skeleton.
        Point2D At(int pixel) => new Point2D(pixel % w, pixel / w);

        // Počet přechodů z pozadí na kostru kolem pixelu: 1 je volný konec, 3 a víc rozvětvení.
        var crossings = new Dictionary<int, int>(pixels.Count);
        foreach (var p in pixels)
        {
            var count = 0;
            for (var d = 0; d < 8; d++)
            {
                if (!mask[p + Offset(d)] && mask[p + Offset((d + 1) % 8)])
                    count++;
            }
            crossings[p] = count;
        }

        // Maps every junction pixel to the id of its 8-connected group of junction pixels, and
        // centers holds each group's mean position; for example, a group of (10,5) and (11,5) has
        // centre (10.5,5).
        var cluster = new Dictionary<int, int>();
        var centers = new List<Point2D>();
        foreach (var seed in pixels)
        {
            if (crossings[seed] < 3 || cluster.ContainsKey(seed))
                continue;

            var id = centers.Count;
            double sx = 0, sy = 0;
            var count = 0;
            var stack = new Stack<int>();
            stack.Push(seed);
            cluster[seed] = id;
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                sx += p % w;
                sy += p / w;
                count++;
                for (var d = 0; d < 8; d++)
                {
                    var q = p + Offset(d);
                    if (mask[q] && crossings[q] >= 3 && !cluster.ContainsKey(q))
                    {
                        cluster[q] = id;
                        stack.Push(q);
                    }
                }
            }

            centers.Add(new Point2D(sx / count, sy / count));
        }

        nodes = centers;
        var visited = new HashSet<int>();
        // Yields 0, 2, 4, 6, 1, 3, 5, 7, so a walk steps to an orthogonal neighbour before a
        // diagonal one.
        var order = NeighbourOrder().ToArray();

        // Follows unvisited skeleton pixels from first until a junction pixel is next to the
        // current one or nothing unvisited remains. The points start with the start node's centre
        // when there is one and end with the end node's centre when one is reached.
        Branch Walk(int first, int startNode)
        {
            var points = new List<Point2D>();
            if (startNode >= 0)
                points.Add(centers[startNode]);

            var current = first;
            var endNode = -1;
            while (true)
            {
                visited.Add(current);
                points.Add(At(current));
                var step = -1;
                foreach (var d in order)
                {
                    var q = current + Offset(d);
                    if (!mask[q])
                        continue;
                    if (cluster.TryGetValue(q, out var node))
                    {
                        // While only the start centre and the first pixel are collected, the
                        // cluster just left is ignored, so the walk does not end at once; reaching
                        // it later gives a loop with End equal to Start.
                        if (node == startNode && points.Count <= 2)
                            continue;
                        endNode = node;
                        break;
                    }
                    if (!visited.Contains(q))
                    {
                        step = q;
                        break;
                    }
                }

                if (endNode >= 0 || step < 0)
                    break;
                current = step;
            }

            if (endNode >= 0)
                points.Add(centers[endNode]);
            return new Branch { Points = points, Start = startNode, End = endNode };
        }

        var branches = new List<Branch>();
        // Walks every branch leaving a junction cluster first. The visited set stops a branch that
        // was already walked to its far node from being walked again from that node.
        foreach (var p in pixels)
        {
            if (!cluster.TryGetValue(p, out var node))
                continue;
            for (var d = 0; d < 8; d++)
            {
                var q = p + Offset(d);
                if (mask[q] && !cluster.ContainsKey(q) && !visited.Contains(q))
                    branches.Add(Walk(q, node));
            }
        }

        // Then walks whatever can be reached from free ends, which gives branches with no node at
        // either end, or with a node only at the far end.
        foreach (var p in pixels)
        {
            if (crossings[p] == 1 && !visited.Contains(p))
                branches.Add(Walk(p, -1));
        }

        // Co zbylo, jsou samostatné smyčky bez uzlů a konců.
        foreach (var p in pixels)
        {
            // Pixels with zero crossings are isolated dots and produce no branch; a loop with no
            // node ends when no unvisited neighbour remains, so End stays negative and it is
            // marked closed.
            if (!visited.Contains(p) && !cluster.ContainsKey(p) && crossings[p] != 0)
            {
                var loop = Walk(p, -1);
                loop.Closed = loop.End < 0;
                branches.Add(loop);
            }
        }

        return branches;
    }

    /// <summary>
    /// Odstraní krátké výběžky z rozvětvení a spojí větve v uzlech, kde se potkávají jen dvě.
    /// </summary>
    private static void Prune(List<Branch> branches, List<Point2D> nodes, double spur)
    {
        // Every round recounts node degrees from the branch ends; a loop branch with both ends on
        // one node counts twice.
        var changed = true;
        while (changed)
        {
            changed = false;
            var degree = new int[nodes.Count];
            foreach (var branch in branches)
            {
                if (branch.Start >= 0)
                    degree[branch.Start]++;
                if (branch.End >= 0)
                    degree[branch.End]++;
            }

            // Spur candidates are open branches with exactly one end on a node of degree three or
            // more; Math.Max picks that end. Only the shortest one goes per round, so degrees are
            // counted again before the next choice. For example, a Y with arms 4, 20 and 25 and a
            // spur limit of 6 loses the 4-pixel arm, after which its node has degree 2 and is
            // merged.
            var shortest = branches
                .Where(b => !b.Closed
                    && (b.Start < 0) != (b.End < 0)
                    && degree[Math.Max(b.Start, b.End)] >= 3
                    && Length(b.Points, false) < spur)
                .OrderBy(b => Length(b.Points, false))
                .FirstOrDefault();
            if (shortest is not null)
            {
                branches.Remove(shortest);
                changed = true;
                continue;
            }

            // The && !changed in the condition stops the scan after one merge, so degrees are
            // recounted before the next.
            for (var node = 0; node < nodes.Count && !changed; node++)
            {
                if (degree[node] != 2)
                    continue;

                var touching = branches.Where(b => b.Start == node || b.End == node).ToList();
                // A degree of 2 from a single branch means both of its ends are on this node, so
                // it is a closed loop.
                if (touching.Count == 1)
                {
                    var loop = touching[0];
                    // The loop's points begin and end with the same node centre, so dropping the
                    // last one leaves each point once.
                    loop.Points.RemoveAt(loop.Points.Count - 1);
                    loop.Start = loop.End = -1;
                    loop.Closed = true;
                }
                else
                {
                    var first = touching[0];
                    var second = touching[1];
                    // Both branches are turned so the first ends at the node and the second starts
                    // there; Skip(1) then drops the second copy of the node centre.
                    if (first.End != node)
                        Reverse(first);
                    if (second.Start != node)
                        Reverse(second);
                    first.Points.AddRange(second.Points.Skip(1));
                    first.End = second.End;
                    branches.Remove(second);
                }

                changed = true;
            }
        }
    }

    /// <summary>
    /// Flips the point order and swaps the node ends, so Start and End still describe the first and
    /// last point.
    /// </summary>
    private static void Reverse(Branch branch)
    {
        branch.Points.Reverse();
        (branch.Start, branch.End) = (branch.End, branch.Start);
    }

    /// <summary>Oddělitelné krabicové rozostření; okolí mimo rám se bere jako bílý papír.</summary>
    private static void Blur(float[] field, int w, int h, int radius)
    {
        const float paper = 255f;
        var horizontal = new float[field.Length];
        for (var pass = 0; pass < 2; pass++)
        {
            // Horizontal pass: the running sum starts with columns 0 to 2 for x = 1 and then
            // slides one column per step, adding the entering column and subtracting the leaving
            // one.
            for (var y = 1; y < h - 1; y++)
            {
                double sum = 0;
                for (var i = -radius; i <= radius; i++)
                    sum += field[(y * w) + Math.Clamp(1 + i, 0, w - 1)];
                for (var x = 1; x < w - 1; x++)
                {
                    horizontal[(y * w) + x] = (float)(sum / ((2 * radius) + 1));
                    sum += field[(y * w) + Math.Min(w - 1, x + 1 + radius)]
                        - field[(y * w) + Math.Max(0, x - radius)];
                }
            }

            // Rows 0 and h-1 of horizontal are never written, so paper is substituted for them
            // instead of reading those rows.
            for (var x = 1; x < w - 1; x++)
            {
                double sum = 0;
                for (var i = -radius; i <= radius; i++)
                {
                    var row = Math.Clamp(1 + i, 0, h - 1);
                    sum += row == 0 || row == h - 1 ? paper : horizontal[(row * w) + x];
                }

                for (var y = 1; y < h - 1; y++)
                {
                    // Results go back into field, so the second pass blurs the output of the
                    // first.
                    field[(y * w) + x] = (float)(sum / ((2 * radius) + 1));
                    var enter = Math.Min(h - 1, y + 1 + radius);
                    var leave = Math.Max(0, y - radius);
                    sum += (enter == h - 1 ? paper : horizontal[(enter * w) + x])
                        - (leave == 0 ? paper : horizontal[(leave * w) + x]);
                }
            }
        }
    }

    /// <summary>
    /// Flood-fills 4-connected regions of equal side (below or at or above threshold) and flips
    /// small enclosed ones: ink dots become paper (255) and holes in ink become ink (0). For
    /// example, with limit 20 a 12-pixel dot surrounded by paper is erased.
    /// </summary>
    private static void RemoveSpecks(float[] field, int w, int h, int threshold, int limit)
    {
        var seen = new bool[field.Length];
        var component = new Stack<int>();
        var pixels = new List<int>();
        for (var start = 0; start < field.Length; start++)
        {
            if (seen[start])
                continue;
            var inside = field[start] < threshold;
            component.Push(start);
            seen[start] = true;
            pixels.Clear();
            var escapes = false;
            while (component.Count > 0)
            {
                var p = component.Pop();
                // The list stops growing at limit, so reaching limit marks a region as large and
                // it is left unchanged.
                if (pixels.Count < limit)
                    pixels.Add(p);
                var x = p % w;
                var y = p / w;
                // Touching the frame marks a region as outside paper; because the frame itself is
                // paper, the whole outer background escapes and is never flipped.
                if (x == 0 || y == 0 || x == w - 1 || y == h - 1)
                    escapes = true;

                void Visit(int n)
                {
                    if (seen[n] || (field[n] < threshold) != inside)
                        return;
                    seen[n] = true;
                    component.Push(n);
                }

                if (x > 0) Visit(p - 1);
                if (x < w - 1) Visit(p + 1);
                if (y > 0) Visit(p - w);
                if (y < h - 1) Visit(p + w);
            }

            if (pixels.Count >= limit || escapes)
                continue;
            foreach (var p in pixels)
                field[p] = inside ? 255 : 0;
        }
    }

    /// <summary>
    /// Obrysy na úrovni prahu metodou marching squares s lineární interpolací průsečíků hran.
    /// </summary>
    private static List<TracedContour> Contours(float[] field, int w, int h, int threshold, int ignoreBelow, CancellationToken cancellationToken)
    {
        // Each padded pixel has two edge slots: 2i for the edge to its right neighbour and 2i + 1
        // for the edge to the pixel below.
        int Right(int x, int y) => 2 * ((y * w) + x);
        int Down(int x, int y) => (2 * ((y * w) + x)) + 1;

        Point2D Crossing(int segment)
        {
            var pixel = segment / 2;
            var x = pixel % w;
            var y = pixel / w;
            var vertical = segment % 2 == 1;
            var lo = field[pixel];
            var hi = field[vertical ? pixel + w : pixel + 1];
            // t is where the threshold lies between the two values: lo 50, hi 250 and threshold
            // 150 give 0.5, threshold 100 gives 0.25; equal values take the midpoint.
            var t = Math.Abs(hi - lo) < 1e-6 ? 0.5 : Math.Clamp((threshold - lo) / (hi - lo), 0f, 1f);

            // The -0.5 shift puts points in the same pixel-centre frame as Centerlines.
            return vertical
                ? new Point2D(x - 0.5, y - 0.5 + t)
                : new Point2D(x - 0.5 + t, y - 0.5);
        }

        // next links each crossed edge to the following crossed edge of its contour, or holds -1.
        var next = new int[2 * w * h];
        Array.Fill(next, -1);

        for (var cy = 0; cy < h - 1; cy++)
        {
            for (var cx = 0; cx < w - 1; cx++)
            {
                var nw = field[(cy * w) + cx] < threshold;
                var ne = field[(cy * w) + cx + 1] < threshold;
                var se = field[((cy + 1) * w) + cx + 1] < threshold;
                var sw = field[((cy + 1) * w) + cx] < threshold;
                // Bits mark ink corners: nw 1, ne 2, se 4, sw 8; all-paper and all-ink cells
                // contain no crossing.
                var pattern = (nw ? 1 : 0) | (ne ? 2 : 0) | (se ? 4 : 0) | (sw ? 8 : 0);
                if (pattern is 0 or 15)
                    continue;

                var top = Right(cx, cy);
                var bottom = Right(cx, cy + 1);
                var west = Down(cx, cy);
                var east = Down(cx + 1, cy);

                // Links are directed so that, on screen with y down, ink stays on the left of
                // travel; for example in case 1 the path runs from the west edge up to the top
                // edge, past the nw ink corner.
                switch (pattern)
                {
                    case 1: next[west] = top; break;
                    case 2: next[top] = east; break;
                    case 3: next[west] = east; break;
                    case 4: next[east] = bottom; break;
                    // Saddle: when the cell mean is ink, the two ink corners connect through the
                    // centre and the paper corners are cut off; otherwise each ink corner is cut
                    // off on its own.
                    case 5:
                        if ((field[(cy * w) + cx] + field[(cy * w) + cx + 1]
                            + field[((cy + 1) * w) + cx + 1] + field[((cy + 1) * w) + cx]) / 4f < threshold)
                        {
                            next[east] = top;
                            next[west] = bottom;
                        }
                        else
                        {
                            next[west] = top;
                            next[east] = bottom;
                        }
                        break;
                    case 6: next[top] = bottom; break;
                    case 7: next[west] = bottom; break;
                    case 8: next[bottom] = west; break;
                    case 9: next[bottom] = top; break;
                    case 10:
                        if ((field[(cy * w) + cx] + field[(cy * w) + cx + 1]
                            + field[((cy + 1) * w) + cx + 1] + field[((cy + 1) * w) + cx]) / 4f < threshold)
                        {
                            next[top] = west;
                            next[bottom] = east;
                        }
                        else
                        {
                            next[top] = east;
                            next[bottom] = west;
                        }
                        break;
                    case 11: next[bottom] = east; break;
                    case 12: next[east] = west; break;
                    case 13: next[east] = top; break;
                    case 14: next[top] = west; break;
                }
            }
        }

        var result = new List<TracedContour>();
        // Consumes each chain of links once, clearing links as it goes, so the walk ends when it
        // returns to its cleared start. The paper frame keeps every chain closed.
        for (var start = 0; start < next.Length; start++)
        {
            if (next[start] < 0)
                continue;
            cancellationToken.ThrowIfCancellationRequested();
            var points = new List<Point2D>();
            var cur = start;
            while (next[cur] >= 0)
            {
                points.Add(Crossing(cur));
                var n = next[cur];
                next[cur] = -1;
                cur = n;
            }

            // Příliš malé smyčky se zahodí.
            if (points.Count >= 4 && Math.Abs(SignedArea(points)) >= Math.Max(1, ignoreBelow))
                result.Add(new TracedContour(points, true));
        }

        return result;
    }

    /// <summary>
    /// Shoelace formula; the sign gives the winding direction, and the only caller here uses the
    /// magnitude.
    /// </summary>
    private static double SignedArea(IReadOnlyList<Point2D> pts)
    {
        double area = 0;
        for (var i = 0; i < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            area += (a.X * b.Y) - (b.X * a.Y);
        }
        return area / 2;
    }

    /// <summary>
    /// Flips y upward and scales to millimetres: with imageHeight 100 and 0.1 mm per pixel, (20.5,
    /// 10.5) becomes (2.05, 8.95). Open chains are fitted with 1.6 times the tolerance, and every
    /// entity is put on the Cut layer.
    /// </summary>
    public static List<SketchEntity> ToEntities(IEnumerable<TracedContour> contours, int imageHeight, double mmPerPixel, double toleranceMm)
    {
        var entities = new List<SketchEntity>();
        foreach (var contour in contours)
        {
            var pts = contour.Points.Select(p => new Point2D(p.X * mmPerPixel, (imageHeight - p.Y) * mmPerPixel)).ToList();
            if (!contour.Closed)
            {
                entities.AddRange(FitRun(pts, toleranceMm * 1.6).Select(e => e with { Layer = SketchLayer.Cut }));
                continue;
            }

            var wholeCircle = WholeCircle(pts, toleranceMm);
            if (wholeCircle is not null)
                entities.Add(wholeCircle with { Layer = SketchLayer.Cut });
            else
                entities.AddRange(FitClosed(pts, toleranceMm).Select(e => e with { Layer = SketchLayer.Cut }));
        }
        return entities;
    }

    /// <summary>
    /// Proloží od ruky taženou křivku kružnicí, oblouky a úsečkami; u otevřené křivky ji rozdělí v rozích.
    /// </summary>
    public static List<SketchEntity> FitContour(List<Point2D> points, bool closed, double toleranceMm)
    {
        // Light smoothing with radius 2; corners are kept by SmoothKeepingCorners.
        var smoothed = SmoothKeepingCorners(points, closed, 2);
        if (closed)
        {
            var circle = WholeCircle(smoothed, toleranceMm);
            if (circle is not null)
                return new List<SketchEntity> { circle };
            return FitClosed(smoothed, toleranceMm);
        }

        // The span scales with the point count, clamped to 2..6: 40 points give 5, 10 points give
        // 2.
        var corners = Corners(smoothed, false, Math.Clamp(smoothed.Count / 8, 2, CornerSpan));
        // Breaks are the corners plus both ends; Distinct removes an end that is already listed.
        // Neighbouring pieces share their break point.
        var breaks = Enumerable.Range(0, smoothed.Count)
            .Where(i => corners[i])
            .Prepend(0)
            .Append(smoothed.Count - 1)
            .Distinct()
            .ToList();

        var result = new List<SketchEntity>();
        for (var k = 0; k + 1 < breaks.Count; k++)
        {
            var piece = smoothed.GetRange(breaks[k], breaks[k + 1] - breaks[k] + 1);
            // A single straight line is used only when there are no interior corners and the whole
            // chain fits a line.
            result.AddRange(breaks.Count == 2 && FitsLine(piece, 0, piece.Count - 1, toleranceMm)
                ? new List<SketchEntity> { new SketchLine(piece[0], piece[^1]) }
                : FitPiece(piece, toleranceMm));
        }

        return SharpenCorners(result, toleranceMm, cyclic: false);
    }

    /// <returns>
    /// Kružnice, pokud všechny body leží do vzdálenosti <paramref name="tol"/> od průměrného poloměru; jinak null.
    /// </returns>
    private static SketchCircle? WholeCircle(List<Point2D> pts, double tol)
    {
        // Fewer than 12 points never form a circle. The centroid is taken as the centre, so it
        // lands on the true centre only when points are spread evenly around the loop.
        if (pts.Count < 12) return null;

        var cx = pts.Average(p => p.X);
        var cy = pts.Average(p => p.Y);
        var center = new Point2D(cx, cy);
        var radius = pts.Average(p => (p - center).Length);
        return pts.All(p => Math.Abs((p - center).Length - radius) <= tol)
            ? new SketchCircle(center, radius)
            : null;
    }

    private static List<SketchEntity> FitClosed(List<Point2D> pts, double tol)
    {
        // Corners on a closed loop are found with wrap-around, so any point can be a corner.
        var corners = Corners(pts, closed: true, Math.Clamp(pts.Count / 8, 2, CornerSpan));
        var cornerIndices = Enumerable.Range(0, pts.Count).Where(i => corners[i]).ToList();

        // S aspoň dvěma rohy se obrys prokládá po kusech mezi rohy.
        if (cornerIndices.Count >= 2)
        {
            var multi = new List<SketchEntity>();
            for (var k = 0; k < cornerIndices.Count; k++)
            {
                var start = cornerIndices[k];
                var end = cornerIndices[(k + 1) % cornerIndices.Count];
                // Each piece runs from one corner to the next inclusive, wrapping around the loop;
                // for example, 100 points with corners at 90 and 10 give a piece of 21 points.
                var length = ((end - start) + pts.Count) % pts.Count + 1;
                var piece = new List<Point2D>(length);
                for (var i = 0; i < length; i++)
                    piece.Add(pts[(start + i) % pts.Count]);
                multi.AddRange(FitPiece(piece, tol));
            }
            return SharpenCorners(multi, tol, true);
        }

        var count = pts.Count;

        // Jinak smyčka začne v bodě s největší změnou směru.
        var channel = Math.Clamp(count / 40, 1, 6);
        var loopStart = 0;
        var best = -1.0;
        for (var i = 0; i < count; i++)
        {
            var incoming = pts[i] - pts[(i - channel + count) % count];
            var outgoing = pts[(i + channel) % count] - pts[i];
            var turn = Math.Abs(Math.Atan2(
                (incoming.X * outgoing.Y) - (incoming.Y * outgoing.X),
                (incoming.X * outgoing.X) + (incoming.Y * outgoing.Y)));
            if (turn > best)
            {
                best = turn;
                loopStart = i;
            }
        }

        // The start point is repeated at the end (count + 1 points), so the fitted run closes the
        // loop.
        var loop = new List<Point2D>(count + 1);
        for (var i = 0; i <= count; i++)
            loop.Add(pts[(loopStart + i) % count]);
        return SharpenCorners(FitRun(loop, tol), tol, true);
    }

    /// <summary>
    /// Dvě dlouhé úsečky oddělené krátkými prvky protáhne do jejich průsečíku a prvky mezi nimi vypustí.
    /// </summary>
    private static List<SketchEntity> SharpenCorners(List<SketchEntity> list, double tol, bool cyclic = true)
    {
        // Both limits scale with the tolerance: with 0.1 mm, lines count as long from 3 mm, and
        // their ends may be up to 2 mm from the new corner.
        var maxJump = 20 * tol;
        var minEdge = 30 * tol;

        var items = list.ToArray();
        var lines = Enumerable.Range(0, items.Length)
            .Where(i => items[i] is SketchLine l && (l.B - l.A).Length >= minEdge)
            .ToList();
        if (lines.Count < 2) return list;

        var removed = new bool[items.Length];
        // Non-cyclic lists do not pair the last long line with the first.
        for (var k = 0; k < (cyclic ? lines.Count : lines.Count - 1); k++)
        {
            var i = lines[k];
            var j = lines[(k + 1) % lines.Count];
            // gap counts the entities strictly between the two long lines, wrapping for cyclic
            // lists; 0 means they are already adjacent.
            var gap = ((j - i - 1) + items.Length) % items.Length;
            if (gap == 0) continue;

            var a = (SketchLine)items[i];
            var b = (SketchLine)items[j];
            if ((b.A - a.B).Length > maxJump) continue;
            var da = a.B - a.A;
            var db = b.B - b.A;
            var cross = (da.X * db.Y) - (da.Y * db.X);
            var dot = (da.X * db.X) + (da.Y * db.Y);
            // Pairs turning less than 0.45 rad are skipped, which also keeps near-parallel lines
            // out of the division by cross below.
            if (Math.Abs(Math.Atan2(cross, dot)) < 0.45) continue;

            // Solves a.A + t·da = b.A + s·db for t with 2D cross products.
            var t = ((b.A - a.A).X * db.Y - (b.A - a.A).Y * db.X) / cross;
            var corner = new Point2D(a.A.X + da.X * t, a.A.Y + da.Y * t);
            if (!double.IsFinite(corner.X) || !double.IsFinite(corner.Y)) continue;
            if ((corner - a.B).Length > maxJump || (corner - b.A).Length > maxJump) continue;

            items[i] = a with { B = corner };
            items[j] = b with { A = corner };
            // Every entity in the gap is dropped, and the two lines now meet at the corner.
            for (var g = 1; g <= gap; g++)
                removed[(i + g) % items.Length] = true;
        }

        return Enumerable.Range(0, items.Length).Where(i => !removed[i]).Select(i => items[i]).ToList();
    }

    /// <summary>
    /// Kus mezi rohy s rovným prostředkem nahradí třemi úsečkami; jinak ho proloží oblouky a úsečkami.
    /// </summary>
    private static List<SketchEntity> FitPiece(List<Point2D> piece, double tol)
    {
        // n is the last index, not the count.
        var n = piece.Count - 1;

        // Needs at least 15 points, with points 5 to n-5 on one line; for example, 30 points check
        // indices 5 to 24.
        if (n - 10 >= 4 && FitsLine(piece, 5, n - 5, tol))
        {
            var corner = piece[5];
            return new List<SketchEntity>
            {
                new SketchLine(piece[0], corner),
                new SketchLine(corner, piece[n - 5]),
                new SketchLine(piece[n - 5], piece[n]),
            };
        }

        return FitRun(piece, tol);
    }

    private static List<SketchEntity> FitRun(List<Point2D> loop, double tol)
    {
        // Greedy from left to right: each step emits the entity reaching furthest, and the next
        // entity starts at that entity's end point.
        var n = loop.Count - 1;
        var result = new List<SketchEntity>();
        var from = 0;
        while (from < n)
        {
            // Without a first guess, Longest returns from + 1 even when no line fits, so a step
            // always advances.
            var toLine = Longest(from, n, to => FitsLine(loop, from, to, tol));

            // Oblouk se použije, jen pokud pokryje znatelně víc bodů než úsečka.
            var toArc = from + 8 - 1 <= n
                ? Longest(from, n, to => to - from >= 8 - 1 && ArcOf(loop, from, to, tol) is not null, from + 8 - 1) : from;

            // For example, a line reaching 10 points ahead and an arc reaching 14 give 14 > 12.5,
            // so the arc is taken.
            if (toArc > from && toArc - from > 1.25 * (toLine - from))
            {
                var arc = ArcOf(loop, from, toArc, tol);
                if (arc is not null)
                {
                    result.Add(arc);
                    from = toArc;
                    continue;
                }
            }

            // A zero-length step is skipped but still moves from forward.
            var to = Math.Max(toLine, from + 1);
            if ((loop[to] - loop[from]).Length > 1e-9)
                result.Add(new SketchLine(loop[from], loop[to]));
            from = to;
        }
        return result;
    }

    /// <summary>
    /// Nejvzdálenější index, pro který <paramref name="fits"/> platí: zdvojováním kroku a pak půlením intervalu.
    /// </summary>
    private static int Longest(int from, int last, Func<int, bool> fits, int? first = null)
    {
        // The result assumes fits is true up to some index and false after it; otherwise it may
        // stop short. Example: fits holds up to 11 from 0, so 1, 2, 4 and 8 pass, 16 fails, and
        // halving between 8 and 16 tries 12, 10 and 11 and returns 11.
        var toBeat = first ?? Math.Min(from + 1, last);
        if (!fits(toBeat))
        {
            // Without a first guess the failed index is returned as it is.
            if (first is null) return toBeat;
            var high = toBeat;
            do
            {
                // No doubled index up to last fits, so from signals that nothing fits.
                if (high == last) return from;
                high = Math.Min(last, from + (high - from) * 2);
            } while (!fits(high));
            toBeat = high;
        }

        var step = Math.Max(1, toBeat - from);
        while (true)
        {
            var next = Math.Min(last, from + step * 2);
            // The clamp to last made next equal to the previous success, so there is no further
            // room.
            if (next == toBeat) return toBeat;
            if (!fits(next))
            {
                var low = toBeat;
                var high = next;
                while (high - low > 1)
                {
                    var mid = (low + high) / 2;
                    if (fits(mid)) low = mid; else high = mid;
                }
                return low;
            }
            toBeat = next;
            step *= 2;
            if (next == last) return next;
        }
    }

    private static bool FitsLine(List<Point2D> pts, int from, int to, double tol)
    {
        var a = pts[from];
        var d = pts[to] - a;
        var length = d.Length;
        // A zero-length chord fails, so a stretch whose ends coincide is never one line.
        if (length < 1e-9) return false;
        // Besides lying within tol of the chord, points may not fall back along it by more than
        // tol behind the furthest point so far, which rejects chains that double back on
        // themselves.
        var earliest = -tol;
        for (var k = from + 1; k < to; k++)
        {
            var w = pts[k] - a;
            if (Math.Abs((d.X * w.Y) - (d.Y * w.X)) / length > tol) return false;
            var along = ((d.X * w.X) + (d.Y * w.Y)) / length;
            if (along < earliest - tol) return false;
            earliest = Math.Max(earliest, along);
        }
        return true;
    }

    private static SketchArc? ArcOf(List<Point2D> pts, int from, int to, double tol)
    {
        var mid = (from + to) / 2;

        // The circle passes through the first, middle and last points; without a centre the
        // stretch gets no arc.
        var center = SketchMath.Circumcenter(pts[from], pts[mid], pts[to]);
        if (center is null) return null;

        var radius = (pts[from] - center.Value).Length;
        // Arcs whose radius is within tolerance, or over 100000, are rejected.
        if (radius <= tol || radius > 100000) return null;
        double sweep = 0, firstHalf = 0, passing = 0;

        for (var i = from; i <= to; i++)
        {
            if (Math.Abs((pts[i] - center.Value).Length - radius) > tol) return null;
            if (i == to) break;

            var a = pts[i] - center.Value;
            var b = pts[i + 1] - center.Value;
            var step = Math.Atan2((a.X * b.Y) - (a.Y * b.X), (a.X * b.X) + (a.Y * b.Y));

            // Oblouk nesmí měnit směr otáčení.
            if (i > from && Math.Sign(step) != Math.Sign(passing) && Math.Abs(step) * radius > tol) return null;

            if (step != 0) passing = step;
            sweep += step;
            // firstHalf sums the steps from pts[from] up to pts[mid].
            if (i < mid) firstHalf += step;
        }

        var magnitude = Math.Abs(sweep);
        // Sweeps under 0.15 rad or a whole turn give no arc.
        if (magnitude < 0.15 || magnitude >= 2 * Math.PI - 1e-6) return null;

        // Obě poloviny oblouku musí mít podobný úhel.
        var front = Math.Abs(firstHalf);
        var back = Math.Abs(sweep - firstHalf);
        // For example, halves of 1.0 and 0.3 rad give 0.75 < 1.0 and are rejected.
        if (Math.Min(front, back) * 2.5 < Math.Max(front, back)) return null;

        var startAngle = Math.Atan2(pts[from].Y - center.Value.Y, pts[from].X - center.Value.X);
        var endAngle = Math.Atan2(pts[to].Y - center.Value.Y, pts[to].X - center.Value.X);
        // The arc is given by the end it starts from in the positive-angle direction and the
        // unsigned sweep, so a negative sweep starts from the last point.
        return sweep > 0
            ? new SketchArc(center.Value, radius, startAngle, magnitude)
            : new SketchArc(center.Value, radius, endAngle, magnitude);
    }

    // Sousedé pixelu po směru hodinových ručiček od severu:
    //
    //    7 0 1
    //    6   2
    //    5 4 3
    private static readonly int[] RingX = { 0, 1, 1, 1, 0, -1, -1, -1 };
    private static readonly int[] RingY = { -1, -1, 0, 1, 1, 1, 0, -1 };

    /// <summary>Pořadí prohledávání sousedů: nejdřív přímí, pak diagonální.</summary>
    internal static IEnumerable<int> NeighbourOrder()
    {
        // North, east, south and west come first, then the four diagonals.
        for (var i = 0; i < 8; i += 2) yield return i;
        for (var i = 1; i < 8; i += 2) yield return i;
    }

    private static double Length(List<Point2D> pts, bool closed)
    {
        double total = 0;
        for (var i = 1; i < pts.Count; i++) total += (pts[i] - pts[i - 1]).Length;
        // A closed chain also counts the edge back from the last point to the first.
        return closed && pts.Count > 1 ? total + (pts[0] - pts[^1]).Length : total;
    }

    /// <summary>
    /// Dvakrát vyhladí body klouzavým průměrem, jehož okno se zúží tak, aby nezasáhlo do rohů.
    /// </summary>
    private static List<Point2D> SmoothKeepingCorners(List<Point2D> pts, bool closed, int radius)
    {
        var n = pts.Count;
        Point2D At(List<Point2D> list, int i) => list[closed ? ((i % n) + n) % n : Math.Clamp(i, 0, n - 1)];
        // Under 5 points or with a zero radius, the input list itself is returned.
        if (n < 5 || radius <= 0) return pts;

        // Corners are found once on the input and reused in both passes; radius 2 with 100 points
        // gives span 4.
        var corners = Corners(pts, closed, Math.Clamp(radius, 4, Math.Max(4, n / 6)));

        var current = pts;
        for (var pass = 0; pass < 2; pass++)
        {
            var next = new List<Point2D>(n);
            for (var i = 0; i < n; i++)
            {
                // Closed loops cap the window at (n - 1) / 2, so wrap-around does not count a
                // point twice; open chains shrink it near the ends, so both end points stay fixed.
                var local = closed
                    ? Math.Min(radius, (n - 1) / 2)
                    : Math.Min(radius, Math.Min(i, n - 1 - i));
                // The window stops one point short of the nearest corner on either side, and a
                // corner itself gets width 0 and does not move.
                for (var j = 0; j <= local; j++)
                {
                    var ahead = closed ? ((i + j) % n + n) % n : i + j;
                    var behind = closed ? ((i - j) % n + n) % n : i - j;
                    if (!corners[ahead] && !corners[behind]) continue;
                    local = j == 0 ? 0 : j - 1;
                    break;
                }

                var sx = 0d;
                var sy = 0d;
                for (var d = -local; d <= local; d++)
                {
                    var p = At(current, i + d);
                    sx += p.X;
                    sy += p.Y;
                }

                // For example, local 2 averages 5 points.
                var count = (2 * local) + 1;
                next.Add(new Point2D(sx / count, sy / count));
            }
            current = next;
        }

        return current;
    }

    private static bool[] Corners(List<Point2D> pts, bool closed, int span)
    {
        var n = pts.Count;
        Point2D At(int k) => pts[closed ? ((k % n) + n) % n : Math.Clamp(k, 0, n - 1)];

        var sharpness = new double[n];
        for (var i = 0; i < n; i++)
        {
            // Open chains give zero sharpness within span of either end, so no corner is found
            // there.
            if (!closed && (i < span || i >= n - span)) continue;
            // Sharpness is the absolute turn between the chord from span points back and the chord
            // to span points ahead; a right angle gives about 1.57.
            var incoming = pts[i] - At(i - span);
            var outgoing = At(i + span) - pts[i];
            sharpness[i] = Math.Abs(Math.Atan2(
                (incoming.X * outgoing.Y) - (incoming.Y * outgoing.X),
                (incoming.X * outgoing.X) + (incoming.Y * outgoing.Y)));
        }

        var result = new bool[n];
        for (var i = 0; i < n; i++)
        {
            if (sharpness[i] < CornerAngle) continue;

            // Roh je jen místní maximum ostrosti v okolí span.
            var isPeak = true;
            for (var d = -span; d <= span && isPeak; d++)
            {
                var j = closed
                    ? ((i + d) % n + n) % n
                    : Math.Clamp(i + d, 0, n - 1);
                // Equal values go to the lowest index, so a flat run of equal sharpness yields one
                // corner.
                if (sharpness[j] > sharpness[i] || (sharpness[j] == sharpness[i] && j < i))
                    isPeak = false;
            }
            result[i] = isPeak;
        }
        return result;
    }

    /// <summary>Koncový bod prodloužený o <paramref name="distance"/> ve směru posledních bodů.</summary>
    private static Point2D Extended(List<Point2D> pts, bool fromStart, double distance)
    {
        var n = pts.Count;
        // The direction is taken from up to 8 points inward, which steadies it against jitter at
        // the tip.
        var reach = Math.Min(n - 1, 8);
        var tip = fromStart ? pts[0] : pts[n - 1];
        var anchor = fromStart ? pts[reach] : pts[n - 1 - reach];
        var d = tip - anchor;
        var length = d.Length;
        // For example, tip (10,0), anchor (2,0) and distance 1.5 give (11.5,0); when tip and
        // anchor coincide the tip is returned.
        return length < 1e-9 ? tip : new Point2D(tip.X + d.X / length * distance, tip.Y + d.Y / length * distance);
    }

    public static int AutoThreshold(byte[] gray, byte[]? alpha = null)
    {
        var histogram = new long[256];
        long pixels = 0;
        for (var i = 0; i < gray.Length; i++)
        {
            // Pixels with alpha below 128 are left out of the histogram.
            if (alpha is not null && alpha[i] < 128) continue;
            histogram[gray[i]]++;
            pixels++;
        }

        long total = 0, sum = 0, backgroundWeight = 0;
        for (var v = 0; v < 256; v++) total += v * histogram[v];

        // Otsův práh: rozdělí pixely na dvě skupiny s největším rozptylem mezi nimi.
        long weight = backgroundWeight;
        double best = -1;
        int first = 128, last = 128;
        // Threshold t+1 puts values 0..t in the dark class, matching the comparison gray <
        // threshold. The loop stops before 255, so the top value never forms a class alone.
        // Equal scores in a row (every threshold between the two values of a two-grey picture)
        // give the middle of their run.
        for (var t = 0; t < 255; t++)
        {
            weight += histogram[t];
            if (weight == 0) continue;
            // Count of pixels above t.
            var toward = pixels - weight;
            if (toward == 0) break;

            sum += t * histogram[t];
            var backgroundMean = sum / (double)weight;
            var foregroundMean = (total - sum) / (double)toward;
            // Otsu's between-class measure: the product of both counts times the squared
            // difference of the means.
            var between = weight * (double)toward * (backgroundMean - foregroundMean) * (backgroundMean - foregroundMean);

            if (between > best)
            {
                first = last = t + 1;
                best = between;
            }
            else if (between == best && last == t) last = t + 1;
        }

        // Returns 128 when no threshold splits the pixels, as for a single grey value or no opaque
        // pixels. For a picture of only 50 and 200, every threshold from 51 to 200 scores the
        // same, giving (51 + 200) / 2 = 125.
        return Math.Clamp((first + last) / 2, 1, 254);
    }

    /// <summary>Odhadne, zda je obraz světlý na tmavém pozadí, podle pixelů na okraji.</summary>
    public static bool LooksInverted(byte[] gray, int width, int height, int threshold, byte[]? alpha = null)
    {
        int dark = 0;
        int count = 0;
        // Counts only opaque pixels, and among them those darker than the threshold.
        void Pixel(int i)
        {
            if (alpha is not null && alpha[i] < 128) return;
            count++;
            if (gray[i] < threshold) dark++;
        }

        // The four corner pixels are sampled twice, giving 2 × (width + height) samples.
        for (var x = 0; x < width; x++)
        {
            Pixel(x);
            Pixel(((height - 1) * width) + x);
        }
        for (var y = 0; y < height; y++)
        {
            Pixel(y * width);
            Pixel((y * width) + width - 1);
        }

        // At least half of the samples must be opaque, and over half of those dark; a 100×50 image
        // needs 150 opaque samples. An empty image returns false.
        return count * 2 >= 2 * (width + height) && dark * 2 > count;
    }

    /// <summary>
    /// Points are in padded pixel coordinates. Start and End are node indices, or -1 for a free end
    /// or a closed loop.
    /// </summary>
    private sealed class Branch
    {
        public required List<Point2D> Points { get; set; }

        public bool Closed { get; set; }

        public int Start { get; set; } = -1;

        public int End { get; set; } = -1;
    }
}
