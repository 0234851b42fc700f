namespace YysHelper.Core.Configuration;

/// <summary>任务链配置（ISchedulingCommandService 的契约类型，当前版本无实现）。</summary>
public sealed class TaskChainConfig;
