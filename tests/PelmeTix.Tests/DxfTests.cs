/*
 * Tests the drawing importers and exporters for DXF, SVG, LightBurn, NFB, LXDS and G-code. Each
 * test builds its input in code, often through ACadSharp's document model or an inline text file,
 * and writes it under TestData.TempDir. It then runs an importer or exporter and checks part
 * sizes, hole counts and reported issues. Several tests export the two-plate sheet from Layout and
 * read the files back. Shapes compares the part bounds from two exports, and WriteDxf puts a built
 * CadDocument on disk for DxfImporter.
 */
using System.IO.Compression;
using System.Xml.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Geometry;

namespace PelmeTix.Tests;

public class DxfTests
{
    /// <summary>
    /// Returns width and height as a tuple so tests can sort and compare parts by size.
    /// </summary>
    private static (double W, double H) Size(ImportedPart p) => (p.Geometry.WidthMm, p.Geometry.HeightMm);

    /// <summary>
    /// Always writes to the same file name in the temp folder, and each caller imports the file
    /// right after writing it.
    /// </summary>
    private static string WriteDxf(CadDocument doc)
    {
        var path = Path.Combine(TestData.TempDir(), "drawing.dxf");
        DxfWriter.Write(path, doc);
        return path;
    }

    /// <summary>A 100 × 50 plate with a Ø20 hole, placed twice on one sheet.</summary>
    private static ProjectState Layout()
    {
        // The outline is 100 × 50 and the hole is centred at (30, 25) with radius 10, so the hole
        // sits off the plate's centre at (50, 25).
        var geometry = PartGeometry.Create(Contour.Rectangle(0, 0, 100, 50), [Contour.Circle(new Point2D(30, 25), 10)]);
        var part = Part.Create("P", geometry, 2);
        var state = new ProjectState() with { Parts = [part] };
        // Both plates start at y 10, at x 10 and x 200, so they cover x 10–110 and 200–300 and y
        // 10–60; the export and skeleton tests depend on these extents.
        return TestData.WithSheet(state, Placement.Create(part.Id, 10, 10), Placement.Create(part.Id, 200, 10));
    }

    [Fact]
    public void DxfImport_CircleBulgedPolylineAndBlockInsert_GiveTheirParts()
    {
        // InsUnits is millimetres, so the importer does not rescale and sizes can be checked in
        // drawing units.
        var doc = new CadDocument(ACadVersion.AC1015);
        doc.Header.InsUnits = UnitsType.Millimeters;
        doc.Entities.Add(new Circle { Center = new XYZ(500, 0, 0), Radius = 30 });
        // A slot: two half circles (bulge 1) on a 40 × 40 square.
        var slot = new LwPolyline { IsClosed = true };
        // A bulge sits on the segment that starts at its vertex, so the right and left 40 mm edges
        // become semicircles of radius 20. They push the extent from 0–40 out to −20–60, which
        // gives 80 × 40.
        foreach (var (x, y, b) in new[] { (0.0, 0.0, 0.0), (40.0, 0.0, 1.0), (40.0, 40.0, 0.0), (0.0, 40.0, 1.0) })
            slot.Vertices.Add(new LwPolyline.Vertex(new XY(x, y)) { Bulge = b });
        doc.Entities.Add(slot);
        var block = new BlockRecord("SQUARE");
        block.Entities.Add(new LwPolyline { IsClosed = true, Vertices = { new(new XY(0, 0)), new(new XY(10, 0)), new(new XY(10, 10)), new(new XY(0, 10)) } });
        doc.BlockRecords.Add(block);
        // The 10 × 10 block square, scaled 2 on X and 3 on Y, is expected to import as a 20 × 30
        // part.
        doc.Entities.Add(new Insert { Block = block, InsertPoint = new XYZ(200, 0, 0), XScale = 2, YScale = 3 });

        var result = DxfImporter.Import(WriteDxf(doc));

        Assert.DoesNotContain(result.AllIssues, i => i.Severity == ImportSeverity.Error);
        // Sorting by width fixes the order as insert (20), circle (60), slot (80), so the checks
        // below can index the list.
        var sizes = result.Parts.Select(Size).OrderBy(s => s.W).ToList();
        Assert.Equal(3, sizes.Count);
        Assert.Equal(20, sizes[0].W, 3); Assert.Equal(30, sizes[0].H, 3);   // the insert, scaled 2 × 3
        Assert.Equal(60, sizes[1].W, 3); Assert.Equal(60, sizes[1].H, 3);   // the circle
        Assert.Equal(80, sizes[2].W, 3); Assert.Equal(40, sizes[2].H, 3);   // the slot, bulging 20 past both ends
    }

