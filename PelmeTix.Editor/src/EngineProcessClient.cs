using System.Diagnostics;
using System.Runtime.Intrinsics.X86;
using PelmeTix.Domain;
using PelmeTix.EngineProtocol;
using PelmeTix.Nesting;

namespace PelmeTix.Editor;

/// <summary>
/// Spustí vlastní nestingový engine jako samostatný proces a po stdin/stdout streamuje
/// <see cref="NestingProgress"/>/<see cref="NestingResult"/>, takže živý náhled funguje stejně jako in-process.
/// </summary>
public static class EngineProcessClient
{
    public const string EngineFileName = "alvovik-engine.exe";

    /// <summary>
    /// Rozšířený engine přeložený pro novější sadu instrukcí (AVX2, FMA, BMI, F16C, MOVBE…);
    /// starší <see cref="EngineFileName"/> běží i na CPU bez ní.
    /// </summary>
    public const string EngineAvx2FileName = "alvovik-engine-avx2.exe";

    private static readonly List<Process> Running = [];

    /// <summary>Rozšířený engine selhal → do konce relace už se po něm nesahá.</summary>
    private static volatile bool _avx2Failed;

    /// <summary>
    /// CPU čas už ukončených enginů — k tomu se přičítá čas právě běžících, takže měření je
    /// průběžné, ne až po dokončení výpočtu.
    /// </summary>
    private static TimeSpan _finishedCpu;

