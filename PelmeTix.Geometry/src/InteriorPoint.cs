namespace PelmeTix.Geometry;

/// <summary>
/// Finds where a shape has headroom, for anywhere the program must put a label rather than a part.
///
/// The centroid is the wrong answer for a ring: a ring's centroid lies in its hole. A text belongs in the
/// largest material area, so the search keeps a grid over the bounding box, drops cells that fail the
/// inside test, and refines around the deepest one over four passes of a few hundred cells each.
///
/// The score is distance to the nearest edge, holes included. A candidate outside the material is
/// skipped rather than scored.
/// </summary>
public static class InteriorPoint
{
    /// <returns>
    /// The point and its clearance from the nearest edge in internal units, or <c>null</c> when no cell
    /// is inside the material.
    /// </returns>
    public static (Point2L Point, double Clearance)? Find(Shape shape, int gridSize = 24)
    {
        ArgumentNullException.ThrowIfNull(shape);

        Box2L box = shape.Bounds;
        // A bounding box with zero width or height encloses no area, so there is no interior cell.
        if (box.Width <= 0 || box.Height <= 0)
            return null;

        double best = -1;
        Point2D bestPoint = default;

        double minX = box.MinX, minY = box.MinY;
        double spanX = box.Width, spanY = box.Height;

        for (int pass = 0; pass < 4; pass++)
        {
            double stepX = spanX / gridSize;
            double stepY = spanY / gridSize;

            // The loop bounds are inclusive, so a grid of 24 samples 25 × 25 points including the
            // box edges.
            for (int i = 0; i <= gridSize; i++)
            for (int j = 0; j <= gridSize; j++)
            {
                var p = new Point2D(minX + i * stepX, minY + j * stepY);
                var integer = p.Round();
                // The inside test runs on the rounded integer point, while clearance is scored at
                // the unrounded point.
                if (shape.Locate(integer) != PointLocation.Inside)
                    continue;
                double clearance = Clearance(shape, p);
                if (clearance > best)
                {
                    best = clearance;
                    bestPoint = p;
                }
            }

            // If the first pass finds no inside cell, later passes cannot either, because they
            // only zoom around a winner.
            if (best < 0)
                return null;

            // Zoom into the cells around the winner.
            spanX = Math.Max(stepX * 2, 1);
            spanY = Math.Max(stepY * 2, 1);
            minX = bestPoint.X - spanX / 2;
            minY = bestPoint.Y - spanY / 2;
        }

        return (bestPoint.Round(), best);
    }

    private static double Clearance(Shape shape, Point2D p)
    {
        double nearest = double.PositiveInfinity;
        foreach (var ring in shape.Rings)
        {
            for (int i = 0; i < ring.Count; i++)
            {
                var (a, b) = ring.Edge(i);
                double dx = (double)b.X - a.X;
                double dy = (double)b.Y - a.Y;
                double lengthSquared = dx * dx + dy * dy;
                double t = lengthSquared == 0 ? 0
                    : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0, 1);
                double ex = a.X + t * dx - p.X;
                double ey = a.Y + t * dy - p.Y;
                // Squared distances are compared and a single square root is taken at the end.
                double distance = ex * ex + ey * ey;
                if (distance < nearest)
                    nearest = distance;
            }
        }
        return Math.Sqrt(nearest);
    }
}
