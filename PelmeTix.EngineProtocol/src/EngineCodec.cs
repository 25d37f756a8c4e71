/*
 * Frames requests to a nesting engine and converts domain nesting objects to and from
 * JSON-friendly DTOs. A request is one UTF-8 JSON header line, then the serialized project bytes,
 * then an optional carried-over layout. The header records each body's byte length, so the reader
 * knows how much to consume. Writers serialize the project before building the header.
 * TryReadRequest reads the header line byte by byte, reads the exact body lengths, then applies
 * the header's criteria to the state. Replies are single-line EngineMessage JSON, and enum fields
 * travel as names that fall back to a default when unknown.
 */
using System.IO;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelmeTix.Domain;
using PelmeTix.Geometry;
using PelmeTix.Nesting;
using PelmeTix.Persistence;

namespace PelmeTix.EngineProtocol;

public static class EngineCodec
{
    /// <summary>
    /// Readers reject any header whose version differs from this value.
    /// </summary>
    public const int ProtocolVersion = 1;
    /// <summary>
    /// Values for EngineRequest.Command: run is the request default, and nearest is set only by
    /// WriteNearestRequest.
    /// </summary>
    public const string StopCommand = "stop";
    public const string RunCommand = "run";
    public const string NearestCommand = "nearest";

    /// <summary>
    /// Negative preview intervals are clamped, so -50 becomes 0; Command keeps its default run.
    /// </summary>
    public static void WriteRequest(Stream output, ProjectState state, string language,
                                    int livePreviewMs, NestingLayout? carry = null)
        => WriteRequest(output, state, new EngineRequest { Language = language, LivePreviewMs = Math.Max(0, livePreviewMs), Carry = carry });

    /// <summary>Zapíše požádání o nalezení nejbližší volné pozice pro kandidát přetažení —
    /// do stavu jde JEN plech, na který se pokládá, jeho materiál a kusy, které jsou na
    /// něm (včetně kandidáta).</summary>
    public static void WriteNearestRequest(Stream output, ProjectState state, int sheetIndex,
                                           Placement candidate, IEnumerable<Guid> ignore)
    {
        // sheetIndex indexes the full layout, so an out-of-range value throws from the list
        // indexer before anything is written to the stream.
        var sheet = state.Layout.Sheets[sheetIndex];
        // The candidate's part is added even when it is not yet on the sheet, so its definition
        // travels with the request; the set absorbs the duplicate when it already is.
        var used = sheet.Placements.Select(p => p.PartId).Append(candidate.PartId).ToHashSet();
        // The with-expression keeps every other project setting but trims parts, stocks and
        // layout, so the serialized project holds just this one sheet.
        var context = state with
        {
            Parts = state.Parts.Where(p => used.Contains(p.Id)).ToImmutableList(),
            SheetStocks = state.SheetStocks.Where(s => s.Id == sheet.SheetStockId).ToImmutableList(),
            Layout = new NestingLayout { Sheets = ImmutableList.Create(sheet) }
        };
        // The reduced layout holds a single sheet, so the index sent is 0 rather than the caller's
        // sheetIndex.
        WriteRequest(output, context, new EngineRequest
        {
            Command = NearestCommand,
            SheetIndex = 0,
            Candidate = ToDto(candidate),
            Ignore = ignore.ToList()
        });
    }

