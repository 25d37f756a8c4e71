using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Localization;

namespace PelmeTix.Editor.Sketching;

public sealed partial class SketchEditor
{
    /// <summary>Změní měřítko výběru o daný faktor kolem středu výběru.</summary>
    public bool ScaleSelection(double factor)
    {
        // A zero or negative factor would collapse or mirror the selection, and scaling needs a
        // selection centre.
        if (factor <= 0d || SelectionCenter is not Point2D center)
        {
            return false;
        }

        return EditSelection((sketch, ids) => SketchOps.Scale(sketch, ids, center, factor));
    }

    /// <summary>Obdélníkové pole kopií výběru.</summary>
    public bool ArrayGridSelection(int columns, int rows, double dx, double dy)
    {
        return EditSelection((sketch, ids) => SketchOps.ArrayGrid(sketch, ids, columns, rows, dx, dy));
    }

    /// <summary>Kruhové pole kopií výběru kolem zadaného středu.</summary>
    public bool ArrayPolarSelection(
        Point2D center,
        int count,
        double totalDegrees = 360d)
    {
        return EditSelection((sketch, ids) => SketchOps.ArrayPolar(sketch, ids, center, count, totalDegrees));
    }

    /// <summary>Vyplní plochu tolika kopiemi výběru, kolik se do ní vejde; vrací počet.</summary>
    public int ArrayFillSelection(double width, double height, double gapX, double gapY)
    {
        if (SelectionGeometryBounds is not var (boundsMin, boundsMax))
        {
            return 0;
        }

        var patternWidth = boundsMax.X - boundsMin.X;
        var patternHeight = boundsMax.Y - boundsMin.Y;
        // A pattern with no width or height would divide by a near-zero step. An area smaller than
        // one pattern holds no copy.
        if (patternWidth <= 1e-9 || patternHeight <= 1e-9
            || width < patternWidth || height < patternHeight
            || gapX < 0d || gapY < 0d)
        {
            return 0;
        }

        // Counts how many copies fit when each copy takes its size plus one gap and the last copy
        // needs no trailing gap. For example, width 100, pattern 20 and gap 5 give (100+5)/(20+5)
        // = 4.2, so 4 columns. The 1e-9 keeps an exact fit from dropping a column through
        // rounding: width 95 gives 100/25 = 4.
        var columns = (int)Math.Floor((width + gapX) / (patternWidth + gapX) + 1e-9);
        var rows = (int)Math.Floor((height + gapY) / (patternHeight + gapY) + 1e-9);
        var count = columns * rows;
        // With zero or one copy there is nothing to add, so the drawing stays unchanged and the
        // count is still returned.
        if (count <= 1)
        {
            return count;
        }

        // Step = pattern size + gap, so neighbouring copies are separated by exactly the gap. If
        // the grid edit fails, the reported count is 0, not the computed one.
        return ArrayGridSelection(columns, rows, patternWidth + gapX, patternHeight + gapY) ? count : 0;
    }

    /// <summary>Zaoblí nebo sřízne rohy spojů ve výběru; vrací (hotovo, přeskočeno).</summary>
    public (int Done, int Skipped) CornersOfSelection(double size, bool chamfer)
    {
        var done = 0;
        var skipped = 0;
        EditSelection((sketch, ids) => SketchOps.CornersOfSelection(sketch, ids, size, chamfer, out done, out skipped));
        // Both counters are filled inside the lambda through out parameters. Zero done with
        // skipped corners means the size was too large for every corner; zero of both means the
        // selection had no corners.
        if (done == 0 && Selection.Count > 0)
        {
            LastError = skipped > 0 ? L.T("Žádný roh nešel upravit – poloměr je příliš velký.") : L.T("Ve výběru nejsou rohy mezi úsečkami.");
        }

        return (done, skipped);
    }

