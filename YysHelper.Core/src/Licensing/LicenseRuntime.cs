/*
 * Maintains this process's license status from three sources: a card key read from a file, a
 * per-instance cache holding the last server-issued token, and the status computed from both.
 * RefreshAsync posts the card key, device id and instance id to the configured servers. It checks
 * the returned token against the public key, product and this machine's device id, saves it to the
 * cache and re-evaluates. Evaluate works from the cache alone. It gives Valid for an unexpired
 * token when no server error is passed, Offline inside both offline limits, and Invalid otherwise.
 * A timer can repeat the refresh, and a semaphore keeps refreshes from overlapping.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using YysHelper.Core.Runtime;

namespace YysHelper.Core.Licensing;

/// <summary>
/// 进程内授权状态：读取卡密与实例授权缓存，用公钥校验令牌，并向授权服务器刷新。
/// </summary>
public sealed class LicenseRuntime : IDisposable
{
    /// <summary>
    /// A single client is shared by every LicenseRuntime. Its 10 s timeout bounds each post
    /// attempt.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly LicenseConfig _config;
    private readonly string _instanceId;
    /// <summary>
    /// Allows one refresh at a time, so heartbeat and manual refreshes queue here.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private Timer? _heartbeat;

    public LicenseRuntime(LicenseConfig config, string instanceId)
    {
        _config = config;
        // A blank instance id becomes "default", which also selects the cache file.
        _instanceId = string.IsNullOrWhiteSpace(instanceId) ? "default" : instanceId;
        DeviceId = ComputeDeviceId();
        // The starting status is computed from disk without contacting any server.
        Status = Evaluate(null);
    }

    /// <summary>当前进程的授权运行时；任务启动前检查它。</summary>
    public static LicenseRuntime? Current { get; set; }

    public LicenseStatus Status { get; private set; }
    public string DeviceId { get; }

    private string CacheFile => AppPaths.LicenseFileFor(_instanceId);

    public string? ReadCardKey()
    {
        try
        {
            // Read errors and empty files both count as no card key.
            var text = File.Exists(AppPaths.LicenseCardFile) ? File.ReadAllText(AppPaths.LicenseCardFile).Trim() : "";
            return text.Length > 0 ? text : null;
        }
        catch { return null; }
    }

    /// <summary>向授权服务器（主地址与各备用地址，共 MaxAttempts 次）验证卡密并刷新缓存。</summary>
    public async Task<LicenseOperationResult> RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var card = ReadCardKey();
            if (card is null)
            {
                Status = Evaluate(null);
                return LicenseOperationResult.Failure(Status, Status.Message);
            }

            // Example: ServerUrl "A" with fallbacks "B; C," gives [A, B, C]. Blank entries,
            // including a blank ServerUrl, are dropped.
            var origins = new[] { _config.ServerUrl }.Concat((_config.FallbackServerUrls ?? "").Split(',', ';'))
                .Select(url => url.Trim()).Where(url => url.Length > 0).ToList();
            var request = new { product = _config.Product, cardKey = card, deviceId = DeviceId, instanceId = _instanceId };
            LicenseServerResponse? response = null;
            var lastError = "未配置授权服务器";
            // Attempts cycle through the origins. MaxAttempts 5 with three origins tries A, B, C,
            // A, B and stops at the first parsed response. With no origins the loop does not run,
            // and lastError keeps its default text.
            for (var attempt = 0; attempt < Math.Max(1, _config.MaxAttempts) && origins.Count > 0 && response is null; attempt++)
            {
                // Only LicenseServerException is caught, so the caller's cancellation propagates.
                try { response = await PostAsync(origins[attempt % origins.Count], request, cancellationToken).ConfigureAwait(false); }
                catch (LicenseServerException ex) { lastError = ex.Message; }
            }

            if (response is null)
            {
                Status = Evaluate("无法连接授权服务器：" + lastError);
                // An unreachable server still counts as success while the cached token is within
                // its offline limits; the result is flagged as offline.
                return Status.State == LicenseState.Offline
                    ? LicenseOperationResult.Success(Status, true, "授权服务器不可用，离线运行")
                    : LicenseOperationResult.Failure(Status, Status.Message);
            }

            if (!response.Ok)
            {
                // A parsed response with Ok false is final. No other origin is tried, and the
                // status becomes Invalid even if the cached token would still allow offline use.
                Status = Invalid(string.IsNullOrWhiteSpace(response.Message) ? "授权服务器拒绝：" + response.Code : response.Message);
                return LicenseOperationResult.Failure(Status, Status.Message);
            }

            // A new token must pass the same signature, product and device checks as a cached one
            // before it is saved.
            if (!TryCheckToken(response.Token, out _, out var error))
            {
                Status = Invalid(error);
                return LicenseOperationResult.Failure(Status, error);
            }

            // LastServerUtc is stamped with the current time. It starts the offline grace window
            // that Evaluate measures.
            var cache = new LicenseCacheData
            {
                Token = response.Token!, CardKey = card, CardFace = response.CardFace, CardExpiresAt = response.CardExpiresAt,
                OfflineUntil = response.OfflineUntil, TokenExpiresAt = response.TokenExpiresAt, MaxDevices = response.MaxDevices,
                MaxWindows = response.MaxWindows, DeviceId = DeviceId, InstanceId = _instanceId, SeatId = response.SeatId,
                LastServerUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            };
            JsonConfigStore.Save(CacheFile, cache);
            // The status is recomputed from the saved cache, so the same rules apply as at
            // startup.
            Status = Evaluate(null);
            return Status.IsUsable
                ? LicenseOperationResult.Success(Status, false, "授权已刷新")
                : LicenseOperationResult.Failure(Status, Status.Message);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>有卡密时每 HeartbeatMinutes 分钟刷新一次。</summary>
    public void StartHeartbeat()
    {
        // Intervals under one minute become one minute. The first tick waits a full period.
        var period = TimeSpan.FromMinutes(Math.Max(1, _config.HeartbeatMinutes));
        _heartbeat?.Dispose();
        _heartbeat = new Timer(_ =>
        {
            // The refresh task is not awaited; it updates Status on its own.
            if (ReadCardKey() is not null) _ = RefreshAsync();
        }, null, period, period);
    }

    public void Dispose() => _heartbeat?.Dispose();

    private static async Task<LicenseServerResponse> PostAsync(string origin, object request, CancellationToken cancellationToken)
    {
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(origin, content, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // A JSON null body is treated as a server failure, so the next origin is tried.
            return JsonSerializer.Deserialize<LicenseServerResponse>(body)
                   ?? throw new LicenseServerException($"{origin} 返回空响应");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // When the caller's token is cancelled, nothing is wrapped and the cancellation
            // propagates. The client's own 10 s timeout, which arrives as TaskCanceledException,
            // is wrapped and moves on to the next origin.
            throw new LicenseServerException($"{origin}：{ex.Message}", ex);
        }
    }

    /// <summary>按缓存计算状态；serverError 表示这次没能联系到服务器。</summary>
    private LicenseStatus Evaluate(string? serverError)
    {
        // A missing card key outranks any cache and gives NotActivated.
        if (ReadCardKey() is null) return Build(LicenseState.NotActivated, null, "未激活：请先填写卡密");
        LicenseCacheData? cache = null;
        // An unreadable or malformed cache is treated like no cache.
        try { if (File.Exists(CacheFile)) cache = JsonSerializer.Deserialize<LicenseCacheData>(File.ReadAllText(CacheFile), JsonConfigStore.Options); }
        catch { }
        if (cache is null || string.IsNullOrWhiteSpace(cache.Token)) return Invalid(serverError ?? "尚未联网验证卡密，请刷新授权");
        if (!TryCheckToken(cache.Token, out var payload, out var error)) return Invalid(error);

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The grace window counts from the last successful server contact. For example,
        // OfflineGraceHours 72 with LastServerUtc T gives graceEnd = T + 259200 s. Negative hours
        // count as 0.
        var graceEnd = cache.LastServerUtc + (long)Math.Max(0, _config.OfflineGraceHours) * 3600;
        // Valid requires no server error in this evaluation and an unexpired token. At startup and
        // after a successful refresh, serverError is null.
        if (serverError is null && now < payload!.TokenExpiresAt) return Build(LicenseState.Valid, payload, "授权有效");
        // Offline requires both the token's OfflineUntil and the local grace end to lie ahead, so
        // whichever comes first ends offline use.
        if (now < payload!.OfflineUntil && now < graceEnd)
            return Build(LicenseState.Offline, payload, serverError ?? "授权令牌已过期，离线宽限中");
        return Invalid(serverError ?? "授权已过期，请联网刷新");
    }

    private bool TryCheckToken(string? token, out LicenseTokenPayload? payload, out string error)
    {
        if (!LicenseTokenValidator.TryValidate(token, _config.PublicKeyJwk, out payload, out error)) return false;
        // The product must match exactly. The device id comparison ignores case.
        if (!string.Equals(payload!.Product, _config.Product, StringComparison.Ordinal)) { error = "授权产品不匹配"; return false; }
        if (!string.Equals(payload.DeviceId, DeviceId, StringComparison.OrdinalIgnoreCase)) { error = "授权设备不匹配"; return false; }
        return true;
    }

    private LicenseStatus Invalid(string message) => Build(LicenseState.Invalid, null, message);

    private LicenseStatus Build(LicenseState state, LicenseTokenPayload? payload, string message)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A token without CardExpiresAt means a card with no expiry, and the remaining seconds
        // then stay 0.
        var forever = payload is not null && payload.CardExpiresAt is null;
        // Seconds remaining, clamped to 0 once the card has expired.
        var left = payload?.CardExpiresAt is { } expires ? Math.Max(0, expires - now) : 0;
        return new LicenseStatus(state, payload?.CardFace ?? "", forever, left, payload?.MaxDevices ?? 0, payload?.MaxWindows ?? 0,
            DeviceId, _instanceId, payload?.SeatId ?? "", message);
    }

    /// <summary>本机稳定标识：machine-id（或机器名）的 SHA-256 前 32 位十六进制。</summary>
    private static string ComputeDeviceId()
    {
        var seed = Environment.MachineName;
        // The first machine-id file found replaces the machine name as the seed. A read error
        // falls through to the next path.
        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try { if (File.Exists(path)) { seed = File.ReadAllText(path).Trim(); break; } } catch { }
        }
        // Hashes a fixed prefix plus the seed, takes 32 characters of ToHexString's uppercase
        // output (the first 16 digest bytes) and lowercases them.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("yys-helper|" + seed)))[..32].ToLowerInvariant();
    }
}
