/*
 * Runs the MuMu manager CLI with the "info" argument, parses its JSON array into instance records
 * and returns them with the raw output. Errors other than cancellation come back as a result with
 * an empty list and a message, so callers check Success rather than catching.
 */
using System.Text.Json;

namespace YysHelper.Core.Device;

/// <summary>
/// MuMu 实例信息。
/// </summary>
public sealed record MuMuInstanceInfo(
    int Index,
    int AdbPort,
    int? ProcessId,
    bool IsRunning);

/// <summary>
/// MuMu 实例发现结果。
/// </summary>
public sealed record MuMuDiscoveryResult(
    IReadOnlyList<MuMuInstanceInfo> Instances,
    string RawInfoJson,
    string? ErrorMessage)
{
    /// <summary>
    /// 是否执行成功。
    /// </summary>
    public bool Success => string.IsNullOrEmpty(ErrorMessage);
}

/// <summary>
/// 通过 MuMu 管理器（`MuMuManager info`，输出 JSON 数组：index / adbPort / pid / running）发现实例。
/// </summary>
public static class MuMuInstanceDiscovery
{
    public static async Task<MuMuDiscoveryResult> DiscoverAsync(string cliPath, CancellationToken cancellationToken)
    {
        // Starts empty so the catch can still return whatever output was read; it stays empty if
        // the command itself threw.
        var json = "";
        try
        {
            var (code, stdout, stderr) = await Adb.ExecAsync(cliPath, ["info"], cancellationToken).ConfigureAwait(false);
            json = System.Text.Encoding.UTF8.GetString(stdout);
            if (code != 0) return new([], json, $"MuMu 管理器返回错误：{stderr.Trim()}");
            using var doc = JsonDocument.Parse(json);
            // The root must be an array. Missing or mistyped index, adbPort or running throws into
            // the catch, while an absent or non-numeric pid becomes null.
            var instances = doc.RootElement.EnumerateArray().Select(item => new MuMuInstanceInfo(
                item.GetProperty("index").GetInt32(),
                item.GetProperty("adbPort").GetInt32(),
                item.TryGetProperty("pid", out var pid) && pid.ValueKind == JsonValueKind.Number ? pid.GetInt32() : null,
                item.GetProperty("running").GetBoolean())).ToList();
            return new(instances, json, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new([], json, "MuMu 实例发现失败：" + ex.Message);
        }
    }
}
