/*
 * Recomputes the hand-bent part from the bend lines, the thickness and the fields in the panel,
 * then refreshes the flat plan, the 3D model, the labels and the status text from the result.
 * Recompute re-snaps stored 3D dimensions to a new thickness and can move the bend lines so the
 * remembered outer legs stay the same. It then parses each bend row into a HandBendSetting and
 * runs HandBendSimulation. DrawPlan sets _planX, _planY and _planScale, which ToPlan, FromPlan and
 * PlanClick then share. UpdateLabels draws sketch dimensions through a point mapping chosen by the
 * active layer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PelmeTix.Dxf;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;
using PelmeTix.Editor;

namespace PelmeTix.App;

/// <summary>Ruční ohýbačka: do rozvinutého dílu uvnitř vnějšího kruhu se zadá ohyb 1..8.
/// Část s menším číslem zůstane ležet, ta s větším se podle polohy čáry otočí o nastavený
/// úhel. Živě v půdorysu i v 3D (suchý zip) se vidí úhly, ohnutý tvar, vnější rozměr a
/// případné srážky částí; roh bez odlehčení každý zvlášť nejde ohnout a zůstane v celku.</summary>
public sealed partial class Part3DView : UserControl
{
    /// <summary>
    /// Every result shown on screen is rebuilt here, so it has to run again after any change to
    /// thickness, angles, lines or the fixed point.
    /// </summary>
    void Recompute()
    {
        // změna tloušťky: v 3D vytvořený profil (pron2d/krk) má svůj rovinný výškový kus tam,
        // kam byl vytažen, ne na polovinu nové tloušťky – podle tloušťky, pro kterou byl
        // profil uložen, najdu jeho strany a přichytím je k polovině právě zadané tloušťky.
        // (Bez toho 8 mm vytažek po změně na 25 mm dál „seděla" na 4 mm a v ruce se
        // neohýbala.)
        double thick = Thickness;
        // This runs only when a previous thickness is known, differs from the current one, and
        // there are stored 3D dimensions. Example: going from 8 to 25 mm gives oldHalf 4 and
        // newHalf 12.5. An end at Z 4.02 moves to 12.5, one at -3.99 moves to -12.5, and one at Z
        // 0 stays.
        if (!double.IsNaN(_dimsThickness) && Math.Abs(thick - _dimsThickness) > 1e-9 && _dims3d.Count > 0)
        {
            float oldHalf = (float)(_dimsThickness / 2), newHalf = (float)(thick / 2);
            Vector3 Fix(Vector3 p)
            {
                if (Math.Abs(p.Z - oldHalf) < 0.05f) { p.Z = newHalf; return p; }
                if (Math.Abs(p.Z + oldHalf) < 0.05f) { p.Z = -newHalf; return p; }
                return p; // nepatří nikam k profilu – nechám
            }
            for (int i = 0; i < _dims3d.Count; i++)
                _dims3d[i] = (Fix(_dims3d[i].A), Fix(_dims3d[i].B));
        }
        // The thickness is stored before the no-part return, so the next call always compares
        // against the latest value.
        _dimsThickness = thick;
        // Without a part, the model and both mapping delegates are cleared. This stops
        // UpdateLabels from mapping through a stale bent model.
        if (!_hasPart)
        {
            _bendModel = null; _mapPoint = null; _rayToFlat = null;
            ShowModel(null, resetView: true);
            DrawPlan();
            UpdateLabels();
            _status.Text = _solids.Any(l => l.HasProfile || l.Sketch.Entities.Count > 0) ? ""
                : L.T("Nakreslete uzavřený obrys dílu – hned se zobrazí jako plech.");
            _status.Foreground = Brushes.Gray;
            RebuildSolids();
            return;
        }

        // The stamp joins thickness, radius, K-factor, the angle texts and the per-bend radius
        // texts. The legs are re-fitted only when it differs from the _legParams saved by the last
        // full run.
        string stamp = string.Join('|', Thickness, Radius, KFactor,
            string.Join(';', _settings.Select(x => x.Angle.Text)), string.Join(';', _bendR.Select(x => x.Text)));
        // Nová síla / jiný ohyb: rozvin se přepočítá pro novou sílu a ohyby se posunou tak,
        // aby vnější rozměry zůstaly stejné.
        if (!_legAdjusting && _keepOuter.IsChecked == true && _unfold.IsChecked != true
            && _legParams != null && _legParams != stamp
            && _legOuter.Count == _lines.Count && _legOuter.Count > 0 && _editor != null)
        {
            // The targets are copied first because _legOuter is reassigned further down whenever
            // _legAdjusting is off.
            var savedOuter = _legOuter.ToList();
            _legAdjusting = true;
            // Angles are parsed before the adjustment so _bendAngles already holds the new values.
            // Text that cannot be parsed counts as 90.
            _bendAngles = _settings.Select(x => { double a; return double.TryParse(x.Angle.Text.Replace(',', '.').Replace('−', '-'), NumberStyles.Float, CultureInfo.InvariantCulture, out a) ? a : 90d; }).ToList();
            try
            {
                for (int j = 0; j < savedOuter.Count && j < _lines.Count; j++)
                    if (savedOuter[j] > 0) SetBendLeg(j, savedOuter[j]);
            }
            finally { _legAdjusting = false; }
            // Saving the stamp stops the same parameters from triggering another adjustment.
            _legParams = stamp;
            // Only a status that already shows text is replaced by this notice.
            if (_status.Text.Length > 0) _status.Text = L.T("Rozvin přepočítán pro novou sílu / ohyb – vnější rozměry zůstaly.");
        }
        _lastThickness = Thickness; _lastEngrave = EngraveDepth; _lastRadius = Radius;

        var settings = new List<HandBendSetting>();
        for (int i = 0; i < _settings.Count; i++)
        {
            // Commas and the Unicode minus are normalised and the text is parsed with the
            // invariant culture. So "−45,5" reads as -45.5, and unparsable text gives 90.
            double a = double.TryParse(_settings[i].Angle.Text.Replace(',', '.').Replace('−', '-'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 90;
            // Zadané pořadí ohybu (0 = bez pořadí).
            int order = i < _bendOrder.Count && int.TryParse(_bendOrder[i].Text.Trim(), out var ord) && ord > 0 ? ord : 0;
            // Index 0 in the direction combo means bending up.
            bool up = _settings[i].Dir.SelectedIndex == 0;
            // A negative angle flips the direction. For example, -45 with "up" becomes 45 bending
            // down.
            if (a < 0) { up = !up; a = -a; }
            // Angles are capped at 180, so an entered 200 is simulated as 180.
            a = Math.Min(a, 180);
            // Rozvin: úhel 0, díl zůstane rovný.
            settings.Add(new HandBendSetting(i, up, _unfold.IsChecked == true ? 0d : a, BendRadiusOverride(i), order));
        }

        // This list holds the entered magnitudes, capped at 180, even in unfold mode, where the
        // simulation itself receives 0.
        _bendAngles = settings.Select((x, i) => Math.Min(180d, Math.Abs(
            double.TryParse(_settings[i].Angle.Text.Replace(',', '.').Replace('−', '-'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 90))).ToList();
        HandBendResult result;
        // On these two exception types the message is shown and the method returns. The previous
        // plan, model and labels stay as they were.
        try { result = HandBendSimulation.Run(_geometry, Thickness, settings, _fixedPoint, EngraveDepth, Radius, KFactor); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            _status.Text = ex.Message;
            return;
        }
        DrawPlan();
        for (int i = 0; i < _hints.Count; i++)
        {
            // The hint adds BendExtra to the line-to-edge distance. It is rewritten on every run,
            // so it follows the current thickness and radius.
            double ext = BendExtra(i);
            _hints[i].Text = L.T("Vnější rozměr po ohnutí = vzdálenost čáry od hrany + {0} mm (chcete-li daný vnější rozměr, čáru o tolik přisuňte k hraně).", ext.ToString("0.##", CultureInfo.CurrentCulture));
        }
        // Boxes with keyboard focus are skipped so a value being typed is not overwritten. A null
        // BendLeg leaves the old text.
        for (int i = 0; i < _legBoxes.Count; i++)
            if (!_legBoxes[i].IsKeyboardFocusWithin && BendLeg(i) is { } lg) _legBoxes[i].Text = lg.Outer.ToString("0.##", CultureInfo.CurrentCulture);
        foreach (var (box, line, along) in _baseBoxes)
        {
            if (box.IsKeyboardFocusWithin) continue;
            // "along" picks the base length, otherwise the outer size of the base span. A null
            // result leaves the box unchanged.
            double? len = along ? BaseLength(line) : BaseSpan(line)?.Outer;
            if (len is { } full) box.Text = full.ToString("0.##", CultureInfo.CurrentCulture);
        }
        // Each line's outer leg is remembered, or 0 where BendLeg gives nothing. Zero entries are
        // skipped by the leg-keeping adjustment above. Nothing is recorded in unfold mode.
        if (!_legAdjusting && _unfold.IsChecked != true)
            _legOuter = Enumerable.Range(0, _lines.Count).Select(i => BendLeg(i) is { } ll ? ll.Outer : 0d).ToList();
        // The saved parameters match the stamp format, so the next call can tell whether
        // thickness, radius or angles changed.
        if (!_legAdjusting && _unfold.IsChecked != true)
            _legParams = string.Join('|', Thickness, Radius, KFactor,
                string.Join(';', _settings.Select(x => x.Angle.Text)), string.Join(';', _bendR.Select(x => x.Text)));
        // ShowModel resets the view only when no bent model existed before, so later recomputes
        // keep the camera.
        bool firstModel = _bendModel == null;
        _bendModel = result.Model;
        UpdateGrid(force: true);
        RebuildEdges();
        // The mapping delegates are set before UpdateLabels, which maps sketch dimensions through
        // _mapPoint.
        _mapPoint = result.MapPoint;
        _rayToFlat = result.RayToFlat;
        ShowModel(result.Model, firstModel);
        UpdateLabels();
        // With no bend lines there are no issues to report, so the status is cleared.
        if (result.Lines.Count == 0)
        {
            _status.Text = "";
            if (_active == 0) _planeZ = PlateTop();
            RebuildSolids();
            return;
        }
        _lastIssueCount = result.Issues.Count;

        var msgs = new List<string>();
        foreach (var issue in result.Issues)
        {
            // Each issue is turned into one message. Any kind other than overlap or closed loop is
            // reported as a dashed line that does not split the part.
            string who = L.T("ohyb {0}", BendNo(issue.BendIndex));
            msgs.Add(issue.Kind switch
            {
                HandBendIssueKind.Overlap => L.T("Srážka: ohnuté části plechu se dostanou do sebe ({0}, asi při {1} % ohybu, u bodu {2} × {3} mm).", who, issue.ProgressPercent.ToString("0", CultureInfo.CurrentCulture), issue.Where.X.ToString("0", CultureInfo.CurrentCulture), issue.Where.Y.ToString("0", CultureInfo.CurrentCulture)),
                HandBendIssueKind.ClosedLoop => L.T("Roh bez odlehčení: část u bodu {0} × {1} mm leží mezi dvěma ohyby a nejde ohnout oběma najednou – vyřízněte roh.", issue.Where.X.ToString("0", CultureInfo.CurrentCulture), issue.Where.Y.ToString("0", CultureInfo.CurrentCulture)),
                _ => L.T("Čárkovaná čára ({0}) díl nerozdělí – musí vést z hrany na hranu.", who),
            });
        }
        string note = "";
        if (result.Model is { } m)
        {
            // The bounds of the bent model give the outer size after bending. The flat size comes
            // from the geometry itself.
            var (mn, mx) = m.Bounds;
            note = "\n" + L.T("Rozměry po ohnutí: {0} × {1} × {2} mm (rozvinutý díl: {3} × {4} mm).", (mx.X - mn.X).ToString("0.#", CultureInfo.CurrentCulture), (mx.Y - mn.Y).ToString("0.#", CultureInfo.CurrentCulture), (mx.Z - mn.Z).ToString("0.#", CultureInfo.CurrentCulture), _geometry.WidthMm.ToString("0.#", CultureInfo.CurrentCulture), _geometry.HeightMm.ToString("0.#", CultureInfo.CurrentCulture));
        }
        if (_active == 0) _planeZ = PlateTop();
        RebuildSolids();
        // Distinct drops identical messages, for example the same overlap reported twice.
        _status.Text = (msgs.Count == 0 ? L.T("Bez srážek – díl jde v ruce ohnout. Plošek: {0}.", result.FaceCount) : string.Join("\n", msgs.Distinct())) + note;
        // The text is green when there are no issues and red otherwise.
        _status.Foreground = msgs.Count == 0
            ? new SolidColorBrush(Color.FromRgb(0x1B, 0x7F, 0x3B))
            : new SolidColorBrush(Color.FromRgb(0xC0, 0x2B, 0x2B));
    }

    void Select(int index)
    {
        // Reselecting the same line skips the redraw.
        if (_selected == index) return;
        _selected = index;
        DrawPlan();
    }

    /// <summary>
    /// Canvas Y runs down. With _planY 300 and a scale of 2, part y 10 lands at canvas y 280.
    /// </summary>
    Point ToPlan(double x, double y) => new(_planX + x * _planScale, _planY - y * _planScale);
    /// <summary>
    /// This is the exact inverse of ToPlan and uses the same offsets and scale.
    /// </summary>
    Point2D FromPlan(Point p) => new((p.X - _planX) / _planScale, (_planY - p.Y) / _planScale);

    /// <summary>
    /// A brush from the theme resource is used when present, otherwise the fallback.
    /// </summary>
    Brush Res(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    void DrawPlan()
    {
        _plan.Children.Clear();
        if (!_hasPart) return;
        var (minX, minY, maxX, maxY) = _geometry.Outer.Bounds;
        _bounds = (minX, minY, maxX, maxY);
        // Width and height have a floor of 1, so a degenerate outline cannot divide by zero in the
        // scale.
        double w = Math.Max(1, maxX - minX), h = Math.Max(1, maxY - minY);
        // A 15 px margin is kept on each side. Example: a 430×330 canvas and a 200×100 part give
        // min(2, 3) = 2.
        _planScale = Math.Min((_plan.Width - 30) / w, (_plan.Height - 30) / h);
        // The part bounds are centred on the canvas, with minX and minY shifted onto the scaled
        // origin.
        _planX = (_plan.Width - w * _planScale) / 2 - minX * _planScale;
        _planY = (_plan.Height + h * _planScale) / 2 + minY * _planScale;
        var grey = Res("SN.Text", Brushes.Gray);
        var fill = Res("SN.Accent", Brushes.DodgerBlue);
        // DXF má Y nahoru, plátno dolů: Y = _planY − y · měřítko.

        void Poly(Contour c, Brush stroke, Brush back)
        {
            var poly = new System.Windows.Shapes.Polygon { Stroke = stroke, StrokeThickness = 1.2, Fill = back };
            // The flattening tolerance is the larger size divided by 400, but at least 0.05. A
            // part 200 mm wide gives 0.5.
            foreach (var p in c.Flatten(Math.Max(0.05, Math.Max(w, h) / 400), true)) poly.Points.Add(ToPlan(p.X, p.Y));
            _plan.Children.Add(poly);
        }
        Poly(_geometry.Outer, grey, new SolidColorBrush(Color.FromArgb(28, 128, 160, 220)));
        // Holes are filled with the background on top of the tinted outer fill, so they appear cut
        // out.
        foreach (var hole in _geometry.Holes) Poly(hole, grey, Res("SN.Background", Brushes.White));

        // Místo, které zůstane ležet, s popisem.
        if (_fixedPoint is { } f)
        {
            var p = ToPlan(f.X, f.Y);
            var mark = new TextBlock { Text = L.T("zůstane ležet"), FontSize = 10, Foreground = fill };
            // The label is shifted so its text sits roughly centred on the fixed point.
            Canvas.SetLeft(mark, p.X - 28); Canvas.SetTop(mark, p.Y - 7);
            _plan.Children.Add(mark);
        }

        for (int i = 0; i < _lines.Count; i++)
        {
            var line = _lines[i];
            bool sel = i == _selected, up = BendUp(i);
            // The selected line is drawn in the accent colour and thicker, and every bend line is
            // dashed.
            var seg = new Line { X1 = ToPlan(line.From.X, line.From.Y).X, Y1 = ToPlan(line.From.X, line.From.Y).Y,
                X2 = ToPlan(line.To.X, line.To.Y).X, Y2 = ToPlan(line.To.X, line.To.Y).Y,
                Stroke = sel ? fill : Brushes.DarkOrange, StrokeThickness = sel ? 3 : 2, StrokeDashArray = [4, 2] };
            _plan.Children.Add(seg);
            var mid = ToPlan((line.From.X + line.To.X) / 2, (line.From.Y + line.To.Y) / 2);
            var tag = new Border { Background = sel ? fill : Brushes.DarkOrange, CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 0, 4, 0),
                Child = new TextBlock { Text = BendNo(i) + (up ? " ▲" : " ▼"), FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White } };
            Canvas.SetLeft(tag, mid.X - 14); Canvas.SetTop(tag, mid.Y - 9);
            _plan.Children.Add(tag);
        }
    }

    /// <summary>
    /// A click within 7 px of a bend line selects the nearest one. Any other click moves the fixed
    /// point.
    /// </summary>
    void PlanClick(object? sender, MouseButtonEventArgs e)
    {
        var pos = e.GetPosition(_plan);
        int best = -1; double bestDist = 7;
        for (int i = 0; i < _lines.Count; i++)
        {
            var a = ToPlan(_lines[i].From.X, _lines[i].From.Y); var b = ToPlan(_lines[i].To.X, _lines[i].To.Y);
            double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
            // t is the projection of the click onto the segment, and a zero-length line uses its
            // start point. Clamping t to 0..1 measures the distance to the segment, not to the
            // infinite line.
            double t = len2 == 0 ? 0 : ((pos.X - a.X) * dx + (pos.Y - a.Y) * dy) / len2;
            t = Math.Clamp(t, 0, 1);
            double dist = Math.Sqrt(Math.Pow(pos.X - (a.X + t * dx), 2) + Math.Pow(pos.Y - (a.Y + t * dy), 2));
            if (dist < bestDist) { bestDist = dist; best = i; }
        }
        // Selecting a line focuses its direction combo so it can be changed at once.
        if (best >= 0) { Select(best); _settings[best].Dir.Focus(); return; }
        // The click is turned back into part coordinates, and a full recompute decides which side
        // stays flat.
        _fixedPoint = FromPlan(pos);
        Recompute();
    }

    void UpdateLabels()
    {
        // Clearing the labels while an inline edit sits in them would discard the editor.
        if (_editingLabel) return; // textové pole s přepisem je právě v kótě – nezahazovat
        _labels.Children.Clear();
        UpdateHeightLabel();
        AddMeasureLabels();
        if (_editor == null) return;
        if (_showDims && _active == 0) AddBendLegLabels();
        else if (_showDims) AddThicknessLabel();
        // Drawing dimensions are left out while a pan or orbit has actually moved.
        if (_showDims && !(_gMoved && _gesture is Gesture.Pan or Gesture.Orbit)) AddDrawingDims();
        // On the base layer nothing more can be mapped until a bent model and mapping exist.
        if (_active <= 0 && (_mapPoint == null || _bendModel == null))
            return;
        if (_gMoved && _gesture is Gesture.Pan or Gesture.Orbit)
            return;
        // The dimension open in the edit pill is skipped, so it is not drawn twice.
        bool keepOpen = _dimPillTag != null && _pillLayer.Children.Contains(_dimPillTag);
        foreach (var d in _editor.Sketch.Entities.OfType<SketchDimension>())
        {
            // Ordinate and aligned dimensions are never drawn here.
            if (d.Ordinate || d.Kind == DimensionKind.Aligned) continue;
            if (keepOpen && d.Id == _dimPillId) continue;
            // Skryté výkresové rozměry se ukazují jen při kreslení nebo když jsou vybrané.
            if (!_showDims && !Drawing && !_editor.Selection.Contains(d.Id)) continue;
            Func<Point2D, Vector3?> map;
            // Layer points go onto the wall plane when the layer has a wall. Otherwise they go to
            // the top of a raised, non-cut layer, or to _planeZ.
            if (_active > 0)
            {
                var lay = _solids[_active - 1];
                if (lay.Wall is { } wr) map = p => WallPoint(wr, p);
                else { double planeZ = lay.Height > 0 && !lay.Cut ? lay.Z0 + lay.Height : _planeZ; map = p => LiftPoint(p, planeZ); }
            }
            else
            {
                // Sketch points are shifted by the origin into the simulation's frame, and the
                // mapped 3D point is shifted back in X and Y.
                var off = new Vector3((float)_origin.X, (float)_origin.Y, 0);
                map = p => { var pp = _mapPoint!(new Point2D(p.X - _origin.X, p.Y - _origin.Y)); return pp == null ? null : pp + off; };
            }
            // Radius dimensions get an "R" prefix and diameter dimensions get "Ø".
            string pre = d.Kind == DimensionKind.Radius ? "R" : d.Kind == DimensionKind.Diameter ? "Ø" : "";
            string core = pre + d.Value.ToString("0.##", CultureInfo.CurrentCulture);
            // Parentheses mark a measured (non-driving) value.
            string label = d.Driving ? core : "(" + core + ")"; // závorky = měřená kóta
            var id = d.Id;
            string hint = d.Driving
                ? L.T("Klikněte a přepište rozměr – změní se tvar i výkres ve 2D CAD. Smazat číslo + Enter = smazat kótu.")
                : L.T("Měřená kóta (rozměr určují jiné kóty). Přepsáním převezme řízení: tvar se změní a kóta, se kterou si odporuje, bude měřená. Smazat číslo + Enter = smazat kótu.");
            DrawSketchDimension(d, map, label, hint,
                tg => EditLabel(tg, id, core));
        }
    }

    /// <summary>Zmražený jednobarevný štětec.</summary>
    static Brush MakeFrozenBrushStatic(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>Bod na stěně: u = vodorovně podél stěny, v = nahoru od paty stěny.</summary>
    static Vector3 WallPoint(WallRef w, Point2D p) =>
        new((float)(w.A.X + w.Dir.X * p.X), (float)(w.A.Y + w.Dir.Y * p.X), (float)(w.ZBase + p.Y));

    /// <summary>Kótovací čára do vrstvy popisků.</summary>
    void DimSegment(Point a, Point b, double thickness)
    {
        // Segments go on the label layer without hit testing, so they never catch clicks meant for
        // the view.
        var layer = _labels.Children;
        layer.Add(new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = DimBrush, StrokeThickness = thickness, IsHitTestVisible = false });
    }

    /// <summary>Plný kótovací hrot (šipka) se špičkou v bodě tip; dir míří od špičky dozadu.</summary>
    void DimArrow(Point tip, System.Windows.Vector dir)
    {
        // With a unit dir, the head is 9 px long and 5.2 px wide. The base sits 9 px behind the
        // tip, 2.6 px to each side.
        var perp = new System.Windows.Vector(-dir.Y, dir.X);
        var back = tip + dir * 9;
        var arrow = new System.Windows.Shapes.Polygon { Fill = DimBrush, IsHitTestVisible = false };
        arrow.Points.Add(tip);
        arrow.Points.Add(back + perp * 2.6);
        arrow.Points.Add(back - perp * 2.6);
        _labels.Children.Add(arrow);
    }
}
