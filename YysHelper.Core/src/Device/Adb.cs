/*
 * Runs adb, or any other executable, through one process runner. ExecAsync passes the arguments
 * one by one, reads stdout as raw bytes and stderr as text at the same time, and kills the whole
 * process tree on cancellation. RunAsync and Run decode stdout as UTF-8 for text commands.
 * RunBinary keeps the bytes and throws on a nonzero exit. When a serial is given, every entry
 * point prefixes "-s serial" so the command targets that one device.
 */
using System.Diagnostics;
using System.Text;

namespace YysHelper.Core.Device;

/// <summary>唯一的 adb 调用入口（Core 与 WebHost 共用）。</summary>
public static class Adb
{
    /// <summary>配置的路径存在时用它，否则用 PATH 中的 adb。</summary>
    public static string Locate(string? adbPath) =>
        !string.IsNullOrWhiteSpace(adbPath) && File.Exists(adbPath) ? adbPath : "adb";

    /// <summary>
    /// Returns the exit code without throwing, so callers decide whether a nonzero code is an
    /// error. Stdout is decoded as UTF-8 only after the full byte capture finishes.
    /// </summary>
    public static async Task<(int Code, string Stdout, string Stderr)> RunAsync(string adbPath, string? serial,
        IReadOnlyList<string> args, CancellationToken ct = default)
    {
        var (code, stdout, stderr) = await ExecAsync(adbPath, WithSerial(serial, args), ct).ConfigureAwait(false);
        return (code, Encoding.UTF8.GetString(stdout), stderr);
    }

    public static (int Code, string Stdout, string Stderr) Run(string adbPath, string? serial, IReadOnlyList<string> args, int timeoutMs)
    {
        // A timeout under one second is raised to 1000 ms. When the token expires, ExecAsync kills
        // the process and the OperationCanceledException reaches the caller of this blocking
        // method.
        using var cts = new CancellationTokenSource(Math.Max(1000, timeoutMs));
        return RunAsync(adbPath, serial, args, cts.Token).GetAwaiter().GetResult();
    }

    /// <summary>返回原始字节输出（exec-out screencap 等）。</summary>
    public static byte[] RunBinary(string adbPath, string? serial, IReadOnlyList<string> args, int timeoutMs)
    {
        using var cts = new CancellationTokenSource(Math.Max(1000, timeoutMs));
        var (code, stdout, stderr) = ExecAsync(adbPath, WithSerial(serial, args), cts.Token).GetAwaiter().GetResult();
        if (code != 0) throw new InvalidOperationException($"adb {string.Join(' ', args)} 失败：{stderr.Trim()}");
        return stdout;
    }

    /// <summary>运行任意命令行程序，超时或取消时结束进程。</summary>
    public static async Task<(int Code, byte[] Stdout, string Stderr)> ExecAsync(string file, IEnumerable<string> args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(file)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("无法启动 " + file);
        // Stdin is closed at once, so a program that reads input sees end of stream.
        process.StandardInput.Close();
        using var stdout = new MemoryStream();
        // Both pipes are drained while waiting for exit. Reading them one after another could
        // stall once the unread pipe's buffer fills.
        var copy = process.StandardOutput.BaseStream.CopyToAsync(stdout, ct);
        var stderr = process.StandardError.ReadToEndAsync(ct);
        try
        {
            await Task.WhenAll(copy, stderr, process.WaitForExitAsync(ct)).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kill may throw if the process has already exited. That error is ignored so the
            // original cancellation still propagates.
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        return (process.ExitCode, stdout.ToArray(), await stderr.ConfigureAwait(false));
    }

    private static IEnumerable<string> WithSerial(string? serial, IReadOnlyList<string> args) =>
        string.IsNullOrWhiteSpace(serial) ? args : ["-s", serial, .. args];
}
