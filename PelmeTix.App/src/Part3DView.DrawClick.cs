using System;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using PelmeTix.Dxf;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Localization;
using WPoint = System.Windows.Point;

namespace PelmeTix.App
{
    public sealed partial class Part3DView : UserControl
    {
        /// <param name="planeZ">null = the part's own walls; otherwise the depth of the plane
        /// the ray is cut against.</param>
        private Point2D? ScreenToPlane(WPoint p, double? planeZ = null)
        {
            double w = _view.ActualWidth, h = _view.ActualHeight;
            // A control that is not yet laid out has no usable aspect, so no point is returned.
            if (w < 1 || h < 1) return null;

            Point3D eye = _camera.Position;
            Vector3D look = _camera.LookDirection; look.Normalize();
            Vector3D up = _camera.UpDirection;
            Vector3D right = Vector3D.CrossProduct(look, up); right.Normalize();
            Vector3D camUp = Vector3D.CrossProduct(right, look);

            double aspect = w / h;
            double halfWidth = Math.Tan(_camera.FieldOfView * Math.PI / 360.0);
            double halfHeight = halfWidth / aspect;
            double nx = 2.0 * p.X / w - 1.0;
            double ny = 1.0 - 2.0 * p.Y / h;
            Vector3D ray = look + right * (halfWidth * nx) + camUp * (halfHeight * ny);

            // A bent plate maps the screen ray through its fold back into flat space.
            if (!planeZ.HasValue && BentPlate && TryRay(p, out Point3D o3, out Vector3D d3))
            {   // bend space ← screen: grid/move/circular snap plant on this plane
                // The bent-plate mapper works relative to _origin in single precision, and the
                // result is shifted back by _origin afterwards.
                var o = new Vector3((float)(o3.X - _origin.X), (float)(o3.Y - _origin.Y), (float)o3.Z);
                var dd = new Vector3((float)d3.X, (float)d3.Y, (float)d3.Z);
                var f = _rayToFlat(o, dd);               // flat space (plate/profile coords), hit
                if (f is { } hit) return new Point2D(hit.P.X + _origin.X, hit.P.Y + _origin.Y);
                // A bent plate is a bounded shell: rays that miss it are architecture/air,
                // not somebody else's triangle at infinity. Snap only through real hits.
                return NearestBentHit(p, 10);
            }

            // Otherwise the ray is cut against the active wall's own plane.
            if (!planeZ.HasValue && ActiveWall is { } w0)
            {
                // Only the XY part of the wall's inward normal is used, so a diagonal wall is cut
                // as a vertical plane whatever the ray's height.
                double denom = ray.X * w0.Inward.X + ray.Y * w0.Inward.Y;   // only the WALL's facing matters (diagonal walls)
                if (Math.Abs(denom) < 1e-9) return null;
                double t = ((w0.A.X - eye.X) * w0.Inward.X + (w0.A.Y - eye.Y) * w0.Inward.Y) / denom;
                // Hits behind the eye, or farther than 40 times the camera distance (at least 40),
                // are refused. A near-grazing ray would otherwise land absurdly far out.
                if (t < 0 || t > 40 * Math.Max(_distance, 1)) return null;
                double sx = eye.X + ray.X * t, sy = eye.Y + ray.Y * t;
                // Wall coordinates: x runs along Dir from corner A, y is the height above the
                // wall's ZBase.
                return new Point2D((sx - w0.A.X) * w0.Dir.X + (sy - w0.A.Y) * w0.Dir.Y, eye.Z + ray.Z * t - w0.ZBase);
            }

            Vector3D dir = new Vector3D(ray.X, ray.Y, 0);
            // A ray within about 10° of horizontal (|z| < 0.17) is cut against a vertical plane
            // through the focus instead of the ground. The ground hit would run off toward the
            // horizon.
            if (Math.Abs(ray.Z) < 0.17 && dir.Length > 1e-9)
            {
                dir.Normalize();
                // While orbiting, the vertical plane passes through the orbit centre; otherwise it
                // passes through the gesture start at the sketch depth.
                Point3D focus = _gesture == Gesture.Orbit
                    ? _center
                    : new Point3D(_gStart.X, _gStart.Y, planeZ ?? _planeZ);
                double denom = ray.X * dir.X + ray.Y * dir.Y;
                if (Math.Abs(denom) > 1e-9)
                {
                    double u = ((focus.X - eye.X) * dir.X + (focus.Y - eye.Y) * dir.Y) / denom;
                    if (u > 0)
                        return new Point2D(eye.X + ray.X * u, eye.Y + ray.Y * u);
                }
            }

            // Snapping is only meaningful on the model's own ground plane: a ray that doesn't
            // head down onto it lands arbitrarily far out as a bogus grid/circular anchor.
            if (ray.Z >= -1e-9) return null;
            double planeZ2 = planeZ ?? _planeZ;
            // The ray points downward here (ray.Z < 0), so tGround is positive whenever the eye is
            // above the plane.
            double tGround = (planeZ2 - eye.Z) / ray.Z;
            if (tGround < 0 || tGround > 40 * Math.Max(_distance, 1)) return null;
            return new Point2D(eye.X + ray.X * tGround, eye.Y + ray.Y * tGround);
        }

