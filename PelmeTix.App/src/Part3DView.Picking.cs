namespace PelmeTix.App;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;

/// <summary>3D view of a part's solids stacked on the plate, with an orientation cube and
/// on-screen picking of lines, edges and corners.</summary>
public sealed partial class Part3DView : UserControl
{
    /// <summary>
    /// Shortest on-screen distance from <paramref name="at"/> to a profile line (screen pixels), sampling
    /// it along its own length.
    /// </summary>
    private double ScreenDistanceToLine(Point at, SketchLine ln)
    {
        var len = (ln.B - ln.A).Length;

        // Stays at double.MaxValue when no two neighbouring samples project, which callers read as
        // "not near".
        double distance = double.MaxValue;

        // One sample every 2 sketch units, at least 1 step and at most 200. A 10-unit line gets 5
        // steps; a 1000-unit line is capped at 200.
        var steps = Math.Clamp((int)Math.Ceiling(len / 2.0), 1, 200);

        Point? prev = null;
        for (var s = 0; s <= steps; s++)
        {
            var point = ln.A + ((ln.B - ln.A) * ((double)s / steps));
            // A sample that does not project breaks the polyline, so no segment is drawn across
            // the gap to the next visible sample.
            if (this.Project(this.LiftPoint(point, this._planeZ)) is not { } screenPoint) { prev = null; continue; }

            if (prev is { } p)
            {
                var d = screenPoint - p;
                var lenSq = d.LengthSquared;

                // Projects the cursor onto the screen segment and clamps to its ends. A segment
                // that collapses to a point uses its start.
                var t = lenSq < 1e-9 ? 0 : Math.Clamp(((at.X - p.X) * d.X + (at.Y - p.Y) * d.Y) / lenSq, 0.0, 1.0);

                distance = Math.Min(distance, (at - (p + (d * t))).Length);
            }

            prev = screenPoint;
        }

        return distance;
    }

    /// <summary>The nearest line of the edited sketch within <paramref name="pixels"/> px of the
    /// screen point, with an optional test for what counts; construction lines count only when
    /// they are perforations. <c>null</c> when none.</summary>
    private Guid? LineNearScreen(Point at, double pixels, Func<SketchLine, bool> filter = null)
    {
        if (this._editor is null)
        {
            return null;
        }

        Guid? best = null;

        // Starting at the pixel limit makes it the threshold too; a line replaces the best only
        // when it is strictly nearer.
        var bestD = pixels;

        foreach (var entity in this._editor.Sketch.Entities)
        {
            // Construction lines are skipped unless they are perforations. The filter runs only on
            // the lines left after that.
            if (entity is not SketchLine line ||
                (entity.Layer == SketchLayer.Construction && !entity.IsPerforation))
            {
                continue;
            }

            if (filter is null || filter(line))
            {
                var len = (line.B - line.A).Length;

                // Zero-length lines are ignored, so a point-like line can never be picked.
                if (len >= 1e-6)
                {
                    var steps = Math.Clamp((int)Math.Ceiling(len / 2.0), 1, 200);

                    Point? prev = null;
                    for (var s = 0; s <= steps; s++)
                    {
                        var p = line.A + ((line.B - line.A) * ((double)s / steps));
                        if (this.Project(this.LiftPoint(p, this._planeZ)) is not { } screenPoint) { prev = null; continue; }

                        if (prev is { } prevPoint)
                        {
                            var d = screenPoint - prevPoint;
                            var lenSq = d.LengthSquared;

                            var t = lenSq < 1e-9 ? 0 : Math.Clamp(((at.X - prevPoint.X) * d.X + (at.Y - prevPoint.Y) * d.Y) / lenSq, 0.0, 1.0);

                            var distance = (at - (prevPoint + (d * t))).Length;

                            if (distance < bestD)
                            {
                                bestD = distance;
                                best = entity.Id;
                            }
                        }

                        prev = screenPoint;
                    }
                }
            }
        }

        return best;
    }

