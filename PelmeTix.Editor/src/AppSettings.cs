using System.Collections.Immutable;
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Editor.Sketching;

namespace PelmeTix.Editor;

/// <summary>
/// User-chosen options for the whole app: startup defaults, import settings and quick sheet
/// sizes. Immutable value.
/// </summary>
public sealed record AppSettings
{
    /// <summary>The process-wide default settings instance.</summary>
    public static AppSettings Default { get; } = new();

    /// <summary>UI language code, e.g. "en", "cs" or "de".</summary>
    public string Language { get; init; } = "en";

    /// <summary>Whether the document is periodically saved in the background.</summary>
    public bool AutosaveEnabled { get; init; } = true;

    /// <summary>Autosave interval in minutes.</summary>
    public int AutosaveMinutes { get; init; } = 5;

    /// <summary>Whether the application checks for updates on its own.</summary>
    public bool AutoUpdates { get; init; } = true;
    /// <summary>Whether a confirmation is shown before closing the app.</summary>
    public bool ConfirmOnExit { get; init; } = true;
    /// <summary>Maximum number of history steps kept for undo/redo.</summary>
    public int UndoLimit { get; init; } = 200;
    /// <summary>Optional license server/database address.</summary>
    public string LicenseServer { get; init; } = "";

    /// <summary>Recently opened project or import file paths, newest first.</summary>
    public IReadOnlyList<string> RecentFiles { get; init; } = Array.Empty<string>();

    /// <summary>Selectable sheet sizes in the quick picker.</summary>
    public IReadOnlyList<SheetSizePreset> QuickSheetSizes { get; init; } = new[]
    {
        new SheetSizePreset(2000, 1000),
        new SheetSizePreset(2500, 1250),
        new SheetSizePreset(3000, 1500),
        new SheetSizePreset(4000, 2000),
        new SheetSizePreset(6000, 2000)
    };

    /// <summary>Folder of the last import dialog.</summary>
    public string LastImportFolder { get; init; }

    /// <summary>Unit system used for sizes/coordinates on screen.</summary>
    public UnitSystem Units { get; init; } = UnitSystem.Millimeters;
    /// <summary>Decimal places shown for dimensions.</summary>
    public int DecimalPlaces { get; init; } = 2;

    /// <summary>Default gap between parts in millimetres.</summary>
    public double DefaultSpacingMm { get; init; } = 2;
    /// <summary>Default edge margin in millimetres.</summary>
    public double DefaultMarginMm { get; init; } = 10;
    /// <summary>Default new-sheet width in millimetres.</summary>
    public double DefaultSheetWidthMm { get; init; } = 3000;
    /// <summary>Default new-sheet height in millimetres.</summary>
    public double DefaultSheetHeightMm { get; init; } = 1500;
    /// <summary>Default new-sheet thickness in millimetres.</summary>
    public double DefaultSheetThicknessMm { get; init; } = 2;
    /// <summary>Default material assigned to a new sheet.</summary>
    public string DefaultMaterial { get; init; } = "Mild Steel";

    /// <summary>Engine algorithm parameters used for automatic nesting.</summary>
    public NestingSettings Nesting { get; init; } = NestingSettings.Default;

    /// <summary>How much a curved DXF entity may deviate from its real shape when
    /// flattened into a polygon (mm).</summary>
    public double ArcToleranceMm { get; init; } = 0.010;

    /// <summary>Sag of a freeform spline segment — maximum allowed distance between
    /// the curve and the segment chord (mm).</summary>
    public double CurveToleranceMm { get; init; } = 0.002;

    /// <summary>Meaning of DXF coordinates: <see cref="DrawingUnits.Auto"/> detects it
    /// from the drawing itself; an explicit unit skips the detection.</summary>
    public DrawingUnits ImportUnits { get; init; } = DrawingUnits.Auto;

    /// <summary>Units assumed when a drawing does not declare its own <c>$INSUNITS</c> code.</summary>
    public DrawingUnits FallbackUnits { get; init; } = DrawingUnits.Millimetres;

    /// <summary>Line/arc chains may have loose ends within this distance to be joined (mm).</summary>
    public double ChainToleranceMm { get; init; } = 0.010;

    /// <summary>A closed profile must have its ends within this distance of each other to count as closed (mm).</summary>
    public double CloseToleranceMm { get; init; } = 0.050;

    /// <summary>Comma- or semicolon-separated layer names eligible for import
    /// (empty = use <see cref="ExcludeLayers"/> instead).</summary>
    public string IncludeLayers { get; init; } = "";

    /// <summary>Comma- or semicolon-separated layer names skipped for import. Defpoints is where
    /// AutoCAD keeps hidden dimension markers, never outlines.</summary>
    public string ExcludeLayers { get; init; } = "DEFPOINTS";

    /// <summary>Quantity assigned to each imported part.</summary>
    public int DefaultQuantity { get; init; } = 1;

    /// <summary>Coarsest rotation step an imported part may use, in degrees (90, 60, 45 or 30); clamped
    /// to the part's allowed steps afterwards.</summary>
    public double DefaultRotationStepDegrees { get; init; } = 90;