    /// <summary>Hlavička je jeden řádek JSON, za ní následuje projekt a volitelně carry.</summary>
    private static void WriteRequest(Stream output, ProjectState state, EngineRequest header)
    {
        // The project is serialized into memory first because its length must go into the header,
        // and the header must precede the body.
        using var projectStream = new MemoryStream();
        ProjectSerializer.Write(state, projectStream);
        header.ProjectBytes = projectStream.Length;
        // Criteria are sent as enum names; the reader parses them back and overrides the criteria
        // stored in the project body.
        header.Criteria = state.Nesting.Criteria.Select(c => c.ToString()).ToList();

        // A carry with zero sheets is treated like no carry, so nothing is serialized and
        // CarryBytes stays 0.
        byte[]? carryBytes = header.Carry?.Sheets is { Count: > 0 }
            ? JsonSerializer.SerializeToUtf8Bytes(ToDto(header.Carry), EngineJsonContext.Default.LayoutDto)
            : null;
        header.CarryBytes = carryBytes?.Length ?? 0;
        // Serialize emits compact JSON, so the appended newline is the only line break and ends
        // the header for ReadLine.
        var headerBytes = System.Text.Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(header, EngineJsonContext.Default.EngineRequest) + "\n");
        output.Write(headerBytes);
        // Rewinding makes CopyTo start at the first project byte, whatever position the serializer
        // left behind.
        projectStream.Position = 0;
        projectStream.CopyTo(output);
        // Header, project, then carry is the order TryReadRequest consumes them in.
        if (carryBytes is not null) output.Write(carryBytes);
        output.Flush();
    }

    /// <summary>
    /// Unlike TryReadRequest, end of stream before a header is an error here.
    /// </summary>
    public static (ProjectState State, EngineRequest Header) ReadRequest(Stream input)
        => TryReadRequest(input) ?? throw new EndOfStreamException("Chybí hlavička zadání.");

    /// <summary>Vrátí null na EOF před hlavičkou — nesrozumitelná DATA jsou ale vyjímka.</summary>
    public static (ProjectState State, EngineRequest Header)? TryReadRequest(Stream input)
    {
        // A null line means the stream ended before any byte of a new request.
        var line = ReadLine(input);
        if (line is null) return null;
        var header = JsonSerializer.Deserialize(line, EngineJsonContext.Default.EngineRequest)
                     ?? throw new InvalidDataException("Neplatná hlavička zadání.");
        if (header.ProtocolVersion != ProtocolVersion)
            throw new InvalidDataException($"Nesouhlasí verze protokolu enginu ({header.ProtocolVersion} ≠ {ProtocolVersion}).");
        // Zero or negative lengths are rejected, as are lengths too large for a single byte array.
        if (header.ProjectBytes is <= 0 or > int.MaxValue)
            throw new InvalidDataException("Neplatná délka projektu.");
        var projectJson = new byte[header.ProjectBytes];
        // ReadExactly throws if the stream ends early; reading just this count leaves the
        // following carry or request bytes in the stream.
        input.ReadExactly(projectJson);
        var state = ProjectSerializer.Read(new MemoryStream(projectJson));
        // With CarryBytes of 0 no carry section follows, and Carry, which the JSON header never
        // fills, stays null.
        if (header.CarryBytes is > 0 and <= int.MaxValue)
        {
            var carryJson = new byte[header.CarryBytes];
            input.ReadExactly(carryJson);
            header.Carry = FromDto(JsonSerializer.Deserialize(carryJson, EngineJsonContext.Default.LayoutDto));
        }
        // Unknown criterion names are dropped; if none parse, for example ["Foo"], the state keeps
        // the criteria from the project body.
        var criteria = header.Criteria
                             .Select(c => Enum.TryParse<NestingCriterion>(c, out var v) ? (NestingCriterion?)v : null)
                             .Where(c => c is not null).Select(c => c!.Value).ToImmutableArray();
        if (criteria.Length > 0) state = state with { Nesting = state.Nesting with { Criteria = criteria } };
        return (state, header);
    }

    /// <summary>Přečte jeden řádek v UTF-8 po bajtech (koncové \r se odřízne), aby
    /// v proudu nezůstalo nic z následujících dat. Na EOF bez dat vrátí null.</summary>
    public static string? ReadLine(Stream input)
    {
        var buffer = new MemoryStream();
        while (true)
        {
            var next = input.ReadByte();
            // A final line without a newline is still returned, but its trailing \r is not
            // trimmed.
            if (next < 0) return buffer.Length > 0 ? System.Text.Encoding.UTF8.GetString(buffer.ToArray()) : null;
            // Bytes "ab\r\n" yield "ab"; the newline byte is consumed and never buffered.
            if (next == '\n') return System.Text.Encoding.UTF8.GetString(buffer.ToArray()).TrimEnd('\r');
            buffer.WriteByte((byte)next);
        }
    }

    // ----- zprávy -----

    public static string Serialize(EngineMessage message)
        => JsonSerializer.Serialize(message, EngineJsonContext.Default.EngineMessage);

    /// <summary>
    /// A JSON literal null deserializes to null and is turned into an exception here.
    /// </summary>
    public static EngineMessage Deserialize(string line)
        => JsonSerializer.Deserialize(line, EngineJsonContext.Default.EngineMessage)
           ?? throw new InvalidDataException("Neplatná zpráva enginu.");

    // ----- DTO konverze -----

    public static LayoutDto? ToDto(NestingLayout? layout) => layout is null ? null : new LayoutDto
    {
        Sheets = layout.Sheets.Select(sh => new SheetLayoutDto
        {
            Id = sh.Id,
            SheetStockId = sh.SheetStockId,
            Placements = sh.Placements.Select(p => new PlacementDto
            {
                Id = p.Id, PartId = p.PartId, X = p.X, Y = p.Y, AngleDegrees = p.AngleDegrees,
                Mirror = p.Mirror.ToString(), Locked = p.Locked
            }).ToList()
        }).ToList()
    };

    /// <summary>
    /// Mirror is written as its enum name and parsed back by FromDto with a None fallback.
    /// </summary>
    public static PlacementDto ToDto(Placement p) => new()
    {
        Id = p.Id, PartId = p.PartId, X = p.X, Y = p.Y, AngleDegrees = p.AngleDegrees,
        Mirror = p.Mirror.ToString(), Locked = p.Locked
    };

    /// <summary>
    /// An unknown or missing mirror name becomes MirrorMode.None instead of throwing.
    /// </summary>
    public static Placement FromDto(PlacementDto p) => new()
    {
        Id = p.Id, PartId = p.PartId, X = p.X, Y = p.Y, AngleDegrees = p.AngleDegrees,
        Mirror = Parse(p.Mirror, MirrorMode.None), Locked = p.Locked
    };

    /// <summary>
    /// Placements are mapped inline with the same rules as FromDto(PlacementDto).
    /// </summary>
    public static NestingLayout? FromDto(LayoutDto? dto) => dto is null ? null : new NestingLayout
    {
        Sheets = dto.Sheets.Select(sh => new SheetLayout
        {
            Id = sh.Id,
            SheetStockId = sh.SheetStockId,
            Placements = sh.Placements.Select(p => new Placement
            {
                Id = p.Id, PartId = p.PartId, X = p.X, Y = p.Y, AngleDegrees = p.AngleDegrees,
                Mirror = Parse(p.Mirror, MirrorMode.None), Locked = p.Locked
            }).ToImmutableList()
        }).ToImmutableList()
    };

    /// <summary>
    /// A null attempt maps to null despite the non-nullable return type, which lets a progress DTO
    /// carry an absent LastAttempt.
    /// </summary>
    public static AttemptDto ToDto(NestingAttempt a) => a is null ? null! : new AttemptDto
    {
        Number = a.Number,
        Strategy = a.Strategy.ToString(),
        Seed = a.Seed,
        Utilization = a.Utilization,
        Sheets = a.Sheets,
        Placed = a.Placed,
        CutLengthMm = a.CutLengthMm,
        Pierces = a.Pierces,
        Score = a.Score.ToList(),
        ElapsedMs = a.Elapsed.TotalMilliseconds,
        TimestampUtc = a.TimestampUtc,
        IsRecord = a.IsRecord,
        Layout = ToDto(a.Layout)
    };

    /// <summary>
    /// An unknown strategy name reads back as Hybrid, and Elapsed is rebuilt from fractional
    /// milliseconds.
    /// </summary>
    public static NestingAttempt FromDto(AttemptDto a) => a is null ? null! : new NestingAttempt
    {
        Number = a.Number,
        Strategy = Parse(a.Strategy, OptimizationStrategy.Hybrid),
        Seed = a.Seed,
        Utilization = a.Utilization,
        Sheets = a.Sheets,
        Placed = a.Placed,
        CutLengthMm = a.CutLengthMm,
        Pierces = a.Pierces,
        Score = a.Score.ToArray(),
        Elapsed = Ms(a.ElapsedMs),
        TimestampUtc = a.TimestampUtc,
        IsRecord = a.IsRecord,
        Layout = FromDto(a.Layout)!
    };

    /// <summary>
    /// TimeSpans travel as fractional milliseconds, so 1.5 s becomes 1500.0; Strategy stays null
    /// when absent.
    /// </summary>
    public static ProgressDto ToDto(NestingProgress p) => new()
    {
        Phase = p.Phase.ToString(),
        Percent = p.Percent,
        Generation = p.Generation,
        SheetsUsed = p.SheetsUsed,
        Placed = p.Placed,
        Total = p.Total,
        BestUtilization = p.BestUtilization,
        BestEffectiveUtilization = p.BestEffectiveUtilization,
        Message = p.Message,
        BestLayout = ToDto(p.BestLayout),
        Attempt = p.Attempt,
        MaxAttempts = p.MaxAttempts,
        Strategy = p.Strategy?.ToString(),
        ElapsedMs = p.Elapsed.TotalMilliseconds,
        IsNewBest = p.IsNewBest,
        Improvement = p.Improvement,
        LastAttempt = ToDto(p.LastAttempt),
        LiveLayout = ToDto(p.LiveLayout)
    };

    /// <summary>
    /// Enum fields fall back to defaults such as Preparing and Hybrid instead of throwing on unknown
    /// names.
    /// </summary>
    public static NestingProgress FromDto(ProgressDto p) => new()
    {
        Phase = Parse(p.Phase, NestingPhase.Preparing),
        Percent = p.Percent,
        Generation = p.Generation,
        SheetsUsed = p.SheetsUsed,
        Placed = p.Placed,
        Total = p.Total,
        BestUtilization = p.BestUtilization,
        BestEffectiveUtilization = p.BestEffectiveUtilization,
        Message = p.Message,
        BestLayout = FromDto(p.BestLayout),
        Attempt = p.Attempt,
        MaxAttempts = p.MaxAttempts,
        Strategy = p.Strategy is null ? null : Parse(p.Strategy, OptimizationStrategy.Hybrid),
        Elapsed = Ms(p.ElapsedMs),
        IsNewBest = p.IsNewBest,
        Improvement = p.Improvement,
        LastAttempt = FromDto(p.LastAttempt),
        LiveLayout = FromDto(p.LiveLayout)
    };

    /// <summary>
    /// Phase times and CPU percentages are zipped by index, and missing CPU values become 0, so 3
    /// phases with 2 CPU values give the third phase 0. An empty pool is sent as null.
    /// </summary>
    public static ResultDto ToDto(NestingResult r) => new()
    {
        Layout = ToDto(r.Layout),
        Metrics = new MetricsDto
        {
            Sheets = r.Metrics.Sheets.Select(s => new SheetMetricsDto
            {
                SheetIndex = s.SheetIndex,
                SheetStockId = s.SheetStockId,
                PartCount = s.PartCount,
                PartAreaMm2 = s.PartAreaMm2,
                SheetAreaMm2 = s.SheetAreaMm2,
                UsedLengthMm = s.UsedLengthMm,
                CutLengthMm = s.CutLengthMm,
                UsedAreaMm2 = s.UsedAreaMm2,
                PierceCount = s.PierceCount,
                Gravity = s.Gravity.ToString()
            }).ToList(),
            Placed = r.Metrics.Placed,
            Required = r.Metrics.Required,
            TravelMm = r.Metrics.TravelMm
        },
        Unplaced = r.Unplaced.ToDictionary(kv => kv.Key, kv => kv.Value),
        Violations = r.Violations.Select(v => new ViolationDto
        {
            Kind = v.Kind.ToString(),
            SheetIndex = v.SheetIndex,
            PlacementId = v.PlacementId,
            OtherPlacementId = v.OtherPlacementId,
            DistanceMm = v.DistanceMm,
            Message = v.Message
        }).ToList(),
        WasCancelled = r.WasCancelled,
        Generations = r.Generations,
        Evaluations = r.Evaluations,
        History = r.History.Select(a => ToDto(a)).ToList(),
        BestStrategy = r.BestStrategy?.ToString(),
        Seed = r.Seed,
        ElapsedMs = r.Elapsed.TotalMilliseconds,
        Messages = r.Messages.ToList(),
        Phases = r.PhaseTimes.Select((p, i) => new PhaseDto
        {
            Phase = p.Phase,
            DurationMs = p.Duration.TotalMilliseconds,
            CpuPercent = i < r.PhaseCpuPercent.Count ? r.PhaseCpuPercent[i] : 0
        }).ToList(),
        Pool = r.Pool.Count == 0 ? null : ToDto(new NestingLayout { Sheets = r.Pool.ToImmutableList() })
    };

    /// <summary>
    /// Phases are split back into two parallel lists of equal length, and a null pool becomes an
    /// empty list. Unknown gravity names read back as Left, and unknown violation kinds as Overlap.
    /// </summary>
    public static NestingResult FromDto(ResultDto r) => new()
    {
        Layout = FromDto(r.Layout)!,
        Metrics = new LayoutMetrics(
            r.Metrics.Sheets.Select(s => new SheetMetrics(
                    s.SheetIndex, s.SheetStockId, s.PartCount, s.PartAreaMm2, s.SheetAreaMm2,
                    s.UsedLengthMm, s.CutLengthMm, s.UsedAreaMm2)
                { PierceCount = s.PierceCount, Gravity = Parse(s.Gravity, NestingGravity.Left) }).ToList(),
            r.Metrics.Placed, r.Metrics.Required, r.Metrics.TravelMm),
        Unplaced = r.Unplaced,
        Violations = r.Violations.Select(v => new LayoutViolation(
            Parse(v.Kind, ViolationKind.Overlap), v.SheetIndex, v.PlacementId, v.OtherPlacementId,
            v.DistanceMm, v.Message)).ToList(),
        WasCancelled = r.WasCancelled,
        Generations = r.Generations,
        Evaluations = r.Evaluations,
        History = r.History.Select(a => FromDto(a)).ToList(),
        BestStrategy = r.BestStrategy is null ? null : Parse(r.BestStrategy, OptimizationStrategy.Hybrid),
        Seed = r.Seed,
        Elapsed = Ms(r.ElapsedMs),
        Messages = r.Messages,
        PhaseTimes = r.Phases.Select(p => (p.Phase, Ms(p.DurationMs))).ToList(),
        PhaseCpuPercent = r.Phases.Select(p => p.CpuPercent).ToList(),
        Pool = FromDto(r.Pool)?.Sheets ?? []
    };

    /// <summary>
    /// Inverse of the TotalMilliseconds values written by the ToDto methods.
    /// </summary>
    private static TimeSpan Ms(double ms) => TimeSpan.FromMilliseconds(ms);

    /// <summary>
    /// Null or unknown text yields the fallback, and matching is case-sensitive; numeric text such
    /// as "7" parses even when no member has that value.
    /// </summary>
    private static T Parse<T>(string text, T fallback) where T : struct, Enum
        => Enum.TryParse<T>(text, out var v) ? v : fallback;
}
