namespace PelmeTix.Licensing;

/// Stable wire error codes.
public static class LicenseErrors
{
    public const string InvalidKey = "invalid_key";
    public const string DeviceLimit = "device_limit";
    public const string Expired = "expired";
    public const string Suspended = "suspended";
    public const string Revoked = "revoked";
    public const string NotStarted = "not_started";
    public const string NotActivated = "not_activated";
    public const string DeviceLocked = "device_locked";
    public const string Network = "network";
    public const string InvalidSignature = "invalid_signature";
    public const string InvalidRequest = "invalid_request";
    public const string Server = "server";
}

// LicenseMode is built from LicenseStatus.cs; this is a repeat of it.
#if LICENSE_CONSTANTS_MODE
public enum LicenseMode
{
    Licensed,
    Trial,
    TrialExpired,
    Expired,
    Suspended,
    /// <summary>
    /// Distinct from Expired and Suspended: the license state could not be confirmed.
    /// </summary>
    VerificationRequired,
}
#endif
