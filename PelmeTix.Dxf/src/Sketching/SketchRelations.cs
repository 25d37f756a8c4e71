using PelmeTix.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelmeTix.Dxf.Sketching
{
    /// <summary>
    /// Sketch relations — IntelliSketch / "Sketcher Assistant" behaviour:
    /// detection (what two drawn elements imply) and the pick→constraint algorithm
    /// that turns what you clicked into the constraint you meant.
    /// </summary>
    public static class SketchRelations
    {
        /// <summary>A coincident point may lie on at most this many curves.</summary>
        private const int MaxCurvesPerPoint = 4;

        // ---------------------------------------------------------- detection

        /// <summary>
        /// The relations the geometry implies — coincidences, concentric, tangency,
        /// horizontal / vertical, points on curves, midpoints, equal radius and
        /// perpendicular.
        /// <paramref name="scope"/> restricts detection to entities involving the given
        /// ids.
        /// </summary>
        public static List<SketchConstraint> Infer(
            Sketch sketch, IReadOnlyCollection<Guid>? scope, InferOptions opt)
        {
            ISet<Guid>? inScope = scope == null ? null : scope as ISet<Guid> ?? scope.ToHashSet();
            bool InScope(Guid id) => inScope == null || inScope.Contains(id);
            var geo = sketch.Entities.Where(SketchRefs.IsGeometry).ToList();
            var result = new List<SketchConstraint>();

            // coincidence / concentric: cluster all endpoints and centers together and
            // join everything that lands on the same place. Centres join distinctly,
            // so two circles end up concentric rather than coincident.
            var keys = new List<KeyPoint>();
            foreach (var e in geo)
            {
                // Degenerate lines are left out because both of their ends sit at the same place
                // and would glue unrelated neighbours together.
                if (e is SketchLine l && l.Length < 1e-12)
                    continue;
                foreach (var key in SketchRefs.KeyPoints(e))
                {
                    var p = SketchRefs.Point(e, key.Role);
                    if (p != null) keys.Add(new KeyPoint(key, p.Value));
                }
            }
            // A cluster of n points yields n - 1 chained relations (0–1, 1–2, …) rather than every
            // pair, which is enough to tie them together without redundant constraints for the
            // solver.
            foreach (var grp in Cluster(keys, opt.Tolerance))
            {
                if (grp.Count < 2) continue;
                // Only join up what is being shown — filtering a cluster apart would
                // drop "these points are the same point" from the solve silently.
                if (!grp.Any(k => InScope(k.Ref.Entity))) continue;
                if (opt.Coincident || opt.Concentric)
                    for (int i = 1; i < grp.Count; i++)
                    {
                        var a = grp[i - 1].Ref;
                        var b = grp[i].Ref;
                        // Two key points of the same element, such as both ends of a closed arc,
                        // would form a self-relation, so they are skipped. The chain then has a
                        // gap there.
                        if (a.Entity == b.Entity) continue;
                        if (a.Role == PointRole.Center && b.Role == PointRole.Center)
                        {
                            if (opt.Concentric)
                                result.Add(new SketchConstraint(ConstraintKind.Concentric)
                                {
                                    E1 = a.Entity,
                                    E2 = b.Entity
                                });
                        }
                        else if (opt.Coincident)
                        {
                            result.Add(new SketchConstraint(ConstraintKind.Coincident)
                            {
                                P1 = a,
                                P2 = b
                            });
                        }
                    }

                // Tangency: two curves meeting at one point, headings parallel there.
                if (opt.Tangent)
                {
                    var curvePoints = grp.Where(k => k.Ref.Role != PointRole.Center).ToList();
                    for (int i = 0; i < curvePoints.Count; i++)
                        for (int j = i + 1; j < curvePoints.Count; j++)
                        {
                            var a = sketch.Find(curvePoints[i].Ref.Entity);
                            var b = sketch.Find(curvePoints[j].Ref.Entity);
                            if (a.Id == b.Id) continue;
                            if (a is SketchLine && b is SketchLine) continue;
                            var da = Direction(a, curvePoints[i].P);
                            var db = Direction(b, curvePoints[j].P);
                            if (da == null || db == null) continue;
                            // Both headings are unit vectors, so their cross product is the sine
                            // of the angle between them. Parallel and antiparallel headings both
                            // pass, so a curve reversing into another still counts as tangent. Two
                            // lines are skipped earlier because for them this would be
                            // collinearity.
                            var x = da.Value;
                            var y = db.Value;
                            if (Math.Abs(x.X * y.Y - x.Y * y.X) > opt.AngleTolerance) continue;
                            result.Add(new SketchConstraint(ConstraintKind.Tangent)
                            { E1 = a.Id, E2 = b.Id });
                        }
                }
            }

            // per-entity: horizontal / vertical, and point-on-curve
            foreach (var e in geo)
            {
                if (!InScope(e.Id)) continue;
                if (opt.HorizontalVertical && e is SketchLine l && l.Length > 1e-9)
                {
                    var d = l.B - l.A;
                    // The tolerance is scaled by length, so it bounds the sine of the tilt rather
                    // than the raw offset. A 100-unit line with angle tolerance 1e-3 may drift 0.1
                    // in Y and still be horizontal.
                    var tol = opt.AngleTolerance * l.Length;
                    if (Math.Abs(d.Y) <= tol)
                        result.Add(new SketchConstraint(ConstraintKind.Horizontal) { E1 = l.Id });
                    else if (Math.Abs(d.X) <= tol)
                        result.Add(new SketchConstraint(ConstraintKind.Vertical) { E1 = l.Id });
                }
                if ((opt.PointOnCurve || opt.Midpoint) && InScope(e.Id))
                    foreach (var key in SketchRefs.KeyPoints(e))
                    {
                        if (key.Role == PointRole.Center) continue;
                        var p = SketchRefs.Point(e, key.Role);
                        if (p == null) continue;
                        int found = 0;
                        foreach (var o in geo)
                        {
                            if (o.Id == e.Id) continue;
                            if (o.DistanceTo(p.Value) > opt.Tolerance) continue;
                            // A point that already touches one of the other element's own key
                            // points is a coincidence, handled by the cluster pass, so no
                            // point-on-curve is proposed for it.
                            if (SketchRefs.KeyPoints(o).Any(k =>
                                    (SketchRefs.Point(o, k.Role) is Point2D q) &&
                                    (q - p.Value).Length <= opt.Tolerance)) continue;
                            // midpoint first, so a point that qualifies for both comes
                            // out as a Midpoint rather than a mere PointOnCurve
                            if (opt.Midpoint && (o is SketchLine || o is SketchArc))
                            {
                                var mid = SketchRefs.Point(o, PointRole.Mid);
                                if (mid != null && (mid.Value - p.Value).Length <= opt.Tolerance)
                                {
                                    result.Add(new SketchConstraint(ConstraintKind.Midpoint)
                                    {
                                        P1 = key,
                                        E1 = o.Id
                                    });
                                    // Stops after MaxCurvesPerPoint curves, so a point in a dense
                                    // crossing does not spawn an unbounded number of relations.
                                    if (++found >= MaxCurvesPerPoint) break;
                                    continue;
                                }
                            }
                            if (opt.PointOnCurve)
                            {
                                result.Add(new SketchConstraint(ConstraintKind.PointOnCurve)
                                {
                                    P1 = key,
                                    E1 = o.Id
                                });
                                if (++found >= MaxCurvesPerPoint) break;
                            }
                        }
                    }
            }

            // equal radius
            if (opt.EqualRadius)
            {
                var circles = geo.Where(e => InScope(e.Id) && e is SketchCircle or SketchArc).ToList();
                for (int i = 0; i < circles.Count; i++)
                    for (int j = i + 1; j < circles.Count; j++)
                        if (Math.Abs(RadiusOf(circles[i]) - RadiusOf(circles[j])) <= opt.Tolerance)
                        {
                            result.Add(new SketchConstraint(ConstraintKind.Equal)
                            {
                                E1 = circles[i].Id,
                                E2 = circles[j].Id
                            });
                            // Only the first equal partner of each circle is taken. Equal circles
                            // form a chain i→j→k…, which is enough to make them all equal without
                            // redundant pairs.
                            break;
                        }
            }

            // perpendicular: two lines meeting at a corner.
            // Only where a corner exists — perpendicularity asserted between lines
            // that never meet is noise.
            if (opt.Perpendicular)
            {
                // The list is copied because Perpendicular relations are appended to result inside
                // the loop. Only coincident endpoints of two lines, meaning a real corner, are
                // considered.
                foreach (var c in result.Where(c => c.Kind == ConstraintKind.Coincident).ToList())
                {
                    if (sketch.Find(c.P1!.Value.Entity) is not SketchLine a) continue;
                    if (sketch.Find(c.P2!.Value.Entity) is not SketchLine b) continue;
                    var da = a.B - a.A;
                    var db = b.B - b.A;
                    // The denominator is floored at 1e-12 so that a zero-length line cannot divide
                    // by zero.
                    var cos = (da.X * db.X + da.Y * db.Y) / Math.Max(1e-12, da.Length * db.Length);
                    // A perpendicular relation is left out when either line is already horizontal
                    // or vertical. The two axis relations together already fix the right angle, so
                    // adding it would be redundant.
                    bool already = result.Any(x =>
                        x.Kind is ConstraintKind.Horizontal or ConstraintKind.Vertical &&
                        (x.E1 == a.Id || x.E1 == b.Id));
                    if (Math.Abs(cos) <= opt.AngleTolerance && !already)
                        result.Add(new SketchConstraint(ConstraintKind.Perpendicular)
                        {
                            E1 = a.Id,
                            E2 = b.Id
                        });
                }
            }

            return result;
        }

        private static double RadiusOf(SketchEntity e)
            => e is SketchCircle c ? c.Radius : e is SketchArc a ? a.Radius : 0;

        /// <summary>Tangent heading of a curve at a point — unit vector — or null where it has none.</summary>
        private static Point2D? Direction(SketchEntity e, Point2D at)
        {
            if (e is SketchLine l && l.Length > 1e-12)
                return (l.B - l.A) * (1.0 / l.Length);
            if (e is SketchArc a)
            {
                var d = at - a.Center;
                double len = d.Length;
                // An arc's heading at a point is its radius vector turned a quarter turn, (-y, x)
                // over the length. A point at the arc's centre has no heading, so null is returned
                // and the pair is skipped.
                return len < 1e-12 ? null : new Point2D(-d.Y / len, d.X / len);
            }
            return null;
        }

        /// <summary>Group key points that sit on the same place (grid hashing).</summary>
        private static List<List<KeyPoint>> Cluster(List<KeyPoint> points, double tol)
        {
            // Cells are twice the tolerance wide, so any two points within tolerance fall in the
            // same or a neighbouring cell. The 3×3 scan below then never misses a pair. With
            // tolerance 0.01 the cell is 0.02, and a point at x = 0.019 lands in cell 0 while one
            // at 0.021 lands in cell 1, which is still scanned. The floor of 1e-9 keeps a zero
            // tolerance from dividing by zero.
            double cell = Math.Max(tol, 1e-9) * 2;
            var grid = new Dictionary<(long, long), List<int>>();
            for (int i = 0; i < points.Count; i++)
            {
                var c = Cell(points[i].P);
                if (!grid.TryGetValue(c, out var l)) grid[c] = l = new();
                l.Add(i);
            }
            var parent = Enumerable.Range(0, points.Count).ToArray();
            // Union-find with path halving: each step points a node at its grandparent, so
            // repeated lookups stay short.
            int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
            (long, long) Cell(Point2D p) => ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell));

            for (int i = 0; i < points.Count; i++)
            {
                var (cx, cy) = Cell(points[i].P);
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        if (grid.TryGetValue((cx + dx, cy + dy), out var list))
                            foreach (var j in list)
                            {
                                // Each unordered pair is tested once. Clusters are transitive, so
                                // a chain of points each within tolerance of the next joins into
                                // one group even if its ends lie further apart.
                                if (j <= i) continue;
                                if ((points[i].P - points[j].P).Length > tol) continue;
                                int ri = Find(i), rj = Find(j);
                                if (ri != rj) parent[ri] = rj;
                            }
            }
            return Enumerable.Range(0, points.Count)
                .GroupBy(Find).Select(g => g.Select(i => points[i]).ToList()).ToList();
        }

        // -------------------------------------------- automatic & on-demand use

        /// <summary>Default inference options.</summary>
        public static InferOptions Topology { get; } = new();

        /// <summary>Live, while you draw: the defaults plus points on curves and midpoints.</summary>
        public static InferOptions IntelliSketch { get; } = new()
        {
            PointOnCurve = true,
            Midpoint = true
        };

        /// <summary>On demand, for the Sketcher Assistant: points on curves and midpoints, with its own tolerances.</summary>
        public static InferOptions Assistant { get; } = new()
        {
            PointOnCurve = true,
            Midpoint = true,
            Tolerance = 1e-3,
            AngleTolerance = 1.7e-4
        };

        /// <summary>
        /// The relations the drawn geometry implies and that are not yet on the sketch —
        /// the single rule behind both IntelliSketch (new geometry) and the Sketcher
        /// Assistant (the selection). Coincidences and concentricity already implied by
        /// the sketch's own relations are not proposed again.
        /// <paramref name="opt"/> picks what to infer.
        /// </summary>
        public static List<SketchConstraint> Missing(
            Sketch sketch, IReadOnlyCollection<Guid> scope, InferOptions opt)
        {
            var inferred = Infer(sketch, scope, opt);

            // Treat relations the person already made as facts before judging new ones:
            // two points already constrained to meet are the same point wherever they
            // are drawn, so "proposing" that they meet again adds nothing — it conflicts.
            // Without this, snapping a line end to a rectangle over and over grows
            // coincidences until the solver gives up with "redundant constraint".
            var parent = new Dictionary<SketchPointRef, SketchPointRef>();
            SketchPointRef Find(SketchPointRef t)
            {
                // Points that were never joined are not in the map and are their own root. Join
                // always points a root at another root, so this walk ends.
                while (parent.TryGetValue(t, out var u) && u != t)
                    t = u;
                return t;
            }
            void Join(SketchPointRef a, SketchPointRef v)
            {
                var ra = Find(a);
                var rb = Find(v);
                if (ra != rb)
                    parent[ra] = rb;
            }
            // Existing coincident and concentric relations are merged first, so an inferred pair
            // that is already connected, even indirectly through a chain, counts as implied.
            foreach (var c in sketch.Constraints)
            {
                if (c.Kind == ConstraintKind.Coincident && c.P1 != null && c.P2 != null)
                    Join(c.P1.Value, c.P2.Value);
                if (c.Kind == ConstraintKind.Concentric && c.E1 != null && c.E2 != null)
                    Join(new SketchPointRef(c.E1.Value, PointRole.Center),
                        new SketchPointRef(c.E2.Value, PointRole.Center));
            }

            var result = new List<SketchConstraint>();
            var seen = new HashSet<(ConstraintKind, SketchPointRef?, SketchPointRef?, Guid?, Guid?)>();
            // For the remaining kinds, duplicates are caught by their order-free key, both against
            // the sketch and against earlier inferred relations.
            foreach (var c in sketch.Constraints) seen.Add(KeyOf(c));
            foreach (var c in inferred)
            {
                if (c.Kind == ConstraintKind.Coincident)
                {
                    if (Find(c.P1!.Value) == Find(c.P2!.Value)) continue;
                    // A newly accepted coincidence is joined as well, so two inferred relations
                    // cannot close the same loop twice within one pass.
                    Join(c.P1.Value, c.P2!.Value);
                }
                else if (c.Kind == ConstraintKind.Concentric)
                {
                    var ca = new SketchPointRef(c.E1!.Value, PointRole.Center);
                    var cb = new SketchPointRef(c.E2!.Value, PointRole.Center);
                    if (Find(ca) == Find(cb)) continue;
                    Join(ca, cb);
                }
                else if (!seen.Add(KeyOf(c)))
                    continue;
                result.Add(c);
            }
            return result;
        }

        /// <summary>A constraint's identity, irrespective of pick order.</summary>
        private static (ConstraintKind, SketchPointRef?, SketchPointRef?, Guid?, Guid?) KeyOf(SketchConstraint c)
        {
            static int CmpGuid(Guid? l, Guid? m) =>
                l == null ? (m == null ? 0 : -1) : (m == null ? 1 : l.Value.CompareTo(m.Value));
            static int CmpPoint(SketchPointRef? o, SketchPointRef? p) =>
                o == null || p == null
                    ? (o == null ? (p == null ? 0 : -1) : 1)
                    : o.Value.Entity.CompareTo(p.Value.Entity) is var q && q != 0 ? q : o.Value.Role.CompareTo(p.Value.Role);
            // Both the points and the entities are sorted, so picks A,B and B,A give the same key.
            // A null sorts before any value.
            var (a, b) = CmpPoint(c.P1, c.P2) <= 0 ? (c.P1, c.P2) : (c.P2, c.P1);
            var (d, e) = CmpGuid(c.E1, c.E2) <= 0 ? (c.E1, c.E2) : (c.E2, c.E1);
            return (c.Kind, a, b, d, e);
        }

        /// <summary>Two constraints say the same thing, regardless of pick order.</summary>
        public static bool Same(SketchConstraint a, SketchConstraint b) =>
            a.Kind == b.Kind
            && (Eq(a.P1, a.P2, b.P1, b.P2) && Eq(a.E1, a.E2, b.E1, b.E2));

        internal static bool Eq<T>(T? x1, T? x2, T? y1, T? y2) where T : struct =>
            (Equals(x1, y1) && Equals(x2, y2)) || (Equals(x1, y2) && Equals(x2, y1));

        /// <summary>
        /// Adds the relations newly created geometry implies, as IntelliSketch infers them.
        /// </summary>
        public static Sketch AutoRelate(Sketch sketch, IReadOnlyCollection<Guid> created)
            => created.Count == 0 ? sketch : sketch.AddConstraints(Missing(sketch, created, IntelliSketch));

        /// <summary>
        /// Sketcher Assistant: find every missing relation and apply it, so a sketch
        /// arrives at standard topology to the limits of entity selection. Runs over
        /// the whole sketch; <paramref name="scope"/> only limits which elements the
        /// added relations must involve. <paramref name="options"/> chooses how much
        /// the Assistant infers — null means the full Assistant.
        /// </summary>
        public static Sketch Assist(
            Sketch sketch, IReadOnlyCollection<Guid> scope, InferOptions? options, out int added)
        {
            var found = Missing(sketch, scope, options ?? Assistant);
            added = found.Count;
            return sketch.AddConstraints(found);
        }

        // --------------------------------------------------------- pick → constraint

        /// <summary>How many picks a constraint kind takes before it is inferred.</summary>
        /// <remarks>
        /// Horizontal and vertical take a single line, or two points: a first pick on
        /// a point waits for a second one.
        /// </remarks>
        public static int PicksNeeded(ConstraintKind kind, RelatePick? first)
            => kind switch
            {
                ConstraintKind.Horizontal or ConstraintKind.Vertical => first is { Point: null } ? 1 : 2,
                ConstraintKind.Symmetric => 3,
                ConstraintKind.Fix => 1,
                _ => 2,
            };

        /// <summary>
        /// Returns the sketch with the constraint applied (and re-solved), or null with
        /// <paramref name="error"/> set explaining why the picks don't make sense.
        /// </summary>
        public static Sketch? Create(
            Sketch sketch, ConstraintKind kind, IReadOnlyList<RelatePick> picks, out string? error)
        {
            error = null;
            var c = Build(sketch, kind, picks, out error);
            if (c == null) return null;
            if (sketch.Constraints.Any(x => Same(x, c)))
            {
                error = L.T("Tato vazba už existuje.");
                return null;
            }
            // The sketch is re-solved straight away, so a relation that cannot be satisfied comes
            // back as null with the solver's error instead of being kept.
            var withC = sketch.AddConstraint(c);
            // the first pick is the part the sketch coordinates refer to; the rest move
            var req = new SolveRequest
            {
                AnchorEntities = new HashSet<Guid> { picks[0].Entity },
                KeepLengths = true
            };
            for (int i = 1; i < picks.Count; i++)
                req.FreeDirection.Add(picks[i].Entity);
            // a horizontal / vertical relation may also turn the first pick
            if (kind is ConstraintKind.Horizontal or ConstraintKind.Vertical)
                req.FreeDirection.Add(picks[0].Entity);
            return SketchSolver.Solve(withC, req, out error);
        }

        private static SketchConstraint? Build(
            Sketch sketch, ConstraintKind kind, IReadOnlyList<RelatePick> picks, out string? error)
        {
            error = null;
            SketchEntity? Ent(int i) => i < picks.Count ? sketch.Find(picks[i].Entity) : null;
            bool IsLine(int i) => Ent(i) is SketchLine;
            bool IsCircular(int i) => Ent(i) is SketchCircle or SketchArc;

            switch (kind)
            {
                case ConstraintKind.Coincident:
                    // pick a point, then a point (coincidence) or a line / circle (point on curve)
                    if (picks.Count == 2 && picks[0].Point is { } a1)
                    {
                        // A second pick on a line's Mid handle means "to the middle of that line",
                        // so it becomes a Midpoint relation, not a coincidence with a point.
                        if (picks[1].Point is { Role: PointRole.Mid } m && picks[0].Entity != picks[1].Entity)
                            return new SketchConstraint(ConstraintKind.Midpoint)
                            {
                                P1 = a1,
                                E1 = m.Entity
                            };
                        if (picks[1].Point is { } b && picks[1].Point!.Value.Role != PointRole.Mid
                            && picks[0].Entity != picks[1].Entity)
                            return new SketchConstraint(ConstraintKind.Coincident) { P1 = a1, P2 = b };
                        // When the second pick is an element rather than a point, the first point
                        // is put on that curve.
                        if (picks[0].Entity != picks[1].Entity && Ent(1) != null)
                            return new SketchConstraint(ConstraintKind.PointOnCurve)
                            {
                                P1 = a1,
                                E1 = picks[1].Entity
                            };
                    }
                    break;

                case ConstraintKind.Midpoint:
                    // the point first, then the line or arc
                    if (picks.Count == 2 && picks[0].Point is { } mp
                        && Ent(1) is SketchLine or SketchArc)
                        return new SketchConstraint(ConstraintKind.Midpoint)
                        {
                            P1 = mp,
                            E1 = picks[1].Entity
                        };
                    break;

                case ConstraintKind.Horizontal or ConstraintKind.Vertical:
                    if (picks.Count == 1 && IsLine(0))
                        return new SketchConstraint(kind) { E1 = picks[0].Entity };
                    if (picks.Count == 2 && picks[0].Point is { } p1 && picks[1].Point is { } p2)
                        return new SketchConstraint(kind) { P1 = p1, P2 = p2 };
                    break;

                case ConstraintKind.Parallel or ConstraintKind.Perpendicular or ConstraintKind.Collinear:
                    if (picks.Count == 2 && IsLine(0) && IsLine(1) && picks[0].Entity != picks[1].Entity)
                        return new SketchConstraint(kind)
                        {
                            E1 = picks[0].Entity,
                            E2 = picks[1].Entity
                        };
                    break;

                case ConstraintKind.Tangent:
                    if (picks.Count == 2 && (IsCircular(0) || IsCircular(1))
                        && Ent(0) != null && Ent(1) != null && picks[0].Entity != picks[1].Entity)
                        return new SketchConstraint(kind)
                        {
                            E1 = picks[0].Entity,
                            E2 = picks[1].Entity
                        };
                    break;

                case ConstraintKind.Equal:
                    if (picks.Count == 2 && picks[0].Entity != picks[1].Entity)
                    {
                        if (IsLine(0) && IsLine(1))
                            return new SketchConstraint(kind) { E1 = picks[0].Entity, E2 = picks[1].Entity };
                        if (IsCircular(0) && IsCircular(1))
                            return new SketchConstraint(kind) { E1 = picks[0].Entity, E2 = picks[1].Entity };
                    }
                    break;

                case ConstraintKind.Concentric:
                    if (picks.Count == 2 && IsCircular(0) && IsCircular(1) && picks[0].Entity != picks[1].Entity)
                        return new SketchConstraint(kind)
                        {
                            E1 = picks[0].Entity,
                            E2 = picks[1].Entity
                        };
                    break;

                case ConstraintKind.Symmetric:
                    // two symmetric points and the line of symmetry
                    if (picks.Count == 3 && picks[0].Point is { } s1 && picks[1].Point is { } s2
                        && IsLine(2))
                        return new SketchConstraint(kind)
                        {
                            P1 = s1,
                            P2 = s2,
                            E1 = picks[2].Entity
                        };
                    break;

                case ConstraintKind.Fix:
                    if (picks.Count == 1 && Ent(0) != null)
                        return new SketchConstraint(kind) { E1 = picks[0].Entity };
                    break;
            }

            error = kind switch
            {
                ConstraintKind.Coincident => L.T("Spojit: klikněte na bod a pak na druhý bod nebo čáru."),
                ConstraintKind.Parallel or ConstraintKind.Perpendicular or ConstraintKind.Collinear =>
                    L.T("Vyberte dvě různé úsečky."),
                ConstraintKind.Tangent => L.T("Vyberte úsečku a kruh / oblouk, nebo dva kruhy / oblouky."),
                ConstraintKind.Equal => L.T("Vyberte dvě úsečky, nebo dva kruhy / oblouky."),
                ConstraintKind.Concentric => L.T("Vyberte dva kruhy / oblouky."),
                ConstraintKind.Symmetric => L.T("Symetricky: dva body a osa souměrnosti (úsečka)."),
                ConstraintKind.Horizontal or ConstraintKind.Vertical => L.T("Vyberte úsečku, nebo dva body."),
                ConstraintKind.Midpoint => L.T("Vyberte bod a pak úsečku nebo oblouk."),
                _ => L.T("Tyto prvky nejde takto vázat."),
            };
            return null;
        }

        // ------------------------------------------------------------- presentation

        /// <summary>Czech name of a constraint kind, for the Relace panel.</summary>
        public static string Describe(ConstraintKind kind) => kind switch
        {
            ConstraintKind.Coincident => L.T("Spojit"),
            ConstraintKind.PointOnCurve => L.T("Bod na čáře"),
            ConstraintKind.Horizontal => L.T("Vodorovně"),
            ConstraintKind.Vertical => L.T("Svisle"),
            ConstraintKind.Parallel => L.T("Rovnoběžně"),
            ConstraintKind.Perpendicular => L.T("Kolmo"),
            ConstraintKind.Collinear => L.T("Kolineárně"),
            ConstraintKind.Tangent => L.T("Tečně"),
            ConstraintKind.Equal => L.T("Shodně"),
            ConstraintKind.Concentric => L.T("Soustředně"),
            ConstraintKind.Midpoint => L.T("Střed úsečky"),
            ConstraintKind.Symmetric => L.T("Symetricky"),
            ConstraintKind.Fix => L.T("Zámek"),
            _ => kind.ToString(),
        };

        /// <summary>Where to draw a constraint's glyph, offset from what it names, so it can be picked.</summary>
        public static Point2D? GlyphPosition(Sketch sketch, SketchConstraint c, double offset)
        {
            Point2D? At(Guid? id, double along)
            {
                if (id == null) return null;
                var e = sketch.Find(id.Value);
                if (e is SketchLine l && l.Length > 1e-12)
                {
                    var d = (l.B - l.A) * (1.0 / l.Length);
                    var n = new Point2D(-d.Y, d.X);
                    return l.A + (l.B - l.A) * along + n * offset;
                }
                if (e is SketchCircle cc)
                    return SketchMath.Polar(cc.Center, cc.Radius + offset, Math.PI / 4 + along);
                if (e is SketchArc a)
                    return SketchMath.Polar(a.Center, a.Radius + offset, a.StartAngle + a.SweepAngle * along);
                return null;
            }
            switch (c.Kind)
            {
                case ConstraintKind.Coincident or ConstraintKind.PointOnCurve or ConstraintKind.Midpoint:
                    // The glyph is set diagonally off the point, so it does not cover the point
                    // handle.
                    return c.P1 is { } pr ? SketchRefs.Point(sketch, pr) is { } gp ? gp + new Point2D(offset * 0.7, offset * 0.7) : null : null;
                case ConstraintKind.Symmetric:
                    return c.P1 is { } sa && c.P2 is { } sb
                        && SketchRefs.Point(sketch, sa) is { } s1
                        && SketchRefs.Point(sketch, sb) is { } s2
                        ? new Point2D((s1.X + s2.X) / 2, (s1.Y + s2.Y) / 2)
                            + new Point2D(offset, offset)
                        : null;
                case ConstraintKind.Horizontal or ConstraintKind.Vertical:
                    if (c.E1 == null && c.P1 is { } hp && c.P2 is { } hq
                        && SketchRefs.Point(sketch, hp) is { } a1
                        && SketchRefs.Point(sketch, hq) is { } a2)
                        return new Point2D((a1.X + a2.X) / 2, (a1.Y + a2.Y) / 2);
                    return c.E1 != null ? At(c.E1, 0.5) : null;
                default:
                    // Relations between two elements are drawn at 30% along the first element.
                    // This keeps them off the 50% spot used by single-element glyphs, so the
                    // markers do not stack.
                    return At(c.E1, c.Kind is ConstraintKind.Tangent or ConstraintKind.Concentric
                        or ConstraintKind.Equal or ConstraintKind.Parallel
                        or ConstraintKind.Perpendicular or ConstraintKind.Collinear ? 0.3 : 0.5);
            }
        }

        /// <summary>An endpoint or centre of an element, and where it lies.</summary>
        private readonly record struct KeyPoint(SketchPointRef Ref, Point2D P);
    }
}