    /// <summary>Builds the orientation cube: six labelled faces, each mapped to the view angles it
    /// snaps to, in a small viewport at the top right that reacts to clicks and drags.</summary>
    private Viewport3D BuildViewCube()
    {
        var group = new Model3DGroup();
        group.Children.Add(new AmbientLight(Colors.White));
        var cube = new ViewCubeHandler { group = group, owner = this };

        // Each face gets the two view angles it snaps to and its four corners on the unit cube,
        // wound so the labelled side faces out.
        cube.AddCubeFace(L.T("Zprava"), 90, 0, (1, -1, -1), (1, 1, -1), (1, 1, 1), (1, -1, 1));
        cube.AddCubeFace(L.T("Zleva"), -90, 0, (-1, 1, -1), (-1, -1, -1), (-1, -1, 1), (-1, 1, 1));
        cube.AddCubeFace(L.T("Zepředu"), 0, 0, (-1, -1, -1), (1, -1, -1), (1, -1, 1), (-1, -1, 1));
        cube.AddCubeFace(L.T("Zezadu"), 180, 0, (1, 1, -1), (-1, 1, -1), (-1, 1, 1), (1, 1, 1));
        cube.AddCubeFace(L.T("Shora"), 0, 90, (-1, -1, 1), (1, -1, 1), (1, 1, 1), (-1, 1, 1));
        cube.AddCubeFace(L.T("Zdola"), 0, -90, (1, -1, -1), (-1, -1, -1), (-1, 1, -1), (1, 1, -1));

        var view = new Viewport3D
        {
            Width = 118,
            Height = 118,
            Camera = this._cubeCamera,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new System.Windows.Thickness(0, 14, 14, 0),
        };
        // The cube may draw past its 118-px box, so faces turned toward the viewer are not clipped
        // at the edges.
        view.ClipToBounds = false;
        view.ToolTip = L.T("Kostka pohledu: klik na stěnu = pohled, tažení = otočení");

        view.Children.Add(new ModelVisual3D { Content = group });
        cube.view = view;
        view.MouseLeftButtonDown += cube.OnCubeDown;
        view.MouseMove += cube.OnCubeMove;
        view.MouseLeftButtonUp += cube.OnCubeUp;

        this._cubeView = view;
        return view;
    }

    /// <summary>The view angles of the cube face under <paramref name="at"/>; <c>null</c> when no
    /// face is hit.</summary>
    private (double, double)? CubeFaceAt(Viewport3D view, Point at)
    {
        (double, double)? found = null;
        // The hit-test visits results front to back; stopping at the first cube face keeps the
        // face nearest the viewer.
        VisualTreeHelper.HitTest(view, null, r =>
        {
            if (r is RayMeshGeometry3DHitTestResult hit
                && hit.ModelHit is GeometryModel3D model
                && this._cubeFaces.TryGetValue(model, out var angles))
            {
                found = angles;
                return HitTestResultBehavior.Stop;
            }

            return HitTestResultBehavior.Continue;
        }, new PointHitTestParameters(at));
        return found;
    }

    /// <summary>Height of the plate's top face.</summary>
    private double PlateTop()
    {
        // The plate is centred on Z = 0, so its top is half the thickness up.
        return this.Thickness / 2.0;
    }

    /// <summary>Top of a layer (the plate for 0); a cut reports the top of the layer it cuts.</summary>
    private double TopOf(int layer)
    {
        if (layer <= 0)
        {
            return this.PlateTop();
        }

        // Layers are 1-based, and layer 0 is the plate, so index - 1 selects the solid.
        var ls = this._solids[layer - 1];
        // A cut has no top of its own, so it recurses through Base until it reaches a solid or the
        // plate.
        return ls.Cut ? this.TopOf(ls.Base) : ls.Z0 + ls.Height;
    }

    /// <summary>Height of a layer's handle: the top of a solid, the bottom of a cut.</summary>
    private static double HandleZ(SolidLayer l)
    {
        // A cut grows downward from Z0, so its handle sits at its bottom.
        return l.Cut ? l.Z0 - l.Height : l.Z0 + l.Height;
    }

