using System.Xml;
using PelmeTix.Domain;
using PelmeTix.Dxf;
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

    /// <summary>Otevře zakázku NFB jako projekt s jejím nejlepším úplným rozmístěním; vrací i hlášky importu.
    /// Nečitelný soubor hlásí jako projekt (<see cref="ProjectFormatException"/>).</summary>
    public Task<(ProjectState State, IReadOnlyList<ImportIssue> Issues)> LoadNfbAsync(string path)
    {
        return Task.Run(() =>
        {
            NfbJob job;
            try { job = NfbImporter.Import(path); }
            catch (Exception ex) when (ex is FormatException or XmlException or InvalidDataException)
            { throw new ProjectFormatException(ex.Message, ex); }
            _log.Info($"Zakázka NFB otevřena: {path} (dílů {job.State.Parts.Count}, rozmístění {job.Results.Count}, hlášek {job.Issues.Count})");
            // The job's layouts were made with or without common-line cutting: the state keeps that.
            var state = job.State with { Technology = job.State.Technology with { CommonLineCutting = job.CommonLines } };
            return (job.Best is { } best ? state with { Layout = best.Layout } : state, job.Issues);
        });
    }
}
