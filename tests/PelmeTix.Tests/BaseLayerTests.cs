/*
 * Builds small projects with the TestData helpers and checks that the saved project file loads
 * back with the same parts, stock and placements. It also checks layout validation and metrics,
 * tray unfolding and the hand-bend simulation. OnePart gives a part whose third argument becomes
 * its required quantity. WithSheet puts the given placements on one sheet of the default 3000 ×
 * 1500 stock. The expected numbers follow directly from those inputs.
 */
using PelmeTix.Domain;
using PelmeTix.Geometry;
using PelmeTix.Nesting;
using PelmeTix.Persistence;

namespace PelmeTix.Tests;

public class BaseLayerTests
{
    [Fact]
    public void ProjectSavedAndLoadedKeepsPartsSheetsAndPlacements()
    {
        var (state, part) = TestData.OnePart(100, 50, 3);
        // A non-zero angle, a mirror and the Locked flag make the record equality at the end also
        // cover those fields after the round trip.
        var placement = Placement.Create(part.Id, 20, 30, 90, MirrorMode.Horizontal) with { Locked = true };
        state = TestData.WithSheet(state, placement);
        var path = Path.Combine(TestData.TempDir(), "p.pelmetix");

        ProjectSerializer.Save(state, path);
        var loaded = ProjectSerializer.Load(path);

        var loadedPart = Assert.Single(loaded.Parts);
        Assert.Equal(part.Id, loadedPart.Id);
        Assert.Equal(3, loadedPart.Quantity);
        // The width is compared only to three decimal places, not exactly.
        Assert.Equal(100, loadedPart.Geometry.WidthMm, 3);
        Assert.Equal(state.SheetStocks[0].WidthMm, Assert.Single(loaded.SheetStocks).WidthMm);
        var loadedPlacement = Assert.Single(Assert.Single(loaded.Layout.Sheets).Placements);
        Assert.Equal(placement, loadedPlacement);
    }

    [Fact]
    public void ValidateFindsOverlapAndSpacingAndPassesCleanLayout()
    {
        var (state, part) = TestData.OnePart(100, 50, 4);
        // Spacing 2 mm by default, margin 10 mm.
        var clean = TestData.WithSheet(state,
            Placement.Create(part.Id, 20, 20), Placement.Create(part.Id, 130, 20));
        Assert.Empty(LayoutAnalysis.Validate(clean));

        // The parts are 100 × 50 with X as the left edge. At Y 20 they span 20–120 and 60–160, so
        // they overlap by 40 mm. At Y 200 they span 20–120 and 121–221, a 1 mm gap below the 2 mm
        // spacing.
        var faulty = TestData.WithSheet(state,
            Placement.Create(part.Id, 20, 20), Placement.Create(part.Id, 60, 20),
            Placement.Create(part.Id, 20, 200), Placement.Create(part.Id, 121, 200));
        var kinds = LayoutAnalysis.Validate(faulty).Select(v => v.Kind).OrderBy(k => k).ToList();
        // The sorted list holds exactly one of each kind, so the overlapping pair is not reported
        // a second time as too close.
        Assert.Equal([ViolationKind.Overlap, ViolationKind.SpacingTooSmall], kinds);
    }

    [Fact]
    public void ValidateReportsPartInTheMargin()
    {
        var (state, part) = TestData.OnePart(100, 50);
        // X 5 lies inside the 10 mm margin, which gives one violation and no other.
        var v = Assert.Single(LayoutAnalysis.Validate(TestData.WithSheet(state, Placement.Create(part.Id, 5, 20))));
        Assert.Equal(ViolationKind.OutsideWorkingArea, v.Kind);
    }

    [Fact]
    public void MetricsCountPlacedAreaAndUtilization()
    {
        var (state, part) = TestData.OnePart(100, 50, 3);
        state = TestData.WithSheet(state, Placement.Create(part.Id, 20, 20), Placement.Create(part.Id, 130, 20));

        var m = LayoutAnalysis.ComputeMetrics(state);

        Assert.Equal(2, m.Placed);
        // Required comes from the part's quantity of 3, not from the two placements.
        Assert.Equal(3, m.Required);
        var sheet = Assert.Single(m.Sheets);
        // Two 100 × 50 parts give 10,000 mm² on a 4,500,000 mm² sheet, a utilization of about
        // 0.00222.
        Assert.Equal(10_000, sheet.PartAreaMm2, 3);
        Assert.Equal(3000 * 1500, sheet.SheetAreaMm2, 3);
        Assert.Equal(10_000.0 / (3000 * 1500), m.Utilization, 9);
        // Each part's outline is 2 × (100 + 50) = 300 mm, and two placements give 600 mm.
        Assert.Equal(2 * 300, sheet.CutLengthMm, 3);
    }

    [Fact]
    public void TrayUnfoldsWithFourWalls()
    {
        // Sharp bends at 2 mm: the bottom shrinks by 1 mm a side and each wall is 19 mm.
        var result = SheetUnfold.Tray(Contour.Rectangle(0, 0, 100, 50), 20, 2);

        // On failure, the joined issues become the assertion message.
        Assert.True(result.Ok, string.Join("; ", result.Issues));
        Assert.Equal(4, result.BendLines.Count);
        // 98 + 38 = 136 mm across the flat pattern, and 48 + 38 = 86 mm high.
        Assert.Equal(98 + 2 * 19, result.Flat!.WidthMm, 3);
        Assert.Equal(48 + 2 * 19, result.Flat.HeightMm, 3);
    }

    [Fact]
    public void TrayWallLowerThanThicknessIsRefused()
    {
        // A wall equal to the 2 mm thickness is already refused. The result has no flat pattern
        // and a single issue.
        var result = SheetUnfold.Tray(Contour.Rectangle(0, 0, 100, 50), 2, 2);
        Assert.Null(result.Flat);
        Assert.Single(result.Issues);
    }

    [Fact]
    public void HandBendFoldsAlongTwoCollinearMarks()
    {
        // Two 5 mm marks at X 50 on the bottom and top edges lie on one line. That line crosses
        // the 100 × 50 rectangle and splits it into two faces.
        var marks = new[]
        {
            new Contour([new LineSegment(new Point2D(50, 0), new Point2D(50, 5))], false),
            new Contour([new LineSegment(new Point2D(50, 45), new Point2D(50, 50))], false),
        };
        // The marks are passed as cut lines, not as holes; the outline is the rectangle itself.
        var geometry = PartGeometry.Create(Contour.Rectangle(0, 0, 100, 50), null, cutLines: marks);

        var result = HandBendSimulation.Run(geometry, 1);

        Assert.Single(result.Lines);
        Assert.Equal(2, result.FaceCount);
        Assert.True(result.IsFree);
        Assert.NotNull(result.Model);
    }

    [Fact]
    public void HandBendCrossingMarksCutFourFaces()
    {
        // Marks at the edges of a line at X 50 and of one at Y 25; the lines meet in the middle.
        var marks = new (double, double, double, double)[] { (50, 0, 50, 5), (50, 45, 50, 50), (0, 25, 5, 25), (95, 25, 100, 25) }
            .Select(m => new Contour([new LineSegment(new Point2D(m.Item1, m.Item2), new Point2D(m.Item3, m.Item4))], false)).ToArray();
        var geometry = PartGeometry.Create(Contour.Rectangle(0, 0, 100, 50), null, cutLines: marks);

        var result = HandBendSimulation.Run(geometry, 1);

        Assert.Equal(4, result.Lines.Count);
        Assert.Equal(4, result.FaceCount);   // no leftover square where the bands cross
    }
}
