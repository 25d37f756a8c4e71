using System;
using System.Text.Json.Serialization;

namespace PelmeTix.Licensing;

// Trial heartbeat request body. Fields are init-only properties
// → record positional params; the [JsonPropertyName] attributes
// are the public wire format, so never rename them without changing
// the server side as well.
public sealed record TrialPingRequest(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("trial_started_at")] DateTimeOffset TrialStartedAt,
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("locale")] string Locale);
