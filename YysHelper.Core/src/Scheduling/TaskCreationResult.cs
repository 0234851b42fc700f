/*
 * Bundles the tasks a factory produced with its error texts, and maps a clock time to a game day
 * that changes at a set hour rather than at midnight.
 */
namespace YysHelper.Core.Scheduling;

/// <summary>任务工厂的产出：可执行的任务与创建失败的原因。</summary>
public sealed record TaskCreationResult(IReadOnlyList<IGameTask> Tasks, IReadOnlyList<string> Errors);

/// <summary>游戏日：刷新时刻之前仍算前一天。</summary>
public static class DailyTaskClock
{
    /// <summary>
    /// Example: with resetHour 5, 03:00 on the 10th is before the reset and gives the 9th, while
    /// 06:00 gives the 10th.
    /// </summary>
    public static DateTime GameDay(DateTime now, int resetHour) =>
        now.Hour < resetHour ? now.Date.AddDays(-1) : now.Date;
}
