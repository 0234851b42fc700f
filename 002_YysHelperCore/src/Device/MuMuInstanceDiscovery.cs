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
