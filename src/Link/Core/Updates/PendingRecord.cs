using System.Text.Json;
using Link.Core.Logs;

namespace Link.Core.Updates;

/// <summary>The record an install leaves before its installer starts (<c>pending.json</c> in the component's
/// update folder), so the next run can tell whether it went in.</summary>
static class PendingRecord
{
    const string Name = "pending.json";
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static void Save<T>(string dir, T record)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, Name), JsonSerializer.Serialize(record, Json));
    }

    /// <summary>Null when there is none; a record that cannot be read is logged and counts as none.</summary>
    public static T? Load<T>(string dir) where T : class
    {
        var path = Path.Combine(dir, Name);
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null; }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            HubLog.Write("update", $"{path} cannot be read: {e.Message}");
            return null;
        }
    }

    public static void Clear(string dir)
    {
        try { File.Delete(Path.Combine(dir, Name)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
