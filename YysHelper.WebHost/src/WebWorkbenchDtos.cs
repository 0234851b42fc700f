/*
 * Defines immutable data shapes for a workbench: a snapshot with init-only properties, per-task
 * summary records, log entries, and task detail and library records. The snapshot embeds the task
 * summaries, and the detail and library records share one parameter record whose options are
 * key/label pairs.
 */
using System;
using System.Collections.Generic;

namespace YysHelper.WebHost;

public sealed record WorkbenchTaskDto(
    string Id,
    string Title,
    bool Enabled,
    int MaxRuns,
    int Priority,
    bool Loop);

public sealed record WorkbenchLogDto(string Time, string Level, string Message);

public sealed class WorkbenchSnapshot
{
    public bool Hosted { get; init; }
    public string Version { get; init; }
    public string Error { get; init; }
    public string ProfileId { get; init; }
    /// <summary>
    /// State defaults to an empty string; the other string properties stay null when an object
    /// initializer leaves them out.
    /// </summary>
    public string State { get; init; } = "";
    public string StateCode { get; init; }
    public bool Connected { get; init; }
    public string Serial { get; init; }
    public string Screen { get; init; }
    public bool HalconOk { get; init; }
    public string TemplateReady { get; init; }
    public bool Paused { get; init; }
    public string CurrentTask { get; init; }
    public int ProgressDone { get; init; }
    public int ProgressTotal { get; init; }
    public int CompletedRuns { get; init; }
    public int MaxRuns { get; init; }
    public int FailedRuns { get; init; }
    public double ElapsedSeconds { get; init; }
    public string AverageRound { get; init; }
    public string DelayText { get; init; }
    public string PollText { get; init; }
    /// <summary>
    /// List properties default to empty arrays, so a snapshot built without them yields zero items
    /// rather than null.
    /// </summary>
    public IReadOnlyList<string> StageLabels { get; init; } = Array.Empty<string>();
    /// <summary>
    /// ActiveStep defaults to -1, which is not a valid index into StageLabels.
    /// </summary>
    public int ActiveStep { get; init; } = -1;
    public IReadOnlyList<string> RecentRounds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<WorkbenchTaskDto> Tasks { get; init; } = Array.Empty<WorkbenchTaskDto>();
}

public sealed record WorkbenchParamOptionDto(string Key, string Label);

public sealed record WorkbenchTaskParamDto(
    string Key,
    string Label,
    string Value,
    IReadOnlyList<WorkbenchParamOptionDto> Options);

public sealed record WorkbenchTaskDetailDto(
    string Id,
    string Title,
    bool Enabled,
    int MaxRuns,
    bool Loop,
    int Priority,
    IReadOnlyList<WorkbenchTaskParamDto> Params);

public sealed record WorkbenchTaskLibraryDto(
    string Id,
    string Title,
    bool Added,
    IReadOnlyList<WorkbenchTaskParamDto> Params);
