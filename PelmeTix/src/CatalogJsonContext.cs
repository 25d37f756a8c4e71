namespace PelmeTix;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Source generated JSON metadata for the translation catalogs.
/// </summary>
[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class CatalogJsonContext : JsonSerializerContext
{
}
