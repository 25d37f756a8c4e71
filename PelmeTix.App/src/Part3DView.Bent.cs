using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows.Controls;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;
using Point = System.Windows.Point;

namespace PelmeTix.App;

/// <summary>Kreslení na ohnutém plechu: obrys dílu, roviny plošek a boční stěny (příruby) uzavřené přes vzduch.</summary>
public sealed partial class Part3DView : UserControl
{
    /// <summary>Úsečky náčrtu plechu ležící na vnějším obrysu dílu.</summary>
    private List<SketchLine> OutlineLines()
    {
        if (_editor is null || _active != 0 || _plateRing is not { Count: >= 3 } ring) return [];
        return _editor.Sketch.Entities.OfType<SketchLine>()
            .Where(l => !l.IsPerforation && l.Layer != SketchLayer.Construction
                && DistToRing(ring, l.A) < 0.05 && DistToRing(ring, l.B) < 0.05 && DistToRing(ring, (l.A + l.B) * 0.5) < 0.05)
            .ToList();
    }

    /// <summary>Nejbližší bod obrysu dílu do vzdálenosti <paramref name="tolerance"/> a úsečka, na které leží.</summary>
    private (Point2D, SketchLine)? SnapToOutline(Point2D p, double tolerance)
    {
        (Point2D, SketchLine)? best = null;
        double bestD = tolerance;
        foreach (var line in OutlineLines())
        {
            var d = line.B - line.A;
            double len2 = d.X * d.X + d.Y * d.Y;
            if (len2 < 1e-12) continue;
            double t = Math.Clamp(((p.X - line.A.X) * d.X + (p.Y - line.A.Y) * d.Y) / len2, 0, 1);
            var q = line.A + d * t;
            double dist = (q - p).Length;
            if (dist <= bestD) { bestD = dist; best = (q, line); }
        }
        return best;
    }

    /// <summary>Leží pod kurzorem ohnutý plech?</summary>
    private bool OverBentPart(Point at) => BentHitFlat(at) is not null;

    /// <summary>
    /// Bod rozvinu, kam se posunul úchop tažený po rovině plošky z bodu <paramref name="start"/>:
    /// posun myši od stisku se promítne do roviny plošky a převede zpět do rozvinu. Když se na
    /// plošku díváme z boku, měří se posun na obrazovce podél normály <paramref name="n"/>.
    /// </summary>
    private Point2D? BentPlanePoint(Point2D start, Point downAt, Point at, Point2D n)
    {
        var o = LiftPoint(start, 0);
        var ex = LiftPoint(start + new Point2D(1, 0), 0) - o;
        var ey = LiftPoint(start + new Point2D(0, 1), 0) - o;
        var normal = Vector3.Cross(ex, ey);
        Vector3? Hit(Point s)
        {
            if (normal.LengthSquared() < 1e-12 || !TryRay(s, out var rp, out var rd)) return null;
            var from = new Vector3((float)rp.X, (float)rp.Y, (float)rp.Z);
            var dir = new Vector3((float)rd.X, (float)rd.Y, (float)rd.Z);
            float facing = Vector3.Dot(dir, normal);
            // Rays grazing the facet (within about 5°) give no usable point.
            if (Math.Abs(facing) < 0.09f * dir.Length() * normal.Length()) return null;
            float t = Vector3.Dot(o - from, normal) / facing;
            return t > 0 ? from + dir * t : null;
        }
        if (Hit(downAt) is { } h0 && Hit(at) is { } h1)
        {
            var d = h1 - h0;
            double exx = Vector3.Dot(ex, ex), eyy = Vector3.Dot(ey, ey), exy = Vector3.Dot(ex, ey);
            double dx = Vector3.Dot(d, ex), dy = Vector3.Dot(d, ey), det = exx * eyy - exy * exy;
            if (Math.Abs(det) > 1e-12)
                return start + new Point2D((dx * eyy - dy * exy) / det, (dy * exx - dx * exy) / det);
        }
        if (Project(o) is not { } p0 || Project(LiftPoint(start + n, 0)) is not { } p1) return null;
        var v = p1 - p0;
        if (v.LengthSquared < 1e-9) return null;
        var drag = at - downAt;
        return start + n * ((drag.X * v.X + drag.Y * v.Y) / v.LengthSquared);
    }

