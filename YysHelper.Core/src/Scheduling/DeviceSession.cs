/*
 * Manages one emulator instance's connection and task run. ConnectAsync starts the instance
 * through MuMu, connects over ADB, may wrap that in a hybrid backend, attaches a GameControl and
 * brings the game to the foreground. WaitForHomeAsync polls frames until the home template shows.
 * StartTasks checks license, vision and templates, drops daily tasks already done, then builds a
 * TaskContext and AutoTaskScheduler and starts them. Scheduler events are mirrored into progress
 * fields under _progressSync and raised again as session events. Game must be set by ConnectAsync
 * or ForProbe before WaitForHomeAsync or StartTasks can work.
 */
namespace YysHelper.Core.Scheduling;

using YysHelper.Core.Action;
using YysHelper.Core.Device;
using YysHelper.Core.Licensing;
using YysHelper.Core.Runtime;
using YysHelper.Core.Vision;

/// <summary>
/// Owns its device backend, log and token source. Dispose stops the session synchronously, then
/// releases the scheduler, the vision subscription, the log and the token source.
/// </summary>
public sealed class DeviceSession : IDisposable
{
    private readonly SharedRuntimeResources _resources;
    private readonly Func<InstanceProfile, TaskCreationResult> _taskFactory;
    /// <summary>
    /// _ctsSync guards swapping and disposing _cts. StopAsync cancels one source and installs a
    /// fresh one, so a later ConnectAsync or WaitForHomeAsync does not start out cancelled.
    /// </summary>
    private readonly object _ctsSync = new();
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// _progressSync guards every progress field below and _activeTasks, because scheduler
    /// callbacks can run on the task thread while Progress is read from elsewhere.
    /// </summary>
    private readonly object _progressSync = new();
    private string? _currentTaskId;
    private string? _currentTaskName;
    /// <summary>
    /// _completedRuns and _maxRuns describe the current task only; _failedRuns counts across the
    /// whole run until ResetProgressLocked.
    /// </summary>
    private int _completedRuns;
    private int _maxRuns;
    private int _failedRuns;
    private DateTime? _runStartedAt;
    /// <summary>
    /// Keeps the last completed-run count per task id, so a task that is started again shows its
    /// earlier count instead of zero.
    /// </summary>
    private readonly Dictionary<string, int> _taskCompleted = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Outcome per task id, removed again whenever that task starts, resumes or waits.
    /// </summary>
    private readonly Dictionary<string, TaskOutcome> _taskFinished = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds every task the factory produced, including ones skipped as done today, so the
    /// mark-done callbacks can resolve _currentTaskId to a task.
    /// </summary>
    private readonly Dictionary<string, IGameTask> _activeTasks = new(StringComparer.OrdinalIgnoreCase);
    private string[] _stageLabels = [];
    private string? _currentStage;
    private bool _disposed;

    public MuMuController MuMu { get; } = new();

    internal DeviceSession(InstanceProfile profile, SharedRuntimeResources resources,
        Func<InstanceProfile, TaskCreationResult> taskFactory)
    {
        Profile = profile;
        _resources = resources;
        _taskFactory = taskFactory;
        Log = new RunLog(AppPaths.LogsDir, profile.Id);
        FailureDirectory = AppPaths.InstanceFailuresDir(profile.Id);
        State = InstanceSessionState.Discovered;
        _resources.VisionChanged += OnVisionChanged;
    }

    public InstanceProfile Profile { get; }
    public IDeviceBackend? Device { get; private set; }
    public GameControl? Game { get; private set; }
    public RunLog Log { get; }
    public string FailureDirectory { get; }
    public AutoTaskScheduler? Scheduler { get; private set; }
    public TaskContext? TaskContext { get; private set; }
    public InstanceSessionState State { get; private set; }
    /// <summary>
    /// Copies the dictionaries and stage labels under the lock, so callers get a snapshot that
    /// later scheduler events cannot change.
    /// </summary>
    public SessionProgressSnapshot Progress
    {
        get
        {
            lock (_progressSync)
            {
                return new SessionProgressSnapshot(
                    _currentTaskId,
                    _currentTaskName,
                    _completedRuns,
                    _maxRuns,
                    _failedRuns,
                    _runStartedAt,
                    new Dictionary<string, int>(_taskCompleted, StringComparer.OrdinalIgnoreCase),
                    new Dictionary<string, TaskOutcome>(_taskFinished, StringComparer.OrdinalIgnoreCase),
                    [.. _stageLabels],
                    _currentStage);
            }
        }
    }

