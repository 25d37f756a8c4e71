using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Editor;

/// <summary>
/// Přehození startu obrysu na výkresu.
/// </summary>
/// <remarks>
/// Start je bod přímo na obrysu. Na každém obrysu je nejvýš jeden: nový start nahradí
/// dosavadní start téhož obrysu. Body jsou ve skutečných milimetrech části, neškálované z výkresu.
/// </remarks>
public static class LeadStartEditing
{
    /// <summary>
    /// Odebere start blízko kliknutí, jinak položí start na nejbližší obrys.
    /// </summary>
    /// <param name="part">Seznam míst se upraví, tvar ne.</param>
    /// <param name="placement">Umístění stejné jako na ploše.</param>
    /// <param name="clickMm">Bod kliknutí v milimetrech archu.</param>
    /// <param name="toleranceMm">Poloměr zásahu v milimetrech od kliknutého bodu.</param>
    /// <returns>Upravená část, nebo null, když kliknutí žádný obrys netrefilo.</returns>
    public static Part? Toggle(Part part, Placement placement, Point2D clickMm, double toleranceMm)
    {
        ArgumentNullException.ThrowIfNull(part);
        ArgumentNullException.ThrowIfNull(placement);

        var forward = Similarity2D.FromPlacement(placement.AngleDegrees, placement.Mirror, placement.X, placement.Y);
        // Removing an existing start uses a radius of at least 2 mm, while adding one uses the raw
        // tolerance below.
        var tolerance = Math.Max(toleranceMm, 2);

        foreach (var existing in part.LeadStarts)
        {
            // Stored starts are in part millimetres, so they are moved onto the sheet before they
            // are compared with the click.
            var clickSheet = forward.Apply(new Point2D(existing.X, existing.Y));
            if (Math.Sqrt((clickSheet.X - clickMm.X) * (clickSheet.X - clickMm.X) + (clickSheet.Y - clickMm.Y) * (clickSheet.Y - clickMm.Y)) <= tolerance)
            {
                // Only the first start within reach is removed, and the method returns without
                // adding anything.
                return part with { LeadStarts = part.LeadStarts.Remove(existing) };
            }
        }

        var contours = new List<Contour> { part.Geometry.Outer };
        contours.AddRange(part.Geometry.Holes);
        // The index of a placed contour is the index of the contour in part space: the outer
        // contour is 0 and holes follow in order.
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

        // Null when there are no contours or when the nearest one is farther than toleranceMm.
        if (bestContour < 0 || bestDistance > toleranceMm)
        {
            return null;
        }

        // The point is taken on the untransformed contour at the same segment and parameter, so it
        // is stored in part space.
        var onContour = contours[bestContour].PointAt(bestSegment, bestT);
        var start = new MicroJoint(bestContour, onContour.X, onContour.Y);
        // Each contour keeps at most one start, so any start already on the chosen contour is
        // dropped before the new one goes in.
        var kept = part.LeadStarts.RemoveAll(j => j.Contour == bestContour);
        return part with { LeadStarts = kept.Add(start) };
    }

    /// <summary>
    /// Starty převedené do prostoru archu.
    /// </summary>
    /// <param name="part">Part.</param>
    /// <param name="placement">Placement.</param>
    public static IEnumerable<Point2D> Placed(Part part, Placement placement)
    {
        var toSheet = Similarity2D.FromPlacement(placement.AngleDegrees, placement.Mirror, placement.X, placement.Y);
        return part.LeadStarts.Select(j => toSheet.Apply(new Point2D(j.X, j.Y)));
    }
}
