/*
 * Drives the whole program, as AppHost.StartAsync assembles it, through its token-guarded HTTP and
 * WebSocket routes. InitializeAsync wipes saved templates, flows, the licence card and the
 * instance registry, then writes a config that turns off auto-connect and action delays. That
 * config points the licence and update clients at two free local ports where nothing listens until
 * a test starts a server process. Url, Send and Result carry each request and unpack the
 * ok/message replies. Screen paints the device screenshot that frame grabs and template captures
 * read. DisposeAsync disposes the host, kills any started servers and deletes the device folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using YysHelper.Core.Runtime;
using YysHelper.WebHost;
using Xunit;

namespace YysHelper.Tests;

/// <summary>The program as AppHost joins it, driven over its HTTP routes against the stand-in device and servers.</summary>
public sealed class ProgramTests : IAsyncLifetime
{
    /// <summary>
    /// Rectangle of the distinct noise patch Screen pastes; Capture uses it by default, so captured
    /// templates are 120x80.
    /// </summary>
    private const int PatchX = 500, PatchY = 300, PatchW = 120, PatchH = 80;
    private readonly string _state = TestEnv.NewDevice();
    /// <summary>
    /// Picked free so that the licence and releases addresses stay unanswered until a test starts a
    /// server on them.
    /// </summary>
    private readonly int _licensePort = TestEnv.FreePort();
    private readonly int _releasesPort = TestEnv.FreePort();
    private readonly HttpClient _http = new();
    /// <summary>
    /// Server processes started by tests; each one is killed in DisposeAsync.
    /// </summary>
    private readonly List<Process> _servers = new();
    private AppHost _host = null!;
    private string _base = "", _token = "";

    public async Task InitializeAsync()
    {
        // Clears state that would otherwise carry over between tests: captured templates, flows,
        // the licence card and registry entries.
        foreach (var path in new[] { AppPaths.TemplatesIndexFile, AppPaths.LicenseCardFile, InstanceRegistry.DefaultPath }) File.Delete(path);
        foreach (var dir in new[] { AppPaths.ImagesDir, AppPaths.FlowsDir }) Directory.Delete(dir, true);
        // The $$ raw string makes {{...}} the interpolation, so JSON braces stay literal. Empty
        // fallback and mirror lists leave each client exactly one local address, and zero delays
        // with 100 ms polling keep the tests fast.
        File.WriteAllText(AppPaths.ConfigFile, $$"""
            {
              "device": { "autoConnect": false },
              "run": { "actionDelayMinMs": 0, "actionDelayMaxMs": 0, "pollIntervalMs": 100, "limitToastDetection": false },
              "license": { "serverUrl": "http://127.0.0.1:{{_licensePort}}", "fallbackServerUrls": "" },
              "update": { "apiBaseUrl": "http://127.0.0.1:{{_releasesPort}}", "mirrorPrefixes": "", "autoCheckOnStartup": false }
            }
            """);
        // The host starts with no arguments; its server URL carries the token just like the
        // standalone server's does.
        _host = await AppHost.StartAsync([]);
        var url = _host.Server.Url!;
        (_base, _token) = (url[..url.IndexOf("/?t=")], url[(url.IndexOf("?t=") + 3)..]);
    }

    /// <summary>
    /// Appends the token with ? or &amp;, so /api/state becomes /api/state?t=TOKEN and
    /// /api/templates/image?name=x becomes /api/templates/image?name=x&amp;t=TOKEN.
    /// </summary>
    private string Url(string path) => $"{_base}{path}{(path.Contains('?') ? '&' : '?')}t={_token}";

    private async Task<JsonElement> Get(string path) => JsonDocument.Parse(await _http.GetStringAsync(Url(path))).RootElement;

    private async Task<JsonElement> Send(string method, string path, object? body = null)
    {
        // Sends a JSON body only when one is given, so body-less POSTs and DELETEs go out with no
        // content.
        using var request = new HttpRequestMessage(new HttpMethod(method), Url(path)) { Content = body is null ? null : JsonContent.Create(body) };
        using var response = await _http.SendAsync(request);
        // Parses the body whatever the status code, so refused requests still yield their
        // ok/message JSON.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// A null message reads as an empty string, so callers can compare or search it directly.
    /// </summary>
    private static (bool Ok, string Message) Result(JsonElement e) => (e.GetProperty("ok").GetBoolean(), e.GetProperty("message").GetString() ?? "");

    private async Task<(bool Ok, string Message)> Post(string path, object? body = null) => Result(await Send("POST", path, body));

    private static void Screen(Action<byte[]>? extra = null)
    {
        // The screen is one gray byte per pixel, so pixel (x,y) sits at index y * 1280 + x.
        var image = TestEnv.Noise(1280, 720, 3);
        TestEnv.Paste(image, 1280, TestEnv.Noise(PatchW, PatchH, 9), PatchW, PatchX, PatchY);
        // Rows 600 to 699, columns 50 to 249 become flat gray 128. The capture at (60,610) of size
        // 100x60 lies wholly inside this band, so it is refused for lack of detail.
        for (var y = 600; y < 700; y++) Array.Fill(image, (byte)128, y * 1280 + 50, 200);
        // Lets a caller change the pixels before the screenshot is written.
        extra?.Invoke(image);
        File.WriteAllBytes(TestEnv.DeviceFile("screen.png"), TestEnv.GrayPng(image, 1280));
    }

    /// <summary>
    /// Grabs a preview frame and returns the token that template captures use to refer to it.
    /// </summary>
    private async Task<string> FrameToken()
    {
        var frame = await Send("POST", "/api/preview/frame");
        Assert.Equal(1280, frame.GetProperty("width").GetInt32());
        return frame.GetProperty("frameToken").GetString()!;
    }

    /// <summary>
    /// Every field defaults to the patch rectangle with threshold 0.8, so tests override only what
    /// they probe.
    /// </summary>
    private object Capture(string token, string name, string variant = "", int x = PatchX, int y = PatchY, int w = PatchW, int h = PatchH) =>
        new { frameToken = token, x, y, w, h, name, variantName = variant, threshold = 0.8 };

    [Fact]
    public async Task PageStateLogsAndInstancesAnswer()
    {
        Assert.Contains("工作台", await _http.GetStringAsync(Url("/")));
        var state = await Get("/api/state");
        // The hosted instance reports profile mumu-0, not connected, and 0/1 ready templates: one
        // required template with none captured yet.
        Assert.True(state.GetProperty("hosted").GetBoolean());
        Assert.Equal("mumu-0", state.GetProperty("profileId").GetString());
        Assert.Equal("未连接", state.GetProperty("state").GetString());
        Assert.Equal("0/1", state.GetProperty("templateReady").GetString());
        Assert.True(state.GetProperty("halconOk").GetBoolean());
        // The host registers itself, so the single instance entry carries this test process's pid.
        var instance = Assert.Single((await Get("/api/instances")).EnumerateArray());
        Assert.Equal(Environment.ProcessId, instance.GetProperty("pid").GetInt32());

        _host.Workbench.Info("测试日志");
        using var logs = new ClientWebSocket();
        await logs.ConnectAsync(new Uri(Url("/logs").Replace("http", "ws")), CancellationToken.None);
        var buffer = new byte[1 << 16];
        // The first /logs message is a JSON array of earlier lines, so the line logged just before
        // connecting appears in it.
        var received = await logs.ReceiveAsync(buffer, CancellationToken.None);
        Assert.Contains(JsonDocument.Parse(buffer.AsMemory(0, received.Count)).RootElement.EnumerateArray(), log => log.GetProperty("message").GetString() == "测试日志");
        using var live = new ClientWebSocket();
        await live.ConnectAsync(new Uri(Url("/state").Replace("http", "ws")), CancellationToken.None);
        received = await live.ReceiveAsync(buffer, CancellationToken.None);
        Assert.Contains("\"profileId\":\"mumu-0\"", Encoding.UTF8.GetString(buffer, 0, received.Count));

        // A restarted server sends each log line once.
        await _host.Server.StopAsync();
        var url = await _host.Server.StartAsync();
        (_base, _token) = (url[..url.IndexOf("/?t=")], url[(url.IndexOf("?t=") + 3)..]);
        using var again = new ClientWebSocket();
        await again.ConnectAsync(new Uri(Url("/logs").Replace("http", "ws")), CancellationToken.None);
        // Consumes the backlog array, so each following receive is one newly logged line.
        await again.ReceiveAsync(buffer, CancellationToken.None);
        foreach (var line in new[] { "第一行", "第二行" })
        {
            _host.Workbench.Info(line);
            received = await again.ReceiveAsync(buffer, CancellationToken.None);
            // Each receive must hold the line just logged. If a line were sent twice, the second
            // loop pass would read the first line again and fail.
            Assert.Contains(line, JsonDocument.Parse(buffer.AsMemory(0, received.Count)).RootElement.GetProperty("message").GetString());
        }
    }

    [Fact]
    public async Task ConnectThenDisconnectLeavesTheEmulatorRunning()
    {
        var (ok, message) = await Post("/api/connect");
        Assert.True(ok, message);
        Assert.Contains("127.0.0.1:16384", message);
        var state = await Get("/api/state");
        Assert.True(state.GetProperty("connected").GetBoolean());
        Assert.Equal("1280x720", state.GetProperty("screen").GetString());
        Assert.True((await Post("/api/disconnect")).Ok);
        Assert.False((await Get("/api/state")).GetProperty("connected").GetBoolean());
        // The device's instances.json still shows the emulator running after disconnect.
        Assert.Contains("\"running\": true", File.ReadAllText(TestEnv.DeviceFile("instances.json")));
        // A second disconnect is refused, since nothing is connected.
        Assert.False((await Post("/api/disconnect")).Ok);
    }

    [Fact]
    public async Task StartIsRefusedByTheLicenceOnceHomeIsSeenAndStopClosesTheEmulator()
    {
        Screen();
        Assert.True((await Post("/api/connect")).Ok);
        // Capturing home.explore from the patch fills the one required template, turning 0/1 into
        // 1/1.
        var captured = await Post("/api/templates/capture", Capture(await FrameToken(), "home.explore"));
        Assert.True(captured.Ok, captured.Message);
        Assert.Equal("1/1", (await Get("/api/state")).GetProperty("templateReady").GetString());
        Assert.True((await Post("/api/connect")).Ok);
        // WaitUntil polls synchronously, so .Result blocks on each state read until stateCode
        // reaches Ready.
        Assert.True(TestEnv.WaitUntil(() => Get("/api/state").Result.GetProperty("stateCode").GetString() == "Ready"));

        var (ok, message) = await Post("/api/start");
        // With no licence card, start is refused with the licence message.
        Assert.False(ok);
        Assert.Contains("卡密无效或未激活", message);
        // The host's licence object is the one exposed process-wide as LicenseRuntime.Current.
        Assert.Same(_host.License, YysHelper.Core.Licensing.LicenseRuntime.Current);

        Assert.True((await Send("POST", "/api/stop")).GetProperty("ok").GetBoolean());
        // Unlike disconnect, stop marks the emulator as no longer running.
        Assert.Contains("\"running\": false", File.ReadAllText(TestEnv.DeviceFile("instances.json")));
    }

    [Fact]
    public async Task PauseAndResumeNeedARunningTask()
    {
        // Without a running task, pause returns this exact refusal and resume is refused too.
        Assert.Equal((false, "没有正在运行的任务"), await Post("/api/pause"));
        Assert.False((await Post("/api/resume")).Ok);
    }

    private static object Flow(string name, params object[] steps) => new { name, description = "", steps };

    /// <summary>
    /// Tap steps take their point in x1/y1.
    /// </summary>
    private static object Tap(int x, int y) => new { type = "tap", x1 = x, y1 = y };

    [Fact]
    public async Task TasksAreAddedUpdatedReorderedAndRemoved()
    {
        Assert.True(Result(await Send("PUT", "/api/flows/a", Flow("流程甲", Tap(1, 1)))).Ok);
        Assert.True(Result(await Send("PUT", "/api/flows/b", Flow("流程乙", Tap(2, 2)))).Ok);
        // With two saved flows, the library lists exactly two entries.
        Assert.Equal(2, (await Get("/api/task-library")).GetArrayLength());
        Assert.True((await Post("/api/tasks", new { id = "custom.a" })).Ok);
        // Adding the same task twice is refused, and so is a custom id whose flow does not exist.
        Assert.False((await Post("/api/tasks", new { id = "custom.a" })).Ok);
        Assert.False((await Post("/api/tasks", new { id = "custom.zzz" })).Ok);
        // This route adds the flow's task, custom.b, without naming the id.
        Assert.True((await Post("/api/flows/b/task")).Ok);

        Assert.True(Result(await Send("PUT", "/api/tasks/custom.a", new { enabled = false, maxRuns = 5, loop = true })).Ok);
        // maxRuns 0 and an unknown params key are both refused, the latter with the
        // unknown-parameter message.
        Assert.False(Result(await Send("PUT", "/api/tasks/custom.a", new { maxRuns = 0 })).Ok);
        Assert.Contains("未知参数", Result(await Send("PUT", "/api/tasks/custom.a", new { @params = new { mode = "x" } })).Message);
        Assert.True(Result(await Send("PUT", "/api/tasks/order", new[] { "custom.b", "custom.a" })).Ok);
        // An order must list every task, so a list with only custom.b is refused.
        Assert.False(Result(await Send("PUT", "/api/tasks/order", new[] { "custom.b" })).Ok);
        var tasks = (await Get("/api/tasks")).EnumerateArray().ToList();
        Assert.Equal(["custom.b", "custom.a"], tasks.Select(t => t.GetProperty("id").GetString()));
        Assert.Equal("流程甲", tasks[1].GetProperty("title").GetString());
        // After the reorder, custom.a is second with priority 20, and its earlier update (maxRuns
        // 5, disabled, looping) is kept.
        Assert.Equal((20, 5, false, true), (tasks[1].GetProperty("priority").GetInt32(), tasks[1].GetProperty("maxRuns").GetInt32(),
            tasks[1].GetProperty("enabled").GetBoolean(), tasks[1].GetProperty("loop").GetBoolean()));
        // Task changes are written to the config file on disk.
        Assert.Contains("custom.b", File.ReadAllText(AppPaths.ConfigFile));

        Assert.True(Result(await Send("DELETE", "/api/tasks/custom.a")).Ok);
        Assert.False(Result(await Send("DELETE", "/api/tasks/custom.a")).Ok);
    }

    [Fact]
    public async Task FlowsAreSavedRejectedAndDeleted()
    {
        // Step type " TAP " is trimmed and lower-cased, and timeoutMs 0 is replaced by 10000, as
        // the read-back shows.
        Assert.True(Result(await Send("PUT", "/api/flows/daily", Flow("日常", new { type = " TAP ", x1 = 5, y1 = 6, timeoutMs = 0 }))).Ok);
        var step = (await Get("/api/flows/daily")).GetProperty("steps")[0];
        Assert.Equal(("tap", 10000), (step.GetProperty("type").GetString(), step.GetProperty("timeoutMs").GetInt32()));
        Assert.Equal((false, "至少需要一个步骤"), Result(await Send("PUT", "/api/flows/empty", Flow("空"))));
        // Flows with no steps, a step missing its fields, or an id with capitals and a hyphen are
        // all refused; the step error names step 1.
        Assert.Contains("步骤 1", Result(await Send("PUT", "/api/flows/bad", Flow("坏", new { type = "wait" }))).Message);
        Assert.False(Result(await Send("PUT", "/api/flows/Bad-Id", Flow("x", Tap(1, 1)))).Ok);
        var meta = await Get("/api/flow-meta");
        Assert.Equal(8, meta.GetProperty("stepTypes").GetArrayLength());
        // The meta lists eight step types, and its template names include home.explore even though
        // template files were wiped.
        Assert.Contains(meta.GetProperty("templates").EnumerateArray(), t => t.GetString() == "home.explore");

        Assert.True((await Post("/api/flows/daily/task")).Ok);
        Assert.True((await Get("/api/flows"))[0].GetProperty("hasTask").GetBoolean());
        Assert.True(Result(await Send("DELETE", "/api/flows/daily")).Ok);
        // Deleting a flow also removes its custom.daily task from the config, and the flow then
        // answers 404.
        Assert.DoesNotContain("custom.daily", File.ReadAllText(AppPaths.ConfigFile));
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync(Url("/api/flows/daily"))).StatusCode);
    }

    [Fact]
    public void TaskFactoryMakesFlowTasksAndReportsTheRest()
    {
        _host.Workbench.SaveFlow("good", new WorkbenchFlowSaveDto("好", "", [new WorkbenchFlowStepDto("tap", "", "", "", "", 0, 0, false, 1, 1, 0, 0, 0, 0)]));
        // Written straight to disk so an empty-steps flow exists without passing SaveFlow's
        // checks.
        File.WriteAllText(Path.Combine(AppPaths.FlowsDir, "broken.json"), """{ "id": "broken", "name": "坏", "steps": [] }""");
        var profile = new InstanceProfile
        {
            Tasks = [new() { Id = "custom.good" }, new() { Id = "daily.reward" }, new() { Id = "custom.none" }, new() { Id = "custom.broken" }, new() { Id = "custom.off", Enabled = false }],
        };
        // Only custom.good becomes a task. Errors follow profile order: daily.reward is unknown,
        // custom.none has no flow, and custom.broken has no steps. custom.off is disabled and
        // yields no error.
        var created = Workbench.CreateTasks(profile);
        Assert.Equal("custom.good", Assert.Single(created.Tasks).Id);
        Assert.Equal(3, created.Errors.Count);
        Assert.Contains("未知任务", created.Errors[0]);
        Assert.Contains("不存在", created.Errors[1]);
        Assert.Contains("至少需要一个步骤", created.Errors[2]);
    }

    [Fact]
    public async Task TemplatesAreCapturedRefusedAndDeleted()
    {
        Screen();
        // A frame grab before any connection is answered 409.
        Assert.Equal(HttpStatusCode.Conflict, (await _http.PostAsync(Url("/api/preview/frame"), null)).StatusCode);
        Assert.True((await Post("/api/connect")).Ok);
        var token = await FrameToken();
        Assert.True((await Post("/api/templates/capture", Capture(token, "test.button"))).Ok);
        // A second capture under the same name with variant skin2 adds a variant, giving two
        // listed and two existing.
        Assert.True((await Post("/api/templates/capture", Capture(token, "test.button", "skin2"))).Ok);
        var template = (await Get("/api/templates")).EnumerateArray().Single(t => t.GetProperty("name").GetString() == "test.button");
        Assert.Equal((2, 2), (template.GetProperty("variantCount").GetInt32(), template.GetProperty("existingVariantCount").GetInt32()));
        Assert.True(_host.Resources.Vision.HasTemplate("test.button"));
        var image = await _http.GetByteArrayAsync(Url("/api/templates/image?name=test.button"));
        // The stored image is the patch itself, 120x80.
        Assert.Equal(new System.Drawing.Size(PatchW, PatchH), YysHelper.Core.Device.PngSize.Read(image));
        // A name that climbs out of the template folder is answered 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync(Url("/api/templates/image?name=../config/default"))).StatusCode);

        Assert.Contains("低于阈值", (await Post("/api/templates/capture", Capture(token, "flat", x: 60, y: 610, w: 100, h: 60))).Message);
        // An unknown frame token, zero width and a name containing ../ are each refused.
        Assert.False((await Post("/api/templates/capture", Capture("expired", "x"))).Ok);
        Assert.False((await Post("/api/templates/capture", Capture(token, "x", w: 0))).Ok);
        Assert.False((await Post("/api/templates/capture", Capture(token, "../evil"))).Ok);

        Assert.True((await Post("/api/templates/delete", new { name = "test.button" })).Ok);
        Assert.DoesNotContain((await Get("/api/templates")).EnumerateArray(), t => t.GetProperty("name").GetString() == "test.button");
        Assert.True((await Post("/api/templates/capture", Capture(token, "wanted.coop_close"))).Ok);
        Assert.True((await Post("/api/templates/delete", new { name = "wanted.coop_close" })).Ok);
        // wanted.coop_close stays listed after its captured file is deleted, now marked as not
        // existing.
        var builtin = (await Get("/api/templates")).EnumerateArray().Single(t => t.GetProperty("name").GetString() == "wanted.coop_close");
        Assert.False(builtin.GetProperty("exists").GetBoolean());
        // Deleting a template that was never captured is refused.
        Assert.False((await Post("/api/templates/delete", new { name = "nothing" })).Ok);
    }

    [Fact]
    public async Task SettingsRoundTripAndABadPortsListIsRefused()
    {
        // Web defaults make the camelCase JSON bind to the DTO's properties.
        var settings = JsonSerializer.Deserialize<WorkbenchSettingsDto>((await Get("/api/settings")).GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        // The ports text is saved normalised, so "16384, 5555" reads back as "16384,5555".
        var changed = settings with { PollIntervalMs = 450, PortsCsv = "16384, 5555", Instances = [settings.Instances[0] with { DisplayName = "主号" }] };
        Assert.True((await Post("/api/settings", changed)).Ok);
        var reread = await Get("/api/settings");
        Assert.Equal((450, "16384,5555"), (reread.GetProperty("pollIntervalMs").GetInt32(), reread.GetProperty("portsCsv").GetString()));
        Assert.Equal("主号", reread.GetProperty("instances")[0].GetProperty("displayName").GetString());
        // The display name also reaches the config file under MultiInstance.
        Assert.Equal("主号", JsonConfigStore.Load<AppConfig>(AppPaths.ConfigFile).MultiInstance.Instances[0].DisplayName);
        Assert.Contains("端口列表格式错误", (await Post("/api/settings", changed with { PortsCsv = "16384,abc" })).Message);
        // The refused save left the earlier accepted poll interval in the live config.
        Assert.Equal(450, _host.Config.Run.PollIntervalMs);
    }

    [Fact]
    public async Task InstanceStartRefusesUnknownAndRunningProfiles()
    {
        Assert.Contains("没有 id", (await Post("/api/instances/start", new { id = "nope" })).Message);
        // mumu-0 is this host's own profile, so starting it is refused as already running.
        Assert.Contains("已在运行", (await Post("/api/instances/start", new { id = "mumu-0" })).Message);
    }

    [Fact]
    public async Task OcrCollectSavesTheLinesOfAScreenWithText()
    {
        // Collection cannot start before a device is connected.
        Assert.Contains("设备未连接", (await Post("/api/ocr-collect/start")).Message);
        File.WriteAllBytes(TestEnv.DeviceFile("screen.png"), TestEnv.Draw(1280, 720, g =>
        {
            g.Clear(System.Drawing.Color.FromArgb(120, 140, 160));
            TestEnv.Banner(g, new System.Drawing.Rectangle(200, 200, 800, 90), "今日次数已用完", 44);
        }));
        Assert.True((await Post("/api/connect")).Ok);
        Assert.True((await Post("/api/ocr-collect/start")).Ok);
        // Waits up to 20 seconds for at least one saved screen, since collection runs in the
        // background.
        Assert.True(TestEnv.WaitUntil(() => Get("/api/ocr-collect/status").Result.GetProperty("lastSaved").GetInt32() > 0, 20000));
        Assert.True((await Post("/api/ocr-collect/stop")).Ok);
        Assert.False((await Get("/api/ocr-collect/status")).GetProperty("running").GetBoolean());
        // Text files are gathered from every subfolder of logs/ocr.
        var texts = Directory.GetFiles(Path.Combine(AppPaths.LogsDir, "ocr"), "*.txt", SearchOption.AllDirectories).Select(File.ReadAllText);
        Assert.Contains(texts, text => text.Contains("次数已用完"));
    }

    [Fact]
    public async Task LicenceStatusAndRefreshAgainstTheRefusingServer()
    {
        // With no card file, the licence reports NotActivated and refresh is refused.
        Assert.Equal("NotActivated", (await Get("/api/license/status")).GetProperty("state").GetString());
        Assert.False((await Post("/api/license/refresh")).Ok);
        File.WriteAllText(AppPaths.LicenseCardFile, "CARD-9F3A");
        try
        {
            var (ok, message) = await Post("/api/license/refresh");
            Assert.False(ok);
            // No server listens on the licence port yet, so refresh fails to connect and the state
            // becomes Invalid.
            Assert.Contains("无法连接授权服务器", message);
            Assert.Equal("Invalid", (await Get("/api/license/status")).GetProperty("state").GetString());

            _servers.Add(TestEnv.StartServer("license-server", _licensePort.ToString()));
            (ok, message) = await Post("/api/license/refresh");
            Assert.False(ok);
            // Now that a server answers, refresh is still refused, and its message, which names
            // the card, becomes the status message.
            Assert.Contains("CARD-9F3A", message);
            var status = await Get("/api/license/status");
            Assert.Equal(("Invalid", message), (status.GetProperty("state").GetString(), status.GetProperty("message").GetString()));
        }
        finally { File.Delete(AppPaths.LicenseCardFile); }
    }

    /// <summary>
    /// Lays out root/tag with package.zip, holding UPDATE-TEST.txt that contains the version, and
    /// an update.json manifest.
    /// </summary>
    private string Release(string root, string tag, string version, bool goodHash = true)
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, tag)).FullName;
        using (var zip = ZipFile.Open(Path.Combine(folder, "package.zip"), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("UPDATE-TEST.txt").Open()))
            writer.Write(version);
        // Convert.ToHexString gives upper-case hex. With goodHash false, 64 zeros stand in for the
        // digest, so installing fails verification.
        var hash = goodHash ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, "package.zip")))) : new string('0', 64);
        File.WriteAllText(Path.Combine(folder, "update.json"), $$"""{"version":"{{version}}","notes":"说明 {{version}}","asset":"package.zip","sha256":"{{hash}}"}""");
        return folder;
    }

    [Fact]
    public async Task UpdatesAreCheckedInstalledAndVerified()
    {
        var root = Directory.CreateTempSubdirectory("yys-releases").FullName;
        var installed = Path.Combine(AppContext.BaseDirectory, "UPDATE-TEST.txt");
        try
        {
            Release(root, "v1.0.0", "1.0.0");
            _servers.Add(TestEnv.StartServer("releases-server", root, _releasesPort.ToString()));
            // Only 1.0.0 is published, so check reports the current version and install has
            // nothing to install.
            Assert.Contains("已是最新版本", (await Post("/api/update/check")).Message);
            Assert.False((await Post("/api/update/install")).Ok);

            Release(root, "v1.2.0", "1.2.0", goodHash: false);
            Assert.Equal((true, "发现新版本 1.2.0"), await Post("/api/update/check"));
            Assert.Contains("SHA-256", (await Post("/api/update/install")).Message);
            // The hash mismatch stops install before anything is written to the program folder.
            Assert.False(File.Exists(installed));

            // Removing 1.2.0 leaves 1.1.0 as the newest release, with a correct hash.
            Directory.Delete(Path.Combine(root, "v1.2.0"), true);
            Release(root, "v1.1.0", "1.1.0");
            Assert.True((await Post("/api/update/check")).Ok);
            var (ok, message) = await Post("/api/update/install");
            Assert.True(ok, message);
            Assert.Equal("1.1.0", File.ReadAllText(installed));
            var status = await Get("/api/update/status");
            // After a good install the status reads installed, with 1.1.0's notes and progress
            // 1.0.
            Assert.Equal(("installed", "说明 1.1.0", 1.0), (status.GetProperty("state").GetString(), status.GetProperty("notes").GetString(), status.GetProperty("progress").GetDouble()));
        }
        finally
        {
            File.Delete(installed);
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task UpdateConfigKeepsTheTokenAndDisabledUpdatesAreNotChecked()
    {
        // Anonymous types support with-expressions, so the variants below change one field each.
        var config = new { enabled = true, autoCheckOnStartup = false, gitHubOwner = "me", gitHubRepo = "app", gitHubToken = "secret", manifestAssetName = "update.json", mirrorPrefixes = "" };
        Assert.True((await Post("/api/update/config", config)).Ok);
        // Posting an empty token keeps the saved one, which GET reports only as hasToken.
        Assert.True((await Post("/api/update/config", config with { gitHubToken = "" })).Ok);
        var saved = await Get("/api/update/config");
        Assert.True(saved.GetProperty("hasToken").GetBoolean());
        Assert.DoesNotContain("secret", saved.GetRawText());
        Assert.Equal("secret", _host.Config.Update.GitHubToken);
        // An empty owner is refused.
        Assert.False((await Post("/api/update/config", config with { gitHubOwner = "" })).Ok);
        Assert.True((await Post("/api/update/config", config with { enabled = false })).Ok);
        // Once updates are disabled, check returns this refusal without contacting any server.
        Assert.Equal((false, "自动更新已关闭"), await Post("/api/update/check"));
    }

    public async Task DisposeAsync()
    {
        // The host is disposed before the servers are killed and the device folder is deleted.
        await _host.DisposeAsync();
        foreach (var server in _servers) server.Kill();
        _http.Dispose();
        Directory.Delete(_state, true);
    }
}
