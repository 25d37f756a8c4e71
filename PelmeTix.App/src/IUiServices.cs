/*
 * Declares the dialogs, file and folder pickers, and shell actions that app code calls through one
 * interface rather than opening windows itself, plus two enums that carry the answers of the
 * save-changes prompt and the export-options prompt. Many methods return nullable values or
 * nullable tuples, so a dialog can hand back no result. Callbacks such as apply, addParts, save
 * and importRemnants are passed into the dialogs together with the data they show.
 */
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Editor;
using PelmeTix.Nesting;

namespace PelmeTix.App;

public interface IUiServices
{
    IReadOnlyList<string> OpenFiles(string title, string filter, bool multiselect = false);
    (IReadOnlyList<string> Files, string Folder) BrowseDxf(string title, string folder, DxfImportOptions options, UnitFormatter units);
    string? SaveFile(string title, string filter, string defaultName);
    IReadOnlyList<string> OpenFolders(string title, bool multiselect = false);
    SaveChoice AskSaveChanges(string projectName);
    bool Confirm(string title, string message);
    string? AskText(string title, string prompt, string initial);
    void ShowInfo(string title, string message);
    void ShowError(string title, string message);
    SheetStock? EditSheetStock(SheetStock stock, bool isNew, UnitFormatter units);
    FormatOption? ChooseFormat(IReadOnlyList<FormatOption> options, string currency);
    void ShowAttemptHistory(IReadOnlyList<AttemptRowViewModel> attempts, ProjectState state, Action<NestingAttempt> apply);
    StandardPartResult? CreateStandardPart(UnitFormatter units, int defaultQuantity);
    /// <summary>
    /// The two overloads differ by the trailing importFile flag versus a Sketch plus title;
    /// addParts takes the list of created parts and gives the dialog back a nullable string.
    /// </summary>
    void OpenDrawing(UnitFormatter units, int defaultQuantity, Func<IReadOnlyList<StandardPartResult>, string?> addParts, bool importFile = false);
    /// <summary>
    /// Opens a drawing made elsewhere (the 3D view) under its title; addParts as above.
    /// </summary>
    void OpenDrawing(UnitFormatter units, int defaultQuantity, Func<IReadOnlyList<StandardPartResult>, string?> addParts, Dxf.Sketching.Sketch drawing, string title);
    void EditPartInDrawing(UnitFormatter units, PartGeometry geometry, string name, int quantity, Func<IReadOnlyList<StandardPartResult>, string?> save);
    (AppSettings Settings, NestingSettings ProjectNesting)? EditSettings(AppSettings settings, NestingSettings projectNesting);
    /// <summary>
    /// projectThicknessMm defaults to 0 when a caller leaves it out, and importRemnants is an
    /// asynchronous callback returning stock items.
    /// </summary>
    WarehouseDialogResult ShowWarehouse(SheetWarehouse warehouse, UnitFormatter units, IReadOnlySet<Guid> stockIdsInProject,
        Func<Task<IReadOnlyList<SheetStock>>> importRemnants, bool allowTake, double projectThicknessMm = 0);
    void ShowText(string title, string text);
    LxdsDialogChoice AskExportOptions(bool cypCut, int manualBridgeParts, bool settingsOnly);
    (GCodePost Post, bool Saved)? EditGCodePost(GCodePost post, GCodeExportOptions options, IReadOnlyList<GCodePost> customPosts);
    void OpenFolder(string path);
    void ShowLicense();
    void Restart(string? reopenPath);
    bool InstallUpdate(string installerPath, string arguments);
}

/// <summary>
/// Values are pinned explicitly, so reordering members leaves each stored or compared integer
/// unchanged.
/// </summary>
public enum LxdsDialogChoice
{
    Export = 0,
    Cancel = 1,
    EditBridges = 2,
}

/// <summary>
/// Values are pinned explicitly, as in LxdsDialogChoice.
/// </summary>
public enum SaveChoice
{
    Save = 0,
    Discard = 1,
    Cancel = 2,
}
