/*
 * Writes timestamped lines to a daily per-instance log file and raises Written for each entry, so
 * listeners can show it live. Errors from opening or writing the file are swallowed. If opening
 * fails, entries still reach Written but nothing is written to disk. Cleanup deletes old daily
 * files by their last-write time.
 */
using System;
using System.IO;

namespace YysHelper.Core.Runtime;

public sealed record LogEntry(DateTime Time, LogLevel Level, string Message)
{
    public override string ToString() => $"{Time:HH:mm:ss} [{Level}] {Message}";
}

public sealed class RunLog : IDisposable
{
    private readonly StreamWriter? _writer;
    private readonly object _sync = new();

    public RunLog(string logsDir, string? instanceId = null)
    {
        Directory.CreateDirectory(logsDir);
        FilePath = Path.Combine(logsDir, InstanceFileNames.Log(instanceId, DateTime.Now));
        try
        {
            // Append mode reopens the same day's file instead of truncating it,
            // FileShare.ReadWrite lets other handles keep it open, and AutoFlush writes each line
            // at once.
            _writer = new StreamWriter(new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }
        catch
        {
            _writer = null;
        }
    }

    public string FilePath { get; }
    public event Action<LogEntry>? Written;

    public static void Cleanup(string logsDir, int retentionDays)
    {
        if (retentionDays <= 0 || !Directory.Exists(logsDir)) return;
        // The cutoff is midnight retentionDays before today: with 7, any matching file last
        // written before that midnight is deleted. Zero or negative values turn cleanup off.
        var cutoff = DateTime.Now.Date.AddDays(-retentionDays);
        foreach (var path in Directory.EnumerateFiles(logsDir, "yys-*.log"))
        {
            try { if (File.GetLastWriteTime(path) < cutoff) File.Delete(path); } catch { }
        }
    }

    public void Info(string message) => Write(LogLevel.Info, message);
    public void Warn(string message) => Write(LogLevel.Warn, message);
    public void Error(string message) => Write(LogLevel.Error, message);

    public void Dispose()
    {
        lock (_sync) _writer?.Dispose();
    }

    private void Write(LogLevel level, string message)
    {
        var entry = new LogEntry(DateTime.Now, level, message);
        lock (_sync)
        {
            // The file line includes the full date, while LogEntry.ToString shows only the time.
            try { _writer?.WriteLine($"{entry.Time:yyyy-MM-dd HH:mm:ss} [{level}] {message}"); } catch { }
        }
        // This is raised outside the lock, so handlers run on the writing thread without blocking
        // other writers, and an exception thrown by a handler reaches the caller.
        Written?.Invoke(entry);
    }
}
