/*
 * Moves sketch geometry so that it satisfies constraints and dimension values. Each line, circle
 * and arc is packed into one flat vector of numbers (line: two endpoints; circle: centre and
 * radius; arc: centre, radius, start and end angle), with a weight per number. Constraints,
 * dimensions and request targets become residual equations over that vector. A damped
 * least-squares solver drives the residuals to zero, one independent group of variables at a time.
 * Solve tries several sets of extra holding equations from the strictest to the loosest, then
 * Apply writes the vector back and Follow moves the dimension annotations. The same equations also
 * serve for binding, pruning, violation checks, redundancy and degrees of freedom.
 */
using PelmeTix.Geometry;
using PelmeTix.Localization;

namespace PelmeTix.Dxf.Sketching;

/// <summary>Řeší parametry náčrtu tak, aby vyhovovaly vazbám a kótám.</summary>
public static partial class SketchSolver
{
    /// <summary>
    /// Largest residual accepted as satisfied. SolveSystem uses it to skip groups that already
    /// hold, and SolveGroup uses it to accept a result when it stops improving or runs out of
    /// iterations.
    /// </summary>
    public const double Tolerance = 1e-8;

    /// <summary>
    /// Weights divide each variable's step in SolveGroup: a variable with weight w moves about 1/w
    /// as much as one with weight 1. This weight makes anchored geometry nearly immovable.
    /// </summary>
    private const double AnchorWeight = 1e6;
    /// <summary>
    /// Applied in Layout.Add to every variable of construction-layer geometry, so that geometry
    /// yields less than regular geometry.
    /// </summary>
    private const double ConstructionWeight = 1e3;
    /// <summary>
    /// Applied in Solve to every variable of entities listed in request.StiffEntities.
    /// </summary>
    private const double StiffWeight = 1e3;
    /// <summary>
    /// Given to circle and arc radii in Layout.Add, so the solver prefers moving centres and
    /// endpoints over resizing.
    /// </summary>
    private const double RadiusWeight = 1e4;

    /// <summary>
    /// Only geometry that Layout.Add accepted is in Map, so ids of other entities give false.
    /// </summary>
    private static bool Has(Layout lay, Guid id) => lay.Map.ContainsKey(id);

    /// <summary>The reference names a point the entity in the layout has (a line has no centre).</summary>
    private static bool ValidRef(Layout lay, SketchPointRef? r) =>
        r is { } p && lay.Map.TryGetValue(p.Entity, out var e) && SketchRefs.Point(e.Entity, p.Role) is not null;

    /// <summary>
    /// True when the dimension is tied to geometry the solver can drive: its point references (or a
    /// point and a line), its circle or arc, or the two lines of an angle.
    /// </summary>
    public static bool IsBound(Sketch sketch, SketchDimension d)
    {
        // Resolves the point against the sketch itself, not a Layout, so a binding check needs no
        // variable vector.
        bool Ok(SketchPointRef? r) => r is { } p && SketchRefs.Point(sketch, p) is not null;
        // True only when the id is present and the sketch entity it finds is of type T.
        bool Is<T>(Guid? id) => id is { } i && sketch.Find(i) is T;
        // An Aligned dimension without Ref2 is a point-to-line distance. Every kind not listed
        // (Horizontal, Vertical, two-point Aligned and others) needs both point references to
        // resolve.
        return d.Kind switch
        {
            DimensionKind.Radius or DimensionKind.Diameter => Is<SketchCircle>(d.Target) || Is<SketchArc>(d.Target),
            DimensionKind.Angle => Is<SketchLine>(d.Target) && Is<SketchLine>(d.Target2),
            DimensionKind.Aligned when d.Ref2 is null => Ok(d.Ref1) && Is<SketchLine>(d.Target),
            _ => Ok(d.Ref1) && Ok(d.Ref2),
        };
    }

    /// <summary>
    /// Lists the indices of every variable the point's position depends on. This must match
    /// PointFn, because the numeric Jacobian only probes the listed variables. A line's Start uses
    /// its first two slots, End the next two, and any other role (such as Mid) all four. An arc
    /// endpoint depends on the centre, the radius and its own angle slot.
    /// </summary>
    private static int[] PointVars(Layout lay, SketchPointRef r)
    {
        var e = lay.Map[r.Entity].Entity;
        var o = lay.Map[r.Entity].Off;
        return e switch
        {
            SketchLine => r.Role == PointRole.Start ? [o, o + 1]
                : r.Role == PointRole.End ? [o + 2, o + 3] : [o, o + 1, o + 2, o + 3],
            SketchCircle => [o, o + 1],
            SketchArc => r.Role switch
            {
                PointRole.Center => [o, o + 1],
                PointRole.Start => [o, o + 1, o + 2, o + 3],
                PointRole.End => [o, o + 1, o + 2, o + 4],
                _ => [o, o + 1, o + 2, o + 3, o + 4]
            },
            _ => [o, o + 1, o + 2, o + 3, o + 4]
        };
    }

    /// <summary>
    /// Builds a function that reads the point's position from any variable vector, so the same
    /// reference can be evaluated at trial positions during the solve. For an arc's other roles the
    /// angle is the mean of the start and end angles: with angles 0 and π it is π/2, giving centre
    /// + (0, r).
    /// </summary>
    private static Func<double[], Point2D> PointFn(Layout lay, SketchPointRef r)
    {
        // Map holds the entity together with the index of its first variable.
        var (e, o) = lay.Map[r.Entity];
        return e switch
        {
            SketchLine => r.Role == PointRole.Start ? x => new Point2D(x[o], x[o + 1])
                : r.Role == PointRole.End ? x => new Point2D(x[o + 2], x[o + 3])
                : x => new Point2D((x[o] + x[o + 2]) / 2, (x[o + 1] + x[o + 3]) / 2),
            SketchCircle => x => new Point2D(x[o], x[o + 1]),
            SketchArc => r.Role switch
            {
                PointRole.Center => x => new Point2D(x[o], x[o + 1]),
                PointRole.Start => x => new Point2D(x[o] + x[o + 2] * Math.Cos(x[o + 3]), x[o + 1] + x[o + 2] * Math.Sin(x[o + 3])),
                PointRole.End => x => new Point2D(x[o] + x[o + 2] * Math.Cos(x[o + 4]), x[o + 1] + x[o + 2] * Math.Sin(x[o + 4])),
                _ => x => { var a = (x[o + 3] + x[o + 4]) / 2;
                           return new Point2D(x[o] + x[o + 2] * Math.Cos(a), x[o + 1] + x[o + 2] * Math.Sin(a)); }
            },
            _ => x => { var a = (x[o + 3] + x[o + 4]) / 2;
                       return new Point2D(x[o] + x[o + 2] * Math.Cos(a), x[o + 1] + x[o + 2] * Math.Sin(a)); }
        };
    }

    /// <summary>
    /// Concatenates the index lists and drops repeats, keeping first-seen order. Two points of the
    /// same line therefore share their slots once in an equation's Vars.
    /// </summary>
    private static int[] Union(params int[][] sets) => sets.SelectMany(s => s).Distinct().ToArray();

    /// <summary>Rovnice – pro výpočet vektoru zbytků, Jakobiánu i ověření.</summary>
    private sealed class Eq { public required int[] Vars; public required Func<double[], double> F; }

    /// <summary>
    /// Flat variable vector X and weight vector W, plus Map from entity id to the entity and the
    /// offset of its first slot. Offsets add up in insertion order: a line added first gets offset
    /// 0 and takes four slots, so a circle added next starts at offset 4.
    /// </summary>
    private sealed class Layout
    {
        /// <summary>
        /// Id to entity and offset. Every other helper reads slot positions from here.
        /// </summary>
        public readonly Dictionary<Guid, (SketchEntity Entity, int Off)> Map = new();
        /// <summary>
        /// Initial variable values taken from the entities' current geometry.
        /// </summary>
        public readonly List<double> X = new();
        /// <summary>
        /// One weight per slot in X, always grown in step with X.
        /// </summary>
        public readonly List<double> W = new();

        /// <summary>
        /// Appends the entity's numbers to X and matching weights to W, then records where they
        /// start.
        /// </summary>
        public void Add(SketchEntity e)
        {
            // The entity's slots begin at the current end of X.
            var off = X.Count;
            switch (e)
            {
                case SketchLine l:
                    X.AddRange(new[] { l.A.X, l.A.Y, l.B.X, l.B.Y });
                    W.AddRange(new[] { 1.0, 1.0, 1.0, 1.0 });
                    break;
                case SketchCircle c:
                    // A circle takes three slots: centre x, centre y and radius.
                    X.AddRange(new[] { c.Center.X, c.Center.Y, c.Radius });
                    W.AddRange(new[] { 1.0, 1.0, RadiusWeight });
                    break;
                case SketchArc a:
                    // The arc stores an absolute end angle instead of its sweep, so each endpoint
                    // depends on only one angle slot. Apply turns it back into a sweep as end
                    // minus start.
                    X.AddRange(new[] { a.Center.X, a.Center.Y, a.Radius, a.StartAngle, a.StartAngle + a.SweepAngle });
                    // An angle change Δθ moves an endpoint by about r·Δθ. Weighting the angle by
                    // r² makes its cost in the weighted step comparable to the squared endpoint
                    // displacement; e.g. r = 10 gives weight 100. The floor of 1 keeps small arcs
                    // at least as stiff as coordinates.
                    var aw = Math.Max(1, a.Radius * a.Radius);
                    W.AddRange(new[] { 1.0, 1.0, RadiusWeight, aw, aw });
                    break;
                default:
                    // Other entity kinds get no slots and no Map entry, so every lookup treats
                    // them as absent.
                    return;
            }
            // Multiplies only this entity's slots, from off to the end of W, by
            // ConstructionWeight.
            if (e.Layer == SketchLayer.Construction)
                for (var i = off; i < W.Count; i++) W[i] *= ConstructionWeight;
            Map[e.Id] = (e, off);
        }
    }