    /// <summary>
    /// Reads the source that is current at the time of the call. A token read before StopAsync
    /// stays cancelled, while reads after it get the replacement source.
    /// </summary>
    internal CancellationToken CancellationToken => CurrentToken;

    public event Action<byte[]>? FrameCaptured;
    public event System.Action? StateChanged;
    public event Action<IGameTask>? TaskStarted;
    /// <summary>检测到任务已完成或待命，但全局进度只增加一次。</summary>
    public event Action<IGameTask, int>? TaskResumed;
    /// <summary>完成后等待下一档（结界寄养 6h），期间可随时重启。</summary>
    public event Action<IGameTask, TimeSpan>? TaskWaiting;
    public event Action<IGameTask, TaskOutcome>? TaskFinished;
    public event Action<string, int, int>? ProgressChanged;
    public event Action<string>? TaskFailed;
    /// <summary>任务放弃（如多次冲进今天没完成），用 toast 提醒用户。</summary>
    public event Action<string, string>? AttentionRequired;
    public event Action<string>? StageChanged;

    /// <summary>
    /// Wraps an already-connected device and skips ConnectAsync and the game launch, going straight
    /// from Discovered to Ready.
    /// </summary>
    internal static DeviceSession ForProbe(
        InstanceProfile profile,
        SharedRuntimeResources resources,
        IDeviceBackend device,
        Func<InstanceProfile, TaskCreationResult> taskFactory)
    {
        var session = new DeviceSession(profile, resources, taskFactory);
        session.AttachDevice(device);
        session.SetState(InstanceSessionState.Ready);
        return session;
    }

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        // Reconnect must fully release the previous session's resources before
        // creating new ones.
        if (Game is not null) Game.FrameCaptured -= OnFrameCaptured;
        Device?.Dispose();
        Device = null;
        Game = null;
        // Each of the three steps below that fails logs its message, sets Faulted and throws
        // InvalidOperationException.
        SetState(InstanceSessionState.Connecting);
        // Either StopAsync (through _cts) or the caller's token can abort the connect. The linked
        // source is disposed when the method returns.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(CurrentToken, cancellationToken);
        var token = linked.Token;
        var start = await MuMu.StartAsync(_resources.Config.Device.AdbPath, Profile.AdbPort,
            _resources.Config.Device.ConnectTimeoutMs, token).ConfigureAwait(false);
        if (!start.Success)
        {
            Log.Error(start.Message);
            SetState(InstanceSessionState.Faulted);
            throw new InvalidOperationException(start.Message);
        }

        // ConnectToPort is synchronous, so it runs on the thread pool. The token can only stop it
        // before it starts, not while it is running.
        var connect = await Task.Run(() => AdbBackend.ConnectToPort(_resources.Config.Device.AdbPath,
            Profile.AdbPort, _resources.Config.Device.ConnectTimeoutMs), token).ConfigureAwait(false);
        if (connect.Backend is not { } adb)
        {
            Log.Error(connect.Message);
            SetState(InstanceSessionState.Faulted);
            throw new InvalidOperationException(connect.Message);
        }

        (adb as IGamePackageAware)?.SetGamePackage(_resources.Config.Device.GamePackageName);

