/*
 * Finds what a screen point lies over in the 3D part view by casting a ray from it through TryRay
 * and testing that ray against round walls, cuts, faces and a fallback plane. WallRoundAnyUnder
 * finds the nearest crossing of the ray with sketch circles and arcs within each body's Z span.
 * RoundWallTangentUnder turns that crossing into a tangent segment. Body index 0 means the plate
 * and index w means _solids[w - 1]; the body at _active is read from the editor's live sketch.
 * GestureDown clears the body selection and sets the drag lock around GestureDownAt.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Linq;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using Point2D = PelmeTix.Geometry.Point2D;

namespace PelmeTix.App
{
    public sealed partial class Part3DView : UserControl
    {
        private (int, SketchLine, double)? RoundWallTangentUnder(System.Windows.Point at)
        {
            if (_editor == null) return null;
            var w = WallRoundAnyUnder(at);
            // Plate hits (W == 0) are rejected here, so only solids yield a tangent.
            if (w == null || w.Value.W < 1) return null;
            var sl = _solids[w.Value.W - 1];
            Sketch sk = w.Value.W == _active ? _editor.Sketch : sl.Sketch;
            Point2D? hc = null;
            double hr = 0, hd = double.MaxValue;
            foreach (SketchEntity e in sk.Entities)
            {
                (Point2D, double)? c = e is SketchCircle cc ? (cc.Center, cc.Radius)
                    : e is SketchArc ca ? (ca.Center, ca.Radius) : null;
                if (c == null || c.Value.Item2 < 1e-6) continue;
                // dev is how far the hit lies off the circle; a hit 10.2 from a centre of radius
                // 10 gives 0.2.
                double dev = Math.Abs((w.Value.P - c.Value.Item1).Length - c.Value.Item2);
                if (dev < hd) { hd = dev; hc = c.Value.Item1; hr = c.Value.Item2; }
            }
            // The closest circle must lie within 0.5 units of the hit, or no tangent is returned.
            if (hc == null || hd > 0.5) return null;
            Point2D dlt = w.Value.P - hc.Value;
            double dl = dlt.Length;
            if (dl < 1e-9) return null;
            // perp is the unit radial direction turned 90 degrees. A hit at (13,0) on a circle
            // centred at (3,0) with radius 10 gives perp (0,1) and a segment from (13,-10) to
            // (13,10), of length 2r centred on the hit.
            var perp = new Point2D(-dlt.Y / dl, dlt.X / dl);
            var a = new Point2D(w.Value.P.X - perp.X * hr, w.Value.P.Y - perp.Y * hr);
            var b = new Point2D(w.Value.P.X + perp.X * hr, w.Value.P.Y + perp.Y * hr);
            return (w.Value.W, new SketchLine(a, b), w.Value.T);
        }

        private (int W, Point2D P, double Z, double T)? WallRoundAnyUnder(System.Windows.Point at)
        {
            if (_editor == null || !TryRay(at, out var rp, out var rd)) return null;
            // a is the squared horizontal length of the ray direction; a near-vertical ray cannot
            // cross a vertical wall.
            double a = rd.X * rd.X + rd.Y * rd.Y;
            if (a < 1e-12) return null;
            (int W, Point2D P, double Z, double T)? best = null;
            // The loop bound is inclusive because index 0 is the plate and the solids follow at
            // 1..Count.
            for (int w = 0; w <= _solids.Count; w++)
            {
                Sketch sk; double zLow, zHigh;
                if (w == 0)
                {
                    if (_plateRing == null || _plateRing.Count < 3) continue;
                    sk = _active == 0 ? _editor.Sketch : _plateSketch;
                    // The plate's Z span runs from -Thickness/2 to +Thickness/2.
                    zLow = -Thickness / 2; zHigh = Thickness / 2;
                }
                else
                {
                    var sl = _solids[w - 1];
                    // Only visible, uncut, straight prisms with a profile and positive height are
                    // tested, because the circle test treats walls as vertical.
                    if (sl.Cut || sl.Hidden || !sl.HasProfile || sl.Wall != null
                        || sl.TopScale < 99.5 || sl.Height <= 0 || NotPrism(sl)) continue;
                    sk = w == _active ? _editor.Sketch : sl.Sketch;
                    zLow = sl.Z0; zHigh = sl.Z0 + sl.Height;
                }
                if (sk == null) continue;
                foreach (var e in sk.Entities)
                {
                    if (e.IsPerforation || e.Layer == SketchLayer.Construction || e.Group != null) continue;
                    Point2D c; double r; SketchArc arc = null;
                    if (e is SketchCircle ci) { c = ci.Center; r = ci.Radius; }
                    else if (e is SketchArc ai) { c = ai.Center; r = ai.Radius; arc = ai; }
                    else continue;
                    double ox = rp.X - c.X, oy = rp.Y - c.Y;
                    // Substituting the ray's XY into (x-cx)^2+(y-cy)^2 = r^2 gives a*t^2 + bq*t +
                    // cq = 0.
                    double bq = 2 * (ox * rd.X + oy * rd.Y), cq = ox * ox + oy * oy - r * r;
                    double disc = bq * bq - 4 * a * cq;
                    if (disc < 0) continue;
                    double sd = Math.Sqrt(disc);
                    // With a > 0 the roots come in ascending order, so the first root that passes
                    // is this entity's nearer crossing.
                    foreach (double tq in new[] { (-bq - sd) / (2 * a), (-bq + sd) / (2 * a) })
                    {
                        if (tq <= 0) continue;
                        double zq = rp.Z + rd.Z * tq;
                        if (zq < zLow - 1e-6 || zq > zHigh + 1e-6) continue;
                        var pq = new Point2D(rp.X + rd.X * tq, rp.Y + rd.Y * tq);
                        if (arc != null)
                        {
                            double da = Math.Atan2(pq.Y - c.Y, pq.X - c.X) - arc.StartAngle;
                            // cd is the angle from StartAngle wrapped into [0, 2π); for example,
                            // da = -π/2 becomes 3π/2. The point counts as on the arc only if cd is
                            // at most SweepAngle, measured counter-clockwise.
                            double cd = da - Math.Floor(da / (2.0 * Math.PI)) * 2.0 * Math.PI;
                            if (cd > arc.SweepAngle + 1e-9) continue;
                        }
                        // Keeping the smallest t across all bodies picks the crossing closest to
                        // the eye.
                        if (best == null || tq < best.Value.T) best = (w, pq, zq, tq);
                        break;
                    }
                }
            }
            return best;
        }

        private int CutUnder(System.Windows.Point at)
        {
            // A ray parallel to the XY plane never meets a top face, so -1 is returned.
            if (!TryRay(at, out var rp, out var rd) || Math.Abs(rd.Z) < 1e-9) return -1;
            int baseW = FaceUnderT(at, out var tBase);
            int bestW = -1; double bestA = double.MaxValue;
            for (int w = 1; w <= _solids.Count; w++)
            {
                var sl = _solids[w - 1];
                if (!sl.Cut || sl.Hidden || !sl.HasProfile || sl.Wall != null || sl.TopRing.Count < 3
                    || baseW != sl.Base) continue;
                double t = (TopOf(sl.Base) - rp.Z) / rd.Z;
                // The cut's top must be the face the ray actually hits (relative tolerance), not a
                // surface hidden behind it.
                if (t <= 0 || Math.Abs(t - tBase) > 1e-6 * Math.Max(1.0, Math.Abs(tBase))) continue;
                double hx = rp.X + rd.X * t, hy = rp.Y + rd.Y * t;
                if (!sl.InTop(hx, hy)) continue;
                // Among overlapping cuts the smallest area wins, so the innermost nested cut is
                // chosen.
                double a = Math.Abs(RingArea(sl.TopRing));
                if (a < bestA) { bestA = a; bestW = w; }
            }
            return bestW;
        }

        private static double RingArea(List<Point2D> ring)
        {
            double s = 0;
            // This is the shoelace formula: j trails i and starts at the last vertex to close the
            // ring. The unit square (0,0),(1,0),(1,1),(0,1) gives s = 2 and an area of 1, positive
            // when the ring runs counter-clockwise.
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                s += ring[j].X * ring[i].Y - ring[i].X * ring[j].Y;
            return s / 2;
        }

        private Point3D? PointUnderCursor(System.Windows.Point at)
        {
            if (!TryRay(at, out var rp, out var rd)) return null;
            double bestT = double.MaxValue;
            double bt;
            // bestT becomes the nearer of the face hit and the wall hit.
            if (FaceUnderT(at, out bt) >= 0) bestT = bt;
            var wh = WallAnyUnder(at, false);
            if (wh != null) { double dt = wh.Value.Item3; if (dt < bestT) bestT = dt; }
            if (bestT == double.MaxValue)
            {
                if (Math.Abs(rd.Z) < 1e-9) return null;
                // When nothing is hit, the ray is intersected with the horizontal plane through
                // _center.
                bestT = (_center.Z - rp.Z) / rd.Z;
                if (bestT <= 0) return null;
            }
            return new Point3D(rp.X + rd.X * bestT, rp.Y + rd.Y * bestT, rp.Z + rd.Z * bestT);
        }

        private bool GestureDown(MouseButtonEventArgs e)
        {
            // Without Ctrl/Shift a new gesture starts the body selection over.
            if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == 0 && _bodySel.Count > 0)
            {
                _bodySel.Clear();
                RedrawSketch();
            }
            // This is cleared first so that GestureDownCore can mark whether the grab started on a
            // handle.
            _fromHandle = false;
            bool r = GestureDownCore(e);
            // Outside move mode a grab that is not on a handle locks the drag.
            _dragLocked = r && !_fromHandle && !_moveBodyMode;
            return r;
        }

        private bool GestureDownCore(MouseButtonEventArgs e) =>
            GestureDownAt(e.GetPosition(_view));
    }
}
