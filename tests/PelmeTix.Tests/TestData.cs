using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Tests;

/// <summary>Small projects built the way the program builds them.</summary>
internal static class TestData
{
    /// <summary>A project with one part of the given size, on one default stock and one sheet.</summary>
    public static (ProjectState State, Part Part) OnePart(double width, double height, int quantity = 1)
    {
        var part = Part.Create("P", PartGeometry.Rectangle(width, height), quantity);
        var state = new ProjectState() with { Parts = [part] };
        return (state, part);
    }

    /// <summary>The state with one sheet of its first stock holding the given placements.</summary>
    public static ProjectState WithSheet(ProjectState state, params Placement[] placements)
    {
        var sheet = SheetLayout.Create(state.SheetStocks[0].Id) with { Placements = [.. placements] };
        return state with { Layout = new NestingLayout { Sheets = [sheet] } };
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pelmetix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
