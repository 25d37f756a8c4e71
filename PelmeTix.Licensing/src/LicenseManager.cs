/*
 * Coordinates the stored license file, the local evaluator and the license server. Every change to
 * the file goes through Store, which re-runs Evaluate. Evaluate saves the file and updates Status,
 * and StatusChanged fires only when the status differs. ActivateAsync, CheckOnlineAsync and
 * DeactivateAsync take a one-slot semaphore, so only one of them talks to the server at a time.
 * ReportTrialAsync only tries the semaphore and skips if it is busy. A server reply is kept only
 * after Accept has verified its signed token against the public key and this device.
 */
namespace PelmeTix.Licensing;

/// <summary>Ergebnis einer Lizenzaktion für die UI.</summary>
public sealed record LicenseResult(bool Success, string? ErrorCode = null, string? Message = null)
{
    public static LicenseResult Ok { get; } = new(true);
}

/// <summary>
/// The orchestration layer. Effective status is computed locally (works offline);
/// every ~24h an action re-validates the license online (fail-safe:
/// a real rejection locks immediately, an offline situation runs into the grace
/// period).
/// </summary>
public sealed class LicenseManager
{
    private readonly ILicenseStorage _storage;
    private readonly LicenseClient _client;
    private readonly string _publicKey;
    private readonly string _deviceId, _deviceName, _appVersion;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// This is the in-memory copy of the stored file. Evaluate may replace it with the version the
    /// evaluator returns, for example one with a trial start filled in.
    /// </summary>
    private LicenseFile _file;
    /// <summary>
    /// The gate is not reentrant. StatusChanged handlers run while it is held, so a handler that
    /// awaits another gated method on this manager waits for the gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LicenseStatus Status { get; private set; }

    /// <summary>Quell-URL — der LicenseChecker filtert Online-Checks anderer Quellen über sie.</summary>
    public string ServerUrl => _client.ServerUrl;

    public event EventHandler? StatusChanged;

    public LicenseManager(ILicenseStorage storage, LicenseClient client, string deviceId,
        string deviceName, string appVersion, string? publicKey = null,
        Func<DateTimeOffset>? clock = null)
    {
        _storage = storage;
        _client = client;
        _deviceId = deviceId;
        _deviceName = deviceName;
        _appVersion = appVersion;
        _publicKey = publicKey ?? LicenseConfig.PublicKey;
        // The clock is injectable so tests can control the trial and re-check intervals; by
        // default it returns UTC time.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);

        _file = storage.Load();
        // Construction evaluates right away, which also saves the file through Evaluate.
        Status = Evaluate();
    }

    /// <summary>True when a stored license is due for an online re-validation.</summary>
    public bool NeedsOnlineCheck =>
        _file.Payload is not null &&
        (Status.Mode == LicenseMode.VerificationRequired ||
         _file.LastOnlineCheck is not { } last ||
         _clock() - last > LicenseConfig.OnlineCheckInterval);

    /// <summary>validates the key against the server and stores the signed result.</summary>
    public async Task<LicenseResult> ActivateAsync(string key, CancellationToken ct = default)
    {
        var normalized = LicenseKey.Normalize(key);
        // Keys are normalized before the format check, and malformed keys are rejected without
        // contacting the server.
        if (!LicenseKey.LooksValid(normalized))
            return new LicenseResult(false, "invalid_key");

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var response = await _client.ActivateAsync(
                new LicenseRequest(normalized, _deviceId, _deviceName, _appVersion), ct)
                .ConfigureAwait(false);
            return Accept(response);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Checks the license online (validate). No network → just result of the local status.</summary>
    public async Task<LicenseResult> CheckOnlineAsync(CancellationToken ct = default)
    {
        // A key exists only while the stored token verifies; without one the device is in trial,
        // and Ok is returned without a request.
        var key = CurrentKey;
        if (key is null) return LicenseResult.Ok; // trial — no check needed

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var response = await _client.ValidateAsync(
                new LicenseRequest(key, _deviceId, _deviceName, _appVersion), ct)
                .ConfigureAwait(false);

            // When offline, the file is left untouched and LastOnlineCheck is not advanced, so
            // NeedsOnlineCheck stays true.
            if (response.IsNetworkError)
                return new LicenseResult(false, response.ErrorCode, response.Message);

            // Only the codes in IsFinalRejection remove the license. Other failures, such as
            // "server" or "invalid_request", reach Accept, which returns them without changing the
            // file.
            if (!response.Success && IsFinalRejection(response.ErrorCode))
            {
                Store(_file.WithoutLicense()); // license gone/invalid → back to trial
                return new LicenseResult(false, response.ErrorCode, response.Message);
            }
            return Accept(response);
        }
        finally { _gate.Release(); }
    }

