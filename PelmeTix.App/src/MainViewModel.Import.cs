/*
 * Imports drawings and CSV part lists into the project held by the editor session, adds standard,
 * drawn and CAD-edited parts, merges identical parts, and exports part lists and G-code. Each
 * change follows the same order: get input from a dialog or an argument, apply it through
 * Session.Execute on the current snapshot, call RefreshFromSession, then set StatusText. Import
 * issues are added to the Issues collection. For drawing imports they are also stored in
 * _partIssues, keyed by the ids of the new parts. The async imports and the G-code export set
 * IsBusy and clear it in finally; only the listed exception types are caught, logged and shown,
 * and any other exception propagates.
 */
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using PelmeTix.Dxf;
using PelmeTix.Domain;
using PelmeTix.Editor;
using PelmeTix.Persistence;
using PelmeTix.Geometry;
using PelmeTix.Nesting;
using PelmeTix.Infrastructure;

namespace PelmeTix.App;

/// <summary>
/// Hlavní ViewModel. Data čte z aktuálního snapshotu relace (<see cref="EditorSession.Current"/>) a mění je jen přes relaci;
/// po každé změně volá <see cref="RefreshFromSession"/>, aby seznamy odpovídaly projektu.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Nacte vybrane DXF a hned je rozpozna.
    /// </summary>
    public async Task ImportDxfAsync(IReadOnlyList<string>? files = null, IReadOnlyDictionary<string, string>? orders = null)
    {
        // When no files are passed, the user picks them. The chosen folder is saved to settings
        // only when it differs from the stored one.
        if (files is null)
        {
            var (picked, folder) = Ui.BrowseDxf(L.T("Importovat výkresy (DXF, SVG, LightBurn)"), _settings.LastImportFolder, _settings.ToImportOptions(), _units);
            if (folder != null && folder != _settings.LastImportFolder)
                UpdateSettings(s => s with { LastImportFolder = folder });
            files = picked;
        }
        // An empty list, including a cancelled pick, returns before IsBusy is set, so the busy
        // flag and the status are left unchanged.
        if (files.Count == 0) return;
        IsBusy = true;
        StatusText = L.T("Importuji {0} soubor(ů)…", files.Count);
        try
        {
            var results = await _importService.ImportAsync(files, _settings.ToImportOptions());

            // Totals count parts and error or warning issues across all results. They use
            // AllIssues, while the listing below adds file issues and per-part issues separately.
            int totalParts = results.Sum(r => r.Parts.Count);
            int errors = results.Sum(r => r.AllIssues.Count(i => i.Severity == ImportSeverity.Error));
            int warnings = results.Sum(r => r.AllIssues.Count(i => i.Severity == ImportSeverity.Warning));

            // Part ids are captured before the change, so the newly added parts can be found
            // afterwards by set difference, whatever ids AddImportedParts assigns.
            var before = Session.Current.Parts.Select(p => p.Id).ToHashSet();
            if (totalParts > 0)
            {
                // A default quantity of 0 or less becomes 1.
                int qty = Math.Max(1, _settings.DefaultQuantity);
                // The name comes only from files that produced at least one part; when it is null,
                // the project keeps its current name.
                string name = ProjectNameFromImport(results.Where(r => r.Parts.Count > 0).Select(r => r.FilePath));
                // All results are folded into one Session.Execute, so the whole import is a single
                // change. The order per file comes from the caller's map, looked up by exact path,
                // and falls back to OrderForFile.
                Session.Execute(totalParts == 1 ? L.T("Import výkresů") : L.T("Import výkresů ({0} dílů)", totalParts),
                                s => results.Aggregate(name is null ? s : s with { Name = name }, (cur, r) => ProjectOperations.AddImportedParts(cur, r.Parts, qty, r.FilePath,
                                    orders?.GetValueOrDefault(r.FilePath) ?? OrderForFile(r.FilePath),
                                    defaults: p => _settings.ApplyPartDefaults(p))));
            }

            // Hlášky importu se přiřadí k nově přidaným dílům v pořadí, v jakém byly importovány.
            var added = Session.Current.Parts.Where(p => !before.Contains(p.Id)).ToList();
            // next walks the added parts in step with results and their parts, assuming they were
            // appended in the same order. Example: file A with 2 parts and file B with 1 part map
            // to added[0] and added[1] for A and to added[2] for B.
            int next = 0;
            foreach (var r in results)
            {
                // File-level issues are listed once per file, under the part name the importer
                // reported.
                foreach (var i in r.Issues)
                    Issues.Add(new IssueRowViewModel(i.Severity, i.Message, i.PartName, Path.GetFileName(r.FilePath)));
                foreach (var p in r.Parts)
                {
                    // When fewer parts were added than were imported, the remaining imported parts
                    // get no issues and no checks.
                    if (next >= added.Count) continue;
                    // Per-part issues are stored under the new part's id and listed under the
                    // project part's name, which can differ from the drawing's name after defaults
                    // are applied.
                    _partIssues[added[next].Id] = p.Issues.ToList();
                    foreach (var i in p.Issues)
                        Issues.Add(new IssueRowViewModel(i.Severity, i.Message, added[next].Name, Path.GetFileName(r.FilePath)));

                    // Materiál uvedený ve výkresu se liší od materiálu dílu – díl si ponechá svůj a uživatel dostane varování.
                    var part = added[next];
                    // Material is compared trimmed and case-insensitively; a mismatch only warns
                    // and never changes the part. Thickness below uses a 0.01 mm tolerance, so 2.0
                    // against 2.005 gives no warning, but 2.0 against 2.02 does.
                    if (p.Info.Material is { } withMaterial && !string.Equals(part.Material.Trim(), withMaterial.Trim(), StringComparison.OrdinalIgnoreCase))
                        Issues.Add(new IssueRowViewModel(ImportSeverity.Warning,
                            L.T("Ve výkresu je materiál {0}, v zakázce takový plech není – díl zůstal na materiálu „{1}“. Přidejte plech {0}, nebo změňte materiál dílu.", withMaterial, part.Material),
                            part.Name, Path.GetFileName(r.FilePath)));
                    // Totéž pro tloušťku uvedenou ve výkresu.
                    if (p.Info.ThicknessMm is { } withThickness && Math.Abs(part.ThicknessMm - withThickness) > 0.01)
                        Issues.Add(new IssueRowViewModel(ImportSeverity.Warning,
                            L.T("Ve výkresu je tloušťka {0} mm, v zakázce takový plech není – díl zůstal na tloušťce {1} mm. Přidejte plech, nebo změňte tloušťku dílu.", withThickness.ToString("0.##", CultureInfo.CurrentCulture), part.ThicknessMm.ToString("0.##", CultureInfo.CurrentCulture)),
                            part.Name, Path.GetFileName(r.FilePath)));
                    // next advances only for parts that had a matching added part.
                    next++;
                }
            }
            // The refresh comes after all issues are added, so the lists are rebuilt once.
            RefreshFromSession();
            StatusText = L.T("Importováno {0} dílů ze {1} souborů. Chyb: {2}, varování: {3}.", totalParts, files.Count, errors, warnings);
            // A dialog opens only on errors or when no part was imported; warnings alone appear
            // only in the status text.
            if (errors > 0 || totalParts == 0)
                Ui.ShowInfo(L.T("Import výkresů"), L.T("Importováno dílů: {0}\nChyb: {1}\nVarování: {2}\n\nPodrobnosti najdete na kartě Problémy.", totalParts, errors, warnings));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // The error is logged and shown; IsBusy is still cleared by finally.
            _log.Error("Import selhal.", ex);
            Ui.ShowError(L.T("Import výkresů"), ex.Message);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Nacte seznam dilu v CSV/TXT.
    /// </summary>
    /// <remarks>
    /// Radek muze nest material, tloustku a prioritu. Kazdy soubor se importuje jen jednou a radky se k nemu dohledaji
    /// podle cesty. Chybne radky a chybejici soubory se hlasi na karte Problemy, import se tim neprerusi.
    /// </remarks>
    public async Task ImportPartListAsync(string? listFile = null)
    {
        // Uses the caller's path or else the first picked file; a cancelled dialog gives null and
        // returns.
        listFile ??= Ui.OpenFiles(L.T("Importovat seznam dílů (CSV)"), L.T("Seznam dílů (*.csv;*.txt)|*.csv;*.txt|Všechny soubory (*.*)|*.*"), false)
            .FirstOrDefault();
        if (listFile is null) return;

        PartListResult list;
        // Only IO and access errors stop the import here; faulty lines come back in list.Errors
        // with their line numbers.
        try { list = PartListCsv.Load(listFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Ui.ShowError(L.T("Import seznamu dílů"), ex.Message); return; }

        string listName = Path.GetFileName(listFile);
        // Each faulty line becomes an error row with its line number and the list's file name, and
        // no part name.
        foreach (var (line, message) in list.Errors)
            Issues.Add(new IssueRowViewModel(ImportSeverity.Error, L.T("Řádek {0}: {1}", line, message), null, listName));

        // Entries whose file does not exist are reported and dropped; the other entries still
        // import.
        var missing = list.Entries.Where(e => !File.Exists(e.FilePath)).ToList();
        foreach (var e in missing)
            Issues.Add(new IssueRowViewModel(ImportSeverity.Error, L.T("Řádek {0}: soubor nenalezen – {1}", e.Line, e.FilePath), null, listName));

        var entries = list.Entries.Except(missing).ToList();
        // Each drawing is imported once, even if it is listed on several lines. Paths that differ
        // only in case count as one file.
        var files = entries.Select(e => e.FilePath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With nothing importable, only an info dialog with the counts is shown; IsBusy is never
        // set.
        if (files.Count == 0)
        {
            Ui.ShowInfo(L.T("Import seznamu dílů"), L.T("Seznam neobsahuje žádný dostupný výkres.\n\nŘádků s chybou: {0}, nenalezených souborů: {1}.", list.Errors.Count, missing.Count));
            return;
        }

        IsBusy = true;
        StatusText = L.T("Importuji {0} soubor(ů)…", files.Count);
        try
        {
            var results = await _importService.ImportAsync(files, _settings.ToImportOptions());
            // Results are indexed by path, ignoring case; if a path appears more than once, the
            // first result wins.
            var byFile = results.GroupBy(r => r.FilePath, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // added is increased inside the change function and read after Execute.
            int added = 0;
            Session.Execute(L.T("Import seznamu dílů ({0} řádků)", entries.Count), s =>
            {
                foreach (var e in entries)
                {
                    // Entries whose file gave no result or no parts are skipped here; their issues
                    // are still listed below. A file listed twice, with quantities 3 and 5, is
                    // imported once but added twice, as two sets of parts with 3 and 5 pieces.
                    if (!byFile.TryGetValue(e.FilePath, out var r) || r.Parts.Count == 0) continue;
                    // Název ze seznamu se použije jen u výkresu s jediným dílem; u vícedílného výkresu by jinak
                    // všechny díly dostaly stejný název.
                    var parts = e.Name is { } n && r.Parts.Count == 1
                        ? [r.Parts[0] with { Name = n }]
                        : r.Parts.ToArray();
                    // The row's order wins over OrderForFile.
                    s = ProjectOperations.AddImportedParts(s, parts, e.Quantity,
                        r.FilePath, e.Order ?? OrderForFile(r.FilePath),
                        defaults: p =>
                        {
                            // Settings defaults are applied first and row values afterwards, so a
                            // row value always wins; a null field keeps the default.
                            p = _settings.ApplyPartDefaults(p);
                            // Materiál, tloušťka a priorita z řádku přepíší výchozí hodnoty dílu, každá zvlášť.
                            if (e.Material is { } m) p = p with { Material = m };
                            if (e.ThicknessMm is { } th) p = p with { ThicknessMm = th };
                            if (e.Priority is { } pr) p = p with { Priority = pr };
                            return p;
                        });
                    // This counts part kinds, not pieces: a two-part drawing with quantity 10 adds
                    // 2.
                    added += parts.Length;
                }
                return s;
            });

            // Unlike the drawing import, these issues are listed only per file and are not linked
            // to part ids in _partIssues.
            foreach (var r in results)
                foreach (var i in r.AllIssues)
                    Issues.Add(new IssueRowViewModel(i.Severity, i.Message, i.PartName, Path.GetFileName(r.FilePath)));
            RefreshFromSession();

            // Example: 1 faulty line, 2 missing files and 0 import errors give 3.
            int errors = list.Errors.Count + missing.Count +
                         results.Sum(r => r.AllIssues.Count(i => i.Severity == ImportSeverity.Error));
            StatusText = L.T("Ze seznamu {0} přidáno {1} dílů. Chyb: {2}.", listName, added, errors);
            if (errors > 0 || added == 0)
                Ui.ShowInfo(L.T("Import seznamu dílů"), L.T("Přidáno dílů: {0}\nChyb: {1}\n\nPodrobnosti najdete na kartě Problémy.", added, errors));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            _log.Error("Import seznamu dílů selhal.", ex);
            Ui.ShowError(L.T("Import seznamu dílů"), ex.Message);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Sloučí shodné díly do jednoho dílu se sečteným počtem kusů. Když není co sloučit, projekt se nemění.
    /// </summary>
    private void MergeIdenticalParts()
    {
        // This first call runs only to count the groups and its resulting project is discarded.
        // With zero groups, no session change is made.
        ProjectOperations.MergeIdenticalParts(Session.Current, out int groups);
        if (groups == 0) { StatusText = L.T("Žádné shodné díly ke sloučení."); return; }
        // The merge is run again, on the snapshot that Execute passes in.
        Session.Execute(L.T("Sloučit shodné díly ({0})", groups), s => ProjectOperations.MergeIdenticalParts(s, out _));
        RefreshFromSession();
        StatusText = L.T("Sloučeno shodných dílů: {0}. Počty kusů se sečetly.", groups);
    }

    /// <summary>
    /// Uloží seznam dílů aktuálního projektu do CSV.
    /// </summary>
    private void ExportPartList()
    {
        // A cancelled save dialog returns without writing.
        var path = Ui.SaveFile(L.T("Exportovat seznam dílů (CSV)"), L.T("Seznam dílů (*.csv)|*.csv"), SuggestedFileName() + L.T("_dily.csv"));
        if (path is null) return;
        try
        {
            var text = PartListCsv.Build(State, Path.GetDirectoryName(Path.GetFullPath(path)));
            // UTF8Encoding(true) writes a UTF-8 byte-order mark before the text.
            File.WriteAllText(path, text, new System.Text.UTF8Encoding(true));
            StatusText = L.T("Seznam dílů uložen: {0}", path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Ui.ShowError(L.T("Exportovat seznam dílů (CSV)"), ex.Message); }
    }

    /// <summary>
    /// Nabidne standardni plechovy dil, uzivatel zada rozmery a pocet a dil se prida do projektu.
    /// </summary>
    private void AddStandardPart()
    {
        // The dialog returns null when cancelled; the default quantity offered is at least 1.
        var result = Ui.CreateStandardPart(_units, Math.Max(1, _settings.DefaultQuantity));
        if (result is null) return;

        // The part is wrapped as one issue-free ImportedPart so it goes through the same
        // AddImportedParts path, with no source file.
        var imported = new ImportedPart[] { new(result.Name, result.Geometry, Array.Empty<ImportIssue>()) };
        Session.Execute(L.T("Přidat díl {0}", result.Name), s => ProjectOperations.AddImportedParts(s, imported,
                                                                                           result.Quantity, null, defaults: _settings.ApplyPartDefaults));
        RefreshFromSession();
        StatusText = L.T("Přidán díl {0} ({1} ks).", result.Name, result.Quantity);
    }

    public ICommand ShowPartIn3DCommand { get; private set; } = null!;

    private void ShowPartIn3D()
    {
        var p = PropertiesPart;
        if (p is null) return;
        // A thickness of 0 or less is passed on as 0.
        double thickness = p.ThicknessMm > 0d ? p.ThicknessMm : 0d;
        // Drawings made in the 3D view open in the drawing window; parts sent from there are added as
        // drawn parts.
        new BendSimulationDialog(p.Geometry, thickness, (drawing, title) =>
            Ui.OpenDrawing(_units, Math.Max(1, _settings.DefaultQuantity), AddDrawnParts, drawing, title)) { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog();
    }

    /// <summary>
    /// Otevre vybrany dil ve 2D CAD. Prvni vysledek se zapise do puvodniho dilu, dalsi vysledky se pridaji jako nove dily.
    /// </summary>
    private void EditPartInDrawing()
    {
        var part = PropertiesPart;
        if (part is null) return;
        // The id is captured because the callback can run later; the part is then looked up again
        // by id rather than through PropertiesPart.
        var id = part.Id;
        Ui.EditPartInDrawing(_units, part.Geometry, part.Name, Math.Max(1, part.Quantity),
            (results) =>
            {
                // The callback returns null on success or a message for the drawing window; an
                // empty result changes nothing.
                if (results.Count == 0) return null;
                if (!IsEditable) return L.T("Teď nelze měnit díly (běží výpočet) – zkuste to po jeho skončení.");
                // A part deleted in the meantime is reported back to the drawing window instead of
                // being updated.
                if (State.FindPart(id) is null) return L.T("Díl už v projektu není.");
                var first = results[0];
                // The first result replaces the original part's geometry, name and quantity;
                // further results become new parts in separate session changes.
                Session.Execute(L.T("Upravit díl {0} ve 2D CAD", first.Name), s =>
                    ProjectOperations.UpdateParts(s, new[] { id }, p => p with { Geometry = first.Geometry, Name = first.Name, Quantity = first.Quantity }));
                // The return value is ignored, because editability was already checked above.
                if (results.Count > 1) AddDrawnParts(results.Skip(1).ToList());
                RefreshFromSession();
                // Pieces already placed in the layout are not updated, which is why the status
                // asks the user to check them.
                StatusText = L.T("Díl {0} upraven ve 2D CAD. Už umístěné kusy zkontrolujte nebo spusťte nesting znovu.", first.Name);
                return null;
            });
    }

    /// <summary>
    /// Nakreslí vlastní díl ve 2D CAD a přidá ho do projektu.
    /// </summary>
    private void DrawPart() =>
        Ui.OpenDrawing(_units, Math.Max(1, _settings.DefaultQuantity), AddDrawnParts);

    /// <summary>
    /// Přidá nakreslené díly do projektu, každý se svým počtem kusů; díly se stejným počtem se přidají jedním krokem.
    /// Vrací hlášku pro kreslení, když díly teď přidat nejde, jinak <c>null</c>.
    /// </summary>
    private string? AddDrawnParts(IReadOnlyList<StandardPartResult> results)
    {
        // With no results, the method returns null without changing anything or refreshing.
        if (results.Count == 0) return null;
        if (!IsEditable) return L.T("Teď nelze přidávat díly (běží výpočet) – zkuste to po jeho skončení.");
        // AddImportedParts takes one quantity per call, so results are grouped by quantity, with
        // one session change per group. Example: quantities 1, 1 and 4 give two changes, each
        // labelled with the first result's name.
        foreach (var group in results.GroupBy(r => r.Quantity))
        {
            var imported = group.Select(r => new ImportedPart(r.Name, r.Geometry, Array.Empty<ImportIssue>())).ToArray();
            Session.Execute(L.T("Přidat nakreslený díl {0}", results[0].Name), s => ProjectOperations.AddImportedParts(s, imported,
                                                                                           group.Key, null, defaults: _settings.ApplyPartDefaults));
        }
        RefreshFromSession();
        StatusText = results.Count == 1 ? L.T("Přidán nakreslený díl {0} ({1} ks).", results[0].Name, results[0].Quantity) : L.T("Přidáno {0} nakreslených dílů.", results.Count);
        return null;
    }

    /// <summary>
    /// Vypíše ukázková DXF do Dokumenty/ALVOVIK/Ukazky a rovnou je importuje.
    /// </summary>
    private async Task ImportSamplesAsync()
    {
        // The sample folder sits under the user's Documents folder.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ALVOVIK", "Ukazky");
        try
        {
            // The written files are passed in directly, so the import dialog is skipped.
            // ImportDxfAsync handles its own import errors; the catch here covers writing the
            // samples.
            var files = DxfSamples.WriteAll(dir);
            await ImportDxfAsync(files);
            // This overwrites the import's own status text.
            StatusText = L.T("Ukázková DXF uložena do {0} a importována.", dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Ui.ShowError(L.T("Ukázková data"), ex.Message); }
    }

    private void ExportDxf() => ExportLayoutAsync(null, L.T("Exportovat rozmístění do DXF"));

    /// <summary>
    /// Exportuje rozmístění do G-kódu. <paramref name="indices"/> <c>null</c> = všechny plechy. Po zápisu zkontroluje
    /// rozmístění a případná porušení pravidel ohlásí.
    /// </summary>
    private async Task ExportGCodeAsync(IReadOnlyList<int>? indices)
    {
        // The snapshot is captured once, so the export, the piece count and the validation all use
        // the same state even if the session changes meanwhile.
        var snapshot = Session.Current;
        var gcopt = _settings.ToGCodeOptions(snapshot.Nesting.Gravity, indices);
        // The extension is normalised: an empty one becomes ".nc", "nc" becomes ".nc", and ".tap"
        // is kept.
        var ext = string.IsNullOrEmpty(gcopt.Post.Extension) ? ".nc" : (gcopt.Post.Extension.StartsWith('.') ? gcopt.Post.Extension : "." + gcopt.Post.Extension);
        var path = Ui.SaveFile(L.T("Exportovat G-kód"), L.T("Program G-kódu (*{0})|*{0}|Všechny soubory (*.*)|*.*", ext), SuggestedFileName() + ext);
        if (path is null) return;
        // Out-of-range sheet indices are ignored. Example: indices 0 and 5 with 3 sheets count
        // only the placements on sheet 0.
        int programmed = (indices ?? Enumerable.Range(0, snapshot.Layout.Sheets.Count).ToArray())
            .Where(i => i >= 0 && i < snapshot.Layout.Sheets.Count).Sum(i => snapshot.Layout.Sheets[i].Placements.Count);
        IsBusy = true;
        StatusText = L.T("Exportuji G-kód ({0} ks)…", programmed);
        GCodeExportResult result;
        try
        {
            // The orientation is read before Task.Run, on the calling thread.
            var orientation = ExportOrientation;
            result = await Task.Run(() => SheetRotation.ExportGCode(snapshot, path, gcopt, orientation));
            _log.Info($"Export G-kódu ({gcopt.Post.Name}): " + string.Join(", ", result.Files));
            // A single file is shown by its path; several are shown as a count plus the folder of
            // the first file.
            var shown = result.Files.Count == 1 ? result.Files[0] : L.T("{0} programů do {1}", result.Files.Count, Path.GetDirectoryName(result.Files[0]));
            StatusText = L.T("Exportováno: {0} · {1}", shown, GCodeSummary(result));
            NoteExport(StatusText);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            _log.Error("Export G-kódu selhal.", ex);
            Ui.ShowError(L.T("Export G-kódu"), ex.Message);
            return;
        }
        finally { IsBusy = false; CommandManager.InvalidateRequerySuggested(); }

        // Warnings are deduplicated and capped at 20 in the dialog.
        if (result.Warnings.Count > 0)
            Ui.ShowInfo(L.T("Export G-kódu"), L.T("Program je zapsaný, ale zkontrolujte:") + "\n\n" + string.Join("\n", result.Warnings.Distinct().Take(20)));

        // The finished status is saved so it can be restored once the validation suffix is
        // removed.
        var done = StatusText;
        StatusText = done + L.T(" · kontroluji rozmístění…");
        // Validation runs on the whole snapshot after IsBusy is cleared, and is then filtered to
        // the exported sheets.
        var violations = await Task.Run(() => LayoutAnalysis.Validate(snapshot));
        if (indices != null) violations = violations.Where(v => indices.Contains(v.SheetIndex)).ToList();
        StatusText = done;
        if (violations.Count > 0)
            Ui.ShowInfo(L.T("Export G-kódu"), L.T("Export proběhl, ale rozmístění obsahuje {0} porušení pravidel (kolize, mezery nebo okraj). Zkontrolujte červeně zvýrazněné díly.", violations.Count));
    }
}
