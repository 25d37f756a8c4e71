/*
 * Downloads an update installer over HTTPS, streaming it into a ".part" file while hashing it,
 * then checks the size and SHA-256 against the offer before moving it into place. If a valid final
 * file already exists, it is reused and nothing is fetched. HTTP, timeout and IO failures come
 * back as an UpdateDownloadResult carrying an UpdateErrors code instead of an exception. The only
 * state is the injected HttpClient.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace PelmeTix.Licensing;

/// <summary>Downloads and SHA-256-verifies an installer offer.</summary>
public sealed class UpdateDownloader
{
    // Command line for a silent install that closes the running app and relaunches it.
    public const string InstallerArguments =
        "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RELAUNCH=1";

    /// <summary>
    /// Supplied by the caller and never disposed here, so one client can be shared.
    /// </summary>
    private readonly HttpClient _http;

    /// Offers older than this are considered stale.
    public static readonly TimeSpan MaxOfferAge = TimeSpan.FromDays(2);

    public UpdateDownloader(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// Requires exactly 64 hex digits in either case; null fails the pattern match.
    /// </summary>
    public static bool IsSha256(string text) =>
        text is { Length: 64 } && text.All(Uri.IsHexDigit);

    public static string FileNameFor(UpdateOffer offer)
    {
        // Keeps ASCII letters, digits, '-' and '.', so "2.1.0 beta/3" becomes "2.1.0beta3". A
        // version with nothing left falls back to "new".
        var safeVersion = new string(offer.Version
            .Where(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.')
            .ToArray());
        return $"SRSANEST-update-{(safeVersion.Length == 0 ? "new" : safeVersion)}.exe";
    }

    public static async Task<bool> VerifyFileAsync(string path, string expectedSha256, long? size,
        CancellationToken ct = default)
    {
        try
        {
            var info = new FileInfo(path);
            // The length is compared only when a positive size is given; a null or zero size skips
            // that check.
            if (!info.Exists || (size is > 0 && info.Length != size))
            {
                return false;
            }
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 81920, useAsync: true);
            var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
            // The comparison ignores case because callers may pass an upper-case expected hash.
            return string.Equals(Convert.ToHexStringLower(hash), expectedSha256,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file counts as unverified, so DownloadAsync falls through to a fresh
            // download.
            return false;
        }
    }

    /// Downloads to a ".part" file, verifies SHA-256 (and size when known), then
    /// replaces the final artifact.
    public async Task<UpdateDownloadResult> DownloadAsync(UpdateOffer offer, string directory,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The offer is validated before any disk or network access.
        if (!offer.UpdateAllowed || string.IsNullOrWhiteSpace(offer.DownloadUrl) ||
            !IsSha256(offer.Sha256))
        {
            return new UpdateDownloadResult(false, null, UpdateErrors.InvalidOffer);
        }
        if (!Uri.TryCreate(offer.DownloadUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
        {
            return new UpdateDownloadResult(false, null, UpdateErrors.InsecureUrl);
        }

        // Lower-cased so the ordinal comparison with ToHexStringLower output matches.
        var expected = offer.Sha256.ToLowerInvariant();
        var finalPath = Path.Combine(directory, FileNameFor(offer));
        var partPath = finalPath + ".part";

        try
        {
            Directory.CreateDirectory(directory);

            // An already verified file is returned at once with full progress.
            if (await VerifyFileAsync(finalPath, expected, offer.Size, ct).ConfigureAwait(false))
            {
                progress?.Report(1.0);
                return new UpdateDownloadResult(true, finalPath, null);
            }

            // ResponseHeadersRead lets the body stream to disk instead of being buffered in
            // memory.
            using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return new UpdateDownloadResult(false, null, UpdateErrors.Network);
            }

            // The total falls back from Content-Length to offer.Size, and then to 0, which
            // suppresses progress reports. For example, 50 MB done of 200 MB reports 0.25.
            var total = response.Content.Headers.ContentLength ?? offer.Size ?? 0L;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long done = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var target = new FileStream(partPath, FileMode.Create, FileAccess.Write,
                FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    // Hashing the same bytes as they are written avoids reading the file a second
                    // time.
                    hash.AppendData(buffer, 0, read);
                    done += read;
                    if (total > 0)
                    {
                        progress?.Report(Math.Min(1.0, (double)done / total));
                    }
                }
            }

            if (offer.Size is > 0 && done != offer.Size)
            {
                TryDelete(partPath);
                return new UpdateDownloadResult(false, null, UpdateErrors.SizeMismatch);
            }

            var actual = Convert.ToHexStringLower(hash.GetHashAndReset());
            if (!string.Equals(actual, expected, StringComparison.Ordinal))
            {
                TryDelete(partPath);
                return new UpdateDownloadResult(false, null, UpdateErrors.HashMismatch);
            }

            // Overwriting replaces a final file that failed verification earlier.
            File.Move(partPath, finalPath, overwrite: true);
            progress?.Report(1.0);
            return new UpdateDownloadResult(true, finalPath, null);
        }
        catch (Exception ex) when (ex is HttpRequestException
            || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            // A cancellation that is not the caller's, such as an HttpClient timeout, is reported
            // as a network error. Cancellation through the caller's own token propagates.
            TryDelete(partPath);
            return new UpdateDownloadResult(false, null, UpdateErrors.Network);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDelete(partPath);
            return new UpdateDownloadResult(false, null, UpdateErrors.Io);
        }
    }

    /// <summary>
    /// Cleanup errors are swallowed so they never replace the failure code being returned.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
