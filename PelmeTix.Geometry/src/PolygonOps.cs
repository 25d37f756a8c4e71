using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Clipper2Lib;
using PelmeTix.Localization;

namespace PelmeTix.Geometry;

/// <summary>
/// Polygonové operace nad mnohoúhelníky a tvary.
/// </summary>
public static class PolygonOps
{
    /// <summary>
    /// Výchozí tolerance aproximace oblouků při offsetu (délka tětivy v µm, 0,1 mm).
    /// </summary>
    public const double DefaultArcTolerance = 100.0;

    /// <summary>
    /// Přepínač pro diagnostiku/tuning: zda se clip před rozdílem ořízne
    /// obdélníkem okolí subjektu (<see cref="NeighbourhoodMargin"/>).
    /// </summary>
    public static bool UseClipNeighbourhood { get; set; } =
        Environment.GetEnvironmentVariable("SN_CLIPNB") != "0";

    private static readonly bool UseBoxCover =
        Environment.GetEnvironmentVariable("SN_BOXCOVER") != "0";

    private static readonly bool CheckBoxCover =
        Environment.GetEnvironmentVariable("SN_BOXCOVER_CHECK") == "1";

    // Počet neshod BoxCover proti plnému clipu (musí zůstat 0).
    public static long BoxCoverMismatches;

    // Vzácný těžký clip by pooled instanci držel navždy i s velkou kapacitou;
    // nad tímto počtem bodů se instance do poolu nevrací.
    private const int MaxPooledPoints = 500_000;

    // Znovupoužívaná instance clipperu pro aktuální vlákno.
    [ThreadStatic]
    private static Clipper64? _threadClipper;

    [ThreadStatic]
    private static Path64? _threadPathBuffer;

    /// <summary>
    /// Pod tento počet bodů clipu se ořez na okolí neprovádí (stál by víc,
    /// než ušetří).
    /// </summary>
    private const int ClipNeighbourhoodFrom = 200;

    /// <summary>
    /// Rezerva (µm), o kterou se obdélník okolí rozšíří za bbox subjektu.
    /// </summary>
    private const long NeighbourhoodMargin = 10_000;

    /// <summary>
    /// Počet konvexních dílů jedné Minkowski–Clipper skupiny: větší zvětšuje výstup
    /// (a čas), menší navyšuje paralelní režii.
    /// </summary>
    private const int ConvolutionGroup = 4;

    /// <summary>
    /// Bezpečnostní odstup envelope za požadovaný clearance kvůli zaokrouhlení
    /// do 64bitové mřížky (µm).
    /// </summary>
    private const long EnvelopeSafety = 10;

    /* Union všech tvarů. */
    public static IReadOnlyList<Shape> Union(IEnumerable<Shape> shapes) =>
        Execute(ClipType.Union, ClipperAdapter.ToPaths64(shapes), null);

    /// <summary>
    /// Union mnoha tvarů po skupinách (default 16 per group) a pak ve stromu
    /// (ne lineárně).
    /// </summary>
    public static IReadOnlyList<Shape> UnionMany(
        IReadOnlyList<Shape> shapes, int groupSize = 16, bool parallel = true)
    {
        ArgumentNullException.ThrowIfNull(shapes);
        // Small inputs go to one direct union; empty input returns an empty array without running
        // Clipper.
        if (shapes.Count <= groupSize)
        {
            return shapes.Count == 0 ? Array.Empty<Shape>() : Union(shapes);
        }

        // The group size is at least 2, so each tree level shrinks the problem. For example, 50
        // shapes with groups of 16 gives 4 groups, then 2, then 1.
        groupSize = Math.Max(2, groupSize);
        // This is ceiling division; the last group may be short, and count below handles it.
        int groups = (shapes.Count + groupSize - 1) / groupSize;
        var level = new Paths64[groups];
        if (parallel)
        {
            Parallel.For(0, groups, DefaultScheduler, g =>
            {
                int from = g * groupSize;
                int count = Math.Min(groupSize, shapes.Count - from);
                var sub = new Paths64();
                for (int i = 0; i < count; i++)
                {
                    sub.AddRange(ClipperAdapter.ToPaths64(shapes[from + i]));
                }

                // Each group writes only its own slot in level, so the parallel loop needs no
                // locking.
                level[g] = UnionPaths(sub, null);
            });
        }
        else
        {
            for (int g = 0; g < groups; g++)
            {
                int from = g * groupSize;
                int count = Math.Min(groupSize, shapes.Count - from);
                var sub = new Paths64();
                for (int i = 0; i < count; i++)
                {
                    sub.AddRange(ClipperAdapter.ToPaths64(shapes[from + i]));
                }

                level[g] = UnionPaths(sub, null);
            }
        }

        // Strom: do level.Length == 1.
        while (level.Length > 1)
        {
            var current = level;
            // Pairs are merged per level; with an odd count the last path set is carried up
            // unchanged.
            var next = new Paths64[(current.Length + 1) / 2];
            // A level with one pair runs inline to avoid parallel overhead.
            if (parallel && next.Length > 1)
            {
                Parallel.For(0, next.Length, DefaultScheduler, i =>
                {
                    int a = 2 * i;
                    next[i] = a + 1 < current.Length ? UnionPaths(current[a], current[a + 1]) : current[a];
                });
            }
            else
            {
                for (int i = 0; i < next.Length; i++)
                {
                    int a = 2 * i;
                    next[i] = a + 1 < current.Length ? UnionPaths(current[a], current[a + 1]) : current[a];
                }
            }

            level = next;
        }

        // The last union is run again through Execute to build shapes with holes from the tree
        // output.
        return Execute(ClipType.Union, level[0], null);
    }

