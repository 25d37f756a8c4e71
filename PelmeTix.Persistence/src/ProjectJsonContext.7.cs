using System.Text.Json.Serialization;

namespace PelmeTix.Persistence;

/// <summary>
/// Source-generated JsonSerializer context for the project and warehouse DTOs.
/// Metadata is built at compile time from the attributes below, so no runtime
/// reflection is needed to serialise or deserialise these types.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(ProjectDto))]
[JsonSerializable(typeof(WarehouseDto))]
internal sealed partial class ProjectJsonContext : JsonSerializerContext;
