/*
 * Keeps the sheet-stock rows and sheet tabs in step with the immutable project state, and routes
 * every placement edit through a checker before it reaches the session history. The sync methods
 * add, remove or move observable rows and tabs to match State. GroupIdenticalSheets then relabels
 * tabs whose stock and placements match as one repeated burn, and UpdateStatuses caches check
 * results for the current sheet only. Drag, drop and other edits build a candidate state with
 * ProjectOperations; ApplyChecked either executes it in Session, snaps a single moved part to a
 * free spot, or rejects it and leaves the history unchanged. License gating for export, cursor
 * readout and G-code post settings sit alongside.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Windows.Input;
using PelmeTix.Domain;
using PelmeTix.Editor;
using PelmeTix.Dxf;
using PelmeTix.Geometry;
using PelmeTix.Localization;
using PelmeTix.Licensing;
using PelmeTix.Nesting;
using L = PelmeTix.Localization.L;
using PelmeTix.Persistence;

namespace PelmeTix.App;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Walks the rows backwards when removing stale stocks so that RemoveAt does not shift rows not
    /// yet visited. It then inserts or moves rows so that row t matches the t-th stock by
    /// descending priority. Example: rows [A,B] with ordered [C,A,B]: C is new and goes in at 0,
    /// giving [C,A,B]; A is already at index 1 and is not moved.
    /// </summary>
    private void SyncStocks(ProjectState state)
    {
        // Snapshot taken before removal; removed rows are never looked up again because ordered
        // holds only stocks still in the state.
        var existing = SheetStocks.ToDictionary(r => r.Id);
        for (var i = SheetStocks.Count - 1; i >= 0; i--)
            if (state.FindSheetStock(SheetStocks[i].Id) is null) SheetStocks.RemoveAt(i);
        // seřadit podle přednosti, nejvyšší první
        var ordered = state.SheetStocks.OrderByDescending(s => s.Priority).ToList();
        for (var t = 0; t < ordered.Count; t++)
        {
            var stock = ordered[t];
            if (!existing.TryGetValue(stock.Id, out var row))
            {
                row = new SheetStockRowViewModel(this, stock.Id);
                SheetStocks.Insert(Math.Min(t, SheetStocks.Count), row);
            }
            else
            {
                var current = SheetStocks.IndexOf(row);
                // Clamped to the last valid index so that Move never targets a position past the
                // end.
                if (current != t) SheetStocks.Move(current, Math.Min(t, SheetStocks.Count - 1));
            }
            // Each row gets the number of layout sheets cut from that stock and its 1-based rank.
            row.Update(stock, state.Layout.Sheets.Count(s => s.SheetStockId == stock.Id), _units, t + 1);
        }
    }

    /// <summary>
    /// Shows the localized size alone when the name is blank or is just the invariant "W × H" text
    /// with up to two decimals, so the size is not printed twice. Otherwise the result is "Name
    /// (size)". Example: a 1500 × 3000 stock named " 1500 × 3000 " matches after Trim and shows
    /// only the size.
    /// </summary>
    private string FormatName(SheetStock stock)
    {
        var size = _units.FormatValue(stock.WidthMm) + " × " + _units.FormatValue(stock.HeightMm);
        var invariantSize = FormattableString.Invariant($"{stock.WidthMm:0.##} × {stock.HeightMm:0.##}");
        return string.IsNullOrWhiteSpace(stock.Name) || stock.Name.Trim() == invariantSize ? size : $"{stock.Name} ({size})";
    }

    /// <summary>
    /// Light refresh used before metrics exist. It fixes the tab count, writes placement counts and
    /// a placeholder utilization, and fills FormatText only when it is empty, so an existing label
    /// stays.
    /// </summary>
    private void SyncSheetCount()
    {
        var layout = State.Layout;
        var target = layout.Sheets.Count;
        while (Sheets.Count > target) Sheets.RemoveAt(Sheets.Count - 1);
        // The new tab's index is Sheets.Count before Add, so its title number is one higher.
        while (Sheets.Count < target) { var tab = new SheetTabViewModel(this, Sheets.Count) { Title = L.T("Plech {0}", Sheets.Count + 1) }; Sheets.Add(tab); }
        for (var i = 0; i < target; i++)
        {
            var pc = layout.Sheets[i].Placements.Count.ToString(CultureInfo.CurrentCulture);
            Sheets[i].PartsText = pc;
            Sheets[i].Subtitle = L.T("{0} ks · skládá se…", pc);
            Sheets[i].UtilizationText = "…";
            if (string.IsNullOrEmpty(Sheets[i].FormatText))
            {
                var stock = State.FindSheetStock(layout.Sheets[i].SheetStockId);
                if (stock is not null) Sheets[i].FormatText = FormatName(stock);
            }
        }
        OnPropertyChanged(nameof(CurrentSheetTab));
        OnPropertyChanged(nameof(SheetNavText));
    }

    /// <summary>
    /// Full refresh that assumes metrics.Sheets lines up index for index with the layout sheets.
    /// Titles are set here first because GroupIdenticalSheets later overwrites them for multi-sheet
    /// groups. Passing false skips thumbnail rendering.
    /// </summary>
    private void SyncSheets(bool updateThumbnails = true)
    {
        var state = State;
        var count = state.Layout.Sheets.Count;
        while (Sheets.Count > count) Sheets.RemoveAt(Sheets.Count - 1);
        while (Sheets.Count < count) Sheets.Add(new SheetTabViewModel(this, Sheets.Count));
        var metrics = LayoutAnalysis.ComputeMetrics(state);
        // zakázky se vypisují jen tehdy, je-li aspoň jeden díl označen zakázkou
        var hasOrders = state.Parts.Any(p => !string.IsNullOrWhiteSpace(p.Order));
        for (var i = 0; i < count; i++)
        {
            Sheets[i].Title = L.T("Plech {0}", i + 1);
            var metric = metrics.Sheets[i];
            Sheets[i].Subtitle = L.T("{0} ks · {1}", metric.PartCount, metric.Utilization.ToString("P1", CultureInfo.CurrentCulture));
            if (hasOrders)
            {
                // Orders are trimmed, empty ones dropped, and duplicates removed ignoring case.
                // Placements whose part is not found yield "" and are dropped. Example: A, a, B, C
                // gives three distinct orders, so the count text is shown instead of names.
                var orders = state.Layout.Sheets[i].Placements
                    .Select(pl => state.FindPart(pl.PartId)?.Order.Trim() ?? "")
                    .Where(o => o.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (orders.Count > 0)
                    Sheets[i].Subtitle += " · " + (orders.Count <= 2
                        ? string.Join(", ", orders)
                        : L.T("{0} zakázek", orders.Count));
            }
            var stock = state.FindSheetStock(state.Layout.Sheets[i].SheetStockId);
            Sheets[i].FormatText = stock is null ? "?" : FormatName(stock);
            Sheets[i].PartsText = metric.PartCount.ToString(CultureInfo.CurrentCulture);
            Sheets[i].UtilizationText = metric.Utilization.ToString("P1", CultureInfo.CurrentCulture);
            // Finished sheets are matched by object here, while dimmed sheets are matched by Id.
            var maxed = _maxedSheets.Contains(state.Layout.Sheets[i]);
            Sheets[i].IsDimmed = _jobDoneSheets.Contains(state.Layout.Sheets[i].Id);
            if (maxed) Sheets[i].Subtitle += " · " + L.T("hotovo");
            if (updateThumbnails) Sheets[i].UpdateThumbnail(state, state.Layout.Sheets[i], stock, _settings.Theme == ColorTheme.Dark);
        }
        GroupIdenticalSheets(state);
        // With no sheets the index becomes -1. Otherwise a negative index becomes 0 and a too-high
        // index is clamped; for example, index 5 with 3 sheets gives 2. Whenever the index
        // changes, the selection is cleared.
        var target = count == 0 ? -1 : Math.Clamp(_currentSheetIndex < 0 ? 0 : _currentSheetIndex, 0, count - 1);
        if (target != _currentSheetIndex) { _currentSheetIndex = target; Selection.Clear(); OnPropertyChanged(nameof(CurrentSheetIndex)); }
        OnPropertyChanged(nameof(CurrentSheetTab));
        OnPropertyChanged(nameof(SheetNavText));
        OnPropertyChanged(nameof(ExportSelectionText));
    }

    /// <summary>
    /// Plechy se stejným formátem a stejným rozmístěním dílů se sloučí do jedné
    /// skupiny k opakovanému pálení.
    /// </summary>
    private void GroupIdenticalSheets(ProjectState state)
    {
        // Fingerprint is the stock id plus the placement strings sorted ordinally, so placement
        // order in the list does not matter. Angles are rounded to three decimals and coordinates
        // to two, so 10.001 and 10.004 both read 10.00 and compare equal. Index lists are built in
        // ascending order, so the first entry is the lowest sheet.
        var groups = new Dictionary<string, List<int>>();
        for (var i = 0; i < Sheets.Count; i++)
        {
            var layout = state.Layout.Sheets[i];
            var fingerprint = layout.SheetStockId + "|" + string.Join(";",
                layout.Placements.Select(p => FormattableString.Invariant($"{p.PartId}:{p.AngleDegrees:0.###}:{(int)p.Mirror}:{p.X:0.00}:{p.Y:0.00}"))
                    .Order(StringComparer.Ordinal));
            if (!groups.TryGetValue(fingerprint, out var indexes)) groups[fingerprint] = indexes = new List<int>();
            indexes.Add(i);
        }
        foreach (var indexes in groups.Values)
        {
            // Every tab gets RepeatCount and BurnText, including single sheets with a count of 1.
            // Only the first sheet of a group is marked as lead, and the title is replaced only
            // when the group has more than one sheet.
            for (var k = 0; k < indexes.Count; k++)
            {
                var tab = Sheets[indexes[k]];
                tab.RepeatCount = indexes.Count;
                tab.IsGroupLead = k == 0;
                tab.BurnText = L.T("{0}× pálit", indexes.Count);
                if (indexes.Count > 1) tab.Title = L.T("Plechy {0}", SheetRanges(indexes));
            }
        }
    }

    /// <summary>
    /// Expects ascending zero-based indexes and collapses consecutive runs into 1-based ranges
    /// joined with an en dash. Example: [0,1,2,4] gives "1–3, 5".
    /// </summary>
    private static string SheetRanges(List<int> indexes)
    {
        var parts = new List<string>();
        var k = 0;
        while (k < indexes.Count)
        {
            var e = k;
            while (e + 1 < indexes.Count && indexes[e + 1] == indexes[e] + 1) e++;
            parts.Add(e > k ? $"{indexes[k] + 1}–{indexes[e] + 1}" : (indexes[k] + 1).ToString(CultureInfo.CurrentCulture));
            k = e + 1;
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Only the current tab's HasProblem is recomputed; other tabs keep their previous flag. With
    /// no current sheet the cache is empty.
    /// </summary>
    private void UpdateStatuses()
    {
        _statuses = _currentSheetIndex < 0
            ? new Dictionary<Guid, PlacementStatus>()
            : Checker.CheckAll(State, _currentSheetIndex);
        for (var i = 0; i < Sheets.Count; i++)
            if (i == _currentSheetIndex) Sheets[i].HasProblem = _statuses.Values.Any(s => s != PlacementStatus.Ok);
    }

    /// <summary>
    /// Placements missing from the cache count as Ok.
    /// </summary>
    public PlacementStatus StatusOf(Guid placementId) => _statuses.GetValueOrDefault(placementId, PlacementStatus.Ok);

    private void UpdateTitle()
    {
        // When a path exists, only the file name is shown; otherwise the unsaved label is used. An
        // asterisk marks unsaved changes.
        var file = Session.FilePath is null ? L.T("neuloženo") : Path.GetFileName(Session.FilePath);
        WindowTitle = $"ALVOVIK – {State.Name}{(Session.IsDirty ? " *" : "")} ({file}){LicenseTexts.TitleSuffix(License.Status)}";
    }

    public LicenseManager License { get; }

    public ICommand LicenseCommand => _licenseCommand ??= new RelayCommand(() => Ui.ShowLicense());

    /// <summary>
    /// Refreshes the license before deciding. The return value is read from the status after the
    /// license window closes, so a license activated there lets the export go on even though the
    /// answer itself is not returned.
    /// </summary>
    private bool EnsureExportAllowed()
    {
        if (License.Refresh().CanExport) return true;
        var status = License.Status;
        var answer = Ui.Confirm(L.T("Export vyžaduje licenci"),
            $"{LicenseTexts.Headline(status)}\n{LicenseTexts.Explanation(status)}\n\n{L.T("Otevřít okno Licence?")}");
        if (answer) Ui.ShowLicense();
        return License.Status.CanExport;
    }

    public async Task CheckLicenseOnlineAsync(bool force = false)
    {
        // Because && binds tighter than ||, the check runs only when a key exists and either force
        // is set or a check is due. A failed check is only logged.
        if (License.CurrentKey is null || !force && !License.NeedsOnlineCheck) return;
        var result = await License.CheckOnlineAsync();
        if (result.Success) _log.Info("Licence ověřena online.");
        else _log.Warning($"Licence: online ověření selhalo ({result.ErrorCode}: {result.Message}).");
    }

    public void ReportCursor(Point2D? world)
    {
        // A null position clears the text but keeps the last known point, and HasCursorPosition is
        // never reset here.
        CursorText = world is { } w
            ? $"X {_units.FormatValue(w.X)}   Y {_units.FormatValue(w.Y)} {_units.Symbol}"
            : "";
        if (world is { } p) { LastCursorWorld = p; HasCursorPosition = true; }
    }

    public Point2D LastCursorWorld { get; private set; }
    public bool HasCursorPosition { get; private set; }

    public void SetSelection(IEnumerable<Guid> ids, bool additive = false)
    {
        if (!additive) Selection.Clear();
        foreach (var id in ids) Selection.Add(id);
        // The selected part changes only when exactly one placement is selected and found;
        // otherwise the previous part stays.
        if (Selection.Count == 1 && FindPlacement(Selection.First()) is { } placement)
            _selectedPartId = placement.PartId;
        RefreshProperties();
        CommandManager.InvalidateRequerySuggested();
        CanvasOverlayChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ToggleSelection(Guid id)
    {
        // Remove returns false when the id is absent, in which case the id is added instead.
        if (!Selection.Remove(id)) Selection.Add(id);
        RefreshProperties();
        CommandManager.InvalidateRequerySuggested();
        CanvasOverlayChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ClearSelection() => SetSelection([], false);

    public void SelectPart(Guid? partId)
    {
        _selectedPartId = partId;
        // With a part and a current sheet, the selection is replaced by every placement of that
        // part on the sheet. With null or no sheet, only the part id changes and the selection
        // stays.
        if (partId is { } pid && CurrentSheet is { } sheet)
        {
            Selection.Clear();
            // označit vybraný díl v aktuálním plechu
            foreach (var placement in sheet.Placements.Where(p => p.PartId == pid))
                Selection.Add(placement.Id);
            CanvasOverlayChanged?.Invoke(this, EventArgs.Empty);
        }
        RefreshProperties();
        CommandManager.InvalidateRequerySuggested();
    }

    public Placement? FindPlacement(Guid id) => State.Layout.Find(id)?.Placement;

    private bool HasEditableSelection() => IsEditable && ProjectOperations.Editable(Session.Current, Selection).Any();

    /// <summary>
    /// Aplikuje zamýšlenou změnu jen tehdy, výsledek obstojí v kontrole; jinak ji zamítne.
    /// Zamítnutá změna se nikdy neuloží.
    /// </summary>
    /// <param name="allowSnap">Je-li změna odmítnuta, zkusí se díl přichytit na
    /// nejbližší volnou polohu.</param>
    public bool ApplyChecked(string description, Func<ProjectState, ProjectState> change,
        IReadOnlyCollection<Guid> movedIds, bool allowSnap = true)
    {
        // A change that returns the same instance counts as a no-op: it returns false and leaves
        // the session untouched.
        var before = Session.Current;
        var after = change(before);
        if (ReferenceEquals(after, before)) return false;

        // Kontrola jen zasažených dílů; movedIds říká, za co nese odpovědnost volající.
        var sheetIndex = _currentSheetIndex;
        // The sheet checked is where the first moved id sits in the new state, so a move onto
        // another sheet is checked there. Only the ids in movedIds are checked.
        var found = movedIds.Count > 0 ? after.Layout.Find(movedIds.First()) : null;
        if (found is { } hit)
            sheetIndex = hit.SheetIndex;
        var statuses = sheetIndex < 0
            ? new Dictionary<Guid, PlacementStatus>()
            : Checker.Check(after, sheetIndex, movedIds);

        // All is true on an empty set, so a change with no moved ids, or made with no current
        // sheet, is always executed.
        if (statuses.Values.All(s => s == PlacementStatus.Ok))
        {
            Session.Execute(description, _ => after);
            return true;
        }

        // Jediný přesouvaný díl se zkusí přichytit na nejbližší volnou polohu.
        if (allowSnap && _settings.SnapToFreePositionOnDrop && movedIds.Count == 1
            && found is { } prospective)
        {
            // Snapping runs only with the setting on and exactly one moved id found. The
            // placement's X and Y are replaced in the new state, and the result is checked again
            // before it is executed.
            var snap = PlacementService.FindNearestFreePosition(after, sheetIndex, prospective.Placement, movedIds);
            if (snap is { } target)
            {
                var snapped = after.WithPlacements([prospective.Placement with { X = target.X, Y = target.Y }]);
                if (Checker.Check(snapped, sheetIndex, movedIds).Values.All(s => s == PlacementStatus.Ok))
                {
                    Session.Execute(description, _ => snapped);
                    StatusText = L.T("Díl byl přichycen na nejbližší volné místo.");
                    return true;
                }
            }
        }

        // Zamítnutí nevytvoří stav; dosavadní preview se odstraní, aby nevypadalo platně.
        Session.ClearPreview();
        // Message priority is collision, then outside the sheet; any other non-Ok status falls
        // back to the spacing text.
        StatusText = DescribeRejection(statuses.Values);
        CanvasContentChanged?.Invoke(this, EventArgs.Empty);
        return false;
    }

    private static string DescribeRejection(IEnumerable<PlacementStatus> statuses)
    {
        var set = statuses.ToHashSet();
        return set.Contains(PlacementStatus.Collision)
            ? L.T("Změna odmítnuta: díl by překryl jiný díl.")
            : set.Contains(PlacementStatus.OutsideSheet)
                ? L.T("Změna odmítnuta: díl by zasahoval do okraje nebo mimo plech.")
                : L.T("Změna odmítnuta: nedodržená minimální mezera mezi díly.");
    }

    public bool BeginDrag(IEnumerable<Guid> ids)
    {
        // Only unlocked ids take part in the drag. Offsets start at zero and every status starts
        // as Ok until the first UpdateDrag.
        if (!IsEditable || _currentSheetIndex < 0) return false;
        var movable = ProjectOperations.Editable(Session.Current, ids).Select(p => p.Id).ToList();
        if (movable.Count == 0) { StatusText = L.T("Vybrané díly jsou uzamčené."); return false; }
        Drag = new DragState(movable, 0, 0, Session.Current,
            movable.ToDictionary(i => i, _ => PlacementStatus.Ok));
        CanvasContentChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void UpdateDrag(double dx, double dy)
    {
        if (Drag is null) return;
        // dx and dy are totals measured from the drag start and are applied to Session.Current
        // each time, never to the previous preview. The preview lives only in Drag until EndDrag.
        var preview = ProjectOperations.MovePlacements(Session.Current, Drag.Ids, dx, dy);
        var statuses = Checker.Check(preview, _currentSheetIndex, Drag.Ids);
        Drag = Drag with { DX = dx, DY = dy, Preview = preview, Statuses = statuses };
        if (FindPlacementIn(preview, Drag.Ids[0]) is not null)
            StatusText = L.T("Posun ΔX {0}, ΔY {1} – {2}", _units.Format(dx), _units.Format(dy), StatusWord(statuses.Values));
        CanvasOverlayChanged?.Invoke(this, EventArgs.Empty);
    }

    public void EndDrag(bool commit)
    {
        var drag = Drag;
        Drag = null;
        // Drag is cleared first, so the preview disappears even when ApplyChecked rejects the
        // move. A zero offset commits nothing. The move is rebuilt from the current session state.
        if (drag is not null && commit && (drag.DX != 0 || drag.DY != 0))
        {
            ApplyChecked(drag.Ids.Count == 1 ? L.T("Přesunout díl") : L.T("Přesunout {0} díly", drag.Ids.Count),
                s => ProjectOperations.MovePlacements(s, drag.Ids, drag.DX, drag.DY), drag.Ids);
        }
        CanvasContentChanged?.Invoke(this, EventArgs.Empty);
    }

    private static Placement? FindPlacementIn(ProjectState state, Guid id) => state.Layout.Find(id)?.Placement;

    private static string StatusWord(IEnumerable<PlacementStatus> statuses)
    {
        var set = statuses.ToHashSet();
        // Uses the same priority order as DescribeRejection, with the spacing check explicit and
        // "OK" as the default.
        return set.Contains(PlacementStatus.Collision) ? "KOLIZE"
            : set.Contains(PlacementStatus.OutsideSheet) ? L.T("mimo pracovní oblast")
            : set.Contains(PlacementStatus.SpacingViolation) ? L.T("malá mezera")
            : "OK";
    }

    public void DropPart(Guid partId, Point2D world)
    {
        if (!IsEditable) return;
        var part = Session.Current.FindPart(partId);
        if (part is null) return;
        var state = Session.Current;
        var sheetIndex = _currentSheetIndex;
        // With no current sheet, an empty sheet of the first stock is added only to the candidate
        // state, so a rejected drop adds no sheet either.
        if (sheetIndex < 0)
        {
            var stock = state.SheetStocks.FirstOrDefault();
            if (stock is null) return;
            state = ProjectOperations.AddEmptySheet(state, stock.Id);
            sheetIndex = state.Layout.Sheets.Count - 1;
        }

        // Díl se umístí tak, aby jeho střed ležel v místě puštění.
        var template = Placement.Create(partId, 0, 0,
            part.Rotation.IsRotationAllowed ? RotationPolicy.Normalize(part.Rotation.PreferredAngle) : 0);
        // The template at the origin gives the centre for the chosen angle. Example: centre
        // (50,20) dropped at (300,200) places the part at (250,180).
        var center = ProjectOperations.CenterOf(part, template);
        var drop = world with { X = world.X - center.X, Y = world.Y - center.Y };
        var added = ProjectOperations.AddPlacement(state, sheetIndex, partId, drop.X, drop.Y, template.AngleDegrees);
        // Relies on AddPlacement appending the new placement at the end of the sheet's list.
        var placed = added.Layout.Sheets[sheetIndex].Placements.Last();
        // Díl se vybere jen tehdy, je-li umístění přijato.
        if (ApplyChecked(L.T("Umístit {0}", part.Name), _ => added, [placed.Id]))
        {
            // The view switches to the target sheet only after the drop is accepted.
            if (_currentSheetIndex != sheetIndex) { CurrentSheetIndex = sheetIndex; }
            SetSelection([placed.Id], false);
        }
    }

    public bool ExportGCode
    {
        get => _settings.ExportTarget == ExportTarget.GCode;
        // Setting false does nothing; the option turns off only when another export target is
        // chosen.
        set { if (value) SetExportTarget(ExportTarget.GCode); }
    }

    public bool ExportWithTechnology
    {
        get
        {
            var target = _settings.ExportTarget;
            return target == ExportTarget.CypCut || target == ExportTarget.GCode;
        }
    }

    /// <summary>
    /// Built-in names come first. Duplicates are removed ignoring case and the first one is kept,
    /// so a custom post with a built-in name is listed once.
    /// </summary>
    public IReadOnlyList<string> GCodePostNames =>
        GCodePost.BuiltIn.Select(p => p.Name)
            .Concat(_settings.GCodeCustomPosts.Select(p => p.Name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    public string GCodePostName
    {
        // Returns the resolved post's name, which may differ from the stored setting.
        get => _settings.ResolveGCodePost().Name;
        set
        {
            // The ordinal comparison means a change of letter case alone is still saved.
            if (string.IsNullOrWhiteSpace(value) || string.Equals(value, _settings.GCodePostName, StringComparison.Ordinal)) return;
            UpdateSettings(s => s with { GCodePostName = value }, false);
            OnPropertyChanged();
            OnPropertyChanged(nameof(GCodePostInfo));
        }
    }

    public string GCodePostInfo
    {
        get
        {
            var post = _settings.ResolveGCodePost();
            // Any arc format not listed here is described as line segments.
            var arcs = post.Arcs switch
            {
                GCodeArcFormat.Center => L.T("oblouky G2/G3 I J"),
                GCodeArcFormat.CenterAbsolute => L.T("oblouky G2/G3 I J absolutně"),
                GCodeArcFormat.Radius => L.T("oblouky G2/G3 R"),
                _ => L.T("oblouky jako úsečky"),
            };
            // A post is marked custom when its name matches a custom post ignoring case.
            var custom = _settings.GCodeCustomPosts.Any(c => string.Equals(c.Name, post.Name, StringComparison.OrdinalIgnoreCase));
            return L.T("Soubor {0}, {1}, {2}{3}", post.Extension, post.Inches ? L.T("palce") : "mm", arcs, custom ? " · " + L.T("vlastní") : "");
        }
    }
}
