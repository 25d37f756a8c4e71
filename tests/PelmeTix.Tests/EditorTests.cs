/*
 * Drives the editor-side services end to end. It covers project and .nfb loading through
 * ProjectFileService, the CSV part list, standard parts, undoable editing in EditorSession and
 * placement checking. It also covers grate support and bridges, the sheet warehouse, cost reports
 * and quotes, per-order export, and remnants. Most tests build a state with the TestData helpers
 * or the Imported helper, run one service, and check numbers that are traced beside the
 * assertions. Files are written under folders from TestData.TempDir.
 */
using System.Net;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using CSMath;
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Editor;
using PelmeTix.Geometry;
using PelmeTix.Persistence;

namespace PelmeTix.Tests;

public class EditorTests
{
    /// <summary>
    /// The helper gives a plain w × h rectangle with the given name and an empty third list. The
    /// editing and merge tests use it to add look-alike parts.
    /// </summary>
    private static ImportedPart Imported(string name, double w, double h) =>
        new(name, PartGeometry.Rectangle(w, h), []);

    [Fact]
    public async Task ProjectIsSavedAndOpenedThroughTheFileService()
    {
        var (state, part) = TestData.OnePart(100, 50, 3);
        // The name has non-ASCII letters, so the round trip also checks that they survive saving
        // and loading.
        state = TestData.WithSheet(state with { Name = "Zakázka" }, Placement.Create(part.Id, 20, 30, 90));
        var path = Path.Combine(TestData.TempDir(), "p.telrovik");
        var files = new ProjectFileService(NullLog.Instance);

        await files.SaveAsync(state, path);
        var loaded = await files.LoadAsync(path);

        Assert.Equal("Zakázka", loaded.Name);
        Assert.Equal((part.Id, 3), (loaded.Parts[0].Id, loaded.Parts[0].Quantity));
        var placement = Assert.Single(loaded.Layout.Sheets[0].Placements);
        Assert.Equal((20.0, 30.0, 90.0), (placement.X, placement.Y, placement.AngleDegrees));
    }

