/*
 * Holds the outcome of an update check: a state, an optional verified offer, and an error code and
 * message.
 */
namespace PelmeTix.Licensing;

/// <summary>Ergebnis von <see cref="LicenseManager.CheckForUpdateAsync"/>.</summary>
public enum UpdateState { UpToDate, Available, Blocked, Error }
public sealed record UpdateCheckResult(UpdateState State, UpdateOffer? Offer, string? ErrorCode = null, string? Message = null);
