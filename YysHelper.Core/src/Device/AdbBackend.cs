/*
 * Implements screenshots, input and game-package control by running adb commands against one
 * device serial. A screenshot comes from exec-out screencap; when those bytes are not a valid PNG,
 * it is retaken as a file on the device and pulled back. Every capture records the screen size
 * that ScreenSize serves. Input and package commands go through Shell, which throws on a nonzero
 * exit. IsPackageInstalled reads stdout directly instead, so a missing package just returns false.
 * ConnectToPort returns a backend only after adb reports the serial in the "device" state.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using YysHelper.Core.Runtime;

namespace YysHelper.Core.Device;

/// <summary>经 adb 截图、输入与管理游戏进程的设备后端。</summary>
public sealed class AdbBackend : IDeviceBackend, IGameLaunchBackend, IGamePackageAware
{
    private const int CommandTimeoutMs = 15000;
    /// <summary>
    /// Captures the package in the focus line of dumpsys window output. For example,
    /// "mCurrentFocus=Window{a1b2 u0 com.example.game/com.example.Main}" yields "com.example.game".
    /// </summary>
    private static readonly Regex FocusPattern = new(@"mCurrentFocus=Window\{\S+ \S+ ([\w.]+)/", RegexOptions.Compiled);
    private readonly string _adbPath;
    /// <summary>
    /// Empty until the first capture. Every CapturePng call overwrites it with the size of the
    /// latest PNG.
    /// </summary>
    private Size _screenSize;
    /// <summary>
    /// Set by Dispose. Only IsConnected reads it.
    /// </summary>
    private bool _disposed;

    public AdbBackend(string adbPath, string serial)
    {
        _adbPath = adbPath;
        Serial = serial;
    }

    public string Serial { get; }
    public string? GamePackage { get; private set; }
    public bool IsConnected => !_disposed;

    public Size ScreenSize
    {
        get
        {
            // The first read costs a full screenshot round trip. Later reads return the size
            // recorded by the most recent capture.
            if (_screenSize.IsEmpty) CapturePng();
            return _screenSize;
        }
    }

    /// <summary>adb connect 127.0.0.1:port，并确认设备在线。</summary>
    public static (AdbBackend? Backend, string Message) ConnectToPort(string adbPath, int port, int timeoutMs)
    {
        var adb = Adb.Locate(adbPath);
        var serial = $"127.0.0.1:{port}";
        try
        {
            // The connect exit code is ignored. Success is judged only by get-state printing
            // "device", and the connect output goes into the failure message.
            var (_, output, error) = Adb.Run(adb, null, ["connect", serial], timeoutMs);
            var (_, state, _) = Adb.Run(adb, serial, ["get-state"], timeoutMs);
            if (state.Trim() != "device")
                return (null, $"ADB 无法连接 {serial}：{(output + error).Trim()}");
            return (new AdbBackend(adb, serial), $"ADB 已连接 {serial}");
        }
        catch (Exception ex)
        {
            // Timeouts and failures to start adb arrive as exceptions here. They become a null
            // backend plus the error text.
            return (null, $"ADB 连接 {serial} 失败：{ex.Message}");
        }
    }

    public byte[] CapturePng()
    {
        var png = Adb.RunBinary(_adbPath, Serial, ["exec-out", "screencap", "-p"], CommandTimeoutMs);
        // Checks the PNG signature. If the exec-out bytes were altered in transit, the screenshot
        // is taken again through a device-side file.
        if (!PngSize.IsPng(png)) png = CaptureThroughFile();
        _screenSize = PngSize.Read(png);
        return png;
    }

    // exec-out 输出被改写（如换行转换）时，改为设备端截图后拉回本地。
    private byte[] CaptureThroughFile()
    {
        // The name is built from the serial, the process id and a fresh GUID. The same name is
        // used on the device and in the local temp directory.
        var name = InstanceFileNames.FallbackFrame(Serial, Environment.ProcessId, Guid.NewGuid());
        var remote = "/sdcard/" + name;
        var local = Path.Combine(Path.GetTempPath(), name);
        try
        {
            Shell("screencap", "-p", remote);
            // The pull exit code is not checked here. ReadAllBytes then throws if no local file
            // was written.
            Adb.Run(_adbPath, Serial, ["pull", remote, local], CommandTimeoutMs);
            return File.ReadAllBytes(local);
        }
        finally
        {
            // Cleanup errors are swallowed so they never replace the capture result or the
            // original exception.
            try { File.Delete(local); } catch { }
            try { Shell("rm", "-f", remote); } catch { }
        }
    }

    /// <summary>
    /// Coordinates are device pixels, passed to the input command as decimal text.
    /// </summary>
    public void Tap(int x, int y) => Shell("input", "tap", x.ToString(), y.ToString());

    public void Swipe(int x1, int y1, int x2, int y2, int durationMs) =>
        Shell("input", "swipe", x1.ToString(), y1.ToString(), x2.ToString(), y2.ToString(), durationMs.ToString());

    /// <summary>
    /// Keycode 4 is Android's BACK key.
    /// </summary>
    public void KeyBack() => Shell("input", "keyevent", "4");

    // 未安装时 pm path 以非零码退出，不算错误。
    public bool IsPackageInstalled(string packageName, int timeoutMs, CancellationToken cancellationToken) =>
        Adb.Run(_adbPath, Serial, ["shell", "pm", "path", packageName], timeoutMs).Stdout.Contains("package:", StringComparison.Ordinal);

    public void LaunchPackage(string packageName, int timeoutMs, CancellationToken cancellationToken) =>
        Shell(timeoutMs, "monkey", "-p", packageName, "-c", "android.intent.category.LAUNCHER", "1");

    public void ForceStopPackage(string packageName, int timeoutMs, CancellationToken cancellationToken) =>
        Shell(timeoutMs, "am", "force-stop", packageName);

    public string? GetForegroundPackage(int timeoutMs, CancellationToken cancellationToken)
    {
        // Returns null when the dumpsys output holds no matching focus line.
        var match = FocusPattern.Match(Shell(timeoutMs, "dumpsys", "window"));
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Blank input clears the package. Any other value is stored trimmed.
    /// </summary>
    public void SetGamePackage(string packageName) => GamePackage = string.IsNullOrWhiteSpace(packageName) ? null : packageName.Trim();

    public void Dispose() => _disposed = true;

    private string Shell(params string[] args) => Shell(CommandTimeoutMs, args);

    private string Shell(int timeoutMs, params string[] args)
    {
        // Always prefixes "shell" and throws on a nonzero exit. A timeout surfaces as
        // OperationCanceledException from Adb.Run.
        var (code, stdout, stderr) = Adb.Run(_adbPath, Serial, ["shell", .. args], timeoutMs);
        if (code != 0) throw new InvalidOperationException($"adb shell {string.Join(' ', args)} 失败：{stderr.Trim()}");
        return stdout;
    }
}
