/*
 * Produces the 3D view's visual and export outputs: a layered ground grid, a JPEG snapshot, and 2D
 * drawings that are passed on through the DrawingCreated event. A drawing comes either from
 * unfolding one solid layer's outline into a flat tray pattern, or from projecting the combined
 * model into front, top and left views with the bent plate's flat pattern and bend table appended.
 * ExportModel merges the bent plate, shifted by _origin, with the built solids, and CreateDrawing
 * projects that mesh. Project saving and full scene reset share the editor, undo history and other
 * fields of the same partial class.
 */
namespace PelmeTix.App;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;

using PelmeTix.Dxf;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

/// <summary>Zobrazení skládaného dílu ve 3D.</summary>
public sealed partial class Part3DView : UserControl
{
    /// <summary>
    /// Builds up to three grid levels, finest to coarsest, covering the given bounds plus a margin,
    /// each as one frozen mesh of thin quads.
    /// </summary>
    private Model3DGroup BuildGrid(Vector3 min, Vector3 max)
    {
        double size = Math.Max(Math.Max(max.X - min.X, max.Y - min.Y), _size);
        // The major step is the power of ten at or above half the extent; e.g. size 80 gives
        // log10(40)≈1.6, ceiling 2, so steps are 10, 50 and 100.
        double major = Math.Pow(10, Math.Ceiling(Math.Log10(size / 2)));
        double[] steps = [major / 10, major / 2, major];
        byte[] alphas = [48, 88, 154];
        double[] widthFactors = [0.0004, 0.00065, 0.00105];
        // Stores the bounds and camera distance this grid was built for.
        _gridMin = min;
        _gridMax = max;
        _gridDistance = _distance;
        // The grid sits just below the model's lowest Z, with the gap growing with _size once
        // _size exceeds 100.
        double baseZ = min.Z - 0.05 * Math.Max(1, _size / 100.0);
        double margin = size * 0.3;
        double minWorldX = min.X - margin;
        double maxWorldX = max.X + margin;
        double minWorldY = min.Y - margin;
        double maxWorldY = max.Y + margin;
        var group = new Model3DGroup();
        for (int level = 0; level < steps.Length; level++)
        {
            double step = steps[level];
            double lineWidth = _distance * widthFactors[level];
            // A level whose line count across the larger span would exceed 400 is skipped, which
            // bounds the mesh size; coarser levels can still draw.
            if (Math.Max(maxWorldX - minWorldX, maxWorldY - minWorldY) / step > 400)
                continue;

            var mesh = new MeshGeometry3D();
            // Lines are aligned to the bounds' min or max corner per axis, depending on the anchor
            // flags.
            double anchorX = _gridAnchorMaxX ? max.X : min.X;
            double anchorY = _gridAnchorMaxY ? max.Y : min.Y;
            // First line is the first multiple of step from the anchor at or past the margin edge;
            // subtracting 1e-9 keeps a line lying exactly on that edge despite rounding.
            double firstX = anchorX + Math.Ceiling((minWorldX - anchorX) / step - 1e-9) * step;
            double firstY = anchorY + Math.Ceiling((minWorldY - anchorY) / step - 1e-9) * step;
            // Each coarser level sits slightly lower so overlapping quads of different levels do
            // not share a depth.
            double z = baseZ - level * 0.0001 * _size;
            for (double x = firstX; x <= maxWorldX + 1e-9; x += step)
                AddQuad(mesh, x - lineWidth / 2, minWorldY,
                    x + lineWidth / 2, maxWorldY, z);
            for (double y = firstY; y <= maxWorldY + 1e-9; y += step)
                AddQuad(mesh, minWorldX, y - lineWidth / 2,
                    maxWorldX, y + lineWidth / 2, z);

            var alpha = alphas[level];
            // Coarser levels get higher alpha, so major lines read stronger; the emissive part
            // keeps lines visible regardless of lighting.
            var color = Color.FromArgb(alpha, 85, 92, 107);
            var diffuse = new DiffuseMaterial(new SolidColorBrush(color));
            var emissive = new EmissiveMaterial(new SolidColorBrush(color));
            var material = new MaterialGroup();
            material.Children.Add(diffuse);
            material.Children.Add(emissive);
            // Using the material as BackMaterial keeps the grid visible when the camera is below
            // it.
            var model = new GeometryModel3D(mesh, material)
            {
                BackMaterial = material
            };
            model.Freeze();
            group.Children.Add(model);
        }
        return group;
    }