    public async Task<LicenseResult> DeactivateAsync(CancellationToken ct = default)
    {
        var key = CurrentKey;
        if (key is null) return LicenseResult.Ok;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var response = await _client.DeactivateAsync(
                new LicenseRequest(key, _deviceId, _deviceName, _appVersion), ct)
                .ConfigureAwait(false);
            // "not_activated" and "invalid_key" mean the server holds no activation to release, so
            // the local license is removed as if deactivation succeeded.
            if (response.Success ||
                response.ErrorCode is "not_activated" or "invalid_key")
            {
                Store(_file.WithoutLicense());
                return LicenseResult.Ok;
            }
            // On any other failure, network included, the local license stays in place.
            return new LicenseResult(false, response.ErrorCode, response.Message);
        }
        finally { _gate.Release(); }
    }

    public async Task<UpdateCheckResult> CheckForUpdateAsync(
        string? locale = null, string channel = "stable", CancellationToken ct = default)
    {
        var key = CurrentKey;
        // CheckForUpdateAsync neither takes the gate nor writes the file.
        if (key is null)
            return new UpdateCheckResult(UpdateState.Error, null, "not_activated");
        var response = await _client.CheckUpdateAsync(
            new UpdateRequest(key, _deviceId, _appVersion, channel, locale), ct).ConfigureAwait(false);
        if (!response.Success)
            return new UpdateCheckResult(UpdateState.Error, null, response.ErrorCode, response.Message);
        // The signature is verified before any field of the offer is trusted.
        var offer = LicenseVerifier.VerifyPayload(
            response.Payload, response.Signature, _publicKey, LicensingJsonContext.Default.UpdateOffer);
        if (offer is null)
            return new UpdateCheckResult(UpdateState.Error, null, "invalid_signature");
        // The offer must match this product, key, channel and device hash. Duration makes the age
        // check symmetric, so an offer dated too far in the future is rejected just like a stale
        // one.
        if (offer.Product != LicenseConfig.ProductCode ||
            offer.LicenseKey != key ||
            offer.Channel != channel ||
            offer.DeviceHash != DeviceIdentity.DeviceHash(_deviceId) ||
            (_clock() - offer.IssuedAt).Duration() > UpdateDownloader.MaxOfferAge)
            return new UpdateCheckResult(UpdateState.Error, null, "invalid_offer");
        if (!UpdateVersion.IsNewer(offer.Version, _appVersion))
            return new UpdateCheckResult(UpdateState.UpToDate, offer);
        // A newer version is still NotEntitled when updates are not allowed, the URL is missing or the
        // hash is not a valid SHA-256 string.
        var usable = offer.UpdateAllowed && !string.IsNullOrWhiteSpace(offer.DownloadUrl) &&
                     UpdateDownloader.IsSha256(offer.Sha256);
        return new UpdateCheckResult(usable ? UpdateState.Available : UpdateState.NotEntitled, offer);
    }

    /// <summary>
    /// The stored token is re-verified on every read.
    /// </summary>
    public string? CurrentKey => LicenseEvaluator.ValidToken(_file, _publicKey, _deviceId)?.LicenseKey;

    /// <summary>Liest den Zustand neu von der Platte (v. a. für die Einstellungsseite).</summary>
    public LicenseStatus Refresh()
    {
        // Refresh picks up changes written to storage elsewhere; Evaluate saves the file again.
        _file = _storage.Load();
        var previous = Status;
        Status = Evaluate();
        if (Status != previous) StatusChanged?.Invoke(this, EventArgs.Empty);
        return Status;
    }

    /// <summary>Anonyme Aktiv-Meldung für die 30-Tage-Testphase.</summary>
    public async Task ReportTrialAsync(string? locale = null, CancellationToken ct = default)
    {
        try
        {
            if (!LicenseConfig.TrialPingEnabled || Status.Mode != LicenseMode.Trial ||
                _file.TrialStart is not { } start)
                return;

            var now = _clock();
            // Requiring previous <= now means a ping timestamp in the future does not suppress
            // pinging. Example: with a ping at 10:00 yesterday, a call at 09:00 today is 23h later
            // and is skipped, while 10:01 pings.
            if (_file.LastTrialPing is { } previous && previous <= now &&
                now - previous < LicenseConfig.TrialPingInterval)
                return;

            // With a zero timeout the call returns at once when another operation holds the gate,
            // and the ping is dropped rather than queued.
            if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false)) return;
            try
            {
                if (await _client.PingTrialAsync(
                    new TrialPingRequest(_deviceId, start, _appVersion, locale), ct)
                    .ConfigureAwait(false))
                {
                    // LastTrialPing advances only after a successful ping, so a failed ping is
                    // retried on the next call.
                    Store(_file with { LastTrialPing = now });
                }
            }
            finally { _gate.Release(); }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Background reporting must never block the application UI or start flow.
        }
    }

    // --- internals -----------------------------------------------------------

    private static bool IsFinalRejection(string? code) =>
        code is "invalid_key" or "not_activated" or "expired" or "suspended" or "revoked";

    /// <summary>
    /// Accept builds the candidate file first and stores it only if its token verifies, so a bad
    /// signature leaves the previous license and LastOnlineCheck unchanged.
    /// </summary>
    private LicenseResult Accept(ServerResponse response)
    {
        if (!response.Success)
            return new LicenseResult(false, response.ErrorCode, response.Message);

        var updated = _file with
        {
            Payload = response.Payload,
            Signature = response.Signature,
            LastOnlineCheck = _clock()
        };
        if (LicenseEvaluator.ValidToken(updated, _publicKey, _deviceId) is null)
            return new LicenseResult(false, "invalid_signature");

        Store(updated);
        return LicenseResult.Ok;
    }

    private void Store(LicenseFile file)
    {
        _file = file;
        var previous = Status;
        Status = Evaluate();
        if (Status != previous) StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Evaluate runs from the constructor, Refresh and Store, and saves the file on every run, even
    /// when nothing changed.
    /// </summary>
    private LicenseStatus Evaluate()
    {
        var (status, file) = LicenseEvaluator.Evaluate(
            _file, _publicKey, _deviceId, _clock(), LicenseConfig.TrialDays);
        _file = file;
        _storage.Save(file); // persists a potentially new trial start / clock value
        return status;
    }
}
