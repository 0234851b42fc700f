/*
 * Immutable records carry a settings snapshot: one flat record of scalar options and a read-only
 * list of instance records, each pairing an identifier with an ADB port, display name and enabled
 * flag.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace YysHelper.WebHost;

/// <summary>
/// Records compare by value, so two instances with equal fields are equal.
/// </summary>
public sealed record WorkbenchInstanceInfoDto(
    string Id,
    int AdbPort,
    string DisplayName,
    bool Enabled);

/// <summary>
/// Values are stored as given with no parsing or range checks, so PortsCsv stays raw text.
/// </summary>
public sealed record WorkbenchSettingsDto(
    string AdbPath,
    string PortsCsv,
    int ConnectTimeoutMs,
    string GamePackageName,
    int GameStartTimeoutMs,
    bool AutoConnect,
    string BackendMode,
    int ActionDelayMinMs,
    int ActionDelayMaxMs,
    int SceneTimeoutMs,
    int BattleTimeoutMs,
    int PollIntervalMs,
    int StepRetries,
    int RecoveryRetries,
    bool SaveFailureScreenshots,
    int LogRetentionDays,
    int StallTimeoutMinutes,
    bool LogLoopDetection,
    bool LimitToastDetection,
    string WantedPopupPolicy,
    int ReferenceWidth,
    int ReferenceHeight,
    double DefaultThreshold,
    int MaxConcurrency,
    bool BossKeyEnabled,
    string BossKeyHotkey,
    string BossKeyStatus,
    bool LanAccess,
    IReadOnlyList<WorkbenchInstanceInfoDto> Instances);
