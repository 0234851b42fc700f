/*
 * Exercises core runtime pieces against real files in a temporary directory: configuration loading
 * and migration, instance matching, the template index merge, log-loop detection, recovery
 * escalation, run-log files, the game-day clock and licence validation. Each test builds its own
 * inputs, calls the component directly and checks the returned values or the files left behind.
 * The directory is created when the class is constructed and deleted recursively in Dispose, so
 * each test starts with an empty folder.
 */
using System.Text;
using YysHelper.Core.Device;
using YysHelper.Core.Licensing;
using YysHelper.Core.Runtime;
using YysHelper.Core.Scheduling;
using YysHelper.Core.Vision;
using Xunit;

namespace YysHelper.Tests;

public sealed class RuntimeTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own fresh directory named
    /// with this prefix.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("yys-runtime").FullName;

    [Fact]
    public void ConfigLoadsAndMigratesToALegacyProfile()
    {
        var path = Path.Combine(_dir, "default.json");
        // The JSON has a trailing comma after the tasks array, which the loader must accept. It
        // also has an empty server URL, which is no longer empty after migration.
        File.WriteAllText(path, """{ "device": { "ports": [7555] }, "license": { "serverUrl": "" }, "tasks": [{ "id": "custom.a", "maxRuns": 4 }], }""");
        var config = JsonConfigStore.Load<AppConfig>(path);
        // Migrate reports whether it changed anything. It returns true here, when the top-level
        // port and task list become one instance profile, and false on the second call below, so
        // migrating twice changes nothing.
        Assert.True(AppConfigMigration.Migrate(config));
        var profile = Assert.Single(config.MultiInstance.Instances);
        // The id is built from the single configured port, so 7555 gives legacy-port-7555. The
        // profile keeps the task list with maxRuns 4.
        Assert.Equal("legacy-port-7555", profile.Id);
        Assert.Equal(4, Assert.Single(profile.Tasks).MaxRuns);
        Assert.False(string.IsNullOrEmpty(config.License.ServerUrl));
        Assert.False(AppConfigMigration.Migrate(config));

        // An instance with index 2 on port 7555 matches the legacy profile by port. Resolve
        // renames it to mumu-2, stores the index, reports a change and returns the same profile
        // object.
        var (matched, changed) = InstanceProfileMatcher.Resolve(config, new MuMuInstanceInfo(2, 7555, null, true));
        Assert.True(changed);
        Assert.Same(profile, matched);
        Assert.Equal(("mumu-2", 2), (matched.Id, matched.InstanceIndex));
        // An instance on a port that no profile uses gets a new profile named from its index 3.
        // That profile is appended, so the list grows to two.
        var (added, _) = InstanceProfileMatcher.Resolve(config, new MuMuInstanceInfo(3, 16448, null, false));
        Assert.Equal("mumu-3", added.Id);
        Assert.Equal(2, config.MultiInstance.Instances.Count);
    }

    [Fact]
    public void TemplateStoreMergesTheCatalogIntoASavedIndex()
    {
        var index = Path.Combine(_dir, "templates.json");
        // The saved index has a catalog template with a stale file path, required flag and
        // threshold, and a custom template the catalog lacks.
        File.WriteAllText(index, """{ "schemaVersion": 3, "templates": [ { "name": "home.explore", "file": "images/old.png", "required": false, "threshold": 0.9 }, { "name": "my.button", "file": "images/my.button.png" } ] }""");
        var store = new TemplateStore(index, _dir);
        var home = store.Get("home.explore")!;
        // After the merge, the catalog wins for Required and File, while the saved Threshold of
        // 0.9 is kept.
        Assert.True(home.Required);
        Assert.Equal("images/home.explore.png", home.File);
        Assert.Equal(0.9, home.Threshold);
        // The custom entry survives, and its TaskId is the part of its name before the dot.
        Assert.Equal("my", store.Get("my.button")!.TaskId);
        Assert.Equal(TemplateCatalog.CreateDefaultIndex().Templates.Count + 1, store.Templates.Count);
        // home.explore is now required, but no image for it exists in the temp directory, so it is
        // listed as missing.
        Assert.Contains(store.MissingRequired, template => template.Name == "home.explore");
        // Construction writes the merged index back, so a catalog template absent from the
        // original file now appears in it.
        Assert.Contains("common.exit_cancel", File.ReadAllText(index));

        // An index that can be neither read nor backed up is left as it is.
        var saved = File.ReadAllText(index);
        // The exclusive handle blocks every other access, so the constructor throws; the file is
        // compared once the handle is released.
        using (new FileStream(index, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.ThrowsAny<IOException>(() => new TemplateStore(index, _dir));
        Assert.Equal(saved, File.ReadAllText(index));
    }

    [Fact]
    public void LogLoopDetectorNeedsRepeatsWithoutProgress()
    {
        var detector = new LogLoopDetector();
        // Twelve messages that differ only in their number collapse to one template with the
        // digits replaced by #, and that counts as a loop.
        for (var i = 0; i < 12; i++) detector.Add($"未找到目标，重试第 {i} 次");
        var hit = detector.Detect();
        Assert.NotNull(hit);
        Assert.Equal("未找到目标，重试第 # 次", hit.Template);
        // A different message after the repeats means Detect no longer reports a loop.
        detector.Add("战斗结束，已完成第 3 轮");
        Assert.Null(detector.Detect());

        var varied = new LogLoopDetector();
        // Letters vary instead of digits, so the twelve messages stay distinct and no loop is
        // found.
        for (var i = 0; i < 12; i++) varied.Add($"步骤{(char)('A' + i)}完成了");
        Assert.Null(varied.Detect());
    }

    [Fact]
    public void RecoveryPolicyRestartsOnceWithinCooldownThenGivesUp()
    {
        var policy = new RecoveryEscalationPolicy();
        var cooldown = TimeSpan.FromMinutes(5);
        // Failures are counted per key. For key a, the second failure asks for a restart. Once
        // 2000 is passed as the third argument, a third failure gives None and a fourth gives
        // GiveUp.
        Assert.Equal(RecoveryEscalationPolicy.Decision.None, policy.RegisterFailure("a", 1000, 0, cooldown));
        Assert.Equal(RecoveryEscalationPolicy.Decision.RestartGame, policy.RegisterFailure("a", 2000, 0, cooldown));
        Assert.Equal(RecoveryEscalationPolicy.Decision.None, policy.RegisterFailure("a", 3000, 2000, cooldown));
        Assert.Equal(RecoveryEscalationPolicy.Decision.GiveUp, policy.RegisterFailure("a", 4000, 2000, cooldown));
        // Key b starts its own count, and with 2000 still passed, its second failure gives None
        // rather than RestartGame.
        Assert.Equal(RecoveryEscalationPolicy.Decision.None, policy.RegisterFailure("b", 5000, 2000, cooldown));
        Assert.Equal(RecoveryEscalationPolicy.Decision.None, policy.RegisterFailure("b", 6000, 2000, cooldown));
    }

    [Fact]
    public void RunLogWritesAndCleansOldFiles()
    {
        // Disposing the log closes its file before Cleanup runs over the same directory.
        using (var log = new RunLog(_dir, "x"))
        {
            var seen = new List<LogEntry>();
            // The handler sees the entry as soon as Warn returns, which the Single assert relies
            // on.
            log.Written += seen.Add;
            log.Warn("注意");
            Assert.Equal(LogLevel.Warn, Assert.Single(seen).Level);
            Assert.Contains("[Warn] 注意", File.ReadAllText(log.FilePath));
        }
        // A log-named file dated 40 days back exceeds the 30-day limit and is deleted, while the
        // log just written remains the only yys-x-*.log file.
        var old = Path.Combine(_dir, "yys-old-20000101.log");
        File.WriteAllText(old, "");
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-40));
        RunLog.Cleanup(_dir, 30);
        Assert.False(File.Exists(old));
        Assert.Single(Directory.GetFiles(_dir, "yys-x-*.log"));
    }

    [Fact]
    public void GameDayStartsAtTheResetHour()
    {
        // With reset hour 5, 04:59 on 2 March still belongs to the 1 March game day, and 05:00
        // starts 2 March.
        Assert.Equal(new DateTime(2026, 3, 1), DailyTaskClock.GameDay(new DateTime(2026, 3, 2, 4, 59, 0), 5));
        Assert.Equal(new DateTime(2026, 3, 2), DailyTaskClock.GameDay(new DateTime(2026, 3, 2, 5, 0, 0), 5));
    }

    [Fact]
    public void LicenceIsNotActivatedWithoutACardAndRejectsForgedTokens()
    {
        // A token with no dot-separated second part fails the format check, and the reason comes
        // back through the last out parameter.
        Assert.False(LicenseTokenValidator.TryValidate("abc", LicenseConfig.DefaultPublicKeyJwk, out _, out var format));
        Assert.Equal("授权令牌格式错误", format);
        // The base64 padding is trimmed. The token has a parseable payload and an arbitrary
        // 64-byte second part, so validation gets past the format check and fails on the
        // signature, as the assert shows.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"v":1,"product":"YYS_HELPER"}""")).TrimEnd('=');
        var forged = payload + "." + Convert.ToBase64String(new byte[64]).TrimEnd('=');
        Assert.False(LicenseTokenValidator.TryValidate(forged, LicenseConfig.DefaultPublicKeyJwk, out _, out var signature));
        Assert.Equal("授权签名无效", signature);

        // The card file sits at a fixed application path outside the temp directory, so it is
        // removed first to start with no card.
        File.Delete(AppPaths.LicenseCardFile);
        var runtime = new LicenseRuntime(new LicenseConfig(), "runtime-test");
        Assert.Equal(LicenseState.NotActivated, runtime.Status.State);
        Assert.False(runtime.Status.IsUsable);
        try
        {
            // With a card and a cached token for the same card key, the new runtime loads the
            // cache at construction and reports it Invalid with the signature message.
            File.WriteAllText(AppPaths.LicenseCardFile, "CARD-1");
            JsonConfigStore.Save(AppPaths.LicenseFileFor("runtime-test"), new LicenseCacheData { Token = forged, CardKey = "CARD-1" });
            var cached = new LicenseRuntime(new LicenseConfig(), "runtime-test");
            Assert.Equal(LicenseState.Invalid, cached.Status.State);
            Assert.Equal("授权签名无效", cached.Status.Message);
        }
        finally
        {
            // Both shared files are removed so later tests and runs never see this card or cache.
            File.Delete(AppPaths.LicenseCardFile);
            File.Delete(AppPaths.LicenseFileFor("runtime-test"));
        }
    }

    public void Dispose() => Directory.Delete(_dir, true);
}
