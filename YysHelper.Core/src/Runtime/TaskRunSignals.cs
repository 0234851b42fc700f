/*
 * Records whether a run ended naturally or was aborted, and calls the supplied cancel callback on
 * the first request of either kind. A last-activity tick is also kept, which callers refresh with
 * Touch.
 */
using System.Threading;

namespace YysHelper.Core.Runtime;

/// <summary>
/// 运行信号：自然终结 / 异常终止。两者都会触发取消，并记录各自的理由。
/// 本类线程安全：理由通过 lock 保护，触达时间通过 Interlocked 更新，属性只读。
/// </summary>
public sealed class TaskRunSignals
{
    private readonly System.Action _cancel;
    private long _lastTouchTicks;
    private string? _naturalReason;
    private string? _abortReason;
    private readonly object _sync = new();

    public TaskRunSignals(System.Action cancel)
    {
        _cancel = cancel;
        // The tick starts at construction time, so LastTouchTicks has a value before the first
        // Touch.
        _lastTouchTicks = Environment.TickCount64;
    }

    public string? NaturalReason { get { lock (_sync) return _naturalReason; } }
    public string? AbortReason { get { lock (_sync) return _abortReason; } }

    /// <summary>上次触达的 tick（Environment.TickCount64）。</summary>
    public long LastTouchTicks => Interlocked.Read(ref _lastTouchTicks);

    /// <summary>刷新活跃度。线程安全，可高频调用。</summary>
    public void Touch() => Interlocked.Exchange(ref _lastTouchTicks, Environment.TickCount64);

    /// <summary>自然终结：非异常。同一次运行只接受首个请求（后续忽略）。</summary>
    public void RequestNaturalEnd(string reason)
    {
        lock (_sync)
        {
            // Checking both reasons makes the first request of either kind final, so at most one
            // reason is ever set.
            if (_naturalReason is not null || _abortReason is not null) return;
            _naturalReason = reason;
        }
        // The callback runs outside the lock, so threads reading the reasons do not wait on it;
        // because only the first request reaches this line, it runs at most once across both
        // methods.
        _cancel();
    }

    /// <summary>异常终止：触发取消。同一次运行只接受首个请求。</summary>
    public void RequestAbort(string reason)
    {
        lock (_sync)
        {
            if (_naturalReason is not null || _abortReason is not null) return;
            _abortReason = reason;
        }
        _cancel();
    }
}
