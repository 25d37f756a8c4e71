/*
 * Builds the status-bar prompt from the active tool and its pending input. It also owns the
 * document history. Apply prunes and normalises a new sketch, pushes the current one onto the undo
 * stack and clears redo. Undo and Redo move sketches between the two stacks, after host hooks get
 * the first chance to handle the call. Each path here that swaps the sketch also drops or clears
 * selection ids missing from it and raises Changed. Selection helpers grow the selection to
 * connected line/arc chains or whole groups, and grouping and exploding rewrite entity Group ids
 * through Apply, so each such step lands on the undo stack.
 */
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;

namespace PelmeTix.Editor.Sketching;

/// <summary>
/// Interaction state of one sketch document. Pure logic – no rendering and no
/// UI framework types.
/// </summary>
public sealed partial class SketchEditor
{
    /// <summary>What the tool expects next – shown in the status bar.</summary>
    public string Prompt
    {
        // Tools are tested one by one in a fixed order and the first match returns its prompt; a
        // tool not listed here falls through to the empty string at the end.
        get
        {
            if (_tool == SketchTool.Select)
            {
                // A pending mirror-axis pick takes precedence over the selection prompt, whatever
                // the selection count.
                if (_mirrorAxis is not null)
                    return L.T("Klikněte na úsečku – osu zrcadlení.");
                return Selection.Count > 0
                    ? L.T("Vybráno {0} – Delete smaže, zadáním @dx,dy posunete, Esc zruší výběr.", Selection.Count)
                    : L.T("Klikněte na čáru, kótu nebo text (Shift přidá k výběru).");
            }
            if (_tool == SketchTool.Perforation)
                return _pending.Count == 0
                    ? L.T("Perforace (čárka {0}, mezera {1}): začátek – kliknutí nebo x,y.", F(PerforationDash), F(PerforationGap))
                    : L.T("Konec perforace: kliknutí, x,y, @dx,dy nebo délka ve směru myši.");
            // With points pending, the arc-continuation prompt shows only when LineArcMode is on
            // and a last tangent exists; otherwise a stored typed length switches the prompt to
            // asking for the angle.
            if (_tool == SketchTool.Line)
                return _pending.Count == 0
                    ? L.T("Úsečka: první bod (kliknutí nebo x,y).")
                    : LineArcMode && _lastTangent is not null
                        ? L.T("Navazující oblouk: koncový bod · L = zpět na úsečku · Esc konec.")
                        : _typedLength is { } tl
                            ? L.T("Délka {0} – úhel: číslo a Enter (prázdný Enter = směr myši), nebo kliknutí.", F(tl))
                            : L.T("Další bod: kliknutí, x,y, @dx,dy, @délka<úhel · délka a Enter, pak úhel a Enter (Enter bez čísla = délka podle myši) · A = navazující oblouk · U uzavře · Esc = šipka (konec).");
            if (_tool == SketchTool.Rectangle)
                return RectangleFromCenter
                    ? (_pending.Count == 0 ? L.T("Obdélník od středu: střed.") : L.T("Roh, nebo rozměr šířka,výška (např. 200,100)."))
                    : (_pending.Count == 0
                        ? L.T("Obdélník: první roh (zaoblení rohů R {0}, změna: R a číslo).", F(CornerRadius))
                        : L.T("Protější roh, nebo rozměr šířka,výška (např. 200,100)."));
            // The repeat-circle value is a radius but is shown as a diameter to at most two
            // decimals in the current culture, e.g. a value of 12.5 appears as 25.
            if (_tool == SketchTool.Circle)
                return CircleByThreePoints
                    ? (_pending.Count switch
                    {
                        0 => L.T("Kruh třemi body: první bod na obvodu."),
                        1 => L.T("Druhý bod na obvodu."),
                        _ => L.T("Třetí bod na obvodu."),
                    })
                    : _repeatCircle is { } rd
                        ? (_pending.Count == 0
                            ? L.T("Kruh ⌀ {0}: klikněte na střed dalšího kruhu (číslo = jiný poloměr, D a číslo = průměr, Esc = konec).", (2 * rd).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture))
                            : L.T("Poloměr: kliknutí nebo číslo (průměr: D a číslo, např. D50)."))
                        : (_pending.Count == 0
                            ? L.T("Kruh: střed. Pravé tlačítko = další kruh stejného průměru.")
                            : L.T("Poloměr: kliknutí nebo číslo (průměr: D a číslo, např. D50)."));
            if (_tool == SketchTool.Arc)
                return ArcByCenter
                    ? (_pending.Count switch
                    {
                        0 => L.T("Oblouk středem: střed."),
                        1 => L.T("Začátek oblouku (určí poloměr)."),
                        _ => L.T("Konec oblouku (proti směru hodin)."),
                    })
                    : (_pending.Count switch
                    {
                        0 => L.T("Oblouk: počáteční bod."),
                        1 => L.T("Bod na oblouku."),
                        _ => L.T("Koncový bod."),
                    });
            if (_tool is SketchTool.DimensionLinear or SketchTool.DimensionAligned)
                return _pending.Count switch
                {
                    0 => L.T("Kóta: první bod."),
                    1 => L.T("Druhý bod."),
                    _ => L.T("Poloha kótovací čáry (nebo vzdálenost od měřených bodů)."),
                };
            if (_tool == SketchTool.DimensionOrdinate)
                return _pending.Count switch
                {
                    0 => L.T("Souřadnicová kóta: počátek (bod 0,0)."),
                    1 => L.T("Bod, jehož souřadnici kótovat (Esc = nový počátek)."),
                    _ => L.T("Poloha textu: nad / pod bodem = souřadnice X, vedle = Y."),
                };
            if (_tool is SketchTool.DimensionRadius or SketchTool.DimensionDiameter)
                return _dimCircle is null
                    ? L.T("Klikněte na kruh nebo oblouk.")
                    : L.T("Poloha textu kóty.");
            if (_tool == SketchTool.Text)
            {
                if (TextAnchor is not null)
                    return PendingText is null
                        ? L.T("Pište text – ukáže se na kliknutém místě. Mezeru změníte tlačítky − / + v liště nahoře, Enter = hotovo.")
                        : L.T("{0}: výška {1} mm, mezera {2} mm – tlačítka − / + v liště, Enter = hotovo, Esc = zrušit.",
                            string.IsNullOrEmpty(TextFont) ? L.T("Jednočarové (gravírování)") : TextFont, F(TextHeight), F(TextSpacing));
                if (PendingText is not null)
                    return string.IsNullOrEmpty(TextFont)
                        ? L.T("Výška {0} mm – šipky ↑ ↓ výška, klik = umístit, Esc = zrušit.", F(TextHeight))
                        : L.T("{0}: výška {1} mm, mezera {2} mm – šipky ← → (nebo + −) mezera, ↑ ↓ výška, klik = umístit, Esc = zrušit.", TextFont, F(TextHeight), F(TextSpacing));
                // Unlike the circle prompt, the height here is formatted with the invariant
                // culture, so the decimal separator is always a period, e.g. 3.5.
                return $"{(string.IsNullOrEmpty(TextFont) ? "" : TextFont + ": ")}{L.T("Napište text a Enter, pak klikněte, kam ho umístit (výška {0} mm, změna: H a číslo).", TextHeight.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))}";
            }
            if (_tool == SketchTool.Polygon)
                return _pending.Count == 0
                    ? L.T("Mnohoúhelník ({0} stran, změna: N a číslo): střed.", PolygonSides)
                    : L.T("Vrchol, nebo poloměr číslem.");
            if (_tool == SketchTool.Fillet)
                return L.T("Zaoblení R {0}: klikněte na roh mezi dvěma úsečkami (jiný poloměr: číslo).", F(FilletRadius));
            if (_tool == SketchTool.Chamfer)
                return L.T("Sražení {0}: klikněte na roh mezi dvěma úsečkami (jiná velikost: číslo).", F(ChamferSize));
            if (_tool == SketchTool.Trim)
                return L.T("Ořez: klikněte na úsek čáry, který se má odstranit (mezi průsečíky).");
            if (_tool == SketchTool.Slot)
                return _pending.Count == 0
                    ? L.T("Drážka (šířka {0}, změna: W a číslo): střed prvního konce.", F(SlotWidth))
                    : L.T("Střed druhého konce, nebo délka mezi středy číslem.");
            if (_tool == SketchTool.Ellipse)
                return _pending.Count == 0
                    ? L.T("Elipsa: střed.")
                    : L.T("Roh opsaného obdélníku, nebo poloosy a,b (např. 60,30).");
            if (_tool == SketchTool.Star)
                return _pending.Count == 0
                    ? L.T("Hvězda ({0} cípů, změna: N a číslo): střed.", StarPoints)
                    : L.T("Vnější cíp, nebo vnější poloměr číslem.");
            if (_tool == SketchTool.Extend)
                return L.T("Prodloužit: klikněte u konce úsečky – prodlouží se k nejbližší čáře.");
            if (_tool == SketchTool.Measure)
                return MeasureText ?? (_pending.Count == 0 ? L.T("Měření: první bod.") : L.T("Měření: druhý bod."));
            if (_tool == SketchTool.SmartDimension)
            {
                if (_smart1 is not null)
                {
                    // Either a second point or a second line counts as the second pick.
                    bool second = _smartPoint2 is not null || _smartLine2 is not null;
                    if (_smart1.Value.Point is not null && !second)
                        return L.T("Druhý bod kóty, nebo úsečka (vzdálenost od ní).");

                    // Only when the first pick resolves to a line and nothing else is picked yet
                    // does the prompt offer an angle dimension via a second line.
                    return !second && Sketch.Find(_smart1.Value.Entity) is SketchLine
                        ? L.T("Umístěte kótu kliknutím, nebo klikněte na druhou úsečku (úhel).")
                        : L.T("Umístěte kótu kliknutím.");
                }
                return L.T("Inteligentní kóta: klikněte na úsečku, kruh, oblouk nebo bod.");
            }
            // The pick index is one-based, so with no picks it reads 1; PicksNeeded receives the
            // first pick once there is one, so the total can depend on what was picked first.
            if (_tool == SketchTool.Relate)
                return L.T("{0}: vyberte {1}. prvek (z {2}).",
                    SketchRelations.Describe(RelateKind),
                    _relatePicks.Count + 1,
                    SketchRelations.PicksNeeded(RelateKind, _relatePicks.Count > 0 ? _relatePicks[0] : null))
                    + RelateHint();
            if (_tool == SketchTool.TrimCorner)
                return _cornerFirst is null
                    ? L.T("Oříznout roh: klikněte na první úsečku (na části, která zůstane).")
                    : L.T("Klikněte na druhou úsečku (na části, která zůstane).");
            if (_tool == SketchTool.Split)
                return L.T("Rozdělit: klikněte na místo na úsečce, oblouku nebo kruhu.");
            if (_tool == SketchTool.Stretch)
                return _pending.Count switch
                {
                    0 => L.T("Protáhnout: první roh okna (body uvnitř se posunou, napojené čáry se protáhnou)."),
                    1 => L.T("Protější roh okna."),
                    2 => L.T("Základní bod (nebo posun @dx,dy)."),
                    _ => L.T("Cílový bod."),
                };
            return "";
        }
    }

    /// <summary>
    /// Each hint starts with a space because it is appended directly to the Relate prompt; kinds
    /// without a hint add nothing.
    /// </summary>
    private string RelateHint() => RelateKind switch
    {
        ConstraintKind.Horizontal or ConstraintKind.Vertical => L.T(" Úsečka, nebo dva body."),
        ConstraintKind.Symmetric => L.T(" Dva body a osa souměrnosti."),
        ConstraintKind.Coincident => L.T(" Spojit: bod a pak bod / čára (střed úsečky = střed)."),
        _ => "",
    };

    /// <summary>The text being typed with the text tool.</summary>
    public string? PendingText { get; private set; }

    /// <summary>Shows the text being typed (null or blank clears it).</summary>
    public void SetLiveText(string? text)
    {
        // Input arriving while another tool is active is ignored, so PendingText cannot change
        // outside the text tool.
        if (_tool != SketchTool.Text)
            return;
        // Blank or whitespace-only text is stored as null, which returns Prompt to its earlier
        // text-tool messages.
        PendingText = string.IsNullOrWhiteSpace(text) ? null : text;
        Changed?.Invoke();
    }

    // ---- document changes & history ----

    /// <summary>Pushes the current document to the undo stack and replaces it.
    /// Selection entries that no longer exist are dropped.</summary>
    public void Apply(Sketch next)
    {
        // Passing the current instance is treated as no change: no history entry, no dirty flag
        // and no Changed event.
        if (ReferenceEquals(next, Sketch))
            return;
        // Order matters: pruning runs first, then dimensions orphaned relative to the current
        // sketch are removed with a 0.01 tolerance, and naming runs last so it sees the final set
        // of dimensions.
        next = SketchSolver.Prune(next);
        // Dimensions whose entities just disappeared would stay orphaned.
        next = SketchOps.RemoveOrphanDimensions(next, Sketch, 0.01);
        next = NameDimensions(next);
        // The old document is pushed before it is replaced, and any new edit clears redo, so redo
        // is only available directly after undo steps.
        _undo.Push(Sketch);
        _redo.Clear();
        Sketch = next;
        IsDirty = true;
        // Ids are checked against the new document, so selected entities removed by the edit or by
        // pruning leave the selection.
        Selection.RemoveWhere(id => next.Find(id) is null);
        Changed?.Invoke();
    }

    /// <summary>Set by the hosting view.</summary>
    public Func<Sketch?>? ExternalSnap { get; set; }

    /// <summary>Gives the host a chance to handle undo itself before the
    /// editor-local stack is used.</summary>
    public Func<bool>? UndoHook { get; set; }

    /// <summary>Redo counterpart of <see cref="UndoHook"/>.</summary>
    public Func<bool>? RedoHook { get; set; }

    /// <summary>
    /// A hook returning true means the host handled undo and the local stacks stay untouched; a
    /// missing hook or false falls through, and an empty stack makes the call do nothing.
    /// </summary>
    public void Undo()
    {
        if (UndoHook?.Invoke() == true)
            return;
        if (_undo.Count == 0)
            return;
        // The current sketch goes onto redo so Redo can bring it back; Redo mirrors this in the
        // other direction.
        _redo.Push(Sketch);
        Sketch = _undo.Pop();
        AfterHistory();
    }

    public void Redo()
    {
        if (RedoHook?.Invoke() == true)
            return;
        if (_redo.Count == 0)
            return;
        _undo.Push(Sketch);
        Sketch = _redo.Pop();
        AfterHistory();
    }

    /// <summary>
    /// Shared tail of Undo and Redo: it marks the document dirty even if the restored state matches
    /// what was loaded, and calls Cancel before Changed so listeners see the state after
    /// cancelling.
    /// </summary>
    private void AfterHistory()
    {
        IsDirty = true;
        Selection.RemoveWhere(id => Sketch.Find(id) is null);
        Cancel();
        Changed?.Invoke();
    }

    /// <summary>Replaces the document with a freshly opened sketch.</summary>
    public void Load(Sketch sketch)
    {
        // Both stacks are emptied so undo can never return to a previously open document; IsDirty
        // is reset only after Cancel has run.
        _undo.Clear();
        _redo.Clear();
        Sketch = sketch;
        Selection.Clear();
        Cancel();
        IsDirty = false;
        Changed?.Invoke();
    }

    // ---- selection operations ----

    public void DeleteSelection()
    {
        if (Selection.Count == 0)
            return;
        // Working on a copy lets dependent dimension ids be added without putting them into
        // Selection itself.
        var removeIds = Selection.ToHashSet();

        // Dimensions referring to a deleted entity would be left orphaned —
        // pull every referring dimension in first.
        foreach (var dim in Sketch.Entities.OfType<SketchDimension>())
            if (Sketch.DimensionRefs(dim).Any(removeIds.Contains))
                removeIds.Add(dim.Id);

        // If the removal leaves no geometry at all, every remaining dimension is removed too, e.g.
        // deleting the last line also drops an unrelated text-free dimension set.
        Sketch next = Sketch.Remove(removeIds);
        // Dimensions left without any geometry are removed as well.
        if (!next.Entities.Any(SketchRefs.IsGeometry))
            next = next.Remove(next.Entities.OfType<SketchDimension>().Select(d => d.Id).ToList());
        Apply(next);
        // Apply already dropped the removed ids; this clears whatever selection remains so nothing
        // stays selected after a delete.
        Selection.Clear();
    }

    // ---- groups ----

    /// <summary>All members of the entity's group (just itself when ungrouped).</summary>
    public IReadOnlyList<Guid> GroupOf(SketchEntity e)
    {
        // An ungrouped entity yields a one-element list holding its own id.
        if (e.Group is not { } g)
            return new[] { e.Id };
        return Sketch.Entities.Where(x => x.Group == g).Select(x => x.Id).ToList();
    }

    /// <summary>Grows the selection to whole chains: lines and arcs whose end
    /// points meet on the same layer, colour layer and fill form one chain, and
    /// every chain holding a selected entity is selected whole.</summary>
    public void ExpandChains()
    {
        // Only lines and arcs join chains; nothing happens when there are none or when no selected
        // id exists in the sketch.
        var items = Sketch.Entities.Where(e => e is SketchLine or SketchArc).ToList();
        if (items.Count == 0 || !Selection.Any(id => Sketch.Find(id) is not null))
            return;

        // Union-find over entity ids: each id starts as its own root, Find walks parent links up
        // to the root without compressing the path, and Union hangs the root of x under the root
        // of y.
        var parent = items.ToDictionary(e => e.Id, e => e.Id);
        Guid Find(Guid id)
        {
            while (parent[id] != id)
                id = parent[id];
            return id;
        }
        void Union(Guid x, Guid y)
        {
            Guid rx = Find(x), ry = Find(y);
            if (rx != ry)
                parent[rx] = ry;
        }

        // Maps each quantised endpoint plus layer, colour layer and fill to the first entity seen
        // there; a later entity with the same key is united with it, so chains form transitively.
        // Example: a line ending at (10,0) and an arc starting at (10,0) on the same layer share a
        // root, while a line on another layer at that point stays separate.
        var firstAtEnd = new Dictionary<(long X, long Y, int Layer, int ColorLayer, bool Fill), Guid>();
        foreach (var item in items)
        {
            Point2D[] ends = item switch
            {
                SketchLine l => new[] { l.A, l.B },
                SketchArc a => new[] { a.Start, a.End },
                _ => Array.Empty<Point2D>(),
            };
            for (int ei = 0; ei < ends.Length; ei++)
            {
                var (x, y) = QuantiseKey(ends[ei]);
                var key = (x, y, (int)item.Layer, item.ColorLayer, item.Fill);
                if (firstAtEnd.TryGetValue(key, out var other))
                    Union(item.Id, other);
                else
                    firstAtEnd[key] = item.Id;
            }
        }

        // Roots of all selected lines and arcs are collected, then every item sharing one of those
        // roots is added; the selection only grows and non-chain entities stay as they were.
        var selectedRoots = items
            .Where(e => Selection.Contains(e.Id))
            .Select(e => Find(e.Id))
            .ToHashSet();
        foreach (var e in items)
            if (selectedRoots.Contains(Find(e.Id)))
                Selection.Add(e.Id);
    }

    /// <summary>
    /// Grows the selection to whole group blocks: a grouped part counts as a
    /// single object, so selecting any member pulls in all other members of the
    /// same group.
    /// </summary>
    public void ExpandGroups()
    {
        // Group ids of the selected entities are gathered first; then every entity carrying one of
        // them is added, whether geometry, text or anything else.
        var grouped = Sketch.Entities
            .Where(e => e.Group is not null && Selection.Contains(e.Id))
            .Select(e => e.Group!.Value)
            .ToHashSet();
        if (grouped.Count == 0)
            return;

        foreach (var e in Sketch.Entities)
            if (e.Group is { } g && grouped.Contains(g))
                Selection.Add(e.Id);
    }

    /// <summary>At least two selected geometry entities or texts that are not
    /// all in one common group → Group is enabled.</summary>
    public bool CanGroupSelection
    {
        get
        {
            // Only selected geometry and texts count; other selected entities neither enable nor
            // block grouping.
            var members = Sketch.Entities
                .Where(e => Selection.Contains(e.Id) && (SketchRefs.IsGeometry(e) || e is SketchText))
                .ToList();
            // Traced: one member or none gives false; two or more in one shared group give false,
            // but two or more all ungrouped give true; members spread over several group values,
            // with null counted as one value, give true. Example: one line in group G plus one
            // ungrouped line gives true.
            if (members.Count <= 1 || members.Select(e => e.Group).Distinct().Count() <= 1)
                return members.Count > 1 && members.Any(e => e.Group is null);
            return true;
        }
    }

    /// <summary>Assigns a fresh group id to every selected entity, turning a
    /// multi-selection into a single movable part. Returns false when the
    /// selection can't form a group.</summary>
    public bool GroupSelection()
    {
        if (!CanGroupSelection)
            return false;
        // A new id is made per call, so members already in other groups are moved into the new
        // group, texts included.
        var gid = Guid.NewGuid();
        var next = Sketch;
        // The candidate list is taken from the current sketch while each Replace builds on the
        // running next document.
        foreach (var e in Sketch.Entities.Where(e => Selection.Contains(e.Id) && (SketchRefs.IsGeometry(e) || e is SketchText)).ToList())
            next = next.Replace(e with { Group = gid });
        Apply(next);
        return true;
    }

    /// <summary>True while at least one selected entity belongs to a group.</summary>
    public bool SelectionHasGroup => Sketch.Entities.Any(e => e.Group is not null && Selection.Contains(e.Id));

    /// <summary>
    /// Dissolves the groups of the selected entities. A group whose geometry
    /// forms several shapes is split into one new group per shape (a shape of a
    /// single entity becomes ungrouped) and its other members are ungrouped; any
    /// other group is dissolved entirely. Returns false when nothing changed.
    /// </summary>
    public bool ExplodeSelection()
    {
        // When no selected entity has a group the loop does nothing, next stays the current
        // instance and the method returns false.
        var next = Sketch;
        // Only selected members are touched; unselected members of the same group keep their group
        // id.
        var geomSelected = Sketch.Entities.Where(e => e.Group is not null && Selection.Contains(e.Id)).ToList();
        foreach (var members in geomSelected.GroupBy(e => e.Group!.Value))
        {
            var list = members.ToList();
            // Shapes are worked out from the selected geometry members only; texts and other
            // non-geometry members are handled separately below.
            var shapes = SketchAdvanced.Groups(Sketch, list.Where(SketchRefs.IsGeometry).Select(m => m.Id).ToHashSet());
            if (shapes.Count > 1)
            {
                foreach (var shape in shapes)
                {
                    // A shape of one entity becomes ungrouped instead of getting a group of its
                    // own.
                    var newGroup = shape.Count > 1 ? Guid.NewGuid() : (Guid?)null;
                    foreach (var m in list.Where(m => shape.Contains(m.Id)))
                        next = next.Replace(m with { Group = newGroup });
                }
                // With the geometry split into new groups, selected non-geometry members such as
                // texts lose their group.
                foreach (var m in list.Where(m => !SketchRefs.IsGeometry(m)))
                    next = next.Replace(m with { Group = null });
            }
            else
            {
                // A single shape, or no geometry at all, means every selected member of this group
                // is simply ungrouped.
                foreach (var m in list)
                    next = next.Replace(m with { Group = null });
            }
        }
        if (ReferenceEquals(next, Sketch))
            return false;
        Apply(next);
        Selection.Clear();
        // Changed is raised again after Apply already raised it, so listeners also see the cleared
        // selection.
        Changed?.Invoke();
        return true;
    }
}
