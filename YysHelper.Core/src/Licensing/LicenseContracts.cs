using System.Text.Json;
using System.Text.Json.Serialization;

namespace YysHelper.Core.Licensing;

public sealed record LicenseStatus(
    LicenseState State,
    string CardFace,
    bool IsForever,
    long SecondsLeft,
    int MaxDevices,
    int MaxWindows,
    string DeviceId,
    string InstanceId,
    string SeatId,
    string Message)
{
    public bool IsUsable => State is LicenseState.Valid or LicenseState.Offline;

    public string StateText => State switch
    {
        LicenseState.Valid => "授权有效",
        LicenseState.Offline => "离线运行",
        LicenseState.Invalid => "授权无效",
        _ => "未激活"
    };

    public string RemainingText
    {
        get
        {
            if (IsForever) return "永久";
            if (SecondsLeft <= 0) return "已到期";
            var span = TimeSpan.FromSeconds(SecondsLeft);
            if (span.TotalDays >= 1)
                return $"剩余 {(int)span.TotalDays} 天 {span.Hours} 小时";
            if (span.TotalHours >= 1)
                return $"剩余 {(int)span.TotalHours} 小时 {span.Minutes} 分";
            return $"剩余 {Math.Max(1, span.Minutes)} 分钟";
        }
    }
}

public sealed class LicenseTokenPayload
{
    [JsonPropertyName("v")] public int V { get; set; }
    [JsonPropertyName("product")] public string Product { get; set; } = "";
    [JsonPropertyName("cardId")] public long CardId { get; set; }
    [JsonPropertyName("cardFace")] public string CardFace { get; set; } = "";
    [JsonPropertyName("maxDevices")] public int MaxDevices { get; set; }
    [JsonPropertyName("maxWindows")] public int MaxWindows { get; set; }
    [JsonPropertyName("cardExpiresAt")] public long? CardExpiresAt { get; set; }
    [JsonPropertyName("tokenExpiresAt")] public long TokenExpiresAt { get; set; }
    [JsonPropertyName("offlineUntil")] public long OfflineUntil { get; set; }
    [JsonPropertyName("issuedAt")] public long IssuedAt { get; set; }
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("instanceId")] public string InstanceId { get; set; } = "";
    [JsonPropertyName("seatId")] public string SeatId { get; set; } = "";
}

public sealed class LicenseServerResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    [JsonPropertyName("token")] public string? Token { get; set; }
    [JsonPropertyName("cardFace")] public string CardFace { get; set; } = "";
    [JsonPropertyName("cardExpiresAt")] public long? CardExpiresAt { get; set; }
    [JsonPropertyName("isForever")] public bool IsForever { get; set; }
    [JsonPropertyName("secondsLeft")] public long? SecondsLeft { get; set; }
    [JsonPropertyName("offlineUntil")] public long OfflineUntil { get; set; }
    [JsonPropertyName("tokenExpiresAt")] public long TokenExpiresAt { get; set; }
    [JsonPropertyName("maxDevices")] public int MaxDevices { get; set; }
    [JsonPropertyName("maxWindows")] public int MaxWindows { get; set; }
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("instanceId")] public string InstanceId { get; set; } = "";
    [JsonPropertyName("seatId")] public string SeatId { get; set; } = "";
}

public sealed class LicenseCacheData
{
    public string Token { get; set; } = "";
    public string CardKey { get; set; } = "";
    public string CardFace { get; set; } = "";
    public long? CardExpiresAt { get; set; }
    public long OfflineUntil { get; set; }
    public long TokenExpiresAt { get; set; }
    public int MaxDevices { get; set; }
    public int MaxWindows { get; set; }
    public string DeviceId { get; set; } = "";
    public string InstanceId { get; set; } = "";
    public string SeatId { get; set; } = "";
    public long LastServerUtc { get; set; }
}

public sealed record LicenseOperationResult(
    bool Ok,
    bool Offline,
    string Message,
    LicenseStatus Status)
{
    public static LicenseOperationResult Success(LicenseStatus status, bool offline, string message)
        => new(true, offline, message, status);

    public static LicenseOperationResult Failure(LicenseStatus status, string message)
        => new(false, false, message, status);
}

public sealed class LicenseServerException : Exception
{
    public LicenseServerException(string message) : base(message) { }
    public LicenseServerException(string message, Exception inner) : base(message, inner) { }
}