    /// <summary>Kopie výběru o <paramref name="distance"/> (vnitřní i vnější); vrací, jestli kopie vznikla.</summary>
    public bool OffsetSelection(double distance)
    {
        if (Selection.Count == 0)
        {
            LastError = L.T("Nejdřív vyberte, co upravit.");
            Changed?.Invoke();
            return false;
        }

        var result = SketchAdvanced.Offset(Sketch, [.. Selection], distance, out var error, out var copies);
        LastError = error;
        if (result is null)
        {
            Changed?.Invoke();
            return false;
        }

        Apply(result);
        Selection.Clear();
        foreach (var copy in copies)
        {
            Selection.Add(copy.Id);
        }

        Changed?.Invoke();
        return true;
    }

    /// <summary>Zjednoduší tvary výběru, bez výběru celého výkresu (<c>null</c> = nemá co). Opakované klepnutí zkouší další stupeň.</summary>
    public (int Removed, int Completed)? MagicWand(double toleranceMm)
    {
        // A repeated click counts as the same wand run only while the drawing is still the one the
        // last run produced. Any other edit in between starts a new run from the current state.
        var wasWand = _wandBase is not null && ReferenceEquals(Sketch, _wandLast);
        if (!wasWand)
        {
            var target = Selection.Where(id => Sketch.Find(id) is { } entity && SketchRefs.IsGeometry(entity)).ToList();
            if (target.Count == 0)
            {
                target = Sketch.Entities.Where(SketchRefs.IsGeometry).Select(e => e.Id).ToList();
            }
            if (target.Count == 0)
            {
                LastError = L.T("Ve výkresu nejsou čáry ke zjednodušení.");
                Changed?.Invoke();
                return null;
            }

            // Stupně se počítají ze stejného výchozího stavu, ne z předchozího výsledku.
            (_wandBase, _wandIds) = (Sketch, target);
        }

        var pass = SketchSimplify.Simplify(_wandBase!, _wandIds!, toleranceMm);
        if (pass is null)
        {
            LastError = L.T("Tvar už víc zjednodušit nejde – zvětšete odchylku.");
            // When a higher degree fails, the drawing goes back to the run's starting state and
            // selection. Earlier degrees are dropped rather than left half-applied.
            if (wasWand && !ReferenceEquals(Sketch, _wandBase))
            {
                Sketch = _wandBase!;
                _wandLast = Sketch;
                Selection.Clear();
                foreach (var id in _wandIds!)
                {
                    Selection.Add(id);
                }
            }
            Changed?.Invoke();
            return null;
        }

        var (result, removed, completed, added) = pass.Value;
        LastError = null;
        // Kóty, které k výsledku neurčují geometrii, ubývají — jinak zůstávají
        // viset na upraveném výkresu.
        var cleaned = SketchOps.RemoveOrphanDimensions(result, _wandBase!, 0.01);
        // Within a run, the drawing is swapped directly and Apply is not used. Each degree then
        // replaces the previous one instead of stacking on it.
        if (wasWand)
        {
            Sketch = cleaned;
            IsDirty = true;
        }
        else
        {
            Apply(cleaned);
        }
        _wandLast = Sketch;

        Selection.Clear();
        foreach (var entity in added)
        {
            Selection.Add(entity.Id);
        }
        // The original ids that survived simplification stay selected together with the new
        // entities, so the next click works on the same shapes.
        foreach (var id in _wandIds!.Where(id => Sketch.Find(id) is not null))
        {
            Selection.Add(id);
        }

        Changed?.Invoke();
        return (removed, completed);
    }

    /// <summary>Targets above this many lines and arcs are counted by <see cref="LineSimplifyVertexCount"/> on a second call.</summary>
    private const int WandQuickCount = 500;
    private readonly object _wandCountLock = new();
    private (Sketch Sketch, double Tolerance, int Count)? _wandCount;
    private (Sketch Sketch, double Tolerance, Sketch Base, List<Guid> Ids)? _wandCountPending;

