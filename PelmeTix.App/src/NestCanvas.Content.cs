using System.Windows;
using System.Windows.Media;
using PelmeTix.Domain;
using PelmeTix.Editor;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.App;

/// <summary>
/// Obsah plátna ve světových souřadnicích (mm, y nahoru) pod maticí pohledu: plech, okraj, mřížka, rošt, díly,
/// můstky, začátky nájezdů, řezy kostry, čára zbytku a pulzující díly ohrožené roštem.
/// </summary>
public sealed partial class NestCanvas
{
    private void RecordContent()
    {
        _rerecordTimer.Stop();
        _recordedScale = _view.Scale;
        _content.Transform = new MatrixTransform(ViewMatrix);
        _risk.Transform = new MatrixTransform(ViewMatrix);
        _riskItems = new();

        using (var dc = _content.RenderOpen())
        {
            var stock = _vm.CurrentStock;
            if (stock != null) DrawContent(dc, stock, _vm.CurrentSheet);
        }

        // Díly ohrožené roštem pulzují, dokud nějaké jsou.
        if (_riskItems.Count > 0) _pulseTimer.Start();
        else _pulseTimer.Stop();
        DrawRisk();
    }

    private void DrawContent(DrawingContext dc, SheetStock stock, SheetLayout? sheet)
    {
        var state = _vm.State;
        var settings = _vm.Settings;
        // One screen pixel in world units; the content is drawn under the view matrix.
        double pixel = 1 / Math.Max(1e-9, _view.Scale);
        var dark = _palette.IsDark;

        // Plech (obrys zbytku nebo obdélník) a zakázané zóny.
        var sheetFill = Frozen(new SolidColorBrush(dark ? Color.FromRgb(0x1b, 0x27, 0x40) : Color.FromRgb(0xff, 0xff, 0xff)));
        var sheetPen = new Pen(_palette.Muted, 1.5 * pixel);
        sheetPen.Freeze();
        System.Windows.Media.Geometry outline = stock.Outline is { } sheetOutline
            ? RenderCache.GeometryOf(sheetOutline)
            : new RectangleGeometry(new Rect(0, 0, stock.WidthMm, stock.HeightMm));
        dc.DrawGeometry(sheetFill, sheetPen, outline);
        foreach (var zone in stock.Keepouts)
            dc.DrawRectangle(RenderCache.KeepoutFill, null, new Rect(zone.X, zone.Y, zone.WidthMm, zone.HeightMm));

        if (settings.ShowGrid && settings.GridStepMm > 0) DrawGrid(dc, stock, settings.GridStepMm, pixel);
        if (settings.ShowGrate) DrawGrate(dc, settings.ToGrate(stock.WidthMm, stock.HeightMm), stock);
        if (settings.ShowMargin && state.Technology.SheetMarginMm > 0) DrawMargin(dc, stock, state.Technology.SheetMarginMm, pixel);
        if (sheet == null) return;

        var placements = sheet.Placements;
        // Animace skládání ukazuje jen prvních AnimationLimit kusů; při vletu se poslední z nich ještě pohybují.
        int limit = Math.Min(placements.Count, _vm.AnimationLimit ?? int.MaxValue);
        double? flyTime = _vm.FlyTimeMs;
        var dragged = _vm.Drag?.Ids.ToHashSet() ?? new HashSet<Guid>();
        double outlinePixels = RenderCache.PartOutlinePixels;
        var black = dark ? Brushes.White : Brushes.Black;
        for (int i = 0; i < limit; i++)
        {
            var p = placements[i];
            var part = state.FindPart(p.PartId);
            if (part == null || part.Hidden) continue;
            var (fill, stroke) = BrushesFor(part, p, _vm.StatusOf(p.Id));
            var pen = new Pen(stroke, outlinePixels * pixel) { LineJoin = PenLineJoin.Round };
            pen.Freeze();
            if (flyTime is { } ms)
            {
                double t = (ms - i * _vm.FlyStaggerMs) / _vm.FlyDurationMs;
                if (t < 1)
                {
                    DrawFlying(dc, part, p, stock, Math.Max(0, t), _vm.FlySpinDegrees, _vm.FlyGrow - 1, fill, pen);
                    continue;
                }
            }
            // Tažené kusy zůstanou na původním místě jen jako stín; nová poloha je v překryvné vrstvě.
            if (dragged.Contains(p.Id)) dc.PushOpacity(0.35);
            var transform = new MatrixTransform(RenderCache.PlacementMatrix(p));
            transform.Freeze();
            dc.PushTransform(transform);
            dc.DrawGeometry(fill, pen, RenderCache.GeometryOf(part.Geometry));
            dc.Pop();
            RenderCache.DrawLayers(dc, part.Geometry, transform, pixel, black, _palette.Marking);
            if (dragged.Contains(p.Id)) dc.Pop();
        }

        // Značky platí pro celé rozmístění, proto se kreslí až po animaci.
        if (limit < placements.Count) return;
        DrawJointMarks(dc, state, sheet, settings.MicroJointSizeMm, pixel);
        if (settings.ExportSkeletonCuts) DrawSkeletonCuts(dc, state, sheet, stock, settings, pixel);
        if (settings.ShowRemnantLine)
        {
            var cut = SheetGeometry.ComputeRemnantCut(state, sheet, stock, state.Nesting.Gravity,
                settings.RemnantGapMm, settings.MinRemnantLengthMm, settings.RemnantAlongParts);
            if (cut != null)
            {
                var remnantPen = new Pen(_palette.Remnant, 2 * pixel) { DashStyle = DashStyles.Dash };
                remnantPen.Freeze();
                dc.DrawGeometry(null, remnantPen, Polylines(cut.Paths));
            }
        }
        if (settings.ShowGrate && !_vm.IsNesting) CollectGrateRisks(state, sheet, settings.ToGrate(stock.WidthMm, stock.HeightMm));
    }

