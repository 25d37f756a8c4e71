/*
 * Holds the persisted license state, which is the signed token pair and several timestamps.
 * WithoutLicense clears the token and its online-check time but keeps the trial and last-seen
 * data.
 */
namespace PelmeTix.Licensing;

using System;
using System.Text.Json.Serialization;

public sealed record LicenseFile
{
    public string? Payload { get; init; }
    public string? Signature { get; init; }
    public DateTimeOffset? LastOnlineCheck { get; init; }
    public DateTimeOffset? TrialStart { get; init; }
    public DateTimeOffset? LastTrialPing { get; init; }
    public DateTimeOffset? LastSeen { get; init; }

    public LicenseFile WithoutLicense() => this with { Payload = null, Signature = null, LastOnlineCheck = null };
}
