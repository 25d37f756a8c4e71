using System.Runtime.CompilerServices;
using System.Threading;
using PelmeTix.Geometry;

namespace PelmeTix.Domain;

/// <summary>
/// The physical outline of a <see cref="SheetStock"/> sheet — the one geometry rule shared by
/// the remnant flip and the nest pictures. A stock with an <see cref="PartGeometry"/>
/// <c>Outline</c> is that outline — its outer wall plus holes — otherwise a
/// <see cref="SheetStock.WidthMm"/> × <see cref="SheetStock.HeightMm"/> rectangle with its
/// origin at the sheet's lower-left corner is assumed.
/// </summary>
public static class SheetGeometry
{
    // The automatic remnant flip picks the free half only when it is clearly larger, a margin as
    // a fraction of the sheet area, so a near-equal split keeps the configured gravity. The
    // along-part cut is smoothed by one smoothing radius and closes bands to the sheet's side
    // edges that are narrower than the edge strip.
    public const double RemnantDirectionMargin = 0.02;
    public const double RemnantSmoothingMm = 25;
    public const double RemnantEdgeStripMm = 300;

    /// <summary>
    /// The sheet's physical outline in internal units, <see cref="SheetStock.WidthMm"/> wide and
    /// <see cref="SheetStock.HeightMm"/> high: the stock's drawn <see cref="SheetStock.Outline"/>
    /// when it has one, else a rectangle.
    /// </summary>
    public static Shape SheetShape(SheetStock stock)
    {
        ArgumentNullException.ThrowIfNull(stock);
        return stock.Outline?.Shape ?? Shape.Rectangle(
            0, 0, GeoUnits.ToInternal(stock.WidthMm), GeoUnits.ToInternal(stock.HeightMm));
    }

    /// <summary>
    /// The sheet's contours in millimetres: the drawn outer wall plus its holes, or the one
    /// Width × Height rectangle at the lower-left origin.
    /// </summary>
    public static IReadOnlyList<Contour> BoundaryContours(SheetStock stock)
    {
        ArgumentNullException.ThrowIfNull(stock);
        if (stock.Outline is { } outline)
        {
            var contours = new List<Contour> { outline.Outer };
            contours.AddRange(outline.Holes);
            return contours;
        }
        return [Contour.Rectangle(0, 0, stock.WidthMm, stock.HeightMm)];
    }

    /// <summary>
    /// Read once when the type initialises; changing the variable later in the process has no
    /// effect.
    /// </summary>
    private static readonly bool EnvAutoDirection =
        Environment.GetEnvironmentVariable("SN_AUTODIR") == "1";

    /// <summary>
    /// True while a scope forces the direction choice on for its asynchronous
    /// flow — where a static flag would implicate a neighbouring nest.
    /// </summary>
    private static readonly AsyncLocal<bool> ForcedAutoDirection = new();

    /// <summary>
    /// Whether the remnant flip (<see cref="RemnantGravity"/>) chooses the direction in effect.
    /// Off unless the <c>SN_AUTODIR=1</c> environment variable is set or a scope enables it with
    /// <see cref="EnableAutoRemnantDirection"/>; <see cref="FixedRemnantDirection"/> is the
    /// explicit opt-out and wins over both.
    /// </summary>
    public static bool AutoRemnantDirection
        => !FixedDirection.Value && (EnvAutoDirection || ForcedAutoDirection.Value);

    private static readonly AsyncLocal<bool> FixedDirection = new();

    /// <summary>Forces the flip on over the scope's duration; disposing restores the previous state.</summary>
    public static IDisposable EnableAutoRemnantDirection()
    {
        var previous = ForcedAutoDirection.Value;
        ForcedAutoDirection.Value = true;
        // Restoring the captured value, not false, keeps nested scopes correct; scopes must be
        // disposed in reverse order of creation.
        return new RestoreAutoDirection(previous);
    }

    /// <summary>Forces the flip off over the scope's duration — the explicit opt-out.</summary>
    public static IDisposable FixedRemnantDirection()
    {
        var previous = FixedDirection.Value;
        FixedDirection.Value = true;
        return new RestoreDirection(previous);
    }

    private sealed class RestoreAutoDirection(bool previous) : IDisposable
    {
        public void Dispose()
            => ForcedAutoDirection.Value = previous;
    }

