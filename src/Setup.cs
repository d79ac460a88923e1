using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;

namespace Torritia;

/// <summary>
/// What "install" means: copying this executable to its home, registering the torritia:// handler, the Start menu's
/// shortcut and the Uninstall entry, with the payload unpacked beside it.
/// </summary>
static class Setup
{
    // HKCU: one person's install, no admin, nothing for another account to trip over
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ai.obberia.torritia-windows";
    const string ProtocolKey = @"Software\Classes\torritia";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValue = "Torritia";

    static bool Off => Testing.On("TORRITIA_NO_TASKS");      // keeps a test run out of the real Run key

    public static bool Same(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
        StringComparison.OrdinalIgnoreCase);

    public static bool RunningInstalled(Paths p)
    {
        var me = Environment.ProcessPath;
        return me != null && Same(me, p.InstalledExe);
    }

    /// <summary>The version installed, [commit] when there is one. Null when nothing is installed.</summary>
    public static (string Version, string? Commit)? Installed(Paths p)
    {
        if (!File.Exists(p.InstalledExe)) return null;
        try
        {
            var v = FileVersionInfo.GetVersionInfo(p.InstalledExe).ProductVersion ?? "";
            var plus = v.IndexOf('+');
            return plus < 0 ? (v, null) : (v[..plus], v[(plus + 1)..]);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Put <paramref name="from"/> (a temporary download, or the running executable when the user installs by hand)
    /// at the installed path, by way of a .new file swapped in, so a running copy there is moved aside, not overwritten.
    /// </summary>
    public static void PlaceExe(Paths p, string from)
    {
        Directory.CreateDirectory(p.InstallDir);
        var fresh = p.InstalledExe + ".new";
        using (var source = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        using (var to = new FileStream(fresh, FileMode.Create, FileAccess.Write))
            source.CopyTo(to);
        SwapIn(fresh, p.InstalledExe);
    }

    /// <summary>Put <paramref name="fresh"/> at <paramref name="target"/>, shoving a running file out of the way first.</summary>
    public static void SwapIn(string fresh, string target)
    {
        // A running executable can't be overwritten or deleted, but it can be renamed out of the way
        string? old = null;
        if (File.Exists(target))
        {
            old = $"{target}.old-{DateTime.UtcNow.Ticks}";
            File.Move(target, old);
        }
        try
        {
            File.Move(fresh, target);
        }
        catch
        {
            if (old != null) File.Move(old, target);
            throw;
        }
        if (old != null) TryDelete(old);
    }

    static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }                // still locked (the process we replaced); the next run sweeps it
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Write the embedded payload beside the executable - the few files whose content changes between releases, so
    /// an update brings them along too.
    /// </summary>
    public static void Unpack(Paths p)
    {
        var asm = Assembly.GetExecutingAssembly();
        Directory.CreateDirectory(p.BinDir);
        foreach (var name in asm.GetManifestResourceNames())
        {
            var dest = name switch
            {
                var n when n.StartsWith("bin/") && !n.Contains("..") => Path.Combine(p.BinDir, n["bin/".Length..]),
                "Acknowledgements.txt" => Path.Combine(p.InstallDir, "Acknowledgements.txt"),
                var n when n.StartsWith("Licenses/") => Path.Combine(p.InstallDir, "Licenses", n["Licenses/".Length..]),
                _ => null
            };
            if (dest == null) continue;
            using var src = asm.GetManifestResourceStream(name)!;
            var bytes = new byte[src.Length];
            src.ReadExactly(bytes);
            // Don't rewrite a file that's already there with the same content
            if (File.Exists(dest) && SHA256.HashData(File.ReadAllBytes(dest)).SequenceEqual(SHA256.HashData(bytes))) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.WriteAllBytes(dest + ".new", bytes);
            SwapIn(dest + ".new", dest);
        }
        // What a previous swap left behind, now that nothing holds it open
        Cleanup(p);
    }

    public static void Cleanup(Paths p)
    {
        foreach (var dir in new[] { p.InstallDir, p.BinDir })
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var f in Directory.EnumerateFiles(dir, "*.old-*")) TryDelete(f);
            foreach (var f in Directory.EnumerateFiles(dir, "*.new")) TryDelete(f);
        }
    }

