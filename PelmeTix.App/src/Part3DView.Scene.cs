/*
 * Builds and drives the 3D part preview scene. RebuildFromSketch turns the sketch into a main
 * part, extra parts and a plate outline, then calls Recompute. ShowModel takes a BendModel,
 * centres the view, clips its triangles at the section plane and installs the shaded mesh.
 * UpdateCamera places the orbit camera, head light and cube camera from azimuth, elevation and
 * distance around _center. _origin shifts model-local coordinates into sketch coordinates and is
 * added consistently in ShowModel, ClipSection, UpdateGrid and the plate outline. FeatureEdges and
 * Project are pure helpers for edge lines and screen positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.App;

/// <summary>
/// 3D-предпросмотр детали: «плоский» чертёж гнётся в 3D по линиям сгиба (кнопка «Согнуть 3D» во вкладке
/// чертежа). В режиме 3D тот же редактор чертежа стоит рядом, и правки в чертеже обновляют фигуру сразу.
/// На меняющихся параметрах (толщина, радиус, K) фигура показана предварительно: линии самого чертежа,
/// точные и без пересборки. Вращение — ЛКМ по фигуре, масштаб — прокрутка, сдвиг — СКМ или Shift+ЛКМ.
/// </summary>
public sealed partial class Part3DView : UserControl
{
    /// <summary>
    /// Рёбра-изломы: участки общих прямых рёбер, где грань одна (край) или соседние грани расходятся
    /// больше чем на 20°.
    /// </summary>
    private static List<Vector3[]> FeatureEdges(List<(Vector3 A, Vector3 B, Vector3 C)> tris)
    {
        // Segments are grouped by the infinite line they lie on. The key holds the direction
        // quantised to 1/2000 and the foot point quantised to 1/200, so collinear edges from
        // different triangles land in one list.
        var groups = new Dictionary<(long, long, long, long, long, long), List<(double From, double To, Vector3 Normal, Vector3 Foot, Vector3 Dir)>>();
        foreach (var (a, b, c) in tris)
        {
            // The unnormalised cross product is twice the triangle area, so near-degenerate
            // triangles are skipped before normalising.
            var normal = Vector3.Cross(b - a, c - a);
            if (normal.LengthSquared() < 1e-12f) continue;
            normal = Vector3.Normalize(normal);
            foreach (var (start, end) in new[] { (a, b), (b, c), (c, a) })
            {
                var edge = end - start;
                double length = edge.Length();
                if (length < 1e-5) continue;
                var dir = edge / (float)length;
                // The direction is flipped so its first non-zero component is positive. That makes
                // A→B and B→A share one key; for example (-1,0,0) becomes (1,0,0).
                if (dir.X < -1e-6f || Math.Abs(dir.X) <= 1e-6f && (dir.Y < -1e-6f || Math.Abs(dir.Y) <= 1e-6f && dir.Z < 0f)) dir = -dir;
                // The foot is the point of the line nearest the world origin. It is the same
                // whichever point of the line the edge starts at, which is what lets collinear
                // edges match.
                var foot = start - dir * Vector3.Dot(start, dir);
                var key = ((long)Math.Round(dir.X * 2000f), (long)Math.Round(dir.Y * 2000f), (long)Math.Round(dir.Z * 2000f),
                           (long)Math.Round(foot.X * 200f), (long)Math.Round(foot.Y * 200f), (long)Math.Round(foot.Z * 200f));
                // From and to are scalar positions along the shared line, ordered so from ≤ to.
                double from = Vector3.Dot(start, dir), to = Vector3.Dot(end, dir);
                if (from > to) (from, to) = (to, from);
                if (!groups.TryGetValue(key, out var list)) groups[key] = list = new();
                list.Add((from, to, normal, foot, dir));
            }
        }

        var result = new List<Vector3[]>();
        // cos 20° ≈ 0.94. Adjacent normals with a smaller dot product meet at more than 20°.
        float creaseCos = (float)Math.Cos(20 * Math.PI / 180);
        Vector3 origin = default, axis = default;
        double? runStart = null, runEnd = null;

        // Emits the pending run as one segment from origin + axis·start to origin + axis·end, then
        // clears it.
        void Flush()
        {
            if (runStart is { } first && runEnd is { } last) result.Add([origin + axis * (float)first, origin + axis * (float)last]);
            runStart = null; runEnd = null;
        }

        foreach (var segments in groups.Values)
        {
            // All segment ends are sorted and values within 0.0001 of the previous stop are
            // merged. Each gap between consecutive stops is then tested once, at its midpoint.
            var ends = segments.SelectMany(s => new[] { s.From, s.To }).OrderBy(x => x).ToList();
            var stops = new List<double>();
            foreach (var value in ends) { if (stops.Count == 0 || value - stops[^1] > 0.0001) stops.Add(value); }
            // The first segment's foot and direction stand in for the whole group, because all
            // members share the quantised key.
            origin = segments[0].Foot;
            axis = segments[0].Dir;
            runStart = null; runEnd = null;
            for (var index = 0; index + 1 < stops.Count; index++)
            {
                double low = stops[index], high = stops[index + 1];
                double mid = (low + high) / 2;
                // Collects the face normals of every segment covering this interval's midpoint.
                var normals = segments.Where(s => s.From <= mid && s.To >= mid).Select(s => s.Normal).ToList();
                // Exactly one face means a boundary edge, which always counts.
                bool crease = normals.Count == 1;
                for (var i = 0; i < normals.Count && !crease; i++)
                {
                    for (var j = i + 1; j < normals.Count; j++)
                    {
                        float cos = Vector3.Dot(normals[i], normals[j]);
                        // A 90° bend gives cos 0 and counts; a 10° bend gives 0.985 and does not.
                        // Nearly opposite normals (cos ≤ -0.999) are also ignored.
                        if (cos < creaseCos && cos > -0.999f) { crease = true; break; }
                    }
                }
                // A gap covered by no segment never counts and ends the current run.
                if (normals.Count == 0) crease = false;
                // Neighbouring crease intervals are merged, so one long edge split across many
                // triangles comes out as one segment.
                if (crease) { runStart ??= low; runEnd = high; }
                else Flush();
            }
            Flush();
        }
        return result;
    }

    private void EditLabel(Border tag, Guid id, string current)
    {
        // The flag stays set while the box is open and is cleared on Escape or when focus leaves.
        _editingLabel = true;
        var box = PlainBox(70); box.Text = current; tag.Child = box;
        box.KeyDown += (_, e) =>
        {
            // Enter or Tab with a number parsed in invariant culture sets the dimension. An
            // unparsable Enter is swallowed and keeps focus, while Tab with bad text is left to
            // normal handling.
            if (e.Key is Key.Enter or Key.Tab && System.Double.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var valueFromBox))
            { _editor.SetDimensionValue(id, valueFromBox); e.Handled = true; box.Focus(); }
            else if (e.Key == Key.Enter) { e.Handled = true; box.Focus(); }
            else if (e.Key == Key.Escape) { _editingLabel = false; RebuildFromSketch(); e.Handled = true; Keyboard.ClearFocus(); }
        };
        // Losing focus only clears the selection and the flag; the typed text is not applied here.
        box.LostKeyboardFocus += (_, _) => { box.Select(0, 0); _editingLabel = false; };
        box.Focus(); box.SelectAll();
    }

    // Деталь из редактора скетча: главная — с наибольшим числом линий реза, затем по площади; остальные
    // детали скетча идут отдельно. Линии гибки берутся заново, только если их число совпадает со строками настроек.
    private void RebuildFromSketch()
    {
        // Without an editor there is no sketch to read.
        if (_editor == null) { return; }
        ImportedPart part = null; _extraParts.Clear();
        try
        {
            // Overlaps are resolved before conversion. A failure of one of the listed kinds leaves
            // part null and is handled below as "no part".
            var working = SketchAdvanced.ResolveOverlaps(PlateSketch);
            var parts = SketchDxf.ToParts(working, "?", null).Parts.OrderByDescending(p => p.Geometry.CutLines.Count).ThenByDescending(p => p.Geometry.AreaMm2).ToList();
            part = parts.FirstOrDefault();
            foreach (var other in parts.Skip(1)) { _extraParts.Add((other.Geometry, new Point2D(other.Origin.Item1, other.Origin.Item2))); }
        }
        catch (Exception ex) when (ex is System.InvalidOperationException or System.ArgumentException or System.IO.IOException) { }

        bool currentHasPart = _hasPart;
        // With no part, state is reset and the rows refilled. The camera is updated only when a
        // part was shown before.
        if (part == null) { _hasPart = false; _plateRing = null; _origin = new Point2D(); FillRows(); Recompute(); if (currentHasPart) { UpdateCamera(); } return; }
        _hasPart = true;
        _geometry = part.Geometry; _origin = new Point2D(part.Origin.Item1, part.Origin.Item2);
        // The outer contour is flattened with tolerance 0.02 and shifted by the origin into sketch
        // coordinates.
        _plateRing = [.. part.Geometry.Outer.Flatten(0.02, true).Select(pt => new Point2D(pt.X + part.Origin.Item1, pt.Y + part.Origin.Item2))];
        var found = HandBendSimulation.FindLines(_geometry);
        // _linesOrigin records the origin the reused bend lines belong to.
        if (found.Count != _settings.Count) { FillRows(); } else { _lines = found; _linesOrigin = _origin; }
        Recompute();
    }

    private Point? Project(Vector3 p)
    {
        double width = _view.ActualWidth, height = _view.ActualHeight;
        // Returns null before the viewport has a size, and below for points behind the camera (W ≤
        // 0).
        if (width < 1 || height < 1) return null;
        Point3D position = _camera.Position;
        Vector3D look = _camera.LookDirection;
        Vector3D up = _camera.UpDirection;
        Vector3 eye = new((float)position.X, (float)position.Y, (float)position.Z);
        Matrix4x4 viewMatrix = Matrix4x4.CreateLookAt(eye, eye + new Vector3((float)look.X, (float)look.Y, (float)look.Z), new Vector3((float)up.X, (float)up.Y, (float)up.Z));
        double aspect = width / height;
        // WPF's FieldOfView is horizontal, in degrees. It is converted to the vertical angle that
        // CreatePerspectiveFieldOfView expects: 45° at aspect 2 gives 2·atan(tan 22.5°/2) ≈ 23.4°.
        Matrix4x4 projection = Matrix4x4.CreatePerspectiveFieldOfView((float)(2 * Math.Atan(Math.Tan(_camera.FieldOfView * Math.PI / 360) / aspect)), (float)aspect, 0.5f, 1e6f);
        // System.Numerics uses row vectors, so view·projection applies the view first.
        Vector4 clip = Vector4.Transform(new Vector4(p, 1), viewMatrix * projection);
        if (clip.W <= 0) return null;
        double screenX = clip.X / clip.W, screenY = clip.Y / clip.W;
        // Normalised coordinates −1..1 map to pixels with Y flipped. For example, screenX 0 lands
        // at width/2.
        return new Point((screenX + 1) / 2 * width, (1 - screenY) / 2 * height);
    }

    private void BuildScene()
    {
        var rig = new Model3DGroup();
        // Ambient light plus three fixed directional lights; _headLight is re-aimed with the
        // camera in UpdateCamera.
        rig.Children.Add(new AmbientLight(Color.FromRgb(112, 112, 120)));
        rig.Children.Add(new DirectionalLight(Color.FromRgb(200, 200, 200), new Vector3D(-0.5, -0.6, -1)));
        rig.Children.Add(new DirectionalLight(Color.FromRgb(80, 88, 96), new Vector3D(0.7, 0.4, 0.3)));
        rig.Children.Add(new DirectionalLight(Color.FromRgb(64, 68, 80), new Vector3D(0.2, 0.5, 1)));
        rig.Children.Add(_headLight);
        _view.Children.Add(new ModelVisual3D { Content = rig });
        _view.Children.Add(_grid);
        _view.Children.Add(_model);
        _view.Children.Add(_solidVisual);
        _view.Children.Add(_edgeVisual);
        foreach (var sink in new[] { _sinkNormal, _sinkPicked, _sinkLive, _sinkLivePicked, _sinkAxisX, _sinkAxisY })
        {
            sink.Lift = LiftPoint;
            // For a bent plate the step is clamp(_size/150, ≤ 2T+R) and at least 0.5; for example
            // size 300, T 1, R 2 gives 2. A flat plate gets 0.
            sink.DensifyStep = () => BentPlate ? Math.Max(0.5, Math.Min(_size / 150, 2 * Thickness + Radius)) : 0;
        }
        // All overlays share one view-projection function, so a camera change only needs their
        // redraw.
        _staticOverlay.GetMatrix = ViewProjection;
        _wireOverlay.GetMatrix = ViewProjection;
        _liveOverlay.GetMatrix = ViewProjection;
        _staticOverlay.Sinks.Add(_sinkOther); _staticOverlay.Sinks.Add(_sinkNormal); _staticOverlay.Sinks.Add(_sinkPicked);
        _liveOverlay.Sinks.Add(_sinkLive); _liveOverlay.Sinks.Add(_sinkLivePicked);
        _liveOverlay.Sinks.Add(_sinkAxisX); _liveOverlay.Sinks.Add(_sinkAxisY);
        _view.Camera = _camera;
        UpdateCamera();
    }

    private void UpdateCamera()
    {
        double azimuth = _azimuth * Math.PI / 180, elevation = _elevation * Math.PI / 180;
        // Spherical direction from the centre to the eye. Azimuth 0 and elevation 0 give (0,-1,0),
        // a view from −Y; elevation 90 gives (0,0,1), straight down.
        var direction = new Vector3D(Math.Sin(azimuth) * Math.Cos(elevation), -Math.Cos(azimuth) * Math.Cos(elevation), Math.Sin(elevation));
        _camera.Position = _center + direction * _distance;
        _camera.LookDirection = -direction;
        // «Вид сверху»: взгляд почти вдоль Z, поэтому Up берём по оси Y, иначе — по оси Z.
        Vector3D axisForUp = Math.Abs(_elevation) > 89.5 ? new Vector3D(0, 1, 0) : new Vector3D(0, 0, 1);
        // Right and view-up vectors exist only to aim the head light.
        Vector3D right = Vector3D.CrossProduct(-direction, axisForUp);
        if (right.LengthSquared > 1e-9) right.Normalize(); // нулевой вектор не нормализуем
        Vector3D viewUp = Vector3D.CrossProduct(right, -direction);
        // The head light follows the view direction, tilted by fixed amounts against view-up and
        // along right.
        _headLight.Direction = (-direction) - viewUp * 0.45 + right * 0.3;
        _camera.UpDirection = Math.Abs(_elevation) > 89.5 ? new Vector3D(0, 1, 0) : new Vector3D(0, 0, 1);
        // The orientation cube camera sits at distance 7 in the same direction and shares the main
        // camera's up vector.
        _cubeCamera.Position = new Point3D(direction.X * 7, direction.Y * 7, direction.Z * 7);
        _cubeCamera.LookDirection = -direction;
        _cubeCamera.UpDirection = _camera.UpDirection;
        UpdateShine(-1);
        _staticOverlay.InvalidateVisual();
        _liveOverlay.InvalidateVisual();
        _wireOverlay.InvalidateVisual();
        UpdateLabels();
    }

    private void ShowModel(BendModel model, bool resetView)
    {
        if (model is null || model.Triangles.Count == 0)
        {
            // Детали нет: сцена пустая, сетка по умолчанию; при первом показе — вид сверху.
            _model.Content = null;
            _model.Transform = _grid.Transform = Transform3D.Identity;
            // Once a view has been centred, its centre and size are kept even when the part
            // disappears.
            bool centered = _viewCentered;
            if (!centered)
            {
                _size = 100;
                _center = new Point3D(50, 30, 0);
            }
            UpdateGrid(true);
            // The top view is forced only once per no-part period; the flag is reset when a model
            // is shown.
            if (!_noPartViewSet && !centered)
            {
                _noPartViewSet = true;
                _azimuth = 0;
                _elevation = 90;
                _distance = 160;
            }
            UpdateCamera();
            return;
        }
        _noPartViewSet = false;
        (Vector3 minimum, Vector3 maximum) = model.Bounds;
        if (resetView || !_viewCentered)
        {
            // Bounds are model-local, so the origin is added to centre on the placed part.
            _center = new Point3D((minimum.X + maximum.X) / 2 + _origin.X, (minimum.Y + maximum.Y) / 2 + _origin.Y, (minimum.Z + maximum.Z) / 2);
            _viewCentered = true;
        }
        _model.Transform = new TranslateTransform3D(_origin.X, _origin.Y, 0);
        _grid.Transform = Transform3D.Identity;
        // _size is the largest extent, at least 10. A 200×50×30 box gives 200, and a reset sets
        // distance to 440.
        _size = Math.Max(10, Math.Max(maximum.X - minimum.X, Math.Max(maximum.Y - minimum.Y, maximum.Z - minimum.Z)));
        if (resetView) _distance = _size * 2.2;
        UpdateCamera();
        // The offset lets ClipSection compare model-local vertices with the section position in
        // sketch coordinates; the mesh itself stays local and is placed by the transform.
        var mesh = SmoothMesh(ClipSection(model.Triangles, new((float)_origin.X, (float)_origin.Y, 0f)), 32, true);
        var plateLook = PlateLook();
        // Dark colours (R+G+B < 120) are lifted by 40 per channel, for example (20,20,20) to
        // (60,60,60). No channel can exceed 119 before that, so the byte cannot overflow.
        var paint = plateLook is { } look
            ? (look.R + look.G + look.B < 120
                ? Color.FromRgb((byte)(look.R + 40), (byte)(look.G + 40), (byte)(look.B + 40))
                : look)
            : Color.FromRgb(169, 180, 196);
        // Entries flagged as plate are removed before re-adding, so repeated calls do not
        // accumulate materials.
        _shine.RemoveAll(e => e.Item4);
        _shaded.RemoveAll(e => e.Item3);
        if (!_xray) RegisterShine(mesh, new Vector3D(_origin.X, _origin.Y, 0), true);
        // In x-ray mode shine is not registered and the back face is fully opaque.
        var content = new GeometryModel3D(mesh, ShinyMaterial(paint, PlateOpacity, !_xray)) { BackMaterial = BackFor(paint, true, _xray ? 1 : PlateOpacity) };
        _shaded.Add((content, paint, true));
        _model.Content = content; UpdateGrid(true);
    }

    private void SetSection(int axis)
    {
        _section = axis;
        // The plane goes to the middle of the last grid bounds on the chosen axis. If no grid has
        // been built yet (min X > max X), 0..100 is used instead, giving 50.
        if (axis != 0) { var b = _gridBoundsMin; var t = _gridBoundsMax; if (b.X > t.X) { b = new(0); t = new(100); } _sectionAt = axis == 1 ? (b.X + t.X) / 2 : axis == 2 ? (b.Y + t.Y) / 2 : (b.Z + t.Z) / 2; }
        Recompute(); RebuildSolids();
    }

    private List<(Vector3 A, Vector3 B, Vector3 C)> ClipSection(IEnumerable<(Vector3 A, Vector3 B, Vector3 C)> tris, Vector3 offset)
    {
        // Signed distance of a vertex, shifted into sketch coordinates, from the plane. Axis 1 is
        // X, 2 is Y and any other non-zero value is Z.
        float Dist(Vector3 v) => (_section == 1 ? v.X + offset.X : _section == 2 ? v.Y + offset.Y : v.Z + offset.Z) - _sectionAt;
        var result = new List<(Vector3 A, Vector3 B, Vector3 C)>();
        // Section 0 means no clipping, and all triangles are copied.
        if (_section == 0) { result.AddRange(tris); return result; }
        foreach (var (p, q, r) in tris)
        {
            var vertices = new[] { p, q, r };
            var polygon = new List<Vector3>(4);
            // Keeps vertices with distance ≤ 0 and inserts the crossing point on each edge that
            // changes side. Distances −1 and 3 give t = 0.25.
            for (var index = 0; index < 3; index++)
            {
                var home = vertices[index]; var next = vertices[(index + 1) % 3];
                float homeDist = Dist(home), nextDist = Dist(next);
                if (homeDist <= 0) polygon.Add(home);
                if ((homeDist <= 0) != (nextDist <= 0)) polygon.Add(home + (next - home) * (homeDist / (homeDist - nextDist)));
            }
            // The kept polygon (0, 3 or 4 vertices) is fan-triangulated. Fewer than 3 vertices
            // yield nothing and 4 vertices yield two triangles.
            for (var index = 1; index + 1 < polygon.Count; index++) result.Add((polygon[0], polygon[index], polygon[index + 1]));
        }
        return result;
    }

    /// <summary>Сетка под сценой по границам модели и выбираемых треугольников; перестраивается при заметной смене границ или по force.</summary>
    private void UpdateGrid(bool force = false)
    {
        // With the grid switched off, its content is dropped and no bounds are tracked.
        if (!_gridOn) { _grid.Content = null; return; }
        var b = new Vector3(float.MaxValue); var t = new Vector3(float.MinValue);
        bool any = false;
        // Model bounds are shifted by the origin. Pick triangles are used as they are.
        if (_bendModel is { } m && m.Triangles is { Count: > 0 })
        {
            var (mi, ma) = m.Bounds;
            var o = new Vector3((float)_origin.X, (float)_origin.Y, 0);
            b = Vector3.Min(b, mi + o); t = Vector3.Max(t, ma + o); any = true;
        }
        foreach (var tri in _pickTris) { b = Vector3.Min(b, Vector3.Min(tri.Item1, Vector3.Min(tri.Item2, tri.Item3))); t = Vector3.Max(t, Vector3.Max(tri.Item1, Vector3.Max(tri.Item2, tri.Item3))); any = true; }
        // With nothing to show, a fixed 100×60 box is used.
        if (!any) { b = new(0, 0, -1); t = new(100, 60, 1); }
        const float Eps = 0.05f;
        // Unless forced, corner movements below 0.05 keep the existing grid.
        if (!force && _grid.Content is not null && (b - _gridBoundsMin).Length() < Eps && (t - _gridBoundsMax).Length() < Eps) return;
        if (_grid.Content is not null)
        {
            // Records which side of X and Y moved more, with a 0.001 tolerance. Equal moves keep
            // the previous anchor.
            var dxl = Math.Abs(b.X - _gridBoundsMin.X); var dxh = Math.Abs(t.X - _gridBoundsMax.X);
            var dyl = Math.Abs(b.Y - _gridBoundsMin.Y); var dyh = Math.Abs(t.Y - _gridBoundsMax.Y);
            if (dxh > dxl + 0.001f) _gridAnchorMaxX = true; else if (dxl > dxh + 0.001f) _gridAnchorMaxX = false;
            if (dyh > dyl + 0.001f) _gridAnchorMaxY = true; else if (dyl > dyh + 0.001f) _gridAnchorMaxY = false;
        }
        _gridBoundsMin = b; _gridBoundsMax = t;
        _grid.Content = BuildGrid(b, t);
    }

    private Model3DGroup BuildGridFor(BendModel model)
    {
        // Uses the model's local bounds without the origin and leaves the stored grid state
        // untouched.
        var (minimum, maximum) = model.Bounds;
        return BuildGrid(minimum, maximum);
    }
}
