/*
 * Edits and annotates layer sketches from the 3D view. Dimension labels drawn over plate bodies,
 * circles and arcs call back into stretch and radius setters; each setter builds a new sketch,
 * stores it with SetLayerSketch and then calls RebuildLayer. Layer indexes are 1-based with 0
 * meaning the host plate, except in StretchLayer and LayerLook, which take 0-based positions in
 * _solids. Methods that look up a layer's sketch use the editor's sketch when that layer is the
 * active one, so edits act on unsaved work. Plane-body labels sit on the face toward the camera;
 * for plane cuts that face is found by casting rays against the pick triangles.
 */
using System.Buffers;
using System.Globalization;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelmeTix.Dxf;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.App;

/// <summary>Simple 3D viewer of a part: host plate with extruded layers and their drawing dimensions.</summary>
public sealed partial class Part3DView : UserControl
{
    /// <summary>
    /// Sets every non-construction arc whose radius equals oldRadius (within 1e-6) to the new
    /// radius. This is how one edited fillet label changes all corners of the same size.
    /// </summary>
    private void SetArcRadius(int index, double oldRadius, double radius)
    {
        // index is 1-based into _solids. Radii of 0.01 or less are ignored, as are locked layers.
        if (radius <= 0.01 || index < 1 || index > _solids.Count) return;
        var l = _solids[index - 1]; if (l.Locked) return;
        var sk = (index == _active && _editor is not null) ? _editor.Sketch : l.Sketch;
        // Collects ids rather than arc instances, because each change returns a new sketch in
        // which earlier edits may already have replaced the arc records.
        var arcIds = sk.Entities.OfType<SketchArc>().Where(a => Math.Abs(a.Radius - oldRadius) < 1e-6 && a.Layer != SketchLayer.Construction).Select(a => a.Id).ToList();
        var ns = sk;
        int failed = 0;
        foreach (var id in arcIds)
        {
            // Re-reads the arc by id from the latest sketch. An id no longer present is skipped.
            if (ns.Entities.FirstOrDefault(e => e.Id == id) is not SketchArc a) continue;
            var cur = SketchOps.ChangeArcRadius(ns, a, radius, out _);
            // A null result means this arc could not take the radius. The other arcs still change,
            // building on the last successful sketch.
            if (cur is not null) ns = cur; else failed++;
        }
        // Nothing changed, so no status is shown and the layer is not rebuilt.
        if (ReferenceEquals(ns, sk)) return;
        if (failed > 0)
        {
            // Partial success is reported in red as "changed N of M", but the successful changes
            // are still stored below.
            _status.Text = L.T("Poloměr {0} nejde použít u všech oblouků (úsečka je kratší než zaoblení) – změněno {1} z {2}.",
                radius.ToString("0.##", CultureInfo.CurrentCulture), arcIds.Count - failed, arcIds.Count);
            _status.Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0x2B, 0x2B));
        }
        SetLayerSketch(index, ns); RebuildLayer(l);
    }
    /// <summary>
    /// Sets the profile's width (alongX) or height to wanted by stretching about the middle of its
    /// current extent. For example, extent 0..100 with wanted 120 gives mid 50 and delta 20, so
    /// points beyond 50 shift by 20 and the extent becomes 0..120.
    /// </summary>
    private void StretchPlaneProfile(int index, bool alongX, double wanted)
    {
        if (wanted <= 0.01 || index < 1 || index > _solids.Count) return;
        var l = _solids[index - 1]; if (l.Locked) return;
        var sk = (index == _active && _editor is not null) ? _editor.Sketch : l.Sketch;
        var ext = ProfileExtent(sk); if (ext is null) return;
        double lo = alongX ? ext.Value.u0 : ext.Value.v0, hi = alongX ? ext.Value.u1 : ext.Value.v1;
        double mid = (lo + hi) / 2;
        SetLayerSketch(index, StretchSketch(sk, alongX, mid, wanted - (hi - lo)));
        RebuildLayer(l);
    }

    /// <summary>A layer's shape can be stretched directly only when it is not moved, rotated, scaled, patterned, mirrored, revolved, swept or placed on a wall.</summary>
    private static bool Stretchable(SolidLayer l) => !l.Locked && l.Wall is null
        && Math.Abs(l.MoveX) < 1e-9 && Math.Abs(l.MoveY) < 1e-9 && Math.Abs(l.RotateDeg) < 1e-9
        && Math.Abs(l.ScalePercent - 100) < 1e-9 && l.Pattern == PelmeTix.Nesting.PatternKind.None
        && l.Mirror == PelmeTix.Nesting.MirrorKind.None && l.RevolveDeg == 0 && !l.Sweep;

    /// <summary>
    /// Same stretch as StretchPlaneProfile, but i is 0-based, the caller supplies the measured min
    /// and max, and only layers that pass Stretchable are changed.
    /// </summary>
    private void StretchLayer(int i, bool alongX, double min, double max, double wanted)
    {
        if (wanted <= 0.01 || i < 0 || i >= _solids.Count) return;
        var l = _solids[i];
        if (!Stretchable(l)) return;
        double delta = wanted - (max - min), mid = (min + max) / 2;
        var sk = (i + 1 == _active && _editor is not null) ? _editor.Sketch : l.Sketch;
        SetLayerSketch(i + 1, StretchSketch(sk, alongX, mid, delta));
        RebuildLayer(l);
    }

    /// <summary>Moves every sketch point lying beyond <paramref name="mid"/> along the chosen axis by <paramref name="delta"/>.</summary>
    internal static PelmeTix.Dxf.Sketching.Sketch StretchSketch(PelmeTix.Dxf.Sketching.Sketch sk, bool alongX, double mid, double delta)
    {
        // Only coordinates strictly greater than mid move; a point exactly at mid stays. A line
        // crossing mid therefore lengthens, while circles and arcs move by their centre only and
        // keep their radius, so holes keep their size.
        PelmeTix.Geometry.Point2D P(PelmeTix.Geometry.Point2D p) => alongX
            ? (p.X > mid ? new PelmeTix.Geometry.Point2D(p.X + delta, p.Y) : p)
            : (p.Y > mid ? new PelmeTix.Geometry.Point2D(p.X, p.Y + delta) : p);
        var ns = sk;
        foreach (var e in sk.Entities)
        {
            // Any other entity kind maps to null and is left in place.
            PelmeTix.Dxf.Sketching.SketchEntity? c = e switch
            {
                PelmeTix.Dxf.Sketching.SketchLine ln => ln with { A = P(ln.A), B = P(ln.B) },
                PelmeTix.Dxf.Sketching.SketchCircle ci => ci with { Center = P(ci.Center) },
                PelmeTix.Dxf.Sketching.SketchArc ar => ar with { Center = P(ar.Center) },
                PelmeTix.Dxf.Sketching.SketchText t => t with { Position = P(t.Position) },
                PelmeTix.Dxf.Sketching.SketchDimension dm => dm with { P1 = P(dm.P1), P2 = P(dm.P2), Location = P(dm.Location) },
                _ => null,
            };
            // Replaces an entity only when the moved copy differs, so entities wholly on the near
            // side are left untouched.
            if (c is not null && !Equals(c, e)) ns = ns.Replace(c);
        }
        return ns;
    }

    /// <summary>Offset of a plane body's visible face along its wall normal; a plane cut measures from the material it cuts, otherwise from its host body.</summary>
    private double PlaneFaceOffset(SolidLayer l)
    {
        // Layers not placed on a wall have offset 0.
        var w = l.Wall;
        if (w is null) return 0;
        // For a plane cut, a surface actually hit by the probes takes priority. The body geometry
        // is the fallback.
        if (l.PlaneCut) { var m = PlaneCutMaterialOffset(l); if (m is not null) return m.Value; }
        // A plane cut measures from the first visible, non-cut plane body whose wall normal is
        // parallel or opposite to its own (|dot| > 0.999). If there is none, it uses itself.
        var host = !l.PlaneCut ? l : (_solids.FirstOrDefault(o => !ReferenceEquals(o, l) && !o.Hidden && !o.PlaneCut && IsPlaneBody(o)
            && o.Wall is { } hw && Math.Abs(hw.Inward.X * w.Inward.X + hw.Inward.Y * w.Inward.Y) > 0.999) ?? l);
        // nearFace and farFace bound the host body along the wall normal, from 0 to farEnd: a cut
        // grows to +Height and a boss to -Height. A symmetric body spans -Height/2..+Height/2.
        double farEnd = host.Cut ? +host.Height : -host.Height, nearFace = host.Symmetric ? -host.Height / 2 : 0, farFace = host.Symmetric ? host.Height / 2 : farEnd;
        if (host.Wall is { } hostWall && !ReferenceEquals(host, l))
        {
            // f is how far the host's wall origin lies along this layer's normal. sgn is -1 when
            // the host faces the other way, which flips the host's faces before they are shifted
            // by f.
            double f = (hostWall.A.X - w.A.X) * w.Inward.X + (hostWall.A.Y - w.A.Y) * w.Inward.Y;
            double sgn = hostWall.Inward.X * w.Inward.X + hostWall.Inward.Y * w.Inward.Y > 0 ? 1 : -1;
            nearFace = f + sgn * nearFace; farFace = f + sgn * farFace;
        }
        double az = _azimuth * Math.PI / 180, el = _elevation * Math.PI / 180;
        // Horizontal part of the camera direction from azimuth and elevation. When the wall normal
        // has a non-negative dot product with it, the larger face offset is the visible one;
        // otherwise the smaller one is.
        double cx = Math.Sin(az) * Math.Cos(el), cy = -Math.Cos(az) * Math.Cos(el);
        return w.Inward.X * cx + w.Inward.Y * cy >= 0 ? Math.Max(nearFace, farFace) : Math.Min(nearFace, farFace);
    }

    /// <summary>Offset along the wall normal of the material surface facing the camera, probed just outside each edge of the profile; null when nothing is hit.</summary>
    private double? PlaneCutMaterialOffset(SolidLayer l)
    {
        var w = l.Wall;
        if (w is null || _pickTris.Count == 0) return null;
        // Uses the editor's sketch only when l is the active layer. _active must be in
        // 1.._solids.Count to name a layer.
        var e = ProfileExtent(l == (_active >= 1 && _active <= _solids.Count ? _solids[_active - 1] : null) && _editor is not null ? _editor.Sketch : l.Sketch);
        if (e is null) return null;
        var (x0, x1, y0, y1) = e.Value;
        // The probe points lie 0.5 beyond the middle of each profile edge: right, left, top,
        // bottom. The first probe that hits anything decides the result.
        double cy = (y0 + y1) / 2, cx = (x0 + x1) / 2, o = 0.5;
        double az = _azimuth * Math.PI / 180, el = _elevation * Math.PI / 180;
        double cam = w.Inward.X * Math.Sin(az) * Math.Cos(el) - w.Inward.Y * Math.Cos(az) * Math.Cos(el);
        var bias = new Vector3((float)w.Inward.X, (float)w.Inward.Y, 0);   // ray direction: the wall normal
        foreach (var p in new[]{ new PelmeTix.Geometry.Point2D(x1 + o, cy), new PelmeTix.Geometry.Point2D(x0 - o, cy),
                                 new PelmeTix.Geometry.Point2D(cx, y1 + o), new PelmeTix.Geometry.Point2D(cx, y0 - o) })
        {
            var P3 = WallPoint(w, p); double? best = null;
            foreach (var (a, b, c, _) in _pickTris)
            {
                // Möller–Trumbore ray/triangle test with the wall normal as the ray direction. A
                // near-zero determinant means the ray runs parallel to the triangle.
                var e1 = b - a; var e2 = c - a; var pv = Vector3.Cross(bias, e2); var det = Vector3.Dot(e1, pv);
                if (Math.Abs(det) < 1e-9f) continue;
                float inv = 1 / det; var tv = P3 - a;
                float u = Vector3.Dot(tv, pv) * inv; if (u < 0 || u > 1) continue;
                var qv = Vector3.Cross(tv, e1);
                float v = Vector3.Dot(bias, qv) * inv; if (v < 0 || u + v > 1) continue;
                // t is the signed distance along the normal, so hits behind the probe point count
                // too.
                double t = Vector3.Dot(e2, qv) * inv;
                // Keeps the largest t when the normal has a non-negative dot product with the
                // camera direction, otherwise the smallest. This matches the face choice in
                // PlaneFaceOffset.
                if (best is not null && (cam >= 0 ? t <= best : t >= best)) continue;
                best = t;
            }
            if (best is not null) return best;
        }
        return null;
    }

    // -------- Kóty výkresu: rozměry těles z roviny + oblouků a kružnic (přepisovatelné kliknutím) --------

    /// <summary>Kóty těles z roviny: šířka a výška profilu a hloubka tělesa.</summary>
    private void AddPlaneBodyDims(Func<double, string> F)
    {
        // The offset is at least 6, or 5 % of _size when that is larger.
        double o = Math.Max(6, _size * 0.05);                 // odsazení kótovacích čar
        var tipBody = L.T("Rozměr tělesa z roviny – měnit kótou náčrtu nebo hloubkou (Výška vrstvy)");
        var tipDepth = L.T("Hloubka tělesa z roviny – klikněte a přepište rozměr");
        var tipProfile = L.T("Rozměr profilu – klikněte a přepište: profil se protáhne (vzdálenější polovina se posune, díry zůstanou stejně velké)");
        for (int k = 1; k <= _solids.Count; k++)
        {
            var l = _solids[k - 1];
            // Only visible wall bodies with Base 0 that are not plane cuts get these labels.
            if (l?.Wall is null || l.Base != 0 || l.Hidden || l.PlaneCut) continue;
            var c = PlaneBodyCorners(k);
            // Fewer than 8 corners means there is no box to measure.
            if (c.Count < 8) continue;
            var along = new Vector3((float)l.Wall.Dir.X, (float)l.Wall.Dir.Y, 0);
            var up = new Vector3(0, 0, 1);
            double az = _azimuth * Math.PI / 180, el = _elevation * Math.PI / 180;
            var cam = new Vector3((float)(Math.Sin(az) * Math.Cos(el)), (float)(-Math.Cos(az) * Math.Cos(el)), (float)Math.Sin(el));
            // Of the two ends of the c[0]–c[1] depth edge, s picks the one toward the camera.
            // Width, height and depth are then measured from that corner.
            int s = Vector3.Dot(c[1] - c[0], cam) > 0 ? 1 : 0;
            var p1 = c[s]; var p2 = c[4 + s]; var q1 = c[2 + s]; var q2 = c[1 - s];
            float shift = (float)o;
            double wdt = (p2 - p1).Length(), hgt = (q1 - p1).Length(), depth = (q2 - p1).Length();
            // The for variable k is shared by all iterations, so the lambdas capture this copy
            // instead.
            int li = k;
            // Patterned, mirrored or locked layers still show width and height, but with the
            // read-only tooltip and no click handler.
            bool editable = !l.Locked && l.Pattern == PelmeTix.Nesting.PatternKind.None && l.Mirror == PelmeTix.Nesting.MirrorKind.None;
            // Width edits stretch the sketch along X and height edits along Y.
            if (wdt > 1e-6) DrawDimLine(p1, p2, p1 - up * shift, p2 - up * shift, F(wdt), editable ? tipProfile : tipBody,
                editable ? tg => EditDrawingDim(tg, wdt, v => StretchPlaneProfile(li, true, v)) : null);
            if (hgt > 1e-6) DrawDimLine(p1, q1, p1 - along * shift, q1 - along * shift, F(hgt), editable ? tipProfile : tipBody,
                editable ? tg => EditDrawingDim(tg, hgt, v => StretchPlaneProfile(li, false, v)) : null);
            var body = l;
            // Depth remains editable unless the layer is locked; the edit goes through
            // SetBodyHeightFromGround.
            if (depth > 1e-6) DrawDimLine(p2, p2 + (q2 - p1), p2 + along * shift, p2 + (q2 - p1) + along * shift, F(depth), tipDepth,
                l.Locked ? null : tg => EditDrawingDim(tg, depth, v => SetBodyHeightFromGround(body, depth, v)));
        }
    }

    /// <summary>Průměry kružnic a poloměry oblouků ve vrstvách; kótu lze kliknutím přepsat.</summary>
    private void AddCircleArcDims(Func<double, string> F)
    {
        // Shown nowhere below; only the circle and arc tips are passed.
        var tipBody = L.T("Rozměr tělesa (výkresová kóta) – měnit tažením plochy nebo kótou náčrtu");
        var tipCircle = L.T("Průměr kružnice – klikněte a přepište rozměr (střed zůstane)");
        var tipArc = L.T("Poloměr oblouku – klikněte a přepište (zaoblené rohy se stejným R se změní všechny, tečnost zůstane)");
        // Keys combine the radius rounded to two decimals with the layer position, so each
        // distinct size is labelled once per layer.
        var seen = new HashSet<string>();
        for (int k = 0; k < _solids.Count; k++)
        {
            var l = _solids[k];
            if (l.Hidden || (!l.HasProfile && l.Wall is null)) continue;
            var sk = (k + 1 == _active && _editor is not null) ? _editor.Sketch : l.Sketch;
            var wr = l.Wall;
            Func<PelmeTix.Geometry.Point2D, Vector3> at;
            if (wr is not null)
            {
                // Wall layers map sketch points onto the wall. Plane bodies are pushed out to
                // their visible face; flat layers sit at their top, or at Z0 for cuts.
                double off = IsPlaneBody(l) ? PlaneFaceOffset(l) : 0;
                var shift = new Vector3((float)(wr.Inward.X * off), (float)(wr.Inward.Y * off), 0);
                at = p => WallPoint(wr, p) + shift;
            }
            else at = p => V3(p.X, p.Y, l.Cut ? l.Z0 : l.Z0 + l.Height);
            foreach (var e in sk.Entities)
            {
                if (e.Layer == SketchLayer.Construction) continue;
                if (e is PelmeTix.Dxf.Sketching.SketchCircle ci)
                {
                    if (!seen.Add($"c{ci.Radius:0.##}|{k}")) continue;
                    // The leader starts at the 45° point of the circle (0.7071 ≈ cos 45°). It
                    // leans left for cuts and wall layers and right otherwise. For R 10 on a boss,
                    // it runs from centre+(7.07, 7.07) to centre+(14.14, 14).
                    double outward = l.Cut || l.Wall is not null ? -0.7071 : 0.7071;
                    var c0 = new PelmeTix.Geometry.Point2D(ci.Center.X + ci.Radius * outward, ci.Center.Y + ci.Radius * 0.7071);
                    var c1 = new PelmeTix.Geometry.Point2D(ci.Center.X + ci.Radius * outward * 2, ci.Center.Y + ci.Radius * 1.4);
                    int li = k; var circ = ci;
                    // The circle is edited through its diameter; the label shows 2R with a Ø
                    // prefix.
                    DrawLeader(at(c0), at(c1), "Ø" + F(2 * ci.Radius), tipCircle, l.Locked ? null : tg => EditDrawingDim(tg, 2 * circ.Radius, v => SetCircleDiameter(li + 1, circ, v)));
                }
                else if (e is PelmeTix.Dxf.Sketching.SketchArc ar && Math.Abs(ar.SweepAngle) < 2 * Math.PI - 1e-6) // jen oblouky, ne celé kružnice
                {
                    if (!seen.Add($"r{ar.Radius:0.##}|{k}")) continue;
                    // Radii already present in _drawnRadii under the same key are skipped here.
                    if (_drawnRadii.Contains($"r{ar.Radius:0.##}|{k}")) continue;
                    var m = ar.Midpoint;
                    // The leader runs radially out from the arc midpoint by max(3, 0.6R). dn is
                    // clamped to avoid dividing by zero.
                    double dx = m.X - ar.Center.X, dy = m.Y - ar.Center.Y, dn = Math.Max(1e-9, Math.Sqrt(dx * dx + dy * dy));
                    var t1 = new PelmeTix.Geometry.Point2D(m.X + dx / dn * Math.Max(3, ar.Radius * 0.6), m.Y + dy / dn * Math.Max(3, ar.Radius * 0.6));
                    int li = k; double r0 = ar.Radius;
                    DrawLeader(at(m), at(t1), "R" + F(ar.Radius), tipArc, l.Locked ? null : tg => EditDrawingDim(tg, r0, v => SetArcRadius(li + 1, r0, v)));
                }
            }
        }
    }

    /// <summary>Čáry, oblouky a kružnice obrysu ve vrstvě značení (přebarvené na čáru nebo výplň) převede na řezné čáry bez výplně, aby se náčrt bral jako profil.</summary>
    private static PelmeTix.Dxf.Sketching.Sketch AsProfile(PelmeTix.Dxf.Sketching.Sketch s)
    {
        // Returns the same instance when there is nothing to convert.
        if (!s.Entities.Any(e => e.Layer == SketchLayer.Marking && e is PelmeTix.Dxf.Sketching.SketchLine or
                                                          PelmeTix.Dxf.Sketching.SketchArc or PelmeTix.Dxf.Sketching.SketchCircle))
            return s;
        var r = s;
        // Snapshots the matches with ToList before r is rebuilt through Replace.
        foreach (var e in s.Entities.Where(e => e.Layer == SketchLayer.Marking &&
                                                e is PelmeTix.Dxf.Sketching.SketchLine or PelmeTix.Dxf.Sketching.SketchArc or PelmeTix.Dxf.Sketching.SketchCircle).ToList())
            r = r.Replace(e with { Layer = SketchLayer.Cut, Fill = false });
        return r;
    }

    // --------- Barvy jednotlivých povrchů (podle vrstev LightBurnu) ---------

    /// <summary>Převládající barva vrstvy podle barevných vrstev jejích čar, oblouků a kružnic; první hodnota říká, zda tvary té barvy nejsou vyplněné.
    /// Díra nebo těleso z roviny bez vlastních barev přebírá vzhled své základní vrstvy.</summary>
    private (bool, Color?) LayerLook(int index, int depth = 0)
    {
        // depth caps the walk through base layers at 8 steps, so a cycle of Base references cannot
        // recurse forever.
        if (index < 0 || index >= _solids.Count || depth > 8) return (false, null);
        var l = _solids[index];
        var sk = (index + 1 == _active && _editor is not null) ? _editor.Sketch : l.Sketch;
        bool ownColored = sk.Entities.Any(e => Recolorable(e) && e.ColorLayer is not < 0);
        // A cut or wall layer with no coloured shapes of its own takes the look of its base. Base
        // is 1-based, so Base - 1 is the position in _solids, and a layer naming itself is not
        // followed.
        if ((l.Cut || l.Wall is not null) && l.Base > 0 && l.Base - 1 != index && !ownColored)
            return LayerLook(l.Base - 1, depth + 1);              // no colours of its own → base
        var shapes = sk.Entities.Where(e => e is PelmeTix.Dxf.Sketching.SketchLine or PelmeTix.Dxf.Sketching.SketchArc or PelmeTix.Dxf.Sketching.SketchCircle
                                            && e.Layer != SketchLayer.Construction && !e.IsPerforation
                                            && e.ColorLayer >= 0 && e.ColorLayer < LightBurnPalette.Colors.Count).ToList();
        if (shapes.Count == 0) return (false, null);
        // The most frequent palette index wins. On a tie, the stable sort keeps the group seen
        // first in the sketch.
        int best = shapes.GroupBy(e => e.ColorLayer).OrderByDescending(g => g.Count()).First().Key;
        int argb = LightBurnPalette.Colors[best];
        // The first value is true when no shape of the winning colour is filled. Red, green and
        // blue come from bits 16–23, 8–15 and 0–7; the alpha byte is dropped.
        return (!shapes.Any(e => e.ColorLayer == best && e.Fill), Color.FromRgb((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
    }

    /// <summary>Převládající barva náčrtu hostitelské desky, nebo null.</summary>
    private Color? PlateLook()
    {
        // With _active 0 the plate itself is open in the editor, so its live sketch is read.
        var sk = _active == 0 && _editor is not null ? _editor.Sketch : _plateSketch;
        if (sk is null) return null;
        var shapes = sk.Entities.Where(e => Recolorable(e) && e.ColorLayer >= 0 && e.ColorLayer < LightBurnPalette.Colors.Count).ToList();
        if (shapes.Count == 0) return null;
        int best = shapes.GroupBy(e => e.ColorLayer).OrderByDescending(g => g.Count()).First().Key;
        int argb = LightBurnPalette.Colors[best];
        return Color.FromRgb((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }

}
