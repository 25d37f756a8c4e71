using PelmeTix.Domain;
using PelmeTix.Editor;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.Tests;

/// <summary>
/// The engine jobs through the editor's classes as the app (MainViewModel) calls them: NestingService.RunAsync starts
/// the engine that EngineProcessClient.FindEngine finds in the output folder; SheetRefill and FormatComparison run
/// through it; PlacementService asks the engine's serve process.
/// </summary>
public class EngineTests
{
    private readonly NestingService _service = new(NullLog.Instance);

    /// <summary>The app's run delegate for SheetRefill and FormatComparison.</summary>
    private Task<NestingResult> Run(ProjectState sub, IProgress<NestingProgress>? progress, CancellationToken token)
        => _service.RunAsync(sub, progress, token);

    /// <summary>Progress handed over on the reading thread, so every report is in before the run returns.</summary>
    private sealed class Reports(Action<NestingProgress> report) : IProgress<NestingProgress>
    {
        public void Report(NestingProgress value) => report(value);
    }

    private static ProjectState Project(double sheetWidth, double sheetHeight, params Part[] parts) => new ProjectState() with
    {
        Parts = [.. parts],
        SheetStocks = [SheetStock.Create(sheetWidth, sheetHeight)],
        Nesting = NestingSettings.Default with { TimeLimitSeconds = 10 },
    };

    private static Part Rectangle(string name, double width, double height, int quantity)
        => Part.Create(name, PartGeometry.Rectangle(width, height), quantity);

    [Fact]
    public async Task RunNestsTwoSizesOnOneStockWithLiveProgress()
    {
        var big = Rectangle("A", 100, 50, 4);
        var small = Rectangle("B", 60, 40, 3);
        var state = Project(500, 300, big, small);
        // Top gravity: the engine works in a mirrored frame and maps the layout back.
        state = state with { Nesting = state.Nesting with { Gravity = NestingGravity.Top } };
        var progress = new List<NestingProgress>();

        var result = await _service.RunAsync(state, new Reports(progress.Add), CancellationToken.None,
            TimeSpan.FromMilliseconds(1));

        Assert.False(result.WasCancelled);
        Assert.Empty(result.Unplaced);
        Assert.Empty(result.Violations);
        Assert.Contains(progress, p => p.LiveLayout is { PlacementCount: > 0 });
        var sheet = Assert.Single(result.Layout.Sheets);
        Assert.Equal(4, sheet.Placements.Count(p => p.PartId == big.Id));
        Assert.Equal(3, sheet.Placements.Count(p => p.PartId == small.Id));
        var expected = LayoutAnalysis.ComputeMetrics(state with { Layout = result.Layout });
        Assert.Equal(7, result.Metrics.Placed);
        Assert.Equal(7, result.Metrics.Required);
        Assert.Equal(expected.PartAreaMm2, result.Metrics.PartAreaMm2, 6);
        Assert.Equal(expected.Sheets[0].UsedLengthMm, result.Metrics.Sheets[0].UsedLengthMm, 6);
        // The parts lie against the top, the margin (10 mm) below the edge.
        Assert.Equal(290, GeoUnits.ToMillimeters(sheet.Placements.Max(p => state.PlacedShape(p)!.Bounds.MaxY)), 3);
    }

    [Fact]
    public async Task RunCountsWhatDoesNotFitAsUnplacedAndSaysWhy()
    {
        var steel = Rectangle("Plate", 90, 40, 10);
        var aluminium = Rectangle("Washer", 20, 20, 2) with { Material = "Al" };
        var beam = Rectangle("Beam", 300, 50, 1);
        var state = Project(200, 100, steel, aluminium, beam);
        state = state with { SheetStocks = [state.SheetStocks[0] with { AvailableCount = 1 }] };

        var result = await _service.RunAsync(state, null, CancellationToken.None);

        var placed = Assert.Single(result.Layout.Sheets).Placements.Count;
        Assert.InRange(placed, 1, 9);
        Assert.Equal(10 - placed, result.Unplaced[steel.Id]);
        Assert.Equal(2, result.Unplaced[aluminium.Id]);
        Assert.Equal(1, result.Unplaced[beam.Id]);
        Assert.Empty(result.Violations);
        // The app shows these lines in the "Nesting" box: the only sheet is used up, no sheet is of aluminium,
        // the beam is longer than the sheet.
        Assert.Equal(
        [
            L.T("Díl {0}: {1} ks neumístěno – došly plechy, které ho berou.", "Plate", 10 - placed),
            L.T("Díl {0}: {1} ks neumístěno – žádný povolený plech nemá jeho materiál a tloušťku.", "Washer", 2),
            L.T("Díl {0}: {1} ks neumístěno – nevejde se na žádný povolený plech.", "Beam", 1),
        ], result.Messages);
    }

