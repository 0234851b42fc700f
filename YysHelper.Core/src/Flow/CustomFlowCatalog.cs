using System.Text.RegularExpressions;

namespace YysHelper.Core.Flow;

public static class CustomFlowCatalog
{
    public const string TaskIdPrefix = "custom.";

    private static readonly Regex FlowIdPattern = new("^[a-z0-9_]{1,40}$", RegexOptions.Compiled);

    public static bool IsValidFlowId(string id) =>
        !string.IsNullOrWhiteSpace(id) && FlowIdPattern.IsMatch(id);

    public static bool IsCustomTaskId(string taskId) =>
        !string.IsNullOrWhiteSpace(taskId) && taskId.StartsWith(TaskIdPrefix, StringComparison.OrdinalIgnoreCase);

    public static string TaskIdFor(string flowId) => TaskIdPrefix + flowId;

    public static string? FlowIdFromTaskId(string taskId)
    {
        if (!IsCustomTaskId(taskId))
            return null;
        var id = taskId[TaskIdPrefix.Length..];
        return IsValidFlowId(id) ? id : null;
    }
}
