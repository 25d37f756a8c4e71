using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelmeTix.Licensing;

// Source-generated JSON serializer context. Avoids System.Text.Json's
// default reflection-based serializer, so LicenseFile can be read and
// written when reflection metadata has been trimmed away.
//
// The JsonSerializableAttribute below makes the generator emit
// LicenseFileJsonContext.Default.LicenseFile with all property
// metadata, ctor binding and a serialize fast path, with no
// reflection.
//
// The DateTimeOffset, nullable DateTimeOffset and string type infos are
// picked up from the C# property types (LicenseFile's
// LastOnlineCheck / TrialStart / LastTrialPing / LastSeen are
// DateTimeOffset?).
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(LicenseFile))]
internal sealed partial class LicenseFileJsonContext : JsonSerializerContext;
