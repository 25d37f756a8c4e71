using System;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

/// <summary>
/// Reference to one endpoint/centre of one sketch entity — what constraints
/// and dimensions attach to.
/// </summary>
public readonly record struct SketchPointRef(Guid Entity, PointRole Role);

/// <summary>Which point of an entity a <see cref="SketchPointRef"/> names. Names are stored in DXF XDATA.</summary>
public enum PointRole
{
    Start,
    End,
    Mid,
    Center,
}
