using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Geometry;

namespace PelmeTix.Editor;

/// <summary>
/// Čisté operace nad <see cref="ProjectState"/> — editor je bez I/O, Avalonie a engine.
/// Mutace vrací nový stav (neměnný Domain); UI si je zaznamenává do historie undo/redo.
/// </summary>
public static class ProjectOperations
{
    /// <summary>Barevná paleta nových dílů (ARGB).</summary>
    public static IReadOnlyList<uint> Palette { get; } =
    [
        0xFF4A90D9, 0xFF50B848, 0xFFE8A33D, 0xFFB667C9, 0xFF3DBAB4, 0xFFE0607E,
        0xFF8FA33F, 0xFF6F7FE8, 0xFFD9774A, 0xFF5CA8E0, 0xFFC4B03A, 0xFF9C6B4E,
    ];

    // ------------------------------------------------------------------ díly

    /// <summary>Přidá importované díly (všechny s daným počtem). Materiál/tloušťku bere z prvního plechu.</summary>
    public static ProjectState AddImportedParts(ProjectState state, IEnumerable<ImportedPart> imported, int quantity, string? sourceFile = null, string? order = null, Func<Part, Part>? defaults = null)
    {
        // Defaulty pro nový díl bere z prvního plechu; počet, materiál a tloušťka z DXF
        // je přebíjí (materiál a tloušťka jen pokud existuje odpovídající plech).
        var stock = state.SheetStocks.FirstOrDefault();
        var parts = state.Parts;
        // Colours go on around the palette from the current part count, so a new import does not
        // restart at the first colour.
        int nextColor = parts.Count;
        foreach (var i in imported)
        {
            // `parts` already holds the parts added earlier in this loop. Duplicate names within
            // one import get numbered as well.
            var name = UniqueName(parts, i.Name);
            var p = new Part
            {
                Id = Guid.NewGuid(), Name = name, Geometry = i.Geometry,
                Quantity = Math.Max(1, quantity),
                ColorArgb = Palette[nextColor++ % Palette.Count],
                Material = stock?.Material ?? "", ThicknessMm = stock?.ThicknessMm ?? 0,
                SourceFile = sourceFile, Order = (order?.Trim()) ?? "",
            };
            // Caller defaults run before the DXF info, so values from the DXF win over them.
            p = defaults is null ? p : defaults(p);
            if (i.Info.Quantity is { } infoQty)
                p = p with { Quantity = infoQty };
            // Material and thickness from the DXF are taken only if some sheet stock matches them.
            // Quantity from the DXF is always taken, even 0 or a negative number.
            if (i.Info.Material is { } code && MaterialAvailable(state, code))
                p = p with { Material = code };
            if (i.Info.ThicknessMm is { } mm && ThicknessAvailable(state, mm))
                p = p with { ThicknessMm = mm };
            parts = parts.Add(p);
        }
        // Reference comparison. An empty import returns the same state, which adds no history
        // step.
        return parts == state.Parts ? state : state with { Parts = parts };
    }

