/*
 * Handles the editing and export actions of the main view model: exporting the layout or a single
 * part to files, autosaving the session, and changing the selection, sheets, parts and sheet
 * stocks. Most edits pass Session.Execute a localized description and a function from the current
 * state to a new one. Moves that need placement checking go through ApplyChecked, which also takes
 * the affected ids and a snap flag. Selection holds placement ids, and several actions first
 * narrow it with ProjectOperations.Editable. Layout export reads Session.Current once, writes the
 * files on a background task while IsBusy is set, and then validates that same snapshot, which
 * only updates the status line or shows an info message.
 */
using System.IO;
using System.Windows.Input;
using PelmeTix.Dxf;
using PelmeTix.Domain;
using PelmeTix.Editor;
using PelmeTix.Geometry;
using PelmeTix.Nesting;
using PelmeTix.Persistence;

namespace PelmeTix.App;

public sealed partial class MainViewModel : ObservableObject
{
    // --- nastavení exportu layoutu ---

    internal async Task ExportLayoutAsync(IReadOnlyList<int>? indices, string title)
    {
        // Either gate returning false stops the export before any file dialog opens.
        if (!EnsureExportAllowed()) return;
        if (!ConfirmExportOptions()) return;
        // G-code export has its own path and skips the file dialog and the post-export validation
        // below.
        if (_settings.ExportTarget == ExportTarget.GCode)
        {
            await ExportGCodeAsync(indices);
            return;
        }
        var asSvg = _settings.ExportTarget == ExportTarget.Svg;
        var asLightBurn = _settings.ExportTarget == ExportTarget.LightBurn;
        // Any target other than SVG or LightBurn, CypCut included, saves as DXF under the caller's
        // title.
        var path = asSvg
            ? Ui.SaveFile(L.T("Exportovat rozmístění do SVG"), DrawingFiles.SvgSaveFilter,
                SuggestedFileName() + ".svg")
            : asLightBurn
                ? Ui.SaveFile(L.T("Exportovat rozmístění do LightBurnu"), LightBurnExporter.SaveFilter,
                    SuggestedFileName() + ".lbrn2")
                : Ui.SaveFile(title, DxfFilter, SuggestedFileName() + ".dxf");
        if (path is null) return;

        // The snapshot is taken once, so the background export and the later validation both see
        // the same state even if the session changes in between.
        var snapshot = Session.Current;
        var options = _settings.ToExportOptions(snapshot.Nesting.Gravity, indices);
        // The sheet count uses indices.Count as given, while the piece count drops indices outside
        // the layout. For example, indices [0, 5] on a three-sheet layout report 2 sheets but
        // count only the pieces on sheet 0.
        var sheets = indices?.Count ?? snapshot.Layout.Sheets.Count;
        var pieces = (indices ?? Enumerable.Range(0, snapshot.Layout.Sheets.Count))
            .Where(i => i >= 0 && i < snapshot.Layout.Sheets.Count).Sum(i => snapshot.Layout.Sheets[i].Placements.Count);
        IsBusy = true;
        StatusText = L.T("Exportuji {0} plechů ({1} ks)…", sheets, pieces);
        try
        {
            IReadOnlyList<string> exported;
            try
            {
                // LXDS output is added only when the target is CypCut and ExportLxds is on. Its
                // options are built before Task.Run, on the calling thread.
                var lxdsOptions = _settings.ExportTarget == ExportTarget.CypCut && _settings.ExportLxds
                    ? _settings.ToLxdsOptions(snapshot.Nesting.Gravity, indices) : null;
                exported = await Task.Run(() =>
                {
                    var rotate = ExportOrientation;
                    if (asSvg) return SheetRotation.ExportSvg(snapshot, path, options, rotate);
                    if (asLightBurn) return SheetRotation.ExportLightBurn(snapshot, path, options, rotate);
                    // DXF files are listed first and LXDS files appended after them, so
                    // exported[0] is a DXF path whenever DXF produced any files.
                    var files = SheetRotation.ExportDxf(snapshot, path, options, rotate).ToList();
                    if (lxdsOptions is not null)
                        files.AddRange(SheetRotation.ExportLxds(snapshot, path, lxdsOptions, rotate));
                    return files;
                });
                _log.Info($"Export {(asSvg ? "SVG" : asLightBurn ? "LightBurn" : "DXF")}: {string.Join(", ", exported)}");
                // A single file is named in full. With several files, the status shows their count
                // and the directory of the first one.
                StatusText = exported.Count == 1
                    ? L.T("Exportováno: {0} ({1} ks)", exported[0], pieces)
                    : L.T("Exportováno {0} souborů ({1} ks) do {2}", exported.Count, pieces, Path.GetDirectoryName(exported[0]));
                // The extra note is added only when LXDS is exported as a nest and the exported
                // sheets use common-line cuts.
                if (lxdsOptions is { AsNest: true } && LxdsExporter.UsesCommonLines(snapshot, indices))
                    StatusText += L.T(" · společný řez: výkresy CypCutu po plechách (nesting CypCutu společné čáry neumí)");
                NoteExport(StatusText);
            }
            catch (Exception ex)
            {
                // Returning here skips validation, but the finally block still clears IsBusy.
                _log.Error("Export selhal.", ex);
                Ui.ShowError(L.T("Export DXF"), ex.Message);
                return;
            }
        }
        finally
        {
            IsBusy = false;
            // Forces WPF commands to re-query CanExecute now that IsBusy has changed.
            CommandManager.InvalidateRequerySuggested();
        }

        // Výstup je už na disku – kontrola porušení probíhá na pozadí a mění jen stavový řádek.
        var done = StatusText;
        // The progress suffix is shown while validation runs, and the plain export message is
        // restored afterwards.
        StatusText = done + L.T(" · kontroluji rozmístění…");
        var violations = await Task.Run(() => LayoutAnalysis.Validate(snapshot));
        // With an explicit sheet list, only violations on the exported sheets are reported.
        if (indices is not null)
            violations = violations.Where(v => indices.Contains(v.SheetIndex)).ToList();
        StatusText = done;
        if (violations.Count > 0)
            Ui.ShowInfo(L.T("Export DXF"),
                L.T("Export proběhl, ale rozmístění obsahuje {0} porušení pravidel (kolize, mezery nebo okraj). Zkontrolujte červeně zvýrazněné díly.", violations.Count));
    }

