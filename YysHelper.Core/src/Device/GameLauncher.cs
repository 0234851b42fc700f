/*
 * Brings the game to the foreground through any IGameLaunchBackend. It checks the install, checks
 * the current foreground app, launches, then polls every 500 ms until the package is in front or
 * the time runs out. Expected failures come back as a GameLaunchResult rather than an exception.
 */
namespace YysHelper.Core.Device;

public sealed record GameLaunchResult(bool Success, string Message);

/// <summary>确保游戏在前台：未安装则失败，已在前台直接成功，否则启动并等待进入前台。</summary>
public sealed class GameLauncher
{
    public async Task<GameLaunchResult> EnsureForegroundAsync(IGameLaunchBackend backend, string packageName, int timeoutMs, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(packageName)) return new(false, "未配置游戏包名");
        // The backend calls block, so the whole sequence runs on the thread pool.
        return await Task.Run(async () =>
        {
            if (!backend.IsPackageInstalled(packageName, timeoutMs, cancellationToken))
                return new GameLaunchResult(false, $"设备未安装游戏：{packageName}");
            if (backend.GetForegroundPackage(timeoutMs, cancellationToken) == packageName)
                return new GameLaunchResult(true, "游戏已在前台");
            backend.LaunchPackage(packageName, timeoutMs, cancellationToken);
            // The same timeoutMs bounds each backend call and the overall wait. For example, 30000
            // polls for about 30 s. The message uses integer seconds, so 1500 ms is reported as 1.
            var deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
            while (true)
            {
                if (backend.GetForegroundPackage(timeoutMs, cancellationToken) == packageName)
                    return new GameLaunchResult(true, "游戏已启动并进入前台");
                if (Environment.TickCount64 >= deadline)
                    return new GameLaunchResult(false, $"游戏未在 {timeoutMs / 1000} 秒内进入前台");
                // Cancellation throws out of the delay instead of returning a result.
                await Task.Delay(500, cancellationToken).ConfigureAwait(false);
            }
        }, cancellationToken).ConfigureAwait(false);
    }
}
