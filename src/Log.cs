/*
 * Appends timestamped lines to the app log, rotating past 4 MiB into one .1 file. I/O and access
 * errors are swallowed so callers never see them.
 */
namespace Torritia;

internal static class Log
{
    static readonly object Lock = new();

    public static void Write(string s)
    {
        try
        {
            string path = new Paths().AppLog;
            // Serializes writers within this process only.
            lock (Lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var file = new FileInfo(path);
                if (file.Exists && file.Length > 4 << 20) File.Move(path, path + ".1", overwrite: true);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {s}{Environment.NewLine}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
