/*
 * Decides whether an offered version string is newer than the current one.
 */
using System;

namespace PelmeTix.Licensing;

public static class UpdateVersion
{
    public static bool IsNewer(string? offered, string? current)
    {
        // Example: " 1.10.0" against "1.9" gives true; null or unparsable input gives false.
        if (Version.TryParse(offered?.Trim(), out var a) && Version.TryParse(current?.Trim(), out var b))
            return a > b;
        return false;
    }
}
