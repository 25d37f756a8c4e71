using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Clipper2Lib;
using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Nesting;

/// <summary>
/// 2D profile → 3D mesh by extrusion along Z, optionally TAPERED toward a smaller top.
/// Outer ring must be CCW, holes CW. The bottom cap and the tapered top cap are
/// triangulated with Clipper2's Triangulate, which natively supports outer
/// boundary + holes.
/// <para>
/// Tapering: the top ring is an X-Y scaled copy of the bottom ring around the
/// bounding-box centre; at 100 % the sides are vertical walls, down to a point at 0 %.
/// </para>
/// </summary>
public static class SolidMesher
{
    /// <returns>Triangle list: three vertices per triangle.</returns>
    public static List<(Vector3 A, Vector3 B, Vector3 C)> Extrude(
        PartGeometry profile, Point2D origin,
        double z0, double height, double topScalePercent)
    {
        var tris = new List<(Vector3, Vector3, Vector3)>();
        // A zero or near-zero height yields an empty list rather than a degenerate flat solid.
        if (height < 1e-6) return tris;
        double scale = Math.Clamp(topScalePercent, 0, 100) / 100.0;
        // Below half a percent the top collapses to a single apex point, so no top cap is drawn
        // and every wall becomes one triangle.
        bool apex = scale < 0.005;
        var ring = Ring(profile.Outer);
        // A ring with fewer than three points encloses no area; holes with fewer than three are
        // dropped the same way.
        if (ring.Count < 3) return tris;
        var holes = profile.Holes.Select(Ring).Where(r => r.Count >= 3).ToList();
        // The taper centre is the bounding-box midpoint, not the centroid; for an outline spanning
        // x 0..40 and y 0..10 that is (20, 5).
        double cx = (ring.Min(p => p.X) + ring.Max(p => p.X)) / 2,
            cy = (ring.Min(p => p.Y) + ring.Max(p => p.Y)) / 2;
        float zb = (float)z0, zt = (float)(z0 + height);
        var top = new Vector3((float)(cx + origin.X), (float)(cy + origin.Y), zt);
        Vector3 B(Point2D p) => new((float)(p.X + origin.X), (float)(p.Y + origin.Y), zb);
        // At 50 % a bottom point at x 40 lands on top at 20 + (40 − 20) × 0.5 = 30.
        Vector3 T(Point2D p) => new((float)(cx + (p.X - cx) * scale + origin.X),
            (float)(cy + (p.Y - cy) * scale + origin.Y), zt);

        void Walls(List<Point2D> r)
        {
            for (int i = 0; i < r.Count; i++)
            {
                var s = r[i];
                var u = r[(i + 1) % r.Count];
                // Every wall edge meets at the single top vertex above the bounding-box centre.
                if (apex) tris.Add((B(s), B(u), top));
                else
                {
                    // The order bottom s, bottom u, top u keeps the face normal outward for a CCW
                    // outer ring; CW holes then face into the hole, which is outward from the
                    // material.
                    tris.Add((B(s), B(u), T(u)));
                    tris.Add((B(s), T(u), T(s)));
                }
            }
        }

        // caps + walls
        var builder = new PathsD { ToPath(ring) };
        foreach (var h in holes) builder.Add(ToPath(h));
        if (Clipper.Triangulate(builder, 4, out var sol, true) == TriangulateResult.success)
            foreach (var t in sol)
            {
                if (t.Count != 3) continue;
                // Clipper may return either winding, so each triangle is reordered to a known CCW
                // order before the caps are given their facing.
                bool ccw = Clipper.IsPositive(t);
                var a = new Point2D(t[0].x, t[0].y);
                var b = new Point2D(t[ccw ? 1 : 2].x, t[ccw ? 1 : 2].y);
                var c = new Point2D(t[ccw ? 2 : 1].x, t[ccw ? 2 : 1].y);
                // Swapping b and c reverses the winding so the bottom cap faces down.
                tris.Add((B(a), B(c), B(b))); // bottom cap, outward −Z
                if (!apex) tris.Add((T(a), T(b), T(c))); // top cap, outward +Z
            }

        Walls(ring);
        // With an apex the hole walls are skipped because they would converge on the same apex
        // point as the outer walls.
        if (!apex) foreach (var h in holes) Walls(h);
        return tris;
    }

    /// <summary>The part's full profile (outer ring + holes) as a Clipper2 PathsD region.</summary>
    public static PathsD RegionOf(PartGeometry profile, Point2D origin)
    {
        var region = new PathsD { Shift(Ring(profile.Outer), origin) };
        foreach (var h in profile.Holes) region.Add(Shift(Ring(h), origin));
        return region;
    }

