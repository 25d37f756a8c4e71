using System.Windows;
using PelmeTix.Domain;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor;
using PelmeTix.Editor.Sketching;

namespace PelmeTix.App;

/// <summary>The drawing window (2D CAD) opened from the main window: one at a time, kept in <c>_drawing</c>.</summary>
public sealed partial class MainWindow
{
    /// <summary>Opens the drawing window for new parts; an open one comes to the front. With
    /// <paramref name="importFile"/> it starts by inserting a file (drawing or image).</summary>
    public void OpenDrawing(UnitFormatter units, int defaultQuantity, Func<IReadOnlyList<StandardPartResult>, string?> addParts, bool importFile = false)
    {
        SketchWindow window;
        if (_drawing is { EditsPart: false } open)
        {
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            window = open;
        }
        // A window editing a part gives way first; it asks about unsaved work itself.
        else if (!CloseDrawing()) return;
        else window = ShowDrawing(units, defaultQuantity, addParts, null, null, editsPart: false);
        if (importFile) window.InsertFile();
    }

    /// <summary>Opens a drawing made elsewhere (the 3D view) under its title; sent parts go through <paramref name="addParts"/>.</summary>
    public void OpenDrawing(UnitFormatter units, int defaultQuantity, Func<IReadOnlyList<StandardPartResult>, string?> addParts, Sketch drawing, string title)
    {
        if (CloseDrawing()) ShowDrawing(units, defaultQuantity, addParts, drawing, title, editsPart: false);
    }

    /// <summary>Opens the part's shape in the drawing window; sending saves it back through <paramref name="save"/>.</summary>
    public void EditPartInDrawing(UnitFormatter units, PartGeometry geometry, string name, int quantity, Func<IReadOnlyList<StandardPartResult>, string?> save)
    {
        if (!CloseDrawing()) return;
        var drawing = Sketch.Empty.AddRange(SketchDriving.FromGeometry(geometry, new PelmeTix.Geometry.Point2D(0, 0), true));
        ShowDrawing(units, quantity, save, drawing, name, editsPart: true);
    }

    /// <summary>Closes the drawing window if one is open; false when it stays open (its save prompt was declined).</summary>
    private bool CloseDrawing()
    {
        _drawing?.Close();
        return _drawing is null;
    }

    /// <summary>Shows a drawing window with the sketch theme and tool settings from the settings, which keep the
    /// window's later choices.</summary>
    private SketchWindow ShowDrawing(UnitFormatter units, int quantity, Func<IReadOnlyList<StandardPartResult>, string?> send,
        Sketch? drawing, string? title, bool editsPart)
    {
        var settings = _vm.Settings;
        bool dark = (settings.SketchTheme ?? settings.Theme) == ColorTheme.Dark;
        var window = new SketchWindow(units, quantity, dark, send, drawing, title,
            d => _vm.UpdateSettings(s => s with { SketchTheme = d ? ColorTheme.Dark : ColorTheme.Light }),
            settings.SketchPrefs,
            p => _vm.UpdateSettings(s => s with { SketchPrefs = p }))
        {
            EditsPart = editsPart,
        };
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_drawing, window)) _drawing = null;
        };
        _drawing = window;
        window.Show();
        return window;
    }
}
