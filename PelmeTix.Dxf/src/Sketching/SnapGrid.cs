using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

/// <summary>
/// Uniform grid over the sketch's geometry (~128 cells across), built lazily per
/// Sketch instance and cached until the instance is discarded. Snap queries visit only
/// entities in cells overlapping the query reach instead of every entity. Each entity is
/// indexed by its bounds plus, for circles and arcs, the cell of its center. Entities whose
/// bounds cover more than 4096 cells are also kept in a list that every query returns.
/// </summary>
internal sealed class SnapGrid
{
    /// <summary>
    /// Entity count from which the grid is meant to be used; left non-readonly so it can be changed
    /// at run time.
    /// </summary>
    internal static int MinEntities = 2000;

    /// <summary>
    /// Weak keys let a cached grid die with its Sketch, so edits that replace the Sketch instance
    /// always get a fresh grid.
    /// </summary>
    private static readonly ConditionalWeakTable<Sketch, SnapGrid> Cache = new();

    private readonly Dictionary<(int, int), List<SketchEntity>> _cells = new();
    private readonly List<SketchEntity> _large = new();
    private readonly double _size;

    private SnapGrid(Sketch sketch)
    {
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var e in sketch.Entities)
            e.ExtendBounds(ref minX, ref minY, ref maxX, ref maxY);

        double span = Math.Max(maxX - minX, maxY - minY);
        // About 128 cells across the longer side; an empty or non-finite extent falls back to a
        // cell size of 1.
        _size = span > 0 && double.IsFinite(span) ? span / 128.0 : 1.0;

        foreach (var e in sketch.Entities)
        {
            // Text and dimensions are never indexed, so Query never returns them.
            if (e is SketchText or SketchDimension) continue;
            double eMinX = double.MaxValue, eMinY = double.MaxValue, eMaxX = double.MinValue, eMaxY = double.MinValue;
            e.ExtendBounds(ref eMinX, ref eMinY, ref eMaxX, ref eMaxY);
            // Entities with infinite or NaN bounds are skipped entirely.
            if (double.IsFinite(eMinX + eMinY + eMaxX + eMaxY))
            {
                int ix0 = Index(eMinX), iy0 = Index(eMinY), ix1 = Index(eMaxX), iy1 = Index(eMaxY);
                // Long product avoids int overflow on huge spans; such entities are returned by
                // every query.
                if ((long)(ix1 - ix0 + 1) * (iy1 - iy0 + 1) > 4096)
                {
                    _large.Add(e);
                    Add((ix0, iy0), e);
                    Add((ix1, iy1), e);
                }
                else
                    for (int ix = ix0; ix <= ix1; ix++)
                        for (int iy = iy0; iy <= iy1; iy++)
                            Add((ix, iy), e);

                // Centres are indexed separately so centre and quadrant snaps are found even when
                // the query misses the outline.
                Point2D? quadrantCenter = e switch { SketchCircle c => c.Center, SketchArc a => a.Center, _ => null };
                if (quadrantCenter is { } qc)
                    Add((Index(qc.X), Index(qc.Y)), e);
            }
        }
    }

    /// <summary>
    /// Clamped so far-off coordinates cannot overflow the int cast.
    /// </summary>
    private int Index(double v) => (int)Math.Clamp(Math.Floor(v / _size), -1 << 30, (1 << 30) - 1);

    private void Add((int, int) key, SketchEntity e)
    {
        if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = [];
        // An entity's additions to a cell are consecutive, so a duplicate is always the list's tail.
        if (list.Count == 0 || !ReferenceEquals(list[^1], e)) list.Add(e);
    }

    /// <summary>Cached per Sketch.</summary>
    public static SnapGrid For(Sketch sketch)
        => Cache.GetValue(sketch, static s => new SnapGrid(s));

    /// <summary>Entities that may hold a snap within <paramref name="reach"/> of <paramref name="p"/>.</summary>
    public IEnumerable<SketchEntity> Query(Point2D p, double reach)
    {
        var seen = new HashSet<SketchEntity>(ReferenceEqualityComparer.Instance);
        int x0 = Index(p.X - reach), x1 = Index(p.X + reach), y0 = Index(p.Y - reach), y1 = Index(p.Y + reach);
        foreach (var e in _large)
            if (seen.Add(e)) yield return e;
        // When the query covers more cells than are occupied, scanning every stored list is
        // cheaper than probing empty cells.
        if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) > _cells.Count + 16)
        {
            foreach (var list in _cells.Values)
                foreach (var e in list)
                    if (seen.Add(e)) yield return e;
        }
        else
        {
            for (int ix = x0; ix <= x1; ix++)
                for (int iy = y0; iy <= y1; iy++)
                    if (_cells.TryGetValue((ix, iy), out var list))
                        foreach (var e in list)
                            if (seen.Add(e)) yield return e;
        }
    }
}