    /// <summary>Whether each imported part may be mirrored when a better fit needs it
    /// (leave off for one-sided work where the underside matters).</summary>
    public bool DefaultAllowMirror { get; init; }

    /// <summary>Importance every imported part starts with — 0 normal, +1 requested earlier,
    /// −1 swept in when its sheet has room.</summary>
    public int DefaultPartPriority { get; init; } = 0;

    /// <summary>Returns the part with the app-wide defaults applied: its step capped by the default
    /// rotation step and its reflection flag defaulted — the same policy drawing import uses, so a
    /// part converted from a sketch behaves exactly like one imported from a file.</summary>
    public Part ApplyPartDefaults(Part part)
    {
        // A null part throws here, before part.Rotation is read.
        ArgumentNullException.ThrowIfNull(part);
        // The new rotation is computed from the part's own Rotation before the with-expression
        // replaces it. Reordering these steps would cap an already-capped value instead of the
        // original.
        var rotation = PartOptions.Rotation(
            PartOptions.RotationIndexForStep(DefaultRotationStepDegrees), part.Rotation);
        // Priority is clamped to −1..1, so a stored 5 becomes +1 and −3 becomes −1. WithMirror
        // receives the copy that already carries the new rotation and priority, so it never works
        // on the original part.
        return PartOptions.WithMirror(part with { Rotation = rotation,
                                                   Priority = Math.Clamp(DefaultPartPriority, -1, 1) },
            DefaultAllowMirror);
    }

    /// <summary>Colour theme.</summary>
    public ColorTheme Theme { get; init; } = ColorTheme.Light;

    /// <summary>Theme the sketch canvas follows: null mirrors
    /// the main theme, a value keeps it independent.</summary>
    public ColorTheme? SketchTheme { get; init; }

    /// <summary>Sketch drawing defaults — enabled tools, grid, strokes and node styles.</summary>
    public SketchPreferences SketchPrefs { get; init; }

    /// <summary>How placed parts are coloured.</summary>
    public PartFillStyle PartFill { get; init; } = PartFillStyle.Filled;

    /// <summary>Active sheet presentation.</summary>
    public SheetViewMode SheetView { get; init; } = SheetViewMode.AsNested;

    /// <summary>Whether the drawing grid is shown on the sheets.</summary>
    public bool ShowGrid { get; init; } = true;
    /// <summary>Spacing between grid lines in millimetres.</summary>
    public double GridStepMm { get; init; } = 50;
    /// <summary>Whether parts snap to the grid while being dragged.</summary>
    public bool SnapToGrid { get; init; }
    /// <summary>Distance one arrow-key nudge moves a part, in millimetres.</summary>
    public double NudgeStepMm { get; init; } = 1;

    /// <summary>Whether part names/quantities are labelled on the sheets.</summary>
    public bool ShowLabels { get; init; } = true;
    /// <summary>Whether width/height dimension lines are drawn on the sheets.</summary>
    public bool ShowDimensions { get; init; } = true;
    /// <summary>Whether the edge margin is shown on the sheets.</summary>
    public bool ShowMargin { get; init; } = true;
    /// <summary>Whether parts animate into place when a nest completes.</summary>
    public bool FlyInAnimation { get; init; }
    /// <summary>Whether an encouraging sound plays when a nest step improves the layout.</summary>
    public bool ImprovementSound { get; init; } = true;
    /// <summary>Speed of the fly-in animation, 0 (slowest) to 2 (fastest).</summary>
    public int FlyInSpeed { get; init; } = 1;
    /// <summary>Whether running the nest animates candidate moves as they are explored, rather than jumping straight to the result.</summary>
    public bool AnimateNesting { get; init; }
    /// <summary>Whether the nest runs itself again after each pass, so the layout keeps
    /// improving (off by default).</summary>
    public bool AutoRenestAfterNesting { get; init; }
    /// <summary>Whether sheets and remnants show a line where material was cut away (on by default).</summary>
    public bool ShowRemnantLine { get; init; } = true;

    /// <summary>Whether a dropped part snaps into free space when nothing touches it
    /// (on by default).</summary>
    public bool SnapToFreePositionOnDrop { get; init; } = true;

    /// <summary>Worker-thread cap copied into the nesting settings of a new project.</summary>
    public int MaxThreads { get; init; } = 0;