    /// <summary>
    /// Union posunutých tvarů bez materializace posunutých kopií: posun se
    /// aplikuje přímo při převodu do Paths64. Po skupinách a stromově jako
    /// <see cref="UnionMany"/>.
    /// </summary>
    public static IReadOnlyList<Shape> UnionManyTranslated(
        IReadOnlyList<(Shape Shape, long Dx, long Dy)> items, int groupSize = 16)
    {
        ArgumentNullException.ThrowIfNull(items);
        if (items.Count == 0)
        {
            return Array.Empty<Shape>();
        }

        // Up to groupSize items are translated into one path set and unioned once.
        if (items.Count <= groupSize)
        {
            var single = new Paths64(items.Count);
            foreach (var (shape, dx, dy) in items)
            {
                ClipperAdapter.AddTranslated(single, shape, dx, dy);
            }

            return Execute(ClipType.Union, single, null);
        }

        groupSize = Math.Max(2, groupSize);
        int groups = (items.Count + groupSize - 1) / groupSize;
        var level = new Paths64[groups];
        for (int g = 0; g < groups; g++)
        {
            int from = g * groupSize;
            int count = Math.Min(groupSize, items.Count - from);
            var sub = new Paths64(count);
            for (int i = 0; i < count; i++)
            {
                ClipperAdapter.AddTranslated(sub, items[from + i].Shape, items[from + i].Dx, items[from + i].Dy);
            }

            level[g] = UnionPaths(sub, null);
        }

        while (level.Length > 1)
        {
            var current = level;
            var next = new Paths64[(current.Length + 1) / 2];
            for (int i = 0; i < next.Length; i++)
            {
                int a = 2 * i;
                next[i] = a + 1 < current.Length ? UnionPaths(current[a], current[a + 1]) : current[a];
            }

            level = next;
        }

        return Execute(ClipType.Union, level[0], null);
    }

    /* Union dvou tvarů. */
    public static IReadOnlyList<Shape> Union(Shape a, Shape b) =>
        Execute(ClipType.Union, ClipperAdapter.ToPaths64(a), ClipperAdapter.ToPaths64(b));

    public static IReadOnlyList<Shape> Intersection(Shape a, Shape b) =>
        Execute(ClipType.Intersection, ClipperAdapter.ToPaths64(a), ClipperAdapter.ToPaths64(b));

    /* Průnik dvou množin tvarů. */
    public static IReadOnlyList<Shape> Intersection(
        IEnumerable<Shape> subject, IEnumerable<Shape> clip) =>
        Execute(ClipType.Intersection, ClipperAdapter.ToPaths64(subject), ClipperAdapter.ToPaths64(clip));

    public static IReadOnlyList<Shape> Difference(Shape subject, Shape clip) =>
        Execute(ClipType.Difference, ClipperAdapter.ToPaths64(subject), ClipperAdapter.ToPaths64(clip));

    /* Rozdíl nad množinami tvarů. */
    public static IReadOnlyList<Shape> Difference(
        IEnumerable<Shape> subject, IEnumerable<Shape> clip) =>
        Execute(ClipType.Difference, ClipperAdapter.ToPaths64(subject), ClipperAdapter.ToPaths64(clip));

    /// <summary>
    /// Rozdíl s lokálním prostorovým pre-filtrem: tvary subjektu, jejichž bbox
    /// se nepotká s bboxem žádného clipu, přejdou do výsledku beze změny.
    /// </summary>
    public static IReadOnlyList<Shape> DifferenceLocal(
        IReadOnlyList<Shape> subject, IReadOnlyList<Shape> clip)
    {
        ArgumentNullException.ThrowIfNull(clip);
        var placed = new PlacedShape[clip.Count];
        for (int i = 0; i < placed.Length; i++)
        {
            placed[i] = new PlacedShape(clip[i], 0, 0);
        }

        return DifferenceLocal(subject, placed);
    }

    /// <summary>
    /// <see cref="DifferenceLocal(IReadOnlyList{Shape}, IReadOnlyList{Shape})"/>
    /// nad posunutými clipy (<see cref="PlacedShape"/>): posun se aplikuje až
    /// při sestavení okolí, clip tvary se nekopírují.
    /// </summary>
    public static IReadOnlyList<Shape> DifferenceLocal(
        IReadOnlyList<Shape> subject, IReadOnlyList<PlacedShape> clip)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(clip);
        // With no subject or no clips the input list itself is returned, not a copy.
        if (subject.Count == 0 || clip.Count == 0)
        {
            return subject;
        }

        var clipBounds = new Box2L[clip.Count];
        Box2L union = Box2L.Empty;
        for (int i = 0; i < clip.Count; i++)
        {
            clipBounds[i] = clip[i].Bounds;
            union = union.Union(clipBounds[i]);
        }