    /// <summary>
    /// Úsečka na ohnutém plechu z bodu obrysu do bodu obrysu na jiné plošce (přes ohyb): obrys mezi
    /// nimi a úsečka vzduchem uzavřou boční stěnu, která se připojí jako příruba. Null = obyčejná
    /// úsečka v rozvinu; jinak zpráva pro stavový řádek.
    /// </summary>
    private string? TryCloseSide(Point2D p0, Point2D pos)
    {
        if (_editor is null || !BentPlate || (pos - p0).Length < 1e-6) return null;
        if (SnapToOutline(p0, 0.05) is null || SnapToOutline(pos, 0.05) is null || !CrossesBend(p0, pos)) return null;
        var paths = OutlinePaths(p0, pos);
        if (paths is null || paths.Count == 0) return L.T("Tvar se uzavírá jen na rozích obrysu dílu.");
        foreach (var path in paths.OrderBy(x => x.Count))
        {
            var ring = path.Select(v => LiftPoint(v, 0)).ToList();
            if (PlaneNormal(ring) is not { } n || ring.Any(v => Math.Abs(Vector3.Dot(v - ring[0], n)) > 1f)) continue;
            if (TrySidePanel(path, ring, n) is { } result)
                return result.StartsWith('!') ? result[1..] : result;
        }
        return L.T("Body neleží v jedné rovině s okrajem dílu – tvar nejde uzavřít.");
    }

    /// <summary>Normála rovinného mnohoúhelníku (Newellova metoda); null u degenerovaného.</summary>
    private static Vector3? PlaneNormal(List<Vector3> ring)
    {
        var n = Vector3.Zero;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            n += new Vector3((ring[j].Y - ring[i].Y) * (ring[j].Z + ring[i].Z),
                             (ring[j].Z - ring[i].Z) * (ring[j].X + ring[i].X),
                             (ring[j].X - ring[i].X) * (ring[j].Y + ring[i].Y));
        return n.LengthSquared() < 1e-9f ? null : Vector3.Normalize(n);
    }

