/*
 * Reports whether an update download succeeded, with the saved file path or an error code.
 */
namespace PelmeTix.Licensing;

public sealed record UpdateDownloadResult(
    bool Success,
    string? FilePath = null,
    string? ErrorCode = null);
