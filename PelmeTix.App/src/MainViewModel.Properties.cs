/*
 * Exports the nested project per order, drives the properties panel for the selected placement or
 * part, computes the layout statistics, and edits the nesting technology settings. Each bound
 * setter first stores the raw value through Set. Unless _refreshingProperties is true, the setter
 * then turns that value into an undoable Session.Execute or ApplyChecked operation built from
 * ProjectOperations. RefreshProperties writes every field back from State with that flag raised,
 * so those writes never re-enter as edits. When parsing fails or an operation is rejected, the
 * setter calls RefreshProperties or RefreshNestingPanel, which restores the field from the current
 * state. The export reads one captured ProjectState and does the heavy work on a background task.
 */
using System.Globalization;
using System.IO;
using System.Windows.Input;
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Editor;
using PelmeTix.Geometry;
using PelmeTix.Localization;
using PelmeTix.Nesting;

namespace PelmeTix.App;

public sealed partial class MainViewModel
{
    /// <summary>Export po zakázkách: pro každou zakázku vlastní složka s jejími plechy (+ sdílené plechy).</summary>
    private async Task ExportByOrdersAsync()
    {
        // Both gates return before any folder prompt or busy state, so a refusal here has no side
        // effects.
        if (!EnsureExportAllowed())
        {
            return;
        }

        if (!ConfirmExportOptions(false))
        {
            return;
        }

        // Only the first chosen folder is used as the export root; an empty result means the user
        // cancelled.
        IReadOnlyList<string> folders = Ui.OpenFolders(L.T("Kam exportovat zakázky (pro každou se vytvoří podsložka)"), false);
        if (folders.Count == 0)
        {
            return;
        }

        string root = folders[0];
        // The state is read once, and the DXF, report, LXDS and G-code options below all take
        // their gravity from this same object that the background task receives.
        ProjectState snapshot = Session.Current;
        DxfExportOptions dxf = _settings.ToExportOptions(snapshot.Nesting.Gravity, null);
        // The report options start from the user settings, and the logo bytes and product name are
        // then laid over them with a with-expression.
        JobReportOptions report = _settings.ToReportOptions(snapshot.Nesting.Gravity) with
        {
            LogoPng = LogoBytes(),
            ProductName = "ALVOVIK " + AppInfo.Version,
        };

        // Busy is set before the try block so that the finally block always clears it, whether the
        // export succeeds or fails.
        IsBusy = true;
        StatusText = L.T("Exportuji po zakázkách…");
        try
        {
            // LXDS options exist only when the target is CypCut and LXDS export is switched on;
            // otherwise null is passed to OrderExport.
            LxdsExportOptions lxds = _settings.ExportTarget == ExportTarget.CypCut && _settings.ExportLxds
                ? _settings.ToLxdsOptions(snapshot.Nesting.Gravity, null)
                : null;
            // The export runs on the thread pool. The target is passed as three separate values:
            // an SVG flag, G-code options (or null), and a LightBurn flag.
            IReadOnlyList<OrderExportResult> results = await Task.Run(() => OrderExport.Export(snapshot, root, dxf, report, lxds,
                ExportOrientation, _settings.ExportTarget == ExportTarget.Svg,
                _settings.ExportTarget == ExportTarget.GCode ? _settings.ToGCodeOptions(snapshot.Nesting.Gravity, null) : null,
                _settings.ExportTarget == ExportTarget.LightBurn));

            // Results hold one entry per order plus, at most, an entry named after the shared
            // folder. For example, orders A and B plus a shared entry with 3 files give "2 orders"
            // and " (+ 3 shared sheets)".
            int orders = results.Count(r => r.Order != OrderExport.SharedFolderName);
            int sharedCount = results.FirstOrDefault(r => r.Order == OrderExport.SharedFolderName)?.Files.Count ?? 0;
            StatusText = L.T("Exportováno {0} zakázek do {1}", orders, root)
                + (sharedCount > 0 ? L.T(" (+ {0} společných plechů)", sharedCount) : "");
            NoteExport(StatusText);

            // Pokud jsou společné plechy (díly více zakázek) a zároveň není zapnuto
            // „vlastní plechy pro každou zakázku“, vysvětlí to uživateli.
            if (sharedCount > 0 && !snapshot.Nesting.SeparateOrders)
            {
                // This explanation appears only when shared sheets were produced and nesting was
                // not set to keep orders on separate sheets.
                Ui.ShowInfo(L.T("Export po zakázkách"),
                    L.T("{0} plechů obsahuje díly více zakázek – jsou ve složce „{1}“ a v protokolech zakázek.\n\nChcete-li mít každou zakázku na vlastních plechech, zapněte v kroku 3 „Každá zakázka na vlastní plechy“ a spusťte nesting znovu.",
                        sharedCount, OrderExport.SharedFolderName));
            }

            // The root folder is opened only after a successful export.
            Ui.OpenFolder(root);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only I/O, access and invalid-operation exceptions are reported here; any other
            // exception type is not caught by this handler.
            _log.Error("Export po zakázkách selhal.", ex);
            Ui.ShowError(L.T("Export po zakázkách"), ex.Message);
        }
        finally
        {
            IsBusy = false;
            // Forces WPF to re-query CanExecute on commands now that the busy state has changed.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    // ----- Vlastnosti (umístění vybraného kusu) -----

    public bool HasPlacement { get => _hasPlacement; private set => Set(ref _hasPlacement, value); }

    /// <summary>Je vybraný díl.</summary>
    public bool HasPart { get => _hasPart; private set => Set(ref _hasPart, value); }

    public string PropHeader { get => _propHeader; private set => Set(ref _propHeader, value); }
    public string PropInfo { get => _propInfo; private set => Set(ref _propInfo, value); }

    public string PropName
    {
        get => _propName;
        set
        {
            // A rename is applied only when the text actually changed and the change does not come
            // from RefreshProperties.
            if (Set(ref _propName, value) && !_refreshingProperties)
            {
                ApplyPartField(L.T("Přejmenovat díl"), p => p with { Name = value });
            }
        }
    }

    public string PropQuantity
    {
        get => _propQuantity;
        set
        {
            // Blank input typed by the user is stored as-is (null becomes "") without touching the
            // part, so the box can be cleared while typing a new number.
            if (string.IsNullOrWhiteSpace(value) && !_refreshingProperties)
            {
                Set(ref _propQuantity, value ?? "");
                return;
            }

            if (!Set(ref _propQuantity, value) || _refreshingProperties)
            {
                return;
            }

            // The text is parsed as an integer in the current culture, with whitespace trimmed.
            // Negative results are rejected, so "-2" and "abc" both end in RefreshProperties.
            if (int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var quantity)
                && quantity >= 0)
            {
                ApplyPartField(L.T("Změnit množství"), p => p with { Quantity = quantity });
            }
            else
            {
                // RefreshProperties writes the part's stored quantity back into this setter while
                // the refresh flag is set, so that nested call returns early at the check above.
                RefreshProperties(); // vrátit do pole rozumnou hodnotu
            }
        }
    }

    public string PropX
    {
        get => _propX;
        // X, Y, rotation and mirror all go through ApplyPlacementFields, which reads all four
        // backing fields together. Editing one of them therefore also re-applies the current text
        // of the other three.
        set { if (Set(ref _propX, value) && !_refreshingProperties) { ApplyPlacementFields(); } }
    }

    public string PropY
    {
        get => _propY;
        set { if (Set(ref _propY, value) && !_refreshingProperties) { ApplyPlacementFields(); } }
    }

    public string PropRotation
    {
        get => _propRotation;
        set { if (Set(ref _propRotation, value) && !_refreshingProperties) { ApplyPlacementFields(); } }
    }

    public int PropMirrorIndex
    {
        get => _propMirrorIndex;
        set { if (Set(ref _propMirrorIndex, value) && !_refreshingProperties) { ApplyPlacementFields(); } }
    }

    public bool PropMirrorEnabled { get => _propMirrorEnabled; private set => Set(ref _propMirrorEnabled, value); }

    /// <summary>Zajištění umístění (kus nelze odebrat ani přesunout).</summary>
    public bool PropPlacementLocked
    {
        get => _propPlacementLocked;
        set
        {
            // Locking acts only on a single selection, whose id is used directly as the placement
            // id. With several items selected, the checkbox value is only stored.
            if (Set(ref _propPlacementLocked, value) && !_refreshingProperties && Selection.Count == 1)
            {
                var id = Selection.First();
                Session.Execute(value ? L.T("Zamknout umístění") : L.T("Odemknout umístění"),
                    s => ProjectOperations.SetLocked(s, [id], value));
            }
        }
    }

    public int PropPriorityIndex
    {
        get => _propPriorityIndex;
        set
        {
            // Negative indices are ignored, and so is -1 written back by RefreshProperties for an
            // unknown priority.
            if (!Set(ref _propPriorityIndex, value) || _refreshingProperties || value < 0)
            {
                return;
            }

            // The combo index is mapped to a priority value, and the undo description uses that
            // priority's label in lower case.
            int priority = PartOptions.PriorityValue(value);
            ApplyPartField(L.T("Priorita: {0}", PartOptions.PriorityLabel(priority).ToLowerInvariant()),
                p => p with { Priority = priority });
        }
    }

    public string PropMaterial
    {
        get => _propMaterial;
        set
        {
            if (Set(ref _propMaterial, value) && !_refreshingProperties)
            {
                // Whitespace around the material name is trimmed, and a null value is stored as an
                // empty string.
                ApplyPartField(L.T("Změnit materiál"), p => p with { Material = value?.Trim() ?? "" });
            }
        }
    }

    public string PropThickness
    {
        get => _propThickness;
        set
        {
            if (!Set(ref _propThickness, value) || _refreshingProperties)
            {
                return;
            }

            // The thickness is parsed in the current display unit and converted to millimetres. An
            // unparsable or negative value reverts the field.
            if (_units.TryParseToMm(value, out double mm) && mm >= 0)
            {
                ApplyPartField(L.T("Změnit tloušťku"), p => p with { ThicknessMm = mm });
            }
            else
            {
                RefreshProperties();
            }
        }
    }

    public int PropRotationIndex
    {
        get => _propRotationIndex;
        set
        {
            if (!Set(ref _propRotationIndex, value) || _refreshingProperties)
            {
                return;
            }

            // Picking the custom entry only reveals the custom text box; that policy is applied
            // when the custom text changes. Presets apply immediately.
            PropRotationIsCustom = value == PartOptions.CustomIndex;
            if (!PropRotationIsCustom)
            {
                ApplyRotationChoice();
            }
        }
    }

    public string PropRotationCustom
    {
        get => _propRotationCustom;
        set { if (Set(ref _propRotationCustom, value) && !_refreshingProperties) { ApplyRotationChoice(); } }
    }

    public bool PropRotationIsCustom { get => _propRotationIsCustom; private set => Set(ref _propRotationIsCustom, value); }

    public string PropPreferredAngle
    {
        get => _propPreferredAngle;
        set { if (Set(ref _propPreferredAngle, value) && !_refreshingProperties) { ApplyRotationChoice(); } }
    }

    public bool PropMirror
    {
        get => _propMirror;
        set
        {
            if (Set(ref _propMirror, value) && !_refreshingProperties)
            {
                ApplyPartField(value ? L.T("Povolit zrcadlení") : L.T("Zakázat zrcadlení"),
                    p => PartOptions.WithMirror(p, value));
            }
        }
    }

    /// <summary>
    /// Up is enabled for any part shown in the panel, while Down requires Quantity &gt; 0, so the
    /// buttons never ask for a count below zero.
    /// </summary>
    public ICommand PropQuantityUpCommand => _propQuantityUp ??= new RelayCommand(() => ChangeSelectedQuantity(1), () => IsEditable && PropertiesPart is not null);
    public ICommand PropQuantityDownCommand => _propQuantityDown ??= new RelayCommand(() => ChangeSelectedQuantity(-1), () => IsEditable && PropertiesPart is { Quantity: > 0 });

    private void ChangeSelectedQuantity(int delta)
    {
        var part = PropertiesPart;
        if (part is not null)
        {
            // The change is made by part id, so it affects the part definition even when the
            // selection is a placement.
            ChangePartQuantity(part.Id, delta);
        }
    }

    public int PropColorIndex
    {
        get => _propColorIndex;
        set
        {
            if (!Set(ref _propColorIndex, value) || _refreshingProperties || value < 0)
            {
                return;
            }

            // The modulo keeps the index inside the palette. For example, index 9 in an 8-colour
            // palette picks colour 1.
            uint color = ProjectOperations.Palette[value % ProjectOperations.Palette.Count];
            ApplyPartField(L.T("Změnit barvu"), p => p with { ColorArgb = color });
        }
    }

    /// <summary>Díl vlastností: vybraný kus na plechu, nebo jinak vybraný kus ze seznamu.</summary>
    private Part PropertiesPart
    {
        get
        {
            // A single selected placement takes precedence. If the selected id is not a placement,
            // or several items are selected, the part chosen in the list is shown instead.
            if (Selection.Count == 1)
            {
                Placement placement = FindPlacement(Selection.First());
                if (placement is not null)
                {
                    return State.FindPart(placement.PartId);
                }
            }

            return _selectedPartId is { } id ? State.FindPart(id) : null;
        }
    }

    private void RefreshProperties()
    {
        // This flag suppresses the edit side effects of every property setter while the fields are
        // repopulated; the finally block always resets it.
        _refreshingProperties = true;
        try
        {
            ProjectState state = State;
            Placement placement = Selection.Count == 1 ? FindPlacement(Selection.First()) : null;
            Part part = PropertiesPart;
            HasPlacement = placement is not null;
            HasPart = part is not null;

            // With no part, the other fields keep their old values and HasPart hides them.
            // PropHeader change notification is raised explicitly, even when the text is
            // unchanged.
            if (part is null)
            {
                PropHeader = Selection.Count > 1 ? L.T("Vybráno {0} kusů", Selection.Count) : L.T("Nic není vybráno");
                PropInfo = Selection.Count > 1 ? L.T("R / Shift+R otočit, Delete odebrat z plechu, šipky posun.") : "";
                OnPropertyChanged(nameof(PropHeader));
                return;
            }

            PropHeader = placement is null ? part.Name : L.T("{0} – umístění", part.Name);
            PropName = part.Name;
            PropQuantity = part.Quantity.ToString(CultureInfo.CurrentCulture);
            PropPriorityIndex = PartOptions.PriorityIndex(part.Priority);
            PropMaterial = part.Material;
            PropThickness = _units.FormatValue(part.ThicknessMm);
            PropRotationIndex = PartOptions.RotationIndex(part.Rotation);
            // This must be set explicitly because the PropRotationIndex setter returns before
            // updating it during a refresh.
            PropRotationIsCustom = PropRotationIndex == PartOptions.CustomIndex;
            PropRotationCustom = PartOptions.CustomText(part.Rotation);
            PropPreferredAngle = part.Rotation.PreferredAngle.ToString("0.##", CultureInfo.CurrentCulture);
            PropMirror = PartOptions.IsMirrorAllowed(part.Mirror);
            // A colour that is not in the palette yields -1, which the PropColorIndex setter
            // ignores.
            PropColorIndex = ProjectOperations.Palette.ToList().IndexOf(part.ColorArgb);
            // The placed count is compared with the demanded quantity in the info text, for
            // example "placed 3 / 5".
            int placed = state.PlacedCount(part.Id);
            PropInfo = L.T("{0} × {1} {2}, plocha {3}, ", _units.FormatValue(part.Geometry.WidthMm),
                    _units.FormatValue(part.Geometry.HeightMm), _units.Symbol, _units.FormatArea(part.Geometry.AreaMm2))
                + L.T("obvod {0}, otvorů {1}, umístěno {2} / {3}",
                    _units.Format(part.Geometry.CutLengthMm), part.Geometry.Holes.Count, placed, part.Quantity)
                + (part.SourceFile is null ? "" : L.T("\nZdroj: {0}", part.SourceFile));

            if (placement is not null)
            {
                (double minX, double minY, _, _) = ProjectOperations.BoundsOf(part, placement);
                PropX = _units.FormatValue(minX);
                PropY = _units.FormatValue(minY);
                PropRotation = placement.AngleDegrees.ToString("0.###", CultureInfo.CurrentCulture);
                // The mapping is 0 none, 1 horizontal, 2 vertical, and any other mode shows as 0.
                // It must stay in step with the switch in ApplyPlacementFields.
                PropMirrorIndex = placement.Mirror == MirrorMode.Horizontal ? 1
                    : placement.Mirror == MirrorMode.Vertical ? 2 : 0;
                // The mirror choice can be edited only while the project is editable.
                PropMirrorEnabled = IsEditable;
                PropPlacementLocked = placement.Locked;
            }
        }
        finally
        {
            _refreshingProperties = false;
            // The preview is refreshed on every path, including the early return for an empty
            // selection.
            RefreshPreview();
        }
    }

    /// <summary>Změna pole vlastnosti dílu.</summary>
    private void ApplyPartField(string description, System.Func<Part, Part> update)
    {
        // With no part, or with a read-only project, the field is reverted to the stored value
        // instead of being applied.
        Part part = PropertiesPart;
        if (part is null || !IsEditable)
        {
            RefreshProperties();
            return;
        }

        // If Session.Execute reports no change, the fields are re-read so they do not show a value
        // that was never stored.
        if (!Session.Execute(description, s => ProjectOperations.UpdatePart(s, part.Id, update)))
        {
            RefreshProperties();
        }
    }

    /// <summary>Přepočítá pravidlo otáčení podle zvoleného přednastavení nebo vlastního kroku a úhlu.</summary>
    private void ApplyRotationChoice()
    {
        Part part = PropertiesPart;
        if (part is null)
        {
            return;
        }

        RotationPolicy policy;
        if (_propRotationIndex == PartOptions.CustomIndex)
        {
            // Unparsable custom text shows a format hint in the status bar and reverts all fields,
            // leaving the rotation rule untouched.
            if (!PartOptions.TryParseCustom(_propRotationCustom, part.Rotation, out policy))
            {
                StatusText = L.T("Vlastní otáčení: zadejte krok ve stupních (např. 7,5) nebo úhly oddělené středníkem (např. 0; 90; 180).");
                RefreshProperties();
                return;
            }
        }
        else
        {
            policy = PartOptions.Rotation(_propRotationIndex, part.Rotation);
        }

        // Upřednostňované natočení se zadává zvlášť.
        double preferred = UnitFormatter.TryParseNumber(_propPreferredAngle, out double a) ? a : part.Rotation.PreferredAngle;
        // The preferred angle overrides whatever the preset or custom text produced. If its text
        // is unparsable, the part's current preferred angle is kept, so "abc" leaves 45 at 45.
        policy = policy with { PreferredAngle = preferred };

        // This compares values, so re-applying the same preset with the same preferred angle
        // creates no edit.
        if (policy == part.Rotation)
        {
            return; // nezměněno – ať to nevytvoří prázdný krok zpět
        }

        ApplyPartField(L.T("Změnit otáčení dílu"), p => PartOptions.WithRotation(p, policy));
    }

    /// <summary>Změna x/y/α/zrcadlení vybraného kusu v tabulce vlastností.</summary>
    private void ApplyPlacementFields()
    {
        // Placement fields apply only to exactly one selected item while the project is editable.
        if (Selection.Count != 1 || !IsEditable)
        {
            return;
        }

        Placement placement = FindPlacement(Selection.First());
        Part part = placement is null ? null : State.FindPart(placement.PartId);
        if (placement is null || part is null)
        {
            return;
        }

        // If any of the three texts fails to parse, nothing is applied and all fields are
        // reverted.
        if (!_units.TryParseToMm(_propX, out double targetX)
            || !_units.TryParseToMm(_propY, out double targetY)
            || !UnitFormatter.TryParseNumber(_propRotation, out double angle))
        {
            StatusText = L.T("Neplatná hodnota – zadejte číslo.");
            RefreshProperties();
            return;
        }

        MirrorMode mirror = _propMirrorIndex switch
        {
            1 => MirrorMode.Horizontal,
            2 => MirrorMode.Vertical,
            _ => MirrorMode.None,
        };

        // Souřadnice jsou vztažené k obálce kusu při daném natočení a zrcadlení.
        Placement previewPlacement = placement with { X = 0, Y = 0, AngleDegrees = RotationPolicy.Normalize(angle), Mirror = mirror };
        (double boundMinX, double boundMinY, _, _) = ProjectOperations.BoundsOf(part, previewPlacement);
        // The offset turns the typed corner into a placement origin. For example, target X 100
        // with bounds minX -20 at origin gives x = 120, so the bounds start at 100.
        double x = targetX - boundMinX;
        double y = targetY - boundMinY;

        Guid id = placement.Id;
        // UpdatePart widens the part's mirror permissions only when the chosen mode is not allowed
        // yet, and SetPlacement then gets the raw angle, which is normalised above only for the
        // bounds. Snapping is turned off so the typed coordinates are kept.
        Guid partId = part.Id;
        // Souhrnně: povolení zrcadlení i nové umístění jako jediný krok zpět/znovu.
        if (!ApplyChecked(L.T("Upravit umístění"), s =>
                ProjectOperations.SetPlacement(
                    ProjectOperations.UpdatePart(s, partId, p => p.Mirror.Allows(mirror)
                        ? p
                        : p with { Mirror = p.Mirror with
                            {
                                AllowHorizontal = p.Mirror.AllowHorizontal || (mirror & MirrorMode.Horizontal) != 0,
                                AllowVertical = p.Mirror.AllowVertical || (mirror & MirrorMode.Vertical) != 0,
                            } }),
                    id, x, y, angle, mirror),
            [id], allowSnap: false))
        {
            // A rejected edit reverts the fields to the placement as stored.
            RefreshProperties();
        }
    }

    // ----- Statistiky -----

    public string StatUtilization { get => _statUtilization; private set => Set(ref _statUtilization, value); }
    public string StatWaste { get => _statWaste; private set => Set(ref _statWaste, value); }
    public string StatSheets { get => _statSheets; private set => Set(ref _statSheets, value); }
    public string StatParts { get => _statParts; private set => Set(ref _statParts, value); }
    public string StatCutLength { get => _statCutLength; private set => Set(ref _statCutLength, value); }

    /// <summary>Efektivní využití materiálu.</summary>
    public string StatEffective { get => _statEffective; private set => Set(ref _statEffective, value); }

    // Statistiky aktuálního plechu.
    public string StatSheetUtilization { get => _statSheetUtilization; private set => Set(ref _statSheetUtilization, value); }
    public string StatSheetWaste { get => _statSheetWaste; private set => Set(ref _statSheetWaste, value); }
    public string StatSheetParts { get => _statSheetParts; private set => Set(ref _statSheetParts, value); }
    public string StatSheetUsed { get => _statSheetUsed; private set => Set(ref _statSheetUsed, value); }

    /// <summary>Využitá délka aktuálního plechu (0, pokud na něm nic není).</summary>
    public double CurrentSheetUsedLengthMm { get; private set; }

    private void RefreshStatistics()
    {
        ProjectState state = State;
        // The metrics are recomputed from the whole current state on every refresh.
        LayoutMetrics metrics = LayoutAnalysis.ComputeMetrics(state);

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Without sheets, "–" is shown instead of zero percentages. P1 formats 0.8234 as 82.3% in
        // en-US; the exact form follows the current culture.
        StatUtilization = metrics.SheetCount == 0 ? "–" : metrics.Utilization.ToString("P1", culture);
        StatWaste = metrics.SheetCount == 0 ? "–" : metrics.Waste.ToString("P1", culture);
        StatSheets = metrics.SheetCount.ToString(culture);
        // Demand counts only parts that are not hidden, so the text reads as placed / demanded,
        // for example "7 / 10".
        int demand = state.Parts.Where(p => !p.Hidden).Sum(p => p.Quantity);
        StatParts = $"{metrics.Placed} / {demand}";
        StatCutLength = metrics.SheetCount == 0 ? "–" : _units.FormatLong(metrics.CutLengthMm);
        StatEffective = metrics.SheetCount == 0 ? "–" : metrics.EffectiveUtilization.ToString("P1", culture);
        StatPierces = metrics.SheetCount == 0 ? "–" : metrics.PierceCount.ToString("N0", culture);

        // The previous used length decides whether the canvas overlay event needs to be raised.
        double overlayBefore = CurrentSheetUsedLengthMm;
        // An index of -1, or one past the last sheet, falls to the branch that shows dashes.
        if (_currentSheetIndex >= 0 && _currentSheetIndex < metrics.Sheets.Count)
        {
            SheetMetrics sheet = metrics.Sheets[_currentSheetIndex];
            StatSheetUtilization = sheet.Utilization.ToString("P1", culture);
            StatSheetWaste = sheet.Waste.ToString("P1", culture);
            StatSheetParts = sheet.PartCount.ToString(culture);
            StatSheetUsed = _units.Format(sheet.UsedLengthMm);
            // An empty sheet reports 0 used length, so the overlay draws nothing for it.
            CurrentSheetUsedLengthMm = sheet.PartCount > 0 ? sheet.UsedLengthMm : 0;
            // The tolerance keeps tiny floating-point differences from raising the overlay event
            // on every refresh.
            if (System.Math.Abs(overlayBefore - CurrentSheetUsedLengthMm) > 1e-9)
            {
                CanvasOverlayChanged?.Invoke(this, System.EventArgs.Empty);
            }
        }
        else
        {
            StatSheetUtilization = StatSheetWaste = StatSheetParts = StatSheetUsed = "–";
            CurrentSheetUsedLengthMm = 0;
            // An exact comparison is enough here because the value was just reset to the literal
            // 0.
            if (overlayBefore != 0)
            {
                CanvasOverlayChanged?.Invoke(this, System.EventArgs.Empty);
            }
        }

        RefreshGrateRisk();
    }

    // ----- Nastavení nestingu -----

    public string SpacingText
    {
        get => _spacingText;
        set
        {
            // Nesting settings share the refresh flag. In read-only mode, RefreshNestingPanel
            // writes the stored value back instead of applying the edit.
            if (Set(ref _spacingText, value) && !_refreshingProperties)
            {
                if (!IsEditable)
                {
                    RefreshNestingPanel();
                    return;
                }

                // The value is parsed in display units into millimetres. Negative or unparsable
                // input reverts the panel.
                if (_units.TryParseToMm(value, out double mm) && mm >= 0)
                {
                    Session.Execute(L.T("Změnit mezeru"), s => ProjectOperations.SetTechnology(s, s.Technology with { PartSpacingMm = mm }));
                }
                else
                {
                    RefreshNestingPanel();
                }
            }
        }
    }

    public bool CommonLineCutting
    {
        get => _commonLineCutting;
        set
        {
            // The toggle is applied as its own undo step, with a description that says whether it
            // was switched on or off.
            if (Set(ref _commonLineCutting, value) && !_refreshingProperties)
            {
                if (!IsEditable)
                {
                    RefreshNestingPanel();
                    return;
                }

                Session.Execute(value ? L.T("Společný řez zapnut") : L.T("Společný řez vypnut"),
                    s => ProjectOperations.SetTechnology(s, s.Technology with { CommonLineCutting = value }));
            }
        }
    }

    public string CommonLineGapText
    {
        get => _commonLineGapText;
        set
        {
            if (Set(ref _commonLineGapText, value) && !_refreshingProperties)
            {
                if (!IsEditable)
                {
                    RefreshNestingPanel();
                    return;
                }

                if (_units.TryParseToMm(value, out double mm) && mm >= 0)
                {
                    Session.Execute(L.T("Změnit mezeru společného řezu"), s => ProjectOperations.SetTechnology(s, s.Technology with { CommonLineGapMm = mm }));
                }
                else
                {
                    RefreshNestingPanel();
                }
            }
        }
    }

    public string MarginText
    {
        get => _marginText;
        set
        {
            if (Set(ref _marginText, value) && !_refreshingProperties)
            {
                if (!IsEditable)
                {
                    RefreshNestingPanel();
                    return;
                }

                if (_units.TryParseToMm(value, out double mm) && mm >= 0)
                {
                    Session.Execute(L.T("Změnit okraj"), s => ProjectOperations.SetTechnology(s, s.Technology with { SheetMarginMm = mm }));
                }
                else
                {
                    RefreshNestingPanel();
                }
            }
        }
    }

    /// <summary>
    /// Spacing steps by 0.5 mm and margin by 1 mm. The Down commands are disabled at 0, and
    /// StepValue also clamps at 0.
    /// </summary>
    public ICommand SpacingDownCommand => _spacingDown ??= new RelayCommand(() => StepTechnology(-0.5, spacing: true), () => IsEditable && State.Technology.PartSpacingMm > 0);
    public ICommand SpacingUpCommand => _spacingUp ??= new RelayCommand(() => StepTechnology(0.5, spacing: true), () => IsEditable);
    public ICommand MarginDownCommand => _marginDown ??= new RelayCommand(() => StepTechnology(-1.0, spacing: false), () => IsEditable && State.Technology.SheetMarginMm > 0);
    public ICommand MarginUpCommand => _marginUp ??= new RelayCommand(() => StepTechnology(1.0, spacing: false), () => IsEditable);

    /// <summary>Posune hodnotu nastavení v mm o krok a zaokrouhlí ji na tři desetinná místa.</summary>
    internal static double StepValue(double value, double delta)
    {
        // The value snaps to the step grid and then moves one step. For example, 1.2 with +0.5
        // gives floor(2.4)·0.5 + 0.5 = 1.5, and 1.2 with -0.5 gives ceil(2.4)·0.5 - 0.5 = 1.0. The
        // 1e-9 keeps values already on the grid from snapping to themselves; 0 with -0.5 clamps to
        // 0.
        double step = System.Math.Abs(delta);
        double stepped = delta > 0
            ? System.Math.Floor(value / step + 1e-9) * step + step
            : System.Math.Ceiling(value / step - 1e-9) * step - step;
        return System.Math.Max(0, System.Math.Round(stepped, 3));
    }

    /// <summary>Posune mezeru (jinak okraj) o krok v mm.</summary>
    private void StepTechnology(double deltaMm, bool spacing)
    {
        // The base value is read when the command runs, and the lambda steps from this captured
        // value rather than from s.Technology.
        TechnologySettings technology = State.Technology;
        if (spacing)
        {
            Session.Execute(L.T("Změnit mezeru"), s => ProjectOperations.SetTechnology(
                s, s.Technology with { PartSpacingMm = StepValue(technology.PartSpacingMm, deltaMm) }));
        }
        else
        {
            Session.Execute(L.T("Změnit okraj"), s => ProjectOperations.SetTechnology(
                s, s.Technology with { SheetMarginMm = StepValue(technology.SheetMarginMm, deltaMm) }));
        }
    }
}
