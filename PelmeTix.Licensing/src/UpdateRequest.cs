/*
 * Describes the update request payload sent as JSON, with a default product string used when the
 * caller gives none. The record is positional, but each property is declared again so it can carry
 * a snake_case JSON name.
 */
using System.Text.Json.Serialization;

namespace PelmeTix.Licensing;

public sealed record UpdateRequest(
    string LicenseKey,
    string DeviceId,
    string AppVersion,
    string Channel,
    string Locale,
    string Product = "SRSANEST")
{
    /// <summary>
    /// Redeclaring a positional parameter as an init property set from that parameter replaces the
    /// generated property, so attributes can be attached while the constructor still fills it.
    /// </summary>
    [JsonPropertyName("license_key")] public string LicenseKey { get; init; } = LicenseKey;
    [JsonPropertyName("device_id")]   public string DeviceId   { get; init; } = DeviceId;
    [JsonPropertyName("app_version")] public string AppVersion { get; init; } = AppVersion;
    [JsonPropertyName("channel")]     public string Channel    { get; init; } = Channel;
    [JsonPropertyName("locale")]      public string Locale     { get; init; } = Locale;
    [JsonPropertyName("product")]     public string Product    { get; init; } = Product;
}