        // 截图/按键走 MuMu IPC（命令不落盘，无 adbd root 无法跑的都能走）；环境管理留 ADB。
        IDeviceBackend backend = adb;
        // A null mode or "adb" (trimmed, any case) keeps plain ADB. Any other value tries the
        // hybrid backend, and a failure there only warns and falls back to ADB.
        var mode = (_resources.Config.Device.BackendMode ?? "adb").Trim();
        if (!string.Equals(mode, "adb", StringComparison.OrdinalIgnoreCase))
        {
            if (HybridDeviceBackend.TryCreate(adb, MuMu.CliPath, MuMu.InstanceIndex,
                _resources.Config.Device.GamePackageName, _resources.Config, Log,
                out var hybrid, out var hybridMessage))
            {
                backend = hybrid;
                Log.Info(hybridMessage);
            }
            else
            {
                Log.Warn($"MuMu IPC 后端不可用，回退 ADB：{hybridMessage}");
            }
        }
        AttachDevice(backend);

        // The launch check goes through the raw adb backend even when the attached backend is the
        // hybrid one.
        var launch = await new GameLauncher().EnsureForegroundAsync(adb,
            _resources.Config.Device.GamePackageName,
            _resources.Config.Device.GameStartTimeoutMs, token).ConfigureAwait(false);
        if (!launch.Success)
        {
            Log.Error(launch.Message);
            SetState(InstanceSessionState.Faulted);
            throw new InvalidOperationException(launch.Message);
        }

