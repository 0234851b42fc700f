/*
 * Turns JSON control messages from the web page into actions on the current device. Tap, swipe and
 * key messages become adb shell input commands. Their coordinates are scaled from the page's w×h
 * video frame to the device's screen size. The screen size and the game's display id are read once
 * per serial and cached. Scroll and keyframe messages go to the live video session from
 * sessionProvider, and messages are dropped with a log line when no device or session is
 * available.
 */
using System.Drawing;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace YysHelper.WebHost;

/// <summary>
/// /control 一侧：把网页的 JSON 控制消息（坐标基于 w×h 的视频画面）换算到设备屏幕，
/// 点击、滑动、按键走 adb shell input（设置了游戏包名时用 -d 指向游戏所在屏幕），滚轮与关键帧走视频会话。
/// </summary>
public sealed class ControlBridge(string adbPath, Func<string?> serialProvider, Func<ScrcpyVideoSession?> sessionProvider, string? gamePackage)
{
    /// <summary>
    /// Picks the first "&lt;width&gt;x&lt;height&gt;" pair out of the wm size output.
    /// </summary>
    private static readonly Regex SizePattern = new(@"(\d+)x(\d+)", RegexOptions.Compiled);
    /// <summary>
    /// Per-serial cache of screen size and optional display id, filled by ToDevice.
    /// </summary>
    private readonly Dictionary<string, (Size Screen, int? Display)> _targets = new();

    public event Action<string>? Log;

    public async Task HandleAsync(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing or null type becomes "", which falls through to the unknown-message branch.
        var type = root.TryGetProperty("type", out var typeElement) ? typeElement.GetString() ?? "" : "";
        var serial = serialProvider();
        if (string.IsNullOrWhiteSpace(serial))
        {
            Log?.Invoke($"控制消息 {type} 被忽略：设备未连接");
            return;
        }

        // Reads a numeric field rounded to int; a missing field reads as 0.
        int Int(string name) => root.TryGetProperty(name, out var value) ? (int)Math.Round(value.GetDouble()) : 0;
        switch (type)
        {
            case "tap":
            {
                // Maps the tap from video to device pixels and gets the display id used for -d.
                var (x, y) = ToDevice(serial, Int("x"), Int("y"), Int("w"), Int("h"), out var display);
                await InputAsync(serial, display, "tap", x.ToString(), y.ToString()).ConfigureAwait(false);
                break;
            }
            case "swipe":
            {
                var (x1, y1) = ToDevice(serial, Int("x1"), Int("y1"), Int("w"), Int("h"), out var display);
                // The display is already known from the start point, so the second one is
                // discarded.
                var (x2, y2) = ToDevice(serial, Int("x2"), Int("y2"), Int("w"), Int("h"), out _);
                // A missing durationMs reads as 0 and is raised to 50 ms; anything over 5000 ms is
                // cut to 5000.
                var duration = Math.Clamp(Int("durationMs"), 50, 5000);
                await InputAsync(serial, display, "swipe", x1.ToString(), y1.ToString(), x2.ToString(), y2.ToString(), duration.ToString()).ConfigureAwait(false);
                break;
            }
            case "key":
            {
                var key = root.TryGetProperty("key", out var keyElement) ? keyElement.GetString() : null;
                // Only "back" and "home" are supported, sent as Android key codes 4 and 3.
                var code = key switch { "back" => "4", "home" => "3", _ => null };
                if (code is null) { Log?.Invoke("未知按键：" + key); return; }
                // Called with a dummy 1×1 frame only to get, and cache, the display id for the key
                // event.
                ToDevice(serial, 0, 0, 1, 1, out var display);
                await InputAsync(serial, display, "keyevent", code).ConfigureAwait(false);
                break;
            }
            case "scroll":
            {
                var session = sessionProvider();
                if (session is null) { Log?.Invoke("滚轮被忽略：视频会话未建立"); return; }
                var h = root.TryGetProperty("hscroll", out var hs) ? hs.GetSingle() : 0f;
                var v = root.TryGetProperty("vscroll", out var vs) ? vs.GetSingle() : 0f;
                await session.InjectScrollAsync(Int("x"), Int("y"), Int("w"), Int("h"), h, v).ConfigureAwait(false);
                break;
            }
            case "keyframe":
            {
                var session = sessionProvider();
                if (session is null) { Log?.Invoke("关键帧请求被忽略：视频会话未建立"); return; }
                await session.RequestKeyframeAsync().ConfigureAwait(false);
                break;
            }
            default:
                Log?.Invoke("未知控制消息：" + type);
                break;
        }
    }

    private (int X, int Y) ToDevice(string serial, int x, int y, int w, int h, out int? display)
    {
        if (!_targets.TryGetValue(serial, out var target))
        {
            // First use of this serial: ask the device for its screen size, with an 8 s timeout.
            var (_, output, _) = Adb.Run(adbPath, serial, ["shell", "wm", "size"], 8000);
            var match = SizePattern.Match(output);
            var screen = match.Success ? new Size(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value)) : Size.Empty;
            var located = gamePackage is null ? null : GameDisplayLocator.Resolve(adbPath, serial, gamePackage, 8000);
            target = (screen, located?.DisplayId);
            // Cached only on a full lookup: the size parsed and, when a game package is set, its
            // display was found. Otherwise the lookup runs again on the next message.
            if (!screen.IsEmpty && (gamePackage is null || located is not null)) _targets[serial] = target;
        }
        display = target.Display;
        // An unknown screen size or a zero frame size passes the coordinates through unscaled.
        if (target.Screen.IsEmpty || w <= 0 || h <= 0) return (x, y);
        // Example: video 540×960, screen 1080×1920, x=270 gives 270·1080/540 = 540. Values outside
        // the frame are clamped to its edge first.
        return ((int)Math.Round(Math.Clamp(x, 0, w) * (double)target.Screen.Width / w),
                (int)Math.Round(Math.Clamp(y, 0, h) * (double)target.Screen.Height / h));
    }

    private async Task InputAsync(string serial, int? display, params string[] args)
    {
        // With a display id the command is "input -d <id> …"; without one input goes to the
        // default display.
        string[] command = display is { } id ? ["shell", "input", "-d", id.ToString(), .. args] : ["shell", "input", .. args];
        var (code, _, stderr) = await Adb.RunAsync(adbPath, serial, command).ConfigureAwait(false);
        // A non-zero exit is only logged, with the input verb and adb's stderr; nothing is thrown.
        if (code != 0) Log?.Invoke($"输入 {args[0]} 失败：{stderr.Trim()}");
    }
}
