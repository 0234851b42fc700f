using System.Collections.Generic;

namespace YysHelper.Core.Scheduling;

/// <summary>
/// 当前运行中任务的进度快照，供 UI 轮询式展示。
/// </summary>
public sealed record SessionProgressSnapshot(
    string CurrentTaskId,
    string CurrentTaskName,
    int CompletedRuns,
    int MaxRuns,
    int FailedRuns,
    DateTime? RunStartedAt,
    IReadOnlyDictionary<string, int> TaskCompleted,
    IReadOnlyDictionary<string, TaskOutcome> TaskFinished,
    IReadOnlyList<string> StageLabels,
    string CurrentStage);