    /// <summary>AutoCAD DXF version written on export.</summary>
    public DxfVersion ExportVersion { get; init; }
    /// <summary>How sheets and parts are laid out in exported DXF files — each job on its own
    /// block, or all jobs flattened into plain model space (export toolbar option).</summary>
    public DxfSheetLayoutMode ExportMode { get; init; } = DxfSheetLayoutMode.Block;
    /// <summary>Drawing units declared in exported DXF files.</summary>
    public DxfUnits ExportUnits { get; init; }
    /// <summary>Whether exported outer contours are wound clockwise.</summary>
    public bool ExportOuterClockwise { get; init; }
    /// <summary>Whether exported hole contours are wound clockwise.</summary>
    public bool ExportHolesClockwise { get; init; } = true;
    /// <summary>Whether curved contours are split into straight segments (lines and arcs).</summary>
    public bool ExportLinesAndArcs { get; init; }
    /// <summary>Whether hole geometry is written to its own DXF layer.</summary>
    public bool ExportSeparateHolesLayer { get; init; } = true;
    /// <summary>DXF layer used for part outlines.</summary>
    public string ExportPartsLayer { get; init; } = "PARTS";
    /// <summary>DXF layer used for hole contours.</summary>
    public string ExportHolesLayer { get; init; } = "HOLES";
    /// <summary>DXF layer used for the sheet boundary.</summary>
    public string ExportSheetLayer { get; init; } = "SHEET";
    /// <summary>Whether material and utilisation statistics are embedded in the exported drawing.</summary>
    public bool ExportStatistics { get; init; }
    /// <summary>Whether each part is exported as a DXF block.</summary>
    public bool ExportPartsAsBlocks { get; init; }
    /// <summary>Whether part labels are exported onto the sheets.</summary>
    public bool ExportLabels { get; init; } = true;
    /// <summary>Whether the sheet boundary rectangle is exported.</summary>
    public bool ExportSheetBoundary { get; init; } = true;
    /// <summary>Whether the edge margin is exported.</summary>
    public bool ExportMargin { get; init; }
    /// <summary>Controller the shared DXF drawing is laid out and stamped for.</summary>
    public ExportTarget ExportTarget { get; init; }
    /// <summary>Whether remnant parking lines are exported.</summary>
    public bool ExportRemnantLine { get; init; }
    /// <summary>Whether unused surfaces are filled solid in exported drawings.</summary>
    public bool EngraveRemnant { get; init; }
    /// <summary>Whether skeleton (first) cuts are exported alongside the profiles.</summary>
    public bool ExportSkeletonCuts { get; init; }
    /// <summary>How many skeleton cut lines to lay across each sheet, 1-9.</summary>
    public int SkeletonCutCount { get; init; } = 3;
    /// <summary>Direction the skeleton cuts run across the sheet.</summary>
    public SkeletonCutDirection SkeletonCutDirection { get; init; } = SkeletonCutDirection.Both;

    /// <summary>X/Y orientation the exported sheets are laid out in.</summary>
    public SheetOrientation ExportSheetOrientation { get; init; } = SheetOrientation.Vertical;

    /// <summary>Whether the export form-toggle also writes an LXDS nested-cut file.</summary>
    public bool ExportLxds { get; init; } = true;
    /// <summary>Ask for file types/folder every time LXDS export is triggered.</summary>
    public bool LxdsAskBeforeExport { get; init; } = true;
    /// <summary>Write multi-sheet projects as ONE continuous nest program instead of a
    /// .LXDS per sheet.</summary>
    public bool LxdsAsNest { get; init; } = true;

    /// <summary>Lead-in/lead-out length in millimetres — a short straight move that approaches the
    /// part from outside the outline. 3mm by default; 0 disables leads entirely.</summary>
    public double LeadLengthMm { get; init; } = 3;

    /// <summary>Clearance kept around leads (mm).</summary>
    public double LeadClearanceMm { get; init; } = 0.5;

    /// <summary>Kerf compensation — the beam cuts a beam-diameter line; positive value outer
    /// geometry is extended outward and holes shrunk inward by this much (half the kerf width) so
    /// finished parts match the drawn size.</summary>
    public double CompensationMm { get; init; } = 0;

    /// <summary>Separate compensation applied to hole contours only; null falls back to
    /// <see cref="CompensationMm"/>.</summary>
    public double? CompensationHolesMm { get; init; }
    /// <summary>
    /// Passed unchanged into the LXDS options. It chooses whether outer compensation pushes the
    /// contour outward.
    /// </summary>
    public bool CompensationOuterOutward { get; init; } = true;
    /// <summary>
    /// Passed unchanged into the LXDS options. It chooses whether hole compensation pulls contours
    /// inward.
    /// </summary>
    public bool CompensationHolesInward { get; init; } = true;

