using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Editor;

namespace PelmeTix.App;

// TEMPORARY, for the MW branch only: the IUiServices members that other areas write (SK in MainWindow.Drawing.cs), so MainWindow compiles before their branches
// merge. Delete this whole file at merge.
public sealed partial class MainWindow
{
    public void OpenDrawing(UnitFormatter units, int defaultQuantity, Func<IReadOnlyList<StandardPartResult>, string?> addParts, bool importFile = false) => throw new NotImplementedException();
    public void EditPartInDrawing(UnitFormatter units, PartGeometry geometry, string name, int quantity, Func<IReadOnlyList<StandardPartResult>, string?> save) => throw new NotImplementedException();
}