        var outside = new List<Shape>(subject.Count);
        var inside = new List<Shape>();
        var crossedClips = new bool[clip.Count];
        foreach (var s in subject)
        {
            var b = s.Bounds;
            bool touches = false;
            // The union bbox is a quick reject before testing each clip's bbox.
            if (b.Intersects(union))
            {
                for (int i = 0; i < clipBounds.Length; i++)
                {
                    if (b.Intersects(clipBounds[i]))
                    {
                        touches = true;
                        // Every clip touching any subject shape is marked, so the shared path
                        // below uses all of them against the combined bounds.
                        crossedClips[i] = true;
                    }
                }
            }

            if (touches)
            {
                inside.Add(s);
            }
            else
            {
                outside.Add(s);
            }
        }

        // Nothing touches a clip, so the subject is returned unchanged as the same list.
        if (inside.Count == 0)
        {
            return subject;
        }

        // Více zasažených tvarů a mnoho clipů: okolí pro každý tvar zvlášť.
        if (inside.Count > 1 && clip.Count > 8)
        {
            var nearby = new List<int>(clip.Count);
            foreach (var s in inside)
            {
                var sb = s.Bounds;
                nearby.Clear();
                for (int i = 0; i < clip.Count; i++)
                {
                    if (sb.Intersects(clipBounds[i]))
                    {
                        nearby.Add(i);
                    }
                }

                // A shape fully covered by its nearby clips leaves nothing and is skipped; it is
                // neither added nor clipped.
                if (!Covered(clip, nearby, sb))
                {
                    outside.AddRange(Execute(
                        ClipType.Difference,
                        ClipperAdapter.ToPaths64(s),
                        TranslatedNeighbourhood(clip, nearby, sb)));
                }
            }

            return outside;
        }

        var crossingIndices = new List<int>(clip.Count);
        for (int i = 0; i < clip.Count; i++)
        {
            if (crossedClips[i])
            {
                crossingIndices.Add(i);
            }
        }

        var insideBounds = Box2L.Empty;
        foreach (var s in inside)
        {
            insideBounds = insideBounds.Union(s.Bounds);
        }

        // Zasažené tvary zcela zakryté clipy: rozdíl z nich nic nenechá.
        if (Covered(clip, crossingIndices, insideBounds))
        {
            return outside;
        }

