/*
 * Holds the main view model's workflow helpers. It defines the static option lists the view binds
 * its pickers to. RefreshWorkflow recomputes the per-step done flags, summaries, sheet estimate,
 * export warning and hints from one snapshot of State. RefreshPreview rebuilds the orientation
 * tiles for the properties part. The rest are command handlers and can-execute predicates: most
 * editing commands depend on IsEditable, file and nesting work is passed as async delegates to
 * Fire, and edits go through Session.Execute under a named undo entry. RefreshWorkflow reads
 * _lastExportText, _currentStep and IsNesting, so it has to run again after any of them changes,
 * as NoteExport does.
 */
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Editor;
using PelmeTix.Geometry;
using PelmeTix.Nesting;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace PelmeTix.App;

public sealed partial class MainViewModel : ObservableObject
{
    private static readonly string ProjectFilter = L.T("Projekt ALVOVIK (*.telrovik)|*.telrovik|Všechny soubory (*.*)|*.*");
    private static readonly string ProjectOpenFilter = L.T("Projekt ALVOVIK nebo zakázka NFB (*.telrovik; *.nest; *.nfb)|*.telrovik;*.nest;*.nfb|Všechny soubory (*.*)|*.*");
    private static readonly string DxfFilter = L.T("Výkres DXF (*.dxf)|*.dxf|Všechny soubory (*.*)|*.*");
    public static readonly string ShortcutsText = L.T("Soubor\n  Ctrl+N        Nový projekt\n  Ctrl+O        Otevřít projekt\n  Ctrl+S        Uložit\n  Ctrl+Shift+S  Uložit jako\n  Ctrl+I        Importovat DXF\n  Ctrl+E        Exportovat DXF\n\nÚpravy (na plechu)\n  Ctrl+Z / Ctrl+Y   Zpět / Znovu\n  Delete            Odebrat vybrané díly z plechu\n  Ctrl+A            Vybrat vše na plechu\n  Ctrl+C / Ctrl+V   Kopírovat / vložit na pozici kurzoru\n  Ctrl+D            Duplikovat\n  R / Shift+R       Otočit o krok rotace dílu (proti / po směru hodin)\n  < / >             Otočit vybrané díly (proti / po směru hodin)\n  M                 Zrcadlit (jen pokud je u dílu povoleno)\n  L                 Zamknout / odemknout\n  Šipky             Posun vybraných dílů o krok (Shift = 10×); bez výběru ← → = předchozí / další plech\n  Esc               Zrušit výběr / tažení\n\nZobrazení\n  F                 Přizpůsobit plech oknu\n  F11               Velký náhled plechu (skrýt boční panely)\n  Kolečko myši      Zoom ke kurzoru; oddálení pod celý plech = mřížka všech plechů\n  + / −             Přiblížit / oddálit\n  Mezerník + táhnout, prostřední tlačítko   Posun pohledu\n  Z + táhnout       Zoom okno\n  PageUp / PageDown Předchozí / další plech\n\nVýběr\n  Klik              Vybrat díl (Ctrl/Shift = přidat)\n  Táhnout zleva doprava   Vybrat díly celé uvnitř obdélníku\n  Táhnout zprava doleva   Vybrat díly protnuté obdélníkem\n  Přetažení dílu ze seznamu na plech = ruční umístění\n\nNesting\n  F5                Spustit automatický nesting\n  Stop              Zastavit a ponechat nejlepší řešení");

