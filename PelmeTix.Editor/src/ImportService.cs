/*
 * Imports a list of DXF files in parallel on a thread-pool task, one DxfImporter call per file. It
 * then logs a summary line for each file and a warning for each issue that is not Info.
 * Cancellation ends the parallel loop with an exception, so nothing is logged or returned for a
 * cancelled batch.
 */
using System.IO;
using PelmeTix.Dxf;

namespace PelmeTix.Editor;

/// <summary>Importuje více DXF souborů paralelně.</summary>
public sealed class ImportService
{
    private readonly IAppLog _log;

    public ImportService(IAppLog log)
    {
        _log = log;
    }

    public async Task<IReadOnlyList<DxfImportResult>> ImportAsync(
        IReadOnlyList<string> files, DxfImportOptions options, CancellationToken cancellationToken = default)
    {
        // There is one slot per input file, and each iteration writes only its own index. Parallel
        // writes need no locking, and results keep the input order.
        var results = new DxfImportResult[files.Count];

        await Task.Run(() =>
        {
            Parallel.For(0, files.Count, new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount),
            }, i => results[i] = DxfImporter.Import(files[i], options));
        }, cancellationToken).ConfigureAwait(false);

        // Logging runs only after every import has finished, so it is sequential and follows file
        // order.
        foreach (var r in results)
        {
            _log.Info($"Import {r.FilePath}: dílů {r.Parts.Count}, jednotky {r.UnitsDescription}");
            foreach (var issue in r.AllIssues.Where(i => i.Severity != ImportSeverity.Info))
            {
                _log.Warning($"Import {Path.GetFileName(r.FilePath)}: [{issue.Severity}] {issue.Message}");
            }
        }
        return results;
    }
}
