using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace Torritia;

/// <summary>Carries the browser extension's files as embedded resources,
/// and puts them on disk where a Chromium browser can load them as an
/// unpacked extension.</summary>
internal static class BrowserExtension
{
    /// <summary>Where the carried files go: under the install, so the
    /// uninstall sweeps it away with everything else.</summary>
    public static string Folder(Paths p) => Path.Combine(p.Data, "browser-extension");

    /// <summary>Every carried file's embedded name and the path it has
    /// inside the extension's folder. All of it gets carried rather than
    /// listed by hand, subfolders included.</summary>
    private static IEnumerable<(string Resource, string Rel)> Files()
    {
        const string prefix = "ext/";
        return from r in Assembly.GetExecutingAssembly().GetManifestResourceNames()
               where r.StartsWith(prefix, StringComparison.Ordinal)
               let rel = r[prefix.Length..].Replace('\\', '/')
               where rel.Length > 0
               where !rel.Split('/').Any(s => s is "" or "." or "..")
               select (r, rel);
    }

    /// <summary>Whether this copy of Torritia carries the extension at all;
    /// <see cref="SetUp"/> says so when it doesn't.</summary>
    public static bool Carried() => Files().Any(f => f.Rel == "manifest.json");

    /// <summary>Puts the carried files where <see cref="Folder"/> is,
    /// replacing only what differs, and removing whatever a newer build
    /// dropped (so an unpacked extension can't serve a stale file).</summary>
    public static string Extract(Paths p)
    {
        var folder = Folder(p);
        Directory.CreateDirectory(folder);
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (resource, rel) in Files())
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
            if (stream is null) continue;
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            var dest = Path.GetFullPath(Path.Combine(folder, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!dest.StartsWith(Path.GetFullPath(folder) + Path.DirectorySeparatorChar,
                                 StringComparison.OrdinalIgnoreCase)) continue;
            wanted.Add(dest);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            if (File.Exists(dest) && File.ReadAllBytes(dest).AsSpan().SequenceEqual(bytes)) continue;
            File.WriteAllBytes(dest, bytes);
        }
        foreach (var f in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            if (!wanted.Contains(Path.GetFullPath(f)))
            {
                try { File.Delete(f); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        return folder;
    }

    /// <summary>Where files are already in place they're renewed, quietly,
    /// so they match what this build carries.</summary>
    public static void Renew(Paths p)
    {
        if (!Directory.Exists(Folder(p)) || !Carried()) return;
        try { Extract(p); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("browser extension: " + ex.Message);
        }
    }

    /// <summary>The browser's executable, as its App Path registration has
    /// it, or <c>null</c> when there's none.</summary>
    public static string? BrowserExe(string browser)
    {
        var exe = browser == "chrome" ? "chrome.exe" : "msedge.exe";
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            try
            {
                using var k = root.OpenSubKey(
                    $@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\{exe}");
                if (k?.GetValue(null) is string p && File.Exists(p.Trim('"')))
                    return p.Trim('"');
            }
            catch (Exception ex) when (ex is System.Security.SecurityException
                                       or UnauthorizedAccessException or IOException) { }
        return null;
    }

    /// <summary>Puts the files in place, shows them in Explorer and opens
    /// the browser's extensions page, for "Load unpacked" to be pointed at
    /// the folder. <c>null</c> when done, otherwise why not.</summary>
    public static string? SetUp(Paths p, string browser)
    {
        if (!Carried()) return Lang.T("This copy of Torritia doesn't carry the extension.");
        var exe = BrowserExe(browser);
        if (exe is null)
            return browser == "chrome"
                ? Lang.T("Chrome isn't installed on this PC.")
                : Lang.T("Edge isn't installed on this PC.");
        string folder;
        try { folder = Extract(p); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Lang.T("Couldn't put its files in place: {0}", ex.Message);
        }
        try
        {
            // The folder (open in Explorer, highlighted) and the extensions
            // page side by side: folder first, so the browser has the
            // keyboard focus for the page this opens last.
            var listed = new ProcessStartInfo("explorer.exe");
            listed.ArgumentList.Add("/select," + Path.Combine(folder, "manifest.json"));
            listed.UseShellExecute = false;
            Process.Start(listed)?.Dispose();
            var page = new ProcessStartInfo(exe);
            page.ArgumentList.Add(browser == "chrome" ? "chrome://extensions" : "edge://extensions");
            page.UseShellExecute = false;
            Process.Start(page)?.Dispose();
        }
        catch (Exception ex)
        {
            return Lang.T("Couldn't open it: {0}", ex.Message);
        }
        Log.Write($"passwords: the browser extension's files are in {folder}; opened {browser}'s extensions page");
        return null;
    }

    /// <summary>For the Passwords page: whether there's anything for the
    /// buttons to do, and the folder the instructions name.</summary>
    public static object State(Paths p) => new
    {
        carried = Carried(), edge = BrowserExe("edge") is not null,
        chrome = BrowserExe("chrome") is not null, folder = Folder(p),
    };
}
