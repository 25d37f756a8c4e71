using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

/// <summary>
/// Groups a sketch's entities into ordered open polyline chains by joining coincident endpoints.
/// </summary>
public static class SketchPaths
{
    /// <summary>
    /// Returns open chains (each a flattened polyline, longest first) covering <paramref name="sketch"/> — its dimension
    /// entities excluded. Shape-only segments; full circles don't participate.
    /// </summary>
    /// <param name="tolerance">Arc-flattening chord tolerance (document units); smaller = smoother.</param>
    /// <param name="joinTolerance">Endpoint-coincidence tolerance for joining shared vertices (document units).</param>
    public static List<List<Point2D>> OpenChains(Sketch sketch, double tolerance = 0.05, double joinTolerance = 0.01)
    {
        var segments = new List<CurveSegment>();
        foreach (var entity in sketch.Entities)
        {
            if (entity is SketchDimension)
                continue;
            foreach (var seg in entity.Segments())
            {
                if (seg is ArcSegment { IsFullCircle: true })
                    continue;
                // Zero-length segments are dropped so they cannot form spurious endpoint keys.
                if (seg.Length > 1e-9)
                    segments.Add(seg);
            }
        }

        // Index every segment under its two endpoint keys.
        (long X, long Y) Key(Point2D p) => ((long)Math.Round(p.X / joinTolerance), (long)Math.Round(p.Y / joinTolerance));
        var ends = new Dictionary<(long X, long Y), List<int>>();
        void IndexEnd((long X, long Y) c, int i)
        {
            if (!ends.TryGetValue(c, out var capture))
                ends[c] = capture = new List<int>();
            capture.Add(i);
        }
        for (int i = 0; i < segments.Count; i++)
        {
            IndexEnd(Key(segments[i].Start), i);
            IndexEnd(Key(segments[i].End), i);
        }

        var used = new bool[segments.Count];
        var chains = new List<(double Length, List<Point2D> Points)>();

        // Walk from every endpoint key held by exactly one segment, extending until we hit a dead end / fork / loop.
        foreach (var (key, ids) in ends)
        {
            // Only keys held by a single segment start a walk, so a closed loop, where every key
            // is shared by two segments, never yields a chain.
            if (ids.Count != 1 || used[ids[0]])
                continue;

            var points = new List<Point2D>();
            double length = 0;
            int current = ids[0];
            var key0 = key;
            while (current >= 0 && !used[current])
            {
                used[current] = true;
                // Orient the segment so it starts at the key the walk arrived on; otherwise the
                // flattened points would run backwards.
                var seg = Key(segments[current].Start) == key0 ? segments[current] : segments[current].Reversed();
                if (points.Count == 0)
                    points.Add(seg.Start);
                seg.AppendFlattened(points, tolerance, true);
                length += seg.Length;
                key0 = Key(seg.End);
                current = -1;
                // Continue only through a key shared by exactly two segments; with three or more
                // the next piece is ambiguous, so the chain ends here.
                if (ends.TryGetValue(key0, out var next) && next.Count == 2) // a fork (3+) stops the walk — treat as ambiguous
                {
                    foreach (var id in next)
                        if (!used[id])
                        {
                            current = id; break;
                        }
                }
            }

            // A walk that produced fewer than two points is not kept as a chain.
            if (points.Count >= 2)
                chains.Add((length, points));
        }

        // Sorting uses the summed segment lengths, not the flattened polyline length.
        return chains.OrderByDescending(c => c.Length).Select(c => c.Points).ToList();
    }
}
