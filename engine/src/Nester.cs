using System.Collections.Concurrent;
using System.Diagnostics;
using PelmeTix.Domain;
using PelmeTix.EngineProtocol;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.Engine;

/// <summary>
/// One <c>run</c>: places the parts' required quantities on the sheet stocks, largest first, each at the position
/// the nesting gravity prefers, and reports progress on the way; the Optimize strategy then repeats that placement
/// with the part order and start angles varied (<see cref="Optimize"/>). Works in the canonical frame of
/// <see cref="NestingFrame"/> (gravity Left or Bottom from the near corner) and maps the layout back.
/// </summary>
internal sealed class Nester
{
    private const int ProgressIntervalMs = 100;
    /// <summary>The attempts of an Optimize run when MaxAttempts is 0.</summary>
    private const int DefaultMaxAttempts = 1000;

    private readonly ProjectState _state;
    private readonly ProjectState _work;
    private readonly NestingFrame _frame;
    private readonly EngineRequest _header;
    private readonly Action<EngineMessage> _send;
    private readonly CancellationToken _stop;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly bool _horizontal;
    /// <summary>Null on the first attempt; a further attempt draws its part order and start angles from it.</summary>
    private readonly Random? _random;
    /// <summary>Each part's shape per angle and mirror, shared by the attempts.</summary>
    private readonly ConcurrentDictionary<(Guid Part, double Angle, MirrorMode Mirror), Orientation> _shapes = new();
    private readonly List<Sheet> _sheets = [];
    /// <summary>Part id → copies still to place.</summary>
    private readonly Dictionary<Guid, int> _missing = [];
    private readonly Dictionary<Guid, List<Orientation>> _orientations = [];
    /// <summary>Parts that do not fit on an empty sheet of a stock.</summary>
    private readonly HashSet<(Guid Stock, Guid Part)> _noFit = [];
    private readonly List<(string Phase, TimeSpan Duration)> _phases = [];
    private readonly List<double> _phaseCpu = [];
    private TimeSpan _cpu = CpuTime();
    /// <summary>Far enough back that the first report is due, without the overflow of now - long.MinValue.</summary>
    private long _lastProgress = int.MinValue, _lastLive = int.MinValue;
    private int _reportedPlaced;
    private double _reportedUtilization;
    /// <summary>Optimize: the best layout (null until the first attempt is in), attempts judged, rounds of them, the cap.</summary>
    private NestingLayout? _best;
    private int _evaluations = 1, _generations, _maxAttempts = 1;

    private sealed record Orientation(Shape Shape, double Angle, MirrorMode Mirror, long MinX, long MinY);

    private sealed class Sheet(SheetLayout layout, SheetStock stock, SheetSpace space)
    {
        public SheetLayout Layout { get; } = layout;
        public SheetStock Stock { get; } = stock;
        public SheetSpace Space { get; } = space;
        public List<Placement> Placements { get; } = [];
        /// <summary>Parts that found no room here; the sheet only fills up, so they never will.</summary>
        public HashSet<Guid> Full { get; } = [];
        public string? Order { get; set; }
    }

    public Nester(ProjectState state, EngineRequest header, Action<EngineMessage> send, CancellationToken stop)
    {
        // The automatic time limit (-1) is sized here as the editor sizes it.
        _state = OptimizationChoices.ResolveTime(state);
        _frame = NestingFrame.For(_state);
        _work = _frame.ToCanonical(_state);
        _horizontal = _work.Nesting.Gravity.IsHorizontal();
        _header = header;
        _send = send;
        _stop = stop;
    }

    /// <summary>A further attempt of the same job, its part order and start angles drawn from <paramref name="random"/>.</summary>
    private Nester(Nester job, Random random)
    {
        (_state, _frame, _work, _horizontal, _header, _send, _stop, _clock, _shapes) =
            (job._state, job._frame, job._work, job._horizontal, job._header, job._send, job._stop, job._clock, job._shapes);
        _random = random;
    }