    private sealed class RestoreDirection(bool previous) : IDisposable
    {
        public void Dispose()
            => FixedDirection.Value = previous;
    }

    /// <summary>
    /// The direction to nest towards: the configured gravity, flipped to whichever end of the
    /// sheet would leave the larger free area beyond the occupied bounding box — but only while
    /// that free area is clearly larger; a near-equal split keeps the configured gravity.
    /// </summary>
    public static NestingGravity RemnantGravity(double widthMm, double heightMm,
        NestingGravity gravity, double minX, double minY, double maxX, double maxY)
    {
        double Free(NestingGravity g) => g switch
        {
            NestingGravity.Left => Math.Max(0, widthMm - maxX) * heightMm,
            NestingGravity.Right => Math.Max(0, minX) * heightMm,
            NestingGravity.Bottom => Math.Max(0, heightMm - maxY) * widthMm,
            _ => Math.Max(0, minY) * widthMm,
        };
        // NaN or non-positive sizes and inverted bounds (no occupied box) fail these tests, so the
        // configured gravity is returned unchanged.
        if (!AutoRemnantDirection || !(widthMm > 0) || !(heightMm > 0) || maxX < minX || maxY < minY)
            return gravity;
        // Only the two ends across the configured axis are candidates; the configured end itself
        // is compared in the margin test below.
        var (first, second) = gravity.IsHorizontal()
            ? (NestingGravity.Bottom, NestingGravity.Top)
            : (NestingGravity.Left, NestingGravity.Right);
        var best = Free(first) >= Free(second) ? first : second;
        // The flip needs the free area to beat the configured gravity's by at least 2% of the
        // sheet. On a 3000 × 1500 sheet that is 90 000 mm², so a split of 1 000 000 against 950
        // 000 keeps the gravity.
        return Free(best) > Free(gravity) + RemnantDirectionMargin * widthMm * heightMm
            ? best : gravity;
    }

    /// <summary>
    /// The extent <c>UsedLength</c> covers, measured with <paramref name="gravity"/>'s reading
    /// direction: for <see cref="NestingGravity.Left"/>/<see cref="NestingGravity.Bottom"/> a
    /// placement's max edge, for <see cref="NestingGravity.Right"/>/<see cref="NestingGravity.Top"/>
    /// the distance of its min edge from the opposite sheet wall.
    /// </summary>
    public static double UsedLength(double widthMm, double heightMm, NestingGravity gravity,
        double minX, double minY, double maxX, double maxY) => gravity switch
    {
        NestingGravity.Left => maxX,
        NestingGravity.Bottom => maxY,
        NestingGravity.Right => widthMm - minX,
        _ => heightMm - minY,
    };

