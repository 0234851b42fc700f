/*
 * Loads and saves JSON settings files using one shared set of options. A missing or blank file is
 * replaced by a new default object, which is written out at once. Saves go through a temporary
 * file that is then moved over the target.
 */
using System.Text.Json;

namespace YysHelper.Core.Runtime;

public static class JsonConfigStore
{
    /// <summary>
    /// Reading ignores letter case and accepts comments and trailing commas, so hand-edited files
    /// still parse; writing uses indented camelCase names.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        WriteIndented = true
    };

    public static T Load<T>(string path) where T : new()
    {
        if (!File.Exists(path))
        {
            var fresh = new T();
            Save(path, fresh);
            return fresh;
        }

        var json = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(json))
        {
            var empty = new T();
            Save(path, empty);
            return empty;
        }
        // A file containing only null deserializes to null and yields a new default, which, unlike
        // the blank case, is not saved; malformed JSON throws.
        return JsonSerializer.Deserialize<T>(json, Options) ?? new T();
    }

    public static void Save<T>(string path, T value)
    {
        var directory = Path.GetDirectoryName(path);
        Directory.CreateDirectory(directory!);
        var temp = path + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(value, Options));
            // The full text goes to the .tmp file before the move, so a failed write leaves the
            // previous file as it was; on failure the temp file is deleted and the exception is
            // rethrown.
            File.Move(temp, path, true);
        }
        catch
        {
            try { File.Delete(temp); } catch { }
            throw;
        }
    }
}
