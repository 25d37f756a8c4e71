using System.Text.Json.Serialization;

namespace PelmeTix.Persistence;

// One DTO per domain class keeps JSON edits hand-compatible.

/// <summary>Project file DTO — one sheet within a .pelmetix project.</summary>
public class ProjectDto
{
    /// <summary>Label-set version of the saving build.</summary>
    public string Version { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Sheet length along the X axis.</summary>
    public double Length { get; set; }
    /// <summary>Sheet width along the Y axis.</summary>
    public double Width { get; set; }
    /// <summary>Sheet thickness along the Z axis.</summary>
    public double Thickness { get; set; }
    /// <summary>
    /// Round-trips unchanged into Sheet.GrainAngleDeg; no unit conversion happens on save or load.
    /// </summary>
    public double GrainAngleDeg { get; set; }
    /// <summary>Warehouse stock reference; null when the sheet is a manual/demo sheet.</summary>
    public WarehouseDto? Warehouse { get; set; }
    /// <summary>Parts in their original catalog/import order (authoritative ordering).</summary>
    public List<PartDto> Parts { get; set; } = [];
}

public class WarehouseDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
}

public class PartDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to 1 when the property is absent from the JSON, so a hand-written part without a
    /// quantity still counts once.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public int Priority { get; set; }
    /// <summary>#AARRGGBB or empty for the theme palette pick.</summary>
    public string Color { get; set; } = "";
    /// <summary>
    /// Default instance keeps Rotation non-null when the JSON omits it, since loading reads its
    /// fields without a null check.
    /// </summary>
    public RotationDto Rotation { get; set; } = new();
    public bool MirrorHorizontal { get; set; }
    public bool MirrorVertical { get; set; }
    /// <summary>Material finish.</summary>
    public string Material { get; set; } = "";
    public double ThicknessMm { get; set; }
    public bool Hidden { get; set; }
    public bool Locked { get; set; }
    /// <summary>
    /// Nullable with an empty default so a hand-edited null still deserializes; loading maps null
    /// back to an empty string.
    /// </summary>
    public string? SourceFile { get; set; } = "";
    /// <summary>Original import/catalog order key (round-trips exactly).</summary>
    public string Order { get; set; } = "";
    /// <summary>
    /// Nullable so an explicit null in hand-edited JSON is accepted; loading treats null as an
    /// empty list.
    /// </summary>
    public List<MicroJointDto>? MicroJoints { get; set; } = [];
    /// <summary>null = undecided (regenerate on open); true/false = decided.</summary>
    public bool? BridgesSuggested { get; set; }
    /// <summary>Auto-computed contour-lead start points.</summary>
    public List<MicroJointDto>? LeadStarts { get; set; } = [];
    /// <summary>
    /// Default applies only when the JSON omits the property or a new PartDto is built; an explicit
    /// value in the file, including zero, is kept.
    /// </summary>
    public double ToleranceMm { get; set; } = 5.0;
    /// <summary>
    /// Default keeps Outer non-null when omitted; loading passes it straight to contour mapping,
    /// which reads its points.
    /// </summary>
    public ContourDto Outer { get; set; } = new();
    public List<ContourDto> Holes { get; set; } = [];
    public List<ContourDto> Marking { get; set; } = [];
    /// <summary>Ad-hoc per-part cut polylines. Omitted when empty.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ContourDto>? CutLines { get; set; }
}

public class RotationDto
{
    public double Degrees { get; set; }
    public double PivotX { get; set; }
    public double PivotY { get; set; }
}
