using System.Diagnostics;
using YysHelper.Core.Licensing;
using YysHelper.Core.Runtime;
using YysHelper.Core.Scheduling;
using YysHelper.Core.Vision;
using LogLevel = YysHelper.Core.Runtime.LogLevel;

namespace YysHelper.WebHost;

/// <summary>
/// 网页工作台：在当前实例档案与它的 DeviceSession 之上实现全部工作台接口。
/// </summary>
public sealed partial class Workbench : IWorkbenchProvider, IRunControlWorkbench, IInstanceWorkbench, ILicenseWorkbench, IDisposable
{
    private const int MaxLogs = 500;
    private readonly SharedRuntimeResources _resources;
    private readonly MultiInstanceManager _manager;
    private readonly InstanceProfile _profile;
    private readonly LicenseRuntime _license;
    private readonly object _sync = new();
    private readonly List<WorkbenchLogDto> _logs = new();
    private readonly List<string> _recentRounds = new();
    private DeviceSession? _session;
    private (HalconVisionEngine Vision, bool Ok)? _selfCheck;

    public Workbench(SharedRuntimeResources resources, MultiInstanceManager manager, InstanceProfile profile, LicenseRuntime license)
    {
        _resources = resources;
        _manager = manager;
        _profile = profile;
        _license = license;
        _updates = new UpdateService(resources);
        _updates.Log += Info;
    }

    public event Action<WorkbenchLogDto>? LogWritten;

    public DeviceSession? Session { get { lock (_sync) return _session; } }
    public string? Serial => Session?.Device?.Serial;
    public string StateText => StateName(Session?.State);

    /// <summary>程序自身的消息也进入工作台日志。</summary>
    public void Info(string message) => Append(new WorkbenchLogDto(DateTime.Now.ToString("HH:mm:ss"), LogLevel.Info.ToString(), message));

    public WorkbenchSnapshot Snapshot()
    {
        var session = Session;
        var progress = session?.Progress;
        var device = session?.Device;
        var run = _resources.Config.Run;
        var templates = _resources.Templates.Templates.Where(template => template.Required).ToList();
        var elapsed = progress?.RunStartedAt is { } started ? (DateTime.Now - started).TotalSeconds : 0;
        var completed = progress?.CompletedRuns ?? 0;
        var stages = progress?.StageLabels ?? [];
        string? screen = null;
        try { if (device is not null) screen = $"{device.ScreenSize.Width}x{device.ScreenSize.Height}"; } catch { }
        string[] rounds;
        lock (_sync) rounds = _recentRounds.TakeLast(10).ToArray();
        return new WorkbenchSnapshot
        {
            Hosted = true,
            Version = UpdateService.CurrentVersion,
            ProfileId = _profile.Id,
            State = StateName(session?.State),
            StateCode = (session?.State ?? InstanceSessionState.Discovered).ToString(),
            Connected = device is not null,
            Serial = device?.Serial ?? "",
            Screen = screen ?? "",
            HalconOk = HalconOk(),
            TemplateReady = $"{templates.Count(template => template.HasEnabledExistingVariant)}/{templates.Count}",
            Paused = session?.State == InstanceSessionState.Paused,
            CurrentTask = progress?.CurrentTaskName ?? "",
            ProgressDone = progress?.TaskFinished.Count ?? 0,
            ProgressTotal = _profile.Tasks.Count(task => task.Enabled),
            CompletedRuns = completed,
            MaxRuns = progress?.MaxRuns ?? 0,
            FailedRuns = progress?.FailedRuns ?? 0,
            ElapsedSeconds = Math.Round(elapsed),
            AverageRound = completed > 0 ? TimeSpan.FromSeconds(elapsed / completed).ToString(@"mm\:ss") : "-",
            DelayText = $"{run.ActionDelayMinMs}-{run.ActionDelayMaxMs} ms",
            PollText = $"{run.PollIntervalMs} ms",
            StageLabels = stages,
            ActiveStep = progress?.CurrentStage is { } stage ? stages.ToList().IndexOf(stage) : -1,
            RecentRounds = rounds,
            Tasks = _profile.Tasks.Select(task => new WorkbenchTaskDto(task.Id, TaskTitle(task.Id), task.Enabled, task.MaxRuns, task.Priority, task.Loop)).ToList(),
            Error = session?.State == InstanceSessionState.Faulted ? "会话故障：" + LastError() : "",
        };
    }

    public IReadOnlyList<WorkbenchLogDto> LogBacklog(int max)
    {
        lock (_sync) return _logs.TakeLast(Math.Max(0, max)).ToList();
    }

