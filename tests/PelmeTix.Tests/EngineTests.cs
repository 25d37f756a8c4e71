using System.Diagnostics;
using System.Text;
using PelmeTix.Domain;
using PelmeTix.EngineProtocol;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.Tests;

/// <summary>
/// The engine process started from the output folder and spoken to as EngineProcessClient and EngineServer speak
/// to it (008 does not compile yet): the request written by EngineCodec, messages read one line each.
/// </summary>
public class EngineTests
{
    /// <summary>EngineProcessClient.EngineFileName, looked up in AppContext.BaseDirectory.</summary>
    private const string EngineFileName = "alvovik-engine.exe";

    private static Process Start(string verb)
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, EngineFileName), verb)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false),
        };
        var process = Process.Start(psi)!;
        _ = process.StandardError.ReadToEndAsync();
        return process;
    }

    /// <summary>A run to its end: the progress lines and the last message.</summary>
    private static (List<NestingProgress> Progress, EngineMessage Last) Run(ProjectState state, Action<Process, NestingProgress>? onProgress = null)
    {
        using var process = Start("run");
        try
        {
            EngineCodec.WriteRequest(process.StandardInput.BaseStream, state, L.Language, 0);
            var progress = new List<NestingProgress>();
            EngineMessage? last = null;
            while (process.StandardOutput.ReadLine() is { } line)
            {
                last = EngineCodec.Deserialize(line);
                if (last.Type != "progress") continue;
                progress.Add(EngineCodec.FromDto(last.Progress!));
                onProgress?.Invoke(process, progress[^1]);
            }
            process.WaitForExit();
            return (progress, last!);
        }
        finally
        {
            if (!process.HasExited) process.Kill();
        }
    }

    private static ProjectState Project(double sheetWidth, double sheetHeight, params Part[] parts) => new ProjectState() with
    {
        Parts = [.. parts],
        SheetStocks = [SheetStock.Create(sheetWidth, sheetHeight)],
        Nesting = NestingSettings.Default with { TimeLimitSeconds = 10 },
    };

    [Theory]
    [InlineData(NestingGravity.Left)]
    [InlineData(NestingGravity.Top)]
    public void RunNestsTwoSizesOnOneStock(NestingGravity gravity)
    {
        var big = Part.Create("A", PartGeometry.Rectangle(100, 50), 4);
        var small = Part.Create("B", PartGeometry.Rectangle(60, 40), 3);
        var state = Project(500, 300, big, small);
        state = state with { Nesting = state.Nesting with { Gravity = gravity } };

        var (progress, last) = Run(state);

        Assert.Equal("result", last.Type);
        Assert.NotEmpty(progress);
        var result = EngineCodec.FromDto(last.Result!);
        Assert.False(result.WasCancelled);
        Assert.Empty(result.Unplaced);
        Assert.Empty(result.Violations);
        var sheet = Assert.Single(result.Layout.Sheets);
        Assert.Equal(4, sheet.Placements.Count(p => p.PartId == big.Id));
        Assert.Equal(3, sheet.Placements.Count(p => p.PartId == small.Id));
        var expected = LayoutAnalysis.ComputeMetrics(state with { Layout = result.Layout });
        Assert.Equal(7, result.Metrics.Placed);
        Assert.Equal(7, result.Metrics.Required);
        Assert.Equal(expected.PartAreaMm2, result.Metrics.PartAreaMm2, 6);
        Assert.Equal(expected.Sheets[0].UsedLengthMm, result.Metrics.Sheets[0].UsedLengthMm, 6);
        // The parts lie against the gravity's side, the margin (10 mm) away from the edge.
        var placed = sheet.Placements.Select(p => state.PlacedShape(p)!.Bounds).ToList();
        if (gravity == NestingGravity.Left) Assert.Equal(10, GeoUnits.ToMillimeters(placed.Min(b => b.MinX)), 3);
        else Assert.Equal(290, GeoUnits.ToMillimeters(placed.Max(b => b.MaxY)), 3);
    }

    [Fact]
    public void RunCountsWhatDoesNotFitAsUnplaced()
    {
        var steel = Part.Create("A", PartGeometry.Rectangle(90, 40), 10);
        var aluminium = Part.Create("B", PartGeometry.Rectangle(20, 20), 2) with { Material = "Al" };
        var state = Project(200, 100, steel, aluminium);
        state = state with { SheetStocks = [state.SheetStocks[0] with { AvailableCount = 1 }] };

        var result = EngineCodec.FromDto(Run(state).Last.Result!);

        var placed = Assert.Single(result.Layout.Sheets).Placements.Count;
        Assert.InRange(placed, 1, 9);
        Assert.Equal(10 - placed, result.Unplaced[steel.Id]);
        Assert.Equal(2, result.Unplaced[aluminium.Id]);
        Assert.Empty(result.Violations);
    }

    [Fact]
    public void RunKeepsLockedPlacementsAndCountsThem()
    {
        var part = Part.Create("A", PartGeometry.Rectangle(100, 50), 3);
        var state = Project(500, 300, part);
        var locked = Placement.Create(part.Id, 300, 200) with { Locked = true };
        // Right gravity: the engine works in a mirrored frame, and the locked placement comes back exactly.
        state = TestData.WithSheet(state, locked) with
        {
            Nesting = state.Nesting with { KeepLockedPlacements = true, Gravity = NestingGravity.Right },
        };

        var result = EngineCodec.FromDto(Run(state).Last.Result!);

        var sheet = Assert.Single(result.Layout.Sheets);
        Assert.Equal(state.Layout.Sheets[0].Id, sheet.Id);
        Assert.Equal(3, sheet.Placements.Count);
        Assert.Contains(locked, sheet.Placements);
        Assert.Empty(result.Unplaced);
        Assert.Empty(result.Violations);
    }

    [Fact]
    public void StopEndsTheRunWithTheLayoutSoFar()
    {
        // Many small L-shaped parts at 15° steps keep the engine busy well past the first progress line.
        var outline = Contour.FromPoints([new(0, 0), new(30, 0), new(30, 10), new(10, 10), new(10, 30), new(0, 30)]);
        var part = Part.Create("L", PartGeometry.Create(outline, null), 2000) with
        {
            Rotation = RotationPolicy.Default with { Mode = RotationMode.Step15 },
        };
        var state = Project(3000, 1500, part) with { Nesting = NestingSettings.Default with { TimeLimitSeconds = 60 } };
        var stopped = false;

        var (_, last) = Run(state, (process, p) =>
        {
            if (stopped || p.Placed == 0) return;
            process.StandardInput.WriteLine(EngineCodec.StopCommand);
            process.StandardInput.Flush();
            stopped = true;
        });

        Assert.Equal("result", last.Type);
        var result = EngineCodec.FromDto(last.Result!);
        Assert.True(result.WasCancelled);
        Assert.InRange(result.Metrics.Placed, 1, 1999);
        Assert.Equal(2000 - result.Metrics.Placed, result.Unplaced[part.Id]);
        Assert.Empty(result.Violations);
    }

    [Fact]
    public void ServeMovesAnOverlappingCandidateToTheNearestFreeSpot()
    {
        var part = Part.Create("A", PartGeometry.Rectangle(100, 50), 2);
        var fixedOne = Placement.Create(part.Id, 20, 20);
        var candidate = Placement.Create(part.Id, 50, 30);
        var state = TestData.WithSheet(Project(500, 300, part), fixedOne, candidate);
        using var process = Start("serve");

        // Two requests on the one process, one answer line each; the end of stdin ends the server.
        var answers = new List<PointDto?>();
        for (var i = 0; i < 2; i++)
        {
            EngineCodec.WriteNearestRequest(process.StandardInput.BaseStream, state, 0, candidate, [candidate.Id]);
            var message = EngineCodec.Deserialize(process.StandardOutput.ReadLine()!);
            Assert.Equal("nearest", message.Type);
            answers.Add(message.Nearest);
        }
        process.StandardInput.Close();
        process.WaitForExit();

        // Above the fixed part (2 mm spacing) is 42 mm away, right of it 72 mm.
        var spot = answers[0]!;
        Assert.Equal(50, spot.X, 6);
        Assert.Equal(72, spot.Y, 6);
        Assert.Equal(72, answers[1]!.Y, 6);
        Assert.Equal(0, process.ExitCode);
        var moved = state.WithPlacements([candidate with { X = spot.X, Y = spot.Y }]);
        Assert.Empty(LayoutAnalysis.Validate(moved));
    }
}
