using System.Text.Json.Serialization;

namespace PelmeTix.Persistence;

/// <summary>
/// Source-generated System.Text.Json context voor het project-formaat
/// (Project + Warehouse).
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(ProjectDto))]
[JsonSerializable(typeof(WarehouseDto))]
internal sealed partial class ProjectJsonContext : JsonSerializerContext
{
}
