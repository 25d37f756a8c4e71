using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;

namespace PelmeTix.App;

public sealed partial class Part3DView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Zkopíruje těleso i s výřezy a stěnami, které jsou na něm postavené. Kopie
    /// se posune o zadaný posun, jinak leží vpravo vedle zdroje.
    /// </summary>
    private int DuplicateBody(int index, Point2D? offset = null, bool remember = true)
    {
        // Index is 1-based, so 0 means the plate and hidden bodies are never copied; -1 tells the
        // caller nothing was created.
        if (_editor is null || index < 1 || index > _solids.Count || _solids[index - 1].Hidden)
            return -1;
        SaveActiveSketch();
        SolidLayer body = _solids[index - 1];
        // Only a base body with a closed profile of at least three points can be copied, never a
        // cut or wall on its own.
        if (body.Cut || body.Wall is not null || !body.HasProfile || body.BaseRing.Count < 3)
            return -1;
        // Grows to a fixed point: a cut or wall joins when its base is already a member, so cuts
        // on cuts are collected too.
        var members = new List<int> { index };
        bool grew;
        do
        {
            grew = false;
            for (int i = 1; i <= _solids.Count; i++)
                if (!members.Contains(i) && (_solids[i - 1].Cut || _solids[i - 1].Wall is not null)
                    && members.Contains(_solids[i - 1].Base))
                { members.Add(i); grew = true; }
        } while (grew);
        // Sorting keeps each copy in the same relative order as its original, so a copied base
        // precedes its copied dependants.
        members.Sort();
        // Ve výchozím posunu by kopie ležela uvnitř obalového kvádru zdroje.
        // Proto vpravo od něj – a na stejné zemi jako zdroj.
        Point2D delta = offset ?? new Point2D(
            body.BaseRing.Max(p => p.X) - body.BaseRing.Min(p => p.X) + 10, 0);
        double dx = delta.X;
        // New indices are assigned before anything is added. With 5 bodies and members {2,4,5},
        // they map to 6,7,8.
        var map = new Dictionary<int, int>();
        foreach (int member in members)
            map[member] = _solids.Count + 1 + map.Count;
        foreach (int member in members)
        {
            SolidLayer copy = _solids[member - 1].Clone();
            // Vzniklá kopie nemá spadat pod zámek vzoru.
            copy.Locked = false;
            copy.Name = _solids[member - 1].Name + " " + L.T("(kopie)");
            // The copied root keeps the original's base, while its dependants are rewired to the
            // copies through the map.
            if (member == index)
                copy.Base = body.Base;                       // kopie těla leží v témže zdroji
            else
                copy.Base = map[copy.Base];                  // ostatní jen propojí kopie mezi sebou
            if (copy.Wall is { } w)                          // stěna je na skice, ne v osách těla
                copy.Wall = w with { A = w.A + delta };
            else if (NotPrism(copy) && System.Math.Abs(delta.Y) > 1e-9)
                // Nehranolové těleso se při svislém posunu posune celé, ne jeho skica.
                { copy.MoveX += delta.X; copy.MoveY += delta.Y; }
            else
            {   // Jinak se o deltu posune celá skica.
                copy.Sketch = PelmeTix.Dxf.Sketching.SketchOps.Move(
                    copy.Sketch, copy.Sketch.Entities.Select(e => e.Id).ToList(), delta, false);
                // Osu otočení posun skici míjí, a kopie by se otáčela kolem cizí osy.
                copy.RevolveAxisX += dx;
                // Edge cuts lie in sketch coordinates, so they follow the shifted sketch.
                copy.EdgeCuts = copy.EdgeCuts.Select(new CutMover { delta = delta }.MoveCut).ToList();
            }
            // Pivot moves with the copy on both axes, whatever branch moved the geometry.
            copy.PivotX += dx;
            copy.PivotY += delta.Y;
            _solids.Add(copy);
        }
        // Must run before activation so the new copies get their Z0 from their bases.
        Restack();
        _active = -1;
        ActivateLayer(map[index]);
        _bodySelected = true;
        if (remember) { RebuildSolids(); RefreshLayerPanel(); }
        if (remember)
        {
            // Remembers the source, the offset and the created index, so typing a count can
            // replace this copy with an array.
            _lastCopy = (index, delta, new List<int> { map[index] });
            _arrayVcb = "";
            _status.Text = L.T("Kopie hotová. Napište např. 5x (5 kopií se stejnou roztečí) nebo /5 (5 kopií rozdělených po vzdálenosti) a Enter.");
            _status.Foreground = System.Windows.Media.Brushes.DimGray;
        }
        return map[index];
    }

    /// <summary>
    /// Vodicí čára rovnoběžná s nejbližší rovnou hranou, vzdálená od ní o celý
    /// počet milimetrů. Je delší než hrana a přes <paramref name="remake"/> ji lze
    /// posadit na jinou vzdálenost.
    /// </summary>
    internal string? AddGuideLine(Point2D at, out double distance, out Action<double> remake)
    {
        distance = 0;
        remake = null!;
        if (_editor is null) return null;
        Sketch before = _editor.Sketch;
        SketchLine? edge = null;
        double best = double.MaxValue;
        foreach (var line in before.Entities.OfType<SketchLine>())
        {
            if (line.IsPerforation || (line.B - line.A).Length < 1e-6) continue;
            Point2D d = line.B - line.A;
            // Projection parameter clamped to 0..1, so distance is measured to the segment, not to
            // the infinite line.
            double k = System.Math.Clamp(((at.X - line.A.X) * d.X + (at.Y - line.A.Y) * d.Y) / (d.X * d.X + d.Y * d.Y), 0, 1);
            double dist = (line.A + d * k - at).Length;
            if (dist < best) { best = dist; edge = line; }
        }
        if (edge is null) return L.T("Na ploše není rovná hrana, od které by šla vodicí čára odměřit.");
        Point2D a = edge.A, b = edge.B;
        double length = (b - a).Length;
        Point2D dir = (b - a) * (1 / length), nrm = new Point2D(-dir.Y, dir.X);
        double ofs0 = (at.X - a.X) * nrm.X + (at.Y - a.Y) * nrm.Y;
        // Celé číslo nejblíže kliknutí, nejméně však 1 mm od hrany na straně kliknutí.
        double snapped = System.Math.Round(ofs0);
        // Snapping never lands on the edge itself: an offset of 0.3 becomes 1, and -0.4 becomes
        // -1.
        if (System.Math.Abs(snapped) < 1) snapped = ofs0 >= 0 ? 1 : -1;
        // Čára přesahuje hranu na obou koncích.
        double ext = System.Math.Max(length * 0.25, 20);
        var guide = new GuideLineHandler { nrm = nrm, start = a, dir = dir, ext = ext, end = b, owner = this, before = before };
        guide.PlaceLine(snapped);
        distance = snapped;
        remake = guide.Remake;
        return null;
    }

    /// <summary>
    /// Stejný zápis a tytéž dvě podoby jako u kopie na skice – "6x" v pevné rozteči,
    /// "/6" v roztečích dělených vzdáleností poslední kopie od zdroje.
    /// </summary>
    internal string? ApplyCopyArray(string text)
    {
        // Without a remembered copy, the text is ignored and no error is shown.
        if (_lastCopy is not (var source, var delta, var list) || _editor is null) return null;
        text = text.Trim().Replace(" ", "");
        bool divided = text.StartsWith('/');
        // Accepts "5x", "x5", "*5", "5*" and "/5". Only a leading slash selects divided mode.
        if (!int.TryParse(text.TrimStart('/', '*', 'x', 'X').TrimEnd('x', 'X', '*'),
            System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int copies)
            || copies < 1)
            return L.T("Zadejte např. 5x nebo /5.");
        // Counts above 200 are silently capped.
        copies = System.Math.Min(copies, 200);
        // Copies are always appended after the source. If the remembered indices no longer fit,
        // the array state is dropped.
        if (source < 1 || source > _solids.Count || list.Any(c => c <= source || c > _solids.Count))
        { _lastCopy = null; return null; }
        // Removing from the highest index down keeps the lower remembered indices valid while
        // layers shift.
        foreach (int old in list.OrderByDescending(c => c)) // kopie i s jejich výřezy
            RemoveLayer(old);
        list = new List<int>();
        for (int i = 1; i <= copies; i++)
        {
            // Divided mode with an offset of 100 and 4 copies gives 25, 50, 75 and 100. Fixed mode
            // gives 100, 200, 300 and 400.
            double r = divided ? (double)i / copies : i;
            int created = DuplicateBody(source, new Point2D(delta.X * r, delta.Y * r), remember: false);
            if (created > 0) list.Add(created);
        }
        RebuildSolids();
        RefreshLayerPanel();
        // Storing the new list lets the next count replace this whole array again.
        _lastCopy = (source, delta, list);
        _status.Text = divided
            ? L.T("Pole: {0} kopií rozdělených po vzdálenosti.", list.Count)
            : L.T("Pole: {0} kopií se stejnou roztečí.", list.Count);
        _status.Foreground = System.Windows.Media.Brushes.DimGray;
        return null;
    }

    /// <summary>Vstup do VCB se stejnými klávesami jako u úsečky.</summary>
    private bool HandleArrayKey(KeyEventArgs e)
    {
        if (_lastCopy is null || System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox) return false;
        bool shift = (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        // Digit keys count only without Shift. "x" is accepted only after something has been
        // typed, so a bare X falls through to other handlers.
        char? c = e.Key switch
        {
            >= Key.D0 and <= Key.D9 when !shift => (char)('0' + (e.Key - Key.D0)),
            >= Key.NumPad0 and <= Key.NumPad9 => (char)('0' + (e.Key - Key.NumPad0)),
            Key.Multiply => '*', Key.Divide or Key.OemQuestion => '/',
            Key.X when _arrayVcb.Length > 0 => 'x',
            _ => null,
        };
        if (c is { } ch) { _arrayVcb += ch; _status.Text = L.T("Pole kopií: {0} (Enter)", _arrayVcb); _status.Foreground = System.Windows.Media.Brushes.DimGray; return true; }
        // With an empty buffer, Back, Escape and Enter are left to other handlers.
        if (_arrayVcb.Length == 0) return false;
        if (e.Key == Key.Back) { _arrayVcb = _arrayVcb[..^1]; _status.Text = L.T("Pole kopií: {0} (Enter)", _arrayVcb); return true; }
        if (e.Key == Key.Escape) { _arrayVcb = ""; _status.Text = ""; return true; }
        if (e.Key == Key.Enter)
        {
            // Clears the buffer before applying, so a failed entry starts fresh.
            string vcb = _arrayVcb; _arrayVcb = "";
            string? bad = ApplyCopyArray(vcb);
            if (bad is not null) { _status.Text = bad; _status.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC0, 0x2B, 0x2B)); }
            return true;
        }
        return false;
    }

    /// <summary>Porovná dvě skici podle obsahu – entit a vazeb –, ne podle instance.</summary>
    private static bool SameSketchContent(Sketch a, Sketch b) =>
        ReferenceEquals(a, b) || (a.Entities.SequenceEqual(b.Entities) && a.Constraints.SequenceEqual(b.Constraints));

    private bool BlockLocked(int layer)
    {
        if (layer < 1 || layer > _solids.Count || !_solids[layer - 1].Locked) return false;
        _status.Text = L.T("Těleso „{0}“ je zamknuté – odemkněte ho zámkem u vrstvy.", _solids[layer - 1].Name);
        _status.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC0, 0x2B, 0x2B));
        return true;
    }

    /// <summary>Těleso se vším, co na něm bylo postaveno – jedno smazání všechno uklidí.</summary>
    private void RemoveLayer(int index)
    {
        if (index < 1 || index > _solids.Count || BlockLocked(index)) return;
        SaveActiveSketch();
        // The same fixed-point closure as in copying: deleting a body also deletes the cuts and
        // walls built on it.
        var doomed = new HashSet<int> { index };
        bool grew;
        do
        {
            grew = false;
            for (int i = 1; i <= _solids.Count; i++)
                if (!doomed.Contains(i) && (_solids[i - 1].Cut || _solids[i - 1].Wall is not null)
                    && doomed.Contains(_solids[i - 1].Base))
                { doomed.Add(i); grew = true; }
        } while (grew);
        // Descending order keeps the not yet removed indices valid. Dependants of a removed body
        // are handed to its parent, and higher base references shift down by one.
        foreach (int i in doomed.OrderByDescending(x => x))
        {
            int parent = _solids[i - 1].Base;
            _solids.RemoveAt(i - 1);
            foreach (SolidLayer later in _solids)
            {
                if (later.Base == i) later.Base = parent;
                else if (later.Base > i) later.Base--;
            }
            if (_active == i) _active = -1;
            else if (_active > i) _active--;
        }
        // Bodies left standing on the plate level become grounded when there is no usable plate
        // ring.
        foreach (SolidLayer s in _solids)
            if (s.Base == 0 && !s.Ground && s.Wall is null && (_plateRing is null || _plateRing.Count < 3))
                s.Ground = true;
        _bodySelected = false; _bottomSelected = false;
        Restack();
        // When the active layer was removed, the layer below the deleted one is activated, clamped
        // to the remaining count.
        int keep = _active < 0 ? Math.Max(0, Math.Min(index - 1, _solids.Count)) : _active;
        _active = -1;
        ActivateLayer(Math.Min(keep, _solids.Count));
        RebuildFromSketch();
        RebuildSolids();
        RefreshLayerPanel();
    }

    private void RebuildLayer(SolidLayer layer)
    {
        // Base 0 means the body sits on the plate sketch, so the plate is rebuilt first.
        if (layer.Base == 0) RebuildFromSketch();
        RebuildSolids();
        ScheduleCommit();
    }

    /// <summary>
    /// Přepočítá výšku založení těles podle jejich základen a hloubku průchozích
    /// výřezů a výřezů „do další“.
    /// </summary>
    private void Restack()
    {
        for (int i = 1; i <= _solids.Count; i++)
        {
            SolidLayer s = _solids[i - 1];
            // Těleso postavené na rovinném tělese si svou výšku drží.
            if (s.Base <= 0 || s.Base > _solids.Count || !IsPlaneBody(_solids[s.Base - 1]))
                s.Z0 = s.Ground && s.Base == 0 ? -PlateTop() : TopOf(s.Base);
        }
        // Průchozí výřezy sahají až pod nejnižší dno materiálu.
        if (_solids.Any(l => l.ThroughAll && l.Cut && l.Wall is null))
        {
            double reach = LowestBottom();
            foreach (SolidLayer t in _solids)
                if (t.ThroughAll && t.Cut && t.Wall is null)
                    t.Height = Math.Max(0.1, Math.Round(t.Z0 - reach + 0.5, 3));
        }
        // Výřez „do další“ končí na dně materiálu pod ním.
        foreach (SolidLayer s in _solids)
            if (s.UpToNext && !s.ThroughAll && s.Cut && s.Wall is null
                && MaterialBottomBelow(s) is { } to)
                s.Height = Math.Max(0.1, Math.Round(s.Z0 - to + 0.05, 3));
        // The working plane follows the active body, or the plate top when none is active.
        _planeZ = _active > 0 && _active <= _solids.Count ? _solids[_active - 1].Z0 : PlateTop();
    }

    /// <summary>Nejnižší dno přidaného materiálu, nejvýše však spodek plechu.</summary>
    private double LowestBottom()
    {
        // Starts at the plate underside, so the result is never above it.
        double lowest = -PlateTop();
        foreach (SolidLayer l in _solids)
        {
            if (l.Hidden || l.Op != PelmeTix.Nesting.SolidOp.Add) continue;
            if (l.Wall is { } wl)
            {   // Stěna sahá dolů podle svého profilu.
                if (ProfileExtent(l.Sketch) is (_, _, var yLo, _)) lowest = Math.Min(lowest, wl.ZBase + yLo);
                continue;
            }
            // Rotační těleso sahá o polovinu výšky pod svou základnu.
            lowest = Math.Min(lowest, l.Z0 + l.ZShift - (l.RevolveDeg > 0 ? l.Height / 2 : 0));
        }
        return lowest;
    }

    /// <summary>
    /// Dno souvislého materiálu pod středem profilu výřezu: sleduje tělesa, jejichž
    /// vršek leží na dosavadním dně. <see langword="null"/>, když pod výřezem žádné není.
    /// </summary>
    private double? MaterialBottomBelow(SolidLayer cut)
    {
        if (ProfileExtent(cut.Sketch) is not (var xLo, var xHi, var yLo, var yHi)) return null;
        double x = (xLo + xHi) / 2, y = (yLo + yHi) / 2, bottom = cut.Z0;
        bool found = false;
        // Walks downward through touching bodies, stopping after at most 64 steps so a stacking
        // loop cannot run forever.
        for (int guard = 0; guard < 64; guard++)
        {
            SolidLayer? below = null;
            foreach (SolidLayer s in _solids)
            {
                if (ReferenceEquals(s, cut) || s.Hidden || s.Op != PelmeTix.Nesting.SolidOp.Add
                    || s.Wall is not null || s.RevolveDeg > 0) continue;
                double top = s.Z0 + s.Height;
                // A body counts only if it starts lower, its top meets the current bottom within
                // 0.001, and it contains the profile centre.
                if (s.Z0 < bottom - 1e-6 && Math.Abs(top - bottom) < 1e-3 && s.InBase(x, y))
                { below = s; break; }
            }
            if (below is null) break;
            bottom = below.Z0;
            found = true;
        }
        return found ? bottom : null;
    }

    private void RefreshLayerPanel()
    {
        _layerPanel.Children.Clear();
        if (_editor is null) return;
        AddLayerRow(0, L.T("Plech ({0} mm)", Thickness.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)));
        for (int i = 1; i <= _solids.Count; i++) AddLayerRow(i, _solids[i - 1].Name);
    }
}
