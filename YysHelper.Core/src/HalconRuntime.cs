/*
 * Finds and loads the HALCON native library once per process. It first tries a portable folder
 * next to the executable, in a nested bin layout and then a flat one, and only then an
 * installation named by the HALCONROOT environment variable. Prepare tries the candidates in that
 * order, and TryLoad adds each missing file or failed load to a shared list that becomes the error
 * message. An empty return means success. After a load succeeds, later Prepare calls return at
 * once.
 */
using System.Runtime.InteropServices;

namespace YysHelper.Core;

public static class HalconRuntime
{
    private const string PortableFolderName = "halcon";
    private static bool _loaded;

    public static string LoadedFrom { get; private set; } = "";

    /// <summary>
    /// True for both the "portable" and "portable-flat" sources, since both labels start with
    /// "portable"; false before any load because LoadedFrom starts empty.
    /// </summary>
    public static bool IsPortable => LoadedFrom.StartsWith("portable", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 在首次使用 HALCON API 之前调用。把 halcon.dll 放到程序目录的 halcon\bin\x64-win64 子目录后，即可自动加载。
    /// </summary>
    public static string Prepare()
    {
        if (_loaded) return "";
        var attempts = new List<string>();
        var root = Path.Combine(AppContext.BaseDirectory, PortableFolderName);
        var portableBin = Path.Combine(root, "bin", "x64-win64");
        // Portable layouts are tried before the installed one, so a bundled halcon.dll wins even
        // when HALCONROOT is set.
        if (TryLoad("portable", root, portableBin, Path.Combine(portableBin, "halcon.dll"), attempts, true)) return "";
        if (TryLoad("portable-flat", root, root, Path.Combine(root, "halcon.dll"), attempts, true)) return "";

        var installedRoot = Environment.GetEnvironmentVariable("HALCONROOT");
        if (!string.IsNullOrWhiteSpace(installedRoot))
        {
            var installedBin = Path.Combine(installedRoot, "bin", "x64-win64");
            if (TryLoad("installed", installedRoot, installedBin, Path.Combine(installedBin, "halcon.dll"), attempts, false)) return "";
        }
        else attempts.Add("HALCONROOT=未设置");

        return "未找到可用的 HALCON 运行库：请把 halcon.dll 放到 " + Path.Combine(root, "bin", "x64-win64") + "，或安装 HALCON 23.05 并设置 HALCONROOT。已尝试：" + string.Join("；", attempts);
    }

    private static bool TryLoad(string source, string root, string bin, string dllPath, List<string> attempts, bool setRoot)
    {
        if (!File.Exists(dllPath)) { attempts.Add($"{source}={dllPath}（不存在）"); return false; }
        try
        {
            if (setRoot)
            {
                // Only the portable layouts point HALCONROOT at their own folder and make sure a
                // license subfolder exists; the installed path keeps the existing variable.
                Environment.SetEnvironmentVariable("HALCONROOT", root);
                Directory.CreateDirectory(Path.Combine(root, "license"));
            }
            // Adds the bin folder to the Windows DLL search path, so libraries that halcon.dll
            // depends on in that folder can be found while it loads.
            SetDllDirectory(bin);
            NativeLibrary.Load(dllPath);
            LoadedFrom = source + ":" + dllPath;
            _loaded = true;
            return true;
        }
        catch (Exception ex) { attempts.Add($"{source}={dllPath}（加载失败：{ex.Message}）"); return false; }
    }

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectory(string lpPathName);
}
