using System.Runtime.CompilerServices;
using PelmeTix.Geometry;

namespace PelmeTix.Domain;

/// <summary>Computes the skeleton cut courses through a nest. There are <c>count</c> cuts perpendicular to
/// the gravity direction, dividing the used area into <c>count</c> + 1 parts, and optionally as many along
/// it. Every cut is a connected zigzag: it runs straight through free material and takes the shorter way
/// around each placement it meets. Each cut's position is searched in a window around its target. The
/// shortest feasible course wins, centred in the run of equally short positions.</summary>
public static class SkeletonCuts
{
    /// <summary>
    /// Entries are keyed weakly on the sheet, so they go away with it; each sheet holds only its
    /// most recent key and result.
    /// </summary>
    private static readonly ConditionalWeakTable<SheetLayout, CacheEntry> Cache = new();

    private sealed class CacheEntry
    {
        public (SheetStock Stock, NestingGravity Gravity, int Count, double Spacing, SkeletonCutDirection Direction)? Key { get; set; }
        public object? Parts { get; set; }
        public IReadOnlyList<IReadOnlyList<Point2D>>? Value { get; set; }
    }

    // Added to the cost of an infeasible course: a placement straddling either end of the section, or an
    // arc leaving the window. A course costing at least this much is rejected.
    private const double Penalty = 1e7;

