/*
 * Builds file names for daily logs, failure screenshots and fallback frames, replacing characters
 * that are invalid in file names with '_' and leaving out the instance part when the id is blank.
 */
using System.IO;

namespace YysHelper.Core.Runtime;

public static class InstanceFileNames
{
    /// <summary>
    /// One file per id per day, so every RunLog opened on the same day appends to the same file;
    /// the "yys-" prefix matches the pattern RunLog.Cleanup deletes.
    /// </summary>
    public static string Log(string? instanceId, DateTime time) =>
        string.IsNullOrWhiteSpace(instanceId)
            ? $"yys-{time:yyyyMMdd}.log"
            : $"yys-{Sanitize(instanceId)}-{time:yyyyMMdd}.log";

    public static string Failure(string? instanceId, DateTime time, string reason)
    {
        var prefix = string.IsNullOrWhiteSpace(instanceId) ? "" : Sanitize(instanceId) + "_";
        return $"{prefix}{time:yyyyMMdd_HHmmss}_{Sanitize(reason)}.png";
    }

    /// <summary>
    /// The process id and the GUID (N format, 32 hex digits without dashes) keep names unique
    /// across processes and calls.
    /// </summary>
    public static string FallbackFrame(string serial, int processId, Guid token) =>
        $"frame_fallback_{processId}_{Sanitize(serial)}_{token:N}.png";

    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
    }
}
