/*
 * Derives a device id by hashing the Windows MachineGuid, or else a GUID kept in a fallback file,
 * and derives a second hash from that id to match the server's device_hash.
 */
namespace PelmeTix.Licensing;

using Microsoft.Win32;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>Builds a stable, privacy-preserving device identifier. On Windows it uses the MachineGuid;
/// if that is not available a random per-install id is minted at <paramref name="fallbackFile"/>.</summary>
public static class DeviceIdentity
{
    /// <summary>
    /// The raw id is trimmed and lowercased before hashing, so case or whitespace differences in
    /// the source give the same id. The result is 64 lowercase hex characters.
    /// </summary>
    public static string CurrentDeviceId(string fallbackFile)
    {
        var raw = ReadMachineGuid();
        if (string.IsNullOrWhiteSpace(raw))
        {
            // Reached off Windows, when the key or value is missing, not a string, or unreadable,
            // or when it is only whitespace.
            raw = FallbackId(fallbackFile);
        }

        // Because this prefix differs from the one in DeviceHash, the two hashes differ even for
        // the same input.
        return Sha256Hex("ALVOVIK-device|" + raw.Trim().ToLowerInvariant());
    }

    /// <summary>The server's <c>device_hash</c> (SHA-256 hex of the id with a different prefix).</summary>
    public static string DeviceHash(string deviceId) => Sha256Hex("telrovik-device|" + deviceId.Trim());

    public static string DeviceName() => Environment.MachineName;

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256. The 32-byte digest becomes 64 lowercase hex characters.
    /// </summary>
    internal static string Sha256Hex(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static string? ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            // The 64-bit view is opened explicitly, so a 32-bit process avoids the redirected
            // WOW6432Node view.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var crypto = key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing subkey or a non-string value yields null.
            return crypto?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            return null;
        }
    }

    private static string FallbackId(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                return File.ReadAllText(file).Trim();
            }

            // The "N" format gives 32 hex digits with no dashes.
            var id = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, id);
            return id;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On an I/O failure the machine name is used instead, and nothing is persisted.
            return Environment.MachineName;
        }
    }
}