    public static string[] GCodeCompensationChoices { get; } = new[] { L.T("V programu (dráha posunutá o kompenzaci)"), L.T("Řízením (G41 / G42, hodnota ve stroji)") };
    public static string[] GCodeLeadTypeChoices { get; } = new[] { L.T("Úsečka kolmo k obrysu"), L.T("Oblouk tečně k obrysu") };
    public static string[] GCodeOrderChoices { get; } = new[] { L.T("Po pásech cik-cak (méně přejezdů)"), L.T("Vždy nejbližší díl"), L.T("Jak jsou naskládané") };
    public static string[] GCodeOriginChoices { get; } = new[] { L.T("Vlevo dole"), L.T("Vlevo nahoře"), L.T("Vpravo dole"), L.T("Vpravo nahoře") };
    /// <summary>
    /// Gathers the names of the G-code bound properties in one array; nameof keeps the entries in
    /// step with renames, but a new G-code property is only part of this group if it is added here.
    /// </summary>
    private static readonly string[] GCodePropertyNames = new[] { nameof(ExportGCode), nameof(ExportWithTechnology), nameof(GCodePostNames), nameof(GCodePostName), nameof(GCodePostInfo), nameof(GCodeCompensationIndex), nameof(GCodeLeadTypeIndex), nameof(GCodeOrderIndex), nameof(GCodeStrips), nameof(GCodeOriginIndex), nameof(GCodeSmallHoleText), nameof(GCodeOvercutText), nameof(GCodeLeadOutText), nameof(GCodeStripWidthText), nameof(GCodeOffsetXText), nameof(GCodeOffsetYText), nameof(GCodeCoolingSecondsText), nameof(GCodeRapidText), nameof(GCodeCenterPierce), nameof(GCodePierceAfterJoint), nameof(GCodeMergeIdentical) };
    public static readonly string AllOrdersChoice = L.T("(všechny zakázky)");
    public static readonly string NoOrderChoice = L.T("(bez zakázky)");
    public static IReadOnlyList<string> MirrorChoices { get; } = [L.T("Bez zrcadlení"), L.T("Horizontálně"), L.T("Vertikálně")];
    /// <summary>
    /// Holds one entry per palette colour, numbered from 1, so list index i matches palette entry
    /// i; a palette of three colours gives entries 1, 2 and 3.
    /// </summary>
    public static IReadOnlyList<string> ColorChoices { get; } = Enumerable.Range(1, ProjectOperations.Palette.Count).Select(i => L.T("Barva {0}", i)).ToList();
    public static string[] SheetOrientationChoices { get; } = [L.T("Jak je naskládáno"), L.T("Na šířku (delší strana v ose X)"), L.T("Na výšku (delší strana v ose Y)")];
    public static string[] CompensationOuterChoices { get; } = [L.T("Ven z dílu (obvyklé)"), L.T("Dovnitř do dílu")];
    public static string[] CompensationHolesChoices { get; } = [L.T("Do otvoru (obvyklé)"), L.T("Do materiálu dílu")];
    public static string[] CutDirectionChoices { get; } = [L.T("Obrys po směru hodin, otvory proti"), L.T("Obrys proti směru hodin, otvory po směru")];
    public static string[] CutOrderChoices { get; } = [L.T("Jak jsou naskládané"), L.T("Od spodu nahoru"), L.T("Shora dolů"), L.T("Zleva doprava"), L.T("Zprava doleva"), L.T("Od středu plechu ven"), L.T("Od okrajů ke středu")];
    /// <summary>
    /// Builds 14 numbered layers, each coloured from LayerColors[i - 1], so LayerColors needs at
    /// least 14 entries or type initialisation fails. Two entries with a null brush follow, giving
    /// 16 choices in total; the last two have no colour swatch.
    /// </summary>
    public static IReadOnlyList<LxdsLayerChoice> LxdsLayerChoices { get; } = Enumerable.Range(1, 14).Select(i => new LxdsLayerChoice(L.T("Vrstva {0}", i), LayerBrush(LxdsExporter.LayerColors[i - 1]))).Append(new LxdsLayerChoice(L.T("Process First (napřed)"), null)).Append(new LxdsLayerChoice(L.T("Process Last (nakonec)"), null)).ToList();
    public static string[] MicroJointModeChoices { get; } = [L.T("Pevný počet na díl"), L.T("Podle délky obvodu")];
    public static string[] LeadPlacementChoices { get; } = [L.T("Automaticky (nejdelší úsek)"), L.T("Přednostně na ploše (rovný úsek)"), L.T("Přednostně na rádiusu (oblouk)")];
    private static readonly TimeSpan AbandonAfterCancel = TimeSpan.FromSeconds(10);
    private static readonly string CsvFilter = L.T("Protokol CSV (*.csv)|*.csv");
    public static IReadOnlyList<string> EngraveLabelChoices { get; } = [L.T("Název dílu"), L.T("Název + číslo kusu"), L.T("Jen číslo kusu")];
    public static IReadOnlyList<string> SkeletonCutChoices { get; } = [L.T("1 řez (na půlky)"), L.T("2 řezy (po třetinách)"), L.T("3 řezy (po čtvrtinách)")];
    public static IReadOnlyList<string> SkeletonCutDirectionChoices { get; } = [L.T("napříč"), L.T("po délce"), L.T("napříč i po délce")];
    private static readonly TimeSpan AutoUpdateInterval = TimeSpan.FromHours(6);
    public static IReadOnlyList<string> RemnantTargetChoices { get; } = [L.T("do plechů projektu (krok 2)"), L.T("do skladu plechů"), L.T("jako DXF do složky…")];
    public static IReadOnlyList<string> StepTitles { get; } = [L.T("Díly"), L.T("Plechy a mezery"), "Nesting", "Export"];

