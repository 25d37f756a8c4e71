/*
 * Adds the constraint, dimension and drag commands to the sketch editor, which keeps the current
 * Sketch, the selection, the active tool and the last error message. Each edit builds a new sketch
 * value through Replace, Add, Remove or AddConstraints and hands it to Apply, and most commands
 * then raise Changed. AutoDimension first splits the non-construction entities into parts with
 * PartsOf and collects candidates per part. AutoOrdinateDimensions measures from a single origin
 * point instead. Dragging runs in order: BeginPointDrag picks a point or radius target,
 * UpdatePointDrag rebuilds DragPreview, and then FinishPointDrag commits the preview or
 * CancelPointDrag drops it.
 */
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Localization;

namespace PelmeTix.Editor.Sketching;

/// <summary>
/// Logika editoru skic nad UI: výběr, nástroje, vazby, kóty a tažení. Operace nad skicou jsou
/// volné funkce v <c>PelmeTix.Dxf.Sketching</c>; tady je jen jejich stavový obal (aktuální
/// skica, poslední chyba).
/// </summary>
public sealed partial class SketchEditor
{
    /// <summary>Přepne kótu mezi řídicí a měřenou.</summary>
    public string ToggleDriving(Guid dimensionId)
    {
        // The return value is the error text, and null means success; a missing id or a
        // non-dimension entity both give the same message.
        if (Sketch.Find(dimensionId) is not SketchDimension d)
        {
            return L.T("Vyberte kótu.");
        }
        if (!d.Driving)
        {
            // Řídicí kóta se nejdřív napojí na geometrii.
            var bound = SketchSolver.IsBound(Sketch, d) ? d : SketchSolver.Bind(Sketch, d, 1e-6);
            if (bound is null)
            {
                return L.T("Kóta není napojená na geometrii – nemůže řídit tvar.");
            }
            // A dimension that would over-determine the shape is refused and left as a measured
            // one.
            if (SketchSolver.IsRedundant(Sketch, bound))
            {
                return L.T("Rozměr už určují jiné kóty nebo vazby – kóta zůstane měřená.");
            }
            Apply(Sketch.Replace(bound with { Driving = true }));
        }
        else
        {
            // Switching to measured also clears Formula, so the dimension no longer carries an
            // expression.
            Apply(Sketch.Replace(d with { Driving = false, Formula = null }));
        }
        return null;
    }

    /// <summary>Výběr čar přepne na konstrukční a zpět.</summary>
    public bool ToggleConstruction()
    {
        // Only selected geometry counts, so selected dimensions or constraints do not make the
        // selection non-empty.
        var selected = Sketch.Entities
            .Where(e => Selection.Contains(e.Id) && SketchRefs.IsGeometry(e)).ToList();
        if (selected.Count == 0)
        {
            LastError = L.T("Nejdřív vyberte čáry.");
            Changed?.Invoke();
            return false;
        }
        // Smíšený výběr se stává konstrukčním; všechno už konstrukční → z výběru se stává obrys.
        bool makeConstruction = selected.Any(e => e.Layer != SketchLayer.Construction);
        Sketch sketch = Sketch;
        // Replacements accumulate on a local sketch, so Apply runs once for the whole selection.
        foreach (var e in selected)
        {
            sketch = sketch.Replace(e with
            {
                Layer = makeConstruction ? SketchLayer.Construction : SketchLayer.Cut
            });
        }
        LastError = null;
        Apply(sketch);
        return true;
    }

    /// <summary>Odvodí vazby mezi prvky výběru, bez výběru v celé skice.</summary>
    public int AssistRelations()
    {
        // A null scope asks Assist to work over the whole sketch.
        var scope = Selection.Count > 0 ? Selection.ToList() : null;
        Sketch grown = SketchRelations.Assist(Sketch, scope, null, out int added);
        if (added > 0)
        {
            Apply(grown);
        }
        // The count is reported even when it is zero, while Apply runs only when something was
        // added.
        MeasureText = L.T("Přidáno vazeb: {0}.", added);
        Changed?.Invoke();
        return added;
    }

