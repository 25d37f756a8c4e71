using PelmeTix.Domain;

namespace PelmeTix.Nesting
{
    public sealed record SheetMetrics(
        int SheetIndex, Guid SheetStockId, int PartCount,
        double PartAreaMm2, double SheetAreaMm2, double UsedLengthMm,
        double CutLengthMm, double UsedAreaMm2)
    {
        /// <summary>
        /// A sheet with zero or negative area reports 0 utilization instead of dividing by zero.
        /// </summary>
        public double Utilization => SheetAreaMm2 > 0 ? PartAreaMm2 / SheetAreaMm2 : 0;
        /// <summary>
        /// Equals 1 when SheetAreaMm2 is not positive, unlike the layout-level Waste, which returns
        /// 0 then.
        /// </summary>
        public double Waste => 1 - Utilization;
        public int PierceCount { get; init; }
        public NestingGravity Gravity { get; init; }
    }

    public sealed record LayoutMetrics(
        IReadOnlyList<SheetMetrics> Sheets, int Placed, int Required, double TravelMm)
    {
        public int SheetCount => Sheets.Count;
        public double PartAreaMm2 => Sheets.Sum(s => s.PartAreaMm2);
        public double SheetAreaMm2 => Sheets.Sum(s => s.SheetAreaMm2);
        public double Utilization => SheetAreaMm2 > 0 ? PartAreaMm2 / SheetAreaMm2 : 0;
        public double Waste => SheetAreaMm2 > 0 ? 1 - Utilization : 0;
        public double EffectiveUtilization
        {
            get
            {
                if(Sheets.Count == 0) return 0;
                // With at least one sheet the remnant index is always valid; an empty list returns
                // 0 above, before the index is read.
                SheetMetrics remnant = Sheets[RemnantSheetIndex];
                // Leaves out the remnant's free area, so leftover stock counts as reusable rather
                // than wasted. Example: 2 sheets of 1000 mm², remnant uses 400, so effective area
                // is 2000 − 600 = 1400.
                double effective = SheetAreaMm2 - (remnant.SheetAreaMm2 - remnant.UsedAreaMm2);
                // Capped at 1 in case the used area recorded for the remnant is smaller than its
                // part area.
                return effective > 0 ? Math.Min(1, PartAreaMm2 / effective) : 0;
            }
        }
        /// <summary>
        /// The sheet with the largest remaining free area (the remnant). On a tie the later
        /// sheet wins.
        /// </summary>
        public int RemnantSheetIndex
        {
            get
            {
                int best = Sheets.Count - 1;
                // Scans backwards from the last sheet and replaces only when strictly larger by
                // more than 1e-6, so on a tie the later sheet is kept.
                for(int i = Sheets.Count - 2; i >= 0; i--)
                    if((Sheets[i].SheetAreaMm2 - Sheets[i].UsedAreaMm2) >
                        (Sheets[best].SheetAreaMm2 - Sheets[best].UsedAreaMm2) + 1e-6)
                        best = i;
                return best;
            }
        }
        public double CutLengthMm => Sheets.Sum(s => s.CutLengthMm);
        public int PierceCount => Sheets.Sum(s => s.PierceCount);
        /// <summary>
        /// Clamped so that placing more than required never gives a negative count.
        /// </summary>
        public int Remaining => Math.Max(0, Required - Placed);
    }

    /// <summary>Result of a nesting run: layout, metrics, unplaced parts and violations.</summary>
    public sealed record NestingResult
    {
        public required NestingLayout Layout { get; init; }
        public required LayoutMetrics Metrics { get; init; }
        public required IReadOnlyDictionary<Guid, int> Unplaced { get; init; }
        public required IReadOnlyList<LayoutViolation> Violations { get; init; }
        public bool WasCancelled { get; init; }

        /// <summary>Number of generations actually run.</summary>
        public int Generations { get; init; }

        /// <summary>Total number of fitness evaluations.</summary>
        public int Evaluations { get; init; }

        /// <summary>
        /// Convergence curve of the optimization, one <see cref="NestingAttempt"/> per point.
        /// </summary>
        public IReadOnlyList<NestingAttempt> History { get; init; } = Array.Empty<NestingAttempt>();

        /// <summary>
        /// Optimization strategy of the run, or null if none is known.
        /// </summary>
        public OptimizationStrategy? BestStrategy { get; init; }

        /// <summary>
        /// Seed of this run.
        /// </summary>
        public int Seed { get; init; }

        /// <summary>Wall-clock time of the run.</summary>
        public TimeSpan Elapsed { get; init; }

        /// <summary>Technical log messages of the run.</summary>
        public IReadOnlyList<string> Messages { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Duration breakdown per nesting phase — shows where the time went.
        /// </summary>
        public IReadOnlyList<(string Phase, TimeSpan Duration)> PhaseTimes { get; init; }
            = Array.Empty<(string, TimeSpan)>();

        /// <summary>Mean CPU load per phase in percent per core.</summary>
        public IReadOnlyList<double> PhaseCpuPercent { get; init; } = Array.Empty<double>();

        /// <summary>
        /// Pool candidates evaluated during the run.
        /// </summary>
        public IReadOnlyList<SheetLayout> Pool { get; init; } = Array.Empty<SheetLayout>();

        public string PhaseTimesText => string.Join(" · ", PhaseTimes.Select((p, i) =>
            $"{p.Phase} {p.Duration.TotalSeconds:0.0} s" +
            (i < PhaseCpuPercent.Count ? $" (CPU {PhaseCpuPercent[i]:0} %)" : "")));
    }
}
