using System;
using System.IO;
using PelmeTix.Domain;
using PelmeTix.Editor;
using PelmeTix.Persistence;

namespace PelmeTix.Infrastructure;

/// <summary>
/// Havárie: při pádu se pokusí zachránit situaci – uloží rozpracovaný projekt na
/// bezpečné místo (záchranná kopie) a výsledek zapíše do logu.
/// </summary>
public static class CrashHandler
{
    /// <summary>Uloží záchrannou kopii projektu; vrací cestu nebo null (best-effort).</summary>
    public static string? WriteRescueCopy(ProjectState? state, string directory, IAppLog log)
    {
        // With no open project there is nothing to rescue, so no directory is created and nothing
        // is logged.
        if (state is null)
        {
            return null;
        }

        try
        {
            Directory.CreateDirectory(directory);
            // The name has one-second resolution, so two rescues within the same second write to
            // the same path.
            var path = Path.Combine(directory, $"zachrana-{DateTime.Now:yyyyMMdd-HHmmss}{ProjectSerializer.Extension}");
            ProjectSerializer.Save(state, path, false);
            log.Info("Záchranná kopie projektu: " + path);
            return path;
        }
        catch (Exception ex)
        {
            log.Error("Záchrannou kopii nelze uložit.", ex);
            return null;
        }
    }
}
