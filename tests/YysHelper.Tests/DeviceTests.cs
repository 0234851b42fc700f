using YysHelper.Core.Action;
using YysHelper.Core.Device;
using YysHelper.Core.Flow;
using YysHelper.Core.Runtime;
using YysHelper.Core.Scheduling;
using YysHelper.Core.Vision;
using Xunit;

namespace YysHelper.Tests;

/// <summary>Core's device classes against the stand-in device (stubs/adb, stubs/MuMuManager).</summary>
public sealed class DeviceTests : IDisposable
{
    private const string Game = "com.netease.onmyoji.wyzymnqsd_cps";
    /// <summary>
    /// Each test gets its own device folder, which Dispose deletes.
    /// </summary>
    private readonly string _state = TestEnv.NewDevice();

    /// <summary>
    /// The null-forgiving Backend assumes port 16384 connects, as the first test asserts.
    /// </summary>
    private static AdbBackend Connect() => AdbBackend.ConnectToPort("", 16384, 10000).Backend!;

    [Fact]
    public void AdbBackendConnectsCapturesAndTaps()
    {
        var (backend, message) = AdbBackend.ConnectToPort("", 16384, 10000);
        Assert.NotNull(backend);
        Assert.Contains("127.0.0.1:16384", message);
        var png = backend.CapturePng();
        Assert.True(PngSize.IsPng(png));
        Assert.Equal(new System.Drawing.Size(1280, 720), backend.ScreenSize);
        backend.Tap(10, 20);
        backend.Swipe(1, 2, 3, 4, 300);
        backend.KeyBack();
        // keyevent 4 is Android's Back key code. Each entry carries display=0.
        Assert.Equal(["tap 10 20 display=0", "swipe 1 2 3 4 300 display=0", "keyevent 4 display=0"], File.ReadAllLines(TestEnv.DeviceFile("input.log")));

        var (none, reason) = AdbBackend.ConnectToPort("", 5555, 5000);
        Assert.Null(none);
        Assert.Contains("127.0.0.1:5555", reason);
    }

    [Fact]
    public async Task GameLauncherLaunchesAnInstalledGameOnly()
    {
        var backend = Connect();
        var launched = await new GameLauncher().EnsureForegroundAsync(backend, Game, 5000, CancellationToken.None);
        Assert.True(launched.Success, launched.Message);
        Assert.Equal(Game, backend.GetForegroundPackage(5000, CancellationToken.None));
        // A second call finds the game already in front and reports that instead of launching
        // again.
        Assert.Equal("游戏已在前台", (await new GameLauncher().EnsureForegroundAsync(backend, Game, 5000, CancellationToken.None)).Message);
        var missing = await new GameLauncher().EnsureForegroundAsync(backend, "com.example.missing", 5000, CancellationToken.None);
        Assert.False(missing.Success);
        Assert.Contains("未安装", missing.Message);
    }

    [Fact]
    public async Task MuMuControllerStartsAStoppedInstanceAndShutsItDown()
    {
        // One stopped instance, index 1, on adb port 16416 is the only one StartAsync can find.
        File.WriteAllText(TestEnv.DeviceFile("instances.json"), """[{"index": 1, "adbPort": 16416, "pid": null, "running": false}]""");
        var mumu = new MuMuController();
        var start = await mumu.StartAsync("", 16416, 5000, CancellationToken.None);
        Assert.True(start.Success, start.Message);
        Assert.Equal(1, mumu.InstanceIndex);
        Assert.NotNull(AdbBackend.ConnectToPort("", 16416, 5000).Backend);
        // Port 17000 matches no instance in the file, so starting fails.
        var missing = await new MuMuController().StartAsync("", 17000, 5000, CancellationToken.None);
        Assert.False(missing.Success);

        Assert.True((await mumu.ShutdownInstanceAsync(CancellationToken.None)).Success);
        Assert.Contains("\"running\": false", File.ReadAllText(TestEnv.DeviceFile("instances.json")));
        Assert.Null(AdbBackend.ConnectToPort("", 16416, 5000).Backend);
        Assert.True((await MuMuController.ShutdownAllAsync("", CancellationToken.None)).Success);
    }

    [Fact]
    public void HybridBackendFailsCleanlyWithoutTheIpcLibrary()
    {
        var backend = Connect();
        // Without external_renderer_ipc.dll, TryCreate returns false and a null backend. It also
        // fails when no manager is given.
        var ok = HybridDeviceBackend.TryCreate(backend, MuMuController.FindManager(""), 0, Game, new AppConfig(), new RunLog(_state), out var hybrid, out var message);
        Assert.False(ok);
        Assert.Null(hybrid);
        Assert.Contains("external_renderer_ipc.dll", message);
        Assert.False(HybridDeviceBackend.TryCreate(backend, null, 0, Game, new AppConfig(), new RunLog(_state), out _, out _));
    }

    [Fact]
    public void CustomFlowStepsReachTheDeviceAndFailOnAMissingTemplate()
    {
        var backend = Connect();
        // Zero action delays and a 50 ms poll keep each step short.
        var run = new RunConfig { ActionDelayMinMs = 0, ActionDelayMaxMs = 0, PollIntervalMs = 50 };
        var vision = new HalconVisionEngine(1280, 720);
        // No templates are loaded, so every wait step's template is missing.
        vision.LoadTemplates([]);
        var log = new RunLog(_state);
        var context = new TaskContext(new GameControl(backend, vision, run, log), log, new AppConfig { Run = run });
        var flow = new CustomFlowDefinition
        {
            Id = "demo", Name = "演示",
            Steps =
            [
                new CustomFlowStep { Type = "tap", X1 = 100, Y1 = 200, DelayMs = 0 },
                new CustomFlowStep { Type = "wait", Template = "missing.one", Optional = true, TimeoutMs = 100, Retries = 1, DelayMs = 0 },
                new CustomFlowStep { Type = "swipe", X1 = 10, Y1 = 20, X2 = 300, Y2 = 20, DurationMs = 200, DelayMs = 0 },
                new CustomFlowStep { Type = "wait", Template = "missing.two", Label = "等待按钮", TimeoutMs = 100, Retries = 2, DelayMs = 0 },
            ],
        };
        var task = new CustomFlowTask(flow, new TaskConfig { Id = "custom.demo", MaxRuns = 3, Priority = 7 });
        Assert.Equal(["missing.one", "missing.two"], task.RequiredTemplateNames);
        Assert.Equal((3, 7, "custom.demo"), (task.MaxRuns, task.Priority, task.Id));

        var stages = new List<string>();
        context.StageChanged += stages.Add;
        // Trace: the tap runs; the optional wait for missing.one times out but the flow goes on;
        // the swipe runs; the required wait for missing.two fails, and the message uses its Label.
        // Every stage label is still raised in order.
        var result = task.RunOnce(context, CancellationToken.None);
        Assert.Equal(TaskOutcome.Failed, result.Outcome);
        Assert.Equal("步骤「等待按钮」失败", result.Message);
        Assert.Equal(task.StageLabels, stages);
        var inputs = File.ReadAllLines(TestEnv.DeviceFile("input.log"));
        Assert.Equal("tap 100 200 display=0", inputs[0]);
        Assert.StartsWith("swipe 10 20 300 20", inputs[1]);

        // Dropping the failing fourth step leaves the tap, the optional wait and the swipe, so the
        // round completes.
        flow.Steps.RemoveAt(3);
        Assert.Equal(TaskOutcome.RoundCompleted, new CustomFlowTask(flow, new TaskConfig()).RunOnce(context, CancellationToken.None).Outcome);
    }

    public void Dispose() => Directory.Delete(_state, true);
}