    /// <summary>
    /// Osadí kóty, které vazby ještě neurčují. Kandidáti se sbírají přes všechny díly skici
    /// a teprve pak se napojují na geometrii; nadbytečné a už existující kóty se přeskočí.
    /// </summary>
    public int AutoDimension()
    {
        // Construction entities are excluded both from the check and from the parts used to
        // collect candidates.
        var scope = Sketch.Entities.Where(e => e.Layer != SketchLayer.Construction).ToList();
        if (scope.Count == 0)
        {
            LastError = L.T("Ve výkresu nejsou žádné obrysy.");
            Changed?.Invoke();
            return 0;
        }
        Sketch next = Sketch;
        int added = 0;
        var candidates = new List<SketchDimension>();
        foreach (var (outer, shape) in PartsOf(scope))
        {
            CollectDimensionCandidates(outer, shape, candidates);
        }
        foreach (var cand in candidates)
        {
            // Binding and the redundancy check run against next, so each candidate sees the
            // dimensions already added earlier in this loop.
            var bound = SketchSolver.IsBound(next, cand) ? cand : SketchSolver.Bind(next, cand, 1e-6);
            // A candidate counts as a duplicate when an existing dimension has the same kind, a
            // value within 1e-9, and either the same Target or the same Ref1 and Ref2 pair.
            if (bound is not null && !SketchSolver.IsRedundant(next, bound) &&
                !next.Entities.OfType<SketchDimension>().Any(d =>
                    d.Kind == bound.Kind && Math.Abs(d.Value - bound.Value) < 1e-9 &&
                    ((d.Target is not null && d.Target == bound.Target) ||
                     (d.Ref1 == bound.Ref1 && d.Ref2 == bound.Ref2))))
            {
                next = next.Add(bound with { Name = null });
                added++;
            }
        }
        LastError = null;
        MeasureText = L.T("Přidáno kót: {0}.", added);
        if (added > 0)
        {
            Apply(next);
        }
        Changed?.Invoke();
        return added;
    }