    /// <summary>
    /// Boční stěna ohnutého plechu jako příruba: rovinný mnohoúhelník <paramref name="ring"/> (obrys
    /// <paramref name="path"/> zvednutý do 3D a za ním body vzduchem) se připojí k nejdelšímu rovnému
    /// úseku obrysu na jedné plošce. Ten se v náčrtu stane ohybovou čárou (perforací), stěna se
    /// sklopí kolem něj do roviny rozvinu a úhel ohybu se předá řádku ohybu. Null = cesta se nehodí
    /// (zkusí se další), "!" na začátku = odmítnutí, jinak zpráva o úspěchu.
    /// </summary>
    private string? TrySidePanel(List<Point2D> path, List<Vector3> ring, Vector3 n)
    {
        if (_editor is null || path.Count < 2 || _plateRing is not { Count: >= 3 } plate) return null;
        // The hinge: the longest straight run of the outline path on one facet.
        int i0 = -1, i1 = -1;
        double bestLen = 1;
        for (int i = 0; i + 1 < path.Count; i++)
        {
            string key = FacetKey((path[i] + path[i + 1]) * 0.5);
            if (key.Contains('0')) continue;
            for (int j = i + 1; j < path.Count; j++)
            {
                if (FacetKey((path[j - 1] + path[j]) * 0.5) != key) break;
                var chord = new SketchLine(path[i], path[j]);
                if (Enumerable.Range(i, j - i + 1).Any(k => DistanceToLine(chord, path[k]) > 0.05)) break;
                if (chord.Length > bestLen) { bestLen = chord.Length; i0 = i; i1 = j; }
            }
        }
        if (i0 < 0) return null;
        Point2D h0 = path[i0], h1 = path[i1];
        if (HingeFrame((h0 + h1) * 0.5, new SketchLine(h0, h1)) is not { } frame) return null;
        Vector3 o3 = ring[i0];
        Vector3 u3 = Vector3.Normalize(ring[i1] - ring[i0]);
        Vector3 w3 = Vector3.Normalize(Vector3.Cross(n, u3));
        // The panel lies on the side of the hinge where its other corners are.
        var others = Enumerable.Range(0, ring.Count).Where(k => k < i0 || k > i1).Select(k => ring[k]).ToList();
        if (others.Count == 0) return null;
        if (others.Average(p => Vector3.Dot(p - o3, w3)) < 0) w3 = -w3;
        double angle = Math.Atan2(Vector3.Dot(w3, frame.Normal), Vector3.Dot(w3, frame.Outward)) * 180 / Math.PI;
        if (Math.Abs(angle) < 1) return "!" + L.T("Stěna leží v rovině plošky – není co ohnout.");
        // Folded down about the hinge into the flat pattern, on the outer side of the edge.
        var uF = (h1 - h0) * (1 / (h1 - h0).Length);
        var outF = new Point2D(-uF.Y, uF.X);
        var mid = (h0 + h1) * 0.5;
        if (InRing(plate, mid.X + outF.X * 0.5, mid.Y + outF.Y * 0.5)) outF = outF * -1;
        Point2D Unfold(Vector3 p) => h0 + uF * Vector3.Dot(p - o3, u3) + outF * Vector3.Dot(p - o3, w3);
        var flat = new List<Point2D> { h1 };
        for (int k = i1 + 1; k < ring.Count; k++) flat.Add(Unfold(ring[k]));
        for (int k = 0; k < i0; k++) flat.Add(Unfold(ring[k]));
        flat.Add(h0);
        if (flat.Skip(1).SkipLast(1).Any(p => InRing(plate, p.X, p.Y) && DistToRing(plate, p) > 0.05))
            return "!" + L.T("Rozvinutá stěna by ležela přes díl – tvar nejde uzavřít.");
        // The outline under the hinge turns into the bend line; the rest of those lines stays cut.
        var sketch = _editor.Sketch;
        var hinge = new SketchLine(h0, h1);
        foreach (var line in sketch.Entities.OfType<SketchLine>().Where(l => !l.IsPerforation && l.Layer != SketchLayer.Construction
                     && DistanceToLine(hinge, l.A) < 0.05 && DistanceToLine(hinge, l.B) < 0.05).ToList())
        {
            var d = line.B - line.A;
            double len2 = d.X * d.X + d.Y * d.Y;
            if (len2 < 1e-12) continue;
            double Along(Point2D p) => Math.Clamp(((p.X - line.A.X) * d.X + (p.Y - line.A.Y) * d.Y) / len2, 0, 1);
            double a = Math.Min(Along(h0), Along(h1)), b = Math.Max(Along(h0), Along(h1));
            if (b - a < 1e-6) continue;
            sketch = sketch.Remove(line.Id);
            if (a > 1e-6) sketch = sketch.Add(line with { Id = Guid.NewGuid(), B = line.A + d * a });
            if (b < 1 - 1e-6) sketch = sketch.Add(line with { Id = Guid.NewGuid(), A = line.A + d * b });
            sketch = sketch.Add(line with { Id = Guid.NewGuid(), A = line.A + d * a, B = line.A + d * b,
                Dash = _editor.PerforationDash, Gap = _editor.PerforationGap, GapAtEnds = _editor.PerforationGapAtEnds });
        }
        for (int k = 0; k + 1 < flat.Count; k++)
            if ((flat[k + 1] - flat[k]).Length > 1e-6) sketch = sketch.Add(new SketchLine(flat[k], flat[k + 1]));
        _pendingBends.Add((mid, angle.ToString("0.#", CultureInfo.CurrentCulture), ""));
        _editor.Apply(sketch);
        _sketchChanged?.Invoke();
        _lastSketch = _editor.Sketch;
        RebuildFromSketch();
        return L.T("Stěna připojena jako příruba – ohyb {0}°.", angle.ToString("0.#", CultureInfo.CurrentCulture));
    }
}
