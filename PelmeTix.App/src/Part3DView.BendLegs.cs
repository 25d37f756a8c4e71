using System.Globalization;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Domain;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.App;

public sealed partial class Part3DView : UserControl
{
    /// <summary>
    /// What the bend adds to the flat measure of each of its two arms: the setback less half
    /// the bend's neutral-fibre arc. A sharp bend (no radius) gives half the thickness times the
    /// tangent of half the angle, and the full thickness past 135°.
    /// </summary>
    private double BendExtra(int line)
    {
        // An unknown bend line falls back to 90°, and the angle is kept within 0–180 so the
        // tangent below stays finite and non-negative.
        double angle = Math.Clamp(line >= 0 && line < _bendAngles.Count ? _bendAngles[line] : 90, 0, 180);
        double t = Thickness, r = BendRadiusOf(line), k = KFactor;
        // Tan(angle·π/360) is the tangent of half the angle. Past 135° the tangent grows steeply
        // toward infinity at 180°, so the setback is capped at r + t.
        double setback = angle <= 135 ? (r + t) * Math.Tan(angle * Math.PI / 360) : r + t;
        // Worked numbers at 90°: a sharp bend with t = 2 gives 2/2·tan 45° = 1. With r = 2, t = 2
        // and k = 0.5, the setback is 4·tan 45° = 4, the half arc is (π/2)·(2 + 1)/2 ≈ 2.356, and
        // the extra is ≈ 1.644.
        return r <= 0
            ? (angle <= 135 ? t / 2 * Math.Tan(angle * Math.PI / 360) : t)
            : setback - angle * Math.PI / 180 * (r + k * t) / 2;
    }

    /// <summary>
    /// One arm of the bend — its outward normal, its length measured on the flat pattern, the
    /// length with the bend allowances on top of it, the opposite bend (or -1) and the middle of
    /// the bend line. The arm runs to the nearest edge parallel to the bend on its outer side.
    /// </summary>
    private (Point2D Normal, double Len, double Outer, int Opposite, Point2D Measure)? BendLeg(int line)
    {
        // Without a part or a valid bend index there is no arm to measure.
        if (!_hasPart || line < 0 || line >= _lines.Count)
        {
            return null;
        }
        HandBendLine bl = _lines[line];
        Point2D d = bl.To - bl.From;
        double len = d.Length;
        // A zero-length bend line has no direction, and u would divide by zero.
        if (len < 1e-9)
        {
            return null;
        }
        Point2D u = new Point2D(d.X / len, d.Y / len);
        Point2D n = new Point2D(-u.Y, u.X);

        // This is the signed distance of p from the bend line along n. Its sign tells which side
        // of the bend p lies on.
        double Off(Point2D p) => (p.X - bl.From.X) * n.X + (p.Y - bl.From.Y) * n.Y;

        bool Parallel(Point2D p, Point2D q)
        {
            Point2D e = q - p;
            double el = e.Length;
            // The edge counts as parallel when the sine of its angle to the bend is under 0.02,
            // about 1.15°.
            return el > 1e-9 && Math.Abs((e.X * n.X + e.Y * n.Y) / el) < 0.02;
        }

        bool Overlaps(Point2D p, Point2D q)
        {
            double s = (p.X - bl.From.X) * u.X + (p.Y - bl.From.Y) * u.Y;
            double e = (q.X - bl.From.X) * u.X + (q.Y - bl.From.Y) * u.Y;
            // The edge's span projected onto the bend must overlap the open interval (0, len). An
            // edge that only touches an end of the bend does not count.
            return Math.Max(s, e) > 1e-6 && Math.Min(s, e) < len - 1e-6;
        }

        // The outline is flattened at a 0.1 tolerance, so arcs become short chords. An arc
        // therefore only counts as an edge where one of its chords passes the parallel test.
        List<Point2D> ring = _geometry!.Outer.Flatten(0.1, true).Select(pt => new Point2D(pt.X, pt.Y)).ToList();
        // With a fixed point, n is turned away from it, so the arm measured is always the one on
        // the side that moves.
        if (_fixedPoint is Point2D fp)
        {
            if (Off(fp) > 0)
            {
                n = new Point2D(-n.X, -n.Y);
            }
        }
        else if (ClipArea(ring, bl.From, n) > ClipArea(ring, bl.From, new Point2D(-n.X, -n.Y)))
        {
            n = new Point2D(-n.X, -n.Y);
        }
        // The leg runs to the nearest edge parallel to the bend on its outer side — an edge of
        // the part or another bend line; without one, to the farthest point of the part.
        double leg = Double.MaxValue;
        int opposite = -1;
        for (int e = 0; e < ring.Count; e++)
        {
            Point2D pt = ring[e];
            Point2D nx = ring[(e + 1) % ring.Count];
            if (!Parallel(pt, nx) || !Overlaps(pt, nx))
            {
                continue;
            }
            double o = Off(pt);
            // Offsets of 0.05 or less are skipped, so edges lying on the bend line itself, or
            // behind it, are never taken as the far edge.
            if (o > 0.05 && o < leg)
            {
                leg = o;
                // An edge of the part beats any farther bend line, so the opposite bend is reset
                // when an edge wins.
                opposite = -1;
            }
        }
        for (int o = 0; o < _lines.Count; o++)
        {
            if (o == line || !Parallel(_lines[o].From, _lines[o].To) || !Overlaps(_lines[o].From, _lines[o].To))
            {
                continue;
            }
            double q = Off(_lines[o].From);
            // A parallel bend line closer than every edge ends the arm. Its allowance is then
            // added to the outer length as well.
            if (q > 0.05 && q < leg)
            {
                leg = q;
                opposite = o;
            }
        }
        // With no parallel edge or bend line found, the arm runs to the farthest outline point on
        // the outer side.
        if (leg == Double.MaxValue)
        {
            leg = ring.Max(pt => Off(pt));
        }
        // A non-positive length means the whole part lies behind the bend line.
        if (leg <= 0)
        {
            return null;
        }
        // For example, a 50 mm flat arm between two 90° sharp bends in 2 mm sheet has an outer
        // length of 50 + 1 + 1 = 52.
        double outer = leg + BendExtra(line) + (opposite >= 0 ? BendExtra(opposite) : 0);
        Point2D measure = new((bl.From.X + bl.To.X) / 2, (bl.From.Y + bl.To.Y) / 2);
        return (n, leg, outer, opposite, measure);
    }