    /// <summary>
    /// Appends one axis-aligned rectangle at height z as two triangles, offsetting indices by the
    /// current vertex count so many quads share one mesh.
    /// </summary>
    private static void AddQuad(MeshGeometry3D mesh, double x0, double y0,
        double x1, double y1, double z)
    {
        int start = mesh.Positions.Count;
        mesh.Positions.Add(new Point3D(x0, y0, z));
        mesh.Positions.Add(new Point3D(x1, y0, z));
        mesh.Positions.Add(new Point3D(x1, y1, z));
        mesh.Positions.Add(new Point3D(x0, y1, z));
        foreach (int index in new[] { 0, 1, 2, 0, 2, 3 })
            mesh.TriangleIndices.Add(start + index);
    }

    /// <summary>Uloží viditelný výřez 3D pohledu do JPEG souboru.</summary>
    public void SaveJpeg()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "JPEG (*.jpg)|*.jpg",
            FileName = "dil_3d.jpg",
            DefaultExt = ".jpg"
        };
        // Cancelling the dialog writes nothing.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        try
        {
            // Clamping to 1 avoids a zero-sized bitmap when the host has not been laid out.
            var width = Math.Max(1, (int)_viewHost!.ActualWidth);
            var height = Math.Max(1, (int)_viewHost!.ActualHeight);
            // Twice the pixel size at 192 DPI, double the 96 DPI default, keeps the layout and
            // doubles the resolution.
            var bitmap = new RenderTargetBitmap(width * 2, height * 2, 192, 192,
                PixelFormats.Pbgra32);
            bitmap.Render(_viewHost);
            var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(dialog.FileName);
            encoder.Save(stream);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(Window.GetWindow(this), exception.Message, "ALVOVIK",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Vznikl výkres – předá skicu a její název.</summary>
    public event Action<Sketch, string>? DrawingCreated;

    /// <summary>
    /// Unfolds one solid layer into a flat tray pattern and raises DrawingCreated; pressBrake adds
    /// a bend radius and marks the title with radius and K factor.
    /// </summary>
    private void UnfoldLayer(SolidLayer layer, bool pressBrake)
    {
        // Layers are numbered from 1 here, so a layer not in _solids yields 0 and the method
        // exits.
        int index = _solids.IndexOf(layer) + 1;
        if (index <= 0) return;
        // For the layer being edited, the editor's live sketch is used instead of the layer's
        // stored one.
        Sketch sketch = index == _active && _editor != null
            ? _editor.Sketch : layer.Sketch;
        ImportedPart? part = null;
        try
        {
            var imported = SketchDxf.ToParts(AsProfile(sketch), "?");
            // Only the part with the largest area is unfolded; conversion errors are swallowed and
            // leave part null, so the method returns silently.
            part = imported.Parts
                .OrderByDescending(p => p.Geometry.AreaMm2)
                .FirstOrDefault();
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or ArgumentException or IOException)
        {
        }
        if (part is null) return;
        Contour outer = part.Geometry.Outer;
        // A pure translation by the part's origin brings the outer contour back to world
        // coordinates.
        var toWorld = new Similarity2D(0, MirrorMode.None, 1,
            part.Origin.X, part.Origin.Y);
        Contour worldOuter = outer.Transformed(ref toWorld);
        // For the press brake a non-positive bend radius falls back to the wall thickness; without
        // it radius stays null.
        double? radius = pressBrake
            ? (layer.BendRadius > 1e-6 ? layer.BendRadius : layer.ShellWall)
            : null;
        SheetUnfoldResult unfold = SheetUnfold.Tray(worldOuter, layer.Height,
            layer.ShellWall, radius, 10, 3, null);
        List<string> issues = [.. unfold.Issues];
        // The unfold uses the wall thickness only, so a floor thickness differing by more than
        // 0.01 mm is reported as an extra note.
        if (Math.Abs(layer.ShellFloor - layer.ShellWall) > 0.01)
        {
            issues.Add(L.T("Dno má jinou tloušťku než stěna – rozvin počítá s tloušťkou stěny {0} mm.",
                layer.ShellWall.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)));
        }
        // Without a flat result the issues are shown as a warning and no drawing is produced;
        // otherwise they are only informational.
        if (unfold.Flat is null)
        {
            MessageBox.Show(Window.GetWindow(this), string.Join("\n", issues),
                "ALVOVIK", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (issues.Count > 0)
        {
            MessageBox.Show(Window.GetWindow(this), string.Join("\n", issues),
                "ALVOVIK", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        Sketch drawing = Sketch.Empty.AddRange(
            SketchDriving.FlatPattern(unfold.Flat, unfold.BendLines,
                10, 3, !pressBrake));
        // radius is non-null whenever pressBrake is true, so the null-forgiving access holds.
        string title = pressBrake
            ? L.T("{0} – rozvin (lis, R {1}, K {2})", layer.Name,
                radius!.Value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture),
                SheetUnfold.KFactorDin6935(radius.Value, layer.ShellWall)
                    .ToString("0.###", System.Globalization.CultureInfo.CurrentCulture))
            : L.T("{0} – rozvin", layer.Name);
        DrawingCreated?.Invoke(drawing, title);
    }

    /// <summary>K výkresu připíše rozvin plochého plechu a tabulku ohybů.</summary>
    private Sketch AddFlatPattern(Sketch drawing)
    {
        // Returns the drawing unchanged when there is no editor, no part or no bend lines.
        if (_editor is null || !_hasPart || _lines.Count == 0) return drawing;
        // Plate geometry comes from the editor when layer 0 is active, otherwise from the stored
        // plate sketch.
        Sketch plate = _active == 0 ? _editor.Sketch : _plateSketch ?? Sketch.Empty;
        List<SketchEntity> part = plate.Entities
            .Where(e => (e is SketchLine or SketchArc or SketchCircle) && e.Layer != SketchLayer.Construction)
            .ToList();
        if (part.Count == 0) return drawing;

        List<Point2D> partPoints = part.SelectMany(e => e.Segments())
            .SelectMany(sg => new[] { sg.Start, sg.End }).ToList();
        List<Point2D> drawingPoints = drawing.Entities
            .SelectMany(e => e.Segments())
            .SelectMany(sg => new[] { sg.Start, sg.End }).ToList();
        // The drawing's minimum X and Y; the flat plate is placed left-aligned below the existing
        // views.
        double drawingMinX = drawingPoints.Count > 0 ? drawingPoints.Min(p => p.X) : 0;
        double drawingMinY = drawingPoints.Count > 0 ? drawingPoints.Min(p => p.Y) : 0;
        double minX = partPoints.Min(p => p.X);
        double maxY = partPoints.Max(p => p.Y);
        double minY = partPoints.Min(p => p.Y);
        // The gap is at least 30 or 12% of the plate width; a 500 mm wide plate gives 60.
        double gap = Math.Max(30, (partPoints.Max(p => p.X) - minX) * 0.12);
        // The plate's left edge aligns with the drawing's left edge and its top lands one gap
        // below the drawing's bottom.
        var offset = new Point2D(drawingMinX - minX, drawingMinY - gap - maxY);
        var extra = new List<SketchEntity>();
        // Text height is the plate width divided by 60, clamped to 3.5–10; 500 mm gives about
        // 8.33.
        double textHeight = Math.Max(3.5, Math.Min(10, (partPoints.Max(p => p.X) - minX) / 60));
        extra.Add(new SketchText(new Point2D(drawingMinX, drawingMinY - gap / 2), textHeight,
            L.T("Rozvin")) { Layer = SketchLayer.Marking });
        foreach (SketchEntity e in part)
            extra.Add(e.Moved(offset));
        for (int i = 0; i < _lines.Count; i++)
        {
            // Bend lines are shifted by _origin and then by the plate offset, so each label lands
            // at its line's midpoint in the moved plate.
            var midpoint = new Point2D((_lines[i].From.X + _lines[i].To.X) / 2 + _origin.X + offset.X,
                (_lines[i].From.Y + _lines[i].To.Y) / 2 + _origin.Y + offset.Y);
            extra.Add(new SketchText(new Point2D(midpoint.X + textHeight * 0.4, midpoint.Y + textHeight * 0.4),
                textHeight, $"O{i + 1}") { Layer = SketchLayer.Marking });
        }

        // The bend table starts three text heights below the plate's lowest point.
        double y = minY + offset.Y - textHeight * 3;
        static string F(double v) => v.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        extra.Add(new SketchText(new Point2D(drawingMinX, y), textHeight,
            L.T("Tabulka ohybů – síla {0} mm, R {1} mm, K {2}",
                F(Thickness), F(Radius), KFactor.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture))) { Layer = SketchLayer.Marking });
        for (int i = 0; i < _lines.Count; i++)
        {
            // Each row sits 1.8 text heights below the previous one.
            y -= textHeight * 1.8;
            string direction = BendUp(i) ? L.T("nahoru") : L.T("dolů");
            // Bends without a stored angle are listed as 90°, a missing leg as a dash, and a blank
            // order as 1.
            string angleText = i < _bendAngles.Count
                ? _bendAngles[i].ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)
                : "90";
            string leg = BendLeg(i) is { } geometry
                ? F(geometry.Outer) : "–";
            string order = i < _bendOrder.Count && _bendOrder[i].Text.Trim().Length > 0
                ? _bendOrder[i].Text.Trim() : "1";
            extra.Add(new SketchText(new Point2D(drawingMinX, y), textHeight,
                L.T("O{0}: {1} {2}°, R {3} mm, rameno {4} mm, pořadí {5}",
                    i + 1, direction, angleText, F(BendRadiusOf(i)), leg, order)) { Layer = SketchLayer.Marking });
        }

        return drawing.AddRange(extra);
    }

    /// <summary>Vyrobí výkres z aktuálního 3D modelu do okna 2 D.</summary>
    public void CreateDrawing()
    {
        // An empty model produces no drawing and leaves the cursor untouched.
        BendModel model = ExportModel();
        if (model.Triangles.Count == 0) return;
        Cursor old = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;

        try
        {
            // All three views project the same triangle list, with hidden edges collected
            // separately.
            var triangles = model.Triangles.ToList();
            (List<(Point2D, Point2D)> Visible, List<(Point2D, Point2D)> Hidden) front =
                ModelProjection.ProjectWithHidden(triangles, ModelView.Front, true);
            (List<(Point2D, Point2D)> Visible, List<(Point2D, Point2D)> Hidden) top =
                ModelProjection.ProjectWithHidden(triangles, ModelView.Top, true);
            (List<(Point2D, Point2D)> Visible, List<(Point2D, Point2D)> Hidden) side =
                ModelProjection.ProjectWithHidden(triangles, ModelView.Left, true);

            Sketch drawing = ModelDrawing.Create(front.Visible, top.Visible,
                side.Visible, front.Hidden, top.Hidden, side.Hidden, 0.06);
            drawing = AddFlatPattern(drawing);
            // DrawingCreated is raised only when the result contains entities.
            if (drawing.Entities.Count > 0)
                DrawingCreated?.Invoke(drawing, L.T("Výkres z 3D"));
        }
        finally
        {
            // The previous cursor is restored even if projection or drawing creation throws.
            Mouse.OverrideCursor = old;
        }
    }

    private BendModel ExportModel()
    {
        var triangles = new List<(Vector3 A, Vector3 B, Vector3 C)>();
        // The bent plate's triangles are shifted in X and Y by _origin to match the solids; Z is
        // unchanged.
        var offset = new Vector3((float)_origin.X, (float)_origin.Y, 0);
        if (_bendModel is not null)
        {
            foreach (var (a, b, c) in _bendModel.Triangles)
                triangles.Add((a + offset, b + offset, c + offset));
        }

        var wallCuts = new List<WallCutSpec>();
        // The same wallCuts list goes to BuildSpecs and then to Build, and arguments are evaluated
        // left to right, so anything BuildSpecs adds is present when Build runs.
        foreach (SolidMeshGroup group in SolidBuilder.Build(
                     BuildSpecs(false, wallCuts), wallCuts, BuildEdgeTools()))
            triangles.AddRange(group.Triangles);
        return new BendModel(triangles);
    }

    /// <summary>Uloží projekt přes dialog pro výběr souboru.</summary>
    public void SaveProject() => SaveProjectDialog();
    /// <summary>Scéna obsahuje tělesa nebo 3D kóty.</summary>
    public bool Has3DContent => _solids.Count > 0 || _dims3d.Count > 0;

    /// <summary>Zeptá se na soubor a uloží do něj projekt. Při zrušení nebo chybě false.</summary>
    public bool SaveProjectDialog()
    {
        if (_editor is null) return false;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = L.T("3D projekt ALVOVIK (*.telrovik3d)|*.telrovik3d"),
            FileName = "dil.telrovik3d",
            DefaultExt = ".telrovik3d"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return false;
        // WriteProject returns an error message, or null on success.
        string? error = WriteProject(dialog.FileName);
        if (error is not null)
        {
            MessageBox.Show(Window.GetWindow(this), error, "ALVOVIK",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    /// <summary>Zahodí celou scénu – nový díl.</summary>
    public void ResetAll()
    {
        if (_editor is null) return;
        // Resetting clears merge state, measurements, 3D dimensions and pending bends before the
        // empty sketch is applied.
        _merged = false;
        _owner.Clear();
        _wallIn2D = 0;
        _dims3d.Clear();
        _measure.Clear();
        _pendingBends.Clear();
        _legParams = null;
        // The _restoring flag is set only while ApplyState runs and is cleared in finally even if
        // it throws.
        _restoring = true;
        try
        {
            // The empty scene keeps the current thickness, radius and engrave depth.
            ApplyState(Sketch.Empty, [], Thickness, Radius, EngraveDepth, [], 0,
                null, null, null);
        }
        finally
        {
            _restoring = false;
        }
        // History is cleared after the empty state is applied, so CommitState starts from the new
        // scene rather than the old one.
        _undoStates.Clear();
        _redoStates.Clear();
        _lastState = null;
        CommitState();
    }
}