    public static IReadOnlyList<IReadOnlyList<Point2D>> Compute(ProjectState state, SheetLayout sheet, SheetStock stock, NestingGravity gravity, int count, SkeletonCutDirection direction = SkeletonCutDirection.Across)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(stock);
        if (count <= 0 || sheet.Placements.Count == 0)
            return Array.Empty<IReadOnlyList<Point2D>>();
        gravity = SheetGeometry.SheetGravity(state, sheet, gravity);
        double spacing = state.Technology.NestingSpacingMm;
        var key = (stock, gravity, count, spacing, direction);
        var entry = Cache.GetOrCreateValue(sheet);
        // The lookup and the store take separate locks and the computation runs outside both, so
        // two threads may compute the same sheet at once; the last one to store wins, and each
        // returns its own result.
        lock (entry)
            if (entry.Key is { } cached && cached.Equals(key) && ReferenceEquals(entry.Parts, state.Parts))
                return entry.Value!;
        var result = ComputeCore(state, sheet, stock, gravity, count, spacing, direction);
        lock (entry)
        {
            entry.Key = key;
            entry.Parts = state.Parts;
            entry.Value = result;
        }
        return result;
    }

    /// <summary>Returns the cached cut courses for the current gravity and stock, when <see cref="Compute"/>
    /// has already produced them (the last computation for a sheet wins). It never computes.</summary>
    public static bool TryGetCached(ProjectState state, SheetLayout sheet, SheetStock stock, NestingGravity gravity, int count, out IReadOnlyList<IReadOnlyList<Point2D>> paths)
        => TryGetCached(state, sheet, stock, gravity, count, SkeletonCutDirection.Across, out paths);

    public static bool TryGetCached(ProjectState state, SheetLayout sheet, SheetStock stock, NestingGravity gravity, int count, SkeletonCutDirection direction, out IReadOnlyList<IReadOnlyList<Point2D>> paths)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(sheet);
        paths = Array.Empty<IReadOnlyList<Point2D>>();
        if (count <= 0 || sheet.Placements.Count == 0)
            return true;
        gravity = SheetGeometry.SheetGravity(state, sheet, gravity);
        var key = (stock, gravity, count, state.Technology.NestingSpacingMm, direction);
        if (!Cache.TryGetValue(sheet, out var entry))
            return false;
        lock (entry)
        {
            if (entry.Key is not { } k || !k.Equals(key) || !ReferenceEquals(entry.Parts, state.Parts) || entry.Value is null)
                return false;
            paths = entry.Value;
            return true;
        }
    }

    private static IReadOnlyList<IReadOnlyList<Point2D>> ComputeCore(ProjectState state, SheetLayout sheet, SheetStock stock, NestingGravity gravity, int count, double spacingMm, SkeletonCutDirection direction)
    {
        var used = SheetGeometry.UsedExtent(state, sheet, gravity);
        if (used is not > 1) return Array.Empty<IReadOnlyList<Point2D>>();
        bool vertical = gravity is NestingGravity.Left or NestingGravity.Right;
        bool reversed = gravity is NestingGravity.Right or NestingGravity.Top;
        var sheetBox = SheetGeometry.SheetShape(stock).Bounds;
        // A part's near edge sits exactly "spacing" from its neighbour; clearing must respect spacing with
        // a little margin, never more, or on a full-length tilted part the target step degenerates to nothing.
        long clearance = GeoUnits.ToInternal(Math.Max(0.05, spacingMm / 2 - Math.Max(0.1, spacingMm * 0.05)));
        long simplify = GeoUnits.ToInternal(0.1); // a 45° coil's hundreds of ~0.14 mm segments collapse to the few real corners; the offset cannot cling to sub-tolerance wiggles
        var clearedShapes = new List<Shape>();
        foreach (var pl in sheet.Placements)
        {
            var s = state.PlacedShape(pl);
            if (s is null) continue;
            // Simplification falls back to the original outline when it returns null.
            var simple = PolygonOps.SimplifyRdp(s.Outer, simplify) ?? s.Outer;
            clearedShapes.AddRange(PolygonOps.Offset(new Shape(simple), clearance));
        }
        if (clearedShapes.Count == 0)
            return Array.Empty<IReadOnlyList<Point2D>>();
        // Overlapping offsets are merged so each cluster becomes one obstacle; only outer rings
        // with at least three points are kept.
        var rings = PolygonOps.UnionMany(clearedShapes).Select(s => s.Outer.Points.ToArray()).Where(r => r.Length >= 3).ToList();
        var paths = new List<IReadOnlyList<Point2D>>();
        if (direction is not SkeletonCutDirection.Along)
        {
        var obstacles = Obstacles(vertical);
        double targetMin = Mm(vertical ? sheetBox.MinX : sheetBox.MinY), targetMax = Mm(vertical ? sheetBox.MaxX : sheetBox.MaxY);
        double alongMin = Mm(vertical ? sheetBox.MinY : sheetBox.MinX), alongMax = Mm(vertical ? sheetBox.MaxY : sheetBox.MaxX);
        for (int i = 1; i <= count; i++)
        {
            // The used extent is split into count + 1 equal parts; with 900 mm used and count 2,
            // targets lie at 300 and 600 mm from the gravity edge.
            double target = used!.Value * i / (count + 1);
            double targetValue = reversed ? targetMax - target : targetMin + target;
            // The section width, used / (count + 1), sets the search half-width via Best.
            var path = Best(obstacles, targetValue, used.Value / (count + 1), targetMin, targetMax, alongMin, alongMax);
            if (path is not null) paths.Add(path.Select(p => vertical ? new Point2D(p.a, p.t) : new Point2D(p.t, p.a)).ToList());
        }
        }
        if (direction is not SkeletonCutDirection.Across)
        {
        bool alongVertical = !vertical;
        var obstacles = Obstacles(alongVertical);
        double targetMin = Mm(alongVertical ? sheetBox.MinX : sheetBox.MinY), targetMax = Mm(alongVertical ? sheetBox.MaxX : sheetBox.MaxY);
        double alongMin = Mm(alongVertical ? sheetBox.MinY : sheetBox.MinX), alongMax = Mm(alongVertical ? sheetBox.MaxY : sheetBox.MaxX);
        // Along cuts span the used depth plus half a spacing, capped at the sheet length.
        double usedAlong = Math.Min(alongMax - alongMin, used!.Value + spacingMm / 2);
        double targetValue = reversed ? alongMax - usedAlong : alongMin;
        double targetExtent = targetMax - targetMin;
        for (int i = 1; i <= count; i++)
        {
            // Along cuts divide the whole sheet width evenly, not just the used part.
            double a = targetMin + targetExtent * i / (count + 1);
            var path = Best(obstacles, a, targetExtent / (count + 1), targetMin, targetMax, targetValue, reversed ? alongMax : targetValue + usedAlong);
            if (path is not null) paths.Add(path.Select(p => alongVertical ? new Point2D(p.a, p.t) : new Point2D(p.t, p.a)).ToList());
        }
        }
        return paths;

        // Rings are swapped into (a, t) coordinates so that a is the section coordinate and t runs
        // along the cut.
        List<Obstacle> Obstacles(bool axisIsX) => rings
            .Select(r => r.Select(p => axisIsX ? (Mm(p.X), Mm(p.Y)) : (Mm(p.Y), Mm(p.X))).ToArray())
            .Select(r => new Obstacle(r, r.Min(p => p.Item1), r.Max(p => p.Item1)))
            .ToList();
    }

    // Best section position for one cut near `target`: trace (a, direction) around every placement (shorter
    // arc) and pick the position minimising the course length subject to feasibility; samples alternate
    // outwards from the target, so among equal costs the one nearest the target is found first.
    private static List<(double a, double t)>? Best(List<Obstacle> obstacles, double target, double section, double aMin, double aMax, double tMin, double tMax)
    {
        // Search window around the target, kept 5 mm inside the sheet edges.
        double half = Math.Max(15, section * 0.35);
        double lo = Math.Max(aMin + 5, target - half), hi = Math.Min(aMax - 5, target + half);
        // An empty window, as on a sheet narrower than 10 mm, yields no cut.
        if (hi < lo) return null;
        const int steps = 360;
        List<(double a, double t)>? best = null;
        double bestCost = double.MaxValue;
        double bestA = target;
        var plan = new List<(double a, double cost)>(steps + 1);
        for (int k = 0; k <= steps; k++)
        {
            // Samples go 0, -1, +1, -2, +2, … grid steps from the target, (k + 1) / 2 being
            // integer division; with 360 steps over a 30 mm window one step is about 0.083 mm.
            // Samples outside [lo, hi] are skipped, so a target near one edge only searches the
            // other side.
            double a = (k + 1) / 2 * (hi - lo) / steps * (k % 2 == 0 ? 1 : -1);
            double c = target + a;
            if (c < lo || c > hi) continue;
            double pc = double.MaxValue;
            foreach (var (path, cost) in new (List<(double a, double t)>?, double)[] { Trace(obstacles, c, aMin, aMax, tMin, tMax), TraceFollow(obstacles, c, lo, hi, aMin, aMax, tMin, tMax) })
            {
                pc = Math.Min(pc, cost);
                // The 1e-6 tolerance means a later sample only wins if it is strictly cheaper, so
                // among equal costs the one found first, nearest the target, is kept.
                if (cost < bestCost - 1e-6) { bestCost = cost; best = path; bestA = c; }
            }
            plan.Add((c, pc));
        }
        // Centre of the run of equal-cost sections nearest the chosen one: the physical optimum (the clear
        // direct run, identical at every grid resolution) rather than whichever grid sample happened first.
        if (best is not null && bestCost < Penalty)
        {
            double step = (hi - lo) / steps;
            var cheap = plan.Where(c => c.cost <= bestCost + 1e-6).Select(c => c.a).OrderBy(a => a).ToList();
            int j = cheap.FindIndex(a => Math.Abs(a - bestA) < 1e-9);
            if (j >= 0)
            {
                // Neighbouring cheap samples at most 1.5 steps apart count as one run; a gap of
                // two or more steps ends it, so the centre never jumps across a costlier position.
                int from = j; while (from > 0 && cheap[from] - cheap[from - 1] <= step * 1.5) from--;
                int to = j; while (to < cheap.Count - 1 && cheap[to + 1] - cheap[to] <= step * 1.5) to++;
                double mid = (cheap[from] + cheap[to]) / 2;
                if (Math.Abs(mid - bestA) > 1e-6)
                {
                    // The centre is re-traced and taken only if one of its traces is as cheap as
                    // the best; otherwise the sample nearest the target stays.
                    foreach (var (path, cost) in new (List<(double a, double t)>?, double)[] { Trace(obstacles, mid, aMin, aMax, tMin, tMax), TraceFollow(obstacles, mid, lo, hi, aMin, aMax, tMin, tMax) })
                        if (cost <= bestCost + 1e-6) { best = path; bestCost = Math.Min(bestCost, cost); break; }
                }
            }
        }
        // Any course costing Penalty or more is rejected, so Best returns null and that cut is
        // left out.
        return best is not null && bestCost < Penalty ? best : null;
    }

    // Sweep the section along t; at each obstacle it enters, wrap around the shorter arc from the entry
    // crossing to the last crossing and continue on the same section. Returns the (a, t) path and its cost
    // in millimetres. Besides the length, the cost carries a penalty for a placement straddling either end
    // and for an arc leaving the window.
    private static (List<(double a, double t)>? path, double cost) Trace(List<Obstacle> obstacles, double a, double aMin, double aMax, double tMin, double tMax)
    {
        var hits = obstacles
            .Where(o => o.MinA <= a && a <= o.MaxA)
            .Select(o => o.Ring)
            .ToList();
        var hitCrossings = new List<(double t, int edge)>[hits.Count];
        for (int h = 0; h < hits.Count; h++)
        {
            var ring = hits[h];
            List<(double t, int edge)>? list = null;
            for (int i = 0; i < ring.Length; i++)
            {
                var p = ring[i];
                var q = ring[(i + 1) % ring.Length];
                // The half-open test counts a vertex lying exactly on the section once, not twice,
                // keeping crossing counts even for closed rings.
                if ((p.a <= a && a < q.a) || (q.a <= a && a < p.a))
                {
                    double ct = p.t + (a - p.a) / (q.a - p.a) * (q.t - p.t);
                    (list ??= new List<(double t, int edge)>()).Add((ct, i));
                }
            }
            list?.Sort((x, y) => x.t.CompareTo(y.t));
            hitCrossings[h] = list!;
        }
        double cost = 0;
        foreach (var h in hitCrossings)
        {
            if (h is null) continue;
            // An odd number of crossings beyond either end means the section begins or ends inside
            // that placement.
            if ((h.Count(x => x.t < tMin) % 2 == 1) || (h.Count(x => x.t > tMax) % 2 == 1))
                cost += Penalty;
        }
        var path = new List<(double a, double t)> { (a, tMin) };
        double cursor = tMin;
        while (true)
        {
            int hitIndex = -1;
            double dt = double.MaxValue;
            for (int h = 0; h < hits.Count; h++)
            {
                var crossings = hitCrossings[h];
                if (crossings is null) continue;
                foreach (var c in crossings)
                {
                    if (c.t <= cursor + 1e-9) continue;
                    // Crossings are sorted by t, so once one lies beyond the nearest found so far
                    // the rest of that list can be skipped.
                    if (c.t >= dt) break;
                    dt = c.t; hitIndex = h;
                    break;
                }
            }
            if (hitIndex < 0 || dt >= tMax) break;
            var hit = hitCrossings[hitIndex];
            // The cut leaves at the last crossing of that ring, not the next one, so every pocket
            // and re-entry of a concave outline is skipped in a single arc.
            var entry = hit[hit.Count - 1];
            var drop = hit.First(c => c.t > cursor + 1e-9);
            // When the first crossing ahead is already the last one, nothing remains to go around
            // and the cursor simply moves past it.
            if (entry.t <= drop.t + 1e-9)
            {
                cursor = drop.t;
                continue;
            }
            path.Add((a, drop.t));
            foreach (var p in ShorterArc(hits[hitIndex], drop.edge, entry.edge))
            {
                // Arc points more than 0.5 mm outside the sheet window are penalised rather than
                // dropped, so the course stays connected but loses to any feasible one.
                if (p.t < tMin - 0.5 || p.t > tMax + 0.5 || p.a < aMin - 0.5 || p.a > aMax + 0.5) cost += Penalty;
                path.Add(p);
            }
            path.Add((a, entry.t));
            cursor = entry.t;
        }
        path.Add((a, tMax));

        for (int k = 1; k < path.Count; k++)
        {
            double da = path[k].a - path[k - 1].a, dt = path[k].t - path[k - 1].t;
            cost += Math.Sqrt(da * da + dt * dt);
        }
        return (path, cost);
    }

    // Follow variant: after wrapping around a placement the cut goes on from where the arc left it, so its
    // section may shift. A section leaving the band [lo, hi] makes the course infeasible (cost
    // double.MaxValue); an end inside a placement costs a penalty.
    private static (List<(double a, double t)>? path, double cost) TraceFollow(List<Obstacle> obstacles, double a, double lo, double hi, double aMin, double aMax, double tMin, double tMax)
    {
        double cost = 0;
        var path = new List<(double a, double t)> { (a, tMin) };
        if (InsideAt(obstacles, a, tMin, tMin, tMax)) cost += Penalty;
        double cursor = tMin;
        // The iteration cap, 4 per obstacle plus 8, bounds the loop should a shifted section keep
        // meeting the same rings.
        for (int iter = 0; iter < 4 * obstacles.Count + 8; iter++)
        {
            int hitIndex = -1, entryEdge = 0, exitEdge = 0; double dt = double.MaxValue, endAhead = 0;
            for (int h = 0; h < obstacles.Count; h++)
            {
                var o = obstacles[h];
                if (a < o.MinA || a > o.MaxA) continue;
                var hits = Hits(o.Ring, a);
                if (hits is null) continue;
                foreach (var c in hits)
                {
                    if (c.t <= cursor + 1e-9) continue;
                    // A crossing that is the ring's last one ahead offers nothing to go around and
                    // ends the search in that ring.
                    if (c.t >= dt || hits[hits.Count - 1].t <= c.t + 1e-9) break;
                    dt = c.t; hitIndex = h; entryEdge = c.edge; endAhead = hits[hits.Count - 1].t; exitEdge = hits[hits.Count - 1].edge;
                    break;
                }
            }
            if (hitIndex < 0 || dt >= tMax) break;
            path.Add((a, dt));
            var ring = obstacles[hitIndex].Ring;
            var exitLoop = ShorterArc(ring, entryEdge, exitEdge);
            if (exitLoop.Count == 0) { path.Add((a, endAhead)); cursor = endAhead; continue; }
            foreach (var p in exitLoop)
            {
                if (p.t < tMin - 0.5 || p.t > tMax + 0.5 || p.a < aMin - 0.5 || p.a > aMax + 0.5) cost += Penalty;
                path.Add(p);
            }
            var exit = exitLoop[exitLoop.Count - 1];
            // If the arc ends further along t, the cut continues on the arc's section; leaving
            // [lo, hi] rejects it outright, since double.MaxValue can never win.
            if (exit.t > dt + 1e-9) { a = exit.a; cursor = exit.t; if (a < lo || a > hi) return (path, double.MaxValue); }
            else { path.Add((a, endAhead)); cursor = endAhead; }
        }
        if (InsideAt(obstacles, a, tMax, tMin, tMax)) cost += Penalty;
        path.Add((a, tMax));
        for (int k = 1; k < path.Count; k++)
        {
            double da = path[k].a - path[k - 1].a, dt = path[k].t - path[k - 1].t;
            cost += Math.Sqrt(da * da + dt * dt);
        }
        return (path, cost);
    }

    private static List<(double t, int edge)>? Hits((double a, double t)[] ring, double a)
    {
        List<(double t, int edge)>? list = null;
        for (int i = 0; i < ring.Length; i++)
        {
            var p = ring[i];
            var q = ring[(i + 1) % ring.Length];
            if ((p.a <= a && a < q.a) || (q.a <= a && a < p.a))
                (list ??= new List<(double t, int edge)>()).Add((p.t + (a - p.a) / (q.a - p.a) * (q.t - p.t), i));
        }
        list?.Sort((x, y) => x.t.CompareTo(y.t));
        return list;
    }

    private static bool InsideAt(List<Obstacle> obstacleList, double a, double t, double tMin, double tMax)
        => obstacleList.Any(o =>
        {
            if (a < o.MinA || a > o.MaxA) return false;
            var hits = Hits(o.Ring, a);
            // An odd number of crossings before t means t lies inside the ring.
            return hits is not null && hits.Count(c => c.t < t) % 2 == 1;
        });

    // Arc along the ring from the entry edge to the exit edge, preferring the shorter of the two ways round.
    private static List<(double a, double t)> ShorterArc((double a, double t)[] ring, int entryEdge, int exitEdge)
    {
        int n = ring.Length;
        var arc = new List<(double a, double t)>();
        for (int i = (entryEdge + 1) % n; ; i = (i + 1) % n)
        {
            arc.Add(ring[i]);
            // The count guard stops the walk after n + 1 points if exitEdge is never reached.
            if (i == exitEdge || arc.Count > n) break;
        }
        var other = new List<(double a, double t)>();
        // Going backwards, the arc begins at the entry edge's own start vertex and stops once
        // exitEdge + 1 has been added.
        for (int i = entryEdge; ; i = (i - 1 + n) % n)
        {
            if (i == exitEdge) break;
            other.Add(ring[i]);
            if (other.Count > n || (i - 1 + n) % n == exitEdge) break;
        }
        double Length(List<(double a, double t)> pts)
        {
            double len = 0;
            for (int i = 1; i < pts.Count; i++)
            {
                double da = pts[i].a - pts[i - 1].a, dt = pts[i].t - pts[i - 1].t;
                len += Math.Sqrt(da * da + dt * dt);
            }
            return len;
        }
        return Length(arc) <= Length(other) ? arc : other;
    }

    private static double Mm(long v) => GeoUnits.ToMillimeters(v);

    private sealed record Obstacle((double a, double t)[] Ring, double MinA, double MaxA);
}
