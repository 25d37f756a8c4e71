/*
 * Classifies a point's position: outside, inside, or on the boundary.
 */
namespace PelmeTix.Geometry;

public enum PointLocation
{
    Outside,
    Inside,
    OnBoundary
}
