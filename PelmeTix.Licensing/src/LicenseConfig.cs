using System.Reflection;

namespace PelmeTix.Licensing;

/// <summary>
/// Build-time values, baked into the app: default server URL and (when set)
/// the production public key injected by CI via the assembly metadata
/// attributes <c>LicenseServerUrl</c> and <c>LicensePublicKey</c>
/// (<c>-p:LicenseServerUrl=… /p:LicensePublicKey=…</c>). Fallbacks cover
/// local development — without a key the dev key is used.
/// </summary>
public static class LicenseConfig
{
    public const string ProductCode = "ALVOVIK";

    private const string DevelopmentPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEcIHUaF0Db6WYNN/8Fd89cS2XF1bPqLetlKiwwMz3ZhZyRAKI3/04ugS4HSN2qtgsCKLe3DW3RtHkx2GnwhBrRg==";

    /// <summary>Trial length in days. Source of truth for first-run, docs and sales copy.</summary>
    public const int TrialDays = 30;

    private static string? BuildValue(string key)
    {
        // Only assembly metadata on this library's assembly is searched; the first matching
        // non-blank value wins.
        foreach (var attribute in typeof(LicenseConfig).Assembly
            .GetCustomAttributes(typeof(AssemblyMetadataAttribute), inherit: false))
        {
            if (attribute is AssemblyMetadataAttribute metadata &&
                metadata.Key == key &&
                !string.IsNullOrWhiteSpace(metadata.Value))
            {
                // Values are trimmed, so whitespace in a CI property does not end up in the URL or
                // key.
                return metadata.Value.Trim();
            }
        }
        return null;
    }

    /// <summary>True only for a release build that was explicitly signed with the
    /// private production key. CI MUST verify this before publishing an installer.</summary>
    public static bool HasProductionKey => BuildValue("LicensePublicKey") is not null;

    /// <summary>Anonyme Aktiv-Meldung der Testphase. Opt-out via Umgebungsvariable.</summary>
    public static bool TrialPingEnabled =>
        Environment.GetEnvironmentVariable("ALVOVIK_TRIAL_PING") != "0";
    /// <summary>
    /// Effektive Basis-URL: der konfigurierte Wert (getrimmt) oder, falls leer,
    /// <see cref="DefaultServerUrl"/> — jeweils ohne abschließenden Schrägstrich.
    /// </summary>
    public static string ServerUrl(string? configured)
    {
        var raw = string.IsNullOrWhiteSpace(configured) ? DefaultServerUrl : configured.Trim();
        var url = raw.TrimEnd('/');
        return url;
    }

    /// <summary>
    /// Canonical origin, injected in release builds. Kept as a fallback for local
    /// development only; it is never used as the active lookup endpoint when an
    /// explicit LicenseService:ServerUrl is configured at runtime.
    /// </summary>
    public static string DefaultServerUrl { get; } = BuildValue("LicenseServerUrl") ?? "https://alvovik.example";

    /// <summary>
    /// Resolved once at type initialization; changing metadata later has no effect within a running
    /// process.
    /// </summary>
    public static string PublicKey { get; } = BuildValue("LicensePublicKey") ?? DevelopmentPublicKey;

    /// <summary>How often a fresh server re-validation is required (without explicit action).</summary>
    public static readonly TimeSpan OnlineCheckInterval = TimeSpan.FromDays(1);
    public static readonly TimeSpan TrialPingInterval = TimeSpan.FromDays(1);

}
