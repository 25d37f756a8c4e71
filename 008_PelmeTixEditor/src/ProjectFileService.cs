using PelmeTix.Domain;
using PelmeTix.Persistence;

namespace PelmeTix.Editor;

/// <summary>Otevření a uložení projektu (nastavení, díly a výsledek nestingu).</summary>
public sealed class ProjectFileService
{
    private readonly IAppLog _log;

    public ProjectFileService(IAppLog log)
    {
        _log = log;
    }

    public Task SaveAsync(ProjectState state, string path)
    {
        return Task.Run(() =>
        {
            ProjectSerializer.Save(state, path, true);
            _log.Info("Projekt uložen: " + path);
        });
    }

    public Task<ProjectState> LoadAsync(string path)
    {
        return Task.Run(() =>
        {
            var state = ProjectSerializer.Load(path);
            _log.Info($"Projekt otevřen: {path} (dílů {state.Parts.Count}, plechů {state.Layout.Sheets.Count})");

            // Skryté volby uložené v projektu se srovnají – jinak by platila neviditelná nastavení.
            var cleaned = HiddenOptions.Reset(state.Nesting);
            // A new record is made only when resetting changed something, so an unchanged project
            // keeps the loaded instance.
            if (!cleaned.Equals(state.Nesting))
            {
                state = state with { Nesting = cleaned };
            }

            return state;
        });
    }
}
