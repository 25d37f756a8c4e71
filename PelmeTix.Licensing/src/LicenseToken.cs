/*
 * Target type for the verified license payload. The attributes map snake_case JSON keys to these
 * properties.
 */
namespace PelmeTix.Licensing;

using System.Text.Json.Serialization;

/// <summary>Signed payload returned by the licensing server.</summary>
public sealed record LicenseToken
{
    /// <summary>
    /// String properties default to empty, so a missing key yields "" rather than null.
    /// </summary>
    [JsonPropertyName("license_key")] public string LicenseKey { get; init; } = "";
    [JsonPropertyName("product")] public string Product { get; init; } = "";
    [JsonPropertyName("type")] public string Type { get; init; } = "";
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("licensee")] public string? Licensee { get; init; }
    /// <summary>
    /// Missing numeric or boolean keys leave 0 or false.
    /// </summary>
    [JsonPropertyName("max_devices")] public int MaxDevices { get; init; }
    [JsonPropertyName("devices_used")] public int DevicesUsed { get; init; }
    [JsonPropertyName("device_locked")] public bool DeviceLocked { get; init; }
    [JsonPropertyName("starts_at")] public DateTimeOffset? StartsAt { get; init; }
    [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAt { get; init; }
    [JsonPropertyName("updates_until")] public DateTimeOffset? UpdatesUntil { get; init; }
    [JsonPropertyName("device_hash")] public string? DeviceHash { get; init; }
    /// <summary>
    /// These two are not nullable, so an absent key leaves default(DateTimeOffset), the minimum
    /// value.
    /// </summary>
    [JsonPropertyName("issued_at")] public DateTimeOffset IssuedAt { get; init; }
    [JsonPropertyName("offline_until")] public DateTimeOffset OfflineUntil { get; init; }
}
