/*
 * Builds ordinate dimensions for a sketch, one per distinct coordinate along an axis, and turns a
 * text's curve segment into a plain line on the same layers. AddAxis reads the scope's points,
 * bounding box, origin and gap, replaces the scope's next sketch with each new dimension added and
 * counts them in added.
 */
using System;
using System.Linq;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;

namespace PelmeTix.Editor.Sketching;

public sealed partial class SketchEditor
{
    private sealed partial class OrdinateDimensionScope
    {
        /// <summary>Adds one ordinate dimension per distinct coordinate along the given axis.</summary>
        internal void AddAxis(bool alongX)
        {
            double FromStart(Point2D q) => alongX ? q.Y - bMinY : q.X - bMinX;
            double FromEnd(Point2D q) => alongX ? bMaxY - q.Y : bMaxX - q.X;

            // Coordinates that are equal to six decimals share one dimension, and the dimensions
            // are emitted in ascending order.
            foreach (var group in points.GroupBy(x => Math.Round(alongX ? x.Item1.X : x.Item1.Y, 6)).OrderBy(g => g.Key))
            {
                // Example: with a bounding box spanning Y 0 to 50, points at Y 2 and Y 48 are each
                // 2 from an edge, so the tie goes to Y 2, which is nearer the start.
                var (p, kind) = group
                    .OrderBy(x => Math.Round(Math.Min(FromStart(x.Item1), FromEnd(x.Item1)), 6))
                    .ThenBy(x => FromStart(x.Item1))
                    .First();
                var start = FromStart(p) <= FromEnd(p) + 1e-6;
                var text = alongX
                    ? new Point2D(p.X, start ? bMinY - gap : bMaxY + gap)
                    : new Point2D(start ? bMinX - gap : bMaxX + gap, p.Y);
                var dim = new SketchDimension(alongX ? DimensionKind.Horizontal : DimensionKind.Vertical, origin.Item1, p, text) {
                    Ordinate = true, Ref1 = origin.Item2, Ref2 = kind
                };
                // Skips a coordinate that an existing ordinate dimension from the same origin
                // already covers.
                if (! next.Entities.OfType<SketchDimension>().Any(o => o.Ordinate && o.Kind == dim.Kind && o.Ref1 == dim.Ref1
                    && SketchRefs.Point(next, o.Ref2.Value) is { } q && Math.Abs(alongX ? q.X - p.X : q.Y - p.Y) < 1e-6))
                {
                    // A zero-distance or solver-redundant dimension is added as non-driving.
                    if (Math.Abs(alongX ? p.X - origin.Item1.X : p.Y - origin.Item1.Y) < 1e-9 || SketchSolver.IsRedundant(next, dim)) dim = dim with { Driving = false };
                    next = next.Add(dim);
                    added++;
                }
            }
        }
    }

    private static SketchEntity CurveText(SketchText t, CurveSegment seg)
    {
        return new SketchLine(seg.Start, seg.End) { Layer = t.Layer, ColorLayer = t.ColorLayer };
    }
}
