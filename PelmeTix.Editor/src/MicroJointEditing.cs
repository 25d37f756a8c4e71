using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Editor;

/// <summary>
/// Přehození mostků na výkresu.
/// </summary>
/// <remarks>
/// Kliknutí blízko mostku ho odebere, jinak se na nejbližší obrys přidá nový.
/// Body mostků jsou ve skutečných milimetrech části.
/// </remarks>
public static class MicroJointEditing
{
    /// <summary>
    /// Odebere mostek blízko kliknutí, jinak přidá mostek na nejbližší obrys.
    /// </summary>
    /// <param name="part">Part.</param>
    /// <param name="placement">Placement.</param>
    /// <param name="clickMm">Bod kliknutí v milimetrech archu.</param>
    /// <param name="toleranceMm">Poloměr zásahu v milimetrech.</param>
    /// <returns>Upravená část, nebo null, když kliknutí žádný obrys netrefilo.</returns>
    public static Part? Toggle(Part part, Placement placement, Point2D clickMm, double toleranceMm)
    {
        ArgumentNullException.ThrowIfNull(part);
        ArgumentNullException.ThrowIfNull(placement);

        var forward = Similarity2D.FromPlacement(placement.AngleDegrees, placement.Mirror, placement.X, placement.Y);
        // Removing a joint uses a radius of at least 2 mm, while adding one uses the raw tolerance
        // below.
        var tolerance = Math.Max(toleranceMm, 2);

        foreach (var existing in part.MicroJoints)
        {
            // Joints are stored in part millimetres and are moved onto the sheet for comparison
            // with the click.
            var clickSheet = forward.Apply(new Point2D(existing.X, existing.Y));
            if (Distance(clickSheet, clickMm) <= tolerance)
            {
                // Only the first matching joint is removed, and no joint is added in the same
                // click.
                return part with { MicroJoints = part.MicroJoints.Remove(existing) };
            }
        }

        // The contour order must match TransformedContours so that one index refers to the same
        // contour in both spaces.
        var contours = Contours(part.Geometry);
        var placed = part.Geometry.TransformedContours(placement).ToList();

        var bestContour = -1;
        var bestSegment = 0;
        var bestT = 0d;
        var bestDistance = double.MaxValue;
        for (var index = 0; index < placed.Count && index < contours.Count; index++)
        {
            var (segment, t, _, distance) = placed[index].Nearest(clickMm);
            if (distance >= bestDistance)
            {
                continue;
            }

            bestContour = index;
            bestSegment = segment;
            bestT = t;
            bestDistance = distance;
        }

        // Null when no contour lies within toleranceMm of the click.
        if (bestContour < 0 || bestDistance > toleranceMm)
        {
            return null;
        }

        // The hit is mapped back through the segment and parameter of the untransformed contour,
        // which keeps it in part space.
        var onContour = contours[bestContour].PointAt(bestSegment, bestT);
        var joint = new MicroJoint(bestContour, onContour.X, onContour.Y);
        // Unlike starts, a contour may carry any number of joints, so nothing is replaced.
        return part with { MicroJoints = part.MicroJoints.Add(joint) };
    }

    /// <summary>
    /// Mostky převedené do prostoru archu.
    /// </summary>
    /// <param name="part">Part.</param>
    /// <param name="placement">Placement.</param>
    public static IEnumerable<Point2D> Placed(Part part, Placement placement)
    {
        var toSheet = Similarity2D.FromPlacement(placement.AngleDegrees, placement.Mirror, placement.X, placement.Y);
        return part.MicroJoints.Select(j => toSheet.Apply(new Point2D(j.X, j.Y)));
    }

    /// <summary>
    /// Vnější obrys a za ním otvory.
    /// </summary>
    /// <param name="g">Geometrie části.</param>
    private static List<Contour> Contours(PartGeometry g)
    {
        var all = new List<Contour> { g.Outer };
        all.AddRange(g.Holes);
        return all;
    }

    /// <summary>
    /// Vzdálenost dvou bodů.
    /// </summary>
    /// <param name="a">První bod.</param>
    /// <param name="b">Druhý bod.</param>
    private static double Distance(Point2D a, Point2D b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
