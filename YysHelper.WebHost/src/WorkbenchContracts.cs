/*
 * Declares immutable records for workbench flows and tasks; the flow detail and save records both
 * carry a read-only list of the same step record, and the task update record makes every field
 * nullable.
 */
namespace YysHelper.WebHost;

/// <summary>
/// Every member is nullable, so one instance can carry any subset of the four task settings.
/// </summary>
public sealed record WorkbenchTaskUpdateDto(bool? Enabled, int? MaxRuns, bool? Loop, IReadOnlyDictionary<string, string>? Params);

// 流程摘要。
public sealed record WorkbenchFlowSummaryDto(string Id, string Name, string Description, int StepCount, bool HasTask);

// 流程步骤。
public sealed record WorkbenchFlowStepDto(
    string Type,
    string Label,
    string Template,
    string ClickTemplate,
    string ExpectTemplate,
    int TimeoutMs,
    int Retries,
    bool Optional,
    int X1,
    int Y1,
    int X2,
    int Y2,
    int DurationMs,
    int DelayMs);

// 流程详情：包含名称、描述及步骤列表。
public sealed record WorkbenchFlowDetailDto(string Id, string Name, string Description, IReadOnlyList<WorkbenchFlowStepDto> Steps);

// 流程保存请求。
public sealed record WorkbenchFlowSaveDto(string Name, string Description, IReadOnlyList<WorkbenchFlowStepDto> Steps);