    /// <summary>
    /// Strojový čas CPU spotřebovaný všemi nestingovými procesy od spuštění aplikace.
    /// </summary>
    public static TimeSpan EngineCpuTime()
    {
        // Running is both the process list and the lock that keeps it consistent with
        // _finishedCpu, so a process is never counted twice or dropped between removal and
        // accumulation.
        lock (Running)
        {
            var total = _finishedCpu;
            foreach (var process in Running)
                try { total += process.TotalProcessorTime; }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception
                                           or NotSupportedException) { }
            return total;
        }
    }

    /// <summary>
    /// After MarkAvx2Failed, or on a CPU without the needed instructions, only the legacy engine is
    /// offered for the rest of the session.
    /// </summary>
    public static string? FindEngine()
        => FindEngine(AppContext.BaseDirectory, !_avx2Failed && SupportsAvx2Engine());

    /// <summary>
    /// Engine v zadané složce: je-li povolen rozšířený a existuje, vrátí <see cref="EngineAvx2FileName"/>,
    /// jinak starší <see cref="EngineFileName"/>; když není žádný, vrátí null.
    /// </summary>
    public static string? FindEngine(string directory, bool avx2)
    {
        var extended = Path.Combine(directory, EngineAvx2FileName);
        // The extended build is only chosen when both allowed and present; otherwise it falls back
        // to the legacy file even with avx2 true.
        if (avx2 && File.Exists(extended)) return extended;
        var legacy = Path.Combine(directory, EngineFileName);
        return File.Exists(legacy) ? legacy : null;
    }

    public static bool IsAvx2Engine(string path)
        => string.Equals(Path.GetFileName(path), EngineAvx2FileName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Označí rozšířený engine za neplatný do konce relace (spuštění nebo výsledek selhalo).</summary>
    public static void MarkAvx2Failed() => _avx2Failed = true;

    /// <summary>
    /// Zda CPU podporuje sadu instrukcí, ze které rozšířený engine přeložil své SIMD cesty.
    /// </summary>
    public static bool SupportsAvx2Engine()
    {
        // Ruční vypnutí bez nového buildu: „SN_ENGINE_AVX2=0" → bere se jen starší engine —
        // pro případ, že by rozšířený proces na konkrétním stroji z nějakého důvodu selhával.
        if (Environment.GetEnvironmentVariable("SN_ENGINE_AVX2") == "0") return false;
        // The extended build needs every one of these sets; any single missing one falls back to
        // the legacy engine.
        if (!Avx2.IsSupported || !Avx.IsSupported || !Fma.IsSupported || !Bmi1.IsSupported
            || !Bmi2.IsSupported || !Lzcnt.IsSupported || !Popcnt.IsSupported || !Sse42.IsSupported)
            return false;
        // MOVBE and F16C have no intrinsic IsSupported flag here, so they are read straight from
        // CPUID leaf 1, register ECX.
        var (_, _, ecx, _) = X86Base.CpuId(1, 0);
        const int movbe = 1 << 22;   // CPUID.1:ECX.MOVBE
        const int f16c = 1 << 29;    // CPUID.1:ECX.F16C
        return (ecx & movbe) != 0 && (ecx & f16c) != 0;
    }

    public static async Task<NestingResult?> RunAsync(
        string fileName,
        string arguments,
        ProjectState state,
        IProgress<NestingProgress>? progress,
        TimeSpan livePreviewInterval,
        CancellationToken cancellationToken,
        NestingLayout? carry = null)
    {
        var psi = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new System.Text.UTF8Encoding(false),
            StandardErrorEncoding = new System.Text.UTF8Encoding(false),
        };
        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException(L.T("Výpočet nestingu se nepodařilo spustit."));
        // stderr drenuj nepřetržitě — jinak by zaplněný buffer zablokoval engine při zápisu.
        var stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);
        // Registered only after a successful start, so EngineCpuTime includes this process while
        // it runs.
        lock (Running) Running.Add(process);
        try
        {
            // The request is written off the caller's thread; a large project could otherwise
            // block on a full stdin pipe.
            await Task.Run(
                    () => EngineCodec.WriteRequest(process.StandardInput.BaseStream, state, L.Language,
                        (int)livePreviewInterval.TotalMilliseconds, carry),
                    CancellationToken.None)
                .ConfigureAwait(false);

            // Cancellation asks the engine to stop via a "stop" line instead of killing it, so it
            // can still answer with a result or "cancelled"; write errors after exit are ignored.
            using var stop = cancellationToken.Register(() =>
            {
                try
                {
                    process.StandardInput.WriteLine("stop");
                    process.StandardInput.Flush();
                }
                catch (Exception ex) when (ex is System.IO.IOException or ObjectDisposedException or InvalidOperationException) { }
            });

            NestingResult? result = null;
            string? error = null;
            bool cancelled = false;
            await Task.Run(() =>
            {
                // Reads until the engine closes stdout; the last "result" wins, and progress is
                // forwarded as it arrives.
                while (process.StandardOutput.ReadLine() is { } line)
                {
                    if (line.Length == 0) continue;
                    var msg = EngineCodec.Deserialize(line);
                    switch (msg.Type)
                    {
                        case "progress" when msg.Progress is not null:
                            progress?.Report(EngineCodec.FromDto(msg.Progress));
                            break;
                        case "result" when msg.Result is not null:
                            result = EngineCodec.FromDto(msg.Result);
                            break;
                        case "cancelled":
                            cancelled = true;
                            break;
                        case "error":
                            error = msg.Error;
                            break;
                    }
                }
            }, CancellationToken.None).ConfigureAwait(false);
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);

            // A result takes priority over a cancel or error reported in the same stream.
            if (result is not null) return result;
            if (cancelled) throw new OperationCanceledException(cancellationToken);
            // An engine "error" message is preferred; only without one is the stderr text used as
            // the failure message.
            var message = error ?? (await stderr.ConfigureAwait(false)).Trim();
            throw new InvalidOperationException(L.T("Výpočet nestingu selhal (kód {0}): {1}", process.ExitCode, message));
        }
        finally
        {
            // Covers exceptions and early exits, so no engine process outlives this call.
            if (!process.HasExited)
            {
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
            }
            lock (Running)
            {
                Running.Remove(process);
                // CPU time is moved into _finishedCpu under the same lock as the removal, keeping
                // the total continuous.
                try { _finishedCpu += process.TotalProcessorTime; }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception
                                           or NotSupportedException) { }
            }
        }
    }
}
