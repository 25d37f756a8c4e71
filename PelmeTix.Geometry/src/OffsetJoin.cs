/*
 * Lists three corner join styles for offsetting: round, miter and square.
 */
using Clipper2Lib;

namespace PelmeTix.Geometry;

public enum OffsetJoin
{
    Round,
    Miter,
    Square
}
