/*
 * Saves, loads and undoes the whole state of the 3D sheet-metal view. BuildDto gathers the plate
 * sketch, thickness, radius, engraving depth, bend rows, K-factor, 3D dimensions and solid layers
 * into a ProjectDto, and WriteProject writes it as indented JSON; ReadProject reverses this
 * through ApplyDto and ApplyState. Undo works on Snap objects: ScheduleCommit restarts a timer,
 * CommitState compares a fresh snapshot with _lastState and pushes the old one onto a stack capped
 * at 100 entries, and UndoState and RedoState swap snapshots and reapply them through ApplyState.
 * The _restoring flag stays set while state is being applied, so ScheduleCommit and CommitState
 * ignore the control changes this causes. The remaining handlers forward toolbar and menu clicks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.App;

/// <summary>
/// 3D pohled ALVOVIK: plech z DXF s nastavitelnou tloušťkou, výpalem a ohyby.
/// </summary>
public sealed partial class Part3DView : UserControl
{
    /// <summary>
    /// Static, like the other underscore fields here, so the value is shared by every instance of
    /// the view in the process.
    /// </summary>
    static double _lastThickness = 2;
    static readonly ImageBrush EnvMap = MakeEnvMap();
    static double _lastEngrave = 0.2;
    static bool _gridOn = true;
    /// <summary>
    /// Each entry pairs a packed ARGB colour (alpha byte first, 0xFF meaning opaque) with its label
    /// key.
    /// </summary>
    static readonly (uint A, string Key)[] PaintChoices =
    [
        (0xFF8E96A0, "Ocel"),
        (0xFFC8CDD3, "Nerez"),
        (0xFFDCDFE3, "Hliník"),
        (0xFFC0703C, "Měď"),
        (0xFFD4AF37, "Mosaz"),
        (0xFFC8352E, "Červená"),
        (0xFF2F6FC0, "Modrá"),
        (0xFF3C9A50, "Zelená"),
        (0xFF3A3A3A, "Černá"),
    ];
    static readonly Color[] SolidPalette =
    [
        Color.FromRgb(0xC9, 0x9A, 0x5B), Color.FromRgb(0x7F, 0xB0, 0x8A),
        Color.FromRgb(0x8A, 0x9B, 0xD6), Color.FromRgb(0xC7, 0x7D, 0xA8),
    ];
    static readonly Color AxisX = Color.FromRgb(0xD0, 0x2B, 0x2B);
    static readonly Color AxisY = Color.FromRgb(0x1E, 0x9E, 0x3C);
    static readonly Color AxisZ = Color.FromRgb(0x1F, 0x6F, 0xD0);
    static readonly Dictionary<Color, Brush> AxisBrushes = new();
    static readonly Pen ArrowPen = MakePen(Colors.Black, 1.2, false);
    static readonly StreamGeometry ArrowShape = BuildArrowShape();
    static readonly Brush DimBrush = MakeFrozenBrushStatic(Color.FromRgb(0xC8, 0x1E, 0x6A));
    /// <summary>
    /// Alpha 0x96 (150 of 255) makes this white background about 59% opaque.
    /// </summary>
    static readonly Brush DimBackBrush = MakeFrozenBrushStatic(Color.FromArgb(0x96, 0xFF, 0xFF, 0xFF));

    /// <summary>Aktuální stav jako projekt (plech, tělesa, ohyby).</summary>
    ProjectDto BuildDto()
    {
        // Runs before _plateSketch and the layer sketches are read below.
        SaveActiveSketch();
        // A null plate is written as Sketch.Empty, so Plate is never null in a saved file.
        var dto = new ProjectDto
        {
            Thickness = Thickness,
            Radius = Radius,
            Engrave = EngraveDepth,
            Active = _active,
            Plate = Convert.ToBase64String(SketchDxf.ToBytes(_plateSketch ?? Sketch.Empty)),
        };
        // One BendDto is written per row of _settings; _bendR and _bendOrder may be shorter, hence
        // the index guards, and empty text is stored as null, which ApplyDto turns back into "".
        for (var i = 0; i < _settings.Count; i++)
            dto.Bends.Add(new BendDto
            {
                // Podle pozice komboboxu, ne podle textu položky – ten se překládá.
                Up = _settings[i].Dir.SelectedIndex == 0,
                Angle = _settings[i].Angle.Text,
                R = i < _bendR.Count && _bendR[i].Text.Length > 0 ? _bendR[i].Text : null,
                Order = i < _bendOrder.Count && _bendOrder[i].Text.Length > 0 ? _bendOrder[i].Text : null,
            });
        dto.KFactor = _kfactor.Text;
        // Stored as null when there are no dimensions; otherwise each pair is flattened to six
        // numbers, A.X, A.Y, A.Z, B.X, B.Y, B.Z, and ApplyDto skips arrays of any other length.
        dto.Dims3D = _dims3d.Count == 0 ? null
            : _dims3d.Select(d => new double[] { d.A.X, d.A.Y, d.A.Z, d.B.X, d.B.Y, d.B.Z }).ToList();
        // Each layer is copied field by field: enums become ints, an edge-cut path is flattened to
        // alternating x and y, so points (1,2),(3,4) become [1,2,3,4], and a missing wall is
        // written as HasWall false with all wall numbers zero.
        foreach (var s in _solids)
            dto.Layers.Add(new LayerDto
            {
                Name = s.Name, Sketch = Convert.ToBase64String(SketchDxf.ToBytes(s.Sketch)),
                Base = s.Base, Hidden = s.Hidden, Locked = s.Locked, Paint = s.Paint,
                Op = (int)s.Op, Z0 = s.Z0, Below = s.Below,
                Symmetric = s.Symmetric, ThroughAll = s.ThroughAll, UpToNext = s.UpToNext,
                PlaneCut = s.PlaneCut, Height = s.Height, TopScale = s.TopScale, TwistDeg = s.TwistDeg,
                LeanX = s.LeanX, LeanY = s.LeanY, ShellWall = s.ShellWall, ShellFloor = s.ShellFloor,
                ZShift = s.ZShift,
                EdgeCuts = s.EdgeCuts.Count == 0 ? null : s.EdgeCuts.Select(c => new EdgeCutDto
                {
                    Top = c.Top, Chamfer = c.Chamfer, Radius = c.Radius, Closed = c.Closed,
                    Rim = c.Rim, Weld = c.Weld,
                    Path = c.Path.SelectMany(p => new[] { p.X, p.Y }).ToArray(),
                }).ToList(),
                TopRound = s.TopRound, TopChamfer = s.TopChamfer, Sweep = s.Sweep,
                BendRadius = s.BendRadius, RevolveDeg = s.RevolveDeg, RevolveAxisX = s.RevolveAxisX,
                MoveX = s.MoveX, MoveY = s.MoveY, RotateDeg = s.RotateDeg, ScalePercent = s.ScalePercent,
                Pattern = (int)s.Pattern, PatternCount = s.PatternCount,
                PatternDx = s.PatternDx, PatternDy = s.PatternDy,
                PivotX = s.PivotX, PivotY = s.PivotY,
                Mirror = (int)s.Mirror, MirrorPos = s.MirrorPos,
                HasWall = s.Wall is not null,
                WallAx = s.Wall?.A.X ?? 0, WallAy = s.Wall?.A.Y ?? 0,
                WallDx = s.Wall?.Dir.X ?? 0, WallDy = s.Wall?.Dir.Y ?? 0,
                WallIx = s.Wall?.Inward.X ?? 0, WallIy = s.Wall?.Inward.Y ?? 0,
                WallLength = s.Wall?.Length ?? 0, WallZBase = s.Wall?.ZBase ?? 0,
            });
        return dto;
    }


    /// <summary>Zapíše projekt do souboru. Vrací text chyby, nebo null.</summary>
    internal string? WriteProject(string path)
    {
        // With no editor, nothing is written and null is returned, which is the same value as
        // success.
        if (_editor is null)
            return null;
        try
        {
            // Only I/O and access errors are caught and returned as text; any other exception
            // reaches the caller.
            File.WriteAllText(path, JsonSerializer.Serialize(BuildDto(), new JsonSerializerOptions { WriteIndented = true }));
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
    }

    /// <summary>Zaeviduje změnu – commit proběhne až po krátké prodlevě.</summary>
    void ScheduleCommit()
    {
        // Stop followed by Start restarts the interval, so a burst of changes produces a single
        // commit after the last one; changes made while a state is being restored are ignored.
        if (_restoring || _editor is null)
            return;
        _commitTimer.Stop();
        _commitTimer.Start();
    }

    Snap TakeSnap()
    {
        SaveActiveSketch();
        var s = new Snap
        {
            Plate = _plateSketch ?? Sketch.Empty,
            Active = _active,
            Thickness = Thickness,
            Radius = Radius,
            Engrave = EngraveDepth,
        };
        // Rest packs every scalar setting into one string, which SameAs compares.
        // Thickness and the other numbers are written in the current culture, so the string only
        // needs to match within one session.
        s.Rest = string.Join('|',
            Thickness, Radius, EngraveDepth,
            _kfactor.Text,
            string.Join(';', _settings.Select(x => x.Dir.SelectedIndex + ":" + x.Angle.Text)),
            string.Join(';', _bendR.Select(x => x.Text)),
            string.Join(';', _bendOrder.Select(x => x.Text)),
            string.Join(';', _dims3d.Select(d => $"{d.A}{d.B}")));
        s.K = _kfactor.Text;
        // The dimension list and the layers are copied, so later edits to _dims3d or _solids do
        // not alter a stored snapshot.
        s.Dims = new List<(Vector3 A, Vector3 B)>(_dims3d);
        foreach (var l in _solids)
            s.Layers.Add(l.Clone());
        foreach (var (up, angle) in _settings)
            s.Bends.Add((up.SelectedIndex == 0, angle.Text));
        foreach (var r in _bendR)
            s.BendR.Add(r.Text);
        foreach (var order in _bendOrder)
            s.BendOrder.Add(order.Text);
        return s;
    }

    void CommitState()
    {
        // Stopping the timer first means that a direct call also cancels any pending delayed
        // commit.
        _commitTimer.Stop();
        if (_restoring || _editor is null)
            return;
        var snap = TakeSnap();
        // The first snapshot only becomes the baseline; it creates no undo entry.
        if (_lastState is null)
        {
            _lastState = snap;
            return;
        }
        // When SameAs finds no difference, only Active is copied into the baseline and no undo
        // entry is made.
        if (snap.SameAs(_lastState))
        {
            _lastState.Active = snap.Active;
            return;
        }
        _undoStates.Push(_lastState);
        // A new change starts a new branch of history, so nothing remains to redo.
        _redoStates.Clear();
        _lastState = snap;
        // A Stack enumerates from the top, so Reverse gives oldest-first; with 101 entries,
        // Skip(1) drops the oldest, and pushing the remaining 100 in that order rebuilds the stack
        // with the newest on top.
        if (_undoStates.Count > 100)
        {
            var keep = _undoStates.Reverse().Skip(_undoStates.Count - 100).ToArray();
            _undoStates.Clear();
            foreach (var s in keep)
                _undoStates.Push(s);
        }
    }

    bool UndoState()
    {
        // False means the view did not take the request, because it is hidden or has no editor.
        if (!IsVisible || _editor is null)
            return false;
        // Committing first turns pending, uncommitted edits into their own undo step before
        // stepping back; true is returned even when there is nothing to undo.
        CommitState();
        if (_undoStates.Count == 0 || _lastState is null)
            return true;
        // The current state moves to the redo stack and the previous one becomes current;
        // RedoState mirrors this with the two stacks swapped.
        _redoStates.Push(_lastState);
        _lastState = _undoStates.Pop();
        RestoreSnap(_lastState);
        AfterRestore();
        return true;
    }

    bool RedoState()
    {
        if (!IsVisible || _editor is null)
            return false;
        CommitState();
        if (_redoStates.Count == 0 || _lastState is null)
            return true;
        _undoStates.Push(_lastState);
        _lastState = _redoStates.Pop();
        RestoreSnap(_lastState);
        AfterRestore();
        return true;
    }

    /// <summary>
    /// Takes the baseline again from the controls as ApplyState left them (e.g. a thickness
    /// reformatted with "0.##"), so the next commit does not see a difference that was caused by
    /// the restore itself.
    /// </summary>
    void AfterRestore()
    {
        EndExtrudeTool();
        _commitTimer.Stop();
        _restoring = true;
        // _restoring is held around the snapshot so any commit scheduled while it runs is ignored.
        try { _lastState = TakeSnap(); }
        finally { _restoring = false; }
        _pillLayer.Children.Clear();
    }

    void RestoreSnap(Snap snap)
    {
        // The flag is set before the dimensions are replaced, and the layers are cloned so that
        // editing the restored layers leaves the snapshot unchanged.
        _restoring = true;
        _dims3d.Clear();
        _dims3d.AddRange(snap.Dims);
        try
        {
            ApplyState(snap.Plate, snap.Layers.Select(l => l.Clone()).ToList(),
                snap.Thickness, snap.Radius,
                snap.Engrave, snap.Bends, snap.Active,
                snap.BendR, snap.K, snap.BendOrder);
        }
        finally { _restoring = false; }
    }

    /// <summary>Načte projekt ze souboru. Vrací text chyby, nebo null.</summary>
    internal string? ReadProject(string path)
    {
        if (_editor is null)
            return null;
        try
        {
            // A file containing only JSON null deserializes to null and is reported as
            // InvalidDataException.
            var dto = JsonSerializer.Deserialize<ProjectDto>(File.ReadAllText(path))
                ?? throw new InvalidDataException();
            _restoring = true;
            try { ApplyDto(dto); }
            finally { _restoring = false; }
            // Loading a project discards history; with _lastState null, CommitState only records
            // the loaded state as the baseline.
            _undoStates.Clear();
            _redoStates.Clear();
            _lastState = null;
            CommitState();
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or FormatException
            or InvalidDataException or InvalidOperationException)
        {
            return ex.Message;
        }
    }

    void ApplyDto(ProjectDto dto)
    {
        // An empty or missing plate loads as Sketch.Empty.
        var plate = string.IsNullOrEmpty(dto.Plate) ? Sketch.Empty : SketchFromBase64(dto.Plate);
        _dims3d.Clear();
        // Dims3D may be missing from the file; entries that do not hold exactly six numbers are
        // skipped.
        foreach (var d in dto.Dims3D ?? [])
            if (d.Length == 6)
                _dims3d.Add((new Vector3((float)d[0], (float)d[1], (float)d[2]), new Vector3((float)d[3], (float)d[4], (float)d[5])));
        var layers = new List<SolidLayer>();
        // Missing edge cuts become an empty list; path points are read in pairs using integer
        // division, so a path of 5 numbers yields 2 points; a wall is rebuilt only when HasWall is
        // set.
        foreach (var l in dto.Layers)
            layers.Add(new SolidLayer
            {
                Name = l.Name, Sketch = string.IsNullOrEmpty(l.Sketch) ? Sketch.Empty : SketchFromBase64(l.Sketch), Base = l.Base, Z0 = l.Z0, Below = l.Below,
                Symmetric = l.Symmetric, ThroughAll = l.ThroughAll, UpToNext = l.UpToNext,
                PlaneCut = l.PlaneCut, Hidden = l.Hidden, Locked = l.Locked, Paint = l.Paint,
                Op = (SolidOp)l.Op, Height = l.Height, TopScale = l.TopScale, TwistDeg = l.TwistDeg,
                LeanX = l.LeanX, LeanY = l.LeanY, ShellWall = l.ShellWall, ShellFloor = l.ShellFloor,
                ZShift = l.ZShift,
                EdgeCuts = (l.EdgeCuts ?? []).Select(c => new EdgeCut(c.Top, c.Chamfer, c.Radius,
                    Enumerable.Range(0, c.Path.Length / 2).Select(i => new Point2D(c.Path[2 * i], c.Path[2 * i + 1])).ToList(),
                    c.Closed, c.Rim, c.Weld)).ToList(),
                TopRound = l.TopRound, TopChamfer = l.TopChamfer, Sweep = l.Sweep,
                BendRadius = l.BendRadius, RevolveDeg = l.RevolveDeg, RevolveAxisX = l.RevolveAxisX,
                MoveX = l.MoveX, MoveY = l.MoveY, RotateDeg = l.RotateDeg, ScalePercent = l.ScalePercent,
                Pattern = (PatternKind)l.Pattern, PatternCount = l.PatternCount,
                PatternDx = l.PatternDx, PatternDy = l.PatternDy,
                PivotX = l.PivotX, PivotY = l.PivotY, Mirror = (MirrorKind)l.Mirror, MirrorPos = l.MirrorPos,
                Wall = l.HasWall ? new WallRef(new Point2D(l.WallAx, l.WallAy), new Point2D(l.WallDx, l.WallDy),
                    new Point2D(l.WallIx, l.WallIy), l.WallLength, l.WallZBase) : null,
            });
        // Bends without R or Order are passed as "", which matches what BuildDto writes for empty
        // fields.
        ApplyState(plate, layers, dto.Thickness, dto.Radius, dto.Engrave,
            dto.Bends.Select(b => (b.Up, b.Angle)).ToList(), dto.Active,
            dto.Bends.Select(b => b.R ?? "").ToList(), dto.KFactor,
            dto.Bends.Select(b => b.Order ?? "").ToList());
    }

    /// <summary>Obnoví stav celé formy ze zadaných hodnot a složení aktualizuje.</summary>
    void ApplyState(Sketch plate, List<SolidLayer> layers, double thickness, double radius, double engrave,
        List<(bool Up, string Angle)> bends, int active, List<string>? bendR = null, string? kFactor = null, List<string>? bendOrder = null)
    {
        if (_editor is null)
            return;
        // kFactor null keeps the current K-factor text.
        _legParams = null;
        if (kFactor is not null) _kfactor.Text = kFactor;
        // "0.##" rounds to two decimals and drops trailing zeros, e.g. 2.456 becomes 2.46 and 2.0
        // becomes 2, using the current culture's decimal separator.
        _thickness.Text = thickness.ToString("0.##", CultureInfo.CurrentCulture);
        _radius.Text = radius.ToString("0.##", CultureInfo.CurrentCulture);
        _engrave.Text = engrave.ToString("0.##", CultureInfo.CurrentCulture);
        _solids.Clear();
        _solids.AddRange(layers);
        _pending = null;
        _bodySelected = false;
        // The plate (index 0) is made active first; the requested layer is activated later, after
        // the layers have been rebuilt.
        _active = 0;
        Restack();
        _plateSketch = plate;
        _editor.Load(plate);
        _lastSketch = _editor.Sketch;
        _lastSketchForUndo = _editor.Sketch;
        _fixedPoint = null;
        RebuildFromSketch();
        FillRows();
        // Bend values are written only after FillRows and only for rows that exist in _settings,
        // so extra saved bends are dropped and rows beyond the saved list keep their current
        // values.
        for (var i = 0; i < _settings.Count && i < bends.Count; i++)
        {
            // Podle pozice komboboxu, ne podle textu položky – ten se překládá.
            _settings[i].Dir.SelectedIndex = bends[i].Up ? 0 : 1;
            _settings[i].Angle.Text = bends[i].Angle;
            if (bendR is not null && i < bendR.Count && i < _bendR.Count)
                _bendR[i].Text = bendR[i];
            if (bendOrder is not null && i < bendOrder.Count && i < _bendOrder.Count)
                _bendOrder[i].Text = bendOrder[i];
        }

        Recompute();
        RefreshLayerPanel();
        // The sketch plane height is taken after Recompute has updated the plate.
        _planeZ = PlateTop();
        // Only indices 1 to _solids.Count name a layer; any other value leaves the plate active.
        if (active > 0 && active <= _solids.Count)
            ActivateLayer(active);

        RebuildSolids();
        // The sketch-undo baseline is set again because the rebuild steps above may have replaced
        // _editor.Sketch.
        _lastSketchForUndo = _editor.Sketch;
        _sketchChanged?.Invoke();
    }

    public void OpenProject()
    {
        if (_editor is null)
            return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = L.T("3D projekt ALVOVIK (*.telrovik3d)|*.telrovik3d"),
        };
        // ShowDialog returns a nullable bool; anything other than true is treated as cancel.
        if (dlg.ShowDialog(Window.GetWindow(this)) != true)
            return;
        var err = ReadProject(dlg.FileName);
        if (err is not null)
            MessageBox.Show(Window.GetWindow(this), L.T("Projekt nelze otevřít: {0}", err), "ALVOVIK", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// The text is trimmed, may refer to the editor's dimension variables, and results such as NaN
    /// or infinity are rejected.
    /// </summary>
    bool TryEvaluateExpression(string t, out double v)
        => SketchExpression.TryEvaluate(t.Trim(), out v, _editor!.DimensionVariable) && double.IsFinite(v);

    void OnRecomputeClick(object sender, RoutedEventArgs e) => Recompute();
    void OnAddSolidClick(object sender, RoutedEventArgs e) => AddSolidLayer();
    void OnAddCutClick(object sender, RoutedEventArgs e)
    {
        // A cut is added to a solid layer, so with the plate active the user gets a red status
        // hint instead.
        if (_active == 0)
        {
            _status.Text = L.T("Otvory v plechu nakreslete dovnitř obrysu plechu (aktivní je Plech). Vyříznutí se přidává do tělesa – vyberte ho v seznamu vrstev.");
            _status.Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0x2B, 0x2B));
            return;
        }
        AddSolidLayer(_active, cut: true);
    }
    /// <summary>
    /// Clearing the fixed point and recomputing lets the bend solution choose its reference again.
    /// </summary>
    void OnResetFixedPointClick(object sender, RoutedEventArgs e) { _fixedPoint = null; Recompute(); }
    void OnSaveStlClick(object sender, RoutedEventArgs e) => SaveStl();
    void OnSaveJpegClick(object sender, RoutedEventArgs e) => SaveJpeg();
    void OnZoomAllClick(object sender, RoutedEventArgs e) => ZoomAll();
    /// <summary>
    /// Azimuth 0 with elevation 90 looks straight down on the plate.
    /// </summary>
    void OnTopViewClick(object sender, RoutedEventArgs e) { _azimuth = 0; _elevation = 90; UpdateCamera(); }

    internal static MenuItem MakeCheckItem(string text, bool check, Action action) { var m = new MenuItem { Header = text, IsCheckable = true, IsChecked = check }; m.Click += (_, _) => action(); return m; }

    void SetSolidDisplay() { _xray = false; ApplyDisplayMode(); }
    void SetXrayDisplay() { _xray = true; ApplyDisplayMode(); }
    void ToggleEdges() { _showEdges = !_showEdges; RebuildEdges(); }
    /// <summary>
    /// _gridOn is static, so the grid setting applies to every instance of this view.
    /// </summary>
    void ToggleGrid() { _gridOn = !_gridOn; UpdateGrid(true); }
    void SelectSection0() => SetSection(0);
    void SelectSection1() => SetSection(1);
    void SelectSection2() => SetSection(2);
    void SelectSection3() => SetSection(3);
    void OnMenuSaveStlClick(object sender, RoutedEventArgs e) => SaveStl();
    void OnCreateDrawingClick(object sender, RoutedEventArgs e) => CreateDrawing();
    void OnMenuSaveJpegClick(object sender, RoutedEventArgs e) => SaveJpeg();
    /// <summary>
    /// Move-body mode excludes flange and face modes: it switches the editor to Select and unchecks
    /// those buttons if they exist.
    /// </summary>
    void OnMoveBodyToggle(object sender, RoutedEventArgs e)
    {
        _moveBodyMode = _moveBodyButton.IsChecked == true;
        if (_moveBodyMode)
        {
            _editor.Tool = SketchTool.Select;
            _flangeMode = false;
            _faceMode = false;
            if (_flangeButton is not null)
                _flangeButton.IsChecked = false;
            if (_faceButton is not null)
                _faceButton.IsChecked = false;
        }
        RedrawSketch();
    }
}