    private void RefreshWorkflow()
    {
        // State is read once, so every summary below comes from the same snapshot even if the
        // session changes during the refresh.
        var state = State;
        var culture = CultureInfo.CurrentCulture;
        // Hidden parts are excluded from every count below. Step 1 needs a visible part and a
        // positive total quantity, so two visible parts that both have quantity 0 leave it not
        // done.
        var active = state.Parts.Where(q => !q.Hidden).ToList();
        int totalActive = active.Sum(q => q.Quantity);
        HasParts = state.Parts.Count > 0;
        Step1Done = active.Count > 0 && totalActive > 0;
        Step1Summary = state.Parts.Count == 0 ? L.T("zatím žádné díly") : L.T("{0} dílů · {1} ks", active.Count, totalActive);
        if (active.Count > 0) { Step1Summary += " · " + L.T("otáčení {0}/{1}", active.Count(q => q.Rotation.IsRotationAllowed), active.Count); }
        if (active.Count == 0) { Step2Summary = "–"; }
        else
        {
            int rotatableParts = active.Count(q => q.Rotation.IsRotationAllowed);
            int mirrorableParts = active.Count(q => q.Mirror.IsAnyAllowed);
            Step2Summary = L.T("rotace {0}/{1} · zrcadlení {2}/{3}", rotatableParts, active.Count, mirrorableParts, active.Count);
        }
        var stocks = state.SheetStocks;
        Step3Done = stocks.Count > 0;
        // The unit word takes three forms: the first for 1, the second for 2–4 and the third for 5
        // or more, so 3 stocks use the middle form. A remnant count in parentheses is added only
        // when some stock is a remnant, and a common-line suffix only when that option is on.
        Step3Summary = stocks.Count == 0 ? L.T("chybí formát plechu") : L.T("{0} {1}{2} · mezera {3}", stocks.Count, stocks.Count == 1 ? L.T("formát") : stocks.Count < 5 ? L.T("formáty") : L.T("formátů"), stocks.Any(x => x.IsRemnant) ? L.T(" ({0} zbyt.)", stocks.Count(x => x.IsRemnant)) : "", _units.Format(state.Technology.NestingSpacingMm)) + (state.Technology.CommonLineCutting ? L.T(" · společný řez") : "");
        var metrics = LayoutAnalysis.ComputeMetrics(state);
        // Nesting counts as done only when at least one sheet exists, at least one piece is
        // required, and every required piece is placed.
        Step4Done = metrics.SheetCount > 0 && metrics.Placed >= metrics.Required && metrics.Required > 0;
        // A running nesting wins over the metrics, so the summary shows progress text even when an
        // older layout has sheets.
        Step4Summary = IsNesting ? L.T("probíhá výpočet…") : metrics.SheetCount == 0 ? L.T("nespuštěno") : L.T("{0} pl. · {1}/{2} ks · {3}", metrics.SheetCount, metrics.Placed, metrics.Required, metrics.Utilization.ToString("P0", culture));
        // Export state is tracked only by _lastExportText being non-empty; before that, the text
        // shows "ready" once any sheet exists.
        Step5Summary = string.IsNullOrEmpty(_lastExportText) ? ((metrics.SheetCount > 0) ? L.T("připraveno k exportu") : "–") : L.T("exportováno");
        RefreshJobEstimate(state, metrics);
        Step5Done = !string.IsNullOrEmpty(_lastExportText);
        MarginMm = state.Technology.SheetMarginMm;
        OnPropertyChanged(nameof(IsFast));
        var partArea = active.Sum(q => q.Geometry.AreaMm2 * q.Quantity);
        // The sheet estimate uses only the stock with the highest Priority; ties keep whichever
        // comes first in the stock list.
        var firstSheet = stocks.OrderByDescending(s => s.Priority).FirstOrDefault();
        if (firstSheet is null || partArea <= 0)
        { SheetEstimateText = ""; }
        else
        {
            var margin = state.Technology.SheetMarginMm;
            // The margin is removed from both sides of each axis and clamped at zero. For a
            // 3000×1500 sheet with a 10 mm margin this gives 2980×1480 = 4,410,400 mm²; parts
            // totalling 10,000,000 mm² then round up from 2.27 to 3 sheets.
            var usableArea = Math.Max(0, firstSheet.WidthMm - 2*margin) * Math.Max(0, firstSheet.HeightMm - 2*margin);
            int estimatedSheets = usableArea > 0 ? (int)Math.Ceiling(partArea / usableArea) : 0;
            var plural = estimatedSheets == 1 ? L.T("plech") : estimatedSheets < 5 ? L.T("plechy") : L.T("plechů");
            // Zero usable area means the margins consume the whole sheet, so the estimate turns
            // into a warning instead of a count of 0.
            SheetEstimateText = estimatedSheets > 0 ? L.T("Odhad: asi {0} {1}.", estimatedSheets, plural) : L.T("Okraj je větší než plech!");
            SheetEstimateDetail = L.T("Plocha všech kusů: {0} m²\n", (partArea/1e6).ToString("0.###", culture)) + L.T("Využitelná plocha formátu {0}: {1} m²\n", firstSheet.Name, (usableArea/1e6).ToString("0.###", culture)) + (estimatedSheets > 0 ? L.T("Teoretické minimum: {0} {1} (skutečný počet určí nesting)", estimatedSheets, plural) : L.T("Okraj je větší než plech!"));
        }
        var issues = new List<string>();
        // At most one issue is reported. "Nothing placed" is checked first, so the collision check
        // on Sheets only runs when a layout exists.
        if (metrics.SheetCount == 0) { issues.Add(L.T("Zatím není nic rozmístěno – spusťte nesting v kroku 3.")); }
        else if (Sheets.Count(s => s.HasProblem) > 0) { issues.Add(L.T("Některý plech obsahuje kolizi nebo nedodrženou mezeru (červeně).")); }
        ExportWarning = string.Join("\n", issues);
        OnPropertyChanged(nameof(UnplacedText));
        // The hint depends on the current step and, on the nesting step, on whether a run is in
        // progress; an unknown step gives an empty hint.
        StepHint = _currentStep switch { StepParts => state.Parts.Count == 0 ? L.T("Klikněte na „Vybrat soubory…“ a vyberte výkresy dílů.") : L.T("Napište, kolik kusů chcete. Červený díl má chybu."), StepSheets => L.T("Vyberte plechy, ze kterých se bude řezat."), StepNesting => IsNesting ? L.T("Počítám… Tlačítko „Stop“ výpočet ukončí.") : L.T("Klikněte na „Spustit nesting“."), StepExport => L.T("Vyberte formát a klikněte na „Exportovat“."), _ => "" };
        StepHintDetail = _currentStep switch
        {
            StepParts => state.Parts.Count == 0 ? L.T("Importujte díly ze souborů DXF, SVG nebo LightBurn (tlačítko „Vybrat soubory…“ nebo přetažením souborů do okna). U každého dílu nastavte počet kusů.") : L.T("Zkontrolujte díly, počty kusů a otáčení. Díl s chybou importu je červeně – vyberte ho a podívejte se na náhled."),
            StepSheets => L.T("Zaškrtněte plechy, které máte, a nastavte jejich počet. Zbytky plechu načtěte z DXF. Vpravo nastavte mezeru mezi díly a okraj plechu."),
            StepNesting => IsNesting ? L.T("Probíhá výpočet. „Stop“ ponechá nejlepší dosavadní řešení.") : L.T("Spusťte nesting. Výsledek můžete upravit myší: tažení, R otočit, M zrcadlit, Delete odebrat, díl ze seznamu přetáhnout na plech."),
            StepExport => L.T("Zaškrtněte plechy a exportujte je hromadně do DXF. Zbytky plechu můžete uložit do skladu, projekt pro pozdější úpravy."),
            _ => null
        };
        // Steps before export point to the next title; the export step shows a finishing label
        // instead.
        NextStepText = _currentStep < StepExport ? L.T("Další: {0} ›", StepTitles[_currentStep + 1]) : L.T("Hotovo");
    }

