/*
 * Resolves the app's files and folders relative to the executable's base directory. Each read of a
 * directory property creates that folder through EnsureDirectory. File properties only combine
 * paths, but they read a directory property, so the parent folder exists by then. Instance ids are
 * sanitised before they become file or folder names.
 */
using System.IO;

namespace YysHelper.Core.Runtime;

public static class AppPaths
{
    public static string BaseDir => AppContext.BaseDirectory;
    public static string ConfigDir => EnsureDirectory(Path.Combine(BaseDir, "config"));
    public static string ConfigFile => Path.Combine(ConfigDir, "default.json");
    public static string FlowsDir => EnsureDirectory(Path.Combine(ConfigDir, "flows"));
    public static string LicenseFile => Path.Combine(ConfigDir, "license.dat");

    public static string LicenseCardFile => Path.Combine(ConfigDir, "license-card.dat");

    /// <summary>
    /// A blank id becomes "default", and "default" in any letter case maps to the shared
    /// license.dat; any other id gets its own file, e.g. "mumu-2" gives license-mumu-2.dat.
    /// </summary>
    public static string LicenseFileFor(string instanceId)
    {
        var id = SanitizeInstanceId(instanceId);
        return string.Equals(id, "default", StringComparison.OrdinalIgnoreCase)
            ? LicenseFile
            : Path.Combine(ConfigDir, $"license-{id}.dat");
    }
    public static string ResourcesDir => EnsureDirectory(Path.Combine(BaseDir, "resources"));
    public static string TemplatesIndexFile => Path.Combine(ResourcesDir, "templates.json");
    public static string ImagesDir => EnsureDirectory(Path.Combine(ResourcesDir, "images"));
    public static string LogsDir => EnsureDirectory(Path.Combine(BaseDir, "logs"));
    public static string FailuresDir => EnsureDirectory(Path.Combine(LogsDir, "failures"));
    /// <summary>
    /// Each call creates logs/failures/{id} if it is missing; a blank id gives
    /// logs/failures/default.
    /// </summary>
    public static string InstanceFailuresDir(string instanceId) =>
        EnsureDirectory(Path.Combine(LogsDir, "failures", SanitizeInstanceId(instanceId)));
    public static string SelftestFile => Path.Combine(LogsDir, "selftest.txt");

    public static string EnsureDirectory(string path)
    {
        // CreateDirectory also succeeds when the folder already exists, so these properties can be
        // read any number of times.
        Directory.CreateDirectory(path);
        return path;
    }

    private static string SanitizeInstanceId(string instanceId)
    {
        // Each character that is invalid in a file name becomes '_', e.g. "a/b" becomes "a_b".
        var invalid = Path.GetInvalidFileNameChars();
        return string.IsNullOrWhiteSpace(instanceId)
            ? "default"
            : new string(instanceId.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
    }
}