        /// <summary>Screen-space nearest bent material hit: spiral outward rather than
        /// fabricating a point when an aggregate ray hits a concave casing.</summary>
        private Point2D? NearestBentHit(WPoint p, double radius)
        {
            Point2D? best = null;
            double bestD = double.MaxValue;
            // Rings grow 1.5 px at a time up to the radius, with 12 samples 30° apart on each
            // ring. The search stops after the first ring that yields any hit, so a closer ring
            // always wins over a farther one.
            for (double r = 1.5; r <= radius && best == null; r += 1.5)
            for (int k = 0; k < 12; k++)
            {
                double ang = k * Math.PI / 6;
                var sp = new WPoint(p.X + r * Math.Cos(ang), p.Y + r * Math.Sin(ang));
                if (TryRay(sp, out var o3, out var d3))
                {
                    var o = new Vector3((float)(o3.X - _origin.X), (float)(o3.Y - _origin.Y), (float)o3.Z);
                    var dd = new Vector3((float)d3.X, (float)d3.Y, (float)d3.Z);
                    if (_rayToFlat(o, dd) is { } f)
                    {
                        var flat = new Point2D(f.P.X + _origin.X, f.P.Y + _origin.Y);
                        // If the flat point can't be projected back to the screen, the ring radius
                        // stands in as its screen distance.
                        double d = Project(LiftPoint(flat, 0)) is { } q ? (q - p).Length : r;
                        if (d < bestD) { bestD = d; best = flat; }
                    }
                }
            }
            return best;
        }

        // How many flat millimetres are worth the next few screen points, measured AT THE POINT.
        private double PixelsToMm(WPoint at, double pixels)
        {
            if (BentPlate && ScreenToPlane(at) is { } anchor
                && Project(LiftPoint(anchor, 0)) is { } h)
            {
                // The signed UI plane's derivative, not distances to two neighborhood
                // points: those neighbors can intersect T/protrusion material nearer the
                // camera and make the apparent cross-screen distance wildly inflated.
                double farthest = 0;
                foreach (var (du, dv) in new[] { (1d, 0d), (0d, 1d) })
                    if (Project(LiftPoint(anchor + new Point2D(du, dv), 0)) is { } q)
                        farthest = Math.Max(farthest, (q - h).Length);
                // Both one-millimetre steps are projected and the larger screen length is used.
                // Example: 14 px over 7 px per mm gives 2 mm. The result is clamped to 0.05–50 mm
                // so an edge-on or extreme zoom can't blow it up.
                if (farthest > 1e-6) return Math.Clamp(pixels / farthest, 0.05, 50);
            }

            var a = ScreenToPlane(at);
            var b = ScreenToPlane(new WPoint(at.X + pixels, at.Y));
            // Fallback when no plane derivative exists: the two rays are cut pixels apart
            // horizontally. If either misses, it assumes 1 mm; a zero span is floored so callers
            // never get 0.
            return a is { } a0 && b is { } b0 ? Math.Max(1e-6, (b0 - a0).Length) : 1.0;
        }