    /// <summary>The corner (layer, point) nearest the screen point within 16 px, looking at the
    /// plate and at the base and top rings of every visible solid; <c>null</c> when none.</summary>
    private (int Layer, Point2D Corner)? FindCornerNear(Point at)
    {
        (int, Point2D)? best = null;
        // Starting at 16 px makes the limit the threshold too; a corner replaces the best only
        // when strictly nearer.
        var bestD = 16.0;

        this.NearestCorner(0, this._plateRing, this.PlateTop(), at, ref bestD, ref best);
        for (var i = 1; i <= this._solids.Count; i++)
        {
            var ls = this._solids[i - 1];
            // Cuts, hidden solids and solids without a profile give no corners.
            if (!ls.Hidden && ls.HasProfile && !ls.Cut)
            {
                this.NearestCorner(i, ls.BaseRing, ls.Z0, at, ref bestD, ref best);
                this.NearestCorner(i, ls.TopRing, ls.Z0 + ls.Height, at, ref bestD, ref best);
            }
        }

        return best;
    }

    /// <summary>Whether a layer is a plain straight extrusion whose edges can be chamfered or
    /// filleted.</summary>
    private static bool IsFilletable(SolidLayer l)
    {
        // TopScale is read as a percentage; at 99.5 or above the top counts as unscaled. Any
        // revolve, sweep, twist, lean or wall makes the layer ineligible.
        return !l.Hidden && !l.Cut && l.Wall is null && l.HasProfile && l.Height > 0
            && l.TopScale >= 99.5 && l.BaseRing.Count >= 3 && l.RevolveDeg <= 0 && !l.Sweep
            && Math.Abs(l.TwistDeg) < 1e-6 && Math.Abs(l.LeanX) < 1e-6 && Math.Abs(l.LeanY) < 1e-6;
    }

    /// <summary>Edge paths of a layer, from the live sketch when the layer is being edited.</summary>
    private IEnumerable<(List<Point2D> Path, bool Closed)> EdgePathsOf(int index)
    {
        var ls = this._solids[index - 1];
        // The layer being edited takes its paths from the live editor sketch, so picking follows
        // unsaved changes.
        return EdgePathsOfSketch(index == this._active && this._editor is not null ? this._editor.Sketch : ls.Sketch);
    }

    /// <summary>The ungrouped, non-construction, non-perforation entities of a sketch as point
    /// paths: lines as two points, circles as closed 48-point rings, arcs sampled every 7.5°.</summary>
    private static IEnumerable<(List<Point2D> Path, bool Closed)> EdgePathsOfSketch(Sketch sk)
    {
        foreach (var entity in sk.Entities)
        {
            // Grouped entities are skipped as well as construction ones and perforations.
            if (entity.IsPerforation || entity.Layer == SketchLayer.Construction || entity.Group.HasValue)
            {
                continue;
            }

            switch (entity)
            {
                case SketchLine line:
                    if ((line.B - line.A).Length > 1e-6)
                    {
                        yield return (new List<Point2D> { line.A, line.B }, false);
                    }

                    break;
                case SketchCircle circle:
                    // A circle becomes a closed ring of 48 points, one every 7.5°.
                    yield return (Enumerable.Range(0, 48).Select(new CircleSampler { circle = circle }.CirclePoint).ToList(), true);
                    break;
                case SketchArc arc:
                    if (arc.Radius > 1e-6)
                    {
                        // One segment every 7.5° (π/24), with at least 6. A 90° arc gives 12
                        // segments, 13 points.
                        var n = Math.Max(6, (int)Math.Ceiling(Math.Abs(arc.SweepAngle) / (Math.PI / 24)));
                        yield return (Enumerable.Range(0, n + 1).Select(new ArcSampler { n = n, outer = new CircleSampler { arc = arc } }.ArcPoint).ToList(), false);
                    }

                    break;
            }
        }
    }

    /// <summary>A wall sketch point in world space: X runs along the wall, Y up from its base.</summary>
    private static System.Numerics.Vector3 WallWorld(WallRef w, Point2D p)
    {
        return new System.Numerics.Vector3(
            (float)(w.A.X + (w.Dir.X * p.X)),
            (float)(w.A.Y + (w.Dir.Y * p.X)),
            (float)(p.Y + w.ZBase));
    }

