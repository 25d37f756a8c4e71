/*
 * Converts a project between its in-memory state and a file: the state is mapped to DTOs,
 * serialized as JSON, and stored as the single entry of a ZIP archive. Reading reverses this. It
 * opens the archive and deserializes the entry, checks the schema version and migrates it, then
 * rebuilds the domain model while replacing invalid or missing values with safe defaults. Saving
 * first writes a temporary file, then optionally copies the old file to a backup, and only then
 * moves the new file over the target. I/O, ZIP, JSON and geometry failures all reach callers as
 * ProjectFormatException, while the class holds no mutable state between calls.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using PelmeTix.Domain;
using PelmeTix.Geometry;
using L = PelmeTix.Localization.L;

namespace PelmeTix.Persistence;

/// <summary>
/// Uložení/načtení projektu rozložení plechů — komprimovaný ZIP obal (<see cref="Extension"/>) s
/// JSON obsahem (geometrie, plechy, nastavení nestingu, rozložení).
/// </summary>
public static class ProjectSerializer
{
    /// <summary>Verze datového schématu. Nekompatibilní změnu zvýší a doplní <see cref="Migrate"/>.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>Přípona souboru projektu rozložení plechů.</summary>
    public const string Extension = ".telrovik";

    /// <summary>Legacy přípona projektu.</summary>
    public const string LegacyExtension = ".nest";

    /// <summary>
    /// The archive's only entry. Read rejects any archive that lacks an entry with exactly this
    /// name.
    /// </summary>
    private const string EntryName = "project.json";

    /// <summary>Výchozí barva dílu (ARGB), když barva v projektu chybí nebo je neplatná.</summary>
    private const uint DefaultColorArgb = 0xFF4A90D9u;

    /// <summary>Rozpozná soubor projektu (aktuální i legacy přípona).</summary>
    public static bool IsProjectFile(string path) =>
        path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) || IsLegacyFile(path);

    /// <summary>Rozpozná <b>legacy</b> projekt.</summary>
    public static bool IsLegacyFile(string path) =>
        path.EndsWith(LegacyExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uloží projekt do souboru <see cref="Extension"/>.
    /// Uložení je <b>atomické</b>: nejprve se uloží do dočasného souboru, ten se teprve po
    /// úspěchu <i>přesune</i> (replace) na místo cíle. Pokud zápis selže,
    /// existující soubor se nepoškodí a dočasný soubor se smaže.
    /// </summary>
    public static void Save(ProjectState state, string path, bool keepBackup = true)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // The full path is resolved once so that the temporary and backup files sit beside the
        // target, e.g. "plan.telrovik" becomes ".../plan.telrovik.tmp" and
        // ".../plan.telrovik.bak".
        var fullPath = Path.GetFullPath(path);
        var tempPath = fullPath + ".tmp";
        try
        {
            var dir = Path.GetDirectoryName(fullPath);
            // GetDirectoryName yields null or empty for a root path, so the directory is only
            // created when there is one.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // The temporary stream is disposed before the backup and the move, so the file handle
            // is closed and the complete ZIP is on disk before it replaces anything.
            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                Write(state, stream);

            // Záloha předchozí verze vedle cíle — chrání před ztrátou práce při chybě.
            if (File.Exists(fullPath) && keepBackup)
                File.Copy(fullPath, fullPath + ".bak", overwrite: true);

            // The move overwrites the target only after writing succeeded. With keepBackup false,
            // the previous contents are not kept anywhere once this replacement happens.
            File.Move(tempPath, fullPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cleanup goes through TryDelete, which swallows its own errors, so the reported
            // exception is always the one that stopped the save.
            TryDelete(tempPath);
            throw new ProjectFormatException(L.T("Projekt nelze uložit do {0}: {1}", fullPath, ex.Message), ex);
        }
    }

    /// <summary>Obsah projektu jako UTF-8 JSON bez času uložení.</summary>
    public static byte[] ContentBytes(ProjectState state)
    {
        // Resetting SavedUtc removes the only clock-dependent value that ToDto sets, so the bytes
        // depend on the state alone and can be compared between calls.
        var dto = ToDto(state);
        dto.SavedUtc = default;
        return JsonSerializer.SerializeToUtf8Bytes(dto, ProjectJsonContext.Default.ProjectDto);
    }

    /// <summary>Zapíše projekt do libovolného proudu (do ZIP obalu s jedním souborem JSON).</summary>
    public static void Write(ProjectState state, Stream stream)
    {
        // leaveOpen keeps the caller's stream usable afterwards. The ZIP central directory is
        // written when the archive is disposed at the end of this method.
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
        var entry = zip.CreateEntry(EntryName, CompressionLevel.Optimal);

        // The entry stream must be closed before the archive is disposed, which is why it has its
        // own inner using block.
        using (var entryStream = entry.Open())
        {
            var dto = ToDto(state);
            JsonSerializer.Serialize(entryStream, dto, ProjectJsonContext.Default.ProjectDto);
        }
    }

    /// <summary>Načte projekt ze souboru. Chyby formátu se hlásí jako <see cref="ProjectFormatException"/>.</summary>
    public static ProjectState Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        try
        {
            // Only I/O and permission errors are wrapped here. Format errors from Read already
            // arrive as ProjectFormatException and pass through unchanged.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return Read(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ProjectFormatException(L.T("Projekt nelze otevřít: {0}", ex.Message), ex);
        }
    }

    /// <summary>Načte projekt z libovolného proudu; chyby formátu se hlásí jako <see cref="ProjectFormatException"/>.</summary>
    public static ProjectState Read(Stream stream)
    {
        ProjectDto dto;
        try
        {
            // Corrupt ZIP data surfaces as InvalidDataException and malformed JSON as
            // JsonException, and both are wrapped below. The missing-entry exception thrown inside
            // this block matches neither filter, so it propagates as is.
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            var proj = zip.GetEntry(EntryName)
                       ?? throw new ProjectFormatException(L.T("Soubor neobsahuje {0} – není to projekt PelmeTix.", EntryName));

            using var entryStream = proj.Open();
            // Deserialize returns null when the entry holds the JSON literal null, which the check
            // after the try block reports as an empty project.
            dto = JsonSerializer.Deserialize(entryStream, ProjectJsonContext.Default.ProjectDto);
        }
        catch (InvalidDataException ex) { throw new ProjectFormatException(L.T("Soubor není platný projekt (poškozený ZIP)."), ex); }
        catch (JsonException ex) { throw new ProjectFormatException(L.T("Data projektu jsou poškozená: {0}", ex.Message), ex); }

        if (dto is null) throw new ProjectFormatException(L.T("Projekt je prázdný."));
        // Only versions from 1 up to CurrentSchemaVersion are accepted. For example, schema 0 is
        // invalid and schema 2 (with current 1) asks the user to update the program.
        if (dto.SchemaVersion < 1) throw new ProjectFormatException(L.T("Neplatná verze schématu: {0}.", dto.SchemaVersion));
        if (dto.SchemaVersion > CurrentSchemaVersion)
            throw new ProjectFormatException(L.T("Projekt byl uložen novější verzí programu (schéma {0}, podporováno {1}). Aktualizujte PelmeTix.", dto.SchemaVersion, CurrentSchemaVersion));

        // Migration runs only after the range check, so it only ever sees versions
        // 1..CurrentSchemaVersion. At present it just stamps the current version.
        Migrate(dto);

        try
        {
            // Building contours and part geometry may throw GeometryException, which is rewrapped.
            // ProjectFormatException raised inside FromDto is not caught here and reaches the
            // caller directly.
            return FromDto(dto);
        }
        catch (GeometryException ex)
        {
            throw new ProjectFormatException(L.T("Geometrie dílu v projektu je neplatná: {0}", ex.Message), ex);
        }
    }

    // ---------- migrace schématu ----------

    private static void Migrate(ProjectDto dto) => dto.SchemaVersion = CurrentSchemaVersion;

    // ---------- serializace (doménový model → DTO) ----------

    private static ProjectDto ToDto(ProjectState s)
    {
        // Enums are stored by name so that reading can match them by text. Colors become
        // "#AARRGGBB" text, e.g. 0xFF4A90D9 gives "#FF4A90D9". Criterion weights become a
        // name-to-weight dictionary for each criterion whose integer value indexes into the array,
        // or null when the array is default or empty. Micro joints, lead starts and cut lines are
        // written as null when empty. BridgesSuggested is written as true only when micro joints
        // exist and null otherwise. A default Angles array is written as an empty list.
        ProjectDto dto = new()
        {
            SchemaVersion = CurrentSchemaVersion,
            ApplicationVersion = typeof(ProjectSerializer).Assembly.GetName().Version?.ToString(),
            SavedUtc = DateTime.UtcNow,
            Name = s.Name,
            Technology = new TechnologyDto
            {
                PartSpacingMm = s.Technology.PartSpacingMm,
                SheetMarginMm = s.Technology.SheetMarginMm,
                CommonLineCutting = s.Technology.CommonLineCutting,
                CommonLineGapMm = s.Technology.CommonLineGapMm
            },
            Nesting = new NestingDto
            {
                Strategy = s.Nesting.Strategy.ToString(),
                Gravity = s.Nesting.Gravity.ToString(),
                StartAtFarSide = s.Nesting.StartAtFarSide,
                TimeLimitSeconds = s.Nesting.TimeLimitSeconds,
                MaxAttempts = s.Nesting.MaxAttempts,
                Criteria = [.. s.Nesting.Criteria.Select(c => c.ToString())],
                CriterionWeights = s.Nesting.CriterionWeights.IsDefaultOrEmpty
                    ? null : Enum.GetValues<NestingCriterion>()
                        .Where(c => (int)c < s.Nesting.CriterionWeights.Length)
                        .ToDictionary(c => c.ToString(), c => s.Nesting.CriterionWeights[(int)c]),
                StagnationGenerations = s.Nesting.StagnationGenerations,
                Seed = s.Nesting.Seed,
                MaxThreads = s.Nesting.MaxThreads,
                SimplifyToleranceMm = s.Nesting.SimplifyToleranceMm,
                MaxHeuristicAngles = s.Nesting.MaxHeuristicAngles,
                KeepLockedPlacements = s.Nesting.KeepLockedPlacements,
                PairParts = s.Nesting.PairParts,
                PartInPart = s.Nesting.PartInPart,
                AutoMirror = s.Nesting.AutoMirror,
                SeparateOrders = s.Nesting.SeparateOrders
            },
            Parts = [.. s.Parts.Select(p => new PartDto
            {
                Id = p.Id,
                Name = p.Name,
                Quantity = p.Quantity,
                Priority = p.Priority,
                Color = "#" + p.ColorArgb.ToString("X8", CultureInfo.InvariantCulture),
                Rotation = new RotationDto
                {
                    Mode = p.Rotation.Mode.ToString(),
                    CustomStepDegrees = p.Rotation.CustomStepDegrees,
                    Angles = p.Rotation.Angles.IsDefault ? [] : [.. p.Rotation.Angles],
                    PreferredAngle = p.Rotation.PreferredAngle,
                },
                MirrorHorizontal = p.Mirror.AllowHorizontal,
                MirrorVertical = p.Mirror.AllowVertical,
                Material = p.Material,
                ThicknessMm = p.ThicknessMm,
                Hidden = p.Hidden,
                Locked = p.Locked,
                SourceFile = p.SourceFile,
                Order = p.Order,
                MicroJoints = p.MicroJoints.IsEmpty ? null : [.. p.MicroJoints.Select(j => new MicroJointDto { Contour = j.Contour, X = j.X, Y = j.Y })],
                BridgesSuggested = p.BridgesSuggested && !p.MicroJoints.IsEmpty ? true : null,
                LeadStarts = p.LeadStarts.IsEmpty ? null : [.. p.LeadStarts.Select(j => new MicroJointDto { Contour = j.Contour, X = j.X, Y = j.Y })],
                ToleranceMm = p.Geometry.ToleranceMm,
                Outer = ToDto(p.Geometry.Outer),
                Holes = [.. p.Geometry.Holes.Select(ToDto)],
                Marking = [.. p.Geometry.Marking.Select(ToDto)],
                CutLines = p.Geometry.CutLines.Count == 0 ? null : [.. p.Geometry.CutLines.Select(ToDto)],
            })],
            SheetStocks = [.. s.SheetStocks.Select(StockToDto)],
            Sheets = [.. s.Layout.Sheets.Select(sh => new SheetDto
            {
                Id = sh.Id,
                SheetStockId = sh.SheetStockId,
                Placements = [.. sh.Placements.Select(pl => new PlacementDto
                {
                    Id = pl.Id,
                    PartId = pl.PartId,
                    X = pl.X,
                    Y = pl.Y,
                    AngleDegrees = pl.AngleDegrees,
                    Mirror = pl.Mirror.ToString(),
                    Locked = pl.Locked
                })]
            })]
        };
        return dto;
    }

    /// <summary>
    /// Each defect zone is stored as a four-number array [X, Y, WidthMm, HeightMm], and the
    /// optional outline keeps its outer contour, holes and tolerance. StockFromDto reads the same
    /// layout back.
    /// </summary>
    internal static SheetStockDto StockToDto(SheetStock st) => new()
    {
        Id = st.Id,
        Name = st.Name,
        WidthMm = st.WidthMm,
        HeightMm = st.HeightMm,
        ThicknessMm = st.ThicknessMm,
        Material = st.Material,
        AvailableCount = st.AvailableCount,
        Enabled = st.Enabled,
        Priority = st.Priority,
        PricePerKg = st.PricePerKg,
        EdgeLeftMm = st.EdgeLeftMm,
        EdgeRightMm = st.EdgeRightMm,
        EdgeBottomMm = st.EdgeBottomMm,
        EdgeTopMm = st.EdgeTopMm,
        Defects = st.Defects.Count == 0 ? null : [.. st.Defects.Select(z => new[] { z.X, z.Y, z.WidthMm, z.HeightMm })],
        Outline = st.Outline is { } o ? new OutlineDto { Outer = ToDto(o.Outer), Holes = [.. o.Holes.Select(ToDto)], ToleranceMm = o.ToleranceMm } : null
    };

    /// <summary>
    /// Values are sanitized rather than rejected. For example, Priority 5 is clamped to 1, a price
    /// of NaN or -3 becomes 0, and each edge goes through Length. Defects that are not finite
    /// four-element arrays with positive width and height are dropped. An outline tolerance of 0 or
    /// below becomes 0.01. Id, dimensions and AvailableCount are copied without checks.
    /// </summary>
    internal static SheetStock StockFromDto(SheetStockDto s) => new()
    {
        Id = s.Id,
        Name = s.Name,
        WidthMm = s.WidthMm,
        HeightMm = s.HeightMm,
        ThicknessMm = s.ThicknessMm,
        Material = s.Material,
        AvailableCount = s.AvailableCount,
        Enabled = s.Enabled,
        Priority = Math.Clamp(s.Priority, -1, 1),
        PricePerKg = double.IsFinite(s.PricePerKg) && s.PricePerKg > 0 ? s.PricePerKg : 0.0,
        EdgeLeftMm = Length(s.EdgeLeftMm),
        EdgeRightMm = Length(s.EdgeRightMm),
        EdgeBottomMm = Length(s.EdgeBottomMm),
        EdgeTopMm = Length(s.EdgeTopMm),
        Defects = s.Defects is null
            ? ImmutableList<SheetZone>.Empty
            // Neplatné vady (špatný počet hodnot, NaN/±Inf, nekladný rozměr) se vynechají.
            : [.. s.Defects
                .Where(static d => d is { Length: 4 } && d.All(double.IsFinite) && d[2] > 0 && d[3] > 0)
                .Select(static d => new SheetZone(d[0], d[1], d[2], d[3]))],
        Outline = s.Outline is null ? null
            : PartGeometry.FromNormalized(FromDto(s.Outline.Outer), [.. s.Outline.Holes.Select(FromDto)],
                s.Outline.ToleranceMm > 0 ? s.Outline.ToleranceMm : 0.01),
    };

    /// <summary>Délka v mm: NaN, ±Inf nebo nekladná hodnota se nahradí nulou.</summary>
    private static double Length(double mm) => double.IsFinite(mm) && mm > 0 ? mm : 0.0;

    /// <summary>
    /// Each segment is written as a type tag with a flat value list: "line" carries From.X, From.Y,
    /// To.X, To.Y and "arc" carries Center.X, Center.Y, Radius, StartAngle, SweepAngle. A negative
    /// layer is written as null. Any other segment class throws.
    /// </summary>
    private static ContourDto ToDto(Contour c) => new()
    {
        Closed = c.IsClosed,
        Layer = c.Layer < 0 ? null : c.Layer,
        Fill = c.Fill,
        Segments = [.. c.Segments.Select(seg => seg switch
        {
            LineSegment l => (SegmentDto)new() { Type = "line", Values = [l.From.X, l.From.Y, l.To.X, l.To.Y] },
            ArcSegment a => (SegmentDto)new() { Type = "arc", Values = [a.Center.X, a.Center.Y, a.Radius, a.StartAngle, a.SweepAngle] },
            _ => throw new ProjectFormatException(L.T("Neznámý typ úseku: {0}", seg.GetType().Name))
        })]
    };

    /// <summary>
    /// This is the inverse of the contour ToDto. The tag must match exactly and the value count
    /// must fit the tag, so "arc" with 4 values or "Line" with any count throws and reports both
    /// the type and the count.
    /// </summary>
    private static Contour FromDto(ContourDto c)
    {
        var segments = new List<CurveSegment>(c.Segments.Count);
        foreach (var sd in c.Segments)
        {
            var v = sd.Values;
            switch (sd.Type)
            {
                case "line" when v.Length == 4:
                    segments.Add(new LineSegment(new Point2D(v[0], v[1]), new Point2D(v[2], v[3])));
                    break;
                case "arc" when v.Length == 5:
                    segments.Add(new ArcSegment(new Point2D(v[0], v[1]), v[2], v[3], v[4]));
                    break;
                default:
                    throw new ProjectFormatException(L.T("Neplatný úsek obrysu: typ '{0}', {1} hodnot.", sd.Type, v.Length));
            }
        }

        // An empty segment list is rejected here, before a Contour is built. Layers are accepted
        // only in 0..29, so both a null layer and a value outside that range become -1, the same
        // value that ToDto writes out as null.
        if (segments.Count == 0) throw new ProjectFormatException(L.T("Obrys dílu je prázdný."));
        // Chybějící nebo neplatná vrstva se uloží jako -1.
        return new Contour(segments, c.Closed) { Layer = c.Layer is >= 0 and <= 29 ? c.Layer.Value : -1, Fill = c.Fill };
    }

    // ---------- deserializace (DTO → doménový model) ----------

    private static ProjectState FromDto(ProjectDto d)
    {
        // Parts are rebuilt in file order. partIds both detects duplicate ids and later decides
        // which placements survive.
        var partsBuilder = ImmutableList.CreateBuilder<Part>();
        var partIds = new HashSet<Guid>();

        foreach (var pd in d.Parts)
        {
            // A tolerance of 0 or below falls back to 0.01, and missing Marking or CutLines lists
            // count as empty. Holes are read directly, so they must be present in the JSON.
            var geometry = PartGeometry.FromNormalized(
                FromDto(pd.Outer),
                [.. pd.Holes.Select(FromDto)],
                pd.ToleranceMm > 0 ? pd.ToleranceMm : 0.01,
                [.. (pd.Marking ?? []).Select(FromDto)],
                [.. (pd.CutLines ?? []).Select(FromDto)]);
            // An unrecognized rotation mode falls back to Step90. Matching is case-insensitive
            // through ParseEnum.
            var rot = new RotationPolicy(
                ParseEnum(pd.Rotation.Mode, RotationMode.Step90),
                pd.Rotation.CustomStepDegrees,
                [.. pd.Rotation.Angles],
                pd.Rotation.PreferredAngle);

            // The geometry above is built before this check, so invalid geometry is reported
            // before a duplicate id.
            if (!partIds.Add(pd.Id)) throw new ProjectFormatException(L.T("Duplicitní Id dílu {0}.", pd.Id));

            // A negative Quantity becomes 0 and a missing Order becomes an empty string. Micro
            // joints and lead starts are kept only with finite coordinates and a contour index
            // from 0 to Holes.Count inclusive; with 2 holes, indices 0, 1 and 2 pass and 3 is
            // dropped. BridgesSuggested is set only by an explicit true.
            var part = new Part
            {
                Id = pd.Id,
                Name = pd.Name,
                Geometry = geometry,
                Quantity = Math.Max(0, pd.Quantity),
                Priority = pd.Priority,
                ColorArgb = ParseColor(pd.Color),
                Rotation = rot,
                Mirror = new MirrorPolicy(pd.MirrorHorizontal, pd.MirrorVertical),
                Material = pd.Material,
                ThicknessMm = pd.ThicknessMm,
                Hidden = pd.Hidden,
                Locked = pd.Locked,
                SourceFile = pd.SourceFile,
                Order = pd.Order ?? "",
                MicroJoints = pd.MicroJoints is { Count: > 0 }
                    ? [.. pd.MicroJoints.Where(j => j.Contour >= 0 && j.Contour <= geometry.Holes.Count
                          && double.IsFinite(j.X) && double.IsFinite(j.Y))
                          .Select(j => new MicroJoint(j.Contour, j.X, j.Y))]
                    : ImmutableList<MicroJoint>.Empty,
                BridgesSuggested = pd.BridgesSuggested == true,
                LeadStarts = pd.LeadStarts is { Count: > 0 }
                    ? [.. pd.LeadStarts.Where(j => j.Contour >= 0 && j.Contour <= geometry.Holes.Count
                          && double.IsFinite(j.X) && double.IsFinite(j.Y))
                          .Select(j => new MicroJoint(j.Contour, j.X, j.Y))]
                    : ImmutableList<MicroJoint>.Empty,
            };
            partsBuilder.Add(part);
        }

        // Stocks are converted before sheets so that their ids can be checked. A sheet naming an
        // unknown stock aborts the load, whereas a placement naming an unknown part is only
        // dropped.
        var stocks = d.SheetStocks.Select(StockFromDto).ToImmutableList();
        var stockIds = stocks.Select(s => s.Id).ToHashSet();

        var sheetsBuilder = ImmutableList.CreateBuilder<SheetLayout>();
        foreach (var sd in d.Sheets)
        {
            if (!stockIds.Contains(sd.SheetStockId))
                throw new ProjectFormatException(L.T("Plech odkazuje na neexistující typ plechu {0}.", sd.SheetStockId));

            sheetsBuilder.Add(new SheetLayout
            {
                Id = sd.Id,
                SheetStockId = sd.SheetStockId,
                Placements = [.. sd.Placements
                    .Where(pl => partIds.Contains(pl.PartId))
                    .Select(pl => new Placement
                    {
                        Id = pl.Id,
                        PartId = pl.PartId,
                        X = pl.X,
                        Y = pl.Y,
                        AngleDegrees = pl.AngleDegrees,
                        Mirror = ParseEnum(pl.Mirror, MirrorMode.None),
                        Locked = pl.Locked
                    })]
            });
        }

        // Výchozí nastavení doplní hodnoty, které projekt nenese nebo má neplatné.
        var nesting = NestingSettings.Default with
        {
            Strategy = ParseEnum(d.Nesting.Strategy, NestingSettings.Default.Strategy),
            Gravity = ParseEnum(d.Nesting.Gravity, NestingSettings.Default.Gravity),
            StartAtFarSide = d.Nesting.StartAtFarSide,
            TimeLimitSeconds = d.Nesting.TimeLimitSeconds >= -1 ? d.Nesting.TimeLimitSeconds : NestingSettings.Default.TimeLimitSeconds,
            MaxAttempts = Math.Max(0, d.Nesting.MaxAttempts),
            // Neznámé jméno kritéria se tiše přeskočí, duplikáty se odstraní a chybějící
            // výchozí kritéria se připojí na konec.
            Criteria = d.Nesting.Criteria
                .Select(static c => Enum.TryParse<NestingCriterion>(c, out var v) ? (NestingCriterion?)v : null)
                .Where(static c => c.HasValue).Select(static c => c!.Value)
                .Distinct().ToList() is { Count: > 0 } crit
                    ? [.. crit, .. NestingSettings.Default.Criteria.Where(c => !crit.Contains(c))]
                    : NestingSettings.Default.Criteria,
            CriterionWeights = ParseWeights(d.Nesting.CriterionWeights),
            StagnationGenerations = Math.Max(0, d.Nesting.StagnationGenerations),
            Seed = d.Nesting.Seed,
            MaxThreads = Math.Max(0, d.Nesting.MaxThreads),
            SimplifyToleranceMm = d.Nesting.SimplifyToleranceMm >= 0 ? d.Nesting.SimplifyToleranceMm : NestingSettings.Default.SimplifyToleranceMm,
            MaxHeuristicAngles = d.Nesting.MaxHeuristicAngles > 0 ? d.Nesting.MaxHeuristicAngles : NestingSettings.Default.MaxHeuristicAngles,
            KeepLockedPlacements = d.Nesting.KeepLockedPlacements,
            PairParts = d.Nesting.PairParts,
            PartInPart = d.Nesting.PartInPart,
            AutoMirror = d.Nesting.AutoMirror,
            SeparateOrders = d.Nesting.SeparateOrders,
        };

        // Technology spacing, margin and common-line gap are clamped to at least 0. In the nesting
        // settings built above, a time limit below -1 and non-positive heuristic angles fall back
        // to defaults. Criteria keep their first-seen order with unknown names dropped, and
        // missing default criteria are appended, so ["B", "X", "B"] becomes [B, then every other
        // default].
        return new ProjectState
        {
            Name = d.Name,
            Parts = partsBuilder.ToImmutable(),
            SheetStocks = stocks,
            Technology = new TechnologySettings(Math.Max(0, d.Technology.PartSpacingMm), Math.Max(0, d.Technology.SheetMarginMm))
            {
                CommonLineCutting = d.Technology.CommonLineCutting,
                CommonLineGapMm = Math.Max(0, d.Technology.CommonLineGapMm),

            },
            Nesting = nesting,
            Layout = new NestingLayout { Sheets = sheetsBuilder.ToImmutable() },
        };
    }

    /// <summary>
    /// Převede slovník vah kritérií (jméno → váha) na pole indexované hodnotou kritéria.
    /// Neznámá jména, NaN/±Inf a záporné váhy se přeskočí; bez jediné kladné váhy vrací prázdné pole.
    /// </summary>
    internal static ImmutableArray<double> ParseWeights(IReadOnlyDictionary<string, double>? weights)
    {
        // A null or empty dictionary yields an empty array, which means no weights are set.
        if (weights is not { Count: > 0 }) return [];
        // The array spans every criterion value: its length is the largest enum integer plus one,
        // so each valid name has a slot and unnamed slots stay 0.
        var arr = new double[Enum.GetValues<NestingCriterion>().Max(static c => (int)c) + 1];
        var any = false;
        foreach (var (key, val) in weights)
        {
            // Name matching here is case-sensitive, unlike ParseEnum. Zero weights are stored but
            // do not count as a positive weight.
            if (Enum.TryParse<NestingCriterion>(key, out var c) && double.IsFinite(val) && val >= 0)
            {
                arr[(int)c] = val;
                if (val > 0) any = true;
            }
        }
        // For example, {"A": 2, "Bogus": 1, "C": -1} stores only A's 2 and returns the array,
        // while weights that are all zero return an empty array.
        return any ? [.. arr] : [];
    }

    /// <summary>
    /// Matching ignores case, and any text that names no member of T yields the given fallback.
    /// </summary>
    private static T ParseEnum<T>(string value, T fallback) where T : struct, Enum =>
        Enum.TryParse<T>(value, ignoreCase: true, out var r) ? r : fallback;

    /// <summary>Barva ARGB z hexu (volitelně s „#"; šest číslic znamená plně neprůhlednou barvu).</summary>
    private static uint ParseColor(string hex)
    {
        // Blank input gives the default color. TrimStart removes every leading '#'. Six digits get
        // an "FF" alpha prefix, so "#4A90D9" becomes 0xFF4A90D9, while eight digits such as
        // "#80FF0000" keep their own alpha. Unparsable hex also gives the default.
        if (string.IsNullOrWhiteSpace(hex)) return DefaultColorArgb;
        var digits = hex.TrimStart('#');
        if (digits.Length == 6) digits = "FF" + digits;
        return uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb) ? argb : DefaultColorArgb;
    }

    /// <summary>
    /// I/O and permission errors are swallowed so that cleanup in Save never replaces the exception
    /// that caused it.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
