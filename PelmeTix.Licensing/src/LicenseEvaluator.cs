/*
 * Works out the license mode for a stored license file and returns a copy with updated tracking
 * times. A verified token for this product and device sets the mode from its status, expiry and
 * offline deadline. Without such a token, the trial window counted from the first-run time
 * applies.
 */
using System.Security.Cryptography;

namespace PelmeTix.Licensing;

public static class LicenseEvaluator
{
    public static (LicenseStatus Status, LicenseFile File) Evaluate(
        LicenseFile file, string publicKey, string deviceId, DateTimeOffset now, int trialDays = 30)
    {
        // A LastSeen more than a day after now counts as a clock set back, e.g. LastSeen day 10
        // and now day 8.
        bool clockBack = file.LastSeen is { } ls && now < ls - TimeSpan.FromDays(1);
        LicenseFile hardened = file with { TrialStart = file.TrialStart ?? now, LastSeen = file.LastSeen is { } f && f > now ? f : now };

        var valid = ValidToken(file, publicKey, deviceId);
        if (valid is not null)
        {
            var mode = valid.Status is "suspended" or "revoked" ? LicenseMode.Suspended :
                (valid.Status != "active" || (valid.ExpiresAt is { } e && e <= now)) ? LicenseMode.Expired :
                (valid.OfflineUntil <= now || clockBack) ? LicenseMode.VerificationRequired : LicenseMode.Licensed;
            return (new LicenseStatus(mode, valid, 0), hardened);
        }

        var trialStart = hardened.TrialStart!.Value;
        // With 30 trial days and a start 2.5 days ago, this gives 30 - 2 = 28.
        int left = clockBack || trialStart > now + TimeSpan.FromDays(1) ? 0
                   : trialDays - (int)Math.Floor((now - trialStart).TotalDays);
        left = Math.Clamp(left, 0, trialDays);
        return (new LicenseStatus(left > 0 ? LicenseMode.Trial : LicenseMode.Expired, null, left), hardened);
    }

    internal static LicenseToken? ValidToken(LicenseFile file, string publicKey, string deviceId)
    {
        var token = LicenseVerifier.Verify(file.Payload, file.Signature, publicKey);
        if (token is null || token.Product != "SRSANEST") return null;
        return string.Equals(token.DeviceHash, DeviceIdentity.DeviceHash(deviceId), StringComparison.OrdinalIgnoreCase) ? token : null;
    }
}
