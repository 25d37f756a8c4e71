namespace PelmeTix.Nesting;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelmeTix.Domain;
using PelmeTix.Geometry;
using static System.Globalization.CultureInfo;

/// <summary>
/// Layout-level metrics and validation that are independent of how the layout was
/// produced — so they measure a manually edited sheet exactly like an auto-nested
/// one. Validation uses the exact integer polygon geometry: a part that merely
/// touches the sheet edge or a neighbour within tolerance is legal; one that reaches
/// further is a violation (an overlap, or a gap below the configured spacing).
/// </summary>
public static class LayoutAnalysis
{
    /// <summary>
    /// Tolerance for "touching" checks, in millimetres.
    /// </summary>
    public static readonly double ToleranceMm =
        double.TryParse(System.Environment.GetEnvironmentVariable("SN_VALTOL"),
            System.Globalization.NumberStyles.Float, InvariantCulture, out double vt) && vt > 0
            ? vt
            : 0.01;

    /// <summary>
    /// Per-sheet extent, parts area, cut length, pierces and used length, plus a travel estimate
    /// summed over all sheets. A gravity argument overrides the project's setting for this
    /// computation only.
    /// </summary>
    public static LayoutMetrics ComputeMetrics(ProjectState state, NestingGravity? gravity = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        var gravityDirection = gravity ?? state.Nesting.Gravity;
        var perSheet = new List<SheetMetrics>();
        double totalTravel = 0;

        for (int i = 0; i < state.Layout.Sheets.Count; i++)
        {
            var sheet = state.Layout.Sheets[i];
            var stock = state.FindSheetStock(sheet.SheetStockId);

            double partsArea = 0.0;
            double cutLength = 0.0;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            var centroids = new List<Point2D>();
            int pierceCount = 0;
            foreach (var p in sheet.Placements)
            {
                var part = state.FindPart(p.PartId);
                // Placements whose part no longer exists are skipped entirely, so they add nothing
                // to area, cut length, pierces or extent, though PartCount below still counts
                // them.
                if (part == null) continue;
                partsArea += part.Geometry.AreaMm2;
                cutLength += part.Geometry.CutLengthMm;
                // One pierce for the outer contour plus one per hole and per cut line: a part with
                // 2 holes and 1 cut line gives 4.
                pierceCount += 1 + part.Geometry.Holes.Count + part.Geometry.CutLines.Count;
                var outer = part.Geometry.Outer.Transformed(Similarity2D.FromPlacement(p.AngleDegrees, p.Mirror, p.X, p.Y));
                var b = outer.Bounds;
                minX = Math.Min(minX, b.MinX);
                minY = Math.Min(minY, b.MinY);
                maxX = Math.Max(maxX, b.MaxX);
                maxY = Math.Max(maxY, b.MaxY);
                // The centre of the placed part's bounding box stands in for its
                // position in the travel estimate.
                centroids.Add(new Point2D((b.MinX + b.MaxX) / 2.0, (b.MinY + b.MaxY) / 2.0));
            }

            var stockArea = stock?.AreaMm2 ?? 0.0;
            // Gravity is resolved before the used length is measured.
            var effectiveGravity = gravityDirection;
            double usedLength = 0.0;
            // The extent starts inverted (min at MaxValue, max at MinValue); it only becomes valid
            // once at least one part was found, so an empty sheet keeps a used length of 0.
            if (minX <= maxX)
            {
                // Without stock, the parts' extent stands in for the sheet size.
                double sheetWidth = stock?.WidthMm ?? maxX;
                double sheetHeight = stock?.HeightMm ?? maxY;
                if (stock != null)
                {
                    // Only with known stock can the direction be re-resolved against the real
                    // sheet size; without stock the parts' own extent would make that choice
                    // meaningless.
                    effectiveGravity = SheetGeometry.RemnantGravity(
                        sheetWidth, sheetHeight, gravityDirection,
                        minX, minY, maxX, maxY);
                }
                usedLength = SheetGeometry.UsedLength(
                    sheetWidth, sheetHeight, effectiveGravity,
                    minX, minY, maxX, maxY);
            }
            // Sheet length and cross dimension follow the effective gravity: horizontal gravity
            // measures along the width, so a 3000 × 1500 sheet gives length 3000 and cross 1500.
            double sheetLength = stock == null ? usedLength
                : effectiveGravity.IsHorizontal() ? stock.WidthMm : stock.HeightMm;
            double sheetCross = stock == null ? 0
                : effectiveGravity.IsHorizontal() ? stock.HeightMm : stock.WidthMm;
            // Used length is capped to the sheet length and never negative, so material area
            // cannot exceed the stock rectangle.
            double materialUsed = Math.Clamp(usedLength, 0.0, Math.Max(0.0, sheetLength));

            perSheet.Add(new SheetMetrics(
                SheetIndex: i,
                SheetStockId: sheet.SheetStockId,
                PartCount: sheet.Placements.Count,
                PartAreaMm2: partsArea,
                SheetAreaMm2: stockArea,
                UsedLengthMm: materialUsed,
                CutLengthMm: cutLength,
                UsedAreaMm2: materialUsed * sheetCross)
            { PierceCount = pierceCount, Gravity = effectiveGravity });
            totalTravel += TravelEstimate.Estimate(centroids);
        }

        // Hidden parts are not counted as configured. The total is at least the committed count,
        // so placements beyond the configured quantity never yield more placed than total.
        int totalConfigured = state.Parts.Where(p => !p.Hidden).Sum(p => p.Quantity);
        int totalCommitted = state.Layout.PlacementCount;

        return new LayoutMetrics(perSheet, totalCommitted, Math.Max(totalConfigured, totalCommitted), totalTravel);
    }