    /// <summary>
    /// Rebuilds the orientation tiles for PropertiesPart: every allowed angle, crossed with no
    /// mirror plus each mirror the part permits.
    /// </summary>
    private void RefreshPreview()
    {
        var part = PropertiesPart;
        // The comparison is taken before PreviewPart is assigned, so it compares the new part with
        // the previously previewed one.
        bool changed = part != _previewPart;
        PreviewPart = part;
        // When the part is unchanged and the first tile already belongs to it, the list and the
        // title and angle notifications are left as they are.
        if (!changed && part != null && Orientations.Count > 0 && Orientations[0].Part == part) { return; }
        OnPropertyChanged(nameof(PreviewAngle));
        OnPropertyChanged(nameof(OrientationsTitle));
        Orientations.Clear();
        if (part is null) { return; }
        var allowed = part.Rotation.GetAllowedAngles();
        // Long angle lists are thinned with a stride of ceil(count / 12), keeping indices
        // divisible by it. 36 angles use stride 3 and keep 12; 25 angles also use stride 3 and
        // keep 9 (indices 0, 3, …, 24).
        if (allowed.Count > 12) { int stride = (int)Math.Ceiling(allowed.Count / 12.0); allowed = allowed.Where((_, i) => i % stride == 0).ToList(); }
        // The preferred angle is normalised so it can match the allowed angles. Only the
        // unmirrored tile within 1e-6 of it is flagged as current.
        var current = RotationPolicy.Normalize(part.Rotation.PreferredAngle);
        // No mirror is always first, so the tiles are grouped by mirror mode and then by angle.
        var mirrors = new List<MirrorMode> { MirrorMode.None };
        if (part.Mirror.AllowHorizontal) { mirrors.Add(MirrorMode.Horizontal); }
        if (part.Mirror.AllowVertical) { mirrors.Add(MirrorMode.Vertical); }
        var culture = CultureInfo.CurrentCulture;
        foreach (var m in mirrors)
        {
            foreach (var a in allowed)
            {
                // The suffix marks the mirror mode on the label, for example "90° ⇋" for a
                // horizontally mirrored tile.
                string suffix = m == MirrorMode.Horizontal ? " ⇋" : m == MirrorMode.Vertical ? " ⇵" : "";
                string label = a.ToString("0.#", culture) + "°" + suffix;
                Orientations.Add(new OrientationPreview(part, a, m, label, m == MirrorMode.None && Math.Abs(a - current) < 1e-6));
            }
        }
    }

