using System.Text.Json.Serialization;

namespace YysHelper.Core.Flow;

/// <summary>自定义流单步定义（JSON 持久化）。</summary>
public sealed class CustomFlowStep
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = CustomFlowStepTypes.Wait;

    [JsonPropertyName("label")]
    public string Label { get; set; } = "";

    /// <summary>模板名，用于 wait / click。</summary>
    [JsonPropertyName("template")]
    public string Template { get; set; } = "";

    /// <summary>click_wait：点击模板名。</summary>
    [JsonPropertyName("clickTemplate")]
    public string ClickTemplate { get; set; } = "";

    /// <summary>click_wait：期望出现的模板名。</summary>
    [JsonPropertyName("expectTemplate")]
    public string ExpectTemplate { get; set; } = "";

    [JsonPropertyName("timeoutMs")]
    public int TimeoutMs { get; set; } = 10000;

    [JsonPropertyName("retries")]
    public int Retries { get; set; } = 2;

    /// <summary>是否为可选步骤（默认否）。</summary>
    [JsonPropertyName("optional")]
    public bool Optional { get; set; }

    /// <summary>swipe / tap 起点 X。</summary>
    [JsonPropertyName("x1")]
    public int X1 { get; set; }

    [JsonPropertyName("y1")]
    public int Y1 { get; set; }

    [JsonPropertyName("x2")]
    public int X2 { get; set; }

    [JsonPropertyName("y2")]
    public int Y2 { get; set; }

    [JsonPropertyName("durationMs")]
    public int DurationMs { get; set; } = 300;

    [JsonPropertyName("delayMs")]
    public int DelayMs { get; set; } = 800;

    public string DisplayLabel()
    {
        if (!string.IsNullOrWhiteSpace(Label))
            return Label.Trim();
        var typeText = CustomFlowStepTypes.Text(Type);
        return Type?.ToLowerInvariant() switch
        {
            CustomFlowStepTypes.Wait => $"{typeText} {Template}",
            CustomFlowStepTypes.Click => $"{typeText} {Template}",
            CustomFlowStepTypes.ClickWait => $"{typeText} {ClickTemplate} → {ExpectTemplate}",
            _ => typeText
        };
    }

    public IEnumerable<string> ReferencedTemplates()
    {
        var type = Type?.ToLowerInvariant();
        if (type == CustomFlowStepTypes.ClickWait)
        {
            if (!string.IsNullOrWhiteSpace(ClickTemplate))
                yield return ClickTemplate.Trim();
            if (!string.IsNullOrWhiteSpace(ExpectTemplate))
                yield return ExpectTemplate.Trim();
            yield break;
        }

        if (CustomFlowStepTypes.UsesTemplate(type) && !string.IsNullOrWhiteSpace(Template))
            yield return Template.Trim();
    }

    public string Validate()
    {
        var type = Type?.ToLowerInvariant();
        if (!CustomFlowStepTypes.IsSupported(type))
            return $"未知步骤类型「{Type}」";
        if (type == CustomFlowStepTypes.ClickWait)
        {
            if (string.IsNullOrWhiteSpace(ClickTemplate))
                return "请选择点击模板";
            if (string.IsNullOrWhiteSpace(ExpectTemplate))
                return "请选择期望模板";
        }
        else if (CustomFlowStepTypes.UsesTemplate(type) && string.IsNullOrWhiteSpace(Template))
        {
            return "请选择模板";
        }

        return "";
    }

    public void Normalize()
    {
        Type = (Type ?? "").Trim().ToLowerInvariant();
        Label = (Label ?? "").Trim();
        Template = (Template ?? "").Trim();
        ClickTemplate = (ClickTemplate ?? "").Trim();
        ExpectTemplate = (ExpectTemplate ?? "").Trim();
        TimeoutMs = Math.Clamp(TimeoutMs <= 0 ? 10000 : TimeoutMs, 200, 600000);
        Retries = Math.Clamp(Retries <= 0 ? 1 : Retries, 1, 10);
        DurationMs = Math.Clamp(DurationMs <= 0 ? 300 : DurationMs, 50, 10000);
        DelayMs = Math.Clamp(DelayMs, 0, 600000);
    }

    public CustomFlowStep Clone() => (CustomFlowStep)MemberwiseClone();
}
