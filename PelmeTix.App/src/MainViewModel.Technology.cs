/*
 * Binds the cutting-technology settings (kerf compensation, cut direction and order, layers,
 * micro-joints, cooling points) to text and index properties for the view. Each setter parses or
 * clamps its input, stores a changed value through UpdateSettings as a record `with` copy, and
 * then raises the property change so the field shows the stored value again. Clicks on a sheet are
 * hit-tested to a placement and its part, and the lead-start or micro-joint toggle is applied to
 * the part, so every piece of that part changes. Progress and final nesting results feed the
 * status texts and the attempt history. Order handling covers filtering, folder import with
 * per-file orders, bulk assignment and export by orders.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Editor;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.App;

public sealed partial class MainViewModel : ObservableObject
{
    public string CompensationHolesText
    {
        // Shows the hole-specific compensation and falls back to the general CompensationMm while
        // it is null. It uses at least two decimals, or more if the units use more: Decimals 1
        // gives "F2", Decimals 4 gives "F4".
        get => _units.FromMm(_settings.CompensationHolesMm ?? _settings.CompensationMm)
            .ToString("F" + Math.Max(2, _units.Decimals), CultureInfo.CurrentCulture);
        set
        {
            // Only input that parses to millimetres in the range 0..5 is stored. Anything else
            // leaves the settings untouched.
            if (_units.TryParseToMm(value, out var mm) && mm >= 0 && mm <= 5)
            {
                // The value is rounded to three decimals before it is compared, so 0.12345 is
                // stored as 0.123. It is compared with the effective value, so typing a value
                // equal to the general fallback leaves CompensationHolesMm null.
                var rounded = Math.Round(mm, 3);
                if (rounded != (_settings.CompensationHolesMm ?? _settings.CompensationMm))
                {
                    UpdateSettings(s => s with { CompensationHolesMm = rounded });
                }
            }
            // This runs even for rejected or unchanged input, so the bound text box is reset to
            // the formatted stored value.
            OnPropertyChanged(nameof(CompensationHolesText));
        }
    }

    public int CompensationOuterIndex
    {
        // Index 0 means outward and 1 means inward. The setter treats every value except 1 as
        // outward, so an unselected ComboBox index of -1 also sets outward.
        get => _settings.CompensationOuterOutward ? 0 : 1;
        set
        {
            var outward = value != 1;
            if (outward != _settings.CompensationOuterOutward)
            {
                UpdateSettings(s => s with { CompensationOuterOutward = outward });
            }
            OnPropertyChanged(nameof(CompensationOuterIndex));
        }
        }

    public int CompensationHolesIndex
    {
        // Same mapping as the outer compensation: 0 is inward, and any value other than 1 also
        // counts as inward.
        get => _settings.CompensationHolesInward ? 0 : 1;
        set
        {
            var inward = value != 1;
            if (inward != _settings.CompensationHolesInward)
            {
                UpdateSettings(s => s with { CompensationHolesInward = inward });
            }
            OnPropertyChanged(nameof(CompensationHolesIndex));
        }
        }

        public int CutDirectionIndex
    {
        // Index 0 is clockwise. Any value except 1, including -1, selects clockwise.
        get => _settings.LxdsOuterClockwise ? 0 : 1;
        set
        {
            var cw = value != 1;
            if (cw != _settings.LxdsOuterClockwise)
            {
                UpdateSettings(s => s with { LxdsOuterClockwise = cw });
            }
            OnPropertyChanged(nameof(CutDirectionIndex));
        }
    }

    public int CutOrderIndex
    {
        // The enum is clamped into the range of CutOrderChoices in both directions, so an
        // out-of-range stored value shows as the nearest item and an index of -1 stores the first
        // order.
        get => Math.Clamp((int)_settings.LxdsCutOrder, 0, CutOrderChoices.Length - 1);
        set
        {
            var order = (CutOrder)Math.Clamp(value, 0, CutOrderChoices.Length - 1);
            if (order != _settings.LxdsCutOrder)
                UpdateSettings(s => s with { LxdsCutOrder = order });
            OnPropertyChanged(nameof(CutOrderIndex));
        }
        }

        /// <summary>
        /// Unpacks a 0xRRGGBB integer: each shift followed by a byte cast keeps the low eight bits,
        /// so 0x12AB34 gives R 0x12, G 0xAB, B 0x34. Freezing makes the brush immutable and usable
        /// from other threads.
        /// </summary>
        private static System.Windows.Media.Brush LayerBrush(int rgb)
    {
        var brush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        brush.Freeze();
        return brush;
        }

        // Vrstvy 1..16; ComboBox s indexem 0..15.
    public int LxdsOuterLayerIndex
    {
        // The clamp keeps the index valid even for a bad stored layer: a stored 20 shows as index
        // 15. In the setter, an index of -1 becomes layer 1.
        get => Math.Clamp(_settings.LxdsOuterLayer, 1, 16) - 1;
        set
        {
            var layer = Math.Clamp(value + 1, 1, 16);
            if (layer != _settings.LxdsOuterLayer)
            {
                UpdateSettings(s => s with { LxdsOuterLayer = layer });
            }
            OnPropertyChanged(nameof(LxdsOuterLayerIndex));
        }
    }

    public int LxdsHoleLayerIndex
    {
        // Same 1..16 to 0..15 mapping and clamping as the outer layer.
        get => Math.Clamp(_settings.LxdsHoleLayer, 1, 16) - 1;
        set
        {
            var layer = Math.Clamp(value + 1, 1, 16);
            if (layer != _settings.LxdsHoleLayer)
            {
                UpdateSettings(s => s with { LxdsHoleLayer = layer });
            }
            OnPropertyChanged(nameof(LxdsHoleLayerIndex));
        }
    }

        public int LxdsSkeletonLayerIndex
    {
        // Same mapping again, for the skeleton layer.
        get => Math.Clamp(_settings.LxdsSkeletonLayer, 1, 16) - 1;
        set
        {
            var layer = Math.Clamp(value + 1, 1, 16);
            if (layer != _settings.LxdsSkeletonLayer)
            {
                UpdateSettings(s => s with { LxdsSkeletonLayer = layer });
            }
            OnPropertyChanged(nameof(LxdsSkeletonLayerIndex));
        }
        }

    public string MicroJointCountText
    {
        get => _settings.MicroJointCount.ToString(CultureInfo.CurrentCulture);
        set
        {
            // The count is parsed as a plain number without unit conversion and must lie in 0..20.
            // Fractions are accepted and rounded to even, so 2.5 becomes 2 and 3.5 becomes 4.
            if (!UnitFormatter.TryParseNumber(value, out var parsed) || parsed < 0 || parsed > 20)
            {
                // Rejected input only re-raises the notification, so the box shows the stored
                // count again.
                OnPropertyChanged(nameof(MicroJointCountText));
                return;
            }
            int count = (int)Math.Round(parsed);
            if (count != _settings.MicroJointCount)
            {
                UpdateSettings(s => s with { MicroJointCount = count });
            }
            OnPropertyChanged(nameof(MicroJointCountText));
        }
    }

    public string MicroJointSizeText
    {
        get => _units.FormatValue(_settings.MicroJointSizeMm);
        // Accepts 0.1..50 mm through SetLength. The lambda copies _settings as it stands when
        // SetLength calls it.
        set => SetLength(value, 0.1, 50.0, _settings.MicroJointSizeMm, mm => _settings with { MicroJointSizeMm = mm });
    }

    public int MicroJointModeIndex
    {
        // Index 1 means by length and 0 means by count. Unlike the other index setters, only
        // exactly 1 selects by length.
        get => _settings.MicroJointByLength ? 1 : 0;
        set
        {
            var byLength = value == 1;
            if (byLength != _settings.MicroJointByLength)
            {
                UpdateSettings(s => s with { MicroJointByLength = byLength });
            }
            OnPropertyChanged(nameof(MicroJointModeIndex));
            // The two derived flags below are raised as well, so bindings that depend on the mode
            // refresh together with the index.
            OnPropertyChanged(nameof(MicroJointByLength));
            OnPropertyChanged(nameof(MicroJointByCount));
        }
    }

    public bool MicroJointByLength => _settings.MicroJointByLength;
    public bool MicroJointByCount => !_settings.MicroJointByLength;
    public string MicroJointIntervalText
    {
        get => _units.FormatValue(_settings.MicroJointIntervalMm);
        // The interval accepts 10..10000 mm, checked after conversion to millimetres.
        set => SetLength(value, 10, 10000, _settings.MicroJointIntervalMm, mm => _settings with { MicroJointIntervalMm = mm });
    }

    public bool EndMicroJoint
    {
        get => _settings.EndMicroJoint;
        set
        {
            // A bool cannot be invalid, so nothing needs reverting and the notification is raised
            // only on a real change.
            if (value != _settings.EndMicroJoint)
            {
                UpdateSettings(s => s with { EndMicroJoint = value });
                OnPropertyChanged(nameof(EndMicroJoint));
            }
        }
    }

    public bool CoolingPoints
    {
        get => _settings.CoolingPoints;
        set
        {
            if (value != _settings.CoolingPoints)
            {
                UpdateSettings(s => s with { CoolingPoints = value });
                OnPropertyChanged(nameof(CoolingPoints));
            }
        }
    }

    public string CoolingAngleText
    {
        // The format "0.#" shows at most one decimal: 45 shows as "45" and 45.5 as "45.5".
        get => _settings.CoolingMaxCornerDegrees.ToString("0.#", CultureInfo.CurrentCulture);
        set
        {
            // Angles outside 10..179 degrees are rejected and the text reverts. The 1e-9 tolerance
            // stops a retyped equal value from causing an update.
            if (!UnitFormatter.TryParseNumber(value, out var deg) || deg < 10 || deg > 179)
            {
                OnPropertyChanged(nameof(CoolingAngleText));
                return;
            }
            if (Math.Abs(deg - _settings.CoolingMaxCornerDegrees) > 1e-9)
            {
                UpdateSettings(s => s with { CoolingMaxCornerDegrees = deg });
            }
            OnPropertyChanged(nameof(CoolingAngleText));
        }
    }

    public bool BridgeEditMode
    {
        get => _bridgeEditMode;
        set
        {
            // The guard ends the mutual calls between the two edit-mode setters. Each one turns
            // the other off, and the second call returns here as soon as it finds no change.
            if (value == _bridgeEditMode) return;
            _bridgeEditMode = value;
            // Bridge editing and lead editing are mutually exclusive; switching one on turns the
            // other off.
            if (value && _leadEditMode) LeadEditMode = false;
            OnPropertyChanged(nameof(BridgeEditMode));
            StatusText = value
                ? L.T("Můstky: klikněte na obrys dílu – můstek se přidá na stejné místo všem kusům tohoto dílu; klik na můstek ho odebere. Esc = konec.")
                : L.T("Úprava můstků ukončena.");
        }
    }

    public bool LeadEditMode
    {
        get => _leadEditMode;
        set
        {
            if (value == _leadEditMode) return;
            _leadEditMode = value;
            // Assigning false to BridgeEditMode does nothing when it is already false. If it was
            // on, its setter does not touch lead mode, because the value it receives is false.
            if (value) BridgeEditMode = false;
            OnPropertyChanged(nameof(LeadEditMode));
            StatusText = value
                ? L.T("Začátek nájezdu: klikněte na obrys dílu – nájezd začne na tomto místě u všech kusů dílu (jedno místo na obrys); klik na značku ji odebere. Esc = konec.")
                : L.T("Úprava začátků nájezdů ukončena.");
        }
    }

    /// <summary>Přepne začátek nájezdu u dílu v uživatelem zadaných souřadnicích (mm, souřadnice listu). Všechny kusy stejného dílu dostanou nájezd na obdobném místě.</summary>
    public bool ToggleLeadStartAt(Point2D worldMm, double toleranceMm)
    {
        // Hit-testing resolves the click on the current sheet to a placement id, then to the
        // placement, then to its part. A miss at any step returns false and records no undo step.
        if (HitTesting.PlacementAt(State, CurrentSheetIndex, worldMm, Checker, toleranceMm) is not { } placementId
            || FindPlacement(placementId) is not { } placement
            || State.FindPart(placement.PartId) is not { } part)
        {
            return false;
        }

        // A null result means there was nothing to toggle at this point, so the part is not
        // changed.
        var updated = LeadStartEditing.Toggle(part, placement, worldMm, toleranceMm);
        if (updated is null)
        {
            return false;
        }

        // Whether the toggle added or removed a lead start is inferred from the counts before and
        // after. Only the undo label depends on it.
        bool added = updated.LeadStarts.Count >= part.LeadStarts.Count;
        // The update function ignores its argument and returns the part already computed, so all
        // pieces of the part share the new lead starts.
        UpdatePart(part.Id, added ? L.T("Začátek nájezdu ({0})", part.Name) : L.T("Odebrat začátek nájezdu ({0})", part.Name), _ => updated);
        StatusText = L.T("Díl {0}: ručních začátků nájezdu {1} – platí pro všechny kusy dílu.", part.Name, updated.LeadStarts.Count);
        return true;
    }

        public int LeadPlacementIndex
    {
        // Clamped against LeadPlacementChoices in both directions, like the cut order.
        get => Math.Clamp((int)_settings.LxdsLeadPlacement, 0, LeadPlacementChoices.Length - 1);
        set
        {
            var placement = (LeadPlacement)Math.Clamp(value, 0, LeadPlacementChoices.Length - 1);
            if (placement != _settings.LxdsLeadPlacement)
                UpdateSettings(s => s with { LxdsLeadPlacement = placement });
            OnPropertyChanged(nameof(LeadPlacementIndex));
        }
        }

    /// <summary>Můstek nebo jeho odebrání: klik na obrys dílu (±tolerance) zapne/vypne můstek na daném místě u všech kusů dílu.</summary>
    public bool ToggleMicroJointAt(Point2D worldMm, double toleranceMm)
    {
        // Same hit-test chain as for lead starts; any miss returns false.
        if (HitTesting.PlacementAt(State, CurrentSheetIndex, worldMm, Checker, toleranceMm) is not { } placementId
            || FindPlacement(placementId) is not { } placement
            || State.FindPart(placement.PartId) is not { } part)
        {
            return false;
        }

        var updated = MicroJointEditing.Toggle(part, placement, worldMm, toleranceMm);
        if (updated is null)
        {
            return false;
        }

        // Adding or removing is inferred from the micro-joint counts and chooses the undo label.
        bool added = updated.MicroJoints.Count > part.MicroJoints.Count;
        UpdatePart(part.Id, added ? L.T("Přidat můstek ({0})", part.Name) : L.T("Odebrat můstek ({0})", part.Name), _ => updated);
        StatusText = L.T("Díl {0}: ručních můstků {1} – platí pro všechny kusy dílu.", part.Name, updated.MicroJoints.Count);
        return true;
    }

    /// <summary>
    /// Shared validating setter for the length fields. CallerMemberName supplies the calling
    /// property's name, so the notification reaches the right binding. The bounds are in
    /// millimetres after unit conversion: input that converts to 0.05 mm for MicroJointSizeText is
    /// rejected and the text reverts. The apply function builds the whole new settings record.
    /// </summary>
    private void SetLength(string value, double min, double max, double current, Func<double, AppSettings> apply,
        [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (!_units.TryParseToMm(value, out var mm) || mm < min || mm > max)
        {
            OnPropertyChanged(name);
            return;
        }
        if (Math.Abs(mm - current) > 1e-9)
        {
            // The lambda ignores its parameter, because apply has already built the record from
            // _settings.
            UpdateSettings(_ => apply(mm));
        }
        OnPropertyChanged(name);
    }

    public string StatPierces { get => _statPierces; private set => Set(ref _statPierces, value); }

    public string OptAttemptText { get => _optAttemptText; private set => Set(ref _optAttemptText, value); }
    public string OptBestText { get => _optBestText; private set => Set(ref _optBestText, value); }
    public string OptWasteText { get => _optWasteText; private set => Set(ref _optWasteText, value); }
    public string OptStrategyText { get => _optStrategyText; private set => Set(ref _optStrategyText, value); }
    public string OptTimeText { get => _optTimeText; private set => Set(ref _optTimeText, value); }
    public string OptStateText { get => _optStateText; private set => Set(ref _optStateText, value); }
    public string NewBestText { get => _newBestText; private set => Set(ref _newBestText, value); }
    public string ResultSummary { get => _resultSummary; private set => Set(ref _resultSummary, value); }

    /// <summary>
    /// The flag is computed, so it must be raised by hand whenever the history crosses zero rows.
    /// </summary>
    public bool HasAttemptHistory => AttemptHistory.Count > 0;
    /// <summary>
    /// The command is created once. It can run only while history exists and no nesting is running.
    /// ApplyOptimizationResult asks WPF to re-query it.
    /// </summary>
    public ICommand ShowHistoryCommand => _showHistoryCommand ??= new RelayCommand(
        ShowHistory, () => AttemptHistory.Count > 0 && !IsNesting);

    /// <summary>Zobrazení uplynulého času: pod hodinu min:s, jinak h:mm:s.</summary>
    public static string FormatClock(TimeSpan t)
        => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture) : t.ToString(@"mm\:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Zeroing _bestSoFar makes the next new-best message appear without an improvement delta.
    /// Passing keepHistory true keeps the rows that are already shown.
    /// </summary>
    private void ResetOptimizationProgress(bool keepHistory = false)
    {
        if (!keepHistory)
        {
            AttemptHistory.Clear();
            OnPropertyChanged(nameof(HasAttemptHistory));
        }
        _bestSoFar = 0;
        _bestSheets = 0;
        _shownPlaced = 0;
        _shownUtilization = 0;
        OptAttemptText = L.T("Pokus: {0}", 0);
        OptBestText = L.T("Nejlepší využití*: {0}", "–");
        OptWasteText = L.T("Odpad: {0}", "–");
        OptStrategyText = "";
        OptTimeText = L.T("Čas: {0}", FormatClock(TimeSpan.Zero));
        OptStateText = L.T("Příprava…");
        NewBestText = "";
    }

    private void OnOptimizationProgress(NestingProgress p)
    {
        var culture = CultureInfo.CurrentCulture;
        // The attempt line is updated only when a count is known. With MaxAttempts 0 no upper
        // bound is shown. In an English culture, 1234 of 5000 reads "1,234 / 5,000".
        if (p.Attempt > 0 || p.MaxAttempts > 0)
        {
            OptAttemptText = p.MaxAttempts > 0
                ? L.T("Pokus: {0} / {1}", p.Attempt.ToString("N0", culture), p.MaxAttempts.ToString("N0", culture))
                : L.T("Pokus: {0}", p.Attempt.ToString("N0", culture));
        }
        if (p.Strategy is { } s)
        {
            OptStrategyText = L.T("Strategie: {0}", OptimizationChoices.DisplayName(s));
        }
        if (!string.IsNullOrEmpty(p.Message))
        {
            OptStateText = p.Message;
        }
        // For a new best, the waste is 1 minus the utilization: 0.8734 shows 87.34 % used and
        // 12.66 % waste.
        if (p.IsNewBest)
        {
            var u = p.BestEffectiveUtilization;
            OptBestText = L.T("Nejlepší využití*: {0}", u.ToString("P2", culture));
            OptWasteText = L.T("Odpad: {0}", (1 - u).ToString("P2", culture));
            // The delta is shown only after an earlier best exists and the improvement is
            // non-zero. It is a fraction scaled by 100 with an explicit sign, so 0.0125 shows
            // "+1.25".
            NewBestText = _bestSoFar > 0 && p.Improvement != 0
                ? L.T("★ Nový nejlepší výsledek: {0} ({1} {2:+0.00;-0.00} %)", u.ToString("P2", culture), p.Improvement >= 0 ? "↑" : "↓", p.Improvement * 100)
                : L.T("★ Nový nejlepší výsledek: {0}", u.ToString("P2", culture));
            _bestSoFar = u;
            _bestSheets = p.SheetsUsed;
            AddProgressPoint(u);
        }
        // Sheet jobs add no rows. The check on number, strategy and record flag stops a second
        // report of the same attempt from adding a duplicate row.
        if (!_sheetJob && p.LastAttempt is { } attempt
            && !AttemptHistory.Any(r => r.Attempt.Number == attempt.Number && r.Attempt.Strategy == attempt.Strategy
                && r.Attempt.IsRecord == attempt.IsRecord))
        {
            AttemptHistory.Add(new AttemptRowViewModel(attempt, _units));
            // HasAttemptHistory changes only when the first row appears, so it is raised only
            // then.
            if (AttemptHistory.Count == 1) OnPropertyChanged(nameof(HasAttemptHistory));
        }
    }

    /// <summary>
    /// The final result replaces the streamed rows with result.History and fills the summary line.
    /// </summary>
    private void ApplyOptimizationResult(NestingResult result)
    {
        _lastResult = result;
        AttemptHistory.Clear();
        foreach (var attempt in result.History)
        {
            AttemptHistory.Add(new AttemptRowViewModel(attempt, _units));
        }
        OnPropertyChanged(nameof(HasAttemptHistory));
        var culture = CultureInfo.CurrentCulture;
        // A missing strategy, or a missing display name for it, shows as "–".
        var strategy = (result.BestStrategy is { } s ? OptimizationChoices.DisplayName(s) : null) ?? "–";
        ResultSummary = L.T("Pokusů {0} · čas {1} · nejlepší: {2}", result.Evaluations.ToString("N0", culture), FormatClock(result.Elapsed), strategy);
        // Makes WPF re-evaluate CanExecute, for example so the history command becomes enabled
        // once nesting has finished.
        CommandManager.InvalidateRequerySuggested();
    }

    private void ShowHistory()
    {
        if (AttemptHistory.Count == 0) return;
        // The dialog receives a copy of the rows and calls ApplyAttemptLayout when the user picks
        // an attempt.
        Ui.ShowAttemptHistory(AttemptHistory.ToList(), Session.Current, ApplyAttemptLayout);
    }

    private void ApplyAttemptLayout(NestingAttempt attempt)
    {
        // Attempts without a stored layout are ignored, and so is any attempt while the project is
        // not editable.
        if (attempt.Layout is null || !IsEditable) return;
        // The layout is applied as one named session step.
        Session.Execute(L.T("Rozmístění z pokusu {0}", attempt.Number), s => ProjectOperations.ApplyLayout(s, attempt.Layout));
        // The backing field is reset first, so assigning 0 below differs from the stored value
        // even when sheet 0 was already shown.
        _currentSheetIndex = -1;
        CurrentSheetIndex = 0;
        StatusText = L.T("Použito rozmístění pokusu {0} ({1}, využití* {2}).", attempt.Number, OptimizationChoices.DisplayName(attempt.Strategy),
            attempt.Utilization.ToString("P2", CultureInfo.CurrentCulture));
    }


    // --- Zakázky a seskupování do vlastních plechů ---

    /// <summary>Aktivní filtr zakázky.</summary>
    public string OrderFilter
    {
        get => _orderFilter;
        set
        {
            // Null or empty input becomes AllOrdersChoice. If Set reports no change, no rows are
            // unchecked and no event is raised.
            if (!Set(ref _orderFilter, string.IsNullOrEmpty(value) ? AllOrdersChoice : value))
            {
                return;
            }
            // Zaškrtnuté díly skryté filtrem se odškrtnou.
            foreach (var row in Parts.Where(p => p.IsChecked && !MatchesOrderFilter(p)))
            {
                row.IsChecked = false;
            }
            OrderFilterChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Vyvolá se při změně filtru zakázky.</summary>
    public event EventHandler? OrderFilterChanged;

    public bool MatchesOrderFilter(PartRowViewModel row)
    {
        // Three cases: "all" matches every row; the no-order choice matches rows whose order is
        // null or whitespace; any other filter is compared case-insensitively, so "A12" matches
        // "a12".
        if (_orderFilter == AllOrdersChoice)
        {
            return true;
        }
        if (_orderFilter == NoOrderChoice)
        {
            return string.IsNullOrWhiteSpace(row.Order);
        }
        return string.Equals(row.Order, _orderFilter, StringComparison.OrdinalIgnoreCase);
    }

        /// <summary>Zakázka zadávaná při importu (prázdná = podle settings, volitelně ze složky).</summary>
    public string ImportOrder { get => _importOrder; set => Set(ref _importOrder, value ?? ""); }

    /// <summary>Zakázka pro hromadné přiřazení ke vybraným dílům.</summary>
    public string BulkOrder { get => _bulkOrder; set => Set(ref _bulkOrder, value ?? ""); }

    /// <summary>Nastavení projektu: je-li zapnuto, každá zakázka jde na vlastní plechy.</summary>
    public bool SeparateOrders
    {
        get => _separateOrders;
        set
        {
            // While the properties are being refreshed, only the field is updated and no session
            // step is created.
            if (!Set(ref _separateOrders, value) || _refreshingProperties)
            {
                return;
            }
            if (!IsEditable)
            {
                // A non-editable project gets no session step; only the panel is refreshed.
                RefreshNestingPanel();
                return;
            }
            // The change becomes one named session step that replaces the nesting record with
            // SeparateOrders set.
            Session.Execute(value ? L.T("Každá zakázka na vlastní plechy") : L.T("Zakázky na společné plechy"), s => ProjectOperations.SetNesting(s, s.Nesting with { SeparateOrders = value }));
        }
    }

    public ICommand ImportFoldersCommand => _importFolders ??= new RelayCommand(
        () => _ = ImportFoldersAsync(), () => IsEditable);

    public ICommand ApplyBulkOrderCommand => _applyBulkOrder ??= new RelayCommand(ApplyBulkOrder, CanApplyBulk);

    /// <summary>Export po zakázkách.</summary>
    public ICommand ExportByOrdersCommand => _exportByOrders ??= new RelayCommand(
        () => _ = ExportByOrdersAsync(), () => !IsBusy && State.Layout.Sheets.Count > 0);

    /// <summary>Obnoví seznam zakázek a volby filtru podle dílů projektu.</summary>
    private void SyncOrders(ProjectState state)
    {
        // The distinct orders may include an empty one; the names exclude it. OrderNames is
        // rebuilt only when the sequence differs, which avoids needless collection notifications.
        var distinct = OrderExport.Orders(state);
        var names = distinct.Where(o => o.Length > 0).ToList();
        if (!OrderNames.SequenceEqual(names))
        {
            OrderNames.Clear();
            foreach (var name in names)
            {
                OrderNames.Add(name);
            }
        }

        var choices = new List<string> { AllOrdersChoice };
        choices.AddRange(names);
        // The no-order choice is offered only next to named orders: {"", "A", "B"} gives [all, A,
        // B, no order], while {""} gives just [all].
        if (distinct.Any(o => o.Length == 0) && names.Count > 0)
        {
            choices.Add(NoOrderChoice);
        }
        if (!OrderChoices.SequenceEqual(choices))
        {
            var current = _orderFilter;
            OrderChoices.Clear();
            foreach (var choice in choices)
            {
                OrderChoices.Add(choice);
            }
            // The current filter is kept if it is still offered; otherwise it falls back to all.
            // The event fires because the choices changed even when the filter did not.
            _orderFilter = choices.Contains(current) ? current : AllOrdersChoice;
            OnPropertyChanged(nameof(OrderFilter));
            OrderFilterChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private string OrderForFile(string file)
    {
        // Precedence: an explicit import order, trimmed, comes first. Otherwise the order is empty
        // unless OrderFromFolder is on.
        if (!string.IsNullOrWhiteSpace(_importOrder))
        {
            return _importOrder.Trim();
        }
        if (!_settings.OrderFromFolder)
        {
            return "";
        }
        // Název bezprostředně nadřízené složky.
        return Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(file)) ?? "") ?? "";
    }

    private async Task ImportFoldersAsync()
    {
        // Each selected folder's own name becomes the order of every drawing found anywhere
        // beneath it.
        var folders = Ui.OpenFolders(L.T("Vyberte složky zakázek (každá složka = jedna zakázka)"), true);
        if (folders.Count == 0)
        {
            return;
        }
        var files = new List<string>();
        var folderOrders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders)
        {
            // Trailing separators are trimmed first, because otherwise the folder name of
            // "C:\Jobs\A12\" would come out empty.
            var order = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            try
            {
                // The listing is fully materialized before files are added. If enumeration fails,
                // the folder contributes no files, the error is shown, and the loop moves on to
                // the next folder.
                foreach (var file in DrawingFiles.Enumerate(folder, SearchOption.AllDirectories).ToList())
                {
                    files.Add(file);
                    // The map ignores case. A file reached through two selected nested folders is
                    // listed twice and keeps the order of the folder processed last.
                    folderOrders[file] = order;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Ui.ShowError(L.T("Import složky"), ex.Message);
            }
        }
        if (files.Count == 0)
        {
            Ui.ShowInfo(L.T("Import složek"), L.T("Ve vybraných složkách nejsou žádné soubory DXF, SVG ani LightBurn."));
            return;
        }
        // The map is passed to the import together with the file list.
        await ImportDxfAsync(files, folderOrders);
    }

        private void ApplyBulkOrder()
    {
        // Only checked rows are affected, and nothing happens while the project is not editable.
        var ids = Parts.Where(p => p.IsChecked).Select(p => p.Id).ToList();
        if (ids.Count == 0 || !IsEditable)
        {
            return;
        }
        // The order is trimmed, and an empty result removes the order from the parts. All checked
        // parts change in one undoable session step whose label names the order or states that
        // there is none.
        var order = _bulkOrder.Trim();
        Session.Execute(L.T("Zakázka {0} dílů: {1}", ids.Count, order.Length == 0 ? L.T("bez zakázky") : order), s =>
            ProjectOperations.UpdateParts(s, ids, p => p with { Order = order }));
    }
}