    /// <summary>Mřížka po kroku z nastavení; při oddálení se krok zvětšuje, aby čáry nebyly hustší než 12 px.</summary>
    private void DrawGrid(DrawingContext dc, SheetStock stock, double stepMm, double pixel)
    {
        double step = _view.GridStep(stepMm);
        if (step <= 0) return;
        var pen = new Pen(Frozen(new SolidColorBrush(_palette.IsDark ? Color.FromArgb(40, 255, 255, 255) : Color.FromArgb(40, 0, 0, 0))), pixel);
        pen.Freeze();
        var lines = new StreamGeometry();
        using (var g = lines.Open())
        {
            for (double x = step; x < stock.WidthMm; x += step)
            {
                g.BeginFigure(new Point(x, 0), false, false);
                g.LineTo(new Point(x, stock.HeightMm), true, false);
            }
            for (double y = step; y < stock.HeightMm; y += step)
            {
                g.BeginFigure(new Point(0, y), false, false);
                g.LineTo(new Point(stock.WidthMm, y), true, false);
            }
        }
        lines.Freeze();
        dc.DrawGeometry(null, pen, lines);
    }

    /// <summary>Lamely roštu (od posunu po roztečí) a příčné nosníky – stejně, jak je počítá <see cref="TableSupport"/>.</summary>
    private static void DrawGrate(DrawingContext dc, GrateSettings grate, SheetStock stock)
    {
        if (!grate.IsValid) return;
        // U = směr lamel, V = napříč; lamely podél X leží ve stálém Y.
        double uLength = grate.SlatsAlongX ? stock.WidthMm : stock.HeightMm;
        double vLength = grate.SlatsAlongX ? stock.HeightMm : stock.WidthMm;
        Rect Band(double u, double v, double du, double dv) =>
            grate.SlatsAlongX ? new Rect(u, v, du, dv) : new Rect(v, u, dv, du);
        double half = grate.SlatThicknessMm / 2;
        for (double v = grate.OffsetMm; v <= vLength; v += grate.SlatPitchMm)
            dc.DrawRectangle(GrateBrush, null, Band(0, v - half, uLength, Math.Max(grate.SlatThicknessMm, 0.5)));
        foreach (var u in grate.BeamPositions())
            dc.DrawRectangle(GrateBrush, null, Band(u - grate.BeamThicknessMm / 2, 0, grate.BeamThicknessMm, vLength));
    }

    /// <summary>Okraj plechu: hranice pracovní plochy (plech bez okraje a zakázaných zón) čárkovaně.</summary>
    private void DrawMargin(DrawingContext dc, SheetStock stock, double marginMm, double pixel)
    {
        if (_marginCache is not { } cache || cache.Item1 != stock.Id || !ReferenceEquals(cache.Item2, stock.Outline) || cache.Item3 != marginMm)
        {
            var area = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (var g = area.Open())
            {
                foreach (var shape in LayoutAnalysis.WorkingArea(stock, marginMm))
                foreach (var ring in shape.Rings)
                {
                    var pts = ring.Points;
                    if (pts.Length < 3) continue;
                    g.BeginFigure(new Point(pts[0].X / 10000.0, pts[0].Y / 10000.0), false, true);
                    for (int i = 1; i < pts.Length; i++)
                        g.LineTo(new Point(pts[i].X / 10000.0, pts[i].Y / 10000.0), true, false);
                }
            }
            area.Freeze();
            _marginCache = cache = (stock.Id, stock.Outline!, marginMm, area);
        }
        var pen = new Pen(_palette.Muted, pixel) { DashStyle = DashStyles.Dash };
        pen.Freeze();
        dc.DrawGeometry(null, pen, cache.Item4);
    }

