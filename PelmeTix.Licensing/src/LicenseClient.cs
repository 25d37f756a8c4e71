/*
 * Sends license, update and trial-ping requests as JSON POSTs to the license server's /api/v1/
 * routes and turns each reply into a ServerResponse. ActivateAsync, ValidateAsync, DeactivateAsync
 * and CheckUpdateAsync all go through PostAsync. PostAsync reads the reply envelope into Body and
 * maps HTTP status and transport exceptions to error codes. An unreachable server and rate
 * limiting both come back as the code "network". PingTrialAsync is separate: it reports only
 * whether the request succeeded and ignores the reply body.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace PelmeTix.Licensing;

/// <summary>
/// API response. A <c>network</c> error means the server could not be reached
/// (offline) — the caller decides whether that’s acceptable (grace period).
/// </summary>
public sealed record ServerResponse(
    bool Success, string? Payload, string? Signature, string? ErrorCode, string? Message)
{
    /// <summary>
    /// Only the code "network" counts as offline; PostAsync sets it for transport exceptions and
    /// for HTTP 429.
    /// </summary>
    public bool IsNetworkError => ErrorCode == "network";
}

/// <summary>HTTP client for the license server.</summary>
public sealed class LicenseClient
{
    private readonly HttpClient _http;
    private readonly string _serverUrl;

    public LicenseClient(HttpClient http, string serverUrl)
    {
        _http = http;
        _serverUrl = serverUrl.TrimEnd('/');
    }

    /// <summary>Quell-URL des Lizenzservers.</summary>
    public string ServerUrl => _serverUrl;

    public Task<ServerResponse> ActivateAsync(LicenseRequest request, CancellationToken ct = default)
        => PostAsync("licenses/activate", request, LicensingJsonContext.Default.LicenseRequest, ct);

    public Task<ServerResponse> ValidateAsync(LicenseRequest request, CancellationToken ct = default)
        => PostAsync("licenses/validate", request, LicensingJsonContext.Default.LicenseRequest, ct);

    public Task<ServerResponse> DeactivateAsync(LicenseRequest request, CancellationToken ct = default)
        => PostAsync("licenses/deactivate", request, LicensingJsonContext.Default.LicenseRequest, ct);

    public Task<ServerResponse> CheckUpdateAsync(UpdateRequest request, CancellationToken ct = default)
        => PostAsync("updates/check", request, LicensingJsonContext.Default.UpdateRequest, ct);

    /// <summary>Reports an active trial without sensitive user data. Network failures never affect the app.</summary>
    public async Task<bool> PingTrialAsync(TrialPingRequest request, CancellationToken ct = default)
    {
        try
        {
            // A bad base URL throws UriFormatException here, which the catch below turns into
            // false.
            using var message = new HttpRequestMessage(HttpMethod.Post,
                new Uri(_serverUrl + "/api/v1/trials/ping"))
            {
                Content = JsonContent.Create(request, LicensingJsonContext.Default.TrialPingRequest)
            };
            using var response = await _http.SendAsync(message, ct).ConfigureAwait(false);
            // Only the status code matters; the reply body is never read.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Every exception except OutOfMemoryException, cancellation included, ends up as
            // false, so a failed ping never reaches the caller as an exception.
            return false;
        }
    }

    private async Task<ServerResponse> PostAsync<T>(string path, T request,
        JsonTypeInfo<T> typeInfo, CancellationToken ct)
    {
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post,
                new Uri(_serverUrl + "/api/v1/" + path))
            {
                Content = JsonContent.Create(request, typeInfo)
            };
            // Direkt am Request (Content-Type: json setzt JsonContent dort schon selbst).
            message.Headers.Accept.ParseAdd("application/json");

            using var response = await _http.SendAsync(message, ct).ConfigureAwait(false);
            // The body is read whatever the status, because error replies also carry error and
            // message fields.
            var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            Body? body = null;
            // Empty or non-JSON bodies leave body null instead of throwing, so the status-code
            // mapping below still applies.
            try { body = JsonSerializer.Deserialize(raw, LicensingJsonContext.Default.Body); }
            catch (JsonException) { /* unparseable */ }

            // Success needs both a 2xx status and a parsed envelope. A 200 with an unparseable
            // body falls through to the last return as ("server", "HTTP 200"). The server's status
            // field is carried in the Message slot.
            if (response.IsSuccessStatusCode && body is not null)
                return new ServerResponse(true, body.Payload, body.Signature, null, body.Status);

            if (response.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity)
                return new ServerResponse(false, null, null, "invalid_request", body?.Message);

            // Rate limiting is reported as "network", so callers treat it like being offline
            // rather than like a rejection.
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                return new ServerResponse(false, null, null, "network", body?.Message);

            // The server's own error code wins when present; otherwise the result is "server" with
            // the numeric status, e.g. "HTTP 503".
            return new ServerResponse(false, null, null,
                body?.Error ?? "server", body?.Message ?? $"HTTP {(int)response.StatusCode}");
        }
        catch (Exception ex)
            when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
        {
            // This also catches TaskCanceledException, which HttpClient raises on timeout, so a
            // timeout reads as offline.
            return new ServerResponse(false, null, null, "network", ex.Message);
        }
    }

    /// <summary>Antwort-Hülle des Servers: <c>{ payload, signature, status, error, message }</c>.</summary>
    internal sealed class Body
    {
        [JsonPropertyName("payload")] public string? Payload { get; set; }
        [JsonPropertyName("signature")] public string? Signature { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }
}

/// <summary>Request body (snake_case per the server API).</summary>
public sealed record LicenseRequest(
    [property: JsonPropertyName("license_key")] string LicenseKey,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("device_name")] string DeviceName,
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("product")] string Product = LicenseConfig.ProductCode);
