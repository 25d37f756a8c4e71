using PelmeTix.Geometry;
using PelmeTix.Localization;

namespace PelmeTix.Dxf.Sketching;

/// <summary>Kreslicí úpravy entit: ořez rohu, rozdělení úsečky, oblouku a kruhu, tažení bodů a
/// natažení oknem. Operace vrací novou skicu; při neúspěchu vrací <c>null</c> s textem důvodu.</summary>
public static class SketchModify
{
    /// <summary>Ořízni dvě úsečky do rohu v bodě jejich průsečíku: obě úsečky se zkrátí nebo prodlouží ke
    /// společnému bodu, části na straně <paramref name="pick1"/>/<paramref name="pick2"/> zůstanou.
    /// Rovnoběžné úsečky roh nemají.</summary>
    public static Sketch? TrimCorner(Sketch sketch, Guid first, Point2D pick1, Guid second, Point2D pick2, out string? error)
    {
        error = null;
        // Both ids must be lines and must differ, since a corner needs two separate lines.
        if (sketch.Find(first) is not SketchLine l1 || sketch.Find(second) is not SketchLine l2 || first == second)
        {
            error = L.T("Vyberte dvě různé úsečky.");
            return null;
        }
        if (SketchMath.LineIntersection(l1.A, l1.B, l2.A, l2.B) is not { } X)
        {
            error = L.T("Úsečky jsou rovnoběžné – nemají roh.");
            return null;
        }
        if (CornerPart(l1, pick1, X) is not { } k1 || CornerPart(l2, pick2, X) is not { } k2)
        {
            error = L.T("Úsečka by měla nulovou délku.");
            return null;
        }
        // po ořezu se pročistí vazby a upravené úsečky se znovu provážou s okolím
        return SketchRelations.AutoRelate(SketchSolver.Prune(sketch.Replace(k1).Replace(k2)), [first, second]);
    }

    // část úsečky na straně výběru od průsečíku
    private static SketchLine? CornerPart(SketchLine l, Point2D pick, Point2D x)
    {
        var dir = l.B - l.A;
        var len2 = dir.X * dir.X + dir.Y * dir.Y;
        // A line of zero length has no direction, so the intersection cannot be given a parameter
        // on it.
        if (len2 < 1e-18) return null;
        double T(Point2D p) => ((p.X - l.A.X) * dir.X + (p.Y - l.A.Y) * dir.Y) / len2;
        var t = T(x);
        // t is the parameter of the intersection along A→B, with 0 at A and 1 at B. The side of
        // the pick decides which part stays, and the end moved to the intersection is the one that
        // lets the line reach it. For t = 0.5 and a pick beyond it, A moves to the intersection
        // and B stays.
        var line = T(pick) >= t
            ? (t < 1 ? l with { A = x } : l with { B = x })
            : (0 < t ? l with { B = x } : l with { A = x });
        // A part of length zero means the intersection is at the end being kept; returning null
        // makes the trim fail.
        return line.Length < 1e-9 ? null : line;
    }