    /// <summary>Materiál DXF existuje v katalogu plechů projektu (nebo projekt nemá žádný
    /// plech — pak se materiál přebírá vždy).</summary>
    public static bool MaterialAvailable(ProjectState state, string material)
        => state.SheetStocks.Count == 0 || state.SheetStocks.Any(s =>
            string.Equals(s.Material?.Trim(), material.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>DXF tloušťka sedí s některým plechem projektu (s malou tolerancí);
    /// bez plechů se přebírá vždy.</summary>
    public static bool ThicknessAvailable(ProjectState state, double thicknessMm)
        => state.SheetStocks.Count == 0 || state.SheetStocks.Any(s => Math.Abs(s.ThicknessMm - thicknessMm) <= 0.01);

    /// <summary>Upraví díl (atributy i polygon v jednom kroku historie).</summary>
    public static ProjectState UpdatePart(ProjectState state, Guid partId, Func<Part, Part> update)
    {
        var old = state.FindPart(partId);
        if (old is null) return state;
        var updated = update(old);
        // Record equality. An update that changes nothing returns the same state, so undo history
        // gets no empty step.
        if (updated == old) return state;
        // Id is the key for FindPart, WithPart and placement PartId. Changing it would leave
        // placements pointing at no part.
        if (updated.Id != old.Id) throw new InvalidOperationException(L.T("Id dílu nelze měnit."));
        // Quantity is floored at 0. A blank name keeps the old one, and any other name is trimmed.
        var result = state.WithPart(updated with
        {
            Quantity = Math.Max(0, updated.Quantity),
            Name = string.IsNullOrWhiteSpace(updated.Name) ? old.Name : updated.Name.Trim(),
        });
        // Změnila se zrcadlicí politika → osazením, jejichž zrcadlení už není povolené,
        // se zrcadlení zruší.
        if (!updated.Mirror.Equals(old.Mirror))
        {
            // Placements of this part whose mirror the new policy no longer allows are reset to
            // None. Placements that are still allowed are left as they are.
            var obsolete = result.Layout.Sheets
                .SelectMany(s => s.Placements)
                .Where(p => p.PartId == partId && !updated.Mirror.Allows(p.Mirror))
                .Select(p => p with { Mirror = MirrorMode.None })
                .ToList();
            result = result.WithPlacements(obsolete);
        }
        return result;
    }

    /// <summary>Zrcadlí geometrii dílu podle svislé osy (obrys, díry a řezné linie; popisy se
    /// jen přesunou na zrcadlené místo).</summary>
    public static ProjectState MirrorPartGeometry(ProjectState state, IEnumerable<Guid> partIds)
        => UpdateParts(state, partIds, p => p with
        {
            Geometry = MirroredGeometry(p.Geometry),
        });

    /// <summary>Ke každému zadanému dílu přidá kopii zrcadlenou horizontálně (bez osazení).
    /// Vrací nový stav a identifikátory kopií; kopie jsou odemčené.</summary>
    public static ProjectState AddMirroredCopies(ProjectState state, IEnumerable<Guid> partIds, out IReadOnlyList<Guid> newIds)
    {
        var added = new List<Guid>();
        var parts = state.Parts.ToBuilder();
        // Ids that are not found are skipped. The copies keep their placement rules but have no
        // placements.
        foreach (var id in partIds)
        {
            var p = state.FindPart(id);
            if (p is null) continue;
            var copy = p with
            {
                Id = Guid.NewGuid(),
                Name = p.Name + L.T(" (zrcadlo)"),
                Geometry = MirroredGeometry(p.Geometry),
                Locked = false,
            };
            parts.Add(copy);
            added.Add(copy.Id);
        }
        newIds = added;
        return added.Count == 0 ? state : state with { Parts = parts.ToImmutable() };
    }

    /// <summary>
    /// Mirroring runs across the part's own width, so the mirrored geometry keeps the same bounds
    /// and the part's origin stays put. For example, with width 100, x = 20 maps to 80.
    /// </summary>
    private static PartGeometry MirroredGeometry(PartGeometry g)
    {
        // Obrys, díry a řezné linie se zrcadlí v rámci šířky dílu; popisy se nezrcadlí,
        // jen se posunou tak, aby jejich střed ležel na zrcadlené pozici.
        var flip = new Similarity2D(0, MirrorMode.Horizontal, 1, g.WidthMm, 0);
        // Marking text is moved, not flipped, so it stays readable. Its bbox centre c goes to
        // width − c. For example, with width 100 and a label centred at 30, the shift is 100 − 60
        // = 40, and the new centre is 70.
        Contour moved(Contour m)
        {
            var (minX, _, maxX, _) = m.Bounds;
            var center = (minX + maxX) / 2;
            return m.Transformed(new Similarity2D(0, MirrorMode.None, 1, g.WidthMm - 2 * center, 0));
        }
        var marking = g.Marking.Select(moved).ToList();
        return PartGeometry.Create(
            g.Outer.Transformed(flip),
            g.Holes.Select(h => h.Transformed(flip)).ToList(),
            g.ToleranceMm,
            marking: marking,
            cutLines: [.. g.CutLines.Select(c => c.Transformed(flip))]);
    }

    /// <summary>Aplikuje úpravu na více dílů (vždy jeden krok historie); vrací nový stav.</summary>
    public static ProjectState UpdateParts(ProjectState state, IEnumerable<Guid> partIds, Func<Part, Part> update)
    {
        var result = state;
        foreach (var id in partIds)
            result = UpdatePart(result, id, update);
        return result;
    }

    /// <summary>Smaže díly včetně jejich osazení na plechách (vzniklé prázdné plechy zmizí).</summary>
    public static ProjectState RemoveParts(ProjectState state, IEnumerable<Guid> partIds)
    {
        // WithoutPart is expected to remove the part's placements too. Empty sheets are cleaned up
        // afterwards.
        var result = state;
        foreach (var id in partIds)
            result = result.WithoutPart(id);
        return RemoveEmptySheets(result);
    }

    /// <summary>Sloučí shodné díly: stejný tvar, materiál, tloušťka, priorita, zakázka,
    /// rotační a zrcadlicí politika a řezné linie.
    /// Zůstane první nalezený, sečtou se počty a osazení sloučených dílů se přemapují na něj.
    /// Zamčené/skryté se nesloučí. Vrací i počet sloučených dílů pro hlášku.</summary>
    public static ProjectState MergeIdenticalParts(ProjectState state, out int merged)
    {
        ArgumentNullException.ThrowIfNull(state);
        merged = 0;
        var parts = new List<Part>();
        var map = new Dictionary<Guid, Guid>(); // odebraný → ponechaný
        foreach (var part in state.Parts)
        {
            // The first mergeable part found stays and keeps its Id, Name, colour and geometry.
            // Later matches add their quantity to it. For example, three identical parts with
            // quantities 2, 3 and 1 become one part with quantity 6.
            var at = parts.FindIndex(x => Mergeable(x, part));
            if (at < 0)
            {
                parts.Add(part);
                continue;
            }
            parts[at] = parts[at] with { Quantity = parts[at].Quantity + part.Quantity };
            // The map goes from a removed part to the kept one. The kept part is never a key, so
            // one pass of remapping is enough.
            map[part.Id] = parts[at].Id;
            merged++;
        }
        if (merged == 0) return state;
        // Placements are moved onto the kept part. Otherwise they would refer to parts that were
        // dropped from the list.
        var sheets = state.Layout.Sheets.Select(sh => sh with
        {
            Placements = [.. sh.Placements.Select(pl => map.TryGetValue(pl.PartId, out var to) ? pl with { PartId = to } : pl)],
        }).ToImmutableList();
        return state with { Parts = parts.ToImmutableList(), Layout = state.Layout with { Sheets = sheets } };
    }

    private static bool Mergeable(Part a, Part b)
    {
        if (a.Locked || b.Locked || a.Hidden || b.Hidden) return false;
        if (a.Priority != b.Priority || !Equals(a.Rotation, b.Rotation) || !Equals(a.Mirror, b.Mirror)) return false;
        if (!string.Equals(a.Material.Trim(), b.Material.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        // Thickness uses a near-exact tolerance, unlike the 0.01 mm used in ThicknessAvailable.
        if (Math.Abs(a.ThicknessMm - b.ThicknessMm) > 1e-9) return false;
        if (!string.Equals(a.Order.Trim(), b.Order.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        // Parts with markings, micro-joints or lead starts never merge. Those are not compared or
        // remapped, so merging could lose them.
        if (a.Geometry.Marking.Count > 0 || b.Geometry.Marking.Count > 0) return false; // popisy se neporovnávají → radši nesloučit
        // mikrospojky / náběhy — nemapují se → radši nesloučit
        if (a.MicroJoints.Count > 0 || b.MicroJoints.Count > 0 || a.LeadStarts.Count > 0 || b.LeadStarts.Count > 0) return false;
        if (a.Geometry.Holes.Count != b.Geometry.Holes.Count || !a.Geometry.SameCutLines(b.Geometry)) return false;
        // Rings are compared point for point in order. The same shape with a different start point
        // or winding counts as different, which leans toward not merging.
        var ringsA = a.Geometry.Shape.Rings.ToList();
        var ringsB = b.Geometry.Shape.Rings.ToList();
        if (ringsA.Count != ringsB.Count) return false;
        for (int i = 0; i < ringsA.Count; i++)
            if (!ringsA[i].Points.SequenceEqual(ringsB[i].Points)) return false;
        return true;
    }

    private static string UniqueName(ImmutableList<Part> parts, string name)
    {
        if (!parts.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
            return name;
        // Numbering starts at " (2)", and the loop stops at the first free name. Comparison
        // ignores case, matching the check above.
        for (int i = 2; ; i++)
        {
            var candidate = $"{name} ({i})";
            if (!parts.Any(p => string.Equals(p.Name, candidate, StringComparison.OrdinalIgnoreCase)))
                return candidate;
        }
    }

    // ------------------------------------------------------------------ plechy

    /// <summary>Přidá typ plechu na konec katalogu.</summary>
    public static ProjectState AddSheetStock(ProjectState state, SheetStock stock) =>
        state with { SheetStocks = state.SheetStocks.Add(stock) };

    /// <summary>Vloží typ plechu na pozici (index se omezí na platný rozsah).</summary>
    public static ProjectState InsertSheetStock(ProjectState state, int index, SheetStock stock) =>
        state with { SheetStocks = state.SheetStocks.Insert(Math.Clamp(index, 0, state.SheetStocks.Count), stock) };

    /// <summary>Přesune typ plechu o <paramref name="delta"/> pozic (∓1 šipkami v panelu).</summary>
    public static ProjectState MoveSheetStock(ProjectState state, Guid stockId, int delta)
    {
        var from = state.SheetStocks.FindIndex(s => s.Id == stockId);
        if (from < 0 || delta == 0) return state;
        // The target is clamped to the list range, so a large delta moves the stock to the end.
        // Hitting the end with no change does nothing.
        var to = Math.Clamp(from + delta, 0, state.SheetStocks.Count - 1);
        if (to == from) return state;
        var stock = state.SheetStocks[from];
        return state with { SheetStocks = state.SheetStocks.RemoveAt(from).Insert(to, stock) };
    }

    /// <summary>Zapne/vypne použití typů plechů (1 krok historie za celé zadání).</summary>
    public static ProjectState SetSheetStocksEnabled(ProjectState state, IEnumerable<Guid> stockIds, bool enabled)
    {
        var result = state;
        foreach (var id in stockIds)
        {
            var stock = result.FindSheetStock(id);
            if (stock is not null && stock.Enabled != enabled)
                result = result.WithSheetStock(stock with { Enabled = enabled });
        }
        return result;
    }

    /// <summary>Nastaví počet dostupných ks plechu; záporný počet se ignoruje.</summary>
    public static ProjectState SetSheetStockCount(ProjectState state, Guid stockId, int count)
    {
        var stock = state.FindSheetStock(stockId);
        return stock is null || count < 0 || stock.AvailableCount == count
            ? state
            : state.WithSheetStock(stock with { AvailableCount = count });
    }

    /// <summary>Vytvoří typ plechu ze zbytku osazeného plechu — obdélník u obdélníkového plechu,
    /// jinak největší volnou oblast; null, pokud žádný zbytek nevznikne.</summary>
    public static SheetStock? CreateRemnantFromSheet(ProjectState state, int sheetIndex, NestingGravity gravity, double gapMm, double minRemnantMm, bool alongParts = false)
    {
        static Contour Ring(Polygon ring)
        {
            var pts = new List<Point2D>(ring.Count);
            foreach (var p in ring.Points)
                pts.Add(new(GeoUnits.ToMillimeters(p.X), GeoUnits.ToMillimeters(p.Y)));
            return Contour.FromPoints(pts);
        }
        if (sheetIndex < 0 || sheetIndex >= state.Layout.Sheets.Count) return null;
        var sheet = state.Layout.Sheets[sheetIndex];
        var stock = state.FindSheetStock(sheet.SheetStockId);
        if (stock is null) return null;
        // The sheet's own gravity may override the one the caller passed in. The straight cut
        // below uses the value after that.
        gravity = SheetGeometry.SheetGravity(state, sheet, gravity);
        var cut = SheetGeometry.ComputeRemnantCut(state, sheet, stock, gravity, gapMm, minRemnantMm, alongParts);
        if (cut is null) return null;
        var name = L.T("Zbytek z plechu {0}", sheetIndex + 1);
        // A plain rectangle is used only for a rectangular stock and a cut that does not follow
        // the parts. Shaped or along-parts cuts take the largest free polygon.
        if (!alongParts && stock.Outline is null)
        {
            var rect = SheetGeometry.StraightRemnantRect(stock, gravity, cut.StraightPosition);
            if (rect.Width <= 0 || rect.Height <= 0)
                return null;
            return SheetStock.Create(rect.Width, rect.Height, stock.ThicknessMm, stock.Material) with { Name = name };
        }
        var remnant = cut.LargestRemnant;
        if (remnant is null || remnant.Area <= 0)
            return null;
        // Geo coordinates are turned back into millimetres by Ring. Without an outline, the
        // tolerance falls back to 0.01 mm.
        var remnantOutline = PartGeometry.Create(
            Ring(remnant.Outer),
            [.. remnant.Holes.Select(Ring)],
            stock.Outline?.ToleranceMm ?? 0.01);
        return SheetStock.FromRemnant(name, remnantOutline, stock.ThicknessMm, stock.Material);
    }
    /// <summary>Upraví existující typ plechu. Tvarový plech přebírá rozměr z obrysu.</summary>
    public static ProjectState UpdateSheetStock(ProjectState state, SheetStock stock)
    {
        var outline = stock.Outline;
        // A shaped stock's size always comes from its outline, so values typed in by hand are
        // overwritten.
        if (outline is not null)
            stock = stock with { WidthMm = outline.WidthMm, HeightMm = outline.HeightMm };
        if (stock.WidthMm <= 0 || stock.HeightMm <= 0)
            throw new ArgumentException(L.T("Rozměr plechu musí být kladný."));
        var old = state.FindSheetStock(stock.Id);
        return old == stock ? state : state.WithSheetStock(stock);
    }

    /// <summary>Smaže typ plechu; existuje vždy alespoň jeden. Osazení na něm jsou taktéž pryč.</summary>
    public static ProjectState RemoveSheetStock(ProjectState state, Guid stockId)
    {
        // The last stock type can never be removed. Removing it also drops every laid-out sheet of
        // that type, with its placements.
        if (state.SheetStocks.Count <= 1)
            throw new InvalidOperationException(L.T("Projekt musí obsahovat alespoň jeden typ plechu."));
        return state with
        {
            SheetStocks = state.SheetStocks.RemoveAll(s => s.Id == stockId),
            Layout = state.Layout with
            {
                Sheets = state.Layout.Sheets.RemoveAll(s => s.SheetStockId == stockId),
            },
        };
    }

    // ------------------------------------------------------- nastavení (§4.4)

    /// <summary>Nastaví technologii; mezera a okraj nesmí být záporné.</summary>
    public static ProjectState SetTechnology(ProjectState state, TechnologySettings technology)
    {
        if (technology.PartSpacingMm < 0 || technology.SheetMarginMm < 0)
            throw new ArgumentException(L.T("Mezera a okraj nesmí být záporné."));
        return state.Technology == technology ? state : state with { Technology = technology };
    }

    /// <summary>Nastaví parametry nestingu (§4.4).</summary>
    public static ProjectState SetNesting(ProjectState state, NestingSettings settings) =>
        state.Nesting == settings ? state : state with { Nesting = settings };

    // ---------------------------------------------------- osazení (§4.6–4.7)

    /// <summary>Aplikuje výsledek nestingu/regenerace.</summary>
    public static ProjectState ApplyLayout(ProjectState state, NestingLayout layout) =>
        state with { Layout = layout };

    /// <summary>Vyprázdní celé osazení (včetně zamčených osazení).</summary>
    public static ProjectState ClearLayout(ProjectState state) =>
        state.Layout.Sheets.Count == 0 ? state : state with { Layout = NestingLayout.Empty };

    /// <summary>Vyprázdní jeden plech (jen odemčené; zamčené zůstanou — plech bez
    /// nich zanikne).</summary>
    public static ProjectState ClearSheet(ProjectState state, int sheetIndex)
    {
        if (sheetIndex < 0 || sheetIndex >= state.Layout.Sheets.Count) return state;
        var sheet = state.Layout.Sheets[sheetIndex];
        // Placements stay if they are locked themselves or belong to a locked part, the same rule
        // as Editable.
        var locked = sheet.Placements.Where(p => p.Locked
            || state.FindPart(p.PartId) is { Locked: true }).ToImmutableList();
        // A sheet with nothing locked is removed instead of left empty, so later sheet indexes
        // move down by one.
        var sheets = locked.Count == 0
            ? state.Layout.Sheets.RemoveAt(sheetIndex)
            : state.Layout.Sheets.SetItem(sheetIndex, sheet with { Placements = locked });
        return state with { Layout = state.Layout with { Sheets = sheets } };
    }

    /// <summary>Přidá prázdný plech daného typu na konec osazení.</summary>
    public static ProjectState AddEmptySheet(ProjectState state, Guid stockId)
    {
        if (state.FindSheetStock(stockId) is null)
            throw new ArgumentException(L.T("Neznámý typ plechu."), nameof(stockId));
        return state with { Layout = state.Layout with { Sheets = state.Layout.Sheets.Add(SheetLayout.Create(stockId)) } };
    }

    /// <summary>Odstraní konkrétní plech i s jeho osazením.</summary>
    public static ProjectState RemoveSheet(ProjectState state, int sheetIndex)
    {
        if (sheetIndex < 0 || sheetIndex >= state.Layout.Sheets.Count) return state;
        return state with { Layout = state.Layout with { Sheets = state.Layout.Sheets.RemoveAt(sheetIndex) } };
    }

    /// <summary>Přidá ruční osazení dílu na plech.</summary>
    public static ProjectState AddPlacement(ProjectState state, int sheetIndex, Guid partId, double x, double y, double angle = 0, MirrorMode mirror = MirrorMode.None)
    {
        _ = state.FindPart(partId) ?? throw new ArgumentException(L.T("Neznámý díl."), nameof(partId));
        var result = state.WithAddedPlacements(sheetIndex, [Placement.Create(partId, x, y, angle, mirror)]);
        // ruční osazení nad požadovaný počet ten počet zvýší
        var count = result.PlacedCount(partId);
        // Manual placing beyond the required count raises Quantity to the placed count, so the
        // part is not shown as over-placed.
        if (count > state.FindPart(partId)!.Quantity)
            result = result.WithPart(state.FindPart(partId)! with { Quantity = count });
        return result;
    }

    /// <summary>Posune odemčená osazení (1 krok historie za gesto; zamčená zůstanou).</summary>
    public static ProjectState MovePlacements(ProjectState state, IEnumerable<Guid> ids, double dx, double dy)
    {
        // A zero move does nothing, so no empty history step is added.
        if (dx == 0 && dy == 0) return state;
        var moved = Editable(state, ids).Select(p => p with { X = p.X + dx, Y = p.Y + dy }).ToList();
        return moved.Count == 0 ? state : state.WithPlacements(moved);
    }

    /// <summary>Nastaví konkrétnímu osazení polohu, úhel a zrcadlení.</summary>
    public static ProjectState SetPlacement(ProjectState state, Guid id, double x, double y, double angle, MirrorMode mirror)
    {
        var current = state.Layout.Find(id);
        if (current is null) return state;
        var next = current.Value.Placement with
        {
            X = x, Y = y,
            AngleDegrees = RotationPolicy.Normalize(angle),
            Mirror = mirror,
        };
        // Angle is normalized before comparing, so the same position given with a different angle
        // form still counts as no change.
        return next == current.Value.Placement ? state : state.WithPlacements([next]);
    }

    /// <summary>Otočí odemčená osazení kolem středu bboxu jejich obrysu.</summary>
    public static ProjectState RotatePlacements(ProjectState state, IEnumerable<Guid> ids, double deltaDegrees)
    {
        // A full turn (360, −720, and so on) leaves placements unchanged, so the state is returned
        // as is. The modulo of a double keeps fractional deltas like 90.5 going through.
        if (deltaDegrees % 360 == 0) return state;
        var rotated = new List<Placement>();
        foreach (var p in Editable(state, ids))
        {
            var part = state.FindPart(p.PartId);
            if (part is null) continue;
            // The centre comes from the transformed outline's bbox, not the anchor, because
            // rotation turns around the anchor point. Moving the anchor by before − after makes
            // the selection spin in place.
            var before = CenterOf(part, p);
            var next = p with { AngleDegrees = RotationPolicy.Normalize(p.AngleDegrees + deltaDegrees) };
            var after = CenterOf(part, next);
            // dopočítá kotvu tak, aby střed bboxu zůstal na místě
            rotated.Add(next with { X = next.X + before.X - after.X, Y = next.Y + before.Y - after.Y });
        }
        return rotated.Count == 0 ? state : state.WithPlacements(rotated);
    }

    /// <summary>Zrcadlí odemčená osazení podle zadané osy (XOR se stávajícím zrcadlením);
    /// střed bboxu zůstává na místě. Zrcadlicí politika dotčených dílů se rozšíří o výsledné
    /// osy, aby osazení zůstalo povolené. Geometrii dílu nemění.</summary>
    public static ProjectState MirrorPlacements(ProjectState state, IEnumerable<Guid> ids, MirrorMode axis)
    {
        var sel = Editable(state, ids).ToList();
        // povolení výsledných os v politice dílu
        foreach (var partId in sel.Select(p => p.PartId).Distinct().ToList())
        {
            var part = state.FindPart(partId);
            if (part is null) continue;
            var policy = part.Mirror;
            foreach (var pl in sel.Where(x => x.PartId == partId))
            {
                // XOR toggles the given axis: None ^ Horizontal = Horizontal, and Horizontal ^
                // Horizontal = None. The same expression runs again in the second loop below, so
                // the policy and the placements agree.
                var newMirror = pl.Mirror ^ axis;
                policy = policy with
                {
                    AllowHorizontal = policy.AllowHorizontal || (newMirror & MirrorMode.Horizontal) != 0,
                    AllowVertical = policy.AllowVertical || (newMirror & MirrorMode.Vertical) != 0,
                };
            }
            if (!policy.Equals(part.Mirror))
                state = state.WithPart(part with { Mirror = policy });
        }
        var moved = new List<Placement>();
        foreach (var p in sel)
        {
            // The part is looked up again in the updated state. Only its Mirror may have changed,
            // and CenterOf uses just the geometry.
            var part = state.FindPart(p.PartId);
            if (part is null) continue;
            var newMirror = p.Mirror ^ axis;
            var before = CenterOf(part, p);
            var next = p with { Mirror = newMirror };
            var after = CenterOf(part, next);
            // dopočítá kotvu tak, aby střed bboxu zůstal na místě
            moved.Add(next with { X = next.X + before.X - after.X, Y = next.Y + before.Y - after.Y });
        }
        return moved.Count == 0 ? state : state.WithPlacements(moved);
    }

    /// <summary>Smaže odemčená osazení.</summary>
    public static ProjectState DeletePlacements(ProjectState state, IEnumerable<Guid> ids)
    {
        var deletable = Editable(state, ids).Select(p => p.Id).ToList();
        return deletable.Count == 0 ? state : state.WithoutPlacements(deletable);
    }

    /// <summary>Duplikuje osazení s posunem; vrací nový stav i identifikátory kopií.</summary>
    public static ProjectState DuplicatePlacements(ProjectState state, IEnumerable<Guid> ids, double dx, double dy, out IReadOnlyList<Guid> newIds)
    {
        var added = new List<Guid>();
        var result = state;
        // ToList makes a snapshot of the ids before the state changes. Ids that are not found are
        // skipped, and copies of them are not made.
        foreach (var id in ids.ToList())
        {
            var current = result.Layout.Find(id);
            if (current is null) continue;
            // Copies are always unlocked and stay on the source sheet. Duplication does not go
            // through Editable, so copies of locked placements can be made too.
            var copy = current.Value.Placement with { Id = Guid.NewGuid(), X = current.Value.Placement.X + dx, Y = current.Value.Placement.Y + dy, Locked = false };
            result = result.WithAddedPlacements(current.Value.SheetIndex, [copy]);
            added.Add(copy.Id);
            var part = result.FindPart(current.Value.Placement.PartId);
            // This is the same raise of Quantity as in AddPlacement. It is checked for each copy
            // because the count grows inside the loop.
            if (part is not null && result.PlacedCount(part.Id) > part.Quantity)
                result = result.WithPart(part with { Quantity = result.PlacedCount(part.Id) });
        }
        newIds = added;
        return result;
    }

    /// <summary>Zapne/vypne zámek osazení.</summary>
    public static ProjectState SetLocked(ProjectState state, IEnumerable<Guid> ids, bool locked)
    {
        var idSet = ids.ToHashSet();
        var targets = state.Layout.Sheets.SelectMany(s => s.Placements)
            .Where(p => idSet.Contains(p.Id) && p.Locked != locked)
            .Select(p => p with { Locked = locked }).ToList();
        return targets.Count == 0 ? state : state.WithPlacements(targets);
    }

    /// <summary>Přesune odemčená osazení na jiný plech (jeden krok historie na celé označení).</summary>
    public static ProjectState MoveToSheet(ProjectState state, IEnumerable<Guid> ids, int targetSheetIndex)
    {
        if (targetSheetIndex < 0 || targetSheetIndex >= state.Layout.Sheets.Count) return state;
        var movable = Editable(state, ids).Select(p => p.Id).ToList();
        return movable.Count == 0 ? state : state.WithPlacementsMovedToSheet(movable, targetSheetIndex);
    }

    // ------------------------------------------------------------- pomocná

    /// <summary>Střed bboxu obrysu dílu v poloze osazení (po rotaci/zrcadlení).</summary>
    public static Point2D CenterOf(Part part, Placement p)
    {
        var c = part.Geometry.Outer;
        var (minX, minY, maxX, maxY) = c.Transformed(Similarity2D.FromPlacement(p.AngleDegrees, p.Mirror, p.X, p.Y)).Bounds;
        return new Point2D((minX + maxX) / 2, (minY + maxY) / 2);
    }

    /// <summary>AABB obrysu dílu v poloze osazení.</summary>
    public static (double MinX, double MinY, double MaxX, double MaxY) BoundsOf(Part part, Placement p)
    {
        var c = part.Geometry.Outer;
        return c.Transformed(Similarity2D.FromPlacement(p.AngleDegrees, p.Mirror, p.X, p.Y)).Bounds;
    }

    /// <summary>Vybraná osazení, která jsou editovatelná (odemčená a na odemčeném dílu).</summary>
    public static IEnumerable<Placement> Editable(ProjectState state, IEnumerable<Guid> ids)
    {
        // Placements come back in sheet order. Ids that are not in the layout are silently
        // ignored.
        var idSet = ids.ToHashSet();
        foreach (var sheet in state.Layout.Sheets)
        foreach (var p in sheet.Placements)
        {
            // A placement is editable only if neither it nor its part is locked.
            if (!idSet.Contains(p.Id) || p.Locked) continue;
            if (state.FindPart(p.PartId) is { Locked: true }) continue;
            yield return p;
        }
    }

    /// <summary>Odstraní z osazení prázdné plechy.</summary>
    private static ProjectState RemoveEmptySheets(ProjectState state)
    {
        // This runs after parts are removed, so sheets that lost all their placements are dropped
        // together in one step.
        var kept = state.Layout.Sheets.RemoveAll(s => s.Placements.IsEmpty);
        return kept.Count == state.Layout.Sheets.Count ? state : state with { Layout = state.Layout with { Sheets = kept } };
    }
}