    [Fact]
    public void SvgImport_GivesThePartWithItsHole()
    {
        var path = Path.Combine(TestData.TempDir(), "part.svg");
        // The viewBox matches the millimetre width and height, so one user unit is one millimetre.
        // The group's translate only moves the shapes and should not change the part's size.
        File.WriteAllText(path, """
            <svg xmlns="http://www.w3.org/2000/svg" width="120mm" height="60mm" viewBox="0 0 120 60">
              <style>.cut { fill: none; stroke: #000 }</style>
              <g transform="translate(10 5)">
                <path class="cut" d="M0 0 H100 V50 H0 Z"/>
                <circle class="cut" cx="25" cy="25" r="10"/>
              </g>
            </svg>
            """);

        var result = SvgImporter.Import(path);

        var part = Assert.Single(result.Parts);
        Assert.Equal((100, 50), (Math.Round(part.Geometry.WidthMm, 3), Math.Round(part.Geometry.HeightMm, 3)));
        Assert.Single(part.Geometry.Holes);
    }

    [Fact]
    public void LightBurnImport_ReadsTheProjectLightBurnExporterWrote()
    {
        var path = Path.Combine(TestData.TempDir(), "layout.lbrn2");
        // The exporter returns its output paths; the layout has one sheet, so exactly one file is
        // expected.
        var files = LightBurnExporter.ExportLayout(Layout(), path, DxfExportOptions.Default);

        var result = LightBurnImporter.Import(Assert.Single(files));

        Assert.Equal(2, result.Parts.Count);
        Assert.All(result.Parts, p =>
        {
            Assert.Equal((100, 50), (Math.Round(p.Geometry.WidthMm, 3), Math.Round(p.Geometry.HeightMm, 3)));
            // A hole of radius 10 has area 100π. Abs is taken because the sign of SignedArea
            // depends on which way the contour runs.
            Assert.Equal(Math.PI * 100, Math.Abs(Assert.Single(p.Geometry.Holes).SignedArea), 2);
        });
    }

