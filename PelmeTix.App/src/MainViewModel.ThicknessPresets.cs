/*
 * Links the project's sheet thickness to per-thickness technology presets kept in settings, and
 * adds reporting, file naming and update checks to the main view model. ThicknessPreset.Find looks
 * up a preset for the project thickness. Applying a preset rewrites sheet-stock thicknesses
 * through Session.Execute and merges the preset into settings through UpdateSettings without
 * saving. RaiseThicknessChanged then refreshes the bound properties. Export keeps its own
 * _exportPreset, which can be saved back and replaces any preset of the same thickness. A
 * semicolon-separated report, a suggested file name from sheet formats and license-gated update
 * checks, guarded by _updateBusy, complete the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PelmeTix.Nesting;
using PelmeTix.Domain;
using PelmeTix.Editor;
using PelmeTix.Licensing;

namespace PelmeTix.App;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// A value of zero or below means the sheets do not share one thickness, as the messages for
    /// that case show, and every consumer below checks for it.
    /// </summary>
    public double ProjectThicknessMm => ThicknessPreset.ProjectThickness(State);

    public IReadOnlyList<ThicknessPreset> ThicknessPresets
    {
        get
        {
            // The sorted copy is keyed on the reference of the settings list, so it is rebuilt
            // only when UpdateSettings installs a new list instance, as SaveExportPreset and
            // ApplyCustomThickness do.
            if (!ReferenceEquals(_presetSource, _settings.ThicknessPresets))
            {
                _presetSource = _settings.ThicknessPresets;
                _presetList = _settings.ThicknessPresets.OrderBy(p => p.ThicknessMm).ToList();
            }
            return _presetList;
        }
    }

    public ThicknessPreset? SelectedThicknessPreset
    {
        get => ThicknessPreset.Find(_settings.ThicknessPresets, ProjectThicknessMm);
        set
        {
            // The guard flags stop a value written back by a binding during a property refresh or
            // during an apply from starting a second apply.
            if (value is null || _refreshingProperties || _applyingThickness || !IsEditable) return;
            // Choosing the preset that already matches the project thickness does nothing, so no
            // Session step is recorded.
            if (Equals(value, SelectedThicknessPreset)) return;
            ApplyThicknessPreset(value);
        }
    }

    public string ThicknessInfoText => ThicknessInfo().Text;

    public string? ThicknessInfoDetail => ThicknessInfo().Detail;

    /// <summary>
    /// Has four outcomes. No sheets and no common thickness gives empty text. Mixed thicknesses
    /// give a hint to pick one. A missing preset gives a hint to add one. Otherwise the detail
    /// lists the preset values, and the text warns only when the project margin or spacing differs
    /// by more than 1e-6 mm. Lead and compensation are not compared.
    /// </summary>
    private (string Text, string? Detail) ThicknessInfo()
    {
        var thickness = ProjectThicknessMm;
        if (thickness <= 0)
            return (State.SheetStocks.Count == 0 ? ""
                : L.T("Plechy mají různou tloušťku – zvolte tloušťku, nastaví se všem plechům projektu."), null);

        var preset = ThicknessPreset.Find(_settings.ThicknessPresets, thickness);
        if (preset is null)
            return (L.T("Pro tloušťku {0} mm není předvolba – přidejte ji v Nastavení → Technologie.",
                thickness.ToString("0.##")), null);

        var info = L.T("Předvolba: okraj {0}, mezera {1}, nájezd {2}, kompenzace {3}.",
            _units.Format(preset.MarginMm), _units.Format(preset.SpacingMm),
            _units.Format(preset.LeadLengthMm), _units.Format(preset.CompensationMm));
        var technology = State.Technology;
        var differs = Math.Abs(technology.SheetMarginMm - preset.MarginMm) > 1e-6
                      || Math.Abs(technology.PartSpacingMm - preset.SpacingMm) > 1e-6;
        return (differs ? L.T("Projekt se liší od předvolby.") : "", info);
    }

    /// <summary>
    /// Execute re-reads the selected preset rather than capturing it, so it applies whatever
    /// matches the project thickness at click time.
    /// </summary>
    public ICommand ApplyThicknessPresetCommand => _applyThicknessPreset ??= new RelayCommand(
        () => { if (SelectedThicknessPreset is { } preset) ApplyThicknessPreset(preset); },
        () => IsEditable && SelectedThicknessPreset is not null);

    internal void ApplyThicknessPreset(ThicknessPreset preset)
    {
        // The finally resets the flag even if the core throws, but RaiseThicknessChanged then does
        // not run because the exception propagates past it.
        if (_applyingThickness) return;
        _applyingThickness = true;
        try
        {
            ApplyThicknessPresetCore(preset);
        }
        finally
        {
            _applyingThickness = false;
        }

        RaiseThicknessChanged();
    }

    private void ApplyThicknessPresetCore(ThicknessPreset preset)
    {
        // Stocks within 1e-6 mm of the target are kept as the same instance. Each other stock is
        // copied with the new thickness and counted. Example: stocks of 2, 3 and 3 mm with a 3 mm
        // preset give unlinked = 1.
        var t = preset.ThicknessMm;
        var unlinked = 0;
        Session.Execute(L.T("Tloušťka plechu {0}", preset.Label), s => s with
        {
            SheetStocks = [.. s.SheetStocks.Select(st =>
            {
                if (Math.Abs(st.ThicknessMm - t) < 1e-6) return st;
                // The counter is captured by the lambda, so its value below relies on
                // Session.Execute having run the transform before StatusText is set.
                unlinked++;
                return st with { ThicknessMm = t };
            })],
        });

        // save: false merges the preset values into the in-memory settings only.
        UpdateSettings(preset.ApplyTo, save: false);

        // The second message tells the user that the changed sheets are no longer written off from
        // stock.
        StatusText = unlinked == 0
            ? L.T("Tloušťka plechu {0}: okraj, mezera a technologie podle předvolby.", preset.Label)
            : L.T("Tloušťka plechu {0}: {1} plechů ze skladu mělo jinou tloušťku – v projektu jsou teď {0}, ale už se neodepíšou ze skladu. Plechy této tloušťky vezměte ze skladu.", preset.Label, unlinked);
    }

    /// <summary>
    /// _exportPreset may become null when no preset matches. Settings are replaced only when
    /// applying the preset would actually change the settings record, which avoids a needless
    /// update.
    /// </summary>
    internal void ApplyExportPresetForProject()
    {
        var preset = ThicknessPreset.Find(_settings.ThicknessPresets, ProjectThicknessMm);
        _exportPreset = preset;
        if (preset is not null && preset.ApplyTo(_settings) != _settings)
            UpdateSettings(preset.ApplyTo, save: false);
        OnPropertyChanged(nameof(ExportPreset));
        OnPropertyChanged(nameof(ExportPresetText));
    }

    public ThicknessPreset? ExportPreset
    {
        get => _exportPreset;
        set
        {
            // Unlike SelectedThicknessPreset, this setter does not check IsEditable and never
            // touches the project's sheets; it only changes settings.
            if (value is null || Equals(value, _exportPreset)) return;
            _exportPreset = value;
            UpdateSettings(value.ApplyTo, save: false);
            OnPropertyChanged(nameof(ExportPreset));
        }
    }

    public string ExportPresetText
    {
        get
        {
            var thickness = ProjectThicknessMm;
            var where = thickness > 0 ? L.T("Plechy projektu: tloušťka {0} mm.", thickness.ToString("0.##"))
                : L.T("Plechy projektu mají různou tloušťku.");
            if (_exportPreset is null)
                return where + " " + L.T("Pro tuto tloušťku není předvolba – zvolte ji, nebo hodnoty nastavte a uložte jako předvolbu.");
            // Record equality between the settings and the preset applied to them shows whether
            // the user has edited any value since the preset was chosen.
            if (_exportPreset.ApplyTo(_settings) == _settings)
                return where + " " + L.T("Technologie podle předvolby {0}.", _exportPreset.Label);
            return where + " " + L.T(
                "Hodnoty upravené proti předvolbě {0} – „Uložit do předvolby“ je zapamatuje pro příště.",
                _exportPreset.Label);
        }
    }

    /// <summary>
    /// Without an export preset, the project thickness is used. The command is disabled only when
    /// neither exists, meaning there is no preset and the thicknesses are mixed.
    /// </summary>
    public ICommand SaveExportPresetCommand => _saveExportPreset ??= new RelayCommand(
        () => SaveExportPreset(_exportPreset?.ThicknessMm ?? ProjectThicknessMm),
        () => _exportPreset is not null || ProjectThicknessMm > 0);

    // Uloží hodnoty aktuálních ovládání pole a entity do předvolby pro tloušťku
    // (existující nahradí, nová se doplní do seznamu). Technologie projektu se
    // drží u stávající předvolby; pro novou převezme hodnoty z Technologie.
    internal void SaveExportPreset(double thicknessMm)
    {
        var existing = ThicknessPreset.Find(_settings.ThicknessPresets, thicknessMm);
        // Note the argument order: the existing preset's spacing comes first, then its margin.
        var technology = existing is not null
            ? new TechnologySettings(existing.SpacingMm, existing.MarginMm)
            : State.Technology;
        var preset = ThicknessPreset.FromSettings(thicknessMm, _settings, technology);

        // The preset replaced is every one that ThicknessPreset.Find takes for this thickness
        // (within 0.005 mm).
        var presets = _settings.ThicknessPresets
            .Where(p => Math.Abs(p.ThicknessMm - thicknessMm) >= 0.005)
            .Append(preset)
            .OrderBy(p => p.ThicknessMm)
            .ToList();

        // The new preset becomes the export preset, so ExportPresetText then reports the values as
        // matching it.
        _exportPreset = preset;
        UpdateSettings(s => s with { ThicknessPresets = presets }, save: false);
        StatusText = L.T("Předvolba {0} uložena.", preset.Label);
        // Raised after UpdateSettings so that the ThicknessPresets getter sees the new list
        // reference and re-sorts it.
        RaiseThicknessChanged();
        OnPropertyChanged(nameof(ExportPreset));
    }

    internal ThicknessPreset CurrentTechnology()
        => ThicknessPreset.FromSettings(ProjectThicknessMm, _settings, State.Technology);

    // Ruční tloušťka: libovolné číslo se uloží jako předvolba a projekt se na ni nastaví.
    internal void ApplyCustomThickness(string text)
    {
        if (!IsEditable || _applyingThickness) return;
        // Removes "mm" in any letter case and surrounding spaces, so " 3MM " becomes "3". Zero,
        // negatives, values above 1000 and unparsable text are silently ignored.
        var value = (text ?? "").Replace("mm", "", StringComparison.OrdinalIgnoreCase).Trim();
        if (!UnitFormatter.TryParseNumber(value, out var t) || t <= 0 || t > 1000) return;
        // Rounding to three decimals keeps near-equal inputs together. For example, 2.0004 becomes
        // 2.0 and reuses a 2 mm preset.
        t = Math.Round(t, 3);

        var preset = ThicknessPreset.Find(_settings.ThicknessPresets, t);
        // A new preset is inserted in thickness order and kept in memory only (save: false).
        if (preset is null)
        {
            preset = ThicknessPreset.Create(t);
            var presets = _settings.ThicknessPresets.Append(preset).OrderBy(p => p.ThicknessMm).ToList();
            UpdateSettings(s => s with { ThicknessPresets = presets }, save: false);
        }

        // When the project already has this thickness, applying would be redundant, so only the
        // bound properties are refreshed, which picks up a newly added preset.
        if (!Equals(preset, SelectedThicknessPreset))
            ApplyThicknessPreset(preset);
        else
            RaiseThicknessChanged();
    }

    private void RaiseThicknessChanged()
    {
        OnPropertyChanged(nameof(ThicknessPresets));
        OnPropertyChanged(nameof(SelectedThicknessPreset));
        OnPropertyChanged(nameof(ThicknessInfoText));
        OnPropertyChanged(nameof(ThicknessInfoDetail));
    }

    /// <summary>
    /// Builds semicolon-separated text whose fields are quoted by Q, with inner quotes doubled.
    /// Numbers use the current culture, so a decimal comma does not clash with the separator.
    /// Sections are separated by blank lines: summary, sheets, orders (only if some part has an
    /// order), per-part prices (only if a material or burn price exists) and placements per sheet.
    /// </summary>
    private string BuildReport(ProjectState state)
    {
        static string Q(string s) => "\"" + s.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        var culture = CultureInfo.CurrentCulture;
        var metrics = LayoutAnalysis.ComputeMetrics(state);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{Q(L.T("Projekt"))};{Q(state.Name)}");
        sb.AppendLine($"{Q(L.T("Plechů"))};{metrics.SheetCount}");
        sb.AppendLine($"{Q(L.T("Umístěno kusů"))};{metrics.Placed};{Q("z")};{metrics.Required}");
        sb.AppendLine($"{Q(L.T("Využití"))};{metrics.Utilization.ToString("P1", culture)}");
        sb.AppendLine($"{Q(L.T("Mezera mm"))};{state.Technology.PartSpacingMm.ToString(culture)};{Q(L.T("Okraj mm"))};{state.Technology.SheetMarginMm.ToString(culture)}");
        sb.AppendLine();

        sb.AppendLine(string.Join(";", new[] { L.T("Plech"), L.T("Formát"), L.T("Šířka mm"), L.T("Výška mm"), L.T("Tloušťka mm"), L.T("Materiál"), L.T("Kusů"), L.T("Využití"), L.T("Délka řezu mm"), L.T("Využitá délka mm") }.Select(Q)));
        // Assumes metrics.Sheets has one entry per layout sheet, in the same order.
        for (var si = 0; si < state.Layout.Sheets.Count; si++)
        {
            var sheet = state.Layout.Sheets[si];
            // A sheet whose stock cannot be found is written with "?" and zero dimensions rather
            // than skipped.
            var stock = state.FindSheetStock(sheet.SheetStockId);
            var sm = metrics.Sheets[si];
            sb.AppendLine(string.Join(";",
                (si + 1).ToString(culture),
                Q(stock?.Name ?? "?"),
                (stock?.WidthMm ?? 0).ToString("0.##", culture),
                (stock?.HeightMm ?? 0).ToString("0.##", culture),
                (stock?.ThicknessMm ?? 0).ToString("0.##", culture),
                Q(stock?.Material ?? ""),
                sm.PartCount.ToString(culture),
                sm.Utilization.ToString("P1", culture),
                sm.CutLengthMm.ToString("0.#", culture),
                sm.UsedLengthMm.ToString("0.#", culture)));
        }

        if (state.Parts.Any(p => !string.IsNullOrWhiteSpace(p.Order)))
        {
            sb.AppendLine();
            var report = _settings.ToReportOptions(state.Nesting.Gravity);
            var hasMaterial = JobReport.HasMaterialPrice(state, report);
            var cols = new List<string>
            {
                L.T("Složka / zakázka"), L.T("Druhů dílů"), L.T("Požadováno ks"), L.T("Umístěno ks"),
                L.T("Plocha dílů m2"), L.T("Spotřeba plechu m2"), L.T("Řez m"), L.T("Čas min"), L.T("Cena ") + report.Currency,
            };
            if (hasMaterial)
            {
                cols.Add(L.T("Materiál kg"));
                cols.Add(L.T("Materiál") + " " + report.Currency);
            }
            cols.Add(L.T("Plechy"));
            sb.AppendLine(string.Join(";", cols.Select(Q)));
            // The optional material columns are added to the header and to each row under the same
            // hasMaterial test, which keeps their column counts equal.
            foreach (var o in JobReport.OrderSummaries(state, report))
            {
                var row = new List<string>
                {
                    Q(o.Order.Length == 0 ? L.T("(bez zakázky)") : o.Order),
                    o.PartTypes.ToString(culture), o.Required.ToString(culture), o.Placed.ToString(culture),
                    o.PartAreaM2.ToString("0.000", culture), o.SheetShareM2.ToString("0.000", culture),
                    o.CutLengthM.ToString("0.00", culture), o.Time.TotalMinutes.ToString("0.0", culture),
                    JobReport.HasBurnPrice(state, report) ? o.Cost.ToString("0.00", culture) : "",
                };
                if (hasMaterial)
                {
                    row.Add(o.MaterialKg.ToString("0.00", culture));
                    row.Add(o.MaterialPrice.ToString("0.00", culture));
                }
                row.Add(Q(o.Sheets));
                sb.AppendLine(string.Join(";", row));
            }
        }

        var partReportOptions = _settings.ToReportOptions(state.Nesting.Gravity);
        // The part table appears when either price kind is set; its columns are fixed and do not
        // depend on which kind is present.
        if (JobReport.HasMaterialPrice(state, partReportOptions) || JobReport.HasBurnPrice(state, partReportOptions))
        {
            sb.AppendLine();
            sb.AppendLine(string.Join(";", new[]
            {
                L.T("Díl"), L.T("Složka / zakázka"), L.T("Umístěno ks"), L.T("Materiál kg"), L.T("Čas min"),
                L.T("Materiál / kus") + " " + partReportOptions.Currency, L.T("Cena / kus") + " " + partReportOptions.Currency,
            }.Select(Q)));
            foreach (var p in JobReport.PartSummaries(state, partReportOptions))
                sb.AppendLine($"{Q(p.Name)};{Q(p.Order)};{p.Placed.ToString(culture)};{p.MaterialKg.ToString("0.000", culture)};{p.Time.TotalMinutes.ToString("0.00", culture)};{p.MaterialPricePerPiece.ToString("0.00", culture)};{p.PricePerPiece.ToString("0.00", culture)}");
        }

        sb.AppendLine();
        sb.AppendLine(string.Join(";", new[] { L.T("Plech"), L.T("Díl"), L.T("Složka / zakázka"), L.T("Kusů"), L.T("Plocha m2") }.Select(Q)));
        for (var si = 0; si < state.Layout.Sheets.Count; si++)
        {
            // Placements are grouped by part within each sheet, so one part used on two sheets
            // gives two rows.
            var groups = state.Layout.Sheets[si].Placements.GroupBy(p => p.PartId);
            foreach (var g in groups)
            {
                var part = state.FindPart(g.Key);
                // Converts mm² to m². Example: a 250000 mm² part placed 4 times gives 1.000 m².
                var areaM2 = (part?.Geometry.AreaMm2 ?? 0) * g.Count() / 1e6;
                sb.AppendLine($"{(si + 1).ToString(culture)};{Q(part?.Name ?? "?")};{Q(part?.Order ?? "")};{g.Count().ToString(culture)};{areaM2.ToString("0.000", culture)}");
            }
        }

        return sb.ToString();
    }

    internal string SuggestedFileName()
    {
        // Formats are orientation-independent with the long side first. Example: sheets 3000×1500,
        // 1500×3000 and 2500×1250 give "(3000x1500)2x (2500x1250)1x". Groups follow first
        // appearance, invariant culture keeps a decimal point, and sheets without stock are
        // skipped.
        var sheets = State.Layout.Sheets.Select(sh => State.FindSheetStock(sh.SheetStockId))
            .Where(st => st is not null).Select(st => (Long: Math.Max(st!.WidthMm, st.HeightMm), Short: Math.Min(st.WidthMm, st.HeightMm)))
            .GroupBy(t => FormattableString.Invariant($"{t.Long:0.#}x{t.Short:0.#}"))
            .Select(g => FormattableString.Invariant($"({g.Key}){g.Count()}x")).ToList();
        var projectName = State.Name.Trim();
        return SafeFileName(sheets.Count == 0 ? projectName : projectName + " " + string.Join(" ", sheets));
    }

    public string ExportSummaryText
    {
        get
        {
            var t = ProjectThicknessMm;
            return SuggestedFileName() + (t > 0 ? " · " + L.T("tl. {0} mm", t.ToString("0.##")) : "");
        }
    }

    private string? ProjectNameFromImport(IEnumerable<string> files)
    {
        // Suggests a name only for an unsaved project that still has the default name. It picks
        // the parent folder name that occurs most often, ignoring case. Ties and spelling go to
        // the group met first, so X/a.dxf, x/b.dxf, Y/c.dxf gives "X".
        if (Session.FilePath is not null || State.Name != ProjectState.Empty.Name) return null;
        var folders = files.Select(file =>
            System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(file)?.TrimEnd('\\', '/') ?? ""))
            .Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
        return folders.Count == 0 ? null
            : folders.GroupBy(name => name, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).First().Key;
    }

    /// <summary>
    /// The returned Task is discarded by the command. CheckForUpdateAsync catches its own
    /// exceptions, except OutOfMemoryException.
    /// </summary>
    public ICommand CheckUpdateCommand => _checkUpdateCommand ??= new RelayCommand(() => CheckForUpdateAsync(manual: true));

    public async Task CheckForUpdateAsync(bool manual = false)
    {
        if (_updateBusy) return;
        var active = License.Status.Mode == LicenseMode.Licensed;
        // Automatic checks need the setting, an active license, no running nesting and an elapsed
        // interval. A manual check bypasses all of these, so only a manual check reaches the
        // license message below.
        if (!manual && (!_settings.AutoUpdates || !active || IsNesting || DateTimeOffset.UtcNow < _nextAutoUpdateCheck))
            return;
        var title = L.T("Aktualizace programu");
        if (!active)
        {
            Ui.ShowInfo(title, L.T("Aktualizace jsou dostupné jen s platnou aktivovanou licencí. Novou verzi si můžete stáhnout na webu alvovik.com."));
            return;
        }
        _updateBusy = true;
        try
        {
            // The next automatic check time is set before the await, so a failing check still
            // waits a full interval instead of retrying on every call.
            if (!manual) _nextAutoUpdateCheck = DateTimeOffset.UtcNow + AutoUpdateInterval;
            var result = await License.CheckForUpdateAsync(L.Language);
            switch (result.State)
            {
                case UpdateState.UpToDate:
                    _log.Info($"Aktualizace: používá se nejnovější verze ({AppInfo.Version}).");
                    if (manual) Ui.ShowInfo(title, L.T("Používáte nejnovější verzi ({0}).", AppInfo.Version));
                    break;
                case UpdateState.NotEntitled:
                    _log.Info($"Aktualizace: verze {result.Offer?.Version} není pro licenci dostupná ({result.Offer?.Reason}).");
                    if (manual)
                        Ui.ShowInfo(title, result.Offer?.Reason == "no_file"
                            ? L.T("Verze {0} je vydaná, ale instalátor ještě není ke stažení. Zkuste to později.", result.Offer?.Version)
                            : L.T("Verze {0} je novější než aktualizace v ceně vaší licence. Prodloužení aktualizací najdete v zákaznickém účtu na alvovik.com.", result.Offer?.Version));
                    break;
                case UpdateState.Available:
                    // The Available state is taken to always carry an offer.
                    await OfferUpdateAsync(result.Offer!, manual, title);
                    break;
                // Every other state counts as a failure. The message falls back to the error code
                // when no text is given.
                default:
                    _log.Warning($"Aktualizace: kontrola selhala ({result.ErrorCode}: {result.Message}).");
                    if (manual) Ui.ShowError(title, L.T("Kontrola aktualizací se nepodařila: {0}", result.Message ?? result.ErrorCode));
                    break;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Warning("Aktualizace: neočekávaná chyba (" + ex.Message + ").");
            if (manual) Ui.ShowError(title, L.T("Kontrola aktualizací se nepodařila: {0}", ex.Message));
        }
        finally
        {
            // Cleared in finally so that a failed check does not block later ones.
            _updateBusy = false;
        }
    }

    public async Task ReportTrialAsync()
    {
        // A failed trial report is only logged at info level and never shown to the user.
        try { await License.ReportTrialAsync(L.Language); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _log.Info($"Zkouška: hlášení se nepodařilo ({ex.Message})."); }
    }
}
