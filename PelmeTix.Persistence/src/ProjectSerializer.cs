/*
 * Saves a project as a ZIP archive and loads it back. The archive holds indented camelCase
 * project.json, an ASCII geometries.pak text made by GeometryPak, and optionally GoodParts.json.
 * On save, the domain Project is mapped to DTOs and serialized, the geometry is encoded
 * separately, and the archive is built in memory before RecoveryService commits it. On load,
 * project.json is read first, then the geometry is resolved through an alphabet callback, mapped
 * back, applied, and pruned of empty buckets whose tokens were unknown.
 */
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using PelmeTix.Domain;

namespace PelmeTix.Persistence;

// Source-generated JSON metadata: human-editable, AOT-clean. The serializer
// overloads below take a `JsonTypeInfo<ProjectDto>` built from this context.
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(ProjectDto))]
[JsonSerializable(typeof(WarehouseDto))]
internal sealed partial class ProjectJsonContext : JsonSerializerContext;

/// <summary>
/// Saves and loads a project as a single .pelmetix file: ZIP(project.json + geometries.pak).
/// </summary>
public static class ProjectSerializer
{
    /// <summary>
    /// Load and TryReadVersion find entries by these exact names, so renaming one makes existing
    /// files unreadable.
    /// </summary>
    public const string PakEntry = "geometries.pak";
    public const string ProjectEntry = "project.json";
    public const string GoodPartsEntry = "GoodParts.json";

    // Version line of the known label set. Kept as documentation/telemetry;
    // tokens unknown to this build are handled by GeometryPak's unknown-token path.
    public const string KnownVersion = "2.307.2026";

    /// <summary>
    /// Uses the source-generated type info directly, so the context's default escaping applies
    /// rather than the relaxed encoder in DefaultJsonOptions.
    /// </summary>
    public static void Save(Project project, string path) => Save(project, path, DefaultTypeInfo);

    /// <summary>Save using an explicit token alphabet/translate pair.</summary>
    public static void Save(
        Project project,
        string path,
        JsonTypeInfo<ProjectDto> typeInfo,
        Func<string, string>? translate = null,
        AlphabetMap? alphabet = null)
    {
        // Version is always stamped with KnownVersion here, whatever version the project was
        // loaded from.
        var dto = ToDto(project);
        byte[] jsonBytes = JsonSerializer.SerializeToUtf8Bytes(dto, typeInfo);
        // Geometry travels as text outside the JSON; the optional translate and alphabet are
        // passed straight to GeometryPak.
        string geometry = GeometryPak.Encode(project, translate, alphabet);

        SaveZip(path, jsonBytes, geometry);
    }

    /// <summary>Save where some parts have no XML/DXF source: their geometry rides along as
    /// GoodParts.json so on open they land on the GoodParts page instead of being deleted.</summary>
    public static void Save(
        Project project,
        string path,
        string? goodPartsJson,
        Func<string, string>? translate = null,
        AlphabetMap? alphabet = null,
        Random? encodingRandom = null)
    {
        var dto = ToDto(project);
        // Unlike the type-info overload, this one writes with relaxed escaping, so non-ASCII names
        // stay literal in project.json.
        byte[] jsonBytes = JsonSerializer.SerializeToUtf8Bytes(dto, DefaultJsonOptions);
        string geometry = GeometryPak.Encode(project, translate, alphabet, encodingRandom);

        // A null or empty string means no GoodParts.json entry is written at all.
        byte[]? goodPartsBytes = string.IsNullOrEmpty(goodPartsJson) ? null : System.Text.Encoding.UTF8.GetBytes(goodPartsJson);

        SaveZip(path, jsonBytes, geometry, goodPartsBytes);
    }

    private static void SaveZip(string path, byte[] jsonBytes, string geometry, byte[]? goodPartsBytes = null)
    {
        // GetFullPath resolves relative paths first, so a bare file name still yields its working
        // directory to create.
        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Build the archive fully in memory, then commit with a backup + atomic move — a crash
        // mid-save can never leave a corrupted or truncated .pelmetix behind.
        using var buffer = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposal must
        // finish before rewinding, because that is when the ZIP central directory is written.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            WriteEntry(zip, ProjectEntry, jsonBytes);

            // The pak text is stored as ASCII, so the encoder's output must stay within ASCII
            // characters to round-trip.
            byte[] pakBytes = System.Text.Encoding.ASCII.GetBytes(geometry);
            WriteEntry(zip, PakEntry, pakBytes);

            // This guard repeats the empty check, so a caller-supplied empty array also produces
            // no entry.
            if (goodPartsBytes != null && goodPartsBytes.Length > 0)
            {
                WriteEntry(zip, GoodPartsEntry, goodPartsBytes);
            }
        }
        // Rewinds the buffer so CopyTo starts from the first byte rather than the end left by
        // writing.
        buffer.Position = 0;

