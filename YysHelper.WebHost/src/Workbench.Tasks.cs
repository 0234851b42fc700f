using System.Text.Json;
using YysHelper.Core.Flow;
using YysHelper.Core.Runtime;
using YysHelper.Core.Scheduling;

namespace YysHelper.WebHost;

public sealed partial class Workbench : ITaskWorkbench, IFlowWorkbench
{
    /// <summary>任务工厂：档案中每个启用的自定义流任务生成一个 CustomFlowTask。</summary>
    public static TaskCreationResult CreateTasks(InstanceProfile profile)
    {
        var tasks = new List<IGameTask>();
        var errors = new List<string>();
        foreach (var config in profile.Tasks.Where(task => task.Enabled))
        {
            var flowId = CustomFlowCatalog.FlowIdFromTaskId(config.Id);
            var flow = flowId is null ? null : LoadFlow(flowId);
            var error = flowId is null ? $"未知任务：{config.Id}"
                : flow is null ? $"任务 {config.Id} 的流程不存在"
                : flow.Validate() is { Length: > 0 } invalid ? $"流程「{flow.Name}」无效：{invalid}" : null;
            if (error is null) tasks.Add(new CustomFlowTask(flow!, config));
            else errors.Add(error);
        }
        return new TaskCreationResult(tasks, errors);
    }

    public IReadOnlyList<WorkbenchTaskDetailDto> Tasks() =>
        _profile.Tasks.Select(task => new WorkbenchTaskDetailDto(task.Id, TaskTitle(task.Id), task.Enabled, task.MaxRuns, task.Loop, task.Priority, [])).ToList();

    public IReadOnlyList<WorkbenchTaskLibraryDto> TaskLibrary() =>
        AllFlows().Select(flow => CustomFlowCatalog.TaskIdFor(flow.Id))
            .Select(id => new WorkbenchTaskLibraryDto(id, TaskTitle(id), FindTask(id) is not null, [])).ToList();

    public (bool Changed, string Message) AddTask(string id)
    {
        if (TaskLibrary().FirstOrDefault(item => item.Id == id) is not { } entry) return (false, $"任务库中没有 {id}");
        if (entry.Added) return (false, "任务已在运行配置中");
        _profile.Tasks.Add(new TaskConfig { Id = id, Priority = (_profile.Tasks.Count + 1) * 10 });
        _resources.SaveConfig();
        return (true, $"已加入任务：{entry.Title}");
    }

    public (bool Changed, string Message) RemoveTask(string id)
    {
        if (FindTask(id) is not { } task) return (false, "任务不存在");
        _profile.Tasks.Remove(task);
        _resources.SaveConfig();
        return (true, $"已移除任务：{TaskTitle(id)}");
    }

    public (bool Changed, string Message) UpdateTask(string id, WorkbenchTaskUpdateDto update)
    {
        if (FindTask(id) is not { } task) return (false, "任务不存在");
        if (update.Params is { Count: > 0 } parameters) return (false, $"未知参数：{string.Join("、", parameters.Keys)}");
        if (update.MaxRuns is < 1) return (false, "最大轮数至少为 1");
        task.Enabled = update.Enabled ?? task.Enabled;
        task.MaxRuns = update.MaxRuns ?? task.MaxRuns;
        task.Loop = update.Loop ?? task.Loop;
        _resources.SaveConfig();
        return (true, "任务已更新");
    }

    public (bool Changed, string Message) ReorderTasks(IReadOnlyList<string> ids)
    {
        var current = _profile.Tasks;
        if (ids.Count != current.Count || ids.Distinct().Count() != ids.Count || ids.Any(id => FindTask(id) is null))
            return (false, "排序必须恰好包含当前全部任务");
        var ordered = ids.Select(id => FindTask(id)!).ToList();
        for (var i = 0; i < ordered.Count; i++) ordered[i].Priority = (i + 1) * 10;
        current.Clear();
        current.AddRange(ordered);
        _resources.SaveConfig();
        return (true, "任务顺序已保存");
    }

