using Microsoft.Win32;

namespace Torritia.Tests;

/// Install, uninstall and update, in a test home (its registrations land in the tests' own Wine prefix).
public class InstallTests
{
    [Fact]
    public void InstallPutsTheAppInItsHomeAndRegistersIt()
    {
        using var home = new Home();
        // Home turns TORRITIA_NO_TASKS on for every test; this one clears it so Install runs
        // without that switch.
        Environment.SetEnvironmentVariable("TORRITIA_NO_TASKS", null);
        var p = home.Paths;
        // Unregister also runs in finally so a failed assert doesn't leave registrations behind;
        // on success it runs twice, so a second call must not throw.
        try
        {
            SetupForm.Install(p, App.Exe, first: true);
            Assert.Equal(File.ReadAllBytes(App.Exe), File.ReadAllBytes(p.InstalledExe));
            Assert.Contains("WebView2", File.ReadAllText(Path.Combine(p.InstallDir, "Acknowledgements.txt")));
            Assert.True(File.Exists(p.StartMenuShortcut));
            var exe = p.InstalledExe;
            // Windows puts the opened link in place of %1, so the installed exe gets the link as
            // its one argument.
            Assert.Equal($"\"{exe}\" \"%1\"", Registry.GetValue(@"HKEY_CURRENT_USER\Software\Classes\torritia\shell\open\command", "", null));
            var entry = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\ai.obberia.torritia-windows";
            Assert.Equal("2.518.0", Registry.GetValue(entry, "DisplayVersion", null));
            Assert.Equal($"\"{exe}\" --uninstall-app", Registry.GetValue(entry, "UninstallString", null));
            Assert.True(Setup.OpenAtLogin());

            // After Unregister, the uninstall entry, the open-at-login setting and the shortcut
            // must all be gone.
            Setup.Unregister(p);
            Assert.Null(Registry.GetValue(entry, "DisplayVersion", null));
            Assert.False(Setup.OpenAtLogin());
            Assert.False(File.Exists(p.StartMenuShortcut));
        }
        finally { Setup.Unregister(p); }
    }

    [Fact]
    public async Task UninstallWithTheServerDownRemovesItFromThisPC()
    {
        using var home = new Home();
        var p = home.Paths;
        Directory.CreateDirectory(p.InstallDir);
        File.WriteAllText(Path.Combine(p.InstallDir, "Acknowledgements.txt"), "");
        new State("http://127.0.0.1:9", "PC-9", 0).Save(p);
        Credentials.Save("worker", "http://127.0.0.1:9", "vcw1.x");
        // The process gets the test's environment, so it uninstalls from this test home.
        var (code, _, err) = await App.Run("--uninstall-app", "--quiet");
        // Passing stderr as the message shows the uninstaller's own words if it fails.
        Assert.True(code == 0, err);
        Assert.Null(Credentials.Load("worker", "http://127.0.0.1:9"));
        Assert.False(Directory.Exists(p.WorkerDest));
        // The files go once the uninstaller has exited.
        for (var i = 0; i < 60 && Directory.Exists(p.Data); i++) await Task.Delay(500);
        Assert.False(Directory.Exists(p.InstallDir));
        Assert.False(Directory.Exists(p.Data));
    }

    [Fact]
    public async Task AReleaseThisBuildMayNotTakeIsLoggedWithItsReason()
    {
        using var home = new Home();
        var core = new Core(home.Paths) { Server = Home.Server };
        var updater = new Updater(core);
        await updater.Check(manual: true);
        Assert.Equal(UpdateKind.Current, updater.Phase.Kind);
        Assert.Equal("2.519.0", updater.Latest!.Version);
        Assert.Contains("updater: not taking 2.519.0 (0123456789abcdef): its release signature isn't one of Torritia's keys",
            File.ReadAllText(home.Paths.AppLog));
    }

    [Fact]
    public void ADownloadThatIsntTheSignedOneIsRefused()
    {
        using var home = new Home();
        var file = Path.Combine(home.Dir, "update.exe");
        File.WriteAllText(file, "not Torritia");
        // The hash is of the file's real contents, so each assert below breaks only one field.
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();
        // "not Torritia" is 12 ASCII bytes, so a size of 12 and this hash both match the file.
        var info = new AppInfo(true, Release.FileName, "2.519.0", 12, sha, null, "0123456789abcdef");
        // Size 13 against the file's 12 bytes is refused, even though the hash matches.
        Assert.Equal("its size isn't the signed one", Updater.CheckFile(file, info with { Size = 13 }, home.Paths));
        Assert.Equal("its SHA-256 isn't the signed one", Updater.CheckFile(file, info with { Sha256 = new string('0', 64) }, home.Paths));
        // With size and hash both right, the check goes on to what the file says it is, and the
        // test text isn't the named release.
        Assert.StartsWith("it says it's ", Updater.CheckFile(file, info, home.Paths));
        Assert.EndsWith(", not Torritia 2.519.0+0123456789abcdef", Updater.CheckFile(file, info, home.Paths));
    }

    [Fact]
    public void TheSwapMovesARunningFileAside()
    {
        using var home = new Home();
        var target = Path.Combine(home.Dir, "Torritia.exe");
        File.WriteAllText(target, "old");
        File.WriteAllText(target + ".new", "new");
        // The open handle shares Delete, as a running exe's does, so SwapIn must move the target
        // aside instead of writing over it.
        using (new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            Setup.SwapIn(target + ".new", target);
        Assert.Equal("new", File.ReadAllText(target));
        Assert.False(File.Exists(target + ".new"));
    }
}
