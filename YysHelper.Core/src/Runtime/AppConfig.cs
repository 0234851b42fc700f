/*
 * Plain settings classes that form the application's configuration tree. AppConfig is the root: it
 * holds one instance of each section plus the global task list. Every property has a public getter
 * and setter and gets its default from an initializer, and no class here validates or normalizes
 * values. Other code reads the sections directly: MultiInstanceManager passes
 * Config.Device.AdbPath to its shutdown-all call, and TaskContext falls back to the root Tasks
 * list.
 */
namespace YysHelper.Core.Runtime;

/// <summary>
/// LAN web settings; the default is loopback-only.
/// </summary>
public sealed class WebConfig
{
    /// <summary>
    /// Defaults to false, the loopback-only setting named in the summary.
    /// </summary>
    public bool LanAccess { get; set; }
}

/// <summary>
/// Root of the settings tree. Each section is created by its initializer, so a newly constructed
/// AppConfig exposes no null section unless a caller assigns one.
/// </summary>
public sealed class AppConfig
{
    public DeviceConfig Device { get; set; } = new();
    public VisionConfig Vision { get; set; } = new();
    public RunConfig Run { get; set; } = new();
    public UiConfig Ui { get; set; } = new();
    public BossKeyConfig BossKey { get; set; } = new();
    /// <summary>
    /// Global task list. TaskContext uses it only when no per-instance list is passed, while each
    /// InstanceProfile carries its own Tasks list.
    /// </summary>
    public List<TaskConfig> Tasks { get; set; } = [];
    public MultiInstanceConfig MultiInstance { get; set; } = new();
    public WebConfig Web { get; set; } = new();
    public UpdateConfig Update { get; set; } = new();
    public LicenseConfig License { get; set; } = new();
}

/// <summary>
/// 许可证服务器配置：服务端地址、产品标识与验签公钥。
/// 这里只有端点地址与公钥，没有任何服务端密钥。
/// </summary>
public sealed class LicenseConfig
{
    public const string DefaultServerUrl = "https://license.example";
    /// <summary>
    /// Bound to LegacyServerUrl, which is declared below it; C# allows this for constants. The
    /// default fallback list therefore holds that single origin and no comma.
    /// </summary>
    public const string DefaultFallbackServerUrls = LegacyServerUrl;
    public const string LegacyServerUrl = "https://license-fallback.example";
    /// <summary>
    /// The verification key is kept as raw JWK JSON text; this class neither parses nor checks it.
    /// </summary>
    public const string DefaultPublicKeyJwk = "{\"key_ops\":[\"verify\"],\"ext\":true,\"kty\":\"EC\",\"x\":\"B0kAUvm_a7ceENtbudIcWYqB9ZRiM3mqdHQtYz7qr_0\",\"y\":\"X0nVijHFVJFeT58n-9LYAJ_ayMvazkzVXjOSAu4NIaU\",\"crv\":\"P-256\"}";

    /// <summary>license-server 根地址。</summary>
    public string ServerUrl { get; set; } = DefaultServerUrl;
    /// <summary>Comma-separated fallback API origins.</summary>
    public string FallbackServerUrls { get; set; } = DefaultFallbackServerUrls;
    /// <summary>本产品 id。</summary>
    public string Product { get; set; } = "YYS_HELPER";
    /// <summary>签名公钥 JWK。</summary>
    public string PublicKeyJwk { get; set; } = DefaultPublicKeyJwk;
    public int MaxAttempts { get; set; } = 3;
    public int HeartbeatMinutes { get; set; } = 5;
    /// <summary>离线宽限（小时）。</summary>
    public int OfflineGraceHours { get; set; } = 72;
}

/// <summary>GitHub Release based update settings.</summary>
public sealed class UpdateConfig
{
    public bool Enabled { get; set; } = true;
    public bool AutoCheckOnStartup { get; set; } = true;
    public string GitHubOwner { get; set; } = "example-owner";
    public string GitHubRepo { get; set; } = "yys-helper-updates";
    /// <summary>Optional PAT for GitHub API and asset download.</summary>
    public string GitHubToken { get; set; } = "";
    public string ManifestAssetName { get; set; } = "update.json";
    /// <summary>Download mirror prefixes, split by ;.</summary>
    public string MirrorPrefixes { get; set; } = "https://ghfast.top/;https://gh-proxy.com/";
    public string ApiBaseUrl { get; set; } = "https://api.github.com";
}