    /// <summary>
    /// How many lines and arcs the shapes <see cref="MagicWand"/> works on would have after it ran
    /// at <paramref name="toleranceMm"/>; the drawing is not changed. A large target answers -1 at
    /// once and is counted by the next call with the same tolerance, which may run on another thread.
    /// </summary>
    public int LineSimplifyVertexCount(double toleranceMm)
    {
        Sketch key = Sketch, source;
        List<Guid> ids;
        lock (_wandCountLock)
        {
            if (_wandCount is { } known && ReferenceEquals(known.Sketch, key) && known.Tolerance == toleranceMm)
                return known.Count;
            if (_wandCountPending is { } pending && ReferenceEquals(pending.Sketch, key) && pending.Tolerance == toleranceMm)
            {
                (source, ids) = (pending.Base, pending.Ids);
                _wandCountPending = null;
            }
            else
            {
                // Within a wand run every degree starts from the run's first state, as MagicWand does.
                if (_wandBase is not null && ReferenceEquals(key, _wandLast))
                    (source, ids) = (_wandBase, _wandIds);
                else
                {
                    source = key;
                    ids = Selection.Where(id => key.Find(id) is { } entity && SketchRefs.IsGeometry(entity)).ToList();
                    if (ids.Count == 0) ids = key.Entities.Where(SketchRefs.IsGeometry).Select(e => e.Id).ToList();
                }
                if (ids.Count(id => source.Find(id) is SketchLine or SketchArc) > WandQuickCount)
                {
                    _wandCountPending = (key, toleranceMm, source, ids);
                    return -1;
                }
            }
        }
        int pieces = ids.Count(id => source.Find(id) is SketchLine or SketchArc);
        int count = SketchSimplify.Simplify(source, ids, toleranceMm) is { } pass ? pieces - pass.Removed + pass.Added : pieces;
        lock (_wandCountLock) _wandCount = (key, toleranceMm, count);
        return count;
    }

    /// <summary>Spojí prvky výběru sjednocením, průnikem nebo rozdílem.</summary>
    public bool BooleanSelection(SketchBoolean op)
    {
        var result = SketchAdvanced.Boolean(Sketch, [.. Selection], op, out var error);
        LastError = error;
        if (result is null)
        {
            Changed?.Invoke();
            return false;
        }

        // Vybrané zůstanou jen nově vzniklé prvky.
        var before = Sketch.Entities.Select(e => e.Id).ToHashSet();
        Apply(result);
        Selection.Clear();
        foreach (var entity in result.Entities.Where(e => !before.Contains(e.Id)))
        {
            Selection.Add(entity.Id);
        }

        Changed?.Invoke();
        return true;
    }

    /// <summary>Zarovná prvky výběru.</summary>
    public bool AlignSelection(SketchAlign align)
    {
        return EditSelection((sketch, ids) => SketchAdvanced.Align(sketch, ids, align));
    }

    /// <summary>Délka a plocha vybraného obrysu; bez výběru vše ve výkresu.</summary>
    public string MeasureSelection()
    {
        // With an empty selection, everything in the drawing is measured.
        var ids = Selection.Count > 0 ? Selection.ToList() : Sketch.Entities.Select(e => e.Id).ToList();
        var (areaMm2, lengthMm, closed, open) = SketchAdvanced.Measure(Sketch, ids);
        // Area is converted from mm² to cm² by dividing by 100. For example, 25 000 mm² is shown
        // as 250 cm².
        MeasureText = closed == 0
            ? L.T("Žádný uzavřený obrys (otevřených řetězců: {0}).", open)
            : L.T("Plocha {0} cm² · obvod (délka řezu) {1} mm · obrysů {2}", F(areaMm2 / 100d), F(lengthMm), closed)
              + (open > 0 ? L.T(" · otevřených {0}", open) : "");
        Changed?.Invoke();
        return MeasureText;
    }

    /// <summary>Zkopíruje výběr do schránky (Ctrl+C); vrací počet prvků.</summary>
    public int CopySelection()
    {
        _clipboard = SketchOps.Extract(Sketch, [.. Selection]);
        return _clipboard.Entities.Count;
    }