    /// <summary>Whether outer contours are wound clockwise in LXDS output.</summary>
    public bool LxdsOuterClockwise { get; init; } = true;
    /// <summary>
    /// Copied as-is into the LXDS options.
    /// </summary>
    public LeadPlacement LxdsLeadPlacement { get; init; }
    /// <summary>
    /// Copied as-is into the LXDS options. By default holes come before outer contours.
    /// </summary>
    public CutOrder LxdsCutOrder { get; init; } = CutOrder.HolesBeforeOuter;
    /// <summary>
    /// Clamped to 1–16 on export, so 0 becomes 1 and 20 becomes 16.
    /// </summary>
    public int LxdsOuterLayer { get; init; } = 1;
    /// <summary>
    /// Clamped to 1–16 on export, the same as the outer layer.
    /// </summary>
    public int LxdsHoleLayer { get; init; } = 1;
    /// <summary>
    /// Clamped to 1–16 and used for both the skeleton-cut layer and the remnant layer in LXDS
    /// output.
    /// </summary>
    public int LxdsSkeletonLayer { get; init; } = 16;
    /// <summary>
    /// Clamped to 0–20 on export. It applies only when MicroJointByLength is off; otherwise the
    /// interval drives tab placement.
    /// </summary>
    public int MicroJointCount { get; init; }
    /// <summary>
    /// Floored at 0.1 mm on export, so 0 or a negative size becomes 0.1.
    /// </summary>
    public double MicroJointSizeMm { get; init; } = 1.0;
    /// <summary>Whether micro-joint tabs are spaced by length (<c>false</c> = a
    /// fixed <see cref="MicroJointCount"/> everywhere; <c>true</c> = one
    /// tab roughly every <see cref="MicroJointIntervalMm"/> of outline).</summary>
    public bool MicroJointByLength { get; init; }
    /// <summary>Desired spacing between tabs on long cuts, in millimetres — only used
    /// when <see cref="MicroJointByLength"/> is on.</summary>
    public double MicroJointIntervalMm { get; init; } = 300;
    /// <summary>
    /// Passed unchanged into the LXDS options.
    /// </summary>
    public bool EndMicroJoint { get; init; }
    /// <summary>
    /// Passed unchanged into the LXDS options. The corner threshold below is turned into a minimum
    /// turn angle there.
    /// </summary>
    public bool CoolingPoints { get; init; }

    /// <summary>Corners at most this many degrees (clamped to 10–179) count as sharp and get
    /// a cooling pause; wider corners keep full speed.</summary>
    public double CoolingMaxCornerDegrees { get; init; } = 120;

    /// <summary>Selected G-code post-processor by name.</summary>
    public string GCodePostName { get; init; } = GCodePost.Default.Name;
    /// <summary>User-defined post-processors, merged with the built-ins in the picker.</summary>
    public IReadOnlyList<GCodePost> GCodeCustomPosts { get; init; } = Array.Empty<GCodePost>();

    /// <summary>Per-geometry-class G-code cutting technology.</summary>
    public GCodeTechnology GCodeOuter { get; init; } = new GCodeExportOptions().Outer;
    /// <summary>
    /// Each default is read from a fresh GCodeExportOptions, so these settings start with exactly
    /// the technology the exporter would use on its own.
    /// </summary>
    public GCodeTechnology GCodeHole { get; init; } = new GCodeExportOptions().Hole;
    /// <summary>
    /// Same as above; see also the small-hole diameter below.
    /// </summary>
    public GCodeTechnology GCodeSmallHole { get; init; } = new GCodeExportOptions().SmallHole;
    /// <summary>
    /// Same as above.
    /// </summary>
    public GCodeTechnology GCodeLine { get; init; } = new GCodeExportOptions().Line;
    /// <summary>
    /// Same as above.
    /// </summary>
    public GCodeTechnology GCodeMarking { get; init; } = new GCodeExportOptions().Marking;
    /// <summary>
    /// Floored at 0 when the G-code options are built.
    /// </summary>
    public double GCodeSmallHoleDiameterMm { get; init; } = 10;

    /// <summary>
    /// Passed through unchanged.
    /// </summary>
    public GCodeCompensation GCodeCompensation { get; init; } = GCodeCompensation.Off;
    /// <summary>
    /// Passed through unchanged.
    /// </summary>
    public GCodeLeadType GCodeLeadType { get; init; } = GCodeLeadType.Linear;
    /// <summary>
    /// Passed through unchanged.
    /// </summary>
    public bool GCodeCenterPierceCircles { get; init; } = true;
    /// <summary>
    /// Floored at 0 on export.
    /// </summary>
    public double GCodeOvercutMm { get; init; }
    /// <summary>
    /// Floored at 0 on export.
    /// </summary>
    public double GCodeLeadOutMm { get; init; }
    /// <summary>
    /// Passed through unchanged.
    /// </summary>
    public bool GCodePierceAfterJoint { get; init; }
    /// <summary>
    /// Floored at 0 on export.
    /// </summary>
    public double GCodeCoolingSeconds { get; init; } = 0.5;

    /// <summary>Cutting order — classical local order, or strips.</summary>
    public GCodeCutOrder GCodeOrder { get; init; } = GCodeCutOrder.Classical;
    /// <summary>
    /// Floored at 10 mm on export, so 0 or a negative width becomes 10.
    /// </summary>
    public double GCodeStripWidthMm { get; init; } = 200;

    /// <summary>Where the sheet's work origin sits, per the machine's frame convention.</summary>
    public GCodeOrigin GCodeOrigin { get; init; } = GCodeOrigin.LowerLeft;
    /// <summary>
    /// Offsets pass through without clamping, so negative values reach the export.
    /// </summary>
    public double GCodeOffsetXMm { get; init; }
    /// <summary>
    /// Passed through without clamping, the same as the X offset.
    /// </summary>
    public double GCodeOffsetYMm { get; init; }
    /// <summary>
    /// Copied into MergeIdenticalSheets.
    /// </summary>
    public bool GCodeMergeIdentical { get; init; } = true;
    /// <summary>
    /// Floored at 100 mm/min on export, so 0 becomes 100.
    /// </summary>
    public double GCodeRapidMmPerMin { get; init; } = SpeedDefaults.RapidSpeedMmPerMin;