        // Success messages are logged only once all three steps have passed; on failure only the
        // failing step's message is logged.
        Log.Info(start.Message);
        Log.Info(connect.Message);
        Log.Info(launch.Message);
    }

    public async Task WaitForHomeAsync(CancellationToken cancellationToken)
    {
        // Without this template the loop below could never succeed, so it fails at once instead.
        if (!_resources.Vision.HasTemplate("home.explore"))
        {
            throw new InvalidOperationException("缺少庭院模板，无法判断登录状态");
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(CurrentToken, cancellationToken);
        var token = linked.Token;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // Checked on every pass because StopAsync or a reconnect can null Game while this loop
            // is waiting.
            if (Game is null) throw new InvalidOperationException("设备尚未连接");
            using var frame = Game.Capture();
            if (Game.Find(frame, "home.explore") is not null)
            {
                SetState(InstanceSessionState.Ready);
                Log.Info("已检测到庭院，账号就绪");
                return;
            }

            // SetState ignores repeats, so StateChanged fires once on entering WaitingForLogin,
            // not on every poll.
            SetState(InstanceSessionState.WaitingForLogin);
            // The delay has a floor of 250 ms: a PollIntervalMs of 100 waits 250, and 1000 waits
            // 1000.
            await Task.Delay(Math.Max(250, _resources.Config.Run.PollIntervalMs), token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reports refusal through TaskStartResult instead of throwing. Checks run in order: device,
    /// already running, license, vision self-check, factory errors, daily skips, then three
    /// template checks.
    /// </summary>
    public TaskStartResult StartTasks()
    {
        if (Game is null) return new TaskStartResult(false, "设备尚未连接");
        if (Scheduler is { IsRunning: true }) return new TaskStartResult(true, "任务已在运行");

        // 卡密过期/失效时拒绝启动（durable 门控）。
        var license = LicenseRuntime.Current;
        // A null license does not block the start; only a present license whose status is not
        // usable does.
        if (license is not null && !license.Status.IsUsable)
        {
            return new TaskStartResult(false, "卡密无效或未激活，无法启动任务：" + license.Status.Message);
        }

        var vision = _resources.Vision.SelfCheck();
        if (!vision.Ok) return new TaskStartResult(false, vision.Message);

        var creation = _taskFactory(Profile);
        if (creation.Errors.Count > 0) return new TaskStartResult(false, string.Join(Environment.NewLine, creation.Errors));
        var now = DateTime.Now;
        // 每日奖励的「全部完成后不再执行」：当日已完成的跳过，跨日自动刷新。
        var runnable = new List<IGameTask>(creation.Tasks.Count);
        foreach (var task in creation.Tasks)
        {
            var config = FindTaskConfig(task.Id);
            // A DailyOnce task is skipped when its stored LastDoneDay equals today's game day,
            // computed with that task's own reset hour.
            if (task.DailyOnce
                && config?.LastDoneDay is { } doneDay
                && doneDay == DailyTaskClock.GameDay(now, task.DailyResetHour))
            {
                Log.Info($"{task.DisplayName}：今日已完成，跳过执行");
                continue;
            }
            runnable.Add(task);
        }
        // When every task was skipped, this counts as success and the session returns to Ready; an
        // empty factory result is a failure.
        if (runnable.Count == 0)
        {
            SetState(InstanceSessionState.Ready);
            return creation.Tasks.Count > 0
                ? new TaskStartResult(true, "今日的每日任务均已完成")
                : new TaskStartResult(false, "没有可执行的任务");
        }

        // Merges the templates every runnable task declares, removes case-insensitive duplicates,
        // and keeps the names vision has not loaded.
        var missingRequiredTemplates = runnable
            .SelectMany(task => task.RequiredTemplateNames)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(name => !_resources.Vision.HasTemplate(name))
            .ToList();
        if (missingRequiredTemplates.Count > 0)
            return new TaskStartResult(false, "缺少必需模板：" + string.Join("、", missingRequiredTemplates));
        // Templates marked Required that have an enabled variant on disk but did not load are
        // reported as decode failures. The reason uses up to 5 vision load errors whose text
        // starts with "name/", or else the bare names.
        var failedRequired = _resources.Templates.Templates
            .Where(template => template.Required && template.HasEnabledExistingVariant
                && !_resources.Vision.HasTemplate(template.Name))
            .Select(template => template.Name)
            .ToList();
        if (failedRequired.Count > 0)
        {
            var loadErrors = _resources.Vision.LoadErrors
                .Where(error => failedRequired.Any(name =>
                    error.StartsWith($"{name}/", StringComparison.OrdinalIgnoreCase)))
                .Take(5)
                .ToList();
            var reason = loadErrors.Count > 0
                ? string.Join("；", loadErrors)
                : string.Join("、", failedRequired);
            // The hint is added only when BaseDir contains a character above 127.
            var pathHint = AppPaths.BaseDir.Any(ch => ch > 127) ? "；程序路径含非 ASCII 字符，建议移到纯英文路径" : "";
            return new TaskStartResult(false, "模板解码失败：" + reason + pathHint);
        }

        var requiredNames = _resources.Templates.Templates
            .Where(template => template.Required)
            .Select(template => template.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Readable-file issues are limited to required templates, and at most 5 are reported.
        var readableIssues = _resources.Templates.ValidateReadable()
            .Where(issue => requiredNames.Contains(issue.TemplateName))
            .Take(5)
            .ToList();
        if (readableIssues.Count > 0)
        {
            var hint = AppPaths.BaseDir.Any(ch => ch > 127) ? "；程序路径含非 ASCII 字符，建议移到纯英文路径" : "";
            return new TaskStartResult(false, "模板文件不可用：" +
                string.Join("；", readableIssues.Select(issue => $"{issue.TemplateName}/{issue.VariantName}：{issue.Message}")) + hint);
        }

        // Removes the old context's handlers. Frames from the old context's Game are unhooked only
        // when it differs from the current Game, whose handler from AttachDevice must stay.
        if (TaskContext is not null) TaskContext.StageChanged -= OnTaskStageChanged;
        if (TaskContext is not null && !ReferenceEquals(TaskContext.Game, Game)) TaskContext.Game.FrameCaptured -= OnFrameCaptured;
        Scheduler?.Dispose();
        lock (_progressSync)
        {
            _activeTasks.Clear();
            // Rebuilt from all created tasks, not just the runnable ones, so the mark-done
            // callbacks can find any task by id.
            foreach (var task in creation.Tasks) _activeTasks[task.Id] = task;
        }
        TaskContext = new TaskContext(Game, Log, _resources.Config, Profile.Tasks);
        TaskContext.StageChanged += OnTaskStageChanged;
        // Both callbacks run on the task thread and record completion for whichever task is
        // current at that moment.
        TaskContext.DailyDoneReached = MarkDailyDoneForCurrent;
        TaskContext.FosterDoneReached = MarkFosterDoneForCurrent;
        Scheduler = new AutoTaskScheduler(Log, TaskContext, 300000);
        // Handlers are attached before Start so no early scheduler event is missed.
        Scheduler.TaskStarted += OnSchedulerTaskStarted;
        Scheduler.TaskResumed += OnSchedulerTaskResumed;
        Scheduler.TaskWaiting += OnSchedulerTaskWaiting;
        Scheduler.TaskFinished += OnSchedulerTaskFinished;
        Scheduler.ProgressChanged += OnSchedulerProgressChanged;
        Scheduler.TaskFailed += OnSchedulerTaskFailed;
        Scheduler.TaskNeedsAttention += OnSchedulerTaskNeedsAttention;
        Scheduler.StateChanged += OnSchedulerStateChanged;
        if (!Scheduler.Start(runnable)) return new TaskStartResult(false, "调度器未能启动");
        // Entering Running from Ready clears progress in SetState; if the scheduler's own Running
        // event arrived first, this call does nothing.
        SetState(InstanceSessionState.Running);
        return new TaskStartResult(true, "任务已启动");
    }

    /// <summary>
    /// Both do nothing when no scheduler has been created.
    /// </summary>
    public void Pause() => Scheduler?.Pause();
    public void Resume() => Scheduler?.Resume();

    public async Task StopAsync()
    {
        if (_disposed) return;
        SetState(InstanceSessionState.Stopping);
        CancellationTokenSource stopping;
        // Takes the source under the lock but cancels it outside, so cancellation callbacks do not
        // run while the lock is held.
        lock (_ctsSync) stopping = _cts;
        stopping.Cancel();
        Scheduler?.Stop();
        var scheduler = Scheduler;
        if (scheduler is not null)
        {
            // Waits up to 5 s on the thread pool. A timeout only logs a warning, and the device is
            // still torn down.
            var stopped = await Task.Run(() => scheduler.WaitForExit(5000)).ConfigureAwait(false);
            if (!stopped) Log.Warn("任务未在 5 秒内停止");
        }
        if (Game is not null) Game.FrameCaptured -= OnFrameCaptured;
        Device?.Dispose();
        Device = null;
        Game = null;
        lock (_ctsSync)
        {
            // Replaces the source only if nothing swapped it meanwhile and the session is not
            // disposed. Concurrent StopAsync calls therefore create just one new source, and none
            // appears after Dispose.
            if (!_disposed && ReferenceEquals(_cts, stopping))
                _cts = new CancellationTokenSource();
        }
        // This final state overrides any Completed that a scheduler event may have set during
        // shutdown.
        SetState(InstanceSessionState.Stopped);
    }

    public async Task WaitForExitAsync(CancellationToken cancellationToken)
    {
        // Polls every 100 ms and returns at once when there is no scheduler. Cancelling the token
        // throws from Task.Delay.
        while (Scheduler?.IsRunning == true)
        {
            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only logs and changes state; the device and scheduler are left as they are.
    /// </summary>
    public void MarkFaulted(Exception exception)
    {
        Log.Error("会话故障：" + exception.Message);
        SetState(InstanceSessionState.Faulted);
    }

    /// <summary>
    /// Lets the manager drive state through the same rules, including the progress reset on
    /// entering Running.
    /// </summary>
    internal void SetStateForManager(InstanceSessionState state) => SetState(state);

    public void Dispose()
    {
        if (_disposed) return;
        // _disposed is still false here, so StopAsync runs its full teardown before the flag is
        // set below.
        StopAsync().GetAwaiter().GetResult();
        Scheduler?.Dispose();
        _resources.VisionChanged -= OnVisionChanged;
        Log.Dispose();
        lock (_ctsSync)
        {
            // Setting the flag under the same lock StopAsync uses for the swap means no new source
            // can be installed after this dispose.
            _disposed = true;
            _cts.Dispose();
        }
    }

    private void AttachDevice(IDeviceBackend device)
    {
        // 运行中的任务仍用旧的控制器，它的帧继续送往预览，直到下一次启动任务。
        if (Game is not null && !ReferenceEquals(Game, TaskContext?.Game)) Game.FrameCaptured -= OnFrameCaptured;
        Device = device;
        // Every call builds a new GameControl with the current Vision instance, which is how
        // OnVisionChanged picks up reloaded templates.
        Game = new GameControl(device, _resources.Vision, _resources.Config.Run, Log)
        {
            InstanceId = Profile.Id,
            FailureDirectory = FailureDirectory
        };
        Game.FrameCaptured += OnFrameCaptured;
    }

    private void OnFrameCaptured(byte[] png) => FrameCaptured?.Invoke(png);

    private void OnVisionChanged()
    {
        // Rebinds the same device to a new GameControl. A running task keeps its old controller
        // until the next StartTasks.
        var device = Device;
        if (device is not null) AttachDevice(device);
    }

    private void OnTaskStageChanged(string stage)
    {
        lock (_progressSync) _currentStage = stage;
        StageChanged?.Invoke(stage);
    }

    private void OnSchedulerStateChanged(SchedulerState state)
    {
        // Any scheduler state other than Running, Paused or Stopping maps to Completed.
        var sessionState = state switch
        {
            SchedulerState.Running => InstanceSessionState.Running,
            SchedulerState.Paused => InstanceSessionState.Paused,
            SchedulerState.Stopping => InstanceSessionState.Stopping,
            _ => InstanceSessionState.Completed
        };
        SetState(sessionState);
    }

    private void OnSchedulerTaskStarted(IGameTask task)
    {
        lock (_progressSync)
        {
            _currentTaskId = task.Id;
            _currentTaskName = task.DisplayName;
            // Restores the count stored for this task, so returning to a task continues from it.
            // _maxRuns has a floor of 1, so a MaxRuns of 0 shows as 0/1.
            _completedRuns = _taskCompleted.GetValueOrDefault(task.Id);
            _maxRuns = Math.Max(1, task.MaxRuns);
            _taskFinished.Remove(task.Id);
            _stageLabels = task.StageLabels.ToArray();
            _currentStage = null;
        }
        TaskStarted?.Invoke(task);
    }

    private void OnSchedulerTaskResumed(IGameTask task, int completed)
    {
        lock (_progressSync)
        {
            _currentTaskId = task.Id;
            _currentTaskName = task.DisplayName;
            // Here the scheduler supplies the count, and it is written into _taskCompleted so
            // later starts of this task use it.
            _completedRuns = completed;
            _maxRuns = Math.Max(1, task.MaxRuns);
            _taskCompleted[task.Id] = completed;
            _taskFinished.Remove(task.Id);
            _stageLabels = task.StageLabels.ToArray();
            _currentStage = null;
        }
        TaskResumed?.Invoke(task, completed);
    }

    private void OnSchedulerTaskWaiting(IGameTask task, TimeSpan wait)
    {
        lock (_progressSync)
        {
            _currentTaskId = task.Id;
            _currentTaskName = task.DisplayName;
            // Waiting restores the stored count the same way a start does, so the display keeps
            // the task's progress during the wait.
            _completedRuns = _taskCompleted.GetValueOrDefault(task.Id);
            _maxRuns = Math.Max(1, task.MaxRuns);
            _taskFinished.Remove(task.Id);
            _stageLabels = task.StageLabels.ToArray();
            _currentStage = null;
        }
        TaskWaiting?.Invoke(task, wait);
    }

    // 每日奖励全部领完后结束 → 记录今日已完成（带任务的游戏日边界）。
    private void OnSchedulerTaskFinished(IGameTask task, TaskOutcome outcome)
    {
        // Only a successful DailyOnce run records the day. MarkDailyDone ignores a day that is
        // already stored, so an earlier DailyDoneReached mark does not save twice.
        if (task.DailyOnce && outcome == TaskOutcome.Succeeded)
        {
            MarkDailyDone(task);
        }
        lock (_progressSync)
        {
            _taskFinished[task.Id] = outcome;
        }
        TaskFinished?.Invoke(task, outcome);
    }

    // 任务线程在领取完成、断言前调用：仅当仍是当前执行的任务才记录。
    private void MarkDailyDoneForCurrent()
    {
        string? id;
        IGameTask? task;
        lock (_progressSync)
        {
            id = _currentTaskId;
            // Returns when no task is current or the id is not in _activeTasks. The task is marked
            // outside the lock because marking saves config.
            if (id is null || !_activeTasks.TryGetValue(id, out task)) return;
        }
        MarkDailyDone(task);
    }

    private void MarkDailyDone(IGameTask task)
    {
        var config = FindTaskConfig(task.Id);
        // A task with no matching config entry is not recorded.
        if (config is null) return;
        var day = DailyTaskClock.GameDay(DateTime.Now, task.DailyResetHour);
        // Repeated calls on the same game day neither log nor save again.
        if (config.LastDoneDay == day) return;
        config.LastDoneDay = day;
        Log.Info($"{task.DisplayName}：今日已完成，今天不再执行");
        try
        {
            _resources.SaveConfig();
        }
        catch (Exception exception)
        {
            // A failed save is only logged, and LastDoneDay stays set in memory, so this session
            // still treats the task as done today.
            Log.Warn("保存每日任务完成记录失败：" + exception.Message);
        }
    }

    // 结界寄养：记下完成时间，下次最早在该时间的 6 小时后再启动任务。
    private void MarkFosterDoneForCurrent(DateTime at)
    {
        IGameTask? task;
        lock (_progressSync)
        {
            // Same lookup as MarkDailyDoneForCurrent: nothing is recorded unless the current id
            // belongs to the active set.
            if (_currentTaskId is null || !_activeTasks.TryGetValue(_currentTaskId, out task)) return;
        }
        var config = FindTaskConfig(task.Id);
        if (config is null) return;
        // Overwritten on every call with no same-value check, so each report saves config again.
        config.FosterDoneAt = at;
        Log.Info($"{task.DisplayName}：记录寄养完成时间 {at:MM-dd HH:mm}，6 小时后再次检查");
        try
        {
            _resources.SaveConfig();
        }
        catch (Exception exception)
        {
            Log.Warn("保存结界寄养时间失败：" + exception.Message);
        }
    }

    private TaskConfig? FindTaskConfig(string taskId) =>
        Profile.Tasks.FirstOrDefault(task => string.Equals(task.Id, taskId, StringComparison.OrdinalIgnoreCase));

    private void OnSchedulerProgressChanged(string taskName, int completed, int total)
    {
        lock (_progressSync)
        {
            // The count is stored under the current task id, not under taskName, and the total has
            // a floor of 1.
            _completedRuns = completed;
            _maxRuns = Math.Max(1, total);
            if (_currentTaskId is not null) _taskCompleted[_currentTaskId] = completed;
        }
        ProgressChanged?.Invoke(taskName, completed, total);
    }

    private void OnSchedulerTaskFailed(string taskName)
    {
        // Counts failures across the whole run; only ResetProgressLocked sets it back to zero.
        lock (_progressSync) _failedRuns++;
        TaskFailed?.Invoke(taskName);
    }

    private void OnSchedulerTaskNeedsAttention(string taskName, string reason) =>
        AttentionRequired?.Invoke(taskName, reason);

    private void SetState(InstanceSessionState state)
    {
        // Repeated states are dropped, so StateChanged fires only on real changes.
        if (State == state) return;
        // Entering Running from anything but Paused or Stopping starts a fresh run: Ready to
        // Running clears counts and sets _runStartedAt, while Paused to Running keeps them.
        if (state == InstanceSessionState.Running
            && State is not (InstanceSessionState.Paused or InstanceSessionState.Stopping))
        {
            lock (_progressSync) ResetProgressLocked();
        }
        State = state;
        StateChanged?.Invoke();
    }

    private CancellationToken CurrentToken
    {
        get
        {
            lock (_ctsSync) return _cts.Token;
        }
    }

    /// <summary>
    /// The Locked suffix means the caller must already hold _progressSync.
    /// </summary>
    private void ResetProgressLocked()
    {
        _taskCompleted.Clear();
        _taskFinished.Clear();
        _currentTaskId = null;
        _currentTaskName = null;
        _completedRuns = 0;
        _maxRuns = 0;
        _failedRuns = 0;
        _stageLabels = [];
        _currentStage = null;
        // The run start time is set here, so it marks the most recent reset rather than the first
        // start.
        _runStartedAt = DateTime.Now;
    }
}
