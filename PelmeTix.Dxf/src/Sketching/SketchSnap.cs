using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

/// <summary>"Objektové" uchopení: body bližší než poloměr přichytu mají přednost před bodem ve volném
/// prostoru, mezi nimi rozhoduje vzdálenost; mřížka je záložní prostředek. Přichytává se pouze
/// ke geometrii, ne k textu ani kótám.</summary>
public static class SketchSnap
{
    /// <summary>Vyřeš kurzor na přichycený bod. <paramref name="ignore"/> jsou entity, ke kterým se
    /// nepřichytává (např. právě kreslená entita). <paramref name="from"/>: kotevní bod, ke kterému
    /// se hledá tečna a kolmice. <paramref name="tracked"/>: body, podle kterých se zarovnává v osách.</summary>
    public static SnapResult Find(Sketch sketch, Point2D cursor, double radius, SnapSettings settings,
        IReadOnlyCollection<Guid>? ignore = null, Point2D? from = null, IReadOnlyList<Point2D>? tracked = null)
    {
        const double alignGap = 1.5; // dosah zarovnání k taženým bodům v násobcích poloměru přichytu

        SnapResult? best = null;
        // Starts at the snap radius, so Try accepts only points within it, and each accepted point
        // lowers it to its own distance.
        var bestDistance = radius;                          // nejlepší vzdálenost přichytu (kandidát se musí vejít dovnitř poloměru)

        // Okolí kurzoru přes prostorový index skici, ne přes celý výkres. Pro výkresy do
        // SnapGrid.MinEntities entit se projdou všechny entity.
        var near = sketch.Entities.Count <= SnapGrid.MinEntities
            ? sketch.Entities
            : SnapGrid.For(sketch).Query(cursor, radius * 4);
        // Gathers entities within four radii, plus circles and arcs whose centre lies within one
        // radius, since their outline can be far away while the centre is still a target.
        var candidates = near
            .Where(e => ignore is null || !ignore.Contains(e.Id))
            .Where(e => e is not (SketchText or SketchDimension)                      // anotace nejsou geometrie, ke které se přichytává
                && (e.DistanceTo(cursor) <= radius * 4
                    || (e is SketchCircle c && (c.Center - cursor).Length <= radius)  // kruh a oblouk se středem u kurzoru
                    || (e is SketchArc a && (a.Center - cursor).Length <= radius)))
            .ToList();

        void Try(Point2D p, SnapKind kind, Guid? entity)
        {
            var d = (p - cursor).Length;
            // Ties pass this test, so among points at equal distance the last one tried wins.
            if (d > bestDistance) return;
            bestDistance = d;                                     // bližší bod byl nalezen, vzdálenost se zpřísňuje
            best = new SnapResult(p, kind, entity);
        }

        // konec/střed/kvadrant
        foreach (var e in candidates)
            foreach (var (p, kind) in e.SnapPoints())
                if (Enabled(settings, kind)) Try(p, kind, e.Id);

        // Snap stages run in a fixed order and each returns as soon as it finds anything, so an
        // exact point within the radius always wins over an intersection, midpoint, tangent or
        // anything later.
        if (best is not null) return best.Value;              // jakýkoli exaktní bod má přednost před křížením

        // průsečík dvou viditelných entit; při příliš mnoha kandidátech se nehledá
        if (settings.Intersection && candidates.Count <= MaxIntersectionCandidates)
        {
            // Every unordered pair is tested once, which is quadratic in candidates; above
            // MaxIntersectionCandidates this stage is skipped.
            for (var i = 0; i < candidates.Count; i++)
                for (var j = i + 1; j < candidates.Count; j++)
                    foreach (var p in SketchMath.Intersections(candidates[i], candidates[j]))
                        Try(p, SnapKind.Intersection, candidates[i].Id);
            if (best is not null) return best.Value;
        }

        // midpoint: střed úsečky nebo oblouku, který leží v dosahu kurzoru
        if (settings.Midpoint)
        {
            foreach (var e in candidates)
            {
                if (e is not (SketchLine or SketchArc)) continue;
                // The entity itself must be within the radius, yet its midpoint may lie up to
                // three radii from the cursor.
                if (e.DistanceTo(cursor) > radius) continue; // entita musí ležet v poloměru přichytu
                var mid = e is SketchLine ll ? ll.Midpoint : ((SketchArc)e).Midpoint;
                var dm = (mid - cursor).Length;
                if (dm > 3 * radius) continue;
                if (best is null || dm < bestDistance) { bestDistance = dm; best = new SnapResult(mid, SnapKind.Midpoint, e.Id); }
            }
            if (best is not null) return best.Value;
            // The midpoint stage can accept points up to three radii away and narrows bestDistance as it
            // goes, so the limit is reset here or later stages would be judged against a stale
            // distance.
            bestDistance = radius;                                   // ani netrefený midpoint kandidát nezužuje pole následujících metod
        }

        // body ve vztahu ke kotevnímu bodu: tečné body na kruzích a obloucích a pata kolmice na úsečce
        if (from is { } anchor)
        {
            foreach (var e in candidates)
            {
                if (e is SketchCircle or SketchArc)
                {
                    if (!settings.Tangent) continue;
                    var o = e is SketchCircle cc ? cc.Center : ((SketchArc)e).Center;
                    var r = e is SketchCircle dd ? dd.Radius : ((SketchArc)e).Radius;
                    var toP = anchor - o;
                    var d = toP.Length;
                    // From an anchor inside or on the circle there is no tangent point; the margin
                    // also keeps r / d at most 1 for Acos.
                    if (d <= r + 1e-9) continue;                          // bod je uvnitř kruhu/oblouku: žádná tečna
                    var baseAng = Math.Atan2(toP.Y, toP.X);
                    // The tangent points lie at ±acos(r/d) from the direction to the anchor; for r
                    // = 1 and d = 2 that is ±60°.
                    var half = Math.Acos(r / d);
                    foreach (var ang in new[] { baseAng + half, baseAng - half })
                    {
                        var pt = SketchMath.Polar(o, r, ang);
                        if (e is SketchArc arcE && !arcE.Contains(ang)) continue; // tečný bod mimo oblouk
                        var dt = (pt - cursor).Length;
                        if (dt > bestDistance) continue;
                        bestDistance = dt;
                        best = new SnapResult(pt, SnapKind.Tangent, e.Id);
                    }
                }
                else if (e is SketchLine aln && settings.Perpendicular && aln.Length > 1e-9)
                {
                    var foot = SketchMath.ClosestOnSegment(anchor, aln.A, aln.B);
                    // A foot clamped to an end point is not a true perpendicular, so it is
                    // skipped.
                    if ((foot - aln.A).Length < 1e-9) continue; // pata v koncovém bodě není kolmice
                    if ((foot - aln.B).Length < 1e-9) continue;
                    if ((foot - anchor).Length < 1e-9) continue;              // kotva leží přímo na úsečce
                    var d = (foot - cursor).Length;
                    if (d > bestDistance) continue;
                    bestDistance = d;
                    best = new SnapResult(foot, SnapKind.Perpendicular, e.Id);
                }
            }
            if (best is not null) return best.Value;
        }

        // nejbližší bod entity k ukazateli, jako poslední cíl před záložním prostředkem
        if (settings.Nearest)
        {
            foreach (var e in candidates)
            {
                var np = SketchMath.Nearest(e, cursor);
                if (np is null) continue;
                var d = (np.Value - cursor).Length;
                if (d > bestDistance) continue;
                bestDistance = d;
                best = new SnapResult(np.Value, SnapKind.Nearest, e.Id);
            }
            if (best is not null) return best.Value;
        }

        // zarovnání v osách: bod, jehož X nebo Y je blízko kurzoru (a v druhé ose dál než poloměr),
        // usadí příslušnou souřadnici; druhá souřadnice zůstává kurzorová. Tažené body mají širší
        // dosah a přednost před ostatními body.
        if (settings.Alignment)
        {
            Point2D? ax = null, ay = null;
            double bx = radius, by = radius;

            void Pick(Point2D p, ref double limitX, ref double limitY)
            {
                var dx = Math.Abs(p.X - cursor.X);
                var dy = Math.Abs(p.Y - cursor.Y);
                // A point aligns on X only when it is more than a radius away in Y, and the
                // reverse, so a point already near the cursor is left to the point snaps rather
                // than to alignment.
                if (dx <= limitX && dy > radius) { limitX = dx; ax = p; }
                if (dy <= limitY && dx > radius) { limitY = dy; ay = p; }
            }

            if (tracked is { Count: > 0 }) {
                bx = by = alignGap * radius;
                foreach (var p in tracked) Pick(p, ref bx, ref by);
                // A negative limit can never be met by an absolute difference, so an axis already
                // taken by a tracked point cannot be taken over by the anchor or by sketch points.
                if (ax != null) bx = -1;   // osa zarovnaná k taženému bodu už se nepřebírá
                if (ay != null) by = -1;
                // An axis that no tracked point claimed falls back to the plain snap radius for
                // the remaining points.
                if (ax == null) bx = radius;
                if (ay == null) by = radius;
            }
            if (from is { } a0) Pick(a0, ref bx, ref by); // zarovnání ke kotevnímu bodu

            foreach (var e in sketch.Entities)
            {
                if (ignore is not null && ignore.Contains(e.Id)) continue;
                if (!SketchRefs.IsGeometry(e)) continue; // jen body geometrie, ne textů a kót
                foreach (var kp in SketchRefs.KeyPoints(e))
                {
                    if (SketchRefs.Point(e, kp.Role) is not { } q) continue;
                    Pick(q, ref bx, ref by);
                }
            }

            if (ax != null || ay != null)
            {
                var x = ax?.X ?? cursor.X;
                var y = ay?.Y ?? cursor.Y;
                return new SnapResult(new Point2D(x, y), SnapKind.Alignment)
                {
                    AlignX = ax,      // body, ke kterým se osy zarovnaly
                    AlignY = ay,
                };
            }
        }

        // mřížka jako poslední prostředek, až když není v dosahu žádný objekt
        if (settings.Grid > 0)
        {
            var step = settings.Grid;
            // Rounds each coordinate to the nearest multiple of the step; with step 10, (14, 26)
            // gives (10, 30), used only if that lies within the radius.
            var g = new Point2D(Math.Round(cursor.X / step) * step, Math.Round(cursor.Y / step) * step);
            if ((g - cursor).Length <= radius) return new SnapResult(g, SnapKind.Grid);
        }

        return new SnapResult(cursor, SnapKind.None);
    }

    private static bool Enabled(SnapSettings s, SnapKind kind)
    {
        // Only the four point kinds returned by SnapPoints can be enabled here; any other kind is
        // rejected.
        return kind switch
        {
            SnapKind.Endpoint => s.Endpoint,
            SnapKind.Midpoint => s.Midpoint,
            SnapKind.Center => s.Center,
            SnapKind.Quadrant => s.Quadrant,
            _ => false,
        };
    }

    /// <summary>Nejvyšší počet kandidátů, pro které se ještě hledají průsečíky.</summary>
    internal static int MaxIntersectionCandidates = 150;
}