    /// <summary>The result, or null when stopped before anything was placed.</summary>
    public NestingResult? Run()
    {
        Report(NestingPhase.Preparing, force: true);
        Start();
        Phase("Preparing");
        PlaceAll();
        Phase("Heuristic");

        var layout = Layout();
        if (_stop.IsCancellationRequested && layout.PlacementCount == 0) return null;
        var cutShort = Interrupted();
        var settings = _state.Nesting;
        var optimize = settings.Strategy == NestingStrategy.Optimize && !cutShort;
        // Seed 0: a new one for this run, reported so the run can be repeated.
        var seed = optimize && settings.Seed == 0 ? Random.Shared.Next(1, int.MaxValue) : settings.Seed;
        var metrics = LayoutAnalysis.ComputeMetrics(_state with { Layout = layout });
        List<NestingAttempt> history = [Record(1, OptimizationStrategy.LargestFirst, seed, layout, metrics)];
        if (optimize)
        {
            metrics = Optimize(history, seed, metrics);
            Phase("Optimizing");
        }
        var stopped = _stop.IsCancellationRequested;
        var best = history[^1];
        layout = best.Layout!;
        Report(NestingPhase.Validating, force: true);
        var violations = LayoutAnalysis.Validate(_state with { Layout = layout });
        Phase("Validating");
        var unplaced = _state.Parts.Where(p => !p.Hidden && p.Quantity > layout.CountPlaced(p.Id))
            .ToDictionary(p => p.Id, p => p.Quantity - layout.CountPlaced(p.Id));
        return new NestingResult
        {
            Layout = layout, Metrics = metrics, Unplaced = unplaced, Violations = violations,
            WasCancelled = stopped, Evaluations = _evaluations, Generations = _generations,
            History = history, BestStrategy = best.Strategy, Seed = seed, Elapsed = _clock.Elapsed,
            Messages = Messages(unplaced, layout, cutShort), PhaseTimes = _phases, PhaseCpuPercent = _phaseCpu,
            Pool = optimize ? [.. layout.Sheets] : [],
        };
    }

    /// <summary>The copies to place; the locked placements and, on the first attempt, the carry layout kept.</summary>
    private void Start()
    {
        foreach (var part in _work.Parts.Where(p => !p.Hidden && p.Quantity > 0))
            _missing[part.Id] = part.Quantity;
        if (_work.Nesting.KeepLockedPlacements) StartFromLocked();
        if (_random is null) StartFromCarry();
    }

    /// <summary>
    /// Places the missing copies by priority, then largest first; a further attempt weighs each part's size by a
    /// random factor of 1 to 2, so parts of like size change places.
    /// </summary>
    private void PlaceAll()
    {
        var parts = _work.Parts.Where(p => _missing.GetValueOrDefault(p.Id) > 0)
            .OrderByDescending(p => p.Priority)
            .ThenByDescending(p => p.Geometry.WidthMm * p.Geometry.HeightMm * (1 + (_random?.NextDouble() ?? 0)))
            .ThenByDescending(p => p.Geometry.AreaMm2)
            .ToList();
        foreach (var part in parts)
        {
            // A copy that finds no room leaves none for the copies after it.
            while (_missing[part.Id] > 0 && !Interrupted() && Place(part))
            {
                _missing[part.Id]--;
                if (_random is null) Report(NestingPhase.Heuristic);
            }
            if (Interrupted()) break;
        }
    }