    /// <summary>Rozděl úsečku, oblouk nebo kruh v bodě: referenční vztahy v koncovém bodě se převedou na
    /// nový koncový bod, vznikne koincidence a vhodná kolinearita/sdílený střed/shodnost, aby úprava
    /// nerozhodila okolí.</summary>
    public static Sketch? Split(Sketch sketch, Guid id, Point2D at, out string? error)
    {
        error = null;
        switch (sketch.Find(id))
        {
            case SketchLine l:
                {
                    var p = SketchMath.ClosestOnSegment(at, l.A, l.B);
                    if ((p - l.A).Length < 1e-6 || (p - l.B).Length < 1e-6)
                    {
                        error = L.T("Bod rozdělení je v koncovém bodě.");
                        return null;
                    }
                    var first = l with { B = p };
                    var second = new SketchLine(p, l.B) { Layer = l.Layer };
                    // The old end of the line now belongs to the second part, so references to it
                    // move there before the joining coincidence is added; in the other order, the
                    // new End–Start coincidence would be moved onto the second part as well.
                    var split = MoveEndRefs(sketch.Replace(first).Add(second), id, second.Id)
                        .AddConstraint(new SketchConstraint(ConstraintKind.Coincident)
                        {
                            P1 = new SketchPointRef(id, PointRole.End),
                            P2 = new SketchPointRef(second.Id, PointRole.Start),
                        })
                        .AddConstraint(new SketchConstraint(ConstraintKind.Collinear) { E1 = id, E2 = second.Id });
                    return split;
                }

            case SketchArc a:
                {
                    // The split angle is measured from StartAngle and normalised, so t is the
                    // sweep of the first part; within 1e-6 of either end it is rejected.
                    var t = SketchMath.NormalizeAngle(Math.Atan2(at.Y - a.Center.Y, at.X - a.Center.X) - a.StartAngle);
                    if (t < 1e-6 || t > a.SweepAngle - 1e-6)
                    {
                        error = L.T("Bod rozdělení je v koncovém bodě.");
                        return null;
                    }
                    var first = a with { SweepAngle = t };
                    // The second arc starts where the first ends and takes the rest of the sweep;
                    // a 90° arc split at 30° gives 30° and 60°.
                    var second = new SketchArc(a.Center, a.Radius, a.StartAngle + t, a.SweepAngle - t) { Layer = a.Layer };
                    var split = MoveEndRefs(sketch.Replace(first).Add(second), id, second.Id)
                        .AddConstraint(new SketchConstraint(ConstraintKind.Coincident)
                        {
                            P1 = new SketchPointRef(id, PointRole.End),
                            P2 = new SketchPointRef(second.Id, PointRole.Start),
                        })
                        .AddConstraint(new SketchConstraint(ConstraintKind.Concentric) { E1 = id, E2 = second.Id })
                        .AddConstraint(new SketchConstraint(ConstraintKind.Equal) { E1 = id, E2 = second.Id });
                    return split;
                }

            case SketchCircle c:
                {
                    // kruh na dva půlkruhové oblouky začínající v bodě na obvodu
                    var ang = Math.Atan2(at.Y - c.Center.Y, at.X - c.Center.X);
                    // The first half keeps the circle's id, so constraints on the circle stay
                    // attached to an entity, now an arc.
                    var first = new SketchArc(c.Center, c.Radius, ang, Math.PI) { Id = c.Id, Layer = c.Layer };
                    var second = new SketchArc(c.Center, c.Radius, ang + Math.PI, Math.PI) { Layer = c.Layer };
                    return SketchRelations.AutoRelate(sketch.Replace(first).Add(second)
                        .AddConstraint(new SketchConstraint(ConstraintKind.Equal) { E1 = c.Id, E2 = second.Id }), [c.Id, second.Id]);
                }

            default:
                error = L.T("Rozdělit jde úsečku, oblouk nebo kruh.");
                return null;
        }
    }

    /// <summary>Přepoj referenční vztahy z koncového bodu <paramref name="from"/> na nový koncový
    /// bod <paramref name="to"/> (dělení entity); ostatní body zůstanou.</summary>
    private static Sketch MoveEndRefs(Sketch sketch, Guid from, Guid to)
    {
        var end = new SketchPointRef(from, PointRole.End);
        var moved = new SketchPointRef(to, PointRole.End);
        SketchPointRef? Shift(SketchPointRef? r) => r == end ? moved : r;
        // Only the End point of the split entity is re-pointed; its Start, Center and all other
        // references are left as they were.
        var constraints = sketch.Constraints.ConvertAll(c => c with { P1 = Shift(c.P1), P2 = Shift(c.P2) });
        var entities = sketch.Entities.ConvertAll<SketchEntity>(e => e is SketchDimension d
            ? d with { Ref1 = Shift(d.Ref1), Ref2 = Shift(d.Ref2) }
            : e);
        return SketchSolver.Prune(sketch with { Constraints = constraints, Entities = entities });
    }