    /// <summary>
    /// False for a null id, an id that is not in the layout, or a non-line entity.
    /// </summary>
    private static bool IsLine(Layout lay, Guid? id) => id != null && lay.Map.TryGetValue(id.Value, out var e)
                                                         && e.Entity is SketchLine;

    /// <summary>
    /// True only for a circle or an arc present in the layout.
    /// </summary>
    private static bool IsRound(Layout lay, Guid? id) => id != null && lay.Map.TryGetValue(id.Value, out var e)
                                                         && e.Entity is SketchCircle or SketchArc;

    /// <summary>
    /// Two equations, the x difference and the y difference, over the union of both points' slots.
    /// Both are zero only when the points coincide.
    /// </summary>
    private static void Coincident(List<Eq> eqs, Layout lay, SketchPointRef p, SketchPointRef q)
    {
        var fp = PointFn(lay, p);
        var fq = PointFn(lay, q);
        var v = Union(PointVars(lay, p), PointVars(lay, q));
        eqs.Add(new Eq { Vars = v, F = x => fp(x).X - fq(x).X });
        eqs.Add(new Eq { Vars = v, F = x => fp(x).Y - fq(x).Y });
    }

    /// <summary>
    /// A line's four endpoint slots.
    /// </summary>
    private static int[] LineVars(Layout lay, Guid id)
    {
        var o = lay.Map[id].Off;
        return [o, o + 1, o + 2, o + 3];
    }

    /// <summary>
    /// Centre and radius slots only. For an arc this leaves out the two angle slots, which these
    /// equations do not read.
    /// </summary>
    private static int[] RoundVars(Layout lay, Guid id)
    {
        var o = lay.Map[id].Off;
        return [o, o + 1, o + 2];
    }

    /// <summary>
    /// Every slot of the entity: 4 for a line, 3 for a circle, otherwise 5 (an arc).
    /// </summary>
    private static int[] AllVars(Layout lay, Guid id)
    {
        var (e, o) = lay.Map[id];
        var n = e is SketchLine ? 4 : e is SketchCircle ? 3 : 5;
        return Enumerable.Range(o, n).ToArray();
    }

    /// <summary>Úsečka jako dva koncové body z vektoru proměnných.</summary>
    private static (Point2D A, Point2D B) LineOf(double[] x, int o) => (new(x[o], x[o + 1]), new(x[o + 2], x[o + 3]));
    /// <summary>
    /// The z component of the 2D cross product. It is signed, so it tells which side of a direction
    /// a vector lies on.
    /// </summary>
    private static double Cross(Point2D a, Point2D b) => a.X * b.Y - a.Y * b.X;
    private static double Dot(Point2D a, Point2D b) => a.X * b.X + a.Y * b.Y;
    private static double Len(Point2D a) => Math.Sqrt(a.X * a.X + a.Y * a.Y);
    /// <summary>
    /// Floors the length at 1e-12, so dividing by a collapsed line's length stays finite.
    /// </summary>
    private static double SafeLen(Point2D a) => Math.Max(Len(a), 1e-12);

    /// <summary>Bod ležící na přímce (kolmá vzdálenost) nebo na kružnici/oblouku (vzdálenost od středu).</summary>
    private static void PointOnCurve(List<Eq> eqs, Layout lay, SketchPointRef p, Guid curve)
    {
        // The point function is built once; the curve's offset is read at each evaluation through
        // o.
        var fp = PointFn(lay, p);
        var o = lay.Map[curve].Off;
        // For a line the residual is the signed perpendicular distance. A = (0,0), B = (2,0), P =
        // (1,3) gives cross 2·3 − 0·1 = 6, divided by length 2, so 3. The line is treated as
        // infinite.
        if (IsLine(lay, curve))
        {
            eqs.Add(new Eq
            {
                Vars = Union(PointVars(lay, p), LineVars(lay, curve)),
                F = x =>
                {
                    var (A, B) = LineOf(x, o);
                    return Cross(B - A, fp(x) - A) / SafeLen(B - A);
                }
            });
            return;
        }
        // For a circle or arc the residual is the distance from the centre minus the radius. The
        // arc's angles are not read, so a point satisfies it anywhere on the full circle.
        eqs.Add(new Eq
        {
            Vars = Union(PointVars(lay, p), RoundVars(lay, curve)),
            F = x => Len(fp(x) - new Point2D(x[o], x[o + 1])) - x[o + 2]
        });
    }

    /// <summary>
    /// Average stored length of the given lines, at least 1. It turns dimensionless sine or cosine
    /// residuals into length-like units. Lines of 10 and 30 give 20. A non-line id adds nothing to
    /// the sum but still counts in the divisor.
    /// </summary>
    private static double Scale(Layout lay, params Guid[] lines)
    {
        double l = 0;
        foreach (var id in lines)
            if (lay.Map[id].Entity is SketchLine s) l += s.Length;
        return Math.Max(1, l / Math.Max(1, lines.Length));
    }

