using System.Text.Json.Serialization;

namespace PelmeTix.Persistence;

[JsonSerializable(typeof(ProjectDto))]
[JsonSerializable(typeof(WarehouseDto))]
[JsonSourceGenerationOptions(WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal sealed partial class ProjectJsonContext : JsonSerializerContext;
