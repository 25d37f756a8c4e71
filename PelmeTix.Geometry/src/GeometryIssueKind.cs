/*
 * Enumerates six kinds of geometry problem, from zero area to too small.
 */
namespace PelmeTix.Geometry;

public enum GeometryIssueKind
{
    ZeroArea,
    SelfIntersection,
    HoleOutsideOuter,
    HoleTouchesOuter,
    HolesOverlap,
    TooSmall
}