    public IReadOnlyList<WorkbenchFlowSummaryDto> Flows() =>
        AllFlows().Select(flow => new WorkbenchFlowSummaryDto(flow.Id, flow.Name, flow.Description, flow.Steps.Count,
            FindTask(CustomFlowCatalog.TaskIdFor(flow.Id)) is not null)).ToList();

    public WorkbenchFlowDetailDto Flow(string id) =>
        LoadFlow(id) is { } flow
            ? new WorkbenchFlowDetailDto(flow.Id, flow.Name, flow.Description, flow.Steps.Select(step => new WorkbenchFlowStepDto(
                step.Type, step.Label, step.Template, step.ClickTemplate, step.ExpectTemplate, step.TimeoutMs, step.Retries, step.Optional,
                step.X1, step.Y1, step.X2, step.Y2, step.DurationMs, step.DelayMs)).ToList())
            : null!;

    public (bool Success, string Message) SaveFlow(string id, WorkbenchFlowSaveDto dto)
    {
        var flow = new CustomFlowDefinition
        {
            Id = id ?? "",
            Name = (dto.Name ?? "").Trim(),
            Description = (dto.Description ?? "").Trim(),
            Steps = (dto.Steps ?? []).Select(step => new CustomFlowStep
            {
                Type = step.Type, Label = step.Label, Template = step.Template, ClickTemplate = step.ClickTemplate,
                ExpectTemplate = step.ExpectTemplate, TimeoutMs = step.TimeoutMs, Retries = step.Retries, Optional = step.Optional,
                X1 = step.X1, Y1 = step.Y1, X2 = step.X2, Y2 = step.Y2, DurationMs = step.DurationMs, DelayMs = step.DelayMs,
            }).ToList(),
        };
        flow.Steps.ForEach(step => step.Normalize());
        if (flow.Validate() is { Length: > 0 } error) return (false, error);
        JsonConfigStore.Save(FlowPath(flow.Id), flow);
        return (true, $"流程「{flow.Name}」已保存");
    }

    public (bool Success, string Message) DeleteFlow(string id)
    {
        if (!CustomFlowCatalog.IsValidFlowId(id) || !File.Exists(FlowPath(id))) return (false, "流程不存在");
        File.Delete(FlowPath(id));
        var taskId = CustomFlowCatalog.TaskIdFor(id);
        foreach (var profile in _resources.Config.MultiInstance.Instances)
            profile.Tasks.RemoveAll(task => string.Equals(task.Id, taskId, StringComparison.OrdinalIgnoreCase));
        _resources.SaveConfig();
        return (true, "流程已删除");
    }

    public WorkbenchFlowMetaDto FlowMeta() => new(
        CustomFlowStepTypes.All.Select(type => new WorkbenchParamOptionDto(type, CustomFlowStepTypes.Text(type))).ToList(),
        _resources.Templates.Templates.Select(template => template.Name).ToList());

    public (bool Success, string Message) AddFlowTask(string flowId) => AddTask(CustomFlowCatalog.TaskIdFor(flowId));

    private TaskConfig? FindTask(string id) =>
        _profile.Tasks.FirstOrDefault(task => string.Equals(task.Id, id, StringComparison.OrdinalIgnoreCase));

    private static string TaskTitle(string taskId) =>
        CustomFlowCatalog.FlowIdFromTaskId(taskId) is { } flowId && LoadFlow(flowId) is { } flow ? flow.Name : taskId;

    private static string FlowPath(string id) => Path.Combine(AppPaths.FlowsDir, id + ".json");

    private static CustomFlowDefinition? LoadFlow(string id)
    {
        if (!CustomFlowCatalog.IsValidFlowId(id) || !File.Exists(FlowPath(id))) return null;
        try { return JsonSerializer.Deserialize<CustomFlowDefinition>(File.ReadAllText(FlowPath(id)), JsonConfigStore.Options); }
        catch { return null; }
    }

    private static IEnumerable<CustomFlowDefinition> AllFlows() =>
        Directory.EnumerateFiles(AppPaths.FlowsDir, "*.json").Order()
            .Select(file => LoadFlow(Path.GetFileNameWithoutExtension(file))).OfType<CustomFlowDefinition>();
}