        /// <summary>The sketch endpoint or centre whose screen-projected position is nearest
        /// the cursor within <paramref name="pixels"/> (the same pick tolerance at any zoom).</summary>
        private Point2D? VertexNearScreen(WPoint at, double pixels = 12, Func<Point2D, bool> filter = null)
        {
            if (_editor == null) return null;
            Point2D? best = null;
            // Starting bestD at the pixel limit makes the tolerance exclusive: a vertex exactly
            // that far away is not taken.
            double bestD = pixels;
            void Try(Point2D q)
            {
                if (filter != null && !filter(q)) return;
                var pos = Project(LiftPoint(q, _planeZ));
                if (pos is null) return;
                double d = (pos.Value - at).Length;
                if (d < bestD) { bestD = d; best = q; }
            }
            foreach (var e in _editor.Sketch.Entities)
            {
                // Profile entities are skipped unless they are perforations, so the outline's own
                // lines never act as magnets.
                if (e.Layer == SketchLayer.Cut && !e.IsPerforation) continue;
                if (e is SketchLine ln) { Try(ln.A); Try(ln.B); }
                else if (e is SketchArc arc) { Try(arc.Start); Try(arc.End); Try(arc.Center); }
                else if (e is SketchCircle circle) Try(circle.Center);
            }
            return best;
        }

        // A click: a corner assist retargets the layer and takes the point; otherwise the point
        // snaps to a vertex or the outline and goes to the editor.
        private void DrawClick(MouseButtonEventArgs e) =>
            DrawClickAt(e.GetPosition(_view));