    [Fact]
    public void NfbImport_ReadsPartsSheetsAndTheBestLayout()
    {
        var path = Path.Combine(TestData.TempDir(), "job.nfb");
        // Builds one NFB line element; four of them make a closed rectangle in the Members lists
        // below.
        static string Line(double x0, double y0, double x1, double y1) =>
            $"""<AtlasManaged.ManagedLine StartX="{x0}" StartY="{y0}" EndX="{x1}" EndY="{y1}"/>""";
        File.WriteAllText(path, $"""
            <NestJob>
              <NestProblem PartSpacing="5" SheetSpacingLeft="10"/>
              <Parts><ImportedGeometryInfo><Name>Plate</Name><NestingGeometry>
                <AtlasManaged.ManagedPolygon GeomID="1" Quantity="2" AllowMirror="True">
                  <Members>{Line(0, 0, 80, 0)}{Line(80, 0, 80, 40)}{Line(80, 40, 0, 40)}{Line(0, 40, 0, 0)}</Members>
                </AtlasManaged.ManagedPolygon></NestingGeometry></ImportedGeometryInfo></Parts>
              <Sheets><ImportedGeometryInfo><Name>Sheet</Name>
                <AtlasManaged.ManagedPolygon GeomID="9" Quantity="1">
                  <Members>{Line(0, 0, 500, 0)}{Line(500, 0, 500, 300)}{Line(500, 300, 0, 300)}{Line(0, 300, 0, 0)}</Members>
                </AtlasManaged.ManagedPolygon></ImportedGeometryInfo></Sheets>
              <Results><Result><Evaluation>0.5</Evaluation>
                <Sheet id="9" refX="0" refY="0">
                  <Placement id="1" refX="10" refY="10" angle="0"/>
                  <Placement id="1" refX="100" refY="10" angle="1.5707963267948966"/>
                </Sheet></Result></Results>
            </NestJob>
            """);

        // The job holds an 80 × 40 part needed twice, a 500 × 300 sheet, and one result with two
        // placements of part 1 on sheet 9.
        var job = NfbImporter.Import(path);

        var part = Assert.Single(job.State.Parts);
        Assert.Equal((80, 40, 2), (part.Geometry.WidthMm, part.Geometry.HeightMm, part.Quantity));
        Assert.Equal((500, 300), (job.State.SheetStocks[0].WidthMm, job.State.SheetStocks[0].HeightMm));
        // SheetSpacingLeft="10" is expected to become the sheet margin, while PartSpacing is not
        // checked here.
        Assert.Equal(10, job.State.Technology.SheetMarginMm);
        var sheet = Assert.Single(job.Best!.Layout.Sheets);
        // NFB angles are in radians, so the second placement's π/2 is expected back as 90 degrees.
        Assert.Equal([0.0, 90.0], sheet.Placements.Select(p => p.AngleDegrees));
    }

    [Fact]
    public void LayoutExports_ReadBack()
    {
        var state = Layout();
        var dir = TestData.TempDir();
        // With the sheet boundary and labels turned off, only the part contours are exported, so
        // each reimport should give exactly the two plates.
        var options = DxfExportOptions.Default with { IncludeSheetBoundary = false, IncludeLabels = false };

        var dxf = DxfImporter.Import(Assert.Single(DxfExporter.ExportLayout(state, Path.Combine(dir, "a.dxf"), options)));
        var svg = SvgImporter.Import(Assert.Single(SvgExporter.ExportLayout(state, Path.Combine(dir, "a.svg"), options)));
        foreach (var result in new[] { dxf, svg })
        {
            Assert.Equal(2, result.Parts.Count);
            Assert.All(result.Parts, p => Assert.Equal((100, 50, 1), (Math.Round(p.Geometry.WidthMm, 2), Math.Round(p.Geometry.HeightMm, 2), p.Geometry.Holes.Count)));
        }

        // LXDS: a package holding the four contours within the placed extent.
        using (var zip = ZipFile.OpenRead(Assert.Single(LxdsExporter.ExportLayout(state, Path.Combine(dir, "a.lxds")))))
        {
            // The LXDS file is a zip, and its 2D model is read from the content.xml entry.
            var model = XDocument.Load(zip.GetEntry("Model2D/content.xml")!.Open()).Root!;
            // Four shapes are expected: two plate outlines and two holes.
            Assert.Equal(4, model.Descendants("Shape").Count());
            // The model's X extent should run from the first plate's left edge at 10 to the second
            // plate's right edge at 300.
            Assert.Equal(("10", "300"), ((string)model.Element("ExtMin")!.Attribute("X")!, (string)model.Element("ExtMax")!.Attribute("X")!));
        }

        // G-code: the cutting moves trace both plates and both holes.
        var gcode = GCodeExporter.ExportLayout(state, Path.Combine(dir, "a.nc"));
        var moves = GCodeReader.Read(File.ReadAllText(Assert.Single(gcode.Files)));
        var cuts = moves.Where(m => !m.Rapid).ToList();
        // Rapid moves to anywhere other than the origin are counted, and four are expected, one
        // for each contour.
        Assert.Equal(4, moves.Count(m => m.Rapid && m.To != new Point2D(0, 0)));
        // Each plate's perimeter is 300 and each hole's circumference is 20π, so two of each give
        // the lower bound. Up to 40 mm of extra cutting is allowed above that.
        Assert.InRange(cuts.Sum(m => m.Segment.Length), 2 * (300 + 20 * Math.PI), 2 * (300 + 20 * Math.PI) + 40);
        // The furthest cut should reach the second plate's right edge at x 300, within 1 mm.
        Assert.InRange(cuts.Max(m => m.To.X), 299, 301);
    }