    /// <summary>
    /// The Optimize strategy after the first attempt (the history's only entry): further attempts (RandomizedSearch),
    /// MaxThreads at a time, each with its own seed drawn in turn from <paramref name="seed"/>, are judged in that
    /// order by the criteria (<see cref="LayoutAnalysis.IsBetter"/>); a better one goes into the history with a
    /// progress line. Ends at a stop or the time limit, after MaxAttempts attempts (0: DefaultMaxAttempts), or after
    /// StagnationGenerations attempts in a row without a better one (0: no such end). Returns the best one's metrics.
    /// </summary>
    private LayoutMetrics Optimize(List<NestingAttempt> history, int seed, LayoutMetrics bestMetrics)
    {
        var settings = _state.Nesting;
        var random = new Random(seed);
        var threads = settings.MaxThreads > 0 ? settings.MaxThreads : Environment.ProcessorCount;
        _maxAttempts = settings.MaxAttempts > 0 ? settings.MaxAttempts : DefaultMaxAttempts;
        _best = history[0].Layout!;
        var stagnant = 0;
        bool Done() => _evaluations >= _maxAttempts
                       || settings.StagnationGenerations > 0 && stagnant >= settings.StagnationGenerations;
        while (!Done() && !Interrupted())
        {
            var seeds = Enumerable.Range(0, Math.Min(threads, _maxAttempts - _evaluations)).Select(_ => random.Next()).ToArray();
            var attempts = new Nester?[seeds.Length];
            Parallel.For(0, seeds.Length, new ParallelOptions { MaxDegreeOfParallelism = threads }, i =>
            {
                var attempt = new Nester(this, new Random(seeds[i]));
                attempt.Start();
                attempt.PlaceAll();
                // An attempt cut short by a stop or the time limit is no whole layout.
                if (!Interrupted()) attempts[i] = attempt;
            });
            _generations++;
            foreach (var attempt in attempts)
            {
                if (attempt is null || Done()) break;
                _evaluations++;
                var layout = attempt.Layout();
                var metrics = LayoutAnalysis.ComputeMetrics(_state with { Layout = layout });
                if (!LayoutAnalysis.IsBetter(metrics, bestMetrics, settings))
                {
                    stagnant++;
                    continue;
                }
                (_best, bestMetrics, stagnant) = (layout, metrics, 0);
                history.Add(Record(_evaluations, OptimizationStrategy.RandomizedSearch, seed, layout, metrics));
                Report(NestingPhase.Optimizing, force: true, record: history[^1]);
            }
            Report(NestingPhase.Optimizing);
        }
        return bestMetrics;
    }

    private NestingAttempt Record(int number, OptimizationStrategy strategy, int seed, NestingLayout layout, LayoutMetrics metrics)
    {
        return new NestingAttempt
        {
            Number = number, Strategy = strategy, Seed = seed,
            Utilization = metrics.Utilization, Sheets = metrics.SheetCount, Placed = metrics.Placed,
            CutLengthMm = metrics.CutLengthMm, Pierces = metrics.PierceCount, Elapsed = _clock.Elapsed,
            TimestampUtc = DateTime.UtcNow, IsRecord = true, Layout = layout,
        };
    }

    /// <summary>One line per unplaced part: its name, the count and, where the engine knows it, why.</summary>
    private List<string> Messages(IReadOnlyDictionary<Guid, int> unplaced, NestingLayout layout, bool cutShort)
    {
        var messages = new List<string>();
        foreach (var (id, count) in unplaced)
        {
            var part = _work.FindPart(id)!;
            var stocks = _work.SheetStocks.Where(s => s.Enabled && FitsStock(part, s)).ToList();
            messages.Add(stocks.Count == 0
                ? L.T("Díl {0}: {1} ks neumístěno – žádný povolený plech nemá jeho materiál a tloušťku.", part.Name, count)
                : !stocks.Any(s => FitsEmpty(s, part))
                    ? L.T("Díl {0}: {1} ks neumístěno – nevejde se na žádný povolený plech.", part.Name, count)
                : cutShort
                    ? L.T("Díl {0}: {1} ks neumístěno – výpočet skončil dřív (zastaven nebo časový limit).", part.Name, count)
                : stocks.All(s => !s.IsUnlimited && layout.Sheets.Count(l => l.SheetStockId == s.Id) >= s.AvailableCount)
                    ? L.T("Díl {0}: {1} ks neumístěno – došly plechy, které ho berou.", part.Name, count)
                : L.T("Díl {0}: {1} ks neumístěno.", part.Name, count));
        }
        return messages;
    }

    /// <summary>Whether the part fits on an empty sheet of the stock in one of its orientations.</summary>
    private bool FitsEmpty(SheetStock stock, Part part)
    {
        var space = NewSheet(SheetLayout.Create(stock.Id), stock).Space;
        return OrientationsOf(part).Any(o => space.FindPosition(o.Shape, _horizontal, long.MaxValue) is not null);
    }

