/*
 * Offers and installs application updates, and manages the sheet-metal warehouse and the parts
 * that nesting did not place. An update offer is confirmed by the user, then downloaded with
 * progress shown in the status text, checked against its SHA-256 and size, and handed to the
 * installer. The warehouse is loaded lazily into `_warehouse`. If loading fails,
 * `_warehouseBroken` is set, and from then on `SaveWarehouse` refuses to write and
 * `RefreshWarehouseOffer` offers nothing. Offers, takes, deductions and remnant storage all read
 * the `Warehouse` property and write through `SaveWarehouse`, which replaces the cached instance
 * only after a successful write. The unplaced-parts list is cached per `ProjectState` instance.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Net.Http;
using System.Windows.Input;
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Editor;
using PelmeTix.Infrastructure;
using PelmeTix.Licensing;
using PelmeTix.Persistence;

namespace PelmeTix.App;

/// <summary>
/// ViewModel hlavního okna. Veškerá logika je volatelná bez GUI.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Nabídne aktualizaci: potvrzení → stažení s ukazatelem → ověření SHA-256 → spuštění
    /// instalátoru s /CLOSEAPPLICATIONS /RELAUNCH=1. Automaticky se nabídka zopakuje
    /// jen pro novou verzi (neobtěžuje uživatele, který ji odmítl).</summary>
    private async Task OfferUpdateAsync(UpdateOffer offer, bool manual, string title)
    {
        // The status text used whenever no dialog is shown: for a repeated automatic offer and
        // when the user declines.
        string ready = L.T("Je dostupná nová verze {0} – Nápověda → Zkontrolovat aktualizace.", offer.Version);
        // A manual check always asks. An automatic check asks only when the version differs from
        // the last one offered, so a declined version is not offered again automatically.
        if (!manual && _offeredVersion == offer.Version)
        {
            StatusText = ready;
            return;
        }
        // The version is recorded before the question, so declining it also counts as having been
        // offered.
        _offeredVersion = offer.Version;
        string question = L.T("Je dostupná nová verze {0} (máte {1}).{2}\n\nStáhnout a nainstalovat teď? Program se zavře (nabídne uložení projektu) a po instalaci se znovu spustí.",
            offer.Version, AppInfo.Version, ChangelogText(offer));
        if (!Ui.Confirm(title, question))
        {
            StatusText = ready;
            return;
        }
        await InstallUpdateAsync(offer, title);
    }

    /// <summary>
    /// Keeps at most the first eight non-blank changelog lines, each prefixed with a bullet, after
    /// a blank line. For ["a", "", "b"] it returns "\n\n• a\n• b". With no lines it returns "", so
    /// the question has no empty gap.
    /// </summary>
    private static string ChangelogText(UpdateOffer offer)
    {
        List<string> lines = offer.Changelog.Where(l => !string.IsNullOrWhiteSpace(l)).Take(8).ToList();
        return lines.Count == 0 ? "" : "\n\n" + string.Join("\n", lines.Select(l => "• " + l));
    }

    private async Task InstallUpdateAsync(UpdateOffer offer, string title)
    {
        // A single client is created on first use and reused by later installs.
        _updateHttp ??= CreateUpdateHttpClient();
        string folder = Path.Combine(Path.GetTempPath(), "ALVOVIK-update");
        // Starting at -1 lets the first reported percentage through. Reports that truncate to the
        // same whole percent are skipped, so 0.123 and 0.128 both give 12 and only the first
        // changes the status.
        int lastPercent = -1;
        var progress = new Progress<double>(p =>
        {
            int percent = (int)(p * 100);
            if (percent == lastPercent) return;
            lastPercent = percent;
            StatusText = L.T("Stahuji aktualizaci {0} … {1} %", offer.Version, percent);
        });
        StatusText = L.T("Stahuji aktualizaci {0} … {1} %", offer.Version, 0);
        // The only time limit on the download, because the update client has an infinite timeout.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(20));
        var download = await new UpdateDownloader(_updateHttp)
            .DownloadAsync(offer, folder, progress, timeout.Token);
        string? error = download.ErrorCode;
        // The hash and size are checked only when the downloader reports success with a file path.
        // A failed check turns an otherwise successful download into the "hash_mismatch" error.
        bool mismatch = download.Success && download.FilePath is not null;
        if (mismatch)
            mismatch = !await UpdateDownloader.VerifyFileAsync(download.FilePath!, offer.Sha256, offer.Size);
        if (mismatch)
            error = "hash_mismatch";
        // Covers a download error, a hash mismatch, or a missing file path. In each case the user
        // sees the error code and the method returns without starting the installer.
        if (error is not null || download.FilePath is null)
        {
            _log.Warning("Aktualizace: stažení selhalo (" + error + ").");
            StatusText = "";
            Ui.ShowError(title, L.T("Aktualizace nebyla stažena ({0}). Zkuste to znovu, nebo novou verzi stáhněte na alvovik.example.", error!));
            return;
        }
        _log.Info("Aktualizace: spouštím instalátor verze " + offer.Version + ".");
        // The switches ask the installer to run silently, close the running application and
        // relaunch it. When `Ui.InstallUpdate` returns false, the status falls back to the "new
        // version available" text.
        if (!Ui.InstallUpdate(download.FilePath, "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RELAUNCH=1"))
            StatusText = L.T("Je dostupná nová verze {0} – Nápověda → Zkontrolovat aktualizace.", offer.Version);
    }

    // Vlastní HttpClient pro stažení aktualizace: bez generického timeoutu (součást operace
    // hlídá vestavěný limit 20 min), ale s identifikací programu.
    private static HttpClient CreateUpdateHttpClient()
    {
        // The timeout is disabled because `InstallUpdateAsync` bounds the whole download with its
        // own 20-minute cancellation token.
        var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ALVOVIK/" + AppInfo.Version);
        return client;
    }

    // ---- Sklad plechů ----

    // Sklad se načítá líně až při prvním použití. Poškozený soubor skladu se nahradí
    // prázdným skladem, který se do opravy souboru neukládá.
    private SheetWarehouse Warehouse
    {
        get
        {
            // After the first access the cached instance is returned, including the empty
            // substitute after a failed load.
            if (_warehouse is not null) return _warehouse;
            try
            {
                // Only `ProjectFormatException` is handled. Any other exception propagates and
                // leaves `_warehouse` null, so the next access tries to load again.
                _warehouse = WarehouseSerializer.Load(_paths.WarehouseFile);
            }
            catch (ProjectFormatException ex)
            {
                // Poškozený soubor se tiše nepřepíše prázdným skladem – sklad se do opravy nepoužívá.
                _warehouseBroken = true;
                _log.Error("Sklad plechů nelze načíst.", ex);
                Ui.ShowError(L.T("Sklad plechů"), ex.Message + "\n\n"
                    + L.T("Sklad se do opravy souboru neukládá (soubor: {0}).", _paths.WarehouseFile));
                // The substitute lives only in memory, and `_warehouseBroken` keeps it from being
                // written over the damaged file.
                _warehouse = SheetWarehouse.Empty;
            }
            return _warehouse;
        }
    }

    /// <summary>Zapíše sklad; při poškození souboru zápis odmítne a oznámí.</summary>
    private bool SaveWarehouse(SheetWarehouse warehouse)
    {
        // Checked before any write, so every save path stays blocked while the file is damaged.
        if (_warehouseBroken)
        {
            Ui.ShowError(L.T("Sklad plechů"), L.T("Soubor skladu je poškozený – změny se neuložily, aby se nepřepsal. Soubor: {0}", _paths.WarehouseFile));
            return false;
        }
        try
        {
            WarehouseSerializer.Save(warehouse, _paths.WarehouseFile);
            // The cache is replaced only after the file was written, so a failed save leaves the
            // previous in-memory warehouse in place.
            _warehouse = warehouse;
            return true;
        }
        catch (ProjectFormatException ex)
        {
            _log.Error("Sklad plechů nelze uložit.", ex);
            Ui.ShowError(L.T("Sklad plechů"), ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The dialog is allowed to take stock into the project only when the project is editable;
    /// otherwise it opens for browsing and editing the warehouse alone.
    /// </summary>
    public ICommand OpenWarehouseCommand => _openWarehouse ??= new RelayCommand(() => OpenWarehouse(IsEditable), () => !IsBusy);

    /// <summary>
    /// Deducting needs a layout with at least one sheet, because usage is computed from the layout.
    /// </summary>
    public ICommand DeductWarehouseCommand => _deductWarehouse ??= new RelayCommand(DeductWarehouse, () => !IsBusy && State.Layout.Sheets.Count > 0);

    /// <summary>Uloží neumístěné díly do nového projektu.</summary>
    public ICommand SaveUnplacedProjectCommand => _saveUnplaced ??= new RelayCommand(
        () => Fire(SaveUnplacedProjectAsync),
        () => !IsBusy && Unplaced.Count > 0);

    /// <summary>Exportuje neumístěné díly do DXF.</summary>
    public ICommand ExportUnplacedCommand => _exportUnplaced ??= new RelayCommand(
        ExportUnplaced,
        () => !IsBusy && Unplaced.Count > 0);

    /// <summary>Nastavení ukládání zbytku plechu po nestingu: 0 = do plechů projektu, 1 = do skladu,
    /// 2 = do DXF.</summary>
    public int RemnantTargetIndex
    {
        get => (int)_settings.RemnantTarget;
        set
        {
            // Out-of-range values are clamped to the Project–DxfFolder range, e.g. 7 becomes DxfFolder.
            RemnantTarget target = (RemnantTarget)Math.Clamp(value, (int)RemnantTarget.Project, (int)RemnantTarget.DxfFolder);
            // An unchanged value neither updates the settings nor raises a change notification.
            if (target == _settings.RemnantTarget) return;
            UpdateSettings(s => s with { RemnantTarget = target }, redraw: false);
            OnPropertyChanged();
        }
    }

    // ---- Neumístěné díly ----

    public IReadOnlyList<UnplacedPart> Unplaced
    {
        get
        {
            ProjectState state = State;
            // Přepočet jen když se stav projektu změnil (vlastnost se čte při každém hlášení průběhu).
            if (_unplacedCache is { } cache && ReferenceEquals(cache.State, state)) return cache.Parts;
            // Before any layout exists, no part is counted as unplaced.
            IReadOnlyList<UnplacedPart> parts = state.Layout.Sheets.Count == 0 ? [] : UnplacedParts.Compute(state);
            _unplacedCache = (state, parts);
            return parts;
        }
    }

    public string UnplacedText
    {
        get
        {
            IReadOnlyList<UnplacedPart> parts = Unplaced;
            if (parts.Count == 0) return "";
            // Lists the first six parts with their missing piece counts. With 8 parts, the text
            // names six and adds "and 2 more". The total in the message sums the missing pieces,
            // not the parts.
            string text = string.Join(", ", parts.Take(6).Select(p => p.Part.Name + " " + L.T("{0} ks", p.Missing)));
            if (parts.Count > 6) text += L.T(" a dalších {0} dílů", parts.Count - 6);
            return L.T("Neumístěno {0} ks z {1} dílů: {2}", parts.Sum(p => p.Missing), parts.Count, text);
        }
    }

    /// <summary>Nabízí sklad plechy o tloušťce projektu?</summary>
    public bool HasWarehouseOffer
    {
        get => _hasWarehouseOffer;
        private set => Set(ref _hasWarehouseOffer, value);
    }

    /// <summary>Text připomínky plechů ve skladu.</summary>
    public string WarehouseOfferText
    {
        get => _warehouseOfferText;
        private set => Set(ref _warehouseOfferText, value);
    }

    public IReadOnlyList<WarehouseItem> WarehouseOffer
    {
        get
        {
            double thickness = ProjectThicknessMm;
            // With no positive project thickness there is nothing to match, so the offer is empty.
            if (thickness <= 0) return [];
            var inProject = State.SheetStocks.Select(s => s.Id).ToHashSet();
            // Keeps items with stock on hand that are not yet in the project (by stock Id) and
            // whose thickness is within 0.01 mm. For a 2 mm project, 2.005 mm matches and 2.02 mm
            // does not. Remnants come first (descending on the boolean puts true first), then
            // smaller areas first.
            return Warehouse.Items
                .Where(i => i.Quantity > 0 && !inProject.Contains(i.Stock.Id)
                    && Math.Abs(i.Stock.ThicknessMm - thickness) <= 0.01)
                .OrderByDescending(i => i.Stock.IsRemnant)
                .ThenBy(i => i.Stock.WidthMm * i.Stock.HeightMm)
                .ToList();
        }
    }

    /// <summary>Aktualizuje připomínku plechů ve skladu.</summary>
    private void RefreshWarehouseOffer()
    {
        if (_warehouseBroken)
        {
            // Nelze převzít ze skladu, který se nepovedlo načíst – ani nabízet.
            HasWarehouseOffer = false;
            return;
        }
        IReadOnlyList<WarehouseItem> offer = WarehouseOffer;
        HasWarehouseOffer = offer.Count > 0;
        if (offer.Count == 0) { WarehouseOfferText = ""; return; }
        // Counts pieces (quantities), not warehouse items, split into full plates and remnants.
        int plates = offer.Where(i => !i.Stock.IsRemnant).Sum(i => i.Quantity);
        int remnants = offer.Where(i => i.Stock.IsRemnant).Sum(i => i.Quantity);
        var lines = new List<string>();
        if (plates > 0) lines.Add(L.T("plechů: {0}", plates));
        if (remnants > 0) lines.Add(L.T("zbytků: {0}", remnants));
        WarehouseOfferText = L.T("Ve skladu ({0}): {1}.", _units.Format(ProjectThicknessMm), string.Join(", ", lines));
    }

    public ICommand UseWarehouseOfferCommand => _useWarehouseOffer ??= new RelayCommand(
        () => { TakeWarehouseOffer(); },
        () => IsEditable && HasWarehouseOffer);

    /// <summary>Převezme nabízené plechy ze skladu do projektu. Vrací true, pokud se něco převzalo.</summary>
    private bool TakeWarehouseOffer()
    {
        IReadOnlyList<WarehouseItem> offer = WarehouseOffer;
        // Returns false without changes when there is nothing to take or the project is read-only.
        if (offer.Count == 0 || !IsEditable) return false;
        Session.Execute(L.T("Plechy ze skladu ({0})", offer.Count), s => WarehouseOperations.TakeIntoProject(s, offer));
        StatusText = L.T("Do projektu převzato ze skladu: {0} položek. Po nestingu odepište spotřebu v kroku 4.", offer.Count);
        // The taken stocks are now in the project, so the refresh drops them from the offer.
        RefreshWarehouseOffer();
        return true;
    }

    /// <summary>Před nestingem nabídne plechy ze skladu (Ano = převezme, Ne = pro tuto tloušťku
    /// se už neptá).</summary>
    private void OfferWarehouseBeforeNesting()
    {
        IReadOnlyList<WarehouseItem> offer = WarehouseOffer;
        double thickness = ProjectThicknessMm;
        // A decline is remembered for the exact thickness only, so the question returns once the
        // project thickness differs.
        if (offer.Count == 0 || _warehouseOfferDeclinedFor.Equals(thickness)) return;
        // Must run before the dialog, because it fills `WarehouseOfferText`, which is the question
        // shown.
        RefreshWarehouseOffer();
        if (Ui.Confirm(L.T("Plechy ve skladu"), WarehouseOfferText))
            TakeWarehouseOffer();
        else
            _warehouseOfferDeclinedFor = thickness;
    }

    /// <summary>allowTake = dialog smí převzít plechy ze skladu do projektu.</summary>
    private void OpenWarehouse(bool allowTake)
    {
        var inProject = State.SheetStocks.Select(s => s.Id).ToHashSet();
        WarehouseDialogResult? result = Ui.ShowWarehouse(Warehouse, _units, inProject, ImportRemnantStocksAsync, allowTake, ProjectThicknessMm);
        if (result is null) return;
        // Writes only when the dialog returned a different warehouse whose item sequence also
        // differs, so closing the dialog without changes does not rewrite the file.
        if (!ReferenceEquals(result.Warehouse, Warehouse) && !result.Warehouse.Items.SequenceEqual(Warehouse.Items))
            SaveWarehouse(result.Warehouse);
        RefreshWarehouseOffer();
        // Taking is checked again against `IsEditable` after the warehouse itself has already been
        // saved.
        if (result.Take.Count == 0 || !IsEditable) return;
        Session.Execute(L.T("Plechy ze skladu ({0})", result.Take.Count), s => WarehouseOperations.TakeIntoProject(s, result.Take));
        StatusText = L.T("Do projektu převzato ze skladu: {0} položek. Po nestingu odepište spotřebu v kroku 4.", result.Take.Count);
    }

    /// <summary>
    /// Called back by the warehouse dialog to turn DXF outlines into remnant stocks. An empty
    /// selection returns an empty list without importing.
    /// </summary>
    private async Task<IReadOnlyList<SheetStock>> ImportRemnantStocksAsync()
    {
        IReadOnlyList<string> paths = Ui.OpenFiles(L.T("Zbytek plechu do skladu (obrys v DXF)"), DrawingFiles.OpenFilter, multiselect: true);
        if (paths.Count == 0) return [];
        try
        {
            IReadOnlyList<DxfImportResult> results = await _importService.ImportAsync(paths, _settings.ToImportOptions());
            // The defaults come from the first full plate in the project, falling back to any
            // stock, or null when the project has no stocks.
            SheetStock? defaults = State.SheetStocks.FirstOrDefault(s => !s.IsRemnant) ?? State.SheetStocks.FirstOrDefault();
            var stocks = new List<SheetStock>();
            var issues = new List<string>();
            foreach (DxfImportResult result in results)
            {
                (SheetStock? stock, string? issue) = RemnantImport.FromImport(result, defaults);
                if (stock is not null) stocks.Add(stock);
                if (issue is not null) issues.Add(issue);
            }
            if (issues.Count > 0) Ui.ShowInfo(L.T("Import zbytku plechu"), string.Join("\n", issues));
            return stocks;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            _log.Error("Import zbytku do skladu selhal.", ex);
            Ui.ShowError(L.T("Import zbytku plechu"), ex.Message);
            return [];
        }
    }

    /// <summary>Uloží zbytky plechu po nestingu podle nastaveného cíle: do plechů projektu,
    /// do skladu, nebo do DXF.</summary>
    private void StoreRemnants(IReadOnlyList<SheetStock> created, IReadOnlyList<int> sheetIndices)
    {
        // `created` and `sheetIndices` are read in parallel by position: `sheetIndices[i]` is the
        // sheet that produced `created[i]`.
        switch (_settings.RemnantTarget)
        {
            case RemnantTarget.Warehouse:
                var note = L.T("Projekt {0}, {1:d}", State.Name, DateTime.Now);
                // The status message is shown only when the warehouse was actually written.
                if (!SaveWarehouse(WarehouseOperations.AddRemnants(Warehouse, created, note))) break;
                StatusText = created.Count == 1
                    ? L.T("Zbytek {0} × {1} {2} uložen do skladu plechů.", _units.FormatValue(created[0].WidthMm), _units.FormatValue(created[0].HeightMm), _units.Symbol)
                    : L.T("Do skladu plechů uloženo {0} zbytků.", created.Count);
                break;
            case RemnantTarget.DxfFolder:
                if (!EnsureExportAllowed()) break;
                string? folder = Ui.OpenFolders(L.T("Složka pro DXF zbytků plechu"), false).FirstOrDefault();
                if (folder is null) break;
                var files = new List<string>();
                try
                {
                    for (int i = 0; i < created.Count; i++)
                    {
                        SheetStock remnant = created[i];
                        // A remnant without an outline is exported as a plain rectangle of its
                        // dimensions.
                        PartGeometry geometry = remnant.Outline ?? PartGeometry.Rectangle(remnant.WidthMm, remnant.HeightMm);
                        // Invariant formatting keeps file names independent of the locale. Sheet
                        // index 2 with a 1200.4 × 450 mm, 1.5 mm remnant gives
                        // "…_zbytek_plech3_1200x450_1.5mm".
                        string name = FormattableString.Invariant(
                            $"{State.Name}_zbytek_plech{sheetIndices[i] + 1}_{remnant.WidthMm:0}x{remnant.HeightMm:0}_{remnant.ThicknessMm:0.##}mm");
                        string file = Path.Combine(folder, SafeFileName(name) + ".dxf");
                        DxfExporter.ExportPart(geometry, file, _settings.ToExportOptions());
                        files.Add(file);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Ui.ShowError(L.T("Zbytek plechu"), ex.Message);
                    break;
                }
                StatusText = L.T("Uloženo {0} DXF zbytků plechu do {1}", files.Count, folder);
                break;
            // Covers the Project target and any other value. All remnants are added within one
            // `Session.Execute` call.
            default:
                Session.Execute(created.Count == 1 ? L.T("Zbytek plechu do plechů projektu") : L.T("{0} zbytků do plechů projektu", created.Count), s =>
                {
                    foreach (SheetStock stock in created) s = ProjectOperations.AddSheetStock(s, stock);
                    return s;
                });
                StatusText = created.Count == 1
                    ? L.T("Zbytek {0} × {1} {2} přidán do plechů projektu (krok 2).", _units.FormatValue(created[0].WidthMm), _units.FormatValue(created[0].HeightMm), _units.Symbol)
                    : L.T("Do plechů projektu přidáno {0} zbytků (krok 2).", created.Count);
                break;
        }
    }

    private void DeductWarehouse()
    {
        // When the layout uses no warehouse stock, the user is pointed to the warehouse button and
        // nothing is written.
        IReadOnlyList<WarehouseUsage> usage = WarehouseOperations.Usage(Warehouse, State);
        if (usage.Count == 0)
        {
            Ui.ShowInfo(L.T("Sklad plechů"), L.T("Rozmístění nepoužívá žádné plechy ze skladu. Plechy ze skladu přidáte v kroku 2 tlačítkem „Sklad plechů…“."));
            return;
        }
        // Each line shows the pieces used, the quantity on hand and the remaining quantity as
        // computed by `Usage`, for example 2 used out of 5 leaving 3.
        string list = string.Join("\n", usage.Select(u => L.T("• {0}: {1} ks (na skladě {2} → {3})", u.Item.Stock.Name, u.Used, u.Item.Quantity, u.Remaining)));
        // A repeat deduction is detected by the reference of the layout. A re-nested layout is a
        // new instance and asks the normal question.
        string question = ReferenceEquals(_deductedLayout, State.Layout)
            ? L.T("Spotřeba tohoto rozmístění už byla odepsána. Odepsat znovu?") + "\n\n" + list
            : L.T("Odepsat ze skladu spotřebované plechy?") + "\n\n" + list;
        if (!Ui.Confirm(L.T("Sklad plechů"), question)) return;
        if (!SaveWarehouse(WarehouseOperations.Deduct(Warehouse, usage))) return;
        // The layout is recorded only after the save succeeded, so a refused or failed save does
        // not trigger the repeat warning later.
        _deductedLayout = State.Layout;
        StatusText = L.T("Ze skladu odepsáno {0} plechů.", usage.Sum(u => u.Used));
    }

    private async Task SaveUnplacedProjectAsync()
    {
        IReadOnlyList<UnplacedPart> unplaced = Unplaced;
        // Returns without a dialog when nothing is unplaced.
        if (unplaced.Count == 0) return;
        string name = L.T("{0} – neumístěné díly", State.Name);
        string? path = Ui.SaveFile(L.T("Uložit neumístěné díly jako nový projekt"), ProjectFilter, SafeFileName(name) + ProjectSerializer.Extension);
        if (path is null) return;
        try
        {
            // The new project is built from the current state. Only `ProjectFormatException` is
            // handled here; any other exception propagates.
            await _fileService.SaveAsync(UnplacedParts.ToProject(State, name), path);
            StatusText = L.T("Neumístěné díly ({0} ks) uloženy jako projekt: {1}", unplaced.Sum(u => u.Missing), path);
        }
        catch (ProjectFormatException ex) { Ui.ShowError(L.T("Neumístěné díly"), ex.Message); }
    }
}
