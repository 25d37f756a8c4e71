/*
 * Tests the dimension-driven sketch, its DXF files and image tracing. Changing a dimension
 * re-solves a constrained rectangle. A saved sketch reloads with its ids, layers and constraints.
 * A mirrored block insert keeps its arc on the correct side, and malformed DXF text raises
 * FormatException. Greyscale pixel arrays trace to outlines of the expected size in millimetres.
 * Files are written to fresh temp folders, and the first two tests share the rectangle that
 * Rectangle builds.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using CSMath;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;

namespace PelmeTix.Tests;

public class SketchTests
{
    /// <summary>A 90 × 45 rectangle tied by its corners, horizontal and vertical sides, with its width dimensioned.</summary>
    private static (Sketch Sketch, SketchDimension Width) Rectangle()
    {
        Point2D[] p = [new(0, 0), new(90, 0), new(90, 45), new(0, 45)];
        var lines = Enumerable.Range(0, 4).Select(i => new SketchLine(p[i], p[(i + 1) % 4])).ToList();
        // Coincident constraints join each line's end to the next line's start, and % 4 closes the
        // loop from the last line back to the first; even-indexed lines (bottom, top) get
        // Horizontal and odd ones (right, left) get Vertical.
        var constraints = Enumerable.Range(0, 4).Select(i => new SketchConstraint(ConstraintKind.Coincident)
        {
            P1 = new SketchPointRef(lines[i].Id, PointRole.End),
            P2 = new SketchPointRef(lines[(i + 1) % 4].Id, PointRole.Start),
        }).Concat(lines.Select((l, i) => new SketchConstraint(i % 2 == 0 ? ConstraintKind.Horizontal : ConstraintKind.Vertical) { E1 = l.Id }));
        // Measures p[0] to p[1], the bottom edge, currently 90; its text point sits at y = −10,
        // below the rectangle.
        var width = new SketchDimension(DimensionKind.Horizontal, p[0], p[1], new Point2D(45, -10));
        return (Sketch.Empty.AddRange(lines).Add(width).AddConstraints(constraints), width);
    }

    [Fact]
    public void SetValue_SolvesTheConstrainedDrawingToTheNewWidth()
    {
        var (sketch, width) = Rectangle();

        // The result is nullable, so the test checks error first and then uses ! on the result.
        var solved = SketchDriving.SetValue(sketch, width.Id, 120, out var error);

        Assert.Null(error);
        var lines = solved!.Entities.OfType<SketchLine>().ToList();
        // Lines that change by more than 1 mm in X are the horizontal sides and must now be 120
        // long; the vertical sides keep 45, so only the dimensioned width changed.
        Assert.All(lines.Select(l => Math.Abs(l.B.X - l.A.X)).Where(dx => dx > 1), dx => Assert.Equal(120, dx, 4));
        Assert.All(lines.Select(l => Math.Abs(l.B.Y - l.A.Y)).Where(dy => dy > 1), dy => Assert.Equal(45, dy, 4));
        // No unmet constraints and no open ends mean the corners followed the moved side.
        Assert.Empty(SketchSolver.Violated(solved));
        Assert.Empty(solved.OpenEnds());
        // Position and height stay free (3); a free line adds its 4.
        Assert.Equal(7, SketchSolver.DegreesOfFreedom(solved.Add(new SketchLine(new Point2D(200, 0), new Point2D(230, 20)))));
    }

    [Fact]
    public void SketchDxf_SavedDrawingLoadsWithItsEntitiesAndConstraints()
    {
        var (sketch, _) = Rectangle();
        // The circle on Marking and the arc on Construction check that layers other than the
        // default survive saving.
        sketch = sketch.Add(new SketchCircle(new Point2D(45, 22), 10) { Layer = SketchLayer.Marking })
                       .Add(new SketchArc(new Point2D(0, 100), 20, 0, Math.PI / 2) { Layer = SketchLayer.Construction });
        var path = Path.Combine(TestData.TempDir(), "sketch.dxf");

        SketchDxf.Save(sketch, path);
        // The out value is expected to be zero for a file the program wrote itself.
        var loaded = SketchDxf.Load(path, out int skipped);

        Assert.Equal(0, skipped);
        // Entities are compared by id, type and layer, each list in id order, so ids must survive
        // saving but the order in the file does not matter.
        Assert.Equal(sketch.Entities.Select(e => (e.Id, e.GetType(), e.Layer)).OrderBy(e => e.Id),
                     loaded.Entities.Select(e => (e.Id, e.GetType(), e.Layer)).OrderBy(e => e.Id));
        Assert.Equal(sketch.Constraints.OrderBy(c => c.Id), loaded.Constraints.OrderBy(c => c.Id));
        var dimension = Assert.Single(loaded.Entities.OfType<SketchDimension>());
        // The reloaded dimension still reads 90, the distance between its two points.
        Assert.Equal(90, dimension.Value, 6);
    }

    [Fact]
    public void SketchDxf_AMirroredBlockKeepsTheSideItsArcBulgesTo()
    {
        var doc = new CadDocument(ACadVersion.AC1015);
        var block = new BlockRecord("HALF");
        // A half circle from (0, 0) to (40, 0), below its chord (bulge 1), inserted mirrored in X.
        block.Entities.Add(new LwPolyline { Vertices = { new(new XY(0, 0)) { Bulge = 1 }, new(new XY(40, 0)) } });
        doc.BlockRecords.Add(block);
        // A negative X scale mirrors the block, which reverses the turning direction of its arc.
        doc.Entities.Add(new Insert { Block = block, InsertPoint = new XYZ(100, 0, 0), XScale = -1 });
        var path = Path.Combine(TestData.TempDir(), "mirrored.dxf");
        DxfWriter.Write(path, doc);

        var arc = Assert.Single(SketchDxf.Load(path, out _).Entities.OfType<SketchArc>());

        // Mirrored about x = 100, the chord runs from x 100 to 60, so the centre is at 80; a half
        // circle on a 40 mm chord has radius 20, and a midpoint at y = −20 shows the arc stayed
        // below the chord.
        Assert.Equal(80, arc.Center.X, 6);
        Assert.Equal(-20, arc.Midpoint.Y, 6);
    }

    [Fact]
    public void SketchDxf_AnUnreadableFileThrowsWhatTheDrawingWindowCatches()
    {
        var dir = TestData.TempDir();
        string Write(string name, string text) { var p = Path.Combine(dir, name); File.WriteAllText(p, text); return p; }

        // SketchWindow.Editing.cs and .Actions.cs catch FormatException among others.
        Assert.Throws<FormatException>(() => SketchDxf.Load(Write("text.dxf", "Dear customer,\nthe drawing follows.\n"), out _));
        // A file that stops after the ENTITIES header, with no end of section or file, must also
        // fail as FormatException rather than as another exception type.
        Assert.Throws<FormatException>(() => SketchDxf.Load(Write("cut.dxf", "0\nSECTION\n2\nENTITIES\n"), out _));
    }

    [Fact]
    public void ImageTracer_TwoGreyPictureTracesToItsSizeWithTheDialogsSettings()
    {
        // Black disc of 60 px and black square of 50 px on white, at 0.5 mm per pixel.
        const int w = 200, h = 100;
        // Pixels are row-major at y * w + x, and the + 0.5 tests each pixel's centre against the
        // disc's radius of 30 around (50, 50).
        var gray = new byte[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                gray[y * w + x] = (byte)((x - 50 + 0.5) * (x - 50 + 0.5) + (y - 50 + 0.5) * (y - 50 + 0.5) <= 30 * 30
                                         || x is >= 120 and < 170 && y is >= 25 and < 75 ? 0 : 255);

        // As TraceImageDialog starts: the automatic threshold, its inversion, 8 px specks, smoothing 2
        // (tolerance 0.35 + 0.15 × 2 px).
        int auto = ImageTracer.AutoThreshold(gray);
        var options = new ImageTraceOptions(auto, ImageTracer.LooksInverted(gray, w, h, auto), 8, 2);
        var traced = ImageTracer.Trace(gray, w, h, options);
        // Each contour is converted alone at 0.5 mm per pixel with a tolerance of 0.65 px, or
        // 0.325 mm, then sorted by left edge so the disc comes first: 60 px gives 30 mm and 50 px
        // gives 25 mm, each within 0.5 mm.
        var widths = traced.Select(c => Sketch.Empty.AddRange(ImageTracer.ToEntities([c], h, 0.5, 0.5 * 0.65)).Bounds!.Value)
                           .OrderBy(b => b.Min.X).Select(b => b.Max.X - b.Min.X).ToList();

        Assert.Equal(2, widths.Count);
        Assert.Equal(30, widths[0], 0.5);
        Assert.Equal(25, widths[1], 0.5);
    }

    [Fact]
    public void ImageTracer_TracesADarkRectangleToItsOutline()
    {
        // 60 × 40 px white image with a dark 30 × 20 px block, at 0.5 mm per pixel.
        const int w = 60, h = 40;
        var gray = new byte[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                gray[y * w + x] = (byte)(x is >= 15 and < 45 && y is >= 10 and < 30 ? 0 : 255);

        var contours = ImageTracer.Trace(gray, w, h, new ImageTraceOptions());
        // At 0.5 mm per pixel the 30 × 20 px block should measure 15 × 10 mm, which is checked to
        // whole millimetres (precision 0).
        var entities = ImageTracer.ToEntities(contours, h, 0.5, 0.1);

        var bounds = Sketch.Empty.AddRange(entities).Bounds!.Value;
        Assert.Equal(15, bounds.Max.X - bounds.Min.X, 0);
        Assert.Equal(10, bounds.Max.Y - bounds.Min.Y, 0);
        // No open ends within 0.05 mm means the traced outline closes.
        Assert.Empty(Sketch.Empty.AddRange(entities).OpenEnds(0.05));
    }
}