        // The temporary file sits beside the target, e.g. "a.pelmetix" becomes "a.pelmetix.tmp",
        // so the final move stays on the same volume.
        string tmp = path + ".tmp";
        using (FileStream output = File.Create(tmp))
        {
            buffer.CopyTo(output);
        }

        RecoveryService.SaveRecoverable(path, tmp); // atomic commit + .bak
    }

    /// <summary>
    /// In Create mode a ZipArchive allows only one open entry, so the using disposes the stream
    /// before the caller creates the next entry.
    /// </summary>
    private static void WriteEntry(ZipArchive zip, string name, byte[] data)
    {
        ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        using var stream = entry.Open();
        stream.Write(data);
    }

    public static Project Load(string path)
    {
        // The alphabet string handed back by GeometryPak is wrapped as-is, with no fallback when
        // it is empty.
        Project project = LoadCore(path, alph => new AlphabetMap(alph));
        return project;
    }

    /// <summary>
    /// An empty alphabet from the file falls back to the caller's default. If that default is also
    /// null, a null alphabet string is passed to AlphabetMap.
    /// </summary>
    public static Project Load(string path, AlphabetMap? defaultAlphabet) =>
        LoadCore(path, alph => new AlphabetMap(string.IsNullOrEmpty(alph) ? defaultAlphabet?.Alphabet : alph));

    /// <summary>Load using the alphabet stashed in .pelmetix.local-config.json beside the file.</summary>
    public static Project LoadWithLocalConfig(string path)
    {
        // Local config is looked up in the project file's own directory, not the working
        // directory.
        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        AlphabetMap? alphabet = LocalConfig.AlphabetFor(dir);

        return LoadCore(path, alph => new AlphabetMap(string.IsNullOrEmpty(alph) ? alphabet?.Alphabet : alph));
    }

    /// <summary>
    /// Reads the saved label-set version of a project/session file without loading its
    /// geometry. Returns null when the container or version entry is unreadable, so callers
    /// can fall back to the unversioned-file dialog.
    /// </summary>
    public static string? TryReadVersion(string path)
    {
        try
        {
            // Only project.json is opened; the pak is never touched. Disposing the archive also
            // closes the file stream.
            using var zip = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read);
            ZipArchiveEntry? entry = zip.GetEntry(ProjectEntry);
            if (entry is null)
            {
                return null;
            }

            using Stream stream = entry.Open();
            var dto = JsonSerializer.Deserialize(stream, ProjectJsonContext.Default.ProjectDto);
            return dto?.Version;
        }
        catch
        {
            // Any failure, such as a missing file, a non-ZIP file or malformed JSON, yields null
            // instead of an exception.
            return null;
        }
    }

    private static Project LoadCore(
        string path,
        Func<string, AlphabetMap?> resolveAlphabet,
        Func<string, string>? translate = null)
    {
        // The archive stays open for the whole load, because GeometryPak reads the pak entry from
        // it.
        using var zip = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read);

        ZipArchiveEntry projectEntry = zip.GetEntry(ProjectEntry)
            ?? throw new InvalidDataException($"Missing {ProjectEntry} in {path}.");

        ZipArchiveEntry? pakEntry = zip.GetEntry(PakEntry);
        // A missing pak is tolerated only when a local config file sits beside the project. In
        // that case LoadGeometries receives a null entry.
        if (pakEntry is null && !LocalConfig.HasLocalConfig(Path.GetDirectoryName(Path.GetFullPath(path))))
        {
            // Neither the geometry package nor the local token dictionary is present — the session carries no parts.
            throw new DatabaseMismatchException($"The file contains '{ProjectEntry}' but not '{PakEntry}' and no '{LocalConfig.DefaultFileName}'. Saved session / project may be inconsistent. The session cannot be opened.");
        }

        ProjectDto dto;
        using (Stream stream = projectEntry.Open())
        {
            // A project.json whose content is the JSON literal null deserializes to null and is
            // reported as empty.
            dto = JsonSerializer.Deserialize(stream, ProjectJsonContext.Default.ProjectDto)
                ?? throw new InvalidDataException($"Empty {ProjectEntry}.");
        }

        (IReadOnlyList<PartGeometry> geometries, IReadOnlyList<string> unknownTokens) = GeometryPak.LoadGeometries(
            path,
            pakEntry,
            resolveAlphabet,
            translate);

        // The domain objects are built from the DTO before geometry is applied, so ApplyTo can
        // attach geometries to parts that already exist.
        var project = FromDto(dto);
        GeometryPak.ApplyTo(project, geometries);
        // This must run after ApplyTo, because it inspects vertex counts that only exist once
        // geometry has been applied.
        ClearUnknownTokenBuckets(project, unknownTokens);
        return project;
    }

    // --- Mapping ---------------------------------------------------------------------------

    private static ProjectDto ToDto(Project p) => new()
    {
        Version = KnownVersion,
        Name = p.Name,
        Length = p.Sheet.Length,
        Width = p.Sheet.Width,
        Thickness = p.Sheet.Thickness,
        GrainAngleDeg = p.Sheet.GrainAngleDeg,
        Warehouse = p.Sheet.StockKey is { } key ? new WarehouseDto { Id = key.WarehouseId, Name = key.StockName } : null,
        Parts = p.Parts.Select(ToDto).ToList(),
    };

    /// <summary>
    /// LeadStarts are written without CornerBridge. CutLines become null when empty, so the
    /// WhenWritingNull attribute omits the key.
    /// </summary>
    private static PartDto ToDto(Part part) => new()
    {
        Id = part.Id,
        Name = part.Name,
        Quantity = part.QuantityOrder,
        Priority = part.Priority,
        Color = part.Color,
        Rotation = new RotationDto { Degrees = part.Rotation.Degrees, PivotX = part.Rotation.Pivot.X, PivotY = part.Rotation.Pivot.Y },
        MirrorHorizontal = part.MirrorHorizontal,
        MirrorVertical = part.MirrorVertical,
        Material = part.Material,
        ThicknessMm = part.ThicknessMm,
        Hidden = part.Hidden,
        Locked = part.Locked,
        SourceFile = part.SourceFile,
        Order = part.Order,
        MicroJoints = part.MicroJoints.Select(j => new MicroJointDto { Id = j.Id, X = j.Position.X, Y = j.Position.Y, Manual = j.Manual, CornerBridge = j.CornerBridge }).ToList(),
        BridgesSuggested = part.BridgesSuggested,
        LeadStarts = part.LeadStarts.Select(j => new MicroJointDto { Id = j.Id, X = j.Position.X, Y = j.Position.Y, Manual = j.Manual }).ToList(),
        ToleranceMm = part.ToleranceMm,
        Outer = ToDto(part.Outer),
        Holes = part.Holes.Select(ToDto).ToList(),
        Marking = part.Marking.Select(ToDto).ToList(),
        CutLines = part.CutLines.Count > 0 ? part.CutLines.Select(ToDto).ToList() : null,
    };

    /// <summary>
    /// Each vertex type is stored as its enum name, so renaming a PointType member changes the file
    /// format.
    /// </summary>
    private static ContourDto ToDto(Contour c) =>
        new() { Points = c.Vertices.Select(v => new PointDto { X = v.Position.X, Y = v.Position.Y, Type = v.Type.ToString() }).ToList() };

    /// <summary>
    /// Hand-edited files may contain nulls; the part mapper below coalesces nullable strings and
    /// lists to empty values.
    /// </summary>
    private static Project FromDto(ProjectDto dto) => new(dto.Name)
    {
        Sheet = new Sheet
        {
            Length = dto.Length,
            Width = dto.Width,
            Thickness = dto.Thickness,
            GrainAngleDeg = dto.GrainAngleDeg,
            StockKey = dto.Warehouse is { } w ? new StockReference(w.Id, w.Name) : null,
        },
        Parts = dto.Parts.Select(FromDto).ToList(),
    };

    private static Part FromDto(PartDto dto) => new()
    {
        Id = dto.Id, // stable identity must round-trip (friendly labels, selections)
        Name = dto.Name,
        QuantityOrder = dto.Quantity,
        Priority = dto.Priority,
        Color = dto.Color ?? "",
        Rotation = new PartRotation { Degrees = dto.Rotation.Degrees, Pivot = new Vector2D(dto.Rotation.PivotX, dto.Rotation.PivotY) },
        MirrorHorizontal = dto.MirrorHorizontal,
        MirrorVertical = dto.MirrorVertical,
        Material = dto.Material ?? "",
        ThicknessMm = dto.ThicknessMm,
        Hidden = dto.Hidden,
        Locked = dto.Locked,
        SourceFile = dto.SourceFile ?? "",
        Order = dto.Order ?? "",
        MicroJoints = (dto.MicroJoints ?? []).Select(j => new MicroJoint(j.Id) { Position = new Vector2D(j.X, j.Y), Manual = j.Manual, CornerBridge = j.CornerBridge }).ToList(),
        BridgesSuggested = dto.BridgesSuggested,
        LeadStarts = (dto.LeadStarts ?? []).Select(j => new MicroJoint(j.Id) { Position = new Vector2D(j.X, j.Y), Manual = j.Manual }).ToList(),
        ToleranceMm = dto.ToleranceMm,
        Outer = FromDto(dto.Outer, Contour.Closed),
        Holes = (dto.Holes ?? []).Select(h => FromDto(h, Contour.Closed)).ToList(),
        Marking = (dto.Marking ?? []).Select(m => FromDto(m, Contour.Open)).ToList(),
        CutLines = (dto.CutLines ?? []).Select(c => FromDto(c, Contour.Open)).ToList(),
    };

    /// <summary>
    /// The caller supplies the purpose, so Outer and Holes load as Closed while Marking and
    /// CutLines load as Open, regardless of the file.
    /// </summary>
    private static Contour FromDto(ContourDto dto, Contour.Purpose purpose)
    {
        var contour = new Contour { Purpose = purpose };
        foreach (PointDto p in dto.Points)
        {
            // A missing or unparseable type string, such as "xyz", falls back to PointType.ON
            // instead of failing the load.
            PointType type = Enum.TryParse(p.Type, out PointType parsed) ? parsed : PointType.ON;
            contour.Vertices.Add(new ContourVertex(new Vector2D(p.X, p.Y), type));
        }
        return contour;
    }

    // Drops only the empty contour buckets whose tokens GeometryPak reported as unknown,
    // so junk zero-vertex contours created while loading do not survive the round-trip.
    private static void ClearUnknownTokenBuckets(Project project, IReadOnlyList<string> unknownTokens)
    {
        // Avoids building the set and walking every part in the common case where all tokens were
        // known.
        if (unknownTokens.Count == 0)
        {
            return;
        }

        // Ordinal comparison means tokens differing only in case count as different.
        var tokens = new HashSet<string>(unknownTokens, StringComparer.Ordinal);
        foreach (Part part in project.Parts)
        {
            // The outer bucket is replaced, not removed, because every part keeps an Outer
            // contour.
            if (part.Outer.Vertices.Count == 0
                && tokens.Contains(GeometryPak.Token(0, 0, GeometryPak.GeometryKindContour, part.Order)))
            {
                part.Outer = new Contour();
            }

            // Holes are matched against the contour-kind token built from the part's Order, the
            // same token checked for Outer.
            part.Holes.RemoveAll(x => x.Vertices.Count == 0
                && tokens.Contains(GeometryPak.Token(0, 0, GeometryPak.GeometryKindContour, part.Order)));
            // Marking uses GeometryPak.GetToken with the marking kind rather than the Token
            // overload.
            part.Marking.RemoveAll(x => x.Vertices.Count == 0
                && tokens.Contains(GeometryPak.GetToken(part.Order, GeometryPak.GeometryKindMarking)));
            // Only zero-vertex cut lines whose cut-line token was reported unknown are removed;
            // the others stay.
            part.CutLines.RemoveAll(x => x.Vertices.Count == 0
                && tokens.Contains(GeometryPak.Token(0, 0, GeometryPak.GeometryKindCutLine, part.Order)));
        }
    }

    internal static JsonSerializerOptions DefaultJsonOptions { get; } = CreateDefaultJsonOptions();

    private static JsonSerializerOptions CreateDefaultJsonOptions()
    {
        JsonTypeInfo<ProjectDto> info = ProjectJsonContext.Default.ProjectDto;
        JsonSerializerOptions options = new(info.Options);
        options.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
        info.MakeReadOnly();
        return options;
    }

    /// <summary>The explicit source-generation metadata, for the Save overload that takes type info.</summary>
    public static JsonTypeInfo<ProjectDto> DefaultTypeInfo => ProjectJsonContext.Default.ProjectDto;
}
