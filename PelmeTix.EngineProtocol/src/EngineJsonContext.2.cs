using System.Text.Json.Serialization;

namespace PelmeTix.EngineProtocol;

/// <summary>
/// Source-generated serializer context for the engine protocol. Lets the engine and its
/// client deserialize without reflection.
/// </summary>
[JsonSerializable(typeof(EngineRequest))]
[JsonSerializable(typeof(EngineMessage))]
[JsonSerializable(typeof(LayoutDto))]
internal sealed partial class EngineJsonContext : JsonSerializerContext;
