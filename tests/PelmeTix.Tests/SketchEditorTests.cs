using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;

namespace PelmeTix.Tests;

public class SketchEditorTests
{
    private static SketchLine[] Polygon(params Point2D[] p) =>
        Enumerable.Range(0, p.Length).Select(i => new SketchLine(p[i], p[(i + 1) % p.Length])).ToArray();

    [Fact]
    public void MeasureSelection_ReportsAreaAndCutLengthOfTheOutline()
    {
        var editor = new SketchEditor(Sketch.Empty.AddRange(Polygon(new(0, 0), new(100, 0), new(100, 50), new(0, 50))));

        var text = editor.MeasureSelection();

        // 5000 mm² = 50 cm², perimeter 300 mm.
        Assert.Contains("Plocha 50 cm²", text);
        Assert.Contains("(délka řezu) 300 mm", text);
    }

    [Fact]
    public void MagicWand_LeavesAsManyLinesAsItsCountForetold()
    {
        // A circle of radius 50 drawn as 600 short lines: more than the count takes at once.
        var ring = Enumerable.Range(0, 600).Select(i => i * 2 * Math.PI / 600)
            .Select(a => new Point2D(50 * Math.Cos(a), 50 * Math.Sin(a))).ToArray();
        var editor = new SketchEditor(Sketch.Empty.AddRange(Polygon(ring)));

        Assert.Equal(-1, editor.LineSimplifyVertexCount(0.5));
        int foretold = editor.LineSimplifyVertexCount(0.5);
        Assert.NotNull(editor.MagicWand(0.5));

        Assert.InRange(foretold, 1, 20);
        Assert.Equal(foretold, editor.Sketch.Entities.Count(e => e is SketchLine or SketchArc or SketchCircle));
    }
}
