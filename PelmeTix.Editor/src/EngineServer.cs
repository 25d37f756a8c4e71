/*
 * Keeps one long-lived engine process and answers nearest-free-position queries over its stdin and
 * stdout, one request and one reply line at a time under a lock. A query starts the process if
 * there is none or it has exited. A timeout, end of stream or I/O failure kills and drops the
 * process, so the next query starts a fresh one. PlacementService holds one lazily created
 * instance on the legacy engine file with the "serve" argument, and returns null when that file is
 * missing.
 */
using System.Diagnostics;
using PelmeTix.Domain;
using PelmeTix.EngineProtocol;
using PelmeTix.Nesting;

namespace PelmeTix.Editor;

/// <summary>
/// Perzistentní engine proces pro časté rychlé dotazy (např. lepivé tažení).
/// Místo spouštění nového procesu pro každý dotaz drží jediný běžící proces.
/// </summary>
public sealed class EngineServer : IDisposable
{
    private readonly string _fileName;
    private readonly string _arguments;
    /// <summary>
    /// Null before the first query and again after Stop; replaced once the previous process has
    /// exited.
    /// </summary>
    private Process? _process;
    /// <summary>
    /// Keeps each request and its single reply line from interleaving with another caller's, and
    /// guards Stop during Dispose.
    /// </summary>
    private readonly object _lock = new();

    public EngineServer(string fileName, string arguments)
    {
        _fileName = fileName;
        _arguments = arguments;
    }

    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    public (double X, double Y)? FindNearestFreePosition(ProjectState state, int sheetIndex, Placement candidate, IEnumerable<Guid> ignore)
    {
        // An out-of-range sheet returns null before any process is started.
        if (sheetIndex < 0 || sheetIndex >= state.Layout.Sheets.Count) return null;

        lock (_lock)
        {
            try
            {
                var process = EnsureStarted();
                EngineCodec.WriteNearestRequest(process.StandardInput.BaseStream, state, sheetIndex, candidate, ignore);
                // Dotaz s termínem — při vypršení se engine ukončí a při dalším dotazu spustí znovu.
                var read = Task.Run(() => process.StandardOutput.ReadLine());
                // The process is killed on timeout, because its late reply would otherwise be read
                // as the answer to the next query.
                if (!read.Wait(Timeout)) { Stop(); return null; }
                var line = read.Result;
                if (line is null) { Stop(); return null; }
                var msg = EngineCodec.Deserialize(line);
                // An unexpected message type returns null but keeps the process running.
                if (msg.Type != "nearest") return null;
                var p = msg.Nearest;
                return p is null ? null : (p.X, p.Y);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException or System.ComponentModel.Win32Exception or AggregateException)
            {
                Stop();
                return null;
            }
        }
    }

    private Process EnsureStarted()
    {
        var p = _process;
        if (p is not null && !p.HasExited) return p;
        // Frees the handle of an exited process before a new one replaces it.
        _process?.Dispose();
        var psi = new ProcessStartInfo(_fileName, _arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = false,
            StandardOutputEncoding = new System.Text.UTF8Encoding(false),
        };
        _process = Process.Start(psi) ?? throw new InvalidOperationException("Engine se nepodařilo spustit.");
        return _process;
    }

    private void Stop()
    {
        if (_process is null) return;
        try
        {
            if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException) { }
        _process.Dispose();
        _process = null;
    }

    public void Dispose()
    {
        lock (_lock) Stop();
    }
}

/// <summary>
/// Singleton pro perzistentní engine proces; použitelný pro drag-nearest a další časté dotazy.
/// </summary>
public static class PlacementService
{
    private static readonly Lazy<EngineServer?> Shared = new(() =>
    {
        // With false only the legacy engine is looked up; Lazy runs this once, so a missing file
        // yields null for the whole session.
        var path = EngineProcessClient.FindEngine(AppContext.BaseDirectory, false);
        return path is null ? null : new EngineServer(path, "serve");
    });

    public static (double X, double Y)? FindNearestFreePosition(ProjectState state, int sheetIndex, Placement candidate, IEnumerable<Guid> ignore)
        => Shared.Value?.FindNearestFreePosition(state, sheetIndex, candidate, ignore);
}