    /// <summary>
    /// Register the protocol, uninstall entry and shortcut for the installed files - creating the Start menu shortcut
    /// on first install or when it's gone (the rest is rewritten every time).
    /// </summary>
    public static void Register(Paths p, bool first)
    {
        if (Off) return;
        var exe = p.InstalledExe;
        using (var proto = Registry.CurrentUser.CreateSubKey(ProtocolKey)!)
        {
            proto.SetValue("", "URL:Torritia");
            proto.SetValue("URL Protocol", "");
            using (var icon = proto.CreateSubKey("DefaultIcon")!) icon.SetValue("", $"\"{exe}\",0");
            using (var cmd = proto.CreateSubKey(@"shell\open\command")!) cmd.SetValue("", $"\"{exe}\" \"%1\"");
        }
        using (var entry = Registry.CurrentUser.CreateSubKey(UninstallKey)!)
        {
            entry.SetValue("DisplayName", "Torritia");
            entry.SetValue("DisplayVersion", Build.Version);
            entry.SetValue("Publisher", "Alnelix Inc.");
            entry.SetValue("DisplayIcon", $"\"{exe}\",0");
            entry.SetValue("InstallLocation", p.InstallDir);
            entry.SetValue("UninstallString", $"\"{exe}\" --uninstall-app");
            entry.SetValue("QuietUninstallString", $"\"{exe}\" --uninstall-app --quiet");
            entry.SetValue("URLInfoAbout", "https://obberia.ai");
            entry.SetValue("NoModify", 1, RegistryValueKind.DWord);
            entry.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            if (first || entry.GetValue("InstallDate") == null)
                entry.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            try
            {
                long bytes = Directory.EnumerateFiles(p.InstallDir, "*", SearchOption.AllDirectories)
                    .Where(f => !f.Contains(".old-") && !f.EndsWith(".new"))
                    .Sum(f => new FileInfo(f).Length);
                entry.SetValue("EstimatedSize", (int)Math.Min(bytes / 1024, int.MaxValue), RegistryValueKind.DWord);
            }
            catch (Exception) { }
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(p.StartMenuShortcut)!);
            if (first || !File.Exists(p.StartMenuShortcut))
                Native.Shortcut(p.StartMenuShortcut, exe, Lang.T("Torritia: your agent, your chats and your sessions"), p.InstallDir);
        }
        catch (Exception e) { Log.Write("setup: the Start menu's shortcut: " + e.Message); }
        // Open at startup: the very first install turns it on, never answers a question; a logged-in user is left as
        // they left it (an update must not undo somebody's "don't open Torritia at login")
        if (first) SetOpenAtLogin(p, true);
        else if (OpenAtLogin()) SetOpenAtLogin(p, true);
        Native.SHChangeNotify(0x08000000 /*SHCNE_ASSOCCHANGED*/, 0, IntPtr.Zero, IntPtr.Zero);
    }

    public static bool OpenAtLogin()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(RunValue) != null;
    }

    public static void SetOpenAtLogin(Paths p, bool on)
    {
        if (Off) return;
        using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
        if (on) key.SetValue(RunValue, $"\"{p.InstalledExe}\" --background");  // straight to the tray: no window to pop up
        else key.DeleteValue(RunValue, throwOnMissingValue: false);
    }

    /// <summary>Forget this install: the protocol, the uninstall entry, the Run entry, the shortcut. (Files: <see cref="RemoveAfterExit"/>, later.)</summary>
    public static void Unregister(Paths p)
    {
        if (Off) return;
        Registry.CurrentUser.DeleteSubKeyTree(ProtocolKey, throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        SetOpenAtLogin(p, false);
        TryDelete(p.StartMenuShortcut);
        Native.SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Delete the installed files and the data folder once this process has exited - the uninstaller runs from the
    /// very files it removes.
    /// </summary>
    public static void RemoveAfterExit(Paths p)
    {
        // ping is the wait: this process has to be gone before its own files can go
        var args = $"/c ping -n 6 127.0.0.1 >nul & rmdir /s /q \"{p.InstallDir}\" & rmdir /s /q \"{p.Data}\" & " +
                   $"ping -n 6 127.0.0.1 >nul & rmdir /s /q \"{p.Data}\"";
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), args)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath()
        };
        Process.Start(psi)?.Dispose();
    }
}
