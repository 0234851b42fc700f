/*
 * Fills in missing or out-of-range settings of a loaded AppConfig in place and returns whether
 * anything changed, so the caller knows whether to save it back. License, update and
 * multi-instance sections are created when null, blank strings get built-in defaults, and numeric
 * limits are raised to their minimums or clamped to a range. Each instance gets a non-null task
 * list. When no instance profile exists, the first valid device port seeds one profile whose tasks
 * come from the global task list.
 */
using YysHelper.Core.Device;

namespace YysHelper.Core.Runtime;

public static class AppConfigMigration
{
    public static bool Migrate(AppConfig config)
    {
        // Only branches that write a default value set this; creating a null section or a null
        // list with ??= leaves it false.
        var changed = false;
        config.License ??= new LicenseConfig();
        if (string.IsNullOrWhiteSpace(config.License.ServerUrl))
        {
            config.License.ServerUrl = "https://license-server.example";
            changed = true;
        }
        else
        {
            // Whitespace and trailing slashes are removed only for the comparison; the stored
            // value is replaced only when it matches the one address checked below.
            var normalized = config.License.ServerUrl.Trim().TrimEnd('/');
            if (string.Equals(normalized, "https://legacy-license.example", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(normalized, "https://license-server.example", StringComparison.OrdinalIgnoreCase))
            {
                config.License.ServerUrl = "https://license-server.example";
                changed = true;
            }
        }

        if (string.IsNullOrWhiteSpace(config.License.PublicKeyJwk))
        {
            config.License.PublicKeyJwk = "{\"key_ops\":[\"verify\"],\"ext\":true,\"kty\":\"EC\",\"x\":\"B0kAUvm_a7ceENtbudIcWYqB9ZRiM3mqdHQtYz7qr_0\",\"y\":\"X0nVijHFVJFeT58n-9LYAJ_ayMvazkzVXjOSAu4NIaU\",\"crv\":\"P-256\"}";
            changed = true;
        }
        // Zero or negative values get defaults, e.g. MaxAttempts 0 becomes 3 and HeartbeatMinutes
        // -2 becomes 5.
        if (config.License.MaxAttempts < 1) { config.License.MaxAttempts = 3; changed = true; }
        if (config.License.HeartbeatMinutes < 1) { config.License.HeartbeatMinutes = 5; changed = true; }

        config.Update ??= new UpdateConfig();
        if (string.IsNullOrWhiteSpace(config.Update.GitHubOwner)) { config.Update.GitHubOwner = "example-owner"; changed = true; }
        if (string.IsNullOrWhiteSpace(config.Update.GitHubRepo)) { config.Update.GitHubRepo = "yys-helper-updates"; changed = true; }
        // Unlike the blank checks above, only null is replaced here, so an empty string is kept as
        // it is.
        if (config.Update.MirrorPrefixes is null) { config.Update.MirrorPrefixes = "https://ghfast.top/;https://gh-proxy.com/"; changed = true; }
        config.MultiInstance ??= new MultiInstanceConfig();
        config.MultiInstance.Instances ??= [];
        // Together with the next line this keeps MaxConcurrency in 1..16: 0 becomes 1 and 20
        // becomes 16.
        if (config.MultiInstance.MaxConcurrency < 1) { config.MultiInstance.MaxConcurrency = 1; changed = true; }
        if (config.MultiInstance.MaxConcurrency > 16) { config.MultiInstance.MaxConcurrency = 16; changed = true; }
        foreach (var instance in config.MultiInstance.Instances)
        {
            instance.Tasks ??= [];
        }

        if (config.MultiInstance.Instances.Count == 0)
        {
            // Ports outside 1..65535 are skipped; a null port list or no valid port gives 0, and
            // then no profile is added.
            var port = config.Device.Ports?.FirstOrDefault(IsValidPort) ?? 0;
            if (port > 0)
            {
                // InstanceIndex -1 lets InstanceProfileMatcher bind this profile by AdbPort, and
                // the "legacy-port-" id prefix lets it rename the profile to mumu-{index} when it
                // is first matched.
                config.MultiInstance.Instances.Add(new InstanceProfile
                {
                    Id = $"legacy-port-{port}",
                    InstanceIndex = -1,
                    AdbPort = port,
                    DisplayName = "默认实例",
                    Tasks = config.Tasks.Select(task => task.Clone()).ToList()
                });
                changed = true;
            }
        }

        return changed;
    }

    private static bool IsValidPort(int port) => port is > 0 and <= 65535;
}
