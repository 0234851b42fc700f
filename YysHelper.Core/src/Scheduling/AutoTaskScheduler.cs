/*
 * Runs game tasks one after another on a background thread, lowest Priority value first. Each task
 * repeats RunOnce rounds until its run count, a finish flag, daily-once completion, a give-up or a
 * stop ends it. Waits and pauses are honoured between rounds. Each round gets a linked
 * cancellation source, which a stall watchdog, a log-loop detector and a limit-toast detector can
 * trigger through the TaskRunSignals placed on the shared TaskContext. A failed round goes through
 * screenshot and popup cleanup, then an escalation policy that may restart the game or give up.
 * Start, Stop, Pause and Resume come from other threads; events are raised on the worker thread.
 */
using YysHelper.Core.Runtime;
using YysHelper.Core.Vision;

namespace YysHelper.Core.Scheduling;

/// <summary>
/// 在一个后台线程上按优先级依次执行任务：每轮调用 RunOnce，处理失败恢复、等待、暂停与停止，
/// 并用停滞看门狗、日志循环检测与上限提示检测监视每一轮。
/// </summary>
public sealed class AutoTaskScheduler : IDisposable
{
    private readonly RunLog _log;
    private readonly TaskContext _context;
    private readonly TimeSpan _restartCooldown;
    /// <summary>
    /// Signalled while not paused. The worker waits on it, or on the stop token, before each round.
    /// </summary>
    private readonly ManualResetEventSlim _resumed = new(true);
    /// <summary>
    /// Tracks repeated failures within one task. It is reset when a task starts and after each
    /// successful round.
    /// </summary>
    private readonly RecoveryEscalationPolicy _policy = new();
    /// <summary>
    /// Replaced on every Start, because a cancelled source cannot be reset.
    /// </summary>
    private CancellationTokenSource _stop = new();
    private Thread? _thread;
    /// <summary>
    /// Volatile, because Pause and Resume write it from other threads while the worker reads it.
    /// </summary>
    private volatile bool _pauseRequested;
    /// <summary>
    /// Tick count of the last game restart. It is kept across tasks and given to the policy along
    /// with the cooldown.
    /// </summary>
    private long _lastRestartTicks;

    public AutoTaskScheduler(RunLog log, TaskContext context, int restartCooldownMs)
    {
        _log = log;
        _context = context;
        _restartCooldown = TimeSpan.FromMilliseconds(restartCooldownMs);
        // A StallTimeoutMinutes of 0 or less disables the stall check, because the watchdog only
        // acts when StallTimeout is positive.
        StallTimeout = TimeSpan.FromMinutes(context.Config.Run.StallTimeoutMinutes);
    }

    /// <summary>无进度心跳超过该时长即中止本轮（取自 Run.StallTimeoutMinutes）。</summary>
    internal TimeSpan StallTimeout { get; set; }

    public event Action<IGameTask>? TaskStarted;
    public event Action<IGameTask, int>? TaskResumed;
    public event Action<IGameTask, TimeSpan>? TaskWaiting;
    public event Action<IGameTask, TaskOutcome>? TaskFinished;
    public event Action<string, int, int>? ProgressChanged;
    public event Action<string>? TaskFailed;
    public event Action<string, string>? TaskNeedsAttention;
    public event Action<SchedulerState>? StateChanged;

    public bool IsRunning => _thread is { IsAlive: true };

    public bool Start(IReadOnlyList<IGameTask> tasks)
    {
        // Refuses to start while a worker is alive or when the list is empty.
        if (IsRunning || tasks.Count == 0) return false;
        // The old source is disposed only when no worker is alive.
        _stop.Dispose();
        _stop = new CancellationTokenSource();
        _pauseRequested = false;
        _resumed.Set();
        // OrderBy is stable, so equal priorities keep their input order. For example, priorities
        // 2, 1, 2 run the 1 task, then the two 2 tasks as given.
        var ordered = tasks.OrderBy(task => task.Priority).ToList();
        _thread = new Thread(() => Run(ordered)) { IsBackground = true, Name = "AutoTaskScheduler" };
        _thread.Start();
        return true;
    }