    /// <summary>
    /// The part solid with axis cuts removed. Each cut is a region reaching down from the top by its height; it is
    /// subtracted from every material slab above that plane, and a slab crossing the plane is split there, so a bite
    /// stops at the bite depth (a pocket) instead of going through the part. Slabs stay flat-topped; the optional
    /// taper of a plain part is skipped here, since the contour is no longer a simple station profile.
    /// </summary>
    public static List<(Vector3 A, Vector3 B, Vector3 C)> ExtrudeWithCuts(
        PartGeometry profile, Point2D origin, double z0, double height,
        IReadOnlyList<(PathsD Region, double HeightMm)> cuts)
    {
        double top = z0 + height;
        var slabs = new List<(double Z, double H, PathsD Regions)> { (z0, height, RegionOf(profile, origin)) };
        foreach (var (region, cutHeight) in cuts)
        {
            // The cut height is clamped to 0..height, so a cut deeper than the part stops at the
            // bottom and a negative height cuts nothing.
            double plane = top - Math.Min(Math.Max(cutHeight, 0), height);
            var next = new List<(double, double, PathsD)>();
            foreach (var (z, h, rings) in slabs)
            {
                double zTop = z + h;
                // A slab lying wholly below the plane keeps its region untouched.
                if (zTop <= plane + 1e-9) { next.Add((z, h, rings)); continue; }
                // A slab wholly above the plane loses the cut region over its full thickness.
                if (z >= plane - 1e-9) { next.Add((z, h, Clipper.Difference(rings, region, FillRule.NonZero, 4))); continue; }
                // A slab straddling the plane splits; only the upper piece is cut, which is what
                // leaves a pocket floor.
                next.Add((z, plane - z, rings));
                next.Add((plane, zTop - plane, Clipper.Difference(rings, region, FillRule.NonZero, 4)));
            }
            slabs = next;
        }
        // Cuts are applied in list order, and each later cut may split slabs produced by an
        // earlier one.
        return Slabs(slabs);
    }

    /// <summary>
    /// Flat-topped extrusion of stacked slabs: each one's region is triangulated on its flat caps and its
    /// boundary rings are walled from the bottom plane to the top plane. Between a slab and the one above it
    /// only the part of the top the upper slab does not cover is capped.
    /// </summary>
    private static List<(Vector3 A, Vector3 B, Vector3 C)> Slabs(
        List<(double Z, double H, PathsD Regions)> slabs)
    {
        var tris = new List<(Vector3, Vector3, Vector3)>();

        void Flat(PathsD rings, float z, bool up)
        {
            // A failed triangulation silently leaves that cap out rather than throwing.
            if (rings.Count == 0 || Clipper.Triangulate(rings, 4, out var sol, true) != TriangulateResult.success) return;
            foreach (var t in sol)
            {
                if (t.Count != 3) continue;
                bool ccw = Clipper.IsPositive(t);
                var a = new Vector3((float)t[0].x, (float)t[0].y, z);
                var b = new Vector3((float)t[ccw ? 1 : 2].x, (float)t[ccw ? 1 : 2].y, z);
                var c = new Vector3((float)t[ccw ? 2 : 1].x, (float)t[ccw ? 2 : 1].y, z);
                tris.Add(up ? (a, b, c) : (a, c, b));
            }
        }

        for (int i = 0; i < slabs.Count; i++)
        {
            var (z, h, rings) = slabs[i];
            // Zero-thickness or fully removed slabs add no faces.
            if (h < 1e-9 || rings.Count == 0) continue;
            float lo = (float)z, hi = (float)(z + h);
            // Only the lowest slab gets a bottom cap; higher slabs sit on the one below.
            if (i == 0) Flat(rings, lo, false);
            var topRings = i + 1 < slabs.Count && slabs[i + 1].Regions.Count > 0
                ? Clipper.Difference(rings, slabs[i + 1].Regions, FillRule.NonZero, 4) : rings;
            // An empty slab above still has a height, so the difference leaves the whole top
            // exposed.
            if (i + 1 < slabs.Count && slabs[i + 1].H > 1e-9) Flat(topRings, hi, true);
            else Flat(rings, hi, true); // no slab above: cap it whole
            foreach (var ring in rings)
                for (int q = 0; q < ring.Count; q++)
                {
                    var p = ring[q];
                    var n = ring[(q + 1) % ring.Count];
                    var a = new Vector3((float)p.x, (float)p.y, lo);
                    var bb = new Vector3((float)n.x, (float)n.y, lo);
                    var c = new Vector3((float)n.x, (float)n.y, hi);
                    var d = new Vector3((float)p.x, (float)p.y, hi);
                    tris.Add((a, bb, c));
                    tris.Add((a, c, d));
                }
        }
        return tris;
    }

    /// <summary>
    /// Curves are flattened at a 0.05 tolerance; a smaller value gives more ring points and more
    /// triangles.
    /// </summary>
    private static List<Point2D> Ring(Contour c) => c.Flatten(0.05, materialOnLeft: true);

    private static PathD ToPath(List<Point2D> ring) => new(ring.Select(p => new PointD(p.X, p.Y)));

    private static PathD Shift(List<Point2D> ring, Point2D origin) => new(ring.Select(p => new PointD(p.X + origin.X, p.Y + origin.Y)));
}
