/*
 * Builds the 3D editor's solids as triangle lists and merges them into one scene with MeshCsg
 * booleans. Build takes the specs, the wall cuts and the edge tools in that order. Solid turns
 * each spec's profile into rings via Ring and applies the profile's own scale, turn and move. It
 * then repeats the rings for each pattern or mirror copy from Instances, and Body meshes them by
 * revolving, sweeping, extruding in stations or plain extrusion through SolidMesher. Cap closes
 * open ends by Clipper triangulation, and Outward fixes the winding from the signed volume. No
 * state is shared between calls apart from the constant Flat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Clipper2Lib;
using PelmeTix.Domain;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.App;

/// <summary>
/// Tělesa 3D editoru jako trojúhelníkové sítě: vysunutí (i zúžené, zkroucené, šikmé, se
/// zaobleným vrškem, skořepina), rotace a tažení profilu, pole a zrcadlení, tělesa a výřezy ve
/// stěnách a zaoblení hran. Vše se skládá booleovskými operacemi <see cref="MeshCsg"/> v pořadí
/// zadání; výsledek jsou skupiny trojúhelníků po barvách (barva = index vrstvy).
/// </summary>
internal static class SolidBuilder
{
    /// <summary>
    /// Coarsest flattening tolerance Ring may use; it is the upper bound of the clamp there.
    /// </summary>
    private const double Flat = 0.05;

    /// <summary>
    /// The order matters because subtraction is not commutative. All specs are applied first, then
    /// wall cuts, then edge tools, each in list order, so a later cut removes material an earlier
    /// union added. A step that yields no triangles leaves the scene unchanged.
    /// </summary>
    public static List<SolidMeshGroup> Build(IReadOnlyList<SolidSpec> specs, IReadOnlyList<WallCutSpec> wallCuts,
        IReadOnlyList<EdgeToolSpec> edgeTools)
    {
        // The scene starts as an empty mesh with color 0 and grows by folding each body into it.
        var scene = MeshCsg.Mesh.From([], 0);
        foreach (var spec in specs)
        {
            var tris = Solid(spec);
            if (tris.Count == 0) continue;
            var body = MeshCsg.Mesh.From(tris, spec.Color);
            // Any op other than Cut or Intersect is treated as a union. The two other operations
            // also receive the spec's color.
            scene = spec.Op switch
            {
                SolidOp.Cut => MeshCsg.Subtract(scene, body, spec.Color),
                SolidOp.Intersect => MeshCsg.Intersect(scene, body, spec.Color),
                _ => MeshCsg.Union(scene, body),
            };
        }
        foreach (var wall in wallCuts)
        {
            var tris = WallSolid(wall);
            if (tris.Count == 0) continue;
            var body = MeshCsg.Mesh.From(tris, wall.Color);
            scene = wall.Subtract ? MeshCsg.Subtract(scene, body, wall.Color) : MeshCsg.Union(scene, body);
        }
        foreach (var tool in edgeTools)
        {
            // EdgeFillet returns classic tuples, which are repacked as value tuples of three
            // points for Mesh.From.
            var tris = EdgeFillet.Tool(tool).Select(t => (t.Item1, t.Item2, t.Item3)).ToList();
            if (tris.Count == 0) continue;
            var body = MeshCsg.Mesh.From(tris, tool.Color);
            // A tool marked Add is united with the scene; otherwise it is subtracted, removing
            // material along the edge.
            scene = tool.Add ? MeshCsg.Union(scene, body) : MeshCsg.Subtract(scene, body, tool.Color);
        }
        return scene.ToGroups();
    }

    /// <summary>Jedno zadání se všemi kopiemi pole a zrcadla.</summary>
    private static List<(Vector3 A, Vector3 B, Vector3 C)> Solid(SolidSpec spec)
    {
        // Ring orders the outer contour counter-clockwise and shifts it by the spec origin. An
        // outline with fewer than three points gives no solid, and such holes are dropped.
        var outer = Ring(spec.Profile.Outer, spec.Origin, true);
        if (outer.Count < 3) return [];
        var holes = spec.Profile.Holes.Select(h => Ring(h, spec.Origin, false)).Where(h => h.Count >= 3).ToList();
        // Own scale, turn and move of the profile, about its box centre.
        var c = Center(outer);
        // The percentage becomes a factor (100 gives 1) and the degrees become radians.
        double s = spec.ScalePercent / 100, a = spec.RotateDeg * Math.PI / 180;
        // Scales about the box centre, rotates about it, then moves. Example: c=(10,10), s=2, no
        // turn, MoveX=1, p=(12,10) gives x=4 and the point (15,10).
        Point2D Own(Point2D p)
        {
            double x = (p.X - c.X) * s, y = (p.Y - c.Y) * s;
            return new Point2D(c.X + x * Math.Cos(a) - y * Math.Sin(a) + spec.MoveX, c.Y + x * Math.Sin(a) + y * Math.Cos(a) + spec.MoveY);
        }
        outer = outer.Select(Own).ToList();
        holes = holes.Select(h => h.Select(Own).ToList()).ToList();
        var tris = new List<(Vector3, Vector3, Vector3)>();
        // Mirrored copies are reflections, which flip ring orientation. Reversing them restores an
        // outer counter-clockwise outline and clockwise holes before meshing.
        foreach (var (map, flip) in Instances(spec))
        {
            var o = outer.Select(map).ToList();
            var hs = holes.Select(h => h.Select(map).ToList()).ToList();
            if (flip)
            {
                o.Reverse();
                hs.ForEach(h => h.Reverse());
            }
            tris.AddRange(Body(spec, o, hs));
        }
        return tris;
    }

    /// <summary>Umístění kopií: originál, kopie pole (lineární nebo kruhové) a jejich zrcadla.</summary>
    private static List<(Func<Point2D, Point2D> Map, bool Flip)> Instances(SolidSpec spec)
    {
        // The identity map comes first, so the original is always included. A count below 1 is
        // treated as 1, and no copies are added when Pattern is None.
        var list = new List<(Func<Point2D, Point2D>, bool)> { (p => p, false) };
        int n = Math.Max(1, spec.PatternCount);
        for (int k = 1; k < n && spec.Pattern != PatternKind.None; k++)
        {
            if (spec.Pattern == PatternKind.Linear)
            {
                // The k-th linear copy is offset by k times the step, e.g. Dx=5 gives offsets 5,
                // 10, 15.
                var d = new Point2D(spec.PatternDx * k, spec.PatternDy * k);
                list.Add((p => p + d, false));
            }
            else
            {
                // The circular step divides a full turn by the count including the original, so
                // n=4 places copies at 90°, 180° and 270° about the pivot.
                double ang = 2 * Math.PI * k / n, cos = Math.Cos(ang), sin = Math.Sin(ang);
                var o = spec.PatternPivot;
                list.Add((p => new Point2D(o.X + (p.X - o.X) * cos - (p.Y - o.Y) * sin, o.Y + (p.X - o.X) * sin + (p.Y - o.Y) * cos), false));
            }
        }
        if (spec.Mirror != MirrorKind.None)
        {
            // AcrossX reflects y about y=pos (pos=5 sends y=3 to 7); the other kind reflects x the
            // same way.
            double pos = spec.MirrorPos;
            Func<Point2D, Point2D> m = spec.Mirror == MirrorKind.AcrossX
                ? p => new Point2D(p.X, 2 * pos - p.Y)
                : p => new Point2D(2 * pos - p.X, p.Y);
            // Iterating a snapshot mirrors the original and every pattern copy once, doubling the
            // list without revisiting the entries just added.
            foreach (var (map, _) in list.ToList())
                list.Add((p => m(map(p)), true));
        }
        return list;
    }

    /// <summary>
    /// Revolve wins when RevolveDeg is positive and is capped at a full turn. Otherwise a sweep is
    /// used if requested, and otherwise a height of at least 1e-6 is needed. Any twist, lean or top
    /// rounding goes through Stations.
    /// </summary>
    private static List<(Vector3, Vector3, Vector3)> Body(SolidSpec spec, List<Point2D> outer, List<List<Point2D>> holes)
    {
        if (spec.RevolveDeg > 0) return Revolve(outer, holes, spec.RevolveAxisX, Math.Min(360, spec.RevolveDeg), spec.Z0);
        if (spec.IsSweep) return Sweep(outer, holes, spec.SweepPath!, spec.Z0);
        if (spec.Height < 1e-6) return [];
        bool straight = Math.Abs(spec.TwistDeg) < 1e-6 && Math.Abs(spec.LeanX) < 1e-6 && Math.Abs(spec.LeanY) < 1e-6
            && spec.TopRound <= 1e-6;
        if (!straight) return Stations(spec, outer, holes);
        PartGeometry profile;
        // A profile that PartGeometry rejects yields no triangles rather than an exception.
        try { profile = PartGeometry.Create(Contour.FromPoints(outer), holes.Select(Contour.FromPoints)); }
        catch (GeometryException) { return []; }
        // The lower-left corner of the outer box is passed to SolidMesher as the profile origin.
        var origin = new Point2D(outer.Min(p => p.X), outer.Min(p => p.Y));
        // Shelling only applies to an untapered body, with the top at 99.5% or more.
        if (spec.ShellWall > 0 && spec.TopScalePercent >= 99.5)
        {
            // A shell is the body with a pocket of its wall-inset outline, leaving the floor.
            var region = new PathsD { Path(outer) };
            region.AddRange(holes.Select(Path));
            // Negative delta insets by the wall thickness, with miter joins, miter limit 2 and 4
            // decimal places of precision.
            var inner = Clipper.InflatePaths(region, -spec.ShellWall, JoinType.Miter, EndType.Polygon, 2, 4);
            // The pocket leaves the clamped floor. Example: height 20 and floor 3 give a depth of
            // 17. If the inset vanishes or the depth is zero, plain extrusion is used instead.
            double depth = spec.Height - Math.Clamp(spec.ShellFloor, 0, spec.Height);
            if (inner.Count > 0 && depth > 1e-6)
                return SolidMesher.ExtrudeWithCuts(profile, origin, spec.Z0, spec.Height, [(inner, depth)]);
        }
        return SolidMesher.Extrude(profile, origin, spec.Z0, spec.Height, spec.TopScalePercent);
    }

    /// <summary>
    /// Vysunutí po vodorovných řezech: zúžení k vršku, zkroucení kolem středu, šikmost a
    /// zaoblení (sražení) horní hrany odsazením obrysu dovnitř.
    /// </summary>
    private static List<(Vector3, Vector3, Vector3)> Stations(SolidSpec spec, List<Point2D> outer, List<List<Point2D>> holes)
    {
        // Outer first, then holes; miters and every station use this same ring order.
        var rings = new List<List<Point2D>> { outer };
        rings.AddRange(holes);
        var c = Center(outer);
        double z0 = spec.Z0, h = spec.Height, top = z0 + h;
        // Clamping below the full height keeps zr above z0, so the lower band never collapses.
        double r = Math.Min(Math.Max(0, spec.TopRound), h * 0.999);
        double zr = top - r;
        var zs = new List<double>();
        // A twist gets one station per 5° and at least 8; 90° gives 18 steps and 19 stations from
        // z0 to zr. Without a twist there is a single step.
        int twistSteps = Math.Abs(spec.TwistDeg) > 1e-6 ? Math.Max(8, (int)Math.Ceiling(Math.Abs(spec.TwistDeg) / 5)) : 1;
        for (int k = 0; k <= twistSteps; k++) zs.Add(z0 + (zr - z0) * k / twistSteps);
        if (r > 1e-6)
        {
            // Above zr one step makes a chamfer and eight approximate the round.
            int steps = spec.TopChamfer ? 1 : 8;
            for (int k = 1; k <= steps; k++) zs.Add(zr + r * k / steps);
        }
        // Unit miter directions into the material, one per vertex, from the base rings.
        var miters = rings.Select(Miters).ToList();
        double scaleTop = Math.Clamp(spec.TopScalePercent, 0, 100) / 100;
        double tanX = Math.Tan(spec.LeanX * Math.PI / 180), tanY = Math.Tan(spec.LeanY * Math.PI / 180);
        List<List<Point2D>> Station(double z)
        {
            double t = (z - z0) / h;
            // The scale runs linearly from 1 at the base to scaleTop at the full height, with a
            // 1e-3 floor so rings never collapse to a point. The twist angle grows in proportion
            // to the height.
            double s = Math.Max(1e-3, 1 + (scaleTop - 1) * t), a = spec.TwistDeg * Math.PI / 180 * t;
            double cos = Math.Cos(a), sin = Math.Sin(a);
            double dz = z - zr;
            // Inset is zero up to zr. A chamfer moves in by dz, and a round follows a quarter
            // circle: r=2, dz=1 gives 2−√3≈0.27, and dz=r gives the full r.
            double inset = r <= 1e-6 || dz <= 0 ? 0 : spec.TopChamfer ? dz : r - Math.Sqrt(Math.Max(0, r * r - dz * dz));
            return rings.Select((ring, ri) => ring.Select((p, i) =>
            {
                // The inset is added after scaling and before the twist, so the rounding keeps its
                // size on a tapered body. The lean shifts each station by tan(angle) times its
                // height above z0.
                double x = (p.X - c.X) * s + miters[ri][i].X * inset, y = (p.Y - c.Y) * s + miters[ri][i].Y * inset;
                return new Point2D(c.X + x * cos - y * sin + tanX * (z - z0), c.Y + x * sin + y * cos + tanY * (z - z0));
            }).ToList()).ToList();
        }
        var stations = zs.Select(z => (z, Station(z))).ToList();
        // A twisted side quad is not flat; splitting it about its middle keeps the surface
        // between the two diagonals instead of bending it to one side.
        bool twisted = Math.Abs(spec.TwistDeg) > 1e-6;
        var tris = new List<(Vector3, Vector3, Vector3)>();
        for (int k = 0; k + 1 < stations.Count; k++)
        {
            var (za, ra) = stations[k];
            var (zb, rb) = stations[k + 1];
            for (int ri = 0; ri < ra.Count; ri++)
                for (int i = 0; i < ra[ri].Count; i++)
                {
                    // The wrap joins the last vertex of each ring back to its first.
                    int j = (i + 1) % ra[ri].Count;
                    Vector3 a = V(ra[ri][i], za), b = V(ra[ri][j], za), cc = V(rb[ri][j], zb), d = V(rb[ri][i], zb);
                    if (twisted)
                    {
                        var m = (a + b + cc + d) / 4;
                        tris.Add((a, b, m));
                        tris.Add((b, cc, m));
                        tris.Add((cc, d, m));
                        tris.Add((d, a, m));
                        continue;
                    }
                    tris.Add((a, b, cc));
                    tris.Add((a, cc, d));
                }
        }
        // The bottom cap is flipped to face down. The top is capped only when its scale is at
        // least 0.5%; below that it is treated as a point.
        Cap(stations[0].Item2, p => V(p, z0), true, tris);
        if (scaleTop * 100 >= 0.5) Cap(stations[^1].Item2, p => V(p, stations[^1].z), false, tris);
        return Outward(tris);
    }

    /// <summary>Jednotkové směry do materiálu ve vrcholech obrysu (osa úhlu sousedních hran).</summary>
    private static List<Point2D> Miters(List<Point2D> ring)
    {
        // Each miter is the normalized sum of the unit left normals of the incoming and outgoing
        // edges. These point into the material for a counter-clockwise outer ring and a clockwise
        // hole.
        var res = new List<Point2D>(ring.Count);
        for (int i = 0; i < ring.Count; i++)
        {
            Point2D a = ring[(i + ring.Count - 1) % ring.Count], p = ring[i], b = ring[(i + 1) % ring.Count];
            Point2D n1 = LeftNormal(p - a), n2 = LeftNormal(b - p);
            var m = n1 + n2;
            double len = m.Length;
            // Opposite normals, from an edge folding back, cancel out, and the first edge's normal
            // is used instead.
            if (len < 1e-9) { res.Add(n1); continue; }
            m *= 1 / len;
            // The miter grows with the corner's sharpness, kept at three times the offset.
            double cosHalf = Math.Max(1.0 / 3, m.X * n1.X + m.Y * n1.Y);
            res.Add(m * (1 / cosHalf));
        }
        return res;
    }

    /// <summary>
    /// Rotates the direction 90° counter-clockwise as a unit vector; a zero-length edge gives the
    /// zero vector.
    /// </summary>
    private static Point2D LeftNormal(Point2D d)
    {
        double len = d.Length;
        return len < 1e-12 ? new Point2D(0, 0) : new Point2D(-d.Y / len, d.X / len);
    }

    /// <summary>Rotace profilu kolem svislé osy x = <paramref name="axisX"/> v rovině náčrtu; střed rotace leží ve výšce z0.</summary>
    private static List<(Vector3, Vector3, Vector3)> Revolve(List<Point2D> outer, List<List<Point2D>> holes, double axisX, double deg, double z0)
    {
        var rings = new List<List<Point2D>> { outer };
        rings.AddRange(holes);
        double sweep = deg * Math.PI / 180;
        // One segment per 7.5° and at least eight, so a full turn uses 48.
        int n = Math.Max(8, (int)Math.Ceiling(deg / 7.5));
        // Distance from x=axisX becomes the radius about a line parallel to the y axis at height
        // z0. Profile y is kept, and at angle 0 the profile lies flat at z0.
        Vector3 P(Point2D p, double a) =>
            new((float)(axisX + (p.X - axisX) * Math.Cos(a)), (float)p.Y, (float)(z0 + (p.X - axisX) * Math.Sin(a)));
        var tris = new List<(Vector3, Vector3, Vector3)>();
        foreach (var ring in rings)
            for (int i = 0; i < ring.Count; i++)
            {
                var p = ring[i];
                var q = ring[(i + 1) % ring.Count];
                for (int k = 0; k < n; k++)
                {
                    double a0 = sweep * k / n, a1 = sweep * (k + 1) / n;
                    tris.Add((P(p, a0), P(q, a0), P(q, a1)));
                    tris.Add((P(p, a0), P(q, a1), P(p, a1)));
                }
            }
        // A full turn closes on itself; only a partial one needs end caps at both angles.
        if (deg < 360 - 1e-6)
        {
            Cap(rings, p => P(p, 0), true, tris);
            Cap(rings, p => P(p, sweep), false, tris);
        }
        return Outward(tris);
    }

    /// <summary>Tažení profilu po vodorovné dráze: profil stojí kolmo k dráze, jeho spodek ve výšce z0.</summary>
    private static List<(Vector3, Vector3, Vector3)> Sweep(List<Point2D> outer, List<List<Point2D>> holes, IReadOnlyList<Point2D> path, double z0)
    {
        var rings = new List<List<Point2D>> { outer };
        rings.AddRange(holes);
        // Profile x measured from the box centre goes across the path, and profile y above the box
        // bottom becomes height above z0.
        double cx = (outer.Min(p => p.X) + outer.Max(p => p.X)) / 2, y0 = outer.Min(p => p.Y);
        // Each path point gets a frame: the normal across the path, widened at corners so the
        // section keeps its width.
        var frames = new List<(Point2D At, Point2D Across)>();
        for (int k = 0; k < path.Count; k++)
        {
            // At k=0 this reads path[1], so the path needs at least two points. The ends use their
            // single segment for both directions.
            Point2D tin = k > 0 ? Unit(path[k] - path[k - 1]) : Unit(path[1] - path[0]);
            Point2D tout = k + 1 < path.Count ? Unit(path[k + 1] - path[k]) : tin;
            Point2D t = Unit(tin + tout);
            // A path that reverses makes the bisector vanish, and the outgoing direction is used
            // instead.
            if (t.Length < 1e-9) t = tout;
            // As with Miters, the across vector is lengthened by 1/cos of the half angle so the
            // section keeps its width at a corner (1.41 at 90°), with a cap of 3.
            double cosHalf = Math.Max(1.0 / 3, t.X * tout.X + t.Y * tout.Y);
            frames.Add((path[k], new Point2D(-t.Y, t.X) * (1 / cosHalf)));
        }
        Vector3 P(Point2D q, int k) => new(
            (float)(frames[k].At.X + frames[k].Across.X * (q.X - cx)),
            (float)(frames[k].At.Y + frames[k].Across.Y * (q.X - cx)),
            (float)(z0 + q.Y - y0));
        var tris = new List<(Vector3, Vector3, Vector3)>();
        foreach (var ring in rings)
            for (int i = 0; i < ring.Count; i++)
            {
                var p = ring[i];
                var q = ring[(i + 1) % ring.Count];
                for (int k = 0; k + 1 < frames.Count; k++)
                {
                    tris.Add((P(p, k), P(q, k), P(q, k + 1)));
                    tris.Add((P(p, k), P(q, k + 1), P(p, k + 1)));
                }
            }
        // Caps close the first and last frames; there is no closed-path case.
        Cap(rings, q => P(q, 0), true, tris);
        Cap(rings, q => P(q, frames.Count - 1), false, tris);
        return Outward(tris);
    }

    /// <summary>Těleso nebo výřez z náčrtu na svislé stěně: profil (podél stěny, nahoru) vysunutý podél normály stěny.</summary>
    private static List<(Vector3, Vector3, Vector3)> WallSolid(WallCutSpec w)
    {
        var outer = Ring(w.Profile.Outer, w.Origin, true);
        if (outer.Count < 3) return [];
        var rings = new List<List<Point2D>> { outer };
        rings.AddRange(w.Profile.Holes.Select(h => Ring(h, w.Origin, false)).Where(h => h.Count >= 3));
        double d = w.DepthMm;
        (double s0, double s1) = w.Symmetric ? (-d / 2, d / 2) : w.Reverse ? (-d, w.OutsideMm) : (-w.OutsideMm, d);
        // Profile x runs along Dir from A, profile y rises from PlaneZ, and s offsets along the
        // wall normal.
        Vector3 P(Point2D q, double s) => new(
            (float)(w.A.X + w.Dir.X * q.X + w.Inward.X * s),
            (float)(w.A.Y + w.Dir.Y * q.X + w.Inward.Y * s),
            (float)(w.PlaneZ + q.Y));
        var tris = new List<(Vector3, Vector3, Vector3)>();
        foreach (var ring in rings)
            for (int i = 0; i < ring.Count; i++)
            {
                var p = ring[i];
                var q = ring[(i + 1) % ring.Count];
                tris.Add((P(p, s0), P(q, s0), P(q, s1)));
                tris.Add((P(p, s0), P(q, s1), P(p, s1)));
            }
        Cap(rings, q => P(q, s0), true, tris);
        Cap(rings, q => P(q, s1), false, tris);
        return Outward(tris);
    }

    /// <summary>Rovinné víko obrysu s otvory, zobrazené do prostoru; <paramref name="flip"/> obrací stranu.</summary>
    private static void Cap(List<List<Point2D>> rings, Func<Point2D, Vector3> map, bool flip, List<(Vector3, Vector3, Vector3)> into)
    {
        // Rings with fewer than three points are skipped. A failed or empty triangulation adds no
        // cap without any error.
        var paths = new PathsD(rings.Where(r => r.Count >= 3).Select(Path));
        if (paths.Count == 0 || Clipper.Triangulate(paths, 4, out var sol, true) != TriangulateResult.success) return;
        foreach (var t in sol)
        {
            if (t.Count != 3) continue;
            // Each triangle is first ordered counter-clockwise in the plane, so flip alone decides
            // which way the cap faces.
            bool ccw = Clipper.IsPositive(t);
            var a = map(new Point2D(t[0].x, t[0].y));
            var b = map(new Point2D(t[ccw ? 1 : 2].x, t[ccw ? 1 : 2].y));
            var c = map(new Point2D(t[ccw ? 2 : 1].x, t[ccw ? 2 : 1].y));
            into.Add(flip ? (a, c, b) : (a, b, c));
        }
    }

    /// <summary>Otočí trojúhelníky tak, aby normály mířily ven (kladný objem).</summary>
    private static List<(Vector3, Vector3, Vector3)> Outward(List<(Vector3, Vector3, Vector3)> tris) =>
        MeshCsg.Volume(tris.Select(t => (t.Item1, t.Item2, t.Item3))) >= 0 ? tris : tris.Select(t => (t.Item1, t.Item3, t.Item2)).ToList();

    /// <summary>Obrys jako body (vnější proti směru hodinových ručiček, otvor po směru).</summary>
    private static List<Point2D> Ring(Contour c, Point2D origin, bool outer)
    {
        // Small round outlines are flattened finer, so neighbouring facets of a hole stay below
        // the crease angle of the drawing's edges.
        var (x0, y0, x1, y1) = c.Bounds;
        // The tolerance is 0.2% of the larger box side, clamped to 0.005..Flat. A 10 mm outline
        // gives 0.02, a 100 mm one 0.05, and a 1 mm one 0.005.
        double tolerance = Math.Clamp(Math.Max(x1 - x0, y1 - y0) * 0.002, 0.005, Flat);
        var pts = c.Flatten(tolerance, outer).Select(p => p + origin).ToList();
        // Drops points that repeat their predecessor, including the last point matching the first.
        pts = pts.Where((p, i) => (p - pts[(i + pts.Count - 1) % pts.Count]).Length > 1e-9).ToList();
        double area = 0;
        // Shoelace sum, twice the signed area; a positive value means counter-clockwise.
        for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++) area += pts[j].X * pts[i].Y - pts[i].X * pts[j].Y;
        if (area > 0 != outer) pts.Reverse();
        return pts;
    }

    /// <summary>
    /// The centre of the bounding box, not the area centroid.
    /// </summary>
    private static Point2D Center(List<Point2D> ring) =>
        new((ring.Min(p => p.X) + ring.Max(p => p.X)) / 2, (ring.Min(p => p.Y) + ring.Max(p => p.Y)) / 2);

    /// <summary>
    /// A near-zero vector gives zero instead of dividing by its length.
    /// </summary>
    private static Point2D Unit(Point2D d)
    {
        double len = d.Length;
        return len < 1e-12 ? new Point2D(0, 0) : d * (1 / len);
    }

    private static Vector3 V(Point2D p, double z) => new((float)p.X, (float)p.Y, (float)z);

    /// <summary>
    /// Converts a ring to Clipper's double-precision path type.
    /// </summary>
    private static PathD Path(List<Point2D> ring) => new(ring.Select(p => new PointD(p.X, p.Y)));
}
