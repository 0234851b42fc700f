/*
 * Keeps a JSON list of running instances shared between processes. Each entry holds profile, pid,
 * port, token, state and last-seen time. Each read or write runs while holding an exclusive handle
 * on a sibling ".lock" file. Entries are keyed by process id. Readers skip entries whose last-seen
 * time is older than the given age.
 */
using System.Text.Json;
using YysHelper.Core.Runtime;

namespace YysHelper.WebHost;

/// <summary>本程序各进程共享的实例登记表（配置目录下一个 JSON 文件）。</summary>
public sealed class InstanceRegistry(string path)
{
    public sealed record Entry(string ProfileId, int Pid, int Port, string Token, string State, DateTimeOffset LastSeen);

    public static string DefaultPath => Path.Combine(AppPaths.ConfigDir, "instances.json");
    public static TimeSpan StaleAfter { get; } = TimeSpan.FromSeconds(30);

    /// <summary>读取登记表，略去超过 staleAfter 未更新的条目。</summary>
    public IReadOnlyList<Entry> Load(TimeSpan staleAfter)
    {
        var now = DateTimeOffset.UtcNow;
        // Example: with staleAfter 30 s, an entry last seen 31 s ago is left out of the result but
        // remains in the file.
        return WithLock(() => Read().Where(entry => now - entry.LastSeen <= staleAfter).ToList());
    }

    public void Upsert(Entry entry) => WithLock(() =>
    {
        // One entry per pid: any earlier entry for the same pid is replaced by the new one.
        var entries = Read().Where(item => item.Pid != entry.Pid).Append(entry).ToList();
        return Write(entries);
    });

    public void Remove(int pid) => WithLock(() => Write(Read().Where(item => item.Pid != pid).ToList()));

    private List<Entry> Read()
    {
        // A missing, empty or unreadable file counts as an empty list.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(path), JsonConfigStore.Options) ?? [] : []; }
        catch { return []; }
    }

    private bool Write(List<Entry> entries)
    {
        JsonConfigStore.Save(path, entries);
        // Returns a value only so writes fit the generic WithLock signature.
        return true;
    }

    // 跨进程互斥：独占打开锁文件。
    private T WithLock<T>(Func<T> action)
    {
        // The config directory may not exist yet, and the lock file is created inside it.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // FileShare.None makes this open fail with IOException while another process holds
                // the lock; disposing the stream releases it.
                using var lockFile = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return action();
            }
            catch (IOException) when (attempt < 50)
            {
                // Retried every 20 ms; after 50 failed attempts (about 1 s) the IOException
                // propagates to the caller.
                Thread.Sleep(20);
            }
        }
    }
}

/// <summary>把本进程登记到实例表的参数。</summary>
public sealed record InstanceRegistration(string ProfileId, string? RegistryPath, Func<string>? StateProvider);
