/*
 * Immutable record that ILicenseWorkbench.LicenseStatus returns, holding license state, remaining
 * time, limits and device identifiers.
 */
namespace YysHelper.WebHost;

public sealed record LicenseStatusDto(
    string State,
    string StateText,
    string CardFace,
    bool IsForever,
    long SecondsLeft,
    string RemainingText,
    int MaxDevices,
    int MaxWindows,
    string DeviceId,
    string InstanceId,
    string Message);
