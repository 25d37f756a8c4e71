/*
 * Produces the shop-floor outputs for a nested layout and exposes the settings those outputs
 * depend on. The HTML job report and the quote follow the same sequence: an export permission
 * check, a snapshot of the session, the HTML built on a background task, the file written, then
 * opened in the default handler. Most settings properties read from `_settings` and write through
 * `UpdateSettings`, passing `redraw: true` when the change should also repaint. They then raise
 * their own change notification. Stock and remnant edits go to the session as labelled
 * `Session.Execute` operations, and DXF export is driven by the per-tab `IsSelectedForExport`
 * flags.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using PelmeTix.Editor;
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Geometry;
using PelmeTix.Infrastructure;
using PelmeTix.Licensing;
using PelmeTix.Persistence;

namespace PelmeTix.App;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The early return skips both the settings update and the notification when nothing changed.
    /// This flag passes `redraw: true`, while export-only flags such as `ExportRemnantLine` leave
    /// it out.
    /// </summary>
    public bool ShowRemnantLine
    {
        get => _settings.ShowRemnantLine;
        set
        {
            if (value == _settings.ShowRemnantLine) return;
            UpdateSettings(s => s with { ShowRemnantLine = value }, redraw: true);
            OnPropertyChanged(nameof(ShowRemnantLine));
        }
    }

    /// <summary>Zprávu pro dílnu (plánky a pokyny k jednotlivým plechům) uloží jako HTML.</summary>
    public ICommand JobReportCommand => _jobReport ??= new RelayCommand(
        () => CreateJobReportAsync(),
        () => !IsBusy && State.Layout.Sheets.Count > 0);

    /// <summary>
    /// The command's CanExecute requires `!IsBusy` and at least one sheet, so a second report
    /// cannot start while one is being built.
    /// </summary>
    private async Task CreateJobReportAsync()
    {
        if (!EnsureExportAllowed()) return;
        string? path = Ui.SaveFile(L.T("Protokol pro dílnu (otevře se v prohlížeči – tisk / PDF)"), L.T("Webová stránka (*.html)|*.html"), SuggestedFileName() + L.T("_protokol.html"));
        // A null path ends the method before anything changes, so `IsBusy` and `StatusText` stay
        // as they were.
        if (path is null) return;

        // The state is captured once, so the options and the background builder both work from the
        // same project state, even if `Session.Current` moves on while the report is rendering.
        ProjectState snapshot = Session.Current;
        JobReportOptions options = _settings.ToReportOptions(snapshot.Nesting.Gravity) with
        {
            LogoPng = LogoBytes(),
            ProductName = "ALVOVIK " + AppInfo.Version
        };

        // Busy is raised only after the path is known, which also disables the report and quote
        // commands through their CanExecute.
        IsBusy = true;
        StatusText = L.T("Vytvářím protokol…");
        try
        {
            // Sestavení je rychlé (objekty už známe), stojí hlavně vykreslení plánků → na pozadí.
            string html = await Task.Run(() => JobReport.BuildHtml(snapshot, options));
            // `UTF8Encoding(false)` writes no byte order mark. The CSV report below writes one.
            await File.WriteAllTextAsync(path, html, new System.Text.UTF8Encoding(false));
            StatusText = L.T("Protokol uložen: {0}", path);
            NoteExport(StatusText);
            // Opening the file is best effort: only `Win32Exception` is swallowed, because by then
            // the file is already written and the status already reports the path.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is Win32Exception) { /* výchozí prohlížeč nejde spustit – soubor je uložen */ }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are shown to the user here. Any other exception type is
            // not caught by this block.
            Ui.ShowError(L.T("Protokol"), ex.Message);
        }
        finally
        {
            // `InvalidateRequerySuggested` makes WPF re-evaluate CanExecute now that `IsBusy` is
            // false. Without it, buttons bound to these commands can stay disabled until the next
            // input event.
            IsBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Cenovou nabídku podle cen z Nastavení uloží jako HTML (otevře se v prohlížeči).</summary>
    public ICommand QuoteCommand => _quote ??= new RelayCommand(
        () => CreateQuoteAsync(),
        () => !IsBusy && State.Layout.Sheets.Count > 0);

    /// <summary>
    /// Follows the same write-and-open sequence as the job report, with two steps added first: a
    /// price check and an optional customer name.
    /// </summary>
    private async Task CreateQuoteAsync()
    {
        if (!EnsureExportAllowed()) return;

        ProjectState snapshot = Session.Current;
        JobReportOptions options = _settings.ToReportOptions(snapshot.Nesting.Gravity) with
        {
            LogoPng = LogoBytes(),
            ProductName = "ALVOVIK " + AppInfo.Version
        };
        // At least one price must be set, either material per kg or burning per hour. If neither
        // is set, an info message is shown and the method returns before any prompt.
        if (!JobReport.HasMaterialPrice(snapshot, options) && !JobReport.HasBurnPrice(snapshot, options))
        {
            Ui.ShowInfo(L.T("Cenová nabídka"),
                L.T("Pro nabídku zadejte v Nastavení → Výroba cenu materiálu za 1 kg nebo cenu za 1 h pálení."));
            return;
        }

        string? customer = Ui.AskText(L.T("Cenová nabídka"), L.T("Zákazník (nepovinné – zobrazí se v záhlaví nabídky):"), _lastQuoteCustomer);
        // A null answer cancels the whole quote. An empty answer is valid and means no customer.
        if (customer is null) return;
        // The entered text, including an empty one, is remembered and offered as the default on
        // the next quote.
        _lastQuoteCustomer = customer;
        // An empty string becomes a null `Customer`, so "" results in no customer, while any
        // non-empty text is passed through unchanged.
        options = options with { Customer = customer.Length > 0 ? customer : null };

        string? path = Ui.SaveFile(L.T("Cenová nabídka (otevře se v prohlížeči – tisk / PDF)"), L.T("Webová stránka (*.html)|*.html"),
            SuggestedFileName() + L.T("_nabidka.html"));
        if (path is null) return;

        IsBusy = true;
        StatusText = L.T("Vytvářím nabídku…");
        try
        {
            // The quote is built from the same snapshot that passed the price check, so the check
            // and the output agree.
            string html = await Task.Run(() => JobReport.BuildQuoteHtml(snapshot, options));
            await File.WriteAllTextAsync(path, html, new System.Text.UTF8Encoding(false));
            StatusText = L.T("Nabídka uložena: {0}", path);
            NoteExport(StatusText);
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is Win32Exception) { /* soubor je uložen */ }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Ui.ShowError(L.T("Cenová nabídka"), ex.Message);
        }
        finally
        {
            IsBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Logo produktu z Assets – do protokolu a nabídky.</summary>
    private static byte[]? LogoBytes()
    {
        // Reads the embedded image resource into a byte array. A missing resource or any of the
        // listed exceptions yields null, and the reports are then built without a logo.
        try
        {
            var info = Application.GetResourceStream(new Uri("pack://application:,,,/ALVOVIK;component/Assets/logo-wordmark.png", UriKind.Absolute));
            if (info is null) return null;
            using var ms = new MemoryStream();
            // The resource stream is copied whole into memory because the report options take a
            // byte array.
            info.Stream.CopyTo(ms);
            return ms.ToArray();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UriFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// This is an export-only flag, so no redraw is requested.
    /// </summary>
    public bool ExportMarking
    {
        get => _settings.ExportMarking;
        set
        {
            if (value == _settings.ExportMarking) return;
            UpdateSettings(s => s with { ExportMarking = value });
            OnPropertyChanged(nameof(ExportMarking));
        }
    }

    public bool EngraveLabels
    {
        get => _settings.EngraveLabels;
        set
        {
            if (value == _settings.EngraveLabels) return;
            UpdateSettings(s => s with { EngraveLabels = value }, redraw: true);
            OnPropertyChanged(nameof(EngraveLabels));
        }
    }

    /// <summary>
    /// The getter casts the stored enum directly. The setter clamps to 0..2 before casting, so an
    /// index of 5 is stored as content 2.
    /// </summary>
    public int EngraveLabelContentIndex
    {
        get => (int)_settings.EngraveLabelContent;
        set
        {
            var content = (EngraveLabelContent)Math.Clamp(value, 0, 2);
            if (content == _settings.EngraveLabelContent) return;
            UpdateSettings(s => s with { EngraveLabelContent = content }, redraw: true);
            OnPropertyChanged(nameof(EngraveLabelContentIndex));
        }
    }

    public string EngraveLabelHeightText
    {
        get => _units.FormatValue(_settings.EngraveLabelHeightMm);
        set
        {
            // Unparsable text or a height outside 0.5–200 mm is rejected. The notification is
            // still raised so the bound text box reverts to the stored, formatted value; for
            // example, "0.2" snaps back.
            if (!_units.TryParseToMm(value, out double mm) || mm is < 0.5 or > 200)
            {
                OnPropertyChanged(nameof(EngraveLabelHeightText));
                return;
            }
            // The 1e-9 tolerance avoids rewriting settings when the parsed value equals the stored
            // one. The notification after it still reformats the text the user typed.
            if (Math.Abs(mm - _settings.EngraveLabelHeightMm) > 1e-9)
                UpdateSettings(s => s with { EngraveLabelHeightMm = mm }, redraw: true);
            OnPropertyChanged(nameof(EngraveLabelHeightText));
        }
    }

    public bool ExportRemnantLine
    {
        get => _settings.ExportRemnantLine;
        set
        {
            if (value == _settings.ExportRemnantLine) return;
            UpdateSettings(s => s with { ExportRemnantLine = value });
            OnPropertyChanged(nameof(ExportRemnantLine));
        }
    }

    public bool EngraveRemnant
    {
        get => _settings.EngraveRemnant;
        set
        {
            if (value == _settings.EngraveRemnant) return;
            UpdateSettings(s => s with { EngraveRemnant = value });
            OnPropertyChanged(nameof(EngraveRemnant));
        }
    }

    public bool ExportSkeletonCuts
    {
        get => _settings.ExportSkeletonCuts;
        set
        {
            if (value == _settings.ExportSkeletonCuts) return;
            UpdateSettings(s => s with { ExportSkeletonCuts = value }, redraw: true);
            OnPropertyChanged(nameof(ExportSkeletonCuts));
        }
    }

    /// <summary>Směr skeletonového vedení fixně na ose plechu (Vlevo/Vpravo/Vycentrovat).</summary>
    public int SkeletonCutDirectionIndex
    {
        // Clamping in the getter keeps the index valid for the selector even if the stored
        // direction is outside 0..2.
        get => Math.Clamp((int)_settings.SkeletonCutDirection, 0, 2);
        set
        {
            var direction = (SkeletonCutDirection)Math.Clamp(value, 0, 2);
            // Unlike the boolean setters, this one notifies even when nothing changed, so a
            // clamped input such as -1 (stored as 0) refreshes the control.
            if (direction != _settings.SkeletonCutDirection)
                UpdateSettings(s => s with { SkeletonCutDirection = direction }, redraw: true);
            OnPropertyChanged(nameof(SkeletonCutDirectionIndex));
        }
    }

    /// <summary>Počet skeletonových řezů jako index výběru (0 = jeden řez … 2 = tři řezy).</summary>
    public int SkeletonCutIndex
    {
        // The index is the count minus one: 1 cut gives index 0 and 3 cuts give index 2. The
        // setter reverses this, so index 2 stores 3 cuts and index 7 is clamped to 3.
        get => Math.Clamp(_settings.SkeletonCutCount - 1, 0, 2);
        set
        {
            int count = Math.Clamp(value + 1, 1, 3);
            if (count != _settings.SkeletonCutCount)
                UpdateSettings(s => s with { SkeletonCutCount = count }, redraw: true);
            OnPropertyChanged(nameof(SkeletonCutIndex));
        }
    }

    public bool RemnantAlongParts
    {
        get => _settings.RemnantAlongParts;
        set
        {
            if (value == _settings.RemnantAlongParts) return;
            UpdateSettings(s => s with { RemnantAlongParts = value }, redraw: true);
            OnPropertyChanged(nameof(RemnantAlongParts));
            // `RemnantStraight` is derived from this flag, so both properties are notified.
            OnPropertyChanged(nameof(RemnantStraight));
        }
    }

    public bool RemnantStraight
    {
        // This is the inverse option for a pair of choices. Setting true switches the shared flag
        // off, while setting false is ignored, because only `RemnantAlongParts = true` turns the
        // other way on.
        get => !RemnantAlongParts;
        set { if (value) RemnantAlongParts = false; }
    }

    public string RemnantGapText
    {
        get => _units.FormatValue(_settings.RemnantGapMm);
        set
        {
            // Zero and positive gaps are accepted. Negative or unparsable input leaves the setting
            // unchanged, and the notification either reverts or reformats the text.
            if (_units.TryParseToMm(value, out double mm) && mm >= 0 && Math.Abs(mm - _settings.RemnantGapMm) > 1e-9)
                UpdateSettings(s => s with { RemnantGapMm = mm }, redraw: true);
            OnPropertyChanged(nameof(RemnantGapText));
        }
    }

    public string MinRemnantText
    {
        get => _units.FormatValue(_settings.MinRemnantLengthMm);
        set
        {
            // Same rules as the gap: values of 0 or more are stored, anything else reverts the
            // text.
            if (_units.TryParseToMm(value, out double mm) && mm >= 0 && Math.Abs(mm - _settings.MinRemnantLengthMm) > 1e-9)
                UpdateSettings(s => s with { MinRemnantLengthMm = mm }, redraw: true);
            OnPropertyChanged(nameof(MinRemnantText));
        }
    }

    public string ExportSelectionText
    {
        get
        {
            // The text is refreshed through `OnExportSelectionChanged` when tab selections change.
            int selected = Sheets.Count(s => s.IsSelectedForExport);
            return Sheets.Count == 0 ? L.T("Žádné plechy") : L.T("Vybráno {0} z {1} plechů", selected, Sheets.Count);
        }
    }

    /// <summary>
    /// These commands stay null until `CreateSheetCommands` assigns them.
    /// </summary>
    public ICommand SaveAllRemnantsToStockCommand { get; private set; } = null!;
    public ICommand ExportSelectedSheetsCommand { get; private set; } = null!;
    public ICommand SelectAllSheetsForExportCommand { get; private set; } = null!;
    public ICommand SelectNoSheetsForExportCommand { get; private set; } = null!;
    public ICommand ExportReportCommand { get; private set; } = null!;

    private void CreateSheetCommands()
    {
        ImportRemnantCommand = new RelayCommand(() => Fire(() => ImportRemnantsAsync()), () => IsEditable);
        // Saving is allowed in a read-only project only when the remnant target is not the project
        // itself.
        SaveRemnantToStockCommand = new RelayCommand(
            () => SaveRemnants(new[] { _currentSheetIndex }),
            () => (IsEditable || _settings.RemnantTarget != RemnantTarget.Project) && CurrentSheet is not null);
        // Covers every sheet index from 0 to count − 1. Sheets that yield no remnant are filtered
        // out later in `SaveRemnants`.
        SaveAllRemnantsToStockCommand = new RelayCommand(
            () => SaveRemnants(Enumerable.Range(0, State.Layout.Sheets.Count).ToList()),
            () => (IsEditable || _settings.RemnantTarget != RemnantTarget.Project) && State.Layout.Sheets.Count > 0);
        // Needs at least one tab marked for export and no running job.
        ExportSelectedSheetsCommand = new RelayCommand(ExportSelectedSheets, () => !IsBusy && Sheets.Any(s => s.IsSelectedForExport));
        SelectAllSheetsForExportCommand = new RelayCommand(() => SetExportSelection(true), () => Sheets.Count > 0);
        SelectNoSheetsForExportCommand = new RelayCommand(() => SetExportSelection(false), () => Sheets.Count > 0);
        ExportReportCommand = new RelayCommand(ExportReport, () => State.Layout.Sheets.Count > 0);
    }
    /// <summary>
    /// A rejected change, either a non-editable project or a negative count, refreshes from the
    /// session so the bound value snaps back instead of keeping the typed number.
    /// </summary>
    public void SetStockCount(Guid stockId, int count)
    {
        if (!IsEditable || count < 0)
        {
            RefreshFromSession();
            return;
        }

        Session.Execute(L.T("Změnit počet plechů na skladě"), state => ProjectOperations.SetSheetStockCount(state, stockId, count));
    }

    public void SetStockPriority(Guid stockId, int priority)
    {
        if (!IsEditable)
        {
            RefreshFromSession();
            return;
        }

        // Only the stock with a matching id is replaced, by a copy with its priority clamped to
        // -1..1, so an input of 5 stores 1. All other stocks are kept in order.
        Session.Execute(L.T("Priorita plechu: {0}", PartOptions.PriorityLabel(priority).ToLowerInvariant()), state => state with
        {
            SheetStocks = state.SheetStocks
                .Select(st => st.Id == stockId ? st with { Priority = Math.Clamp(priority, -1, 1) } : st)
                .ToImmutableList()
        });
    }

    public async Task ImportRemnantsAsync(IReadOnlyList<string>? files = null)
    {
        // When no file list is passed in, one is obtained here. An empty list returns before busy
        // is set.
        files ??= Ui.OpenFiles(L.T("Importovat zbytek plechu (obrys v DXF)"), DrawingFiles.OpenFilter, multiselect: true);
        if (files.Count == 0)
            return;

        IsBusy = true;
        try
        {
            var results = await _importService.ImportAsync(files, _settings.ToImportOptions());
            // The default material is the first non-remnant stock, otherwise the first stock of
            // any kind, otherwise null.
            SheetStock? defaultMaterial = State.SheetStocks.FirstOrDefault(s => !s.IsRemnant) ?? State.SheetStocks.FirstOrDefault();

            var stocks = new List<SheetStock>();
            var warnings = new List<string>();
            // Each import result can contribute a stock, a warning, both, or neither.
            foreach (DxfImportResult result in results)
            {
                var (stock, warning) = RemnantImport.FromImport(result, defaultMaterial);
                if (stock is not null) stocks.Add(stock);
                if (warning is not null) warnings.Add(warning);
            }

            if (stocks.Count > 0)
            {
                // All stocks go in as one session operation. Inserting at positions 0..n−1 keeps
                // the import order at the front of the stock list.
                Session.Execute(
                    stocks.Count == 1 ? L.T("Import zbytku plechu") : L.T("Import {0} zbytků plechu", stocks.Count),
                    state =>
                    {
                        for (int i = 0; i < stocks.Count; i++)
                            state = ProjectOperations.InsertSheetStock(state, i, stocks[i]);
                        return state;
                    });
                StatusText = L.T("Importováno zbytků plechu: {0}. Zbytky jsou na začátku seznamu, nesting je použije přednostně.",
                    stocks.Count);
            }

            // Warnings are shown together after the import, even when no stock was created.
            if (warnings.Count > 0)
                Ui.ShowInfo(L.T("Import zbytku plechu"), string.Join("\n", warnings));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // The listed failures are logged and shown. Busy is cleared in `finally` either way.
            _log.Error("Import zbytku selhal.", ex);
            Ui.ShowError(L.T("Import zbytku plechu"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void SaveRemnants(IReadOnlyList<int> sheetIndices)
    {
        // Tlačítko se v tomto stavu nemá nabídnout (zbytek by stejně nebyl uložen) — dvojitá pojistka.
        if (!IsEditable && _settings.RemnantTarget == RemnantTarget.Project)
            return;

        // State is read once, so every remnant is computed against the same project state.
        ProjectState source = State;
        var stocks = new List<SheetStock>();
        var indices = new List<int>();

        foreach (int index in sheetIndices)
        {
            SheetStock? stock = ProjectOperations.CreateRemnantFromSheet(
                source,
                index,
                source.Nesting.Gravity,
                _settings.RemnantGapMm,
                _settings.MinRemnantLengthMm,
                _settings.RemnantAlongParts);
            // Null results are skipped. Stocks and indices are added together, so `stocks[i]`
            // always belongs to sheet `indices[i]`.
            if (stock is null) continue;
            stocks.Add(stock);
            indices.Add(index);
        }

        // When no sheet produced a remnant, the minimum length is reported in the user's units and
        // nothing is stored.
        if (stocks.Count == 0)
        {
            Ui.ShowInfo(L.T("Zbytek plechu"), L.T("Žádný použitelný zbytek (plech bez dílů nebo zbytek kratší než {0}).", _units.Format(_settings.MinRemnantLengthMm)));
            return;
        }

        // Both parallel lists are handed on together.
        StoreRemnants(stocks, indices);
    }

    private void SetExportSelection(bool selected)
    {
        // Each tab's flag change is expected to trigger `OnExportSelectionChanged`; this loop does
        // not refresh the text itself.
        foreach (SheetTabViewModel sheet in Sheets)
            sheet.IsSelectedForExport = selected;
    }

    internal void OnExportSelectionChanged()
    {
        OnPropertyChanged(nameof(ExportSelectionText));
        // Requerying lets `ExportSelectedSheetsCommand` enable or disable itself as soon as the
        // selection changes.
        CommandManager.InvalidateRequerySuggested();
    }

    private void ExportSelectedSheets()
    {
        // The tab's `Index` property is used, not its position in `Sheets`.
        var indices = Sheets.Where(s => s.IsSelectedForExport).Select(s => s.Index).ToList();
        if (indices.Count == 0)
            return;

        ExportSheets(indices, L.T("Exportovat {0} vybraných plechů do DXF", indices.Count));
    }

    private void ExportSheets(IReadOnlyList<int> indices, string title)
        => ExportLayoutAsync(indices, title);

    /// <summary>
    /// Unlike the HTML reports, this CSV report runs synchronously on the current state, without a
    /// snapshot and without setting busy.
    /// </summary>
    private void ExportReport()
    {
        if (!EnsureExportAllowed()) return;

        string? path = Ui.SaveFile(L.T("Uložit protokol nestingu"), CsvFilter, SuggestedFileName() + L.T("_protokol.csv"));
        if (path is null)
            return;

        try
        {
            // `UTF8Encoding(true)` writes a byte order mark, unlike the HTML files above.
            File.WriteAllText(path, BuildReport(State), new System.Text.UTF8Encoding(true));
            StatusText = L.T("Protokol uložen: {0}", path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Ui.ShowError(L.T("Protokol"), ex.Message);
        }
    }
}