    /// <summary>The sheet's gravity applied to its occupied area — <see cref="RemnantGravity"/>, cached per sheet.</summary>
    public static NestingGravity SheetGravity(ProjectState state, SheetLayout sheet, NestingGravity gravity)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(sheet);
        if (!AutoRemnantDirection || sheet.Placements.Count == 0)
            return gravity;
        var stock = state.FindSheetStock(sheet.SheetStockId);
        if (stock is null)
            return gravity;
        // The cache is keyed weakly by the sheet, so an entry lives only as long as its
        // SheetLayout. It is valid while the requested gravity and the exact Parts instance match;
        // a new Parts object invalidates it.
        var cache = GravityCache.GetOrCreateValue(sheet);
        // The lock covers only the lookup and the store, not the computation, so two threads may
        // both compute; the last store wins, which gives the same value for the same inputs.
        lock (cache)
            if (cache.Gravity == gravity && ReferenceEquals(cache.Parts, state.Parts))
                return cache.Value;
        long minX = long.MaxValue, minY = long.MaxValue, maxX = long.MinValue, maxY = long.MinValue;
        foreach (var placement in sheet.Placements)
        {
            var shape = state.PlacedShape(placement);
            if (shape is null) continue;
            var bounds = shape.Bounds;
            minX = Math.Min(minX, bounds.MinX); minY = Math.Min(minY, bounds.MinY);
            maxX = Math.Max(maxX, bounds.MaxX); maxY = Math.Max(maxY, bounds.MaxY);
        }
        // minX above maxX means no placement had a shape, so there is no occupied box to compare.
        var value = minX > maxX
            ? gravity
            : RemnantGravity(stock.WidthMm, stock.HeightMm, gravity,
                GeoUnits.ToMillimeters(minX), GeoUnits.ToMillimeters(minY),
                GeoUnits.ToMillimeters(maxX), GeoUnits.ToMillimeters(maxY));
        lock (cache)
        {
            cache.Gravity = gravity;
            cache.Parts = state.Parts;
            cache.Value = value;
        }
        return value;
    }

    private static readonly ConditionalWeakTable<SheetLayout, GravityEntry> GravityCache = new();
    private static readonly ConditionalWeakTable<SheetLayout, RemnantCutCache> CutCache = new();

    /// <summary>
    /// The straight cut lines, in millimetres, that separate the sheet's offcut at the end away
    /// from the resolved gravity. Empty when no remnant of at least <paramref name="minRemnantMm"/> remains.
    /// </summary>
    public static IReadOnlyList<(Point2D From, Point2D To)> RemnantCutLines(ProjectState state, SheetLayout sheet,
        SheetStock stock, NestingGravity gravity, double gapMm, double minRemnantMm)
    {
        ArgumentNullException.ThrowIfNull(stock);
        gravity = SheetGravity(state, sheet, gravity);
        // Right and Top ends are mirrored into the Left/Bottom frame, so CutLines only handles the
        // canonical case; the lines are mirrored back afterwards.
        var flip = Flip(stock, gravity);
        var used = UsedExtent(state, sheet, gravity);
        var sheetShape = flip is { } f ? SheetShape(stock).Transformed(f) : SheetShape(stock);
        var lines = CutLines(used, sheetShape, stock, NestingGravityExtensions.Canonical(gravity), gapMm, minRemnantMm);
        if (flip is null)
            return lines;
        return lines.Select(l => (FlipMm(l.From, stock, gravity), FlipMm(l.To, stock, gravity))).ToList();
    }

    /// <summary>
    /// The remnant cut of a sheet, with <paramref name="gravity"/> resolved through
    /// <see cref="SheetGravity"/>; cached per sheet while the inputs and the project's parts stay the same.
    /// </summary>
    public static RemnantCut? ComputeRemnantCut(ProjectState state, SheetLayout sheet, SheetStock stock,
        NestingGravity gravity, double gapMm, double minRemnantMm, bool alongParts)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(stock);
        gravity = SheetGravity(state, sheet, gravity);
        // The stock is compared by its own Equals as part of the key, and the project's Parts by
        // reference, so changing either one recomputes the cut.
        var key = (stock, gravity, gapMm, minRemnantMm, alongParts);
        var cache = CutCache.GetOrCreateValue(sheet);
        lock (cache)
            if (cache.Key.Equals(key) && ReferenceEquals(cache.State?.Parts, state.Parts))
                return cache.Value;
        var value = Compute(state, sheet, stock, gravity, gapMm, minRemnantMm, alongParts);
        lock (cache)
        {
            cache.Key = key;
            cache.State = state;
            cache.Value = value;
        }
        return value;
    }

    private static RemnantCut? Compute(ProjectState state, SheetLayout sheet, SheetStock stock,
        NestingGravity gravity, double gapMm, double minRemnantMm, bool alongParts)
    {
        // A right/top end is computed by mirroring the sheet's shapes: the nest is then a
        // left/bottom one in the mirrored frame, and the result is mirrored back.
        var flip = Flip(stock, gravity);
        var placed = new List<Shape>(sheet.Placements.Count);
        foreach (var placement in sheet.Placements)
        {
            var shape = state.PlacedShape(placement);
            if (shape is not null)
                placed.Add(flip is { } a ? shape.Transformed(a) : shape);
        }
        var sheetShape = flip is { } b ? SheetShape(stock).Transformed(b) : SheetShape(stock);
        var cut = Compute(placed, sheetShape, stock, NestingGravityExtensions.Canonical(gravity),
            UsedExtent(state, sheet, gravity), gapMm, minRemnantMm, alongParts);
        if (cut is null || flip is not { } back)
            return cut;
        var paths = cut.Paths.Select(path => path.Select(p => FlipMm(p, stock, gravity)).ToList()).ToList();
        var remnant = cut.Remnant.Select(s => s.Transformed(back)).ToList();
        return new RemnantCut(paths, remnant, FlipMm(cut.StraightPosition, stock, gravity));
    }

    /// <summary>
    /// The mirror that turns <paramref name="gravity"/>'s sheet end into the canonical left/
    /// bottom frame; null for the canonical gravities themselves.
    /// </summary>
    private static Transform2D? Flip(SheetStock stock, NestingGravity gravity) => gravity switch
    {
        NestingGravity.Right => new Transform2D(0, MirrorMode.Horizontal, GeoUnits.ToInternal(stock.WidthMm), 0),
        NestingGravity.Top => new Transform2D(0, MirrorMode.Vertical, 0, GeoUnits.ToInternal(stock.HeightMm)),
        _ => null,
    };

    /// <summary>The same mirror for a millimetre point or a cut-line position.</summary>
    private static Point2D FlipMm(Point2D p, SheetStock stock, NestingGravity gravity) => gravity switch
    {
        NestingGravity.Right => new Point2D(
            GeoUnits.ToMillimeters(GeoUnits.ToInternal(stock.WidthMm)) - p.X, p.Y),
        NestingGravity.Top => new Point2D(
            p.X, GeoUnits.ToMillimeters(GeoUnits.ToInternal(stock.HeightMm)) - p.Y),
        _ => p,
    };

    private static double FlipMm(double position, SheetStock stock, NestingGravity gravity) => gravity switch
    {
        NestingGravity.Right => GeoUnits.ToMillimeters(GeoUnits.ToInternal(stock.WidthMm)) - position,
        NestingGravity.Top => GeoUnits.ToMillimeters(GeoUnits.ToInternal(stock.HeightMm)) - position,
        _ => position,
    };

    // The straight cut: one cut line a gap beyond the parts, split into the spans that lie
    // inside the sheet's outline.
    private static List<(Point2D From, Point2D To)> CutLines(
        double? used, Shape sheetShape, SheetStock stock, NestingGravity gravity,
        double gapMm, double minRemnantMm)
    {
        if (used is not { } u)
            return [];
        var position = u + Math.Max(0, gapMm);
        bool horizontal = gravity == NestingGravity.Left;
        var sheetLength = horizontal ? stock.WidthMm : stock.HeightMm;
        // A position at or before the sheet start is no cut. Example: used 1800, gap 10 on a 2500
        // sheet puts the cut at 1810, leaving 690 mm; with minRemnantMm 700 no line is returned.
        if (sheetLength - position < Math.Max(0, minRemnantMm) || position <= 0)
            return [];
        // Crossings of the line position = c with every ring edge, by edge parameter (the
        // half-open `lo <= c < hi` keeps a vertex crossing counted once); sorted, they pair
        // into the inside spans of a notched outline.
        long c = GeoUnits.ToInternal(position);
        var crossings = new List<double>();
        foreach (var polygon in sheetShape.Rings)
        {
            for (int i = 0; i < polygon.Count; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Count];
                var lo = horizontal ? a.X : a.Y;
                var hi = horizontal ? b.X : b.Y;
                var along = horizontal ? a.Y : a.X;
                var alongEnd = horizontal ? b.Y : b.X;
                // The half-open test counts a crossing at a shared vertex only once: with c equal
                // to a vertex coordinate, only the edge whose lower end sits there matches.
                // Horizontal edges (lo == hi) never match, so t's division never sees zero.
                if ((lo <= c && c < hi) || (hi <= c && c < lo))
                {
                    double t = (c - (double)lo) / (hi - (double)lo);
                    crossings.Add(GeoUnits.ToMillimeters(along + t * (alongEnd - (double)along)));
                }
            }
        }
        crossings.Sort();
        var lines = new List<(Point2D, Point2D)>();
        // Crossings pair into inside spans, first with second, third with fourth. With sorted
        // crossings 0, 400, 600, 1200 a notched outline gives the spans 0–400 and 600–1200; an odd
        // trailing crossing is dropped.
        for (int i = 0; i + 1 < crossings.Count; i += 2)
        {
            if (crossings[i + 1] - crossings[i] < 1e-6)
                continue;   // zero-length span: shared-vertex echo, not a real span
            lines.Add(horizontal
                ? (new Point2D(position, crossings[i]), new Point2D(position, crossings[i + 1]))
                : (new Point2D(crossings[i], position), new Point2D(crossings[i + 1], position)));
        }
        return lines;
    }

    private static RemnantCut? Compute(
        List<Shape> placed, Shape sheetShape, SheetStock stock, NestingGravity gravity,
        double? usedLength, double gapMm, double minRemnantMm, bool alongParts)
    {
        var cutLines = CutLines(usedLength, sheetShape, stock, gravity, gapMm, minRemnantMm);
        if (cutLines.Count == 0)
            return null;
        double position = gravity == NestingGravity.Left ? cutLines[0].From.X : cutLines[0].From.Y;
        bool horizontal = gravity == NestingGravity.Left;

        // The simple straight offcut: one cut line and, beyond it, the offcut band.
        if (!alongParts)
        {
            var hull = sheetShape.Bounds;
            long c = GeoUnits.ToInternal(position);
            // The band reaches one unit past the sheet bounds on every open side so the
            // intersection takes the whole offcut, including its boundary edges.
            var above = horizontal
                ? Shape.Rectangle(c, hull.MinY - 1, hull.MaxX - c + 1, hull.MaxY - hull.MinY + 2)
                : Shape.Rectangle(hull.MinX - 1, c, hull.MaxX - hull.MinX + 2, hull.MaxY - c + 1);
            var remnant = PolygonOps.Intersection(sheetShape, above);
            return new RemnantCut(
                cutLines.Select(s => (IReadOnlyList<Point2D>)new[] { s.From, s.To }).ToList(),
                remnant, position);
        }

        // The along-part cut follows every placement's envelope grown by the gap, walled off
        // back to the sheet's starting end and closed to the side edges where the band left
        // there is narrower than the edge strip.
        var sheetBounds = sheetShape.Bounds;
        // The wall base and side limits lie one millimetre outside the sheet, so walls and edge
        // bands fully cover the border after intersecting with the sheet.
        long wallBase = (horizontal ? sheetBounds.MinX : sheetBounds.MinY) - GeoUnits.ToInternal(1);
        long alongMin = (horizontal ? sheetBounds.MinY : sheetBounds.MinX) - GeoUnits.ToInternal(1);
        long alongMax = (horizontal ? sheetBounds.MaxY : sheetBounds.MaxX) + GeoUnits.ToInternal(1);
        long edgeStrip = GeoUnits.ToInternal(RemnantEdgeStripMm);
        long kerf = GeoUnits.ToInternal(Math.Max(0, gapMm));
        var placedAll = new List<Shape>();
        foreach (var p in placed)
        {
            Polygon envelopeTs;
            try
            {
                envelopeTs = PolygonOps.NestingEnvelope(p, kerf,
                    GeoUnits.ToInternal(0.2)).WithCounterClockwiseOrientation();
            }
            catch (GeometryException)
            {
                // A placement whose envelope cannot be built is skipped rather than failing the
                // whole cut.
                continue;
            }
            placedAll.Add(new Shape(envelopeTs));
            // Every edge not parallel to the cut direction is projected back to the sheet's
            // starting wall, so no free pocket is left behind a part.
            for (int i = 0; i < envelopeTs.Count; i++)
            {
                var a = envelopeTs[i];
                var b = envelopeTs[(i + 1) % envelopeTs.Count];
                // Edges running along the cut direction add no area when projected to the wall, so
                // they are skipped; degenerate walls are discarded by the area check.
                if (horizontal ? a.Y == b.Y : a.X == b.X)
                    continue;
                var wall = Polygon.TryCreate(horizontal
                    ? [a, b, new Point2L(wallBase, b.Y), new Point2L(wallBase, a.Y)]
                    : [a, b, new Point2L(b.X, wallBase), new Point2L(a.X, wallBase)]);
                if (wall is not null && wall.Area > 0)
                    placedAll.Add(new Shape(wall.WithCounterClockwiseOrientation()));
            }
            var bounds = envelopeTs.Bounds;
            long along0 = horizontal ? bounds.MinY : bounds.MinX;
            long along1 = horizontal ? bounds.MaxY : bounds.MaxX;
            long across0 = horizontal ? bounds.MinX : bounds.MinY;
            long across1 = horizontal ? bounds.MaxX : bounds.MaxY;
            // A band narrower than 300 mm between a part and a side edge is closed into the used
            // area, as the summary comment above states.
            if (along0 > alongMin && along0 - alongMin < edgeStrip)
                placedAll.Add(horizontal
                    ? Shape.Rectangle(across0, alongMin, across1 - across0, along0 - alongMin + 1)
                    : Shape.Rectangle(alongMin, across0, along0 - alongMin + 1, across1 - across0));
            if (along1 < alongMax && alongMax - along1 < edgeStrip)
                placedAll.Add(horizontal
                    ? Shape.Rectangle(across0, along1 - 1, across1 - across0, alongMax - along1 + 1)
                    : Shape.Rectangle(along1 - 1, across0, alongMax - along1 + 1, across1 - across0));
        }
        if (placedAll.Count == 0)
            return null;

        // The cleaning pass: close the used area by the smoothing radius, open the free area by
        // the same radius, give the free crumbs that touch the used area to it, and drop used
        // pieces smaller than 5 mm square.
        long smoothing = GeoUnits.ToInternal(RemnantSmoothingMm);
        var cutAll = PolygonOps.UnionMany(placedAll);
        // A closing by the smoothing radius fills gaps narrower than about 50 mm between parts. If
        // it empties the shape, the raw union is used instead.
        var smoothed = PolygonOps.Offset(PolygonOps.Offset(cutAll, smoothing), -smoothing);
        var usedRaw = PolygonOps.Intersection(smoothed.Count > 0 ? smoothed : cutAll, [sheetShape]);
        var occupied = PolygonOps.Difference([sheetShape], usedRaw);
        var keepOccupied = PolygonOps.Offset(PolygonOps.Offset(occupied, -smoothing), smoothing);
        var crumbs = PolygonOps.Difference(occupied, keepOccupied);
        // Only crumbs within 0.5 mm of the used area are added to it; separate small free pieces
        // stay free.
        var offcutRaw = crumbs.Where(s =>
            PolygonOps.Intersection(PolygonOps.Offset(s, GeoUnits.ToInternal(0.5)), usedRaw).Count > 0).ToList();
        long crumb = GeoUnits.ToInternal(5);
        // Used pieces of 25 mm² or less are dropped, and holes are filled so no enclosed free
        // pocket becomes a remnant.
        var used = PolygonOps.Union((offcutRaw.Count > 0 ? PolygonOps.Union(usedRaw.Concat(offcutRaw)) : usedRaw)
            .Where(s => s.Area > (double)crumb * crumb)
            .Select(s => s.WithoutHoles()));
        var remnants = PolygonOps.Difference([sheetShape], used);
        if (remnants.Count == 0)
            return null;
        // The largest free piece is the remnant; the cut runs along the used area, or, when there
        // are several free pieces, along everything on the sheet but the remnant.
        var largest = remnants.MaxBy(s => s.Area)!;
        var remnantList = new List<Shape> { largest };
        // With several free pieces, everything but the largest one is burned, so the smaller
        // pieces are cut away with the parts.
        var burned = remnants.Count > 1
            ? PolygonOps.Difference([sheetShape], remnantList).Select(s => s.WithoutHoles()).ToList()
            : used;

        var burnedPaths = new List<IReadOnlyList<Point2D>>();
        long tolerance = GeoUnits.ToInternal(0.01);
        foreach (var shape in burned)
        foreach (var polygon in shape.Rings)
        {
            int n = polygon.Count;
            var interior = new bool[n];
            // An edge lying on the sheet boundary needs no cut; only interior edges become cut
            // paths.
            for (int i = 0; i < n; i++)
                interior[i] = !OnBoundary(sheetShape, polygon[i], polygon[(i + 1) % n], tolerance);
            // With no boundary edge the whole ring is interior and becomes a closed path, its
            // first point repeated at the end.
            int first = Array.IndexOf(interior, false);
            if (first < 0)
            {
                var ring = new List<Point2D>(n + 1);
                for (int i = 0; i <= n; i++)
                    ring.Add(ToMm(polygon[i % n]));
                burnedPaths.Add(ring);
                continue;
            }
            List<Point2D>? current = null;
            // The walk starts just after a boundary edge, so each run of interior edges is emitted
            // whole and never split at the ring's wrap-around.
            for (int step = 1; step <= n; step++)
            {
                int i = (first + step) % n;
                if (interior[i])
                {
                    current ??= [ToMm(polygon[i])];
                    current.Add(ToMm(polygon[(i + 1) % n]));
                }
                else if (current is not null)
                {
                    burnedPaths.Add(current);
                    current = null;
                }
            }
            if (current is not null)
                burnedPaths.Add(current);
        }
        return new RemnantCut(burnedPaths, remnantList, position);
    }

    private static Point2D ToMm(Point2L p)
        => new Point2D(GeoUnits.ToMillimeters(p.X), GeoUnits.ToMillimeters(p.Y));

    private static bool OnBoundary(Shape sheet, Point2L a, Point2L b, long tolerance)
    {
        // An edge lies on the sheet boundary when both its ends and its midpoint are within
        // the tolerance of the same sheet edge.
        var mid = new Point2L((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        double limit = (double)tolerance * tolerance;
        foreach (var polygon in sheet.Rings)
        for (int i = 0; i < polygon.Count; i++)
        {
            var p = polygon[i];
            var q = polygon[(i + 1) % polygon.Count];
            if (DistanceSquared(a, p, q) <= limit && DistanceSquared(b, p, q) <= limit && DistanceSquared(mid, p, q) <= limit)
                return true;
        }

        return false;
    }

    private static double DistanceSquared(Point2L x, Point2L p, Point2L q)
    {
        double dx = (double)q.X - p.X, dy = (double)q.Y - p.Y;
        double length = dx * dx + dy * dy;
        // The projection is clamped to the segment; a zero-length sheet edge measures the distance
        // to its point.
        double t = length <= 0 ? 0 : Math.Clamp((((double)x.X - p.X) * dx + ((double)x.Y - p.Y) * dy) / length, 0, 1);
        double ex = p.X + t * dx - x.X, ey = p.Y + t * dy - x.Y;
        return ex * ex + ey * ey;
    }

    private sealed class GravityEntry
    {
        public NestingGravity? Gravity;
        public object? Parts;
        public NestingGravity Value;
    }

    private sealed class RemnantCutCache
    {
        public (SheetStock, NestingGravity, double, double, bool)? Key { get; set; }
        public ProjectState? State { get; set; }
        public RemnantCut? Value { get; set; }
    }

    /// <summary>
    /// The packing extent <c>UsedLength</c> covers: the farthest placement edge measured from
    /// <paramref name="gravity"/>'s end of the sheet. Null when the sheet has no placed shapes,
    /// or when a right/top extent is asked for and the sheet's stock is unknown.
    /// </summary>
    public static double? UsedExtent(ProjectState state, SheetLayout sheet, NestingGravity gravity)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(sheet);
        long sheetLength = 0;
        // Only Right and Top measure from the far wall, so only they need the stock's size.
        if (gravity.IsReversed())
        {
            var stock = state.FindSheetStock(sheet.SheetStockId);
            if (stock is null)
                return null;
            sheetLength = GeoUnits.ToInternal(gravity == NestingGravity.Right ? stock.WidthMm : stock.HeightMm);
        }
        double? found = null;
        foreach (var placement in sheet.Placements)
        {
            var shape = state.PlacedShape(placement);
            if (shape is null)
                continue;
            var bounds = shape.Bounds;
            long edge = gravity switch
            {
                NestingGravity.Left => bounds.MaxX,
                NestingGravity.Bottom => bounds.MaxY,
                NestingGravity.Right => sheetLength - bounds.MinX,
                _ => sheetLength - bounds.MinY,
            };
            double value = GeoUnits.ToMillimeters(edge);
            found = found is null ? value : Math.Max(found.Value, value);
        }
        return found;
    }

    /// <summary>
    /// A straight gravity-end offcut in millimetres from its cut position
    /// (<see cref="RemnantCut.StraightPosition"/>): the part of the stock's rectangle on the far
    /// side of the cut from <paramref name="gravity"/>'s end.
    /// </summary>
    public static (double X, double Y, double Width, double Height) StraightRemnantRect(
        SheetStock stock, NestingGravity gravity, double position)
    {
        ArgumentNullException.ThrowIfNull(stock);
        double w = stock.WidthMm, h = stock.HeightMm;
        switch (gravity)
        {
            case NestingGravity.Left:
                return (position, 0, w - position, h);
            case NestingGravity.Bottom:
                return (0, position, w, h - position);
            case NestingGravity.Right:
                // For Right and Top the position counts from the lower-left origin, as returned by
                // the mirrored cut, so the offcut starts at zero.
                return (0, 0, position, h);
            default:
                return (0, 0, w, position);
        }
    }
}