    /// <summary>
    /// Whether <paramref name="candidate"/> beats <paramref name="best"/> by the nesting criteria: more parts placed
    /// first, then the sum of each criterion's relative gain times its weight (<see cref="NestingSettings.CriterionWeights"/>,
    /// indexed by criterion; <c>NestingCriterion.DefaultWeights</c> of the criteria when none are set). Utilization
    /// and waste are the effective ones (the remnant's free area left out); CuttingGroups has no measure here.
    /// </summary>
    public static bool IsBetter(LayoutMetrics candidate, LayoutMetrics best, NestingSettings settings)
    {
        if (candidate.Placed != best.Placed) return candidate.Placed > best.Placed;
        var weights = settings.CriterionWeights.IsDefaultOrEmpty
            ? NestingCriterion.DefaultWeights(settings.Criteria) : settings.CriterionWeights;
        double gain = 0;
        foreach (var criterion in settings.Criteria)
        {
            // Each measure is lower-is-better; the gain is the fall from best to candidate over the larger of the two.
            if (Measure(candidate, criterion) is not { } a || Measure(best, criterion) is not { } b) continue;
            var scale = Math.Max(Math.Abs(a), Math.Abs(b));
            if (scale > 0 && (int)criterion < weights.Length) gain += weights[(int)criterion] * (b - a) / scale;
        }
        return gain > 1e-9;
    }

    private static double? Measure(LayoutMetrics m, NestingCriterion criterion) => criterion switch
    {
        NestingCriterion.SheetCount => m.SheetCount,
        NestingCriterion.Utilization => -m.EffectiveUtilization,
        NestingCriterion.Waste => 1 - m.EffectiveUtilization,
        NestingCriterion.CutLength => m.CutLengthMm,
        NestingCriterion.Travel => m.TravelMm,
        NestingCriterion.PierceCount => m.PierceCount,
        _ => null,
    };

    public static IReadOnlyList<LayoutViolation> Validate(
        ProjectState state,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        double spacing = state.Technology.NestingSpacingMm;
        double margin = Math.Max(0.0, state.Technology.SheetMarginMm);

        // Two-stage check per sheet: (1) containment — per part, with a
        // tolerance-relaxed fallback; (2) parts/gap queries sorted by X with
        // an X-range sweep window, exact polygon predicates only in-window.
        // Sheets are independent: validate them concurrently.
        var perSheet = new IReadOnlyList<LayoutViolation>[state.Layout.Sheets.Count];
        Parallel.For(0, perSheet.Length, new ParallelOptions
        {
            CancellationToken = cancellationToken,
            TaskScheduler = TaskScheduler.Default,
        }, si =>
        {
            var sheet = state.Layout.Sheets[si];
            var stock = state.FindSheetStock(sheet.SheetStockId);
            // A sheet without stock has no working area to check against and reports nothing; each
            // task writes only its own slot, so the array needs no locking.
            if (stock == null) { perSheet[si] = Array.Empty<LayoutViolation>(); return; }
            var items = new List<(Placement Placement, Shape Shape)>();
            foreach (var placement in sheet.Placements)
            {
                var placed = state.PlacedShape(placement);
                if (placed != null) items.Add((placement, placed));
            }
            perSheet[si] = ValidateSheet(si, items, stock, spacing, margin, cancellationToken);
        });
        // Results are concatenated in sheet order regardless of which task finished first.
        return perSheet.SelectMany(v => v).ToList();
    }

