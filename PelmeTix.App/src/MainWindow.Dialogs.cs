using System.Windows;
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Editor;

namespace PelmeTix.App;

/// <summary>
/// Dialogy, které okno otevírá za model: plech, standardní díl, nastavení, sklad, výběr výkresů
/// a licence. Každý vrací výsledek volajícímu, zrušení dává null (nebo prázdný výběr).
/// </summary>
public sealed partial class MainWindow
{
    public SheetStock? EditSheetStock(SheetStock stock, bool isNew, UnitFormatter units)
    {
        var dialog = new SheetStockDialog(stock, isNew, units) { Owner = this };
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    public StandardPartResult? CreateStandardPart(UnitFormatter units, int defaultQuantity)
    {
        var dialog = new StandardPartDialog(units, defaultQuantity) { Owner = this };
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    public (AppSettings Settings, NestingSettings ProjectNesting)? EditSettings(AppSettings settings, NestingSettings projectNesting)
    {
        // Stránka Kroky nabízí panely všech kroků tak, jak je rozložil správce panelů.
        var steps = _panels.Catalog(PageIds, MainViewModel.StepTitles);
        var dialog = new SettingsWindow(settings, projectNesting, steps) { Owner = this };
        return dialog.ShowDialog() == true ? (dialog.ResultSettings, dialog.ResultNesting) : null;
    }

    public WarehouseDialogResult ShowWarehouse(SheetWarehouse warehouse, UnitFormatter units, IReadOnlySet<Guid> stockIdsInProject,
        Func<Task<IReadOnlyList<SheetStock>>> importRemnants, bool allowTake, double projectThicknessMm = 0)
    {
        var dialog = new WarehouseWindow(warehouse, units, stockIdsInProject, importRemnants, allowTake, projectThicknessMm) { Owner = this };
        dialog.ShowDialog();
        // The window fills Result when it closes, however it was closed.
        return dialog.Result ?? new WarehouseDialogResult(warehouse, []);
    }

    public (IReadOnlyList<string> Files, string Folder) BrowseDxf(string title, string folder, DxfImportOptions options, UnitFormatter units)
    {
        var dialog = new DxfBrowserDialog(title, folder, options, units) { Owner = this };
        // A cancelled dialog picks nothing and leaves the remembered folder as it was.
        return dialog.ShowDialog() == true ? (dialog.Files, dialog.Folder) : ([], folder);
    }

    public void ShowLicense()
    {
        new LicenseWindow(_vm.License) { Owner = this }.ShowDialog();
    }
}