    /// <summary>Stopped by the client, or past the time limit (0 = none).</summary>
    private bool Interrupted() => _stop.IsCancellationRequested
        || _state.Nesting.TimeLimitSeconds > 0 && _clock.Elapsed.TotalSeconds >= _state.Nesting.TimeLimitSeconds;

    /// <summary>
    /// Locked placements, and those of a locked part (as ProjectOperations.ClearSheet takes them), stay where they
    /// are, on their sheets, and count toward the quantities.
    /// </summary>
    private void StartFromLocked()
    {
        foreach (var layout in _work.Layout.Sheets)
        {
            var locked = layout.Placements.Where(p => p.Locked || _work.FindPart(p.PartId) is { Locked: true }).ToList();
            if (locked.Count == 0 || _work.FindSheetStock(layout.SheetStockId) is not { } stock) continue;
            var sheet = NewSheet(layout, stock);
            foreach (var p in locked) Keep(sheet, p, _work.PlacedShape(p));
            _sheets.Add(sheet);
        }
    }

    /// <summary>The carry layout of an earlier run is the start: its placements that still fit and are still wanted.</summary>
    private void StartFromCarry()
    {
        if (_header.Carry is not { Sheets.Count: > 0 } carry) return;
        foreach (var layout in _frame.ToCanonical(_state with { Layout = carry }).Layout.Sheets)
        {
            var sheet = _sheets.Find(s => s.Layout.Id == layout.Id);
            if (sheet is null)
            {
                if (_work.FindSheetStock(layout.SheetStockId) is not { Enabled: true } stock || !Available(stock)) continue;
                sheet = NewSheet(layout, stock);
            }
            foreach (var p in layout.Placements)
            {
                if (_work.FindPart(p.PartId) is not { } part || _missing.GetValueOrDefault(part.Id) <= 0
                    || !Accepts(sheet, part) || _sheets.Any(s => s.Placements.Any(q => q.Id == p.Id))) continue;
                if (_work.PlacedShape(p) is { } shape && sheet.Space.Fits(shape, 0, 0)) Keep(sheet, p, shape);
            }
            if (sheet.Placements.Count > 0 && !_sheets.Contains(sheet)) _sheets.Add(sheet);
        }
    }

    private void Keep(Sheet sheet, Placement p, Shape? shape)
    {
        if (shape is not null) sheet.Space.Add(shape);
        sheet.Placements.Add(p);
        if (_missing.TryGetValue(p.PartId, out var n)) _missing[p.PartId] = Math.Max(0, n - 1);
        sheet.Order ??= _work.FindPart(p.PartId)?.Order;
    }

    private Sheet NewSheet(SheetLayout layout, SheetStock stock)
        => new(layout, stock, new SheetSpace(stock, _work.Technology, _work.Nesting.PartInPart));

    /// <summary>One copy: on the first open sheet with room, else on a new sheet of the first stock that takes it.</summary>
    private bool Place(Part part)
    {
        foreach (var sheet in _sheets.Where(s => Accepts(s, part)))
        {
            if (TryPlace(sheet, part)) return true;
            sheet.Full.Add(part.Id);
        }
        // Stocks by priority (higher first), then in list order; a limited stock only while sheets of it are left.
        var stocks = _work.SheetStocks.Select((s, i) => (Stock: s, Index: i))
            .Where(x => x.Stock.Enabled && FitsStock(part, x.Stock) && Available(x.Stock))
            .OrderByDescending(x => x.Stock.Priority).ThenBy(x => x.Index).Select(x => x.Stock);
        foreach (var stock in stocks)
        {
            if (_noFit.Contains((stock.Id, part.Id))) continue;
            var sheet = NewSheet(SheetLayout.Create(stock.Id), stock);
            if (TryPlace(sheet, part))
            {
                _sheets.Add(sheet);
                return true;
            }
            _noFit.Add((stock.Id, part.Id));
        }
        return false;
    }

    private bool Available(SheetStock stock)
        => stock.IsUnlimited || _sheets.Count(s => s.Stock.Id == stock.Id) < stock.AvailableCount;