    [Fact]
    public async Task NfbJobOpensIntoTheSessionWithItsBestLayoutAndIssues()
    {
        var dir = TestData.TempDir();
        var path = Path.Combine(dir, "job.nfb");
        // The helper builds a closed w × h rectangle from four ManagedLine members, starting and
        // ending at the origin.
        static string Rect(double w, double h) =>
            $"""<Members><AtlasManaged.ManagedLine StartX="0" StartY="0" EndX="{w}" EndY="0"/><AtlasManaged.ManagedLine StartX="{w}" StartY="0" EndX="{w}" EndY="{h}"/><AtlasManaged.ManagedLine StartX="{w}" StartY="{h}" EndX="0" EndY="{h}"/><AtlasManaged.ManagedLine StartX="0" StartY="{h}" EndX="0" EndY="0"/></Members>""";
        // The helper builds one result with the given evaluation. It holds a single placement of
        // part 1 at (x, 10) on sheet 9.
        static string Result(double evaluation, double x) =>
            $"""<Result><Evaluation>{evaluation}</Evaluation><Sheet id="9" refX="0" refY="0"><Placement id="1" refX="{x}" refY="10" angle="0"/></Sheet></Result>""";
        // The job has a real 80 × 40 plate, a shape with no members named Empty, one 500 × 300
        // sheet, and two results. The results have evaluation 0.9 with the plate at X 300, and 0.4
        // with it at X 10.
        File.WriteAllText(path, $"""
            <NestJob><NestProblem PartSpacing="5" UsingCommonLines="True"/>
              <Parts>
                <ImportedGeometryInfo><Name>Plate</Name><NestingGeometry><AtlasManaged.ManagedPolygon GeomID="1" Quantity="1">{Rect(80, 40)}</AtlasManaged.ManagedPolygon></NestingGeometry></ImportedGeometryInfo>
                <ImportedGeometryInfo><Name>Empty</Name><NestingGeometry><AtlasManaged.ManagedShape GeomID="2" Quantity="1"><Members/></AtlasManaged.ManagedShape></NestingGeometry></ImportedGeometryInfo>
              </Parts>
              <Sheets><ImportedGeometryInfo><Name>Sheet</Name><AtlasManaged.ManagedPolygon GeomID="9" Quantity="1">{Rect(500, 300)}</AtlasManaged.ManagedPolygon></ImportedGeometryInfo></Sheets>
              <Results>{Result(0.9, 300)}{Result(0.4, 10)}</Results>
            </NestJob>
            """);
        var files = new ProjectFileService(NullLog.Instance);
        var session = new EditorSession(new ProjectState());

        // As MainViewModel.OpenProjectAsync takes a job (OpenFilesAsync passes it the .nfb of the command line).
        Assert.True(NfbImporter.IsNfb(path));
        var (state, issues) = await files.LoadNfbAsync(path);
        session.Reset(state, null);

        // The project name is the file name without its extension, and only the plate becomes a
        // part.
        Assert.Equal(("job", "Plate"), (session.Current.Name, Assert.Single(session.Current.Parts).Name));
        // X 10 belongs to the result with evaluation 0.4, so the result with the lower evaluation
        // is the one loaded.
        Assert.Equal(10, Assert.Single(Assert.Single(session.Current.Layout.Sheets).Placements).X);
        // The memberless shape gives one warning naming it instead of a part.
        Assert.Equal((ImportSeverity.Warning, "Empty"), (Assert.Single(issues).Severity, issues[0].PartName));
        // Reset is given no file path, so a later save cannot overwrite the .nfb.
        Assert.Null(session.FilePath);
        // UsingCommonLines="True" in the job turns on common-line cutting in the project's
        // technology.
        Assert.True(session.Current.Technology.CommonLineCutting);
        File.WriteAllText(path, "not a job");
        // Text that is not a job is rejected with ProjectFormatException rather than giving an
        // empty project.
        await Assert.ThrowsAsync<ProjectFormatException>(() => files.LoadNfbAsync(path));
    }

    [Fact]
    public void PartListIsWrittenAndReadBack_BadRowsAreReported()
    {
        var dir = TestData.TempDir();
        var (state, part) = TestData.OnePart(10, 10, 4);
        // The material contains a semicolon, the list's own separator, so the round trip checks
        // that such a value is written and read back intact.
        state = state with { Parts = [part with { SourceFile = Path.Combine(dir, "a.dxf"), Material = "Nerez; 1.4301", ThicknessMm = 1.5, Order = "Z1", Priority = 1 }] };
        var list = Path.Combine(dir, "list.csv");
        // The list is written with a UTF-8 byte order mark, which Load must accept.
        File.WriteAllText(list, PartListCsv.Build(state, dir), new System.Text.UTF8Encoding(true));

        var read = PartListCsv.Load(list);

        Assert.Empty(read.Errors);
        var entry = Assert.Single(read.Entries);
        Assert.Equal((Path.Combine(dir, "a.dxf"), 4, "Nerez; 1.4301", 1.5, "Z1", "P", 1),
            (entry.FilePath, entry.Quantity, entry.Material, entry.ThicknessMm, entry.Order, entry.Name, entry.Priority));

        // A missing extension is added; a due date within three days makes the row urgent.
        var other = PartListCsv.Parse("File;Qty;Due\nb;2;9.1.2026\nc;2,5\n;1\n# note\nd;1;4.1.2026\ne;1;zítra", dir, new DateTime(2026, 1, 1));
        Assert.Equal([(Path.Combine(dir, "b.dxf"), 2, null), (Path.Combine(dir, "d.dxf"), 1, 1)],
            other.Entries.Select(e => (e.FilePath, e.Quantity, e.Priority)));
        Assert.Equal([3, 4, 7], other.Errors.Select(e => e.line));
    }