    [Fact]
    public async Task OptimizeRepeatsThePlacementAndIsNoWorseThanFast()
    {
        var outline = Contour.FromPoints([new(0, 0), new(80, 0), new(80, 25), new(25, 25), new(25, 80), new(0, 80)]);
        var state = Project(400, 250, Rectangle("A", 150, 80, 3), Rectangle("B", 110, 60, 4),
            Part.Create("L", PartGeometry.Create(outline, null), 4), Rectangle("D", 50, 30, 6));
        state = state with { Nesting = state.Nesting with { Seed = 7, MaxAttempts = 40, MaxThreads = 2, TimeLimitSeconds = 60 } };
        var bests = new List<NestingProgress>();

        var fast = await _service.RunAsync(state with { Nesting = state.Nesting with { Strategy = NestingStrategy.Fast } },
            null, CancellationToken.None);
        var optimized = await _service.RunAsync(state, new Reports(p => { if (p.LastAttempt is not null) bests.Add(p); }),
            CancellationToken.None);

        Assert.Equal(1, fast.Evaluations);
        Assert.Empty(fast.Pool);
        Assert.InRange(optimized.Evaluations, 2, 40);
        Assert.Equal(7, optimized.Seed);
        // The pool (the app's seed for a refine run) is the best layout; each better attempt came with a progress line.
        Assert.Equal(optimized.Layout.Sheets.Select(s => s.Placements.Count), optimized.Pool.Select(s => s.Placements.Count));
        Assert.Equal(optimized.History.Skip(1).Select(a => a.Number), bests.Select(p => p.LastAttempt!.Number));
        // With this seed a later attempt beats the first, which is the Fast pass.
        Assert.True(LayoutAnalysis.IsBetter(optimized.Metrics, fast.Metrics, state.Nesting));
        Assert.False(NestingCarry.IsWorse(optimized.Metrics, fast.Metrics));
        Assert.Empty(optimized.Violations);
    }

    [Fact]
    public async Task KeepLockedPlacementsKeepsThePlacementsOfALockedPart()
    {
        var locked = Rectangle("A", 100, 50, 1) with { Locked = true };
        var free = Rectangle("B", 60, 40, 3);
        var kept = Placement.Create(locked.Id, 300, 200);
        var state = TestData.WithSheet(Project(500, 300, locked, free), kept);
        state = state with { Nesting = state.Nesting with { KeepLockedPlacements = true } };

        var result = await _service.RunAsync(state, null, CancellationToken.None);

        var sheet = Assert.Single(result.Layout.Sheets);
        Assert.Contains(kept, sheet.Placements);
        Assert.Equal(4, sheet.Placements.Count);
        Assert.Empty(result.Violations);
    }

    [Fact]
    public async Task StopEndsTheRunWithTheBestLayoutSoFar()
    {
        // Many small L-shaped parts at 15° steps keep the engine busy well past the first placed part.
        var outline = Contour.FromPoints([new(0, 0), new(30, 0), new(30, 10), new(10, 10), new(10, 30), new(0, 30)]);
        var part = Part.Create("L", PartGeometry.Create(outline, null), 2000) with
        {
            Rotation = RotationPolicy.Default with { Mode = RotationMode.Step15 },
        };
        var state = Project(3000, 1500, part) with { Nesting = NestingSettings.Default with { TimeLimitSeconds = 60 } };
        // The app's stop button cancels the run's token.
        using var stop = new CancellationTokenSource();

        var result = await _service.RunAsync(state, new Reports(p => { if (p.Placed > 0) stop.Cancel(); }), stop.Token);

        Assert.True(result.WasCancelled);
        Assert.InRange(result.Metrics.Placed, 1, 1999);
        Assert.Equal(2000 - result.Metrics.Placed, result.Unplaced[part.Id]);
        Assert.Empty(result.Violations);
    }

