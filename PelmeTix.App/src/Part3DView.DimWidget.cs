/*
 * Draws editable dimension callouts on the _labels canvas of the 3D part view and turns typed
 * values back into model changes. AddDimWidget draws two extension lines, a dimension line with
 * arrowheads and a label. Double-clicking the label turns it into a text box, and a changed
 * positive number is passed to the caller's apply callback. AddFloorLabels pairs each bend line
 * with the nearest parallel, overlapping line on its normal side and dimensions the flat between
 * them; edits go to SetFloorLength, which shifts the sketch geometry beyond the second line and
 * rebuilds. AddThicknessLabel dimensions the sheet thickness at the outline point that projects
 * lowest on screen and writes edits into the thickness field.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.App;

public sealed partial class Part3DView : UserControl
{
    /// <summary>
    /// corner1 and corner2 are the measured points and a and b the ends of the dimension line, all
    /// in canvas coordinates; current is the value offered for editing, and apply receives the new
    /// value.
    /// </summary>
    private void AddDimWidget(Point corner1, Point corner2, Point a, Point b,
                              string text, string tip, Action<double> apply, double current)
    {
        var blue = new SolidColorBrush(Color.FromRgb(31, 111, 208));
        var pairs = new[] { (corner1, a), (corner2, b) };
        foreach (var (ri, rj) in pairs)
        {
            // Each extension line starts 3 units past the corner and ends 5 units past the
            // dimension line; for example, corner (0,0) with a at (0,20) gives a line from (0,3)
            // to (0,25). A corner already on the line gets no extension line.
            var step = rj - ri;
            double stepLen = step.Length;
            if (stepLen < 1e-6) continue;

            step /= stepLen;
            _labels.Children.Add(new Line
            {
                X1 = ri.X + step.X * 3, Y1 = ri.Y + step.Y * 3,
                X2 = rj.X + step.X * 5, Y2 = rj.Y + step.Y * 5,
                Stroke = blue, StrokeThickness = 0.9, IsHitTestVisible = false
            });
        }

        _labels.Children.Add(
            new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = blue, StrokeThickness = 1.2, IsHitTestVisible = false });
        {
            var v = b - a;
            {
                double len = v.Length;
                if (len > 1e-6)
                {
                    v /= len;
                    var perp = new System.Windows.Vector(-v.Y, v.X);
                    foreach (var (from, dir) in new[] { (a, v), (b, -v) })
                    {
                        // Each arrowhead is 8 long, but never more than a third of the line, so
                        // the two heads on a 12-unit line are 4 long and don't overlap; the
                        // triangle has its tip at the line's end and a base 3 to each side along
                        // perp.
                        var basePoint = from + dir * Math.Min(8, len / 3);
                        var head = new System.Windows.Shapes.Polygon { Fill = blue, IsHitTestVisible = false };
                        head.Points.Add(from);
                        head.Points.Add(basePoint + perp * 3);
                        head.Points.Add(basePoint - perp * 3);
                        _labels.Children.Add(head);
                    }
                }

                var label = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(230, 214, 230, 250)),
                    BorderBrush = blue,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(5, 1, 5, 1),
                    Cursor = Cursors.IBeam,
                    ToolTip = tip,
                    Child = new TextBlock
                    {
                        Text = text,
                        Foreground = Brushes.Black,
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold
                    }
                };
                {
                    // The label sits near the midpoint of the dimension line, shifted by a fixed
                    // 18 left and 10 up to allow for the label's own size.
                    Canvas.SetLeft(label, (a.X + b.X) / 2 - 18);
                    Canvas.SetTop(label, (a.Y + b.Y) / 2 - 10);
                    label.MouseDown += (_, e) =>
                    {
                        // Only a double click starts editing, and only while an editor exists to
                        // apply the value to.
                        if (e.ClickCount < 2 || _editor is null)
                            return;

                        double oldValue = current;
                        // The value is shown and later parsed in the same current culture, with up
                        // to three decimals, so 12.5 shows as "12.5" or "12,5" and parses back to
                        // the same number.
                        string shown = oldValue.ToString("0.###", CultureInfo.CurrentCulture);
                        var box = new TextBox
                        {
                            Text = shown,
                            Width = 70,
                            FontSize = 11,
                            Padding = new Thickness(3, 1, 3, 1)
                        };
                        label.Child = box;
                        box.Focus();
                        box.SelectAll();
                        // committed keeps Commit from running twice, for example once on Enter and
                        // again when the box then loses focus.
                        bool committed = false;
                        // The editor and its sketch are captured when the box opens; later
                        // reference comparisons against initialSketch detect any edit made since.
                        SketchEditor undoEditor = _editor;
                        Sketch initialSketch = undoEditor.Sketch;
                        void Restore()
                        {
                            // Restore always shows the text from when the widget was built, not
                            // what was typed.
                            label.Child = new TextBlock
                            {
                                Text = text,
                                Foreground = Brushes.Black,
                                FontSize = 12,
                                FontWeight = FontWeights.SemiBold
                            };
                        }
                        void Commit()
                        {
                            if (committed)
                                return;
                            committed = true;

                            // A commit applies only if the sketch is still the one seen when the
                            // box opened; any edit in between makes the typed value stale, so
                            // nothing is applied and the label is left as is.
                            bool finished = ReferenceEquals(undoEditor.Sketch, initialSketch);
                            // Example with oldValue 40: "45" calls apply(45); "40.0000001" (a
                            // change below 1e-6), "-5", "0" or non-numeric text restores the
                            // label; if the sketch has changed meanwhile, neither happens.
                            bool numeric = double.TryParse(
                                box.Text,
                                NumberStyles.Float,
                                CultureInfo.CurrentCulture,
                                out double value);
                            if (finished && numeric && value > 0 && Math.Abs(value - oldValue) >= 1e-6)
                                apply(value);
                            else if (finished)
                                Restore();
                        }
                        bool Undo()
                        {
                            // Undo succeeds only after a commit that actually changed the sketch;
                            // it reopens the widget for another commit and restores the label.
                            if (!committed || ReferenceEquals(undoEditor.Sketch, initialSketch))
                                return false;
                            // Clearing committed lets a later Enter or focus loss commit again.
                            committed = false;
                            Restore();
                            return true;
                        }

                        void Cancel()
                        {
                            if (Undo())
                                return;
                            // With nothing to undo, the edit is abandoned: marking it committed
                            // stops any later Enter or focus loss from applying the typed value.
                            committed = true;
                            Restore();
                        }
                        // Holding the handler in a variable lets the same delegate instance be
                        // removed on focus loss; until then, every Changed event on the editor
                        // runs Cancel.
                        Action onSketchChange = Cancel;
                        undoEditor.Changed += onSketchChange;
                        box.KeyDown += (_, k) =>
                        {
                            if (k.Key == Key.Enter)
                                Commit();
                            else if (k.Key == Key.Escape)
                                Cancel();
                        };
                        // Unsubscribing before Commit means a Changed event raised while this
                        // Commit runs no longer reaches Cancel.
                        box.LostFocus += (_, _) =>
                        {
                            undoEditor.Changed -= onSketchChange;
                            Commit();
                        };
                    };
                    // The label is added after the lines, so it draws above them.
                    _labels.Children.Add(label);
                }
            }
        }
    }

    /// <summary>Kóty ležících plošek mezi dvěma rovnoběžnými hranami ohybu (vnější rozměr).</summary>
    void AddFloorLabels()
    {
        // Needs the point mapping, the bend model, at least two lines and no drawing in progress.
        if (_mapPoint is null || _bendModel is null || Drawing || _lines.Count < 2)
            return;
        // _lines and _mapPoint work relative to _origin, so the origin is added back before
        // Project.
        var origin = new Vector3((float)_origin.X, (float)_origin.Y, 0f);
        for (int i = 0; i < _lines.Count; ++i)
        {
            var l1 = _lines[i];
            var d1 = l1.To - l1.From;
            double len1 = d1.Length;
            if (len1 < 1e-9)
                continue;

            // u is the unit direction of the first line and normal is u turned 90°
            // counterclockwise; only lines on the normal side count as partners.
            var u = new Point2D(d1.X / len1, d1.Y / len1);
            var normal = new Point2D(-u.Y, u.X);
            int best = -1;
            double bestS = double.MaxValue;
            for (int j = 0; j < _lines.Count; ++j)
            {
                if (j == i)
                    continue;
                var l2 = _lines[j];
                var d2 = l2.To - l2.From;
                double len2 = d2.Length;
                // The cross product divided by len2 is the sine of the angle between the lines;
                // 0.02 allows about 1.15° of skew.
                if (len2 < 1e-9 || Math.Abs((d2.X * u.Y - d2.Y * u.X) / len2) > 0.02)
                    continue;

                // s is the perpendicular distance along normal, and a and b place l2's ends along
                // l1. Example: l1 from (0,0) to (100,0) and l2 from (10,30) to (90,30) give s 30,
                // a 10 and b 90. The pair is kept if l2 overlaps l1's span by at least 0.5 and
                // lies more than 0.5 away, and the nearest such line wins.
                double s = (l2.From.X - l1.From.X) * normal.X + (l2.From.Y - l1.From.Y) * normal.Y;
                double a = (l2.From.X - l1.From.X) * u.X + (l2.From.Y - l1.From.Y) * u.Y;
                double b = (l2.To.X - l1.From.X) * u.X + (l2.To.Y - l1.From.Y) * u.Y;
                if (Math.Max(a, b) < 0.5 || Math.Min(a, b) > len1 - 0.5 || s <= 0.5 || s >= bestS)
                    continue;

                bestS = s;
                best = j;
            }

            if (best < 0)
                continue;

            // The outer dimension adds each bend's BendExtra to the flat distance; the apply
            // callback subtracts both again, so SetFloorLength works on the flat distance.
            double realDepth = bestS + BendExtra(i) + BendExtra(best);
            var mid1 = new Point2D((l1.From.X + l1.To.X) / 2, (l1.From.Y + l1.To.Y) / 2);
            // q1 is mid1 moved bestS along normal, so it lies on the partner line opposite the
            // first line's midpoint.
            var q1 = new Point2D(mid1.X + normal.X * bestS, mid1.Y + normal.Y * bestS);
            if (_mapPoint(mid1) is not Vector3 rm1 || _mapPoint(q1) is not Vector3 rq1)
                continue;

            var rowVector = rq1 - rm1;
            if (rowVector.LengthSquared() < 1e-9)
                continue;

            rowVector = Vector3.Normalize(rowVector);
            var middle = (rm1 + rq1) * 0.5f;
            // BendUp picks the face: the dimension sits half a thickness off the mid-plane, and
            // the extension lines drop further the same way by 12% of the depth (at least 6) plus
            // the thickness, e.g. depth 100 and thickness 2 give 14.
            float side = BendUp(i) ? -1f : 1f;
            float dz = side * (float)(Thickness / 2);
            float drop = (float)Math.Max(6, realDepth * 0.12) + (float)Thickness;
            // wa and wb are centred on middle and span realDepth, not bestS, so the drawn line
            // matches the outer dimension.
            var wa = middle - rowVector * (float)(realDepth / 2);
            var wb = middle + rowVector * (float)(realDepth / 2);
            wa.Z = dz;
            wb.Z = dz;
            var wc = wa + new Vector3(0, 0, side * drop);
            var wd = wb + new Vector3(0, 0, side * drop);
            if (Project(wa + origin) is not Point pa || Project(wb + origin) is not Point pb)
                continue;
            if (Project(wc + origin) is not Point pc || Project(wd + origin) is not Point pd)
                continue;

            // i is a single variable shared by every iteration of the for loop, so the lambda
            // captures a per-iteration copy instead.
            int firstBend = i;
            var editNormal = normal;
            AddDimWidget(pa, pb, pc, pd,
                realDepth.ToString("0.##", CultureInfo.CurrentCulture),
                L.T("Ležící ploška mezi ohyby {0} a {1} (vnější rozměr) – klikněte a přepište, změní se i výkres ve 2D", i + 1, best + 1),
                v => SetFloorLength(firstBend, best, editNormal, bestS, v - BendExtra(firstBend) - BendExtra(best)),
                realDepth);
        }
    }

    /// <summary>Posune geometrii náčrtu za druhou hranou ohybu o rozdíl délek ve směru normály, takže se ležící
    /// ploška mezi ohyby skutečně zkrátí nebo prodlouží, ne jen její kóta.</summary>
    void SetFloorLength(int first, int second, Point2D normal, double oldFlat, double newFlat)
    {
        if (_editor is null)
            return;
        // Flats shorter than 0.5 are refused with a red status message, and the sketch is left
        // unchanged.
        if (newFlat < 0.5)
        {
            _status.Text = L.T("Ploška by byla příliš krátká.");
            _status.Foreground = new SolidColorBrush(Color.FromRgb(192, 43, 43));
            return;
        }
        // A positive delta lengthens the flat by pushing geometry further along normal; a negative
        // one pulls it back.
        double delta = newFlat - oldFlat;
        if (Math.Abs(delta) < 1e-6)
            return;

        if (_active != 0)
            ActivateLayer(0);
        var sketch = _editor.Sketch;
        // The reference point on the second line is moved into sketch coordinates by adding
        // _origin, since _lines are relative to it.
        var from = _lines[second].From;
        from = new Point2D(from.X + _origin.X, from.Y + _origin.Y);
        var offset = new Point2D(normal.X * delta, normal.Y * delta);
        bool changed = false;
        var entities = new List<SketchEntity>();
        foreach (var entity in sketch.Entities)
        {
            var moved = entity;
            // Lines move per endpoint, so a line that crosses the second edge stretches: with
            // delta 5, only the end beyond moves 5 along normal.
            if (entity is SketchLine line)
            {
                bool aBeyond = Beyond(line.A);
                bool bBeyond = Beyond(line.B);
                if (aBeyond || bBeyond)
                    moved = line with { A = aBeyond ? line.A + offset : line.A, B = bBeyond ? line.B + offset : line.B };
            }
            else if (entity is SketchCircle circle)
            {
                // Circles and arcs move whole when their centre is beyond the edge.
                if (Beyond(circle.Center))
                    moved = entity.Moved(offset);
            }
            else if (entity is SketchArc arc)
            {
                if (Beyond(arc.Center))
                    moved = entity.Moved(offset);
            }
            else if (entity is not (SketchLine or SketchCircle or SketchArc))
            {
                // Any other entity moves only when every segment endpoint is beyond; one that lies
                // only partly beyond stays put.
                var points = entity.Segments().SelectMany(segment => new[] { segment.Start, segment.End }).ToList();
                if (points.Count > 0 && points.All(Beyond))
                    moved = entity.Moved(offset);
            }
            // Unchanged entities are added as the same instance, so a reference comparison is
            // enough to detect a change.
            if (!ReferenceEquals(moved, entity))
                changed = true;
            entities.Add(moved);
        }

        if (!changed)
            return;
        // The whole edit goes in as one Apply with a new immutable entity list, followed by the
        // change notification and a rebuild.
        _editor.Apply(sketch with { Entities = entities.ToImmutableList() });
        _sketchChanged?.Invoke();
        RebuildFromSketch();
        _status.Text = L.T("Ploška mezi ohyby {0} a {1}: vnější rozměr {2} mm.",
            first + 1, second + 1,
            (newFlat + BendExtra(first) + BendExtra(second)).ToString("0.##", CultureInfo.CurrentCulture));
        _status.Foreground = Brushes.DimGray;

        // Leží bod za druhou hranou ohybu ve směru normály?
        bool Beyond(Point2D point)
        {
            // The 1e-4 tolerance keeps points lying on the second line itself from moving.
            double a = (point.X - from.X) * normal.X + (point.Y - from.Y) * normal.Y;
            return a > 1e-4;
        }
    }

    /// <summary>Kóta tloušťky plechu u té strany půdorysu, která se na obrazovce promítne nejníže.</summary>
    void AddThicknessLabel()
    {
        if (_bendModel is null || !_hasPart || _plateRing is null || _plateRing.Count < 3 || Drawing)
            return;
        double t = Thickness;
        // Candidate points are the midpoints of the four sides of the outline's bounding box.
        double minX = _plateRing.Min(q => q.X);
        double maxX = _plateRing.Max(q => q.X);
        double minY = _plateRing.Min(q => q.Y);
        double maxY = _plateRing.Max(q => q.Y);
        // Map turns an absolute point into a local one, maps it and adds the origin back; without
        // _mapPoint the plate is treated as flat at z 0.
        Vector3? Map(double x, double y)
        {
            if (_mapPoint is null)
                return new Vector3((float)x, (float)y, 0);
            return _mapPoint(new Point2D(x - _origin.X, y - _origin.Y))
                is Vector3 local
                    ? local + new Vector3((float)_origin.X, (float)_origin.Y, 0)
                    : null;
        }
        var candidates = new List<Vector3>();
        foreach (var (x, y) in new[] { ((minX + maxX) / 2, minY), ((minX + maxX) / 2, maxY), (minX, (minY + maxY) / 2), (maxX, (minY + maxY) / 2) })
        {
            if (Map(x, y) is Vector3 rendered)
                candidates.Add(rendered);
        }
        if (candidates.Count == 0)
            return;

        // Only candidates within 0.5 of the lowest Z count, which leaves out points lifted by
        // bends.
        float floorZ = candidates.Min(v => v.Z);
        var centerAtFloor = new Vector3((float)candidates.Average(v => v.X), (float)candidates.Average(v => v.Y), 0);
        Vector3? best = null;
        double bottomY = double.MinValue;
        // Among these, the one whose bottom-face point projects lowest on screen wins, since
        // screen Y grows downward.
        foreach (var candidate in candidates)
        {
            if (candidate.Z >= floorZ + 0.5f)
                continue;
            var probe = candidate;
            probe.Z = candidate.Z - (float)(t / 2);
            if (Project(probe) is not Point screen || screen.Y <= bottomY)
                continue;
            bottomY = screen.Y;
            best = candidate;
        }
        if (best is not Vector3 bestPoint)
            return;

        // The label is pushed horizontally away from the average of the candidates; with no clear
        // direction, nothing is drawn.
        var outward = new Vector3(bestPoint.X - centerAtFloor.X, bestPoint.Y - centerAtFloor.Y, 0);
        if (outward.LengthSquared() < 1e-9)
            return;
        outward = Vector3.Normalize(outward);
        // Example: thickness 2, _size 200 and some bend lines give an offset of 10 + 22 = 32;
        // without bend lines only 3% of _size is added.
        float offset = (float)(Math.Max(10, t * 4) + _size * (_lines.Count == 0 ? 0.03 : 0.11));
        var anchor = bestPoint + outward * offset;
        var topOut = bestPoint;
        topOut.Z = bestPoint.Z + (float)(t / 2);
        var botOut = bestPoint;
        botOut.Z = bestPoint.Z - (float)(t / 2);
        var topAnchor = anchor;
        topAnchor.Z = anchor.Z + (float)(t / 2);
        var botAnchor = anchor;
        botAnchor.Z = anchor.Z - (float)(t / 2);
        if (Project(topOut) is not Point pTopOut || Project(botOut) is not Point pBotOut)
            return;
        if (Project(topAnchor) is not Point pTopAnchor || Project(botAnchor) is not Point pBotAnchor)
            return;

        // The corners are the top and bottom faces at the edge and the dimension line stands at
        // the anchor, so the widget measures the thickness.
        AddDimWidget(pTopOut, pBotOut, pTopAnchor, pBotAnchor,
            t.ToString("0.##", CultureInfo.CurrentCulture) + " mm",
            L.T("Síla plechu – klikněte a přepište, změní se model, rozvin i výkres ve 2D"),
            v =>
            {
                // Values of 0.01 or less are ignored.
                if (v <= 0.01)
                    return;
                // The new value goes into the thickness field with up to three decimals before the
                // model is recomputed and its solids rebuilt.
                _thickness.Text = v.ToString("0.###", CultureInfo.CurrentCulture);
                Recompute();
                RebuildSolids();
            },
            t);
    }
}
