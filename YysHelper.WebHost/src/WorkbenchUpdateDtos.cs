/*
 * Three immutable records: the update status, the update settings as read back, and the update
 * settings as submitted for saving.
 */
namespace YysHelper.WebHost;

public sealed record UpdateStatusDto(
    string State,
    string Message,
    string CurrentVersion,
    string RemoteVersion,
    string Notes,
    double Progress,
    string Error);

public sealed record UpdateConfigDto(
    bool Enabled,
    bool AutoCheckOnStartup,
    string GitHubOwner,
    string GitHubRepo,
    bool HasToken,
    string ManifestAssetName,
    string MirrorPrefixes);

/// <summary>
/// Unlike UpdateConfigDto, which only reports HasToken, this save shape carries the GitHubToken
/// string itself.
/// </summary>
public sealed record UpdateConfigSaveDto(
    bool Enabled,
    bool AutoCheckOnStartup,
    string GitHubOwner,
    string GitHubRepo,
    string GitHubToken,
    string ManifestAssetName,
    string MirrorPrefixes);