/// <summary>
/// 多实例配置：并发上限与实例档案。
/// </summary>
public sealed class MultiInstanceConfig
{
    /// <summary>
    /// Defaults to two. MultiInstanceManager clamps the concurrency it receives into 1 to 16, so 0
    /// becomes 1 and 40 becomes 16.
    /// </summary>
    public int MaxConcurrency { get; set; } = 2;
    public List<InstanceProfile> Instances { get; set; } = [];
}

/// <summary>
/// 单个模拟器实例的身份与连接参数（ADB 端口与实例索引）。
/// </summary>
public sealed class InstanceProfile
{
    /// <summary>
    /// Used as the key of the manager's session table, which compares keys without case, so ids
    /// differing only in case map to one session.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>
    /// Zero means unset, because the manager's emulator match uses the port only when it is above
    /// 0.
    /// </summary>
    public int AdbPort { get; set; }
    /// <summary>
    /// -1 means unset, because the index is matched only when it is 0 or higher; two profiles left
    /// at -1 never match on this field.
    /// </summary>
    public int InstanceIndex { get; set; } = -1;
    public string DisplayName { get; set; } = "新实例";
    public bool Enabled { get; set; } = true;
    public List<TaskConfig> Tasks { get; set; } = [];
}

/// <summary>界面外观设置：主题、密度与过渡动画。</summary>
public sealed class UiConfig
{
    public string Theme { get; set; } = "light";

    /// <summary>界面密度：compact 紧凑 / comfortable 舒适（默认）。</summary>
    public string Density { get; set; } = "comfortable";

    /// <summary>是否启用过渡动画。</summary>
    public bool Motion { get; set; } = true;
}

/// <summary>
/// 老板键：默认 Alt+W。
/// </summary>
public sealed class BossKeyConfig
{
    public bool Enabled { get; set; } = true;
    public string Hotkey { get; set; } = "Alt+W";
}

public sealed class DeviceConfig
{
    /// <summary>ADB 可执行文件路径；留空表示未指定。</summary>
    public string AdbPath { get; set; } = "";
    /// <summary>连接后端策略，默认 auto。</summary>
    public string BackendMode { get; set; } = "auto";
    /// <summary>手动指定的 mumu ipc.dll 路径；留空表示未指定。</summary>
    public string MumuIpcDllOverride { get; set; } = "";
    /// <summary>
    /// 未配置 AdbPort 时，按顺序尝试的 127.0.0.1 端口。
    /// </summary>
    public int[] Ports { get; set; } = [16384, 16416, 16448, 16480, 7555, 5555];

    /// <summary>连接超时（毫秒）。</summary>
    public int ConnectTimeoutMs { get; set; } = 15000;
    // 游戏包名。
    public string GamePackageName { get; set; } = "com.netease.onmyoji.wyzymnqsd_cps";
    public int GameStartTimeoutMs { get; set; } = 60000;
    /// <summary>是否自动连接设备。</summary>
    public bool AutoConnect { get; set; } = true;

}

public sealed class VisionConfig
{
    public int ReferenceWidth { get; set; } = 1280;
    public int ReferenceHeight { get; set; } = 720;
    public double DefaultThreshold { get; set; } = 0.80;
}

public sealed class RunConfig
{
    public int ActionDelayMinMs { get; set; } = 120;
    public int ActionDelayMaxMs { get; set; } = 260;
    public int SceneTimeoutMs { get; set; } = 10000;
    public int BattleTimeoutMs { get; set; } = 360000;
    public int PollIntervalMs { get; set; } = 900;
    public int StepRetries { get; set; } = 3;
    public int RecoveryRetries { get; set; } = 5;
    // 业务停滞的超时分钟数。
    public int StallTimeoutMinutes { get; set; } = 8;
    public bool LogLoopDetection { get; set; } = true;

    public bool LimitToastDetection { get; set; } = true;

    // 弹窗处理策略，默认 "refuse"。
    public string WantedPopupPolicy { get; set; } = "refuse";

    public bool SaveFailureScreenshots { get; set; } = true;
    public int LogRetentionDays { get; set; } = 30;
}