    /// <summary>
    /// Appends this constraint's equations and returns true, or returns false when the kind is not
    /// handled or its references do not resolve in the layout. Prune and Violated treat false as a
    /// broken constraint. x0 is the starting vector, used to choose sides and branches that the
    /// geometry already has.
    /// </summary>
    private static bool AddConstraint(List<Eq> eqs, Layout lay, SketchConstraint c, double[] x0)
    {
        switch (c.Kind)
        {
            case ConstraintKind.Coincident when ValidRef(lay, c.P1) && ValidRef(lay, c.P2): Coincident(eqs, lay, c.P1!.Value, c.P2!.Value); return true;

            // The curve only needs to be in the layout. A line takes the distance branch, and
            // anything else takes the round branch.
            case ConstraintKind.PointOnCurve when ValidRef(lay, c.P1) && c.E1 is { } bp && Has(lay, bp):
                PointOnCurve(eqs, lay, c.P1!.Value, bp); return true;

            // A line id in E1 takes priority. Otherwise two point references are compared, and if
            // neither form resolves nothing is added.
            case ConstraintKind.Horizontal or ConstraintKind.Vertical:
            {
                var horiz = c.Kind == ConstraintKind.Horizontal;
                if (IsLine(lay, c.E1))
                {
                    var o = lay.Map[c.E1!.Value].Off;
                    // Horizontal makes the end y equal the start y. Vertical does the same with x.
                    eqs.Add(new Eq { Vars = LineVars(lay, c.E1.Value),
                        F = horiz ? x => x[o + 3] - x[o + 1] : x => x[o + 2] - x[o] });
                    return true;
                }
                if (ValidRef(lay, c.P1) && ValidRef(lay, c.P2))
                {
                    var fp = PointFn(lay, c.P1!.Value);
                    var fq = PointFn(lay, c.P2!.Value);
                    eqs.Add(new Eq { Vars = Union(PointVars(lay, c.P1.Value), PointVars(lay, c.P2.Value)),
                        F = horiz ? x => fq(x).Y - fp(x).Y : x => fq(x).X - fp(x).X });
                    return true;
                }
                return false;
            }

            case ConstraintKind.Parallel or ConstraintKind.Perpendicular or ConstraintKind.Collinear
                when IsLine(lay, c.E1) && IsLine(lay, c.E2):
            {
                var o1 = lay.Map[c.E1!.Value].Off;
                var o2 = lay.Map[c.E2!.Value].Off;
                var s = Scale(lay, c.E1.Value, c.E2.Value);
                var perp = c.Kind == ConstraintKind.Perpendicular;
                // A single equation. Perpendicular drives the cosine of the angle between the
                // directions to zero, while Parallel and Collinear drive the sine to zero.
                // Opposite directions (180°) also count as parallel.
                eqs.Add(new Eq
                {
                    Vars = Union(LineVars(lay, c.E1!.Value), LineVars(lay, c.E2!.Value)),
                    F = x =>
                    {
                        var (a1, a2) = LineOf(x, o1);
                        var (b1, b2) = LineOf(x, o2);
                        var d1 = a2 - a1;
                        var d2 = b2 - b1;
                        // Obojí poměrem k délce – jinak se celý náčrt stáhne do jednoho bodu.
                        var n = SafeLen(d1) * SafeLen(d2);
                        // Multiplying by the average line length s keeps this residual in the same
                        // units as distance residuals in the same group.
                        return s * (perp ? Dot(d1, d2) : Cross(d1, d2)) / n;
                    }
                });
                // Totéž na ose.
                if (c.Kind == ConstraintKind.Collinear)
                    PointOnCurve(eqs, lay, new SketchPointRef(c.E2!.Value, PointRole.Start), c.E1!.Value);
                // For Collinear the start of E2 was also pinned onto E1's infinite line, so with
                // parallel directions the two lines share one axis.
                return true;
            }

            case ConstraintKind.Tangent when c.E1 is { } a && c.E2 is { } b && Has(lay, a) && Has(lay, b):
            {
                // Puts the line first in a mixed pair, so the later branches only handle
                // line–round and round–round.
                if (IsLine(lay, b) && IsRound(lay, a)) (a, b) = (b, a);
                // When the two touch at an endpoint at x0, tangency is enforced at that joint. A
                // line uses its direction B − A, and an arc uses the radius vector from its centre
                // to the joint point.
                if (Joint(lay, a, b, x0) is { } joint)
                {
                    var (v, w) = joint;
                    var fa = PointFn(lay, v);
                    var fb = PointFn(lay, w);
                    var o1 = lay.Map[a].Off;
                    var o2 = lay.Map[b].Off;
                    var line1 = IsLine(lay, a);
                    var line2 = IsLine(lay, b);
                    eqs.Add(new Eq
                        {
                            Vars = Union(AllVars(lay, a), AllVars(lay, b)),
                            F = x =>
                            {
                                var p = fa(x);
                                var q = fb(x);
                                var u = line1 ? LineOf(x, o1).B - LineOf(x, o1).A : p - new Point2D(x[o1], x[o1 + 1]);
                                var w = line2 ? LineOf(x, o2).B - LineOf(x, o2).A : q - new Point2D(x[o2], x[o2 + 1]);
                                // Two lines or two arcs need parallel directions (cross product).
                                // A line against an arc needs its direction perpendicular to the
                                // radius (dot product).
                                var n = line1 == line2 ? Cross(u, w) : Dot(u, w);
                                // The normalised sine or cosine is multiplied by the longer of the
                                // two vectors (at least 1), to give it length units.
                                return n / SafeLen(u) / SafeLen(w) * Math.Max(1, Math.Max(SafeLen(u), SafeLen(w)));
                            }
                        });
                    return true;
                }
                // Without a joint, the signed distance from the centre to the line must equal the
                // radius. The side is taken from x0, so the circle stays where it is. Line
                // (0,0)–(1,0) with centre (0,−2): cross = −2, side = −1, residual = 2 − r.
                if (IsLine(lay, a) && IsRound(lay, b))
                {
                    var ol = lay.Map[a].Off;
                    var oc = lay.Map[b].Off;
                    var (l0, l1) = LineOf(x0, ol);
                    var side = Cross(l1 - l0, new Point2D(x0[oc], x0[oc + 1]) - l0) >= 0 ? 1 : -1;
                    eqs.Add(new Eq { Vars = Union(LineVars(lay, a), RoundVars(lay, b)),
                        F = x => side * Cross(LineOf(x, ol).B - LineOf(x, ol).A, new Point2D(x[oc], x[oc + 1]) - LineOf(x, ol).A)
                                      / SafeLen(LineOf(x, ol).B - LineOf(x, ol).A) - x[oc + 2] });
                    return true;
                }
                // Two rounds touch externally (centre distance = r1 + r2) or internally (= |r1 −
                // r2|), whichever is closer at x0, with external on a tie. d0 = 5 with radii 3 and
                // 2 gives 0 against 4, so external.
                if (IsRound(lay, a) && IsRound(lay, b))
                {
                    var p = lay.Map[a].Off;
                    var q = lay.Map[b].Off;
                    var d0 = Len(new Point2D(x0[p] - x0[q], x0[p + 1] - x0[q + 1]));
                    var sides = Math.Abs(d0 - (x0[p + 2] + x0[q + 2]))
                              <= Math.Abs(d0 - Math.Abs(x0[p + 2] - x0[q + 2]));
                    // Internal tangency keeps whichever circle is larger at x0 as the larger one,
                    // so the residual does not use an absolute value.
                    var sign = x0[p + 2] >= x0[q + 2] ? 1.0 : -1.0;
                    eqs.Add(new Eq { Vars = Union(RoundVars(lay, a), RoundVars(lay, b)),
                        F = sides ? x => Len(new Point2D(x[p] - x[q], x[p + 1] - x[q + 1])) - (x[p + 2] + x[q + 2])
                                  : x => Len(new Point2D(x[p] - x[q], x[p + 1] - x[q + 1])) - sign * (x[p + 2] - x[q + 2]) });
                    return true;
                }
                // Two lines without a shared endpoint, or other combinations, add nothing.
                return false;
            }

            case ConstraintKind.Equal when c.E1 is { } lv1 && c.E2 is { } lv2:
            {
                // Two lines get equal lengths.
                if (IsLine(lay, lv1) && IsLine(lay, lv2))
                {
                    var o1 = lay.Map[lv1].Off;
                    var o2 = lay.Map[lv2].Off;
                    eqs.Add(new Eq
                    {
                        Vars = Union(LineVars(lay, lv1), LineVars(lay, lv2)),
                        F = x =>
                        {
                            var (a1, a2) = LineOf(x, o1);
                            var (b1, b2) = LineOf(x, o2);
                            // Equal lengths, e.g. 5 − 5 = 0; the directions are free.
                            return Len(a2 - a1) - Len(b2 - b1);
                        }
                    });
                    return true;
                }
                // Two circles or arcs get equal radii. A line paired with a round adds nothing and
                // returns false.
                if (IsRound(lay, lv1) && IsRound(lay, lv2))
                {
                    // Offset + 2 is the radius slot.
                    var o1 = lay.Map[lv1].Off + 2;
                    var o2 = lay.Map[lv2].Off + 2;
                    eqs.Add(new Eq { Vars = [o1, o2], F = x => x[o1] - x[o2] });
                    return true;
                }
                return false;
            }

            // Concentric is a coincidence of the two Center points.
            case ConstraintKind.Concentric when IsRound(lay, c.E1) && IsRound(lay, c.E2):
                Coincident(eqs, lay, new SketchPointRef(c.E1!.Value, PointRole.Center),
                                     new SketchPointRef(c.E2!.Value, PointRole.Center));
                return true;

            // The point is coincided with the Mid role: the average of a line's endpoints, or the
            // point at the mean angle of an arc.
            case ConstraintKind.Midpoint when ValidRef(lay, c.P1) && c.E1 is { } m && Has(lay, m)
                && lay.Map[m].Entity is SketchLine or SketchArc:
                Coincident(eqs, lay, c.P1!.Value, new SketchPointRef(m, PointRole.Mid));
                return true;

            case ConstraintKind.Symmetric when ValidRef(lay, c.P1) && ValidRef(lay, c.P2) && IsLine(lay, c.E1):
            {
                // Two equations make P1 and P2 mirror images across the axis line E1. The midpoint
                // of the pair lies on the axis, and the segment between them is perpendicular to
                // it. Axis along x, P = (1,2), Q = (1,−2): midpoint (1,0) gives 0, and
                // (0,−4)·(1,0) = 0.
                var fp = PointFn(lay, c.P1!.Value);
                var fq = PointFn(lay, c.P2!.Value);
                var o = lay.Map[c.E1!.Value].Off;
                var v = Union(PointVars(lay, c.P1.Value), PointVars(lay, c.P2.Value), LineVars(lay, c.E1.Value));
                eqs.Add(new Eq { Vars = v, F = x =>
                    {
                        var (a, b) = LineOf(x, o);
                        var p = fp(x);
                        var q = fq(x);
                        var mid = new Point2D((p.X + q.X) / 2, (p.Y + q.Y) / 2);
                        return Cross(b - a, mid - a) / SafeLen(b - a);          // osa protíná spojnici
                    } });
                eqs.Add(new Eq { Vars = v, F = x =>
                    {
                        var (a, b) = LineOf(x, o);
                        return Dot(fq(x) - fp(x), b - a) / SafeLen(b - a);      // a je na ní kolmá
                    } });
                return true;
            }

            // Fix pins every slot of the entity to its x0 value, with one single-variable equation
            // per slot.
            case ConstraintKind.Fix when c.E1 is { } fx && Has(lay, fx):
            {
                var vars = AllVars(lay, fx);
                foreach (var v in vars)
                {
                    var target = x0[v];
                    // A per-iteration copy for the closure, next to the value that is held.
                    var vv = v;
                    eqs.Add(new Eq { Vars = [vv], F = x => x[vv] - target });
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Finds the first endpoint pair (Start/Start, Start/End, End/Start, End/End) that coincides
    /// within 1e-6 at x0. Returns null if either entity is a circle, which has no endpoints, or if
    /// no pair touches.
    /// </summary>
    private static (SketchPointRef A, SketchPointRef B)? Joint(Layout lay, Guid a, Guid b, double[] x0)
    {
        if (lay.Map[a].Entity is SketchCircle || lay.Map[b].Entity is SketchCircle) return null;
        foreach (var r1 in new[] { PointRole.Start, PointRole.End })
            foreach (var r2 in new[] { PointRole.Start, PointRole.End })
            {
                var p = new SketchPointRef(a, r1);
                var q = new SketchPointRef(b, r2);
                if ((PointFn(lay, p)(x0) - PointFn(lay, q)(x0)).Length <= 1e-6) return (p, q);
            }
        return null;
    }

    /// <summary>
    /// Appends the equation for one dimension, driven to value rather than d.Value, so formula
    /// results and edits apply. Returns false when the kind is not handled or its geometry does not
    /// resolve in the layout.
    /// </summary>
    private static bool AddDimension(List<Eq> eqs, Layout lay, SketchDimension d, double value, double[] x0)
    {
        switch (d.Kind)
        {
            case DimensionKind.Aligned when (d.Ref2 == null && ValidRef(lay, d.Ref1) && IsLine(lay, d.Target)): // aligned sleduje stranu
            {
                var fp = PointFn(lay, d.Ref1!.Value);
                var o = lay.Map[d.Target!.Value].Off;
                var (a0, b0) = LineOf(x0, o);
                // The side of the line the point lies on at x0 is kept, so value is measured as a
                // positive distance on that side.
                var side = Cross(b0 - a0, fp(x0) - a0) >= 0 ? 1 : -1;
                eqs.Add(new Eq { Vars = Union(PointVars(lay, d.Ref1.Value), LineVars(lay, d.Target.Value)),
                    F = x =>
                    {
                        var (a, b) = LineOf(x, o);
                        return side * Cross(b - a, fp(x) - a) / SafeLen(b - a) - value;
                    } });
                return true;
            }
            // Two-point dimensions. Aligned measures straight distance, while Horizontal and
            // Vertical measure a signed offset along one axis.
            case DimensionKind.Aligned or DimensionKind.Horizontal or DimensionKind.Vertical when ValidRef(lay, d.Ref1) && ValidRef(lay, d.Ref2):
            {
                var fp = PointFn(lay, d.Ref1!.Value);
                var fq = PointFn(lay, d.Ref2!.Value);
                var vars = Union(PointVars(lay, d.Ref1.Value), PointVars(lay, d.Ref2.Value));
                var p0 = fp(x0);
                var q0 = fq(x0);
                if (d.Kind == DimensionKind.Aligned)
                {
                    // Rovnou vzdálenost: nezáleží na směru, kterým bod stojí napřed.
                    eqs.Add(new Eq { Vars = vars, F = x =>
                    {
                        var d0 = Len(fq(x) - fp(x));
                        return d0 - value;
                    } });
                    return true;
                }
                // Vodorovný či svislý rozměr – odstup má znaménko podle výchozí polohy bodů.
                var sg = (d.Kind == DimensionKind.Horizontal ? q0.X - p0.X : q0.Y - p0.Y) >= 0 ? 1 : -1;
                // sg keeps the two points in their starting order along the axis. p0.x = 5 and
                // q0.x = 2 give sg = −1, so the residual −(qx − px) − value keeps Q to the left of
                // P, at distance value.
                eqs.Add(new Eq { Vars = vars, F = d.Kind == DimensionKind.Horizontal
                    ? x => sg * (fq(x).X - fp(x).X) - value
                    : x => sg * (fq(x).Y - fp(x).Y) - value });
                return true;
            }
            // Pins the radius slot. A diameter is halved first, so value 10 becomes radius 5.
            case DimensionKind.Radius or DimensionKind.Diameter when IsRound(lay, d.Target):
            {
                var o = lay.Map[d.Target!.Value].Off + 2;
                var r = d.Kind == DimensionKind.Diameter ? value / 2 : value;
                eqs.Add(new Eq { Vars = [o], F = x => x[o] - r });
                return true;
            }
            // f1 and f2 flip each line's direction so it points from the vertex P1 toward the
            // picked arm points P2 and P3. The angle measured is then the one between those arms.
            case DimensionKind.Angle when IsLine(lay, d.Target) && IsLine(lay, d.Target2):
            {
                var o1 = lay.Map[d.Target!.Value].Off;
                var o2 = lay.Map[d.Target2!.Value].Off;
                var (p0, p1) = LineOf(x0, o1);
                var (q0, q1) = LineOf(x0, o2);
                var f1 = Dot(d.P2 - d.P1, p1 - p0) >= 0 ? 1.0 : -1.0;
                var f2 = Dot(d.P3 - d.P1, q1 - q0) >= 0 ? 1.0 : -1.0;
                var turn = Math.Atan2(Cross((p1 - p0) * f1, (q1 - q0) * f2), Dot((p1 - p0) * f1, (q1 - q0) * f2));
                // sigma is the sign of the turn from arm 1 to arm 2 at x0, so the turn keeps its
                // sense. For a current turn of −80° and a value of 90, sigma = −1 and the residual
                // compares 80° with 90°, in radians.
                var sigma = turn >= 0 ? 1.0 : -1.0;
                var target = value * Math.PI / 180;
                // Multiplying by the average length gives this angle residual length-like units.
                var scale = Scale(lay, d.Target.Value, d.Target2!.Value);
                eqs.Add(new Eq { Vars = Union(LineVars(lay, d.Target.Value), LineVars(lay, d.Target2.Value)),
                    F = x =>
                    {
                        var (a1, a2) = LineOf(x, o1);
                        var (b1, b2) = LineOf(x, o2);
                        var u = (a2 - a1) * f1;
                        var w = (b2 - b1) * f2;
                        return scale * (sigma * Math.Atan2(Cross(u, w), Dot(u, w)) - target);
                    } });
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Tries to bind each dimension that is not already bound and replaces it when Bind finds
    /// geometry. Every attempt looks at the input sketch, and q collects the replacements.
    /// </summary>
    public static Sketch BindDimensions(Sketch sketch, double tolerance = 1e-6)
    {
        var q = sketch;
        foreach (var d in sketch.Entities.OfType<SketchDimension>())
        {
            if (IsBound(sketch, d)) continue;
            var b = Bind(sketch, d, tolerance);
            if (b != null) q = q.Replace(b);
        }
        return q;
    }

    /// <summary>
    /// Finds geometry that matches the dimension's stored points within tolerance, and returns a
    /// copy with its target ids or references set, or null when nothing matches.
    /// </summary>
    public static SketchDimension? Bind(Sketch sketch, SketchDimension d, double tolerance = 1e-6)
    {
        switch (d.Kind)
        {
            case DimensionKind.Radius or DimensionKind.Diameter:
            {
                // A radius or diameter binds to the first circle or arc whose centre is at P1 and
                // whose radius equals |P2 − P1|.
                var r = (d.P2 - d.P1).Length;
                var c = sketch.Entities.FirstOrDefault(e => e switch
                {
                    SketchCircle ci => (ci.Center - d.P1).Length <= tolerance && Math.Abs(ci.Radius - r) <= tolerance,
                    SketchArc ar => (ar.Center - d.P1).Length <= tolerance && Math.Abs(ar.Radius - r) <= tolerance,
                    _ => false
                });
                return c == null ? null : d with { Target = c.Id };
            }
            case DimensionKind.Angle:
            {
                // Finds the first non-degenerate line that passes within tolerance of both the
                // vertex P1 and the arm point. Both arms must find different lines.
                SketchLine? Line(Point2D p) => sketch.Entities.OfType<SketchLine>()
                    .FirstOrDefault(l => l.Length > 1e-9 && SketchMath.DistanceToLine(d.P1, l.A, l.B) <= tolerance
                                && SketchMath.DistanceToLine(p, l.A, l.B) <= tolerance);
                var n1 = Line(d.P2);
                var n2 = Line(d.P3);
                return n1 != null && n2 != null && n1.Id != n2.Id ? d with { Target = n1.Id, Target2 = n2.Id } : null;
            }
            default:
            {
                // The second search also receives the first hit's entity. Two identical references
                // are rejected.
                var v1 = SketchRefs.Find(sketch, d.P1, tolerance);
                var v2 = SketchRefs.Find(sketch, d.P2, tolerance, v1?.Entity);
                if (v1 == null || v2 == null || v1 == v2) return null;
                return d with { Ref1 = v1, Ref2 = v2 };
            }
        }
    }

    /// <summary>
    /// Returns the solved sketch. On failure it returns null and sets error, either for a formula
    /// error or for equations that conflict.
    /// </summary>
    public static Sketch Solve(Sketch sketch, SolveRequest request, out string? error)
    {
        error = null;
        var lay = new Layout();
        // Only entities that SketchRefs.IsGeometry accepts get slots.
        foreach (var e in sketch.Entities) if (SketchRefs.IsGeometry(e)) lay.Add(e);
        var x0 = lay.X.ToArray();
        // A per-call copy of the weights, so the request's anchor and stiff multipliers below do
        // not touch the layout.
        var w = lay.W.ToArray();
        var eqs = new List<Eq>();

        // Constraints whose references do not resolve are skipped without error.
        foreach (var c in sketch.Constraints) AddConstraint(eqs, lay, c, x0);
        // Inferred topology relations are added as well. An inferred Horizontal or Vertical is
        // dropped for any entity that an explicit constraint already names, or that the request
        // lists in FreeDirection, so that entity may turn.
        if (request.Maintain)
        {
           var coveredByConstraints = sketch.Constraints.SelectMany(c => c.Entities()).ToHashSet();
           foreach (var r in SketchRelations.Infer(sketch, null, SketchRelations.Topology))
           {
               if (r.Kind is ConstraintKind.Horizontal or ConstraintKind.Vertical && r.E1 is { } covered
                   && (coveredByConstraints.Contains(covered) || request.FreeDirection.Contains(covered))) continue;
               AddConstraint(eqs, lay, r, x0);
           }
        }
        // Driving values, with formulas evaluated. A null result means a formula error, which is
        // reported through error.
        var values = DimensionValues(sketch, request, out error);
        if (values == null) return null;

        // Only dimensions that have a value are enforced: the driving ones and the one being
        // edited.
        foreach (var d in sketch.Entities.OfType<SketchDimension>())
            if (values.TryGetValue(d.Id, out var value)) AddDimension(eqs, lay, d, value, x0);

        // Hard equations for requested radii, applied only to circles and arcs in the layout.
        foreach (var (id, radius) in request.RadiusTargets)
            if (IsRound(lay, id))
            {
                var o = lay.Map[id].Off + 2;
                eqs.Add(new Eq { Vars = [o], F = x => x[o] - radius });
            }

        // Hard equations that move each resolvable target point to its requested position.
        foreach (var (fref, target) in request.Targets)
            if (ValidRef(lay, fref))
            {
                var fp = PointFn(lay, fref);
                var v = PointVars(lay, fref);
                eqs.Add(new Eq { Vars = v, F = x => fp(x).X - target.X });
                eqs.Add(new Eq { Vars = v, F = x => fp(x).Y - target.Y });
            }

        // Ukotvení

        foreach (var (id, (_, o)) in lay.Map)
        {
            // Weights multiply, so an entity that is both anchored and stiff gets 1e9.
            if (request.AnchorEntities.Contains(id))
                foreach (var v in AllVars(lay, id)) w[v] *= AnchorWeight;
            if (request.StiffEntities.Contains(id))
                foreach (var v in AllVars(lay, id)) w[v] *= StiffWeight;
            // A key point lying within 1e-6 of any anchor point has its slots weighted. For arc
            // endpoints these include the centre and radius, and slots shared by several matched
            // points are multiplied once for each point.
            foreach (var fref in SketchRefs.KeyPoints(lay.Map[id].Entity))
                if (SketchRefs.Point(lay.Map[id].Entity, fref.Role) is { } p
                    && request.AnchorPoints.Any(a => (a - p).Length <= 1e-6))
                    foreach (var v in PointVars(lay, fref)) w[v] *= AnchorWeight;
        }

        // Proto kotvou tvrdou vazbou.
        var anchoring = new List<Eq>();
        // Hard equations pin each matched key point to its current coordinates p.
        foreach (var (id, (_, _)) in lay.Map)
            foreach (var fref in SketchRefs.KeyPoints(lay.Map[id].Entity))
                if (SketchRefs.Point(lay.Map[id].Entity, fref.Role) is { } p
                    && request.AnchorPoints.Any(a => (a - p).Length <= 1e-6))
                {
                    var fp = PointFn(lay, fref);
                    var v = PointVars(lay, fref);
                    anchoring.Add(new Eq { Vars = v, F = x => fp(x).X - p.X });
                    anchoring.Add(new Eq { Vars = v, F = x => fp(x).Y - p.Y });
                }
        // Anchored entities are also held, slot by slot, at their x0 values.
        foreach (var id in request.AnchorEntities)
            if (lay.Map.ContainsKey(id))
                foreach (var v in AllVars(lay, id))
                {
                    var vv = v;
                    var target = x0[vv];
                    anchoring.Add(new Eq { Vars = [vv], F = x => x[vv] - target });
                }

        // The target of an edited Radius or Diameter dimension, or null for any other edit.
        var editedVars = request.EditedDimension is { } edited && sketch.Find(edited) is SketchDimension d0
                         && d0.Kind is DimensionKind.Radius or DimensionKind.Diameter
                         ? d0.Target : null;
        // Circles and arcs whose radius this solve may change: requested radius targets, the
        // edited radius dimension's target, and stiff circles or arcs.
        var focused = request.RadiusTargets.Select(t => t.Item1).ToHashSet();
        if (editedVars is { } e1) focused.Add(e1);
        foreach (var id in request.StiffEntities)
            if (lay.Map.TryGetValue(id, out var loc) && loc.Entity is SketchCircle or SketchArc) focused.Add(id);
        // Repeats until a pass adds nothing. An Equal constraint with exactly one focused side
        // pulls in the other side. With A focused, Equal(A,B) and Equal(B,C), both B and C end up
        // focused.
        bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (var c in sketch.Constraints)
                if (c.Kind == ConstraintKind.Equal && c.E1 is { } a && c.E2 is { } b && focused.Contains(a) != focused.Contains(b))
                {
                    focused.Add(a);
                    focused.Add(b);
                    grew = true;
                }
        }

        // Holds the radius of every circle or arc outside the focused set at x0. Stiff ones are
        // held too, even though they were added to the focused set.
        var radial = new List<Eq>();
        foreach (var (id, (entity, o)) in lay.Map)
            if (entity is SketchCircle or SketchArc && (!focused.Contains(id) || request.StiffEntities.Contains(id)))
            {
                var target = x0[o + 2];
                radial.Add(new Eq { Vars = [o + 2], F = x => x[o + 2] - target });
            }

        var lengths = new List<Eq>();
        // With KeepLengths, every line keeps its starting length.
        if (request.KeepLengths)
            foreach (var (_, (entity, c)) in lay.Map)
                if (entity is SketchLine l0)
                {
                    var len0 = l0.Length;
                    var o = c;
                    lengths.Add(new Eq { Vars = [o, o + 1, o + 2, o + 3],
                        F = x => Len(new Point2D(x[o + 2] - x[o], x[o + 3] - x[o + 1])) - len0 });
                }

        // Construction geometry is held at x0, except an entity that owns a drag target.
        var maintained = new List<Eq>();
        foreach (var (_, (entity, c)) in lay.Map)
        {
            if (entity.Layer != SketchLayer.Construction || request.Targets.Any(t => t.Item1.Entity == entity.Id)) continue;
            foreach (var v in AllVars(lay, entity.Id))
            {
                var vv = v;
                var target = x0[vv];
                maintained.Add(new Eq { Vars = [vv], F = x => x[vv] - target });
            }
        }

        // Stiff entities are held in full at x0.
        var anchored = new List<Eq>();
        foreach (var id in request.StiffEntities)
            if (lay.Map.ContainsKey(id))
                foreach (var v in AllVars(lay, id))
                {
                    var vv = v;
                    var target = x0[vv];
                    anchored.Add(new Eq { Vars = [vv], F = x => x[vv] - target });
                }

        // Attempts run from the most to the least restrictive, and the first set that solves wins.
        // Radial alone and anchoring alone come last, before no extra equations at all.
        var attempts = new List<List<Eq>>();
        if (anchored.Count > 0)
            attempts.Add([.. anchoring, .. radial, .. maintained, .. anchored]);
        if (lengths.Count > 0)
            attempts.Add([.. anchoring, .. radial, .. maintained, .. lengths]);
        if (maintained.Count > 0)
            attempts.Add([.. anchoring, .. radial, .. maintained]);
        attempts.Add([.. anchoring, .. radial]);
        attempts.Add(radial);
        attempts.Add(anchoring);
        foreach (var extra in attempts)
        {
            // Empty sets are skipped. Each attempt starts again from a fresh copy of x0.
            if (extra.Count == 0) continue;
            var xx = (double[])x0.Clone();
            if (SolveSystem([.. eqs, .. extra], xx, w, x0))
                return Apply(sketch, lay, Clean(xx, x0), values, out error);
        }

        // With no holding equations left, failing here means the constraints and dimensions
        // themselves conflict.
        var xs = (double[])x0.Clone();
        if (!SolveSystem(eqs, xs, w, x0))
        {
            error = L.T("Vazby a kóty si odporují – tuto změnu nelze provést.");
            return null;
        }
        return Apply(sketch, lay, Clean(xs, x0), values, out error);
    }

    /// <summary>
    /// Snaps every value that moved less than 1e-9 relative to its start back to exactly x0. For x0
    /// = 1000 the threshold is 1e-6. Geometry that only drifted numerically then compares equal in
    /// Apply and is not replaced.
    /// </summary>
    private static double[] Clean(double[] x, double[] x0)
    {
        for (var i = 0; i < x.Length; i++)
            if (Math.Abs(x[i] - x0[i]) <= 1e-9 * Math.Max(1, Math.Abs(x0[i]))) x[i] = x0[i];
        return x;
    }

    /// <summary>
    /// Works out which formula dimensions would change if the edited dimension took value. It
    /// returns only those whose new value differs from the stored one by more than 1e-9, and an
    /// empty map when the formulas fail.
    /// </summary>
    public static Dictionary<Guid, double> FormulaChanges(Sketch sketch, Guid edited, double value)
    {
        var values = DimensionValues(sketch,
            new SolveRequest { EditedDimension = edited, EditedValue = value }, out _);
        var changes = new Dictionary<Guid, double>();
        if (values == null) return changes;
        foreach (var d in sketch.Entities.OfType<SketchDimension>())
            if (d.Id != edited && !string.IsNullOrWhiteSpace(d.Formula)
                && values.TryGetValue(d.Id, out var v) && Math.Abs(v - d.Value) > 1e-9)
                changes[d.Id] = v;
        return changes;
    }

    /// <summary>
    /// Gives each driving dimension, and the edited one, the value to enforce: the edited value,
    /// else BaseValues, else its stored Value. Formula dimensions other than the edited one are
    /// then recomputed by fixed-point iteration.
    /// </summary>
    private static Dictionary<Guid, double>? DimensionValues(Sketch sketch, SolveRequest request, out string? error)
    {
        error = null;
        var dims = sketch.Entities.OfType<SketchDimension>().Where(d => d.Driving || d.Id == request.EditedDimension).ToList();
        var values = new Dictionary<Guid, double>();
        foreach (var d in dims)
            values[d.Id] = d.Id == request.EditedDimension ? request.EditedValue
                : request.BaseValues != null && request.BaseValues.TryGetValue(d.Id, out var b) ? b : d.Value;

        var formulas = dims.Where(d => !string.IsNullOrWhiteSpace(d.Formula) && d.Id != request.EditedDimension).ToList();
        if (formulas.Count == 0) return values;
        // Names match case-insensitively, and a later dimension with the same name overwrites an
        // earlier one.
        var byName = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in sketch.Entities.OfType<SketchDimension>())
            if (!string.IsNullOrWhiteSpace(d.Name)) byName[d.Name] = d.Id;
        var all = sketch.Entities.OfType<SketchDimension>().ToDictionary(d => d.Id);

        // At most formulas.Count + 1 passes. With a = 10, b = "a*2" and c = "b+1" taken in the
        // order c then b, pass 0 sets b to 20, pass 1 sets c to 21, and pass 2 changes nothing and
        // returns. A chain that still changes after the last pass is reported as circular.
        for (var pass = 0; pass <= formulas.Count; pass++)
        {
            var changed = false;
            foreach (var d in formulas)
            {
                double v;
                try
                {
                    // A name resolves to its current computed value if it has one, otherwise to
                    // the stored Value of any dimension, including non-driving ones. Unknown names
                    // give null.
                    v = SketchExpression.Evaluate(d.Formula!, name => byName.TryGetValue(name, out var id)
                        ? values.TryGetValue(id, out var cur) ? cur : all[id].Value : null);
                }
                catch (FormatException ex)
                {
                    error = L.T("Vzorec kóty {0}: {1}", d.Name ?? "", ex.Message);
                    return null;
                }
                if (Math.Abs(values[d.Id] - v) > 1e-12) { values[d.Id] = v; changed = true; }
            }
            if (!changed) return values;
        }
        error = L.T("Vzorce kót se navzájem odkazují v kruhu.");
        return null;
    }

    /// <summary>Vyřeší soustavu po nezávislých skupinách proměnných.</summary>
    private static bool SolveSystem(List<Eq> eqs, double[] x, double[] w, double[] x0)
    {
        // No equations means nothing to satisfy.
        if (eqs.Count == 0) return true;

        // Union-find over variable slots with path halving. Every equation joins all its slots, so
        // the resulting groups share no variable and can be solved separately.
        var parent = Enumerable.Range(0, x.Length).ToArray();
        int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
        foreach (var e in eqs)
            for (var k = 1; k < e.Vars.Length; k++)
            {
                int a = Find(e.Vars[0]);
                int b = Find(e.Vars[k]);
                if (a != b) parent[a] = b;
            }
        // Groups are keyed by the root of each equation's first slot. Equations without variables
        // are left out.
        foreach (var group in eqs.Where(e => e.Vars.Length > 0).GroupBy(e => Find(e.Vars[0])).ToList())
        {
            var part = group.ToList();
            // Groups that already hold are skipped, and their slots stay exactly as they are.
            if (part.All(e => Math.Abs(e.F(x)) <= Tolerance)) continue;
            // One failing group fails the whole system. x may already be partly changed, which is
            // why Solve passes copies.
            if (!SolveGroup(part, x, w, x0)) return false;
        }
        return true;
    }

    /// <summary>Vyřeší skupinu se společnými proměnnými metodou tlumených nejmenších čtverců (Levenberg–Marquardt), Jakobián počítá numericky.</summary>
    private static bool SolveGroup(List<Eq> eqs, double[] x, double[] w, double[] x0)
    {
        var m = eqs.Count;
        // Sum of squared residuals. It is infinite when any residual is not finite, so the line
        // search rejects such steps.
        double Norm(double[] xx)
        {
            double s = 0;
            for (var i = 0; i < m; i++)
            {
                var v = eqs[i].F(xx);
                if (!double.IsFinite(v)) return double.PositiveInfinity;
                s += v * v;
            }
            return s;
        }
        var f = new double[m];
        var j = new double[m][];
        // For each slot, the list of (equation, column in that equation's Vars) pairs. This stores
        // the Jacobian sparsely, by variable.
        var byVar = new Dictionary<int, List<(int Eq, int Var)>>();
        for (var k = 0; k < m; k++)
        {
            j[k] = new double[eqs[k].Vars.Length];
            for (var i = 0; i < eqs[k].Vars.Length; i++)
            {
                var v = eqs[k].Vars[i];
                if (!byVar.TryGetValue(v, out var row)) byVar[v] = row = [];
                row.Add((k, i));
            }
        }
        var xTry = new double[x.Length];
        // At most 100 damped Gauss–Newton steps.
        for (var iteration = 0; iteration < 100; iteration++)
        {
            double max = 0;
            for (var k = 0; k < m; k++)
                if (double.IsFinite(f[k] = eqs[k].F(x)))
                    max = Math.Max(max, Math.Abs(f[k]));
                else
                    return false;
            // Converged when every residual is within 1e-12, which is stricter than Tolerance.
            if (max <= 1e-12) return true;

            // Central differences with a step of 1e-7 scaled by the value's size (old = 500 gives
            // h = 5e-5). Each slot is restored after probing.
            for (var k = 0; k < m; k++)
            {
                var eq = eqs[k];
                for (var i = 0; i < eq.Vars.Length; i++)
                {
                    var v = eq.Vars[i];
                    var old = x[v];
                    var h = 1e-7 * Math.Max(1, Math.Abs(old));
                    x[v] = old + h;
                    var fp = eq.F(x);
                    x[v] = old - h;
                    var fm = eq.F(x);
                    x[v] = old;
                    j[k][i] = (fp - fm) / (2 * h);
                }
            }

            // Builds the m×m matrix A = J·W⁻¹·Jᵀ in equation space, summing over slots that appear
            // in several equations.
            var a = new double[m, m];
            foreach (var (v, row) in byVar)
            {
                var scale = 1 / w[v];
                for (var a1 = 0; a1 < row.Count; a1++)
                {
                    var (ai, ac) = row[a1];
                    var aw = j[ai][ac] * scale;
                    if (aw == 0) continue;
                    for (var a2 = 0; a2 < row.Count; a2++)
                    {
                        var (bi, bc) = row[a2];
                        a[ai, bi] += aw * j[bi][bc];
                    }
                }
            }

            var diag = 0.0;
            for (var k = 0; k < m; k++) diag = Math.Max(diag, a[k, k]);
            // A zero diagonal means no equation responds to any variable, so no step exists.
            if (diag <= 0) return false;

            var b = new double[m];
            for (var k = 0; k < m; k++) b[k] = -f[k];
            double[]? dx = null;
            // Damping starts at 0, then 1e-12·diag, growing ×100 up to diag, and stops at the
            // first λ for which Cholesky succeeds.
            for (double l = 0; l <= diag && dx == null; l = l == 0 ? 1e-12 * diag : l * 100)
                dx = Cholesky(a, b, l);
            if (dx == null) return false;

            // delta = W⁻¹·Jᵀ·dx is the smallest weighted step that solves J·δ = −f, so heavily
            // weighted slots move least. Slots outside this group stay 0.
            var delta = new double[x.Length];
            foreach (var (v, row) in byVar)
            {
                double s = 0;
                foreach (var (ai, ac) in row) s += j[ai][ac] * dx[ai];
                delta[v] = s / w[v];
            }

            // Backtracking line search: the step is halved up to 30 times, and the first strictly
            // lower sum of squares is accepted.
            var norm0 = Norm(x);
            var jump = 1.0;
            var improved = false;
            for (var line = 0; line < 30; line++)
            {
                for (var i = 0; i < x.Length; i++) xTry[i] = x[i] + jump * delta[i];
                if (Norm(xTry) < norm0)
                {
                    Array.Copy(xTry, x, x.Length);
                    improved = true;
                    break;
                }
                jump /= 2;
            }
            // When no step helps, the group counts as solved only if it is already within
            // Tolerance.
            if (!improved)
                return max <= Tolerance;
        }
        // After 100 iterations the result is accepted only if every residual is within Tolerance.
        for (var k = 0; k < m; k++)
            if (Math.Abs(eqs[k].F(x)) > Tolerance) return false;
        return true;
    }

    /// <summary>Choleského rozkladem vyřeší (A + λI)·d = b, jinak vrátí null.</summary>
    private static double[]? Cholesky(double[,] a, double[] b, double lambda)
    {
        var m = b.Length;
        var l = new double[m, m];
        var singular = new bool[m];
        double diag = 0;
        for (var i = 0; i < m; i++) diag = Math.Max(diag, a[i, i]);
        // The pivot threshold is relative to the largest diagonal entry, with a tiny absolute
        // floor.
        var eps = Math.Max(1e-300, diag * 1e-11);
        for (var i = 0; i < m; i++)
            for (var k = 0; k <= i; k++)
            {
                // Columns of pivots already marked singular are left at zero in L.
                if (singular[k]) continue;
                var s = a[i, k] + (i == k ? lambda : 0);
                for (var t = 0; t < k; t++) s -= l[i, t] * l[k, t];
                if (i == k)
                {
                    // A pivot near zero or slightly negative marks the row singular, and that
                    // component of d stays 0. A clearly negative pivot returns null, which makes
                    // the caller try a larger λ.
                    if (s <= eps)
                    {
                        if (s < -eps * 1000) return null;
                        singular[i] = true;
                    }
                    else l[i, i] = Math.Sqrt(s);
                }
                else l[i, k] = s / l[k, k];
            }
        // Forward substitution solves L·y = b, skipping singular rows.
        var y = new double[m];
        for (var i = 0; i < m; i++)
        {
            if (singular[i]) continue;
            var s = b[i];
            for (var k = 0; k < i; k++) s -= l[i, k] * y[k];
            y[i] = s / l[i, i];
        }
        // Back substitution solves Lᵀ·d = y.
        var d = new double[m];
        for (var i = m - 1; i >= 0; i--)
        {
            if (singular[i]) continue;
            var s = y[i];
            for (var k = i + 1; k < m; k++) s -= l[k, i] * d[k];
            d[i] = s / l[i, i];
        }
        return d;
    }

    /// <summary>
    /// Writes the vector back into entities. It returns null and sets error when a line collapses,
    /// a circle's radius is not positive, or an arc flips, vanishes or closes to a full turn.
    /// </summary>
    private static Sketch Apply(Sketch sketch, Layout lay, double[] x, Dictionary<Guid, double> values, out string? error)
    {
        error = null;
        var q = sketch;
        var changed = new Dictionary<Guid, SketchEntity>();
        foreach (var (id, (entity, o)) in lay.Map)
        {
            // An arc's sweep is end angle minus start angle. The start angle is passed through
            // SketchMath.NormalizeAngle.
            SketchEntity updated = entity switch
            {
                SketchLine l => l with
                {
                    A = new Point2D(x[o], x[o + 1]),
                    B = new Point2D(x[o + 2], x[o + 3]),
                },
                SketchCircle c => c with { Center = new Point2D(x[o], x[o + 1]), Radius = x[o + 2] },
                SketchArc a => a with
                {
                    Center = new Point2D(x[o], x[o + 1]),
                    Radius = x[o + 2],
                    StartAngle = SketchMath.NormalizeAngle(x[o + 3]),
                    SweepAngle = x[o + 4] - x[o + 3],
                },
                _ => entity,
            };
            // Only a line that had length 1e-6 or more may not collapse. An already tiny line is
            // accepted.
            if (updated is SketchLine ll && ll.Length < 1e-6 && entity is SketchLine ol && ol.Length >= 1e-6)
            {
                error = L.T("Úsečka by měla nulovou délku – tuto změnu nelze provést.");
                return null!;
            }
            // The negated comparison also rejects NaN.
            if (updated is SketchCircle cc && !(cc.Radius > 1e-9))
            {
                error = L.T("Poloměr by byl záporný – tuto změnu nelze provést.");
                return null!;
            }
            // The sweep must lie between 1e-9 and just under 2π.
            if (updated is SketchArc aa && (!(aa.Radius > 1e-9) || !(aa.SweepAngle > 1e-9) || aa.SweepAngle >= 2 * Math.PI))
            {
                error = L.T("Oblouk by se obrátil nebo zanikl – tuto změnu nelze provést.");
                return null!;
            }
            // Only entities that really differ are replaced in q.
            if (!ReferenceEquals(updated, entity) && !updated.Equals(entity))
            {
                changed[id] = updated;
                q = q.Replace(updated);
            }
        }
        // Annotations move after all geometry is written, comparing the input sketch with q.
        foreach (var d in sketch.Entities.OfType<SketchDimension>())
            if (Follow(sketch, q, d) is { } moved) q = q.Replace(moved);
        return q;
    }

    /// <summary>
    /// Returns the dimension with its points and label repositioned to match the geometry in after,
    /// or null when there is nothing to move or the case is not handled.
    /// </summary>
    public static SketchDimension? Follow(Sketch before, Sketch after, SketchDimension d)
    {
        (Point2D Center, double Radius)? FindCenter(Sketch s)
        {
            switch (s.Find(d.Target!.Value))
            {
                case SketchCircle c: return (c.Center, c.Radius);
                case SketchArc a: return (a.Center, a.Radius);
                default: return null;
            }
        }
        switch (d.Kind)
        {
            case DimensionKind.Radius or DimensionKind.Diameter when d.Target is { } tr
                && FindCenter(before) is { } b0 && FindCenter(after) is { } f:
            {
                // If the circle did not change, nothing moves.
                if (b0 == f) return null;
                var m = d.P2 - d.P1;
                var mc = m.Length;
                // The leader keeps its old direction. A zero-length leader falls back to +x.
                var u = mc < 1e-12 ? new Point2D(1, 0) : m * (1 / mc);
                // The label shifts by the centre's motion plus the radius change along the leader.
                // A centre moving by (1,0) with radius 5→7 and u = (0,1) shifts the label by
                // (1,2).
                return d with
                {
                    P1 = f.Center, P2 = f.Center + u * f.Radius,
                    Location = d.Location + (f.Center - b0.Center) + u * (f.Radius - b0.Radius),
                };
            }
            case DimensionKind.Angle when d.Target is { } t1 && d.Target2 is { } t2
                && after.Find(t1) is SketchLine n1 && after.Find(t2) is SketchLine n2
                && !(before.Find(t1) is SketchLine o1 && before.Find(t2) is SketchLine o2 && o1 == n1 && o2 == n2):
            {
                var od1 = n1.B - n1.A;
                var od2 = n2.B - n2.A;
                var bo1 = before.Find(t1) is SketchLine ob1 ? ob1.B - ob1.A : od1;
                var bo2 = before.Find(t2) is SketchLine ob2 ? ob2.B - ob2.A : od2;
                // Arm orientation flags are taken against the old lines, so the arms keep pointing
                // where they did.
                var f1 = Dot(d.P2 - d.P1, bo1) >= 0 ? 1.0 : -1.0;
                var f2 = Dot(d.P3 - d.P1, bo2) >= 0 ? 1.0 : -1.0;
                var v1 = od1 * (f1 / SafeLen(od1));
                var v2 = od2 * (f2 / SafeLen(od2));
                // The new vertex is the lines' intersection. When there is none, the old P1 is
                // kept.
                var st = SketchMath.LineIntersection(n1.A, n1.B, n2.A, n2.B) ?? d.P1;
                // Each arm point stays at its old distance from the vertex.
                var r1 = (d.P2 - d.P1).Length;
                var r2 = (d.P3 - d.P1).Length;
                var q0 = st + v1 * r1;
                var q1 = st + v2 * r2;
                var moved = d with { P1 = st, P2 = q0, P3 = q1 };
                var (ac0, ac, ac1, ac2) = moved.AngleArc;
                var dr = (d.Location - d.P1).Length;
                // The label is placed with SketchMath.Polar from the moved dimension's AngleArc,
                // at its old distance from the vertex (ac when that was zero) and at angle ac1 +
                // ac2/2.
                return moved with { Location = SketchMath.Polar(ac0, dr > 1e-9 ? dr : ac, ac1 + ac2 / 2) };
            }
            case DimensionKind.Aligned when d.Ref2 == null && d.Ref1 is { } p && d.Target is { } t
                && SketchRefs.Point(after, p) is { } pp && after.Find(t) is SketchLine l
                && l.Length >= 1e-12:
            {
                var u = (l.B - l.A) * (1 / l.Length);
                // P2 becomes the foot of the perpendicular from the point onto the infinite line.
                var q = l.A + u * ((pp.X - l.A.X) * u.X + (pp.Y - l.A.Y) * u.Y);
                if ((pp - d.P1).Length < 1e-12 && (q - d.P2).Length < 1e-12) return null;
                // The label shifts by the mean motion of the two ends. A point moving (2,0) with a
                // fixed foot shifts it by (1,0).
                var mid = ((pp - d.P1) + (q - d.P2)) * 0.5;
                return d with { P1 = pp, P2 = q, Location = d.Location + mid };
            }
            case DimensionKind.Aligned or DimensionKind.Horizontal or DimensionKind.Vertical when d.Ref1 is { } p && d.Ref2 is { } q
                && SketchRefs.Point(after, p) is { } pp && SketchRefs.Point(after, q) is { } qq:
            {
                if ((pp - d.P1).Length < 1e-12 && (qq - d.P2).Length < 1e-12) return null;
                var dP = pp - d.P1;
                var dQ = qq - d.P2;
                var mid = (dP + dQ) * 0.5;
                // An ordinate dimension takes its x shift from Q and its y shift from P for
                // Horizontal, and the reverse for Vertical.
                if (d.Ordinate && d.Kind == DimensionKind.Horizontal) mid = new Point2D(dQ.X, dP.Y);
                else if (d.Ordinate && d.Kind == DimensionKind.Vertical) mid = new Point2D(dP.X, dQ.Y);
                else if (d.Kind == DimensionKind.Horizontal)
                {
                    // A horizontal label moves in x by the average and in y with the point
                    // vertically nearer to it, P on a tie. With P1.y = 0, P2.y = 10 and label y =
                    // 2 it follows P.
                    var distA = Math.Abs(d.P1.Y - d.Location.Y);
                    var distB = Math.Abs(d.P2.Y - d.Location.Y);
                    mid = new Point2D(mid.X, distA <= distB ? dP.Y : dQ.Y);
                }
                else if (d.Kind == DimensionKind.Vertical)
                {
                    var distA = Math.Abs(d.P1.X - d.Location.X);
                    var distB = Math.Abs(d.P2.X - d.Location.X);
                    mid = new Point2D(distA <= distB ? dP.X : dQ.X, mid.Y);
                }
                return d with { P1 = pp, P2 = qq, Location = d.Location + mid };
            }
        }
        return null;
    }

    /// <summary>
    /// Removes constraints that are unresolvable or unmet within 1e-6 at the current geometry.
    /// Dimensions whose stored points no longer lie on their bound geometry are replaced by
    /// Sketch.Unbind's result.
    /// </summary>
    public static Sketch Prune(Sketch sketch)
    {
        // Nothing to check when there are no constraints and no dimension has references.
        if (sketch.Constraints.Count == 0 && !sketch.Entities.OfType<SketchDimension>().Any(d => Sketch.DimensionRefs(d).Any())) return sketch;

        var lay = new Layout();
        foreach (var e in sketch.Entities) if (SketchRefs.IsGeometry(e)) lay.Add(e);
        var x = lay.X.ToArray();
        var q = sketch;

        // Each constraint is tested alone against the unmoved geometry.
        foreach (var c in sketch.Constraints)
        {
            var eqs = new List<Eq>();
            if (!AddConstraint(eqs, lay, c, x) || !eqs.All(e => Math.Abs(e.F(x)) <= 1e-6))
                q = q with { Constraints = q.Constraints.Remove(c) };
        }

        foreach (var d in sketch.Entities.OfType<SketchDimension>())
        {
            // Dimensions without references are left as they are.
            if (!Sketch.DimensionRefs(d).Any()) continue;
            bool keep;
            switch (d.Kind)
            {
                case DimensionKind.Radius or DimensionKind.Diameter:
                {
                    var target = d.Target is { } tr ? sketch.Find(tr) : null;
                    (Point2D C, double R)? center = target is SketchCircle c1 ? (c1.Center, c1.Radius)
                        : target is SketchArc a1 ? (a1.Center, a1.Radius) : null;
                    // Kept only if the target is still a circle or arc centred at P1 with radius
                    // |P2 − P1|.
                    keep = center != null && (center.Value.C - d.P1).Length <= 1e-6 && Math.Abs(center.Value.R - (d.P2 - d.P1).Length) <= 1e-6;
                    break;
                }
                case DimensionKind.Angle:
                    // Kept only if P2 still lies on the first line and P3 on the second.
                    keep = d.Target is { } t1 && d.Target2 is { } t2
                        && sketch.Find(t1) is SketchLine l1 && sketch.Find(t2) is SketchLine l2
                        && SketchMath.DistanceToLine(d.P2, l1.A, l1.B) <= 1e-6 && SketchMath.DistanceToLine(d.P3, l2.A, l2.B) <= 1e-6;
                    break;
                case DimensionKind.Aligned when d.Ref2 == null:
                    // Kept only if the point still sits at P1 and P2 still lies on the line.
                    keep = d.Ref1 is { } p && SketchRefs.Point(sketch, p) is { } pp && (pp - d.P1).Length <= 1e-6
                        && d.Target is { } t && sketch.Find(t) is SketchLine l && SketchMath.DistanceToLine(d.P2, l.A, l.B) <= 1e-6;
                    break;
                default:
                    // Kept only if both referenced points still sit at P1 and P2.
                    keep = d.Ref1 is { } r1 && d.Ref2 is { } r2
                        && SketchRefs.Point(sketch, r1) is { } pr1 && SketchRefs.Point(sketch, r2) is { } pr2
                        && (pr1 - d.P1).Length <= 1e-6 && (pr2 - d.P2).Length <= 1e-6;
                    break;
            }
            if (!keep) q = q.Replace(Sketch.Unbind(d));
        }
        return q;
    }

    /// <summary>
    /// Lists constraints that cannot be resolved or whose residual exceeds tolerance at the current
    /// geometry.
    /// </summary>
    public static IReadOnlyList<SketchConstraint> Violated(Sketch sketch, double tolerance = 1e-6)
    {
        var lay = new Layout();
        foreach (var e in sketch.Entities) if (SketchRefs.IsGeometry(e)) lay.Add(e);
        var x = lay.X.ToArray();
        var bad = new List<SketchConstraint>();
        foreach (var c in sketch.Constraints)
        {
            var eqs = new List<Eq>();
            var ok = AddConstraint(eqs, lay, c, x)
                     && !eqs.Any(e => Math.Abs(e.F(x)) > tolerance);
            if (!ok) bad.Add(c);
        }
        return bad;
    }

    /// <summary>
    /// Compares the Jacobian rank of the part connected to d, with d driving and with d not
    /// driving. Equal ranks mean d's equation adds no independent condition. A dimension that binds
    /// to nothing yields (0,0) both times and counts as redundant.
    /// </summary>
    public static bool IsRedundant(Sketch sketch, SketchDimension d)
    {
        if (sketch.Find(d.Id) == null)
            sketch = sketch.Add(d);
        return RankInfo(sketch.Replace(d with { Driving = true }), true, d.Id).Item2
            == RankInfo(sketch.Replace(d with { Driving = false }), true, d.Id).Item2;
    }

    /// <summary>Počet stupňů volnosti náčrtu – počet proměnných mínus hodnost Jakobiánu vazeb a kót.</summary>
    public static int DegreesOfFreedom(Sketch sketch, bool topology = false)
    {
        // Free variables minus independent equations.
        var (n, rank) = RankInfo(sketch, topology);
        return n - rank;
    }

    /// <summary>
    /// Returns (number of variables, Jacobian rank). With focus it uses only the equations
    /// connected to the focused dimension, and counts only their variables.
    /// </summary>
    private static (int, int) RankInfo(Sketch sketch, bool topology, Guid? focus = null)
    {
        var lay = new Layout();
        foreach (var e in sketch.Entities) if (SketchRefs.IsGeometry(e)) lay.Add(e);
        var x = lay.X.ToArray();
        var eqs = new List<Eq>();
        foreach (var c in sketch.Constraints) AddConstraint(eqs, lay, c, x);
        HashSet<int> focusVars = [];
        // The same inferred topology as Solve with Maintain, without any FreeDirection exception.
        if (topology)
        {
            var coveredByConstraints = sketch.Constraints.SelectMany(c => c.Entities()).ToHashSet();
            foreach (var r in SketchRelations.Infer(sketch, null, SketchRelations.Topology))
            {
                if (r.Kind is ConstraintKind.Horizontal or ConstraintKind.Vertical && r.E1 is { } coveredTopology
                    && coveredByConstraints.Contains(coveredTopology)) continue;
                AddConstraint(eqs, lay, r, x);
            }
        }
        foreach (var d in sketch.Entities.OfType<SketchDimension>())
        {
            var from = eqs.Count;
            // The focused dimension is added even if not driving, so its variables can be
            // collected, and is removed again if it is not driving.
            if (d.Driving || d.Id == focus) AddDimension(eqs, lay, d, d.Value, x);
            if (d.Id == focus)
            {
                for (var i = from; i < eqs.Count; i++) focusVars.UnionWith(eqs[i].Vars);
                if (!d.Driving) eqs.RemoveRange(from, eqs.Count - from);
            }
        }
        // Grows the connected set: any equation that touches a connected variable joins it and
        // adds its own variables, until a pass adds nothing.
        if (focus != null)
        {
            var connected = new HashSet<int>(focusVars);
            var relevant = new List<Eq>();
            var rest = eqs;
            var changed = true;
            while (changed)
            {
                changed = false;
                var blocked = new List<Eq>();
                foreach (var e in rest)
                    if (e.Vars.Any(connected.Contains))
                    {
                        relevant.Add(e);
                        connected.UnionWith(e.Vars);
                        changed = true;
                    }
                    else blocked.Add(e);
                rest = blocked;
            }
            eqs = relevant;
        }
        var vars = eqs.SelectMany(e => e.Vars).Distinct().OrderBy(v => v).ToList();
        // With no variables involved and no focus, every slot is free with rank 0. With focus the
        // result is (0, 0).
        if (vars.Count == 0) return (focus == null ? x.Length : 0, 0);
        var index = vars.Select((v, i) => (v, i)).ToDictionary(t => t.v, t => t.i);
        int m = eqs.Count, n = vars.Count;
        // A dense Jacobian by central differences at the current geometry. Columns follow the
        // sorted order of the variables involved.
        var j = new double[m, n];
        for (var k = 0; k < m; k++)
            foreach (var v in eqs[k].Vars)
            {
                var old = x[v];
                var h = 1e-7 * Math.Max(1, Math.Abs(old));
                x[v] = old + h;
                var fp = eqs[k].F(x);
                x[v] = old - h;
                var fm = eqs[k].F(x);
                x[v] = old;
                j[k, index[v]] = (fp - fm) / (2 * h);
            }
        return (focus == null ? x.Length : n, Rank(j, m, n));
    }

    /// <summary>Hodnost matice Gaussovou–Jordanovou eliminací s výběrem pivotu – matici změní.</summary>
    private static int Rank(double[,] a, int m, int n)
    {
        // Counts pivots. Columns with no usable pivot are dependent and add nothing.
        var rank = 0;
        var usedRow = new bool[m];
        var max = 0.0;
        foreach (var v in a) max = Math.Max(max, Math.Abs(v));
        // The threshold is 1e-7 relative to the largest entry, but never below 1e-7 absolute.
        var eps = Math.Max(1e-7, max * 1e-7);
        for (var c = 0; c < n; c++)
        {
            var pivot = -1;
            var best = eps;
            for (var r = 0; r < m; r++)
                if (!usedRow[r] && Math.Abs(a[r, c]) > best) { best = Math.Abs(a[r, c]); pivot = r; }
            if (pivot < 0) continue;
            usedRow[pivot] = true;
            rank++;
            for (var r = 0; r < m; r++)
            {
                if (r == pivot || a[r, c] == 0) continue;
                var f = a[r, c] / a[pivot, c];
                // Eliminates this column from every other row. Earlier columns are skipped in the
                // update.
                for (var k = c; k < n; k++) a[r, k] -= f * a[pivot, k];
            }
        }
        return rank;
    }
}