    /// <summary>Ruční můstky (oranžově), navržené můstky (žlutě) a ruční začátky nájezdů (modře).</summary>
    private void DrawJointMarks(DrawingContext dc, ProjectState state, SheetLayout sheet, double jointMm, double pixel)
    {
        double radius = Math.Max(jointMm / 2, 3 * pixel);
        var preview = _vm.BridgePreview;
        foreach (var p in sheet.Placements)
        {
            var part = state.FindPart(p.PartId);
            if (part == null || part.Hidden) continue;
            var matrix = RenderCache.PlacementMatrix(p);
            foreach (var joint in part.MicroJoints)
                dc.DrawEllipse(BridgeBrush, null, matrix.Transform(new Point(joint.X, joint.Y)), radius, radius);
            foreach (var lead in part.LeadStarts)
                dc.DrawEllipse(LeadBrush, null, matrix.Transform(new Point(lead.X, lead.Y)), radius, radius);
            if (preview != null && preview.TryGetValue(p.Id, out var proposed))
                foreach (var joint in proposed)
                    dc.DrawEllipse(PreviewBridgeBrush, null, matrix.Transform(new Point(joint.X, joint.Y)), radius, radius);
        }
    }

    /// <summary>
    /// Řezy kostry jako při exportu. Výpočet může trvat, proto běží mimo vlákno okna; do té doby se kreslí bez nich
    /// a po dopočtu se obsah nahraje znovu.
    /// </summary>
    private void DrawSkeletonCuts(DrawingContext dc, ProjectState state, SheetLayout sheet, SheetStock stock, AppSettings settings, double pixel)
    {
        int count = Math.Clamp(settings.SkeletonCutCount, 1, 9);
        var direction = settings.SkeletonCutDirection;
        var gravity = state.Nesting.Gravity;
        if (SkeletonCuts.TryGetCached(state, sheet, stock, gravity, count, direction, out var paths))
        {
            var pen = new Pen(SkeletonBrush, 1.5 * pixel) { DashStyle = DashStyles.DashDot };
            pen.Freeze();
            dc.DrawGeometry(null, pen, Polylines(paths));
            return;
        }
        if (ReferenceEquals(_skeletonPending, sheet)) return;
        _skeletonPending = sheet;
        // A failed computation keeps the sheet marked, so it is not started again for the same layout.
        Task.Run(() => SkeletonCuts.Compute(state, sheet, stock, gravity, count, direction)).ContinueWith(task =>
            Dispatcher.BeginInvoke(() =>
            {
                if (task.Exception is not null) return;
                if (ReferenceEquals(_skeletonPending, sheet)) _skeletonPending = null;
                RecordContent();
            }));
    }

    /// <summary>Kusy, které po vyříznutí na roštu propadnou (střep) nebo se převrátí; díly s můstky jsou ošetřené.</summary>
    private void CollectGrateRisks(ProjectState state, SheetLayout sheet, GrateSettings grate)
    {
        foreach (var (id, support) in TableSupport.Analyze(state, sheet, grate))
        {
            if (support.State == SupportState.Stable) continue;
            var placement = sheet.Placements.Find(p => p.Id == id);
            var part = placement == null ? null : state.FindPart(placement.PartId);
            if (part == null || part.Hidden || !part.MicroJoints.IsEmpty) continue;
            _riskItems.Add((RenderCache.GeometryOf(part.Geometry), RenderCache.PlacementMatrix(placement!), support.State == SupportState.FallsThrough));
        }
    }

    private static StreamGeometry Polylines(IEnumerable<IReadOnlyList<Point2D>> paths)
    {
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            foreach (var path in paths)
            {
                if (path.Count < 2) continue;
                g.BeginFigure(new Point(path[0].X, path[0].Y), false, false);
                for (int i = 1; i < path.Count; i++)
                    g.LineTo(new Point(path[i].X, path[i].Y), true, false);
            }
        }
        geometry.Freeze();
        return geometry;
    }
}
