using System.Diagnostics;
using PelmeTix.Domain;
using PelmeTix.EngineProtocol;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.Engine;

/// <summary>
/// One <c>run</c>: places the parts' required quantities on the sheet stocks, largest first, each at the position
/// the nesting gravity prefers, and reports progress on the way. Works in the canonical frame of
/// <see cref="NestingFrame"/> (gravity Left or Bottom from the near corner) and maps the layout back.
/// </summary>
internal sealed class Nester
{
    private const int ProgressIntervalMs = 100;

    private readonly ProjectState _state;
    private readonly ProjectState _work;
    private readonly NestingFrame _frame;
    private readonly EngineRequest _header;
    private readonly Action<EngineMessage> _send;
    private readonly CancellationToken _stop;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly bool _horizontal;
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

    /// <summary>The result, or null when stopped before anything was placed.</summary>
    public NestingResult? Run()
    {
        Report(NestingPhase.Preparing, force: true);
        foreach (var part in _work.Parts.Where(p => !p.Hidden && p.Quantity > 0))
            _missing[part.Id] = part.Quantity;
        if (_work.Nesting.KeepLockedPlacements) StartFromLocked();
        StartFromCarry();
        Phase("Preparing");

        var parts = _work.Parts.Where(p => _missing.GetValueOrDefault(p.Id) > 0)
            .OrderByDescending(p => p.Priority)
            .ThenByDescending(p => p.Geometry.WidthMm * p.Geometry.HeightMm)
            .ThenByDescending(p => p.Geometry.AreaMm2)
            .ToList();
        foreach (var part in parts)
        {
            // A copy that finds no room leaves none for the copies after it.
            while (_missing[part.Id] > 0 && !Interrupted() && Place(part))
            {
                _missing[part.Id]--;
                Report(NestingPhase.Heuristic);
            }
            if (Interrupted()) break;
        }
        Phase("Heuristic");

        var stopped = _stop.IsCancellationRequested;
        var cutShort = Interrupted();
        var layout = Layout();
        if (stopped && layout.PlacementCount == 0) return null;
        Report(NestingPhase.Validating, force: true);
        var final = _state with { Layout = layout };
        var metrics = LayoutAnalysis.ComputeMetrics(final);
        var violations = LayoutAnalysis.Validate(final);
        Phase("Validating");
        var unplaced = _state.Parts.Where(p => !p.Hidden && p.Quantity > layout.CountPlaced(p.Id))
            .ToDictionary(p => p.Id, p => p.Quantity - layout.CountPlaced(p.Id));
        var attempt = new NestingAttempt
        {
            Number = 1, Strategy = OptimizationStrategy.LargestFirst, Seed = _state.Nesting.Seed,
            Utilization = metrics.Utilization, Sheets = metrics.SheetCount, Placed = metrics.Placed,
            CutLengthMm = metrics.CutLengthMm, Pierces = metrics.PierceCount, Elapsed = _clock.Elapsed,
            TimestampUtc = DateTime.UtcNow, IsRecord = true,
        };
        return new NestingResult
        {
            Layout = layout, Metrics = metrics, Unplaced = unplaced, Violations = violations,
            WasCancelled = stopped, Evaluations = 1, History = [attempt],
            BestStrategy = OptimizationStrategy.LargestFirst, Seed = _state.Nesting.Seed, Elapsed = _clock.Elapsed,
            Messages = Messages(unplaced, layout, cutShort), PhaseTimes = _phases, PhaseCpuPercent = _phaseCpu,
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
    /// mirror mode, moved so its bounds start at the origin; forms a symmetric part repeats are kept once.</summary>
    private List<Orientation> OrientationsOf(Part part)
    {
        if (_orientations.TryGetValue(part.Id, out var list)) return list;
        var angles = part.Rotation.GetAllowedAngles();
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
            foreach (var mirror in part.Mirror.GetAllowedModes())
            {
                var shape = part.Geometry.Shape.Transformed(new Transform2D(angle, mirror));
                var b = shape.Bounds;
                var normal = shape.Translated(-b.MinX, -b.MinY);
                if (!list.Any(o => Same(o.Shape, normal))) list.Add(new Orientation(normal, angle, mirror, b.MinX, b.MinY));
            }
        return _orientations[part.Id] = list;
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

    /// <summary>A progress line, at most every 100 ms unless forced; the layouts go with it at the live-preview interval.</summary>
    private void Report(NestingPhase phase, bool force = false)
    {
        var now = _clock.ElapsedMilliseconds;
        if (!force && now - _lastProgress < ProgressIntervalMs) return;
        _lastProgress = now;
        var layout = Layout();
        var metrics = LayoutAnalysis.ComputeMetrics(_state with { Layout = layout });
        var live = _header.LivePreviewMs > 0 && now - _lastLive >= _header.LivePreviewMs;
        if (live) _lastLive = now;
        // Every copy placed makes the layout so far the best one.
        var newBest = metrics.Placed > _reportedPlaced;
        var improvement = newBest ? metrics.EffectiveUtilization - _reportedUtilization : 0;
        if (newBest) (_reportedPlaced, _reportedUtilization) = (metrics.Placed, metrics.EffectiveUtilization);
        var progress = new NestingProgress
        {
            Phase = phase, Percent = metrics.Required > 0 ? 100.0 * metrics.Placed / metrics.Required : 100,
            SheetsUsed = metrics.SheetCount, Placed = metrics.Placed, Total = metrics.Required,
            BestUtilization = metrics.Utilization, BestEffectiveUtilization = metrics.EffectiveUtilization,
            Attempt = 1, MaxAttempts = 1, Strategy = OptimizationStrategy.LargestFirst, Elapsed = _clock.Elapsed,
            IsNewBest = newBest, Improvement = improvement,
            BestLayout = live ? layout : null, LiveLayout = live ? layout : null,
        };
        _send(new EngineMessage { Type = "progress", Progress = EngineCodec.ToDto(progress) });
    }
}
