/*
 * Checks a releases API for a newer version and installs it. A check fetches the latest release
 * and the manifest asset named in settings. It compares the manifest version with this assembly's
 * version and, when newer, remembers the package URL and SHA-256. Install downloads that package,
 * verifies the hash and extracts it over the program directory. It renames files being replaced to
 * ".old". Check and install are serialised by one semaphore. Their progress is exposed through
 * Status as state, message, progress and error. Downloads try the configured mirror prefixes
 * before the original URL.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using YysHelper.Core.Runtime;

namespace YysHelper.WebHost;

/// <summary>
/// 基于发布页的更新：读取最新发布，下载清单（version / notes / asset / sha256），
/// 比较版本；安装时下载更新包、校验 SHA-256 后解压覆盖程序目录，重启后生效。
/// </summary>
public sealed class UpdateService(SharedRuntimeResources resources)
{
    /// <summary>
    /// One shared client for all requests; the 5-minute timeout covers large package downloads.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Keeps a check and an install from running at the same time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string _state = "idle";
    private string _message = "";
    private string _remoteVersion = "";
    private string _notes = "";
    private double _progress;
    private string _error = "";
    /// <summary>
    /// Set only when a check finds a newer version, and cleared when up to date or installed;
    /// InstallAsync needs it.
    /// </summary>
    private (string Url, string Sha256)? _package;

    public event Action<string>? Log;

    private UpdateConfig Settings => resources.Config.Update;
    /// <summary>
    /// Three components, e.g. "1.4.2"; "0.0.0" when the assembly has no version.
    /// </summary>
    public static string CurrentVersion => typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public UpdateStatusDto Status() => new(_state, _message, CurrentVersion, _remoteVersion, _notes, _progress, _error);

    /// <summary>
    /// Reports only whether a token is set, never the token itself.
    /// </summary>
    public UpdateConfigDto Config() => new(Settings.Enabled, Settings.AutoCheckOnStartup, Settings.GitHubOwner, Settings.GitHubRepo,
        !string.IsNullOrEmpty(Settings.GitHubToken), Settings.ManifestAssetName, Settings.MirrorPrefixes);

    public (bool ok, string? error) SaveConfig(UpdateConfigSaveDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.GitHubOwner) || string.IsNullOrWhiteSpace(dto.GitHubRepo)) return (false, "请填写仓库所有者与仓库名");
        Settings.Enabled = dto.Enabled;
        Settings.AutoCheckOnStartup = dto.AutoCheckOnStartup;
        Settings.GitHubOwner = dto.GitHubOwner.Trim();
        Settings.GitHubRepo = dto.GitHubRepo.Trim();
        // A blank token or manifest name keeps the saved value. Blank mirror prefixes clear the
        // list.
        if (!string.IsNullOrWhiteSpace(dto.GitHubToken)) Settings.GitHubToken = dto.GitHubToken.Trim();
        if (!string.IsNullOrWhiteSpace(dto.ManifestAssetName)) Settings.ManifestAssetName = dto.ManifestAssetName.Trim();
        Settings.MirrorPrefixes = dto.MirrorPrefixes?.Trim() ?? "";
        resources.SaveConfig();
        return (true, "更新设置已保存");
    }

    public async Task<(bool ok, string? error)> CheckAsync()
    {
        if (!Settings.Enabled) return (false, "自动更新已关闭");
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            Set("checking", "正在检查更新");
            var api = $"{Settings.ApiBaseUrl.TrimEnd('/')}/repos/{Settings.GitHubOwner}/{Settings.GitHubRepo}/releases/latest";
            // Release metadata is fetched from the original API address only, without mirrors.
            using var release = JsonDocument.Parse(await GetBytesAsync(api, false, null).ConfigureAwait(false));
            var assets = release.RootElement.GetProperty("assets").EnumerateArray()
                .ToDictionary(asset => asset.GetProperty("name").GetString() ?? "", asset => asset.GetProperty("browser_download_url").GetString() ?? "");
            // Maps asset name to download URL, so both the manifest and the package are found by
            // file name.
            if (!assets.TryGetValue(Settings.ManifestAssetName, out var manifestUrl))
                return Fail($"最新发布中没有清单文件 {Settings.ManifestAssetName}");
            using var manifest = JsonDocument.Parse(await GetBytesAsync(manifestUrl, true, null).ConfigureAwait(false));
            var root = manifest.RootElement;
            var version = root.GetProperty("version").GetString() ?? "";
            var asset = root.GetProperty("asset").GetString() ?? "";
            _remoteVersion = version;
            // Manifest notes are preferred, with the release body as a fallback. The remote
            // version and notes are stored before the version is validated.
            _notes = root.TryGetProperty("notes", out var notes) ? notes.GetString() ?? "" : release.RootElement.GetProperty("body").GetString() ?? "";
            // A leading v is allowed: "v1.5.0" parses as 1.5.0, while "1.5-beta" fails.
            if (!System.Version.TryParse(version.TrimStart('v', 'V'), out var remote)) return Fail($"清单中的版本号无效：{version}");
            // An equal or older remote version counts as up to date and drops any package found
            // earlier.
            if (remote <= System.Version.Parse(CurrentVersion))
            {
                _package = null;
                Set("uptodate", $"已是最新版本 {CurrentVersion}");
                return (true, _message);
            }
            if (!assets.TryGetValue(asset, out var packageUrl)) return Fail($"最新发布中没有更新包 {asset}");
            // The package URL comes from the same release's assets; the expected hash comes from
            // the manifest.
            _package = (packageUrl, root.GetProperty("sha256").GetString() ?? "");
            Set("available", $"发现新版本 {version}");
            return (true, _message);
        }
        catch (Exception ex) { return Fail("检查更新失败：" + ex.Message); }
        finally { _gate.Release(); }
    }

    public async Task<(bool ok, string? error)> InstallAsync()
    {
        // Requires a prior successful check; this state is read before the semaphore is taken.
        if (_package is not { } package) return (false, "请先检查更新并确认有新版本");
        await _gate.WaitAsync().ConfigureAwait(false);
        // A unique temp folder per install, removed in finally whether or not the install
        // succeeded.
        var temp = Path.Combine(Path.GetTempPath(), "yys-update-" + Guid.NewGuid().ToString("N"));
        try
        {
            Set("downloading", $"正在下载 {_remoteVersion}");
            var bytes = await GetBytesAsync(package.Url, true, progress => _progress = progress).ConfigureAwait(false);
            // The computed hash is uppercase hex, so the manifest's hex may use either case. On a
            // mismatch nothing is extracted.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), package.Sha256, StringComparison.OrdinalIgnoreCase))
                return Fail("更新包校验失败：SHA-256 不一致，未做任何改动");
            using (var zip = new ZipArchive(new MemoryStream(bytes))) zip.ExtractToDirectory(temp);
            // 先完整解压到临时目录，再逐个替换，运行中的文件以改名方式覆盖。
            foreach (var file in Directory.EnumerateFiles(temp, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(AppContext.BaseDirectory, Path.GetRelativePath(temp, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // A file in use can still be renamed, so the old copy moves aside; an existing
                // ".old" copy is overwritten.
                if (File.Exists(target)) File.Move(target, target + ".old", true);
                File.Move(file, target);
            }
            // Cleared so the same package cannot be installed twice without a new check.
            _package = null;
            Set("installed", $"已安装 {_remoteVersion}，重启程序后完成更新");
            return (true, _message);
        }
        catch (Exception ex) { return Fail("安装更新失败：" + ex.Message); }
        finally
        {
            // Cleanup errors are ignored, including a temp folder that was never created.
            try { Directory.Delete(temp, true); } catch { }
            _gate.Release();
        }
    }

    /// <summary>下载：先依次尝试各镜像前缀，再用原地址。</summary>
    private async Task<byte[]> GetBytesAsync(string url, bool useMirrors, Action<double>? progress)
    {
        // Example: prefixes "A; B" give [A+url, B+url, url]. With useMirrors false, or no
        // prefixes, only url is tried.
        var candidates = (useMirrors ? Settings.MirrorPrefixes ?? "" : "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(prefix => prefix + url).Append(url).ToList();
        Exception? last = null;
        foreach (var candidate in candidates)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, candidate);
                request.Headers.UserAgent.Add(new ProductInfoHeaderValue("YysHelper", CurrentVersion));
                // The token is attached only to the original address, never to mirror URLs.
                if (candidate == url && !string.IsNullOrEmpty(Settings.GitHubToken)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Settings.GitHubToken);
                // Headers-read mode lets the body be streamed in chunks and progress be reported
                // as it arrives.
                using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? 0;
                await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var buffer = new MemoryStream();
                var chunk = new byte[81920];
                int read;
                while ((read = await stream.ReadAsync(chunk).ConfigureAwait(false)) > 0)
                {
                    buffer.Write(chunk, 0, read);
                    // With an unknown content length no partial progress is reported, only the
                    // final 1.
                    if (total > 0) progress?.Invoke(Math.Min(1, buffer.Length / (double)total));
                }
                progress?.Invoke(1);
                return buffer.ToArray();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                last = ex;
            }
        }
        // All candidates failed; the last error becomes the inner exception.
        throw new HttpRequestException(last?.Message ?? "下载失败", last);
    }

    /// <summary>
    /// Any earlier error text is cleared on each state change.
    /// </summary>
    private void Set(string state, string message)
    {
        (_state, _message, _error) = (state, message, "");
        Log?.Invoke(message);
    }

    /// <summary>
    /// Sets the error state and returns the message as the failure result.
    /// </summary>
    private (bool, string?) Fail(string error)
    {
        (_state, _message, _error) = ("error", error, error);
        Log?.Invoke(error);
        return (false, error);
    }
}