    private void ExportPartDxf()
    {
        var part = PropertiesPart;
        if (part is null || !EnsureExportAllowed()) return;
        // Both the SVG and LightBurn targets offer an SVG file for a single part.
        var path = _settings.ExportTarget is ExportTarget.Svg or ExportTarget.LightBurn
            ? Ui.SaveFile(L.T("Exportovat díl do SVG"), DrawingFiles.SvgSaveFilter,
                SafeFileName(part.Name) + ".svg")
            : Ui.SaveFile(L.T("Exportovat díl do DXF"), DxfFilter, SafeFileName(part.Name) + ".dxf");
        if (path is null) return;
        try
        {
            // The exporter is chosen by SvgImporter.IsSvg on the path picked in the dialog, not by
            // the export setting.
            if (SvgImporter.IsSvg(path))
                SvgExporter.ExportPart(part.Geometry, path, _settings.ToExportOptions());
            else
                DxfExporter.ExportPart(part.Geometry, path, _settings.ToExportOptions());
            StatusText = L.T("Díl exportován: {0}", path);
        }
        catch (Exception ex)
        {
            _log.Error("Export dílu selhal.", ex);
            Ui.ShowError(L.T("Export dílu"), ex.Message);
        }
    }

    private void Autosave()
    {
        // Nothing is written when autosave is off, when the session has no unsaved changes, or
        // while nesting runs.
        if (!_settings.AutosaveEnabled || !Session.IsDirty || IsNesting) return;
        try
        {
            Directory.CreateDirectory(_paths.AutosaveDirectory);
            // Each autosave overwrites the same fixed file name in the autosave directory.
            var autosavePath = Path.Combine(_paths.AutosaveDirectory, "autosave" + ProjectSerializer.Extension);
            ProjectSerializer.Save(Session.Current, autosavePath, true);
            _log.Info("Automatická záloha: " + autosavePath);
        }
        catch (Exception ex) when (ex is ProjectFormatException or IOException or UnauthorizedAccessException)
        {
            _log.Warning("Automatická záloha selhala: " + ex.Message);
        }
    }