    /// <summary>
    /// Violations of ONE sheet's layout items (placed shapes against the sheet's
    /// stock).
    /// </summary>
    public static IReadOnlyList<LayoutViolation> ValidateSheet(
        int sheetIndex,
        IReadOnlyList<(Placement Placement, Shape Shape)> items,
        SheetStock stock, double spacingMm, double marginMm,
        CancellationToken cancellationToken = default)
    {
        var violations = new List<LayoutViolation>();
        // Penetration up to the tolerance is not a violation; the gap window is
        // the spacing less that tolerance.
        long tol = GeoUnits.ToInternal(ToleranceMm);
        // Clamped at 0: when spacing is at or below the tolerance, no gap check runs and only
        // overlaps are reported.
        long gapWindow = Math.Max(0, GeoUnits.ToInternal(spacingMm) - tol);
        var area = WorkingArea(stock, marginMm);
        IReadOnlyList<Shape>? relaxedArea = null; // relaxed area: only computed if needed

        // Containment per part.
        foreach (var (placement, shape) in items)
        {
            // The exact area is tried first; the relaxed one, built lazily once per sheet, only
            // excuses parts that stick out by no more than the tolerance.
            if (!IsInside(area, shape))
            {
                relaxedArea ??= RelaxedWorkingArea(stock, marginMm);
                if (!IsInside(relaxedArea, shape))
                {
                    // The overshoot is measured against the first area piece's bounds only; with
                    // no area at all the default box is used, and a negative value is reported as
                    // 0.
                    var recBounds = area.Count > 0 ? area[0].Bounds : default;
                    var b = shape.Bounds;
                    double over = GeoUnits.ToMillimeters(Math.Max(
                        Math.Max(recBounds.MinX - b.MinX, b.MaxX - recBounds.MaxX),
                        Math.Max(recBounds.MinY - b.MinY, b.MaxY - recBounds.MaxY)));
                    violations.Add(new LayoutViolation(ViolationKind.OutsideWorkingArea,
                        sheetIndex, placement.Id, null, Math.Max(0.0, over),
                        L.T("Díl zasahuje do okraje plechu ({0:0.###} mm) nebo mimo plech.", marginMm)));
                }
            }
        }

        // Pairwise: sweep by min-X; check only pairs whose inflated X-ranges
        // overlap. Everything else is provably separated by more than spacing.
        var order = Enumerable.Range(0, items.Count)
            .OrderBy(i => items[i].Shape.Bounds.MinX).ToArray();
        for (int ai = 0; ai < order.Length; ai++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (pa, sa) = items[order[ai]];
            var wb = sa.Bounds;
            // The window grows by the gap window on every side, so any neighbour closer than the
            // required spacing has a bounding box that meets it.
            var window = wb.Inflate(gapWindow);
            for (int bi = ai + 1; bi < order.Length; bi++)
            {
                var (pb, sb) = items[order[bi]];
                // Items are sorted by MinX, so once one starts right of the window every later one
                // does too.
                if (sb.Bounds.MinX > window.MaxX) break; // sorted: nothing further close
                if (!window.Intersects(sb.Bounds)) continue; // gap > spacing in X already
                // Shapes separated by at least the gap window are fine.
                if (gapWindow > 0 && Collision.IsSeparatedBy(sa, sb, gapWindow)) continue;

                // 1. Overlap is decided by actual polygon intersection; penetration
                //    no deeper than the tolerance is ignored.
                if (Collision.Overlaps(sa, sb) && OverlapsBeyondTolerance(sa, sb, tol))
                    violations.Add(new LayoutViolation(ViolationKind.Overlap, sheetIndex, pa.Id, pb.Id, 0,
                        L.T("Díly se překrývají.")));
                // 2. Otherwise the pair is closer than the gap window allows.
                else if (gapWindow > 0)
                {
                    // Reached when the shapes are not separated by the gap window and either do
                    // not overlap or overlap no deeper than the tolerance.
                    double gapMm = GeoUnits.ToMillimeters(Collision.MinimumDistance(sa, sb));
                    violations.Add(new LayoutViolation(ViolationKind.SpacingTooSmall, sheetIndex, pa.Id, pb.Id, gapMm,
                        L.T("Mezera {0:0.###} mm je menší než požadovaných {1:0.###} mm.", gapMm, spacingMm)));
                }
            }
        }
        return violations;
    }

    /// <summary>Working area = sheet rectangle minus margin (and minus outline/keepouts).</summary>
    public static IReadOnlyList<Shape> WorkingArea(SheetStock stock, double marginMm)
    {
        ArgumentNullException.ThrowIfNull(stock);
        long margin = GeoUnits.ToInternal(Math.Max(0.0, marginMm));
        if (stock.Outline is { } outline)
        {
            // A zero margin uses the outline as is, avoiding an offset that could perturb its
            // vertices.
            var recessed = margin == 0 ? new[] { outline.Shape }
                : PolygonOps.Offset(outline.Shape, -margin, OffsetJoin.Square);
            return WithoutKeepouts(recessed, stock, margin);
        }
        long w = GeoUnits.ToInternal(stock.WidthMm);
        long h = GeoUnits.ToInternal(stock.HeightMm);
        // A margin that eats the whole sheet leaves no working area, so IsInside then rejects
        // every part.
        if (w - 2 * margin <= 0 || h - 2 * margin <= 0)
            return Array.Empty<Shape>();
        return WithoutKeepouts(
            new[] { Shape.Rectangle(margin, margin, w - 2 * margin, h - 2 * margin) }, stock, margin);
    }

