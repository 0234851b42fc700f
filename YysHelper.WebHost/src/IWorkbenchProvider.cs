/*
 * Declares two contracts: one to read workbench state and logs and to start or stop the workbench,
 * and one to read, save, check for and install updates. Fallible operations return an ok flag with
 * optional error text.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace YysHelper.WebHost;

public interface IWorkbenchProvider
{
    WorkbenchSnapshot Snapshot();
    IReadOnlyList<WorkbenchLogDto> LogBacklog(int max);
    event Action<WorkbenchLogDto> LogWritten;
    Task<(bool ok, string? error)> StartAsync();
    Task StopAsync();
}

public interface IUpdateWorkbench
{
    UpdateStatusDto UpdateStatus();
    UpdateConfigDto UpdateConfig();
    (bool ok, string? error) SaveUpdateConfig(UpdateConfigSaveDto config);
    Task<(bool ok, string? error)> CheckForUpdatesAsync();
    Task<(bool ok, string? error)> InstallUpdateAsync();
}