        private void DrawClickAt(WPoint at)
        {
            if (_editor is null) return;

            bool snapped = false;
            Point2D pos = default;
            if (_editor.Tool is SketchTool.Fillet or SketchTool.Chamfer)
            {
                if (FindCornerNear(at) is { } corner)
                { if (corner.Layer != _active) ActivateLayer(corner.Layer); pos = corner.Corner; snapped = true; }
            }
            // The steering points come off the SELECTED layer's own wall (ScreenToPlane), never
            // the shared model z; a click that hits no plane is ignored.
            if (!snapped)
            {
                if (ScreenToPlane(at) is { } pointer) pos = pointer;
                else return;
            }

            EnsureFeatureLayer();
            _pending = null;
            if (!snapped)
                if (ScreenToPlane(at) is { } raw) pos = raw;
            // A corner snap gets a very tight tolerance (0.5) so the editor keeps the exact
            // corner. A free click gets about 14 screen pixels' worth of millimetres.
            double tolerance = snapped ? 0.5 : PixelsToMm(at, 14);
            // A vertex or outline snap drops the tolerance to 0.05 for the same reason: the chosen
            // point must not be re-snapped elsewhere.
            if (!snapped && VertexNearScreen(at, 12) is { } v) { pos = v; tolerance = 0.05; }   // endpoint magnet
            // Otherwise a line on a bent plate snaps to a visible point of the part's outline.
            else if (!snapped && _editor.Tool == SketchTool.Line
                && _active == 0 && BentPlate
                && OutlinePointNear(at) is { } edgePoint
                && EdgePointVisible(at, edgePoint))
            { pos = edgePoint; tolerance = 0.05; }

            if (_editor.Tool == SketchTool.Line && _active == 0 && BentPlate)
            {
                if (_airStart is { } start0)
                {   // A snapped endpoint closes the air chain into an outline candidate.
                    if ((VertexNearScreen(at, 12, InAirPlane) ?? OutlinePointInAirPlane(at, 10)) is { } air)
                    {
                        // The chain is copied first because ClearAirChain empties _airPts before
                        // TryCloseAir needs the points.
                        var points0 = _airPts.ToList();        // snapshot before close/retry code resets it
                        ClearAirChain();   // the raw preview isn't part of this strip anymore
                        var beforeSketch = _editor.Sketch;
                        int beforeSolids = _solids.Count;
                        string msg = TryCloseAir(start0, points0, air) ?? "";
                        // Messages SIGNAL what happened: muted when the sketch or the solids
                        // changed, RED on a refusal.
                        bool changed = !ReferenceEquals(beforeSketch, _editor.Sketch) || _solids.Count != beforeSolids;
                        _status.Text = msg;
                        _status.Foreground = changed ? Brushes.DimGray
                            : new SolidColorBrush(Color.FromRgb(0xC0, 0x2B, 0x2B));
                        RedrawSketch();
                    }
                    else if (AirPoint(at) is { } next)
                    {
                        _airPts.Add(next);
                        RedrawLive();
                    }
                    // While an air chain is open, every click is consumed here and never reaches
                    // the normal editor click.
                    return;
                }

                // First endpoint may sit on another facet of the plate than the points around it.
                bool seedEdge = false;
                if (_editor.Pending.Count == 1)
                {
                    if (VertexNearScreen(at, 12) is null)
                    {
                        if (BentHitFlat(at) is { } f)
                        {
                            var a = _editor.Pending[0];
                            // The four probes sit half a millimetre off the pending point. They
                            // sample the facet or facets around it, and only probes inside the
                            // plate ring count.
                            var neighbourKeys = new[] { new Point2D(0.5, 0), new Point2D(-0.5, 0),
                                                        new Point2D(0, 0.5), new Point2D(0, -0.5) }
                                .Select(d => a + d)
                                .Where(q => _plateRing is { Count: >= 3 } r && InRing(r, q.X, q.Y))
                                .Select(q => FacetKey(q))
                                .ToHashSet();
                            string k = FacetKey(f);
                            // The start seeds an edge only when the click's facet key has no '0',
                            // at least one neighbour of the pending point lies inside the plate
                            // ring, and none of those neighbours shares the click's facet.
                            seedEdge = !k.Contains('0') && neighbourKeys.Count > 0 && !neighbourKeys.Contains(k);
                        }
                    }
                }
                // ... or on a crease of the outline, reached by snapping a free start onto it.
                bool seedLip = false;
                if (_editor.Pending.Count == 1 && !seedEdge
                    && VertexNearScreen(at, 12) is null)
                {
                    var s0 = _editor.Pending[0];
                    if (!OutlineLines()
                        .Any(l => (l.A - s0).Length < 1e-3 || (l.B - s0).Length < 1e-3)
                        && SnapToOutline(s0, 1) is { } sv)
                        seedLip = HingePlaneAt(sv.Item1, sv.Item2, at)?.Item3 == true;
                }

                // Such a start, or one off the bent part, arms a line drawn through the air.
                if (_editor.Pending.Count == 1 && (seedEdge || seedLip || !OverBentPart(at))
                    && VertexNearScreen(at, 12) is null)
                {
                    // A start that no outline line touches moves onto the outline.
                    var p0 = _editor.Pending[0];
                    // A start already touching an outline line's endpoint stays put. Only a free
                    // start is snapped onto the outline, within 1 mm.
                    var hinge = OutlineLines()
                        .Any(l => (l.A - p0).Length < 1e-3 || (l.B - p0).Length < 1e-3)
                        ? null : SnapToOutline(p0, 1);
                    if (hinge is { } sn) p0 = sn.Item1;
                    // The plane's origin is the start lifted at height 0, the same height used
                    // elsewhere for bent-plate projections.
                    _airO = LiftPoint(p0, 0);
                    // The normal locks onto the world axis the camera looks along (within ~25°),
                    // else it is the view direction itself.
                    var lk = _camera.LookDirection; lk.Normalize();
                    var lv = new Vector3((float)lk.X, (float)lk.Y, (float)lk.Z);
                    var axes = new[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ };
                    var lockAxis = axes.MaxBy(a => MathF.Abs(Vector3.Dot(a, lv)));
                    // 0.906 is about cos 25°, so a view within roughly 25° of a world axis locks
                    // the air plane's normal to that axis. Any steeper view uses the look
                    // direction itself.
                    _airN = MathF.Abs(Vector3.Dot(lockAxis, lv)) > 0.906f ? lockAxis : Vector3.Normalize(lv);
                    // On the outline the hinge plane gives the normal and its frame the horizontal axis.
                    if (hinge is { } edge && HingePlaneAt(p0, edge.Item2, at) is { } plane)
                        _airN = plane.Item1;
                    if (hinge is { } side && HingeFrame(p0, side.Item2) is { } frame)
                        _airU = ScreenRight(_airO, frame.Item2);
                    else
                    {   // the horizontal input is the world axis lying most in the plane
                        // Each world axis is projected into the plane, and the longest projection
                        // becomes the horizontal input direction.
                        var horizontal = axes.Select(axis
                            => axis - _airN * Vector3.Dot(axis, _airN)).MaxBy(axis => axis.LengthSquared());
                        _airU = ScreenRight(_airO, Vector3.Normalize(horizontal));
                    }
                    // The chain is armed only if the click itself lands on the new air plane.
                    // Otherwise the code falls through to an ordinary click.
                    if (AirPoint(at) is { } first)
                    {
                        _airStart = p0;
                        _airPts.Clear();
                        _airPts.Add(first);
                        // The editor's pending line is cancelled because the air chain now owns
                        // the start point.
                        _editor.Cancel();
                        RedrawSketch();
                        _status.Text = L.T("Úsečka vzduchem: další body (myší nebo číslem: délka, délka<úhel, @dx;dy), tvar uzavřete klikem na roh / hranu dílu (Esc zruší).");
                        _status.Foreground = Brushes.DimGray;
                        return;
                    }
                }
            }

            // A bent-plate line whose second point closes a side is handled there; its message
            // goes to the status line, never a modal alert.
            if (_editor.Tool == SketchTool.Line && _active == 0 && BentPlate && _editor.Pending.Count == 1
                && TryCloseSide(_editor.Pending[0], pos) is { } refusal)
            { _editor.Cancel(); RedrawSketch(); _status.Text = refusal; _status.Foreground = Brushes.DimGray; return; }

            _editor.MoveCursor(pos, tolerance);
            var before = _editor.Sketch;
            // The dimension ids are captured beforehand so a dimension created by this click can
            // be told apart. Ordinate dimensions are ignored.
            var dimsBefore = _editor.Sketch.Entities.OfType<SketchDimension>().Select(d => d.Id).ToHashSet();
            _editor.Click(tolerance, (Keyboard.Modifiers & ModifierKeys.Shift) != 0,
                (Keyboard.Modifiers & ModifierKeys.Alt) != 0);
            RedrawSketch();
            if (_editor.Sketch.Entities.OfType<SketchDimension>()
                .LastOrDefault(d => !dimsBefore.Contains(d.Id) && !d.Ordinate) is { } fresh)
            {
                UpdateLabels();
                // A driving dimension gets the edit pill. A measured one only gets the explanatory
                // status text.
                if (fresh.Driving) ShowDimensionPill(fresh, at);
                else
                {   // created but the solver left it measured (value follows the geometry) – a
                    // redundant dimension the system can't re-drive: say so instead of silence
                    _status.Text = L.T("Kóta je měřená (v závorce): tento rozměr už určují jiné kóty nebo vazby – pro změnu přepište některou z nich.");
                    _status.Foreground = Brushes.DimGray;
                }
            }

            // The corner pill appears only when the click actually produced a new sketch. A
            // fillet or chamfer click that changed nothing reports the editor's last error in
            // red.
            if ((_editor.Tool is SketchTool.Fillet or SketchTool.Chamfer)
                && !ReferenceEquals(before, _editor.Sketch))
                ShowCornerPill(pos, tolerance, at, _editor.Tool == SketchTool.Chamfer, before);
            else if ((_editor.Tool is SketchTool.Fillet or SketchTool.Chamfer)
                     && _editor.LastError is { } explain)
            { _status.Text = explain; _status.Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0x2B, 0x2B)); }
        }
    }
}