    [Fact]
    public void StandardPartIsMadeAndImpossibleSizesAreRefused()
    {
        var flange = StandardParts.Create(StandardShape.RoundFlange, StandardParts.Defaults(StandardShape.RoundFlange));
        var state = ProjectOperations.AddImportedParts(new ProjectState(), [new ImportedPart("F", flange, [])], 2);

        var part = Assert.Single(state.Parts);
        // With its default sizes the round flange comes out 200 × 200 with five holes. Width and
        // height are rounded to six places before the comparison.
        Assert.Equal((200, 200, 5, 2), (Math.Round(part.Geometry.WidthMm, 6), Math.Round(part.Geometry.HeightMm, 6), part.Geometry.Holes.Count, part.Quantity));
        // The ring and rectangle size sets here raise GeometryException. The circle call raises
        // ArgumentException instead.
        Assert.Throws<GeometryException>(() => StandardParts.Create(StandardShape.Ring, [50, 50]));
        Assert.Throws<GeometryException>(() => StandardParts.Create(StandardShape.Rectangle, [100, 40, 21]));
        Assert.Throws<ArgumentException>(() => StandardParts.Create(StandardShape.Circle, [1, 2]));
    }

    [Fact]
    public void PartsSheetsAndPlacementsAreEditedWithUndoAndRedo()
    {
        var session = new EditorSession(new ProjectState());
        var initial = session.Current;
        // Both helpers read session.Current on every call, so they see the state after the latest
        // Execute.
        Guid P(int i) => session.Current.Parts[i].Id;
        Placement Pl(int sheet, int i) => session.Current.Layout.Sheets[sheet].Placements[i];
        var stock = SheetStock.Create(1000, 500);

        // Two parts with the same name come in as "A" and "A (2)", as checked below.
        session.Execute("parts", s => ProjectOperations.AddImportedParts(s, [Imported("A", 100, 50), Imported("A", 100, 50)], 1));
        // This adds one stock and then two empty sheets of it, so sheet indexes 0 and 1 both
        // exist.
        session.Execute("stock", s => ProjectOperations.AddEmptySheet(ProjectOperations.AddEmptySheet(ProjectOperations.AddSheetStock(s, stock), stock.Id), stock.Id));
        session.Execute("place", s => ProjectOperations.AddPlacement(ProjectOperations.AddPlacement(s, 0, P(0), 100, 100), 0, P(1), 300, 100));
        Assert.Equal(["A", "A (2)"], session.Current.Parts.Select(p => p.Name));
        // The two identical parts fold into one of quantity 2, and both placements are moved onto
        // the surviving part's Id.
        session.Execute("merge", s => ProjectOperations.MergeIdenticalParts(s, out _));
        Assert.Equal(2, Assert.Single(session.Current.Parts).Quantity);
        Assert.All(session.Current.Layout.Sheets[0].Placements, p => Assert.Equal(P(0), p.PartId));

        var first = Pl(0, 0).Id;
        session.Execute("rotate", s => ProjectOperations.RotatePlacements(s, [first], 90));
        // Turning the origin (100, 100) by 90° about the centre (150, 125) gives: offset (−50,
        // −25) becomes (25, −50), so the new origin is (175, 75).
        var rotated = Pl(0, 0);
        Assert.Equal((90.0, 175.0, 75.0), (rotated.AngleDegrees, rotated.X, rotated.Y));   // about its centre (150, 125)
        session.Execute("mirror", s => ProjectOperations.MirrorPlacements(s, [first], MirrorMode.Horizontal));
        Assert.Equal(MirrorMode.Horizontal, Pl(0, 0).Mirror);
        // Mirroring a placement also allows horizontal mirroring on its part.
        Assert.True(session.Current.Parts[0].Mirror.AllowHorizontal);
        // The custom rotation dialog, confirmed unchanged on a list of one angle, keeps the list.
        var oneAngle = RotationPolicy.Default with { Mode = RotationMode.List, Angles = [45] };
        // This checks PartOptions directly, outside the session, so it adds no undo step.
        Assert.True(PartOptions.TryParseCustom(PartOptions.CustomText(oneAngle), oneAngle, out var confirmed));
        Assert.Equal(oneAngle, confirmed);
        session.Execute("lock", s => ProjectOperations.SetLocked(s, [first], true));
        // The only selected placement is locked, so Execute reports false.
        Assert.False(session.Execute("move", s => ProjectOperations.MovePlacements(s, [first], 5, 5)));   // locked
        // The duplicate lands at index 2 of sheet 0. It raises the part quantity from 2 to 3 and
        // does not inherit the lock.
        session.Execute("dup", s => ProjectOperations.DuplicatePlacements(s, [first], 0, 200, out _));
        Assert.Equal((3, false), (session.Current.Parts[0].Quantity, Pl(0, 2).Locked));
        var second = Pl(0, 1).Id;
        // The second placement moves to the empty sheet at index 1 and becomes its first
        // placement.
        session.Execute("to sheet 2", s => ProjectOperations.MoveToSheet(s, [second], 1));
        Assert.Equal(second, Pl(1, 0).Id);
        // Deleting removes the second placement from sheet 1. The locked first one stays, so sheet
        // 0 keeps it and the duplicate.
        session.Execute("remove", s => ProjectOperations.DeletePlacements(s, [second, first]));
        Assert.Equal(2, session.Current.Layout.Sheets[0].Placements.Count);   // the locked one stays
        var edited = session.Current;
        session.Execute("remove part", s => ProjectOperations.RemoveParts(s, [P(0)]));
        // Removing the only part takes its placements with it and leaves no sheet in the layout.
        Assert.Empty(session.Current.Layout.Sheets);

        // Undo runs until it returns false, and Assert.Same shows the very first state object is
        // restored, not a copy.
        while (session.Undo()) { }
        Assert.Same(initial, session.Current);
        // Eleven steps succeeded, because the failed move added none. Ten redos therefore stop
        // just before "remove part", and one more Redo is still possible.
        for (int i = 0; i < 10; i++) session.Redo();
        Assert.Same(edited, session.Current);
        Assert.True(session.Redo());
        Assert.False(session.CanRedo);
    }

