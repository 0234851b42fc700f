/*
 * Joins an IPC client, which handles screenshots, input and screen size, with an existing
 * AdbBackend. The adb side handles the serial, package checks, launching, force-stop and
 * foreground queries. Both are exposed through the same device and launch interfaces as a plain
 * adb backend. TryCreate is the only way to build one and reports in text why it could not.
 */
using System.Drawing;
using YysHelper.Core.Runtime;

namespace YysHelper.Core.Device;

/// <summary>截图与输入走 MuMu IPC，连接状态、游戏启动与包名仍由 ADB 后端负责。</summary>
public sealed class HybridDeviceBackend : IDeviceBackend, IGameLaunchBackend, IGamePackageAware
{
    private readonly AdbBackend _adb;
    private readonly MumuIpcClient _ipc;

    private HybridDeviceBackend(AdbBackend adb, MumuIpcClient ipc)
    {
        _adb = adb;
        _ipc = ipc;
    }

    /// <summary>
    /// Returns false with a message when the manager path is blank, the instance index is negative,
    /// or the IPC client cannot be created. In each of these cases the given adb backend is not
    /// wrapped, and the caller can keep using it alone.
    /// </summary>
    public static bool TryCreate(AdbBackend adb, string? cliPath, int instanceIndex, string packageName, AppConfig config, RunLog log,
        out IDeviceBackend? backend, out string message)
    {
        backend = null;
        if (string.IsNullOrWhiteSpace(cliPath)) { message = "未找到 MuMu 管理器"; return false; }
        if (instanceIndex < 0) { message = "未知 MuMu 实例号"; return false; }
        // From config, only the IPC DLL override is used. On failure the message comes from the
        // client's TryCreate.
        if (!MumuIpcClient.TryCreate(cliPath, instanceIndex, packageName, config.Device.MumuIpcDllOverride, out var client, out message))
            return false;
        backend = new HybridDeviceBackend(adb, client!);
        message = "MuMu IPC 后端已启用：" + client!.Description;
        return true;
    }

    /// <summary>
    /// Reports connected only while both halves report connected.
    /// </summary>
    public bool IsConnected => _ipc.IsConnected && _adb.IsConnected;
    public string Serial => _adb.Serial;
    /// <summary>
    /// The size comes from the IPC client rather than from an adb screenshot.
    /// </summary>
    public Size ScreenSize => _ipc.Resolution;
    public byte[] CapturePng() => _ipc.CapturePng();
    public void Tap(int x, int y) => _ipc.Tap(x, y);
    public void Swipe(int x1, int y1, int x2, int y2, int durationMs) => _ipc.Swipe(x1, y1, x2, y2, durationMs);
    public void KeyBack() => _ipc.KeyBack();
    public bool IsPackageInstalled(string packageName, int timeoutMs, CancellationToken cancellationToken) => _adb.IsPackageInstalled(packageName, timeoutMs, cancellationToken);
    public void LaunchPackage(string packageName, int timeoutMs, CancellationToken cancellationToken) => _adb.LaunchPackage(packageName, timeoutMs, cancellationToken);
    public void ForceStopPackage(string packageName, int timeoutMs, CancellationToken cancellationToken) => _adb.ForceStopPackage(packageName, timeoutMs, cancellationToken);
    public string? GetForegroundPackage(int timeoutMs, CancellationToken cancellationToken) => _adb.GetForegroundPackage(timeoutMs, cancellationToken);
    public void SetGamePackage(string packageName) => _adb.SetGamePackage(packageName);

    /// <summary>
    /// Disposes both halves, so this object takes ownership of the adb backend it was given.
    /// </summary>
    public void Dispose()
    {
        _ipc.Dispose();
        _adb.Dispose();
    }
}
