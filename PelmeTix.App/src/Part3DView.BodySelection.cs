/*
 * Handles whole-body selection in the 3D preview and the actions applied to it: window selection
 * on screen, recoloring, colour-mode changes, locking, and the static overlay that draws selected
 * outlines and a hatch. Bodies are addressed by 1-based layer indices into _solids. ColorTargets
 * turns the current selection (_bodySel, or the active layer when _bodySelected is set) into the
 * list that recoloring and locking work on. The active layer's sketch lives in _editor, so it is
 * read from the editor and written through SetLayerSketch, while other layers get their Sketch
 * replaced directly. RebuildStaticSketch refills the three line sinks and calls HatchSegments for
 * the selected face.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using PelmeTix.Domain;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Localization;
using Color = System.Windows.Media.Color;
using Model3DGroup = System.Windows.Media.Media3D.Model3DGroup;
using Point = System.Windows.Point;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace PelmeTix.App
{
    /// <summary>
    /// Interaktivní 3D náhled výrobku.
    /// </summary>
    public sealed partial class Part3DView : UserControl
    {
        /// <summary>Úsečky šrafy pod 45° uvnitř obrysu ring (otvory holes se vynechají),
        /// s roztečí spacing.</summary>
        public static List<(Point2D A, Point2D B)> HatchSegments(IReadOnlyList<Point2D> ring, double spacing, IReadOnlyList<IReadOnlyList<Point2D>> holes = null)
        {
            var segs = new List<(Point2D, Point2D)>();
            // Fewer than three points cannot enclose an area, and a zero or tiny spacing would
            // never advance the loop, so both cases return an empty list.
            if (ring.Count < 3 || spacing <= 1e-6) return segs;
            double lo = double.MaxValue, hi = double.MinValue;
            // Hatch lines are the diagonals x + y = c; lo and hi are the smallest and largest c
            // over the outline vertices, so the range of lines covers the whole shape.
            foreach (var p in ring) { double c = p.X + p.Y; lo = Math.Min(lo, c); hi = Math.Max(hi, c); }
            var rings = new List<IReadOnlyList<Point2D>> { ring };
            // Holes join the same edge list as the outline; holes with fewer than three points are
            // ignored.
            if (holes != null) foreach (var h in holes) if (h.Count >= 3) rings.Add(h);
            // The first line sits half a step inside lo. Spacing is measured in c, so the lines
            // lie spacing/√2 apart on the drawing. For example, a 10×10 square at the origin with
            // spacing 5 gives c = 2.5, 7.5, 12.5 and 17.5.
            for (double c = lo + spacing / 2; c < hi; c += spacing)
            {
                var xs = new List<double>();
                foreach (var poly in rings)
                    for (int i = 0; i < poly.Count; i++)
                    {
                        var p = poly[i]; var q = poly[(i + 1) % poly.Count];
                        double dp = p.X + p.Y - c, dq = q.X + q.Y - c;
                        // Skips edges parallel to the line and edges with both ends on one side. A
                        // vertex lying exactly on the line counts as the non-positive side, so a
                        // line through a vertex is counted once, not twice.
                        if (dp == dq || (dp > 0) == (dq > 0)) continue;
                        // t is the fraction along the edge where the line crosses. For edge
                        // (0,0)-(10,0) and c = 2.5, dp = -2.5 and dq = 7.5, so t = 0.25 and x =
                        // 2.5; y follows as c - x.
                        double t = dp / (dp - dq);
                        xs.Add(p.X + (q.X - p.X) * t);
                    }
                // Sorted crossings are paired first with second, third with fourth. This even-odd
                // rule leaves the spans inside a hole between pairs, so they are not hatched.
                xs.Sort();
                for (int i = 0; i + 1 < xs.Count; i += 2)
                    segs.Add((new Point2D(xs[i], c - xs[i]), new Point2D(xs[i + 1], c - xs[i + 1])));
            }
            return segs;
        }

        /// <summary>
        /// Created lazily on first use. Hit testing is off so that mouse input passes through the
        /// canvas that holds the selection window rectangle.
        /// </summary>
        private Canvas _winLayer
        {
            get
            {
                if (_winLayerField == null)
                {
                    var c = new Canvas { IsHitTestVisible = false };
                    c.Children.Add(_winRect);
                    _winLayerField = c;
                }
                return _winLayerField;
            }
        }

        /// <summary>
        /// Recolors the lines, arcs and circles of every target body with the given colour index
        /// and the editor's mode for it. A negative colour clears the colour and returns the
        /// entities to the cut layer without fill. Returns the number of target bodies, or 0
        /// without an editor or selection.
        /// </summary>
        public int RecolorSelectedBodies(int color)
        {
            if (_editor == null) return 0;
            var targets = ColorTargets();
            if (targets.Count == 0) return 0;
            var mode = _editor.GetColorMode(color);
            foreach (var t in targets)
            {
                // For the active layer the current sketch is the editor's, not the copy stored in
                // _solids.
                var sk = t == _active ? _editor.Sketch : _solids[t - 1].Sketch;
                var before = sk;
                // The entity list is copied first because sk is reassigned on each replace.
                foreach (var e in sk.Entities.Where(Recolorable).ToList())
                    sk = sk.Replace(color >= 0 ? WithColorMode(e with { ColorLayer = color }, mode)
                                               : e with { ColorLayer = -1, Layer = SketchLayer.Cut, Fill = false });
                _solids[t - 1].Paint = 0; // přebarvení kreslí skica
                SetLayerSketch(t, sk);
            }
            // The solids and the layer panel are rebuilt once after all targets, not once per
            // body.
            RebuildSolids(); RefreshLayerPanel();
            return targets.Count;
        }

        /// <summary>
        /// Sets the given mode on every recolorable entity of that colour in all non-active layers;
        /// negative colours are ignored.
        /// </summary>
        public void ApplyColorModeAll(int color, ColorMode mode)
        {
            if (_editor == null || color < 0) return;
            bool any = false;
            for (int i = 1; i <= _solids.Count; i++)
            {
                if (i == _active) continue; // aktivní vrstva je v _editor
                var sk = _solids[i - 1].Sketch;
                var next = sk;
                foreach (var e in sk.Entities.Where(x => Recolorable(x) && x.ColorLayer == color).ToList())
                    next = next.Replace(WithColorMode(e, mode));
                // next keeps the same reference when no entity matched. Only layers that actually
                // went through a replace are stored and trigger the rebuild.
                if (!ReferenceEquals(next, sk)) { _solids[i - 1].Sketch = next; any = true; }
            }
            if (any) { RebuildSolids(); RefreshLayerPanel(); }
        }

        /// <summary>
        /// Fill and Line move the entity to the marking layer, with or without fill; any other mode
        /// puts it back on the cut layer unfilled.
        /// </summary>
        private static SketchEntity WithColorMode(SketchEntity e, ColorMode mode) => mode switch
        {
            ColorMode.Fill => e with { Layer = SketchLayer.Marking, Fill = true },
            ColorMode.Line => e with { Layer = SketchLayer.Marking, Fill = false },
            _ => e with { Layer = SketchLayer.Cut, Fill = false },
        };

        /// <summary>Čáry, oblouky a kružnice mimo kalibrační vrstvu; perforace se nepřebarvují.</summary>
        private static bool Recolorable(SketchEntity e)
            => e is SketchLine or SketchArc or SketchCircle && e.Layer != SketchLayer.Construction && !e.IsPerforation;

        /// <summary>Aktivní vrstva se mění přes _editor, ostatní vrstvy dostanou novou skicu přímo.</summary>
        private void SetLayerSketch(int index, Sketch next)
        {
            // The editor applies the sketch, and the stored copies are then read back from
            // _editor.Sketch. This keeps _lastSketch, the solid and the editor on the same
            // instance.
            if (index == _active && _editor != null)
            {
                _editor.Apply(next);
                _lastSketch = _editor.Sketch;
                _solids[index - 1].Sketch = _editor.Sketch;
                return;
            }
            _solids[index - 1].Sketch = next;
        }

        /// <summary>
        /// An explicit body selection wins: indices outside 1.._solids.Count are dropped and the
        /// rest sorted ascending. Otherwise the active layer is the only target when the body
        /// itself is selected; else the list is empty.
        /// </summary>
        private List<int> ColorTargets()
        {
            if (_bodySel.Count > 0) return _bodySel.Where(i => i >= 1 && i <= _solids.Count).OrderBy(i => i).ToList();
            return _bodySelected && _active > 0 && _active <= _solids.Count
                ? new List<int> { _active } : new List<int>();
        }

        public bool HasBodySelection => ColorTargets().Count > 0;
        public bool SelectedBodiesLocked
        {
            // True only when there is at least one target and every target is locked.
            get { var t = ColorTargets(); return t != null && t.Count > 0 && t.All(i => _solids[i - 1].Locked); }
        }

        /// <summary>Zamkne cílová tělesa, nebo je odemkne, jsou-li všechna zamčená; vrací nový stav.</summary>
        public bool ToggleSelectedBodyLock()
        {
            var targets = ColorTargets();
            // If all targets are locked they are unlocked; otherwise all are locked, so a mixed
            // selection becomes fully locked. With no targets All is true, nothing changes and
            // false is returned.
            bool v = !targets.All(i => _solids[i - 1].Locked);
            foreach (var t in targets) _solids[t - 1].Locked = v;
            ScheduleCommit(); RefreshLayerPanel(); RedrawSketch(); UpdateLabels();
            return v;
        }

        public void RefreshAfterLock()
        {
            // Redrawing is skipped while the control is hidden.
            if (IsVisible) { RedrawSketch(); UpdateLabels(); }
        }

        /// <summary>
        /// Selects bodies whose projected screen bounds fall in the rectangle a–b; add keeps the
        /// previous selection.
        /// </summary>
        private void SelectBodiesInWindow(Point a, Point b, bool add)
        {
            if (!add) _bodySel.Clear();
            var wr = new Rect(a, b);
            // Rect(a, b) normalises the corners. A right-to-left drag is a crossing window that
            // takes any body touching it; a left-to-right drag takes only bodies fully inside.
            bool crossing = b.X < a.X;

            for (int i = 1; i <= _solids.Count; i++)
            {
                var s = _solids[i - 1];
                if (!s.Hidden && IsPlaneBody(s))
                {
                    var projected = PlaneBodyCorners(i).Select(c => Project(c)).ToList();
                    // A corner that cannot be projected yields null. The body is then skipped
                    // rather than judged on a partial box.
                    if (projected.Count == 0 || projected.Any(p => p == null)) continue;
                    var box = new Rect(
                        new Point(projected.Min(p => p.Value.X), projected.Min(p => p.Value.Y)),
                        new Point(projected.Max(p => p.Value.X), projected.Max(p => p.Value.Y)));

                    if (crossing ? wr.IntersectsWith(box) : wr.Contains(box))
                        _bodySel.Add(i);
                }
                else if (!s.Hidden && s.Wall == null && s.HasProfile)
                {
                    // Cut bodies with a positive Base are never picked by a window.
                    if (s.Cut && s.Base > 0) continue;
                    var loop = s.AllRings.SelectMany(r => r).ToList();
                    if (loop.Count == 0) continue;

                    double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                    bool ok = true;
                    // Every outline point is projected at both the bottom and the top height, so
                    // the box covers the whole extruded body as seen on screen.
                    foreach (double z in new[] { s.Z0, s.Z0 + s.Height })
                        foreach (var p in loop)
                        {
                            var q = Project(new Vector3((float)p.X, (float)p.Y, (float)z));
                            if (q == null) { ok = false; continue; }
                            minX = Math.Min(minX, q.Value.X);
                            minY = Math.Min(minY, q.Value.Y);
                            maxX = Math.Max(maxX, q.Value.X);
                            maxY = Math.Max(maxY, q.Value.Y);
                        }
                    // Any failed projection drops the body; minX > maxX would mean no point was
                    // added.
                    if (!ok || minX > maxX) continue;

                    var box = new Rect(new Point(minX, minY), new Point(maxX, maxY));
                    if (crossing ? wr.IntersectsWith(box) : wr.Contains(box))
                        _bodySel.Add(i);
                }
            }

            _bodySelected = _bodySel.Count > 0;
            // A single picked body becomes the active layer, so the editor works on it.
            if (_bodySel.Count == 1 && _bodySel.First() != _active)
                ActivateLayer(_bodySel.First());
            _status.Text = _bodySel.Count > 0
                ? L.T("Vybráno těles: {0} – klik na barvu ve spodní liště je přebarví (Výplň = plné, Čára = kostra), Delete je smaže.", _bodySel.Count) : "";
            _status.Foreground = Brushes.DimGray;
            RedrawSketch(); UpdatePrompt();
        }

        /// <summary>Statická vrstva náhledu: obrysy vybraných těles, skici ostatních plochých těles,
        /// aktivní skica a šrafa vybrané plochy aktivního tělesa.</summary>
        private void RebuildStaticSketch()
        {
            // All three sinks are cleared and refilled in full on each call.
            _sinkNormal.Clear(); _sinkPicked.Clear(); _sinkOther.Clear();

            // Obrysy vybraných těles dole i nahoře.
            foreach (int si in _bodySel)
            {
                if (si < 1 || si > _solids.Count) continue;
                var t = _solids[si - 1];
                if (t == null || !t.HasProfile) continue;
                foreach (var r in t.AllRings.Where(r => r.Count >= 3))
                {
                    // Each ring is closed by repeating its first point and is drawn at the bottom
                    // (Z0) and at the top (Z0 + Height).
                    _sinkPicked.Add(r.Append(r[0]).ToList(), t.Z0);
                    _sinkPicked.Add(r.Append(r[0]).ToList(), t.Z0 + t.Height);
                }
            }

            if (_editor != null && IsVisible)
            {
                // Skici ostatních plochých těles.
                for (int i = 1; i <= _solids.Count; i++)
                {
                    if (i == _active) continue;
                    var s = _solids[i - 1];
                    // Only visible flat bodies are drawn here, meaning no wall and a Height not
                    // above zero. Sketches with more than 6000 entities are skipped.
                    if (s.Hidden || s.Wall != null || s.Height > 0) continue;
                    if (s.Sketch.Entities.Count > 6000) continue;
                    foreach (var e in s.Sketch.Entities)
                    {
                        if ((e is SketchLine or SketchArc or SketchCircle or SketchText) && e.Layer != SketchLayer.Construction)
                            AddEntity(_sinkOther, e, s.Z0, false);
                    }
                }

                // Aktivní skica; vybrané entity se při tahu nekreslí (kreslí je náhled tahu).
                var entities = _editor.Sketch.Entities;
                // The whole active sketch is shown while drawing, when _showSketch is set, or when
                // the active body is flat. Otherwise only the selected entities are drawn.
                bool showAll = Drawing || _showSketch || _active > 0 && _solids[_active - 1].Height <= 0;
                if (entities.Count <= 6000)
                {
                    bool dragging = _editor.DragOffset.HasValue || _editor.DragPreview != null;
                    foreach (var e in entities)
                    {
                        bool picked = _editor.Selection.Contains(e.Id);
                        if (!showAll && !picked) continue;
                        if (picked && dragging) continue;
                        AddEntity(picked ? _sinkPicked : _sinkNormal, e, _planeZ, false);
                    }
                }
            }

            // Šrafa vybrané plochy aktivního tělesa (vrchní plocha, nebo dno).
            if (IsVisible && _bodySelected && _active > 0 && _active <= _solids.Count)
            {
                var active = _solids[_active - 1];
                if (active != null && active.HasProfile && active.Wall == null && !active.Cut && active.TopRing.Count >= 3)
                {
                    double w = active.TopRing.Max(p => p.X) - active.TopRing.Min(p => p.X);
                    double h = active.TopRing.Max(p => p.Y) - active.TopRing.Min(p => p.Y);
                    // Hatch spacing is a 24th of the larger bounding size but at least 1.5. A
                    // 240×100 top gives 10, and a 20×10 top gives 1.5.
                    double top = TopOf(_active);
                    // When the bottom face of the active layer is selected, the hatch follows the
                    // base outline at Z0, still leaving out TopHoles. Otherwise it lies on the top
                    // face at TopOf(_active).
                    if (_bottomSelected && _bottomLayer == _active && active.BaseRing.Count >= 3)
                    {
                        double bw = active.BaseRing.Max(p => p.X) - active.BaseRing.Min(p => p.X);
                        double bh = active.BaseRing.Max(p => p.Y) - active.BaseRing.Min(p => p.Y);
                        foreach (var (p, q) in HatchSegments(active.BaseRing, Math.Max(1.5, Math.Max(bw, bh) / 24), active.TopHoles))
                            _sinkPicked.Add(new[] { p, q }, active.Z0);
                    }
                    else
                    {
                        foreach (var (p, q) in HatchSegments(active.TopRing, Math.Max(1.5, Math.Max(w, h) / 24), active.TopHoles))
                            _sinkPicked.Add(new[] { p, q }, top);
                    }
                }
            }

            // Grips are rebuilt after the sinks are filled, and the overlay is then invalidated so
            // it renders again.
            BuildGrips();
            _staticOverlay.InvalidateVisual();
        }
    }
}