    public string OrientationsTitle
    {
        get
        {
            if (_previewPart is not null)
            {
                if (_previewPart.Rotation.Mode == RotationMode.Free) { return L.T("Povolené orientace (libovolný úhel – ukázka)"); }
                // The count uses the full angle list, not the thinned one shown as tiles,
                // multiplied by one plus each allowed mirror. Four angles with both mirrors
                // allowed give 12. Free rotation shows a sample note instead of a count.
                return L.T("Povolené orientace ({0})", _previewPart.Rotation.GetAllowedAngles().Count * (1 + (_previewPart.Mirror.AllowHorizontal ? 1 : 0) + (_previewPart.Mirror.AllowVertical ? 1 : 0)));
            }
            return L.T("Povolené orientace");
        }
    }

    /// <summary>
    /// Returns the value when all given parts agree on it, and null for an empty list or mixed
    /// values; Distinct uses T's default equality.
    /// </summary>
    private static T? CommonValue<T>(Func<Part, T> f, IReadOnlyList<Part> parts) where T : struct
    {
        if (parts.Count <= 0 || parts.Select(f).Distinct().Count() != 1) { return null; }
        return f(parts[0]);
    }

    /// <summary>
    /// Storing the text and refreshing at once updates the export step's done flag and summary.
    /// </summary>
    private void NoteExport(string text) { LastExportText = text; RefreshWorkflow(); }
    private bool CanNewProject() => IsEditable;
    private void OnOpenProject() => Fire(() => OpenProjectAsync(null));
    private bool CanOpenProject() => IsEditable;
    private void OnOpenRecentProject(string? p) { if (p is not null) { Fire(() => OpenProjectAsync(p)); } }
    private bool CanOpenRecentProject(string? a) => IsEditable;
    private void OnSave() => Fire(() => SaveAsync(saveAs: false));
    private bool CanSave() => IsEditable;
    private void OnSaveAs() => Fire(() => SaveAsync(saveAs: true));
    private bool CanSaveAs() => IsEditable;
    private void OnImportDxf() => Fire(() => ImportDxfAsync(null));
    private bool CanImportDxf() => IsEditable;
    private void OnImportPartList() => Fire(() => ImportPartListAsync(null));
    private bool CanImportPartList() => IsEditable;
    private bool HasAnyParts() => State.Parts.Count > 0;
    private bool CanEditSeveralParts() => IsEditable && State.Parts.Count > 1;
    private bool CanEditParts() => IsEditable;
    private bool CanAddParts() => IsEditable;
    /// <summary>
    /// The default quantity passed to the drawing editor is raised to at least 1.
    /// </summary>
    private void OnDrawPart() => Ui.OpenDrawing(_units, Math.Max(1, _settings.DefaultQuantity), AddDrawnParts, true);
    private bool CanDrawPart() => IsEditable;
    /// <summary>
    /// Export checks IsBusy rather than IsEditable and needs at least one laid-out sheet.
    /// </summary>
    private bool CanExportSheets() => !IsBusy && State.Layout.Sheets.Count > 0;
    private bool CanUsePropertiesPart() => !IsBusy && PropertiesPart != null;
    private bool CanEditPropertiesPart() => IsEditable && PropertiesPart != null;
    private bool HasPropertiesPart() => PropertiesPart != null;
    private void OnUndo() => Session.Undo();
    private bool CanUndo() => IsEditable && Session.CanUndo;
    private void OnRedo() => Session.Redo();
    private bool CanRedo() => IsEditable && Session.CanRedo;
    /// <summary>
    /// Selects the visible placements of the current sheet, replacing the current selection. A
    /// placement whose part is not found compares null with false and is skipped. Without a current
    /// sheet the selection becomes empty.
    /// </summary>
    private void OnSelectAll() => SetSelection(CurrentSheet?.Placements.Where(p => State.FindPart(p.PartId)?.Hidden == false).Select(p => p.Id) ?? Enumerable.Empty<Guid>(), additive: false);
    private bool IsVisiblePlacement(Placement p) => State.FindPart(p.PartId)?.Hidden == false;
    private bool HasCurrentSheet() => CurrentSheet != null;
    private bool HasSelection() => Selection.Count > 0;
    private bool CanPaste() => IsEditable && _clipboard.Count > 0;
    private bool CanEditSelection() => IsEditable && Selection.Count > 0;
    /// <summary>
    /// The sign passed to RotateSelection is the only difference between the two rotate handlers.
    /// </summary>
    private void OnRotateLeft() => RotateSelection(-1);
    private void OnRotateRight() => RotateSelection(1);
    private void OnMirrorHorizontal() => MirrorSelection(MirrorMode.Horizontal);
    private void OnMirrorVertical() => MirrorSelection(MirrorMode.Vertical);
    private void OnMirrorPartShape(List<Guid> ids)
    {
        if (ids == null || ids.Count == 0 || !IsEditable) { return; }
        // All listed parts are mirrored in one undoable step named with their count.
        Session.Execute(L.T("Zrcadlit tvar {0} dílů", ids.Count), s => ProjectOperations.MirrorPartGeometry(s, ids));
        StatusText = L.T("Tvar dílu je zrcadlený (levý ↔ pravý). Už umístěné kusy zkontrolujte nebo spusťte nesting znovu.");
    }
    private bool CanMirrorPartShape(List<Guid> ids) => ids != null && ids.Count > 0 && IsEditable;
    private void OnMirrorCopy(List<Guid> ids)
    {
        if (ids == null || ids.Count == 0 || !IsEditable) { return; }
        // created starts as an empty array, so the status count reads 0 if the lambda never
        // assigns it.
        IReadOnlyList<Guid> created = Array.Empty<Guid>();
        // The copies are new parts with mirrored geometry, so the originals keep their shape.
        Session.Execute(L.T("Zrcadlová kopie {0} dílů", ids.Count), s => ProjectOperations.AddMirroredCopies(s, ids, out created));
        StatusText = L.T("Přidáno zrcadlových dílů: {0} (název „… (zrcadlo)“).", created.Count);
    }
    private bool CanMirrorCopy(List<Guid> ids) => ids != null && ids.Count > 0 && IsEditable;
    private bool CanChangeSelection() => IsEditable && Selection.Count > 0;
    /// <summary>
    /// Any argument that is not an int becomes -1 before it is handed to MoveSelectionToSheet.
    /// </summary>
    private void OnMoveToSheet(object? o) => MoveSelectionToSheet(o is int i ? i : -1);
    private bool CanMoveToSheet(object? a) => HasEditableSelection();
    private void OnFit() => FitRequested?.Invoke(this, EventArgs.Empty);
    private void OnRunNesting() => Fire(() => RunNestingAsync());
    /// <summary>
    /// Nesting can start only when editable and at least one visible part has a positive quantity.
    /// </summary>
    private bool CanRunNesting() => IsEditable ? State.Parts.Any(p => !p.Hidden && p.Quantity > 0) : false;
}
