using YysHelper.Core.Action;
using YysHelper.Core.Runtime;

namespace YysHelper.Core.Scheduling;

/// <summary>
/// 一轮任务的执行结果。
/// </summary>
/// <param name="Outcome">轮次级结果；</param>
/// <param name="Message">写入日志的说明；</param>
/// <param name="WaitBeforeNextRun">调度间隔。</param>
public sealed record TaskRunResult(TaskOutcome Outcome, string Message = "", TimeSpan WaitBeforeNextRun = default)
{
    /// <summary>是否需要等待一段时间再继续。</summary>
    public bool HasWait => WaitBeforeNextRun > TimeSpan.Zero;

    /// <summary>为 true 时任务整体结束，不再被选中。</summary>
    public bool FinishTask { get; init; }

    /// <summary>本轮正常完成，可附带下次运行前的等待。</summary>
    public static TaskRunResult Completed(TimeSpan waitBeforeNextRun = default) =>
        new(TaskOutcome.RoundCompleted, "", waitBeforeNextRun);

    /// <summary>由游戏状态自然终止的一轮；Message 已组好，直接写入日志。</summary>
    public static TaskRunResult NaturalEnd(string reason) =>
        new(TaskOutcome.NaturalEnd, reason);

    /// <summary>业务失败。</summary>
    public static TaskRunResult Failed(string reason) =>
        new(TaskOutcome.Failed, reason);

    /// <summary>
    /// 资源枯竭等自然终止：同时标记 FinishTask，任务整体结束。
    /// </summary>
    public static TaskRunResult ResourceExhausted(string reason) =>
        new(TaskOutcome.NaturalEnd, reason) { FinishTask = true };

    /// <summary>需要等待一段时间后再运行。</summary>
    public static TaskRunResult Wait(TimeSpan wait, string reason = "") =>
        new(TaskOutcome.Waiting, reason, wait);
}
