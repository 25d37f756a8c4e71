using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using PelmeTix.Domain;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using Dxf = PelmeTix.Dxf;
using PelmeTix.Nesting;

namespace PelmeTix.App;

public sealed partial class Part3DView : UserControl
{
    private bool BeginExtrudeFromRegion(double startHeight)
    {
        if (_editor == null || _pending is not { } pend)
        {
            return false;
        }
        // side walls live in the middle of their edge and never start a new solid
        if (_active > 0 && _active <= _solids.Count && _solids[_active - 1].Wall != null)
        {
            _wallAxisCenter = pend.Anchor;
            _pending = null;
            return true;
        }

        if (_active == 0)
        {
            // the picked region of the plate sketch becomes a body of its own
            var ents = _editor.Sketch.Entities.Where(x => pend.Entities.Contains(x.Id)).ToList();
            if (ents.Count == 0)
            {
                return false;
            }
            // nested circles/arcs/loops (the hole inside a dropped ring): add them too so they stay
            // when the ring is dropped and become the body's holes
            var nested = InnerEntities(ents);
            if (nested.Count > 0)
            {
                foreach (var ne in nested)
                {
                    // The nested ids join the pending set so the deletion below also takes them
                    // out of the plate sketch, and they are not left behind as loose geometry.
                    pend.Entities.Add(ne.Id);
                }
                ents.AddRange(nested);
            }
            // a region inside the part that isn't its whole outline sits on the plate's top; the
            // outline itself, or a region off the part, stands on the ground
            var isWholeOutline = _hasPart && _plateRing is { Count: >= 3 } && InRing(_plateRing, pend.Anchor.X, pend.Anchor.Y)
                && Math.Abs(RegionArea(ents) - Math.Abs(_geometry.Outer.SignedArea)) < 1;
            // The plate test alone decides the plate-top start height; isWholeOutline then sends
            // the whole outline back down to the ground.
            bool onPlate = _plateRing is { Count: >= 3 } && InRing(_plateRing, pend.Anchor.X, pend.Anchor.Y);
            var body = new SolidLayer
            {
                Name = L.T("Těleso {0}", _solids.Count + 1),
                Sketch = Sketch.Empty.AddRange(ents),
                Base = 0,
                Z0 = onPlate && !isWholeOutline ? PlateTop() : -PlateTop(),
                Ground = !onPlate || isWholeOutline,
                Height = Math.Max(Thickness, startHeight)
            };
            // the ring leaves the plate sketch and belongs to its own body
            _editor.Selection.Clear();
            foreach (var id in pend.Entities)
            {
                _editor.Selection.Add(id);
            }
            _editor.DeleteSelection();
            _plateSketch = _editor.Sketch;
            _solids.Add(body);
            _pending = null;
            RebuildFromSketch();
            Restack();
            // ActivateLayer only rebuilds the panel when the index changes. The reset makes that
            // happen even if the new body's index equals the old value.
            _active = -1;   // force the switch below to re-create the extra layer's in-place panel
            ActivateLayer(_solids.IndexOf(body) + 1);
            return true;
        }

        // on a body, the picked profile becomes a new body: stacked on top when it lies inside the
        // body's top face, otherwise beside it on the same base
        int i = _active;
        var under = _solids[i - 1];
        var shape0 = _editor.Sketch.Entities.Where(x => pend.Entities.Contains(x.Id)).ToList();
        if (shape0.Count == 0)
        {
            return false;
        }
        // A stacked body needs a real solid beneath it, meaning not a wall, not a cut and with
        // positive height, whose top ring has at least three points and contains the anchor.
        // Otherwise the new body copies the under layer's base, Z0 and Below and sits beside it.
        bool underIsBody = under is { Wall: null, Cut: false, Height: > 0 } && under.TopRing.Count >= 3
            && InRing(under.TopRing, pend.Anchor.X, pend.Anchor.Y);
        var newBody = new SolidLayer
        {
            Name = L.T("Těleso {0}", _solids.Count + 1),
            Sketch = Sketch.Empty.AddRange(shape0),
            Base = underIsBody ? i : under.Base,
            Z0 = underIsBody ? TopOf(i) : under.Z0,
            Below = !underIsBody && under.Below,
            Height = Math.Max(0.5, startHeight)
        };
        _editor.Selection.Clear();
        foreach (var id in pend.Entities)
        {
            _editor.Selection.Add(id);
        }
        _editor.DeleteSelection();
        under.Sketch = _editor.Sketch;
        // the body is left with no lines, arcs or circles of its own
        bool underEmptied = !under.Sketch.Entities.Any(x => x is PelmeTix.Dxf.Sketching.SketchLine || x is PelmeTix.Dxf.Sketching.SketchArc || x is PelmeTix.Dxf.Sketching.SketchCircle);
        _solids.Add(newBody);
        _pending = null;
        // an emptied body without height is dropped; layers based on it move to its own base
        if (underEmptied && under.Height <= 0)
        {
            // idx is the 1-based layer number of the body being dropped. Bases above it shift down
            // by one, and bases equal to it are reassigned to its own base, so no layer points at
            // a missing index.
            int idx = _solids.IndexOf(under) + 1;
            _solids.Remove(under);
            foreach (var s in _solids)
            {
                if (s.Base > idx)
                {
                    s.Base--;
                }
                else if (s.Base == idx)
                {
                    s.Base = under.Base;
                }
            }
        }
        Restack();
        _active = -1;   // force the switch below to re-create the extra layer's in-place panel
        ActivateLayer(_solids.IndexOf(newBody) + 1);
        return true;
    }

