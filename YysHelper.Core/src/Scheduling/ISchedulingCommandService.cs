using YysHelper.Core.Configuration;

namespace YysHelper.Core.Scheduling;

/// <summary>
/// 统一的任务调度与进度协调入口（线程安全；当前版本保持单任务执行）。
/// </summary>
public interface ISchedulingCommandService
{
    /// <summary>
    /// 请求启动一个任务；具体是"立即执行"还是"排队/排期"由 Core 内部策略决定。
    /// </summary>
    /// <param name="taskId">业务任务标识符（如 "task:new"、"task:duplicate_flow"），用于唯一定位任务配置与 Handler。</param>
    /// <returns>启动结果：<c>Success=true</c> 表示立即执行成功；<c>Success=false</c> 时 <c>Message</c> 携带排队/排期说明或拒绝原因。</returns>
    Task<TaskStartResult> RequestStartAsync(string taskId);

    /// <summary>
    /// 请求取消当前正在执行（或排队中）的任务与整条任务链。
    /// </summary>
    Task RequestCancelAsync();

    /// <summary>
    /// 获取当前运行中任务的进度快照（线程安全）；空闲时返回 null。
    /// </summary>
    SessionProgressSnapshot? GetSnapshot();

    /// <summary>可在 UI 中展示的阶段名称列表（按当前任务动态变化）。</summary>
    IReadOnlyList<string> StageLabels { get; }

    /// <summary>当前是否有任务正在运行。</summary>
    bool IsRunning { get; }

    /// <summary>获取当前任务链配置（链头 + OnSuccess/OnFailure/Target/Repeats）。</summary>
    TaskChainConfig GetTaskChain();

    /// <summary>保存任务链配置并触发热重载（同步执行：各子任务各自重载 DynamicConfig）。</summary>
    Task SaveTaskChainAsync(TaskChainConfig config);

    /// <summary>刷新指定任务 ID 的参数（保存后调用）。</summary>
    void RefreshConfigForTask(string taskId);
}
