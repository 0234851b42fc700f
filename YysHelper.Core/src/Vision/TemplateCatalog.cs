/*
 * Holds the fixed list of template names the code refers to, and builds a default template index
 * from it. Each entry gets an image path, a default match threshold of 0.80 and a task id taken
 * from its name prefix.
 */
namespace YysHelper.Core.Vision;

/// <summary>代码中引用的内置模板清单。图片不随程序发布，由用户在工作台截取。</summary>
public static class TemplateCatalog
{
    /// <summary>
    /// Name, description, and whether the template must be present; only the home entry is marked
    /// required.
    /// </summary>
    private static readonly (string Name, string Description, bool Required)[] Builtin =
    [
        ("home.explore", "庭院：探索入口（判断回到庭院）", true),
        ("wanted.coop_title", "悬赏协作邀请：标题", false),
        ("wanted.coop_accept", "悬赏协作邀请：接受", false),
        ("wanted.coop_close", "悬赏协作邀请：关闭", false),
        ("wanted.coop_refuse", "悬赏协作邀请：拒绝", false),
        ("common.exit_cancel", "退出游戏对话框：取消", false),
    ];

    /// <summary>
    /// Every built-in entry becomes a definition whose file is images/&lt;name&gt;.png.
    /// </summary>
    public static TemplateIndex CreateDefaultIndex() => new()
    {
        SchemaVersion = 3,
        Templates = Builtin.Select(item => new TemplateDefinition
        {
            Name = item.Name,
            TaskId = InferTaskId(item.Name),
            Description = item.Description,
            File = $"images/{item.Name}.png",
            Threshold = 0.80,
            Required = item.Required,
        }).ToList()
    };

    /// <summary>模板名第一个点之前的部分即任务标识。</summary>
    public static string InferTaskId(string name)
    {
        // A null name is treated as empty, so the result is an empty id instead of an exception.
        var text = name ?? "";
        var dot = text.IndexOf('.');
        // The dot must be past position 0: "wanted.coop_accept" gives "wanted", while ".x" and
        // "home" are returned whole.
        return dot > 0 ? text[..dot] : text;
    }
}
