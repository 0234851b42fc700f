/*
 * Detects log messages repeating without progress inside a sliding time window. Add queues trimmed
 * messages with a monotonic timestamp and drops entries that have aged out. Detect turns each
 * message into a template by replacing digit runs with '#'. It reports the most frequent template
 * only when the window holds enough entries, no entry contains a progress phrase, the top three
 * templates cover enough of the window, and the top one repeats often enough. Both methods lock
 * the same queue, so they can be called from different threads.
 */
using System.Text.RegularExpressions;

namespace YysHelper.Core.Runtime;

public sealed record LogLoopHit(string Template, int Repeat, int Total);

public sealed class LogLoopDetector
{
    private static readonly Regex DigitPattern = new(@"\d+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A message containing any of these phrases counts as progress, and one such message in the
    /// window blocks detection.
    /// </summary>
    private static readonly string[] ProgressHints =
        ["战斗结束", "胜利", "准备", "已完成", "完成第", "探索结束", "本轮探索", "当前进度", "已检测到庭院", "回到庭院"];

    private readonly long _windowMs;
    private readonly int _minEntries;
    private readonly double _coverage;
    private readonly int _minRepeat;
    private readonly object _sync = new();
    private readonly Queue<(long At, string Message)> _entries = new();

    public LogLoopDetector(TimeSpan? window = null, int minEntries = 10, double coverage = 0.85, int minRepeat = 6)
    {
        // The defaults are a 90 s window, 10 entries, 85% coverage and 6 repeats; minEntries is
        // raised to at least 4, minRepeat to at least 2, and coverage is clamped to 0.5..1.0, e.g.
        // 0.3 becomes 0.5.
        _windowMs = (long)(window ?? TimeSpan.FromSeconds(90)).TotalMilliseconds;
        _minEntries = Math.Max(4, minEntries);
        _coverage = Math.Clamp(coverage, 0.5, 1.0);
        _minRepeat = Math.Max(2, minRepeat);
    }

    public static bool IsProgressMessage(string message)
    {
        foreach (var hint in ProgressHints)
            if (message.Contains(hint, StringComparison.Ordinal)) return true;
        return false;
    }

    public void Add(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        var trimmed = message.Trim();
        // Messages shorter than 4 characters after trimming are never queued, so they never count
        // toward any threshold.
        if (trimmed.Length < 4) return;
        lock (_sync)
        {
            // TickCount64 counts milliseconds and does not follow wall-clock changes, so the
            // window is not affected when the system time is adjusted.
            _entries.Enqueue((Environment.TickCount64, trimmed));
            TrimLocked(Environment.TickCount64);
        }
    }

    public LogLoopHit? Detect()
    {
        lock (_sync)
        {
            var now = Environment.TickCount64;
            TrimLocked(now);
            if (_entries.Count < _minEntries) return null;
            var normalized = new List<string>(_entries.Count);
            foreach (var entry in _entries)
            {
                if (IsProgressMessage(entry.Message)) return null;
                normalized.Add(Normalize(entry.Message));
            }
            var grouped = normalized.GroupBy(message => message, StringComparer.Ordinal)
                .Select(group => (Template: group.Key, Count: group.Count()))
                .OrderByDescending(item => item.Count)
                .ToList();
            if (grouped.Count == 0) return null;
            var topThree = grouped.Take(3).Sum(item => item.Count);
            // Example: 20 entries with template counts 10, 5, 3, 2 cover 18/20 = 0.9 ≥ 0.85, and
            // 10 ≥ 6, so the hit is (template, 10, 20); counts 8, 4, 3, 3, 2 cover only 15/20 =
            // 0.75, so there is no hit.
            if (topThree / (double)normalized.Count < _coverage) return null;
            var top = grouped[0];
            if (top.Count < _minRepeat) return null;
            return new LogLoopHit(top.Template, top.Count, normalized.Count);
        }
    }

    private void TrimLocked(long now)
    {
        // Entries are queued with the current tick, so the queue is in time order and expired
        // entries are always at the front.
        while (_entries.Count > 0 && now - _entries.Peek().At > _windowMs)
            _entries.Dequeue();
    }

    /// <summary>
    /// For example, "retry 3 of 12" and "retry 4 of 12" both become "retry # of #" and fall into
    /// one group.
    /// </summary>
    private static string Normalize(string message) => DigitPattern.Replace(message, "#").Trim();
}
