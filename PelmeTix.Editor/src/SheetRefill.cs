/*
 * Re-nests one sheet of an existing layout by building a one-sheet sub-project, running it through
 * a caller-supplied solver delegate, and merging the result back only if it passes checks.
 * RenestSheetAsync first compacts the sheet's movable placements with CompressAsync. When allowed,
 * it then uses FillAsync to pull unlocked pieces from later sheets of the same stock onto it,
 * splitting one time budget between the two steps. FillSheetWithPartsAsync instead tops a sheet up
 * with extra copies of chosen parts, and ApplyFillerQuantities then raises those parts' quantities
 * to match what was placed. Every solve goes through RunUntilStall, and UsedLength is the measure
 * used to accept or reject results.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using PelmeTix.Domain;
using PelmeTix.Nesting;

namespace PelmeTix.Editor;

/// <summary>Přeskládání jednoho plechu bez demolice celého layoutu.</summary>
public static class SheetRefill
{
    /// <summary>
    /// Stops a refill solve once it no longer improves. It is on by default.
    /// Set SN_REFILL_STALL=0 to turn it off.
    /// </summary>
    private static readonly bool StallStop =
        Environment.GetEnvironmentVariable("SN_REFILL_STALL") != "0";
    /// <summary>
    /// The stall window is seconds × StallShare clamped to [StallMinSeconds, StallMaxSeconds]: 30 s
    /// gives 6 s, 10 s gives 2 s raised to 3 s, and 60 s gives 12 s cut to 10 s.
    /// </summary>
    internal const double StallShare = 0.2;
    internal const double StallMinSeconds = 3;
    internal const double StallMaxSeconds = 10;
    /// <summary>
    /// Caps the copy count that FillSheetWithPartsAsync requests for a single filler part.
    /// </summary>
    internal const int MaxFillerPerSheet = 1000;

    /// <summary>
    /// Runs a refill solve in its own cancellation domain that is cut short when
    /// the layout stops improving: no new best within a fifth of the allotted
    /// time (clamped to 3-10 s). <paramref name="run"/> should return its partial
    /// result when its cancellation token fires (nesting solvers return their
    /// best-so-far). If it throws on that cut instead, the result is null.
    /// Caller-initiated cancellation propagates.
    /// </summary>
    internal static async Task<NestingResult?> RunUntilStall(
        Func<ProjectState, IProgress<NestingProgress>?, CancellationToken, Task<NestingResult>> run,
        ProjectState sub, int seconds, IProgress<NestingProgress>? progress, CancellationToken token)
    {
        // With stall stopping off, the solver gets the caller's token and progress directly, so
        // only its own time limit or the caller ends it.
        if (!StallStop)
            return await run(sub, progress, token).ConfigureAwait(false);
        // The linked source fires on caller cancellation or on the stall timer; the catch filter
        // below tells the two apart by checking the caller's token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        var watch = new StallProgress(progress);
        var stall = TimeSpan.FromSeconds(Math.Clamp(seconds * StallShare, StallMinSeconds, StallMaxSeconds));
        // Polls every 250 ms. Until the solver reports a first new best, SinceBest is null and the
        // timer never cancels, so a solver that never reports IsNewBest runs to its time limit.
        // The using declarations keep the timer and source alive across the awaited solve.
        using var timer = new Timer(_ =>
        {
            if (watch.SinceBest() is { } since && since >= stall)
                cts.Cancel();
        }, null, 250, 250);
        try
        {
            return await run(sub, watch, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Reached only when the stall cut fired; caller cancellation is excluded by the filter
            // and propagates.
            return null;
        }
    }

    /// <summary>Remembers when the last new best result arrived.</summary>
    private sealed class StallProgress(IProgress<NestingProgress>? inner) : IProgress<NestingProgress>
    {
        /// <summary>
        /// The stopwatch starts when the wrapper is created, so tick values are measured from the
        /// start of this solve.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// -1 means no new best has been seen yet. Interlocked is used because Report can run on
        /// solver threads while the timer callback reads the value.
        /// </summary>
        private long _bestTicks = -1;

        /// <summary>
        /// Records the time on a new best and always forwards the value to the caller's progress,
        /// if any.
        /// </summary>
        public void Report(NestingProgress value)
        {
            if (value.IsNewBest) Interlocked.Exchange(ref _bestTicks, _clock.Elapsed.Ticks);
            inner?.Report(value);
        }

        public TimeSpan? SinceBest()
        {
            long ticks = Interlocked.Read(ref _bestTicks);
            // Time since the last new best, for example 9 s elapsed minus a best at 4 s gives 5 s.
            return ticks < 0 ? null : _clock.Elapsed - TimeSpan.FromTicks(ticks);
        }
    }

    /// <summary>
    /// Returns a new state with only sheet index's placements swapped; every other sheet and the
    /// rest of the state are reused through record with-expressions.
    /// </summary>
    private static ProjectState Replace(ProjectState state, int index, ImmutableList<Placement> placements)
    {
        var sheet = state.Layout.Sheets[index];
        return state with
        {
            Layout = state.Layout with
            {
                Sheets = state.Layout.Sheets.SetItem(index, sheet with { Placements = placements })
            }
        };
    }

    /// <summary>
    /// Builds the solver input: only the given parts, a single enabled copy of the stock, and the
    /// fixed sheet as the starting layout. An empty fixed sheet yields no starting sheets.
    /// KeepLockedPlacements tells the solver to keep the locked placements, and the time and thread
    /// limits come from the caller.
    /// </summary>
    private static ProjectState SubState(ProjectState state, SheetStock stock, SheetLayout fixedSheet,
                                         IEnumerable<Part> parts, int seconds, int maxThreads)
    {
        return state with
        {
            Parts = [.. parts],
            SheetStocks = [stock with { AvailableCount = 1, Enabled = true }],
            Layout = new NestingLayout
            {
                Sheets = fixedSheet.Placements.Count > 0 ? [fixedSheet] : [],
            },
            Nesting = state.Nesting with
            {
                KeepLockedPlacements = true,
                TimeLimitSeconds = seconds,
                MaxAttempts = 0,
                MaxThreads = maxThreads,
            }
        };
    }

    /// <summary>
    /// Přeskládá pohyblivé kusy jediného plechu, ostatní zůstanou zamčené.
    /// Nová umístění vrací, jen když výsledek zůstane na jednom plechu se všemi kusy.
    /// </summary>
    private static async Task<ImmutableList<Placement>?> CompressAsync(
        ProjectState state, int index, IReadOnlySet<Guid>? selected, int seconds, int maxThreads,
        Func<ProjectState, IProgress<NestingProgress>?, CancellationToken, Task<NestingResult>> run,
        IProgress<NestingProgress>? progress, CancellationToken token)
    {
        var sheet = state.Layout.Sheets[index];
        // The null-forgiving operator relies on RenestSheetAsync having already returned when the
        // stock is missing.
        var stock = state.FindSheetStock(sheet.SheetStockId)!;
        // Editorský výběr (klik / rubber-band) je scope zhuštění: vybrané se
        // odemknou, zbytek zůstane jako pevné terče. Prázdný výběr = celý plech.
        var movable = sheet.Placements
            .Where(p => !p.Locked && state.FindPart(p.PartId) is { Locked: false }
                        && (selected is null || selected.Count == 0 || selected.Contains(p.Id)))
            .ToList();
        // Nothing can move, so no solve is run.
        if (movable.Count == 0) return null;
        // The solver is asked for exactly this sheet's pieces. For example, three placements of
        // part A and one of B give A Quantity 3 and B Quantity 1, with Hidden cleared so they take
        // part.
        var counts = sheet.Placements.GroupBy(p => p.PartId).ToDictionary(g => g.Key, g => g.Count());
        var parts = state.Parts
            .Where(p => counts.ContainsKey(p.Id))
            .Select(p => p with { Quantity = counts[p.Id], Hidden = false })
            .ToList();
        // The exact complement of movable: a placement that is locked, whose part is missing or
        // locked, or that lies outside a non-empty selection. Each is copied with Locked set to
        // true so the solver keeps it in place.
        var fixedSheet = sheet with
        {
            Placements = [.. sheet.Placements.Where(p => p.Locked
                || state.FindPart(p.PartId) is not { Locked: false }
                || selected is { Count: > 0 } && !selected.Contains(p.Id))
            .Select(p => p with { Locked = true })]
        };
        var result = await RunUntilStall(run, SubState(state, stock, fixedSheet, parts, seconds, maxThreads),
                                         seconds, progress, token).ConfigureAwait(false);
        if (result is null)
            return null;
        if (Environment.GetEnvironmentVariable("SN_DBG") == "1")
            Console.WriteLine($"DBG zhuštění plechu {index + 1}: plechů {result.Layout.Sheets.Count}, kusů {result.Layout.PlacementCount}/{sheet.Placements.Count}, délka {(result.Layout.Sheets.Count == 1 ? UsedLength(state, stock, result.Layout.Sheets[0].Placements) : -1):0} (původně {UsedLength(state, stock, sheet.Placements):0}), zprávy: {string.Join(" | ", result.Messages)}");
        // Rejects results that spilled onto a second sheet or produced no sheet at all.
        if (result.Layout.Sheets.Count != 1) return null;
        var placements = result.Layout.Sheets[0].Placements;
        // Each part must come back exactly as often as it was on the sheet; a single missing or
        // extra piece discards the whole result.
        foreach (var (partId, count) in counts)
            if (placements.Count(p => p.PartId == partId) != count) return null;
        var original = sheet.Placements.ToDictionary(p => p.Id);
        // Placements whose Id existed on the sheet are returned as the original records, which
        // restores the fixed ones' own Locked flags. All others are taken as the solver produced
        // them.
        return [.. placements.Select(p => original.TryGetValue(p.Id, out var o) ? o : p)];
    }

    /// <summary>
    /// Doplní volnou plochu plechu kusy z pozdějších plechů stejné zásoby. Existující
    /// pozice zůstanou zamčené; přesunuté kusy se z pozdějších plechů odeberou a
    /// prázdné plechy zmizí.
    /// </summary>
    private static async Task<(ProjectState State, int Added)?> FillAsync(
        ProjectState state, int index, int seconds, int maxThreads,
        Func<ProjectState, IProgress<NestingProgress>?, CancellationToken, Task<NestingResult>> run,
        IProgress<NestingProgress>? progress, CancellationToken token)
    {
        var sheet = state.Layout.Sheets[index];
        var stock = state.FindSheetStock(sheet.SheetStockId)!;
        // Sums the parts' geometric areas, not their bounding boxes; placements of unknown parts
        // count as zero.
        var usedArea = sheet.Placements.Sum(
            p => state.FindPart(p.PartId)?.Geometry.AreaMm2 ?? 0);
        // Over-supplies candidates: free area is 95% of the stock minus used area, times 1.3. For
        // example, a 3,000,000 mm² stock with 2,000,000 mm² used gives (2,850,000 − 2,000,000) ×
        // 1.3 = 1,105,000 mm².
        var freeArea = Math.Max(0, stock.AreaMm2 * 0.95 - usedArea) * 1.3;
        var extras = new List<Placement>();
        double extraArea = 0;
        // Walks later sheets from the last one back towards index, so pieces are taken from the
        // end of the layout first, and stops once the budget is reached.
        for (int i = state.Layout.Sheets.Count - 1; i > index && extraArea < freeArea; i--)
        {
            var other = state.Layout.Sheets[i];
            if (other.SheetStockId != sheet.SheetStockId) continue;
            // Smallest pieces are taken first within each sheet.
            foreach (var p in other.Placements.Where(p => !p.Locked && state.FindPart(p.PartId) is { Locked: false })
                                              .OrderBy(p => state.FindPart(p.PartId)?.Geometry.AreaMm2 ?? 0))
            {
                double a = state.FindPart(p.PartId)?.Geometry.AreaMm2 ?? 0;
                // Zero-area pieces and pieces that would exceed the budget are skipped, but the
                // scan continues with the next piece.
                if (a <= 0 || extraArea + a > freeArea) continue;
                extras.Add(p);
                extraArea += a;
            }
        }
        if (extras.Count == 0) return null;

        var counts = sheet.Placements.GroupBy(p => p.PartId).ToDictionary(g => g.Key, g => g.Count());
        // The sheet's own parts at their current counts; their placements stay locked on the fixed
        // sheet.
        var parts = state.Parts
            .Where(p => counts.ContainsKey(p.Id))
            .Select(p => p with { Quantity = counts[p.Id], Hidden = false, Locked = false })
            .ToList();
        // Each source part of the extras gets a fresh copy with a new Id and the picked count.
        // extraIds maps that copy's Id back to the source part.
        var extraIds = new Dictionary<Guid, Guid>();
        foreach (var group in extras.GroupBy(e => e.PartId))
        {
            var source = state.FindPart(group.Key);
            if (source is null) continue;
            var extra = source with { Id = Guid.NewGuid(), Quantity = group.Count(), Hidden = false, Locked = false };
            extraIds[extra.Id] = source.Id;
            parts.Add(extra);
        }
        // Every existing placement is locked, so the solver can only add extras around it.
        var fixedSheet = sheet with { Placements = [.. sheet.Placements.Select(p => p with { Locked = true })] };
        var result = await RunUntilStall(run, SubState(state, stock, fixedSheet, parts, seconds, maxThreads),
                                         seconds, progress, token).ConfigureAwait(false);
        if (result is null)
            return null;
        if (Environment.GetEnvironmentVariable("SN_DBG") == "1")
            Console.WriteLine($"DBG doplnění plechu {index + 1}: doplňků {extras.Count}, výsledek plechů {result.Layout.Sheets.Count}, kusů {result.Layout.PlacementCount} (zamčeno {sheet.Placements.Count}), zprávy: {string.Join(" | ", result.Messages)}");
        if (result.Layout.Sheets.Count != 1)
            return null;
        var placements = result.Layout.Sheets[0].Placements;
        var placedIds = placements.Select(p => p.Id).ToHashSet();
        // Any original placement missing from the result rejects it.
        if (sheet.Placements.Any(p => !placedIds.Contains(p.Id))) return null;
        var added = placements.Where(p => extraIds.ContainsKey(p.PartId)).ToList();
        if (added.Count == 0)
            return null;
        var original = sheet.Placements.ToDictionary(p => p.Id);
        var candidate = sheet with
        {
            Placements = [.. placements.Select(p => original.TryGetValue(p.Id, out var o) ? o : p with { PartId = extraIds[p.PartId] })]
        };
        var remove = new HashSet<Guid>();
        // For each source part, the first N extras in collection order are marked for removal,
        // where N is how many copies the solver placed.
        foreach (var g in added.GroupBy(p => extraIds[p.PartId]))
            foreach (var extra in extras.Where(e => e.PartId == g.Key).Take(g.Count()))
                remove.Add(extra.Id);
        // Later sheets lose the moved placements, and any that become empty are dropped; sheets up
        // to index are kept as they are.
        var sheets = state.Layout.Sheets.SetItem(index, candidate)
            .Select((s, i) => i <= index ? s : s with { Placements = s.Placements.RemoveAll(p => remove.Contains(p.Id)) })
            .Where((s, i) => i <= index || s.Placements.Count > 0)
            .ToImmutableList();
        return (state with { Layout = state.Layout with { Sheets = sheets } }, added.Count);
    }

    public static async Task<ProjectState?> RenestSheetAsync(
        ProjectState state, int index, IReadOnlySet<Guid>? selected, int seconds, int maxThreads,
        Func<ProjectState, IProgress<NestingProgress>?, CancellationToken, Task<NestingResult>> run,
        IProgress<NestingProgress>? progress, CancellationToken token, Action<string>? log = null,
        bool fill = true)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(run);
        var sheet = state.Layout.Sheets[index];
        var stock = state.FindSheetStock(sheet.SheetStockId);
        if (stock is null || sheet.Placements.Count == 0) return null;
        // Kompakce a doplnění sdílí jeden rozpočet; doplnění běží jen bez výběru
        // a ne na posledním plechu.
        bool refill = fill && (selected is null || selected.Count == 0) && index < state.Layout.Sheets.Count - 1;
        // For example, 10 s with refill gives 6 s to compression and 4 s to filling. Each step
        // gets at least 2 s, so 3 s gives 2 + 2 and the total can exceed seconds.
        int compressSeconds = refill ? Math.Max(2, (int)Math.Round(seconds * 0.6)) : seconds;
        int fillSeconds = Math.Max(2, seconds - compressSeconds);
        var work = state;
        double usedBefore = UsedLength(state, stock, sheet.Placements);
        double usedAfter = usedBefore;
        var compressed = await CompressAsync(
            state, index, selected, compressSeconds, maxThreads, run, progress, token).ConfigureAwait(false);
        if (compressed is not null)
        {
            double usedCompressed = UsedLength(state, stock, compressed);
            // Compaction is kept only if it shortens the used length by more than 0.5 mm;
            // otherwise the original sheet stays.
            if (usedCompressed < usedBefore - 0.5)
            {
                work = Replace(state, index, compressed);
                usedAfter = usedCompressed;
            }
        }
        int added = 0;
        if (refill && !token.IsCancellationRequested)
        {
            try
            {
                // Filling runs on the compacted state when compaction was accepted.
                var filled = await FillAsync(work, index, fillSeconds, maxThreads, run, progress, token).ConfigureAwait(false);
                if (filled is { } f)
                {
                    work = f.State;
                    added = f.Added;
                    usedAfter = UsedLength(work, stock, work.Layout.Sheets[index].Placements);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        }
        // Null means neither step changed the layout.
        if (ReferenceEquals(work, state))
            return null;
        // Invariant culture keeps the logged numbers' formatting independent of the user's locale.
        log?.Invoke(string.Create(CultureInfo.InvariantCulture, $"Přeskládání plechu {index + 1}: délka {usedBefore:0} → {usedAfter:0} mm, doplněno {added} ks, plechů {state.Layout.Sheets.Count} → {work.Layout.Sheets.Count}"));
        return work;
    }

    /// <summary>
    /// Doplní zvolený zbytkový plech požadovanými díly a tento plech nechá na místě.
    /// Existující umístění jsou zamčena jen pro tento solve, takže se navzájem přesouvat nesmějí.
    /// Volná plocha se omezuje přidělením další instance každého dílu.
    /// </summary>
    public static async Task<(ProjectState State, IReadOnlyDictionary<Guid, int> Added)?> FillSheetWithPartsAsync(
        ProjectState state, int index, IReadOnlyCollection<Guid> fillers,
        bool keepRemnant, int seconds, int maxThreads,
        Func<ProjectState, IProgress<NestingProgress>?, CancellationToken, Task<NestingResult>> run,
        IProgress<NestingProgress>? progress, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(fillers);
        ArgumentNullException.ThrowIfNull(run);
        var sheet = state.Layout.Sheets[index];
        var stock = state.FindSheetStock(sheet.SheetStockId);
        // Null for a missing stock or an empty sheet.
        if (stock is null || sheet.Placements.Count == 0) return null;
        // Len plech na posledním místě může stát na vybraném zbytku. Střední
        // plech není zbytek, ale operátorem vybraný tichý rozdělač a musí si
        // svou délku zachovat.
        bool limitLength = keepRemnant && index == state.Layout.Sheets.Count - 1;
        double usedLength = UsedLength(state, stock, sheet.Placements);
        bool horizontal = state.Nesting.Gravity.IsHorizontal();
        // With limitLength, the stock area is scaled by the used share of the gravity-axis side,
        // capped at 1, before subtracting the existing pieces' areas. For example, horizontal
        // gravity, width 3000 and used 1200 give 0.4 of the area.
        var freeArea = stock.AreaMm2 * (limitLength ? Math.Min(1, usedLength / (horizontal ? stock.WidthMm : stock.HeightMm)) : 1)
            - sheet.Placements.Sum(p => state.FindPart(p.PartId)?.Geometry.AreaMm2 ?? 0);
        var counts = sheet.Placements.GroupBy(p => p.PartId).ToDictionary(g => g.Key, g => g.Count());
        var parts = state.Parts
            .Where(p => counts.ContainsKey(p.Id))
            .Select(p => p with { Quantity = counts[p.Id], Hidden = false, Locked = false })
            .ToList();
        var fillerIds = new Dictionary<Guid, Guid>();
        foreach (var id in fillers)
        {
            var source = state.FindPart(id);
            // Skips unknown or locked parts and those whose material or thickness does not match
            // the stock.
            if (source is null || source.Locked || !FitsStock(source, stock)) continue;
            double area = source.Geometry.AreaMm2;
            // A part larger than the whole free area can never fit, so it is not offered.
            if (area <= 0 || area > freeArea) continue;
            // Počet kopií je horní mez pro vyplnění volné plochy, omezená
            // hodnotou MaxFillerPerSheet.
            var copy = source with { Id = Guid.NewGuid(), Quantity = Math.Min(MaxFillerPerSheet, (int)Math.Ceiling(freeArea * 1.3 / area)), Hidden = false };
            fillerIds[copy.Id] = source.Id;
            parts.Add(copy);
        }
        if (fillerIds.Count == 0) return null;

        var fixedSheet = sheet with { Placements = [.. sheet.Placements.Select(p => p with { Locked = true })] };
        var result = await RunUntilStall(run, SubState(state, stock, fixedSheet, parts, seconds, maxThreads),
                                         seconds, progress, token).ConfigureAwait(false);
        if (result is null || result.Layout.Sheets.Count != 1) return null;
        var placements = result.Layout.Sheets[0].Placements;
        var placedIds = placements.Select(p => p.Id).ToHashSet();
        if (sheet.Placements.Any(p => !placedIds.Contains(p.Id))) return null;

        // Příspěvky se evidují pro každé vložení zvlášť. Instance ID kopie je
        // privátní identita jednoho SA běhu; uživateli nesmí snížit ani
        // zvýšit požadavek o jiná vložení téhož dílu v nabídce.
        var candidate = new List<Placement>(sheet.Placements);
        var added = new Dictionary<Guid, int>();
        // Walks placed copies in the solver's order. With limitLength, each is kept only if the
        // used length grows by at most 0.5 mm, and a rejected one is removed again before the next
        // is tried.
        foreach (var p in placements.Where(p => fillerIds.ContainsKey(p.PartId)))
        {
            var keep = p with { PartId = fillerIds[p.PartId], Locked = false };
            candidate.Add(keep);
            if (limitLength && UsedLength(state, stock, candidate) > usedLength + 0.5)
                candidate.RemoveAt(candidate.Count - 1);
            else added[keep.PartId] = added.GetValueOrDefault(keep.PartId) + 1;
        }
        if (added.Count == 0) return null;
        var sheets = state.Layout.Sheets.SetItem(index, sheet with { Placements = [.. candidate] });
        // Added maps each source part Id to the number of its copies kept on the sheet.
        return (state with { Layout = state.Layout with { Sheets = sheets } }, added);
    }

    /// <summary>Celé kusy v plechu překrývají uživatelský požadavek pouze u dílů, které úloha skutečně navýšila.</summary>
    public static ProjectState ApplyFillerQuantities(ProjectState state, IEnumerable<Guid> fillers)
    {
        // Counts placements of the given parts across all sheets.
        ArgumentNullException.ThrowIfNull(state); ArgumentNullException.ThrowIfNull(fillers);
        var ids = fillers.ToHashSet();
        var placed = state.Layout.Sheets.SelectMany(s => s.Placements).Where(p => ids.Contains(p.PartId))
            .GroupBy(p => p.PartId).ToDictionary(g => g.Key, g => g.Count());
        // A quantity is only ever raised to the placed count and never lowered.
        return state with { Parts = [.. state.Parts.Select(p => placed.TryGetValue(p.Id, out var c) && c > p.Quantity ? p with { Quantity = c } : p)] };
    }

    internal static bool FitsStock(Part part, SheetStock stock)
    {
        // Materialem a tloušťkou musí být existující díl spárován se skladovou
        // zásobou, neboť layout odkazuje zásobu, nikoli skutečnost plechu.
        if (!string.IsNullOrWhiteSpace(part.Material) && !string.IsNullOrWhiteSpace(stock.Material) &&
            !string.Equals(part.Material.Trim(), stock.Material.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;
        // Thickness counts as matching when either value is unset (≤ 0) or they differ by at most
        // 0.01 mm; material was rejected above only when both were set and differed after
        // trimming, ignoring case.
        return part.ThicknessMm <= 0 || stock.ThicknessMm <= 0 ||
               Math.Abs(part.ThicknessMm - stock.ThicknessMm) <= 0.01;
    }

    public static double UsedLength(ProjectState state, SheetStock stock, IEnumerable<Placement> placements)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(stock);
        var gravity = state.Nesting.Gravity;
        // Union bounding box of all placements whose part exists.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var placement in placements)
        {
            var part = state.FindPart(placement.PartId);
            if (part is null) continue;
            var b = ProjectOperations.BoundsOf(part, placement);
            minX = Math.Min(minX, b.MinX);
            minY = Math.Min(minY, b.MinY);
            maxX = Math.Max(maxX, b.MaxX);
            maxY = Math.Max(maxY, b.MaxY);
        }
        // No usable placement leaves minX at MaxValue, so the result is 0.
        if (minX > maxX)
            return 0;
        var (width, height) = (stock.WidthMm, stock.HeightMm);
        var remnant = SheetGeometry.RemnantGravity(width, height, gravity, minX, minY, maxX, maxY);
        double used = SheetGeometry.UsedLength(width, height, remnant, minX, minY, maxX, maxY);
        // When the remnant orientation differs from the project gravity, the used length is
        // rescaled by the ratio of the sheet sides. For example, width 3000 and height 1500 with
        // horizontal gravity and a vertical remnant give used × 3000 / 1500.
        return remnant == gravity
            ? used
            : used * (remnant.IsHorizontal() ? height : width) / (gravity.IsHorizontal() ? height : width);
    }
}