    [Fact]
    public void MergeKeepsApartWhatDiffers()
    {
        // Against A, B differs only in order and C only in micro joints. D has the same size but
        // turned to 50 × 100.
        var state = ProjectOperations.AddImportedParts(new ProjectState(), [Imported("A", 100, 50), Imported("B", 100, 50), Imported("C", 100, 50), Imported("D", 50, 100)], 1);
        state = ProjectOperations.UpdatePart(state, state.Parts[1].Id, p => p with { Order = "Z2" });
        state = ProjectOperations.UpdatePart(state, state.Parts[2].Id, p => p with { MicroJoints = [new MicroJoint(0, 0, 10)] });

        var merged = ProjectOperations.MergeIdenticalParts(state, out int count);

        Assert.Equal(0, count);
        // When nothing merges, the same state instance comes back and the count is zero.
        Assert.Same(state, merged);
    }

    [Fact]
    public void PlacementCheckerFindsCollisionSpacingAndOverhang_UnplacedPartsAreCounted()
    {
        var (state, part) = TestData.OnePart(100, 100, 6);
        // The parts are 100 × 100. a (100–200) and b (150–250) overlap. c ends at 500 and d starts
        // at 501, a 1 mm gap. e reaches 3050 on a 3000 mm sheet.
        Placement a = Placement.Create(part.Id, 100, 100), b = Placement.Create(part.Id, 150, 150),
            c = Placement.Create(part.Id, 400, 100), d = Placement.Create(part.Id, 501, 100), e = Placement.Create(part.Id, 2950, 100);
        state = TestData.WithSheet(state, a, b, c, d, e);
        var checker = new PlacementChecker();

        var status = checker.Check(state, 0, [a.Id, b.Id, c.Id, d.Id, e.Id]);

        Assert.Equal([PlacementStatus.Collision, PlacementStatus.Collision, PlacementStatus.SpacingViolation, PlacementStatus.SpacingViolation, PlacementStatus.OutsideSheet],
            new[] { a, b, c, d, e }.Select(p => status[p.Id]));
        // CheckAll gives the same statuses as checking every placement of the sheet by Id.
        Assert.Equal(status, checker.CheckAll(state, 0));

        var missing = Assert.Single(UnplacedParts.Compute(state));
        // Six are required and five are placed, so one is missing.
        Assert.Equal((6, 5, 1), (missing.Required, missing.Placed, missing.Missing));
        var open = UnplacedParts.ToProject(state, "Zbylé");
        // The leftover project holds only the missing piece, with quantity 1 and no sheets.
        Assert.Equal(("Zbylé", 1, 0), (open.Name, Assert.Single(open.Parts).Quantity, open.Layout.Sheets.Count));
    }

