/*
 * Keeps an immutable set of sketch entities and constraints, where every edit returns a new copy
 * and leaves the original untouched. Removing ids cascades: constraints that name a removed id or
 * reference a removed entity are dropped, and any dimension pointing at a removed entity is
 * detached. Bounds asks each entity to widen shared extremes. OpenEnds gathers the endpoints of
 * cut segments and uses a spatial grid to find those that no other end meets.
 */
using System.Collections.Immutable;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

public sealed record Sketch
{
    public static Sketch Empty { get; } = new();

    public ImmutableList<SketchEntity> Entities { get; init; } = ImmutableList<SketchEntity>.Empty;

    public ImmutableList<SketchConstraint> Constraints { get; init; } = ImmutableList<SketchConstraint>.Empty;

    public Sketch Add(SketchEntity e) => this with { Entities = Entities.Add(e) };

    public Sketch AddRange(IEnumerable<SketchEntity> e) => this with { Entities = Entities.AddRange(e) };

    public Sketch Remove(Guid id) => Remove([id]);

    public Sketch Remove(IEnumerable<Guid> ids)
    {
        // The set can hold both entity and constraint ids, and repeated ids collapse into one
        // entry.
        var gone = ids.ToHashSet();
        var entities = Entities.RemoveAll(e => gone.Contains(e.Id));
        var constraints = Constraints.RemoveAll(c => gone.Contains(c.Id)
                                                     || c.Entities().Any(gone.Contains));
        // A dimension that referenced a deleted entity must not resolve through it any more.
        if (entities.Count != Entities.Count)
            entities = entities.ConvertAll(e => e is SketchDimension d
                                                && DimensionRefs(d).Any(gone.Contains)
                                                    ? Unbind(d) : e);
        return this with { Entities = entities, Constraints = constraints };
    }

    // The entities a dimension resolves its endpoints/center through — the same ids Sketch.Remove checks.
    public static IEnumerable<Guid> DimensionRefs(SketchDimension d)
    {
        // Yields references in the order Ref1, Ref2, Target, Target2 and skips nulls, so the same
        // id can appear more than once.
        if (d.Ref1 is { } r1) yield return r1.Entity;
        if (d.Ref2 is { } r2) yield return r2.Entity;
        if (d.Target is { } t) yield return t;
        if (d.Target2 is { } t2) yield return t2;
    }

    // Converts a dimension to its detached form: every entity reference is cleared.
    public static SketchDimension Unbind(SketchDimension d) => d with
    {
        Ref1 = null,
        Ref2 = null,
        Target = null,
        Target2 = null,
    };

    public Sketch AddConstraint(SketchConstraint c) => this with { Constraints = Constraints.Add(c) };

    public Sketch AddConstraints(IEnumerable<SketchConstraint> c) => this with { Constraints = Constraints.AddRange(c) };

    public SketchConstraint? FindConstraint(Guid id) => Constraints.Find(c => c.Id == id);

    public Sketch Replace(SketchEntity e)
    {
        // Matches by Id only. An unknown id returns this same instance rather than adding the
        // entity.
        int index = Entities.FindIndex(x => x.Id == e.Id);
        return index < 0 ? this : this with { Entities = Entities.SetItem(index, e) };
    }

    public SketchEntity? Find(Guid id) => Entities.Find(e => e.Id == id);

    public (Point2D Min, Point2D Max)? Bounds
    {
        get
        {
            // An empty sketch gives null instead of the inverted sentinel extremes below.
            if (Entities.Count == 0) return null;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var entity in Entities)
                entity.ExtendBounds(ref minX, ref minY, ref maxX, ref maxY);
            return (new Point2D(minX, minY), new Point2D(maxX, maxY));
        }
    }

    /// <summary>
    /// Only Cut-layer entities count here, and perforated ones are left out.
    /// </summary>
    public IEnumerable<CurveSegment> CutSegments() =>
        Entities.Where(e => e.Layer == SketchLayer.Cut && !e.IsPerforation).SelectMany(e => e.Segments());

    /// <summary>Cut-segment endpoints that no other segment end meets within the tolerance.
    /// Full circles have no ends, so they are never reported.</summary>
    public IReadOnlyList<Point2D> OpenEnds(double tolerance = 0.01)
    {
        var ends = new List<Point2D>();
        foreach (var s in CutSegments())
        {
            // A full circle has coinciding ends that would pair with each other and hide a real
            // gap, so it is skipped.
            if (s is ArcSegment a && a.IsFullCircle) continue;
            ends.Add(s.Start);
            ends.Add(s.End);
        }

        var grid = new Dictionary<(long X, long Y), List<int>>();
        // The cell size equals the tolerance, with a floor so zero does not divide by zero. Any
        // end within tolerance then lies in the same or an adjacent cell, which is why a 3×3 block
        // is searched.
        double size = Math.Max(tolerance, 1e-9);
        (long X, long Y) Key(Point2D p) => ((long)Math.Floor(p.X / size), (long)Math.Floor(p.Y / size));
        for (int i = 0; i < ends.Count; i++)
        {
            var k = Key(ends[i]);
            if (!grid.TryGetValue(k, out var list)) grid[k] = list = new List<int>(2);
            list.Add(i);
        }

        var result = new List<Point2D>();
        for (int i = 0; i < ends.Count; i++)
        {
            var (kx, ky) = Key(ends[i]);
            // The count includes the end itself at distance zero, so 1 means it has no partner.
            // For two lines meeting at (5,0), each end there counts 2, while a free end at (0,0)
            // counts 1 and is reported.
            int count = 0;
            // The break only leaves the bucket loop, and the count < 2 guards stop the cell loops.
            for (long dx = -1; dx <= 1 && count < 2; dx++)
                for (long dy = -1; dy <= 1 && count < 2; dy++)
                    if (grid.TryGetValue((kx + dx, ky + dy), out var bucket))
                        foreach (int j in bucket)
                            if ((ends[i] - ends[j]).Length <= tolerance && ++count >= 2)
                                break;
            if (count == 1) result.Add(ends[i]);
        }
        return result;
    }
}