    /// <summary>
    /// Rozdělí skicu na díly: souvislé obrysy podle společných koncových bodů, vnořené obrysy
    /// přiřazené k nejmenšímu obalujícímu dílu a blízcí sousedé podobné výšky sloučení.
    /// </summary>
    private static List<(HashSet<Guid> Outer, List<SketchEntity> Shape)> PartsOf(List<SketchEntity> scope)
    {
        // A union-find over scope indices with path halving; each index starts as its own root.
        int n = scope.Count;
        int[] parent = Enumerable.Range(0, n).ToArray();
        int Find(int i)
        {
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }
        var byEnd = new Dictionary<(long, long), int>();
        void Stick(int i, PelmeTix.Geometry.Point2D p)
        {
            // Endpoints are snapped to a 1e-6 grid. For example, (1.0000004, 2) and (1.0000001, 2)
            // both become the key (1000000, 2000000) and so join one contour.
            var key = ((long)Math.Round(p.X / 1e-6), (long)Math.Round(p.Y / 1e-6));
            // The first entity that reaches an endpoint registers it, and any later entity at the
            // same key is merged with that first one.
            if (byEnd.TryGetValue(key, out int j))
            {
                parent[Find(i)] = Find(j);
            }
            else
            {
                byEnd[key] = i;
            }
        }
        // Only lines and arcs are linked; other entity types stay as single-entity contours.
        for (int i = 0; i < n; i++)
        {
            switch (scope[i])
            {
                case SketchLine l:
                    Stick(i, l.A);
                    Stick(i, l.B);
                    break;
                case SketchArc a:
                    Stick(i, a.Start);
                    Stick(i, a.End);
                    break;
            }
        }
        // Vnořené obrysy (např. díry) patří k nejmenšímu dílu, který je obaluje; proto se
        // zpracovávají od největší plochy.
        var boxes = Enumerable.Range(0, n)
            .GroupBy(i => Find(i))
            .Select(g =>
            {
                var shape = g.Select(i => scope[i]).ToList();
                // The bounds start at the opposite extremes so that the first ExtendBounds call
                // sets them. Area here is the bounding-box area, not the enclosed area.
                double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
                foreach (var e in shape)
                {
                    e.ExtendBounds(ref mnx, ref mny, ref mxx, ref mxy);
                }
                return (Shape: shape, mnx, mny, mxx, mxy, Area: (mxx - mnx) * (mxy - mny));
            })
            .OrderByDescending(x => x.Area)
            .ToList();
        var parts = new List<List<SketchEntity>>();
        var outers = new List<HashSet<Guid>>();
        var partBoxes = new List<(double mnx, double mny, double mxx, double mxy)>();
        // Because contours arrive largest first, any box that could contain the current one has
        // already been placed as a part.
        foreach (var b in boxes)
        {
            int host = -1;
            for (int i = 0; i < parts.Count; i++)
            {
                var ob = partBoxes[i];
                // A box counts as contained when it lies inside the part box with 1e-6 slack on
                // every side.
                if (b.mnx >= ob.mnx - 1e-6 && b.mxx <= ob.mxx + 1e-6 &&
                    b.mny >= ob.mny - 1e-6 && b.mxy <= ob.mxy + 1e-6)
                {
                    // Among all containing parts, the one with the smallest box area becomes the
                    // host.
                    if (host < 0 || ((ob.mxx - ob.mnx) * (ob.mxy - ob.mny) <
                        (partBoxes[host].mxx - partBoxes[host].mnx) * (partBoxes[host].mxy - partBoxes[host].mny)))
                    {
                        host = i;
                    }
                }
            }
            // A nested contour joins its host's entities, but its ids are not added to outers, so
            // Outer keeps only the ids of top-level contours.
            if (host >= 0)
            {
                parts[host].AddRange(b.Shape);
                continue;
            }
            parts.Add(new List<SketchEntity>(b.Shape));
            outers.Add(b.Shape.Select(e => e.Id).ToHashSet());
            partBoxes.Add((b.mnx, b.mny, b.mxx, b.mxy));
        }
        // Blízké sousední díly se sloučí.
        var group = Enumerable.Range(0, parts.Count).ToArray();
        // A second union-find, this time over part indices, used for merging neighbouring parts.
        int GRoot(int i) { while (group[i] != i) { group[i] = group[group[i]]; i = group[i]; } return i; }
        for (int i = 0; i < parts.Count; i++)
        {
            for (int j = i + 1; j < parts.Count; j++)
            {
                // Example: a spans x 0..20 and y 0..10, and b spans x 22..30 and y 1..9. Then
                // overlapY is 8, which is more than 5. The taller height is 10, which is under 2.5
                // × 8. The gap is 2, which is under 0.35 × 8 = 2.8. So the two parts merge. The
                // gap is negative when the boxes overlap horizontally.
                var a = partBoxes[i]; var b = partBoxes[j];
                double overlapY = Math.Min(a.mxy, b.mxy) - Math.Max(a.mny, b.mny);
                double gapH = Math.Max(a.mnx, b.mnx) - Math.Min(a.mxx, b.mxx);
                // The smaller of the two heights.
                double minH = Math.Min(a.mxy - a.mny, b.mxy - b.mny);
                // Dva díly se svislým překrytím přes polovinu výšky, podobnou výškou a malou mezerou jsou jedním dílem.
                if (overlapY > 0.5 * minH &&
                    Math.Max(a.mxy - a.mny, b.mxy - b.mny) < 2.5 * minH &&
                    gapH < 0.35 * minH)
                {
                    group[GRoot(i)] = GRoot(j);
                }
            }
        }
        // Produces one tuple per merged group, with the outer ids and entities of all its parts
        // combined.
        return Enumerable.Range(0, parts.Count)
            .GroupBy(i => GRoot(i))
            .Select(g => new
            {
                Outer = g.SelectMany(i => outers[i]).ToHashSet(),
                Shape = g.SelectMany(i => parts[i]).ToList()
            })
            .Select(g => (g.Outer, g.Shape))
            .ToList();
    }

