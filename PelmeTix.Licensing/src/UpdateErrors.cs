/*
 * Holds the string failure codes UpdateDownloader puts in its results, plus the UpdateState
 * values; Network has the same text as LicenseErrors.Network.
 */
namespace PelmeTix.Licensing;

public static class UpdateErrors
{
    public const string InvalidOffer = "invalid_offer";
    public const string InsecureUrl = "insecure_url";
    public const string Network = "network";
    public const string Io = "io";
    public const string SizeMismatch = "size_mismatch";
    public const string HashMismatch = "hash_mismatch";
}

public enum UpdateState
{
    UpToDate,
    Available,
    NotEntitled,
    Error,
}