    /// <summary>Geometry of the other visible layers to snap to — none on a side wall.</summary>
    private Sketch OtherLayersForSnap()
    {
        // Snapping on a side wall is off because wall sketches use wall-local coordinates, with X
        // along the wall and Y as height. Plan geometry would not line up.
        if (_editor == null || ActiveWall != null)
        {
            return null;
        }
        var list = new List<SketchEntity>();

        void add(Sketch s)
        {
            foreach (var e in s.Entities)
            {
                if (e is (Dxf.Sketching.SketchLine or Dxf.Sketching.SketchArc or Dxf.Sketching.SketchCircle))
                {
                    list.Add(e);
                }
            }
        }

        // Layer 0 is the plate. The plate's sketch is added only when another layer is active,
        // since the active sketch already holds its own geometry.
        if (_active != 0)
        {
            add(_plateSketch);
        }

        for (int i = 1; i <= _solids.Count; i++)
        {
            var l = _solids[i - 1];
            if (i != _active && !l.Hidden && l.Wall == null)
            {
                add(l.Sketch);
            }
        }

        // Null rather than an empty sketch means there is nothing to snap to.
        return list.Count == 0 ? null : Sketch.Empty.AddRange(list);
    }

    private bool Drawing => _editor != null && _editor.Tool != SketchTool.Select;
    private bool Flanging => _flangeMode && _active == 0 && _editor != null && _editor.Tool == SketchTool.Select;
    private Sketch PlateSketch
    {
        get
        {
            var sketch = _active == 0 ? ActiveSketch : _plateSketch ?? Sketch.Empty;
            // cutouts carved straight into the plate count as part of its outline
            for (int i = 1; i <= _solids.Count; i++)
            {
                var l = _solids[i - 1];
                if (l.Cut && l.Base == 0 && !l.Hidden && l.Wall == null)
                {
                    // The active cut layer is read from the live editor, so edits that are not yet
                    // stored still shape the plate outline.
                    var layerSketch = i == _active && _editor != null ? _editor.Sketch : l.Sketch;
                    sketch = sketch.AddRange(layerSketch.Entities.Where(e => e is Dxf.Sketching.SketchLine || e is Dxf.Sketching.SketchCircle || e is Dxf.Sketching.SketchArc));
                }
            }
            return sketch;
        }
    }
    /// <summary>How far the flange's outer face sits out from the dragged edge: the sheet
    /// thickness for a hem, half of it for a sharp bend, otherwise R + t less half the
    /// neutral-line arc π/2·(R + K·t).</summary>
    private double FlangeOffset()
    {
        double t = Thickness, r = Radius;
        if (_hemMode)
        {
            return t;
        }
        // Example: with t = 2, R = 1 and K = 0.5, the result is 1 + 2 − π/2·(1 + 1)/2 ≈ 1.43.
        return r <= 0 ? t / 2 : r + t - Math.PI / 2 * (r + KFactor * t) / 2;
    }
    private Dxf.Sketching.SketchLine EdgeAt(Point2D pt, double radius)
    {
        Dxf.Sketching.SketchLine best = null;
        double br = radius;
        foreach (var l in _editor.Sketch.Entities.OfType<Dxf.Sketching.SketchLine>())
        {
            if (l.IsPerforation || l.Layer == SketchLayer.Construction)
            {
                continue;
            }

            var d = l.B - l.A;
            double len2 = d.X * d.X + d.Y * d.Y;
            // Degenerate lines (length² < 1e-9) are skipped, which keeps the projection below from
            // dividing by zero.
            if (len2 < 1e-9)
            {
                continue;
            }

            // The projection is clamped to the segment, so the distance measured is to the nearest
            // point on the segment and not on its infinite line.
            double t = Math.Clamp(((pt.X - l.A.X) * d.X + (pt.Y - l.A.Y) * d.Y) / len2, 0, 1);
            double dist = (pt - (l.A + new Point2D(d.X * t, d.Y * t))).Length;
            // br starts at the pick radius, so null comes back unless some edge lies strictly
            // closer than that radius.
            if (dist < br)
            {
                br = dist;
                best = l;
            }
        }
        return best;
    }
    private void FlangeHover(MouseEventArgs e)
    {
        var pt = e.GetPosition(_view);
        // The 10-pixel pick tolerance is turned into millimetres at the cursor, so picking feels
        // the same at any zoom.
        _hoverEdge = BentPlate ? BentEdgeAt(pt) : ScreenToPlane(pt) is { } p ? EdgeAt(p, PixelsToMm(pt, 10)) : null;
        RedrawLive();
    }
    private Dxf.Sketching.SketchLine BentEdgeAt(Point at)
    {
        var id = LineNearScreen(at, 10, l => !l.IsPerforation && l.Layer != SketchLayer.Construction);
        return id is Guid g ? _editor.Sketch.Find(g) as Dxf.Sketching.SketchLine : null;
    }
    private void FlangeDown(MouseButtonEventArgs e)
    {
        var at = e.GetPosition(_view);
        if (BentPlate)
        {
            var edge = BentEdgeAt(at);
            if (edge is null)
            {
                return;
            }

            // drag on the plate's surface, so the flange rises with the cursor and doesn't
            // visually pass under the tilted plate
            var d = edge.B - edge.A; double len2 = d.X * d.X + d.Y * d.Y;
            var pt = ScreenToPlane(at) ?? new Point2D((edge.A.X + edge.B.X) / 2, (edge.A.Y + edge.B.Y) / 2);
            // The start is kept between 5% and 95% of the edge, which keeps it off the corners
            // where adjacent facets meet.
            double tt = len2 < 1e-12 ? 0.5 : Math.Clamp(((pt.X - edge.A.X) * d.X + (pt.Y - edge.A.Y) * d.Y) / len2, 0.05, 0.95);
            _flangeStart = new Point2D(edge.A.X + d.X * tt, edge.A.Y + d.Y * tt);
            _flangeDownAt = at;
            _flangeEdge = edge;
            _flangeTo = _flangeStart;
            _viewHost.CaptureMouse();
            RedrawSketch();
            return;
        }
        if (ScreenToPlane(at) is not { } p || EdgeAt(p, PixelsToMm(at, 10)) is not { } edge2)
        {
            return;
        }

        _flangeEdge = edge2;
        _flangeTo = p;
        _viewHost.CaptureMouse();
        RedrawSketch();
    }
    /// <summary>The stretch of the edge between the bend lines that cross it around the
    /// given point; (0, NaN) means the whole edge.</summary>
    private (double From, double To) FacetRange(Dxf.Sketching.SketchLine edge, Point2D at)
    {
        var d = edge.B - edge.A;
        double len = d.Length;
        if (len < 1e-9)
        {
            return (0, double.NaN);
        }
        var u = new Point2D(d.X / len, d.Y / len);
        var coords = new List<double> { 0, len };
        foreach (var l in _lines)
        {
            foreach (var e in new[] { l.From + _origin, l.To + _origin })
            {
                double s = (e.X - edge.A.X) * u.X + (e.Y - edge.A.Y) * u.Y;
                // A bend-line end counts only if it lies within 0.5 mm of the edge line and more
                // than 0.5 mm from both ends. Ends sitting at a corner do not split the edge.
                if (Math.Abs((e.X - edge.A.X) * -u.Y + (e.Y - edge.A.Y) * u.X) < 0.5 && s > 0.5 && s < len - 0.5)
                {
                    coords.Add(s);
                }
            }
        }
        coords.Sort();
        double p = (at.X - edge.A.X) * u.X + (at.Y - edge.A.Y) * u.Y;
        for (int i = 0; i + 1 < coords.Count; i++)
        {
            if (p >= coords[i] - 1e-6 && p <= coords[i + 1] + 1e-6)
            {
                // A stretch that covers the whole edge is reported as (0, NaN), the same marker
                // used for "no split".
                return coords[i] > 1e-6 || coords[i + 1] < len - 1e-6 ? (coords[i], coords[i + 1]) : (0, double.NaN);
            }
        }
        return (0, double.NaN);
    }
    private Point2D? BentFlangeTo(Point at)
    {
        if (_flangeEdge is not { } edge || _mapPoint == null)
        {
            return null;
        }

        var d = edge.B - edge.A; double len = d.Length;
        if (len < 1e-9)
        {
            return null;
        }
        // a flange grows away from the plate's interior: flip whichever normal still points inside
        var n = new Point2D(-d.Y / len, d.X / len);
        // The point is probed 0.5 mm along the normal. If that point is inside the plate ring, the
        // normal is reversed so the flange grows outward.
        var probe = _flangeStart + n * 0.5;
        if (_plateRing is { Count: >= 3 } ring && InRing(ring, probe.X, probe.Y))
        {
            n = new Point2D(-n.X, -n.Y);
        }

        if (BentPlanePoint(_flangeStart, _flangeDownAt, at, n) is not { } t)
        {
            return null;
        }

        // Only the distance along the normal is kept, so the flange end stays square to the edge
        // whatever the cursor's sideways drift.
        double h = Math.Abs((t.X - _flangeStart.X) * n.X + (t.Y - _flangeStart.Y) * n.Y);
        return _flangeStart + n * h;
    }
    private void FlangeMove(MouseEventArgs e)
    {
        var at = e.GetPosition(_view);
        if (BentPlate && BentFlangeTo(at) is { } t)
        {
            _flangeTo = t;
        }
        else if (!BentPlate && ScreenToPlane(at) is { } p)
        {
            _flangeTo = p;
        }

        RedrawLive();
    }
    private double FlangeHeight(Dxf.Sketching.SketchLine edge)
    {
        var d = edge.B - edge.A;
        double len = d.Length;
        if (len < 1e-9)
        {
            return 0;
        }

        var mid = new Point2D((edge.A.X + edge.B.X) / 2, (edge.A.Y + edge.B.Y) / 2);
        double h = Math.Abs((_flangeTo.X - mid.X) * -d.Y / len + (_flangeTo.Y - mid.Y) * d.X / len);
        // Example: a raw height of 12.3 becomes 12.5, and 12.2 becomes 12.0.
        return Math.Round(h * 2) / 2;   // snap to 0.5 mm so the sketched profile stays clean
    }
    private void FlangeUp(MouseButtonEventArgs e)
    {
        var edge = _flangeEdge;
        _flangeEdge = null;
        if (edge == null || _editor == null)
        {
            return;
        }

        if (BentPlate)
        {
            // BentFlangeTo reads _flangeEdge, so the field is briefly restored for this final
            // sample and then cleared again.
            _flangeEdge = edge;
            if (BentFlangeTo(e.GetPosition(_view)) is { } p)
            {
                _flangeTo = p;
            }
            _flangeEdge = null;
        }
        else if (ScreenToPlane(e.GetPosition(_view)) is { } lp)
        {
            _flangeTo = lp;
        }
        // The dragged distance is measured to the outer face. Subtracting the bend offset gives
        // the flange length that AddFlange works with.
        double h = FlangeHeight(edge) - FlangeOffset();
        // a flange under 1 mm isn't added
        if (h >= 1)
        {
            // a hem queues a 180° bend at the middle of its edge
            if (_hemMode)
            {
                var edgeMid = new Point2D((edge.A.X + edge.B.X) / 2, (edge.A.Y + edge.B.Y) / 2);
                _pendingBends.Add((edgeMid, "180", 0.2.ToString("0.##", CultureInfo.CurrentCulture)));
            }

            double inset = ParseNumber(_flangeInset.Text);
            // on a bent plate the flange spans the facet it was started on; on a flat sheet it runs
            // the full length of its edge
            double from, to;
            if (BentPlate)
            {
                (from, to) = FacetRange(edge, _flangeStart);
            }
            else
            {
                from = 0; to = double.NaN;
            }

            string err = _editor.AddFlange(edge.Id, h, _flangeTo, Thickness / 2 + 0.5, inset, Math.Max(Thickness, 0.5),
                Radius + Thickness + 0.5, from, to);
            if (err != null)
            {
                _status.Text = err;
                _status.Foreground = new SolidColorBrush(Color.FromRgb(192, 43, 43));
            }
            else
            {
                _sketchChanged?.Invoke();
                _lastSketch = _editor.Sketch;
                RebuildFromSketch();
            }
        }

        _hoverEdge = null;
        RedrawSketch();
    }
    private void OnEditorChanged()
    {
        // an edit to a locked layer is refused: the layer's own sketch is loaded back
        if (!_restoring && _editor != null && _active > 0 && _active <= _solids.Count)
        {
            var cur = _solids[_active - 1];
            // The sketch contents are compared instead of the instances, so reloading an unchanged
            // locked sketch does not trigger the refusal again.
            if (cur != null && cur.Locked && !SameSketchContent(_editor.Sketch, cur.Sketch))
            {
                BlockLocked(_active);
                // The return skips the undo snapshot and rebuild, so the refused edit leaves no
                // trace.
                _editor.Load(cur.Sketch);
                return;
            }
        }
        // schedule an undo snapshot whenever the sketch instance changes
        if (!ReferenceEquals(_editor?.Sketch, _lastSketchForUndo))
        {
            _lastSketchForUndo = _editor?.Sketch;
            ScheduleCommit();
        }

        UpdatePrompt();
        // entering a tool turns the camera to the face that's about to be drawn —
        // straight above the active solid's top, or across the wall profile — once per layer
        bool drawing = Drawing;
        // The auto-turn only fires when a tool starts, only once per layer, and only if the view
        // is not already within 15° of looking straight down.
        if (drawing && !_prevDrawing && _autoTopFor != _active && Math.Abs(_elevation) < 75)
        {
            _autoTopFor = _active;
            if (ActiveWall is { } aw)
            {
                FaceCameraToWall(aw, WallMidZ());
            }
            else
            {
                _azimuth = 0; _elevation = 90;
                UpdateCamera();
            }
        }

        _prevDrawing = drawing;
        if (_gesture != Gesture.None)
        {
            RedrawLive();
        }
        else
        {
            RedrawSketch();
        }
        // while drawing or dragging, the 3D rebuild is deferred to the timer
        if (_editor != null && !ReferenceEquals(_editor.Sketch, _lastSketch))
        {
            _rebuildTimer.Stop();
            // The 3D model is rebuilt at once only when idle and visible. Any other change
            // restarts the timer, so rebuilds during a gesture are merged.
            if (_gesture == Gesture.None && !_heightDrag && !Drawing && IsVisible)
            {
                _lastSketch = _editor.Sketch;
                // A change made during layer activation is only the loaded sketch, so it must not
                // count as emptying the solid.
                if (!_activating && _active > 0 && _solids[_active - 1].Height > 0 && _solids[_active - 1].Wall == null)
                {
                    // an edit that left the solid with no profile at all removes the solid
                    if (!_editor.Sketch.Entities.Any(x => x is Dxf.Sketching.SketchLine or Dxf.Sketching.SketchArc or Dxf.Sketching.SketchCircle))
                    {
                        RemoveLayer(_active);
                        RebuildFromSketch();
                        RefreshLayerPanel();
                        return;
                    }
                }
                // the plate, or a cutout carved straight into it, rebuilds from the sketch;
                // any other layer only rebuilds the solids
                if (_active == 0 || _solids[_active - 1] is { Cut: true, Base: 0 })
                {
                    RebuildFromSketch();
                }
                else
                {
                    RebuildSolids();
                }

                UpdateLabels();
            }
            else
            {
                _rebuildTimer.Start();
            }
        }
    }
    private WallRef ActiveWall => _active > 0 && _active <= _solids.Count ? _solids[_active - 1].Wall : null;
    /// <summary>Whether the plate is shown bent: the plate is the active layer and the bend
    /// mapping and bend settings are in place.</summary>
    private bool BentPlate => _active == 0 && _rayToFlat != null && _mapPoint != null && _settings.Count > 0;
    /// <summary>
    /// Sketch point to world: through the bend mapping on a bent plate, across the wall
    /// on a side wall, otherwise at height z.
    /// </summary>
    private Vector3 LiftPoint(Point2D p, double z)
    {
        // If the bend mapping gives no point, the code falls through to the flat or wall mapping.
        // The mapping works relative to _origin, which is removed before the call and added back
        // after it.
        if (BentPlate && _mapPoint(new(p.X - _origin.X, p.Y - _origin.Y)) is { } w)
        {
            return w + new Vector3((float)_origin.X, (float)_origin.Y, 0f);
        }

        if (ActiveWall is not { } wall)
        {
            return new Vector3((float)p.X, (float)p.Y, (float)z);
        }

        // On a wall, sketch X runs along the wall direction from point A, and sketch Y is height
        // above the wall's base; the z argument is ignored.
        return new Vector3((float)(wall.A.X + wall.Dir.X * p.X), (float)(wall.A.Y + wall.Dir.Y * p.X),
            (float)(p.Y + wall.ZBase));
    }
}
