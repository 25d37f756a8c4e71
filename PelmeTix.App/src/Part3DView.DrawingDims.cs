using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using PelmeTix.Dxf;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Localization;
using Vector = System.Windows.Vector;

namespace PelmeTix.App;

public sealed partial class Part3DView : UserControl
{
    /// <summary>A drawing-view label ("120" for a rectangle, "Ø12" for a circle)
    /// on the label canvas, positioned and rotated so it reads along the dimension
    /// line; a click lets the typed value drive the size it stands for.</summary>
    private void DimText(Point mid, Vector along, Vector nrm, string text, string tip,
        Action<Border>? edit)
    {
        double angle = Math.Atan2(along.Y, along.X) * 180.0 / System.Math.PI;
        // The angle is folded into -90..90 degrees so the text is never upside down. A line drawn
        // right to left at 180 degrees gets 0 instead.
        if (angle > 90.0) angle -= 180.0;
        else if (angle < -90.0) angle += 180.0;
        var tag = new Border
        {
            Child = new TextBlock { Text = text, Foreground = DimBrush, FontSize = 13, FontWeight = FontWeights.SemiBold },
            Background = DimBackBrush,
            Padding = new Thickness(2, 0, 2, 0),
            ToolTip = tip,
            Cursor = edit != null ? System.Windows.Input.Cursors.IBeam : System.Windows.Input.Cursors.Arrow,
        };
        tag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double w = tag.DesiredSize.Width, h = tag.DesiredSize.Height;
        // The label centre is pushed off the line along the normal by half its height plus 1 px,
        // so the text sits beside the line and does not cross it.
        var center = mid + nrm * (h / 2.0 + 1.0);
        Canvas.SetLeft(tag, center.X - w / 2.0);
        Canvas.SetTop(tag, center.Y - h / 2.0);
        tag.RenderTransformOrigin = new Point(0.5, 0.5);
        tag.RenderTransform = new RotateTransform(angle);
        if (edit != null)
        {
            tag.MouseDown += (_, e) =>
            {
                if (e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
                // Handled keeps the click from reaching the view underneath, which would otherwise
                // start a rotate or select.
                e.Handled = true;
                // The rotation is dropped before editing so the text box is level while typing.
                // The label is rebuilt from scratch on commit or refresh, so nothing needs to be
                // put back.
                tag.RenderTransform = null;
                tag.Background = Brushes.White;
                edit(tag);
            };
        }
        _labels.Children.Add(tag);
    }

    /// <summary>One linear drawing-view dimension between the two part-space ends:
    /// projected extension lines run parallel to the exact segment (so the gap to
    /// the part is constant), with the measured distance above its middle;
    /// clicking the label lets it be edited.</summary>
    private void DrawDimLine(Vector3 m1, Vector3 m2, Vector3 a, Vector3 b, string text, string tip,
        Action<Border>? edit)
    {
        // Each pair of points must project; leave the dimension out otherwise.
        if (Project(m1) is not { } p1 || Project(m2) is not { } p2 || Project(a) is not { } ra
            || Project(b) is not { } rb) return;
        // Extension lines from the part corners out to just past the dimension.
        foreach (var (s, t) in new[] { (p1, ra), (p2, rb) })
        {
            var d = t - s;
            double dl = d.Length;
            // Extension lines shorter than 2 px are skipped. They would vanish into the 2 px gap
            // left at the part.
            if (dl < 2.0) continue;
            d /= dl;
            // Each extension line starts 2 px off the part and runs 5 px past the dimension line.
            DimSegment(s + d * 2.0, t + d * 5.0, 0.8);
        }
        var along = rb - ra;
        double len = along.Length;
        // A dimension that projects to a near-zero length has no direction to draw along and is
        // left out.
        if (len < 1e-6) return;
        along /= len;
        DimSegment(ra, rb, 1.0);
        // Below 26 px there is no room for two inward arrows. The arrows then point inward from
        // outside, and 14 px tails are added beyond each end.
        bool fits = len > 26.0;
        DimArrow(ra, fits ? along : -along);
        DimArrow(rb, fits ? -along : along);
        if (!fits)
        {
            DimSegment(ra, ra - along * 14, 1.0);
            DimSegment(rb, rb + along * 14, 1.0);
        }

        // The label at the middle of the line, on the side away from the part.
        var normal = new Vector(-along.Y, along.X);
        var away = ra + (rb - ra) / 2 - (p1 + (p2 - p1) / 2);
        // Labels go on the side of the line facing away from the part's midpoint. When the line
        // sits almost on the part (offset under 1 px), the label is put on the screen-upper side
        // instead, so it never flips at random.
        if (away.Length > 1.0 ? Vector.Multiply(normal, away) < 0.0 : normal.Y > 0.0) normal = -normal;
        DimText(ra + (rb - ra) / 2, along, normal, text, tip, edit);
    }

    /// <summary>A drawing-view leader at one point: a short diagonal out to a
    /// horizontal shoulder, with the text above the shoulder — for a circle's
    /// diameter, the radius of an edge cut, for what a straight span cannot
    /// show; clicking the text lets its number be edited.</summary>
    private void DrawLeader(Vector3 at, Vector3 toward, string text, string tip, Action<Border>? edit)
    {
        if (Project(at) is not { } a || Project(toward) is not { } b) return;
        var direction = b - a;
        // If both leader points project onto one pixel, the leader falls back to pointing up and
        // to the right on screen (y grows downward).
        if (direction.Length < 1e-6) direction = new Vector(1, -1);
        direction.Normalize();
        var bend = a + direction * 34;
        var tag = new Border
        {
            Child = new TextBlock { Text = text, Foreground = DimBrush, FontSize = 13, FontWeight = FontWeights.SemiBold },
            Background = DimBackBrush,
            Padding = new Thickness(2, 0, 2, 0),
            ToolTip = tip,
            Cursor = edit != null ? System.Windows.Input.Cursors.IBeam : System.Windows.Input.Cursors.Arrow,
        };
        tag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double w = tag.DesiredSize.Width, h = tag.DesiredSize.Height;
        // The shoulder turns to the same side as the diagonal, so the text runs away from the
        // point.
        double side = direction.X >= 0 ? 1 : -1;
        var end = bend + new Vector(side * (w + 6), 0);
        DimSegment(a, bend, 1.0);
        DimSegment(bend, end, 1.0);
        DimArrow(a, direction);
        Canvas.SetLeft(tag, System.Math.Min(bend.X, end.X) + 3);
        // The text is set 1 px above the shoulder and 3 px in from its left end. The shoulder is
        // the text width plus 6 px long.
        Canvas.SetTop(tag, bend.Y - h - 1.0);
        if (edit != null)
        {
            tag.MouseDown += (_, e) =>
            {
                if (e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
                e.Handled = true;
                tag.Background = Brushes.White;
                edit(tag);
            };
        }
        _labels.Children.Add(tag);
    }

    /// <summary>Maps a sketch dimension's points into part-space through the
    /// given mapping and draws it: a radius or diameter as a leader, any other
    /// kind as a linear dimension.</summary>
    private void DrawSketchDimension(SketchDimension d, Func<Point2D, Vector3?> map,
        string text, string tip, Action<Border>? edit)
    {
        bool leader = d.Kind is DimensionKind.Radius or DimensionKind.Diameter;
        if (leader)
        {
            // Along the radius through the centre, over past the circle so the
            // label stands clear.
            var v = d.P2 - d.P1;
            double l = v.Length;
            double dx = d.Location.X - d.P1.X, dy = d.Location.Y - d.P1.Y;
            double dl = Math.Sqrt(dx * dx + dy * dy);
            // If the label location lies on the centre itself, the direction from the centre to P2
            // is used. The lower bound of 1e-9 avoids a divide by zero when P2 is also the centre.
            if (dl < 1e-9)
            {
                v = d.P2 - d.P1;
                dx = v.X;
                dy = v.Y;
                dl = Math.Max(1e-9, Math.Sqrt(dx * dx + dy * dy));
            }
            dx /= dl;
            dy /= dl;
            // The leader starts on the circle at radius l and reaches out by 0.6 of the radius,
            // but at least 2 units. For R10 the end lands at 16 from the centre.
            var a = new Point2D(d.P1.X + dx * l, d.P1.Y + dy * l);
            var b = new Point2D(d.P1.X + dx * (l + Math.Max(2.0, l * 0.6)), d.P1.Y + dy * (l + Math.Max(2.0, l * 0.6)));
            if (map(a) is Vector3 ma && map(b) is Vector3 mb) DrawLeader(ma, mb, text, tip, edit);
            return;
        }
        Point2D s, e;
        if (d.Kind is not (DimensionKind.Horizontal or DimensionKind.Vertical))
        {
            // Along the two end-points: the measured length, and the side of
            // them the dimension reads on is the one the sketch put its line on.
            double dxx = d.P2.X - d.P1.X, dyy = d.P2.Y - d.P1.Y;
            double ll = Math.Sqrt(dxx * dxx + dyy * dyy);
            // Coincident end points give no direction, and no dimension is drawn.
            if (ll < 1e-9) return;
            var nx = -dyy / ll;
            var ny = dxx / ll;
            // s0 is the signed distance of the label location from the measured segment, along its
            // normal. Both ends shift by it, so the drawn line runs parallel to the segment,
            // through the sketch's label.
            double s0 = (d.Location.X - d.P1.X) * nx + (d.Location.Y - d.P1.Y) * ny;
            s = new Point2D(d.P1.X + nx * s0, d.P1.Y + ny * s0);
            e = new Point2D(d.P2.X + nx * s0, d.P2.Y + ny * s0);
        }
        else if (d.Kind == DimensionKind.Horizontal)
        {
            s = new Point2D(d.P1.X, d.Location.Y);
            e = new Point2D(d.P2.X, d.Location.Y);
        }
        else
        {
            // Vertical dimension, drawn at the x where the sketch's own
            // dimension line runs.
            s = new Point2D(d.Location.X, d.P1.Y);
            e = new Point2D(d.Location.X, d.P2.Y);
        }
        if (map(d.P1) is Vector3 m1 && map(d.P2) is Vector3 m2
            && map(s) is Vector3 a3 && map(e) is Vector3 b3)
            DrawDimLine(m1, m2, a3, b3, text, tip, edit);
    }

    /// <summary>Draws the drawing-view dimensions of the extruded bodies: length
    /// and width, height above ground and the size of each rounding or chamfer,
    /// together with the plane-body and circle/arc dimensions.</summary>
    private void AddDrawingDims()
    {
        string F(double v) => v.ToString("0.##", CultureInfo.CurrentCulture);
        static Vector3 V(double x, double y, double z) => new((float)x, (float)y, (float)z);
        // While Drawing is set, no dimensions are added.
        if (Drawing) return;

        // The bodies that get dimensions: visible, solid, extruded profiles.
        var planar = new List<int>();
        for (int i = 0; i < _solids.Count; i++)
        {
            var l = _solids[i];
            if (l.Hidden || l.Cut || l.Wall != null || !l.HasProfile || l.Height <= 0 || l.BaseRing.Count < 3)
                continue;
            planar.Add(i);
        }

        // The radius set is cleared before every pass. Otherwise radii from the last redraw would
        // hide labels.
        _drawnRadii.Clear();

        AddPlaneBodyDims(F);
        // With no extruded body, only the plane-body and circle/arc dimensions are drawn.
        if (planar.Count == 0) { AddCircleArcDims(F); return; }
        // Height above ground is measured from the lowest base of all dimensioned bodies, not from
        // zero.
        double ground = planar.Min(i => _solids[i].Z0);

        // The view direction and the offset of the dimension lines.
        double az = _azimuth * System.Math.PI / 180.0, el = _elevation * System.Math.PI / 180.0;
        double dx = System.Math.Sin(az) * System.Math.Cos(el), dy = -System.Math.Cos(az) * System.Math.Cos(el);
        // The dimension offset is 5% of the view size, but at least 6 units.
        double offset = System.Math.Max(6.0, _size * 0.05);

        var sketched = new HashSet<string>();
        var stacked = new Dictionary<string, int>();

        string tip = L.T("Rozměr tělesa (výkresová kóta) – měnit tažením plochy nebo kótou náčrtu");
        string tipZ = L.T("Výška tělesa od země – klikněte a přepište rozměr (Enter = použít, Esc = zrušit)");
        string tipR = L.T("Zaoblení / sražení hrany – klikněte a přepište rozměr (stejné R se změní u všech hran té úpravy)");
        string tipD = L.T("Rozměr tělesa – klikněte a přepište: tvar se protáhne (vzdálenější polovina se posune, díry zůstanou stejně velké)");
        foreach (int i in planar)
        {
            var l = _solids[i];
            var ring = l.AllRings.SelectMany(r => r).ToList();
            double minX = ring.Min(p => p.X), maxX = ring.Max(p => p.X);
            double minY = ring.Min(p => p.Y), maxY = ring.Max(p => p.Y);
            double bottom = l.Z0;
            double top = l.Z0 + l.Height;
            // Each depth is drawn off on the side facing the viewer.
            double yv = dy < 0 ? minY : maxY; double syv = dy < 0 ? -1 : 1;
            double xv = dx < 0 ? minX : maxX; double sxv = dx < 0 ? -1 : 1;
            // The active sketch's own linear dimensions stand in for the body's
            // length and width.
            bool skipExtent = i + 1 == _active && _editor != null
                && _editor.Sketch.Entities.OfType<SketchDimension>()
                    .Any(d => !d.Ordinate && d.Kind is DimensionKind.Horizontal or DimensionKind.Vertical or DimensionKind.Aligned);
            // A profile made of circles only gets no length and width either.
            if (_solids[i].Sketch.Entities.Any(e => e is SketchCircle)
                && !_solids[i].Sketch.Entities.Any(e => (e is SketchLine or SketchArc) && e.Layer != SketchLayer.Construction))
                skipExtent = true;
            bool stretch = Stretchable(l);
            // The body's extent, kept for the edits of its length and width.
            var dims = new LayerDims
            {
                minX = minX, maxX = maxX, minY = minY, maxY = maxY, li = i, l = l, z1 = top,
                lookup = new LayerLookup { owner = this, ground = ground },
            };
            // The keys round to two decimals, so bodies with the same X or Y extent share one
            // dimension instead of drawing it over and over.
            if (!skipExtent && sketched.Add($"x{minX:0.##}|{maxX:0.##}"))
                DrawDimLine(V(minX, yv, bottom), V(maxX, yv, bottom), V(minX, yv + syv * offset, bottom), V(maxX, yv + syv * offset, bottom),
                    F(maxX - minX), stretch ? tipD : tip, stretch ? dims.EditWidth : null);
            if (!skipExtent && sketched.Add($"y{minY:0.##}|{maxY:0.##}"))
                DrawDimLine(V(xv, minY, bottom), V(xv, maxY, bottom), V(xv + sxv * offset, minY, bottom), V(xv + sxv * offset, maxY, bottom),
                    F(maxY - minY), stretch ? tipD : tip, stretch ? dims.EditDepth : null);

            // Height above ground, once per distinct value: several bodies of the
            // same height draw one bracket.
            if (sketched.Add($"z{top - ground:0.##}"))
            {
                // Project the four footprint corners and pick the leftmost on screen.
                (double x, double y, double sx, double sy)? corner = null;
                double leftmostX = double.MaxValue;
                foreach (var (ax, ay, sgx, sgy) in new[] { (minX, minY, -1.0, -1.0), (maxX, minY, 1.0, -1.0), (minX, maxY, -1.0, 1.0), (maxX, maxY, 1.0, 1.0) })
                {
                    // The leftmost projected corner is kept, so the height bracket stands at the
                    // left edge of the body on screen.
                    if (Project(V(ax, ay, bottom)) is not { } q || q.X >= leftmostX) continue;
                    leftmostX = q.X;
                    corner = (ax, ay, sgx, sgy);
                }
                if (corner is { } n && Project(V(n.x, n.y, bottom)) is { } nb
                    && Project(V(n.x + n.sx * 10, n.y, bottom)) is { } ex
                    && Project(V(n.x, n.y + n.sy * 10, bottom)) is { } ey)
                {
                    // Offset along X when the X edge runs less to the right on screen than the Y edge.
                    bool alongX = ex.X - nb.X <= ey.X - nb.X;
                    // Bodies sharing a corner column stack their brackets outward.
                    string key = $"{n.x:0.#}|{n.y:0.#}";
                    int level = stacked.TryGetValue(key, out int k) ? k : 0;
                    stacked[key] = level + 1;
                    // Each further bracket at the same corner column goes out by another 0.9
                    // offsets. The first sits at one offset, the second at 1.9.
                    double s = offset * (1.0 + level * 0.9);
                    double ox = alongX ? n.sx * s : 0, oy = alongX ? 0 : n.sy * s;
                    DrawDimLine(V(n.x, n.y, ground), V(n.x, n.y, top), V(n.x + ox, n.y + oy, ground), V(n.x + ox, n.y + oy, top), F(top - ground), tipZ, b => EditDrawingDim(b, top - ground, v => SetBodyHeightFromGround(l, top - ground, v)));
                }
            }

            // A leader for each rounding or chamfer cut.
            foreach (var cut in l.EdgeCuts)
            {
                // Only cuts with at least two path points get a leader. Weld and rim cuts get
                // none.
                if (cut.Path.Count < 2 || cut.Weld || cut.Rim) continue;
                var mid = cut.Path.Count == 2
                    ? new Point2D((cut.Path[0].X + cut.Path[1].X) / 2, (cut.Path[0].Y + cut.Path[1].Y) / 2)
                    : cut.Path[cut.Path.Count / 2];
                var nb = cut.Path[Math.Max(0, cut.Path.Count / 2 - 1)];
                var na = cut.Path[Math.Min(cut.Path.Count - 1, cut.Path.Count / 2 + (cut.Path.Count == 2 ? 1 : 0))];
                double ux = na.X - nb.X, uy = na.Y - nb.Y, ul = Math.Sqrt(ux * ux + uy * uy);
                if (ul < 1e-9) continue;
                double nx = -uy / ul, ny = ux / ul;
                // The normal is flipped when a point half a unit along it lies inside the base, so
                // the normal always points out of the body.
                if (l.InBase(mid.X + nx * 0.5, mid.Y + ny * 0.5)) { nx = -nx; ny = -ny; }
                // The leader points at the middle of the rounding and leads out away from the body.
                double R = Math.Min(cut.Radius, l.Height);
                // j = R(1 − √½) places the arrow on the 45° point of a rounding. For R10, j is
                // about 2.93 in from both faces.
                double j = R * (1 - Math.Sqrt(0.5));
                double jz = cut.Top ? top - j : bottom + j;
                var at = V(mid.X - nx * j, mid.Y - ny * j, jz);
                var away = V(mid.X + nx * R, mid.Y + ny * R, cut.Top ? top + R : bottom - R);
                // One label per body, size and kind.
                if (!sketched.Add($"e{i}|{cut.Radius:0.##}|{cut.Chamfer}")) continue;
                // A radius already labelled on this body is not repeated.
                if (!cut.Chamfer && !_drawnRadii.Add($"r{cut.Radius:0.##}|{i}")) continue;
                // Each edit holds its own cut and layer.
                var cutDims = new EdgeCutDims { cut0 = cut, layer0 = l, dims = dims };
                DrawLeader(at, away, cut.Chamfer ? F(cut.Radius) + " × 45°" : "R" + F(cut.Radius),
                    tipR, l.Locked ? null : cutDims.EditRadius);
            }
        }
        AddCircleArcDims(F);
    }

    /// <summary>Type a dimension value onto a drawing-view label in place
    /// (a click opens it): Enter — or leaving the box — applies it and
    /// drags its part there; Escape puts the old number back.</summary>
    private void EditDrawingDim(Border tag, double current, Action<double> apply)
    {
        // The flag is set before the box appears. This is how LostKeyboardFocus tells an open edit
        // from one already closed by Enter or Escape.
        _editingLabel = true;
        var box = PlainBox(64.0);
        box.Text = current.ToString("0.##", CultureInfo.CurrentCulture);
        tag.Child = box;
        box.KeyDown += (_, e) =>
        {
            // Enter with text that will not parse does nothing, and the box stays open.
            if (e.Key == System.Windows.Input.Key.Enter && double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double v))
            { _editingLabel = false; Commit(() => apply(v)); }
            else if (e.Key == System.Windows.Input.Key.Escape)
            { _editingLabel = false; UpdateLabels(); }
        };
        box.LostKeyboardFocus += (_, _) =>
        {
            // Once Enter or Escape has closed the edit, the focus loss that follows must not apply
            // it a second time.
            if (!_editingLabel) return;
            _editingLabel = false;
            if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double v)) Commit(() => apply(v));
            else UpdateLabels();
        };
        // Focus is deferred to Input priority, so it lands after the box is in the tree and after
        // the mouse click that opened it.
        box.Dispatcher.BeginInvoke(() => { box.Focus(); box.SelectAll(); },
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Changes a body's height by the difference between the typed and
    /// the current height above ground, then restacks and rebuilds it.</summary>
    private void SetBodyHeightFromGround(SolidLayer layer, double current, double wanted)
    {
        if (layer.Locked) return;
        // The height changes by the difference, so the base Z stays where it is. The result is
        // rounded to 4 decimals.
        double h = Math.Round(layer.Height + (wanted - current), 4);
        // Heights below 0.1 are refused and leave the body as it was.
        if (h < 0.1) return;
        layer.Height = h;
        Restack();
        RebuildLayer(layer);
        RefreshLayerPanel();
    }

    /// <summary>Sets the size of a rounding or chamfer from its drawing dimension,
    /// on every cut of the body that matches it; a rounding is kept within the
    /// body's height.</summary>
    private void SetEdgeCutRadius(SolidLayer layer, EdgeCut cut, double value)
    {
        // A cut that is no longer in the layer is ignored. The layer may have been rebuilt since
        // the label was drawn.
        if (layer.Locked || value <= 0.01 || !layer.EdgeCuts.Contains(cut)) return;
        // A rounding is capped at the body height, with a floor of 0.1. A chamfer is not capped.
        double r = cut.Chamfer ? value : Math.Min(value, Math.Max(0.1, layer.Height));
        for (int i = 0; i < layer.EdgeCuts.Count; i++)
        {
            var c = layer.EdgeCuts[i];
            // Every cut of the same kind, face, size and flags gets the new radius. That is why
            // the tooltip says the same R changes on all edges of that cut.
            if (c.Top == cut.Top && c.Chamfer == cut.Chamfer && Math.Abs(c.Radius - cut.Radius) < 1e-9
                && c.Rim == cut.Rim && c.Weld == cut.Weld)
                layer.EdgeCuts[i] = c with { Radius = r };
        }
        RebuildLayer(layer);
    }

    /// <summary>Sets a circle's diameter in a layer's sketch (the live one for
    /// the active layer) and rebuilds the layer.</summary>
    private void SetCircleDiameter(int index, SketchCircle circle, double diameter)
    {
        // index is 1-based. Layer index − 1 is the solid in the list.
        if (diameter <= 0.01 || index < 1 || index > _solids.Count) return;
        var layer = _solids[index - 1];
        // The active layer is edited through the live editor sketch, so the change is not lost on
        // the editor's next write.
        var sk = index == _active && _editor != null ? _editor.Sketch : layer.Sketch;
        if (sk.Entities.FirstOrDefault(e => e.Id == circle.Id) is not SketchCircle c) return;
        SetLayerSketch(index, sk.Replace(c with { Radius = diameter / 2.0 }));
        RebuildLayer(layer);
    }
}
