using System.Globalization;
using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf;

/// <summary>
/// Search for common lines between parts (module 20). Two contours of different parts can have
/// an equal straight section with only the kerf between them. In the output drawing that kerf is
/// replaced by a single contour, and both parts are cut together along it.
///
/// The detection has no knowledge of the contour semantics. It only works with parallel,
/// opposite straight core segments.
/// </summary>
public static class CommonLines
{
    /// <summary>
    /// Permitted distance (mm) beyond the kerf width for an edge to count as shared.
    /// It absorbs numerical error, CAD exports etc.
    /// </summary>
    public const double DistanceToleranceMm = 0.05;

    /// <summary>
    /// Shortest shared edge (mm) that is considered at all. Parts are grouped only if they have
    /// at least 30 mm in common, and shorter sections are ignored. The limit can be lowered with the
    /// SN_COMMON_MIN environment variable to check the test examples.
    /// </summary>
    public static double MinOverlapMm { get; } =
        double.TryParse(Environment.GetEnvironmentVariable("SN_COMMON_MIN"),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var mn) ? mn : 30.0;

    private const double ParallelSin = 0.002;     // akceptovaná rozdílnost směru úseků (sin úhlu)

    /// <summary>
    /// A straight core segment of one contour that is long enough to be part of a common line.
    /// <c>U</c> is the unit direction and <c>L</c> the length.
    /// </summary>
    private sealed record Line(int Contour, int Segment, Point2D P0, Point2D U, double L);

    /// <summary>
    /// A shared section between two parts, made of one core segment from each part. Both segments lie
    /// on the same straight line at the wanted distance. TA0/TA1 and TB0/TB1 are parameters
    /// *within* the given segment (0..L), in ascending order. M0/M1 are the ends of the skeleton
    /// in the middle of the kerf.
    /// </summary>
    private sealed record Shared(int A, int SegA, double TA0, double TA1,
                                 int B, int SegB, double TB0, double TB1,
                                 Point2D M0, Point2D M1);

    private static double Dot(Point2D a, Point2D b) => a.X * b.X + a.Y * b.Y;

    /// <summary>Distance of a point from a line segment.</summary>
    private static double DistanceToSegment(Point2D q, LineSegment s)
    {
        var d = s.To - s.From;
        var d2 = Dot(d, d);
        // For a degenerate segment of almost zero length, the distance is measured to its start
        // point instead of dividing by zero.
        var t = d2 > 1e-18 ? Math.Clamp(Dot(q - s.From, d) / d2, 0.0, 1.0) : 0.0;
        return (q - (s.From + d * t)).Length;
    }

    /// <summary>
    /// The connecting part between the ends of two skeleton chains. It runs from the end of the chain
    /// whose direction is <paramref name="endDir"/> to the start of the second chain, whose direction
    /// is <paramref name="startDir"/>.
    ///
    /// If the two directions intersect and the corner is within <paramref name="reach"/> of both points,
    /// the connector is an L-shape through that corner. Otherwise the points are joined
    /// <b>straight</b>.
    /// </summary>
    private static List<LineSegment> Connector(Point2D end, Point2D endDir,
                                               Point2D start, Point2D startDir, double reach)
    {
        // This is the cross product of the two directions. Near zero the directions are parallel
        // and there is no single corner, so the code falls back to a straight join.
        var den = endDir.X * startDir.Y - endDir.Y * startDir.X;
        if (Math.Abs(den) > 1e-6)
        {
            // průsečík = end + endDir*t = start + startDir*u
            var w = start - end;
            var t = (w.X * startDir.Y - w.Y * startDir.X) / den;
            var corner = end + endDir * t;
            // The L-shape is used only when the corner is close to both points. A nearly parallel
            // pair would give a corner far away, and that would add a long detour.
            if ((corner - end).Length <= reach && (corner - start).Length <= reach)
            {
                var rr = new List<LineSegment>();
                if ((corner - end).Length > 1e-6) rr.Add(new LineSegment(end, corner));
                if ((start - corner).Length > 1e-6) rr.Add(new LineSegment(corner, start));
                return rr;
            }
        }
        return (start - end).Length > 1e-6 ? [new LineSegment(end, start)] : [];
    }