    private bool Accepts(Sheet sheet, Part part)
        => !sheet.Full.Contains(part.Id) && FitsStock(part, sheet.Stock)
           && (!_work.Nesting.SeparateOrders || sheet.Order is null || sheet.Order == part.Order);

    /// <summary>
    /// Material and thickness matched as the editor matches them (SheetRefill.FitsStock): a blank material or a
    /// thickness of zero or less matches anything, else the material case-insensitively and the thickness within 0.01 mm.
    /// </summary>
    private static bool FitsStock(Part part, SheetStock stock)
    {
        if (!string.IsNullOrWhiteSpace(part.Material) && !string.IsNullOrWhiteSpace(stock.Material) &&
            !string.Equals(part.Material.Trim(), stock.Material.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;
        return part.ThicknessMm <= 0 || stock.ThicknessMm <= 0 || Math.Abs(part.ThicknessMm - stock.ThicknessMm) <= 0.01;
    }

    /// <summary>Tries every allowed turn and mirror and keeps the one whose far side along the gravity comes least.</summary>
    private bool TryPlace(Sheet sheet, Part part)
    {
        Orientation? best = null;
        (long X, long Y) at = default;
        var key = (Along: long.MaxValue, Across: long.MaxValue);
        foreach (var o in OrientationsOf(part))
        {
            if (Interrupted()) return false;
            if (sheet.Space.FindPosition(o.Shape, _horizontal, key.Along) is not { } spot) continue;
            long farX = spot.X + o.Shape.Bounds.MaxX, farY = spot.Y + o.Shape.Bounds.MaxY;
            var k = _horizontal ? (farX, farY) : (farY, farX);
            if (k.CompareTo(key) >= 0) continue;
            (best, at, key) = (o, spot, k);
        }
        if (best is null) return false;
        sheet.Space.Add(best.Shape.Translated(at.X, at.Y));
        sheet.Order ??= part.Order;
        sheet.Placements.Add(new Placement
        {
            Id = Guid.NewGuid(), PartId = part.Id, AngleDegrees = best.Angle, Mirror = best.Mirror,
            X = GeoUnits.ToMillimeters(at.X - best.MinX), Y = GeoUnits.ToMillimeters(at.Y - best.MinY),
        });
        return true;
    }

    /// <summary>The part's shape at each allowed angle (at most MaxHeuristicAngles of them, the preferred first) and
    /// mirror mode (none unless AutoMirror is on), moved so its bounds start at the origin; forms a symmetric part
    /// repeats are kept once.</summary>
    private List<Orientation> OrientationsOf(Part part)
    {
        if (_orientations.TryGetValue(part.Id, out var list)) return list;
        var angles = part.Rotation.GetAllowedAngles();
        if (_random is not null)
        {
            // A further attempt starts the angles at a random one: past the cap it takes others, and ties go another way.
            var start = _random.Next(angles.Count);
            angles = [.. angles.Skip(start), .. angles.Take(start)];
        }
        var cap = _work.Nesting.MaxHeuristicAngles;
        if (cap > 0 && angles.Count > cap)
        {
            // Past the cap: the quarter turns, then others spread evenly over the rest.
            var quarter = angles.Where(a => a % 90 == 0).Take(cap).ToList();
            var rest = angles.Except(quarter).ToList();
            var extra = cap - quarter.Count;
            angles = [.. quarter, .. Enumerable.Range(0, extra).Select(i => rest[i * rest.Count / extra])];
        }
        var preferred = RotationPolicy.Normalize(part.Rotation.PreferredAngle);
        list = [];
        foreach (var angle in angles.OrderBy(a => a == preferred ? 0 : 1))
            foreach (var mirror in _work.Nesting.AutoMirror ? part.Mirror.GetAllowedModes() : [MirrorMode.None])
            {
                var o = _shapes.GetOrAdd((part.Id, angle, mirror), _ => Orient(part, angle, mirror));
                if (!list.Any(x => Same(x.Shape, o.Shape))) list.Add(o);
            }
        return _orientations[part.Id] = list;
    }

    /// <summary>
    /// The part turned and mirrored, its outline simplified within SimplifyToleranceMm where that saves points
    /// (outwards only, by <see cref="PolygonOps.NestingEnvelope"/>; the holes stay exact), moved so its bounds start at the origin.
    /// </summary>
    private Orientation Orient(Part part, double angle, MirrorMode mirror)
    {
        var shape = part.Geometry.Shape.Transformed(new Transform2D(angle, mirror));
        var tolerance = GeoUnits.ToInternal(_work.Nesting.SimplifyToleranceMm);
        if (tolerance > 0 && PolygonOps.NestingEnvelope(shape, 0, tolerance) is var outline && outline.Count < shape.Outer.Count)
            shape = new Shape(outline, shape.Holes);
        var b = shape.Bounds;
        return new Orientation(shape.Translated(-b.MinX, -b.MinY), angle, mirror, b.MinX, b.MinY);
    }

    private static bool Same(Shape a, Shape b)
        => a.Bounds == b.Bounds && a.Holes.Count == b.Holes.Count && a.Outer.Count == b.Outer.Count
           && a.Outer.Points.ToArray().ToHashSet().SetEquals(b.Outer.Points.ToArray());

    /// <summary>The layout so far, on the sheet.</summary>
    private NestingLayout Layout() => _frame.FromCanonical(new NestingLayout
    {
        Sheets = [.. _sheets.Select(s => s.Layout with { Placements = [.. s.Placements] })],
    });

    /// <summary>Ends a phase: its time and its CPU load in percent of one core.</summary>
    private void Phase(string name)
    {
        var duration = _clock.Elapsed - _phases.Aggregate(TimeSpan.Zero, (t, p) => t + p.Duration);
        var cpu = CpuTime();
        _phases.Add((name, duration));
        _phaseCpu.Add(duration > TimeSpan.Zero ? 100 * (cpu - _cpu) / duration : 0);
        _cpu = cpu;
    }

    private static TimeSpan CpuTime()
    {
        using var self = Process.GetCurrentProcess();
        return self.TotalProcessorTime;
    }

    /// <summary>
    /// A progress line on the best layout so far, at most every 100 ms unless forced; the layouts go with it at the
    /// live-preview interval. <paramref name="record"/>: the attempt that has just become the best.
    /// </summary>
    private void Report(NestingPhase phase, bool force = false, NestingAttempt? record = null)
    {
        var now = _clock.ElapsedMilliseconds;
        if (!force && now - _lastProgress < ProgressIntervalMs) return;
        _lastProgress = now;
        var layout = _best ?? Layout();
        var metrics = LayoutAnalysis.ComputeMetrics(_state with { Layout = layout });
        var live = _header.LivePreviewMs > 0 && now - _lastLive >= _header.LivePreviewMs;
        if (live) _lastLive = now;
        // Every copy placed makes the layout so far the best one, and so does every better attempt.
        var newBest = record is not null || metrics.Placed > _reportedPlaced;
        var improvement = newBest ? metrics.EffectiveUtilization - _reportedUtilization : 0;
        if (newBest) (_reportedPlaced, _reportedUtilization) = (metrics.Placed, metrics.EffectiveUtilization);
        var progress = new NestingProgress
        {
            Phase = phase, Percent = metrics.Required > 0 ? 100.0 * metrics.Placed / metrics.Required : 100,
            SheetsUsed = metrics.SheetCount, Placed = metrics.Placed, Total = metrics.Required,
            BestUtilization = metrics.Utilization, BestEffectiveUtilization = metrics.EffectiveUtilization,
            Attempt = _evaluations, MaxAttempts = _maxAttempts, Generation = _generations, Elapsed = _clock.Elapsed,
            Strategy = _best is null ? OptimizationStrategy.LargestFirst : OptimizationStrategy.RandomizedSearch,
            IsNewBest = newBest, Improvement = improvement, LastAttempt = record,
            BestLayout = live ? layout : null, LiveLayout = live ? layout : null,
        };
        _send(new EngineMessage { Type = "progress", Progress = EngineCodec.ToDto(progress) });
    }
}