    /// <summary>Tažení uchopených bodů: každý bod má cíl <c>bod + delta</c>, zbytek skici dopočítá řešič.</summary>
    public static Sketch? MovePoints(Sketch sketch, IReadOnlyCollection<SketchPointRef> points, Point2D delta, out string? error)
    {
        var req = new SolveRequest();
        foreach (var r in points)
            if (SketchRefs.Point(sketch, r) is { } at)
                req.Targets.Add((r, at + delta));
        // Each dragged entity is marked free in direction, so the solver may move it along with
        // its targets.
        foreach (var r in points) req.FreeDirection.Add(r.Entity);
        return SketchSolver.Solve(sketch, req, out error);
    }

    /// <summary>Natažení oknem: body geometrie uvnitř obdélníku <paramref name="a"/>–<paramref name="b"/>
    /// se posunou o <paramref name="delta"/> a vazby dopočítá řešič; když řešič selže, natáhnou se
    /// entity zasahující do okna přímo.</summary>
    public static Sketch? StretchWindow(Sketch sketch, Point2D a, Point2D b, Point2D delta, out string? error)
    {
        var x0 = Math.Min(a.X, b.X); var x1 = Math.Max(a.X, b.X);
        var y0 = Math.Min(a.Y, b.Y); var y1 = Math.Max(a.Y, b.Y);
        bool Inside(Point2D p) => p.X >= x0 && p.X <= x1 && p.Y >= y0 && p.Y <= y1;
        var anchors = new List<SketchPointRef>();
        foreach (var e in sketch.Entities)
        {
            if (!SketchRefs.IsGeometry(e)) continue;
            foreach (var kp in SketchRefs.KeyPoints(e))
                if (SketchRefs.Point(e, kp.Role) is { } q && Inside(q))
                    anchors.Add(kp);
        }
        if (anchors.Count == 0)
        {
            error = L.T("V okně nejsou žádné body.");
            return null;
        }
        // oblouk zcela uvnitř se táhne celý i se středem
        foreach (var arc in sketch.Entities.OfType<SketchArc>())
            if (Inside(arc.Start) && Inside(arc.End)
                && !anchors.Contains(new SketchPointRef(arc.Id, PointRole.Center)))
                anchors.Add(new SketchPointRef(arc.Id, PointRole.Center));

        if (MovePoints(sketch, anchors, delta, out error) is { } moved)
        {
            // texty celé uvnitř okna se posunou vždy, kóty jen tehdy, když je řešič nezměnil
            foreach (var e in sketch.Entities)
            {
                if (SketchRefs.IsGeometry(e)) continue;
                if (moved.Find(e.Id) is not { } solved) continue;
                double minX = double.MaxValue, minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;
                e.ExtendBounds(ref minX, ref minY, ref maxX, ref maxY);
                // Texts lying wholly inside the window always move. Dimensions move only if the
                // solver left them unchanged, which keeps a dimension the solver already changed
                // from being moved twice.
                if (minX >= x0 && maxX <= x1 && minY >= y0 && maxY <= y1
                    && (e is SketchText || solved.Equals(e)))
                    moved = moved.Replace(solved.Moved(delta));
            }
            return moved;
        }

        // řešič selhal: entity zasahující do okna se natáhnou přímo, bez ohledu na vazby
        var result = sketch;
        foreach (var e in sketch.Entities)
        {
            // Without the solver, line ends inside the window move on their own, while circles and
            // arcs only move as a whole; constraints may be left unmet.
            SketchEntity? stretched = e switch
            {
                SketchLine line when Inside(line.A) || Inside(line.B) => line with
                {
                    A = Inside(line.A) ? line.A + delta : line.A,
                    B = Inside(line.B) ? line.B + delta : line.B,
                },
                SketchCircle circle when Inside(circle.Center) => circle.Moved(delta),
                SketchArc arc when Inside(arc.Start) && Inside(arc.End) => arc.Moved(delta),
                _ => null,
            };
            if (stretched is not null)
                result = result.Replace(stretched);
        }

        // The fallback counts as success, so the error from the failed solve is cleared.
        error = null;
        return SketchSolver.Prune(result);
    }
}
