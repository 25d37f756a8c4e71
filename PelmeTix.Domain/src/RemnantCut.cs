/*
 * Bundles point paths, leftover shapes and a StraightPosition value, and exposes the largest
 * leftover shape by area.
 */
using System.Collections.Generic;
using System.Linq;
using PelmeTix.Geometry;

namespace PelmeTix.Domain
{
    public sealed record RemnantCut(
        IReadOnlyList<IReadOnlyList<Point2D>> Paths,
        IReadOnlyList<Shape> Remnant,
        double StraightPosition)
    {
        /// <summary>
        /// An empty Remnant yields default; among shapes with equal Area, the first listed wins
        /// because OrderByDescending is stable.
        /// </summary>
        public Shape LargestRemnant => Remnant.OrderByDescending(s => s.Area).FirstOrDefault();
    }
}
