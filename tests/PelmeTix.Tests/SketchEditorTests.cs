using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;

namespace PelmeTix.Tests;

public class SketchEditorTests
{
    /// <summary>Moves the cursor to a point and clicks, as SketchCanvas does (1 mm snap and pick radius).</summary>
    private static void ClickAt(SketchEditor editor, double x, double y)
    {
        editor.MoveCursor(new Point2D(x, y), 1);
        editor.Click(1);
    }

    [Fact]
    public void RectangleDrawnAndDimensionedBecomesAPartOfTheTypedSize()
    {
        var editor = new SketchEditor();
        editor.Tool = SketchTool.Rectangle;
        ClickAt(editor, 0, 0);
        ClickAt(editor, 80, 40);
        // Width dimension from corner to corner, placed below; then typed in as in the inline box.
        editor.Tool = SketchTool.DimensionLinear;
        ClickAt(editor, 0, 0);
        ClickAt(editor, 80, 0);
        ClickAt(editor, 40, -15);
        var width = Assert.Single(editor.Sketch.Entities.OfType<SketchDimension>());
        Assert.Null(editor.SetDimensionText(width.Id, "120"));

        // An engraved circle inside and a closed construction square beside it are not cut.
        var sketch = editor.Sketch.Add(new SketchCircle(new Point2D(60, 20), 5) { Layer = SketchLayer.Marking })
            .AddRange(Polygon(new(200, 0), new(240, 0), new(240, 40), new(200, 40)).Select(l => l with { Layer = SketchLayer.Construction }));

        // SketchWindow.SendToParts, then the app's AddDrawnParts.
        var result = SketchDxf.ToParts(sketch, "Plech", null);
        var drawn = Assert.Single(result.Parts);
        var state = ProjectOperations.AddImportedParts(new ProjectState(),
            [new ImportedPart("Plech", drawn.Geometry, [])], 3);

        var part = Assert.Single(state.Parts);
        Assert.Equal(3, part.Quantity);
        Assert.Equal(120, part.Geometry.WidthMm, 3);
        Assert.Equal(40, part.Geometry.HeightMm, 3);
        Assert.Equal(4800, part.Geometry.AreaMm2, 1);
    }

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
}
