using System.Collections.Immutable;


namespace PelmeTix.Domain;

/// <summary>
/// One micro-joint on the part outline (gravity-clamp tooling). The joint
/// is carried as a property of the part's geometry like a hole, so every
/// copy of the part gets the same joint positions and none has to be
/// drawn by hand.
/// </summary>
public sealed record MicroJoint(int Contour, double X, double Y);

/// <summary>
/// Record equality compares every property, Id included. The ImmutableList properties compare by
/// reference, so two parts with equal joint lists are unequal unless they share one list instance,
/// as copies made with `with` do.
/// </summary>
public sealed record Part
{
    /// <summary>
    /// A `with` copy keeps this Id, so a duplicated part needs a new Guid set explicitly to be told
    /// apart.
    /// </summary>
    public required Guid Id { get; init; }
    public required string Name { get; init; }

    /// <summary>Part body geometry (outer boundary + inner holes).</summary>
    public required PartGeometry Geometry { get; init; }

    /// <summary>How many copies to nest.</summary>
    public int Quantity { get; init; } = 1;

    /// <summary>Nesting priority; higher values are placed first.</summary>
    public int Priority { get; init; }

    /// <summary>Display color as 0xAARRGGBB.</summary>
    public uint ColorArgb { get; init; } = 0xFF4A90D9;

    /// <summary>Rotation angles this part may take during placement.</summary>
    public RotationPolicy Rotation { get; init; } = RotationPolicy.Default;

    /// <summary>Mirrored-side (horizontal / vertical flip) policy. May
    /// cost utilization where the two sides cut differently, so it is
    /// off unless asked.</summary>
    public MirrorPolicy Mirror { get; init; } = MirrorPolicy.Disabled;

    /// <summary>Material / grade group label, e.g. "304 SS". Parts only
    /// nest together within the same (material, thickness) group. Empty
    /// means no restriction.</summary>
    public string Material { get; init; } = "";

    /// <summary>Material thickness in mm. Paired with <see cref="Material"/>
    /// when deciding which parts may share a sheet. Zero means unspecified.
    /// Always stated in millimetres — storing it in the display unit would
    /// make stock matching unit-dependent.</summary>
    public double ThicknessMm { get; init; }

    /// <summary>Excluded from auto-nesting when true (bed preview only).</summary>
    public bool Hidden { get; init; }

    /// <summary>Drag/rotate protection in the UI when true.</summary>
    public bool Locked { get; init; }

    /// <summary>
    /// Customer drawing file (DXF) this part definition came from, as
    /// recorded in the import (relative to the project when possible).
    /// Empty when unknown — manually created or placeholder parts.
    /// </summary>
    public string SourceFile { get; init; } = "";

    /// <summary>
    /// Customer order number ("order no.") this part — and its source
    /// sheet — belongs to. Empty follows the project-level order; both
    /// empty nests freely.
    /// </summary>
    public string Order { get; init; } = "";

    /// <summary>Micro-joints on the part's contours.</summary>
    public ImmutableList<MicroJoint> MicroJoints { get; init; } = ImmutableList<MicroJoint>.Empty;

    /// <summary>Whether bridges are suggested for this part.</summary>
    public bool BridgesSuggested { get; init; }

    /// <summary>
    /// Where lead-ins start on the part's contours, one point per
    /// contour. Empty when none were given.
    /// </summary>
    public ImmutableList<MicroJoint> LeadStarts { get; init; } = ImmutableList<MicroJoint>.Empty;

    /// <summary>
    /// Each call draws a fresh Guid. Everything not passed in keeps its initializer default:
    /// priority 0, default rotation, mirroring off and no material. The colour default repeats the
    /// one on ColorArgb, so change both together. Quantity is stored as given.
    /// </summary>
    public static Part Create(string name, PartGeometry geometry, int quantity = 1, uint colorArgb = 0xFF4A90D9) =>
        new()
        {
            Id = Guid.NewGuid(),
            Name = name,
            Geometry = geometry,
            Quantity = quantity,
            ColorArgb = colorArgb,
        };
}
