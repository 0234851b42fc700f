/*
 * Hosts a local ASP.NET Core app that serves the static web UI from the "web" folder beside the
 * executable. It streams the device screen over /stream, forwards control messages from /control,
 * and exposes a JSON API and WebSocket feeds backed by an optional workbench provider. StartAsync
 * finds a free port in a ten-port window, makes a random per-start token that every API and
 * WebSocket route checks against the "t" query parameter, maps the routes, starts the host, and
 * can join a shared instance registry with a 10-second heartbeat. Optional features come from
 * casting the workbench to narrower interfaces, and their routes answer 403 when the cast fails.
 * StopAsync tears down in the order heartbeat, log handler, registry entry, log sockets, host.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

namespace YysHelper.WebHost;

/// <summary>
/// One instance serves one host at a time: StartAsync returns the current Url while running, and
/// StopAsync clears state so a later StartAsync can build a fresh host with a new token.
/// </summary>
public sealed class WebPreviewServer
{
    /// <summary>
    /// Passed as a delegate, not a value, to both bridges, so they receive the provider itself
    /// rather than a serial captured at construction.
    /// </summary>
    private readonly Func<string?> _serialProvider;
    private readonly string? _adbPath;
    private readonly string? _jarPath;
    /// <summary>
    /// First port of the window [preferPort, preferPort + 9] that FindFreePort scans and the
    /// firewall rule opens; with the default 5580 that is 5580 through 5589.
    /// </summary>
    private readonly int _preferPort;
    private readonly int _maxSize;
    private readonly int _maxFps;
    private readonly int _bitRate;
    private readonly IWorkbenchProvider? _workbench;
    private readonly InstanceRegistration? _registration;
    private readonly bool _lanAccess;
    private readonly string? _gamePackage;
    /// <summary>
    /// Created in StartAsync only when a registration was supplied, and nulled by StopAsync;
    /// UpdateRegistry does nothing while it is null.
    /// </summary>
    private InstanceRegistry? _registry;
    private Timer? _heartbeat;
    /// <summary>
    /// The port actually bound, recorded so each registry heartbeat reports where this instance
    /// listens.
    /// </summary>
    private int _port;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Per-socket send gates, held weakly so an entry goes away with its socket and nothing has to
    /// remove it explicitly.
    /// </summary>
    private static readonly ConditionalWeakTable<WebSocket, SemaphoreSlim> SendGates = new();

    /// <summary>
    /// Uses the LAN IPv4 address when bound to all interfaces, otherwise loopback, and includes the
    /// token; null while stopped.
    /// </summary>
    public string? Url { get; private set; }
    public string? LocalUrl { get; private set; }
    public event Action<string>? Log;

    public WebPreviewServer(Func<string?> serialProvider, string? adbPath = null, string? serverJarPath = null,
        int preferPort = 5580, int maxSize = 1280, int maxFps = 60, int bitRate = 24_000_000,
        IWorkbenchProvider? workbench = null, InstanceRegistration? registration = null,
        bool lanAccess = false, string? gamePackage = null)
    {
        _serialProvider = serialProvider;
        _adbPath = adbPath;
        _preferPort = preferPort;
        _maxSize = maxSize;
        _maxFps = maxFps;
        _bitRate = bitRate;
        _jarPath = serverJarPath;
        _workbench = workbench;
        _registration = registration;
        _lanAccess = lanAccess;
        // Blank or whitespace-only package names become null, and others are trimmed before
        // reaching the bridges.
        _gamePackage = string.IsNullOrWhiteSpace(gamePackage) ? null : gamePackage.Trim();
    }

    /// <summary>
    /// Overwritten at the top of each start; route handlers capture the local copy, while
    /// UpdateRegistry reads this field so registry entries carry the current run's token.
    /// </summary>
    private string _token = "";
    private readonly object _logSocketGate = new();
    /// <summary>
    /// Sockets receiving live log lines, guarded by _logSocketGate; only /logs connections made
    /// while a workbench exists are added.
    /// </summary>
    private readonly List<WebSocket> _logSockets = new();
    /// <summary>
    /// Kept so the exact delegate subscribed to LogWritten can be unsubscribed on a failed start or
    /// in StopAsync.
    /// </summary>
    private Action<WorkbenchLogDto>? _logWritten;
    private WebApplication? _app;

    public async Task<string> StartAsync(CancellationToken ct = default)
    {
        // Repeat calls while running return the existing URL without rebuilding anything or
        // changing the token.
        if (_app is not null && Url is not null) return Url;
        var adb = Adb.Locate(_adbPath);
        var jar = _jarPath ?? Path.Combine(AppContext.BaseDirectory, "resources", "scrcpy-server");
        // Checked before any port, firewall or host work, so a missing server file fails fast and
        // leaves nothing to clean up.
        if (!File.Exists(jar)) throw new FileNotFoundException("找不到 scrcpy-server: " + jar);
        // 32 random bytes give a 64-character lowercase hex token.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        _token = token;
        var bridge = new PreviewBridge(adb, _serialProvider, jar, _maxSize, _maxFps, _bitRate, _gamePackage);
        bridge.Log += m => Log?.Invoke(m);
        // The control bridge reads the preview bridge's CurrentSession through a delegate, so each
        // call sees whatever session the preview holds at that moment.
        var control = new ControlBridge(adb, _serialProvider, () => bridge.CurrentSession, _gamePackage);
        control.Log += m => Log?.Invoke(m);
        // When LAN access is requested but no address is found, lanIp stays null and the server
        // falls back to loopback binding below.
        var lanIp = _lanAccess ? LanAccess.FindLocalIPv4() : null;
        if (_lanAccess && lanIp is null)
            Log?.Invoke("警告：未找到有效内网 IP，局域网访问回退为仅本机");
        if (lanIp is not null)
        {
            // The rule covers the whole ten-port window because the final port is not chosen yet;
            // it runs on the thread pool, and a failure is only logged, not fatal.
            var (ok, detail) = await Task.Run(() => LanAccess.EnsureFirewallRule("YYS Helper Web Workbench", _preferPort, _preferPort + 9)).ConfigureAwait(false);
            Log?.Invoke(ok ? detail : "警告：" + detail);
        }
        var lanBound = lanIp is not null;
        // Probes on the same interface the host will bind, so a port free on loopback but busy on
        // all interfaces is skipped when LAN-bound.
        var port = FindFreePort(_preferPort, lanBound);
        if (port < 0) throw new InvalidOperationException($"端口 {_preferPort}~{_preferPort + 9} 均被占用");
        _port = port;

        var builder = WebApplication.CreateBuilder();
        // Host logging is silenced; this class reports through its own Log event instead.
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://{(lanBound ? "0.0.0.0" : "127.0.0.1")}:{port}");
        var app = builder.Build();
        // Must be registered before the WebSocket routes below so ctx.WebSockets can accept
        // upgrades.
        app.UseWebSockets();

        var webRoot = Path.Combine(AppContext.BaseDirectory, "web");
        var fileProvider = new PhysicalFileProvider(webRoot);
        // Placed before UseStaticFiles so a request for "/" is rewritten to the default document,
        // which the static file middleware then serves.
        app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = fileProvider });
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = fileProvider,
            OnPrepareResponse = ctx => ctx.Context.Response.Headers.CacheControl = "no-cache",
        });

        app.Map("/stream", async ctx =>
        {
            // Unlike the other socket routes, this one reports 400 for a plain HTTP request and
            // 403 only for a bad token.
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            if (!TokenMatches(ctx, token)) { ctx.Response.StatusCode = 403; return; }
            var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            // The request stays open for as long as AttachAsync runs, so the bridge owns the
            // socket's lifetime.
            await bridge.AttachAsync(ws, ctx.RequestAborted);
        });

        app.Map("/control", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest || !TokenMatches(ctx, token)) { ctx.Response.StatusCode = 403; return; }
            var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            // Each text message is decoded from the received bytes and handed to the control
            // bridge; binary frames are ignored.
            var buffer = new byte[8192];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var res = await ws.ReceiveAsync(buffer, ctx.RequestAborted);
                    if (res.MessageType == WebSocketMessageType.Close) break;
                    if (res.MessageType != WebSocketMessageType.Text) continue;
                    // A failing message is logged and the loop keeps reading; only receive errors
                    // end the connection, and the finally block then closes it.
                    try { await control.HandleAsync(Encoding.UTF8.GetString(buffer, 0, res.Count)); }
                    catch (Exception ex) { Log?.Invoke("控制消息处理失败: " + ex.Message); }
                }
            }
            catch { }
            finally { try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { } }
        });

        app.MapGet("/api/state", ctx =>
        {
            if (!TokenMatches(ctx, token)) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            // Without a workbench, a fixed snapshot with Hosted false and an error text is
            // returned so the UI can show the standalone state.
            var snap = _workbench?.Snapshot() ?? new WorkbenchSnapshot { Hosted = false, Error = "独立模式：状态/任务/日志需在御守 App 内运行 Web 预览" };
            ctx.Response.ContentType = "application/json; charset=utf-8";
            return ctx.Response.WriteAsync(JsonSerializer.Serialize(snap, JsonOptions));
        });
        app.MapPost("/api/start", async ctx =>
        {
            if (!TokenMatches(ctx, token) || _workbench is null) { ctx.Response.StatusCode = 403; return; }
            // StartAsync on the workbench returns an ok flag and an error text, sent back as { ok,
            // message }.
            var (ok, err) = await _workbench.StartAsync().ConfigureAwait(false);
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(JsonSerializer.Serialize(new { ok, message = err }, JsonOptions)).ConfigureAwait(false);
        });
        app.MapPost("/api/stop", async ctx =>
        {
            if (!TokenMatches(ctx, token) || _workbench is null) { ctx.Response.StatusCode = 403; return; }
            await _workbench.StopAsync().ConfigureAwait(false);
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync("{\"ok\":true}").ConfigureAwait(false);
        });

        // Capabilities are probed once per start by interface cast; if the workbench lacks
        // IRunControlWorkbench, pause and resume answer 403.
        var runControl = _workbench as IRunControlWorkbench;
        app.MapPost("/api/pause", ctx =>
        {
            if (!TokenMatches(ctx, token) || runControl is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            return RunTaskActionAsync(ctx, () => runControl.Pause());
        });
        app.MapPost("/api/resume", ctx =>
        {
            if (!TokenMatches(ctx, token) || runControl is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            return RunTaskActionAsync(ctx, () => runControl.Resume());
        });

        app.MapGet("/api/instances", ctx =>
        {
            if (!TokenMatches(ctx, token)) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            // Returns only entries fresher than InstanceRegistry.StaleAfter, or an empty array
            // when this server was started without a registration.
            var instances = _registry?.Load(InstanceRegistry.StaleAfter) ?? Array.Empty<InstanceRegistry.Entry>();
            ctx.Response.ContentType = "application/json; charset=utf-8";
            return ctx.Response.WriteAsync(JsonSerializer.Serialize(instances, JsonOptions));
        });

        var instanceWorkbench = _workbench as IInstanceWorkbench;
        app.MapPost("/api/instances/start", async ctx =>
        {
            if (!TokenMatches(ctx, token) || instanceWorkbench is null) { ctx.Response.StatusCode = 403; return; }
            var body = await ReadJsonBodyAsync<IdBody>(ctx).ConfigureAwait(false);
            // A missing body or blank Id is reported inside the action, so the client gets the
            // same { ok, message } shape with ok false and status 200.
            await RunTaskActionAsync(ctx, () => body is null || string.IsNullOrWhiteSpace(body.Id)
                ? (false, "缺少实例 Id")
                : instanceWorkbench.StartInstance(body.Id)).ConfigureAwait(false);
        });

        var taskWorkbench = _workbench as ITaskWorkbench;
        app.MapGet("/api/tasks", ctx =>
        {
            if (!TokenMatches(ctx, token) || taskWorkbench is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            return WriteJsonAsync(ctx, taskWorkbench.Tasks());
        });
        app.MapGet("/api/task-library", ctx =>
        {
            if (!TokenMatches(ctx, token) || taskWorkbench is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            return WriteJsonAsync(ctx, taskWorkbench.TaskLibrary());
        });
        app.MapPost("/api/tasks", async ctx =>
        {
            if (!TokenMatches(ctx, token) || taskWorkbench is null) { ctx.Response.StatusCode = 403; return; }
            var body = await ReadJsonBodyAsync<IdBody>(ctx).ConfigureAwait(false);
            await RunTaskActionAsync(ctx, () => body is null || string.IsNullOrWhiteSpace(body.Id)
                ? (false, "缺少任务 Id")
                : taskWorkbench.AddTask(body.Id)).ConfigureAwait(false);
        });
        // The id comes from the route segment; RemoveTask's result or exception is turned into
        // JSON by RunTaskActionAsync.
        app.MapDelete("/api/tasks/{id}", (HttpContext ctx, string id) =>
        {
            if (!TokenMatches(ctx, token) || taskWorkbench is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            return RunTaskActionAsync(ctx, () => taskWorkbench.RemoveTask(id));
        });
        // ASP.NET Core routing ranks the literal "order" segment above the {id} parameter, so this
        // route wins for /api/tasks/order no matter which is mapped first.
        app.MapPut("/api/tasks/order", async ctx =>
        {
            if (!TokenMatches(ctx, token) || taskWorkbench is null) { ctx.Response.StatusCode = 403; return; }
            // Expects a bare JSON array of task ids; anything that fails to parse reaches
            // ReorderTasks as a "missing" reply instead.
            var ids = await ReadJsonBodyAsync<string[]>(ctx).ConfigureAwait(false);
            await RunTaskActionAsync(ctx, () => ids is null
                ? (false, "缺少排序数组")
                : taskWorkbench.ReorderTasks(ids)).ConfigureAwait(false);
        });
        app.MapPut("/api/tasks/{id}", async (HttpContext ctx, string id) =>
        {
            if (!TokenMatches(ctx, token) || taskWorkbench is null) { ctx.Response.StatusCode = 403; return; }
            var update = await ReadJsonBodyAsync<WorkbenchTaskUpdateDto>(ctx).ConfigureAwait(false);
            await RunTaskActionAsync(ctx, () => update is null
                ? (false, "缺少更新内容")
                : taskWorkbench.UpdateTask(id, update)).ConfigureAwait(false);
        });
        var flowWorkbench = _workbench as IFlowWorkbench;
        app.MapGet("/api/flows", ctx =>
        {
            if (!TokenMatches(ctx, token) || flowWorkbench is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            return WriteJsonAsync(ctx, flowWorkbench.Flows());
        });
        app.MapGet("/api/flow-meta", ctx =>
        {
            if (!TokenMatches(ctx, token) || flowWorkbench is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            return WriteJsonAsync(ctx, flowWorkbench.FlowMeta());
        });
        app.MapGet("/api/flows/{id}", (HttpContext ctx, string id) =>
        {
            if (!TokenMatches(ctx, token) || flowWorkbench is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            var flow = flowWorkbench.Flow(id);
            // An unknown flow id gives 404 with an empty body rather than a JSON error.
            if (flow is null) { ctx.Response.StatusCode = 404; return Task.CompletedTask; }
            return WriteJsonAsync(ctx, flow);
        });
        app.MapPut("/api/flows/{id}", async (HttpContext ctx, string id) =>
        {
            if (!TokenMatches(ctx, token) || flowWorkbench is null) { ctx.Response.StatusCode = 403; return; }
            var body = await ReadJsonBodyAsync<WorkbenchFlowSaveDto>(ctx).ConfigureAwait(false);
            // The route id and the body are passed separately, so the id that SaveFlow receives
            // comes from the URL.
            await RunTaskActionAsync(ctx, () => body is null ? (false, "缺少流程内容") : flowWorkbench.SaveFlow(id, body)).ConfigureAwait(false);
        });
        app.MapDelete("/api/flows/{id}", (HttpContext ctx, string id) =>
        {
            if (!TokenMatches(ctx, token) || flowWorkbench is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            return RunTaskActionAsync(ctx, () => flowWorkbench.DeleteFlow(id));
        });
        app.MapPost("/api/flows/{id}/task", (HttpContext ctx, string id) =>
        {
            if (!TokenMatches(ctx, token) || flowWorkbench is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            return RunTaskActionAsync(ctx, () => flowWorkbench.AddFlowTask(id));
        });

        var templateWorkbench = _workbench as ITemplateWorkbench;
        app.MapGet("/api/templates", ctx =>
        {
            if (!TokenMatches(ctx, token) || templateWorkbench is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            return WriteJsonAsync(ctx, templateWorkbench.Templates());
        });
        app.MapGet("/api/templates/image", ctx =>
        {
            if (!TokenMatches(ctx, token) || templateWorkbench is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            byte[]? png;
            // The template name comes from the "name" query value; an exception and a null result
            // both become 404.
            try { png = templateWorkbench.TemplateImage(ctx.Request.Query["name"].ToString()); }
            catch { png = null; }
            if (png is null) { ctx.Response.StatusCode = 404; return Task.CompletedTask; }
            ctx.Response.ContentType = "image/png";
            return ctx.Response.Body.WriteAsync(png).AsTask();
        });
        app.MapPost("/api/preview/frame", async ctx =>
        {
            if (!TokenMatches(ctx, token) || templateWorkbench is null) { ctx.Response.StatusCode = 403; return; }
            try { await WriteJsonAsync(ctx, templateWorkbench.CaptureFrame()).ConfigureAwait(false); }
            catch (Exception ex) { ctx.Response.StatusCode = 409; await WriteJsonAsync(ctx, new { ok = false, message = ex.Message }).ConfigureAwait(false); }
        });
        app.MapPost("/api/templates/capture", async ctx =>
        {
            if (!TokenMatches(ctx, token) || templateWorkbench is null) { ctx.Response.StatusCode = 403; return; }
            var req = await ReadJsonBodyAsync<WorkbenchCaptureRequestDto>(ctx).ConfigureAwait(false);
            await RunTaskActionAsync(ctx, () => req is null ? (false, "缺少采集参数") : templateWorkbench.CaptureTemplate(req)).ConfigureAwait(false);
        });
        app.MapPost("/api/templates/delete", async ctx =>
        {
            if (!TokenMatches(ctx, token) || templateWorkbench is null) { ctx.Response.StatusCode = 403; return; }
            var req = await ReadJsonBodyAsync<WorkbenchDeleteTemplateRequestDto>(ctx).ConfigureAwait(false);
            // Only a null body is rejected here; req.Name is passed on as deserialized.
            await RunTaskActionAsync(ctx, () => req is null ? (false, "缺少模板名称") : templateWorkbench.DeleteTemplate(req.Name)).ConfigureAwait(false);
        });

        app.MapGet("/api/ocr-collect/status", ctx =>
        {
            if (!TokenMatches(ctx, token) || templateWorkbench is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            return WriteJsonAsync(ctx, templateWorkbench.OcrStatus());
        });
        app.MapPost("/api/ocr-collect/start", ctx =>
        {
            if (!TokenMatches(ctx, token) || templateWorkbench is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            return RunTaskActionAsync(ctx, () => templateWorkbench.StartOcrCollect());
        });
        app.MapPost("/api/ocr-collect/stop", ctx =>
        {
            if (!TokenMatches(ctx, token) || templateWorkbench is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            return RunTaskActionAsync(ctx, () => templateWorkbench.StopOcrCollect());
        });

        var settingsWorkbench = _workbench as ISettingsWorkbench;
        app.MapGet("/api/settings", ctx =>
        {
            if (!TokenMatches(ctx, token) || settingsWorkbench is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            return WriteJsonAsync(ctx, settingsWorkbench.Settings());
        });
        app.MapPost("/api/settings", async ctx =>
        {
            if (!TokenMatches(ctx, token) || settingsWorkbench is null) { ctx.Response.StatusCode = 403; return; }
            var body = await ReadJsonBodyAsync<WorkbenchSettingsDto>(ctx).ConfigureAwait(false);
            await RunTaskActionAsync(ctx, () => body is null ? (false, "缺少设置内容") : settingsWorkbench.SaveSettings(body)).ConfigureAwait(false);
        });
        app.MapPost("/api/connect", async ctx =>
        {
            if (!TokenMatches(ctx, token) || settingsWorkbench is null) { ctx.Response.StatusCode = 403; return; }
            // Device connect and disconnect are awaited asynchronously and reply { ok, message }
            // without the 500 mapping of RunTaskActionAsync.
            var (ok, detail) = await settingsWorkbench.ConnectDeviceAsync().ConfigureAwait(false);
            await WriteJsonAsync(ctx, new { ok, message = detail }).ConfigureAwait(false);
        });
        app.MapPost("/api/disconnect", async ctx =>
        {
            if (!TokenMatches(ctx, token) || settingsWorkbench is null) { ctx.Response.StatusCode = 403; return; }
            var (ok, detail) = await settingsWorkbench.DisconnectDeviceAsync().ConfigureAwait(false);
            await WriteJsonAsync(ctx, new { ok, message = detail }).ConfigureAwait(false);
        });

        var licenseWorkbench = _workbench as ILicenseWorkbench;
        app.MapGet("/api/license/status", ctx =>
        {
            if (!TokenMatches(ctx, token) || licenseWorkbench is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            return WriteJsonAsync(ctx, licenseWorkbench.LicenseStatus());
        });
        app.MapPost("/api/license/refresh", async ctx =>
        {
            if (!TokenMatches(ctx, token) || licenseWorkbench is null) { ctx.Response.StatusCode = 403; return; }
            var (ok, detail) = await licenseWorkbench.RefreshLicenseAsync().ConfigureAwait(false);
            await WriteJsonAsync(ctx, new { ok, message = detail }).ConfigureAwait(false);
        });

        var updateWorkbench = _workbench as IUpdateWorkbench;
        app.MapGet("/api/update/status", ctx =>
        {
            if (!TokenMatches(ctx, token) || updateWorkbench is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            return WriteJsonAsync(ctx, updateWorkbench.UpdateStatus());
        });
        app.MapGet("/api/update/config", ctx =>
        {
            if (!TokenMatches(ctx, token) || updateWorkbench is null) { ctx.Response.StatusCode = 403; return Task.CompletedTask; }
            return WriteJsonAsync(ctx, updateWorkbench.UpdateConfig());
        });
        app.MapPost("/api/update/config", async ctx =>
        {
            if (!TokenMatches(ctx, token) || updateWorkbench is null) { ctx.Response.StatusCode = 403; return; }
            var body = await ReadJsonBodyAsync<UpdateConfigSaveDto>(ctx).ConfigureAwait(false);
            // SaveUpdateConfig is called directly rather than through RunTaskActionAsync, so an
            // exception it throws leaves the handler instead of becoming a 500 JSON reply.
            var (ok, detail) = body is null ? (false, "缺少更新配置") : updateWorkbench.SaveUpdateConfig(body);
            await WriteJsonAsync(ctx, new { ok, message = detail }).ConfigureAwait(false);
        });
        app.MapPost("/api/update/check", async ctx =>
        {
            if (!TokenMatches(ctx, token) || updateWorkbench is null) { ctx.Response.StatusCode = 403; return; }
            var (ok, detail) = await updateWorkbench.CheckForUpdatesAsync().ConfigureAwait(false);
            await WriteJsonAsync(ctx, new { ok, message = detail }).ConfigureAwait(false);
        });
        app.MapPost("/api/update/install", async ctx =>
        {
            if (!TokenMatches(ctx, token) || updateWorkbench is null) { ctx.Response.StatusCode = 403; return; }
            var (ok, detail) = await updateWorkbench.InstallUpdateAsync().ConfigureAwait(false);
            await WriteJsonAsync(ctx, new { ok, message = detail }).ConfigureAwait(false);
        });

        // Pushes a full snapshot about once a second until the client disconnects; cancelling
        // RequestAborted ends Task.Delay with an exception that the catch absorbs.
        app.Map("/state", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest || !TokenMatches(ctx, token)) { ctx.Response.StatusCode = 403; return; }
            var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var snap = _workbench?.Snapshot() ?? new WorkbenchSnapshot { Hosted = false, Error = "独立模式：状态/任务/日志需在御守 App 内运行 Web 预览" };
                    await SendTextAsync(ws, JsonSerializer.Serialize(snap, JsonOptions), ctx.RequestAborted).ConfigureAwait(false);
                    await Task.Delay(1000, ctx.RequestAborted).ConfigureAwait(false);
                }
            }
            catch { }
            finally
            {
                try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false); } catch { }
            }
        });

        app.Map("/logs", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest || !TokenMatches(ctx, token)) { ctx.Response.StatusCode = 403; return; }
            var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            if (_workbench is not null)
            {
                // The newest backlog, up to 500 entries, goes out as one JSON message before the
                // socket joins the live list.
                var backlog = _workbench.LogBacklog(500);
                await SendTextAsync(ws, JsonSerializer.Serialize(backlog, JsonOptions), ctx.RequestAborted).ConfigureAwait(false);
                lock (_logSocketGate) _logSockets.Add(ws);
            }
            try
            {
                // Incoming data is read only to notice a close; its content is discarded, so a
                // small buffer is enough.
                var buffer = new byte[256];
                while (ws.State == WebSocketState.Open)
                {
                    var res = await ws.ReceiveAsync(buffer, ctx.RequestAborted).ConfigureAwait(false);
                    if (res.MessageType == WebSocketMessageType.Close) break;
                }
            }
            catch { }
            finally
            {
                // Removed before closing, so the broadcaster stops picking this socket up once the
                // connection ends.
                lock (_logSocketGate) _logSockets.Remove(ws);
                try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false); } catch { }
            }
        });
        if (_workbench is not null)
        {
            // The entry is serialized once, the socket list is copied under the lock, and sends
            // run outside it without being awaited, so a slow client never blocks the writer of
            // the log.
            _workbench.LogWritten += _logWritten = dto =>
            {
                var json = JsonSerializer.Serialize(dto, JsonOptions);
                WebSocket[] sockets;
                lock (_logSocketGate) sockets = _logSockets.ToArray();
                foreach (var socket in sockets) _ = BroadcastTextAsync(socket, json);
            };
        }

        // If the host fails to start, the log handler is unsubscribed and the app disposed before
        // rethrowing; _app, Url and the registry stay unset.
        try { await app.StartAsync(ct).ConfigureAwait(false); }
        catch
        {
            if (_workbench is not null) _workbench.LogWritten -= _logWritten;
            await app.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        _app = app;
        // Url is the address shared with other machines when LAN-bound; LocalUrl always uses
        // loopback on the same port and token.
        Url = $"http://{(lanBound ? lanIp : "127.0.0.1")}:{port}/?t={token}";
        LocalUrl = $"http://127.0.0.1:{port}/?t={token}";
        if (_registration is not null)
        {
            // Uses the registration's own path, or InstanceRegistry.DefaultPath when it gives
            // none.
            _registry = new InstanceRegistry(_registration.RegistryPath ?? InstanceRegistry.DefaultPath);
            UpdateRegistry();
            // The entry is written once right away, then refreshed every 10 seconds with the
            // current state and timestamp.
            _heartbeat = new Timer(_ => UpdateRegistry(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        }
        Log?.Invoke("Web 预览已就绪: " + Url);
        return Url;
    }

    public async Task StopAsync()
    {
        // 等正在执行的心跳结束，免得它在移除之后又把本进程登记回去。
        if (_heartbeat is not null) await _heartbeat.DisposeAsync().ConfigureAwait(false);
        _heartbeat = null;
        if (_workbench is not null) _workbench.LogWritten -= _logWritten;
        // Removes this process's entry by process id, so other instances sharing the registry file
        // keep theirs.
        _registry?.Remove(Environment.ProcessId);
        _registry = null;
        // Fields are cleared before the slow host shutdown, so StartAsync no longer treats this
        // server as running.
        var app = _app;
        _app = null;
        Url = null;
        LocalUrl = null;
        lock (_logSocketGate)
        {
            foreach (var ws in _logSockets)
            {
                // Log sockets are aborted rather than closed, so their handler loops end at once
                // without waiting for a close handshake.
                try { ws.Abort(); } catch { }
            }
            _logSockets.Clear();
        }
        if (app is null) return;
        try
        {
            // 带超时的优雅停止；若停得过慢则放弃优雅关闭。
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await app.StopAsync(cts.Token).ConfigureAwait(false);
        }
        catch { }
        // Dispose runs even when the timed stop failed or was cancelled, and its own errors are
        // swallowed.
        try { await app.DisposeAsync().ConfigureAwait(false); } catch { }
    }

    public void Stop()
    {
        // Blocks at most 4 seconds, one more than the graceful stop timeout, and may return before
        // teardown finishes; all errors are swallowed.
        try { StopAsync().Wait(TimeSpan.FromSeconds(4)); } catch { }
    }

    /// <summary>
    /// Ordinal comparison with the t query value; a missing parameter converts to null and never
    /// matches the 64-character token.
    /// </summary>
    private static bool TokenMatches(HttpContext ctx, string token)
        => string.Equals(ctx.Request.Query["t"], token, StringComparison.Ordinal);

    private static Task WriteJsonAsync(HttpContext ctx, object value)
    {
        ctx.Response.ContentType = "application/json; charset=utf-8";
        return ctx.Response.WriteAsync(JsonSerializer.Serialize(value, JsonOptions));
    }

    /// <summary>
    /// Any failure, whether an empty body, invalid JSON, a type mismatch or a cancelled request,
    /// yields default, which callers turn into their own "missing" reply.
    /// </summary>
    private static async Task<T?> ReadJsonBodyAsync<T>(HttpContext ctx)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(ctx.Request.Body, JsonOptions, ctx.RequestAborted).ConfigureAwait(false);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// The action runs synchronously; its result becomes { ok, message } with status 200 even when
    /// ok is false, and only a thrown exception gives 500 with the exception message.
    /// </summary>
    private static async Task RunTaskActionAsync(HttpContext ctx, Func<(bool ok, string detail)> action)
    {
        try
        {
            var (ok, detail) = action();
            await WriteJsonAsync(ctx, new { ok, message = detail }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ctx.Response.StatusCode = 500;
            await WriteJsonAsync(ctx, new { ok = false, message = ex.Message }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// With the web serializer defaults, a JSON property "id" binds to Id without regard to case.
    /// </summary>
    private sealed record IdBody(string Id);

    private void UpdateRegistry()
    {
        // Called from the timer thread as well as StartAsync; it returns at once after StopAsync
        // has cleared the registry.
        if (_registry is null || _registration is null) return;
        try
        {
            // A missing state provider reports an empty state string, and all registry errors are
            // swallowed so the timer callback never throws.
            var state = _registration.StateProvider?.Invoke() ?? "";
            _registry.Upsert(new InstanceRegistry.Entry(
                _registration.ProfileId, Environment.ProcessId, _port, _token, state, DateTimeOffset.UtcNow));
        }
        catch { }
    }

    private static async Task SendTextAsync(WebSocket socket, string text, CancellationToken ct)
    {
        // Each text goes out as one complete frame with endOfMessage set.
        var bytes = Encoding.UTF8.GetBytes(text);
        await socket.SendAsync(bytes, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
    }

    private static async Task BroadcastTextAsync(WebSocket socket, string text)
    {
        // 同一连接同时只能有一个发送：连续的日志行逐条排队发出。
        var gate = SendGates.GetValue(socket, _ => new SemaphoreSlim(1, 1));
        // The gate is created on first use for each socket and lets one send run at a time, so
        // lines go out in the order the gate admits them.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Sockets closed since the snapshot are skipped, and send errors are ignored so one
            // dead client cannot affect the others.
            if (socket.State == WebSocketState.Open)
                await SendTextAsync(socket, text, CancellationToken.None).ConfigureAwait(false);
        }
        catch { }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Tries ten ports from start by briefly binding a listener; with start 5580 and 5580 busy, the
    /// first bind throws and 5581 is returned if it binds.
    /// </summary>
    private static int FindFreePort(int start, bool anyInterface = false)
    {
        for (var port = start; port < start + 10; port++)
        {
            try
            {
                var listener = new TcpListener(anyInterface ? IPAddress.Any : IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return port;
            }
            catch (SocketException) { }
        }
        // -1 means every port in the window failed to bind, which StartAsync reports as all ten
        // ports being occupied.
        return -1;
    }
}
