namespace PelmeTix.App;

/// <summary>Údaje o programu.</summary>
public static class AppInfo
{
    /// <summary>Verze programu (hlavní.vedlejší.sestavení) z verze sestavení; s ní se porovnávají nabídky aktualizací.</summary>
    public static string Version { get; } = (typeof(AppInfo).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3);
}
