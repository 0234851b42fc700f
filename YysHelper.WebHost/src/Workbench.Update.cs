namespace YysHelper.WebHost;

public sealed partial class Workbench : IUpdateWorkbench
{
    private readonly UpdateService _updates;

    public UpdateStatusDto UpdateStatus() => _updates.Status();
    public UpdateConfigDto UpdateConfig() => _updates.Config();
    public (bool ok, string? error) SaveUpdateConfig(UpdateConfigSaveDto config) => _updates.SaveConfig(config);
    public Task<(bool ok, string? error)> CheckForUpdatesAsync() => _updates.CheckAsync();
    public Task<(bool ok, string? error)> InstallUpdateAsync() => _updates.InstallAsync();
}
