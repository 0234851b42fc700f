using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using YysHelper.Core.Device;
using YysHelper.Core.Runtime;
using YysHelper.Core.Vision;

namespace YysHelper.Core.Action;

public sealed class GameControl
{
    private const double ClickRandomAreaRatio = 0.7;

    private readonly IDeviceBackend _device;
    private readonly HalconVisionEngine _vision;
    private readonly RunConfig _run;
    private readonly RunLog _log;

    public string InstanceId { get; init; } = "default";
    public string? FailureDirectory { get; init; }

    public GameControl(IDeviceBackend device, HalconVisionEngine vision, RunConfig run, RunLog log)
    {
        _device = device;
        _vision = vision;
        _run = run;
        _log = log;
    }

    public event System.Action<byte[]>? FrameCaptured;

    public IDeviceBackend Device => _device;
    public HalconVisionEngine Vision => _vision;

    private readonly SemaphoreSlim _inputGate = new(1, 1);
    private int _loggedVisionProfile = -1;

    public byte[] CapturePng()
    {
        var png = _device.CapturePng();
        FrameCaptured?.Invoke(png);
        return png;
    }

    public FrameContext Capture()
    {
        LogVisionProfile();
        return _vision.CreateFrame(CapturePng());
    }

    public MatchResult? Find(FrameContext frame, string templateName)
    {
        LogVisionProfile();
        return _vision.Find(frame, templateName);
    }

    public double ProbeScore(FrameContext frame, string templateName) => _vision.ProbeScore(frame, templateName);

    public double AverageGray(FrameContext frame, double x, double y, double width, double height)
        => _vision.AverageGray(frame, x, y, width, height);

    public MatchResult? FindNow(string templateName)
    {
        using var frame = Capture();
        return _vision.Find(frame, templateName);
    }

    public MatchResult? FindInRegion(FrameContext frame, string templateName, double x, double y, double width, double height)
    {
        return _vision.Find(frame, templateName, new[] { x, y, width, height });
    }

    public IReadOnlyList<MatchResult> FindAllInRegion(FrameContext frame, string templateName, double x, double y, double width, double height)
    {
        return _vision.FindAll(frame, templateName, new[] { x, y, width, height }, 8);
    }

    public IReadOnlyList<MatchResult> FindAll(FrameContext frame, string templateName)
    {
        // 与 _vision.Find 保持一致，传入全屏搜索区
        return _vision.FindAll(frame, templateName, new[] { 0.0, 0.0, _vision.ReferenceWidth, _vision.ReferenceHeight }, 8);
    }

    public void Swipe(int x1, int y1, int x2, int y2, int durationMs, CancellationToken cancellationToken)
    {
        Delay(Random.Shared.Next(Math.Max(0, _run.ActionDelayMinMs), Math.Max(0, _run.ActionDelayMaxMs) + 1), cancellationToken);
        var variance = Math.Max(1, durationMs / 10);
        var jittered = Math.Clamp(durationMs + Random.Shared.Next(-variance, variance + 1), 80, 5000);
        _inputGate.Wait(cancellationToken);
        try
        {
            _device.Swipe(x1, y1, x2, y2, jittered);
        }
        finally
        {
            _inputGate.Release();
        }
    }

