using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.App;

/// <summary>Nastavení vrstev, uložení STL a přechod mezi 3D a 2D náčrtem.</summary>
public sealed partial class Part3DView : UserControl
{
    /// <summary>Stěna tělesa otevřená ve 2D (její náčrt zůstal v editoru).</summary>
    public bool FaceIn2D => _wallIn2D > 0;

    /// <summary>Uloží celý model (plech i tělesa) do souboru STL.</summary>
    public void SaveStl()
    {
        var model = ExportModel();
        // No file is written for a model with no triangles.
        if (model.Triangles.Count == 0)
        {
            MessageBox.Show(Window.GetWindow(this), L.T("Model je prázdný – není co uložit."), "ALVOVIK", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "STL (*.stl)|*.stl", FileName = "dil_3d.stl", DefaultExt = ".stl" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, model.ToStl(System.IO.Path.GetFileNameWithoutExtension(dialog.FileName)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures are reported; other exceptions propagate.
            MessageBox.Show(Window.GetWindow(this), ex.Message, "ALVOVIK", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Zamkne (nebo odemkne) vybraná tělesa.</summary>
    public void ApplyBodyLock(bool locked)
    {
        // Targets are used as 1-based layer numbers, so each must be at least 1.
        foreach (int t in ColorTargets()) _solids[t - 1].Locked = locked;
        ScheduleCommit();
        RefreshLayerPanel();
        RedrawSketch();
        UpdateLabels();
    }

    /// <summary>
    /// Před přepnutím do 2D: stěna zůstane v editoru (s obrysem plochy jako vodítky), jinak editor
    /// dostane sloučený náčrt plechu a všech vrstev v půdorysu.
    /// </summary>
    public void ExitTo2D()
    {
        // Calling this again while merged does nothing, so the stored ownership and the pre-merge
        // active layer are not overwritten.
        if (_editor is null || _merged) return;
        ClearAirChain();
        EndExtrudeTool();
        _pillLayer.Children.Clear();
        _camBefore2D = (_azimuth, _elevation, _center, _distance);
        // The editor's current drawing must reach its layer before the wall guides are added or
        // the layers are collected.
        SaveActiveSketch();
        if (ActiveWall is { } wall)
        {
            _wallIn2D = _active;
            AddWallGuides(wall, _solids[_active - 1].Base);
            return;
        }
        _wallIn2D = 0;
        _activeBeforeMerge = _active;
        // Ownership from an earlier merge must not leak into Reload's split.
        _owner.Clear();
        var collector = new SketchCollector { owner = this, all = [], constraints = [] };
        collector.Collect(_plateSketch ?? Sketch.Empty, 0);
        for (int i = 1; i <= _solids.Count; i++)
            if (_solids[i - 1].Wall is null) collector.Collect(_solids[i - 1].Sketch, i);
        // While merged the plate counts as active, so no layer lock refuses edits made in 2D.
        _merged = true;
        _active = 0;
        _activating = true;
        // The flag is cleared in finally even if loading throws.
        try { LoadKeepingDirty(Sketch.Empty.AddRange(collector.all).AddConstraints(collector.constraints)); }
        finally { _activating = false; }
        _lastSketch = _editor.Sketch;
    }

    /// <summary>Nahraje náčrt do editoru a ponechá mu příznak neuložených změn výkresu.</summary>
    private void LoadKeepingDirty(Sketch sketch)
    {
        // The view switch is not an edit, so the drawing's dirty flag is put back whatever Load
        // leaves it as.
        bool dirty = _editor.IsDirty;
        _editor.Load(sketch);
        _editor.IsDirty = dirty;
    }

    /// <summary>Obrys plochy tělesa, na které leží stěna, jako konstrukční čáry v souřadnicích stěny.</summary>
    private void AddWallGuides(WallRef wall, int host)
    {
        // Old guide ids are dropped first; if the host is out of range, no guides remain.
        _wallGuide.Clear();
        if (_editor is null || host < 1 || host > _solids.Count) return;
        var h = _solids[host - 1];
        // Heights of the host body relative to the wall base. For example, Z0 = 5, Height = 20 and
        // ZBase = 2 give a guide band from v = 3 to v = 23.
        double v0 = h.Z0 - wall.ZBase, v1 = h.Z0 + h.Height - wall.ZBase;
        var corners = new[] { new Point2D(0, v0), new Point2D(wall.Length, v0), new Point2D(wall.Length, v1), new Point2D(0, v1) };
        var guides = Enumerable.Range(0, 4)
            .Select(k => (SketchEntity)new SketchLine(corners[k], corners[(k + 1) % 4]) { Layer = SketchLayer.Construction }).ToList();
        // The guide ids are recorded so that Reload can strip exactly these entities before
        // storing the wall's sketch.
        foreach (var g in guides) _wallGuide.Add(g.Id);
        LoadKeepingDirty(_editor.Sketch.AddRange(guides));
        _lastSketch = _editor.Sketch;
    }

    /// <summary>
    /// Po návratu do 3D: sloučený náčrt z 2D se rozdělí zpět do vrstev (nové prvky připadnou vrstvě,
    /// která byla aktivní), ze stěny se odeberou vodítka; pohled a aktivní vrstva se obnoví a model
    /// přepočítá.
    /// </summary>
    public void Reload()
    {
        if (_editor is null) return;
        int active = _active;
        if (_merged)
        {
            var splitter = new LayerSketchSplitter { owner = this, lists = [], cons = [] };
            // Clamped so the fallback stays a valid layer number (0 = plate) even if layers were
            // removed.
            int fallback = Math.Clamp(_activeBeforeMerge, 0, _solids.Count);
            // An entity keeps its recorded owner only if that layer still exists and is the plate
            // or a non-wall layer. Anything else, including entities drawn in 2D with no recorded
            // owner, goes to the layer that was active before the merge.
            int Owner(Guid id) => _owner.TryGetValue(id, out int o) && o <= _solids.Count && (o == 0 || _solids[o - 1].Wall is null) ? o : fallback;
            var sketch = _editor.Sketch;
            foreach (var e in sketch.Entities)
                if (!splitter.IsWallGuide(e))
                    (splitter.lists.TryGetValue(Owner(e.Id), out var list) ? list : splitter.lists[Owner(e.Id)] = []).Add(e);
            foreach (var c in sketch.Constraints)
            {
                // A constraint goes to the layer of its first entity, so one that ties entities of
                // two layers ends up in the first one's layer. A constraint with no entities goes
                // to the fallback layer.
                int o = c.Entities().Select(Owner).DefaultIfEmpty(fallback).First();
                (splitter.cons.TryGetValue(o, out var list) ? list : splitter.cons[o] = []).Add(c);
            }
            _plateSketch = splitter.BuildSketch(0);
            for (int i = 1; i <= _solids.Count; i++)
                if (_solids[i - 1].Wall is null) _solids[i - 1].Sketch = splitter.BuildSketch(i);
            _merged = false;
            _owner.Clear();
            active = fallback;
        }
        else if (_wallIn2D > 0 && _wallIn2D <= _solids.Count)
        {
            // The wall keeps its edited sketch minus the guide lines.
            _solids[_wallIn2D - 1].Sketch = _editor.Sketch.Remove(_wallGuide);
            _wallGuide.Clear();
            active = _wallIn2D;
            _wallIn2D = 0;
        }
        else
        {
            // The first switch to 3D takes the drawing as it stands in the editor.
            SaveActiveSketch();
            active = Math.Clamp(active, 0, _solids.Count);
        }
        if (_camBefore2D is { } cam)
        {
            (_azimuth, _elevation, _center, _distance) = cam;
            _camBefore2D = null;
        }
        // The editor is reloaded only when it does not already hold the layer's sketch, so the
        // drawing keeps its own undo history when nothing changed hands.
        var layerSketch = active == 0 ? _plateSketch ?? Sketch.Empty : _solids[active - 1].Sketch;
        if (ReferenceEquals(_editor.Sketch, layerSketch))
        {
            _active = active;
            _planeZ = active == 0 ? PlateTop() : _solids[active - 1].Z0;
        }
        else
        {
            bool dirty = _editor.IsDirty;
            // -1 matches no layer, so ActivateLayer always sees the target as a different layer,
            // even when its number equals the old _active.
            _active = -1;
            ActivateLayer(active);
            _editor.IsDirty = dirty;
        }
        RebuildFromSketch();
        Restack();
        RebuildSolids();
        RefreshLayerPanel();
        UpdateCamera();
        _lastSketchForUndo = _editor.Sketch;
        ScheduleCommit();
    }

    /// <summary>Rozsah výřezu: do hloubky, k další ploše, skrz vše.</summary>
    private void SetCutExtent(SolidLayer layer, TextBox depth, int choice)
    {
        if (layer.Locked) return;
        // Choice 0 = depth, 1 = up to next face, 2 = through all; any other value clears both
        // flags.
        layer.UpToNext = choice == 1;
        layer.ThroughAll = choice == 2;
        depth.IsEnabled = choice == 0;
        Restack();
        RebuildLayer(layer);
        RefreshLayerPanel();
    }

    /// <summary>Poloha roviny tělesa z roviny, kolmo k ní.</summary>
    private void CommitPlaneOffset(SolidLayer layer, TextBox box)
    {
        if (layer.Locked || layer.Wall is not { } wall) return;
        // Plane offset measured along Inward, which is a distance only if Inward has unit length.
        // For example, A = (10, 5) and Inward = (0, 1) give 5; typing 8 moves A by 3 to (10, 8).
        double current = wall.A.X * wall.Inward.X + wall.A.Y * wall.Inward.Y;
        // Text that does not parse falls back to the current value, which gives a zero delta and
        // no change.
        double delta = ParseNumber(box.Text, current) - current;
        if (Math.Abs(delta) < 1e-9) return;
        layer.Wall = wall with { A = wall.A + wall.Inward * delta };
        RebuildLayer(layer);
        RefreshLayerPanel();
    }

    /// <summary>Vysunutí na obě strany roviny.</summary>
    private void SetSymmetric(SolidLayer layer, bool symmetric)
    {
        if (layer.Locked) return;
        layer.Symmetric = symmetric;
        RebuildLayer(layer);
        RefreshLayerPanel();
    }

    /// <summary>„Další operace“ vrstvy: booleovská operace, posun/otočení/měřítko, tvar tělesa, pole, zrcadlení, barva, rozvin.</summary>
    private Expander BuildLayerOptions(SolidLayer layer)
    {
        var panel = new StackPanel { Margin = new Thickness(6, 2, 0, 4) };
        var expander = new Expander
        {
            Header = L.T("Další operace"),
            Content = panel,
            Margin = new Thickness(18, 0, 0, 2),
            IsExpanded = _expandedLayers.Contains(layer),
        };
        // The panel is rebuilt after every change, so the open state is kept per layer.
        expander.Expanded += (_, _) => _expandedLayers.Add(layer);
        expander.Collapsed += (_, _) => _expandedLayers.Remove(layer);
        var scope = new ViewHandlers { owner = this };

        // Restack runs before RebuildLayer so the layer is rebuilt against the updated stacking.
        void Changed()
        {
            Restack();
            RebuildLayer(layer);
            RefreshLayerPanel();
        }
        WrapPanel Row(string label)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 1, 0, 1) };
            row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            panel.Children.Add(row);
            return row;
        }
        void Number(WrapPanel row, double value, string tip, Action<double> set)
        {
            var box = PlainBox(52);
            box.Text = value.ToString("0.##", CultureInfo.CurrentCulture);
            box.ToolTip = tip;
            // Unparsable text keeps the value the panel was built with.
            CommitBox(box, () => { set(ParseNumber(box.Text, value)); Changed(); });
            row.Children.Add(box);
        }
        ComboBox Choice(WrapPanel row, int selected, Action<int> set, params string[] items)
        {
            var combo = new ComboBox { Margin = new Thickness(4, 2, 0, 2), MinWidth = 90 };
            foreach (var item in items) combo.Items.Add(item);
            // The index is set before the handler is attached, so the initial selection does not
            // trigger a rebuild.
            combo.SelectedIndex = selected;
            combo.SelectionChanged += (_, _) => { set(combo.SelectedIndex); Changed(); };
            row.Children.Add(combo);
            return combo;
        }
        CheckBox Check(WrapPanel row, string text, bool value, Action<bool> set)
        {
            var box = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(6, 2, 0, 2), VerticalAlignment = VerticalAlignment.Center };
            // Click fires only for user toggles; the IsChecked set in the initializer does not
            // reach the setter.
            box.Click += (_, _) => { set(box.IsChecked == true); Changed(); };
            row.Children.Add(box);
            return box;
        }

        // Any other operation is shown as index 0 ("add").
        Choice(Row(L.T("Operace")), layer.Op switch { SolidOp.Cut => 1, SolidOp.Intersect => 2, _ => 0 },
            i => layer.Op = i switch { 1 => SolidOp.Cut, 2 => SolidOp.Intersect, _ => SolidOp.Add },
            L.T("přidat"), L.T("odebrat"), L.T("průnik"));

        var move = Row(L.T("Posun X / Y"));
        Number(move, layer.MoveX, L.T("Posun tělesa v ose X v mm"), v => layer.MoveX = v);
        Number(move, layer.MoveY, L.T("Posun tělesa v ose Y v mm"), v => layer.MoveY = v);
        var turn = Row(L.T("Otočení °"));
        Number(turn, layer.RotateDeg, L.T("Otočení tělesa kolem jeho středu ve stupních"), v => layer.RotateDeg = v);
        turn.Children.Add(new TextBlock { Text = L.T("měřítko %"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });
        Number(turn, layer.ScalePercent, L.T("Velikost tělesa v % náčrtu"), v => layer.ScalePercent = Math.Max(1, v));
        // The bake button appears only when the transform differs from identity by more than 1e-9.
        if (Math.Abs(layer.MoveX) > 1e-9 || Math.Abs(layer.MoveY) > 1e-9 || Math.Abs(layer.RotateDeg) > 1e-9 || Math.Abs(layer.ScalePercent - 100) > 1e-9)
        {
            var bake = new Button { Content = L.T("Použít v náčrtu"), Margin = new Thickness(0, 2, 0, 2), HorizontalAlignment = HorizontalAlignment.Left,
                ToolTip = L.T("Posun, otočení a měřítko se přenesou do náčrtu vrstvy a vynulují se") };
            bake.Click += (_, _) => BakeLayerTransform(layer);
            panel.Children.Add(bake);
        }

        var shape = Row(L.T("Zkroucení °"));
        Number(shape, layer.TwistDeg, L.T("Otočení horní plochy proti dolní ve stupních"), v => layer.TwistDeg = v);
        shape.Children.Add(new TextBlock { Text = L.T("šikmost X / Y °"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });
        Number(shape, layer.LeanX, L.T("Sklon tělesa v ose X ve stupních"), v => layer.LeanX = v);
        Number(shape, layer.LeanY, L.T("Sklon tělesa v ose Y ve stupních"), v => layer.LeanY = v);

        var top = Row(L.T("Zaoblení vršku"));
        Number(top, layer.TopRound, L.T("Poloměr zaoblení horní hrany celého tělesa v mm"), new TopRoundHandler { layer = layer, scope = scope }.SetTopRound);
        Check(top, L.T("zkosit"), layer.TopChamfer, v => layer.TopChamfer = v);

        var shell = Row(L.T("Skořepina: stěna / dno"));
        Number(shell, layer.ShellWall, L.T("Tloušťka stěny v mm (0 = plné těleso)"), new ShellWallHandler { layer = layer, scope = scope }.SetShellWall);
        Number(shell, layer.ShellFloor, L.T("Tloušťka dna v mm"), v => layer.ShellFloor = Math.Max(0, v));
        // Unfolding is offered only for a shell with a positive wall thickness that is not a cut.
        if (layer.ShellWall > 0 && !layer.Cut)
        {
            var unfold = new WrapPanel();
            var flat = new Button { Content = L.T("Rozvin"), Margin = new Thickness(0, 2, 4, 2), ToolTip = L.T("Rozvin skořepiny do 2D (ohýbání v ruce)") };
            flat.Click += (_, _) => UnfoldLayer(layer, false);
            var brake = new Button { Content = L.T("Rozvin pro lis"), Margin = new Thickness(0, 2, 4, 2), ToolTip = L.T("Rozvin s poloměrem ohybu a K-faktorem ohraňovacího lisu") };
            brake.Click += (_, _) => UnfoldLayer(layer, true);
            unfold.Children.Add(flat);
            unfold.Children.Add(brake);
            panel.Children.Add(unfold);
        }

        var revolve = Row(L.T("Rotace °"));
        Number(revolve, layer.RevolveDeg, L.T("Profil se otočí kolem svislé osy náčrtu o zadaný úhel (0 = vysunutí)"), v => layer.RevolveDeg = Math.Clamp(v, 0, 360));
        revolve.Children.Add(new TextBlock { Text = L.T("osa X"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });
        Number(revolve, layer.RevolveAxisX, L.T("Poloha osy rotace v náčrtu (X v mm)"), v => layer.RevolveAxisX = v);

        var sweep = Row(L.T("Tažení po dráze"));
        Check(sweep, L.T("zapnuto"), layer.Sweep, v => layer.Sweep = v).ToolTip = L.T("Uzavřený profil se táhne po otevřené čáře nakreslené ve stejné vrstvě");
        sweep.Children.Add(new TextBlock { Text = L.T("poloměr ohybu"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });
        Number(sweep, layer.BendRadius, L.T("Poloměr zaoblení rohů dráhy v mm"), v => layer.BendRadius = Math.Max(0, v));

        var pattern = Row(L.T("Pole"));
        // The cast relies on PatternKind's values following the order of the listed items.
        Choice(pattern, (int)layer.Pattern, i => layer.Pattern = (PatternKind)i, L.T("žádné"), L.T("lineární"), L.T("kruhové"));
        pattern.Children.Add(new TextBlock { Text = L.T("počet"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });
        // The count is rounded and kept in 1..500; for example, 2.6 becomes 3.
        Number(pattern, layer.PatternCount, L.T("Počet kusů včetně původního"), v => layer.PatternCount = Math.Clamp((int)Math.Round(v), 1, 500));
        // The row is chosen from the pattern at build time. Changing the pattern rebuilds the
        // panel, which then shows the other pair of fields.
        var step = Row(layer.Pattern == PatternKind.Circular ? L.T("Střed X / Y") : L.T("Rozteč X / Y"));
        if (layer.Pattern == PatternKind.Circular)
        {
            Number(step, layer.PivotX, L.T("Střed kruhového pole v ose X"), v => layer.PivotX = v);
            Number(step, layer.PivotY, L.T("Střed kruhového pole v ose Y"), v => layer.PivotY = v);
        }
        else
        {
            Number(step, layer.PatternDx, L.T("Rozteč kopií v ose X v mm"), v => layer.PatternDx = v);
            Number(step, layer.PatternDy, L.T("Rozteč kopií v ose Y v mm"), v => layer.PatternDy = v);
        }

        var mirror = Row(L.T("Zrcadlit"));
        // The cast relies on MirrorKind's values following the order of the listed items.
        Choice(mirror, (int)layer.Mirror, i => layer.Mirror = (MirrorKind)i, L.T("ne"), L.T("přes osu X"), L.T("přes osu Y"));
        mirror.Children.Add(new TextBlock { Text = L.T("poloha osy"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) });
        Number(mirror, layer.MirrorPos, L.T("Poloha osy zrcadlení v mm"), v => layer.MirrorPos = v);

        var place = Row(L.T("Založení"));
        Check(place, L.T("zespodu"), layer.Below, v => layer.Below = v).ToolTip = L.T("Těleso roste dolů od své roviny (výřez nahoru)");
        Check(place, L.T("na zemi"), layer.Ground, v => layer.Ground = v).ToolTip = L.T("Těleso stojí pod plechem na zemi, ne na horní ploše podkladu");

        // Only the low 24 bits are compared, and a Paint of 0 never matches. A miss gives -1,
        // which becomes combo index 0 ("by sketch").
        int paint = Array.FindIndex(PaintChoices, p => (p.A & 0xFFFFFF) == (layer.Paint & 0xFFFFFF) && layer.Paint != 0);
        Choice(Row(L.T("Barva")), paint + 1, i => layer.Paint = i <= 0 ? 0 : PaintChoices[i - 1].A,
            new[] { L.T("podle náčrtu") }.Concat(PaintChoices.Select(p => L.T(p.Key))).ToArray());
        return expander;
    }

    /// <summary>Posun, otočení a měřítko vrstvy se přenesou do jejího náčrtu (i hran se zaoblením) a vynulují se.</summary>
    private void BakeLayerTransform(SolidLayer layer)
    {
        int index = _solids.IndexOf(layer) + 1;
        if (index <= 0 || layer.Locked) return;
        var map = LayerTransform(layer);
        // For the active layer the editor holds the live sketch, so its unsaved edits are baked
        // too, not the stored layer.Sketch.
        var sketch = index == _active && _editor is not null ? _editor.Sketch : layer.Sketch;
        var baked = sketch with { Entities = sketch.Entities.Select(map.TransformEntity).ToImmutableList() };
        layer.EdgeCuts = layer.EdgeCuts.Select(map.TransformCut).ToList();
        // Only the move is carried into the pivot; rotation and scale do not shift it.
        layer.PivotX += layer.MoveX;
        layer.PivotY += layer.MoveY;
        layer.MoveX = layer.MoveY = layer.RotateDeg = 0;
        layer.ScalePercent = 100;
        // The sketch is set after the transform fields are reset, so the rebuild applies the baked
        // geometry with an identity transform.
        SetLayerSketch(index, baked);
        RebuildLayer(layer);
        RefreshLayerPanel();
    }
}
