/*
 * Starts one web host process for one emulator instance, then waits for Ctrl+C or a termination
 * signal before shutting down. StartAsync loads and migrates the config and syncs instance
 * profiles from the MuMu manager when it is found. It picks the profile and builds the vision,
 * license, scheduling and workbench objects. Then it starts the web server and may trigger device
 * connect and update checks in the background. DisposeAsync tears these down, starting with the
 * server.
 */
using System.Runtime.InteropServices;
using YysHelper.Core;
using YysHelper.Core.Licensing;
using YysHelper.Core.Runtime;
using YysHelper.Core.Scheduling;
using YysHelper.Core.Vision;

namespace YysHelper.WebHost;

/// <summary>程序入口：一个进程服务一个模拟器实例（--instance 指定档案）。</summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        AppHost host;
        // A startup failure prints the message and exits with code 1.
        try { host = await AppHost.StartAsync(args).ConfigureAwait(false); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("启动失败：" + ex.Message);
            return 1;
        }
        // The server URL is the first line written to stdout.
        Console.WriteLine(host.Server.Url);
        var exit = new TaskCompletionSource();
        // Ctrl+C 与终止信号：停止服务器（离开登记表）与各会话后退出。
        var signals = new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM, PosixSignal.SIGQUIT }
            .Select(signal => PosixSignalRegistration.Create(signal, context => { context.Cancel = true; exit.TrySetResult(); })).ToList();
        // Each registration sets Cancel so the runtime does not terminate at once; the signal only
        // completes this wait, and cleanup below runs.
        await exit.Task.ConfigureAwait(false);
        // Handlers are removed before teardown, so further signals are not intercepted while
        // disposing.
        signals.ForEach(registration => registration.Dispose());
        await host.DisposeAsync().ConfigureAwait(false);
        return 0;
    }
}

/// <summary>把 WebHost 与 Core 连起来的程序组成。</summary>
public sealed class AppHost : IAsyncDisposable
{
    private AppHost(AppConfig config, SharedRuntimeResources resources, MultiInstanceManager manager, Workbench workbench, WebPreviewServer server, LicenseRuntime license)
    {
        (Config, Resources, Manager, Workbench, Server, License) = (config, resources, manager, workbench, server, license);
    }

    public AppConfig Config { get; }
    public SharedRuntimeResources Resources { get; }
    public MultiInstanceManager Manager { get; }
    public Workbench Workbench { get; }
    public WebPreviewServer Server { get; }
    public LicenseRuntime License { get; }

    public static async Task<AppHost> StartAsync(string[] args)
    {
        static void Say(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {message}");
        var config = JsonConfigStore.Load<AppConfig>(AppPaths.ConfigFile);
        // The config is written back only when migration changed it.
        if (AppConfigMigration.Migrate(config)) JsonConfigStore.Save(AppPaths.ConfigFile, config);
        RunLog.Cleanup(AppPaths.LogsDir, config.Run.LogRetentionDays);
        var halcon = HalconRuntime.Prepare();
        if (halcon.Length > 0) Say(halcon);

        if (MuMuController.FindManager(config.Device.AdbPath) is { } cli)
        {
            var discovery = await MuMuInstanceDiscovery.DiscoverAsync(cli, CancellationToken.None).ConfigureAwait(false);
            if (!discovery.Success) Say(discovery.ErrorMessage!);
            var changed = false;
            // Profiles are matched against every discovered instance, and the config is saved once
            // if any match changed it.
            foreach (var instance in discovery.Instances) changed |= InstanceProfileMatcher.Resolve(config, instance).Changed;
            if (changed) JsonConfigStore.Save(AppPaths.ConfigFile, config);
        }

        // The value after --instance names the profile; without it, or with no value after it, the
        // first enabled profile is used.
        var index = Array.IndexOf(args, "--instance");
        var wanted = index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        // With no matching profile startup throws, which Main reports as exit code 1.
        var profile = (wanted is null
            ? config.MultiInstance.Instances.FirstOrDefault(item => item.Enabled)
            : config.MultiInstance.Instances.FirstOrDefault(item => item.Id == wanted))
            ?? throw new InvalidOperationException(wanted is null ? "没有启用的实例配置" : $"没有 id 为 {wanted} 的实例配置");

        var templates = new TemplateStore(AppPaths.TemplatesIndexFile, AppPaths.ResourcesDir);
        var vision = new HalconVisionEngine(config.Vision.ReferenceWidth, config.Vision.ReferenceHeight);
        // Templates are loaded into the vision engine before the shared resources are built around
        // it.
        vision.LoadTemplates(templates.Templates);
        var resources = new SharedRuntimeResources(config, templates, vision);
        var license = new LicenseRuntime(config.License, profile.Id);
        // Published as the process-wide license; DisposeAsync clears it again.
        LicenseRuntime.Current = license;
        license.StartHeartbeat();
        // The manager gets Workbench.CreateTasks as its task factory and the configured
        // concurrency limit.
        var manager = new MultiInstanceManager(resources, Workbench.CreateTasks, config.MultiInstance.MaxConcurrency);
        var workbench = new Workbench(resources, manager, profile, license);
        // The serial is passed as a lambda, so the server reads the workbench's current device on
        // each use.
        var server = new WebPreviewServer(() => workbench.Serial, config.Device.AdbPath, workbench: workbench,
            registration: new InstanceRegistration(profile.Id, null, () => workbench.StateText),
            lanAccess: config.Web.LanAccess, gamePackage: config.Device.GamePackageName);
        // Hooked before StartAsync so server start-up messages reach both the console and the
        // workbench.
        server.Log += message => { Say(message); workbench.Info(message); };
        await server.StartAsync().ConfigureAwait(false);
        Say($"实例 {profile.DisplayName}（{profile.Id}），授权：{license.Status.StateText} {license.Status.Message}");
        // Connect runs in the background; its result message is printed only if the task completes
        // without fault or cancellation.
        if (config.Device.AutoConnect)
            _ = workbench.ConnectDeviceAsync().ContinueWith(task => Say(task.Result.Message), TaskContinuationOptions.OnlyOnRanToCompletion);
        if (config.Update.Enabled && config.Update.AutoCheckOnStartup) _ = workbench.CheckForUpdatesAsync();
        return new AppHost(config, resources, manager, workbench, server, license);
    }

    public async ValueTask DisposeAsync()
    {
        // The server stops first, before the objects it serves are disposed.
        await Server.StopAsync().ConfigureAwait(false);
        Workbench.Dispose();
        Manager.Dispose();
        License.Dispose();
        Resources.Dispose();
        // Cleared only if no other license has replaced it as the current one.
        if (ReferenceEquals(LicenseRuntime.Current, License)) LicenseRuntime.Current = null;
    }
}
