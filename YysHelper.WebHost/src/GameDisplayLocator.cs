/*
 * Finds which Android display the given package's activity is shown on. It scans the activity dump
 * for "Display #N" headers. The first line mentioning "<package>/" is credited to the header above
 * it. The matching uniqueId is then looked up in the display dump. The result is null when the
 * first dump fails or the package is not found.
 */
using System.Text.RegularExpressions;

namespace YysHelper.WebHost;

public sealed record GameDisplayTarget(int DisplayId, string UniqueId);

/// <summary>从 dumpsys 读出游戏 Activity 所在的屏幕。</summary>
public static class GameDisplayLocator
{
    /// <summary>
    /// Section header in the activity dump that carries the display number.
    /// </summary>
    private static readonly Regex DisplayHeader = new(@"^\s*Display #(\d+)", RegexOptions.Compiled);
    /// <summary>
    /// Pairs a displayId with its quoted uniqueId inside one brace-delimited block of the display
    /// dump.
    /// </summary>
    private static readonly Regex DisplayInfo = new(@"displayId (\d+),[^}]*?uniqueId ""([^""]+)""", RegexOptions.Compiled);

    public static GameDisplayTarget? Resolve(string adbPath, string serial, string packageName, int timeoutMs)
    {
        var (code, activities, _) = Adb.Run(adbPath, serial, ["shell", "dumpsys", "activity", "activities"], timeoutMs);
        if (code != 0) return null;
        int? displayId = null;
        // -1 until the first header, so lines before any display section are never credited.
        var current = -1;
        foreach (var line in activities.Split('\n'))
        {
            var header = DisplayHeader.Match(line);
            if (header.Success) current = int.Parse(header.Groups[1].Value);
            else if (current >= 0 && line.Contains(packageName + "/", StringComparison.Ordinal)) { displayId = current; break; }
        }
        // Package not seen under any display header.
        if (displayId is not { } id) return null;
        var (_, displays, _) = Adb.Run(adbPath, serial, ["shell", "dumpsys", "display"], timeoutMs);
        // The exit code of this second dump is not checked. If no block matches the id, uniqueId
        // is left as "".
        var uniqueId = DisplayInfo.Matches(displays).FirstOrDefault(match => match.Groups[1].Value == id.ToString())?.Groups[2].Value ?? "";
        return new GameDisplayTarget(id, uniqueId);
    }
}
