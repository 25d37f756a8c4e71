using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace PelmeTix.Persistence;

/// <summary>
/// Reads and writes nesting projects as gzip-compressed JSON. The on-disk schema is
/// described by the <see cref="ProjectDto"/> family of records; this class is the
/// only place that knows how those DTOs map onto the domain's
/// <see cref="Project"/> aggregate and back.
/// </summary>
public static class ProjectSerializer
{
    /// <summary>JSON settings rooted in <see cref="ProjectJsonContext"/>, using the
    /// source-generated metadata for all project DTO types.</summary>
    private static readonly JsonSerializerOptions PretOptions;

    static ProjectSerializer()
    {
        // PropertyNameCaseInsensitive=true keeps compatibility with files that used
        // a different casing for property names.
        PretOptions = new JsonSerializerOptions
        {
            TypeInfoResolver = ProjectJsonContext.Default,
            PropertyNameCaseInsensitive = true,
        };
    }

    /// <summary>
    /// Serialise a project to <paramref name="path"/> as gzipped UTF-8 JSON. The
    /// file is self-contained: it embeds the sheet stock catalogue and every part
    /// referenced by any nesting, so recipients can open it without having the
    /// source stock provinces or part library on hand.
    /// </summary>
    public static void Save(Project project, string path)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(path);

        var dto = ProjectMapper.ToDto(project);
        // Serialisation finishes before File.Create truncates the target, so a failure here leaves
        // the previous file as it was.
        var json = JsonSerializer.Serialize(dto, PretOptions);
        // Disposal runs in reverse order: the writer flushes into gzip, gzip writes its trailer,
        // then the file closes.
        using var file = File.Create(path);
        using var gzip = new GZipStream(file, CompressionLevel.Optimal);
        using var writer = new StreamWriter(gzip);
        writer.Write(json);
    }

    /// <summary>
    /// Read a gzipped UTF-8 JSON project written by <see cref="Save"/>. The returned
    /// project carries its own copies of all parts and stock, so the caller can
    /// replace whatever it had loaded before.
    ///
    /// Raises <see cref="ProjectFormatException"/> on malformed input through two paths:
    /// <list type="bullet">
    ///   <item>JSON parser fails (invalid syntax) → <see cref="JsonException" /> wrapped as
    ///         a user-facing format error.</item>
    ///   <item>JSON parses but validation in <see cref="ProjectMapper.ToDomain"/>
    ///         rejects the content with an <see cref="ArgumentException"/>, which is
    ///         wrapped here too so callers get one catch clause.</item>
    /// </list>
    /// GZIP layer errors (corrupt archive, bad header) still surface as
    /// <see cref="InvalidDataException"/> and are intentionally NOT wrapped.
    /// </summary>
    public static Project Load(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        // Only a ".pelmetix" path is unpacked by ProjectArchive, with the extension compared
        // case-insensitively; any other path is opened directly as the gzip stream.
        var (primary, legacyFiles) = path.EndsWith(".pelmetix", StringComparison.OrdinalIgnoreCase)
            ? ProjectArchive.Read(path)
            : (path, []);
        // Disposing the tuple item releases whatever ProjectArchive.Read handed back once the
        // primary stream has been read; for a plain path it is an empty collection and disposing
        // it does nothing.
        using (legacyFiles)
        using (var file = File.OpenRead(primary))
        using (var gzip = new GZipStream(file, CompressionMode.Decompress))
        using (var reader = new StreamReader(gzip))
        {
            // The whole payload is read before the try block, so gzip and IO errors escape
            // unwrapped, as the summary states.
            var json = reader.ReadToEnd();
            try
            {
                // Resolving the type info through PretOptions keeps the case-insensitive setting;
                // a literal "null" document deserialises to null and is reported as an empty
                // project.
                var dto = JsonSerializer.Deserialize(json, PretOptions.GetTypeInfo(typeof(ProjectDto)) as JsonTypeInfo<ProjectDto>)
                    ?? throw new ProjectFormatException("Project file is empty.");
                return ProjectMapper.ToDomain(dto);
            }
            catch (JsonException ex)
            {
                throw new ProjectFormatException(
                    $"Project file is not valid JSON: {ex.Message}", ex);
            }
            catch (ArgumentException ex)
            {
                throw new ProjectFormatException(
                    $"Project file content is invalid: {ex.Message}", ex);
            }
        }
    }
}

// Wrapped exception so callers can catch a single type instead of importing
// JsonException or juggling validation errors. The JSON parse and validation
// layers both surface through here.
public sealed class ProjectFormatException : Exception
{
    public ProjectFormatException(string message) : base(message)
    {
    }

    public ProjectFormatException(string message, Exception inner) : base(message, inner)
    {
    }
}