    /// <summary>Osadí souřadnicové kóty od vztažného bodu skici.</summary>
    /// <param name="gap">Odsazení kót od obrysu.</param>
    public int AutoOrdinateDimensions(double gap = 12)
    {
        var scope = Sketch.Entities.Where(e => e.Layer != SketchLayer.Construction).ToList();
        if (scope.Count == 0)
        {
            LastError = L.T("Ve výkresu nejsou žádné obrysy.");
            Changed?.Invoke();
            return 0;
        }
        // The overall bounds only set where the dimension lines sit, gap below the lowest or left
        // of the leftmost geometry.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var e in scope)
        {
            e.ExtendBounds(ref minX, ref minY, ref maxX, ref maxY);
        }
        // Konce čar navazující na oblouk se nekótují.
        var arcEnds = scope.OfType<SketchArc>()
            .SelectMany(a => new[] { a.Start, a.End }).ToList();
        var points = new List<(PelmeTix.Geometry.Point2D P, SketchPointRef Ref)>();
        // A line endpoint within 1e-6 of any arc start or end is skipped; circles contribute only
        // their centers.
        bool IsArcEnd(PelmeTix.Geometry.Point2D p) => arcEnds.Any(a => (a - p).Length < 1e-6);
        foreach (var l in scope.OfType<SketchLine>())
        {
            foreach (var (p, role) in new[] { (l.A, PointRole.Start), (l.B, PointRole.End) })
            {
                if (!IsArcEnd(p))
                {
                    points.Add((p, new SketchPointRef(l.Id, role)));
                }
            }
        }
        foreach (var c in scope.OfType<SketchCircle>())
        {
            points.Add((c.Center, new SketchPointRef(c.Id, PointRole.Center)));
        }
        // This second check catches sketches where every line end touches an arc and there are no
        // circles.
        if (points.Count == 0)
        {
            LastError = L.T("Ve výkresu nejsou žádné obrysy.");
            Changed?.Invoke();
            return 0;
        }
        // The origin is the leftmost point, with the lowest Y breaking ties on exactly equal X.
        var origin = points.OrderBy(p => p.P.X).ThenBy(p => p.P.Y).First();
        Sketch next = Sketch;
        int added = 0;
        // Builds an ordinate dimension from the origin to p and places it at the given coordinate,
        // for example at (p.X, along) for a horizontal one. It is dropped if it cannot bind, is
        // redundant or duplicates an existing one.
        void Dim(DimensionKind kind, PelmeTix.Geometry.Point2D p, SketchPointRef? r1, SketchPointRef? r2, double along)
        {
            // An ordinate from the origin to p; its line runs from p out to the offset.
            var at = kind == DimensionKind.Horizontal ? new PelmeTix.Geometry.Point2D(p.X, along) : new PelmeTix.Geometry.Point2D(along, p.Y);
            var cand = new SketchDimension(kind, origin.P, p, at) { Ordinate = true, Ref1 = r1, Ref2 = r2 };
            var bound = SketchSolver.IsBound(next, cand) ? cand : SketchSolver.Bind(next, cand, 1e-6);
            if (bound is null || SketchSolver.IsRedundant(next, bound) ||
                next.Entities.OfType<SketchDimension>().Any(d =>
                    d.Kind == bound.Kind && Math.Abs(d.Value - bound.Value) < 1e-9 &&
                    ((d.Target is not null && d.Target == bound.Target) ||
                     (d.Ref1 == bound.Ref1 && d.Ref2 == bound.Ref2))))
            {
                return;
            }
            next = next.Add(bound with { Name = null });
            added++;
        }
        void Axis(bool onX)
        {
            double Along(PelmeTix.Geometry.Point2D p) => onX ? p.X : p.Y;
            double Perp(PelmeTix.Geometry.Point2D p) => onX ? p.Y : p.X;
            // Body se stejnou souřadnicí na ose dostanou jedinou kótu od vztažného bodu.
            var byAlong = points.GroupBy(p => Math.Round(Along(p.P) / 1e-6)).ToList();
            // X-axis dimensions go gap below the lowest Y, and Y-axis dimensions go gap left of
            // the lowest X.
            double offset = onX ? minY - gap : minX - gap;
            foreach (var g in byAlong)
            {
                var first = g.OrderBy(p => Perp(p.P)).First();
                double value = Math.Abs(Along(first.P) - Along(origin.P));
                // A zero distance from the origin, including the origin itself, produces no
                // dimension.
                if (value < 1e-6)
                {
                    continue;
                }
                Dim(onX ? DimensionKind.Horizontal : DimensionKind.Vertical, first.P, origin.Ref, first.Ref, offset);
            }
        }
        // The X pass runs first, and the Y pass binds against a next that already holds the X
        // dimensions.
        Axis(true);
        Axis(false);
        LastError = null;
        MeasureText = L.T("Přidáno kót: {0}.", added);
        if (added > 0)
        {
            Apply(next);
        }
        Changed?.Invoke();
        return added;
    }

