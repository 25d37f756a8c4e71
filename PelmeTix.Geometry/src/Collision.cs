using System.Buffers;

namespace PelmeTix.Geometry;

/// <summary>
/// Collision queries over <see cref="Shape"/>, answered with exact predicates wherever possible (§7.7).
/// No tolerances exist in this file: touching is a boolean fact, and a region that is only an
/// edge or a point has no area, hence no overlap.
/// <para>
/// Bounding boxes provide the cheap early rejection; the crossing check uses exact segment
/// predicates; the remaining cases are decided by the area of the intersection.
/// </para>
/// </summary>
public static class Collision
{
    /// <summary>
    /// True where the two shapes touch with an overlap of non-zero area. A shape that only touches
    /// its neighbour at one point cannot be cut there and is not reported as overlapping — the
    /// contacting edge of an adjacent part is the expected state, not a defect (§9.3, §9.4).
    /// </summary>
    public static bool Overlaps(Shape a, Shape b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // Boxes that do not intersect cannot share area, so this rejection is exact and never
        // changes the answer.
        if (!a.Bounds.Intersects(b.Bounds))
        {
            return false;
        }

        // A proper crossing of two boundary edges always leaves area on both sides of each edge,
        // so an overlap is certain without computing it.
        if (AnyProperCrossing(a, b))
        {
            return true;
        }

        // No proper boundary crossing with intersecting boxes: one inside the other, a tangent
        // that overlaps, or a hole between them. Decide by area of the region itself rather than
        // by reasoning about which configuration occurred.
        return PolygonOps.IntersectionArea(a, b) > 0;
    }

    /// <summary>
    /// True where <paramref name="inner"/> is entirely inside <paramref name="container"/>: in the
    /// closed region of the container and outside its holes, with its boundary allowed to touch.
    /// </summary>
    public static bool Contains(Shape container, Shape inner)
    {
        ArgumentNullException.ThrowIfNull(container);
        ArgumentNullException.ThrowIfNull(inner);
        // If the inner box pokes out of the container box, some of the inner shape lies outside
        // the container.
        if (!container.Bounds.Contains(inner.Bounds))
        {
            return false;
        }

        // Any part of the inner shape left after subtracting the container has escaped; pieces of
        // zero area are only shared edges or points and are allowed.
        foreach (Shape escaped in PolygonOps.Difference(inner, container))
        {
            if (escaped.Area > 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Closest distance between the boundaries of two shapes, in internal units, as a real
    /// number. Zero where the shapes overlap or touch. Exhaustive over edge pairs with a box
    /// pre-filter.
    /// </summary>
    public static double MinimumDistance(Shape a, Shape b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // Overlap is only tested when the boxes meet; two shapes that merely touch still go on to
        // the boundary search, which finds a distance of zero.
        if (a.Bounds.Intersects(b.Bounds) && Overlaps(a, b))
        {
            return 0;
        }

        return Math.Sqrt(BoundaryDistanceSquared(a, b, double.PositiveInfinity));
    }

    /// <summary>
    /// Whether the shapes keep at least the requested clearance — the question the checker asks
    /// about a contact state (§9.4). Distances are compared to the limit as squared values.
    /// </summary>
    public static bool IsSeparatedBy(Shape a, Shape b, double minDistance)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        if (minDistance < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minDistance));
        }

        // A zero limit would make every squared comparison trivially true, so the answer falls
        // back to the overlap test.
        if (minDistance == 0)
        {
            // Materials may touch at zero clearance; only an overlap counts as a violation.
            return !Overlaps(a, b);
        }

        double limit2 = minDistance * minDistance;
        // Box distance never exceeds the distance between the shapes, so a box gap at or above the
        // limit proves the clearance.
        if (a.Bounds.DistanceSquared(b.Bounds) >= limit2)
        {
            return true;
        }

        // The bounding boxes are closer than the limit, so a boundary may be, too — but they may
        // equally be close in a region that neither shape occupies (the cavity a part sits in),
        // which is the ordinary state of every placement. Compare the boundaries first; where
        // they really are apart, the shapes overlap exactly when one lies inside the other, and
        // a hole counts.
        if (BoundaryCloserThan(a, b, limit2))
        {
            return false;
        }

        // With the boundaries at least the limit apart and not crossing, each shape is either
        // wholly inside the other's material or wholly outside it, so testing one vertex of each
        // outer ring decides the case.
        if (!InMaterial(b, a.Outer.Points[0]))
        {
            return !InMaterial(a, b.Outer.Points[0]);
        }

        return false;
    }

    // Material means inside the region and outside every hole; the shoelace area sign cannot say
    // which side a given ring is on without already knowing orientation, so this test is explicit.
    private static bool InMaterial(Shape shape, Point2L p)
    {
        // The box test is a cheap rejection before the full point location.
        return shape.Bounds.Contains(p) && shape.Locate(p) == PointLocation.Inside;
    }

