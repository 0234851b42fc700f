/*
 * Counts consecutive recovery failures that carry the same trimmed message and escalates: the
 * second such failure may restart the game once, and the fourth gives up. A different message
 * starts a new streak and allows a restart again.
 */
namespace YysHelper.Core.Scheduling;

/// <summary>
/// 停滞恢复的升级决策策略：同类失败累计触发重启/终止升级。
/// </summary>
public sealed class RecoveryEscalationPolicy
{
    public const int RestartAfterFailures = 2;
    public const int GiveUpAfterFailures = 4;

    public enum Decision
    {
        None,
        RestartGame,
        GiveUp
    }

    public string? Signature { get; private set; }
    public int Streak { get; private set; }
    public bool RestartUsed { get; private set; }

    /// <summary>清零失败签名、计数与重启标记。</summary>
    public void Reset()
    {
        Signature = null;
        Streak = 0;
        RestartUsed = false;
    }

    /// <summary>
    /// 登记一次恢复失败，返回升级决策。
    /// lastRestartTicks 是最近一次重启时刻（无则传非正值），
    /// restartCooldown 是两次重启之间的最小间隔。
    /// </summary>
    public Decision RegisterFailure(string? message, long nowTicks, long lastRestartTicks, TimeSpan restartCooldown)
    {
        // Null and blank messages both become the empty signature and count as the same failure.
        string sig = (message ?? "").Trim();
        if (Signature != null && string.Equals(Signature, sig, StringComparison.Ordinal))
            Streak++;
        else
        {
            Signature = sig;
            Streak = 1;
            RestartUsed = false;
        }

        // For "X" four times with no cooldown block, the decisions are None, RestartGame, None,
        // GiveUp.
        if (Streak >= GiveUpAfterFailures)
            return Decision.GiveUp;
        if (Streak >= RestartAfterFailures && !RestartUsed
            && (lastRestartTicks <= 0 || nowTicks - lastRestartTicks >= (long)restartCooldown.TotalMilliseconds))
        {
            RestartUsed = true;
            return Decision.RestartGame;
        }
        return Decision.None;
    }
}