    public bool WaitFor(string templateName, int timeoutMs, CancellationToken cancellationToken, out FrameContext? lastFrame)
    {
        lastFrame = null;
        var deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var frame = Capture();
            if (_vision.Find(frame, templateName) is not null)
            {
                lastFrame = frame;
                return true;
            }
            frame.Dispose();
            var remaining = deadline - Environment.TickCount64;
            if (remaining <= 0)
            {
                return false;
            }
            Delay((int)Math.Min(_run.PollIntervalMs, remaining), cancellationToken);
        }
    }

    public bool FindAndClick(string templateName, int timeoutMs, CancellationToken cancellationToken)
    {
        if (!WaitFor(templateName, timeoutMs, cancellationToken, out var frame))
        {
            return false;
        }
        using (frame)
        {
            var match = _vision.Find(frame!, templateName);
            if (match is null)
            {
                return false;
            }
            Click(match, cancellationToken);
            return true;
        }
    }

    public bool ClickAndWait(string clickTemplate, string expectedTemplate, int timeoutMs, CancellationToken cancellationToken)
    {
        using var frame = Capture();
        var match = _vision.Find(frame, clickTemplate);
        if (match is null)
        {
            return false;
        }
        Click(match, cancellationToken);
        if (!WaitFor(expectedTemplate, timeoutMs, cancellationToken, out var next))
        {
            return false;
        }
        next?.Dispose();
        return true;
    }

    /// <summary>点击成功但页面未切换（常见于“条件不满足”类报错弹窗）时重试点击，
    /// 避免一次漏判直接判定回合失败。</summary>
    public bool ClickAndWaitWithRetry(string clickTemplate, string expectedTemplate, int timeoutMs, int retries, CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < Math.Max(1, retries); attempt++)
        {
            if (ClickAndWait(clickTemplate, expectedTemplate, timeoutMs, cancellationToken))
            {
                return true;
            }
            cancellationToken.ThrowIfCancellationRequested();
        }
        return false;
    }

    public void Click(MatchResult match, CancellationToken cancellationToken)
    {
        if (match.TemplateWidth > 0 && match.TemplateHeight > 0)
        {
            // 把参考分辨率的模板尺寸映射到当前设备，保留一个小边距避免误点边框。
            var targetWidth = match.TemplateWidth * _device.ScreenSize.Width / _vision.ReferenceWidth;
            var targetHeight = match.TemplateHeight * _device.ScreenSize.Height / _vision.ReferenceHeight;
            var left = match.CenterX - targetWidth / 2.0;
            var top = match.CenterY - targetHeight / 2.0;
            ClickRect(left, top, targetWidth, targetHeight, cancellationToken);
            return;
        }

        ClickPoint(match.CenterX, match.CenterY, cancellationToken);
    }

    public void ClickLine(OcrTextLine line, CancellationToken cancellationToken) => ClickRect(line.X, line.Y, line.Width, line.Height, cancellationToken);

    public void ClickRect(double left, double top, double width, double height, CancellationToken cancellationToken)
    {
        if (width > 0 && height > 0)
        {
            // 点击范围限定在对象中心约 70% 的区域内，
            // 在对象内部随机取一个坐标点击。按对象自身尺寸随机，大对象落点更分散，
            // 降低固定/确定性点击模式被风控或模板边缘误判检测。
            var innerRatio = (1 - ClickRandomAreaRatio) / 2; // 保留边缘 15% 作为边距防误点
            var rx = NextGaussian(left + width / 2, width * 0.12, left + width*innerRatio, left + width*(1 - innerRatio));
            var ry = NextGaussian(top + height / 2, height * 0.12, top + height*innerRatio, top + height*(1 - innerRatio));
            ClickPoint(rx, ry, cancellationToken);
            return;
        }

        ClickPoint(left + width / 2.0, top + height / 2.0, cancellationToken);
    }

    /// <summary>正态分布取点：均值=中心，标准差由调用方给出；min/max 仅作安全兜底。</summary>
    private double NextGaussian(double mean, double stdDev, double min, double max)
    {
        var u1 = 1.0 - Random.Shared.NextDouble();
        var u2 = Random.Shared.NextDouble();
        var z = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
        return Math.Clamp(mean + z * stdDev, min, max);
    }

    public void ClickPoint(double x, double y, CancellationToken cancellationToken)
    {
        Delay(Random.Shared.Next(Math.Max(0, _run.ActionDelayMinMs), Math.Max(0, _run.ActionDelayMaxMs) + 1), cancellationToken);
        var ix = Math.Clamp((int)Math.Round(x), 0, Math.Max(0, _device.ScreenSize.Width - 1));
        var iy = Math.Clamp((int)Math.Round(y), 0, Math.Max(0, _device.ScreenSize.Height - 1));
        _inputGate.Wait(cancellationToken);
        try
        {
            _device.Tap(ix, iy);
        }
        finally
        {
            _inputGate.Release();
        }
    }

    public void Back(CancellationToken cancellationToken)
    {
        Delay(Random.Shared.Next(180, 261), cancellationToken);
        _inputGate.Wait(cancellationToken);
        try
        {
            _device.KeyBack();
        }
        finally
        {
            _inputGate.Release();
        }
    }

    public bool TryHandleWantedCoopPopup(FrameContext frame, string policy, CancellationToken cancellationToken)
    {
        if (string.Equals(policy, "ignore", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (_vision.Find(frame, "wanted.coop_title") is null)
        {
            return false;
        }
        var option = policy.ToLowerInvariant() switch
        {
            "accept" => "wanted.coop_accept",
            "close" => "wanted.coop_close",
            _ => "wanted.coop_refuse"
        };
        var match = _vision.Find(frame, option);
        if (match is null)
        {
            return false;
        }
        Click(match, cancellationToken);
        return true;
    }

    public bool TryDismissExitDialog(FrameContext frame, CancellationToken cancellationToken)
    {
        // 返回/系统按键可能把“退出游戏”对话框带出来，统一点取消收起。
        var match = _vision.Find(frame, "common.exit_cancel");
        if (match is null)
        {
            return false;
        }
        Click(match, cancellationToken);
        return true;
    }

    public bool IsReferenceResolution(double tolerance = 0.02)
    {
        var size = _device.ScreenSize;
        return Math.Abs(size.Width - _vision.ReferenceWidth) <= Math.Max(1, _vision.ReferenceWidth * tolerance)
            && Math.Abs(size.Height - _vision.ReferenceHeight) <= Math.Max(1, _vision.ReferenceHeight * tolerance);
    }

    private void LogVisionProfile()
    {
        var version = _vision.ProfileVersion;
        if (version == _loggedVisionProfile)
        {
            return;
        }
        _loggedVisionProfile = version;
        if (version <= 0)
        {
            return;
        }
        _log.Info(_vision.ProfileSummary);
        var warning = _vision.ProfileWarning;
        if (!string.IsNullOrEmpty(warning))
        {
            _log.Warn(warning);
        }
    }

    public string? GetForegroundPackage(int timeoutMs, CancellationToken cancellationToken)
        => _device is IGameLaunchBackend launchBackend ? launchBackend.GetForegroundPackage(timeoutMs, cancellationToken) : null;

    public bool LaunchGame(string packageName, int timeoutMs, CancellationToken cancellationToken)
    {
        if (_device is not IGameLaunchBackend launchBackend)
        {
            return false;
        }
        launchBackend.LaunchPackage(packageName, timeoutMs, cancellationToken);
        return true;
    }

    public bool RestartGame(string packageName, int timeoutMs, CancellationToken cancellationToken)
    {
        if (_device is not IGameLaunchBackend launchBackend)
        {
            return false;
        }
        launchBackend.ForceStopPackage(packageName, timeoutMs, cancellationToken);
        Delay(1500, cancellationToken);
        launchBackend.LaunchPackage(packageName, timeoutMs, cancellationToken);
        return true;
    }

    public static bool FramesIdentical(FrameContext a, FrameContext b) => a.Png.AsSpan().SequenceEqual(b.Png);

    public void Delay(int milliseconds, CancellationToken cancellationToken)
    {
        if (milliseconds <= 0)
        {
            return;
        }
        Task.Delay(milliseconds, cancellationToken).GetAwaiter().GetResult();
    }

    public void SaveFailureScreenshot(string reason)
    {
        try
        {
            var png = CapturePng();
            var dir = FailureDirectory ?? AppPaths.FailuresDir;
            Directory.CreateDirectory(dir);
            var fileName = InstanceFileNames.Failure(InstanceId, DateTime.Now, reason);
            File.WriteAllBytes(Path.Combine(dir, fileName), png);
            _log.Warn($"已保存失败截图：{fileName}");
        }
        catch (Exception ex)
        {
            _log.Error($"保存失败截图异常：{ex.Message}");
        }
    }
}