    /// <summary>Smaže vazby mezi prvky; kóty se nemažou. Bez výběru vše.</summary>
    public int RemoveRelations()
    {
        // With no selection, ids is null and every constraint is removed. Otherwise a constraint
        // goes if it is itself selected or refers to any selected entity.
        var ids = Selection.Count > 0 ? Selection.ToHashSet() : null;
        var doomed = Sketch.Constraints
            .Where(c => ids is null || ids.Contains(c.Id) || c.Entities().Any(ids.Contains))
            .Select(c => c.Id).ToList();
        if (doomed.Count > 0)
        {
            Apply(Sketch.Remove(doomed));
        }
        return doomed.Count;
    }

    /// <summary>Stupně volnosti skici — 0 = fixní.</summary>
    public int DegreesOfFreedom => SketchSolver.DegreesOfFreedom(Sketch, true);

    /// <summary>
    /// Začne tažení klíčového bodu, nebo – mimo body – poloměru kruhu či oblouku. Náhled
    /// dopočítává solver.
    /// </summary>
    public bool BeginPointDrag(PelmeTix.Geometry.Point2D at, double radius, bool allowUnselectedCenters = true)
    {
        // No drag starts outside the Select tool or while a mirror axis is being entered.
        if (_tool != SketchTool.Select || _mirrorAxis is not null)
        {
            return false;
        }
        // The search radius caps the distance, and the nearest key point wins; on equal distance,
        // the later point replaces the earlier one because of <=.
        SketchPointRef? ptRef = null; double ptD = radius;
        PelmeTix.Geometry.Point2D ptOrigin = at;
        foreach (var ge in Sketch.Entities)
        {
            // Grouped or locked entities cannot be dragged by their points.
            if (!SketchRefs.IsGeometry(ge) || ge.Group is not null || IsLockedEntity(ge))
            {
                continue;
            }
            foreach (var r in SketchRefs.KeyPoints(ge))
            {
                // When unselected centers are disallowed, a center is grabbed only if its entity
                // is selected.
                if (!allowUnselectedCenters && r.Role == PointRole.Center && !Selection.Contains(ge.Id))
                {
                    continue;
                }
                if (SketchRefs.Point(ge, r.Role) is not { } p)
                {
                    continue;
                }
                if ((p - at).Length <= ptD)
                {
                    ptD = (p - at).Length; ptRef = r; ptOrigin = p;
                }
            }
        }
        // With no key point in range, Pick looks for an ungrouped, unlocked circle or arc to
        // resize instead.
        if (ptRef is null)
        {
            // Mimo klíčové body se táhne poloměr kruhu nebo oblouku.
            var hit = Pick(at, radius, e => (e is SketchCircle or SketchArc) && e.Group is null && !IsLockedEntity(e));
            if (hit is null)
            {
                return false;
            }
            _radiusDrag = hit.Id;
            DragPreview = null;
            return true;
        }
        // Stores both the reference and the grabbed point's position, so each update moves by
        // target minus that position.
        _pointDrag = (ptRef.Value, ptOrigin);
        DragPreview = null;
        return true;
    }

