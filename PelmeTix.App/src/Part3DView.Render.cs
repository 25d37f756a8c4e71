/*
 * Builds the render-side meshes and pointer behaviour for the 3D part preview. RebuildEdges and
 * AddRibbon turn 2D rings into flat triangle strips drawn with an emissive material. SmoothMesh
 * turns a triangle soup into a shaded mesh with crease-aware normals and optional subdivision.
 * Hover, EdgePointVisible and OutlinePointNear map pointer positions onto the sketch, the bent
 * plate and its edges, sharing editor state such as _active, _airStart and _hingePreview.
 * OutlinePaths and AddEntity turn sketch entities into point chains and polylines.
 */
using PelmeTix.Domain;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace PelmeTix.App;

/// <summary>Interaktivní 3D náhled skutečného výrobku: plech + žebra.</summary>
public sealed partial class Part3DView : UserControl
{
    /// <summary>Obrysové hrany plátu a vrstev jako tenké pásky (šířka podle velikosti modelu).</summary>
    void RebuildEdges()
    {
        // With edges switched off the visual is emptied and nothing else is built.
        if (!_showEdges) { _edgeVisual.Content = null; return; }
        // Half-width grows with model size but never drops below 0.03, so _size 100 gives 0.12
        // while _size 10 gives 0.03.
        double hw = Math.Max(0.03, _size * 0.0012);
        var mesh = new MeshGeometry3D();
        // The plate outline is drawn only when a part is loaded and HandBendSimulation.FindLines
        // finds no lines in the geometry.
        if (_hasPart && _plateRing is not null && HandBendSimulation.FindLines(_geometry!).Count == 0)
        {
            // Both rings sit just outside the top and bottom faces, offset by r = 0.6 × hw beyond
            // half the thickness.
            double hz = Thickness / 2, r = hw * 0.6;
            AddRingRibbon(mesh, _plateRing, +hz + r, hw);
            AddRingRibbon(mesh, _plateRing, -hz - r, hw);
        }
        // The index is 1-based, but the solid read is always _solids[i - 1]; hidden, cut and
        // profile-less solids get no edges.
        for (int i = 1; i <= _solids.Count; i++)
        {
            var s = _solids[i - 1];
            if (s.Hidden || s.Cut || !s.HasProfile) continue;
            AddRingRibbon(mesh, s.BaseRing, s.Z0 - hw * 0.6, hw);
            AddRingRibbon(mesh, s.TopRing, s.Z0 + s.Height + hw * 0.6, hw);
        }
        // An empty mesh leaves the visual cleared instead of holding an empty model.
        _edgeVisual.Content = mesh.Positions.Count == 0 ? null : Unlit(mesh, Color.FromRgb(32, 36, 48));
    }

    void RedrawSketch()
    {
        // Keeps _active within 0.._solids.Count, so both 0 and Count are valid values; the static
        // sketch is rebuilt before the live overlay.
        if (_active < 0 || _active > _solids.Count)
            _active = Math.Clamp(_active, 0, _solids.Count);
        RebuildStaticSketch();
        RedrawLive();
    }

    /// <summary>
    /// Width follows camera distance with a floor of 0.05, so a distance of 1000 gives 1.1.
    /// </summary>
    double RibbonHalfWidth() => Math.Max(0.05, _distance * 0.0011);

