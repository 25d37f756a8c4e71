using System;
using System.IO;

namespace PelmeTix.Infrastructure;

/// <summary>
/// Všechny zapisovatelné cesty aplikace na jednom místě: nastavení a sklad do profilu
/// (zohlední se přesměrování na OneDrive/škola), logy, autosave a crash dumpy do lokálního
/// profilu – tam se hromadit nemají. <paramref name="rootOverride"/> je pro portable režim
/// (instalační adresář).
/// </summary>
public sealed class AppPaths
{
    public const string AppName = "SRSANEST";

    public AppPaths(string? rootOverride = null)
    {
        // With rootOverride set, roaming and local resolve to the same folder, so settings, logs,
        // autosaves and crash copies all sit side by side under that root.
        var roaming = rootOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);
        var local = rootOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);

        // Settings, license, warehouse and device id go under the roaming root; logs, autosave and
        // crash go under local.
        SettingsFile = Path.Combine(roaming, "settings.json");
        LicenseFile = Path.Combine(roaming, "license.json");
        WarehouseFile = Path.Combine(roaming, "sklad.json");
        DeviceIdFile = Path.Combine(roaming, "device.id");
        LogDirectory = Path.Combine(local, "logs");
        AutosaveDirectory = Path.Combine(local, "autosave");
        CrashDirectory = Path.Combine(local, "crash");
    }

    public string SettingsFile { get; }
    public string WarehouseFile { get; }
    public string LicenseFile { get; }
    public string DeviceIdFile { get; }
    public string LogDirectory { get; }
    public string AutosaveDirectory { get; }
    public string CrashDirectory { get; }
}