        // Untouched shapes pass through unchanged while touched ones are replaced by the
        // difference result, so output order is not input order.
        outside.AddRange(Execute(
            ClipType.Difference,
            ClipperAdapter.ToPaths64(inside),
            TranslatedNeighbourhood(clip, crossingIndices, insideBounds)));
        return outside;
    }

    /// <summary>
    /// Zda je bbox subjektu zcela zakryt vybranými clipy (pak je rozdíl prázdný).
    /// Při <see cref="CheckBoxCover"/> se výsledek navíc ověří plným clipem
    /// a neshody se počítají do <see cref="BoxCoverMismatches"/>.
    /// </summary>
    private static bool Covered(IReadOnlyList<PlacedShape> placed, List<int> indices, Box2L subjectBounds)
    {
        // With the cover test off, or no candidate clips, the answer is false, so the caller
        // always runs the real difference.
        if (!UseBoxCover || indices.Count == 0 || !BoxCover.Covers(placed, indices, subjectBounds))
        {
            return false;
        }

        // In check mode the subject bbox is differenced against the same neighbourhood; any
        // leftover area means BoxCover claimed a cover that the exact clip does not confirm.
        if (CheckBoxCover)
        {
            var nb = TranslatedNeighbourhood(placed, indices, subjectBounds);
            var rect = new Paths64
            {
                new Path64
                {
                    new Point64(subjectBounds.MinX, subjectBounds.MinY),
                    new Point64(subjectBounds.MaxX, subjectBounds.MinY),
                    new Point64(subjectBounds.MaxX, subjectBounds.MaxY),
                    new Point64(subjectBounds.MinX, subjectBounds.MaxY)
                }
            };
            var full = Execute(ClipType.Difference, rect, nb);
            if (full.Count > 0)
            {
                Interlocked.Increment(ref BoxCoverMismatches);
            }
        }

        // Even on a mismatch the fast answer is returned; the check only counts and never changes
        // the result.
        return true;
    }

    /// <summary>
    /// Ořízne clip na obdélník okolí subjektu rozšířený o
    /// <see cref="NeighbourhoodMargin"/>; malé clipy vrací beze změny.
    /// </summary>
    private static Paths64 ClipToNeighbourhood(Paths64 clip, Box2L subjectBounds)
    {
        // The total counts input points across all clip paths and decides whether a rectangle
        // pre-clip is worth its cost.
        long total = 0;
        foreach (var p in clip)
        {
            total += p.Count;
        }

        if (total < ClipNeighbourhoodFrom || !UseClipNeighbourhood)
        {
            return clip;
        }

        // The margin keeps clip edges just outside the subject bbox, so cutting at the rectangle
        // cannot create edges along the subject itself.
        var rect = new Rect64(
            subjectBounds.MinX - NeighbourhoodMargin,
            subjectBounds.MinY - NeighbourhoodMargin,
            subjectBounds.MaxX + NeighbourhoodMargin,
            subjectBounds.MaxY + NeighbourhoodMargin);
        return Clipper.RectClip(rect, clip);
    }

    /// <summary>
    /// Sestaví okolí z posunutých <see cref="PlacedShape"/> clipů: kroužky mimo
    /// obdélník okolí se vynechají, kroužky celé uvnitř se jen posunou a ostatní
    /// se oříznou přes <see cref="RectClip64"/>.
    /// </summary>
    private static Paths64 TranslatedNeighbourhood(
        IReadOnlyList<PlacedShape> clip, List<int> indices, Box2L subjectBounds)
    {
        long total = 0;
        int count = 0;
        foreach (int i in indices)
        {
            var (shape, dx, dy) = clip[i];
            total += shape.Outer.Count;
            foreach (var h in shape.Holes)
            {
                total += h.Count;
            }

            count += 1 + shape.Holes.Count;
        }

        // Capacity is one path per outer and hole plus some slack, since clipping a ring may split
        // it into several paths.
        var result = new Paths64(count + 4);
        // Below ClipNeighbourhoodFrom total points, or with the switch off, every selected clip is
        // passed whole with its offset applied.
        if (total < ClipNeighbourhoodFrom || !UseClipNeighbourhood)
        {
            foreach (int i in indices)
            {
                ClipperAdapter.AddTranslated(result, clip[i].Shape, clip[i].Dx, clip[i].Dy);
            }

            return result;
        }

        var rect = new Rect64(
            subjectBounds.MinX - NeighbourhoodMargin,
            subjectBounds.MinY - NeighbourhoodMargin,
            subjectBounds.MaxX + NeighbourhoodMargin,
            subjectBounds.MaxY + NeighbourhoodMargin);
        // Prázdný obdélník okolí: není co oříznout.
        if (rect.IsEmpty())
        {
            return result;
        }

        // The scratch path is reused for every ring that needs clipping; it is cleared before each
        // fill, and RectClip's output is added to result, so buffer contents never leak into the output.
        var buffer = _threadPathBuffer ??= new Path64();

        void AddRing(Polygon ring, long dx, long dy)
        {
            // Rings with fewer than three points enclose no area and are skipped.
            if (ring.Count < 3)
            {
                return;
            }

            var rb = ring.Bounds;
            var tb = new Rect64(rb.MinX + dx, rb.MinY + dy, rb.MaxX + dx, rb.MaxY + dy);
            // Rings whose translated bounds miss the neighbourhood rectangle cannot affect the
            // difference and are dropped.
            if (!rect.Intersects(tb))
            {
                return;
            }

            // Rings wholly inside the rectangle are copied with the offset applied and skip
            // RectClip64.
            if (rect.Contains(tb))
            {
                var intact = new Path64(ring.Count);
                foreach (var p in ring.Points)
                {
                    intact.Add(new Point64(p.X + dx, p.Y + dy));
                }

                result.Add(intact);
                return;
            }

            buffer.Clear();
            foreach (var p in ring.Points)
            {
                buffer.Add(new Point64(p.X + dx, p.Y + dy));
            }

            result.AddRange(Clipper.RectClip(rect, buffer));
        }

        foreach (int i in indices)
        {
            var (shape, dx, dy) = clip[i];
            AddRing(shape.Outer, dx, dy);
            foreach (var h in shape.Holes)
            {
                AddRing(h, dx, dy);
            }
        }

        // Příliš velký buffer se na vlákně nedrží.
        if (buffer.Capacity > 100_000)
        {
            _threadPathBuffer = null;
        }

        return result;
    }

    public static IReadOnlyList<Shape> Xor(Shape a, Shape b) =>
        Execute(ClipType.Xor, ClipperAdapter.ToPaths64(a), ClipperAdapter.ToPaths64(b));

    /* Plocha průniku dvou tvarů. */
    public static double IntersectionArea(Shape a, Shape b)
    {
        // Disjoint bboxes give zero area with no clipping.
        if (!a.Bounds.Intersects(b.Bounds))
        {
            return 0;
        }

        var subject = ClipperAdapter.ToPaths64(a);
        var clip = ClipperAdapter.ToPaths64(b);
        var clipper = RentClipper();
        clipper.AddSubject(subject);
        clipper.AddClip(clip);
        var solution = new Paths64();
        clipper.Execute(ClipType.Intersection, FillRule.NonZero, solution);
        // The clipper is returned before the area is computed, because the solution does not
        // depend on it.
        ReturnClipper(clipper, subject, clip);
        // Positive area is expected for counter-clockwise output; negative values are clamped to
        // zero.
        return Math.Max(0, Clipper.Area(solution));
    }

    /// <summary>
    /// Sestaví tvary z kroužků pravidlem EvenOdd (díry určí vnoření kroužků).
    /// </summary>
    public static IReadOnlyList<Shape> BuildShapesEvenOdd(IEnumerable<Polygon> rings)
    {
        // A fresh Clipper64 is used here, not the pooled one.
        var clipper = new Clipper64();
        clipper.AddSubject(ClipperAdapter.ToPaths64(rings));
        var tree = new PolyTree64();
        // EvenOdd makes nested rings alternate solid and hole whatever their orientation.
        clipper.Execute(ClipType.Union, FillRule.EvenOdd, tree);
        return ClipperAdapter.FromPolyTree(tree);
    }

    /// <summary>
    /// Offset plošného útvaru v µm. Kladný <c>delta</c> tvar nafoukne
    /// (díry se smršťují), záporný jej stáhne (díry se rozrůstají); 0 vrátí
    /// pouze sjednocení tvaru.
    /// </summary>
    /// <param name="shape">Plošný útvar.</param>
    /// <param name="delta">Offset v µm: kladný nafoukuje, záporný stahuje.</param>
    /// <param name="join">Stylizace spoje (<see cref="OffsetJoin"/>).</param>
    /// <param name="arcTolerance">Tolerance (µm) pro aproximaci oblouku.</param>
    public static IReadOnlyList<Shape> Offset(
        Shape shape, long delta, OffsetJoin join = OffsetJoin.Round, double arcTolerance = DefaultArcTolerance) =>
        Offset(new[] { shape }, delta, join, arcTolerance);

    /* Offset listu tvarů v µm (kladný nafoukuje, záporný stahuje). */
    public static IReadOnlyList<Shape> Offset(
        IEnumerable<Shape> shapes, long delta, OffsetJoin join = OffsetJoin.Round, double arcTolerance = DefaultArcTolerance)
    {
        ArgumentNullException.ThrowIfNull(shapes);
        // A NaN tolerance is also rejected, because the check is written as not-greater-than-zero.
        if (!(arcTolerance > 0))
        {
            throw new ArgumentOutOfRangeException(nameof(arcTolerance), L.T("Tolerance musí být kladná."));
        }

        // Materializace jednou a pro delta 0 jen sjednocení.
        IReadOnlyCollection<Shape> shapeList = shapes as IReadOnlyCollection<Shape> ?? shapes.ToList();
        // Delta 0 only merges overlaps, using the union.
        if (delta == 0)
        {
            return Union(shapeList);
        }

        // U Round se delta prodlouží o toleranci oblouku.
        double joinDelta = join switch
        {
            OffsetJoin.Round => delta + Math.Sign(delta) * arcTolerance,
            OffsetJoin.Miter => delta,
            OffsetJoin.Square => delta,
            _ => throw new ArgumentOutOfRangeException(nameof(join))
        };
        // The miter limit of 2 applies only to Miter joins.
        var offsetter = new ClipperOffset(2, arcTolerance, false, false);
        offsetter.AddPaths(ClipperAdapter.ToPaths64(shapeList), ToJoinType(join), EndType.Polygon);
        var tree = new PolyTree64();
        offsetter.Execute(joinDelta, tree);
        return ClipperAdapter.FromPolyTree(tree);
    }

    /// <summary>
    /// Minkowského součet jako sjednocení konvolučních cyklů konvexních dílů
    /// s jednoduchým polygonem, po skupinách a pak stromově. Vrací <c>null</c>,
    /// pokud konvoluci některého dílu nelze sestavit.
    /// </summary>
    /// <param name="convexPieces">Konvexní díly jedné báze.</param>
    /// <param name="simple">Jednoduchá báze.</param>
    /// <param name="nonZero">Pravidlo NonZero místo Positive.</param>
    /// <param name="parallel">Paralelizace skupin i stromového sjednocení.</param>
    public static IReadOnlyList<Shape> MinkowskiSumConvolution(
        IReadOnlyList<Polygon> convexPieces, Polygon simple, bool nonZero = false, bool parallel = false)
    {
        ArgumentNullException.ThrowIfNull(convexPieces);
        ArgumentNullException.ThrowIfNull(simple);
        var paths = new Paths64(convexPieces.Count);
        foreach (var piece in convexPieces)
        {
            var cycle = MinkowskiConvolution.Cycle(piece, simple);
            // One piece whose convolution cannot be built aborts the whole sum with null; there is
            // no partial result.
            if (cycle is null)
            {
                return null;
            }

            var path = new Path64(cycle.Length);
            foreach (var p in cycle)
            {
                path.Add(new Point64(p.X, p.Y));
            }

            paths.Add(path);
        }

        // Positive by default keeps only regions wound counter-clockwise at least once; NonZero
        // also keeps negatively wound regions.
        var rule = nonZero ? FillRule.NonZero : FillRule.Positive;
        // Up to ConvolutionGroup cycles are unioned in one pass with the chosen rule and no tree
        // merge.
        if (paths.Count <= ConvolutionGroup)
        {
            var cSingle = RentClipper();
            cSingle.AddSubject(paths);
            var sSingle = new PolyTree64();
            cSingle.Execute(ClipType.Union, rule, sSingle);
            ReturnClipper(cSingle, paths, null);
            return ClipperAdapter.FromPolyTree(sSingle);
        }

        int groups = (paths.Count + ConvolutionGroup - 1) / ConvolutionGroup;
        var level = new Paths64[groups];
        if (parallel)
        {
            Parallel.For(0, groups, DefaultScheduler, g =>
            {
                // GetRange copies the group's slice into a fresh list, so parallel groups never
                // share a Paths64.
                var sub = new Paths64(paths.GetRange(g * ConvolutionGroup, Math.Min(ConvolutionGroup, paths.Count - (g * ConvolutionGroup))));
                var c = RentClipper();
                c.AddSubject(sub);
                var s = new Paths64();
                c.Execute(ClipType.Union, rule, s);
                ReturnClipper(c, sub, null);
                level[g] = s;
            });
        }
        else
        {
            for (int g = 0; g < groups; g++)
            {
                var sub = new Paths64(paths.GetRange(g * ConvolutionGroup, Math.Min(ConvolutionGroup, paths.Count - (g * ConvolutionGroup))));
                var c = RentClipper();
                c.AddSubject(sub);
                var s = new Paths64();
                c.Execute(ClipType.Union, rule, s);
                ReturnClipper(c, sub, null);
                level[g] = s;
            }
        }

        // Strom: do level.Length == 1.
        while (level.Length > 1)
        {
            var current = level;
            var next = new Paths64[(current.Length + 1) / 2];
            if (parallel && next.Length > 1)
            {
                Parallel.For(0, next.Length, DefaultScheduler, i =>
                {
                    int a = 2 * i;
                    next[i] = a + 1 < current.Length ? UnionPaths(current[a], current[a + 1]) : current[a];
                });
            }
            else
            {
                for (int i = 0; i < next.Length; i++)
                {
                    int a = 2 * i;
                    next[i] = a + 1 < current.Length ? UnionPaths(current[a], current[a + 1]) : current[a];
                }
            }

            level = next;
        }

        return Execute(ClipType.Union, level[0], null);
    }

    /// <summary>
    /// Minkowského součet dvou polygonů přes Clipper, doplněný o posunuté
    /// kopie obou polygonů.
    /// </summary>
    public static IReadOnlyList<Shape> MinkowskiSum(Polygon a, Polygon b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // Both inputs are made counter-clockwise so the closed Minkowski sum output has a
        // consistent winding.
        var pattern = ClipperAdapter.ToPath64(a.WithCounterClockwiseOrientation());
        var other = ClipperAdapter.ToPath64(b.WithCounterClockwiseOrientation());
        var sum = Clipper.MinkowskiSum(pattern, other, true);
        // Copies of each polygon, moved by the other's first vertex, fill the interior that the
        // swept edges alone may leave open.
        sum.Add(ClipperAdapter.ToPath64(a.WithCounterClockwiseOrientation().Translated(b[0].X, b[0].Y)));
        sum.Add(ClipperAdapter.ToPath64(b.WithCounterClockwiseOrientation().Translated(a[0].X, a[0].Y)));
        return Execute(ClipType.Union, sum, null);
    }

    /// <summary>
    /// Ramer–Douglas–Peuckerova simplifikace; nekladný epsilon vrátí polygon beze změny.
    /// </summary>
    public static Polygon SimplifyRdp(Polygon polygon, double epsilon)
    {
        ArgumentNullException.ThrowIfNull(polygon);
        // Zero, negative and NaN epsilon all return the same instance.
        if (!(epsilon > 0))
        {
            return polygon;
        }

        return ClipperAdapter.ToPolygon(Clipper.RamerDouglasPeucker(ClipperAdapter.ToPath64(polygon), epsilon));
    }

    /// <summary>
    /// Obálka tvaru pro nesting: vnější obrys offsetovaný o clearance
    /// (+ <see cref="EnvelopeSafety"/>), volitelně konzervativně zjednodušený;
    /// výsledek je orientovaný proti směru hodinových ručiček.
    /// </summary>
    public static Polygon NestingEnvelope(Shape shape, long clearance, double simplifyTolerance)
    {
        ArgumentNullException.ThrowIfNull(shape);
        if (clearance < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(clearance));
        }

        double toleranceAbs = Math.Max(0, simplifyTolerance);
        // Holes are dropped, so the envelope is one solid outer; EnvelopeSafety pads the clearance
        // against rounding onto the integer grid.
        var offset = ExactOffset(shape.WithoutHoles(), clearance + EnvelopeSafety);
        if (offset.Count == 0)
        {
            throw new GeometryException(L.T("Offset tvaru pro nesting nevrátil žádný výsledek."));
        }

        Polygon env;
        if (offset.Count == 1)
        {
            var cc = offset[0].Outer.WithCounterClockwiseOrientation();
            var simplified = toleranceAbs > 0 ? ConservativeSimplify(cc, toleranceAbs) : cc;
            // If simplification fails or gives zero area, the unsimplified offset outline is used.
            if (simplified is null || simplified.SignedArea2 == 0)
            {
                env = cc;
            }
            else
            {
                // Union znormalizuje zjednodušený obrys; pokud se rozpadne,
                // použije se konvexní obal.
                var unioned = Union(new[] { new Shape(simplified, null) });
                // If the union splits into more or fewer outlines, the hull of the unsimplified
                // outline replaces it; a null hull falls back to that outline.
                env = unioned.Count == 1 ? unioned[0].Outer : ConvexHull.Compute(cc.Points.ToArray()) ?? cc;
            }
        }
        else
        {
            // Offset rozpadlý na několik outer (roztříštění): hull sjednotí.
            env = ConvexHull.Compute(offset.SelectMany(s => s.Outer.Points.ToArray())) ?? offset[0].Outer;
        }

        return env.WithCounterClockwiseOrientation();
    }

    /// <summary>
    /// Offset s round joinem (<see cref="DefaultArcTolerance"/>) zpřesněný
    /// průnikem s offsetem s vysokým miter limitem; je-li průnik prázdný,
    /// vrací se samotný round offset.
    /// </summary>
    private static IReadOnlyList<Shape> ExactOffset(Shape shape, long delta)
    {
        // The round offset never falls short of the true distance, and the miter offset with a
        // large limit bounds the sharp corners; their intersection follows the miter near edges
        // and the arc at corners.
        var round = Offset(shape, delta, OffsetJoin.Round, DefaultArcTolerance);
        var precise = new ClipperOffset(1000.0, DefaultArcTolerance, false, false);
        precise.AddPaths(ClipperAdapter.ToPaths64(new[] { shape }), JoinType.Miter, EndType.Polygon);
        var tree = new PolyTree64();
        precise.Execute(delta, tree);
        var shells = ClipperAdapter.FromPolyTree(tree);
        // Both the empty-miter and empty-intersection cases fall back to the round result, so this
        // never returns empty when round is not empty.
        return shells.Count == 0 ? round : Intersection(shells, round) is { Count: > 0 } inter ? inter : round;
    }

    /// <summary>
    /// Konzervativní simplifikace: vybrané vrcholy se určí Douglas–Peuckerem,
    /// hrany mezi nimi se posunou ven tak, aby vynechané vrcholy zůstaly uvnitř,
    /// a nové vrcholy leží na průsečících posunutých hran.
    /// </summary>
    private static Polygon ConservativeSimplify(Polygon ccw, double epsilon)
    {
        var pts = ccw.Points.ToArray();
        int n = pts.Length;
        if (n < 4)
        {
            return ccw;
        }

        // Krajní body dlouhých hran (delších než 20·epsilon) se ponechají vždy.
        bool[] keep = new bool[n];
        // 400·epsilon² is the square of 20·epsilon, so squared distances are compared without a
        // square root.
        double keptLengthSq = 400.0 * epsilon * epsilon;
        for (int i = 0; i < n; i++)
        {
            if (Point2L.DistanceSquared(pts[i], pts[(i + 1) % n]) > keptLengthSq)
            {
                keep[i] = keep[(i + 1) % n] = true;
            }
        }

        // Vertex 0 and the vertex farthest from it seed the split, so there are always at least
        // two anchors.
        int anchor = 0;
        double anchorSq = -1;
        for (int i = 1; i < n; i++)
        {
            double v = Point2L.DistanceSquared(pts[0], pts[i]);
            if (v > anchorSq)
            {
                anchorSq = v;
                anchor = i;
            }
        }

        keep[0] = keep[anchor] = true;
        var stack = new Stack<(int A, int B)>();
        // Úseky mezi sousedními ponechanými vrcholy (poslední se uzavírá přes začátek).
        var anchors = Enumerable.Range(0, n).Where(i => keep[i]).ToList();
        for (int i = 0; i < anchors.Count; i++)
        {
            // The closing span adds n to its end, so indices grow past n and wrap with % n; that
            // keeps a < b for the inner loop.
            stack.Push((anchors[i], i + 1 < anchors.Count ? anchors[i + 1] : anchors[0] + n));
        }

        double epsSq = epsilon * epsilon;
        while (stack.Count > 0)
        {
            var (a, b) = stack.Pop();
            var A = pts[a % n];
            var B = pts[b % n];
            double worst = -1;
            int worstIndex = -1;
            for (int i = a + 1; i < b; i++)
            {
                double d = SegmentMath.PointSegmentDistanceSquared(pts[i % n], A, B);
                if (d > worst)
                {
                    worst = d;
                    worstIndex = i;
                }
            }

            // A span is split at its worst vertex only while that vertex is more than epsilon from
            // the chord; exact zero-distance points stay dropped.
            if (worstIndex >= 0 && worst > epsSq)
            {
                keep[worstIndex % n] = true;
                stack.Push((a, worstIndex));
                stack.Push((worstIndex, b));
            }
        }

        var indices = Enumerable.Range(0, n).Where(i => keep[i]).ToArray();
        int m = indices.Length;
        // Fewer than three kept vertices cannot form a polygon; the caller then uses the original.
        if (m < 3)
        {
            return null;
        }

        // If nothing was dropped, the input instance is returned unchanged.
        if (m == n)
        {
            return ccw;
        }

        // Vnější normály hran a posun, který pokryje vynechané vrcholy.
        var offsets = new double[m];
        var nx = new double[m];
        var ny = new double[m];
        for (int k = 0; k < m; k++)
        {
            int a = indices[k];
            int b = indices[(k + 1) % m];
            var A = pts[a];
            var B = pts[b];
            double ex = B.X - A.X, ey = B.Y - A.Y;
            double len = Math.Sqrt((ex * ex) + (ey * ey));
            // A zero-length edge keeps a zero normal and offset.
            if (len == 0)
            {
                continue;
            }

            // For a counter-clockwise ring, (ey, -ex)/len is the outward unit normal.
            nx[k] = ey / len;
            ny[k] = -ex / len;
            double maxOut = 0;
            for (int i = (a + 1) % n; i != b; i = (i + 1) % n)
            {
                double dist = ((pts[i].X - A.X) * nx[k]) + ((pts[i].Y - A.Y) * ny[k]);
                if (dist > maxOut)
                {
                    maxOut = dist;
                }
            }

            // The edge moves out far enough to cover its farthest dropped vertex plus two grid
            // units against rounding; edges with nothing outside stay put.
            offsets[k] = maxOut > 0 ? maxOut + 2.0 : 0;
        }

        // Nový vrchol leží na průsečíku posunutých sousedních hran.
        var verts = new List<Point2L>(m);
        for (int k = 0; k < m; k++)
        {
            int p = (k - 1 + m) % m;
            var cur = pts[indices[k]];
            double ao = offsets[p], bo = offsets[k];
            if (ao == 0.0 && bo == 0.0)
            {
                verts.Add(cur);
                continue;
            }

            double det = (nx[p] * ny[k]) - (ny[p] * nx[k]);
            // Below 0.05 the normals are almost parallel and the intersection would shoot far out,
            // so the vertex moves along the bisector instead.
            if (Math.Abs(det) < 0.05)
            {
                // Téměř rovnoběžné hrany: posun po ose úhlu.
                double bxx = nx[p] + nx[k], byy = ny[p] + ny[k];
                double bl = Math.Sqrt((bxx * bxx) + (byy * byy));
                if (bl < 1e-9)
                {
                    bxx = nx[k];
                    byy = ny[k];
                    bl = 1.0;
                }

                bxx /= bl;
                byy /= bl;
                // Cosine is held at 0.5 or more, so the bisector move is at most twice the larger
                // offset.
                double cosNext = Math.Max(0.5, Math.Min((bxx * nx[p]) + (byy * ny[p]), (bxx * nx[k]) + (byy * ny[k])));
                double dl = Math.Max(ao, bo) / cosNext;
                verts.Add(new Point2L((long)Math.Round(cur.X + (bxx * dl)), (long)Math.Round(cur.Y + (byy * dl))));
            }
            else
            {
                // This solves for the point whose projections on both normals equal the two
                // offsets (Cramer's rule on the 2×2 normal system).
                double t = ((ao * ny[k]) - (bo * ny[p])) / det;
                double s = ((nx[p] * bo) - (nx[k] * ao)) / det;
                verts.Add(new Point2L((long)Math.Round(cur.X + t), (long)Math.Round(cur.Y + s)));
            }
        }

        // TryCreate decides validity; a null result makes the caller use the unsimplified outline.
        return Polygon.TryCreate(verts);
    }

    /* Join -> Clipper. */
    private static JoinType ToJoinType(OffsetJoin join) => join switch
    {
        OffsetJoin.Round => JoinType.Round,
        OffsetJoin.Miter => JoinType.Miter,
        OffsetJoin.Square => JoinType.Square,
        _ => throw new ArgumentOutOfRangeException(nameof(join))
    };

    /// <summary>
    /// Parallel loops run on the default scheduler, not whatever scheduler the caller happens to be
    /// on.
    /// </summary>
    private static readonly ParallelOptions DefaultScheduler = new() { TaskScheduler = TaskScheduler.Default };

    /* Spustí klipování a převede PolyTree64 na Shape. */
    private static List<Shape> Execute(ClipType clipType, Paths64 subject, Paths64 clip)
    {
        var clipper = RentClipper();
        clipper.AddSubject(subject);
        if (clip != null)
        {
            clipper.AddClip(clip);
        }

        var tree = new PolyTree64();
        // Every Execute call uses NonZero, so overlapping inputs of the same winding merge.
        clipper.Execute(clipType, FillRule.NonZero, tree);
        ReturnClipper(clipper, subject, clip);
        return ClipperAdapter.FromPolyTree(tree);
    }

    /* Jednoduchá union dvou cest. */
    private static Paths64 UnionPaths(Paths64 subject, Paths64 clip)
    {
        var clipper = RentClipper();
        clipper.AddSubject(subject);
        if (clip != null)
        {
            clipper.AddClip(clip);
        }

        var paths = new Paths64();
        clipper.Execute(ClipType.Union, FillRule.NonZero, paths);
        ReturnClipper(clipper, subject, clip);
        return paths;
    }

    /* Vrátí pooled instanci (nebo novou) pro tento thread. */
    private static Clipper64 RentClipper()
    {
        // Rent takes the instance off the thread slot, so a nested or re-entrant call on the same
        // thread gets a fresh Clipper64 instead of clearing one still in use; the slot is refilled
        // only by ReturnClipper.
        var c = _threadClipper;
        if (c == null)
        {
            return new Clipper64();
        }

        _threadClipper = null;
        return c;
    }

    /* Uloží instanci zpět do thread-static poolu (Clear() uvolní vstupy). */
    private static void ReturnClipper(Clipper64 c, Paths64 subject, Paths64 clip)
    {
        // Clear runs before the size check so an instance dropped from the pool holds no paths
        // either; the count is over the caller's inputs, not the instance's internal capacity.
        c.Clear();
        long points = 0;
        foreach (var p in subject)
        {
            points += p.Count;
        }

        if (clip != null)
        {
            foreach (var p in clip)
            {
                points += p.Count;
            }
        }

        // Instances that processed more than MaxPooledPoints input points are left for the GC, so
        // one rare heavy clip does not pin its large buffers on the thread.
        if (points <= MaxPooledPoints)
        {
            _threadClipper = c;
        }
    }
}
