using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using PelmeTix.Domain;
using PelmeTix.Editor;
using PelmeTix.Geometry;
using PelmeTix.Infrastructure;
using PelmeTix.Nesting;
using PelmeTix.Persistence;
using D = PelmeTix.Domain;

namespace PelmeTix.App;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly ISettingsStore _settingsStore;
    private readonly IAppLog _log;
    private readonly AppPaths _paths;
    private readonly ImportService _importService;
    private readonly NestingService _nestingService;
    private readonly ProjectFileService _fileService;
    private readonly DispatcherTimer _autosaveTimer;
    private IUiServices _ui;
    private AppSettings _settings;
    private UnitFormatter _units;
    private Guid? _selectedPartId;
    private CancellationTokenSource? _nestingCts;
    private bool _discardNestingResult;
    private bool _isNesting;
    private bool _isBusy;
    private double _progressValue;
    private Point2D _clipboardOrigin;         // místo, odkud byly díly zkopírované („na místo")
    private bool? _bulkMirror;                // souhrn zrcadlení pro zaškrtnuté díly (null = různé)
    private bool _syncingBulk;                // true, když hodnoty souhrnu nastavuje SyncBulkValues (ne uživatel)
    private bool _hasCheckedParts;
    private int? _animationLimit;
    private DispatcherTimer? _animationTimer;
    private ICommand? _applyBulkMaterial;
    private int _animationSheet;
    private ICommand _flySpeed;
    private ICommand _toggleFlyIn;
    private bool _pendingAnimation;
    private (string Signature, D.NestingLayout Seed)? _nestingCarry;
    private bool _liveFrame;
    private long _liveNextTicks;
    private int _shownPlaced;
    private double _shownUtilization;
    private ICommand _licenseCommand;
    private GCodeTechRow[] _gcodeRows;
    private ICommand _editGCodePost;
    private ICommand _toggleGrate;
    private bool _hasGrateRisk;
    private ICommand _suggestBridges;
    private ICommand _acceptBridges;
    private ICommand _cancelBridges;
    private int _bridgeFalls;
    private int _bridgeTips;
    private IReadOnlyList<BridgeProposal> _bridgePlan;
    private IReadOnlyDictionary<Guid, IReadOnlyList<MicroJoint>> _bridgePreview;
    private ICommand _exportOptions;
    private bool _bridgeEditMode;
    private bool _leadEditMode;
    private NestingResult _lastResult;
    private double _bestSoFar;
    private int _bestSheets;
    private ICommand _showHistoryCommand;
    private bool _separateOrders;             // hromadné proložení více zakázek: každá zakázka má vlastní plech
    private ICommand _importFolders;          // hromadný import adresářů → jedna zakázka na adresář
    private ICommand _applyBulkOrder;         // hromadné přiřazení zakázky k zaškrtnutým dílům
    private ICommand _exportByOrders;         // hromadný výstup: jeden DXF/CSV na zakázku
    private bool _refreshingProperties; // true během syncu – změny se pak nezapisují zpět
    private bool _hasPlacement;
    private bool _hasPart;
    private int _propMirrorIndex;
    private bool _propMirrorEnabled;
    private bool _propPlacementLocked;
    private int _propRotationIndex;       // 0–7 preset, 8 = vlastní (jen zobrazení)
    private bool _propRotationIsCustom;
    private bool _propMirror;
    private int _propColorIndex;          // barva dílu pro blízkost
    private int _directionIndex;
    private ICommand? _propQuantityUp;
    private ICommand? _propQuantityDown;
    private bool _commonLineCutting;
    private ICommand _spacingDown;
    private ICommand _spacingUp;
    private ICommand _marginDown;
    private ICommand _marginUp;
    private ICommand _renestAllCommand;
    private ICommand _renestSheetCommand;
    private ICommand _compareFormatsCommand;
    private ICommand _fillWithPartsCommand;
    private DispatcherTimer? _runTimer;
    private TimeSpan _lastImprovementAt;
    private int _heartbeat;
    private TimeSpan _lastCpuTime;
    private double _lastCpuAt;
    private bool _sheetJob;                   // běží dopočet na plech, ne celá zakázka
    /// <summary>Jak dlouho po posledním zlepšení svítí odznak „Zlepšeno" –
    /// dost na to, aby si ho uživatel všiml, ale ne trvale.</summary>
    public const double ImprovementFlashSeconds = 3.0;
    private const double ImprovementSoundMinPoints = 0.005;
    private TimeSpan _lastDingAt;