    /// <summary>
    /// Each segment becomes its own quad of four new vertices and two triangles, offset sideways by
    /// the unit normal times hw; segments are not joined at corners and zero-length ones are
    /// skipped. For (0,0)→(10,0) with hw 0.5 the normal is (0, 0.5), giving corners (0,0.5),
    /// (0,-0.5), (10,-0.5), (10,0.5).
    /// </summary>
    static void AddRibbon(MeshGeometry3D m, IReadOnlyList<Point2D> pts, double z, double hw)
    {
        for (int k = 0; k + 1 < pts.Count; k++)
        {
            double dx = pts[k + 1].X - pts[k].X, dy = pts[k + 1].Y - pts[k].Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) continue;
            double nx = -dy / len * hw, ny = dx / len * hw;
            int i = m.Positions.Count;
            m.Positions.Add(new Point3D(pts[k].X + nx, pts[k].Y + ny, z));
            m.Positions.Add(new Point3D(pts[k].X - nx, pts[k].Y - ny, z));
            m.Positions.Add(new Point3D(pts[k + 1].X - nx, pts[k + 1].Y - ny, z));
            m.Positions.Add(new Point3D(pts[k + 1].X + nx, pts[k + 1].Y + ny, z));
            m.TriangleIndices.Add(i); m.TriangleIndices.Add(i + 1); m.TriangleIndices.Add(i + 2);
            m.TriangleIndices.Add(i); m.TriangleIndices.Add(i + 2); m.TriangleIndices.Add(i + 3);
        }
    }

    /// <summary>
    /// The same emissive material is used on front and back, so the geometry shows from both sides
    /// regardless of winding. Everything is frozen, including the mesh passed in, so callers cannot
    /// change the mesh afterwards.
    /// </summary>
    static GeometryModel3D Unlit(MeshGeometry3D mesh, Color color)
    {
        var b = new SolidColorBrush(color); b.Freeze();
        var em = new EmissiveMaterial(b); em.Freeze();
        var gm = new GeometryModel3D(mesh, em) { BackMaterial = em };
        mesh.Freeze(); gm.Freeze();
        return gm;
    }

    /// <summary>Hladké stínování vyhlazením normál přes odkazy vertexů; ostré hrany (sklon > creaseDeg)
    /// normály neprolínají. <paramref name="shine"/>=false → bez zjemnění trojúhelníků.</summary>
    internal static MeshGeometry3D SmoothMesh(
        IEnumerable<(System.Numerics.Vector3, System.Numerics.Vector3, System.Numerics.Vector3)> triangles, double creaseDeg = 32, bool shine = true)
    {
        // Triangles whose cross product is near zero are dropped; each kept triangle stores its
        // unit normal and the raw cross product, whose length is twice its area.
        var tri = new List<(System.Numerics.Vector3 A, System.Numerics.Vector3 B, System.Numerics.Vector3 C,
                             System.Numerics.Vector3 Face, System.Numerics.Vector3 AreaN)>();
        foreach (var (a, b, c) in triangles)
        {
            var cr = System.Numerics.Vector3.Cross(b - a, c - a);
            if (cr.LengthSquared() > 1e-18f)
                tri.Add((a, b, c, System.Numerics.Vector3.Normalize(cr), cr));
        }
        // klíč = kvantizovaná pozice vertexu
        var adj = new Dictionary<(long, long, long), List<int>>();
        // Maps each quantized vertex position to the triangles touching it; the last-entry check
        // stops one triangle from being listed twice when two of its corners quantize to the same
        // key.
        for (int i = 0; i < tri.Count; i++)
            foreach (var p in new[] { tri[i].A, tri[i].B, tri[i].C })
            {
                var k = VertexKey(p);
                if (!adj.TryGetValue(k, out var l)) adj[k] = l = new(6);
                if (l.Count == 0 || l[^1] != i) l.Add(i);
            }
        // The default 32° crease gives a cosine of about 0.848; neighbours whose face normals
        // differ by more than that angle do not blend.
        float cos = (float)Math.Cos(creaseDeg * Math.PI / 180);
        var mesh = new MeshGeometry3D();
        var pos = new Point3DCollection(tri.Count * 3);
        var nor = new Vector3DCollection(tri.Count * 3);
        var idx = new System.Windows.Media.Int32Collection(tri.Count * 3);
        // Left at float.MaxValue, Emit never subdivides; only the shine branch below lowers it.
        float limit = float.MaxValue;
        // Splits a triangle into four at its edge midpoints while its longest edge exceeds limit,
        // to at most depth 4 (256 pieces). Midpoint normals are the normalized sum of the two end
        // normals. Output is unindexed: every vertex is appended and indexed by the running count.
        void Emit(System.Numerics.Vector3 a, System.Numerics.Vector3 na, System.Numerics.Vector3 b, System.Numerics.Vector3 nb, System.Numerics.Vector3 c, System.Numerics.Vector3 nc, int depth)
        {
            float far = float.Max((a - b).Length(), float.Max((b - c).Length(), (c - a).Length()));
            if (depth < 4 && far > limit)
            {
                var ab = (a + b) / 2; var bc = (b + c) / 2; var ca = (c + a) / 2;
                var nab = System.Numerics.Vector3.Normalize(na + nb); var nbc = System.Numerics.Vector3.Normalize(nb + nc); var nca = System.Numerics.Vector3.Normalize(nc + na);
                Emit(a, na, ab, nab, ca, nca, depth + 1);
                Emit(ab, nab, b, nb, bc, nbc, depth + 1);
                Emit(ca, nca, bc, nbc, c, nc, depth + 1);
                Emit(ab, nab, bc, nbc, ca, nca, depth + 1);
                return;
            }
            foreach (var (p, n) in new[] { (a, na), (b, nb), (c, nc) })
            {
                pos.Add(new Point3D(p.X, p.Y, p.Z));
                nor.Add(new Vector3D(n.X, n.Y, n.Z));
                idx.Add(idx.Count);
            }
        }
        // Subdivision applies only with shine set and 1 to 20000 triangles. The limit is the
        // bounding-box diagonal / 16, at least 1, so a 320 diagonal gives 20: a 50-long edge
        // splits to 25, then to 12.5, and stops.
        if (shine && tri.Count is > 0 and <= 20000)   // dokončovací zjemnění nanejvýš pokud je málo trojúhelníků
        {
            var lo = new System.Numerics.Vector3(float.MaxValue); var hi = new System.Numerics.Vector3(float.MinValue);
            foreach (var t in tri) { lo = System.Numerics.Vector3.Min(lo, System.Numerics.Vector3.Min(t.A, System.Numerics.Vector3.Min(t.B, t.C))); hi = System.Numerics.Vector3.Max(hi, System.Numerics.Vector3.Max(t.A, System.Numerics.Vector3.Max(t.B, t.C))); }
            limit = Math.Max(1f, (hi - lo).Length() / 16f);
        }
        // Each corner normal sums the area-weighted normals of the adjacent triangles within the
        // crease angle. The triangle itself always qualifies because its dot product with itself
        // is 1. If the sum vanishes, the face normal is used instead.
        for (int i = 0; i < tri.Count; i++)
        {
            var t = tri[i];
            var ns = new System.Numerics.Vector3[3];
            int k = 0;
            foreach (var p in new[] { t.A, t.B, t.C })
            {
                System.Numerics.Vector3 s = System.Numerics.Vector3.Zero;
                foreach (int o in adj[VertexKey(p)])
                    if (System.Numerics.Vector3.Dot(tri[o].Face, t.Face) >= cos) s += tri[o].AreaN;   // plocha = vaha
                ns[k++] = s.LengthSquared() > 1e-24f ? System.Numerics.Vector3.Normalize(s) : t.Face;
            }
            Emit(t.A, ns[0], t.B, ns[1], t.C, ns[2], 0);
        }
        mesh.Positions = pos; mesh.Normals = nor; mesh.TriangleIndices = idx;
        return mesh;
    }

    void ApplyDisplayMode()
    {
        // The bend model, if present, is shown again with false before the solids are rebuilt.
        if (_bendModel is not null) ShowModel(_bendModel, false);
        RebuildSolids();
    }

    void Hover(MouseEventArgs e)
    {
        if (_editor is null)
            return;

        var p = e.GetPosition(_view);

        // While an air line is being drawn, the cursor snaps to a nearby vertex lifted to z 0,
        // otherwise it follows AirPoint, and the rest of the hover logic is skipped.
        if (_airStart is not null)
        {
            _airCursor = VertexNearScreen(p) is { } vA ? LiftPoint(vA, 0) : AirPoint(p);
            RedrawLive();
            return;
        }

        // The hinge preview is cleared on every move and set again only when all of these hold:
        // the line tool is active, the layer is 0, the plate is bent, there is one pending point,
        // no vertex is under the pointer, and the pending point is not already an outline line
        // endpoint.
        _hingePreview = null;
        if (_editor.Tool == SketchTool.Line && _active == 0 && BentPlate && _editor.Pending.Count == 1
            && VertexNearScreen(p) is null                                      // rovnou na vrcholu → koncový bod
            && !OutlineLines().Any(l => (l.A - _editor.Pending[0]).Length < 1e-3 || (l.B - _editor.Pending[0]).Length < 1e-3))
        {
            var st = _editor.Pending[0];
            // The start must snap to the outline within 1.0 and have a hinge plane. Unless the
            // plane is free, the flat hit under the pointer must either be missing or lie on a
            // different facet than the point 0.5 units from the start toward that hit.
            if (SnapToOutline(st, 1.0) is (var oQ, var oL)
                && HingePlaneAt(oQ, oL, p) is (var n0, var ang, var free)
                && (free || BentHitFlat(p) is not { } a || FacetKey(a) != FacetKey(st + (a - st) * (0.5 / Math.Max(1e-9, (a - st).Length)))))
            {
                var o0 = LiftPoint(oQ, 0);
                _airO = o0; _airN = n0;
                if (AirPoint(p) is { } air)
                {
                    _hingePreview = (o0, air, ang);
                    _editor.MoveCursor(oQ, 0.05);                                   // číslem se zadává výška (výška<úhel)
                    ShowLivePillText(p, L.T("úhel {0}° (číslem: výška, výška<úhel)", ang.ToString("0", System.Globalization.CultureInfo.CurrentCulture)));
                    RedrawLive();
                    return;
                }
            }
        }

        // Outside the hinge case the pointer is projected onto the sketch plane; off-plane
        // positions leave the cursor unchanged. A nearby vertex snaps with tolerance 0.05,
        // otherwise the tolerance is 10 pixels converted to mm.
        Point2D u;
        if (ScreenToPlane(p) is { } q) u = q; else return;
        if (VertexNearScreen(p) is { } v)
            _editor.MoveCursor(v, 0.05);
        else
            _editor.MoveCursor(u, PixelsToMm(p, 10));
        RedrawLive();
    }

    bool EdgePointVisible(Point at, Point2D q)
    {
        // The point counts as visible when nothing flat is hit, when the hit lies within max(3, 2
        // × 14 px in mm) of q, or when no ray can be built.
        if (BentHitFlat(at) is not { } hit
            || (hit - q).Length <= Math.Max(3, PixelsToMm(at, 14) * 2)
            || !TryRay(at, out var origin, out var dir))
            return true;
        var o = new System.Numerics.Vector3((float)origin.X, (float)origin.Y, (float)origin.Z);
        var d = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3((float)dir.X, (float)dir.Y, (float)dir.Z));
        float hitDepth = System.Numerics.Vector3.Dot(LiftPoint(hit, 0) - o, d);
        float pointDepth = System.Numerics.Vector3.Dot(LiftPoint(q, 0) - o, d);
        // Compares depths along the ray with a tolerance of max(3, 2 × Thickness). With Thickness
        // 1 and hit depth 100, a point at depth 102 is visible (100 ≥ 99) while one at 110 is not.
        return hitDepth >= pointDepth - (float)Math.Max(3, 2 * Thickness);
    }

    Point2D? OutlinePointNear(Point p)
    {
        if (BentEdgeAt(p) is not { } edge)
            return null;
        Point2D? best = null; double bd = double.MaxValue;
        // Samples roughly every 0.25 units, between 2 and 2000 steps, so an edge of length 10
        // gives 40 steps and 41 samples.
        int n = Math.Clamp((int)Math.Ceiling(edge.Length / 0.25), 2, 2000);
        for (int i = 0; i <= n; i++)
        {
            var q = edge.A + (edge.B - edge.A) * ((double)i / n);
            // Samples that do not project to the screen are skipped; null comes back if none
            // project.
            if (Project(LiftPoint(q, 0)) is not { } s)
                continue;
            double d = (s - p).Length;
            if (d < bd) { bd = d; best = q; }
        }
        return best;
    }

    /// <summary>
    /// Finds chains of solid, non-construction lines and arcs that lead from p to q. It returns
    /// null when there is no editor or either point is not a chain node, and otherwise a list of
    /// paths that may be empty.
    /// </summary>
    List<List<Point2D>>? OutlinePaths(Point2D p, Point2D q)
    {
        if (_editor is null)
            return null;

        var entities = _editor.Sketch.Entities
            .Where(e => e is PelmeTix.Dxf.Sketching.SketchLine or PelmeTix.Dxf.Sketching.SketchArc
                        && !e.IsPerforation
                        && e.Layer != PelmeTix.Dxf.Sketching.SketchLayer.Construction)
            .ToList();

        // Lists points from the end nearest `from` toward the other end, leaving out the start
        // point. Lines are cut into about 1-unit steps (1 to 400); arcs use their segment
        // endpoints.
        List<Point2D> Samples(PelmeTix.Dxf.Sketching.SketchEntity e, Point2D from)
        {
            var (s, t) = Endpoints(e);
            bool forward = (s - from).Length <= (t - from).Length;
            var pts = new List<Point2D>();
            if (e is PelmeTix.Dxf.Sketching.SketchLine line)
            {
                int n = Math.Clamp((int)Math.Ceiling(line.Length), 1, 400);
                for (int i = 1; i <= n; i++)
                    pts.Add(forward ? s + (t - s) * ((double)i / n) : t + (s - t) * ((double)i / n));
            }
            else
            {
                var seg = e.Segments().SelectMany(sg => new[] { sg.Start, sg.End }).ToList();
                if (!forward) seg.Reverse();
                pts.AddRange(seg.Skip(1));
            }
            return pts;
        }

        // A point that is not already an endpoint splits the first line passing within 0.05 of it
        // into two lines, so it becomes a graph node; arcs are never split.
        foreach (var pt in new[] { p, q })
        {
            if (entities.Any(e => e is PelmeTix.Dxf.Sketching.SketchLine l
                    ? (l.A - pt).Length < 0.001 || (l.B - pt).Length < 0.001
                    : (((PelmeTix.Dxf.Sketching.SketchArc)e).Start - pt).Length < 0.001 || (((PelmeTix.Dxf.Sketching.SketchArc)e).End - pt).Length < 0.001))
                continue;
            var hit = entities.OfType<PelmeTix.Dxf.Sketching.SketchLine>().FirstOrDefault(l => DistanceToLine(l, pt) < 0.05);
            if (hit is null) continue;
            entities.Remove(hit);
            entities.Add(new PelmeTix.Dxf.Sketching.SketchLine(hit.A, pt) { Layer = hit.Layer });
            entities.Add(new PelmeTix.Dxf.Sketching.SketchLine(pt, hit.B) { Layer = hit.Layer });
        }

        // Keys each snapped endpoint to every entity that ends there.
        var graph = new Dictionary<(long, long), List<PelmeTix.Dxf.Sketching.SketchEntity>>();
        foreach (var ent in entities)
            foreach (var k in new[] { Endpoints(ent).Item1, Endpoints(ent).Item2 })
            {
                if (!graph.TryGetValue(SnapKey(k), out var list)) graph[SnapKey(k)] = list = new();
                list.Add(ent);
            }
        if (!graph.ContainsKey(SnapKey(p)) || !graph.ContainsKey(SnapKey(q)))
            return null;

        var paths = new List<List<Point2D>>();
        // Walks out from each entity at p, moving on only while exactly one unused entity meets
        // the current end; a branch or a dead end stops the walk. The step cap bounds the loop,
        // and a path is kept only if it reaches q.
        foreach (var first in graph[SnapKey(p)])
        {
            var path = new List<Point2D> { p };
            var at = p;
            var cur = first;
            var used = new HashSet<Guid>();
            bool reached = false;
            for (int step = 0; step < entities.Count + 2; step++)
            {
                used.Add(cur.Id);
                var (u, v) = Endpoints(cur);
                var next = (u - at).Length <= (v - at).Length ? v : u;
                path.AddRange(Samples(cur, at));
                at = next;
                if (SnapKey(at) == SnapKey(q)) { reached = true; break; }
                var rest = graph.GetValueOrDefault(SnapKey(at))?.Where(x => !used.Contains(x.Id)).ToList();
                if (rest is null || rest.Count != 1) break;
                cur = rest[0];
            }
            if (reached) paths.Add(path);
        }
        return paths;
    }

    static IReadOnlyList<Point2D> ArcPoints(Point2D c, double r, double a0, double sweep)
    {
        // A 90° sweep gives about 37 segments; any sweep always gets at least 8 and never more
        // than 400.
        int n = Math.Clamp((int)(Math.Abs(sweep) / (2 * Math.PI / 144)) + 1, 8, 400);   // ~144 segmentů na plný kruh
        var pts = new List<Point2D>(n + 1);
        for (int i = 0; i <= n; i++) pts.Add(PelmeTix.Dxf.Sketching.SketchMath.Polar(c, r, a0 + sweep * i / n));
        return pts;
    }

    /// <summary>
    /// Sends an entity to the sink as polylines at height z. Circles run a full turn from angle 0,
    /// and entity types other than lines, circles and arcs add nothing.
    /// </summary>
    void AddEntity(PolySink sink, PelmeTix.Dxf.Sketching.SketchEntity e, double z, bool perforationsSolid)
    {
        switch (e)
        {
            case PelmeTix.Dxf.Sketching.SketchLine l:
                // Perforations are drawn dashed unless perforationsSolid is set, in which case they
                // are drawn as solid lines.
                if (l.IsPerforation && !perforationsSolid)
                    foreach (var (da, db) in l.Dashes()) sink.Add([da, db], z);
                else
                    sink.Add([l.A, l.B], z);
                break;
            case PelmeTix.Dxf.Sketching.SketchCircle c:
                if (c.IsPerforation && !perforationsSolid)
                    foreach (var d in c.DashArcs()) sink.Add(ArcPoints(d.Center, d.Radius, d.StartAngle, d.SweepAngle), z);
                else
                    sink.Add(ArcPoints(c.Center, c.Radius, 0, 2 * Math.PI), z);
                break;
            case PelmeTix.Dxf.Sketching.SketchArc a:
                if (a.IsPerforation && !perforationsSolid)
                    foreach (var d in a.DashArcs()) sink.Add(ArcPoints(d.Center, d.Radius, d.StartAngle, d.SweepAngle), z);
                else
                    sink.Add(ArcPoints(a.Center, a.Radius, a.StartAngle, a.SweepAngle), z);
                break;
        }
    }
}