    public void Stop()
    {
        // Repeated Stop calls do nothing once cancellation has been requested.
        if (!IsRunning || _stop.IsCancellationRequested) return;
        StateChanged?.Invoke(SchedulerState.Stopping);
        _stop.Cancel();
        _resumed.Set();
    }

    /// <summary>暂停在两轮之间生效。</summary>
    public void Pause()
    {
        if (!IsRunning) return;
        _pauseRequested = true;
        // Takes effect at the next WaitIfPaused, before the next round starts; a round already in
        // progress continues.
        _resumed.Reset();
    }

    public void Resume()
    {
        _pauseRequested = false;
        _resumed.Set();
    }

    /// <summary>
    /// True when no thread was ever started. Otherwise it is Join's result within the timeout.
    /// </summary>
    public bool WaitForExit(int timeoutMs) => _thread?.Join(timeoutMs) ?? true;

    public void Dispose()
    {
        Stop();
        // Waits at most 5 s, so the background thread can outlive Dispose if a round ignores
        // cancellation.
        WaitForExit(5000);
    }

    private void Run(IReadOnlyList<IGameTask> tasks)
    {
        var stop = _stop.Token;
        StateChanged?.Invoke(SchedulerState.Running);
        try
        {
            foreach (var task in tasks)
            {
                if (stop.IsCancellationRequested) break;
                var outcome = RunTask(task, stop);
                // A null outcome means the task was stopped, and no TaskFinished is raised for it.
                if (outcome is { } finished) TaskFinished?.Invoke(task, finished);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other exception ends the whole task list, not just the current task.
            _log.Error("调度器异常：" + ex.Message);
        }
        finally
        {
            // Idle is raised on every exit path, including stop and error.
            StateChanged?.Invoke(SchedulerState.Idle);
        }
    }

    /// <summary>运行一个任务直到完成；被停止时返回 null。</summary>
    private TaskOutcome? RunTask(IGameTask task, CancellationToken stop)
    {
        // Task config is matched by Id ignoring case. A task with no config entry does not loop.
        var config = _context.Tasks.FirstOrDefault(item => string.Equals(item.Id, task.Id, StringComparison.OrdinalIgnoreCase));
        var loop = config?.Loop == true;
        var maxRuns = Math.Max(1, task.MaxRuns);
        var completed = 0;
        var failures = 0;
        _policy.Reset();
        _log.Info($"开始任务：{task.DisplayName}");
        TaskStarted?.Invoke(task);
        while (true)
        {
            WaitIfPaused(stop);
            if (stop.IsCancellationRequested) return null;
            // Looping and daily-once tasks skip this run-count check. A daily-once task ends after
            // its first completed round. A looping task ends only on FinishTask, a give-up or a
            // stop.
            if (!task.DailyOnce && !loop && completed >= maxRuns) return TaskOutcome.Succeeded;

            var result = RunRound(task, stop);
            if (result is null) return null;
            switch (result.Outcome)
            {
                case TaskOutcome.RoundCompleted:
                // A NaturalEnd round counts as a completed run. It ends the task only when
                // FinishTask is set or the task is daily-once.
                case TaskOutcome.NaturalEnd:
                    if (result.Outcome == TaskOutcome.NaturalEnd) _log.Info(result.Message);
                    completed++;
                    failures = 0;
                    _policy.Reset();
                    // maxRuns is reported even for looping tasks, so completed can exceed it.
                    ProgressChanged?.Invoke(task.DisplayName, completed, maxRuns);
                    if (result.FinishTask || task.DailyOnce) return TaskOutcome.Succeeded;
                    // WaitOne returns true when stop is signalled, which ends the task as stopped.
                    if (result.HasWait && stop.WaitHandle.WaitOne(result.WaitBeforeNextRun)) return null;
                    break;
                case TaskOutcome.Waiting:
                    // A waiting round neither counts as completed nor resets the failure count.
                    _log.Info($"{task.DisplayName}：等待 {result.WaitBeforeNextRun:hh\\:mm\\:ss} 后继续。{result.Message}");
                    TaskWaiting?.Invoke(task, result.WaitBeforeNextRun);
                    if (stop.WaitHandle.WaitOne(result.WaitBeforeNextRun)) return null;
                    TaskResumed?.Invoke(task, completed);
                    break;
                default:
                    failures++;
                    _log.Error($"{task.DisplayName} 本轮失败：{result.Message}");
                    TaskFailed?.Invoke(task.DisplayName);
                    // Recovery runs before the give-up check, so even the final failure gets a
                    // screenshot and popup cleanup.
                    var decision = Recover(task, result.Message, stop);
                    if (stop.IsCancellationRequested) return null;
                    // Gives up on the policy's verdict, or when failures exceed RecoveryRetries.
                    // For example, RecoveryRetries 2 gives up on the third consecutive failure.
                    if (decision == RecoveryEscalationPolicy.Decision.GiveUp || failures > _context.Config.Run.RecoveryRetries)
                    {
                        var reason = $"连续失败 {failures} 次：{result.Message}";
                        _log.Error($"{task.DisplayName} 已放弃：{reason}");
                        TaskNeedsAttention?.Invoke(task.DisplayName, reason);
                        return TaskOutcome.Failed;
                    }
                    break;
            }
        }
    }

    private void WaitIfPaused(CancellationToken stop)
    {
        // Returns immediately unless a pause was requested and no stop is pending.
        if (!_pauseRequested || stop.IsCancellationRequested) return;
        _log.Info("任务已暂停");
        StateChanged?.Invoke(SchedulerState.Paused);
        // Wakes on Resume or Stop, whichever comes first.
        WaitHandle.WaitAny([_resumed.WaitHandle, stop.WaitHandle]);
        if (stop.IsCancellationRequested) return;
        _log.Info("任务继续运行");
        StateChanged?.Invoke(SchedulerState.Running);
    }

    /// <summary>执行一轮并监视：停滞、日志循环中止本轮，上限提示自然结束任务。被停止时返回 null。</summary>
    private TaskRunResult? RunRound(IGameTask task, CancellationToken stop)
    {
        // Linked to the stop token, so either a user stop or a round signal cancels the token
        // passed to RunOnce.
        using var round = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // Cancel can be reached after round has been disposed at the end of this method; the
        // ObjectDisposedException that causes is ignored.
        var signals = new TaskRunSignals(() => { try { round.Cancel(); } catch (ObjectDisposedException) { } });
        // Tasks reach the signals through the shared context, which is cleared when the round
        // ends.
        _context.Signals = signals;
        var run = _context.Config.Run;
        var loopDetector = run.LogLoopDetection ? new LogLoopDetector() : null;
        // Kept in a variable so the same delegate can be removed in finally; otherwise each round
        // would leave a handler on the log.
        Action<LogEntry> onLog = entry => loopDetector?.Add(entry.Message);
        if (loopDetector is not null) _log.Written += onLog;
        var toastDetector = run.LimitToastDetection ? new LimitToastDetector() : null;
        long lastToastCheck = 0;
        var toastBusy = 0;
        Action<byte[]> onFrame = png =>
        {
            var now = Environment.TickCount64;
            // Throttles toast checks to one per second and one at a time. A frame within 1000 ms
            // of the last check, or one arriving while a check is running, is skipped. For
            // example, frames at 0, 400 and 1200 ms are checked at 0 and 1200 only.
            if (now - Interlocked.Read(ref lastToastCheck) < 1000 || Interlocked.Exchange(ref toastBusy, 1) == 1) return;
            Interlocked.Exchange(ref lastToastCheck, now);
            // Detection runs off the capturing thread. Its exceptions are dropped, and the busy
            // flag is cleared in every case.
            _ = Task.Run(() =>
            {
                try
                {
                    var vision = _context.Game.Vision;
                    if (toastDetector!.Detect(png, vision.ReferenceWidth, vision.ReferenceHeight) is { } keyword)
                        signals.RequestNaturalEnd($"{task.DisplayName}：检测到上限提示「{keyword}」，任务结束");
                }
                catch { }
                finally { Interlocked.Exchange(ref toastBusy, 0); }
            });
        };
        if (toastDetector is not null) _context.Game.FrameCaptured += onFrame;
        using var watchdog = new Timer(_ =>
        {
            // Runs every 200 ms, and a stall abort takes precedence over a log-loop abort. With
            // StallTimeout at 5 minutes, a LastTouchTicks more than 300000 ms old aborts the
            // round.
            if (StallTimeout > TimeSpan.Zero && Environment.TickCount64 - signals.LastTouchTicks > StallTimeout.TotalMilliseconds)
                signals.RequestAbort($"超过 {StallTimeout.TotalMinutes:0.#} 分钟没有进度，中止本轮");
            else if (loopDetector?.Detect() is { } hit)
                signals.RequestAbort($"日志循环：「{hit.Template}」{hit.Repeat}/{hit.Total} 次重复，中止本轮");
        }, null, 200, 200);

        TaskRunResult? result;
        try
        {
            result = task.RunOnce(_context, round.Token);
        }
        catch (OperationCanceledException) when (round.IsCancellationRequested)
        {
            // A cancellation of the round token is sorted out after finally, using the signals and
            // the stop token.
            result = null;
        }
        catch (Exception ex)
        {
            // Any other exception becomes an ordinary failed round, which goes through recovery.
            result = TaskRunResult.Failed(ex.Message);
        }
        finally
        {
            // Stops further watchdog ticks before the handlers and signals are detached.
            watchdog.Change(Timeout.Infinite, Timeout.Infinite);
            if (loopDetector is not null) _log.Written -= onLog;
            if (toastDetector is not null) _context.Game.FrameCaptured -= onFrame;
            _context.Signals = null;
        }

        // Precedence is natural end, then abort, then user stop, then the task's own result. So a
        // toast-triggered end that coincides with a stop still counts as a completed round.
        if (signals.NaturalReason is { } natural) return TaskRunResult.ResourceExhausted(natural);
        if (signals.AbortReason is { } abort) return TaskRunResult.Failed(abort);
        if (stop.IsCancellationRequested) return null;
        // A null result with no signal and no stop is reported as a failed round.
        return result ?? TaskRunResult.Failed("本轮被取消");
    }

    /// <summary>失败后的现场处理：失败截图、清弹窗，再按升级策略决定是否重启游戏或放弃。</summary>
    private RecoveryEscalationPolicy.Decision Recover(IGameTask task, string message, CancellationToken stop)
    {
        var game = _context.Game;
        var run = _context.Config.Run;
        try
        {
            // The failure screenshot is taken before popup handling changes the screen.
            if (run.SaveFailureScreenshots) game.SaveFailureScreenshot(task.Id);
            using var frame = game.Capture();
            // The same frame serves both popup checks.
            game.TryHandleWantedCoopPopup(frame, run.WantedPopupPolicy, stop);
            game.TryDismissExitDialog(frame, stop);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // A stop during cleanup skips the escalation step entirely.
            return RecoveryEscalationPolicy.Decision.None;
        }
        catch (Exception ex)
        {
            _log.Warn("失败现场处理异常：" + ex.Message);
        }

        var now = Environment.TickCount64;
        // The policy decides even when cleanup failed. It receives the time of the last restart
        // and the configured cooldown.
        var decision = _policy.RegisterFailure(message, now, _lastRestartTicks, _restartCooldown);
        if (decision == RecoveryEscalationPolicy.Decision.RestartGame)
        {
            _log.Warn($"{task.DisplayName} 同类失败 {_policy.Streak} 次，重启游戏");
            // Stamped before the restart attempt, so a failed restart still counts as the last
            // restart.
            _lastRestartTicks = now;
            try
            {
                // Restart errors are only logged, and the RestartGame decision is still returned,
                // so the task keeps running rounds.
                game.RestartGame(_context.Config.Device.GamePackageName, _context.Config.Device.GameStartTimeoutMs, stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception ex) { _log.Warn("重启游戏失败：" + ex.Message); }
        }
        return decision;
    }
}