    /// <summary>Resolves the selected post: a user-defined post of the same name, else the
    /// built-in, else the default post (an unknown name never fails an export).</summary>
    public GCodePost ResolveGCodePost() =>
        GCodeCustomPosts.FirstOrDefault(p =>
            string.Equals(p.Name, GCodePostName, StringComparison.OrdinalIgnoreCase))
        ?? GCodePost.BuiltIn.FirstOrDefault(p =>
            string.Equals(p.Name, GCodePostName, StringComparison.OrdinalIgnoreCase))
        ?? GCodePost.Default;

    /// <summary>Builds the G-code export options from these settings — the LXDS cutting
    /// technology (kerf, leads, micro-joints, order, origin, cooling) reused for the motion
    /// model, plus the per-type technology and post-processor; the LXDS-file-only AsNest flag
    /// is switched off.</summary>
    public GCodeExportOptions ToGCodeOptions(NestingGravity gravity = NestingGravity.Left,
                                             IReadOnlyList<int>? sheetIndices = null) => new()
    {
        Technology = ToLxdsOptions(gravity, sheetIndices) with { AsNest = false },
        Post = ResolveGCodePost(),
        Outer = GCodeOuter, Hole = GCodeHole, SmallHole = GCodeSmallHole, Line = GCodeLine, Marking = GCodeMarking,
        SmallHoleDiameterMm = Math.Max(0, GCodeSmallHoleDiameterMm),
        Compensation = GCodeCompensation,
        LeadType = GCodeLeadType,
        CenterPierceCircles = GCodeCenterPierceCircles,
        OvercutMm = Math.Max(0, GCodeOvercutMm),
        LeadOutMm = Math.Max(0, GCodeLeadOutMm),
        PierceAfterJoint = GCodePierceAfterJoint,
        CoolingSeconds = Math.Max(0, GCodeCoolingSeconds),
        Order = GCodeOrder,
        StripWidthMm = Math.Max(10, GCodeStripWidthMm),
        Origin = GCodeOrigin,
        OffsetXMm = GCodeOffsetXMm,
        OffsetYMm = GCodeOffsetYMm,
        MergeIdenticalSheets = GCodeMergeIdentical,
        RapidMmPerMin = Math.Max(100, GCodeRapidMmPerMin),
        IncludeMarking = ExportMarking,
        EngraveLabels = EngraveLabels,
        EngraveLabelContent = EngraveLabelContent,
        EngraveLabelHeightMm = EngraveLabelHeightMm > 0 ? EngraveLabelHeightMm : 6,
        EngraveRemnant = EngraveRemnant,
    };

    /// <summary>Sheet thicknesses offered in the setup dropdowns.</summary>
    public IReadOnlyList<ThicknessPreset> ThicknessPresets { get; init; } = ThicknessPreset.Defaults;

    /// <summary>Gap kept between the laid parts and the remnant line (mm).</summary>
    public double RemnantGapMm { get; init; } = RemnantDefaults.GapMm;

    /// <summary>Whether remnants may follow part-based concave shapes rather than plain rectangles.</summary>
    public bool RemnantAlongParts { get; init; } = true;

    public RemnantTarget RemnantTarget { get; init; } = RemnantTarget.Warehouse;

    /// <summary>Folder remnants are saved to when a custom folder is the target.</summary>
    public string RemnantFolder { get; init; } = "";

    /// <summary>Whether the live nesting preview is enabled.</summary>
    public bool LivePreview { get; init; }
    /// <summary>Saved panel layouts, by key.</summary>
    public IReadOnlyDictionary<string, PanelLayoutState> PanelLayout { get; init; } =
        new Dictionary<string, PanelLayoutState>();

    /// <summary>User-chosen draw width (mm) of each connector page edge, by its entry key.</summary>
    public IReadOnlyDictionary<string, double> PageSideWidths { get; init; } =
        new Dictionary<string, double>();

    /// <summary>Which edges have their left/right connectors swapped.</summary>
    public IReadOnlyDictionary<string, bool> PageSidesSwapped { get; init; } =
        new Dictionary<string, bool>();

    /// <summary>Parts-list columns the user unticked, by stable column key.</summary>
    public IReadOnlyList<string> HiddenPartColumns { get; init; } = Array.Empty<string>();

    /// <summary>Whether new jobs get their client/order/note from the source folder's name
    /// (e.g. "Client - Order - Note") instead of starting blank. New jobs only — jobs already
    /// holding parts are never touched, so sketch imports can't wipe typed-in fields.</summary>
    public bool OrderFromFolder { get; init; } = true;