    /// <summary>Vloží obsah schránky posunutý o daný odstup; vrací počet vložených prvků.</summary>
    public int Paste(Point2D offset)
    {
        if (_clipboard is null || _clipboard.Entities.Count == 0)
        {
            return 0;
        }
        // Each paste clones the clipboard again, so repeated pastes produce separate entities.
        var part = SketchOps.Clone(_clipboard, offset);
        InsertSketch(part);
        return part.Entities.Count;
    }

    /// <summary>Nahradí prvek upravenou verzí; vrací chybu, nebo <c>null</c> při úspěchu.</summary>
    public string? ReplaceEntity(SketchEntity updated)
    {
        if (Sketch.Find(updated.Id) is null)
        {
            return L.T("Prvek už ve výkresu není.");
        }
        var valid = updated switch
        {
            SketchCircle circle => circle.Radius > 0d,
            SketchArc arc => arc.Radius > 0d && arc.SweepAngle > 0d,
            SketchText text => text.Height > 0d && !string.IsNullOrWhiteSpace(text.Text),
            _ => true,
        };
        if (!valid)
        {
            return L.T("Neplatná hodnota.");
        }

        Apply(Sketch.Replace(updated));
        return null;
    }

    /// <summary>Nastaví úsečce délku a úhel proti ose X (°); navazující úsečky zůstanou spojené.</summary>
    public string? SetLine(Guid id, double length, double angleDegrees)
    {
        if (Sketch.Find(id) is not SketchLine line)
        {
            return L.T("Vyberte úsečku.");
        }

        if (length <= 0d)
        {
            return L.T("Délka musí být kladná.");
        }

        var angle = angleDegrees * Math.PI / 180d;
        var end = SketchMath.Polar(line.A, length, angle);
        // Start is pinned to its current position and only the end is targeted, so the line turns
        // and stretches about its start.
        var request = new SolveRequest { FreeDirection = [id] };
        request.Targets.Add((new SketchPointRef(id, PointRole.End), end));
        request.Targets.Add((new SketchPointRef(id, PointRole.Start), line.A));
        if (SketchSolver.Solve(Sketch, request, out var error) is { } solved)
        {
            Apply(solved);
            return null;
        }

        // Nejde to vazbami — ale pokud úsečku žádná vazba neurčuje, lze ji
        // posunout napřímo i s navazujícími konci úseček.
        if (Sketch.Constraints.Any(c => c.Entities().Contains(id)))
        {
            return error;
        }
        var moved = Sketch.Replace(line with { B = end });
        foreach (var other in moved.Entities.OfType<SketchLine>().Where(o => o.Id != id).ToList())
        {
            // Line ends lying within 1e-6 of the old end point follow the new end, which keeps
            // joined chains connected.
            if ((other.A - line.B).Length <= 1e-6)
            {
                moved = moved.Replace(other with { A = end });
            }
            else if ((other.B - line.B).Length <= 1e-6)
            {
                moved = moved.Replace(other with { B = end });
            }
        }

        Apply(moved);
        return null;
    }

    /// <summary>Vloží obsah jiného výkresu posunutý o daný odstup.</summary>
    public void Merge(Sketch other, Point2D offset)
    {
        InsertSketch(SketchOps.Clone(other, offset));
    }

    private void InsertSketch(Sketch part)
    {
        if (part.Entities.Count == 0)
        {
            return;
        }
        // Names are cleared on inserted dimensions so they cannot clash with names already in the
        // drawing.
        var updated = Sketch.AddRange(part.Entities.Select(e => e is SketchDimension d ? d with { Name = null } : e))
            .AddConstraints(part.Constraints);
        var added = part.Entities.Where(SketchRefs.IsGeometry).Select(e => e.Id).ToList();
        // Automatic relations run only for small inserts, limited by MaxAutoRelateEntities.
        if (IntelliSketch && added.Count <= MaxAutoRelateEntities)
        {
            updated = SketchRelations.AutoRelate(updated, added);
        }
        Apply(updated);
        Selection.Clear();
        foreach (var entity in part.Entities)
        {
            Selection.Add(entity.Id);
        }
        Changed?.Invoke();
    }