    [Fact]
    public void SkeletonCuts_RunAcrossTheGravityDirection()
    {
        // Plates at x 10-110 and 200-300, y 10-60: Left gravity uses 300 mm of the sheet's X and Bottom 60 mm of its Y.
        var state = Layout();
        var sheet = state.Layout.Sheets[0];
        // The left-gravity cut is expected to fall in the 90 mm gap between the plates, between x
        // 110 and 200, within x 140–160.
        var leftCut = Assert.Single(SkeletonCuts.Compute(state, sheet, state.SheetStocks[0], NestingGravity.Left, 1));
        Assert.All(leftCut, p => Assert.InRange(p.X, 140, 160));
        var bottomCut = Assert.Single(SkeletonCuts.Compute(state, sheet, state.SheetStocks[0], NestingGravity.Bottom, 1));
        // Through the plates: the cut goes round them, and its ends lie on one height in the search window.
        Assert.InRange(bottomCut[0].Y, 15, 45);
        // The two ends must have exactly the same Y, not just a similar one.
        Assert.Equal(bottomCut[0].Y, bottomCut[^1].Y);
    }

    /// <summary>The outlines and holes of the parts a drawing imports to, by their bounds on the sheet.</summary>
    private static List<string> Shapes(string path) => DxfImporter.Import(path).Parts
        .Select(p => string.Join(" ", p.Geometry.Holes.Prepend(p.Geometry.Outer).Select(c => c.Bounds)
            .Select(b => $"{b.MinX:0.###},{b.MinY:0.###},{b.MaxX:0.###},{b.MaxY:0.###}")))
        .Order(StringComparer.Ordinal).ToList();

    [Fact]
    public void LayoutExport_PartsAsBlocks_InsertsOneBlockPerPartAndImportsToTheSameParts()
    {
        // The plate of Layout() (its hole off centre) and a smaller one, each also turned and mirrored.
        var plate = Layout().Parts[0];
        // The name "Q/1" is expected to come out as block "Q_1" below, since the slash does not
        // reach the block name.
        var tab = Part.Create("Q/1", PartGeometry.Create(Contour.Rectangle(0, 0, 40, 20), [Contour.Circle(new Point2D(10, 10), 5)]), 2);
        var state = TestData.WithSheet(new ProjectState() with { Parts = [plate, tab] },
            Placement.Create(plate.Id, 10, 10), Placement.Create(plate.Id, 200, 10),
            Placement.Create(plate.Id, 500, 100) with { AngleDegrees = 90, Mirror = MirrorMode.Horizontal },
            Placement.Create(tab.Id, 700, 50), Placement.Create(tab.Id, 800, 300) with { AngleDegrees = 30, Mirror = MirrorMode.Vertical });
        var dir = TestData.TempDir();
        var options = DxfExportOptions.Default with { IncludeSheetBoundary = false, IncludeLabels = false };
        var loose = Assert.Single(DxfExporter.ExportLayout(state, Path.Combine(dir, "loose.dxf"), options));
        var blocks = Assert.Single(DxfExporter.ExportLayout(state, Path.Combine(dir, "blocks.dxf"), options with { PartsAsBlocks = true }));

        // In block mode the file's entities should be inserts only. Their order follows the five
        // placements, which the index checks below rely on.
        var doc = DxfReader.Read(blocks);
        var inserts = doc.Entities.Select(e => Assert.IsType<Insert>(e)).ToList();
        Assert.Equal(5, inserts.Count);
        Assert.Equal(["P", "Q_1"], inserts.Select(i => i.Block!.Name).Distinct());
        Assert.Equal(2, inserts[0].Block!.Entities.Count);   // its hole and its outline
        // The plate turned 90° and mirrored horizontally is expected to have XScale −1. The
        // rotation is stored in radians and converted to degrees for the check.
        Assert.Equal((-1, 1, 90), (inserts[2].XScale, inserts[2].YScale, Math.Round(inserts[2].Rotation * 180 / Math.PI, 9)));
        Assert.Equal((1, -1), (inserts[4].XScale, inserts[4].YScale));
        // Resolving the inserts must give the same outline and hole bounds as the loose export,
        // one entry for each of the five placements.
        Assert.Equal(Shapes(loose), Shapes(blocks));
        Assert.Equal(5, Shapes(blocks).Count);
    }