    /// <summary>Quote defaults — cutting speed, pierce time, rates and prices used by the cost
    /// report — and the grate the sheets rest on.</summary>
    public double CutSpeedMmPerMin { get; init; } = SpeedDefaults.CutSpeedMmPerMin;
    /// <summary>
    /// Passed to the report unclamped, the same as the cutting speed.
    /// </summary>
    public double PierceTimeSeconds { get; init; } = SpeedDefaults.PierceTimeSeconds;
    /// <summary>
    /// Floored at 0 in the report options.
    /// </summary>
    public double HourlyRate { get; init; }
    public string Currency { get; init; } = "Kč";
    /// <summary>
    /// Floored at 0 in the report options.
    /// </summary>
    public double MaterialPricePerKg { get; init; }
    /// <summary>
    /// Floored at 0 in the report options, so a negative markup acts as none.
    /// </summary>
    public double QuoteMarkupPercent { get; init; } = 0;
    /// <summary>
    /// Floored at 0 in the report options.
    /// </summary>
    public double SmallPartMm { get; init; } = 25;
    /// <summary>
    /// The grate fields below are read only by ToGrate.
    /// </summary>
    public bool ShowGrate { get; init; }
    /// <summary>
    /// Floored at 2 in ToGrate.
    /// </summary>
    public double GratePitchMm { get; init; } = 57;
    /// <summary>
    /// Clamped to 0..pitch−1 in ToGrate. For example, a 57 pitch allows at most 56.
    /// </summary>
    public double GrateThicknessMm { get; init; } = 3;
    public bool GrateAlongLength { get; init; }
    public double GrateOffsetMm { get; init; } = 20;
    public double GrateBeamOffsetMm { get; init; } = 510;
    public double GrateBeamThicknessMm { get; init; } = 8;

    /// <summary>The grate layout for a sheet of the given size: slats run along the sheet's longer
    /// side when <see cref="GrateAlongLength"/> is on, across it otherwise.</summary>
    public GrateSettings ToGrate(double sheetWidthMm, double sheetHeightMm)
    {
        // The pitch is floored at 2 so that the thickness clamp's upper bound, pitch - 1, is never
        // below its lower bound of 0. Math.Clamp throws when max < min. For example, a pitch of
        // 1.5 becomes 2, and the thickness is then held to 0–1.
        var pitch = Math.Max(2, GratePitchMm);
        // A sheet counts as "long along its width" when width >= height, so a square sheet takes
        // the width branch. Slats run along the width only when that matches GrateAlongLength. For
        // example, 3000×1500 with GrateAlongLength on gives true == true, so they run along the
        // width; with it off, false == true gives false, so they run along the height.
        var alongWidth = GrateAlongLength == (sheetWidthMm >= sheetHeightMm);
        // The slat-length argument is the sheet side chosen by alongWidth, so it always follows
        // the slat direction picked above. Offsets and beam values are floored at 0.
        return new GrateSettings(
            pitch,
            Math.Clamp(GrateThicknessMm, 0, pitch - 1),
            alongWidth,
            Math.Max(0, GrateOffsetMm),
            8,
            alongWidth ? sheetWidthMm : sheetHeightMm,
            Math.Max(0, GrateBeamOffsetMm),
            Math.Max(0, GrateBeamThicknessMm));
    }

    /// <summary>The per-material rate sheet (see <see cref="CuttingRate"/>) — takes precedence
    /// over the flat fields above whenever it carries speed and price for the nested material.</summary>
    public IReadOnlyList<CuttingRate> CuttingRates { get; init; } = Array.Empty<CuttingRate>();

    /// <summary>Whether each part's marking contour is exported as an engraving pass.</summary>
    public bool ExportMarking { get; init; } = true;

    /// <summary>Whether each part also gets its drawing number engraved on the marking layer.</summary>
    public bool EngraveLabels { get; init; }

    /// <summary>What the engraved text is built from — the drawing number alone, or the
    /// client (order - number).</summary>
    public EngraveLabelContent EngraveLabelContent { get; init; } = EngraveLabelContent.NumberOnly;

    /// <summary>Height of the engraved text in millimetres; 0 falls back to 6.</summary>
    public double EngraveLabelHeightMm { get; init; } = 6;

    /// <summary>
    /// Floored at 0 in the LXDS and DXF options. The report options receive the raw value.
    /// </summary>
    public double MinRemnantLengthMm { get; init; } = RemnantDefaults.MinLengthMm;

    /// <summary>Builds the DXF import options from these settings (tolerances, layer filters, etc.).</summary>
    public DxfImportOptions ToImportOptions() => DxfImportOptions.Default with
    {
        Units = ImportUnits,
        FallbackUnits = FallbackUnits,
        ArcToleranceMm = ArcToleranceMm > 0 ? ArcToleranceMm : 0.01,
        CurveToleranceMm = CurveToleranceMm > 0 ? CurveToleranceMm : 0.002,
        ChainToleranceMm = ChainToleranceMm > 0 ? ChainToleranceMm : 0.01,
        CloseToleranceMm = CloseToleranceMm >= 0 ? CloseToleranceMm : 0.05,
        IncludeLayers = SplitLayers(IncludeLayers),
        ExcludeLayers = SplitLayers(ExcludeLayers),
        DefaultQuantity = Math.Max(1, DefaultQuantity)
    };

