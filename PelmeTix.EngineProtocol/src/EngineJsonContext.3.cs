using System.Text.Json.Serialization;

namespace PelmeTix.EngineProtocol;

[JsonSerializable(typeof(EngineRequest))]
[JsonSerializable(typeof(EngineMessage))]
[JsonSerializable(typeof(LayoutDto))]
internal sealed partial class EngineJsonContext : JsonSerializerContext
{
}
