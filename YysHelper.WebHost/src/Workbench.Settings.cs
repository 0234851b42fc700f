using YysHelper.Core.Scheduling;

namespace YysHelper.WebHost;

public sealed partial class Workbench : ISettingsWorkbench
{
    public WorkbenchSettingsDto Settings()
    {
        var c = _resources.Config;
        var boss = _manager.BossHotKeyRegistered switch { true => "已绑定", false => "注册失败", _ => "未注册" };
        return new WorkbenchSettingsDto(c.Device.AdbPath, string.Join(",", c.Device.Ports), c.Device.ConnectTimeoutMs, c.Device.GamePackageName,
            c.Device.GameStartTimeoutMs, c.Device.AutoConnect, c.Device.BackendMode, c.Run.ActionDelayMinMs, c.Run.ActionDelayMaxMs,
            c.Run.SceneTimeoutMs, c.Run.BattleTimeoutMs, c.Run.PollIntervalMs, c.Run.StepRetries, c.Run.RecoveryRetries,
            c.Run.SaveFailureScreenshots, c.Run.LogRetentionDays, c.Run.StallTimeoutMinutes, c.Run.LogLoopDetection,
            c.Run.LimitToastDetection, c.Run.WantedPopupPolicy, c.Vision.ReferenceWidth, c.Vision.ReferenceHeight,
            c.Vision.DefaultThreshold, c.MultiInstance.MaxConcurrency, c.BossKey.Enabled, c.BossKey.Hotkey, boss, c.Web.LanAccess,
            c.MultiInstance.Instances.Select(item => new WorkbenchInstanceInfoDto(item.Id, item.AdbPort, item.DisplayName, item.Enabled)).ToList());
    }

    public (bool Success, string Message) SaveSettings(WorkbenchSettingsDto s)
    {
        var ports = new List<int>();
        foreach (var part in (s.PortsCsv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!int.TryParse(part, out var port) || port is <= 0 or > 65535) return (false, $"端口列表格式错误：{part}");
            ports.Add(port);
        }

        var c = _resources.Config;
        if (s.ReferenceWidth != c.Vision.ReferenceWidth || s.ReferenceHeight != c.Vision.ReferenceHeight)
        {
            try { _resources.ReconfigureVision(s.ReferenceWidth, s.ReferenceHeight); }
            catch (Exception ex) { return (false, "参考分辨率无效：" + ex.Message); }
            (c.Vision.ReferenceWidth, c.Vision.ReferenceHeight) = (s.ReferenceWidth, s.ReferenceHeight);
        }
        c.Device.AdbPath = s.AdbPath ?? "";
        c.Device.Ports = ports.ToArray();
        c.Device.ConnectTimeoutMs = s.ConnectTimeoutMs;
        c.Device.GamePackageName = s.GamePackageName ?? "";
        c.Device.GameStartTimeoutMs = s.GameStartTimeoutMs;
        c.Device.AutoConnect = s.AutoConnect;
        c.Device.BackendMode = s.BackendMode ?? "auto";
        c.Run.ActionDelayMinMs = s.ActionDelayMinMs;
        c.Run.ActionDelayMaxMs = s.ActionDelayMaxMs;
        c.Run.SceneTimeoutMs = s.SceneTimeoutMs;
        c.Run.BattleTimeoutMs = s.BattleTimeoutMs;
        c.Run.PollIntervalMs = s.PollIntervalMs;
        c.Run.StepRetries = s.StepRetries;
        c.Run.RecoveryRetries = s.RecoveryRetries;
        c.Run.SaveFailureScreenshots = s.SaveFailureScreenshots;
        c.Run.LogRetentionDays = s.LogRetentionDays;
        c.Run.StallTimeoutMinutes = s.StallTimeoutMinutes;
        c.Run.LogLoopDetection = s.LogLoopDetection;
        c.Run.LimitToastDetection = s.LimitToastDetection;
        c.Run.WantedPopupPolicy = s.WantedPopupPolicy ?? "refuse";
        c.Vision.DefaultThreshold = s.DefaultThreshold;
        c.MultiInstance.MaxConcurrency = s.MaxConcurrency;
        c.BossKey.Enabled = s.BossKeyEnabled;
        c.BossKey.Hotkey = s.BossKeyHotkey ?? "";
        c.Web.LanAccess = s.LanAccess;
        foreach (var item in s.Instances ?? [])
        {
            var profile = c.MultiInstance.Instances.FirstOrDefault(p => p.Id == item.Id);
            if (profile is null) continue;
            profile.AdbPort = item.AdbPort;
            profile.DisplayName = item.DisplayName;
            profile.Enabled = item.Enabled;
        }
        _resources.SaveConfig();
        return (true, "设置已保存（并发数与局域网访问重启后生效）");
    }

    public Task<(bool Success, string Message)> ConnectDeviceAsync() => ConnectDeviceAsync(autoStartTasks: false);

    /// <summary>连接设备（MuMu 启动、adb 连接、游戏启动）；等待进入庭院在后台进行。</summary>
    private async Task<(bool Success, string Message)> ConnectDeviceAsync(bool autoStartTasks)
    {
        var session = Session;
        if (session is null || session.State is InstanceSessionState.Faulted)
            session = Attach(_manager.Open(_profile, autoConnect: false));
        try
        {
            await session.ConnectAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return (false, "连接失败：" + ex.Message);
        }
        _ = Task.Run(async () =>
        {
            try
            {
                await session.WaitForHomeAsync(CancellationToken.None).ConfigureAwait(false);
                if (!autoStartTasks) return;
                var result = await _manager.StartTasksAsync(_profile.Id).ConfigureAwait(false);
                if (!result.Success) session.Log.Warn(result.Message);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { session.Log.Warn(ex.Message); }
        });
        return (true, $"设备已连接：{session.Device?.Serial}");
    }

    public async Task<(bool Success, string Message)> DisconnectDeviceAsync()
    {
        if (Session?.Device is null) return (false, "设备未连接");
        await _manager.StopAsync(_profile.Id, closeEmulator: false).ConfigureAwait(false);
        return (true, "已断开设备，模拟器保持运行");
    }
}