    [Fact]
    public void SmallPartsOnTheGrateGetBridges_JointsAndStartsToggleOnTheOutline()
    {
        var (state, part) = TestData.OnePart(30, 30, 2);
        var big = Part.Create("big", PartGeometry.Rectangle(300, 300));
        state = TestData.WithSheet(state with { Parts = [part, big] },
            Placement.Create(part.Id, 105, 110), Placement.Create(part.Id, 205, 110), Placement.Create(big.Id, 500, 100));
        // Slats are 3 mm thick at a 100 mm pitch, starting at 0.
        var grate = new GrateSettings(SlatPitchMm: 100, SlatThicknessMm: 3, OffsetMm: 0);

        var support = TableSupport.Analyze(state, state.Layout.Sheets[0], grate);
        // The 30 mm parts at X 105–135 and 205–235 fit between neighbouring slats and fall
        // through. The 300 mm part at X 500–800 spans several slats.
        Assert.Equal([SupportState.FallsThrough, SupportState.FallsThrough, SupportState.Stable], support.Values.Select(s => s.State));
        var plan = BridgePlanner.Plan(state, _ => grate);
        // One proposal covers both falling placements of the small part.
        var proposal = Assert.Single(plan);
        Assert.Equal(2, proposal.PlacementIds.Count);
        var bridged = BridgePlanner.Apply(state, plan).Parts[0];
        // After Apply the small part has two micro joints and is marked as having suggested
        // bridges.
        Assert.Equal((2, true), (bridged.MicroJoints.Count, bridged.BridgesSuggested));

        // Toggling on the placed outline: a second click on a joint removes it; a start replaces the contour's start.
        var at = state.Layout.Sheets[0].Placements[0];
        // The placement is at (105, 110), so the click is at local (15, 0.5), within the 1 mm
        // tolerance of the bottom edge. The stored joint carries 15 from that offset.
        var joint = MicroJointEditing.Toggle(part, at, new Point2D(120, 110.5), 1)!;
        Assert.Equal(new MicroJoint(0, 15, 0), Assert.Single(joint.MicroJoints));
        // A click 1 mm from the existing joint removes it instead of adding a second one.
        Assert.Empty(MicroJointEditing.Toggle(joint, at, new Point2D(121, 110), 1)!.MicroJoints);
        // (120, 125) is 15 mm inside the part, off the outline, so no change is returned.
        Assert.Null(MicroJointEditing.Toggle(part, at, new Point2D(120, 125), 1));
        // The first start is on the right edge at local (30, 10). The second, on the left edge at
        // local (0, 20), replaces it.
        var started = LeadStartEditing.Toggle(part, at, new Point2D(135, 120), 1)!;
        started = LeadStartEditing.Toggle(started, at, new Point2D(105, 130), 1)!;
        Assert.Equal(new MicroJoint(0, 0, 20), Assert.Single(started.LeadStarts));
        Assert.Equal([new Point2D(105, 130)], LeadStartEditing.Placed(started, at));
    }