    // --- vysoká úroveň editace ---

    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid file-name character becomes '_' and the result is trimmed. If nothing is
        // left, the localized default name is used.
        var cleaned = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrEmpty(cleaned) ? L.T("projekt") : cleaned;
    }

    private void DeleteSelection()
    {
        // The selection is copied before Execute and cleared only when Execute reports success.
        var ids = Selection.ToList();
        if (Session.Execute(
                ids.Count == 1 ? L.T("Odebrat díl z plechu") : L.T("Odebrat {0} dílů z plechu", ids.Count),
                s => ProjectOperations.DeletePlacements(s, ids)))
        {
            Selection.Clear();
            StatusText = L.T("Díly odebrány z plechu (zůstávají v seznamu jako neumístěné).");
        }
    }

    /// <summary>Otočí vybrané díly o krok natočení dílu (u více různých dílů o 90°) ve směru <paramref name="direction"/>.</summary>
    private void RotateSelection(int direction)
    {
        var state = Session.Current;
        var placements = ProjectOperations.Editable(state, Selection).ToList();
        if (placements.Count == 0) return;
        // Collects the distinct parts behind the editable placements and drops ids whose part no
        // longer exists.
        var parts = placements
            .Select(p => state.FindPart(p.PartId))
            .Where(p => p is not null)
            .Select(p => p!).Distinct().ToList();
        // A single part that forbids rotation blocks the whole rotation.
        if (parts.Any(p => !p.Rotation.IsRotationAllowed))
        {
            StatusText = L.T("Rotace je u vybraného dílu zakázána (lze povolit ve vlastnostech dílu).");
            return;
        }
        // Uses the part's own step only when exactly one part is selected; a non-positive step
        // falls back to 90. For example, direction -1 with a 45° step rotates by -45°.
        var step = parts.Count == 1 ? parts[0].Rotation.StepDegrees : 90d;
        if (step <= 0) step = 90d;
        var ids = placements.Select(p => p.Id).ToList();
        ApplyChecked(L.T("Otočit o {0:0.##}°", direction * step),
            s => ProjectOperations.RotatePlacements(s, ids, direction * step), ids, true);
    }

    private void MirrorSelection(MirrorMode axis)
    {
        var ids = ProjectOperations.Editable(Session.Current, Selection).Select(p => p.Id).ToList();
        if (ids.Count == 0) return;
        var state = Session.Current;
        // The mirrored state is computed up front. If the same instance comes back, nothing
        // changed and no step is recorded; otherwise ApplyChecked receives a function that returns
        // that fixed state.
        var next = ProjectOperations.MirrorPlacements(state, ids, axis);
        if (ReferenceEquals(next, state)) return;
        var label = axis == MirrorMode.Vertical ? L.T("Zrcadlit svisle")
            : L.T("Zrcadlit");
        ApplyChecked(label, _ => next, ids, allowSnap: true);
    }

    /// <summary>Zamkne vybrané díly, je-li některý odemčený, jinak je odemkne.</summary>
    private void ToggleLockSelection()
    {
        var ids = Selection.ToList();
        // Ids with no placement are ignored. If at least one found placement is unlocked, every id
        // is locked; otherwise every id is unlocked.
        var anyUnlocked = ids.Select(FindPlacement).Any(p => p is not null && !p.Locked);
        Session.Execute(anyUnlocked ? L.T("Zamknout") : L.T("Odemknout"),
            s => ProjectOperations.SetLocked(s, ids, anyUnlocked));
    }

    public void NudgeSelection(double dx, double dy)
    {
        if (!HasEditableSelection()) return;
        var ids = ProjectOperations.Editable(Session.Current, Selection).Select(p => p.Id).ToList();
        // Unlike rotate, mirror and paste, a nudge passes false for the snap flag.
        ApplyChecked(L.T("Posunout"), s => ProjectOperations.MovePlacements(s, ids, dx, dy), ids, false);
    }

    /// <summary>Zkopíruje vybrané díly do schránky (polohy relativně k nejmenším souřadnicím).</summary>
    private void CopySelection()
    {
        var placements = Selection.Select(FindPlacement)
            .Where(p => p is not null).Select(p => p!).ToList();
        if (placements.Count == 0) return;
        // Offsets are measured from the minimum X and Y. Placements at (100, 50) and (130, 80)
        // give origin (100, 50) and offsets (0, 0) and (30, 30).
        var minX = placements.Min(p => p.X);
        var minY = placements.Min(p => p.Y);
        _clipboardOrigin = new Point2D(minX, minY);
        // The clipboard holds part ids and transforms, not placement ids, so a paste creates new
        // placements.
        _clipboard = placements.Select(p => (
            p.PartId, p.X - minX, p.Y - minY, p.AngleDegrees, p.Mirror)).ToList();
        StatusText = L.T("Zkopírováno {0} kusů. Vložte Ctrl+V na pozici kurzoru.", placements.Count);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Vloží schránku na aktuální plech – pod kurzor, nebo kousek vedle místa, odkud se kopírovalo.</summary>
    private void Paste()
    {
        if (_clipboard.Count == 0) return;

        var state = Session.Current;
        var targetSheet = _currentSheetIndex;
        // With no current sheet, an empty sheet of the first stock is added to the local state. It
        // becomes part of the pasted result. With no stocks at all, nothing happens.
        if (targetSheet < 0)
        {
            var stock = state.SheetStocks.FirstOrDefault();
            if (stock is null) return;
            state = ProjectOperations.AddEmptySheet(state, stock.Id);
            targetSheet = state.Layout.Sheets.Count - 1;
        }

        // Without a cursor position, the paste lands 20 units right and down from the copy origin,
        // so (100, 50) becomes (120, 70).
        var origin = HasCursorPosition
            ? LastCursorWorld
            : new Point2D(_clipboardOrigin.X + 20d, _clipboardOrigin.Y + 20d);
        var ids = new List<Guid>();
        foreach (var (partId, offsetX, offsetY, angle, mirror) in _clipboard)
        {
            // Parts removed from the project since copying are skipped.
            if (state.FindPart(partId) is null) continue;
            state = ProjectOperations.AddPlacement(state, targetSheet, partId, origin.X + offsetX, origin.Y + offsetY, angle, mirror);
            var placements = state.Layout.Sheets[targetSheet].Placements;
            // The id is read from the last placement on the target sheet, which is where
            // AddPlacement's new placement is taken to be.
            ids.Add(placements[placements.Count - 1].Id);
        }
        var result = state;
        if (ApplyChecked(
            ids.Count == 1 ? L.T("Vložit díl") : L.T("Vložit {0} dílů", ids.Count),
            _ => result, ids, true))
        {
            // The view switches sheet and selects the pasted placements only when ApplyChecked
            // accepted the change.
            if (_currentSheetIndex != targetSheet) CurrentSheetIndex = targetSheet;
            SetSelection(ids, false);
        }
    }

    /// <summary>Duplikuje vybrané díly s malým posunem (na nejbližší volné místo), kopie je hned vybraná.</summary>
    private void DuplicateSelection()
    {
        var selected = Selection.ToList();
        // Copies start offset by 10 in X and Y; copies receives the ids of the new placements.
        var state = ProjectOperations.DuplicatePlacements(Session.Current, selected, 10d, 10d, out var copies);
        if (copies.Count == 0) return;
        foreach (var id in copies)
        {
            if (state.Layout.Find(id) is not { } found) continue;
            var (sheetIndex, placement) = found;
            // Each copy moves to the nearest free position, with its own id excluded from the
            // check. If no position is found, it keeps the 10-unit offset.
            if (PlacementService.FindNearestFreePosition(state, sheetIndex, placement, new[] { id }) is { } position)
            {
                var (x, y) = position;
                state = state.WithPlacements(new[] { placement with { X = x, Y = y } });
            }
        }
        var result = state;
        // Status is checked on the current sheet. Any copy that is not Ok aborts the whole
        // duplicate without touching the session.
        if (Checker.Check(result, _currentSheetIndex, copies).Values.Any(s => s != PlacementStatus.Ok))
        {
            StatusText = L.T("Na plechu není pro kopii volné místo.");
            return;
        }
        Session.Execute(copies.Count == 1 ? L.T("Duplikovat díl") : L.T("Duplikovat {0} dílů", copies.Count), _ => result);
        SetSelection(copies, false);
    }

    private void MoveSelectionToSheet(int target)
    {
        // Out-of-range targets and the current sheet are ignored; the label shows the target as
        // one-based.
        if (target < 0 || target >= State.Layout.Sheets.Count || target == _currentSheetIndex) return;
        var ids = ProjectOperations.Editable(Session.Current, Selection).Select(p => p.Id).ToList();
        if (ids.Count == 0) return;
        if (ApplyChecked(L.T("Přesunout na plech {0}", target + 1),
            s => ProjectOperations.MoveToSheet(s, ids, target), ids, true))
        {
            CurrentSheetIndex = target;
            SetSelection(ids, false);
        }
    }

    private void AddEmptySheet()
    {
        // Requires at least one sheet stock, but prefers the current sheet's stock. The new sheet
        // is appended and then shown.
        var stockId = State.SheetStocks[0].Id;
        if (CurrentSheet is { } sheet) stockId = sheet.SheetStockId;
        if (Session.Execute(L.T("Přidat plech"), st => ProjectOperations.AddEmptySheet(st, stockId)))
            CurrentSheetIndex = State.Layout.Sheets.Count - 1;
    }

    private void RemoveCurrentSheet()
    {
        var sheet = CurrentSheet;
        if (sheet is null) return;
        // Confirmation is asked only when the sheet holds placements.
        if (sheet.Placements.Count > 0 && !Ui.Confirm(L.T("Odebrat plech"),
                L.T("Plech {0} obsahuje {1} dílů. Odebrat plech i s díly?", _currentSheetIndex + 1, sheet.Placements.Count)))
            return;
        // The index is captured now, so the lambda removes the sheet that was current at the call.
        var index = _currentSheetIndex;
        Session.Execute(L.T("Odebrat plech"), s => ProjectOperations.RemoveSheet(s, index));
    }

    public void SetPartQuantity(Guid partId, int quantity)
    {
        UpdatePart(partId, L.T("Změnit množství"), p => p with { Quantity = quantity });
    }

    public void ChangePartQuantity(Guid partId, int delta)
    {
        var part = State.FindPart(partId);
        if (part is null || !IsEditable) return;
        // The quantity is clamped at zero: quantity 1 with delta -3 gives 0. An update is issued
        // only when the value actually changes.
        var quantity = Math.Max(0, part.Quantity + delta);
        if (quantity != part.Quantity) SetPartQuantity(partId, quantity);
    }

    public void UpdatePart(Guid partId, string description, Func<Part, Part> update)
    {
        // When editing is not allowed or Execute rejects the change, the view is refreshed from
        // the session, which discards any edited value shown in the UI.
        if (!IsEditable)
        {
            RefreshFromSession();
            return;
        }
        if (!Session.Execute(description, s => ProjectOperations.UpdatePart(s, partId, update)))
            RefreshFromSession();
    }

    private void RemoveParts(IReadOnlyList<Guid>? ids)
    {
        if (ids is null || ids.Count == 0) return;
        // Only names of existing parts are shown, at most ten, followed by an ellipsis if there
        // are more.
        var names = ids.Select(id => State.FindPart(id)?.Name).Where(n => n is not null).Select(n => n!).ToList();
        if (!Ui.Confirm(L.T("Odebrat díly"),
                L.T("Odebrat z projektu {0} díl(ů)?\n{1}{2}\n\nOdeberou se i jejich umístění na plechách.",
                    names.Count, string.Join(", ", names.Take(10)), names.Count > 10 ? "…" : "")))
            return;
        Session.Execute(ids.Count == 1 ? L.T("Odebrat díl") : L.T("Odebrat {0} dílů", ids.Count),
            s => ProjectOperations.RemoveParts(s, ids));
        // Stored issues are dropped for every requested id, whatever Execute returned.
        foreach (var id in ids) _partIssues.Remove(id);
    }

    private void AddSheetStock()
    {
        // The first existing stock serves as the template; otherwise a default is built from the
        // settings. A fresh Id keeps the new stock distinct from the template.
        var template = State.SheetStocks.FirstOrDefault()
            ?? SheetStock.Create(_settings.DefaultSheetWidthMm, _settings.DefaultSheetHeightMm, 2d, "Mild Steel", 0);
        var edited = Ui.EditSheetStock(template with { Id = Guid.NewGuid() }, true, _units);
        if (edited is null) return;
        Session.Execute(L.T("Přidat typ plechu"), s => ProjectOperations.AddSheetStock(s, edited));
    }

    private void EditSheetStock(SheetStockRowViewModel? row)
    {
        if (row?.Stock is null) return;
        var edited = Ui.EditSheetStock(row.Stock, false, _units);
        if (edited is null) return;
        try
        {
            Session.Execute(L.T("Upravit plech"), s => ProjectOperations.UpdateSheetStock(s, edited));
            // After the edit, the whole layout is validated so that parts now outside the working
            // area are reported in the status line.
            if (LayoutAnalysis.Validate(Session.Current).Any(v => v.Kind == ViolationKind.OutsideWorkingArea))
                StatusText = L.T("Po změně rozměru některé díly přesahují plech – spusťte nesting znovu nebo je přesuňte.");
        }
        catch (ArgumentException ex)
        {
            Ui.ShowError(L.T("Plech"), ex.Message);
        }
    }

    private void RemoveSheetStock(SheetStockRowViewModel? row)
    {
        if (row?.Stock is null) return;
        // Counts the sheets built from this stock; confirmation is asked only when at least one
        // exists.
        var used = State.Layout.Sheets.Count(s => s.SheetStockId == row.Id);
        if (used > 0 && !Ui.Confirm(L.T("Odebrat typ plechu"),
                L.T("Typ plechu „{0}“ je použit na {1} plechu/plechách. Odebrat i tyto plechy s díly?", row.Name, used)))
            return;
        try
        {
            Session.Execute(L.T("Odebrat typ plechu"), s => ProjectOperations.RemoveSheetStock(s, row.Id));
        }
        catch (InvalidOperationException ex)
        {
            Ui.ShowError(L.T("Plech"), ex.Message);
        }
    }
}
