using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Editor;

namespace PelmeTix.App;

// TEMPORARY, for the MW branch only: the IUiServices members that other areas write (DLG in
// MainWindow.Dialogs.cs, SK in MainWindow.Drawing.cs), so MainWindow compiles before their branches
// merge. Delete this whole file at merge.
public sealed partial class MainWindow
{
    public SheetStock? EditSheetStock(SheetStock stock, bool isNew, UnitFormatter units) => throw new NotImplementedException();
    public StandardPartResult? CreateStandardPart(UnitFormatter units, int defaultQuantity) => throw new NotImplementedException();
    public (AppSettings Settings, NestingSettings ProjectNesting)? EditSettings(AppSettings settings, NestingSettings projectNesting) => throw new NotImplementedException();
    public WarehouseDialogResult ShowWarehouse(SheetWarehouse warehouse, UnitFormatter units, IReadOnlySet<Guid> stockIdsInProject,
        Func<Task<IReadOnlyList<SheetStock>>> importRemnants, bool allowTake, double projectThicknessMm = 0) => throw new NotImplementedException();
    public (IReadOnlyList<string> Files, string Folder) BrowseDxf(string title, string folder, DxfImportOptions options, UnitFormatter units) => throw new NotImplementedException();
    public void ShowLicense() => throw new NotImplementedException();
    public void OpenDrawing(UnitFormatter units, int defaultQuantity, Func<IReadOnlyList<StandardPartResult>, string?> addParts, bool importFile = false) => throw new NotImplementedException();
    public void EditPartInDrawing(UnitFormatter units, PartGeometry geometry, string name, int quantity, Func<IReadOnlyList<StandardPartResult>, string?> save) => throw new NotImplementedException();
}