    /// <summary>Nastaví číselnou hodnotu kóty a přepočte výkres.</summary>
    public string? SetDimensionValue(Guid dimensionId, double value)
    {
        if (SketchDriving.SetValue(Sketch, dimensionId, value, out var error) is not { } updated)
        {
            return error;
        }
        Apply(updated);
        return null;
    }

    /// <summary>Dohledá hodnotu řiditelné veličiny, při které <paramref name="quantity"/> dosáhne zadané hodnoty.</summary>
    public string? GoalSeek(Guid variableId, GoalQuantity quantity, Guid? measuredId, double target)
    {
        if (SketchGoalSeek.Seek(Sketch, variableId, quantity, measuredId, target, out var value, out var error) is not { } updated)
        {
            return error;
        }
        var name = (Sketch.Find(variableId) as SketchDimension)?.Name ?? "";
        // Apply is skipped when the search left the drawing unchanged.
        if (!ReferenceEquals(updated, Sketch))
        {
            Apply(updated);
        }
        MeasureText = L.T("Hledání cíle: {0} = {1}", name, value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture));
        Changed?.Invoke();
        return null;
    }

    /// <summary>Nastaví kótě hodnotu nebo vzorec zadaný textem.</summary>
    public string? SetDimensionText(Guid dimensionId, string text)
    {
        if (Sketch.Find(dimensionId) is not SketchDimension dimension)
        {
            return L.T("Vyberte kótu.");
        }
        var expressionText = text.Trim();

        // Text začínající „=" je vzorec.
        string? formula = null;
        if (expressionText.StartsWith('='))
        {
            formula = expressionText[1..].Trim();
        }
        else
        {
            // Radius and diameter signs are accepted as a prefix and ignored.
            expressionText = expressionText.TrimStart('Ø', '⌀').Trim();
            // An R before a number is the radius sign, unless the word it starts names a dimension.
            var word = new string(expressionText.TakeWhile(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray());
            if (expressionText.Length > 1 && expressionText[0] is 'R' or 'r'
                && word[1..].All(char.IsDigit) && DimensionVariable(word) is null)
            {
                expressionText = expressionText[1..].TrimStart('Ø', '⌀').Trim();
            }
            // Předpona D (průměr) před číslem se odstraní, pokud nejde o název kóty.
            if (expressionText.Length > 1 && (expressionText[0] == 'D' || expressionText[0] == 'd')
                && DimensionVariable(expressionText) is null
                && double.TryParse(expressionText[1..].Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
            {
                expressionText = expressionText[1..];
            }
            // Jen s proměnnou — holé „40" je vždycky číslo, ne vzorec.
            if (SketchExpression.HasVariables(expressionText))
            {
                formula = expressionText;
            }
        }

        double value;
        try
        {
            value = SketchExpression.Evaluate(
                formula ?? expressionText,
                name => string.Equals(name, dimension.Name, StringComparison.OrdinalIgnoreCase) ? null : DimensionVariable(name));
        }
        catch (FormatException ex)
        {
            return ex.Message;
        }

        // The formula is stored on the candidate first, so every path below works with the new
        // formula text.
        var candidate = Sketch.Replace(dimension with { Formula = formula });
        // A reference dimension is not set here; it goes straight to the takeover path.
        Sketch? updated = dimension.Driving ? SketchDriving.SetValue(candidate, dimensionId, value, out _) : null;
        if (updated is null && TakeOverDimension(candidate, dimensionId, value) is { } takenOver)
        {
            // Svázaná kóta její hodnotu nedá samostatně — místo tiché změny
            // kandidáta, který by se beztak zase srovnal zpátky, kótu vezme
            // do majetnictví.
            updated = takenOver;
        }
        if (updated is null)
        {
            string? error = null;
            if (dimension.Driving)
            {
                // The call is repeated only to obtain the solver's error message for the user.
                SketchDriving.SetValue(candidate, dimensionId, value, out error);
            }
            return error ?? L.T("Vazby a kóty si odporují – tuto změnu nelze provést.");
        }
        Apply(updated);
        return null;
    }

    // Zkusí kótu udělat řídicí; když to nejde, postupně uvolní jiné řídicí kóty.
    private static Sketch? TakeOverDimension(Sketch sketch, Guid dimensionId, double value)
    {
        if (sketch.Find(dimensionId) is not SketchDimension original)
        {
            return null;
        }
        // An unbound dimension is bound first. If it cannot be bound, it cannot drive.
        var driving = SketchSolver.IsBound(sketch, original)
            ? original with { Driving = true }
            : SketchSolver.Bind(sketch, original, 1e-6) is { } bound ? bound with { Driving = true } : null;
        if (driving is null)
        {
            return null;
        }
        Sketch? Adopt(Sketch candidate) =>
            SketchDriving.SetValue(candidate.Replace(driving), dimensionId, value, out _) is { } solved && solved.Find(dimensionId) is SketchDimension satisfied
            && Math.Abs(satisfied.Value - value) <= 1e-6 ? solved : null;

        if (Adopt(sketch) is { } first)
        {
            return first;
        }

        // Zkusí uvolnit jednu jinou řídicí kótu.
        var siblings = sketch.Entities.OfType<SketchDimension>().Where(o => o.Id != dimensionId && o.Driving).ToList();
        foreach (var sibling in siblings)
        {
            if (Adopt(sketch.Replace(sibling with { Driving = false, Formula = null })) is { } result)
            {
                return result;
            }
        }

        // Nakonec uvolní všechny řídicí kóty na téže geometrii.
        var mine = new HashSet<Guid?> { original.Ref1?.Entity, original.Ref2?.Entity, original.Target, original.Target2 };
        var touching = siblings.Where(o => mine.Contains(o.Ref1?.Entity) || mine.Contains(o.Ref2?.Entity)).ToList();
        // With a single touching dimension, this step would repeat an attempt already made in the
        // loop above.
        if (touching.Count > 1)
        {
            var candidate = sketch;
            foreach (var sibling in touching)
            {
                candidate = candidate.Replace(sibling with { Driving = false, Formula = null });
            }
            if (Adopt(candidate) is { } result)
            {
                return result;
            }
        }
        return null;
    }

    /// <summary>Přejmenuje kótu pro výrazy; cizí vzorce se přepíšou na nový název.</summary>
    public string? RenameDimension(Guid dimensionId, string name)
    {
        if (Sketch.Find(dimensionId) is not SketchDimension dimension)
        {
            return L.T("Vyberte kótu.");
        }

        name = name.Trim();
        // "pi" is refused because expressions already use that name.
        if (name.Length == 0 || !char.IsLetter(name[0])
            || !name.All(ch => char.IsLetterOrDigit(ch) || ch == '_')
            || name.Equals("pi", StringComparison.OrdinalIgnoreCase))
        {
            return L.T("Název musí začínat písmenem a obsahovat jen písmena, číslice a _.");
        }

        if (Sketch.Entities.OfType<SketchDimension>().Any(o => o.Id != dimension.Id && string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            return L.T("Kóta s názvem {0} už existuje.", name);
        }

        var updated = Sketch.Replace(dimension with { Name = name });
        var oldName = dimension.Name;
        // A dimension that had no name cannot appear in any formula, so nothing needs rewriting.
        if (oldName is not null)
        {
            foreach (var other in updated.Entities.OfType<SketchDimension>().Where(o => o.Formula is not null).ToList())
            {
                updated = updated.Replace(other with
                {
                    Formula = System.Text.RegularExpressions.Regex.Replace(other.Formula!, @"\b" + System.Text.RegularExpressions.Regex.Escape(oldName) + @"\b", name,
                                                                          System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                });
            }
        }
        Apply(updated);
        return null;
    }
}
