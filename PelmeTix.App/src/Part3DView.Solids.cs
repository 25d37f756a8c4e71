/*
 * Builds the 3D solids of a part's sketch layers and answers what lies under the mouse cursor.
 * Each layer's sketch is split into closed parts by LayerParts, which caches them per sketch
 * instance. UpdateLayerGeometry turns those parts into world-space bottom and top outlines used
 * for picking, and BuildSpecs turns them into SolidBuilder input. The build runs at once in
 * RebuildSolids or on a background task in RequestSolids; SameSolids and the _solidGen counter
 * skip repeated builds and drop stale ones. ShowSolids fills _pickTris and the scene, and the ray
 * tests then read the stored outlines and triangles, so geometry must be updated before picking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using PelmeTix.Domain;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;
using Point = System.Windows.Point;

namespace PelmeTix.App;

/// <summary>Stavba těles vrstev (přes <see cref="SolidBuilder"/>) a hledání ploch a těles pod kurzorem.</summary>
public sealed partial class Part3DView : UserControl
{
    /// <summary>
    /// Mesh groups from the last finished build; ShowSolids draws them and fills the pick triangles
    /// from them.
    /// </summary>
    List<SolidMeshGroup> _solidGroups = [];
    /// <summary>
    /// Layer settings keys joined at the last SameSolids check; it is set to "" after a failed
    /// build so the next request cannot count as unchanged.
    /// </summary>
    string _solidsKey = "";
    /// <summary>
    /// Layer sketches seen at the last SameSolids check, compared by reference rather than by
    /// content.
    /// </summary>
    List<Sketch> _solidsSketches = [];

    /// <summary>Náčrt vrstvy (od 1): u aktivní vrstvy ten v editoru, při tažení jeho náhled.</summary>
    private Sketch LayerSketch(int index, bool live)
    {
        // Index is 1-based. Only the active layer, while it is not merged, comes from the editor,
        // and during a drag the live preview replaces the committed sketch.
        if (index == _active && _editor != null && !_merged)
            return live && _liveSketch != null ? _liveSketch : _editor.Sketch;
        return _solids[index - 1].Sketch;
    }

    /// <summary>Uzavřené díly náčrtu vrstvy, z mezipaměti, dokud se náčrt nezmění.</summary>
    private static List<ImportedPartRef> LayerParts(SolidLayer l, Sketch sk)
    {
        // The cache hit is by reference, so a new Sketch instance recomputes the parts even if its
        // content is equal.
        if (ReferenceEquals(l.PartsOf, sk)) return l.Parts;
        var parts = new List<ImportedPartRef>();
        try
        {
            // Parts are sorted largest area first, so UpdateLayerGeometry can take part 0 as the
            // layer's base outline.
            foreach (var p in SketchDxf.ToParts(AsProfile(sk), "?").Parts.OrderByDescending(p => p.Geometry.AreaMm2))
                parts.Add(new ImportedPartRef(p.Geometry, new Point2D(p.Origin.X, p.Origin.Y)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.IO.IOException) { }
        // A failed conversion also lands here with an empty list, which is cached for this sketch,
        // so the layer counts as having no profile until its sketch changes.
        l.Parts = parts;
        l.PartsOf = sk;
        return parts;
    }

    /// <summary>Posun, otočení a měřítko vrstvy kolem středu jejího náčrtu.</summary>
    private static SketchTransform LayerTransform(SolidLayer l)
    {
        // The angle is converted to radians, and cosine and sine are computed once so mapping each
        // point needs no trigonometry.
        double a = l.RotateDeg * Math.PI / 180;
        return new SketchTransform
        {
            center = l.Center, factor = l.ScalePercent / 100, angle = a,
            cosA = Math.Cos(a), sinA = Math.Sin(a), offset = new Point2D(l.MoveX, l.MoveY),
        };
    }

    /// <summary>Přepočítá obrysy vrstvy (dole a nahoře) ve světových souřadnicích.</summary>
    private void UpdateLayerGeometry(SolidLayer l, Sketch sk)
    {
        // HasProfile is set before the early return below, so wall layers still report a profile
        // while keeping empty rings.
        var parts = LayerParts(l, sk);
        l.HasProfile = parts.Count > 0;
        // Every ring is replaced by a new list first. A layer with no parts, or one placed on a
        // wall, then has no outlines, and the face and wall picking tests find nothing in it.
        l.BaseRing = []; l.TopRing = []; l.ExtraRings = []; l.TopHoles = []; l.TopExtra = []; l.TopHoleRings = [];
        if (parts.Count == 0 || l.Wall is not null) return;
        // Outer contours are flattened to a 0.05 mm tolerance and shifted by each part's origin
        // into sketch coordinates.
        var outers = parts.Select(p => Shift(p.Geometry.Outer.Flatten(0.05, true), p.Origin)).ToList();
        // The pivot is the centre of the bounding box of all outers. For example, outers spanning
        // x 0..100 and y 0..40 give a centre of (50, 20). The pivot must be set before
        // LayerTransform reads it.
        double x0 = outers.Min(r => r.Min(q => q.X)), x1 = outers.Max(r => r.Max(q => q.X));
        double y0 = outers.Min(r => r.Min(q => q.Y)), y1 = outers.Max(r => r.Max(q => q.Y));
        l.Center = new Point2D((x0 + x1) / 2, (y0 + y1) / 2);
        var map = LayerTransform(l);
        // TopScale is clamped to 0..100 per cent, so 0 collapses the top onto the part centre.
        double scale = Math.Clamp(l.TopScale, 0, 100) / 100, twist = l.TwistDeg * Math.PI / 180;
        // The top shift is height times the tangent of each lean angle. With Height 20 and LeanX
        // 45°, lean.X is 20 mm.
        var lean = new Point2D(l.Height * Math.Tan(l.LeanX * Math.PI / 180), l.Height * Math.Tan(l.LeanY * Math.PI / 180));
        for (int i = 0; i < parts.Count; i++)
        {
            // The bottom outline gets the layer's move, turn and scale.
            var outer = outers[i].Select(map.Map).ToList();
            var holes = parts[i].Geometry.Holes.Select(h => Shift(h.Flatten(0.05, false), parts[i].Origin).Select(map.Map).ToList()).ToList();
            // The top face is the bottom one tapered about the part's box centre, twisted and
            // leaned, as the solid builder makes it.
            var c = new Point2D((outer.Min(q => q.X) + outer.Max(q => q.X)) / 2, (outer.Min(q => q.Y) + outer.Max(q => q.Y)) / 2);
            // Each point is scaled about c, turned by twist and shifted by lean. With scale 0.5,
            // twist 90° and a point 10 mm right of c, the result is 5 mm above c plus the lean.
            List<Point2D> Top(List<Point2D> ring) => ring.Select(q =>
            {
                double dx = (q.X - c.X) * scale, dy = (q.Y - c.Y) * scale;
                return new Point2D(c.X + dx * Math.Cos(twist) - dy * Math.Sin(twist) + lean.X, c.Y + dx * Math.Sin(twist) + dy * Math.Cos(twist) + lean.Y);
            }).ToList();
            // Part 0, the largest, becomes the base and top outline. The other parts go to the
            // extra lists, keeping TopExtra index-aligned with ExtraRings.
            if (i == 0) { l.BaseRing = outer; l.TopRing = Top(outer); }
            else { l.ExtraRings.Add(outer); l.TopExtra.Add(Top(outer)); }
            // Despite its name, TopHoles holds the bottom-level holes that InBase tests.
            // TopHoleRings holds their tapered top images, which InTop tests.
            l.TopHoles.AddRange(holes);
            l.TopHoleRings.AddRange(holes.Select(Top));
        }
    }

    /// <summary>Body úseku od začátku do konce (oblouk zploštělý na 0,05 mm).</summary>
    private static List<Point2D> SegmentPoints(CurveSegment sg)
    {
        // The list starts with the segment's start point, and the flattened points are appended
        // after it, so the result runs from start to end.
        var pts = new List<Point2D> { sg.Start };
        sg.AppendFlattened(pts, 0.05, true);
        return pts;
    }

    /// <summary>
    /// Returns a new list with every point translated by the given offset.
    /// </summary>
    private static List<Point2D> Shift(List<Point2D> ring, Point2D by) => ring.Select(q => q + by).ToList();

    /// <summary>
    /// Zadání těles pro <see cref="SolidBuilder"/>: vysunutí, výřezy, rotace a tažení vrstev;
    /// vrstvy na stěnách a rovinách přidá do <paramref name="wallCuts"/>. <paramref name="live"/>
    /// bere u aktivní vrstvy náhled právě taženého náčrtu.
    /// </summary>
    private List<SolidSpec> BuildSpecs(bool live, List<WallCutSpec> wallCuts)
    {
        // Parts are taken from the same cache as UpdateLayerGeometry. Hidden layers and layers
        // with no closed parts produce no spec.
        var specs = new List<SolidSpec>();
        for (int i = 1; i <= _solids.Count; i++)
        {
            var l = _solids[i - 1];
            if (l.Hidden) continue;
            var sk = LayerSketch(i, live);
            var parts = LayerParts(l, sk);
            if (parts.Count == 0) continue;
            // The colour index is 0-based. A cut onto a valid base takes the base's colour (Base
            // is 1-based): layer 3 cutting into base 2 gets colour 1. A cut with no valid base
            // takes the plate colour, or its own colour on a wall. Bodies always use their own
            // index.
            int color = l.Cut ? (l.Base > 0 && l.Base <= _solids.Count ? l.Base - 1 : l.Wall is null ? PlateColor : i - 1) : i - 1;
            // Layers on a wall or plane produce one WallCutSpec per part and skip the prism path
            // through the continue below.
            if (l.Wall is { } w)
            {
                foreach (var p in parts)
                    wallCuts.Add(new WallCutSpec
                    {
                        Profile = p.Geometry, Origin = p.Origin, A = w.A, Dir = w.Dir, Inward = w.Inward, PlaneZ = w.ZBase,
                        // A cut without its own depth goes through; a boss grows out of the face.
                        DepthMm = l.Height > 0 ? l.Height : 1000, OutsideMm = l.Cut ? 0.1 : 0,
                        Subtract = l.Cut, Protrusion = !l.Cut, Reverse = !l.Cut, Symmetric = l.Symmetric,
                        Standalone = l.Base == 0, Color = color,
                    });
                continue;
            }
            // A sweep path is only looked for when the layer is marked Sweep, and it is null if
            // the sketch has no open chain.
            var sweep = l.Sweep ? SweepPath(sk, l.BendRadius) : null;
            // A layer needs a height, a revolve angle or a sweep path to produce anything.
            if (l.Height <= 0 && l.RevolveDeg <= 0 && sweep is null) continue;
            // A body grows up from its plane and a cut down into it; a sketch made from below
            // turns both round.
            double z0 = l.RevolveDeg > 0 ? l.Z0 + l.ZShift : l.Cut != l.Below ? l.Z0 - l.Height : l.Z0;
            // The same transform as UpdateLayerGeometry, so built solids line up with the picking
            // outlines.
            var map = LayerTransform(l);
            double s = l.ScalePercent / 100;
            foreach (var p in parts)
            {
                // The layer's own move, turn and scale are baked into the profile, about the
                // centre the layer panel and the gestures use.
                var off = map.Map(p.Origin);
                // The part origin is mapped through the layer transform, and the profile is then
                // turned and scaled about its own origin and placed there.
                var toWorld = new Similarity2D(l.RotateDeg, MirrorMode.None, s, off.X, off.Y);
                PartGeometry g;
                // A profile that becomes invalid after transforming is dropped alone; the layer's
                // other parts are still built.
                try { g = PartGeometry.Create(p.Geometry.Outer.Transformed(toWorld), p.Geometry.Holes.Select(h => h.Transformed(toWorld))); }
                catch (GeometryException) { continue; }
                // The spec origin takes the first two values of the transformed outline's Bounds,
                // and the profile itself is already in world placement.
                var (bx, by, _, _) = p.Geometry.Outer.Transformed(toWorld).Bounds;
                // PatternCount is raised to at least 1, and the revolve axis follows the layer's X
                // move.
                specs.Add(new SolidSpec
                {
                    Profile = g, Origin = new Point2D(bx, by), Z0 = z0, Height = l.Height, Op = l.Op, Color = color,
                    TwistDeg = l.TwistDeg, LeanX = l.LeanX, LeanY = l.LeanY, ShellWall = l.ShellWall, ShellFloor = l.ShellFloor,
                    TopRound = l.TopRound, TopChamfer = l.TopChamfer, TopScalePercent = l.TopScale,
                    Pattern = l.Pattern, PatternCount = Math.Max(1, l.PatternCount), PatternDx = l.PatternDx, PatternDy = l.PatternDy,
                    PatternPivot = new Point2D(l.PivotX, l.PivotY), Mirror = l.Mirror, MirrorPos = l.MirrorPos,
                    RevolveDeg = l.RevolveDeg, RevolveAxisX = l.RevolveAxisX + l.MoveX,
                    SweepPath = sweep?.Select(map.Map).ToList(),
                });
            }
        }
        // Wall-based layers are not in this list; they were added to wallCuts.
        return specs;
    }

    /// <summary>Otevřená řada úseček a oblouků náčrtu (dráha tažení), rohy zaoblené poloměrem ohybu.</summary>
    private static List<Point2D>? SweepPath(Sketch sk, double bendRadius)
    {
        // Only lines and arcs that are neither perforations nor construction geometry can form the
        // path.
        var curves = sk.Entities.Where(e => e is SketchLine or SketchArc && !e.IsPerforation && e.Layer != SketchLayer.Construction).ToList();
        // Endpoints are grouped by SnapKey, so curves whose ends share a key count as joined.
        var ends = new Dictionary<(long, long), List<SketchEntity>>();
        foreach (var e in curves)
        {
            var (a, b) = Endpoints(e);
            // Each curve is registered under both of its end keys. In a closed loop every key then
            // has two curves, so no free end exists.
            foreach (var k in new[] { SnapKey(a), SnapKey(b) })
                (ends.TryGetValue(k, out var list) ? list : ends[k] = []).Add(e);
        }
        // The path starts at a free end: a point only one curve reaches.
        var start = ends.FirstOrDefault(kv => kv.Value.Count == 1);
        // No free end means the curves form only closed loops, or there are none, and no sweep
        // path is returned.
        if (start.Value is null) return null;
        var first = start.Value[0];
        var (fa, fb) = Endpoints(first);
        // Of the first curve's two ends, the one at the free key becomes the start point.
        Point2D at = SnapKey(fa) == start.Key ? fa : fb;
        var path = new List<Point2D> { at };
        var used = new HashSet<Guid>();
        // The walk flattens each curve, reverses it when its far end is nearer the current point,
        // and appends it without repeating the shared point. It then moves to any unused curve at
        // the new end. At a branch, only the first unused curve is followed.
        for (var cur = first; cur is not null;)
        {
            used.Add(cur.Id);
            var pts = cur.Segments().SelectMany(SegmentPoints).ToList();
            var (a, b) = Endpoints(cur);
            if ((b - at).Length < (a - at).Length) pts.Reverse();
            path.AddRange(pts.Skip(1));
            at = path[^1];
            cur = ends.GetValueOrDefault(SnapKey(at))?.FirstOrDefault(e => !used.Contains(e.Id));
        }
        // Consecutive points closer than 1e-6 are merged, so zero-length steps do not reach
        // RoundCorners.
        path = path.Where((q, i) => i == 0 || (q - path[i - 1]).Length > 1e-6).ToList();
        // A chain that shrinks to fewer than two points cannot be swept.
        if (path.Count < 2) return null;
        // A zero or negative bend radius keeps the sharp corners.
        return bendRadius > 0 ? RoundCorners(path, bendRadius) : path;
    }

    /// <summary>Zaoblí ostré rohy lomené čáry oblouky daného poloměru.</summary>
    private static List<Point2D> RoundCorners(List<Point2D> path, double r)
    {
        var res = new List<Point2D> { path[0] };
        for (int i = 1; i + 1 < path.Count; i++)
        {
            Point2D p = path[i], d1 = p - path[i - 1], d2 = path[i + 1] - p;
            double l1 = d1.Length, l2 = d2.Length;
            // The signed turn comes from atan2 of the cross and dot products. It is positive for a
            // left turn and lies in −π..π.
            double turn = Math.Atan2(d1.X * d2.Y - d1.Y * d2.X, d1.X * d2.X + d1.Y * d2.Y);
            // Nearly straight joins, and corners too tight for the radius, stay sharp.
            double cut = r * Math.Tan(Math.Abs(turn) / 2);
            // The half-leg limit keeps the arcs of two corners on one leg from overlapping. Turns
            // under 0.05 rad (about 2.9°) keep the corner point.
            if (Math.Abs(turn) < 0.05 || cut > Math.Min(l1, l2) / 2) { res.Add(p); continue; }
            var u1 = d1 * (1 / l1);
            var u2 = d2 * (1 / l2);
            // s and e are the tangent points on the incoming and outgoing legs.
            Point2D s = p - u1 * cut, e = p + u2 * cut;
            // This is the left normal of the incoming direction, flipped for right turns, so the
            // centre lies inside the corner.
            var n = new Point2D(-u1.Y, u1.X) * Math.Sign(turn);
            var c = s + n * r;
            // The arc starts at s's angle about the centre and sweeps by the signed turn.
            double a0 = Math.Atan2(s.Y - c.Y, s.X - c.X);
            // There is one step per 10° of turn and at least two: a 90° corner gives 9 steps and
            // 10 points.
            int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(turn) / (Math.PI / 18)));
            for (int k = 0; k <= steps; k++)
                res.Add(SketchMath.Polar(c, r, a0 + turn * k / steps));
            // The last arc point is replaced by the exact tangent point e, so floating-point drift
            // does not leave a kink.
            res[^1] = e;
        }
        // The path's first and last points are never rounded.
        res.Add(path[^1]);
        return res;
    }

    /// <summary>Postaví tělesa všech vrstev hned a ukáže je.</summary>
    private void RebuildSolids()
    {
        // Raising the generation makes any background build still running discard its result when
        // it finishes.
        _solidGen++;
        // Picking outlines are refreshed even when SameSolids later finds the solids unchanged.
        for (int i = 1; i <= _solids.Count; i++) UpdateLayerGeometry(_solids[i - 1], LayerSketch(i, true));
        var wallCuts = new List<WallCutSpec>();
        var specs = BuildSpecs(true, wallCuts);
        var tools = BuildEdgeTools();
        // SameSolids also stores the current key and sketches, so this state counts as built from
        // here on.
        if (!SameSolids())
        {
            try { _solidGroups = SolidBuilder.Build(specs, wallCuts, tools); }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or GeometryException)
            {
                // After a failure the meshes are cleared and the key reset, so the next request
                // builds again instead of matching this state.
                _solidGroups = [];
                _solidsKey = "";
                _status.Text = ex.Message;
            }
        }
        // The flag is cleared on both success and failure, because the state has been handled
        // either way.
        _solidsDirty = false;
        ShowSolids();
    }

    /// <summary>Tělesa stejná jako při poslední hotové stavbě (stejná nastavení i náčrty vrstev).</summary>
    private bool SameSolids()
    {
        // The key is every layer's settings key, one per line, in layer order.
        string key = string.Join("\n", _solids.Select(l => l.Key()));
        var sketches = Enumerable.Range(1, _solids.Count).Select(i => LayerSketch(i, true)).ToList();
        // The state never counts as unchanged while a background build is running, since
        // _solidGroups may not match the stored key yet.
        bool same = !_buildRunning && key == _solidsKey && sketches.Count == _solidsSketches.Count && sketches.Zip(_solidsSketches).All(p => ReferenceEquals(p.First, p.Second));
        // The new state is stored even when it differs. Callers whose build fails must therefore
        // reset _solidsKey.
        _solidsKey = key;
        _solidsSketches = sketches;
        return same;
    }

    /// <summary>Stavba těles na pozadí (při tažení); výsledek starší stavby se zahodí.</summary>
    private void RequestSolids()
    {
        // Requests made while a build runs are merged: _buildAgain makes the continuation run one
        // more request with the newest state.
        _solidsDirty = true;
        if (_buildRunning) { _buildAgain = true; return; }
        // A finished drag on the plate (or a cut into it) changes the plate outline itself.
        if (_plateDirty)
        {
            // Dragging the plate, or a cut with Base 0 (a cut into the plate), changes the plate
            // outline, so the whole model is rebuilt from the sketch instead.
            _plateDirty = false;
            if (_active == 0 || _active <= _solids.Count && _solids[_active - 1] is { Cut: true, Base: 0 })
            {
                RebuildFromSketch();
                return;
            }
        }
        for (int i = 1; i <= _solids.Count; i++) UpdateLayerGeometry(_solids[i - 1], LayerSketch(i, true));
        var wallCuts = new List<WallCutSpec>();
        var specs = BuildSpecs(true, wallCuts);
        var tools = BuildEdgeTools();
        // An unchanged state redraws the existing meshes with no build.
        if (SameSolids()) { _solidsDirty = false; ShowSolids(); return; }
        // The generation is captured so the continuation can tell whether a newer build, here or
        // in RebuildSolids, has replaced this one.
        int gen = ++_solidGen;
        _buildRunning = true;
        // The build runs on the thread pool, and the continuation is marshalled to the UI
        // dispatcher before it touches any view state.
        Task.Run(() => SolidBuilder.Build(specs, wallCuts, tools)).ContinueWith(t => Dispatcher.BeginInvoke(() =>
        {
            _buildRunning = false;
            // Only the latest generation may show its result. A failed latest build clears the
            // key, so the next request retries it.
            if (gen == _solidGen && t.IsCompletedSuccessfully)
            {
                _solidGroups = t.Result;
                _solidsDirty = false;
                ShowSolids();
            }
            else if (gen == _solidGen) _solidsKey = "";
            // A request that arrived during the build runs now, with the state as it is at this
            // point.
            if (_buildAgain)
            {
                _buildAgain = false;
                RequestSolids();
            }
        }));
    }

    /// <summary>Barva tělesa: vlastní nátěr, barva náčrtu, jinak barva z palety.</summary>
    private Color SolidColor(int color)
    {
        // Indices outside the layer list, such as the plate colour, use the plate's look or a
        // fixed grey.
        if (color < 0 || color >= _solids.Count)
            return PlateLook() ?? Color.FromRgb(169, 180, 196);
        var l = _solids[color];
        // Paint is read as packed red, green and blue bytes at bits 16, 8 and 0, so 0x3366CC gives
        // (0x33, 0x66, 0xCC). Zero means the layer has no paint of its own.
        if (l.Paint != 0) return Color.FromRgb((byte)(l.Paint >> 16), (byte)(l.Paint >> 8), (byte)l.Paint);
        // Without a sketch colour the palette is reused cyclically by index.
        return LayerLook(color).Item2 ?? SolidPalette[color % SolidPalette.Length];
    }

    /// <summary>Ukáže postavená tělesa: stínovaná, nebo jako kostru u vrstev kreslených čarou.</summary>
    private void ShowSolids()
    {
        // Plate entries stay in place; only solid entries are removed before they are added again
        // below.
        _shaded.RemoveAll(e => !e.plate);
        _shine.RemoveAll(e => !e.plate);
        _pickTris.Clear();
        _wireOverlay.Sinks.Clear();
        var group = new Model3DGroup();
        foreach (var g in _solidGroups)
        {
            // Picking uses every group's full triangles, including groups clipped away below or
            // drawn as a skeleton.
            foreach (var (a, b, c) in g.Triangles) _pickTris.Add((a, b, c, g.Color));
            var tris = ClipSection(g.Triangles, Vector3.Zero);
            // A group with no triangles left after clipping draws nothing.
            if (tris.Count == 0) continue;
            var color = SolidColor(g.Color);
            // A layer whose colour is drawn as a line shows its edges only (a skeleton).
            if (g.Color >= 0 && g.Color < _solids.Count && LayerLook(g.Color) is (true, _)
                && LayerSketch(g.Color + 1, true).Entities.Any(e => e.Layer == SketchLayer.Marking && Recolorable(e)))
            {
                // Skeleton layers get feature-edge lines on the overlay and no shaded model.
                var sink = new PolySink { Pen = MakePen(color, 1.6) };
                sink.Lines.AddRange(FeatureEdges(tris));
                _wireOverlay.Sinks.Add(sink);
                continue;
            }
            // In x-ray mode, shine registration and the shiny option are turned off, and back
            // faces are drawn fully opaque.
            var mesh = SmoothMesh(tris, 32, !_xray);
            if (!_xray) RegisterShine(mesh, new Vector3D(0, 0, 0), false);
            var model = new GeometryModel3D(mesh, ShinyMaterial(color, BodyOpacity, !_xray))
            {
                BackMaterial = BackFor(color, false, _xray ? 1 : BodyOpacity),
            };
            _shaded.Add((model, color, false));
            group.Children.Add(model);
        }
        // Edges, grid, sketch, labels and prompt are refreshed because they depend on the new
        // solids.
        _solidVisual.Content = group;
        _wireOverlay.InvalidateVisual();
        RebuildEdges();
        UpdateGrid();
        RedrawSketch();
        UpdateLabels();
        UpdatePrompt();
    }

    /// <summary>Paprsek kamery skrz bod obrazovky; parametr t měří v délkách <paramref name="direction"/>.</summary>
    private bool TryRay(Point at, out Point3D origin, out Vector3D direction)
    {
        origin = default;
        direction = default;
        double w = _view.ActualWidth, h = _view.ActualHeight;
        // A view with no size yet cannot map screen points.
        if (w < 1 || h < 1) return false;
        Vector3D look = _camera.LookDirection;
        look.Normalize();
        Vector3D right = Vector3D.CrossProduct(look, _camera.UpDirection);
        // A look direction parallel to the up direction gives no camera frame.
        if (right.LengthSquared < 1e-18) return false;
        right.Normalize();
        Vector3D camUp = Vector3D.CrossProduct(right, look);
        // The same frame ScreenToPlane uses: the camera's field of view spans the width.
        double half = Math.Tan(_camera.FieldOfView * Math.PI / 360.0);
        origin = _camera.Position;
        // The direction is not normalised. At the view centre it equals look, and at the right
        // edge it is look + right × half, so t counts units of distance along look.
        direction = look + right * (half * (2.0 * at.X / w - 1.0)) + camUp * (half / (w / h) * (1.0 - 2.0 * at.Y / h));
        return true;
    }

    /// <summary>Vrstva, jejíž horní plochu paprsek potká první (0 = plech, −1 = nic).</summary>
    private int FaceUnderT(Point at, out double t)
    {
        t = double.MaxValue;
        if (!TryRay(at, out var o, out var d)) return -1;
        int best = -1;
        // The plate test works in plate coordinates, so the ray origin is shifted by _origin in X
        // and Y. Only hits ahead of the camera count.
        if (_hasPart && _rayToFlat != null)
        {
            var from = new Vector3((float)(o.X - _origin.X), (float)(o.Y - _origin.Y), (float)o.Z);
            if (_rayToFlat(from, new Vector3((float)d.X, (float)d.Y, (float)d.Z)) is { } hit && hit.Fwd > 0)
            {
                best = 0;
                t = hit.Fwd;
            }
        }
        // Top faces can only be hit by a downward ray. tt solves o.Z + d.Z × tt = top height, and
        // the nearest hit, including the plate's, wins.
        if (d.Z < -1e-12)
            for (int i = 1; i <= _solids.Count; i++)
            {
                var l = _solids[i - 1];
                if (l.Hidden || l.Cut || l.Wall is not null || !l.HasProfile || l.Height <= 0) continue;
                double tt = (TopOf(i) - o.Z) / d.Z;
                if (tt <= 0 || tt >= t || !l.InTop(o.X + d.X * tt, o.Y + d.Y * tt)) continue;
                best = i;
                t = tt;
            }
        return best;
    }

    /// <summary>
    /// Same as FaceUnderT, without the ray parameter.
    /// </summary>
    private int FaceUnder(Point at) => FaceUnderT(at, out _);

    /// <summary>Těleso, jehož spodní plochu paprsek potká zespodu první; −1 = žádné.</summary>
    private int BottomFaceUnder(Point at, out double t)
    {
        t = double.MaxValue;
        // A bottom face is only visible to an upward ray. The plate is not tested here.
        if (!TryRay(at, out var o, out var d) || d.Z < 1e-12) return -1;
        int best = -1;
        for (int i = 1; i <= _solids.Count; i++)
        {
            var l = _solids[i - 1];
            if (l.Hidden || l.Cut || l.Wall is not null || !l.HasProfile || l.Height <= 0) continue;
            double tt = (l.Z0 - o.Z) / d.Z;
            if (tt <= 0 || tt >= t || !l.InBase(o.X + d.X * tt, o.Y + d.Y * tt)) continue;
            best = i;
            t = tt;
        }
        return best;
    }

    /// <summary>Průsečík paprsku se svislou stěnou nad úsečkou a–b mezi výškami z0 a z1: parametr paprsku a poloha na úsečce.</summary>
    private static (double T, double S, double Z)? RayWall(Point3D o, Vector3D d, Point2D a, Point2D b, double z0, double z1)
    {
        // The ray and the segment are intersected in plan view by solving o + t·d = a + s·(b − a)
        // with 2D cross products.
        double ex = b.X - a.X, ey = b.Y - a.Y;
        double den = d.X * ey - d.Y * ex;
        // A ray parallel to the segment in plan view never meets its wall.
        if (Math.Abs(den) < 1e-12) return null;
        double wx = a.X - o.X, wy = a.Y - o.Y;
        double t = (wx * ey - wy * ex) / den;
        double s = (wx * d.Y - wy * d.X) / den;
        double z = o.Z + d.Z * t;
        // For example, o = (0, 0, 5), d = (1, 0, 0), a = (10, −1) and b = (10, 1) give den = 2, t
        // = 10, s = 0.5 and z = 5: a hit mid-segment at height 5.
        if (t <= 0 || s < 0 || s > 1 || z < Math.Min(z0, z1) - 1e-6 || z > Math.Max(z0, z1) + 1e-6) return null;
        return (t, s, z);
    }

    /// <summary>Nejbližší svislá stěna hranolového tělesa (případně i plechu) pod kurzorem: vrstva, hrana, parametr paprsku.</summary>
    private (int, SketchLine, double)? WallAnyUnder(Point at, bool withPlate)
    {
        if (!TryRay(at, out var o, out var d)) return null;
        (int, SketchLine, double)? best = null;
        // Every edge is tested, including the closing edge from the last point back to the first,
        // and the smallest ray parameter is kept.
        void Try(int layer, List<Point2D> ring, double z0, double z1)
        {
            for (int k = 0; k < ring.Count; k++)
            {
                Point2D a = ring[k], b = ring[(k + 1) % ring.Count];
                if (RayWall(o, d, a, b, z0, z1) is { } hit && (best is null || hit.T < best.Value.Item3))
                    best = (layer, new SketchLine(a, b), hit.T);
            }
        }
        // The plate's own edge is flat only without bends.
        if (withPlate && _hasPart && _plateRing is { Count: >= 3 } && _lines.Count == 0)
            Try(0, _plateRing, -Thickness / 2, Thickness / 2);
        // Only straight prisms are tested: a top scale under 99.5 %, twist, lean, revolve or sweep
        // would make the walls non-vertical.
        for (int i = 1; i <= _solids.Count; i++)
        {
            var l = _solids[i - 1];
            if (l.Hidden || l.Cut || l.Wall is not null || !l.HasProfile || l.Height <= 0 || l.TopScale < 99.5 || NotPrism(l)) continue;
            foreach (var ring in l.AllRings) Try(i, ring, l.Z0, l.Z0 + l.Height);
        }
        return best;
    }

    /// <summary>Stěna nad úsečkou náčrtu aktivní vrstvy pod kurzorem: úsečka, bod na ní, výška a parametr paprsku.</summary>
    private (SketchLine, Point2D, double, double)? WallUnder(Point at)
    {
        // The test needs the editor, because it uses the lines of the sketch being edited.
        if (_editor is null || !TryRay(at, out var o, out var d)) return null;
        double z0, z1;
        // Plate lines are already in world position; layer lines go through the layer transform.
        Func<Point2D, Point2D> map = p => p;
        if (_active == 0)
        {
            if (!_hasPart) return null;
            (z0, z1) = (-Thickness / 2, Thickness / 2);
        }
        else if (_active <= _solids.Count && _solids[_active - 1] is { Wall: null, HasProfile: true } l && l.Height > 0)
        {
            (z0, z1) = l.Cut ? (l.Z0 - l.Height, l.Z0) : (l.Z0, l.Z0 + l.Height);
            map = LayerTransform(l).Map;
        }
        else return null;
        (SketchLine, Point2D, double, double)? best = null;
        // Only straight lines are tested, so arcs get no wall hit. The point is taken at fraction
        // S of the unmapped line, so it is in sketch coordinates.
        foreach (var line in _editor.Sketch.Entities.OfType<SketchLine>())
        {
            if (line.IsPerforation || line.Layer == SketchLayer.Construction) continue;
            if (RayWall(o, d, map(line.A), map(line.B), z0, z1) is { } hit && (best is null || hit.T < best.Value.Item4))
                best = (line, line.A + (line.B - line.A) * hit.S, hit.Z, hit.T);
        }
        return best;
    }

    /// <summary>Těleso, jehož trojúhelník sítě paprsek potká první; −1 = žádné.</summary>
    private int MeshBodyUnder(Point at, out double t)
    {
        // Each triangle is tested with the standard Möller–Trumbore ray–triangle method. u and v
        // are barycentric coordinates and tt is the ray parameter.
        t = double.MaxValue;
        if (!TryRay(at, out var o, out var d)) return -1;
        var org = new Vector3((float)o.X, (float)o.Y, (float)o.Z);
        var dir = new Vector3((float)d.X, (float)d.Y, (float)d.Z);
        int best = -1;
        foreach (var (a, b, c, color) in _pickTris)
        {
            // Triangles with colours outside the layer list are not layers and are skipped.
            if (color < 0 || color >= _solids.Count) continue;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(dir, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-12f) continue;
            Vector3 tv = org - a;
            float u = Vector3.Dot(tv, p) / det;
            if (u < 0 || u > 1) continue;
            Vector3 q = Vector3.Cross(tv, e1);
            float v = Vector3.Dot(dir, q) / det;
            if (v < 0 || u + v > 1) continue;
            float tt = Vector3.Dot(e2, q) / det;
            // The small lower bound ignores hits at the ray origin.
            if (tt <= 1e-6f || tt >= t) continue;
            t = tt;
            // Colour indices are 0-based and layer numbers 1-based, hence the + 1.
            best = color + 1;
        }
        return best;
    }

    /// <summary>Hranolové těleso pod kurzorem (horní, spodní plocha nebo stěna), pokud před ním neleží plech.</summary>
    private int BodyUnder(Point at, out double t)
    {
        // FaceUnderT can return the plate as 0, so a plate in front of a body makes the result −1.
        int best = FaceUnderT(at, out t);
        if (WallAnyUnder(at, true) is { } wall && wall.Item3 < t) { best = wall.Item1; t = wall.Item3; }
        if (BottomFaceUnder(at, out double bt) is > 0 and var bottom && bt < t) { best = bottom; t = bt; }
        return best > 0 ? best : -1;
    }

    /// <summary>Bod úchopu výšky vybraného tělesa: nad středem, nahoře (u výřezu dole).</summary>
    private static Vector3 HandlePoint(SolidLayer l) =>
        new((float)(l.Center.X + l.MoveX), (float)(l.Center.Y + l.MoveY), (float)HandleZ(l));

    /// <summary>Stisk na žlutém úchopu výšky vybraného tělesa, nebo na šipce vybrané oblasti.</summary>
    private bool HandleHit(System.Windows.Input.MouseButtonEventArgs e)
    {
        // The pending region's arrow is hit within 14 pixels, before any body check.
        if (_pending is { } pend && Project(LiftPoint(pend.Anchor, _planeZ)) is { } arrow
            && (arrow - e.GetPosition(_view)).Length <= 14)
            return true;
        // The height handle is only shown for a selected body on an active layer.
        if (!_bodySelected || _active <= 0 || _active > _solids.Count) return false;
        var l = _solids[_active - 1];
        // Wall layers, locked layers and non-prismatic bodies have no height handle.
        if (!l.HasProfile || l.Wall is not null || l.Locked || NotPrism(l)) return false;
        // The hit radius for the handle is 10 pixels on screen.
        return Project(HandlePoint(l)) is { } p && (p - e.GetPosition(_view)).Length <= 10;
    }

    (Sketch? Of, List<ImportedPartRef> Parts) _regionParts;

    /// <summary>
    /// Nejmenší uzavřená oblast náčrtu aktivní vrstvy kolem bodu: id jejích čar, bod a plocha.
    /// </summary>
    private (List<Guid>, Point2D, double)? RegionAt(Point2D p)
    {
        // Regions come from the editor's sketch, so without an editor there are none.
        if (_editor is null) return null;
        var sk = _editor.Sketch;
        // A throwaway layer holds the parts cache, so the active layer's own cached parts are not
        // replaced.
        if (!ReferenceEquals(_regionParts.Of, sk))
        {
            var holder = new SolidLayer();
            _regionParts = (sk, LayerParts(holder, sk));
        }
        List<Point2D>? ring = null;
        // Contours at least as large as the best so far are skipped before flattening. A point
        // inside a 50 mm² hole of a 400 mm² outer therefore selects the hole.
        double area = double.MaxValue;
        foreach (var part in _regionParts.Parts)
            foreach (var c in part.Geometry.Holes.Prepend(part.Geometry.Outer))
            {
                double a = Math.Abs(c.SignedArea);
                if (a >= area) continue;
                var r = Shift(c.Flatten(0.05, true), part.Origin);
                if (!InRing(r, p.X, p.Y)) continue;
                ring = r;
                area = a;
            }
        if (ring is null) return null;
        // Every non-construction, non-perforation curve whose flattened points all lie within 0.05
        // mm of the chosen contour is collected.
        var ids = new List<Guid>();
        foreach (var e in sk.Entities)
        {
            if (e is not (SketchLine or SketchArc or SketchCircle) || e.IsPerforation || e.Layer == SketchLayer.Construction) continue;
            var pts = e.Segments().SelectMany(SegmentPoints);
            if (pts.All(q => DistToRing(ring, q) < 0.05)) ids.Add(e.Id);
        }
        // A contour that matches no sketch curve gives no region.
        return ids.Count == 0 ? null : (ids, p, area);
    }

    /// <summary>Obálka modelu: ohnutý plech i tělesa.</summary>
    private (Vector3 Min, Vector3 Max)? SceneBounds()
    {
        // The bounds start inverted, so they stay empty when nothing is added.
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        if (_bendModel is { Triangles.Count: > 0 } m)
        {
            // The bend model is stored in plate coordinates and is shifted by the plate origin in
            // X and Y.
            var off = new Vector3((float)_origin.X, (float)_origin.Y, 0);
            lo = Vector3.Min(lo, m.Bounds.Min + off);
            hi = Vector3.Max(hi, m.Bounds.Max + off);
        }
        foreach (var (a, b, c, _) in _pickTris)
        {
            lo = Vector3.Min(lo, Vector3.Min(a, Vector3.Min(b, c)));
            hi = Vector3.Max(hi, Vector3.Max(a, Vector3.Max(b, c)));
        }
        // If lo.X is still above hi.X, nothing was added and there are no bounds.
        return lo.X <= hi.X ? (lo, hi) : null;
    }

    /// <summary>Pohled na celý model.</summary>
    public void ZoomAll()
    {
        // An empty scene leaves the camera unchanged.
        if (SceneBounds() is not var (lo, hi)) return;
        _center = new Point3D((lo.X + hi.X) / 2, (lo.Y + hi.Y) / 2, (lo.Z + hi.Z) / 2);
        // The size is the largest extent, at least 10 mm. A 200 × 50 × 10 model gives size 200 and
        // a camera distance of 440.
        _size = Math.Max(10, Math.Max(hi.X - lo.X, Math.Max(hi.Y - lo.Y, hi.Z - lo.Z)));
        _distance = _size * 2.2;
        _viewCentered = true;
        UpdateCamera();
        RefreshGrid();
    }
}