    public async Task<(bool ok, string? error)> StartAsync()
    {
        var session = Session;
        if (session is null || session.State is InstanceSessionState.Faulted)
        {
            Attach(_manager.Open(_profile, autoStartTasks: true));
            return (true, "正在连接设备，进入庭院后自动启动任务");
        }
        if (session.Device is null)
        {
            var (connected, message) = await ConnectDeviceAsync(autoStartTasks: true).ConfigureAwait(false);
            return connected ? (true, message + "，进入庭院后自动启动任务") : (false, message);
        }

        var start = _manager.StartTasksAsync(_profile.Id);
        // 不等待任务跑完：启动被拒、已开始运行或等待 3 秒后返回。
        var deadline = Environment.TickCount64 + 3000;
        while (!start.IsCompleted && session.State != InstanceSessionState.Running && Environment.TickCount64 < deadline)
            await Task.Delay(50).ConfigureAwait(false);
        if (start.IsCompleted) return start.Result.Success ? (true, start.Result.Message) : (false, start.Result.Message);
        return (true, session.State == InstanceSessionState.Running ? "任务已启动" : "任务排队等待空闲名额");
    }

    public Task StopAsync() => _manager.StopAsync(_profile.Id);

    public (bool Success, string Message) Pause()
    {
        if (Session?.Scheduler is not { IsRunning: true }) return (false, "没有正在运行的任务");
        _manager.Pause(_profile.Id);
        return (true, "已请求暂停，本轮结束后生效");
    }

    public (bool Success, string Message) Resume()
    {
        if (Session?.Scheduler is not { IsRunning: true }) return (false, "没有正在运行的任务");
        _manager.Resume(_profile.Id);
        return (true, "已继续运行");
    }

    /// <summary>一个进程服务一个实例：以 --instance 再启动本程序。</summary>
    public (bool Success, string Message) StartInstance(string id)
    {
        var profile = _resources.Config.MultiInstance.Instances.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
        if (profile is null) return (false, $"没有 id 为 {id} 的实例配置");
        if (new InstanceRegistry(InstanceRegistry.DefaultPath).Load(InstanceRegistry.StaleAfter).Any(entry => entry.ProfileId == id))
            return (false, $"实例 {id} 已在运行");
        var executable = Environment.ProcessPath ?? "dotnet";
        var psi = new ProcessStartInfo(executable) { UseShellExecute = false };
        if (Path.GetFileNameWithoutExtension(executable) == "dotnet") psi.ArgumentList.Add(typeof(Workbench).Assembly.Location);
        psi.ArgumentList.Add("--instance");
        psi.ArgumentList.Add(id);
        Process.Start(psi);
        return (true, $"已启动实例 {profile.DisplayName}（{id}）");
    }

    public LicenseStatusDto LicenseStatus()
    {
        var status = _license.Status;
        return new LicenseStatusDto(status.State.ToString(), status.StateText, status.CardFace, status.IsForever, status.SecondsLeft,
            status.RemainingText, status.MaxDevices, status.MaxWindows, status.DeviceId, status.InstanceId, status.Message);
    }

    public async Task<(bool Success, string Message)> RefreshLicenseAsync()
    {
        var result = await _license.RefreshAsync().ConfigureAwait(false);
        Info("授权刷新：" + result.Message);
        return (result.Ok, result.Message);
    }

    public void Dispose()
    {
        StopOcrCollect();
    }

    private DeviceSession Attach(DeviceSession session)
    {
        lock (_sync)
        {
            if (ReferenceEquals(_session, session)) return session;
            _session = session;
        }
        session.Log.Written += entry => Append(new WorkbenchLogDto(entry.Time.ToString("HH:mm:ss"), entry.Level.ToString(), entry.Message));
        session.ProgressChanged += (task, done, total) => Round($"{task} 第 {done}/{total} 轮完成");
        session.TaskFailed += task => Round($"{task} 本轮失败");
        return session;
    }

    private void Round(string text)
    {
        lock (_sync)
        {
            _recentRounds.Add($"{DateTime.Now:HH:mm:ss} {text}");
            if (_recentRounds.Count > 50) _recentRounds.RemoveAt(0);
        }
    }

    private void Append(WorkbenchLogDto dto)
    {
        lock (_sync)
        {
            _logs.Add(dto);
            if (_logs.Count > MaxLogs) _logs.RemoveAt(0);
        }
        LogWritten?.Invoke(dto);
    }

    private string LastError()
    {
        lock (_sync) return _logs.LastOrDefault(log => log.Level == LogLevel.Error.ToString())?.Message ?? "请查看日志";
    }

    private bool HalconOk()
    {
        var vision = _resources.Vision;
        if (_selfCheck is { } cached && ReferenceEquals(cached.Vision, vision)) return cached.Ok;
        var ok = vision.SelfCheck().Ok;
        _selfCheck = (vision, ok);
        return ok;
    }

    private static string StateName(InstanceSessionState? state) => state switch
    {
        InstanceSessionState.Connecting => "连接中",
        InstanceSessionState.WaitingForLogin => "等待进入庭院",
        InstanceSessionState.Ready => "就绪",
        InstanceSessionState.WaitingForSlot => "排队中",
        InstanceSessionState.Running => "运行中",
        InstanceSessionState.Paused => "已暂停",
        InstanceSessionState.Stopping => "停止中",
        InstanceSessionState.Completed => "已完成",
        InstanceSessionState.Faulted => "故障",
        InstanceSessionState.Stopped => "已停止",
        InstanceSessionState.Disposed => "已释放",
        _ => "未连接",
    };
}
