using System.Collections.Generic;
using PelmeTix.Domain;

namespace PelmeTix.Dxf;

/// <summary>
/// Options controlling how sheets are exported to DXF.
/// </summary>
public sealed record DxfExportOptions
{
    public DxfExportOptions()
    {
    }

    /// <summary>
    /// A shared instance is safe because every property is init-only. Derive variants with a with
    /// expression, which copies the record and leaves this instance unchanged.
    /// </summary>
    public static DxfExportOptions Default { get; } = new();

    /// <summary>
    /// Preset matching the CypCut controller layout.
    /// </summary>
    public static DxfExportOptions CypCut { get; } = new()
    {
        Version = DxfVersion.AutoCad2000,
        Mode = DxfSheetLayoutMode.Block,
        IncludeSheetBoundary = false,
        IncludeMargin = false,
        IncludeLabels = false,
        SeparateHolesLayer = false,
        ExplodeContours = false,
        PartsLayer = "CUTTING",
        MarkingLayer = "ENGRAVING",
        SkeletonLayer = "SKELETON_CUT",
        OuterClockwise = true,
        MinimalDxf = true,
        EngraveAsText = true,
    };

    /// <summary>
    /// This is never initialised here, so it takes the enum's zero value unless set. The CypCut
    /// preset sets it explicitly.
    /// </summary>
    public DxfVersion Version { get; init; }

    public DxfSheetLayoutMode Mode { get; init; }

    /// <summary>
    /// The 100.0 default is in millimetres, as the name says, and does not depend on Units.
    /// </summary>
    public double SheetSpacingMm { get; init; } = 100.0;

    public bool IncludeSheetBoundary { get; init; } = true;

    public bool IncludeMargin { get; init; }

    public bool IncludeLabels { get; init; } = true;

    public bool SeparateHolesLayer { get; init; } = true;

    public string PartsLayer { get; init; } = "PARTS";

    public string HolesLayer { get; init; } = "HOLES";

    public string SheetLayer { get; init; } = "SHEET";

    public string LabelsLayer { get; init; } = "LABELS";

    public string MarginLayer { get; init; } = "MARGIN";

    public bool IncludeRemnantLine { get; init; }

    public double RemnantLineGapMm { get; init; } = 5.0;

    public double MinRemnantLengthMm { get; init; } = 50.0;

    public bool RemnantAlongParts { get; init; }

    /// <summary>
    /// Like Version, this is left at the enum's zero value unless set.
    /// </summary>
    public NestingGravity Gravity { get; init; }

    public string RemnantLayer { get; init; } = "REMNANT";

    public bool EngraveRemnant { get; init; }

    public double RemnantLabelHeightMm { get; init; } = 20.0;

    public bool IncludeSkeletonCuts { get; init; }

    /// <summary>
    /// The default of 3 is kept even when IncludeSkeletonCuts is off.
    /// </summary>
    public int SkeletonCutCount { get; init; } = 3;

    public SkeletonCutDirection SkeletonCutDirection { get; init; }

    /// <summary>
    /// The CypCut preset assigns this same value, so changing this default does not change that
    /// preset.
    /// </summary>
    public string SkeletonLayer { get; init; } = "SKELETON_CUT";

    public bool IncludeMarking { get; init; } = true;

    public string MarkingLayer { get; init; } = "ENGRAVING";

    public bool EngraveLabels { get; init; }

    public EngraveLabelContent EngraveLabelContent { get; init; }

    public double EngraveLabelHeightMm { get; init; } = 6.0;

    /// <summary>
    /// This defaults to 2.0, below the 6.0 default of EngraveLabelHeightMm. Keep the minimum at or
    /// below the height if you change either one.
    /// </summary>
    public double EngraveLabelMinHeightMm { get; init; } = 2.0;

    /// <summary>
    /// Nullable, with no default, so it is null unless set.
    /// </summary>
    public IReadOnlyList<int>? SheetIndices { get; init; }

    public bool ExplodeContours { get; init; }

    /// <summary>
    /// Winding of the outer contour. When false (default), outer is CCW.
    /// When <see langword="true"/>, outer is CW.
    /// </summary>
    public bool OuterClockwise { get; init; }

    /// <summary>
    /// Writes a trimmed-down DXF for hand-off to a controller post-processor.
    /// </summary>
    public bool MinimalDxf { get; init; }

    /// <summary>
    /// Gap in millimetres used for marking, when <see cref="IncludeMarking"/> is on.
    /// </summary>
    public double MarkingGapMm { get; init; } = 0.3;

    /// <summary>
    /// Optional override for the hole-contour winding.
    /// </summary>
    public bool? HolesClockwise { get; init; }

    /// <summary>
    /// Never initialised here, so it takes the enum's zero value. The CypCut preset leaves it at
    /// that value too.
    /// </summary>
    public DxfUnits Units { get; init; }

    /// <summary>
    /// When true, the run's statistics are written into the DXF.
    /// </summary>
    public bool IncludeStatistics { get; init; } = false;

    /// <summary>
    /// When true, parts are written as BLOCK definitions referenced by INSERT entities.
    /// </summary>
    public bool PartsAsBlocks { get; init; } = false;

    /// <summary>
    /// When true, engrave labels are written as TEXT entities using <see cref="TextFont"/>.
    /// Default off.
    /// </summary>
    public bool EngraveAsText { get; init; } = false;

    /// <summary>
    /// Font used for engrave text when <see cref="EngraveAsText"/> is on.
    /// </summary>
    public string TextFont { get; init; } = "romans.shx";
}

/// <summary>AutoCAD release whose DXF format the export writes.</summary>
public enum DxfVersion
{
    AutoCad2000,
    R12,
    R14,
    R2004,
    R2007,
    R2010,
    R2013,
    R2018,
}

/// <summary>Unit of the exported coordinates (and of $INSUNITS).</summary>
public enum DxfUnits
{
    Millimeters,
    /// <summary>Micrometres: coordinates are written 1000 times larger.</summary>
    Microns,
}

/// <summary>How the selected sheets are split into files. Stored by name in the settings.</summary>
public enum DxfSheetLayoutMode
{
    /// <summary>One file per sheet, each sheet in its own frame from the origin.</summary>
    Block,
    /// <summary>One file with the sheets side by side, <see cref="DxfExportOptions.SheetSpacingMm"/> apart.</summary>
    AllSheetsInOneFile,
}

/// <summary>Text engraved on each part (in the order of the app's choice list).</summary>
public enum EngraveLabelContent
{
    Name,
    NameAndNumber,
    NumberOnly,
}
