using PelmeTix.Domain;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.Engine;

/// <summary>
/// One sheet in internal units: its working area (<see cref="LayoutAnalysis.WorkingArea"/>, margin and keep-outs
/// taken off) and the shapes on it. Answers where a shape fits inside the area and at least the spacing from every
/// other shape (<see cref="Collision.IsSeparatedBy"/>).
/// </summary>
internal sealed class SheetSpace
{
    /// <summary>Smallest step of the slide towards the gravity (0.05 mm).</summary>
    private static readonly long MinStep = GeoUnits.ToInternal(0.05);

    private readonly IReadOnlyList<Shape> _area;
    private readonly Box2L _bounds;
    private readonly long _gap;
    private readonly bool _intoHoles;
    /// <summary>Placed shapes with their bounds grown by the spacing: a shape whose bounds stay out of that box is clear.</summary>
    private readonly List<(Shape Shape, Box2L Reach)> _placed = [];
    /// <summary>Coordinates where a shape may start (its min side) or end (its max side): the rings of the area,
    /// the far sides of placed shapes plus the spacing, and (part in part) the insides of their holes.</summary>
    private readonly List<long> _startX = [], _startY = [], _endX = [], _endY = [];

    public SheetSpace(SheetStock stock, TechnologySettings technology, bool intoHoles)
    {
        _area = LayoutAnalysis.WorkingArea(stock, technology.SheetMarginMm);
        _bounds = _area.Aggregate(Box2L.Empty, (b, s) => b.Union(s.Bounds));
        _gap = GeoUnits.ToInternal(technology.NestingSpacingMm);
        _intoHoles = intoHoles;
        foreach (var ring in _area.SelectMany(s => s.Rings))
        {
            // An outer ring is started at its min side, a keep-out hole at its max side; both sides serve either way.
            var b = ring.Bounds;
            _startX.AddRange([b.MinX, b.MaxX]); _endX.AddRange([b.MinX, b.MaxX]);
            _startY.AddRange([b.MinY, b.MaxY]); _endY.AddRange([b.MinY, b.MaxY]);
        }
    }

    public bool IsEmpty => _placed.Count == 0;

    /// <summary>Adds a shape already placed on the sheet.</summary>
    public void Add(Shape shape)
    {
        var reach = shape.Bounds.Inflate(_gap);
        _placed.Add((shape, reach));
        _startX.Add(reach.MaxX); _endX.Add(reach.MinX);
        _startY.Add(reach.MaxY); _endY.Add(reach.MinY);
        if (!_intoHoles) return;
        foreach (var hole in shape.Holes)
        {
            var b = hole.Bounds;
            _startX.Add(b.MinX + _gap); _endX.Add(b.MaxX - _gap);
            _startY.Add(b.MinY + _gap); _endY.Add(b.MaxY - _gap);
        }
    }

    /// <summary>Whether <paramref name="shape"/> moved by (x, y) lies in the working area, clear of every placed shape.</summary>
    public bool Fits(Shape shape, long x, long y)
    {
        var b = shape.Bounds;
        var box = new Box2L(b.MinX + x, b.MinY + y, b.MaxX + x, b.MaxY + y);
        if (!_bounds.Contains(box)) return false;
        Shape? moved = null;
        foreach (var (other, reach) in _placed)
        {
            // Bounds at least the spacing apart prove the clearance without the exact test.
            if (box.MinX >= reach.MaxX || box.MaxX <= reach.MinX || box.MinY >= reach.MaxY || box.MaxY <= reach.MinY) continue;
            moved ??= shape.Translated(x, y);
            if (!Collision.IsSeparatedBy(moved, other, _gap)) return false;
        }
        return LayoutAnalysis.IsInside(_area, moved ?? shape.Translated(x, y));
    }

    /// <summary>
    /// The position the gravity prefers for a shape whose bounds start at the origin (bottom-left fill): the least
    /// start along the gravity axis (x when <paramref name="horizontal"/>, else y), then across it, among the edges
    /// of the area and of the placed shapes; an irregular shape then slides on towards the gravity while it fits.
    /// Null when it fits nowhere with its far side along the gravity axis at or below <paramref name="farLimit"/>.
    /// </summary>
    public (long X, long Y)? FindPosition(Shape shape, bool horizontal, long farLimit)
    {
        long w = shape.Bounds.MaxX, h = shape.Bounds.MaxY;
        var xs = Coordinates(_startX, _bounds.MinX, _bounds.MaxX - w);
        var ys = Coordinates(_startY, _bounds.MinY, _bounds.MaxY - h);
        var (along, across, extent) = horizontal ? (xs, ys, w) : (ys, xs, h);
        foreach (var a in along)
        {
            if (a + extent > farLimit) return null;
            foreach (var c in across)
            {
                var (x, y) = horizontal ? (a, c) : (c, a);
                if (!Fits(shape, x, y)) continue;
                // A shape that fills its bounds already touches at an edge; others may come closer.
                return shape.HasHoles || shape.Area < shape.Bounds.Area ? Slide(shape, x, y, horizontal) : (x, y);
            }
        }
        return null;
    }

    /// <summary>
    /// The free position nearest (x, y) for a shape whose bounds start at the origin: the edges of the area and of
    /// the placed shapes on either side, combined, taken by distance. Null when it fits nowhere.
    /// </summary>
    public (long X, long Y)? FindNearest(Shape shape, long x, long y)
    {
        long w = shape.Bounds.MaxX, h = shape.Bounds.MaxY;
        var xs = Coordinates(_startX.Concat(_endX.Select(e => e - w)).Append(x), _bounds.MinX, _bounds.MaxX - w);
        var ys = Coordinates(_startY.Concat(_endY.Select(e => e - h)).Append(y), _bounds.MinY, _bounds.MaxY - h);
        var spots = xs.SelectMany(cx => ys.Select(cy => (X: cx, Y: cy)))
            .OrderBy(p => (double)(p.X - x) * (p.X - x) + (double)(p.Y - y) * (p.Y - y));
        foreach (var (cx, cy) in spots)
            if (Fits(shape, cx, cy)) return (cx, cy);
        return null;
    }

    private static long[] Coordinates(IEnumerable<long> values, long min, long max)
        => values.Where(v => v >= min && v <= max).Distinct().Order().ToArray();

    /// <summary>Moves a fitting shape towards the gravity, along it and then across it, in halving steps while it fits.</summary>
    private (long X, long Y) Slide(Shape shape, long x, long y, bool horizontal)
    {
        for (var round = 0; round < 2; round++)
        {
            foreach (var alongX in horizontal ? new[] { true, false } : [false, true])
            {
                var step = Math.Max(MinStep, (alongX ? shape.Bounds.Width : shape.Bounds.Height) / 4);
                while (step >= MinStep)
                {
                    var (nx, ny) = alongX ? (x - step, y) : (x, y - step);
                    if (Fits(shape, nx, ny)) (x, y) = (nx, ny);
                    else step /= 2;
                }
            }
        }
        return (x, y);
    }
}
