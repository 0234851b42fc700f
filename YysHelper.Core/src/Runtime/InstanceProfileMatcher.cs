/*
 * Finds or creates the config profile for a detected MuMu instance and updates its index and ADB
 * port, returning whether the config was modified so the caller can persist it. A profile matches
 * first by instance index; failing that, a profile with a negative index matches by ADB port. New
 * profiles are appended to the config's list.
 */
using YysHelper.Core.Device;

namespace YysHelper.Core.Runtime;

public static class InstanceProfileMatcher
{
    public static (InstanceProfile Profile, bool Changed) Resolve(AppConfig config, MuMuInstanceInfo instance)
    {
        var profiles = config.MultiInstance.Instances;
        // An index match wins over a port match, so a port-only profile is adopted only when no
        // profile already claims the index.
        var profile = profiles.FirstOrDefault(item => item.InstanceIndex == instance.Index)
            ?? profiles.FirstOrDefault(item => item.InstanceIndex < 0 && item.AdbPort == instance.AdbPort);
        if (profile is null)
        {
            profile = new InstanceProfile
            {
                Id = $"mumu-{instance.Index}",
                InstanceIndex = instance.Index,
                AdbPort = instance.AdbPort,
                DisplayName = $"实例 {instance.Index}"
            };
            profiles.Add(profile);
            return (profile, true);
        }

        var changed = false;
        if (profile.InstanceIndex != instance.Index)
        {
            profile.InstanceIndex = instance.Index;
            changed = true;
            // After the index is updated, blank ids and ids starting with "legacy-port-" are
            // renamed, e.g. legacy-port-16384 matched by instance 2 becomes mumu-2; all other ids
            // are kept.
            if (!IsStableProfileId(profile.Id)) profile.Id = $"mumu-{instance.Index}";
        }

        if (profile.AdbPort != instance.AdbPort)
        {
            profile.AdbPort = instance.AdbPort;
            changed = true;
        }

        return (profile, changed);
    }

    private static bool IsStableProfileId(string? id) =>
        !string.IsNullOrWhiteSpace(id) && !id.StartsWith("legacy-port-", StringComparison.OrdinalIgnoreCase);
}
