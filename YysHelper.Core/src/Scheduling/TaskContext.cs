/*
 * Context handed to each IGameTask.RunOnce: game control, log, configuration, and a task list
 * taken from the instance or, if none is given, from the global configuration. Signals and both
 * callbacks are null-checked, so tasks may call TouchProgress, ReportStage, MarkDailyDone and
 * MarkFosterDone when the host wired nothing. IGameTask defaults to not daily-once with a reset
 * hour of 5.
 */
using YysHelper.Core.Action;
using YysHelper.Core.Runtime;

namespace YysHelper.Core.Scheduling;

/// <summary>
/// 传递给任务的执行上下文。长操作须通过 cancellationToken 配合 ThrowIfCancellationRequested。
/// </summary>
public sealed class TaskContext(GameControl game, RunLog log, AppConfig config, IReadOnlyList<TaskConfig>? instanceTasks = null)
{
    public GameControl Game { get; } = game;
    public RunLog Log { get; } = log;
    public AppConfig Config { get; } = config;
    /// <summary>
    /// Passing null selects config.Tasks, so the global list is used only when no instance list is
    /// supplied.
    /// </summary>
    public IReadOnlyList<TaskConfig> Tasks { get; } = instanceTasks ?? config.Tasks;

    /// <summary>
    /// 运行时信号（进度心跳）。任务可忽略此字段；
    /// <see cref="ReportStage"/> 会顺带触发一次心跳。
    /// </summary>
    public TaskRunSignals? Signals { get; set; }

    /// <summary>报告一次进度心跳。</summary>
    public void TouchProgress() => Signals?.Touch();

    /// <summary>经 <see cref="MarkDailyDone"/> 触发的回调。</summary>
    public System.Action? DailyDoneReached { get; set; }

    /// <summary>经 <see cref="MarkFosterDone"/> 触发的回调，参数为用完的时刻。</summary>
    public Action<DateTime>? FosterDoneReached { get; set; }

    /// <summary>当前一轮最近到达的业务阶段。</summary>
    public event Action<string>? StageChanged;

    public void ReportStage(string stage)
    {
        // The heartbeat is recorded before the StageChanged handlers run, so it is kept even if a
        // handler throws.
        Signals?.Touch();
        StageChanged?.Invoke(stage);
    }

    /// <summary>
    /// Does nothing when the host has not assigned DailyDoneReached.
    /// </summary>
    public void MarkDailyDone() => DailyDoneReached?.Invoke();

    public void MarkFosterDone(DateTime at) => FosterDoneReached?.Invoke(at);
}

/// <summary>
/// 自动化任务的统一契约，所有游戏脚本都实现它。
/// 调度器调用 <see cref="RunOnce"/> 执行一轮，结果见 <see cref="TaskRunResult"/>。
/// </summary>
public interface IGameTask
{
    /// <summary>任务标识。</summary>
    string Id { get; }

    /// <summary>任务的显示名称，供界面显示。</summary>
    string DisplayName { get; }

    /// <summary>优先级。</summary>
    int Priority { get; }

    /// <summary>最多执行多少轮。</summary>
    int MaxRuns { get; }

    /// <summary>任务的阶段节点，按执行顺序排好；没有节点的任务返回空列表。</summary>
    IReadOnlyList<string> StageLabels { get; }

    /// <summary>任务用到的模板名称。</summary>
    IReadOnlyList<string> RequiredTemplateNames { get; }

    /// <summary>执行一轮任务，返回结果。</summary>
    TaskRunResult RunOnce(TaskContext context, CancellationToken cancellationToken);

    /// <summary>一天只需成功跑一轮的任务。</summary>
    bool DailyOnce => false;

    /// <summary>每天的刷新时刻（小时）。</summary>
    int DailyResetHour => 5;
}