    [Fact]
    public void LayoutExport_MinimalDxf_LeavesOutWhatOnlyCadUsesAndImportsToTheSameParts()
    {
        var state = Layout();
        var dir = TestData.TempDir();
        // The controller preset, engraving the part names as text in the machine's font.
        var options = DxfExportOptions.CypCut with { EngraveLabels = true };
        // Both files use the CypCut preset with engraved labels. They differ only in MinimalDxf,
        // so any difference in text is due to that flag.
        var full = Assert.Single(DxfExporter.ExportLayout(state, Path.Combine(dir, "full.dxf"), options with { MinimalDxf = false }));
        var minimal = Assert.Single(DxfExporter.ExportLayout(state, Path.Combine(dir, "minimal.dxf"), options));

        string fullText = File.ReadAllText(full), text = File.ReadAllText(minimal);
        // Each of these names is a CAD-only header, table or section marker. It must appear in the
        // full file and be left out of the minimal one.
        foreach (var cadOnly in new[] { "$HANDSEED", "VPORT", "APPID", "DIMSTYLE", "BLOCK_RECORD", "BLOCKS", "*Model_Space", "Standard", "ByLayer", "OBJECTS" })
        {
            Assert.Contains(cadOnly, fullText);
            Assert.DoesNotContain(cadOnly, text);
        }
        var doc = DxfReader.Read(minimal);
        Assert.Equal(UnitsType.Millimeters, doc.Header.InsUnits);
        // The CUTTING layer is expected to carry colour index 3.
        Assert.Equal(3, doc.Layers["CUTTING"].Color.Index);
        // Engraving gives one text entity per placement, and the layout has two.
        Assert.Equal(2, doc.Entities.OfType<TextEntity>().Count());
        Assert.Contains("romans.shx", text);   // the text style the engraved names use
        Assert.Equal(Shapes(full), Shapes(minimal));
        Assert.Equal(2, Shapes(minimal).Count);
    }

    [Fact]
    public void SampleDrawings_ImportAsOnePartOfTheirSizeEach()
    {
        var files = DxfSamples.WriteAll(TestData.TempDir());

        // Samples are keyed by file name without extension, and each file must import to exactly
        // one part.
        var parts = files.ToDictionary(Path.GetFileNameWithoutExtension, f => Assert.Single(DxfImporter.Import(f).Parts));
        Assert.Equal(DxfSamples.Names.Count, parts.Count);
        foreach (var (name, w, h) in new[] { ("obdelnik", 200, 100), ("l-profil", 150, 100), ("kruh", 120, 120), ("priruba", 160, 120), ("u-profil", 120, 90) })
            Assert.Equal((w, h), ((double)Math.Round(parts[name].Geometry.WidthMm, 3), (double)Math.Round(parts[name].Geometry.HeightMm, 3)));
        Assert.Equal(2, parts["priruba"].Geometry.Holes.Count);
        // For this shape only the width has an exact expected value; its height is checked against
        // a range.
        Assert.Equal(180, parts["nepravidelny"].Geometry.WidthMm, 3);
        Assert.InRange(parts["nepravidelny"].Geometry.HeightMm, 60, 120);
    }