    /// <summary>Shortest on-screen distance from a point to a world-space polyline (closing it
    /// when <paramref name="closed"/>).</summary>
    private double ScreenDistance(Point at, IReadOnlyList<System.Numerics.Vector3> pts, bool closed)
    {
        var best = double.MaxValue;
        // For a closed polyline the walk starts from the last point, so the closing segment back
        // to the first point is measured too.
        var prev = closed && pts.Count > 0 ? this.Project(pts[pts.Count - 1]) : null;
        foreach (var pt in pts)
        {
            var cur = this.Project(pt);
            // A segment is skipped when either end fails to project. Those points still reset the
            // previous point, so nothing bridges across them.
            if (prev is { } a && cur is { } b)
            {
                var dx = b.X - a.X;
                var dy = b.Y - a.Y;
                var lenSq = (dx * dx) + (dy * dy);
                var t = lenSq < 1e-9 ? 0 : Math.Clamp((((at.X - a.X) * dx) + ((at.Y - a.Y) * dy)) / lenSq, 0.0, 1.0);
                best = Math.Min(best, Math.Sqrt(Math.Pow(at.X - (a.X + (t * dx)), 2) + Math.Pow(at.Y - (a.Y + (t * dy)), 2)));
            }

            prev = cur;
        }

        return best;
    }

    /// <summary>The edge nearest an on-screen point: its path, whether it is closed, whether it
    /// is a top edge, and its layer. A vertical corner edge of a filletable solid wins when it is
    /// clearly nearer; it comes back as a single corner point. Records what was found in the
    /// last-edge fields.</summary>
    private (List<Point2D> Path, bool Closed, bool Top, int Layer)? EdgeUnder(Point at)
    {
        // The core search fills bestPx with the distance to the best outline edge, or 11 when none
        // is found. The corner search then has to beat it.
        var edge = this.EdgeUnderCore(at, out var bestPx);

        Point2D? corner = null;
        var cornerLayer = 0;
        System.Numerics.Vector3[] cornerWorld = null;
        for (var i = 1; i <= this._solids.Count; i++)
        {
            var ls = this._solids[i - 1];
            // IsFilletable already demands at least 3 base points, so this second test changes
            // nothing.
            if (!IsFilletable(ls) || ls.BaseRing.Count < 3)
            {
                continue;
            }

            foreach (var ring in ls.AllRings)
            {
                for (var k = 0; k < ring.Count; k++)
                {
                    // Walks each ring cyclically, so the first point's previous neighbour is the
                    // last point and every vertex gets a corner test.
                    var a = ring[(k + ring.Count - 1) % ring.Count];
                    var b = ring[k];
                    var c = ring[(k + 1) % ring.Count];
                    var dx1 = b.X - a.X;
                    var dy1 = b.Y - a.Y;
                    var dx2 = c.X - b.X;
                    var dy2 = c.Y - b.Y;
                    var len1 = Math.Sqrt((dx1 * dx1) + (dy1 * dy1));
                    var len2 = Math.Sqrt((dx2 * dx2) + (dy2 * dy2));

                    // Skip degenerate sides and nearly straight joins.
                    if (len1 < 1e-6 || len2 < 1e-6 || (((dx1 * dx2) + (dy1 * dy2)) / (len1 * len2)) > 0.94)
                    {
                        continue;
                    }

                    var world = new[]
                    {
                        new System.Numerics.Vector3((float)b.X, (float)b.Y, (float)ls.Z0),
                        new System.Numerics.Vector3((float)b.X, (float)b.Y, (float)(ls.Z0 + ls.Height)),
                    };
                    // Corner edges are tested with the same screen distance as outline edges, so a
                    // corner and a side meeting there sit at nearly equal distances.
                    var d = this.ScreenDistance(at, world, false);
                    // A corner must be at least half a pixel nearer than the best outline edge, so
                    // a click on a side near a corner still picks the side.
                    if (d < bestPx - 0.5)
                    {
                        bestPx = d;
                        corner = b;
                        cornerLayer = i;
                        cornerWorld = world;
                    }
                }
            }
        }

        // A corner hit reports its layer as a top edge with a single-point path. Rim and wall
        // flags are cleared and its vertical segment is stored as world geometry.
        if (corner is { } p)
        {
            this._lastEdgeRim = false;
            this._lastEdgeWall = false;
            this._lastEdgeCorner = p;
            this._lastEdgeWorld = cornerWorld;
            return (new List<Point2D> { p }, false, true, cornerLayer);
        }

        // Corner state is cleared when an outline edge wins, so a stale corner is not reused.
        this._lastEdgeCorner = null;
        return edge;
    }

