namespace YysHelper.Core.Flow;

/// <summary>自定义流步骤类型（白名单）。</summary>
public static class CustomFlowStepTypes
{
    public const string EnsureHome = "ensure_home";
    public const string Wait = "wait";
    public const string Click = "click";
    public const string ClickWait = "click_wait";
    public const string Swipe = "swipe";
    public const string Tap = "tap";
    public const string Back = "back";
    public const string Delay = "delay";

    public static readonly IReadOnlyList<string> All =
    [
        EnsureHome,
        Wait,
        Click,
        ClickWait,
        Swipe,
        Tap,
        Back,
        Delay
    ];

    public static bool IsSupported(string type) =>
        !string.IsNullOrWhiteSpace(type) && All.Contains(type, StringComparer.OrdinalIgnoreCase);

    public static string Text(string type) => type?.ToLowerInvariant() switch
    {
        EnsureHome => "回庭院",
        Wait => "等待模板",
        Click => "点击模板",
        ClickWait => "点击并等待",
        Swipe => "滑动",
        Tap => "坐标点击",
        Back => "返回键",
        Delay => "延时",
        _ => "未知步骤"
    };

    public static bool UsesTemplate(string type) =>
        string.Equals(type, Wait, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(type, Click, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(type, ClickWait, StringComparison.OrdinalIgnoreCase);
}
