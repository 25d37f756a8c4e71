/*
 * Plain mutable classes that mirror a saved project file and a separate sheet warehouse file as
 * JSON through System.Text.Json. ProjectDto is the project root, holding technology and nesting
 * settings, parts, sheet stocks and sheets; WarehouseDto is its own root for stock inventory.
 * Records link by Guid rather than by nesting: sheets point at stocks through SheetStockId and
 * placements at parts through PartId, so those ids must match on load. Property initializers give
 * the value used when a field is absent from the JSON, and nullable members mark data that may be
 * missing.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PelmeTix.Persistence;

internal sealed class ProjectDto
{
    /// <summary>
    /// Has no initializer, so a project file without this field reads as 0, while
    /// WarehouseDto.SchemaVersion falls back to 1.
    /// </summary>
    public int SchemaVersion { get; set; }
    public string ApplicationVersion { get; set; } = null!;
    public string Application { get; set; } = "PelmeTix";
    public System.DateTime SavedUtc { get; set; }
    public string Name { get; set; } = "";
    public TechnologyDto Technology { get; set; } = new();
    public NestingDto Nesting { get; set; } = new();
    public List<PartDto> Parts { get; set; } = new();
    public List<SheetStockDto> SheetStocks { get; set; } = new();
    public List<SheetDto> Sheets { get; set; } = new();
}

internal sealed class TechnologyDto
{
    public double PartSpacingMm { get; set; }
    public double SheetMarginMm { get; set; }
    public bool CommonLineCutting { get; set; }
    public double CommonLineGapMm { get; set; }
}

internal sealed class NestingDto
{
    /// <summary>
    /// Choices such as Strategy and Gravity are kept as plain strings, so the text must match what
    /// the reader compares against; a missing field reads as the default shown.
    /// </summary>
    public string Strategy { get; set; } = "Optimize";
    public string Gravity { get; set; } = "Left";
    public bool StartAtFarSide { get; set; }
    public int TimeLimitSeconds { get; set; } = 60;
    public List<string> Criteria { get; set; } = new();
    public int Seed { get; set; }
    public int MaxAttempts { get; set; }
    public int StagnationGenerations { get; set; } = 40;
    public double SimplifyToleranceMm { get; set; } = 0.05;
    public int MaxHeuristicAngles { get; set; } = 8;
    public bool KeepLockedPlacements { get; set; } = true;
    public int MaxThreads { get; set; }
    /// <summary>
    /// Nullable, so a file without weights gives null, which differs from an empty dictionary.
    /// </summary>
    public Dictionary<string, double>? CriterionWeights { get; set; }
    public bool PairParts { get; set; } = true;
    public bool PartInPart { get; set; } = true;
    public bool AutoMirror { get; set; } = true;
    public bool SeparateOrders { get; set; }
}

/// <summary>
/// A contour number paired with a point, reused for both micro joints and lead starts in PartDto.
/// </summary>
internal sealed class MicroJointDto
{
    public int Contour { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
}

internal sealed class PartDto
{
    public System.Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#FF4A90D9";
    public int Quantity { get; set; }
    public RotationDto Rotation { get; set; } = new();
    public int Priority { get; set; }
    public bool MirrorHorizontal { get; set; }
    public bool MirrorVertical { get; set; }
    public double ThicknessMm { get; set; }
    public string Material { get; set; } = "";
    public string Order { get; set; } = "";
    public bool Hidden { get; set; }
    public bool Locked { get; set; }
    public string? SourceFile { get; set; }
    public double ToleranceMm { get; set; } = 0.01;
    public ContourDto Outer { get; set; } = new();
    public List<ContourDto> Holes { get; set; } = new();
    public List<ContourDto> Marking { get; set; } = new();
    /// <summary>
    /// Null here means the data was never stored, which differs from an empty list;
    /// BridgesSuggested likewise has a third, null state besides true and false.
    /// </summary>
    public List<MicroJointDto>? MicroJoints { get; set; }
    public bool? BridgesSuggested { get; set; }
    public List<MicroJointDto>? LeadStarts { get; set; }

    /// <summary>
    /// Left out of the written JSON while null, so files without cut lines carry no CutLines key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ContourDto>? CutLines { get; set; }
}

internal sealed class RotationDto
{
    public string Mode { get; set; } = "Step90";
    public double CustomStepDegrees { get; set; } = 90;
    public List<double> Angles { get; set; } = new();
    public double PreferredAngle { get; set; }
}

/// <summary>
/// Values is a flat array whose layout depends on Type; the default is a line with no values.
/// </summary>
internal sealed class SegmentDto
{
    public string Type { get; set; } = "line";
    public double[] Values { get; set; } = System.Array.Empty<double>();
}

internal sealed class OutlineDto
{
    public double ToleranceMm { get; set; } = 0.01;
    public ContourDto Outer { get; set; } = new();
    public List<ContourDto> Holes { get; set; } = new();
}

internal sealed class SheetDto
{
    public System.Guid Id { get; set; }
    public System.Guid SheetStockId { get; set; }
    /// <summary>
    /// Placements live inside their sheet, and each names its part only by PartId.
    /// </summary>
    public List<PlacementDto> Placements { get; set; } = new();
}

internal sealed class WarehouseDto
{
    public int SchemaVersion { get; set; } = 1;
    public System.DateTime SavedUtc { get; set; }
    public List<WarehouseItemDto> Items { get; set; } = new();
}

internal sealed class WarehouseItemDto
{
    public System.Guid Id { get; set; }
    /// <summary>
    /// Holds a full copy of the stock, not a reference by id as SheetDto does.
    /// </summary>
    public SheetStockDto Stock { get; set; } = new();
    public int Quantity { get; set; }
    public string Location { get; set; } = "";
    public string Note { get; set; } = "";
    public System.DateTime AddedUtc { get; set; }
}

internal sealed class ContourDto
{
    public bool Closed { get; set; } = true;
    /// <summary>
    /// Layer is written only when set, and Fill only when true, so a missing Fill reads back as
    /// false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Layer { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Fill { get; set; }
    public List<SegmentDto> Segments { get; set; } = new();
}

internal sealed class SheetStockDto
{
    public System.Guid Id { get; set; }
    public string Name { get; set; } = "";
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public double ThicknessMm { get; set; }
    public string Material { get; set; } = "";
    public int AvailableCount { get; set; }
    public bool Enabled { get; set; } = true;
    public int Priority { get; set; }
    public double PricePerKg { get; set; }
    public double EdgeLeftMm { get; set; }
    public double EdgeRightMm { get; set; }
    public double EdgeBottomMm { get; set; }
    public double EdgeTopMm { get; set; }
    /// <summary>
    /// Each defect is a bare double array; both Defects and Outline stay null when the stock has
    /// none.
    /// </summary>
    public List<double[]>? Defects { get; set; }
    public OutlineDto? Outline { get; set; }
}

internal sealed class PlacementDto
{
    public System.Guid Id { get; set; }
    public System.Guid PartId { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double AngleDegrees { get; set; }
    /// <summary>
    /// Mirror is a string with default "None", separate from the part's own MirrorHorizontal and
    /// MirrorVertical flags.
    /// </summary>
    public string Mirror { get; set; } = "None";
    public bool Locked { get; set; }
}