    /// <summary>The area of the ring on the side of <paramref name="n"/> of the line through <paramref name="o"/>.</summary>
    private static double ClipArea(List<Point2D> ring, Point2D o, Point2D n)
    {
        List<Point2D> side = new();
        for (int i = 0; i < ring.Count; i++)
        {
            Point2D pt = ring[i];
            Point2D nx = ring[(i + 1) % ring.Count];
            double a = (pt.X - o.X) * n.X + (pt.Y - o.Y) * n.Y;
            double b = (nx.X - o.X) * n.X + (nx.Y - o.Y) * n.Y;
            if (a >= 0)
            {
                side.Add(pt);
            }
            if (a >= 0 != b >= 0)
            {
                // a and b have opposite signs here, so t stays between 0 and 1 and a − b is never
                // zero.
                double t = a / (a - b);
                side.Add(new Point2D(pt.X + (nx.X - pt.X) * t, pt.Y + (nx.Y - pt.Y) * t));
            }
        }
        double area = 0;
        for (int i = 0; i < side.Count; i++)
        {
            Point2D a = side[i], b = side[(i + 1) % side.Count];
            area += a.X * b.Y - b.X * a.Y;
        }
        return Math.Abs(area) / 2;
    }

    /// <summary>
    /// Adjusts the length of a bend arm — the arm's far edge in the base body's sketch is moved
    /// along the arm so the arm gets the given outer length, and the model is rebuilt.
    /// </summary>
    private void SetBendLeg(int line, double outer)
    {
        if (_editor is null || BendLeg(line) is not { } leg)
        {
            return;
        }
        // This inverts BendLeg: the requested outer length less the same allowances gives the flat
        // length the arm needs.
        double inner = outer - BendExtra(line) - (leg.Opposite >= 0 ? BendExtra(leg.Opposite) : 0);
        // Arms shorter than half a millimetre are refused, and the sketch is left untouched.
        if (inner < 0.5)
        {
            _status.Text = L.T("Rameno by bylo příliš krátké.");
            _status.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC0, 0x2B, 0x2B));
            return;
        }
        double delta = inner - leg.Len;
        if (Math.Abs(delta) < 1e-6)
        {
            return;
        }
        // The editor must hold the base body's sketch, which is layer 0, before it is edited.
        if (_active != 0)
        {
            ActivateLayer(0);
        }
        Sketch sketch = _editor.Sketch;
        HandBendLine bl = _lines[line];
        // Bend lines are held relative to _origin, but sketch points are absolute, hence the
        // shift.
        Point2D from = new(bl.From.X + _origin.X, bl.From.Y + _origin.Y);
        Point2D shift = new(leg.Normal.X * delta, leg.Normal.Y * delta);

        // A point is on the far edge when its offset along the arm normal equals the arm length to
        // within 0.01 mm.
        bool Near(Point2D p) =>
            Math.Abs((p.X - from.X) * leg.Normal.X + (p.Y - from.Y) * leg.Normal.Y - leg.Len) < 0.01;

        List<SketchEntity> moved = new();
        bool changed = false;
        foreach (SketchEntity entity in sketch.Entities)
        {
            SketchEntity copy = entity;
            switch (entity)
            {
                case SketchLine line2:
                    {
                        // Ends on the arm's far edge move with it; the side edges stretch.
                        bool a = Near(line2.A), b = Near(line2.B);
                        if (a || b)
                        {
                            // The with-expression keeps the line's other properties and moves only
                            // the ends that lie on the far edge.
                            copy = line2 with { A = a ? line2.A + shift : line2.A, B = b ? line2.B + shift : line2.B };
                        }
                        break;
                    }
                case SketchCircle circle:
                    if (Near(circle.Center))
                    {
                        copy = entity.Moved(shift);
                    }
                    break;
                case SketchArc arc:
                    if (Near(arc.Center))
                    {
                        copy = entity.Moved(shift);
                    }
                    break;
                default:
                    // Other entities move whole when all their points lie on the far edge.
                    List<Point2D> pts = entity.Segments().SelectMany(sg => new[] { sg.Start, sg.End }).ToList();
                    if (pts.Count > 0 && pts.All(Near))
                    {
                        copy = entity.Moved(shift);
                    }
                    break;
            }
            // Only new instances count as changes. With nothing moved, the model is not rebuilt
            // and no status is shown.
            if (!ReferenceEquals(copy, entity))
            {
                changed = true;
            }
            moved.Add(copy);
        }
        if (!changed)
        {
            return;
        }
        Sketch updated = sketch with { Entities = System.Collections.Immutable.ImmutableList.CreateRange(moved) };
        _editor.Apply(updated);
        _sketchChanged?.Invoke();
        RebuildFromSketch();
        _status.Text = L.T("Ohyb {0}: délka ramene {1} mm.",
            BendNo(line),
            outer.ToString("0.##", CultureInfo.CurrentCulture));
        _status.Foreground = System.Windows.Media.Brushes.DimGray;
    }

    /// <summary>
    /// Splits the body of the layer along the cut line <c>a</c>–<c>b</c> into two bodies: its
    /// lines, arcs and circles are divided where the line crosses them, and the stretches of the
    /// line inside the top face close both halves. Returns the complaint, or null when the body
    /// was split.
    /// </summary>
    internal string? SplitBody(int layerIndex, Point2D a, Point2D b)
    {
        if (_editor is null || layerIndex < 1 || layerIndex > _solids.Count)
        {
            return L.T("Klikněte na horní plochu tělesa.");
        }
        if ((b - a).Length < 0.5)
        {
            return L.T("Čára řezu je příliš krátká.");
        }
        SolidLayer body = _solids[layerIndex - 1];
        if (body.Locked)
        {
            return L.T("Těleso je zamknuté.");
        }
        if (NotPrism(body) || body.Wall is { } || body.Cut)
        {
            return L.T("Rozdělit jde těleso vysunuté z náčrtu (ne koule, rotační ani vyříznutí).");
        }
        // Only the active body's sketch is in the editor — the sketch of another body would be stale.
        if (layerIndex != _active)
        {
            ActivateLayer(layerIndex);
        }
        SaveActiveSketch();
        Sketch sketch = body.Sketch;
        Point2D dir = b - a;
        double len = dir.Length;
        Point2D u = new(dir.X / len, dir.Y / len);
        Point2D n = new(-u.Y, u.X);
        // The cut is extended 1e5 along both directions, so crossings beyond the clicked end
        // points are still found.
        SketchLine cut = new(new Point2D(a.X - u.X * 1e5, a.Y - u.Y * 1e5), new Point2D(a.X + u.X * 1e5, a.Y + u.Y * 1e5));
        List<SketchEntity> left = new(), right = new();
        double Side(Point2D p) => (p.X - a.X) * n.X + (p.Y - a.Y) * n.Y;
        double Along(Point2D p) => (p.X - a.X) * u.X + (p.Y - a.Y) * u.Y;
        void Put(SketchEntity piece, Point2D mid)
        {
            // A piece whose midpoint lies exactly on the cut goes to the left half.
            if (Side(mid) >= 0)
            {
                left.Add(piece);
            }
            else
            {
                right.Add(piece);
            }
        }
        List<double> cuts = new();
        foreach (SketchEntity entity in sketch.Entities)
        {
            // Construction, perforation, grouped and other entities go whole to one side;
            // dimensions are dropped.
            if (entity is not (SketchLine or SketchArc or SketchCircle)
                || entity.Layer == SketchLayer.Construction || entity.IsPerforation
                || entity.Group is not null)
            {
                CurveSegment? mid0 = entity.Segments().FirstOrDefault();
                if (entity is not SketchDimension)
                {
                    // An entity with no segments is placed by the cut's start point a.
                    Put(entity, mid0 is not null ? mid0.Start : a);
                }
                continue;
            }
            List<Point2D> xs = SketchMath.Intersections(entity, cut).ToList();
            foreach (Point2D x in xs)
            {
                cuts.Add(Along(x));
            }
            switch (entity)
            {
                case SketchLine line:
                    {
                        List<double> ts = xs.Select(new EntityParam { line = line }.LineParam)
                            .Where(t => t > 1e-6 && t < 1 - 1e-6).OrderBy(t => t).ToList();
                        List<Point2D> pts = new() { line.A };
                        foreach (double t in ts)
                        {
                            pts.Add(new Point2D(line.A.X + (line.B.X - line.A.X) * t, line.A.Y + (line.B.Y - line.A.Y) * t));
                        }
                        pts.Add(line.B);
                        for (int i = 0; i + 1 < pts.Count; i++)
                        {
                            // The first piece keeps the original record through the
                            // with-expression. Later pieces copy only Layer and ColorLayer.
                            SketchLine piece = i == 0
                                ? line with { B = pts[1] }
                                : new SketchLine(pts[i], pts[i + 1]) { Layer = line.Layer, ColorLayer = line.ColorLayer };
                            // An uncut line keeps its original instance.
                            if (pts.Count == 2)
                            {
                                piece = line;
                            }
                            Put(piece, new Point2D((pts[i].X + pts[i + 1].X) / 2, (pts[i].Y + pts[i + 1].Y) / 2));
                        }
                        break;
                    }
                case SketchArc arc:
                    {
                        List<double> ts = xs.Select(new EntityParam { arc = arc }.ArcParam).Where(t => t > 1e-6 && t < arc.SweepAngle - 1e-6).OrderBy(t => t).ToList();
                        List<double> angles = new() { 0 };
                        angles.AddRange(ts);
                        angles.Add(arc.SweepAngle);
                        for (int i = 0; i + 1 < angles.Count; i++)
                        {
                            SketchArc piece = angles.Count == 2
                                ? arc
                                : new SketchArc(arc.Center, arc.Radius, arc.StartAngle + angles[i], angles[i + 1] - angles[i])
                                { Layer = arc.Layer, ColorLayer = arc.ColorLayer };
                            double mid = arc.StartAngle + (angles[i] + angles[i + 1]) / 2;
                            Put(piece, new Point2D(arc.Center.X + arc.Radius * Math.Cos(mid), arc.Center.Y + arc.Radius * Math.Sin(mid)));
                        }
                        break;
                    }
                case SketchCircle circle:
                    {
                        if (xs.Count < 2)
                        {
                            // Just kissing the cut — the whole circle stays in one part.
                            Put(circle, circle.Center);
                            break;
                        }
                        // Arcs run between consecutive crossing angles. The last arc wraps to the
                        // first crossing plus 2π, so two crossings give two arcs that cover the
                        // whole circle.
                        List<double> angles = xs.Select(new EntityParam { circle = circle }.CircleParam).OrderBy(t => t).ToList();
                        for (int i = 0; i < angles.Count; i++)
                        {
                            double s = angles[i], e2 = i + 1 < angles.Count ? angles[i + 1] : angles[0] + 2 * Math.PI;
                            SketchArc arc = new(circle.Center, circle.Radius, s, e2 - s)
                            {
                                Layer = circle.Layer,
                                ColorLayer = circle.ColorLayer,
                            };
                            double mid = (s + e2) / 2;
                            Put(arc, new Point2D(circle.Center.X + circle.Radius * Math.Cos(mid), circle.Center.Y + circle.Radius * Math.Sin(mid)));
                        }
                        break;
                    }
            }
        }
        // Distinct only removes exact duplicates. Near-equal crossings are skipped by the 1e-6
        // check below.
        cuts = cuts.OrderBy(t => t).Distinct().ToList();
        // Each stretch between consecutive crossings that lies inside the top face (in the base
        // ring and outside its holes) closes both halves.
        int closes = 0;
        for (int i = 0; i + 1 < cuts.Count; i++)
        {
            if (cuts[i + 1] - cuts[i] < 1e-6)
            {
                continue;
            }
            double tm = (cuts[i] + cuts[i + 1]) / 2;
            Point2D mp = new(a.X + u.X * tm, a.Y + u.Y * tm);
            // The midpoint test tells whether a stretch between crossings lies inside the face.
            // Holes with fewer than three points are ignored.
            if (!InRing(body.BaseRing, mp.X, mp.Y)
                || body.TopHoles.Any(h => h.Count >= 3 && InRing(h, mp.X, mp.Y)))
            {
                continue;
            }
            Point2D p1 = new(a.X + u.X * cuts[i], a.Y + u.Y * cuts[i]);
            Point2D p2 = new(a.X + u.X * cuts[i + 1], a.Y + u.Y * cuts[i + 1]);
            left.Add(new SketchLine(p1, p2));
            right.Add(new SketchLine(p1, p2));
            closes++;
        }
        // Both halves need at least one line or arc, as well as a closing stretch. Otherwise the
        // cut missed the body.
        if (closes == 0 || !left.Any(e => e is SketchLine or SketchArc)
            || !right.Any(e => e is SketchLine or SketchArc))
        {
            return L.T("Čára řezu musí těleso přetnout.");
        }
        SolidLayer second = body.Clone();
        second.Name = body.Name + " " + L.T("(část 2)");
        second.Locked = false;
        second.Sketch = Sketch.Empty.AddRange(right);
        // The list is copied, so later edits to one body's edge cuts do not reach the other.
        second.EdgeCuts = new List<EdgeCut>(body.EdgeCuts);
        body.Sketch = Sketch.Empty.AddRange(left);
        _editor.Load(body.Sketch);
        // layerIndex is 1-based, so inserting at it places the new body directly after the
        // original.
        _solids.Insert(layerIndex, second);
        for (int i = 0; i < _solids.Count; i++)
        {
            // Base references above layerIndex are raised by one to follow the insertion. The new
            // body itself, at list index layerIndex, is skipped.
            if (i != layerIndex && _solids[i].Base > layerIndex)
            {
                _solids[i].Base++;
            }
        }
        Restack();
        RebuildSolids();
        RefreshLayerPanel();
        _sketchChanged?.Invoke();
        return null;
    }

    /// <summary>
    /// The point of the part's surface under the cursor, found by hit testing the 3D view;
    /// null when nothing is hit.
    /// </summary>
    private Vector3? PickSurface(System.Windows.Point at)
    {
        Vector3? found = null;
        VisualTreeHelper.HitTest(_view, null, r =>
        {
            if (r is RayMeshGeometry3DHitTestResult hit)
            {
                Point3D p = hit.PointHit;
                found = new Vector3((float)p.X, (float)p.Y, (float)p.Z);
                // WPF reports hits nearest first, so stopping at the first mesh hit gives the
                // visible surface.
                return HitTestResultBehavior.Stop;
            }
            return HitTestResultBehavior.Continue;
        }, new PointHitTestParameters(at));
        return found;
    }

    /// <summary>
    /// The corner of the flat pattern whose bent position shows nearest the cursor, within 12
    /// pixels. Rays around the cursor are mapped onto the flat pattern to find the candidates.
    /// </summary>
    private Point2D? BentPlateCornerUnder(System.Windows.Point at)
    {
        if (_editor is null || !_hasPart || _lines.Count == 0 || _rayToFlat is null || _mapPoint is null)
        {
            return null;
        }
        // When a layer other than the base is active, the editor holds that layer's sketch, so the
        // saved plate sketch is used instead.
        Sketch plate = _active != 0 ? _plateSketch ?? Sketch.Empty : _editor.Sketch;
        List<Point2D> keyPoints = new();
        foreach (SketchEntity entity in plate.Entities)
        {
            if (!SketchRefs.IsGeometry(entity) || entity.IsPerforation || entity.Layer == SketchLayer.Construction)
            {
                continue;
            }
            foreach (SketchPointRef pr in SketchRefs.KeyPoints(entity))
            {
                Point2D? p = SketchRefs.Point(entity, pr.Role);
                if (p is Point2D pp)
                {
                    keyPoints.Add(pp);
                }
            }
        }
        Point2D? best = null;
        double bestD = 12;
        // There are thirteen sample rays, up to 8 px around the cursor, so a corner on the
        // silhouette can still be reached by a ray that hits the plate.
        foreach ((int ox, int oy) in new[]
        {
            (0, 0), (4, 0), (-4, 0), (0, 4), (0, -4), (4, 4), (-4, 4), (4, -4), (-4, -4),
            (8, 0), (-8, 0), (0, 8), (0, -8),
        })
        {
            Point3D origin;
            Vector3D dir;
            if (!TryRay(new Point(at.X + ox, at.Y + oy), out origin, out dir))
            {
                continue;
            }
            // Ray mapping and bending work relative to _origin, while sketch points are absolute.
            var from = new Vector3((float)(origin.X - _origin.X), (float)(origin.Y - _origin.Y), (float)origin.Z);
            var d = new Vector3((float)dir.X, (float)dir.Y, (float)dir.Z);
            (Point2D Point, float T)? flat = _rayToFlat(from, d);
            if (flat is not { } f)
            {
                continue;
            }
            Point2D hit = new(f.Point.X + _origin.X, f.Point.Y + _origin.Y);
            // The search radius on the flat pattern is about 20 px, but never less than 0.5 mm.
            double tol = Math.Max(0.5, PixelsToMm(new Point(at.X + ox, at.Y + oy), 20));
            foreach (Point2D pr in keyPoints)
            {
                if ((pr - hit).Length > tol)
                {
                    continue;
                }
                Vector3? bendP = _mapPoint(new Point2D(pr.X - _origin.X, pr.Y - _origin.Y));
                if (bendP is null)
                {
                    continue;
                }
                Vector3 world = bendP.Value + new Vector3((float)_origin.X, (float)_origin.Y, 0);
                Point? onScreen = Project(world);
                // Candidates are ranked by the on-screen distance of their bent position. Only a
                // corner strictly closer than 12 px, and closer than the best so far, replaces the
                // current best.
                if (onScreen is null || (onScreen.Value - at).Length >= bestD)
                {
                    continue;
                }
                bestD = (onScreen.Value - at).Length;
                best = pr;
            }
        }
        return best;
    }
}