    [Fact]
    public void WarehouseSheetsGoIntoTheProjectAndUsedOnesAreDeducted()
    {
        var path = Path.Combine(TestData.TempDir(), "sklad.json");
        // The warehouse starts with one item of five 1000 × 500 sheets.
        var warehouse = WarehouseOperations.Add(SheetWarehouse.Empty, WarehouseItem.Create(SheetStock.Create(1000, 500), 5, "regál A"));
        var item = warehouse.Items[0];
        var (state, part) = TestData.OnePart(100, 100, 2);
        state = WarehouseOperations.TakeIntoProject(state with { SheetStocks = [] }, warehouse.Items);
        Assert.Equal((item.Stock.Id, 5, true), (state.SheetStocks[0].Id, state.SheetStocks[0].AvailableCount, state.SheetStocks[0].Enabled));
        // Sheet 0 carries one placement and two empty sheets of the warehouse stock follow. The
        // next line places a part on sheet 1, leaving sheet 2 empty.
        state = ProjectOperations.AddEmptySheet(ProjectOperations.AddEmptySheet(TestData.WithSheet(state, Placement.Create(part.Id, 20, 20)), item.Stock.Id), item.Stock.Id);
        state = ProjectOperations.AddPlacement(state, 1, part.Id, 20, 20);

        var usage = Assert.Single(WarehouseOperations.Usage(warehouse, state));   // the empty third sheet is not used
        // Two sheets are used, so 5 − 2 = 3 remain.
        Assert.Equal((2, 3), (usage.Used, usage.Remaining));
        warehouse = WarehouseOperations.Deduct(warehouse, [usage]);
        warehouse = WarehouseOperations.AddRemnants(warehouse, [SheetStock.FromRemnant("Zbytek", PartGeometry.Rectangle(400, 500))], "z plechu 1");
        PelmeTix.Persistence.WarehouseSerializer.Save(warehouse, path);
        var loaded = PelmeTix.Persistence.WarehouseSerializer.Load(path);

        // The deduction leaves 3 full sheets. The 400 × 500 remnant comes in as a separate item of
        // quantity 1 with its own note.
        Assert.Equal([(3, "regál A", false), (1, "z plechu 1", true)], loaded.Items.Select(i => (i.Quantity, i.Note, i.Stock.IsRemnant)));
        Assert.Equal(400, loaded.Items[1].Stock.WidthMm, 6);
        // A remnant comes in first and ahead of full sheets.
        var taken = WarehouseOperations.TakeIntoProject(new ProjectState(), loaded.Items);
        // The loaded remnant is taken into the project first, with priority 1.
        Assert.Equal((true, 1), (taken.SheetStocks[0].IsRemnant, taken.SheetStocks[0].Priority));
    }

    /// <summary>Two 100 × 100 parts on a 1000 × 1000 × 2 mm steel sheet, nested to the left.</summary>
    private static (ProjectState State, Part Part) CostedSheet()
    {
        var (state, part) = TestData.OnePart(100, 100, 3);
        state = state with { SheetStocks = [SheetStock.Create(1000, 1000, 2, "Ocel")] };
        return (TestData.WithSheet(state, Placement.Create(part.Id, 0, 0), Placement.Create(part.Id, 100, 0)), part);
    }

