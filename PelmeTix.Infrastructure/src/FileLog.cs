/*
 * Appends timestamped entries to a per-day text file and prunes old day files once, when the log
 * is constructed. The constructor creates the directory and deletes all but the newest keepFiles
 * files matching pelmetix-*.log. Info, Warning and Error all funnel into Write, which formats one
 * entry and appends it under a lock. IO and access errors during pruning and writing are
 * swallowed, so logging never surfaces them to callers.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using PelmeTix.Editor;

namespace PelmeTix.Infrastructure;

/// <summary>
/// Prostý denní log do textového souboru s rotací (nejvýš <paramref name="keepFiles"/>
/// posledních souborů). Nikdy nevyhodí – aplikace logem nesmí spadnout.
/// </summary>
public sealed class FileLog : IAppLog
{
    private readonly string _directory;
    private readonly object _lock = new();

    public FileLog(string directory, int keepFiles = 30)
    {
        _directory = directory;
        try
        {
            Directory.CreateDirectory(directory);
            // Names embed yyyyMMdd, so descending ordinal order puts the newest first; with
            // keepFiles 30 and 32 files, the two oldest are deleted.
            var stale = Directory.GetFiles(directory, "pelmetix-*.log")
                                 .OrderByDescending(f => f, StringComparer.Ordinal)
                                 .Skip(keepFiles);
            foreach (var f in stale)
            {
                File.Delete(f);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // I rotace logu se nepovedla – zahodíme.
        }
    }

    /// <summary>
    /// Recomputed on every write, so entries after midnight go to a new file, while pruning only
    /// runs in the constructor.
    /// </summary>
    public string CurrentFile => Path.Combine(_directory, $"pelmetix-{DateTime.Now:yyyyMMdd}.log");

    public void Info(string message) => Write("INF", message, null);

    public void Warning(string message) => Write("WRN", message, null);

    public void Error(string message, Exception? exception = null) => Write("ERR", message, exception);

    private void Write(string level, string message, Exception? ex)
    {
        var line = new StringBuilder();
        line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture))
            .Append(" [").Append(level).Append("] [T").Append(Environment.CurrentManagedThreadId).Append("] ")
            .Append(message);
        if (ex is not null)
        {
            // The exception's full text goes on the lines after the message.
            line.AppendLine().Append(ex);
        }
        line.AppendLine();

        // Serializes appends from concurrent threads on this instance so that entries do not
        // interleave.
        lock (_lock)
        {
            try
            {
                File.AppendAllText(CurrentFile, line.ToString(), System.Text.Encoding.UTF8);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Log se taky může rozbít pod rukama – nezáleží.
            }
        }
    }
}