    /// <summary>Lead-in/kerf/micro-joint settings as LXDS export options; <paramref name="sheetIndices"/>
    /// restricts the export to sheets of the currently displayed panel.</summary>
    public LxdsExportOptions ToLxdsOptions(
        NestingGravity gravity = NestingGravity.Left,
        IReadOnlyList<int>? sheetIndices = null) => new()
        {
            OuterClockwise = LxdsOuterClockwise,
            CompensationOuterOutward = CompensationOuterOutward,
            CompensationHolesInward = CompensationHolesInward,
            OuterLayer = Math.Clamp(LxdsOuterLayer, 1, 16),
            CutOrder = LxdsCutOrder,
            LeadPlacement = LxdsLeadPlacement,
            HoleLayer = Math.Clamp(LxdsHoleLayer, 1, 16),
            IncludeRemnantLine = ExportRemnantLine,
            RemnantLineGapMm = Math.Max(0, RemnantGapMm),
            RemnantAlongParts = RemnantAlongParts,
            MinRemnantLengthMm = Math.Max(0, MinRemnantLengthMm),
            RemnantLayer = Math.Clamp(LxdsSkeletonLayer, 1, 16),
            IncludeSkeletonCuts = ExportSkeletonCuts,
            SkeletonCutCount = Math.Clamp(SkeletonCutCount, 1, 9),
            SkeletonCutDirection = SkeletonCutDirection,
            SkeletonLayer = Math.Clamp(LxdsSkeletonLayer, 1, 16),
            Gravity = gravity,
            LeadIn = LeadLengthMm > 0,
            LeadLengthMm = Math.Max(0.1, LeadLengthMm),
            LeadClearanceMm = Math.Max(0, LeadClearanceMm),
            CompensationMm = Math.Max(0, Math.Round(CompensationMm, 3)),
            CompensationHolesMm = CompensationHolesMm is { } h ? Math.Max(0, Math.Round(h, 3)) : null,
            MicroJointCount = Math.Clamp(MicroJointCount, 0, 20),
            MicroJointSizeMm = Math.Max(0.1, MicroJointSizeMm),
            MicroJointIntervalMm = MicroJointByLength ? Math.Max(10, MicroJointIntervalMm) : 0,
            CoolingPoints = CoolingPoints,
            EndMicroJoint = EndMicroJoint,
            CoolingMinTurnDegrees = 180 - Math.Clamp(CoolingMaxCornerDegrees, 10, 179),
            SheetIndices = sheetIndices,
            AsNest = LxdsAsNest,
        };

    /// <summary>Builds the DXF export options from these settings (units, colours, versions, etc.).</summary>
    public DxfExportOptions ToExportOptions(
        NestingGravity gravity = NestingGravity.Left,
        IReadOnlyList<int>? sheetIndices = null)
    {
        // The user's drawing options are built first and target overrides are applied after, so
        // the target's fixed flags always win over the user's toggles.
        var options = ToDrawingOptions(gravity, sheetIndices);

        // SVG output always carries the engraving pass.
        if (ExportTarget == ExportTarget.Svg)
        {
            // Only the marking flag is forced here; every other user choice stays as built.
            options = options with { IncludeMarking = true };
        }

        // LightBurn gets the bare cut geometry with the sheet boundary and the marking pass;
        // labels, statistics, margin, remnant and skeleton lines are left out.
        if (ExportTarget == ExportTarget.LightBurn)
        {
            // This returns early with fixed flags. ExportTarget holds one value, so at most one of
            // the two branches ever applies.
            return options with { IncludeLabels = false, IncludeStatistics = false,
                                  IncludeSheetBoundary = true, IncludeMargin = false,
                                  IncludeRemnantLine = false, EngraveRemnant = false,
                                  IncludeSkeletonCuts = false, IncludeMarking = true };
        }

        // Every other target except CypCut keeps the user's drawing options as built.
        return options;
    }