    private static IReadOnlyList<Shape> WithoutKeepouts(IReadOnlyList<Shape> area, SheetStock stock, long margin)
    {
        var keepouts = stock.Keepouts;
        if (keepouts.Count == 0) return area;

        var blocked = new List<Shape>(keepouts.Count);
        foreach (var z in keepouts)
        {
            // Keepouts grow by the margin on every side, so parts keep the same clearance from
            // them as from the sheet edge; a zone that ends up with no size blocks nothing.
            long w = GeoUnits.ToInternal(z.WidthMm) + 2 * margin;
            long h = GeoUnits.ToInternal(z.HeightMm) + 2 * margin;
            if (w > 0 && h > 0)
                blocked.Add(Shape.Rectangle(GeoUnits.ToInternal(z.X) - margin, GeoUnits.ToInternal(z.Y) - margin, w, h));
        }
        return blocked.Count == 0 ? area : PolygonOps.Difference(area, blocked);
    }

    /// <summary>True if <paramref name="a"/> passes deeper than the tolerance into
    /// <paramref name="b"/>: clipping off that band must no longer intersect.</summary>
    private static bool OverlapsBeyondTolerance(Shape a, Shape b, long tol)
    {
        // Shrinking a by the tolerance removes the band that may legally penetrate; if any
        // remaining piece still hits b, the penetration is deeper than the tolerance.
        var inset = PolygonOps.Offset(a, -tol, OffsetJoin.Square).ToArray();
        foreach (var shape in inset)
            if (Collision.Overlaps(shape, b)) return true;
        return false;
    }

    /// <summary>The working area a part may touch within tolerance.</summary>
    private static IReadOnlyList<Shape> RelaxedWorkingArea(SheetStock stock, double marginMm)
    {
        long tol = GeoUnits.ToInternal(ToleranceMm);
        // The margin less the tolerance; with a margin below the tolerance this turns negative,
        // enlarging the area beyond the sheet.
        long relaxed = GeoUnits.ToInternal(Math.Max(0.0, marginMm)) - tol;
        // The relaxed region must also exclude keepouts.
        if (stock.Outline is { } outline)
        {
            var recessed = relaxed == 0 ? new[] { outline.Shape }
                : PolygonOps.Offset(outline.Shape, -relaxed, OffsetJoin.Square);
            return WithoutKeepouts(recessed, stock, relaxed);
        }
        long w = GeoUnits.ToInternal(stock.WidthMm);
        long h = GeoUnits.ToInternal(stock.HeightMm);
        if (w - 2 * relaxed <= 0 || h - 2 * relaxed <= 0) return Array.Empty<Shape>();
        return WithoutKeepouts(
            new[] { Shape.Rectangle(relaxed, relaxed, w - 2 * relaxed, h - 2 * relaxed) }, stock, relaxed);
    }

    public static bool IsInside(IReadOnlyList<Shape> workingArea, Shape shape)
    {
        ArgumentNullException.ThrowIfNull(workingArea);
        ArgumentNullException.ThrowIfNull(shape);
        // An empty area contains nothing, so every part fails containment.
        if (workingArea.Count == 0) return false;
        // Common case: the area is a single axis-aligned rectangle — bbox
        // containment decides it, no polygon boolean at all.
        if (workingArea.Count == 1 && IsAxisRectangle(workingArea[0]))
            return workingArea[0].Bounds.Contains(shape.Bounds);

        // The part's solid outline must lie inside the area.
        var solid = shape.WithoutHoles(); // holes don't block placement
        if (workingArea.Count == 1) return Collision.Contains(workingArea[0], solid);
        // Cheap reject: if the solid's bounds leave the union of all area bounds, it cannot be
        // inside.
        var union = workingArea.Aggregate(Box2L.Empty, (b, s) => b.Union(s.Bounds));
        if (!union.Contains(solid.Bounds)) return false;
        // Inside when nothing of the solid remains after removing the area, i.e. every leftover
        // piece has zero area.
        return PolygonOps.Difference([solid], workingArea).All(s => s.Area <= 0);
    }

    private static bool IsAxisRectangle(Shape s)
        => s.Holes.Count == 0 && s.Outer.Count == 4 && s.Area == s.Bounds.Area;
}