    /// <summary>Posune tažený bod na cíl a dopočítá solverem.</summary>
    public void UpdatePointDrag(PelmeTix.Geometry.Point2D target)
    {
        if (_radiusDrag is { } radiusId)
        {
            // If the entity is no longer a circle or arc, cur becomes the target, the radius is
            // zero, and nothing changes.
            PelmeTix.Geometry.Point2D cur = Sketch.Find(radiusId) switch
            {
                SketchCircle circle => circle.Center,
                SketchArc arc => arc.Center,
                _ => target
            };
            var per = target - cur;
            double r = per.Length;
            // Radii at or below 1e-6 are ignored, which leaves the previous preview in place.
            if (r > 1e-6)
            {
                var req = new SolveRequest();
                req.RadiusTargets.Add((radiusId, r));
                DragPreview = SketchSolver.Solve(Sketch, req, out _);
                Changed?.Invoke();
            }
            return;
        }
        if (_pointDrag is not { } drag)
        {
            return;
        }
        var (pt, origin) = drag;
        // Each update starts from the committed Sketch, not from the previous preview. For
        // example, grabbing (10, 0) and moving to (15, 2) shifts the point by (5, 2).
        DragPreview = SketchModify.MovePoints(Sketch, new[] { pt }, target - origin, out _);
        Changed?.Invoke();
    }

    public void FinishPointDrag()
    {
        // Without a preview, for example a click with no movement, nothing is applied, but the
        // drag state is still reset.
        if (DragPreview is { } p)
        {
            Apply(p);
        }
        _pointDrag = null;
        _radiusDrag = null;
        DragPreview = null;
        Changed?.Invoke();
    }

    /// <summary>Přepne do zadávání osy zrcadlení výběru (s kopií nebo bez).</summary>
    public bool BeginMirrorAxis(bool copy)
    {
        if (Selection.Count == 0)
        {
            LastError = L.T("Nejdřív vyberte, co zrcadlit.");
            Changed?.Invoke();
            return false;
        }
        // Forces the Select tool and stores the copy flag. While _mirrorAxis is non-null,
        // BeginPointDrag refuses to start.
        _tool = SketchTool.Select;
        _mirrorAxis = copy;
        LastError = null;
        Changed?.Invoke();
        return true;
    }

    public void CancelPointDrag()
    {
        // Unlike FinishPointDrag, this neither applies the preview nor raises Changed.
        _pointDrag = null;
        _radiusDrag = null;
        DragPreview = null;
    }

    /// <summary>Vloží prvky do skici a k nim vazby, jejichž prvky ve skice existují.</summary>
    public void Insert(IReadOnlyList<SketchEntity> entities, IReadOnlyList<SketchConstraint> constraints)
    {
        // The entities are inserted first, so the filter below finds them through Sketch.Find and
        // keeps constraints that refer to them.
        Insert(entities);
        if (constraints.Count > 0)
        {
            // Vazby na prvky, které ve skice nejsou, se zahodí.
            Apply(Sketch.AddConstraints(constraints.Where(c => c.Entities().All(id => Sketch.Find(id) is not null))));
        }
    }
}