    /// <summary>
    /// A group of parts cut together:
    /// - the <b>outside</b> outline of the whole group (CCW),
    /// - the <b>inner</b> loops left between the parts (CW),
    /// - the common cut <see cref="Lines"/> running along the kerf skeletons,
    /// - the kerf width used for the detection.
    /// </summary>
    public sealed record Group(IReadOnlyList<int> Members, Contour Outline,
                               IReadOnlyList<Contour> InnerLoops, IReadOnlyList<Contour> Lines, double GapMm);

    /// <summary>
    /// Finds all groups of parts with common lines. <paramref name="outers"/> holds the outside
    /// contours of the parts, before the knife kerf. An index in <see cref="Group.Members"/> is an
    /// index into this collection.
    /// </summary>
    public static List<Group> Find(IReadOnlyList<Contour> outers, double gapMm)
    {
        ArgumentNullException.ThrowIfNull(outers);
        // A negative kerf width is treated as zero, so edges that touch directly still match.
        var gap = Math.Max(0.0, gapMm);

        // closed outside contours turned CCW
        var ccw = outers.Select(c => c.IsClosed && !c.IsCounterClockwise ? c.Reversed() : c).ToList();

        // candidate straight core segments of each contour, together with their bounding boxes
        var lines = new List<Line>[ccw.Count];
        var bounds = new (double minX, double minY, double maxX, double maxY)[ccw.Count];
        for (int i = 0; i < ccw.Count; i++)
        {
            lines[i] = [];
            var bb = ccw[i].Bounds;
            bounds[i] = (bb.MinX, bb.MinY, bb.MaxX, bb.MaxY);
            if (!ccw[i].IsClosed) continue;
            var segs = ccw[i].Segments;
            for (int s = 0; s < segs.Count; s++)
            {
                if (segs[s] is not LineSegment ls) continue;
                var d = ls.To - ls.From;
                var len = d.Length;
                // A segment shorter than MinOverlapMm can never give a long enough overlap, so it
                // is dropped before the pair search.
                if (len < MinOverlapMm) continue;
                lines[i].Add(new Line(i, s, ls.From, d * (1.0 / len), len));
            }
        }
        var tol = gap + DistanceToleranceMm;

        var shared = new List<Shared>();
        for (int i = 0; i < ccw.Count; i++)
        for (int j = i + 1; j < ccw.Count; j++)
        {
            // Pairs whose bounding boxes are farther apart than the kerf plus tolerance cannot
            // share an edge and are skipped before the quadratic segment test.
            if (bounds[i].minX > bounds[j].maxX + tol || bounds[j].minX > bounds[i].maxX + tol ||
                bounds[i].minY > bounds[j].maxY + tol || bounds[j].minY > bounds[i].maxY + tol) continue;
            foreach (var a in lines[i])
            {
                var n = new Point2D(a.U.Y, -a.U.X);   // normála k úseku
                foreach (var b in lines[j])
                {
                    var dot = a.U.X * b.U.X + a.U.Y * b.U.Y;
                    var cr = a.U.X * b.U.Y - a.U.Y * b.U.X;
                    // The segments must point in opposite directions, as the edges of two touching
                    // CCW contours do. A dot product above -0.99 or a sine above ParallelSin means
                    // the edges are not antiparallel enough to count as shared.
                    if (dot > -0.99 || Math.Abs(cr) > ParallelSin) continue;
                    var b1 = b.P0 + b.U * b.L;
                    var da0 = Dot(b.P0 - a.P0, n);
                    var da1 = Dot(b1 - a.P0, n);
                    // Both end points of B must lie at the kerf distance on the outward normal of
                    // A, so segments that only cross or touch at one end are rejected. With a 2 mm
                    // kerf, B is accepted only between 1.95 and 2.05 mm from A's line.
                    if (Math.Abs(da0 - gap) > DistanceToleranceMm || Math.Abs(da1 - gap) > DistanceToleranceMm) continue;
                    // interval overlap, intersect with both segments
                    var t0 = Math.Max(0.0, Dot(b1 - a.P0, a.U));
                    var t1 = Math.Min(a.L, Dot(b.P0 - a.P0, a.U));
                    if (t1 - t0 < MinOverlapMm) continue;
                    var m0 = a.P0 + a.U * t0;
                    var m1 = a.P0 + a.U * t1;
                    // The shared interval is mapped back onto B from the two end points on A, so
                    // the ends swap. The clamp keeps the values inside B when rounding pushes a
                    // point just past B's ends.
                    var u0 = Math.Clamp(Dot(m1 - b.P0, b.U), 0.0, b.L);   // the same interval in B
                    var u1 = Math.Clamp(Dot(m0 - b.P0, b.U), 0.0, b.L);
                    // skeleton in the middle of the kerf, about gap/2 from both contours
                    var h = (da0 + da1) / 4.0;
                    shared.Add(new Shared(i, a.Segment, t0, t1, j, b.Segment, u0, u1,
                                          m0 + n * h, m1 + n * h));
                }
            }
        }

        var res = new List<Group>();
        if (shared.Count == 0) return res;

        // skupiny = souvislé komponenty (union-find přes dvojice ze společných hran)
        var parent = Enumerable.Range(0, ccw.Count).ToArray();
        // This is the union-find root lookup with path halving. Each step points a node at its
        // grandparent, so repeated lookups stay short.
        static int Find(int[] p, int x) { while (p[x] != x) x = p[x] = p[p[x]]; return x; }
        foreach (var s in shared) parent[Find(parent, s.A)] = Find(parent, s.B);

        // Only parts that occur in at least one shared section form a group. Parts with no common
        // line are never passed to Build.
        foreach (var grp in Enumerable.Range(0, ccw.Count).Where(i => shared.Any(s => s.A == i || s.B == i))
                                      .GroupBy(i => Find(parent, i)))
        {
            var members = grp.ToList();
            // Every shared section joins its two parts, so A's root alone is enough to select the
            // sections of this group.
            var groupShared = shared.Where(s => Find(parent, s.A) == grp.Key).ToList();
            var built = Build(ccw, members, groupShared, gap);
            if (built != null) res.Add(built);
            else if (Environment.GetEnvironmentVariable("SN_DBG_COMMON") == "1")
                Console.Error.WriteLine($"DBG společný řez: skupina {members.Count} dílů nesestavena ({Fail})");
        }
        return res;
    }