    [Fact]
    public void CostOfPartsCountsTheUsedStripOfTheSheetAndTheBurningTime()
    {
        var state = CostedSheet().State;
        var options = AppSettings.Default.ToReportOptions(NestingGravity.Left) with
        {
            CutSpeedMmPerMin = 400, PierceTimeSeconds = 6, RapidSpeedMmPerMin = 100, HourlyRate = 600, MaterialPricePerKg = 40, MarkupPercent = 10,
        };

        var cost = Assert.Single(JobReport.PartSummaries(state, options));

        // The sheet is used up to 200 mm + 5 mm gap; the 795 mm behind it is a remnant.
        Assert.Equal((2, 0.205), (cost.Placed, cost.ShareM2));
        // The strip is 205 × 1000 × 2 mm = 410,000 mm³. At 7.85 g/cm³ that is 3.2185 kg.
        Assert.Equal(205 * 1000 * 2 * 7.85 / 1e6, cost.MaterialKg, 9);
        Assert.Equal(cost.MaterialKg * 40, cost.MaterialPrice, 9);
        // 2 × 400 mm cut at 400 mm/min, 2 pierces of 6 s, travel 50√2 + 100 mm at 100 mm/min.
        double minutes = 2 + 0.2 + (50 * Math.Sqrt(2) + 100) / 100;
        Assert.Equal(minutes, cost.Time.TotalMinutes, 6);
        // About 3.907 minutes at 600 an hour, or 10 a minute, gives about 39.07.
        Assert.Equal(minutes / 60 * 600, cost.Cost, 4);
        // The unit price averages the material and machine cost over the two pieces and adds the
        // 10 % markup.
        Assert.Equal((cost.MaterialPrice + cost.Cost) / 2 * 1.1, JobReport.QuoteUnitPrice(cost, options), 9);

        // A remnant shorter than the minimum is not kept: the whole sheet is charged.
        var full = JobReport.PartSummaries(state, options with { MinRemnantLengthMm = 800 })[0];
        // The 795 mm strip is below the 800 mm minimum, so the whole 1 m² sheet is charged.
        Assert.Equal(1.0, full.ShareM2, 9);
    }

    [Fact]
    public void ReportAndQuoteAreWrittenAsHtml()
    {
        var state = CostedSheet().State with { Name = "Projekt <1>" };
        var options = AppSettings.Default.ToReportOptions(NestingGravity.Left) with { HourlyRate = 600, Customer = "Kovo s.r.o.", ProductName = "ALVOVIK" };

        var report = JobReport.BuildHtml(state, options);
        var quote = JobReport.BuildQuoteHtml(state, options);

        Assert.StartsWith("<!DOCTYPE html>", report);
        // The angle brackets in the project name appear HTML-escaped in the report.
        Assert.Contains("Projekt &lt;1&gt;", report);
        Assert.Contains("1000 &#215; 1000 mm, Ocel 2 mm", report);
        Assert.Contains("pro Kovo s.r.o.", quote);
        var cost = JobReport.PartSummaries(state, options)[0];
        // The quote lists the total for the two placed pieces, formatted as money and
        // HTML-encoded.
        Assert.Contains(WebUtility.HtmlEncode(JobReport.FormatMoney(JobReport.QuoteUnitPrice(cost, options) * 2, "Kč")), quote);
        // An added part with no placement is left out of the quote and counted in a note.
        Assert.Contains(WebUtility.HtmlEncode("Díly bez umístěných kusů nejsou v nabídce: 1."), JobReport.BuildQuoteHtml(state with { Parts = [.. state.Parts, Part.Create("X", PartGeometry.Rectangle(5, 5))] }, options));
    }

    [Fact]
    public void OrdersAreExportedIntoTheirOwnFolders()
    {
        var root = TestData.TempDir();
        var a = Part.Create("A", PartGeometry.Rectangle(100, 100)) with { Order = "Z1" };
        // The slash in this order name cannot appear in a folder name and becomes an underscore,
        // as checked below.
        var b = Part.Create("B", PartGeometry.Rectangle(100, 100)) with { Order = "Z/2" };
        var state = new ProjectState() with { Parts = [a, b] };
        var stock = state.SheetStocks[0].Id;
        state = state with { Layout = new NestingLayout { Sheets = [
            SheetLayout.Create(stock) with { Placements = [Placement.Create(a.Id, 20, 20)] },
            SheetLayout.Create(stock) with { Placements = [Placement.Create(b.Id, 20, 20)] },
            SheetLayout.Create(stock) with { Placements = [Placement.Create(a.Id, 20, 20), Placement.Create(b.Id, 200, 20)] }] } };

        var results = OrderExport.Export(state, root, AppSettings.Default.ToExportOptions(NestingGravity.Left), AppSettings.Default.ToReportOptions(NestingGravity.Left));

        // In ordinal order '/' sorts before '1', which fits Z/2 coming ahead of Z1. The shared
        // folder comes last.
        Assert.Equal(["Z/2", "Z1", OrderExport.SharedFolderName], results.Select(r => r.Order));
        Assert.Equal(["Z_2", "Z1", "Společné plechy"], results.Select(r => Path.GetFileName(r.Folder)));
        // The third sheet mixes both orders. Each order counts it as one shared sheet, and the
        // shared entry counts none.
        Assert.Equal([1, 1, 0], results.Select(r => r.SharedSheets));
        foreach (var r in results) Assert.All(r.Files, f => Assert.True(File.Exists(f), f));
        Assert.Contains(Path.Combine(root, "Z1", "Plech_01.dxf"), results[1].Files);
        Assert.Contains(Path.Combine(root, "Z1", "Protokol.html"), results[1].Files);
        Assert.True(File.Exists(Path.Combine(root, "Protokol – všechny zakázky.html")));
        // An empty project throws instead of writing empty folders.
        Assert.Throws<InvalidOperationException>(() => OrderExport.Export(new ProjectState(), root, AppSettings.Default.ToExportOptions(), AppSettings.Default.ToReportOptions(NestingGravity.Left)));
    }

