/*
 * Binds the G-code, grate-risk, bridge-proposal and export-option settings to the UI. Each
 * property reads from the immutable `_settings` record and writes by passing a `with` copy to
 * `UpdateSettings`; most of these writes do not redraw. Setters clamp or validate their input.
 * Bridge suggestions go through a pending plan: `SuggestBridges` stores a plan and a preview via
 * `SetBridgePlan`, and `AcceptBridges` applies it through the session or `CancelBridgesCommand`
 * discards it. `ConfirmExportOptions` snapshots the settings first, so cancelling the dialog
 * restores them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using PelmeTix.Dxf;
using PelmeTix.Domain;
using PelmeTix.Editor;
using PelmeTix.Persistence;

namespace PelmeTix.App;

public sealed partial class MainViewModel : ObservableObject
{
    #region Nastaveni G-kodu

    /// <summary>Technologické tabulky pro režimy řezání a gravírování.</summary>
    public IReadOnlyList<GCodeTechRow> GCodeTechRows => _gcodeRows ??= new[]
    {
        new GCodeTechRow(L.T("Vnější obrys"), L.T("Obrys dílu"),
            () => _settings.GCodeOuter,
            t => UpdateSettings(s => s with { GCodeOuter = t }, false)),
        new GCodeTechRow(L.T("Otvor"), L.T("Otvory dílů"),
            () => _settings.GCodeHole,
            t => UpdateSettings(s => s with { GCodeHole = t }, false)),
        new GCodeTechRow(L.T("Malý otvor"), L.T("Otvory menší než nastavený průměr – obvykle pomaleji a s nižším výkonem"),
            () => _settings.GCodeSmallHole,
            t => UpdateSettings(s => s with { GCodeSmallHole = t }, false)),
        new GCodeTechRow(L.T("Zbytek a kostra"), L.T("Ořez zbytku plechu a řezy kostry"),
            () => _settings.GCodeLine,
            t => UpdateSettings(s => s with { GCodeLine = t }, false)),
        new GCodeTechRow(L.T("Gravírování"), L.T("Značení z výkresu, popisy kusů a zbytku"),
            () => _settings.GCodeMarking,
            t => UpdateSettings(s => s with { GCodeMarking = t }, false)),
    };

    /// <summary>Indexy odpovídají enumům GCodeCompensation a GCodeLeadType.</summary>
    public int GCodeCompensationIndex { get => (int)_settings.GCodeCompensation; set { var v = (GCodeCompensation)Math.Clamp(value, 0, 1); if (v != _settings.GCodeCompensation) UpdateSettings(s => s with { GCodeCompensation = v }, redraw: false); OnPropertyChanged(nameof(GCodeCompensationIndex)); } }
    /// <summary>
    /// Out-of-range indexes are clamped rather than rejected, so 5 becomes 1. The change
    /// notification is raised even when nothing was stored, so a bound selector snaps back to the
    /// stored value.
    /// </summary>
    public int GCodeLeadTypeIndex { get => (int)_settings.GCodeLeadType; set { var v = (GCodeLeadType)Math.Clamp(value, 0, 1); if (v != _settings.GCodeLeadType) UpdateSettings(s => s with { GCodeLeadType = v }, redraw: false); OnPropertyChanged(nameof(GCodeLeadTypeIndex)); } }

    /// <summary>
    /// Cut order allows three values (0–2). `GCodeStrips` is also notified because the visibility
    /// of the strip parameters depends on whether the order is `Strips`.
    /// </summary>
    public int GCodeOrderIndex { get => (int)_settings.GCodeOrder; set { var v = (GCodeCutOrder)Math.Clamp(value, 0, 2); if (v != _settings.GCodeOrder) UpdateSettings(s => s with { GCodeOrder = v }, redraw: false); OnPropertyChanged(nameof(GCodeOrderIndex)); OnPropertyChanged(nameof(GCodeStrips)); } }

    /// <summary>Viditelnost vlastních parametrů páskování.</summary>
    public bool GCodeStrips => _settings.GCodeOrder == GCodeCutOrder.Strips;
    /// <summary>
    /// Origin allows four values (0–3), clamped the same way as the other index properties.
    /// </summary>
    public int GCodeOriginIndex { get => (int)_settings.GCodeOrigin; set { var v = (GCodeOrigin)Math.Clamp(value, 0, 3); if (v != _settings.GCodeOrigin) UpdateSettings(s => s with { GCodeOrigin = v }, redraw: false); OnPropertyChanged(nameof(GCodeOriginIndex)); } }

    /// <summary>
    /// The getter formats the stored millimetre value through `_units`. The setter passes
    /// `SetLength` the range 0–1000, the current value and a function that builds the updated
    /// settings record.
    /// </summary>
    public string GCodeSmallHoleText { get => _units.FormatValue(_settings.GCodeSmallHoleDiameterMm); set => SetLength(value, 0, 1000, _settings.GCodeSmallHoleDiameterMm, mm => _settings with { GCodeSmallHoleDiameterMm = mm }); }
    public string GCodeOvercutText { get => _units.FormatValue(_settings.GCodeOvercutMm); set => SetLength(value, 0, 50, _settings.GCodeOvercutMm, mm => _settings with { GCodeOvercutMm = mm }); }
    public string GCodeLeadOutText { get => _units.FormatValue(_settings.GCodeLeadOutMm); set => SetLength(value, 0, 50, _settings.GCodeLeadOutMm, mm => _settings with { GCodeLeadOutMm = mm }); }
    /// <summary>
    /// Strip width has a minimum of 10, unlike the other length fields, which accept 0.
    /// </summary>
    public string GCodeStripWidthText { get => _units.FormatValue(_settings.GCodeStripWidthMm); set => SetLength(value, 10, 10_000, _settings.GCodeStripWidthMm, mm => _settings with { GCodeStripWidthMm = mm }); }
    /// <summary>
    /// The X and Y offsets are the only lengths here allowed to go negative, within ±100 000.
    /// </summary>
    public string GCodeOffsetXText { get => _units.FormatValue(_settings.GCodeOffsetXMm); set => SetLength(value, -100_000, 100_000, _settings.GCodeOffsetXMm, mm => _settings with { GCodeOffsetXMm = mm }); }
    public string GCodeOffsetYText { get => _units.FormatValue(_settings.GCodeOffsetYMm); set => SetLength(value, -100_000, 100_000, _settings.GCodeOffsetYMm, mm => _settings with { GCodeOffsetYMm = mm }); }

    /// <summary>
    /// A value is stored only if it parses, lies in 0–60 and differs from the current value by more
    /// than 1e-9. Whatever the outcome, notification is raised, so invalid text reverts to the
    /// stored value. The "0.###" format shows up to three decimals, so 2.5 displays as "2.5".
    /// </summary>
    public string GCodeCoolingSecondsText { get => _settings.GCodeCoolingSeconds.ToString("0.###", CultureInfo.CurrentCulture); set { if (UnitFormatter.TryParseNumber(value, out var v) && v is >= 0 and <= 60 && Math.Abs(v - _settings.GCodeCoolingSeconds) > 1e-9) UpdateSettings(s => s with { GCodeCoolingSeconds = v }, redraw: false); OnPropertyChanged(nameof(GCodeCoolingSecondsText)); } }
    /// <summary>
    /// Rapid feed accepts 100 to 1 000 000 and is shown without decimals, so 12000.4 displays as
    /// "12000".
    /// </summary>
    public string GCodeRapidText { get => _settings.GCodeRapidMmPerMin.ToString("0", CultureInfo.CurrentCulture); set { if (UnitFormatter.TryParseNumber(value, out var v) && v is >= 100 and <= 1_000_000 && Math.Abs(v - _settings.GCodeRapidMmPerMin) > 1e-9) UpdateSettings(s => s with { GCodeRapidMmPerMin = v }, redraw: false); OnPropertyChanged(nameof(GCodeRapidText)); } }

    /// <summary>Propal v těžišti obrysového kruhu místo okraje.</summary>
    public bool GCodeCenterPierce { get => _settings.GCodeCenterPierceCircles; set { if (value != _settings.GCodeCenterPierceCircles) { UpdateSettings(s => s with { GCodeCenterPierceCircles = value }, redraw: false); OnPropertyChanged(nameof(GCodeCenterPierce)); } } }

    /// <summary>Propal až za mikrospojem.</summary>
    public bool GCodePierceAfterJoint { get => _settings.GCodePierceAfterJoint; set { if (value != _settings.GCodePierceAfterJoint) { UpdateSettings(s => s with { GCodePierceAfterJoint = value }, redraw: false); OnPropertyChanged(nameof(GCodePierceAfterJoint)); } } }

    /// <summary>Slučovat shodné obrysy.</summary>
    public bool GCodeMergeIdentical { get => _settings.GCodeMergeIdentical; set { if (value != _settings.GCodeMergeIdentical) { UpdateSettings(s => s with { GCodeMergeIdentical = value }, redraw: false); OnPropertyChanged(nameof(GCodeMergeIdentical)); } } }

    /// <summary>
    /// Used after the post changes, when many settings can change at once. Rows are refreshed only
    /// if `GCodeTechRows` has already built them lazily.
    /// </summary>
    private void RefreshGCodeProperties()
    {
        // Raises change notification for each name listed in `GCodePropertyNames`.
        foreach (var name in GCodePropertyNames) OnPropertyChanged(name);
        if (_gcodeRows is not null) foreach (var row in _gcodeRows) row.Refresh();
    }

    public ICommand EditGCodePostCommand => _editGCodePost ??= new RelayCommand(EditGCodePost);

    /// <summary>
    /// The dialog returns null on cancel; otherwise it returns the edited post and a saved flag.
    /// The custom list is copied with `ToList`, so the list held by the current settings is not
    /// modified in place.
    /// </summary>
    private void EditGCodePost()
    {
        var current = _settings.ResolveGCodePost();
        var result = Ui.EditGCodePost(current, _settings.ToGCodeOptions(), _settings.GCodeCustomPosts);
        if (result is null) return;
        var (post, saved) = result.Value;
        var customs = _settings.GCodeCustomPosts.ToList();
        if (!saved)
        {
            // When not saved, the custom post matching the current name (case-insensitively) is
            // dropped and the default post is selected.
            customs.RemoveAll(c => string.Equals(c.Name, current.Name, StringComparison.OrdinalIgnoreCase));
            UpdateSettings(s => s with { GCodeCustomPosts = customs, GCodePostName = GCodePost.Default.Name }, redraw: false);
        }
        else
        {
            // Saving replaces any custom post with the same name (case-insensitively), so names
            // stay unique in the list.
            customs.RemoveAll(c => string.Equals(c.Name, post.Name, StringComparison.OrdinalIgnoreCase));
            customs.Add(post);
            UpdateSettings(s => s with { GCodeCustomPosts = customs, GCodePostName = post.Name }, redraw: false);
        }
        RefreshGCodeProperties();
    }

    /// <summary>
    /// Lengths are converted from mm to metres with one decimal, so 12345 mm shows as "12.3".
    /// </summary>
    internal static string GCodeSummary(GCodeExportResult result)
    {
        var st = result.Stats;
        var span = TimeSpan.FromSeconds(st.Seconds);
        // Hours appear only from one hour upward: 3725 s gives "1:02:05", while 125 s gives
        // "2:05".
        var time = span.TotalHours >= 1 ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}" : $"{span.Minutes}:{span.Seconds:00}";
        return L.T("Řez {0} m, propalů {1}, přejezdy {2} m, odhad času {3}",
            (st.CutLengthMm / 1000).ToString("0.0", CultureInfo.CurrentCulture),
            st.Pierces,
            (st.RapidLengthMm / 1000).ToString("0.0", CultureInfo.CurrentCulture),
            time);
    }
    /// <summary>
    /// Maps each placement id to the joints proposed for it; it is null while no plan is pending.
    /// </summary>
    public IReadOnlyDictionary<Guid, IReadOnlyList<MicroJoint>> BridgePreview => _bridgePreview;
    public bool BridgePreviewActive => _bridgePlan is not null;
    public bool CanSuggestBridges => HasGrateRisk && !BridgePreviewActive && !IsNesting;

    /// <summary>
    /// Passing null clears both the plan and its preview. Otherwise each proposal's joints are
    /// repeated for every placement id it lists. `ToDictionary` throws if a placement id appears in
    /// more than one proposal, so ids must be unique across the plan.
    /// </summary>
    private void SetBridgePlan(IReadOnlyList<BridgeProposal> plan)
    {
        _bridgePlan = plan;
        _bridgePreview = plan is null
            ? null
            : plan.SelectMany(p => p.PlacementIds.Select(id => (id, p.Joints))).ToDictionary(x => x.id, x => x.Joints);
        OnPropertyChanged(nameof(BridgePreview));
        OnPropertyChanged(nameof(BridgePreviewActive));
        OnPropertyChanged(nameof(CanSuggestBridges));
        // The canvas is told to redraw so the proposed joints appear or disappear.
        CanvasContentChanged?.Invoke(this, EventArgs.Empty);
        // Makes WPF re-evaluate `CanExecute`, so Accept and Cancel enable or disable at once.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Applying is allowed only while the project is editable and a plan is pending.
    /// </summary>
    public ICommand AcceptBridgesCommand => _acceptBridges ??= new RelayCommand(AcceptBridges, () => IsEditable && _bridgePlan is not null);

    public ICommand CancelBridgesCommand => _cancelBridges ??= new RelayCommand(() =>
    {
        SetBridgePlan(null);
        StatusText = L.T("Návrh můstků zrušen.");
    }, () => _bridgePlan is not null);

    public string GrateRiskText { get => _grateRiskText; private set => Set(ref _grateRiskText, value); }

    /// <summary>Rošt potvrdil, že na stole jsou kusy, které po samostatném vyříznutí propadnou nebo se převrátí.</summary>
    public bool HasGrateRisk
    {
        get => _hasGrateRisk;
        // `CanSuggestBridges` depends on this value, so it is notified when `Set` reports a
        // change.
        private set { if (Set(ref _hasGrateRisk, value)) OnPropertyChanged(nameof(CanSuggestBridges)); }
    }

    /// <summary>
    /// Recomputes the grate warning for the current sheet. A pending plan is dropped while nesting
    /// runs, because the placements it refers to may change.
    /// </summary>
    private void RefreshGrateRisk()
    {
        if (IsNesting && _bridgePlan is not null)
            SetBridgePlan(null);
        // There is no analysis while nesting or when the grate is hidden; the text is then cleared
        // and the risk reset.
        var sheet = IsNesting || !Settings.ShowGrate ? null : CurrentSheet;
        var stock = sheet is null ? null : CurrentStock;
        if (sheet is null || stock is null)
        {
            GrateRiskText = "";
            HasGrateRisk = false;
            // Raised explicitly because `HasGrateRisk` notifies only when its value changes.
            OnPropertyChanged(nameof(CanSuggestBridges));
            return;
        }
        var support = TableSupport.Analyze(State, sheet, Settings.ToGrate(stock.WidthMm, stock.HeightMm));
        int falls = 0, tips = 0;
        foreach (var placement in sheet.Placements)
        {
            // Placements missing from the analysis or judged stable are skipped.
            if (!support.TryGetValue(placement.Id, out var ps) || ps.State == SupportState.Stable) continue;
            var part = State.FindPart(placement.PartId);
            // Parts that already have micro-joints are not counted as at risk.
            if (part is null || !part.MicroJoints.IsEmpty) continue;
            // Every unstable state other than falling through counts as tipping. For example, two
            // falling and one tipping placement give "2 propadne · 1 se převrátí".
            if (ps.State == SupportState.FallsThrough) falls++;
            else tips++;
        }
        HasGrateRisk = falls + tips > 0;
        GrateRiskText = falls + tips == 0
            ? L.T("Rošt: díly leží stabilně")
            : L.T("Rošt: {0} propadne · {1} se převrátí", falls, tips);
    }

    public ICommand ToggleGrateCommand => _toggleGrate ??= new RelayCommand(() =>
    {
        // Redraws so the grate becomes visible, then recomputes the risk, which depends on
        // `ShowGrate`.
        UpdateSettings(s => s with { ShowGrate = !s.ShowGrate }, redraw: true);
        RefreshGrateRisk();
    });

    /// <summary>
    /// Requires at least one sheet to plan over.
    /// </summary>
    public ICommand SuggestBridgesCommand => _suggestBridges ??= new RelayCommand(SuggestBridges, () => IsEditable && !IsNesting && State.Layout.Sheets.Count > 0);

    private void SuggestBridges()
    {
        if (IsNesting) return;
        // The planner receives a function that builds the grate for each stock's size.
        var plan = BridgePlanner.Plan(State, stock => Settings.ToGrate(stock.WidthMm, stock.HeightMm));
        if (plan.Count == 0)
        {
            StatusText = L.T("Rošt: všechny díly leží stabilně, nebo už mají můstky.");
            return;
        }
        // The counts are kept in fields because `AcceptBridges` repeats them in its confirmation
        // and status texts.
        _bridgeFalls = plan.Where(p => p.State == SupportState.FallsThrough).Sum(p => p.PlacementIds.Count);
        _bridgeTips = plan.Where(p => p.State != SupportState.FallsThrough).Sum(p => p.PlacementIds.Count);
        SetBridgePlan(plan);
        StatusText = L.T("Návrh můstků: {0} dílů ({1} propadlo, {2} se převracelo) – zkontrolujte žluté body na plechu a potvrďte „Přijmout můstky“ (nebo „Zrušit návrh“).", _bridgeFalls + _bridgeTips, _bridgeFalls, _bridgeTips);
    }

    /// <summary>
    /// Copies the plan into a local variable first, because `SetBridgePlan(null)` clears the field
    /// afterwards.
    /// </summary>
    private void AcceptBridges()
    {
        var plan = _bridgePlan;
        if (plan is null) return;
        if (!Ui.Confirm(L.T("Návrh můstků – zkontrolujte"),
            L.T("Program navrhl můstky u {0} dílů ({1} by po vyříznutí propadlo, {2} by se převrátilo).\n\nJe to jen pomůcka: rošt stolu je počítán zjednodušeně (lamely a příčné nosníky, bez zubů) a skutečnou stabilitu dílů i vhodné místo můstků musí zkontrolovat obsluha. Za správnost a bezpečnost řezu odpovídá uživatel, ne program.\n\nPřidat navržené můstky? Jdou vrátit krokem Zpět.", _bridgeFalls + _bridgeTips, _bridgeFalls, _bridgeTips)))
            return;
        // If `Execute` returns false, the view is reloaded from the session. The plan is cleared
        // either way.
        if (!Session.Execute(L.T("Navrhnout můstky (rošt)"), s => BridgePlanner.Apply(s, plan)))
            RefreshFromSession();
        SetBridgePlan(null);
        StatusText = L.T("Rošt: můstky přidány u {0} rizikových kusů (jen těm, ostatní kusy dílu zůstaly bez nich; díl s můstky je v seznamu zvlášť) – v protokolu jsou označené ke kontrole.", _bridgeFalls + _bridgeTips);
    }

    /// <summary>
    /// Clamped to 0–2.
    /// </summary>
    public int SheetOrientationIndex { get => (int)_settings.ExportSheetOrientation; set { var o = (SheetOrientation)Math.Clamp(value, 0, 2); if (o != _settings.ExportSheetOrientation) UpdateSettings(s => s with { ExportSheetOrientation = o }, redraw: false); OnPropertyChanged(nameof(SheetOrientationIndex)); } }

    /// <summary>Orientace plechu do exportů – rozhoduje nastavení.</summary>
    internal SheetOrientation ExportOrientation => _settings.ExportSheetOrientation;

    /// <summary>Export rozvržení do LXDS jako nest.</summary>
    public bool LxdsAsNest
    {
        get => _settings.LxdsAsNest;
        // Notifies only on a real change, like the other boolean settings.
        set { if (value != _settings.LxdsAsNest) { UpdateSettings(s => s with { LxdsAsNest = value }, redraw: false); OnPropertyChanged(nameof(LxdsAsNest)); } }
    }

    /// <summary>Ptát se před exportem na volby exportu.</summary>
    public bool LxdsAskBeforeExport
    {
        get => _settings.LxdsAskBeforeExport;
        set { if (value != _settings.LxdsAskBeforeExport) { UpdateSettings(s => s with { LxdsAskBeforeExport = value }, redraw: false); OnPropertyChanged(nameof(LxdsAskBeforeExport)); } }
    }

    /// <summary>Dialog voleb před exportem – true = exportovat.</summary>
    internal bool ConfirmExportOptions(bool settingsOnly = false)
    {
        // The snapshot is taken before the CypCut preset is applied, so cancelling also undoes the
        // preset.
        var before = _settings;
        if (_settings.ExportTarget == ExportTarget.CypCut)
            ApplyExportPresetForProject();
        // A normal export skips the dialog when asking is turned off. Any preset has already been
        // applied by then.
        if (settingsOnly == false && !_settings.LxdsAskBeforeExport)
            return true;
        // Counts parts (not placements) that carry micro-joints, to show in the dialog.
        var bridged = State.Parts.Count(p => !p.MicroJoints.IsEmpty);
        var choice = Ui.AskExportOptions(_settings.ExportTarget == ExportTarget.CypCut, bridged, settingsOnly);
        switch (choice)
        {
            case LxdsDialogChoice.Export: return true;
            // Choosing to edit bridges switches the editor into bridge mode and stops the export.
            case LxdsDialogChoice.EditBridges: BridgeEditMode = true; return false;
            // Any other choice restores the snapshot. An empty property name tells WPF bindings to
            // refresh every property.
            default: UpdateSettings(_ => before, redraw: false); OnPropertyChanged(string.Empty); return false;
        }
    }

    /// <summary>
    /// Settings-only mode always shows the dialog, whatever the ask flag says, and its result is
    /// ignored.
    /// </summary>
    public ICommand ExportOptionsCommand => _exportOptions ??= new RelayCommand(() => ConfirmExportOptions(settingsOnly: true));

    public bool ExportLxds { get => _settings.ExportLxds; set { if (value != _settings.ExportLxds) { UpdateSettings(s => s with { ExportLxds = value }, redraw: false); OnPropertyChanged(nameof(ExportLxds)); } } }

    #endregion

    #region Nájezdy a kompenzace

    /// <summary>
    /// Lead length accepts 0–50; clearance, on the next line, accepts 0–20.
    /// </summary>
    public string LeadLengthText { get => _units.FormatValue(_settings.LeadLengthMm); set => SetLength(value, 0, 50, _settings.LeadLengthMm, mm => _settings with { LeadLengthMm = mm }); }
    public string LeadClearanceText { get => _units.FormatValue(_settings.LeadClearanceMm); set => SetLength(value, 0, 20, _settings.LeadClearanceMm, mm => _settings with { LeadClearanceMm = mm }); }
    /// <summary>
    /// Compensation is shown with at least two decimals even when the unit setting uses fewer, so
    /// 0.15 mm displays as "0.15". Stored values are rounded to 3 decimals in mm, so 0.12345
    /// becomes 0.123.
    /// </summary>
    public string CompensationText { get { var v = _units.FromMm(_settings.CompensationMm); return v.ToString("F" + Math.Max(2, _units.Decimals), CultureInfo.CurrentCulture); } set => SetLength(value, 0, 5, _settings.CompensationMm, mm => _settings with { CompensationMm = Math.Round(mm, 3) }); }
    #endregion
}
