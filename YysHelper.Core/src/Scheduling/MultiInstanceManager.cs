/*
 * Keeps at most one DeviceSession per instance id and per emulator, and caps how many sessions run
 * tasks at once with a counting semaphore. Open reuses or creates a session, subscribes to its
 * StateChanged, and fires RunSessionAsync, which connects, waits for the home screen and can start
 * tasks. StartTasksAsync shares one in-flight start per id. StartTasksCoreAsync waits for a slot
 * and holds it until the session's tasks exit. _sync guards all three dictionaries, and _lifetime
 * cancels the background connect work on Dispose. The boss-key members only store a flag and raise
 * events.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using YysHelper.Core.Action;
using YysHelper.Core.Device;
using YysHelper.Core.Runtime;

namespace YysHelper.Core.Scheduling;

public sealed class MultiInstanceManager : IDisposable
{
    private readonly SharedRuntimeResources _resources;
    private readonly Func<InstanceProfile, TaskCreationResult> _taskFactory;
    private readonly SemaphoreSlim _taskSlots;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _sync = new();
    /// <summary>
    /// Keys compare without case, so "A" and "a" address the same session.
    /// </summary>
    private readonly Dictionary<string, DeviceSession> _sessions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One in-flight start per instance id. A continuation removes the entry once the task ends.
    /// </summary>
    private readonly Dictionary<string, Task<TaskStartResult>> _startTasks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stores the exact delegate subscribed to each session, because unsubscribing needs that same
    /// instance; a new lambda would not match.
    /// </summary>
    private readonly Dictionary<DeviceSession, System.Action> _stateBridges = new();
    private bool _disposed;

    public MultiInstanceManager(SharedRuntimeResources resources, Func<InstanceProfile, TaskCreationResult> taskFactory, int maxConcurrency)
    {
        _resources = resources;
        _taskFactory = taskFactory;
        // Initial and maximum counts are equal, so every slot is free at construction.
        _taskSlots = new SemaphoreSlim(Math.Clamp(maxConcurrency, 1, 16), Math.Clamp(maxConcurrency, 1, 16));
    }

    public event Action<DeviceSession>? SessionStateChanged;
    public event System.Action? BossKeyChanged;
    public event System.Action? BossKeyRegistrationChanged;
    public event System.Action? BossKeyCaptureStarted;
    public event System.Action? BossKeyCaptureEnded;

    public IReadOnlyCollection<DeviceSession> Sessions
    {
        get
        {
            // Returns a copied list taken under the lock, so callers can enumerate it while
            // sessions are added or removed.
            lock (_sync)
                return _sessions.Values.ToList();
        }
    }
    /// <summary>
    /// WaitingForSlot counts as running, so sessions queued behind the concurrency cap are
    /// included.
    /// </summary>
    public bool HasRunningSessions => Sessions.Any(session => session.State is InstanceSessionState.Running or InstanceSessionState.WaitingForSlot);
    public bool HasConnectedSessions => Sessions.Any(session => session.Device is not null);
    public bool IsExiting { get; private set; }
    /// <summary>null=尚未尝试，true=已绑定，false=注册失败；UI 当提示用。</summary>
    public bool? BossHotKeyRegistered { get; private set; }

    public void BeginExit()
    {
        IsExiting = true;
    }

    /// <summary>热键替换完成后触发，UI 刷新提示文字。</summary>
    public void NotifyBossKeyChanged() => BossKeyChanged?.Invoke();
    public void SetBossHotKeyRegistration(bool? registered)
    {
        // Raises the event only on a real change: null to false fires, a second false does not.
        if (BossHotKeyRegistered == registered) return;
        BossHotKeyRegistered = registered;
        BossKeyRegistrationChanged?.Invoke();
    }
    public void BeginBossKeyCapture() => BossKeyCaptureStarted?.Invoke();
    public void EndBossKeyCapture() => BossKeyCaptureEnded?.Invoke();

    public DeviceSession Open(InstanceProfile profile, bool autoStartTasks = false, bool autoConnect = true)
    {
        // The whole lookup-and-create runs under the lock, so two concurrent Open calls for one id
        // cannot both create a session.
        lock (_sync)
        {
            if (_sessions.TryGetValue(profile.Id, out DeviceSession? existing))
            {
                // A dead session under the same id is unsubscribed, disposed and removed, and
                // creation continues below; a live one is returned unchanged.
                if (existing.State is InstanceSessionState.Faulted or InstanceSessionState.Disposed)
                {
                    DetachStateBridge(existing);
                    existing.Dispose();
                    _sessions.Remove(profile.Id);
                }
                else
                {
                    return existing;
                }
            }

            // ADB 端口或实例索引相同即视为同一台模拟器，不新开会话。
            DeviceSession? occupant = FindEmulatorOccupantLocked(profile);
            if (occupant is not null)
            {
                if (occupant.State is InstanceSessionState.Faulted or InstanceSessionState.Disposed)
                {
                    // The occupant may be stored under a different id, so its key is found by
                    // reference rather than by profile.Id.
                    string? occupantId = _sessions.Where(pair => ReferenceEquals(pair.Value, occupant)).Select(pair => pair.Key).FirstOrDefault();
                    DetachStateBridge(occupant);
                    occupant.Dispose();
                    if (occupantId is not null) _sessions.Remove(occupantId);
                }
                else
                {
                    // The returned session keeps its own profile, and the requested profile is not
                    // added to the table.
                    occupant.Log.Warn($"实例 {profile.Id} 与 {occupant.Profile.Id} 指向同一模拟器，复用现有会话");
                    return occupant;
                }
            }

            DeviceSession session = new(profile, _resources, _taskFactory);
            _sessions.Add(profile.Id, session);
            AttachStateBridge(session);
            // Started without awaiting and tied to _lifetime, so Dispose cancels a connect in
            // progress.
            _ = RunSessionAsync(session, _lifetime.Token, autoStartTasks, autoConnect);
            return session;
        }
    }

    /// <summary>
    /// 登记启动探针与设备扫描用的临时会话，使其随会话表一同释放。
    /// </summary>
    internal void RegisterProbeSession(DeviceSession session)
    {
        lock (_sync)
        {
            // 替换同 ID 的旧会话时先解除旧会话的状态桥接。
            if (_sessions.TryGetValue(session.Profile.Id, out DeviceSession? previous)
                && !ReferenceEquals(previous, session))
                DetachStateBridge(previous);
            // The indexer overwrites instead of throwing on a duplicate id, after the previous
            // session under that id has been unsubscribed.
            _sessions[session.Profile.Id] = session;
            AttachStateBridge(session);
        }
    }

    public Task<TaskStartResult> StartTasksAsync(string instanceId, CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            // A second caller gets the task already running, and its own cancellation token is not
            // used.
            if (_startTasks.TryGetValue(instanceId, out Task<TaskStartResult>? existing))
                return existing;

            // StartTasksCoreAsync runs synchronously up to its first await while _sync is held;
            // its GetSession call re-enters _sync, which Monitor locks allow.
            Task<TaskStartResult> task = StartTasksCoreAsync(instanceId, cancellationToken);
            _startTasks[instanceId] = task;
            _ = task.ContinueWith(_ =>
            {
                lock (_sync)
                {
                    // Removes the entry only if it still holds this task, so a newer start stored
                    // under the same id survives. The continuation runs on success, failure or
                    // cancellation alike.
                    if (_startTasks.TryGetValue(instanceId, out Task<TaskStartResult>? current) && ReferenceEquals(current, task))
                        _startTasks.Remove(instanceId);
                }
            }, TaskScheduler.Default);
            return task;
        }
    }

    public void Pause(string instanceId)
    {
        DeviceSession? session = GetSession(instanceId);
        session?.Pause();
    }

    public void Resume(string instanceId)
    {
        DeviceSession? session = GetSession(instanceId);
        session?.Resume();
    }

    public async Task StopAsync(string instanceId, bool closeEmulator = true)
    {
        DeviceSession? session = GetSession(instanceId);
        if (session is null) return;
        await session.StopAsync().ConfigureAwait(false);
        if (!closeEmulator) return;
        // The shutdown gets CancellationToken.None, so it is not cut short once begun. A failure
        // is logged, not thrown.
        MuMuControlResult result = await session.MuMu.ShutdownInstanceAsync(CancellationToken.None).ConfigureAwait(false);
        if (!result.Success) session.Log.Warn(result.Message);
    }

    public async Task StopAllAsync(bool closeEmulators, CancellationToken cancellationToken = default)
    {
        IReadOnlyCollection<DeviceSession> sessions = Sessions;
        // Stops every session in the snapshot in parallel. The optional shutdown below is a single
        // call for all emulators, and its failure message is logged to every session.
        await Task.WhenAll(sessions.Select(session => session.StopAsync())).ConfigureAwait(false);
        if (!closeEmulators) return;
        MuMuControlResult control = await MuMuController.ShutdownAllAsync(
            _resources.Config.Device.AdbPath, cancellationToken).ConfigureAwait(false);
        if (!control.Success)
        {
            foreach (DeviceSession session in sessions) session.Log.Warn(control.Message);
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // Cancelling first ends pending connects before the sessions are stopped and disposed. The
        // semaphore is disposed only after all sessions have stopped.
        _lifetime.Cancel();
        StopAllAsync(closeEmulators: false).GetAwaiter().GetResult();
        foreach (DeviceSession session in Sessions)
        {
            DetachStateBridge(session);
            session.Dispose();
        }
        _taskSlots.Dispose();
        _lifetime.Dispose();
    }
    private async Task RunSessionAsync(DeviceSession session, CancellationToken cancellationToken, bool autoStartTasks = false, bool autoConnect = true)
    {
        // With autoConnect false the session is left unconnected and nothing else runs.
        if (!autoConnect) return;
        CancellationToken sessionToken = session.CancellationToken;
        try
        {
            await session.ConnectAsync(cancellationToken).ConfigureAwait(false);
            await session.WaitForHomeAsync(cancellationToken).ConfigureAwait(false);

            // 仅在会话首次连接阶段自动启动已保存任务。
            if (!autoStartTasks) return;
            // Goes through the public StartTasksAsync, so it joins any start already in flight for
            // this id.
            TaskStartResult startResult = await StartTasksAsync(session.Profile.Id, cancellationToken).ConfigureAwait(false);
            if (!startResult.Success)
                session.Log.Warn(startResult.Message);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested || sessionToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            if (sessionToken.IsCancellationRequested)
                return;
            session.MarkFaulted(ex);
        }
    }

    private async Task<TaskStartResult> StartTasksCoreAsync(string instanceId, CancellationToken cancellationToken)
    {
        DeviceSession? session = GetSession(instanceId);
        if (session is null) return new TaskStartResult(false, "实例会话不存在");
        // An already running scheduler counts as success, and only Ready or Completed sessions may
        // start.
        if (session.Scheduler is { IsRunning: true }) return new TaskStartResult(true, "任务已在运行");
        if (session.State is not (InstanceSessionState.Ready or InstanceSessionState.Completed))
            return new TaskStartResult(false, "实例尚未就绪");
        CancellationToken sessionToken = session.CancellationToken;
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, sessionToken);
        session.SetStateForManager(InstanceSessionState.WaitingForSlot);
        // Tracks whether WaitAsync succeeded, so the finally block releases only a slot that was
        // actually taken.
        bool slotAcquired = false;
        try
        {
            await _taskSlots.WaitAsync(linked.Token).ConfigureAwait(false);
            slotAcquired = true;
            TaskStartResult result = session.StartTasks();
            if (!result.Success)
            {
                // Ready is restored only while the session is not being cancelled, so a stop in
                // progress keeps the state the session set.
                if (!sessionToken.IsCancellationRequested)
                    session.SetStateForManager(InstanceSessionState.Ready);
                return result;
            }
            // The slot stays held until the tasks exit. With two slots, a third session waits in
            // WaitingForSlot until one of the first two finishes.
            await session.WaitForExitAsync(linked.Token).ConfigureAwait(false);
            return new TaskStartResult(true, "任务已完成");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested || sessionToken.IsCancellationRequested)
        {
            if (!sessionToken.IsCancellationRequested)
                session.SetStateForManager(InstanceSessionState.Ready);
            return new TaskStartResult(false, "启动已取消");
        }
        catch (Exception ex)
        {
            if (!sessionToken.IsCancellationRequested)
                session.SetStateForManager(InstanceSessionState.Ready);
            return new TaskStartResult(false, "启动任务失败：" + ex.Message);
        }
        finally
        {
            if (slotAcquired) _taskSlots.Release();
        }
    }
    private DeviceSession? GetSession(string instanceId)
    {
        lock (_sync)
            return _sessions.TryGetValue(instanceId, out DeviceSession? session) ? session : null;
    }

    /// <summary>
    /// 模拟器占用者：ADB 端口一致或实例索引一致即视为同一台模拟器。
    /// </summary>
    private DeviceSession? FindEmulatorOccupantLocked(InstanceProfile profile)
    {
        // A profile with port 0 and index -1 matches nothing. One with port 16384 matches any
        // session on 16384, whatever its index.
        return _sessions.Values.FirstOrDefault(other =>
            (profile.AdbPort > 0 && other.Profile.AdbPort == profile.AdbPort)
            || (profile.InstanceIndex >= 0 && other.Profile.InstanceIndex == profile.InstanceIndex));
    }

    private void OnSessionStateChanged(DeviceSession session)
    {
        SessionStateChanged?.Invoke(session);
    }

    private void AttachStateBridge(DeviceSession session)
    {
        // Prevents a second subscription when a session is attached again.
        if (_stateBridges.ContainsKey(session)) return;
        System.Action bridge = () => OnSessionStateChanged(session);
        _stateBridges[session] = bridge;
        session.StateChanged += bridge;
    }

    private void DetachStateBridge(DeviceSession session)
    {
        // Remove with out returns the stored delegate needed for the exact unsubscribe.
        if (!_stateBridges.Remove(session, out System.Action? bridge)) return;
        session.StateChanged -= bridge;
    }
}
