using System;
using System.Collections.Generic;
using System.Linq;
using PelmeTix.Geometry;

namespace PelmeTix.Nesting;

/// <summary>Estimated travel between hole centres starting from the origin, as a greedy nearest-neighbour walk of straight runs. A quick preview, not an optimized tour.</summary>
internal static class TravelEstimate
{
    internal static double Estimate(List<Point2D> centers)
    {
        // No holes means no travel, not the distance to the origin.
        if (centers.Count == 0) return 0;
        if (centers.Count > 3000)
        {
            // The nearest-hole loop below is O(n²); past the cap a sweep in 100 mm bands, left to right, stands in.
            var path = centers.OrderBy(c => Math.Floor(c.Y / 100)).ThenBy(c => c.X).ToList();
            double total = 0; var at = new Point2D(0, 0);
            foreach (var c in path) { total += (c - at).Length; at = c; }
            return total;
        }
        var rest = new List<Point2D>(centers);
        var pos = new Point2D(0, 0);
        double sum = 0;
        while (rest.Count > 0)
        {
            int best = 0; double bestD = double.MaxValue;
            for (int i = 0; i < rest.Count; i++)
            {
                double d = (rest[i] - pos).Length;
                if (d < bestD) { bestD = d; best = i; }
            }
            // Each step adds the distance to the closest remaining centre; for (3, 4) from the
            // origin that is 5.
            sum += bestD;
            pos = rest[best];
            // Swapping with the last entry makes removal O(1); the order of remaining centres does
            // not matter to the search.
            rest[best] = rest[^1];
            rest.RemoveAt(rest.Count - 1);
        }
        return sum;
    }
}