    private (List<Point2D>, bool, bool, int)? EdgeUnderCore(Point at, out double bestDist)
    {
        // Edges further than 11 px away are never picked. The three passes share this running
        // best, so a later pass wins only when strictly nearer.
        var bestPx = 11.0;
        this._lastEdgeRim = false;
        this._lastEdgeWall = false;
        this._lastEdgeWorld = null;
        var bestOnRim = false;
        var bestOnWall = false;
        System.Numerics.Vector3[] bestWorld = null;
        (List<Point2D>, bool, bool, int)? bestEdge = null;

        // Top and bottom edges of each filletable solid.
        for (var i = 1; i <= this._solids.Count; i++)
        {
            if (!IsFilletable(this._solids[i - 1])) { continue; }

            var ls = this._solids[i - 1];
            foreach (var (path, closed) in this.EdgePathsOf(i))
            {
                // Each path is tried at both the top and the bottom height of the solid; the flag
                // returned says which one matched.
                foreach (var top in new[] { true, false })
                {
                    var z = top ? ls.Z0 + ls.Height : ls.Z0;
                    // An open path starts with no previous point, so no segment joins its last
                    // point back to its first.
                    var prev = closed ? this.Project(new System.Numerics.Vector3(
                        (float)path[^1].X, (float)path[^1].Y, (float)z)) : null;

                    foreach (var p in path)
                    {
                        var cur = this.Project(new System.Numerics.Vector3(
                            (float)p.X, (float)p.Y, (float)z));

                        if (prev is { } a && cur is { } b)
                        {
                            var d = b - a;
                            var lenSq = d.LengthSquared;
                            var t = lenSq < 1e-9 ? 0 : Math.Clamp(((at.X - a.X) * d.X + (at.Y - a.Y) * d.Y) / lenSq, 0.0, 1.0);
                            var distance = Math.Sqrt(Math.Pow(at.X - (a.X + (t * d.X)), 2) + Math.Pow(at.Y - (a.Y + (t * d.Y)), 2));
                            if (distance < bestPx)
                            {
                                bestPx = distance;
                                bestEdge = (path, closed, top, i);
                                bestOnRim = false;
                                bestOnWall = false;
                                bestWorld = path.Select(pp => new System.Numerics.Vector3(
                                    (float)pp.X, (float)pp.Y, (float)z)).ToArray();
                            }
                        }

                        prev = cur;
                    }
                }
            }
        }

        // Closed outlines of cuts into a filletable base, on that base's top.
        for (var cutIndex = 1; cutIndex <= this._solids.Count; cutIndex++)
        {
            var ls = this._solids[cutIndex - 1];
            // Only visible cuts on the plate side, whose Base is a valid index to a filletable
            // solid, are treated as rim edges.
            if (!ls.Cut || ls.Hidden || ls.Wall is not null
                || ls.Base < 1 || ls.Base > this._solids.Count
                || !IsFilletable(this._solids[ls.Base - 1]))
            {
                continue;
            }

            var bl = this._solids[ls.Base - 1];
            var zb = bl.Z0 + bl.Height;
            foreach (var (path, closed) in EdgePathsOfSketch(
                         cutIndex == this._active && this._editor is not null ? this._editor.Sketch : ls.Sketch))
            {
                // Only closed cut outlines form a rim on the base's top.
                if (!closed) { continue; }

                var prev = this.Project(new System.Numerics.Vector3(
                    (float)path[^1].X, (float)path[^1].Y, (float)zb));
                foreach (var p in path)
                {
                    var cur = this.Project(new System.Numerics.Vector3(
                        (float)p.X, (float)p.Y, (float)zb));
                    if (prev is { } a && cur is { } b)
                    {
                        var d = b - a;
                        var lenSq = d.LengthSquared;
                        var t = lenSq < 1e-9 ? 0 : Math.Clamp(((at.X - a.X) * d.X + (at.Y - a.Y) * d.Y) / lenSq, 0.0, 1.0);
                        var distance = Math.Sqrt(Math.Pow(at.X - (a.X + (t * d.X)), 2)
                            + Math.Pow(at.Y - (a.Y + (t * d.Y)), 2));
                        if (distance < bestPx)
                        {
                            bestPx = distance;
                            // A rim edge is credited to the base layer, not to the cut, and always
                            // counts as a top edge.
                            bestEdge = (path, true, true, ls.Base);
                            bestOnRim = true;
                            bestOnWall = false;
                            bestWorld = path.Select(pp => new System.Numerics.Vector3(
                                (float)pp.X, (float)pp.Y, (float)zb)).ToArray();
                        }
                    }

                    prev = cur;
                }
            }
        }

        // Edges of cuts in walls, placed in world space along their wall.
        for (var i = 1; i <= this._solids.Count; i++)
        {
            var ls = this._solids[i - 1];
            // Wall cuts are measured along the wall's plane, which is not the XY sketch plane.
            if (ls.Wall is not { } w || ls.Hidden || !ls.Cut) { continue; }

            foreach (var (path, closed) in EdgePathsOfSketch(
                         i == this._active && this._editor is not null ? this._editor.Sketch : ls.Sketch))
            {
                var world = path.Select(p => WallWorld(w, p)).ToArray();
                var d = this.ScreenDistance(at, world, closed);
                if (d < bestPx)
                {
                    bestPx = d;
                    bestEdge = (path, closed, true, i);
                    bestOnRim = true;
                    bestOnWall = true;
                    bestWorld = world;
                }
            }
        }

        this._lastEdgeRim = bestOnRim;
        this._lastEdgeWall = bestOnWall;
        // A closed path's world points get their first point repeated at the end, so a drawn loop
        // closes.
        this._lastEdgeWorld = bestWorld is null ? null
            : bestEdge is { Item2: true } ? bestWorld.Append(bestWorld[0]).ToArray()   // close the loop
            : bestWorld;

        // With no edge found this reports the starting 11 px, so a corner in EdgeUnder still has
        // to be nearer than the limit.
        bestDist = bestEdge is null ? 11.0 : bestPx;
        return bestEdge;
    }