    [Fact]
    public void DxfImport_ScalesByFileUnitsChosenUnitsAndFallback()
    {
        static double Width(UnitsType file, DxfImportOptions options)
        {
            var doc = new CadDocument(ACadVersion.AC1015);
            doc.Header.InsUnits = file;
            // A circle of radius 1 is always 2 drawing units wide, so the width shows the scale
            // factor that was applied.
            doc.Entities.Add(new Circle { Radius = 1 });
            return Assert.Single(DxfImporter.Import(WriteDxf(doc), options).Parts).Geometry.WidthMm;
        }

        // The file says inches, so 2 × 25.4 = 50.8 mm.
        Assert.Equal(50.8, Width(UnitsType.Inches, DxfImportOptions.Default), 6);
        // A chosen unit overrides the file's units: 2 cm gives 20 mm even though the file says
        // inches.
        Assert.Equal(20, Width(UnitsType.Inches, DxfImportOptions.Default with { Units = DrawingUnits.Centimeters }), 6);
        // A unitless file uses the fallback unit, so 2 m gives 2000 mm.
        Assert.Equal(2000, Width(UnitsType.Unitless, DxfImportOptions.Default with { FallbackUnits = DrawingUnits.Meters }), 6);
    }

    [Fact]
    public void DxfImport_ClosesSmallGapsAndCornersButReportsOpenOutlines()
    {
        var doc = new CadDocument(ACadVersion.AC1015);
        void Line(double x0, double y0, double x1, double y1) => doc.Entities.Add(new Line { StartPoint = new XYZ(x0, y0, 0), EndPoint = new XYZ(x1, y1, 0) });
        // 100 × 50: a 0.03 mm gap in the bottom edge, the top line stops 0.3 mm short of the left one.
        Line(0, 0, 50, 0); Line(50.03, 0, 100, 0); Line(100, 0, 100, 50); Line(100, 50, 0.3, 50); Line(0, 50, 0, 0);
        // Far away, three sides of a square: an open outline.
        Line(500, 0, 540, 0); Line(540, 0, 540, 40); Line(540, 40, 500, 40);

        var result = DxfImporter.Import(WriteDxf(doc));

        // Closing the gap and the corner turns the five lines into one 100 × 50 rectangle. The
        // area of 5000 shows the outline is complete, while the open square gives no part.
        var part = Assert.Single(result.Parts);
        Assert.Equal((100, 50), (Math.Round(part.Geometry.WidthMm, 6), Math.Round(part.Geometry.HeightMm, 6)));
        Assert.Equal(5000, part.Geometry.AreaMm2, 3);
        // The gap and corner repairs are reported as warnings, matched by message fragments.
        Assert.Contains(result.AllIssues, i => i.Severity == ImportSeverity.Warning && i.Message.Contains("mezer"));
        Assert.Contains(result.AllIssues, i => i.Severity == ImportSeverity.Warning && i.Message.Contains("rohů"));
        // The open outline is an error that names its two free ends, (500; 0) and (500; 40).
        Assert.Contains(result.AllIssues, i => i.Severity == ImportSeverity.Error && i.Message.Contains("(500; 0)") && i.Message.Contains("(500; 40)"));
    }

    [Theory]
    [InlineData("bad.dxf", "0\nSECTION\nnot a drawing")]
    [InlineData("bad.svg", "<svg><path d=")]
    [InlineData("bad.lbrn2", "<LightBurnProject><Shape")]
    public void Import_ReportsAnUnreadableFileAsAnError(string name, string content)
    {
        var path = Path.Combine(TestData.TempDir(), name);
        File.WriteAllText(path, content.Replace("\\n", "\n"));

        // Every case goes through DxfImporter.Import. A broken file must be reported in Issues as
        // an error with no parts, not thrown as an exception.
        var result = DxfImporter.Import(path);

        Assert.Empty(result.Parts);
        Assert.Contains(result.Issues, i => i.Severity == ImportSeverity.Error);
    }
}
