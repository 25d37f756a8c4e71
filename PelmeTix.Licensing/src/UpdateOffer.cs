/*
 * Holds an update offer read from JSON, where each property is mapped to a snake_case name through
 * JsonPropertyName. String fields default to empty and Changelog to an empty array, so fields
 * absent from the JSON leave non-null values, while nullable fields stay null when missing.
 */
using System.Text.Json.Serialization;

namespace PelmeTix.Licensing;

public sealed record UpdateOffer
{
    [JsonPropertyName("license_key")]     public string LicenseKey    { get; init; } = "";
    [JsonPropertyName("product")]         public string Product       { get; init; } = "";
    /// <summary>
    /// Falls back to "stable" when the JSON omits the channel.
    /// </summary>
    [JsonPropertyName("channel")]         public string Channel       { get; init; } = "stable";
    [JsonPropertyName("version")]         public string Version       { get; init; } = "";
    [JsonPropertyName("released_at")]     public string ReleasedAt    { get; init; } = "";
    /// <summary>
    /// Stays false when omitted, since a missing field keeps the bool default.
    /// </summary>
    [JsonPropertyName("update_allowed")]  public bool   UpdateAllowed { get; init; }
    [JsonPropertyName("reason")]          public string? Reason       { get; init; }
    [JsonPropertyName("download_url")]    public string? DownloadUrl  { get; init; }
    [JsonPropertyName("sha256")]          public string? Sha256       { get; init; }
    [JsonPropertyName("size")]            public long?   Size         { get; init; }
    [JsonPropertyName("changelog")]       public string[] Changelog   { get; init; } = System.Array.Empty<string>();
    [JsonPropertyName("device_hash")]     public string? DeviceHash   { get; init; }
    /// <summary>
    /// Stays DateTimeOffset.MinValue when absent from the JSON.
    /// </summary>
    [JsonPropertyName("issued_at")]       public System.DateTimeOffset IssuedAt { get; init; }
}
