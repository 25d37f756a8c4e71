/*
 * Enumeration offering two arc approximation choices, Outside and Inside.
 */
using Clipper2Lib;

namespace PelmeTix.Geometry;

public enum ArcApproximation
{
    Outside,
    Inside
}
