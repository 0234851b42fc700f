/*
 * Starts and shuts down emulator instances through a manager executable found in the same
 * directory as adb. StartAsync finds the manager and the instance whose ADB port matches. If that
 * instance is not running, it launches it and polls discovery until it reports running. StartAsync
 * keeps the manager path and instance index, so ShutdownInstanceAsync later stops only that
 * instance. ShutdownAllAsync needs no earlier start. When the manager is missing, both start and
 * shutdown count as success.
 */
namespace YysHelper.Core.Device;

public sealed record MuMuControlResult(bool Success, string Message);

/// <summary>经 adb 旁的 MuMu 管理器启动、关闭模拟器实例。</summary>
public sealed class MuMuController
{
    private static readonly string[] ManagerNames = ["MuMuManager.exe", "MuMuManager"];

    public string? CliPath { get; private set; }
    /// <summary>
    /// -1 until StartAsync matches an instance. While it stays -1, ShutdownInstanceAsync does
    /// nothing.
    /// </summary>
    public int InstanceIndex { get; private set; } = -1;

    /// <summary>MuMu 管理器与 adb 位于同一目录。</summary>
    public static string? FindManager(string? adbPath)
    {
        var adb = Adb.Locate(adbPath);
        // A bare "adb" is resolved by checking each PATH directory for a file with exactly that
        // name; no extension is added.
        var full = Path.IsPathRooted(adb) ? adb
            : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                .Select(dir => Path.Combine(dir, adb)).FirstOrDefault(File.Exists);
        var dir = full is null ? null : Path.GetDirectoryName(full);
        return dir is null ? null : ManagerNames.Select(name => Path.Combine(dir, name)).FirstOrDefault(File.Exists);
    }

    public async Task<MuMuControlResult> StartAsync(string adbPath, int adbPort, int timeoutMs, CancellationToken cancellationToken)
    {
        var cli = FindManager(adbPath);
        // Without a manager, the emulator is assumed to be running already, so this counts as
        // success.
        if (cli is null) return new(true, "未找到 MuMu 管理器，视模拟器为已在运行");
        CliPath = cli;
        var discovery = await MuMuInstanceDiscovery.DiscoverAsync(cli, cancellationToken).ConfigureAwait(false);
        if (!discovery.Success) return new(false, discovery.ErrorMessage!);
        // Instances are matched by ADB port, not by index, and the first match wins.
        var instance = discovery.Instances.FirstOrDefault(item => item.AdbPort == adbPort);
        if (instance is null) return new(false, $"MuMu 中没有 ADB 端口为 {adbPort} 的实例");
        // Set before the running check, so an instance that was already running is also stopped
        // later by ShutdownInstanceAsync.
        InstanceIndex = instance.Index;
        if (instance.IsRunning) return new(true, $"MuMu 实例 {instance.Index} 已在运行");

        // The launch argument is the instance index as decimal text.
        var (code, _, stderr) = await Adb.ExecAsync(cli, ["launch", instance.Index.ToString()], cancellationToken).ConfigureAwait(false);
        if (code != 0) return new(false, $"启动 MuMu 实例 {instance.Index} 失败：{stderr.Trim()}");
        var deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
        // Polls discovery every 500 ms until the deadline. With timeoutMs 0 the body never runs
        // and the timeout result returns at once.
        while (Environment.TickCount64 < deadline)
        {
            var current = await MuMuInstanceDiscovery.DiscoverAsync(cli, cancellationToken).ConfigureAwait(false);
            if (current.Instances.Any(item => item.Index == instance.Index && item.IsRunning))
                return new(true, $"MuMu 实例 {instance.Index} 已启动");
            await Task.Delay(500, cancellationToken).ConfigureAwait(false);
        }
        return new(false, $"MuMu 实例 {instance.Index} 未在 {timeoutMs / 1000} 秒内启动");
    }

    public async Task<MuMuControlResult> ShutdownInstanceAsync(CancellationToken cancellationToken)
    {
        // Both values come only from a StartAsync that found the manager and matched an instance.
        if (CliPath is null || InstanceIndex < 0) return new(true, "模拟器不由本程序管理，未关闭");
        return await RunAsync(CliPath, ["shutdown", InstanceIndex.ToString()], $"MuMu 实例 {InstanceIndex}", cancellationToken).ConfigureAwait(false);
    }

    public static async Task<MuMuControlResult> ShutdownAllAsync(string adbPath, CancellationToken cancellationToken)
    {
        var cli = FindManager(adbPath);
        if (cli is null) return new(true, "未找到 MuMu 管理器，未关闭模拟器");
        return await RunAsync(cli, ["shutdown", "all"], "全部 MuMu 实例", cancellationToken).ConfigureAwait(false);
    }

    private static async Task<MuMuControlResult> RunAsync(string cli, string[] args, string target, CancellationToken cancellationToken)
    {
        var (code, _, stderr) = await Adb.ExecAsync(cli, args, cancellationToken).ConfigureAwait(false);
        // Exit code 0 is the only success signal. Otherwise the trimmed stderr becomes the failure
        // message.
        return code == 0 ? new(true, $"已关闭{target}") : new(false, $"关闭{target}失败：{stderr.Trim()}");
    }
}