    /// <summary>
    /// Finds the groups with common lines in one layout, and for each placement the index of its
    /// group (-1 means no common line). The first contour of each part, transformed by its placement,
    /// is used. <c>CommonLineGapMm</c> is the kerf width.
    /// </summary>
    public static (IReadOnlyList<Group> Groups, int[] GroupOfPlacement) ForSheet(ProjectState state, SheetLayout sheet)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(sheet);
        var none = new int[sheet.Placements.Count];
        Array.Fill(none, -1);
        // Without common-line cutting, or with fewer than two placements, every placement stays at
        // -1 and no groups are returned.
        if (!state.Technology.CommonLineCutting || sheet.Placements.Count < 2)
            return ([], none);
        var contours = sheet.Placements
            .Select(p => state.FindPart(p.PartId)?.Geometry.TransformedContours(p).FirstOrDefault()
                         ?? new Contour([], false))
            .ToList();
        var groups = Find(contours, state.Technology.CommonLineGapMm);
        for (int g = 0; g < groups.Count; g++)
            foreach (var m in groups[g].Members) none[m] = g;
        return (groups, none);
    }

    /// <summary>
    /// Tells whether a point lies on the outline, within half the kerf plus the tolerance.
    /// </summary>
    internal static bool OnOutline(Point2D p, Contour outline, double gap)
        => outline.Nearest(p).Item4 <= gap / 2.0 + DistanceToleranceMm + 0.01;

    /// <summary>
    /// Sestaví rozšířené kontury pro jednu skupinu. <c>null</c> → skupinu se nepodařilo sestavit
    /// – drawing pak zůstane beze změny.
    /// </summary>
    private static Group? Build(List<Contour> ccw, List<int> members, List<Shared> shared, double gap)
    {
        // Per-segment intervals that are shared with another part. They are cut out of the part's
        // contour; the rest of the contour is kept.
        var intervals = new Dictionary<(int member, int seg), List<(double t0, double t1)>>();
        foreach (var s in shared)
        {
            void Mark(int c, int seg, double t0, double t1)
            {
                if (!intervals.TryGetValue((c, seg), out var l)) intervals[(c, seg)] = l = [];
                l.Add((Math.Min(t0, t1), Math.Max(t0, t1)));
            }
            Mark(s.A, s.SegA, s.TA0, s.TA1);
            Mark(s.B, s.SegB, s.TB0, s.TB1);
        }

        var pieces = new List<CurveSegment>();
        foreach (var c in members)
        foreach (var (seg, k) in ccw[c].Segments.Select((s, k) => (s, k)))
        {
            // segments without a shared interval are kept whole, the others lose the shared parts
            if (seg is not LineSegment ls || !intervals.TryGetValue((c, k), out var ivs)) { pieces.Add(seg); continue; }
            var d = ls.To - ls.From; var len = d.Length; var dir = d * (1.0 / len);
            var pos = 0.0;
            // The intervals are handled in order of their start. Keeping pos as the maximum end so
            // far means that overlapping intervals from several neighbours remove their union only
            // once.
            foreach (var iv in ivs.OrderBy(x => x.t0))
            {
                // Pieces of 0.01 mm or less between intervals are not kept, so slivers do not
                // break the chaining later.
                if (iv.t0 - pos > 0.01) pieces.Add(new LineSegment(ls.From + dir * pos, ls.From + dir * iv.t0));
                pos = Math.Max(pos, iv.t1);
            }
            if (len - pos > 0.01) pieces.Add(new LineSegment(ls.From + dir * pos, ls.To));
        }

        // kerf skeletons of the shared sections
        var mids = shared.Select(sh => new LineSegment(sh.M0, sh.M1)).ToList();

        // a point is near a skeleton when it lies within half the kerf plus the tolerance
        var offset = gap / 2.0 + DistanceToleranceMm + 0.01;
        bool NearMid(Point2D q) => mids.Any(m => DistanceToSegment(q, m) <= offset);

        // Short leftover segments across the kerf, with both ends near a skeleton, are dropped
        // before chaining. If the chain does not close without them, everything is chained again,
        // and as a last resort the outlines are united.
        var keeping = gap > 0 ? pieces.Where(pc => pc is not LineSegment ls || ls.Length > gap + 0.1 + 0.01 ||
                                                   !NearMid(ls.From) || !NearMid(ls.To)).ToList() : pieces;
        // Ends removed across the kerf may be apart by as much as the diagonal of a gap-by-gap
        // square, so the join distance allows gap·√2 plus tolerance.
        var chainDist = gap * Math.Sqrt(2) + 0.1 + 0.01;
        var loops = Chain(keeping, chainDist);
        // If keeping and pieces are the same list, the first attempt already used all pieces, so a
        // second identical attempt is skipped.
        loops ??= ReferenceEquals(keeping, pieces) ? null : Chain(pieces, chainDist);
        loops ??= UnionLoops(ccw, members, gap);
        if (loops == null) return null;
        var outers = loops.Where(l => l.IsCounterClockwise).ToList();
        // A group must merge into exactly one outside outline. More than one CCW loop means the
        // parts did not fuse, and the group is left unbuilt.
        if (outers.Count != 1) { Fail = $"vnějších obrysů {outers.Count}, vnitřních {loops.Count - outers.Count}"; return null; }

        // all remaining loops are inner loops between the parts
        var inLoops = loops.Where(l => !l.IsCounterClockwise).ToList();

        return new Group(members, outers[0], inLoops, ChainLines(shared, gap, outers[0]), gap);
    }

    /// <summary>Řetězí koncové body do uzavřených kontur.</summary>
    /// <returns><c>null</c> → v některém místě se nenatahuje, kontura se tak nedá srůst.</returns>
    private static List<Contour>? Chain(List<CurveSegment> pieces, double join)
    {
        if (pieces.Count == 0) { Fail = "bez kusů"; return null; }
        var used = new bool[pieces.Count];
        var result = new List<Contour>();
        for (int start = 0; start < pieces.Count; start++)
        {
            if (used[start]) continue;
            used[start] = true;
            var chain = new List<CurveSegment> { pieces[start] };
            for (int guard = 0; ; guard++)
            {
                // Each step uses up one piece, so more steps than the number of pieces means the
                // walk is going round without closing.
                if (guard > pieces.Count + 1) { Fail = "cyklus"; return null; }
                var end = chain[^1].End;
                var want = Tangent(chain[^1], true);      // na konci chce navázat v tomto směru
                int bestI = -1; double bestGap = double.MaxValue, bestAngle = double.MaxValue;
                bool closing = false;
                for (int i = 0; i < pieces.Count; i++)
                {
                    var close = i == start;
                    if (used[i] && !close) continue;
                    // The starting piece may close the loop only after at least one other piece
                    // has been added. This stops a single piece from closing on itself.
                    if (close && chain.Count < 2) continue;
                    var d = (pieces[i].Start - end).Length;
                    if (d > join) continue;
                    // Candidates are chosen by the distance first. The turning angle only decides
                    // between candidates at the same distance.
                    var dir = d > 1e-6 ? (pieces[i].Start - end) * (1.0 / d) : Tangent(pieces[i], false);
                    var angle = Math.Atan2(want.X * dir.Y - want.Y * dir.X, Dot(want, dir));
                    // Distances within 1e-4 count as equal. The smallest signed turning angle then
                    // wins, which means the sharpest right turn is preferred.
                    if (d < bestGap - 1e-4 || (Math.Abs(d - bestGap) <= 1e-4 && angle < bestAngle))
                    { bestI = i; bestGap = d; bestAngle = angle; closing = close; }
                }
                if (bestI < 0) { Fail = $"nenavazuje u ({end.X:0.###}; {end.Y:0.###})"; return null; }   // nevazuje – obrysy o mezeře nesrostou
                // a gap within the tolerance is bridged by a straight segment
                if (bestGap > 1e-6) chain.Add(new LineSegment(end, pieces[bestI].Start));
                if (closing) break;
                used[bestI] = true; chain.Add(pieces[bestI]);
            }
            // consecutive collinear segments are merged back into one
            result.Add(new Contour(MergeCollinear(chain), true));
        }
        return result;
    }

    /// <summary>
    /// A fallback for the case where <see cref="Chain"/> does not close. The outlines of the group's
    /// parts are grown by half the kerf plus the tolerance and united. The union is then shrunk back,
    /// which bridges the gaps between the parts. If the union is not a single shape, the group
    /// is not built.
    /// </summary>
    private static List<Contour>? UnionLoops(List<Contour> ccw, List<int> members, double gap)
    {
        var parts = members.Select(m => ccw[m].ToPolygon(ParallelSin, true)).OfType<Polygon>()
                           .Select(p => new Shape(p, null)).ToList();
        if (parts.Count != members.Count) { Fail = "obrys dílu"; return null; }
        // This is at least one internal unit, so that rounding never turns the precision into
        // zero.
        var pU = Math.Max(1L, GeoUnits.ToInternal(ParallelSin));
        var off = GeoUnits.ToInternal(gap / 2.0 + DistanceToleranceMm);
        var joined = PolygonOps.Offset(parts, off, OffsetJoin.Round, pU);
        // The shrink is 2·pU less than the growth, so the bridges between parts survive the
        // shrinking and do not split apart again.
        joined = PolygonOps.Offset(joined, -(off - 2 * pU), OffsetJoin.Round, pU);
        if (joined.Count != 1) { Fail = $"sjednocení {joined.Count} tvarů"; return null; }
        return [ToContour(joined[0].Outer, true), .. joined[0].Holes.Select(h => ToContour(h, false))];
    }

    private static Contour ToContour(Polygon polygon, bool ccw)
    {
        var pts = polygon.Points.ToArray().Select(p => new Point2D(GeoUnits.ToMillimeters(p.X), GeoUnits.ToMillimeters(p.Y))).ToList();
        var segs = new List<CurveSegment>();
        for (int k = 0; k < pts.Count; k++)
        {
            var a = pts[k]; var b = pts[(k + 1) % pts.Count];
            if ((b - a).Length > 1e-9) segs.Add(new LineSegment(a, b));
        }
        var c = new Contour(MergeCollinear(segs), true);
        return c.IsCounterClockwise == ccw ? c : c.Reversed();
    }

    /// <summary>Směr úseku konce/začátku (normalizovaný; <c>End</c> = konec, jinak začátek).</summary>
    private static Point2D Tangent(CurveSegment s, bool end)
    {
        var d = LxdsExporter.PointAndTangent(s, end ? 1 : 0).Item2;
        var l = d.Length;
        return l > 1e-12 ? d * (1.0 / l) : new Point2D(1, 0);
    }

    /// <summary>
    /// Sloučí sousední navazující <b>kolineární</b> úseky (<see cref="Collinear"/> – a
    /// zároveň navazují).
    /// </summary>
    private static List<CurveSegment> MergeCollinear(List<CurveSegment> segs)
    {
        var res = new List<CurveSegment>();
        foreach (var s in segs)
        {
            if (res.Count > 0 && res[^1] is LineSegment a && s is LineSegment b && Collinear(a, b))
                res[^1] = new LineSegment(a.From, b.To);
            else res.Add(s);
        }
        // Uzavřený obrys: poslední úsek sloučit s prvním
        while (res.Count > 2 && res[^1] is LineSegment last && res[0] is LineSegment first && Collinear(last, first))
        {
            res[0] = new LineSegment(last.From, first.To);
            res.RemoveAt(res.Count - 1);
        }
        return res;
    }

    private static bool Collinear(LineSegment a, LineSegment b)
    {
        var da = a.To - a.From; var db = b.To - b.From;
        var la = da.Length; var lb = db.Length;
        // A segment of almost zero length counts as collinear with anything, so merging absorbs
        // it.
        if (la < 1e-9 || lb < 1e-9) return true;
        if ((a.To - b.From).Length > 1e-6) return false;
        // The direction must also agree, shown by a positive dot product. Otherwise a segment that
        // doubles back would be merged into a single line.
        return Math.Abs(da.X * db.Y - da.Y * db.X) / (la * lb) < 1e-6 && Dot(da, db) > 0;
    }

    /// <summary>
    /// Chains the kerf skeletons of the shared sections into open common cut lines. Chaining starts
    /// preferably at a skeleton end on the group outline. Neighbouring skeletons within the join
    /// distance are linked by <see cref="Connector"/>s.
    /// </summary>
    private static List<Contour> ChainLines(List<Shared> shared, double gap, Contour outline)
    {
        var segs = shared.Select(s => new LineSegment(s.M0, s.M1)).Where(s => s.Length > 1e-6).ToList();
        // vzdálenost, na kterou (znova) gap-tolerantně navazují koncové body skeletů
        var join = gap + 0.1 + 0.01;
        var used = new bool[segs.Count];

        // natahuje chain[0] resp. chain[^1] dál o navazující skelety
        void Extend(List<LineSegment> chain, bool forward)
        {
            while (true)
            {
                var pos = forward ? chain[^1].To : chain[0].From;
                var dir = forward ? Dir(chain[^1]) : Dir(chain[0]) * -1.0;
                int best = -1; bool bestRev = false; double bestScore = double.MaxValue;
                for (int i = 0; i < segs.Count; i++)
                {
                    if (used[i]) continue;
                    foreach (var rev in new[] { false, true })
                    {
                        var c = rev ? (LineSegment)segs[i].Reversed() : segs[i];
                        var d = ((forward ? c.From : c.To) - pos).Length;
                        if (d > join) continue;
                        var cd = forward ? Dir(c) : Dir(c) * -1.0;
                        // vzdálenost napojení plus silná penalizace za změnu směru
                        var score = d + (1.0 - Dot(dir, cd)) * 10.0;
                        if (score < bestScore) { bestScore = score; best = i; bestRev = rev; }
                    }
                }
                if (best < 0) return;
                used[best] = true;
                var seg = bestRev ? (LineSegment)segs[best].Reversed() : segs[best];
                // the skeletons are linked by a connector (an L-shape or a straight segment)
                if (forward)
                {
                    chain.AddRange(Connector(pos, Dir(chain[^1]), seg.From, Dir(seg), join));
                    chain.Add(seg);
                }
                else
                {
                    // When extending backwards, the connector runs from the new skeleton's end to
                    // the chain's current start. Both are then put at the front, the connector
                    // first and the skeleton in front of it.
                    var pre = Connector(seg.To, Dir(seg), pos, Dir(chain[0]), join);
                    chain.InsertRange(0, pre);
                    chain.Insert(0, seg);
                }
            }
        }

        var loops = new List<Contour>();
        while (true)
        {
            // start = a skeleton endpoint on the outline; only when there is none do we start
            // at any unused skeleton
            int first = -1;
            for (int i = 0; i < segs.Count && first < 0; i++)
                if (!used[i] && (OnOutline(segs[i].From, outline, gap) || OnOutline(segs[i].To, outline, gap))) first = i;
            for (int i = 0; i < segs.Count && first < 0; i++) if (!used[i]) first = i;
            if (first < 0) break;
            used[first] = true;
            // orient it so that it starts on the outline
            var s = OnOutline(segs[first].From, outline, gap) || !OnOutline(segs[first].To, outline, gap)
                ? segs[first] : (LineSegment)segs[first].Reversed();
            var chain = new List<LineSegment> { s };
            Extend(chain, true);
            if (!OnOutline(chain[0].From, outline, gap))
            {
                Extend(chain, false);                                          // natáhnout i začátek
                // If the chain still does not start on the outline but ends on it, the whole chain
                // is reversed with each segment flipped, so the cut starts at the group's edge.
                if (!OnOutline(chain[0].From, outline, gap) && OnOutline(chain[^1].To, outline, gap))
                    chain = [.. chain.AsEnumerable().Reverse().Select(x => (LineSegment)x.Reversed())]; // začít na obrysu
            }
            loops.Add(new Contour(MergeCollinear(chain.Cast<CurveSegment>().ToList()), false));
        }
        return loops;
    }

    private static Point2D Dir(LineSegment s)
    {
        var d = s.To - s.From;
        var l = d.Length;
        return l > 1e-12 ? d * (1.0 / l) : new Point2D(1, 0);
    }

    /// <summary>
    /// Fail holds the reason for the last failed build on each thread. It is only read for the
    /// debug output.
    /// </summary>
    [ThreadStatic]
    private static string? Fail;
}
