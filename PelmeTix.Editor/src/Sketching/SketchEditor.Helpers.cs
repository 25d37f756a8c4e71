using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;

namespace PelmeTix.Editor.Sketching;

public sealed partial class SketchEditor
{
    /// <summary>An end point on a 1e-6 grid, so ends that differ only by rounding noise share a key.</summary>
    private static (long X, long Y) QuantiseKey(Point2D p) =>
        ((long)Math.Round(p.X / 1e-6), (long)Math.Round(p.Y / 1e-6));

    /// <summary>Whether two or more line or arc ends of the sketch meet at <paramref name="p"/>.</summary>
    private bool IsAtCorner(Point2D p) =>
        Sketch.Entities.Sum(e => e switch
        {
            SketchLine l => ((l.A - p).Length < 1e-6 ? 1 : 0) + ((l.B - p).Length < 1e-6 ? 1 : 0),
            SketchArc a => ((a.Start - p).Length < 1e-6 ? 1 : 0) + ((a.End - p).Length < 1e-6 ? 1 : 0),
            _ => 0,
        }) >= 2;

    /// <summary>
    /// Dimension candidates of one part: overall width and height of the outline (a circular
    /// outline its diameter), then each round hole's diameter and its position from the outline's
    /// leftmost and lowest points. Binding and redundancy are left to the caller.
    /// </summary>
    private static void CollectDimensionCandidates(HashSet<Guid> outer, List<SketchEntity> shape, List<SketchDimension> candidates)
    {
        const double gap = 10;
        var outline = shape.Where(e => outer.Contains(e.Id)).ToList();
        SketchDimension Diameter(SketchCircle c)
        {
            var dir = new Point2D(Math.Sqrt(0.5), Math.Sqrt(0.5));
            return new SketchDimension(DimensionKind.Diameter, c.Center, c.Center + dir * c.Radius, c.Center + dir * (c.Radius + gap));
        }
        if (outline is [SketchCircle round])
        {
            candidates.Add(Diameter(round));
            return;
        }
        var ends = outline.SelectMany(e => e switch
        {
            SketchLine l => new[] { l.A, l.B },
            SketchArc a => new[] { a.Start, a.End },
            _ => Array.Empty<Point2D>(),
        }).ToList();
        if (ends.Count == 0) return;
        var left = ends.OrderBy(p => p.X).ThenBy(p => p.Y).First();
        var right = ends.OrderByDescending(p => p.X).ThenBy(p => p.Y).First();
        var bottom = ends.OrderBy(p => p.Y).ThenBy(p => p.X).First();
        var top = ends.OrderByDescending(p => p.Y).ThenBy(p => p.X).First();
        if (right.X - left.X > 1e-6)
            candidates.Add(new SketchDimension(DimensionKind.Horizontal, left, right, new Point2D((left.X + right.X) / 2, bottom.Y - gap)));
        if (top.Y - bottom.Y > 1e-6)
            candidates.Add(new SketchDimension(DimensionKind.Vertical, bottom, top, new Point2D(left.X - gap, (bottom.Y + top.Y) / 2)));
        var holes = shape.OfType<SketchCircle>().Where(c => !outer.Contains(c.Id)).ToList();
        for (int i = 0; i < holes.Count; i++)
        {
            var c = holes[i];
            candidates.Add(Diameter(c));
            // Position dimensions stack outside the outline, one step further out per hole.
            double step = gap * (i + 2);
            if (Math.Abs(c.Center.X - left.X) > 1e-6)
                candidates.Add(new SketchDimension(DimensionKind.Horizontal, left, c.Center, new Point2D((left.X + c.Center.X) / 2, bottom.Y - step)));
            if (Math.Abs(c.Center.Y - bottom.Y) > 1e-6)
                candidates.Add(new SketchDimension(DimensionKind.Vertical, bottom, c.Center, new Point2D(left.X - step, (bottom.Y + c.Center.Y) / 2)));
        }
    }

    /// <summary>
    /// State of one run of ordinate dimensions (see <c>AddAxis</c>): the candidate points, the
    /// datum, the outline bounds the text is placed outside of, and the sketch being grown.
    /// </summary>
    private sealed partial class OrdinateDimensionScope
    {
        private readonly List<(Point2D, SketchPointRef)> points;
        private readonly (Point2D, SketchPointRef) origin;
        private readonly double bMinX, bMinY, bMaxX, bMaxY, gap;

        /// <summary>The sketch with the dimensions added so far.</summary>
        internal Sketch next;
        /// <summary>How many dimensions were added.</summary>
        internal int added;

        internal OrdinateDimensionScope(Sketch sketch, List<(Point2D, SketchPointRef)> points, (Point2D, SketchPointRef) origin,
            double minX, double minY, double maxX, double maxY, double gap)
        {
            next = sketch;
            this.points = points;
            this.origin = origin;
            (bMinX, bMinY, bMaxX, bMaxY, this.gap) = (minX, minY, maxX, maxY, gap);
        }
    }
}
