/*
 * Draws the part view's transient overlay: the shape being drawn, dragged entities, the selection
 * window, lines through the air, flange outlines and hovered faces or edges. It also builds the
 * grips for selected sketch entities and the selected body, and handles mouse drags that move
 * points, selections and bodies, scale or turn a body, or change its height. RedrawLive and
 * BuildGrips empty their overlay collections before refilling them. BuildGrips records hit
 * positions next to the marks it draws, so hit tests match what is on screen. GestureMove and
 * HeightDrag change the editor or a solid on each mouse move, then request new solids and show the
 * value in one pill. ShowLivePillText stores the pill position in _lastMoveAt, and the flange
 * label reuses it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;

namespace PelmeTix.App;

/// <summary>Živá vrstva náhledu (kreslený tvar, tažení, přichycení, úchopy) a tažení myší.</summary>
public sealed partial class Part3DView : UserControl
{
    /// <summary>Překreslí živý náhled: kreslený tvar, tažený výběr, okno výběru, body přichycení, úsečky vzduchem a zvýraznění pod kurzorem.</summary>
    private void RedrawLive()
    {
        // Every sink and the cursor dots are emptied first, so a null editor or a hidden view
        // leaves an empty overlay rather than stale shapes.
        _sinkLive.Clear();
        _sinkLivePicked.Clear();
        _sinkAxisX.Clear();
        _sinkAxisY.Clear();
        _liveOverlay.CursorDots.Clear();
        if (_editor is not null && IsVisible)
        {
            double z = _planeZ;
            if (Drawing)
            {
                foreach (var e in _editor.Preview) AddEntity(_sinkLive, e, z, true);
                var cursor = _editor.Cursor;
                // The cursor is lifted to the sketch plane height z and stored with its snap kind.
                _liveOverlay.CursorDots.Add((LiftPoint(cursor.Point, z), cursor.Kind));
                // Alignment guides run from the aligned point to the cursor.
                if (cursor.AlignX is { } ax) _sinkAxisY.Add([ax, cursor.Point], z);
                // The pairing is crossed: an X alignment is added to the Y-axis sink and a Y
                // alignment to the X-axis sink.
                if (cursor.AlignY is { } ay) _sinkAxisX.Add([ay, cursor.Point], z);
            }
            // A dragged selection or point shows where it would land.
            var current = _editor.Sketch.Entities.ToDictionary(e => e.Id);
            // A DragPreview takes precedence, and the editor's drag result preview is the
            // fallback.
            var dragged = _editor.DragPreview ?? _editor.DragResultPreview();
            if (dragged is not null)
                foreach (var e in dragged.Entities)
                    if (!current.TryGetValue(e.Id, out var was) || !ReferenceEquals(was, e))
                        AddEntity(_sinkLivePicked, e, z, true);
            // wa and wb are opposite corners; the five points trace the rectangle and close it by
            // repeating wa.
            if (_editor.SelectionWindow is var (wa, wb))
                _sinkLive.Add([wa, new Point2D(wb.X, wa.Y), wb, new Point2D(wa.X, wb.Y), wa], z);
            // A line drawn through the air on a bent plate.
            if (_airStart is { } start && _airPts.Count > 0)
            {
                // The start point is lifted at height 0, not at z. The recorded air points follow,
                // then the cursor point if there is one.
                var chain = new List<Vector3> { LiftPoint(start, 0) };
                chain.AddRange(_airPts);
                if (_airCursor is { } ac) chain.Add(ac);
                _sinkLivePicked.Lines.Add(chain.ToArray());
            }
            // The hinge preview is already in world coordinates, so it is added straight to Lines.
            if (_hingePreview is { } hinge) _sinkLivePicked.Lines.Add([hinge.edgeA, hinge.edgeB]);
            // The hovered edge is highlighted only while no flange drag is running.
            if (_hoverEdge is not null && _flangeEdge is null) _sinkLivePicked.Add([_hoverEdge.A, _hoverEdge.B], z);
            if (_flangeEdge is { } fe)
            {
                // The flange outline: the edge and its copy pushed out to the dragged point.
                var d = fe.B - fe.A;
                double len = d.Length;
                // A zero-length edge is skipped because its normal would divide by zero.
                if (len > 1e-9)
                {
                    // n is the unit left normal of A→B, for example A(0,0), B(10,0) gives
                    // d=(10,0), len 10, n=(0,1).
                    var n = new Point2D(-d.Y / len, d.X / len);
                    // h is the signed distance of _flangeTo from the edge line along n. With
                    // _flangeTo (3,5), h=5 and off=(0,5), so the outline is
                    // (0,0),(0,5),(10,5),(10,0). A point on the other side gives a negative h and
                    // pushes the copy the other way.
                    double h = (_flangeTo.X - fe.A.X) * n.X + (_flangeTo.Y - fe.A.Y) * n.Y;
                    var off = n * h;
                    _sinkLivePicked.Add([fe.A, fe.A + off, fe.B + off, fe.B], z);
                    // The label shows FlangeHeight(fe), not h, and sits at the last recorded move
                    // position.
                    ShowLivePillText(_lastMoveAt, FlangeHeight(fe).ToString("0.#", CultureInfo.CurrentCulture) + " mm");
                }
            }
            // The face under the cursor in the face and shell tools.
            if (_hoverFace == 0 && _plateRing is { Count: >= 3 })
                _sinkLivePicked.Add(_plateRing.Append(_plateRing[0]).ToList(), PlateTop());
            else if (_hoverFace > 0 && _hoverFace <= _solids.Count && _solids[_hoverFace - 1].TopRing is { Count: >= 3 } top)
                foreach (var ring in new[] { top }.Concat(_solids[_hoverFace - 1].TopExtra))
                    foreach (var p in new[] { ring.Append(ring[0]).ToArray() })
                        _sinkLivePicked.Lines.Add(p.Select(q => new Vector3((float)q.X, (float)q.Y, (float)TopOf(_hoverFace))).ToArray());
            if (_hoverEdgeWorld is { Length: >= 2 } edge) _sinkLivePicked.Lines.Add(edge);
            // The value typed for the running command, next to the cursor.
            if (Drawing && TypedPreview?.Invoke() is { Length: > 0 } typed && Project(LiftPoint(_editor.Cursor.Point, z)) is { } at)
                ShowLivePillText(at, typed);
        }
        // Invalidation runs even when nothing was added, so cleared content disappears from the
        // overlay.
        _liveOverlay.InvalidateVisual();
    }

    /// <summary>Úchopy aktivního náčrtu a vybraného tělesa: koncové body vybraných čar, šipky posunu, otočení a měřítko.</summary>
    private void BuildGrips()
    {
        // Marks and their hit lists are cleared together, so each drawn handle keeps a matching
        // hit entry.
        _staticOverlay.GripMarks.Clear();
        _staticOverlay.RotateMarks.Clear();
        _staticOverlay.ScaleMarks.Clear();
        _staticOverlay.ArrowMarks.Clear();
        _gripHits.Clear();
        _rotHits.Clear();
        _scaleHits.Clear();
        _arrowHits.Clear();
        if (_editor is null || !IsVisible || Drawing) return;
        double z = _planeZ;
        // The marker is flagged bent only for the plate (_active 0) when BentPlate holds.
        var grip = new GripMarker { bent = _active == 0 && BentPlate, owner = this };
        // The arrow length is 6 % of _size, but at least 4. For example, _size 200 gives 12 and
        // _size 50 gives 4.
        float arrow = (float)Math.Max(4, _size * 0.06);
        foreach (var e in _editor.Sketch.Entities)
        {
            if (!_editor.Selection.Contains(e.Id)) continue;
            // A selected line gets grips only when the marker accepts it as a selected outline.
            if (e is SketchLine line && grip.IsSelectedOutline(line))
            {
                grip.AddGrip(line.A, z);
                grip.AddGrip(line.B, z);
                // An arrow at the middle, across the line, moves the whole line.
                var d = line.B - line.A;
                // A zero-length line keeps its end grips but gets no arrow.
                if (d.Length < 1e-9) continue;
                var mid = (line.A + line.B) * 0.5;
                var n = new Point2D(-d.Y, d.X) * (1 / d.Length);
                var at = grip.Place(mid, z);
                // Placing both the midpoint and the midpoint plus the normal, then subtracting,
                // gives the across direction as placed in 3D.
                var dir = grip.Place(mid + n, z) - at;
                if (dir.LengthSquared() < 1e-12) continue;
                _staticOverlay.ArrowMarks.Add((at, Vector3.Normalize(dir) * arrow));
                // The arrow's hit point sits halfway along the arrow and is stored with the line
                // Id and the plane height.
                _arrowHits.Add((at + Vector3.Normalize(dir) * arrow * 0.5f, line.Id, z));
            }
            else if (e is SketchArc arc) { grip.AddGrip(arc.Start, z); grip.AddGrip(arc.End, z); grip.AddGrip(arc.Center, z); }
            else if (e is SketchCircle circle) grip.AddGrip(circle.Center, z);
        }
        // A picked region waiting to be pulled up shows an arrow to drag.
        if (_pending is { } pend)
        {
            var at = LiftPoint(pend.Anchor, z);
            // A pending region's arrow points straight up along Z, with the same length as the
            // line arrows.
            _staticOverlay.ArrowMarks.Add((at, new Vector3(0, 0, arrow)));
        }
        // Body handles need a selected body and a valid one-based _active index.
        if (!_bodySelected || _active <= 0 || _active > _solids.Count) return;
        var body = _solids[_active - 1];
        if (!body.HasProfile || body.Wall is not null || body.Locked || body.TopRing.Count < 3) return;
        float top = (float)TopOf(_active);
        // The four corners of the top ring's bounding box become scale handles at the body's top
        // height.
        double x0 = body.TopRing.Min(p => p.X), x1 = body.TopRing.Max(p => p.X);
        double y0 = body.TopRing.Min(p => p.Y), y1 = body.TopRing.Max(p => p.Y);
        foreach (var (x, y) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
        {
            var s = new Vector3((float)x, (float)y, top);
            _staticOverlay.ScaleMarks.Add(s);
            _scaleHits.Add(s);
        }
        // The turn handle stands out beyond the far corner.
        var r = new Vector3((float)(x1 + arrow * 0.6), (float)(y1 + arrow * 0.6), top);
        _staticOverlay.RotateMarks.Add(r);
        _rotHits.Add(r);
    }

    /// <summary>Krátký popisek u kurzoru (hodnota tažení, zadání z klávesnice).</summary>
    private void ShowLivePillText(Point at, string text)
    {
        _lastMoveAt = at;
        // Clearing first keeps a single pill on screen.
        _pillLayer.Children.Clear();
        var pill = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xE0, 0x6A)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            IsHitTestVisible = false,
            Child = new TextBlock { Text = text, Foreground = Brushes.Black, FontSize = 12 },
        };
        // The pill sits 18 px right of the cursor, but its left edge is capped at width − 200 and
        // kept at 0 or more. With width 800 and at.X 700, the left edge is min(718, 600) = 600.
        Canvas.SetLeft(pill, Math.Min(at.X + 18, Math.Max(0, _view.ActualWidth - 200)));
        // The pill sits 34 px above the cursor, clamped to the top edge.
        Canvas.SetTop(pill, Math.Max(0, at.Y - 34));
        _pillLayer.Children.Add(pill);
    }

    /// <summary>Zavře otevřenou pilulku s hodnotou.</summary>
    private void CloseEditPill() => _pillLayer.Children.Clear();

    /// <summary>Žlutý úchop výšky nad vybraným tělesem s jeho výškou.</summary>
    private void UpdateHeightLabel()
    {
        // This uses the same body conditions as the grips and draws nothing while drawing.
        if (_editor is null || !_bodySelected || _active <= 0 || _active > _solids.Count || Drawing) return;
        var l = _solids[_active - 1];
        // Walls, bodies without a profile, non-prisms and handles that do not project onto the
        // screen get no label.
        if (!l.HasProfile || l.Wall is not null || NotPrism(l) || Project(HandlePoint(l)) is not { } p) return;
        var dot = new Ellipse
        {
            Width = 12, Height = 12, IsHitTestVisible = false,
            Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0xD0, 0x20)),
            Stroke = Brushes.Black, StrokeThickness = 1,
        };
        // The 12 px dot is centred on the projected handle point.
        Canvas.SetLeft(dot, p.X - 6);
        Canvas.SetTop(dot, p.Y - 6);
        _labels.Children.Add(dot);
        var text = new TextBlock
        {
            Text = (l.Cut ? "−" : "") + l.Height.ToString("0.##", CultureInfo.CurrentCulture) + " mm",
            FontSize = 11, Foreground = Brushes.Black, IsHitTestVisible = false,
        };
        Canvas.SetLeft(text, p.X + 9);
        Canvas.SetTop(text, p.Y - 8);
        _labels.Children.Add(text);
    }

    /// <summary>Zmražený štětec barvy osy (sdílený).</summary>
    private static Brush AxisBrush(Color c)
    {
        // The cache is static, so access to it is locked. Freezing makes each cached brush
        // immutable and shareable.
        lock (AxisBrushes)
        {
            if (!AxisBrushes.TryGetValue(c, out var b))
            {
                b = new SolidColorBrush(c);
                b.Freeze();
                AxisBrushes[c] = b;
            }
            return b;
        }
    }

    /// <summary>Úhel (°, po směru hodinových ručiček) otočení šipky mířící nahoru do směru <paramref name="v"/>.</summary>
    private static double ScreenAngle(System.Windows.Vector v) => Math.Atan2(v.X, -v.Y) * 180 / Math.PI;

    /// <summary>Šipka mířící nahoru, patou v bodě (10, 19).</summary>
    private static StreamGeometry BuildArrowShape()
    {
        // The arrow's tip is at (10,0) and its head spans x 3–17 down to y 8. The shaft is 5 wide
        // and ends at y 19. The figure is filled and closed.
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(10, 0), true, true);
            ctx.LineTo(new Point(17, 8), true, false);
            ctx.LineTo(new Point(12.5, 8), true, false);
            ctx.LineTo(new Point(12.5, 19), true, false);
            ctx.LineTo(new Point(7.5, 19), true, false);
            ctx.LineTo(new Point(7.5, 8), true, false);
            ctx.LineTo(new Point(3, 8), true, false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>Konec tažení; uvolní zámek tažení.</summary>
    private void GestureUp(MouseButtonEventArgs e)
    {
        // The drag lock is released only after the core handler has run, so that handler still
        // sees it set.
        GestureUpCore(e);
        _dragLocked = false;
    }

    /// <summary>Tažení: bod, výběr (u tělesa se model staví průběžně), posun, otočení a měřítko tělesa.</summary>
    private void GestureMove(MouseEventArgs e)
    {
        if (_editor is null) return;
        var at = e.GetPosition(_view);
        // A few pixels of jitter do not start a drag.
        if (!_gMoved && (at - _gestureAt).Length < 3) return;
        string F(double v) => v.ToString("0.##", CultureInfo.CurrentCulture);
        switch (_gesture)
        {
            case Gesture.Point when ScreenToPlane(at, _gestureZ) is { } p:
                _gMoved = true;
                // The snap tolerance is 10 screen pixels converted to millimetres at the cursor.
                _editor.MoveCursor(p, PixelsToMm(at, 10));
                // The point drag follows the snapped cursor point, not the raw plane point p.
                _editor.UpdatePointDrag(_editor.Cursor.Point);
                _lastMoveAt = at;
                RedrawLive();
                break;
            case Gesture.Move when ScreenToPlane(at, _gestureZ) is { } q:
                _gMoved = true;
                // The offset is measured from the drag start. Axis lock 1 keeps only X, and 2
                // keeps only Y.
                var off = q - _gStart;
                if (_axisLock == 1) off = new Point2D(off.X, 0);
                else if (_axisLock == 2) off = new Point2D(0, off.Y);
                _editor.UpdateDrag(off);
                // The static sketch is rebuilt once per drag, when the hidden flag is first set.
                if (!_dragStaticHidden)
                {
                    _dragStaticHidden = true;
                    RebuildStaticSketch();
                }
                // A body follows its dragged sketch at once; the plate waits for the release.
                if (_active > 0 && !_extrudeFromRegion)
                {
                    _liveSketch = _editor.DragResultPreview();
                    RequestSolids();
                }
                ShowLivePillText(at, L.T("posun {0} mm", F(off.Length)));
                RedrawLive();
                break;
            case Gesture.BodyMove when _active > 0 && _active <= _solids.Count
                                     && ScreenToPlane(at, TopOf(_active)) is { } c:
                _gMoved = true;
                var body = _solids[_active - 1];
                if (_bmRotate)
                {
                    // The turn is the change in angle around the body centre since _bmAng0, in
                    // degrees, rounded to half a degree. For example, 12.3° becomes round(24.6)/2
                    // = 12.5°.
                    double turn = (Math.Atan2(c.Y - body.Center.Y, c.X - body.Center.X) - _bmAng0) * 180 / Math.PI;
                    body.RotateDeg = _bmRot0 + Math.Round(turn * 2) / 2;
                    ShowLivePillText(at, F(body.RotateDeg - _bmRot0) + "°");
                }
                else
                {
                    var d = c - _bmStart;
                    if (_axisLock == 1) d = new Point2D(d.X, 0);
                    else if (_axisLock == 2) d = new Point2D(0, d.Y);
                    // Offsets are added to the values saved at drag start, so repeated moves do
                    // not accumulate.
                    body.MoveX = _bmMoveX0 + d.X;
                    body.MoveY = _bmMoveY0 + d.Y;
                    ShowLivePillText(at, L.T("posun {0} mm", F(d.Length)));
                }
                RequestSolids();
                break;
            case Gesture.BodyScale when _active > 0 && _active <= _solids.Count
                                      && ScreenToPlane(at, TopOf(_active)) is { } s:
                _gMoved = true;
                var scaled = _solids[_active - 1];
                // The factor is the current distance from the centre over the starting distance.
                // For example, 30 over 20 turns 100 % into 150 %. The result never drops below 1
                // %.
                double factor = (s - _bsCenter).Length / _bsDist0;
                scaled.ScalePercent = Math.Max(1, _bsScale0 * factor);
                ShowLivePillText(at, F(scaled.ScalePercent / _bsScale0 * 100) + " %");
                RequestSolids();
                break;
        }
    }

    /// <summary>Tažení výšky tělesa nahoru a dolů (pod nulu = výřez); u vybrané oblasti nejdřív vznikne těleso.</summary>
    private void HeightDrag(MouseEventArgs e)
    {
        var at = e.GetPosition(_view);
        // A pending region is first turned into a body; if that fails, the drag ends.
        if (_pending is not null && _active >= 0 && !BeginExtrudeFromRegion(0.5)) { _heightDrag = false; return; }
        if (_active <= 0 || _active > _solids.Count) { _heightDrag = false; return; }
        var l = _solids[_active - 1];
        if (l.Locked) return;
        // The first call only records the starting state and returns; later calls apply changes
        // relative to it.
        if (_hdZ0 is null)
        {
            // Millimetres per pixel along the screen image of the vertical axis at the handle.
            _hdZ0 = l.Z0;
            _hdSigned0 = l.Cut ? -l.Height : l.Height;
            _hdY0 = at.Y;
            var h = HandlePoint(l);
            _hdSteep = true;
            // The fallback scale is PixelsToMm. If 1 mm up at the handle spans more than 0.2 px on
            // screen, its inverse is used instead, so 4 px per mm gives 0.25 mm/px.
            _hdMmPerPx = PixelsToMm(at, 1);
            if (Project(h) is { } a && Project(h + Vector3.UnitZ) is { } b && (a - b).Length > 0.2)
            {
                _hdSteep = false;
                _hdMmPerPx = 1 / (a - b).Length;
            }
            _lastMoveAt = at;
            return;
        }
        // Holding Shift gives 0.1 mm steps; otherwise the step is 0.5 mm.
        double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 0.1 : 0.5;
        // Dragging up increases the signed height. For example, starting at 10, moving 20 px up at
        // 0.25 mm/px gives 15.
        double signed = Math.Round((_hdSigned0 + (_hdY0 - at.Y) * _hdMmPerPx) / step) * step;
        // Below zero a body turns into a cut; a layer on a wall keeps its kind.
        if (l.Wall is null) l.Cut = signed < 0;
        // The height is kept at 0.1 mm or more.
        l.Height = Math.Max(0.1, Math.Abs(signed));
        // Restack runs before the solids are requested, so the rebuild uses the new layer order.
        Restack();
        RequestSolids();
        ShowLivePillText(at, (l.Cut ? "−" : "") + l.Height.ToString("0.##", CultureInfo.CurrentCulture) + " mm");
    }

    /// <summary>Hodnota napsaná do pilulky kóty: rozměr se změní a tvar přizpůsobí.</summary>
    private void ApplyDimensionPill(Guid id, string text)
    {
        // Blank input is ignored.
        if (_editor is null || text.Trim().Length == 0) return;
        // A non-null result is an error message. It is shown in red in the status bar, and nothing
        // is rebuilt.
        if (_editor.SetDimensionText(id, text) is { } error)
        {
            _status.Text = error;
            _status.Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0x2B, 0x2B));
            return;
        }
        _sketchChanged?.Invoke();
        // When _active is 0 the index is never evaluated. The plate, or a cut based at 0, is
        // rebuilt from the sketch; any other body rebuilds only the solids.
        if (_active == 0 || _solids[_active - 1] is { Cut: true, Base: 0 }) RebuildFromSketch();
        else RebuildSolids();
        RedrawSketch();
        UpdateLabels();
    }
}
