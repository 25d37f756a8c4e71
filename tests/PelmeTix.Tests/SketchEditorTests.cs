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

        // SketchWindow.SendToParts, then the app's AddDrawnParts.
        var result = SketchDxf.ToParts(editor.Sketch, "Plech", null);
        var drawn = Assert.Single(result.Parts);
        var state = ProjectOperations.AddImportedParts(new ProjectState(),
            [new ImportedPart("Plech", drawn.Geometry, [])], 3);

        var part = Assert.Single(state.Parts);
        Assert.Equal(3, part.Quantity);
        Assert.Equal(120, part.Geometry.WidthMm, 3);
        Assert.Equal(40, part.Geometry.HeightMm, 3);
        Assert.Equal(4800, part.Geometry.AreaMm2, 1);
    }
}
