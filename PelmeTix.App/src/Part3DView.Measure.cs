/*
 * Turns two picked 3D points into a dimension and draws the measuring overlays on the _labels
 * canvas. AddTwoPointDimension tries, in order, an aligned sketch dimension on the flat pattern, a
 * sheet-thickness dimension, an aligned dimension on a plate or prism layer whose sketch has key
 * points at both picks, and finally a free 3D dimension kept in _dims3d. CrossesBend decides
 * whether the flat-pattern route may be used by testing the pick segment against the bend lines in
 * _lines. AddMeasureLabels, AddDims3dLabels and AddBendLegLabels build screen-space lines,
 * arrowheads and pills by projecting 3D points with Project; a click on a _dims3d pill removes
 * that entry and calls UpdateLabels, which redraws the overlay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Localization;
using PelmeTix.Nesting;
using Point = System.Windows.Point;
using Shapes = System.Windows.Shapes;
using Vector = System.Windows.Vector;
using Vector3 = System.Numerics.Vector3;

namespace PelmeTix.App;

public sealed partial class Part3DView : UserControl
{
    /// <summary>Protne úsečka a–b (v rovině rozvinu) některou ohybovou čáru?</summary>
    private bool CrossesBend(Point2D a, Point2D b)
    {
        // Twice the signed area of triangle r, s, t: positive when t lies left of the directed
        // line r→s, negative when it lies right, near zero when the three are collinear.
        static double Cross(Point2D r, Point2D s, Point2D t) => (s.X - r.X) * (t.Y - r.Y) - (s.Y - r.Y) * (t.X - r.X);

        // Bend lines are stored relative to _linesOrigin, so the picks are shifted into the same
        // frame before testing.
        var p = a - _linesOrigin;
        var q = b - _linesOrigin;
        foreach (var line in _lines)
        {
            var dir = line.To - line.From;
            var len = dir.Length;
            // Zero-length bend lines have no direction and are skipped.
            if (len < 1e-9) continue;
            // Each bend line is lengthened by 40 at both ends, so a pick segment passing just
            // beyond a line's end still counts as crossing it.
            var ext = dir * (40.0 / len);
            var s0 = line.From - ext;
            var s1 = line.To + ext;
            // m and n give the side of the extended bend line that each pick lies on; o and r give
            // the side of the pick segment that each extended end lies on.
            double m = Cross(s0, s1, p), n = Cross(s0, s1, q);
            double o = Cross(p, q, s0), r = Cross(p, q, s1);
            // A crossing needs opposite signs in both pairs; the 1e-6 band means a pick lying on
            // the bend line does not count. Example: line (0,0)→(100,0) extends to
            // (-40,0)→(140,0), and picks (50,-10), (50,10) give m=-1800, n=1800, o=1800, r=-1800,
            // so it returns true.
            if (((m > 1e-6 && n < -1e-6) || (m < -1e-6 && n > 1e-6)) && ((o > 0 && r < 0) || (o < 0 && r > 0)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// a and b are the picked model points, at is the screen position for any value pill, and
    /// flatA/flatB are the same picks in flat-pattern coordinates when they are known.
    /// </summary>
    private void AddTwoPointDimension(Vector3 a, Vector3 b, Point at, Point2D? flatA = null, Point2D? flatB = null)
    {
        // With no editor to receive a dimension, or with picks closer than 0.001, nothing changes.
        if (_editor is null || (a - b).Length() < 0.001) return;

        // The flat route is tried only with two distinct flat points; a pair whose Z gap matches
        // the thickness within 0.05 is left to the thickness case below.
        if (flatA is { } fa && flatB is { } fb && (fa - fb).Length > 1e-6 && Math.Abs(Math.Abs(a.Z - b.Z) - Thickness) > 0.05)
        {
            // When the segment crosses a bend, only the status message is set and execution falls
            // through to the cases below, so a later branch may still add a dimension and replace
            // the message.
            if (CrossesBend(fa, fb))
            {
                _status.Text = L.T("Body leží na různých ploškách (přes ohyb) – kótujte jednu plošku, nebo vznikla 3D kóta vzdálenosti.");
                _status.Foreground = Brushes.DimGray;
            }
            else
            {
                // Flat-pattern dimensions go into layer 0, so that layer is made active before the
                // editor receives the dimension.
                if (_active != 0) ActivateLayer(0);
                var dir = fb - fa;
                var len = dir.Length;
                // The text is placed off the midpoint along the left-hand unit normal, by at least
                // 8 or 15% of the length. Example: fa=(0,0), fb=(100,0) gives normal (0,1), offset
                // 15 and place (50,15); for a length of 20 the offset stays 8.
                var normal = new Point2D(-dir.Y / len, dir.X / len);
                var offset = Math.Max(8.0, len * 0.15);
                var place = new Point2D((fa.X + fb.X) / 2 + normal.X * offset, (fa.Y + fb.Y) / 2 + normal.Y * offset);
                var dim = _editor.AddDimension(new SketchDimension(DimensionKind.Aligned, fa, fb, place));
                // After adding, listeners are notified, the model is rebuilt from the sketch and
                // the labels are refreshed.
                _sketchChanged?.Invoke();
                RebuildFromSketch();
                UpdateLabels();
                // A driving dimension opens an edit pill at the click point; a non-driving one is
                // only measured, because other dimensions or constraints already fix that
                // distance, and the status says so.
                if (dim.Driving)
                {
                    if (_editor.Sketch.Find(dim.Id) is SketchDimension found) ShowDimensionPill(found, at);
                }
                else
                {
                    _status.Text = L.T("Kóta je měřená (v závorce): tento rozměr už určují jiné kóty nebo vazby – pro změnu přepište některou z nich.");
                    _status.Foreground = Brushes.DimGray;
                }
                return;
            }
        }

        var thick = Thickness;
        // Thickness case: both picks share XY within 0.3, their Z gap equals the thickness within
        // 0.05, and they sit symmetrically about Z=0, on opposite faces of a plate centred there.
        // Example: thickness 2 with a.Z=1 and b.Z=-1.
        if (_hasPart && Math.Abs(a.X - b.X) < 0.3 && Math.Abs(a.Y - b.Y) < 0.3
            && Math.Abs(Math.Abs(a.Z - b.Z) - thick) < 0.05 && Math.Abs(a.Z + b.Z) < 0.05)
        {
            // The pair is also stored as a 3D dimension, so it stays drawn.
            _dims3d.Add((a, b));
            ScheduleCommit();
            UpdateLabels();
            ShowValuePill(at, L.T("síla plechu"), thick, v =>
            {
                // Entries of 0.01 or less are ignored; an accepted value is written into the
                // thickness box, and geometry and solids are recomputed before the labels are
                // redrawn.
                if (v <= 0.01) return;
                _thickness.Text = v.ToString("0.###", CultureInfo.CurrentCulture);
                Recompute();
                RebuildSolids();
                UpdateLabels();
            });
            _status.Text = L.T("Kóta síly plechu {0} mm – přepište číslo a Enter: změní se síla plechu (model, rozvin i 2D).",
                thick.ToString("0.##", CultureInfo.CurrentCulture));
            _status.Foreground = Brushes.DimGray;
            return;
        }

        // Returns the first key point of a geometry entity within 0.3 of target in XY, so the
        // dimension snaps to exact sketch coordinates; returns null when no key point is that
        // close.
        static Point2D? KeyNear(Sketch sketch, Point2D target)
        {
            foreach (var entity in sketch.Entities)
            {
                if (!SketchRefs.IsGeometry(entity)) continue;
                foreach (var key in SketchRefs.KeyPoints(entity))
                    if (SketchRefs.Point(entity, key.Role) is { } pt && (pt - target).Length < 0.3)
                        return pt;
            }
            return null;
        }

        // Each candidate face is a layer index, bottom Z, top Z and the sketch to search.
        var faces = new List<(int Layer, double Z0, double Z1, Sketch Sketch)>();
        // The plate (layer 0, centred on Z=0) is a candidate only when there are no bend lines;
        // the active layer's live sketch is held by the editor, so the stored plate sketch is used
        // only while another layer is active.
        if (_hasPart && _lines.Count == 0)
            faces.Add((0, -Thickness / 2, Thickness / 2, _active != 0 ? _plateSketch ?? Sketch.Empty : _editor.Sketch));
        // Solid layers are numbered from 1, so _solids[i - 1] is layer i.
        for (var i = 1; i <= _solids.Count; i++)
        {
            var layer = _solids[i - 1];
            // Only visible, uncut, wall-less, unlocked prism layers with a profile qualify; a
            // negative height is treated as zero.
            if (!layer.Hidden && !layer.Cut && layer.Wall is null && !NotPrism(layer) && layer.HasProfile && !layer.Locked)
                faces.Add((i, layer.Z0, layer.Z0 + Math.Max(0.0, layer.Height), i == _active ? _editor.Sketch : layer.Sketch));
        }

        // The first face, plate before layers in index order, whose Z bounds hold both picks and
        // whose sketch has key points near both, receives the dimension.
        foreach (var (layerIndex, z0, z1, sketch) in faces)
        {
            // A pick is on the face when it lies within 0.3 of the face's bottom or top Z.
            bool OnFace(Vector3 v) => Math.Abs(v.Z - z0) < 0.3 || Math.Abs(v.Z - z1) < 0.3;
            if (!OnFace(a) || !OnFace(b)) continue;
            if (KeyNear(sketch, new Point2D(a.X, a.Y)) is not { } p1
                || KeyNear(sketch, new Point2D(b.X, b.Y)) is not { } p2
                || (p1 - p2).Length < 1e-6) continue;

            // Switching layers makes _editor.Sketch the face's sketch before the dimension is
            // added.
            if (layerIndex != _active) ActivateLayer(layerIndex);
            var dir = p2 - p1;
            var len = dir.Length;
            var normal = new Point2D(-dir.Y / len, dir.X / len);
            var offset = Math.Max(8.0, len * 0.15);
            // Same placement rule as the flat case: the midpoint is pushed along the left normal
            // by max(8, 15% of the length).
            var place = new Point2D((p1.X + p2.X) / 2 + normal.X * offset, (p1.Y + p2.Y) / 2 + normal.Y * offset);
            var dim = _editor.AddDimension(new SketchDimension(DimensionKind.Aligned, p1, p2, place));
            _sketchChanged?.Invoke();
            UpdateLabels();
            if (dim.Driving)
            {
                if (_editor.Sketch.Find(dim.Id) is SketchDimension found) ShowDimensionPill(found, at);
            }
            else
            {
                _status.Text = L.T("Kóta je měřená (v závorce): tento rozměr už určují jiné kóty nebo vazby – pro změnu přepište některou z nich.");
                _status.Foreground = Brushes.DimGray;
            }
            return;
        }

        // No face matched, so the pair is kept as a free 3D dimension, which AddDims3dLabels
        // draws.
        _dims3d.Add((a, b));
        ScheduleCommit();
        _status.Text = L.T("3D kóta {0} mm – klik na číslo ji smaže.",
            (b - a).Length().ToString("0.##", CultureInfo.CurrentCulture));
        _status.Foreground = Brushes.DimGray;
    }

    /// <summary>
    /// Draws each stored 3D dimension as a projected line with arrowheads and a clickable length
    /// pill; a dimension with either end not projectable is skipped.
    /// </summary>
    private void AddDims3dLabels()
    {
        var brush = new SolidColorBrush(Color.FromRgb(31, 111, 208));
        for (var i = 0; i < _dims3d.Count; i++)
        {
            var (from, to) = _dims3d[i];
            if (Project(from) is not { } p1 || Project(to) is not { } p2) continue;

            _labels.Children.Add(new Shapes.Line
            {
                X1 = p1.X, Y1 = p1.Y, X2 = p2.X, Y2 = p2.Y,
                Stroke = brush, StrokeThickness = 1.2, IsHitTestVisible = false
            });

            var dir = p2 - p1;
            var len = dir.Length;
            if (len > 1e-6)
            {
                dir /= len;
                var normal = new Vector(-dir.Y, dir.X);
                foreach (var (tip, back) in new[] { (p1, dir), (p2, -dir) })
                {
                    // Each arrowhead has its tip on an end point and its base 8 px inward along
                    // the line, 6 px wide.
                    var basePoint = tip + back * 8.0;
                    var head = new Shapes.Polygon { Fill = brush, IsHitTestVisible = false };
                    head.Points.Add(tip);
                    head.Points.Add(basePoint + normal * 3.0);
                    head.Points.Add(basePoint - normal * 3.0);
                    _labels.Children.Add(head);
                }
            }

            // The pill shows the true 3D length, not the projected screen length.
            var text = (to - from).Length().ToString("0.##", CultureInfo.CurrentCulture);
            var pill = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(230, 214, 230, 250)),
                BorderBrush = brush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 1, 5, 1),
                Cursor = Cursors.Hand,
                ToolTip = L.T("3D kóta mezi dvěma body – klik ji smaže"),
                Child = new TextBlock { Text = text, Foreground = Brushes.Black, FontSize = 12, FontWeight = FontWeights.SemiBold }
            };
            // The pill's top-left corner is set 18 px left of and 10 px above the midpoint of the
            // screen line.
            Canvas.SetLeft(pill, (p1.X + p2.X) / 2 - 18);
            Canvas.SetTop(pill, (p1.Y + p2.Y) / 2 - 10);
            // The loop index is copied so each handler removes its own entry; the bounds check
            // covers a list that has shrunk since the labels were built.
            var index = i;
            pill.MouseDown += (_, e) =>
            {
                if (e.ChangedButton != MouseButton.Left) return;
                e.Handled = true;
                if (index < _dims3d.Count) _dims3d.RemoveAt(index);
                ScheduleCommit();
                UpdateLabels();
            };
            _labels.Children.Add(pill);
        }
    }

    /// <summary>
    /// Draws the stored 3D dimensions, then, in measure mode only, the picked points and a readout
    /// for the first two.
    /// </summary>
    private void AddMeasureLabels()
    {
        AddDims3dLabels();
        // 3D dimensions are drawn even when measure mode is off.
        if (!_measureMode || _measure.Count == 0) return;

        foreach (var point in _measure)
        {
            if (Project(point) is not { } p) continue;
            var dot = new Shapes.Ellipse
            {
                Width = 8, Height = 8,
                Fill = Brushes.White, Stroke = new SolidColorBrush(AxisZ), StrokeThickness = 2,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(dot, p.X - 4);
            Canvas.SetTop(dot, p.Y - 4);
            _labels.Children.Add(dot);
        }

        // A line and readout need two picks that both project.
        if (_measure.Count < 2 || Project(_measure[0]) is not { } start || Project(_measure[1]) is not { } end) return;

        _labels.Children.Add(new Shapes.Line
        {
            X1 = start.X, Y1 = start.Y, X2 = end.X, Y2 = end.Y,
            Stroke = new SolidColorBrush(AxisZ), StrokeThickness = 1.6, IsHitTestVisible = false
        });

        // The readout shows the total distance and the absolute X, Y and Z differences, each
        // rounded to two decimals.
        var delta = _measure[1] - _measure[0];
        static string Fmt(double v) => v.ToString("0.##", CultureInfo.CurrentCulture);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = Fmt(delta.Length()) + " mm  ", FontWeight = FontWeights.SemiBold, Foreground = Brushes.Black });
        row.Children.Add(new TextBlock { Text = "X " + Fmt(Math.Abs(delta.X)) + "  ", Foreground = AxisBrush(AxisX) });
        row.Children.Add(new TextBlock { Text = "Y " + Fmt(Math.Abs(delta.Y)) + "  ", Foreground = AxisBrush(AxisY) });
        row.Children.Add(new TextBlock { Text = "Z " + Fmt(Math.Abs(delta.Z)), Foreground = AxisBrush(AxisZ) });

        var box = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(AxisZ),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 2, 6, 2),
            Child = row,
            IsHitTestVisible = false
        };
        // The box sits 8 px right of and 24 px above the segment midpoint.
        Canvas.SetLeft(box, (start.X + end.X) / 2 + 8);
        Canvas.SetTop(box, (start.Y + end.Y) / 2 - 24);
        _labels.Children.Add(box);
    }

    /// <summary>
    /// After the floor and thickness labels, draws for each bend an outer leg-length dimension with
    /// an editable tag.
    /// </summary>
    private void AddBendLegLabels()
    {
        AddFloorLabels();
        AddThicknessLabel();
        // Leg dimensions need the point mapping and a bend model and are skipped while Drawing;
        // floor and thickness labels are already added by then.
        if (_mapPoint == null || _bendModel is null || Drawing) return;

        for (var i = 0; i < _lines.Count; i++)
        {
            if (BendLeg(i) is not { } leg) continue;
            // Mapped points are relative to _origin, so it is added back before projection.
            var origin = new Vector3((float)_origin.X, (float)_origin.Y, 0f);
            var bendNormal = leg.Normal;
            // clear keeps sample points off the bend zone: twice the bend radius plus the
            // thickness, at least 1 and at most half the leg. Example: radius 1, thickness 2 and
            // leg 50 give min(25, max(1, 4)) = 4.
            var clear = Math.Min(leg.Len * 0.5, Math.Max(1.0, BendRadiusOf(i) * 2 + Thickness));
            var label = new BendLegLabel { leg = leg, nn = leg.Normal, li = i, owner = this };

            // Four points are mapped: the leg tip, one just past the bend on the leg side, and two
            // on the other side of the bend; if any of them cannot be mapped, the bend is skipped.
            if (_mapPoint(label.OffsetPoint(leg.Len)) is not { } tip
                || _mapPoint(label.OffsetPoint(Math.Min(leg.Len * 0.9, clear + 1))) is not { } inner
                || _mapPoint(label.OffsetPoint(-Math.Max(5.0, clear + 5))) is not { } across
                || _mapPoint(label.OffsetPoint(-clear - 1)) is not { } acrossInner) continue;

            // along is the unit direction of the leg in 3D, from the point near the bend toward
            // the tip.
            var along = tip - inner;
            if (along.LengthSquared() < 1e-9) continue;
            along = Vector3.Normalize(along);
            // side runs from the farther to the nearer of the two points across the bend.
            var side = acrossInner - across;
            if (side.LengthSquared() < 1e-9) continue;
            side = Vector3.Normalize(side);

            // leg.Outer is the displayed leg length, measured back from the tip.
            var legStart = tip - along * (float)leg.Outer;
            // Removing side's component along the leg leaves an offset perpendicular to the leg;
            // if nothing remains, the in-plane perpendicular of the bend normal is used instead.
            var offsetDir = side - along * Vector3.Dot(side, along);
            if (offsetDir.LengthSquared() < 1e-9)
                offsetDir = new Vector3(-(float)bendNormal.Y, (float)bendNormal.X, 0f);
            offsetDir = Vector3.Normalize(offsetDir);
            // The offset is max(6, 18% of the leg) plus the thickness; a 50 leg on 2 mm sheet
            // gives 9 + 2 = 11.
            var offset = (float)Math.Max(6.0, leg.Outer * 0.18) + (float)Thickness;
            var dimStart = legStart + offsetDir * offset;
            var dimEnd = tip + offsetDir * offset;

            // If any end cannot be projected, this bend is skipped.
            if (Project(legStart + origin) is not { } pStart
                || Project(tip + origin) is not { } pTip
                || Project(dimStart + origin) is not { } pDimStart
                || Project(dimEnd + origin) is not { } pDimEnd) continue;

            var brush = new SolidColorBrush(Color.FromRgb(31, 111, 208));
            // Extension lines start 3 px past the leg end and run 5 px beyond the dimension line.
            foreach (var (from, to) in new[] { (pStart, pDimStart), (pTip, pDimEnd) })
            {
                var dir = to - from;
                var len = dir.Length;
                if (len < 1e-6) continue;
                dir /= len;
                _labels.Children.Add(new Shapes.Line
                {
                    X1 = from.X + dir.X * 3, Y1 = from.Y + dir.Y * 3,
                    X2 = to.X + dir.X * 5, Y2 = to.Y + dir.Y * 5,
                    Stroke = brush, StrokeThickness = 0.9, IsHitTestVisible = false
                });
            }

            _labels.Children.Add(new Shapes.Line
            {
                X1 = pDimStart.X, Y1 = pDimStart.Y, X2 = pDimEnd.X, Y2 = pDimEnd.Y,
                Stroke = brush, StrokeThickness = 1.2, IsHitTestVisible = false
            });

            var dimDir = pDimEnd - pDimStart;
            var dimLen = dimDir.Length;
            if (dimLen > 1e-6)
            {
                dimDir /= dimLen;
                var normal = new Vector(-dimDir.Y, dimDir.X);
                // Arrowheads are built as in AddDims3dLabels: tip on the end, base 8 px inward, 6
                // px wide.
                foreach (var (arrowTip, back) in new[] { (pDimStart, dimDir), (pDimEnd, -dimDir) })
                {
                    var basePoint = arrowTip + back * 8.0;
                    var head = new Shapes.Polygon { Fill = brush, IsHitTestVisible = false };
                    head.Points.Add(arrowTip);
                    head.Points.Add(basePoint + normal * 3.0);
                    head.Points.Add(basePoint - normal * 3.0);
                    _labels.Children.Add(head);
                }
            }

            // The tag shows the outer leg length, and its tooltip numbers bends from 1.
            var text = leg.Outer.ToString("0.##", CultureInfo.CurrentCulture);
            var tag = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(230, 214, 230, 250)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(31, 111, 208)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 1, 5, 1),
                Cursor = Cursors.IBeam,
                ToolTip = L.T("Délka ramene ohybu {0} (vnější rozměr) – klikněte a přepište, změní se i výkres ve 2D", i + 1),
                Child = new TextBlock { Text = text, Foreground = Brushes.Black, FontSize = 12, FontWeight = FontWeights.SemiBold }
            };
            Canvas.SetLeft(tag, (pDimStart.X + pDimEnd.X) / 2 - 18);
            Canvas.SetTop(tag, (pDimStart.Y + pDimEnd.Y) / 2 - 10);
            // The label keeps this bend's index and leg, so the edit handler targets this bend.
            label.text = text;
            label.tag = tag;
            tag.MouseDown += label.OnMouseDown;
            _labels.Children.Add(tag);
        }
    }
}
