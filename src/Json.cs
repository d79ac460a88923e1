/*
 * Serializes the app's records and classes to indented JSON and back.
 */
using System.Text.Json;

namespace Torritia;

/// Reading and writing the app's own files (state, settings): indented, written to the end so a crash
/// mid-write can't leave one half-written.
internal static class Json
{
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static T? Read<T>(string path) where T : class
    {
        // A missing, locked or forbidden file, or bad JSON, gives null; any other exception still
        // propagates.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The scratch file sits in the same folder, so Move replaces the target in one rename. A
        // leftover .tmp is simply overwritten next time.
        string scratch = path + ".tmp";
        File.WriteAllText(scratch, JsonSerializer.Serialize(value, Options));
        File.Move(scratch, path, overwrite: true);
    }

    public static void Delete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
