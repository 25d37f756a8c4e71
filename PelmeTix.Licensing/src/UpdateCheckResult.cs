/*
 * Carries an update check's outcome state, with an optional offer, error code and message.
 */
namespace PelmeTix.Licensing;

public sealed record UpdateCheckResult(
    UpdateState State,
    UpdateOffer? Offer = null,
    string? ErrorCode = null,
    string? Message = null);
