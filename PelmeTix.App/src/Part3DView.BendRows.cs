/*
 * Builds the bend panel of the 3D part view and turns edits made there back into changes of the 2D
 * sketch. FillRows finds the perforation lines and merges parallel lines that share an endpoint
 * into one bend. It then creates one row per bend for direction, angle, radius, order and leg
 * length, keeping values from the previous build. AddBaseRows adds width and length boxes for the
 * flat base face. Pressing Enter in those boxes runs SetBaseSpan or SetBaseLength. Each measures
 * the face with BaseSpan or BaseLength and calls ShiftSketchBeyond to move everything past a cut
 * line by the difference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using PelmeTix.Domain;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.App;

public sealed partial class Part3DView : UserControl
{
    /// <summary>
    /// Keeps _settings, _bendR, _bendOrder, _legBoxes and _hints as parallel lists with one entry
    /// per found line, so any line index can be used in all of them. A merged line reuses the same
    /// control objects as its first line.
    /// </summary>
    private void FillRows()
    {
        // Rozpis se staví znovu: nastavení dosavadních čar se předem přečtou
        // a po stavbě se zase nastaví.
        IReadOnlyList<HandBendLine> lines = _hasPart ? HandBendSimulation.FindLines(_geometry) : Array.Empty<HandBendLine>();
        // Endpoints are stored with the old _linesOrigin added, so rows still match by sketch
        // position after _origin changes between builds.
        var chosen = new List<(Point2D A, Point2D B, int Dir, string Deg, string R, string Order)>();
        // Merged lines share their first line's settings objects, so their entries record the same
        // values as that line.
        for (int i = 0; i < _settings.Count && i < _lines.Count; i++)
            chosen.Add((_lines[i].From + _linesOrigin, _lines[i].To + _linesOrigin, _settings[i].Dir.SelectedIndex, _settings[i].Angle.Text,
                i < _bendR.Count ? _bendR[i].Text : "", i < _bendOrder.Count ? _bendOrder[i].Text : ""));
        // Must be assigned before AddBaseRows runs, because AddBaseRows and the base helpers read
        // _lines rather than the local list.
        _lines = lines;
        _linesOrigin = _origin;

        _rows.Children.Clear();
        _settings.Clear();
        _hints.Clear();
        _legBoxes.Clear();
        _baseBoxes.Clear();
        _bendR.Clear();
        _bendOrder.Clear();
        // With no lines every list stays empty, and BendUp then reports up for any index.
        if (lines.Count == 0)
        {
            _rows.Children.Add(new TextBlock { Text = L.T("Díl nemá čárkovanou čáru (perforaci) – zobrazí se plochý s tloušťkou plechu. Ohyb přidáte nástrojem Perforace (ohyb) ve 2D CAD."),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
            return;
        }
        // The base rows are added to _rows before any bend row, so they appear above the bends.
        AddBaseRows(lines.Select(l => l.Index).ToList());
        // Sendvičová perforace = dvě čáry ležící nad sebou = jeden ohyb, ne dva.
        _bendNo = new int[lines.Count];
        // clone and _bendNo are filled by position but later read with ln.Index, so a line's Index
        // must equal its position in the list.
        var clone = new int[lines.Count]; // u klonu = index originálu, jinak jeho vlastní
        var span = new Dictionary<int, double>();
        var spanLabel = new Dictionary<int, TextBlock>();
        int bendCount = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            clone[i] = i;
            Point2D di = lines[i].To - lines[i].From;
            for (int p = 0; p < i && clone[i] == i; p++)
            {
                Point2D dp = lines[p].To - lines[p].From;
                // The cross product divided by both lengths is the sine of the angle between the
                // lines. A limit of 1e-3 allows roughly 0.06° of deviation.
                if (di.Length < 1e-9 || dp.Length < 1e-9)
                    continue;
                if (Math.Abs((di.X * dp.Y - di.Y * dp.X) / (di.Length * dp.Length)) > 1e-3)
                    continue; // ne rovnoběžné
                // Two lines count as one sandwich bend when any endpoint of one lies within 0.5 mm
                // of an endpoint of the other.
                bool overlap = new[] { lines[p].From, lines[p].To }.Any(a =>
                    new[] { lines[i].From, lines[i].To }.Any(b => (a - b).Length < 0.5));
                if (overlap) clone[i] = clone[p]; // společný koncový bod → stejný ohyb
            }
            if (clone[i] == i)
                _bendNo[i] = ++bendCount;
            else
                _bendNo[i] = _bendNo[clone[i]];
            // Example: two parallel 100 mm lines that meet end to end both add to the first line's
            // entry, so its label reads 200 mm.
            span[clone[i]] = span.GetValueOrDefault(clone[i]) + di.Length; // celá šířka ohybu přes všechny čáry
        }
        foreach (var ln in lines)
        {
            // The first line always has a smaller index and is handled earlier, so its shared
            // controls and label already exist when a merged line refers to them.
            if (clone[ln.Index] != ln.Index)
            {
                // Blízká souběžná čára = protější strana TÉHOŽ ohybu (sendvičová perforace):
                // jeden řádek s jedním nastavením, a při ohýbání se pohnou obě naráz.
                _settings.Add(_settings[clone[ln.Index]]);
                _bendR.Add(_bendR[clone[ln.Index]]);
                _bendOrder.Add(_bendOrder[clone[ln.Index]]);
                // A placeholder leg box and hint keep those two lists aligned with the line
                // indexes, even though a merged line gets no row of its own.
                _legBoxes.Add(new TextBox());
                _hints.Add(new TextBlock());
                // Šířka ohybu se vypisuje u prvního řádku.
                if (spanLabel.TryGetValue(clone[ln.Index], out TextBlock lab))
                    lab.Text = L.T("Ohyb {0} ({1} mm)", _bendNo[clone[ln.Index]], span[clone[ln.Index]].ToString("0.#", CultureInfo.CurrentCulture));
                continue;
            }
            var dir = new ComboBox { Width = 100, Margin = new Thickness(0, 2, 4, 2) };
            dir.Items.Add(L.T("Nahoru"));
            dir.Items.Add(L.T("Dolů"));
            // Index 0 means up, and BendUp relies on that order of the two items.
            dir.SelectedIndex = 0; // nahoru
            var deg = PlainBox(60);
            deg.Text = "90";
            deg.ToolTip = L.T("Úhel ohnutí ve stupních (90 = pravý úhel, −90 = opačným směrem, 180 = lem)");
            var order = PlainBox(30);
            order.ToolTip = L.T("Pořadí ohýbání (1, 2, 3…): ohyb s menším číslem se ohne dřív, stejné číslo = zároveň, prázdné = s prvními. Podle pořadí se hlídá, jestli se díl při ohýbání nesrazí.");
            Commit(order);
            var radiusBox = PlainBox(44);
            radiusBox.ToolTip = L.T("Vlastní vnitřní poloměr tohoto ohybu v mm (prázdné = společný poloměr z pravidla plechu)");
            Commit(radiusBox);
            // Čára, která už v rozpisu byla, si ponechá směr, úhel, poloměr i pořadí;
            // ohyb založený v 3D náhledu převezme úhel a poloměr.
            {
                Point2D a0 = ln.From + _origin, b0 = ln.To + _origin;
                // A line matches in either orientation, so a line whose endpoints were swapped
                // keeps its settings.
                int match = chosen.FindIndex(o =>
                    (Near(o.A, a0) && Near(o.B, b0)) || (Near(o.A, b0) && Near(o.B, a0)));
                if (match >= 0)
                {
                    dir.SelectedIndex = chosen[match].Dir;
                    deg.Text = chosen[match].Deg;
                    radiusBox.Text = chosen[match].R;
                    order.Text = chosen[match].Order;
                }
                var mid = new Point2D((a0.X + b0.X) / 2, (a0.Y + b0.Y) / 2);
                // A bend created in the 3D view is matched by its midpoint within 1 mm and then
                // removed, so it is applied once only. It runs after the carried-over values, so
                // its angle and radius win.
                int pendingIndex = _pendingBends.FindIndex(pb => (pb.Mid - mid).Length < 1.0);
                if (pendingIndex >= 0)
                {
                    deg.Text = _pendingBends[pendingIndex].Deg;
                    radiusBox.Text = _pendingBends[pendingIndex].Radius;
                    _pendingBends.RemoveAt(pendingIndex);
                }
            }
            // The handler is attached only after the restored SelectedIndex has been set, so
            // restoring a value does not trigger Recompute.
            dir.SelectionChanged += (_, _) => Recompute();
            Commit(deg);
            var idLabel = new TextBlock();
            idLabel.Text = L.T("Ohyb {0} ({1} mm)", _bendNo[ln.Index], span[ln.Index].ToString("0.#", CultureInfo.CurrentCulture));
            idLabel.FontWeight = FontWeights.SemiBold;
            idLabel.Margin = new Thickness(0, 8, 0, 0);
            spanLabel[ln.Index] = idLabel;
            var left = new WrapPanel { Orientation = Orientation.Horizontal };
            left.Children.Add(dir);
            left.Children.Add(deg);
            left.Children.Add(new TextBlock { Text = "°", VerticalAlignment = VerticalAlignment.Center });
            left.Children.Add(new TextBlock { Text = "R", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 2, 0) });
            left.Children.Add(radiusBox);
            _bendR.Add(radiusBox);
            // A local copy of the index is captured by the handlers below.
            int idx = ln.Index;
            // Délka ramene za ohybem; Enter ji zapíše do výkresu.
            var leg = PlainBox(72);
            leg.ToolTip = L.T("Délka ramene za ohybem – vnější rozměr po ohnutí (od vnější plochy ohybu k hraně nebo k dalšímu ohybu). Přepište a Enter: změní se i výkres ve 2D.");
            leg.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    // The typed leg length is passed with this row's line index, which is the
                    // first line of a merged group.
                    SetBendLeg(idx, ParseNumber(leg.Text, 0, 0));
                }
            };
            var second = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 0) };
            second.Children.Add(new TextBlock { Text = L.T("délka ramene"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            second.Children.Add(leg);
            second.Children.Add(new TextBlock { Text = "mm", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 0, 0) });
            second.Children.Add(new TextBlock { Text = L.T("pořadí"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 3, 0) });
            second.Children.Add(order);
            _bendOrder.Add(order);
            _legBoxes.Add(leg);
            // Fokus nebo najetí myší vybere ohyb v modelu.
            left.GotKeyboardFocus += (_, _) => Select(idx);
            left.MouseEnter += (_, _) => Select(idx);
            second.GotKeyboardFocus += (_, _) => Select(idx);
            var hint = Theme.Muted(new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, MaxWidth = 310, Margin = new Thickness(0, 1, 0, 0) });
            var lineRow = new StackPanel();
            lineRow.Children.Add(idLabel);
            lineRow.Children.Add(left);
            lineRow.Children.Add(second);
            lineRow.Children.Add(hint);
            _rows.Children.Add(lineRow);
            // Each list receives exactly one entry per unmerged line in this branch, in the same
            // order as the placeholders in the merged branch.
            _settings.Add((dir, deg));
            _hints.Add(hint);
        }
    }

    /// <summary>
    /// Indexes past the settings count, including a part with no bend lines, count as up.
    /// </summary>
    private bool BendUp(int i)
    {
        if (i >= _settings.Count)
            return true;
        bool up = _settings[i].Dir.SelectedIndex == 0;
        // A comma and the Unicode minus sign are normalised first, so "−90,5" parses as -90.5. A
        // negative angle flips the chosen direction, so "Dolů" with −90 reports up.
        if (double.TryParse(_settings[i].Angle.Text.Replace(',', '.').Replace('−', '-'), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d < 0)
            up = !up;
        return up;
    }

    /// <summary>
    /// Creates one base-face width box for each distinct bend direction. A length box is added only
    /// when all bends share a single direction.
    /// </summary>
    private void AddBaseRows(List<int> lineIdx)
    {
        // Each box is registered in _baseBoxes together with its line and a flag. The flag chooses
        // between length along the bends and width across them when Enter is pressed.
        TextBox Row(string label, string tip, int line, bool along)
        {
            var box = PlainBox(72);
            box.ToolTip = tip;
            // Enter = použít zadaný rozměr
            box.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter)
                    return;
                e.Handled = true;
                double v = ParseNumber(box.Text, 0, 0);
                if (along)
                    SetBaseLength(line, v);
                else
                    SetBaseSpan(line, v);
            };
            var wp = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 0) };
            wp.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            wp.Children.Add(box);
            wp.Children.Add(new TextBlock { Text = "mm", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 0, 0) });
            _rows.Children.Add(wp);
            _baseBoxes.Add((box, line, along));
            return box;
        }

        // Každý samostatný směr ohybu má svou ležící plochu = rozpětí dílu kolmo k ohybům.
        var dirs = new List<int>();
        foreach (int i in lineIdx)
        {
            // Out-of-range indexes and zero-length lines are skipped, because a direction cannot
            // be computed for them.
            if (i < 0 || i >= _lines.Count)
                continue;
            Point2D d = _lines[i].To - _lines[i].From;
            if (d.Length < 1e-9)
                continue;
            // Here the parallel limit is a sine of 0.02, about 1.1°. That is looser than the merge
            // test in FillRows. The first line of each direction represents the whole group.
            if (!dirs.Any(g => { Point2D dg = _lines[g].To - _lines[g].From; return Math.Abs((d.X * dg.Y - d.Y * dg.X) / (d.Length * dg.Length)) < 0.02; }))
                dirs.Add(i);
        }
        if (dirs.Count == 0)
            return;
        _rows.Children.Add(new TextBlock { Text = L.T("Ležící plocha"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
        foreach (int d in dirs)
            Row(dirs.Count == 1 ? L.T("šířka (napříč ohyby)") : L.T("šířka napříč ohybem {0}", d + 1),
                L.T("Vnější rozměr ležící plochy napříč ohybem – od vnější plochy ohybu k protějšímu ohybu nebo hraně. Přepište a Enter: protější strana se posune, ramena zůstanou; změní se i výkres ve 2D."), d, false);
        if (dirs.Count == 1) // jen při jediném směru ohybů
            Row(L.T("délka (podél ohybů)"), L.T("Délka ležící plochy podél ohybů (celý díl). Přepište a Enter: vzdálenější polovina dílu se posune, díry zůstanou stejně velké; změní se i výkres ve 2D."), dirs[0], true);
    }

    // Ležící plocha napříč ohybem: nejbližší hrana obrysu nebo jiná ohybová čára za ohybem.
    // Vrací směr od čáry, vnitřní a vnější rozměr a index protějšího ohybu (−1 = hrana).
    private (Point2D Dir, double Inner, double Outer, int Far)? BaseSpan(int line)
    {
        // Without a leg for the line there is no side to measure from, so no span is returned.
        if (BendLeg(line) is not { } leg)
            return null;
        HandBendLine bl = _lines[line];
        Point2D d = bl.To - bl.From;
        double len = d.Length;
        Point2D u = new(d.X / len, d.Y / len);
        // Pointing away from the leg normal makes positive distances fall on the base-face side of
        // the line.
        Point2D n = new(-leg.Normal.X, -leg.Normal.Y); // opačně než normála ramene
        var span = new BendLineSpan { bl = bl, n = n, u = u, len = len };
        var pts = _geometry.Outer.Flatten(0.1, true).Select(pt => new Point2D(pt.X, pt.Y)).ToList();
        double outer = double.MaxValue;
        int far = -1;
        // Pairing the last point with the first closes the contour. Only edges that the span
        // treats as parallel to the line and overlapping it can bound the face.
        for (int i = 0; i < pts.Count; i++)
        {
            Point2D a = pts[i], b = pts[(i + 1) % pts.Count];
            if (!span.IsParallel(a, b) || !span.Overlaps(a, b))
                continue;
            double proj = span.Across(a);
            // Distances of 0.05 mm or less are ignored, so the contour edge lying on the bend line
            // itself does not count.
            if (proj > 0.05 && proj < outer)
            {
                outer = proj;
                far = -1;
            }
        }
        // Bend lines are checked after the edges. A nearer parallel bend replaces the edge and
        // records its index as Far.
        for (int k = 0; k < _lines.Count; k++)
        {
            if (k == line || !span.IsParallel(_lines[k].From, _lines[k].To) || !span.Overlaps(_lines[k].From, _lines[k].To))
                continue;
            double proj = span.Across(_lines[k].From);
            if (proj > 0.05 && proj < outer)
            {
                outer = proj;
                far = k;
            }
        }
        if (outer == double.MaxValue)
            outer = pts.Max(span.Across); // žádná hrana ani ohyb: celé rozpětí dílu
        // Inner is the nearest distance found. Outer adds BendExtra for this bend and, if present,
        // for the far bend. Example: inner 50 with an extra of 2 per bend gives Outer 54.
        return outer <= 0 ? null : (n, outer, outer + BendExtra(line) + (far >= 0 ? BendExtra(far) : 0), far);
    }

    // Délka ležící plochy = rozpětí dílu podél ohybu.
    private double? BaseLength(int line)
    {
        if (!_hasPart || line < 0 || line >= _lines.Count)
            return null;
        Point2D d = _lines[line].To - _lines[line].From;
        if (d.Length < 1e-9)
            return null;
        Point2D u = new(d.X / d.Length, d.Y / d.Length);
        // Contour points are projected onto the unit direction of the line. Example: a contour
        // reaching from 0 to 200 along the line gives a length of 200.
        var coords = _geometry.Outer.Flatten(0.1, true).Select(pt => pt.X * u.X + pt.Y * u.Y).ToList();
        return coords.Count == 0 ? null : coords.Max() - coords.Min();
    }

    // Posune v náčrtu všechno, co leží za čarou, o zadaný posun; vrací, zda se něco změnilo.
    private bool ShiftSketchBeyond(Func<Point2D, bool> beyond, Point2D shift)
    {
        if (_editor == null)
            return false;
        Sketch s = _editor.Sketch;
        var ents = new List<SketchEntity>();
        bool changed = false;
        foreach (SketchEntity e in s.Entities)
        {
            SketchEntity ne = e switch
            {
                SketchLine l when beyond(l.A) || beyond(l.B) => l with { A = beyond(l.A) ? l.A + shift : l.A, B = beyond(l.B) ? l.B + shift : l.B },
                SketchCircle c when beyond(c.Center) => e.Moved(shift),
                SketchArc a when beyond(a.Center) => e.Moved(shift),
                _ => e,
            };
            // Ostatní entity se posunou celé, jen když za čarou leží všechny jejich body.
            bool movable = e is not (SketchLine or SketchCircle or SketchArc);
            if (movable)
            {
                var pts = e.Segments().SelectMany(sg => new[] { sg.Start, sg.End }).ToList();
                if (pts.Count > 0 && pts.All(beyond))
                    ne = e.Moved(shift);
            }
            // A change is detected by reference, so any entity replaced by the switch or by the
            // all-points rule counts as changed.
            if (!ReferenceEquals(ne, e))
                changed = true;
            ents.Add(ne);
        }
        if (!changed)
            return false;
        // The new sketch keeps the entities in their original order. Afterwards the change
        // callback runs and the view is rebuilt from the sketch.
        _editor.Apply(s with { Entities = System.Collections.Immutable.ImmutableList.CreateRange(ents) });
        _sketchChanged?.Invoke();
        RebuildFromSketch();
        return true;
    }

    // Šířka ležící plochy napříč ohybem: vnější rozměr se převede na vnitřní a protější
    // strana se posune; ramena zůstanou.
    private void SetBaseSpan(int line, double outer)
    {
        if (_editor == null || BaseSpan(line) is not { } sp)
            return;
        // The entered outer size is turned back into an inner distance by removing the same bend
        // extras that BaseSpan added.
        double inner = outer - BendExtra(line) - (sp.Far >= 0 ? BendExtra(sp.Far) : 0);
        // An inner width below 0.5 mm is refused, and the refusal is shown in red in the status
        // line.
        if (inner < 0.5)
        {
            _status.Text = L.T("Ležící plocha by byla příliš úzká.");
            _status.Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0x2B, 0x2B));
            return;
        }
        // Example: current inner 50, extras 4 and an input of 64 give an inner of 60, so d is 10.
        double d = inner - sp.Inner;
        if (Math.Abs(d) < 1e-6)
            return; // beze změny
        if (_active != 0)
            ActivateLayer(0);
        HandBendLine ln = _lines[line];
        // The predicate receives sketch points, so the line start is moved into sketch coordinates
        // by adding _origin.
        var from = new Point2D(ln.From.X + _origin.X, ln.From.Y + _origin.Y); // čára v souřadnicích náčrtu
        // Subtracting 0.01 makes sure the opposite edge, lying at exactly Inner, is moved as well
        // despite rounding.
        double far = sp.Inner - 0.01;
        // If nothing was moved, the status line is left unchanged.
        if (!ShiftSketchBeyond(q => (q.X - from.X) * sp.Dir.X + (q.Y - from.Y) * sp.Dir.Y > far,
            new Point2D(sp.Dir.X * d, sp.Dir.Y * d)))
            return;
        _status.Text = L.T("Ležící plocha: šířka {0} mm.", outer.ToString("0.##", CultureInfo.CurrentCulture));
        _status.Foreground = Brushes.DimGray;
    }

    // Délka podél ohybu: vzdálenější polovina dílu se posune o rozdíl.
    private void SetBaseLength(int line, double outer)
    {
        if (_editor == null || BaseLength(line) is not double cur)
            return;
        // Unlike the width, the length gets no bend extras. The entered value is compared directly
        // with BaseLength.
        if (outer < 1)
        {
            _status.Text = L.T("Délka je příliš malá.");
            _status.Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0x2B, 0x2B));
            return;
        }
        double d = outer - cur;
        if (Math.Abs(d) < 1e-6)
            return;
        if (_active != 0)
            ActivateLayer(0);
        Point2D v = _lines[line].To - _lines[line].From;
        var u = new Point2D(v.X / v.Length, v.Y / v.Length);
        var coords = _geometry.Outer.Flatten(0.1, true).Select(pt => pt.X * u.X + pt.Y * u.Y).ToList();
        // The middle of the contour along the line is shifted into sketch coordinates by adding
        // the projection of _origin onto u.
        double mid = (coords.Max() + coords.Min()) / 2 + _origin.X * u.X + _origin.Y * u.Y;
        // Example: a part 200 long with a target of 250 gives d of 50 and a middle of 100. Every
        // point projecting beyond 100.01 moves 50 along the line.
        if (!ShiftSketchBeyond(q => q.X * u.X + q.Y * u.Y > mid + 0.01, new Point2D(u.X * d, u.Y * d)))
            return;
        _status.Text = L.T("Ležící plocha: délka {0} mm.", outer.ToString("0.##", CultureInfo.CurrentCulture));
        _status.Foreground = Brushes.DimGray;
    }
}
