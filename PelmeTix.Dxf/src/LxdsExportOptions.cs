using System;
using System.Collections.Generic;
using PelmeTix.Domain;

namespace PelmeTix.Dxf;

/// <summary>
/// Options for a .lxds export: leads, compensation, micro joints, cooling points, cut order,
/// remnant and skeleton lines, plus the cut layer assignment. Leads are on by default; micro
/// joints default off.
/// </summary>
public sealed record LxdsExportOptions {
    /// <summary>Emit lead-in/out lines on perimeter (outer/hole) shapes.</summary>
    public bool LeadIn { get; init; } = true;

    /// <summary>Lead-in/out length in mm.</summary>
    public double LeadLengthMm { get; init; } = 3;

    /// <summary>Arc sweep, in degrees, for arc lead-in/out styles.</summary>
    public double LeadAngleDegrees { get; init; } = 90;

    /// <summary>Clearance, in mm, kept between a lead and the contour.</summary>
    public double LeadClearanceMm { get; init; } = 0.5;

    /// <summary>Kerf-width offset applied to outer/hole shapes, in mm. 0 for no offset.</summary>
    public double CompensationMm { get; init; }

    /// <summary>
    /// Kerf-width offset applied to hole shapes only, overriding <see cref="CompensationMm"/> for
    /// holes when non-null. Lets outers and holes be compensated independently.
    /// </summary>
    public double? CompensationHolesMm { get; init; }

    /// <summary>
    /// Holes use CompensationHolesMm when it is set, and every other shape uses CompensationMm.
    /// Negative values are clamped to 0, so the offset direction comes only from
    /// CompensationOuterOutward and CompensationHolesInward, never from the sign. For example,
    /// CompensationMm = 0.2 with CompensationHolesMm = -0.1 gives outers 0.2 and holes 0. Setting
    /// CompensationHolesMm to 0 turns hole compensation off while outers keep theirs.
    /// </summary>
    internal double CompensationFor(bool outer) => Math.Max(0, !outer && CompensationHolesMm is double h ? h : CompensationMm);

    /// <summary>Number of micro-joint gaps to leave on each shape; 0 disables.</summary>
    public int MicroJointCount { get; init; }

    /// <summary>Gap width in mm at each micro joint.</summary>
    public double MicroJointSizeMm { get; init; } = 1;

    /// <summary>
    /// Arc-length interval in mm between micro joints on a shape's outline; 0 spaces
    /// <see cref="MicroJointCount"/> joints evenly instead.
    /// </summary>
    public double MicroJointIntervalMm { get; init; }

    /// <summary>Additionally leave a micro joint at each shape's cut end.</summary>
    public bool EndMicroJoint { get; init; }

    /// <summary>Insert cooling pauses at sharp direction changes along each perimeter.</summary>
    public bool CoolingPoints { get; init; }

    /// <summary>Turning-angle threshold, in degrees (0-180), above which a corner gets a cooling pause.</summary>
    public double CoolingMinTurnDegrees { get; init; } = 60;

    /// <summary>Outer-shape travel direction; true is clockwise.</summary>
    public bool OuterClockwise { get; init; } = true;

    /// <summary>
    /// Compensation sign convention for outer shapes: true grows an outer shape outward,
    /// false shrinks it inward.
    /// </summary>
    public bool CompensationOuterOutward { get; init; } = true;

    /// <summary>
    /// Compensation sign convention for hole shapes, independent of the outer's: true
    /// shrinks a hole inward, false grows it outward.
    /// </summary>
    public bool CompensationHolesInward { get; init; } = true;

    /// <summary>LightBurn cut layer outer shapes go on.</summary>
    public int OuterLayer { get; init; } = 1;

    /// <summary>LightBurn cut layer hole shapes go on.</summary>
    public int HoleLayer { get; init; } = 1;

    /// <summary>Sequencing of the cut shapes.</summary>
    public CutOrder CutOrder { get; init; }

    /// <summary>Gravity direction used when ordering the cuts.</summary>
    public NestingGravity Gravity { get; init; }

    /// <summary>0-based indices of the sheets to export. Null/empty means all sheets.</summary>
    public IReadOnlyList<int>? SheetIndices { get; init; }

    /// <summary>Flatten the nest into one document with all sheets laid side by side, instead of one file per sheet.</summary>
    public bool AsNest { get; init; }

    /// <summary>Emit a remnant line.</summary>
    public bool IncludeRemnantLine { get; init; }

    /// <summary>Gap, in mm, between each sheet's nested parts and its remnant line.</summary>
    public double RemnantLineGapMm { get; init; } = 5;

    /// <summary>Minimum remnant length, in mm.</summary>
    public double MinRemnantLengthMm { get; init; } = 50;

    /// <summary>Draw the remnant line along the nested parts instead of as a straight line.</summary>
    public bool RemnantAlongParts { get; init; }

    /// <summary>LightBurn cut layer the remnant line goes on.</summary>
    public int RemnantLayer { get; init; } = 16;

    /// <summary>Emit skeleton cut lines across each sheet's nested parts.</summary>
    public bool IncludeSkeletonCuts { get; init; }

    /// <summary>Number of skeleton cut lines per sheet.</summary>
    public int SkeletonCutCount { get; init; } = 3;

    /// <summary>Which way the skeleton cut lines run.</summary>
    public SkeletonCutDirection SkeletonCutDirection { get; init; }

    /// <summary>LightBurn cut layer the skeleton cut lines go on.</summary>
    public int SkeletonLayer { get; init; } = 16;

    /// <summary>Lead-in/out placement mode.</summary>
    public LeadPlacement LeadPlacement { get; init; }
}

/// <summary>Order in which the parts of a sheet are cut; holes always before their outline.</summary>
public enum CutOrder
{
    /// <summary>Inner parts first, otherwise as nested.</summary>
    HolesBeforeOuter,
    BottomToTop,
    TopToBottom,
    LeftToRight,
    RightToLeft,
    CenterOut,
    EdgesIn,
}

/// <summary>Where on a contour the lead-in starts.</summary>
public enum LeadPlacement
{
    /// <summary>On the longest segment.</summary>
    Auto,
    /// <summary>Preferably on a straight segment.</summary>
    Flat,
    /// <summary>Preferably on an arc.</summary>
    Radius,
}
