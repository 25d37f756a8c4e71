/*
 * Classifies placements on one sheet as OK, collision, spacing violation or outside the sheet.
 * ShapeOf turns a part's geometry into a positioned shape using the placement's position, angle
 * and mirror mode, and caches it; both checks use it. Check tests only the selected placement IDs
 * against the working area and against every other placement on the sheet. CheckAll hands the
 * whole sheet to LayoutAnalysis.ValidateSheet and keeps the most severe finding per placement
 * through Upgrade and Severity.
 */
using PelmeTix.Domain;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.Editor;

/// <summary>Soll/Ist-Abgleich je Platzierung: Kollision (Erzwingung), Abstand, Überstand.</summary>
public sealed class PlacementChecker
{
    /// <summary>
    /// Key uses the geometry instance plus exact coordinates, angle and mirror mode, so any moved
    /// or rotated placement gets a new entry.
    /// </summary>
    private readonly Dictionary<(PartGeometry, double, double, double, MirrorMode), Shape> _cache = new();

    public Shape? ShapeOf(ProjectState state, Placement p)
    {
        var part = state.FindPart(p.PartId);
        // Unknown parts yield null; both checks drop such placements.
        if (part is null) return null;
        var key = (part.Geometry, p.X, p.Y, p.AngleDegrees, p.Mirror);
        if (_cache.TryGetValue(key, out var hit)) return hit;
        // Past 50000 entries the whole cache is emptied rather than evicting single entries, which
        // bounds memory.
        if (_cache.Count > 50000) _cache.Clear();
        var transformed = part.Geometry.Shape.Transformed(p.ToTransform());
        _cache[key] = transformed;
        return transformed;
    }

    /// <summary>Prüft eine Auswahl auf Tafel <paramref name="sheetIndex"/>.</summary>
    public IReadOnlyDictionary<Guid, PlacementStatus> Check(
        ProjectState state, int sheetIndex, IReadOnlyCollection<Guid> ids)
    {
        var result = new Dictionary<Guid, PlacementStatus>();
        // An invalid index or a missing stock gives an empty map, so no selected ID receives a
        // status.
        if (sheetIndex < 0 || sheetIndex >= state.Layout.Sheets.Count) return result;
        var sheet = state.Layout.Sheets[sheetIndex];
        var stock = state.FindSheetStock(sheet.SheetStockId);
        if (stock is null) return result;

        // Eine Mikrometertoleranz unter dem Grenz-Rand: Tafelrand, Schnittkontur auf der
        // Innenkante des Randrahmens und die Abstandslinie der Nachbarn (Abstand exakt am
        // Mindestabstand) berühren sich algorithmisch — sonst meldet der Soll/Ist-Abgleich
        // praktisch jedes randnahe Teil als Überstand bzw. Abstandsverletzung.
        var tol = PelmeTix.Geometry.GeoUnits.ToInternal(LayoutAnalysis.ToleranceMm);
        // Spacing in internal units, reduced by the tolerance and floored at zero; with zero
        // spacing the separation test below is skipped entirely.
        var spacingInt = Math.Max(0L, PelmeTix.Geometry.GeoUnits.ToInternal(state.Technology.NestingSpacingMm) - tol);
        // The sheet margin is reduced by the same tolerance and floored at zero.
        var area = LayoutAnalysis.WorkingArea(stock, Math.Max(0, state.Technology.SheetMarginMm - LayoutAnalysis.ToleranceMm));
        var idSet = ids.ToHashSet();
        var all = sheet.Placements
            .Select(p => (P: p, S: ShapeOf(state, p)))
            .Where(x => x.S is not null)
            .ToList();
        // Only selected placements are judged, but each is compared with every shaped placement on
        // the sheet, selected or not.
        foreach (var (p, shape) in all.Where(x => idSet.Contains(x.P.Id)))
        {
            var status = PlacementStatus.Ok;
            // Being outside does not end the loop; a later collision still replaces this status.
            if (!LayoutAnalysis.IsInside(area, shape!)) status = PlacementStatus.OutsideSheet;
            var searchBox = shape!.Bounds.Inflate(spacingInt);
            foreach (var (op, other) in all)
            {
                // The search box is widened by the spacing, so a neighbour whose bounds miss it
                // can neither overlap nor be too close.
                if (op.Id == p.Id || !searchBox.Intersects(other!.Bounds)) continue;
                // Collision is the most severe result, so the remaining neighbours are skipped.
                if (Collision.Overlaps(shape, other!)) { status = PlacementStatus.Collision; break; }
                // Spacing is flagged only while the status is still Ok, so OutsideSheet is never
                // downgraded.
                if (spacingInt > 0 && status == PlacementStatus.Ok
                    && !Collision.IsSeparatedBy(shape, other!, spacingInt))
                    status = PlacementStatus.SpacingViolation;
            }
            result[p.Id] = status;
        }
        return result;
    }

    /// <summary>Prüft eine komplette Tafel einmalig (über die zentrale Belegungsvalidierung)
    /// und liefert den schwersten Befund je Platzierung.</summary>
    public IReadOnlyDictionary<Guid, PlacementStatus> CheckAll(ProjectState state, int sheetIndex)
    {
        if (sheetIndex < 0 || sheetIndex >= state.Layout.Sheets.Count)
            return new Dictionary<Guid, PlacementStatus>();
        var sheet = state.Layout.Sheets[sheetIndex];
        var stock = state.FindSheetStock(sheet.SheetStockId);
        // Every placement starts as Ok, including those without a shape, unlike Check.
        var result = sheet.Placements.ToDictionary(p => p.Id, _ => PlacementStatus.Ok);
        if (stock is null) return result;
        var entries = sheet.Placements
            .Select(p => (P: p, S: ShapeOf(state, p)))
            .Where(x => x.S is not null)
            .Select(x => (x.P, S: x.S!))
            .ToList();
        foreach (var v in LayoutAnalysis.ValidateSheet(sheetIndex, entries, stock,
                     state.Technology.NestingSpacingMm, state.Technology.SheetMarginMm))
        {
            // Any violation kind other than overlap or spacing counts as OutsideSheet.
            var status = v.Kind switch
            {
                ViolationKind.Overlap => PlacementStatus.Collision,
                ViolationKind.SpacingTooSmall => PlacementStatus.SpacingViolation,
                _ => PlacementStatus.OutsideSheet,
            };
            Upgrade(result, v.PlacementId, status);
            // Pairwise violations mark both placements involved.
            if (v.OtherPlacementId is { } other) Upgrade(result, other, status);
        }
        return result;
    }

    private static void Upgrade(Dictionary<Guid, PlacementStatus> map, Guid id,
        PlacementStatus status)
    {
        // Only a strictly more severe status replaces the stored one. For example,
        // SpacingViolation (1) followed by Collision (3) gives Collision, but Collision followed
        // by OutsideSheet (2) stays Collision.
        if (!map.TryGetValue(id, out var current) || Severity(status) > Severity(current))
            map[id] = status;
    }

    /// <summary>
    /// Severity order is Collision, then OutsideSheet, then SpacingViolation; Ok and any other
    /// status rank 0.
    /// </summary>
    private static int Severity(PlacementStatus s) => s switch
    {
        PlacementStatus.Collision => 3,
        PlacementStatus.OutsideSheet => 2,
        PlacementStatus.SpacingViolation => 1,
        _ => 0,
    };
}
