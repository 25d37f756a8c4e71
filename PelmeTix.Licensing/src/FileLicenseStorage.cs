/*
 * Persists a LicenseFile as JSON at one path. On Windows it also keeps the earliest trial start in
 * a per-user registry value, and Load returns whichever trial start, file or registry, is earlier.
 * One lock per instance serializes Load and Save. Read and write failures are swallowed: Load
 * falls back to an empty record, and Save skips the part that failed.
 */
namespace PelmeTix.Licensing;

using Microsoft.Win32;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Stores the <see cref="LicenseFile"/> JSON at the given path and, on Windows, mirrors
/// the earliest trial-start timestamp under HKEY_CURRENT_USER.</summary>
public sealed class FileLicenseStorage : ILicenseStorage
{
    private const string RegistryPath = @"Software\ALVOVIK";
    private const string RegistryValue = "TrialStart";
    /// <summary>
    /// The lock belongs to the instance, so two instances on the same path do not coordinate with
    /// each other.
    /// </summary>
    private readonly object _lock = new();

    public FileLicenseStorage(string path, bool useRegistry = true)
    {
        Path = path;
        _useRegistry = useRegistry;
    }

    public string Path { get; }
    /// <summary>
    /// When false, registry reads and writes are both skipped, and only the file is used.
    /// </summary>
    private readonly bool _useRegistry;

    public LicenseFile Load()
    {
        lock (_lock)
        {
            var file = new LicenseFile();
            try
            {
                if (File.Exists(Path))
                {
                    // A JSON literal null deserializes to null, which is replaced by an empty
                    // record.
                    file = JsonSerializer.Deserialize(File.ReadAllText(Path), LicenseFileJsonContext.Default.LicenseFile) ?? new();
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // A corrupt or unreadable file is treated as empty rather than thrown, and the
                // registry merge below still applies.
                file = new();
            }

            var registry = ReadRegistryTrialStart();
            // For example, a file start of day 10 and a registry start of day 3 give day 3. A file
            // with no start takes the registry value.
            if (registry is { } earliest && (file.TrialStart is null || earliest < file.TrialStart))
            {
                // The with-expression copies the record, and every other field is kept.
                file = file with { TrialStart = earliest };
            }

            return file;
        }
    }

    public void Save(LicenseFile file)
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                // Serializing to a .tmp file and then moving it over the target means a failed
                // write leaves the previous file in place.
                var tmp = Path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(file, LicenseFileJsonContext.Default.LicenseFile));
                File.Move(tmp, Path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }

            // Runs even if the file write failed. The registry value only moves earlier, so a
            // later or cleared TrialStart in the file never replaces it.
            if (file.TrialStart is { } start)
            {
                var existing = ReadRegistryTrialStart();
                if (existing is null || start < existing)
                {
                    WriteRegistryTrialStart(start);
                }
            }
        }
    }

    private DateTimeOffset? ReadRegistryTrialStart()
    {
        if (!_useRegistry || !OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            // A missing key, a non-string value or an unparsable string yields null.
            return key?.GetValue(RegistryValue) is string s
                && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
                    ? value
                    : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private void WriteRegistryTrialStart(DateTimeOffset start)
    {
        if (!_useRegistry || !OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            // The "O" round-trip format keeps the offset and fractional ticks, so parsing with
            // RoundtripKind restores the same instant.
            key.SetValue(RegistryValue, start.ToString("O", CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }
    }
}
