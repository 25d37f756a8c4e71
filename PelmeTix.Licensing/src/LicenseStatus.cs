/*
 * Holds the evaluated mode, the verified token if any, and the trial days left.
 */
namespace PelmeTix.Licensing;

public enum LicenseMode { Licensed, Trial, TrialExpired, Expired, Suspended, VerificationRequired }

public sealed record LicenseStatus(LicenseMode Mode, LicenseToken? Token, int TrialDaysLeft)
{
    /// <summary>
    /// Export is allowed only in Trial or Licensed mode.
    /// </summary>
    public bool CanExport => Mode is LicenseMode.Trial or LicenseMode.Licensed;
    public bool HasLicense => Token is not null;
}
