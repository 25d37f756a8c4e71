/*
 * Turns clicks on edges and corners of the 3D part into fillet, chamfer and weld edits, and turns
 * the stored edits into tool specs for building the solids. ApplyEdgeCut handles a hit from
 * EdgeUnder. It adds or replaces EdgeCut records on the layer, rebuilds, and opens a value pill
 * whose callback changes the radius and rebuilds again. A corner hit goes to ApplyCornerCut
 * instead, which edits the sketch itself. When every outer-loop line carries a plain fillet,
 * RoundLoop rounds the sketch corners and merges those cuts into one closed cut. BuildEdgeTools
 * reads the stored cuts and uses EdgeNormals to point each path's normals into material. Layer
 * numbers are 1-based into _solids, and _active names the layer being edited.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelmeTix.Dxf;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;
using Pt = PelmeTix.Geometry.Point2D;

namespace PelmeTix.App;

public sealed partial class Part3DView : UserControl
{
    /// <summary>
    /// Builds specs in two passes: first cuts on the walls of visible Cut layers, then cuts on
    /// filletable layers, including welds.
    /// </summary>
    List<EdgeToolSpec> BuildEdgeTools()
    {
        var list = new List<EdgeToolSpec>();
        // hrany otvorů právě tvarovaných stěn
        for (int i = 1; i <= _solids.Count; i++)
        {
            var l = _solids[i - 1];
            if (l.Wall is not { } wall || l.Hidden || !l.Cut || l.EdgeCuts.Count == 0) continue;
            // Holds the flattened outer outlines of the layer's sketch parts, shifted by each
            // part's origin. If building them throws one of the listed exceptions, the list stays
            // empty and every normal is kept as computed.
            var mat = new List<List<Pt>>();
            try
            {
                foreach (var wp in SketchDxf.ToParts(AsProfile(i == _active && _editor != null ? _editor.Sketch : l.Sketch), "?").Parts)
                    mat.Add(wp.Geometry.Outer.Flatten(0.02, true).Select(pt => new Pt(pt.X + wp.Origin.Item1, pt.Y + wp.Origin.Item2)).ToList());
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException) { }
            // A layer without positive height falls back to 1000. The radius is kept below half
            // the height, so a height of 6 allows at most 2.99.
            double h = l.Height > 0 ? l.Height : 1000;
            foreach (var c in l.EdgeCuts)
            {
                var path = c.Path;
                if (path.Count < 2 || c.Radius <= 0) continue;
                var nrm = EdgeNormals(path, c.Closed);
                // The probe point is the midpoint of a two-point path or the middle vertex of a
                // longer one, and it is paired with the normal at the matching index.
                var mid = path.Count == 2 ? new Pt((path[0].X + path[1].X) / 2, (path[0].Y + path[1].Y) / 2) : path[path.Count / 2];
                var nm = nrm[path.Count == 2 ? 0 : path.Count / 2];
                // The point 0.3 along the normal is tested. Landing outside every part outline
                // means the normal already points into the wall material around the opening, so
                // the normals are kept; otherwise they are all negated.
                bool materialMid = !mat.Any(r => r.Count >= 3 && InRing(r, mid.X + nm.X * 0.3, mid.Y + nm.Y * 0.3));
                list.Add(new EdgeToolSpec
                {
                    Path = path, Inward = nrm.Select(pt => materialMid ? pt : new Pt(-pt.X, -pt.Y)).ToList(),
                    Closed = c.Closed, Z = 0, Top = true, Chamfer = c.Chamfer,
                    Radius = Math.Min(c.Radius, h / 2 - 0.01), WallA = wall.A, WallDir = wall.Dir,
                    WallInward = wall.Inward, Color = Math.Max(0, l.Base - 1)
                });
            }
        }
        // hrany (i svary) zaoblitelných vrstev
        foreach (var l in _solids)
        {
            if (!IsFilletable(l) || l.EdgeCuts.Count == 0) continue;
            foreach (var c in l.EdgeCuts)
            {
                var path = c.Path;
                // Cuts that are too short, have no positive radius, or fail EdgeCutStillValid for
                // the current layer are skipped.
                if (path.Count < 2 || c.Radius <= 0 || !EdgeCutStillValid(l, c)) continue;
                var nrm = EdgeNormals(path, c.Closed);
                var mid = path.Count == 2 ? new Pt((path[0].X + path[1].X) / 2, (path[0].Y + path[1].Y) / 2) : path[path.Count / 2];
                var nm = nrm[path.Count == 2 ? 0 : path.Count / 2];
                var pp = new Pt(mid.X + nm.X * 0.3, mid.Y + nm.Y * 0.3);
                // A rim cut treats its own path as the ring and counts outside as material. Any
                // other cut tests the probe against the layer base.
                bool insideMid = c.Rim ? !InRing(path, pp.X, pp.Y) : l.InBase(pp.X, pp.Y);
                var inward = nrm.Select(pt => insideMid ? pt : new Pt(-pt.X, -pt.Y)).ToList();
                // A weld sits at the layer bottom and adds material. Its normals are reversed, and
                // its radius is capped at 95% of the layer height.
                if (c.Weld)
                {
                    // svar: přidá materiál u spodní hrany vrstvy, normály míří ven
                    list.Add(new EdgeToolSpec { Path = path, Inward = inward.Select(q => new Pt(-q.X, -q.Y)).ToList(), Closed = c.Closed, Z = l.Z0, Top = false, Chamfer = c.Chamfer, Radius = Math.Min(c.Radius, l.Height * 0.95), Add = true, Color = _solids.IndexOf(l) });
                    continue;
                }
                // When the same path also has a plain cut on the opposite face, each cut is
                // limited to half the height so the two cannot meet. For height 4 the limit is
                // 1.99 instead of 3.99.
                bool sharedEdge = l.EdgeCuts.Any(o => o.Top != c.Top && !o.Weld && !o.Rim && SamePath(o.Path, path));
                list.Add(new EdgeToolSpec { Path = path, Inward = inward, Closed = c.Closed,
                    Z = c.Top ? l.Z0 + l.Height : l.Z0, Top = c.Top, Chamfer = c.Chamfer,
                    Radius = Math.Min(c.Radius, (sharedEdge ? l.Height / 2 : l.Height) - 0.01), Color = _solids.IndexOf(l) });
            }
        }
        return list;
    }

    /// <summary>
    /// Each normal is the left perpendicular (-dy, dx) of the chord between a point's neighbours.
    /// At the ends of an open path, the point itself stands in for the missing neighbour. For
    /// (0,0),(10,0) both normals are (0,1). A zero-length chord falls back to (0,1).
    /// </summary>
    static List<Pt> EdgeNormals(List<Pt> path, bool closed)
    {
        var res = new List<Pt>();
        for (int i = 0; i < path.Count; i++)
        {
            var a = i > 0 ? path[i - 1] : closed ? path[path.Count - 1] : path[i];
            var b = i < path.Count - 1 ? path[i + 1] : closed ? path[0] : path[i];
            var d = b - a;
            double len = d.Length;
            res.Add(len < 1e-12 ? new Pt(0, 1) : new Pt(-d.Y / len, d.X / len));
        }
        return res;
    }

    // zaoblí / srazí jeden roh dílu
    bool ApplyCornerCut(int layerIndex, Pt corner, System.Windows.Point at)
    {
        // Returns false only when there is no editor. Otherwise the click counts as handled, even
        // if the corner cannot be cut.
        if (_editor == null) return false;
        if (layerIndex != _active) ActivateLayer(layerIndex);
        var l = _solids[layerIndex - 1];
        // Edge mode 2 means chamfer; any other mode means fillet.
        bool chamfer = _edgeMode == 2;
        // Every size change recomputes from this sketch, so changes in the pill replace the cut
        // instead of stacking on it.
        var before = _editor.Sketch;
        var ring = l.BaseRing;
        // Room is the shorter of the two ring segments that meet at the corner, or 8 when the
        // corner is not on the ring. With neighbours 10 and 40 away, room is 10 and the start size
        // is the tool default capped at 2.5, but never below 0.5.
        int idx = ring.FindIndex(new CornerHandler { corner = corner }.IsCorner);
        double room = idx < 0 ? 8
            : Math.Min((ring[(idx + ring.Count - 1) % ring.Count] - corner).Length,
                       (ring[(idx + 1) % ring.Count] - corner).Length);
        double startSize = Math.Max(0.5, Math.Min(chamfer ? _editor.ChamferSize : _editor.FilletRadius, room / 4));
        Sketch? CornerR(double rr) => chamfer
            ? SketchOps.Chamfer(before, corner, rr, 0.01, out _, SolidOps.ProfileFeatureIds(before))
            : SketchOps.Fillet(before, corner, rr, 0.01, out _, SolidOps.ProfileFeatureIds(before));
        var cornerSketch = CornerR(startSize);
        // A null result leaves the sketch untouched, and no pill is shown.
        if (cornerSketch == null) return true;
        _editor.Apply(cornerSketch);
        _sketchChanged?.Invoke();
        RebuildSolids();
        RefreshLayerPanel();
        ShowValuePill(at, chamfer ? L.T("sražení") : "R", startSize, v =>
        {
            // Values from the pill are held between 0.1 and just under half the room.
            var s = Math.Max(0.1, Math.Min(v, room / 2 - 0.01));
            var nu = CornerR(s);
            if (nu != null) { _editor!.Apply(nu); _sketchChanged?.Invoke(); RebuildSolids(); RefreshLayerPanel(); }
        });
        return true;
    }

    // Klik na hranu založí zaoblení / sražení (upravitelné v pilulce); all = všechny hrany
    // obrysu; klik na roh obrysu zaoblí / srazí jen ten roh
    bool ApplyEdgeCut(System.Windows.Point at, bool all)
    {
        var h = EdgeUnder(at);
        if (h is not { } hit) return false;
        // A click on a locked layer, or on a wall whose base layer is locked, is consumed without
        // changes.
        if (BlockLocked(hit.Layer) || (_lastEdgeWall && BlockLocked(_solids[hit.Layer - 1].Base)))
            return true;
        if (_lastEdgeCorner is { } corner) return ApplyCornerCut(hit.Layer, corner, at);
        bool rim = _lastEdgeRim;
        bool wall = _lastEdgeWall;
        // klik na hranu jiné vrstvy ji nejdřív aktivuje (kromě stěny)
        if (hit.Layer != _active && !wall) ActivateLayer(hit.Layer);
        var layer = _solids[hit.Layer - 1];
        bool chamfer = _edgeMode == 2;
        // A bottom edge of a raised, non-ground additive layer becomes a weld (fillet or chamfer
        // bead) rather than a cut.
        bool weld = !hit.Top && !rim && !wall && !layer.Ground && layer.Op == Nesting.SolidOp.Add;
        // Limits for the pill: a wall uses the layer height or 1000, a weld allows twice the
        // height, and anything else allows the height itself.
        double cap = wall ? (layer.Height > 0 ? layer.Height : 1000) : weld ? layer.Height * 2 : layer.Height;
        // The first radius is 1 on walls; otherwise it is a third of the height held to 0.5–2.
        // Height 3 gives 1, and height 9 gives 2.
        double r = wall ? 1 : Math.Max(0.5, Math.Min(2.0, layer.Height / 3));
        // With all set, a wall takes every edge path of its sketch, and a non-rim edge takes every
        // edge path of the layer. Otherwise only the clicked path is used.
        var paths = all && wall ? EdgePathsOfSketch(hit.Layer == _active && _editor != null ? _editor.Sketch : layer.Sketch).ToList()
            : all && !rim ? EdgePathsOf(hit.Layer).ToList()
            : new List<(List<Pt>, bool)> { (hit.Path, hit.Closed) };
        var mine = new List<EdgeCut>();
        foreach (var (path, closed) in paths)
        {
            // A cut already on the same face and path is replaced and keeps its radius, so
            // clicking again switches fillet and chamfer without duplicating the record.
            int i = layer.EdgeCuts.FindIndex(c => c.Top == hit.Top && SamePath(c.Path, path));
            var ec = new EdgeCut(hit.Top, chamfer, i >= 0 ? layer.EdgeCuts[i].Radius : r, path, closed, rim, weld);
            if (i >= 0) layer.EdgeCuts[i] = ec; else layer.EdgeCuts.Add(ec);
            mine.Add(ec);
        }
        // všechny úsečky vnějšího obrysu zaoblené: zaoblí se celý obrys
        if (!chamfer && !rim && !wall && !weld && LoopFullyFilleted(hit.Layer, hit.Top))
        {
            // výchozí stav pro změnu poloměru v pilulce
            var loopBefore = (hit.Layer == _active && _editor != null ? _editor.Sketch : layer.Sketch,
                              new List<EdgeCut>(layer.EdgeCuts));
            double loopR = mine[0].Radius;
            RoundLoop(hit.Layer, hit.Top, loopR);
            ShowValuePill(at, "R", loopR, v =>
            {
                // This clamp uses the whole cap, while the per-edge pill below uses half of it.
                double rr = Math.Max(0.1, Math.Min(v, cap - 0.01));
                SetLayerSketch(hit.Layer, loopBefore.Item1);
                layer.EdgeCuts = new List<EdgeCut>(loopBefore.Item2);
                RoundLoop(hit.Layer, hit.Top, rr);
            });
            return true;
        }
        RebuildSolids();
        RefreshLayerPanel();
        var first = mine[0];
        ShowValuePill(at, weld ? chamfer ? L.T("svar a") : L.T("fabion R") : chamfer ? L.T("sražení") : "R", first.Radius, v =>
        {
            // Records are immutable, so matching cuts are found again by face and path and
            // replaced with a copy holding the new radius. For height 3, the largest plain value
            // is 1.49.
            double rr = Math.Max(0.1, Math.Min(v, cap / 2 - 0.01));
            for (int i = 0; i < layer.EdgeCuts.Count; i++)
                if (mine.Any(m => m.Top == layer.EdgeCuts[i].Top && SamePath(m.Path, layer.EdgeCuts[i].Path)))
                    layer.EdgeCuts[i] = layer.EdgeCuts[i] with { Radius = rr };
            RebuildSolids(); RefreshLayerPanel();
        });
        return true;
    }

    // úsečky náčrtu ležící na vnějším obrysu vrstvy (bez konstrukčních a perforací)
    List<SketchLine> OuterLoopLines(int index)
    {
        var layer = _solids[index - 1];
        var sk = index == _active && _editor != null ? _editor.Sketch : layer.Sketch;
        if (layer.BaseRing.Count < 3) return new List<SketchLine>();
        // Construction and perforation lines are excluded. A line counts when both of its
        // endpoints lie within 0.05 of the base ring.
        return sk.Entities.OfType<SketchLine>().Where(e => e.Layer != SketchLayer.Construction && !e.IsPerforation
            && DistToRing(layer.BaseRing, e.A) < 0.05 && DistToRing(layer.BaseRing, e.B) < 0.05).ToList();
    }

    bool LoopFullyFilleted(int index, bool top)
    {
        var layer = _solids[index - 1];
        var lines = OuterLoopLines(index);
        // Fewer than three outer lines cannot close a loop.
        if (lines.Count < 3) return false;
        // Each outer line needs an open, two-point plain fillet on the same face whose endpoints
        // match the line in either direction.
        return lines.All(e => layer.EdgeCuts.Any(c => c.Top == top && !c.Chamfer && !c.Rim && !c.Weld && !c.Closed
            && c.Path.Count == 2 && ((c.Path[0] - e.A).Length < 0.05 && (c.Path[1] - e.B).Length < 0.05
                || (c.Path[0] - e.B).Length < 0.05 && (c.Path[1] - e.A).Length < 0.05)));
    }

    // Rohy vnějšího obrysu zaoblí v náčrtu a zaoblení jednotlivých úseček nahradí
    // jedním uzavřeným zaoblením celého obrysu
    void RoundLoop(int index, bool top, double r)
    {
        var layer = _solids[index - 1];
        var lines = OuterLoopLines(index);
        var sk = index == _active && _editor != null ? _editor.Sketch : layer.Sketch;
        // Collects endpoints that touch exactly one other outer line, which are the corners where
        // two loop lines meet. Points within 0.05 of one already collected are skipped.
        var converged = new List<Pt>();
        foreach (var e in lines)
            foreach (var ep in new[] { e.A, e.B })
                if (!converged.Any(c => (c - ep).Length < 0.05) && lines.Count(o => o.Id != e.Id && ((o.A - ep).Length < 0.05 || (o.B - ep).Length < 0.05)) == 1)
                    converged.Add(ep);
        foreach (var cp in converged)
        {
            // Corners are filleted one after another on the evolving sketch. A failed fillet keeps
            // the previous sketch.
            var s = SketchOps.Fillet(sk, cp, r, 0.5, out _, null);
            if (s != null) sk = s;
        }
        // Removes the per-line fillets that the closed cut below replaces.
        layer.EdgeCuts.RemoveAll(c => c.Top == top && !c.Chamfer && !c.Rim && !c.Weld && !c.Closed
            && c.Path.Count == 2 && lines.Any(e => (c.Path[0] - e.A).Length < 0.05 && (c.Path[1] - e.B).Length < 0.05
                || (c.Path[0] - e.B).Length < 0.05 && (c.Path[1] - e.A).Length < 0.05));
        // The sketch is set and the solids rebuilt first, so that BaseRing already holds the
        // rounded outline when it is copied into the closed cut. The second rebuild then includes
        // that cut.
        SetLayerSketch(index, sk);
        RebuildSolids();
        if (layer.BaseRing.Count >= 3)
            layer.EdgeCuts.Add(new EdgeCut(top, false, r, new List<Pt>(layer.BaseRing), true, false, false));
        RebuildSolids();
        RefreshLayerPanel();
    }

    // vrstva, jejíž horní hrana je na obrazovce nejblíž bodu (do 12 px); 0 = žádná
    int FindTopEdgeNear(System.Windows.Point at)
    {
        // Only edges within 12 screen pixels are considered, and a nearer edge replaces a farther
        // one.
        int best = 0;
        double bd = 12;
        for (int i = 1; i <= _solids.Count; i++)
        {
            var L = _solids[i - 1];
            // Hidden layers, cut layers, layers without a profile and layers without height have
            // no pickable top edge.
            if (L.Hidden || !L.HasProfile || L.Cut || L.Height <= 0) continue;
            var ring = L.TopRing;
            if (ring is null || ring.Count < 3) continue;
            double z = L.Z0 + L.Height;
            // Starting from the last vertex closes the ring. Segments with an end that Project
            // returns as null are skipped.
            var prev = Project(new((float)ring[^1].X, (float)ring[^1].Y, (float)z));
            foreach (var p in ring)
            {
                var cur = Project(new((float)p.X, (float)p.Y, (float)z));
                if (prev is { } a && cur is { } b)
                {
                    double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
                    // The click is projected onto the segment with t held to 0–1. With a=(0,0),
                    // b=(10,0) and a click at (4,3), t is 0.4 and the distance is 3.
                    double t = len2 < 1e-9 ? 0 : Math.Clamp(((at.X - a.X) * dx + (at.Y - a.Y) * dy) / len2, 0, 1);
                    double d = Math.Sqrt(Math.Pow(at.X - (a.X + t * dx), 2) + Math.Pow(at.Y - (a.Y + t * dy), 2));
                    if (d < bd) { bd = d; best = i; }
                }
                prev = cur;
            }
        }
        return best;
    }

    // Číselná pilulka u kurzoru: Enter hodnotu použije, Esc pilulku zavře, krok 0,5
    void ShowValuePill(System.Windows.Point at, string label, double value, Action<double> apply)
    {
        // Only one pill exists at a time; opening a new one removes the old one.
        _pillLayer.Children.Clear();
        var box = PlainBox(70);
        box.Text = value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        var pill = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(255, 224, 106)),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2, 6, 2),
            Child = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children =
            {
                new TextBlock { Text = label, Foreground = System.Windows.Media.Brushes.Black,
                    VerticalAlignment = VerticalAlignment.Center, FontSize = 12, Margin = new Thickness(0, 0, 4, 0) },
                Stepper(box, 0.5, () => apply(ParseNumber(box.Text, value, 0))),
                new TextBlock { Text = "mm", Foreground = System.Windows.Media.Brushes.Black,
                    VerticalAlignment = VerticalAlignment.Center, FontSize = 12, Margin = new Thickness(4, 0, 0, 0) }
            }}
        };
        // The pill sits 30 px right of and 66 px above the cursor, kept inside the view's left and
        // top edges and away from the right edge.
        Canvas.SetLeft(pill, Math.Min(at.X + 30, Math.Max(0, _view.ActualWidth - 260)));
        Canvas.SetTop(pill, Math.Max(0, at.Y - 66));
        _pillLayer.Children.Add(pill);
        box.KeyDown += (_, k) =>
        {
            // Enter applies the parsed value, falling back to the starting value, and leaves the
            // pill open with the text selected for another try.
            if (k.Key == Key.Enter) { apply(ParseNumber(box.Text, value, 0)); k.Handled = true; box.SelectAll(); }
            else if (k.Key == Key.Escape) { k.Handled = true; _pillLayer.Children.Clear(); }
        };
        // Focus is set at Input priority after the pill has been added to the layer.
        box.Dispatcher.BeginInvoke(new Action(() => { box.Focus(); box.SelectAll(); }),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    void EnsureFeatureLayer()
    {
        // Acts only while the base (layer 0) is active, a part exists, the part is not a bent
        // plate and a closed-shape tool is selected.
        if (_editor == null || _active != 0 || !_hasPart) return;
        if (BentPlate) return;
        if (_editor.Tool is not (SketchTool.Rectangle or SketchTool.Ellipse or SketchTool.Polygon
            or SketchTool.Slot)) return;
        // Adds a sketch-only layer, with zero height, on top of the base.
        AddSolidLayer(0, false, true);
    }

    void AddSolidLayer(int? onTopOf = null, bool cut = false, bool sketchOnly = false)
    {
        if (_editor == null) return;
        // The current sketch is saved before ActivateLayer switches away from it.
        SaveActiveSketch();
        int baseIdx = onTopOf ?? _active;
        // nová vrstva začíná na horní ploše podkladu; její výška je jen úvodní hodnota
        var newLayer = new SolidLayer
        {
            Name = sketchOnly ? L.T("Náčrt {0}", _solids.Count + 1)
                : cut ? L.T("Vyříznutí {0}", _solids.Count + 1)
                : L.T("Vrstva {0}", _solids.Count + 1),
            Cut = cut, Base = baseIdx, Z0 = TopOf(baseIdx),
            Height = sketchOnly ? 0 : cut ? 2 : 5
        };
        _solids.Add(newLayer);
        ClearEmptyHint();
        // The new layer is last, so its 1-based number equals the count.
        ActivateLayer(_solids.Count);
    }

    void ClearEmptyHint()
    {
        // The status is cleared only while it still shows the empty-part hint, so other messages
        // are left alone.
        if (_status.Text == L.T("Nakreslete uzavřený obrys dílu – hned se zobrazí jako plech."))
            _status.Text = "";
    }
}
