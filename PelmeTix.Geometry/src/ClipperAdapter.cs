using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace PelmeTix.Geometry;

/// <summary>
/// The single conversion point between the Clipper2 types
/// (<see cref="Path64"/>/<see cref="Paths64"/>/<see cref="PolyTree64"/>) and the
/// engine's polygons and shapes. Every conversion allocates.
/// </summary>
internal static class ClipperAdapter
{
    /// <summary>Engine polygon to a copy of its points as a Clipper2 path.</summary>
    public static Path64 ToPath64(Polygon polygon)
    {
        // Capacity is preset to the point count so the path does not reallocate while filling.
        var path = new Path64(polygon.Count);
        foreach (var p in polygon.Points)
            path.Add(new Point64(p.X, p.Y));
        return path;
    }

    /// <summary>Appends a shape's outer ring and each hole to <paramref name="paths"/>, translated by (<paramref name="dx"/>, <paramref name="dy"/>) with no intermediate <see cref="Polygon"/>.</summary>
    public static void AddTranslated(Paths64 paths, Shape shape, long dx, long dy)
    {
        paths.Add(ToPath64(shape.Outer, dx, dy));
        foreach (var hole in shape.Holes)
            paths.Add(ToPath64(hole, dx, dy));
    }

    /// <summary>Polygon-then-translate conversion without materializing the intermediate polygon.</summary>
    private static Path64 ToPath64(Polygon polygon, long dx, long dy)
    {
        var path = new Path64(polygon.Count);
        foreach (var p in polygon.Points)
            path.Add(new Point64(p.X + dx, p.Y + dy));
        return path;
    }

    /// <summary>A shape as its outer ring followed by its holes.</summary>
    public static Paths64 ToPaths64(Shape shape)
    {
        // The outer ring is always first, followed by the holes in their stored order; callers
        // that read the outer at index 0 depend on this.
        var paths = new Paths64(1 + shape.Holes.Count)
        {
            ToPath64(shape.Outer)
        };
        foreach (var hole in shape.Holes)
            paths.Add(ToPath64(hole));
        return paths;
    }

    /// <summary>Concatenates the Clipper2 paths of successive shapes into one <see cref="Paths64"/>.</summary>
    public static Paths64 ToPaths64(IEnumerable<Shape> shapes)
    {
        var paths = new Paths64();
        foreach (var shape in shapes)
            paths.AddRange(ToPaths64(shape));
        return paths;
    }

    /// <summary>One-<see cref="Polygon"/>-per-path conversion of a set; no nesting (holes stay as separate paths).</summary>
    public static Paths64 ToPaths64(IEnumerable<Polygon> polygons)
    {
        var paths = new Paths64();
        foreach (var polygon in polygons)
            paths.Add(ToPath64(polygon));
        return paths;
    }

    /// <summary>Copies a Clipper2 path into a fresh owned <see cref="Polygon"/> (no direction forced, no shape semantics).</summary>
    public static Polygon ToPolygon(Path64 path)
    {
        var pts = new Point2L[path.Count];
        for (int i = 0; i < pts.Length; i++)
            pts[i] = new Point2L(path[i].X, path[i].Y);
        // This goes through TryCreateOwned, and AddOuter tests its result for null, so a path it
        // rejects is dropped.
        return Polygon.TryCreateOwned(pts);
    }

    /// <summary>
    /// Reads a <see cref="PolyTree64"/> union-style: each outer node becomes a <see cref="Shape"/>
    /// carrying its direct holes; outers nested inside holes recurse into their own shapes.
    /// Zero-area outers and holes are skipped.
    /// </summary>
    public static List<Shape> FromPolyTree(PolyTree64 tree)
    {
        var result = new List<Shape>();
        for (int i = 0; i < tree.Count; i++)
            AddOuter(tree[i], result);
        return result;
    }

    /// <summary>Records <paramref name="node"/> as a shape (outer + direct holes, skipping zero-area results) and recurses into every outer nested inside its holes.</summary>
    private static void AddOuter(PolyPath64 node, List<Shape> result)
    {
        var outer = node.Polygon is null ? null : ToPolygon(node.Polygon);
        var holes = new List<Polygon>();
        for (int c = 0; c < node.Count; c++)
        {
            var child = node[c];
            var hole = child.Polygon is null ? null : ToPolygon(child.Polygon);
            // Degenerate holes left by clipping are dropped rather than kept as zero-area rings.
            if (hole is not null && hole.SignedArea2 != 0)
                holes.Add(hole);
            // islands nested inside holes are new outers of their own shape
            for (int g = 0; g < child.Count; g++)
                AddOuter(child[g], result);
        }
        // The outer is added after its subtree is walked, so nested islands appear in the result
        // before their enclosing shape.
        if (outer is not null && outer.SignedArea2 != 0)
            result.Add(new Shape(outer, holes));
    }
}