    /// <summary>
    /// Paths match only with the same point count, each point within 1e-4 in X and Y, in the same
    /// order.
    /// </summary>
    private static bool SamePath(List<Point2D> a, List<Point2D> b)
        => a.Count == b.Count && a.Zip(b, (p, q) => Math.Abs(p.X - q.X) < 1e-4
            && Math.Abs(p.Y - q.Y) < 1e-4).All(v => v);

    /// <summary>Distance from a point to a (closed) ring's outline.</summary>
    private static double DistToRing(List<Point2D> ring, Point2D p)
    {
        var best = double.MaxValue;
        for (var i = 0; i < ring.Count; i++)
        {
            // The segment from the last point to the first is measured too, so the ring is treated
            // as closed.
            var a = ring[(i + ring.Count - 1) % ring.Count];
            var b = ring[i];
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var lenSq = (dx * dx) + (dy * dy);
            // A degenerate segment measures to its start point.
            var t = lenSq < 1e-12 ? 0 : Math.Clamp((((p.X - a.X) * dx) + ((p.Y - a.Y) * dy)) / lenSq, 0.0, 1.0);
            best = Math.Min(best, Math.Sqrt(Math.Pow(p.X - (a.X + (t * dx)), 2) + Math.Pow(p.Y - (a.Y + (t * dy)), 2)));
        }
        return best;
    }

    /// <summary>Whether a cut's path still lies on the layer's (possibly re-drawn) outline —
    /// within 0.15 of the base ring, extra rings or top holes. Rim cuts always count.</summary>
    private static bool EdgeCutStillValid(SolidLayer l, EdgeCut cut)
    {
        // Rim cuts follow cut outlines, not the base ring, so they are never checked against it.
        if (cut.Rim)
        {
            return true;
        }
        foreach (var pt in cut.Path)
        {
            var d = DistToRing(l.BaseRing, pt);
            foreach (var ext in l.ExtraRings)
            {
                // Rings with fewer than 3 points are ignored.
                if (ext.Count >= 3)
                {
                    d = Math.Min(d, DistToRing(ext, pt));
                }
            }

            foreach (var th in l.TopHoles)
            {
                if (th.Count >= 3)
                {
                    d = Math.Min(d, DistToRing(th, pt));
                }
            }

            // A single point further than 0.15 from every ring makes the whole cut invalid.
            if (d > 0.15)
            {
                return false;
            }
        }
        // An empty path counts as valid.
        return true;
    }
}