    [Fact]
    public async Task RemnantsAreImportedFromDrawingsAndCutFromSheets()
    {
        var dir = TestData.TempDir();
        string Dxf(string name, Entity entity)
        {
            var doc = new CadDocument(ACadVersion.AC1015);
            doc.Entities.Add(entity);
            DxfWriter.Write(Path.Combine(dir, name), doc);
            return Path.Combine(dir, name);
        }
        // The closed outline is 600 × 400, with the corner from (600, 200) to (200, 400) cut off.
        var drawing = Dxf("kus.dxf", new LwPolyline { IsClosed = true, Vertices = { new(new XY(0, 0)), new(new XY(600, 0)), new(new XY(600, 200)), new(new XY(200, 400)), new(new XY(0, 400)) } });
        // An open line has no closed outline and is expected to give no remnant.
        var open = Dxf("cara.dxf", new Line { StartPoint = new XYZ(0, 0, 0), EndPoint = new XYZ(100, 0, 0) });
        var template = SheetStock.Create(3000, 1500, 3, "Nerez");

        var results = await new ImportService(NullLog.Instance).ImportAsync([drawing, open], AppSettings.Default.ToImportOptions());
        var (remnant, error) = RemnantImport.FromImport(results[0], template);
        var (none, message) = RemnantImport.FromImport(results[1], template);

        Assert.Null(error);
        Assert.Equal(("Zbytek kus", 600, 400, 3, "Nerez", true), (remnant!.Name, remnant.WidthMm, remnant.HeightMm, remnant.ThicknessMm, remnant.Material, remnant.IsRemnant));
        // The area is 240,000 mm² minus the cut-off triangle of 400 × 200 / 2 = 40,000 mm², which
        // leaves 200,000 mm².
        Assert.Equal(600 * 400 - 400 * 200 / 2.0, remnant.AreaMm2, 3);
        Assert.Null(none);
        Assert.Contains("cara.dxf", message);

        // The offcut behind the parts of a rectangular sheet, with the gap kept to them.
        var (state, part) = TestData.OnePart(100, 100);
        state = TestData.WithSheet(state with { SheetStocks = [template] }, Placement.Create(part.Id, 10, 10));
        var cut = ProjectOperations.CreateRemnantFromSheet(state, 0, NestingGravity.Left, 5, 50)!;
        // The part spans X 10–110. With the 5 mm gap the offcut starts at 115, so 3000 − 115 =
        // 2885 mm wide.
        Assert.Equal((2885, 1500, 3, "Nerez"), (cut.WidthMm, cut.HeightMm, cut.ThicknessMm, cut.Material));
        Assert.Equal("Zbytek z plechu 1", cut.Name);
        // A 2885 mm offcut is shorter than a 3000 mm minimum, so no remnant is made.
        Assert.Null(ProjectOperations.CreateRemnantFromSheet(state, 0, NestingGravity.Left, 5, 3000));
    }
}