    [Fact]
    public async Task RenestPacksTheSheetAndTakesInThePartOfTheNextSheet()
    {
        var part = Rectangle("A", 100, 50, 3);
        var state = Project(500, 300, part);
        var sheet = SheetLayout.Create(state.SheetStocks[0].Id);
        state = state with
        {
            Layout = new NestingLayout
            {
                Sheets =
                [
                    sheet with { Placements = [Placement.Create(part.Id, 10, 10), Placement.Create(part.Id, 390, 240)] },
                    SheetLayout.Create(state.SheetStocks[0].Id) with { Placements = [Placement.Create(part.Id, 10, 10)] },
                ],
            },
        };

        var renested = await SheetRefill.RenestSheetAsync(state, 0, null, 10, 1, Run, null, CancellationToken.None);

        Assert.NotNull(renested);
        var only = Assert.Single(renested.Layout.Sheets);
        Assert.Equal(sheet.Id, only.Id);
        Assert.Equal(3, only.Placements.Count);
        Assert.True(SheetRefill.UsedLength(renested, state.SheetStocks[0], only.Placements) < 400);
        Assert.Empty(LayoutAnalysis.Validate(renested));
    }

    [Fact]
    public async Task FillPutsCopiesOfTheChosenPartIntoTheFreeSpace()
    {
        var big = Rectangle("A", 300, 200, 1);
        var filler = Rectangle("B", 60, 40, 1);
        var state = Project(500, 300, big, filler);
        var kept = Placement.Create(big.Id, 10, 10);
        state = TestData.WithSheet(state, kept);

        var filled = await SheetRefill.FillSheetWithPartsAsync(state, 0, [filler.Id], false, 10, 1, Run, null,
            CancellationToken.None);

        Assert.NotNull(filled);
        var (after, added) = filled.Value;
        var placements = Assert.Single(after.Layout.Sheets).Placements;
        Assert.Contains(kept, placements);
        // Beside the 300 × 200 part and above it there is room for many 60 × 40 copies.
        Assert.InRange(added[filler.Id], 10, 100);
        Assert.Equal(added[filler.Id], placements.Count(p => p.PartId == filler.Id));
        Assert.Empty(LayoutAnalysis.Validate(after));
    }

    [Fact]
    public async Task FormatComparisonRanksAllPlacedBeforeTheSmallerSheet()
    {
        var part = Rectangle("A", 100, 50, 3);
        var wide = Rectangle("C", 400, 100, 1);
        var small = SheetStock.Create(300, 200);
        var big = SheetStock.Create(1000, 600);
        var state = Project(500, 300, part, wide) with { SheetStocks = [small, big] };

        var options = await FormatComparison.CompareAsync(state, 10, 1, new JobReportOptions(), Run, null,
            CancellationToken.None);

        // The small format cannot take the wide part: with one part left out it ranks after the bigger sheet.
        Assert.Equal([big.Id, small.Id], options.Select(o => o.Stock.Id));
        Assert.Equal([0, 1], options.Select(o => o.Unplaced));
        Assert.Equal([1, 1], options.Select(o => o.Sheets));
    }

    [Fact]
    public void NearestFreePositionMovesADuplicateOffTheOriginal()
    {
        var part = Rectangle("A", 100, 50, 1);
        var original = Placement.Create(part.Id, 20, 20);
        var state = TestData.WithSheet(Project(500, 300, part), original);
        // The app's duplicate: a copy 10 mm off, then dropped on the nearest free spot and checked.
        state = ProjectOperations.DuplicatePlacements(state, [original.Id], 10, 10, out var copies);
        var (sheetIndex, copy) = state.Layout.Find(copies[0])!.Value;

        var spot = PlacementService.FindNearestFreePosition(state, sheetIndex, copy, copies);

        // Above the original (2 mm spacing) is 42 mm away, right of it 92 mm.
        Assert.NotNull(spot);
        Assert.Equal(30, spot.Value.X, 6);
        Assert.Equal(72, spot.Value.Y, 6);
        var moved = state.WithPlacements([copy with { X = spot.Value.X, Y = spot.Value.Y }]);
        Assert.All(new PlacementChecker().Check(moved, sheetIndex, copies).Values, s => Assert.Equal(PlacementStatus.Ok, s));
    }
}
