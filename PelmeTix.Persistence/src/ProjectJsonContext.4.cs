using System.Text.Json.Serialization;

namespace PelmeTix.Persistence;

[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(ProjectDto))]
[JsonSerializable(typeof(WarehouseDto))]
internal sealed partial class ProjectJsonContext : JsonSerializerContext;
