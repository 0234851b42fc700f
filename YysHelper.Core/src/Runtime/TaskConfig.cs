/*
 * Per-task settings: scheduling limits, mode choices and the timestamps of the last daily
 * completion and of running out. Clone copies all fourteen properties into a new instance. Every
 * property is a string, a value type or a nullable DateTime, so the copy shares no mutable state
 * with the original.
 */
namespace YysHelper.Core.Runtime;

public sealed class TaskConfig
{
    public string Id { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int Priority { get; set; } = 10;
    /// <summary>最大轮数。</summary>
    public int MaxRuns { get; set; } = 30;
    public bool Loop { get; set; }

    public string KireiMode { get; set; } = "explore_only";
    public string KireiTarget { get; set; } = "any";
    public string ExploreUpType { get; set; } = "up_all";
    public int ExploreChapter { get; set; } = 28;

    public string ClimbMode { get; set; } = "pass";
    public string SoulTeamRole { get; set; } = "leader";
    public string SoulTeamLayer { get; set; } = "拾";

    /// <summary>上次成功跑完一轮的日期。</summary>
    public DateTime? LastDoneDay { get; set; }

    /// <summary>鬼火绘卷用完的时刻。</summary>
    public DateTime? FosterDoneAt { get; set; }

    /// <summary>
    /// A property added to this class must also be listed here, or a clone silently resets it to
    /// its initializer default.
    /// </summary>
    public TaskConfig Clone() => new()
    {
        Id = Id,
        Enabled = Enabled,
        Priority = Priority,
        MaxRuns = MaxRuns,
        Loop = Loop,
        KireiMode = KireiMode,
        KireiTarget = KireiTarget,
        ExploreUpType = ExploreUpType,
        ExploreChapter = ExploreChapter,
        ClimbMode = ClimbMode,
        SoulTeamRole = SoulTeamRole,
        SoulTeamLayer = SoulTeamLayer,
        LastDoneDay = LastDoneDay,
        FosterDoneAt = FosterDoneAt,
    };
}
