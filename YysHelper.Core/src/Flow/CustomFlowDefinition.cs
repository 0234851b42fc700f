using System.Text.Json.Serialization;

namespace YysHelper.Core.Flow;

/// <summary>自定义流定义（JSON 持久化）。</summary>
public sealed class CustomFlowDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("steps")]
    public List<CustomFlowStep> Steps { get; set; } = [];

    public string Validate()
    {
        if (!CustomFlowCatalog.IsValidFlowId(Id))
            return "流标识只能使用小写字母、数字与下划线（1–40 个字符）";
        if (string.IsNullOrWhiteSpace(Name))
            return "请填写流名称";
        if (Steps is null || Steps.Count == 0)
            return "至少需要一个步骤";
        for (var i = 0; i < Steps.Count; i++)
        {
            var err = Steps[i]?.Validate() ?? "步骤为空";
            if (err.Length > 0)
                return $"步骤 {i + 1}：{err}";
        }

        return "";
    }

    public CustomFlowDefinition Clone() => new()
    {
        Id = Id,
        Name = Name,
        Description = Description,
        Steps = Steps.Select(step => step.Clone()).ToList()
    };
}
