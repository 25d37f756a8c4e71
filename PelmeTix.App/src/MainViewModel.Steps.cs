/*
 * Drives the step-by-step workflow of the main view model: moving between steps, adding sheet
 * formats from quick presets, choosing a part's preferred rotation, copying orientation or
 * quantity from the part in the properties panel to other selected parts, estimating burn time and
 * cost after nesting, and exporting the parts nesting could not place. Project changes go through
 * Session.Execute with a ProjectOperations function, so each change is one named step. Quick sheet
 * sizes and export preferences go through UpdateSettings instead. The commands are built in
 * CreateWorkflowCommands. Their can-execute checks read IsEditable and PropertiesPart, and the
 * action methods check these again before acting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Windows;
using System.Windows.Input;
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Editor;
using PelmeTix.Geometry;
using PelmeTix.Licensing;
using PelmeTix.Nesting;
using PelmeTix.Persistence;

namespace PelmeTix.App;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Writes one DXF per unplaced part and a semicolon-separated CSV list into a folder the user
    /// picks. It does nothing when no part is missing, when EnsureExportAllowed refuses, or when
    /// the folder dialog is cancelled. An IO or access error shows a message and returns, so the
    /// status text and opening the folder happen only after every file is written; files written
    /// before the error stay on disk.
    /// </summary>
    private void ExportUnplaced()
    {
        // Wraps a CSV field in quotes and doubles any inner quote, e.g. ab"c becomes "ab""c", so a
        // semicolon or quote inside a name stays in one column.
        static string Q(string s) => $"\"{s.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";
        var missing = Unplaced;
        if (missing.Count == 0 || !EnsureExportAllowed())
        {
            return;
        }
        var folder = Ui.OpenFolders(L.T("Složka pro neumístěné díly (DXF + seznam)"), false).FirstOrDefault();
        if (folder is null)
        {
            return;
        }
        // Counts and sizes use the current culture, so with a comma decimal separator a width of
        // 12.5 is written as 12,5; the semicolon separator keeps such values in one column.
        var culture = CultureInfo.CurrentCulture;
        var csv = new StringBuilder();
        csv.AppendLine(string.Join(";", new[] { L.T("Díl"), L.T("Složka / zakázka"), L.T("Chybí ks"), L.T("Požadováno ks"), L.T("Materiál"), L.T("Tloušťka mm"), L.T("Šířka mm"), L.T("Výška mm"), L.T("Soubor DXF") }.Select(Q)));
        try
        {
            // Case-insensitive, so Bracket_2ks.dxf and bracket_2ks.dxf count as the same file name
            // and the second one gets a suffix.
            var usedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var u in missing)
            {
                var p = u.Part;
                // The file name is built with the invariant culture and passed through
                // SafeFileName; two unplaced parts with the same name and missing count get a
                // numeric suffix so each part keeps its own file.
                var baseName = SafeFileName(FormattableString.Invariant($"{p.Name}_{u.Missing}ks"));
                var file = baseName + ".dxf";
                // Example: if Bracket_2ks.dxf is already used, the loop tries Bracket_2ks_2.dxf,
                // then Bracket_2ks_3.dxf, until HashSet.Add accepts a name.
                for (int n = 2; !usedFiles.Add(file); n++)
                {
                    file = FormattableString.Invariant($"{baseName}_{n}") + ".dxf";
                }
                DxfExporter.ExportPart(p.Geometry, Path.Combine(folder, file), _settings.ToExportOptions());
                // The CSV row names the same file the DXF was written to, including any numeric
                // suffix, and text fields are quoted while numbers are not.
                csv.AppendLine(string.Join(";", Q(p.Name), Q(p.Order), u.Missing.ToString(culture), u.Required.ToString(culture), Q(p.Material), p.ThicknessMm.ToString("0.##", culture), p.Geometry.WidthMm.ToString("0.##", culture), p.Geometry.HeightMm.ToString("0.##", culture), Q(file)));
            }
            // The list is named after the project name run through SafeFileName plus a localized
            // suffix; UTF8Encoding(true) writes a byte order mark so the file is marked as UTF-8.
            File.WriteAllText(Path.Combine(folder, SafeFileName(State.Name) + L.T("_neumistene.csv")), csv.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Ui.ShowError(L.T("Neumístěné díly"), ex.Message);
            return;
        }
        // Reports the number of parts and the total missing pieces, e.g. two parts missing 3 and 4
        // pieces give 2 parts, 7 pcs.
        StatusText = L.T("Neumístěné díly exportovány ({0} dílů, {1} ks): {2}", missing.Count, missing.Sum(u => u.Missing), folder);
        Ui.OpenFolder(folder);
    }

    /// <summary>Rychlá volba formátu plechu v průvodci: standardní rozměry z nastavení, seřazené od nejmenšího.</summary>
    public IReadOnlyList<SheetPreset> SheetPresets
    {
        // Rebuilt from QuickSheetSizes on every read and ordered by area, then by width on ties:
        // 1000×2000 and 2000×1000 both have area 2,000,000, so the 1000-wide one comes first.
        get
        {
            var presets = _settings.QuickSheetSizes
                .Select(s => new SheetPreset(s.WidthMm, s.HeightMm));
            return presets
                .OrderBy(s => s.WidthMm * s.HeightMm)
                .ThenBy(s => s.WidthMm)
                .ToList();
        }
    }
    public ICommand AddQuickSheetTypeCommand { get; private set; }
    public ICommand RemoveQuickSheetTypeCommand { get; private set; }
    public ICommand NextStepCommand { get; private set; }
    public ICommand AddSheetPresetCommand { get; private set; }
    public ICommand RotatePreferredCommand { get; private set; }
    public ICommand SetPreferredOrientationCommand { get; private set; }
    public ICommand PrevStepCommand { get; private set; }
    public ICommand ApplyOrientationToPartsCommand { get; private set; }
    public ICommand ApplyQuantityToPartsCommand { get; private set; }

    /// <summary>
    /// The command properties stay null until this runs; each can-execute lambda mirrors the guards
    /// in the method it calls.
    /// </summary>
    private void CreateWorkflowCommands()
    {
        // Next and Prev are limited to StepParts..StepExport, the same range the CurrentStep
        // setter clamps to.
        NextStepCommand = new RelayCommand(() => CurrentStep++, () => _currentStep < StepExport);
        PrevStepCommand = new RelayCommand(() => CurrentStep--, () => _currentStep > StepParts);
        ApplyOrientationToPartsCommand = new RelayCommand<IReadOnlyList<Guid>>(ApplyOrientationToParts,
            ids => IsEditable && PropertiesPart is not null && ids is { Count: > 0 });
        ApplyQuantityToPartsCommand = new RelayCommand<IReadOnlyList<Guid>>(ApplyQuantityToParts,
            ids => IsEditable && PropertiesPart is not null && ids is { Count: > 0 });
        AddSheetPresetCommand = new RelayCommand<SheetPreset>(AddSheetPreset, p => IsEditable && p is not null);
        AddQuickSheetTypeCommand = new RelayCommand(AddQuickSheetType, () => IsEditable);
        // Removes every quick size within 0.01 mm of the preset in both dimensions; the filter
        // keeps a size when either dimension differs by more than that. Its can-execute does not
        // check IsEditable, and it changes only settings, not the project state.
        RemoveQuickSheetTypeCommand = new RelayCommand<SheetPreset>(p =>
        {
            if (p is null)
            {
                return;
            }
            UpdateSettings(s => s with
            {
                QuickSheetSizes = s.QuickSheetSizes
                    .Where(q => Math.Abs(q.WidthMm - p.WidthMm) > 0.01 || Math.Abs(q.HeightMm - p.HeightMm) > 0.01)
                    .ToList()
            }, false);
            StatusText = L.T("Typ plechu {0} smazán z rychlého přidání.", p.Label);
        }, p => p is not null);
        // The parameter may arrive as a boxed int or as another value such as the string "-1" from
        // a command parameter; Convert.ToInt32 with the invariant culture turns it into the step
        // direction.
        RotatePreferredCommand = new RelayCommand<object>(o =>
        {
            int direction = o is int v ? v : Convert.ToInt32(o, CultureInfo.InvariantCulture);
            RotatePreferred(direction);
        }, _ => IsEditable && PropertiesPart?.Rotation.IsRotationAllowed == true);
        SetPreferredOrientationCommand = new RelayCommand<OrientationPreview>(SetPreferredOrientation,
            o => IsEditable && o is not null);
    }

    /// <summary>
    /// A format already in the stock list within 0.01 mm on both sides is only reported.
    /// Orientation matters, so 2000×1000 is not a duplicate of 1000×2000. Thickness and material
    /// come from the first existing stock, or from the settings defaults when the list is empty.
    /// </summary>
    private void AddSheetPreset(SheetPreset preset)
    {
        if (preset is null || !IsEditable)
        {
            return;
        }
        if (State.SheetStocks.FirstOrDefault(s => Math.Abs(s.WidthMm - preset.WidthMm) < 0.01
                && Math.Abs(s.HeightMm - preset.HeightMm) < 0.01) is not null)
        {
            StatusText = L.T("Formát {0} už v seznamu je.", preset.Label);
            return;
        }
        var template = State.SheetStocks.FirstOrDefault();
        var stock = PelmeTix.Domain.SheetStock.Create(preset.WidthMm, preset.HeightMm,
            template?.ThicknessMm ?? _settings.DefaultSheetThicknessMm,
            template?.Material ?? _settings.DefaultMaterial, 0);
        if (Session.Execute(L.T("Přidat formát {0}", preset.Label),
            s => ProjectOperations.AddSheetStock(s, stock)))
        {
            StatusText = L.T("Přidán formát plechu {0} mm.", preset.Label);
        }
    }

    /// <summary>
    /// Opens the sheet editor on a copy of the first non-remnant stock, or of a default sheet, with
    /// a new Id, no outline and zero available count, so editing never changes the template. The
    /// size joins the quick sizes only if not already there, and the stock joins the project only
    /// if no stock of that size without an outline exists. The status message is shown in both
    /// cases, even when nothing was added.
    /// </summary>
    private void AddQuickSheetType()
    {
        var template = State.SheetStocks.FirstOrDefault(s => !s.IsRemnant)
            ?? PelmeTix.Domain.SheetStock.Create(_settings.DefaultSheetWidthMm, _settings.DefaultSheetHeightMm, _settings.DefaultSheetThicknessMm, _settings.DefaultMaterial, 0);
        var edited = Ui.EditSheetStock(template with { Id = Guid.NewGuid(), Outline = null, AvailableCount = 0 }, true, _units);
        if (edited is null)
        {
            return;
        }
        var preset = new SheetPreset(edited.WidthMm, edited.HeightMm);
        if (!_settings.QuickSheetSizes.Any(q => Math.Abs(q.WidthMm - preset.WidthMm) < 0.01 && Math.Abs(q.HeightMm - preset.HeightMm) < 0.01))
        {
            UpdateSettings(s => s with { QuickSheetSizes = [.. s.QuickSheetSizes, new SheetSizePreset(preset.WidthMm, preset.HeightMm)] }, false);
        }
        if (!State.SheetStocks.Any(s => Math.Abs(s.WidthMm - edited.WidthMm) < 0.01
                && Math.Abs(s.HeightMm - edited.HeightMm) < 0.01 && s.Outline is null))
        {
            Session.Execute(L.T("Přidat typ plechu"), s => ProjectOperations.AddSheetStock(s, edited));
        }
        StatusText = L.T("Typ plechu {0} je v rychlém přidání.", preset.Label);
    }

    /// <summary>
    /// In Free mode the angle steps by 90 degrees in the sign of direction and is normalized.
    /// Otherwise it moves to the next or previous allowed angle and wraps: with allowed angles 0,
    /// 90, 180, 270 and a current 270, direction &gt; 0 finds nothing larger and falls back to
    /// angles[0], which is 0. The 1e-6 tolerance treats an angle within that distance of the
    /// current one as the current one, so it is skipped.
    /// </summary>
    private void RotatePreferred(int direction)
    {
        var part = PropertiesPart;
        if (part is null || !IsEditable || !part.Rotation.IsRotationAllowed || direction == 0)
        {
            return;
        }
        var angles = part.Rotation.GetAllowedAngles();
        double current = RotationPolicy.Normalize(part.Rotation.PreferredAngle);
        double next;
        if (part.Rotation.Mode == RotationMode.Free)
        {
            next = RotationPolicy.Normalize(current + Math.Sign(direction) * 90);
        }
        else if (direction > 0)
        {
            next = angles.FirstOrDefault(a => a > current + 1e-6, angles[0]);
        }
        else
        {
            next = angles.LastOrDefault(a => a < current - 1e-6, angles[^1]);
        }
        SetPreferredAngle(part, next);
    }

    /// <summary>
    /// Only accepts a preview that belongs to the part shown in properties, so a stale preview from
    /// another part changes nothing.
    /// </summary>
    private void SetPreferredOrientation(OrientationPreview orientation)
    {
        var part = PropertiesPart;
        if (orientation is null || part is null || !IsEditable || orientation.Part.Id != part.Id)
        {
            return;
        }
        SetPreferredAngle(part, orientation.Angle);
    }

    /// <summary>
    /// Compares normalized angles within 1e-9 and returns without calling Session.Execute when
    /// nothing would change, so repeated clicks on the same orientation add no step.
    /// </summary>
    private void SetPreferredAngle(Part part, double angle)
    {
        double normalized = RotationPolicy.Normalize(angle);
        if (Math.Abs(RotationPolicy.Normalize(part.Rotation.PreferredAngle) - normalized) < 1e-9)
        {
            return;
        }
        if (Session.Execute(L.T("Změnit preferovaný úhel"),
            s => ProjectOperations.UpdatePart(s, part.Id, p => p with
            {
                Rotation = p.Rotation with { PreferredAngle = normalized }
            })))
        {
            StatusText = L.T("Preferovaný úhel dílu „{0}“: {1}°.", part.Name, normalized.ToString("0.##", CultureInfo.CurrentCulture));
        }
    }

    /// <summary>Nastavení nanese rotaci a zrcadlení z vybraného dílu dalším dílům – jedna transakce.</summary>
    private void ApplyOrientationToParts(IReadOnlyList<Guid> ids)
    {
        var source = PropertiesPart;
        if (source is null || ids is null || ids.Count == 0 || !IsEditable)
        {
            return;
        }
        // The source part is left out of the targets; if only the source is selected, nothing
        // happens.
        var targets = ids.Where(id => id != source.Id).ToList();
        if (targets.Count == 0)
        {
            return;
        }
        // The policies are read once before the update, so every target gets the same values the
        // source had when the command ran.
        RotationPolicy rotation = source.Rotation;
        MirrorPolicy mirror = source.Mirror;
        if (Session.Execute(L.T("Rotace a zrcadlení pro {0} dílů", targets.Count),
            s => ProjectOperations.UpdateParts(s, targets, p => p with
            {
                Rotation = rotation,
                Mirror = mirror
            })))
        {
            StatusText = L.T("Rotace „{0}“ a zrcadlení nastaveny {1} dílům.", PartRowViewModel.DescribeRotation(rotation), targets.Count);
        }
    }

    /// <summary>Množství vybraného dílu se nanese na ostatní vybrané díly – jeden krok, zvlášť zpětně vratný.</summary>
    private void ApplyQuantityToParts(IReadOnlyList<Guid> ids)
    {
        var source = PropertiesPart;
        if (source is null || ids is null || ids.Count == 0 || !IsEditable)
        {
            return;
        }
        // Quantity is read before the update, so all targets receive the same value even though
        // the source is not among them.
        int quantity = source.Quantity;
        var targets = ids.Where(id => id != source.Id).ToList();
        if (targets.Count == 0)
        {
            return;
        }
        if (Session.Execute(L.T("Množství {0} ks pro {1} dílů", quantity, targets.Count),
            s => ProjectOperations.UpdateParts(s, targets, p => p with { Quantity = quantity })))
        {
            StatusText = L.T("Množství {0} ks nastaveno {1} dílům.", quantity, targets.Count);
        }
    }
    /// <summary>Krok průvodce práce (0–3).</summary>
    public int CurrentStep
    {
        get => _currentStep;
        set
        {
            // Clamped to StepParts..StepExport, so setting StepExport + 1 stays at StepExport;
            // when Set reports no change, nothing else runs.
            int clamped = Math.Clamp(value, StepParts, StepExport);
            if (!Set(ref _currentStep, clamped))
            {
                return;
            }
            // Returning to the parts step with nothing selected selects the first part, so the
            // properties panel has a part to show.
            if (clamped == StepParts && PropertiesPart == null && State.Parts.Count > 0)
            {
                SelectPart(State.Parts[0].Id);
            }
            if (clamped is StepNesting or StepExport)
            {
                FitRequested?.Invoke(this, EventArgs.Empty);
            }
            RefreshWorkflow();
            // Next and Prev read _currentStep in their can-execute, so their enabled state is
            // asked to refresh after every step change.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string Step1Summary { get => _step1Summary; private set => Set(ref _step1Summary, value); }
    public string Step2Summary { get => _step2Summary; private set => Set(ref _step2Summary, value); }
    public string Step3Summary { get => _step3Summary; private set => Set(ref _step3Summary, value); }
    public string Step4Summary { get => _step4Summary; private set => Set(ref _step4Summary, value); }
    public string Step5Summary { get => _step5Summary; private set => Set(ref _step5Summary, value); }
    public bool Step1Done { get => _step1Done; private set => Set(ref _step1Done, value); }
    public bool Step3Done { get => _step3Done; private set => Set(ref _step3Done, value); }
    public bool Step4Done { get => _step4Done; private set => Set(ref _step4Done, value); }
    public bool Step5Done { get => _step5Done; private set => Set(ref _step5Done, value); }
    public string StepHint { get => _stepHint; private set => Set(ref _stepHint, value); }
    public string StepHintDetail { get => _stepHintDetail; private set => Set(ref _stepHintDetail, value); }
    public string NextStepText { get => _nextStepText; private set => Set(ref _nextStepText, value); }
    public string SheetEstimateText { get => _sheetEstimateText; private set => Set(ref _sheetEstimateText, value); }
    public string SheetEstimateDetail { get => _sheetEstimateDetail; private set => Set(ref _sheetEstimateDetail, value); }

    /// <summary>Odhad po dokončení nestingu: plánovaný čas pálení a cena zakázky (materiál + čas).</summary>
    public string JobEstimateText { get => _jobEstimateText; private set => Set(ref _jobEstimateText, value); }

    /// <summary>
    /// The estimate is recomputed only when the layout, the settings object, the part list or the
    /// stock list is a different instance than at the last run; otherwise the cached text stays.
    /// </summary>
    private void RefreshJobEstimate(ProjectState state, PelmeTix.Nesting.LayoutMetrics metrics)
    {
        if (ReferenceEquals(_jobEstimateKey.Layout, state.Layout)
            && ReferenceEquals(_jobEstimateKey.Settings, _settings)
            && _jobEstimateKey.State is { } cachedState
            && ReferenceEquals(cachedState.Parts, state.Parts)
            && ReferenceEquals(cachedState.SheetStocks, state.SheetStocks))
        {
            return;
        }
        // The key is stored before the SheetCount check, so the message for an unnested project is
        // also cached until one of the references changes.
        _jobEstimateKey = (state.Layout, _settings, state);
        if (metrics.SheetCount == 0)
        {
            JobEstimateText = L.T("Odhad času a ceny pálení se zobrazí po nestingu.");
            return;
        }
        var options = _settings.ToReportOptions(state.Nesting.Gravity);
        // One summary per sheet index 0..SheetCount-1; times are summed as ticks, e.g. sheets of 1
        // h 20 min and 40 min give 2 h.
        var sheets = Enumerable.Range(0, metrics.SheetCount)
            .Select(i => JobReport.Summarize(state, i, metrics, options))
            .ToList();
        var time = TimeSpan.FromTicks(sheets.Sum(x => x.Time.Ticks));
        // The burn price is shown only when HasBurnPrice is true; otherwise the text shows the
        // time and a hint to enter the hourly rate in the settings.
        string text = JobReport.HasBurnPrice(state, options)
            ? L.T("Odhad pálení: {0} · {1}", JobReport.FormatTime(time),
                JobReport.FormatMoney(sheets.Sum(x => x.Cost), options.Currency, CultureInfo.CurrentCulture))
            : L.T("Odhad pálení: {0} (cenu za hodinu zadejte v Nastavení → Výroba)",
                JobReport.FormatTime(time));
        if (JobReport.HasMaterialPrice(state, options))
        {
            text += " · " + L.T("materiál {0}", JobReport.FormatMoney(
                sheets.Sum(x => x.MaterialPrice), options.Currency, CultureInfo.CurrentCulture));
        }
        JobEstimateText = text;
    }
    public string ExportWarning { get => _exportWarning; private set => Set(ref _exportWarning, value); }
    public string LastExportText { get => _lastExportText; private set => Set(ref _lastExportText, value); }
    public bool HasParts { get => _hasParts; private set => Set(ref _hasParts, value); }
    public Part PreviewPart { get => _previewPart; private set => Set(ref _previewPart, value); }
    /// <summary>
    /// Derived from the preview part: 0 when there is none or rotation is not allowed, otherwise
    /// its normalized preferred angle.
    /// </summary>
    public double PreviewAngle
    {
        get
        {
            var part = _previewPart;
            return part is null || !part.Rotation.IsRotationAllowed
                ? 0
                : RotationPolicy.Normalize(part.Rotation.PreferredAngle);
        }
    }
    public double MarginMm { get => _marginMm; private set => Set(ref _marginMm, value); }

    /// <summary>
    /// This pair works like radio buttons: setting false does nothing, setting true selects the
    /// mode, and SetExportMode raises change for both properties so the other one unchecks.
    /// </summary>
    public bool ExportOneFilePerSheet
    {
        get => _settings.ExportMode == DxfSheetLayoutMode.Block;
        set { if (value) SetExportMode(DxfSheetLayoutMode.Block); }
    }

    public bool ExportAllInOne
    {
        get => _settings.ExportMode == DxfSheetLayoutMode.AllSheetsInOneFile;
        set { if (value) SetExportMode(DxfSheetLayoutMode.AllSheetsInOneFile); }
    }

    /// <summary>
    /// An unchanged mode returns early so no settings update or change notification is made.
    /// </summary>
    private void SetExportMode(DxfSheetLayoutMode mode)
    {
        if (mode == _settings.ExportMode)
        {
            return;
        }
        UpdateSettings(s => s with { ExportMode = mode }, false);
        OnPropertyChanged(nameof(ExportOneFilePerSheet));
        OnPropertyChanged(nameof(ExportAllInOne));
    }
    /// <summary>
    /// Writes to settings only when the value differs, then raises change for this property; the
    /// two toggles below follow the same pattern.
    /// </summary>
    public bool ExportLabels
    {
        get => _settings.ExportLabels;
        set
        {
            if (value != _settings.ExportLabels)
            {
                UpdateSettings(s => s with { ExportLabels = value }, false);
                OnPropertyChanged(nameof(ExportLabels));
            }
        }
    }

    public bool ExportSheetBoundary
    {
        get => _settings.ExportSheetBoundary;
        set
        {
            if (value != _settings.ExportSheetBoundary)
            {
                UpdateSettings(s => s with { ExportSheetBoundary = value }, false);
                OnPropertyChanged(nameof(ExportSheetBoundary));
            }
        }
    }

    public bool ExportMargin
    {
        get => _settings.ExportMargin;
        set
        {
            if (value != _settings.ExportMargin)
            {
                UpdateSettings(s => s with { ExportMargin = value }, false);
                OnPropertyChanged(nameof(ExportMargin));
            }
        }
    }

    /// <summary>
    /// The inverse of IsOptimize for a radio pair: setting true turns optimization off, and setting
    /// false changes nothing.
    /// </summary>
    public bool IsFast { get => !IsOptimize; set { if (value) IsOptimize = false; } }
}