#if DUPLICATE_MEMBERS // built once, in MainViewModel.SheetJobs.cs beside RunDotOpacity
    private double _runDotOpacity;
#endif
    private TimeSpan _progressTextAt;         // kdy naposled dolétla průběžná zpráva
    private TaskCompletionSource<bool>? _abandon;
    /// <summary>Nejlepší rozpracovaný stav zastaveného běhu.</summary>
    private D.NestingLayout _lastBestLayout;
    /// <summary>Kdy uživatel stiskl Zastavit (pro diagnostiku).</summary>
    private TimeSpan? _cancelRequestedAt;
    private int _watchLimitSeconds;
    private bool _autoStopped;
    private ICommand _jobReport;
    private ICommand _quote;
    private IReadOnlyList<ThicknessPreset> _presetSource;
    private bool _applyingThickness;
    private ICommand _applyThicknessPreset;
    private ThicknessPreset _exportPreset;
    private ICommand _saveExportPreset;
    private HttpClient _updateHttp;
    private ICommand _checkUpdateCommand;
    private bool _updateBusy;
    private string _offeredVersion;
    private D.SheetWarehouse _warehouse;
    private bool _warehouseBroken;
    private D.NestingLayout _deductedLayout;
    private (D.ProjectState State, IReadOnlyList<UnplacedPart> Parts)? _unplacedCache;
    private ICommand _openWarehouse;
    private ICommand _deductWarehouse;
    private ICommand _saveUnplaced;
    private ICommand _exportUnplaced;
    private bool _hasWarehouseOffer;
    private ICommand _useWarehouseOffer;
    public const int StepParts = 0;
    public const int StepSheets = 1;
    public const int StepNesting = 2;
    public const int StepExport = 3;
    private int _currentStep;
    private bool _step1Done;
    private bool _step3Done;
    private bool _step4Done;
    private bool _step5Done;
    private bool _hasParts;
    private D.Part _previewPart;
    private double _marginMm;
    private string _stepHintDetail;
    private string _sheetEstimateDetail;
    private (D.NestingLayout Layout, AppSettings Settings, D.ProjectState State) _jobEstimateKey;
    public ICommand CheckAllPartsCommand { get; private set; }
    public ICommand UncheckAllPartsCommand { get; private set; }
    public ICommand BulkQuantityUpCommand { get; private set; }
    public ICommand BulkQuantityDownCommand { get; private set; }
    public ICommand EnableAllStocksCommand { get; private set; }
    public ICommand PlayAnimationCommand { get; private set; }
    public ICommand StopAnimationCommand { get; private set; }

    public bool HasCheckedParts
    {
        get => _hasCheckedParts;
        private set => Set(ref _hasCheckedParts, value);
    }

    /// <summary>Souhrnný stav orámovátka v záhlaví: true = zaškrtnuté všechny, false = žádný, null = část.</summary>
    public bool? AllPartsChecked
    {
        // True only when the list is non-empty and every row is ticked. An empty list reads false,
        // not true.
        get => Parts.Count > 0 && Parts.All(p => p.IsChecked) ? true
            : Parts.Any(p => p.IsChecked) ? (bool?)null : false;
        set
        {
            // The header tick box goes only between all and none. Because the getter derives the
            // state, OnPropertyChanged re-reads the real value, which can be the mixed state if
            // the filter left some rows unticked.
            SetAllPartsChecked(value == true); // kliknutí v hlavičce → vše / nic (bez tří stavů v menu)
            OnPropertyChanged();
        }
    }

    /// <summary>Hromadná editace: hodnoty sdílené zaškrtnutými díly.</summary>
    public string BulkQuantity
    {
        get => _bulkQuantity;
        set
        {
            // prázdné = souhrn „různé”; jinak change-guard (viz Set<T> – null vs "" nesmí smyčku)
            if (string.IsNullOrWhiteSpace(value) && !_syncingBulk) { Set(ref _bulkQuantity, value ?? ""); return; }
            // Set returns false when the value is unchanged. That, plus the _syncingBulk check,
            // stops the SyncBulkValues → BulkQuantity → ApplyToChecked → SyncBulkValues loop.
            if (!Set(ref _bulkQuantity, value ?? "") || _syncingBulk) return;
            // Negative or unparsable quantities are rejected. The text box is reset to the summary
            // of the ticked parts, so it never keeps a value that was not applied.
            if (int.TryParse(_bulkQuantity.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var q) && q >= 0)
                ApplyToChecked(L.T("{0} ks", q), p => p with { Quantity = q });
            else SyncBulkValues(); // neplatné nebo záporné → zpět na souhrn
        }
    }

    public int BulkRotationIndex
    {
        get => _bulkRotationIndex;
        set
        {
            // Negative indexes (-1 = mixed) come from the sync and are never applied.
            if (!Set(ref _bulkRotationIndex, value) || _syncingBulk || value < 0) return;
            // A custom rotation step cannot be expressed as one bulk choice. The combo box goes
            // back to the summary instead of keeping a selection that was never applied.
            if (value >= PartOptions.CustomIndex)
            {
                StatusText = L.T("Vlastní krok nebo seznam úhlů nastavte ve vlastnostech dílu.");
                SyncBulkValues();
                return;
            }
            // Rotation is passed the part's current value, so each part keeps its own settings
            // where the preset allows it.
            ApplyToChecked(L.T("otáčení {0}", PartOptions.RotationChoices[value].ToLowerInvariant()),
                p => PartOptions.WithRotation(p, PartOptions.Rotation(value, p.Rotation)));
        }
    }

    public bool? BulkMirror
    {
        get => _bulkMirror;
        set
        {
            // A null value (mixed state, the third checkbox state) is never applied to the parts.
            // Only an explicit true or false is written.
            if (!Set(ref _bulkMirror, value) || _syncingBulk || value is not { } allow) return;
            ApplyToChecked(allow ? L.T("zrcadlení povoleno") : L.T("bez zrcadlení"),
                p => PartOptions.WithMirror(p, allow));
        }
    }

    public int BulkPriorityIndex
    {
        get => _bulkPriorityIndex;
        set
        {
            if (!Set(ref _bulkPriorityIndex, value) || _syncingBulk || value < 0) return;
            int priority = PartOptions.PriorityValue(value);
            ApplyToChecked(L.T("priorita {0}", PartOptions.PriorityLabel(priority).ToLowerInvariant()),
                p => p with { Priority = priority });
        }
    }

    /// <summary>Zaškrtnuté díly = ty, kterých se dotkne množství/otáčení/zrcadlení.</summary>
    private void ApplyToChecked(string what, Func<D.Part, D.Part> update)
    {
        var ids = Parts.Where(p => p.IsChecked).Select(p => p.Id).ToList();
        // When nothing is ticked, the project is read-only, or Session.Execute refuses the edit,
        // the bulk fields are resynced. This keeps the UI from showing values that were never
        // stored.
        if (ids.Count == 0 || !IsEditable) { SyncBulkValues(); return; }
        if (Session.Execute(L.T("Hromadně {0} dílů: {1}", ids.Count, what), s => ProjectOperations.UpdateParts(s, ids, update)))
            StatusText = L.T("Nastaveno {0} dílům: {1}. Vrátit: Ctrl+Z.", ids.Count, what);
        else SyncBulkValues();
    }

    /// <summary>Hodnoty hromadné editace = sdílené zaškrtnutými díly; rozdílné se ukážou prázdné.</summary>
    internal void SyncBulkValues()
    {
        var checkedParts = Parts.Where(p => p.IsChecked && p.Part != null).Select(p => p.Part!).ToList();
        // All the Bulk* setters below see _syncingBulk = true and write only their display value.
        // The finally block makes sure the flag is reset even if a summary throws.
        _syncingBulk = true;
        try
        {
            HasCheckedParts = checkedParts.Count > 0;
            OnPropertyChanged(nameof(AllPartsChecked));   // stav orámovátka v záhlaví listu
            int total = checkedParts.Sum(p => p.Quantity);
            CheckedPartsText = checkedParts.Count == 0 ? L.T("Zaškrtněte díly a upravíte je tady najednou.")
                : checkedParts.Count == 1 ? L.T("1 zaškrtnutý ({0} ks):", total)
                : checkedParts.Count < 5 ? L.T("{0} zaškrtnuté ({1} ks):", checkedParts.Count, total)
                : L.T("{0} zaškrtnutých ({1} ks):", checkedParts.Count, total);

            // When quantities differ, a range is shown instead of blank. Example: ticked parts
            // with 2, 5 and 3 pieces show "2–5". Typing over that range replaces the quantity on
            // all of them.
            BulkQuantity = checkedParts.Count == 0 ? ""
                : (Distinct(p => p.Quantity) is { } q ? q.ToString(CultureInfo.CurrentCulture)
                   : $"{checkedParts.Min(p => p.Quantity)}–{checkedParts.Max(p => p.Quantity)}");
            // Materials are compared ordinally, so "S235" and "s235" count as different and give
            // an empty summary.
            BulkMaterial = checkedParts.Count > 0 && checkedParts.Select(p => p.Material).Distinct(StringComparer.Ordinal).Count() == 1
                ? checkedParts[0].Material : "";
            // A thickness of 0 counts as unspecified and shows empty, the same as mixed
            // thicknesses.
            double t = Distinct(p => p.ThicknessMm) ?? 0;
            BulkThickness = t > 0 ? t.ToString("0.##", CultureInfo.CurrentCulture) : "";
            BulkRotationIndex = Distinct(p => PartOptions.RotationIndex(p.Rotation)) ?? -1;
            BulkMirror = Distinct(p => PartOptions.IsMirrorAllowed(p.Mirror));
            BulkPriorityIndex = Distinct(p => PartOptions.PriorityIndex(p.Priority)) ?? -1; // -1 = různé třídy → nezaškrtnuto
        }
        finally { _syncingBulk = false; }
        // Returns the common value only when every ticked part agrees, and null for none or mixed.
        // Null then becomes -1 or empty for the combo boxes and text boxes.
        T? Distinct<T>(Func<D.Part, T> key) where T : struct => checkedParts.Count == 0 ? null
            : checkedParts.Select(key).Distinct().Count() == 1 ? key(checkedParts[0]) : null;
    }
    public string BulkMaterial { get => _bulkMaterial; set => Set(ref _bulkMaterial, value ?? ""); }
    public string BulkThickness { get => _bulkThickness; set => Set(ref _bulkThickness, value ?? ""); }
    public ICommand ApplyBulkMaterialCommand =>
        _applyBulkMaterial ??= new RelayCommand(ApplyBulkMaterial, CanApplyBulk);

    private void ApplyBulkMaterial()
    {
        // Material and thickness are applied only on an explicit command, not on each keystroke
        // like quantity.
        var ids = Parts.Where(p => p.IsChecked).Select(p => p.Id).ToList();
        if (ids.Count == 0 || !IsEditable) return;
        double thickness = 0;
        var text = _bulkThickness.Trim();
        // An empty thickness is allowed and stored as 0 (unspecified). Otherwise the value must
        // parse and lie in the 0–1000 mm range, or nothing is changed.
        if (text.Length > 0 && (!UnitFormatter.TryParseNumber(text, out thickness) || thickness is < 0 or > 1000))
        { Ui.ShowInfo(L.T("Materiál dílů"),
              L.T("Tloušťka musí být číslo v mm (např. 2 nebo 1,5), nebo nechte prázdné.")); return; }
        string material = _bulkMaterial.Trim();
        // An empty material is stored as such and described as "libovolný" (any). Both fields are
        // overwritten on all ticked parts in one undo step.
        Session.Execute(L.T("Materiál {0} dílů: {1} {2}", ids.Count,
            material.Length == 0 ? L.T("libovolný") : material, thickness > 0 ? $"{thickness.ToString("0.##", CultureInfo.CurrentCulture)} mm" : ""),
            s => ProjectOperations.UpdateParts(s, ids, p => p with { Material = material, ThicknessMm = thickness }));
    }

    public string CheckedPartsText
    {
        get => _checkedPartsText;
        private set => Set(ref _checkedPartsText, value);
    }

    public string SelectedStocksSummary
    {
        get => _selectedStocksSummary;
        private set => Set(ref _selectedStocksSummary, value);
    }

    public bool AnimateNesting
    {
        get => _settings.AnimateNesting;
        set
        {
            if (value == _settings.AnimateNesting) return;
            UpdateSettings(s => s with { AnimateNesting = value });
            OnPropertyChanged();
        }
    }

    public bool AutoRenestAfterNesting
    {
        get => _settings.AutoRenestAfterNesting;
        set
        {
            if (value == _settings.AutoRenestAfterNesting) return;
            UpdateSettings(s => s with { AutoRenestAfterNesting = value });
            OnPropertyChanged();
        }
    }

    public int? AnimationLimit => _animationLimit;

    public bool IsAnimating => _animationTimer != null;

    public string SheetNavText
    {
        get
        {
            int total = Sheets.Count;
            // Guards against an index left over from an earlier layout with more sheets.
            if (total == 0 || _currentSheetIndex < 0 || _currentSheetIndex >= total) return L.T("Zatím žádný plech");
            var s = Sheets[_currentSheetIndex];
            return L.T("Plech {0} z {1}  ·  {2}  ·  {3} ks  ·  využití {4}", _currentSheetIndex + 1, total, s.FormatText, s.PartsText, s.UtilizationText);
        }
    }
    public bool ExportForCypCut { get => _settings.ExportTarget == ExportTarget.CypCut; set { if (value) SetExportTarget(ExportTarget.CypCut); } }
    public bool ExportGeneric { get => _settings.ExportTarget == ExportTarget.Standard; set { if (value) SetExportTarget(ExportTarget.Standard); } }

    public bool ExportSvg { get => _settings.ExportTarget == ExportTarget.Svg; set { if (value) SetExportTarget(ExportTarget.Svg); } }

    public bool ExportLightBurn { get => _settings.ExportTarget == ExportTarget.LightBurn; set { if (value) SetExportTarget(ExportTarget.LightBurn); } }

    private void SetExportTarget(ExportTarget target)
    {
        // Ignores no-op changes. Otherwise every export radio property is raised, because they are
        // all derived from the single ExportTarget.
        if (target == _settings.ExportTarget) return;
        UpdateSettings(s => s with { ExportTarget = target });
        OnPropertyChanged(nameof(ExportForCypCut));
        OnPropertyChanged(nameof(ExportGeneric));
        OnPropertyChanged(nameof(ExportSvg));
        OnPropertyChanged(nameof(ExportLightBurn));
        OnPropertyChanged(nameof(ExportGCode));
        OnPropertyChanged(nameof(ExportWithTechnology));
    }

    private void CreateBulkCommands()
    {
        CheckAllPartsCommand = new RelayCommand(() => SetAllPartsChecked(true), () => Parts.Count > 0);
        UncheckAllPartsCommand = new RelayCommand(() => SetAllPartsChecked(false), () => Parts.Any(p => p.IsChecked));
        BulkQuantityUpCommand = new RelayCommand(
            () => ApplyToChecked(L.T("o kus víc"), p => p with { Quantity = p.Quantity + 1 }), CanApplyBulk);
        BulkQuantityDownCommand = new RelayCommand(
            () => ApplyToChecked(L.T("o kus méně"), p => p with { Quantity = Math.Max(0, p.Quantity - 1) }), CanApplyBulk);
        EnableAllStocksCommand = new RelayCommand(() => Session.Execute(L.T("Vybrat všechny formáty"),
            s => ProjectOperations.SetSheetStocksEnabled(s, s.SheetStocks.Select(x => x.Id), true)), () => IsEditable && State.SheetStocks.Any(s => !s.Enabled));
        PlayAnimationCommand = new RelayCommand(StartAnimation,
            () => !IsNesting && State.Layout.PlacementCount > 0);
        StopAnimationCommand = new RelayCommand(StopAnimation, () => IsAnimating);
    }

    private bool CanApplyBulk() => IsEditable && Parts.Any(p => p.IsChecked);

    private void SetAllPartsChecked(bool value)
    {
        foreach (var part in Parts)
            part.IsChecked = value && MatchesOrderFilter(part);
    }

    /// <summary>Volá řádek při změně zaškrtnutí (lehká cesta – jen souhrn hromadné editace).</summary>
    internal void OnPartCheckedChanged()
    {
        SyncBulkValues();
        // Forces WPF to re-evaluate CanExecute for the bulk commands, whose availability depends
        // on the ticked rows.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    public void SetStockEnabled(Guid stockId, bool enabled)
    {
        // A read-only project reverts the tick box in the table to the stored state instead of
        // changing it.
        if (!IsEditable) { RefreshFromSession(); return; }
        Session.Execute(enabled ? L.T("Vybrat formát pro nesting") : L.T("Vyřadit formát z nestingu"),
            s => ProjectOperations.SetSheetStocksEnabled(s, new[] { stockId }, enabled));
    }

    public void ChangeStockCount(Guid stockId, int delta)
    {
        var stock = State.FindSheetStock(stockId);
        if (stock == null || !IsEditable) return;
        int current = stock.IsUnlimited ? 0 : stock.AvailableCount;
        // A stock count of 0 stands for unlimited, so the stepper runs unlimited → 1 → 2 and back
        // down to 1, never to 0. From unlimited, a step up gives 1 and a step down stays at 0, so
        // no edit is made. From a count of 1, a step down keeps 1. Example: 3 with −1 gives 2, 1
        // with −1 gives 1.
        int next = current == 0 ? (delta > 0 ? 1 : 0) : Math.Max(1, current + delta);
        if (next != current)
            Session.Execute(L.T("Změnit počet plechů na skladě"),
                s => ProjectOperations.SetSheetStockCount(s, stockId, next));
    }

    private void RefreshStockSummary(D.ProjectState state)
    {
        RefreshWarehouseOffer();
        var enabledStocks = state.SheetStocks.Where(s => s.Enabled).ToList();
        if (enabledStocks.Count == 0)
        {
            SelectedStocksSummary = L.T("Není vybraný žádný formát – zaškrtněte v tabulce, které plechy smí nesting použít.");
            return;
        }
        var summary = new StringBuilder();
        foreach (var stock in enabledStocks)
        {
            // Counts the sheets of the current layout that were cut from this stock format.
            int used = state.Layout.Sheets.Count(x => x.SheetStockId == stock.Id);
            summary.Append(stock.IsRemnant ? "◩ " : "▭ ")
                .Append($"{_units.FormatValue(stock.WidthMm)} × {_units.FormatValue(stock.HeightMm)} {_units.Symbol}")
                .Append($" · {stock.Material} {_units.Format(stock.ThicknessMm)}")
                .Append(stock.IsUnlimited ? L.T(" · neomezeně") : L.T(" · {0} ks", stock.AvailableCount))
                .Append(used > 0 ? L.T(" (použito {0})", used) : "")
                .AppendLine();
        }
        // Czech plural forms: 1 takes "formát", 2–4 take "formáty", and 5 or more take "formátů".
        // The same rule picks the ticked-parts text in SyncBulkValues.
        int notSelected = state.SheetStocks.Count - enabledStocks.Count;
        if (notSelected > 0)
            summary.Append(L.T("Nevybráno: {0} {1}", notSelected,
                notSelected == 1 ? L.T("formát") : notSelected < 5 ? L.T("formáty") : L.T("formátů")));
        // Trimmed so the last AppendLine leaves no trailing empty line when every format is
        // selected.
        SelectedStocksSummary = summary.ToString().TrimEnd();
    }
}