    /// <summary>The drawing-side of the export options, before the target's own fixed overrides
    /// (see <see cref="ToExportOptions"/>) are applied.</summary>
    private DxfExportOptions ToDrawingOptions(
        NestingGravity gravity, IReadOnlyList<int>? sheetIndices)
    {
        // CypCut starts from its own preset and copies over only the remnant, skeleton, gravity,
        // sheet, marking and engraving settings. Version, units, layers, winding, labels and
        // boundary come from the preset, and the remnant layer is fixed to "CUTTING". Blank layer
        // names on the other branch fall back to PARTS, HOLES or SHEET, and non-blank names are
        // trimmed.
        var options = ExportTarget != ExportTarget.CypCut
            ? DxfExportOptions.Default with
        {
            Version = ExportVersion,
            Mode = ExportMode,
            Units = ExportUnits,
            OuterClockwise = ExportOuterClockwise,
            HolesClockwise = ExportHolesClockwise,
            ExplodeContours = ExportLinesAndArcs,
            SeparateHolesLayer = ExportSeparateHolesLayer,
            PartsLayer = string.IsNullOrWhiteSpace(ExportPartsLayer) ? "PARTS" : ExportPartsLayer.Trim(),
            HolesLayer = string.IsNullOrWhiteSpace(ExportHolesLayer) ? "HOLES" : ExportHolesLayer.Trim(),
            SheetLayer = string.IsNullOrWhiteSpace(ExportSheetLayer) ? "SHEET" : ExportSheetLayer.Trim(),
            IncludeStatistics = ExportStatistics,
            PartsAsBlocks = ExportPartsAsBlocks,
            IncludeLabels = ExportLabels,
            IncludeSheetBoundary = ExportSheetBoundary,
            IncludeMargin = ExportMargin,
            IncludeRemnantLine = ExportRemnantLine,
            RemnantLineGapMm = Math.Max(0, RemnantGapMm),
            RemnantAlongParts = RemnantAlongParts,
            MinRemnantLengthMm = Math.Max(0, MinRemnantLengthMm),
            EngraveRemnant = EngraveRemnant,
            IncludeSkeletonCuts = ExportSkeletonCuts,
            SkeletonCutCount = Math.Clamp(SkeletonCutCount, 1, 9),
            SkeletonCutDirection = SkeletonCutDirection,
            Gravity = gravity,
            SheetIndices = sheetIndices,
            IncludeMarking = ExportMarking,
            EngraveLabels = EngraveLabels,
            EngraveLabelContent = EngraveLabelContent,
            EngraveLabelHeightMm = EngraveLabelHeightMm > 0 ? EngraveLabelHeightMm : 6,
        }
        : DxfExportOptions.CypCut with
        {
            IncludeRemnantLine = ExportRemnantLine,
            RemnantLineGapMm = Math.Max(0, RemnantGapMm),
            RemnantAlongParts = RemnantAlongParts,
            MinRemnantLengthMm = Math.Max(0, MinRemnantLengthMm),
            RemnantLayer = "CUTTING",
            EngraveRemnant = EngraveRemnant,
            IncludeSkeletonCuts = ExportSkeletonCuts,
            SkeletonCutCount = Math.Clamp(SkeletonCutCount, 1, 9),
            SkeletonCutDirection = SkeletonCutDirection,
            Gravity = gravity,
            SheetIndices = sheetIndices,
            IncludeMarking = ExportMarking,
            EngraveLabels = EngraveLabels,
            EngraveLabelContent = EngraveLabelContent,
            EngraveLabelHeightMm = EngraveLabelHeightMm > 0 ? EngraveLabelHeightMm : 6,
        };

        // Target overrides are applied by the caller, not here.
        return options;
    }

    /// <summary>
    /// Cost report options. Speed, pierce time and the remnant values pass unclamped, while rates
    /// and money values are floored at 0. A null CuttingRates, which an init could set, becomes an
    /// empty list.
    /// </summary>
    public JobReportOptions ToReportOptions(NestingGravity gravity) => new()
    {
        CutSpeedMmPerMin = CutSpeedMmPerMin,
        PierceTimeSeconds = PierceTimeSeconds,
        HourlyRate = Math.Max(0, HourlyRate),
        Currency = Currency,
        MaterialPricePerKg = Math.Max(0, MaterialPricePerKg),
        Rates = CuttingRates ?? Array.Empty<CuttingRate>(),
        MarkupPercent = Math.Max(0, QuoteMarkupPercent),
        SmallPartMm = Math.Max(0, SmallPartMm),
        Gravity = gravity,
        RemnantGapMm = RemnantGapMm,
        RemnantAlongParts = RemnantAlongParts,
        MinRemnantLengthMm = MinRemnantLengthMm,
    };

    /// <summary>A fresh project seeded with the default sheet size, spacing, margin and material.</summary>
    public ProjectState CreateNewProject()
    {
        // The single sheet stock comes from the default size, thickness and material. The nesting
        // settings are copied with MaxThreads overwritten, so the thread cap always comes from
        // these settings.
        return ProjectState.Empty with
        {
            SheetStocks = ImmutableList.Create(SheetStock.Create(
                DefaultSheetWidthMm,
                DefaultSheetHeightMm,
                DefaultSheetThicknessMm,
                DefaultMaterial)),
            Technology = new TechnologySettings(DefaultSpacingMm, DefaultMarginMm),
            Nesting = Nesting with { MaxThreads = MaxThreads }
        };
    }

    /// <summary>Returns a copy of the settings with <paramref name="path"/> moved to the front of the recent-files list (duplicates removed).</summary>
    public AppSettings WithRecentFile(string path)
    {
        // Matching ignores case and the new path keeps its own casing. The list is capped at 10
        // entries. For example, with [a, B, c] and "b", the result is [b, a, c].
        var recent = RecentFiles
            .Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase))
            .Prepend(path)
            .Take(10)
            .ToList();
        // This is a new instance; the current settings are left unchanged.
        return this with { RecentFiles = recent };
    }

    /// <summary>
    /// Both ',' and ';' separate names, and blank entries are dropped. For example, "A; B,,C" gives
    /// [A, B, C]. Empty or whitespace-only text gives an empty array.
    /// </summary>
    private static string[] SplitLayers(string text) =>
        string.IsNullOrWhiteSpace(text)
            ? Array.Empty<string>()
            : text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