    private static bool BoundaryCloserThan(Shape a, Shape b, double limit2)
    {
        foreach (Polygon ringA in a.Rings)
        {
            foreach (Polygon ringB in b.Rings)
            {
                // Ring pairs, edges and edge pairs are skipped whenever their boxes alone are
                // already at or beyond the limit, because box distance never exceeds segment
                // distance.
                if (ringA.Bounds.DistanceSquared(ringB.Bounds) >= limit2)
                {
                    continue;
                }

                for (int i = 0; i < ringA.Count; i++)
                {
                    (Point2L pA, Point2L qA) = ringA.Edge(i);
                    Box2L boxA = Box2L.FromCorners(pA, qA);
                    if (boxA.DistanceSquared(ringB.Bounds) >= limit2)
                    {
                        continue;
                    }

                    for (int j = 0; j < ringB.Count; j++)
                    {
                        (Point2L pB, Point2L qB) = ringB.Edge(j);
                        if (boxA.DistanceSquared(Box2L.FromCorners(pB, qB)) >= limit2)
                        {
                            continue;
                        }

                        if (SegmentMath.SegmentSegmentDistanceSquared(pA, qA, pB, qB) < limit2)
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// For the convex-outline/packing estimates (§7.9): the closest distance from the inner
    /// shape to the container boundary. <c>0</c> where the inner shape isn't contained.
    /// </summary>
    public static double DistanceToBoundaryInside(Shape container, Shape inner)
    {
        if (!Contains(container, inner))
        {
            return 0;
        }

        return Math.Sqrt(BoundaryDistanceSquared(container, inner, double.PositiveInfinity));
    }

    private static bool AnyProperCrossing(Shape a, Shape b)
    {
        foreach (Polygon ringA in a.Rings)
        {
            // Rings are compared against the whole other shape's box first, so rings far from it
            // cost one box test.
            if (!ringA.Bounds.Intersects(b.Bounds))
            {
                continue;
            }

            foreach (Polygon ringB in b.Rings)
            {
                if (!ringA.Bounds.Intersects(ringB.Bounds))
                {
                    continue;
                }

                for (int i = 0; i < ringA.Count; i++)
                {
                    (Point2L pA, Point2L qA) = ringA.Edge(i);
                    Box2L boxA = Box2L.FromCorners(pA, qA);
                    if (!boxA.Intersects(ringB.Bounds))
                    {
                        continue;
                    }

                    for (int j = 0; j < ringB.Count; j++)
                    {
                        (Point2L pB, Point2L qB) = ringB.Edge(j);
                        if (!boxA.Intersects(Box2L.FromCorners(pB, qB)))
                        {
                            continue;
                        }

                        // Only proper crossings count here; touching at endpoints or running along
                        // a shared edge is left to the area test in Overlaps.
                        if (SegmentMath.SegmentsCrossProperly(pA, qA, pB, qB))
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    // Minimum over all boundary edge pairs, in squared coordinates, with the box pre-filter also
    // applied per edge pair against the current best. Returns early once the best falls below a
    // finite `stopBelow`.
    private static double BoundaryDistanceSquared(Shape a, Shape b, double stopBelow)
    {
        double best = double.PositiveInfinity;
        foreach (Polygon ringA in a.Rings)
        {
            foreach (Polygon ringB in b.Rings)
            {
                // The pruning uses the best distance found so far, so the filter tightens as the
                // search goes on.
                if (ringA.Bounds.DistanceSquared(ringB.Bounds) >= best)
                {
                    continue;
                }

                for (int i = 0; i < ringA.Count; i++)
                {
                    (Point2L pA, Point2L qA) = ringA.Edge(i);
                    Box2L boxA = Box2L.FromCorners(pA, qA);
                    if (boxA.DistanceSquared(ringB.Bounds) >= best)
                    {
                        continue;
                    }

                    for (int j = 0; j < ringB.Count; j++)
                    {
                        (Point2L pB, Point2L qB) = ringB.Edge(j);
                        if (boxA.DistanceSquared(Box2L.FromCorners(pB, qB)) >= best)
                        {
                            continue;
                        }

                        double d = SegmentMath.SegmentSegmentDistanceSquared(pA, qA, pB, qB);
                        if (d < best)
                        {
                            best = d;
                            // With an infinite stopBelow, as every caller here passes, the search
                            // never stops early and returns the true minimum.
                            if (best < stopBelow && !double.IsPositiveInfinity(stopBelow))
                            {
                                return best;
                            }
                        }
                    }
                }
            }
        }

        return best;
    }
}
