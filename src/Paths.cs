/*
 * Computes every file and folder location from three roots: local AppData, roaming AppData and the
 * user profile. TORRITIA_HOME replaces these with that home plus AppData\Local and AppData\Roaming
 * under it. The properties only combine strings on each read and touch no disk.
 */
namespace Torritia;

/// Where Torritia and its worker keep their files. TORRITIA_HOME stands in for the user's profile.
internal sealed class Paths
{
    public readonly string LocalAppData;
    public readonly string UserProfile;
    public readonly string RoamingAppData;

    public Paths()
    {
        // A test home rebuilds the same layout beneath it, so every path below moves with it.
        if (Testing.Get("TORRITIA_HOME") is {} home)
        {
            UserProfile = home;
            LocalAppData = Path.Combine(home, "AppData", "Local");
            RoamingAppData = Path.Combine(home, "AppData", "Roaming");
            return;
        }
        UserProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        RoamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    }

    /// <summary>
    /// Program files live under LocalAppData\Programs\Torritia, apart from Data, which holds state,
    /// settings, logs, the WebView2 profile and updates.
    /// </summary>
    public string InstallDir => Path.Combine(LocalAppData, "Programs", "Torritia");
    public string InstalledExe => Path.Combine(InstallDir, "Torritia.exe");
    public string BinDir => Path.Combine(InstallDir, "bin");
    public string Data => Path.Combine(LocalAppData, "Torritia");
    public string StateFile => Path.Combine(Data, "state.json");
    public string AccountFile => Path.Combine(Data, "account.json");
    public string SettingsFile => Path.Combine(Data, "settings.json");
    public string Logs => Path.Combine(Data, "Logs");
    public string AppLog => Path.Combine(Logs, "Torritia.log");
    public string WebView => Path.Combine(Data, "WebView2");
    public string Updates => Path.Combine(Data, "Updates");
    /// <summary>
    /// The worker's folder sits beside Data rather than inside it, and holds its script, log, name
    /// file and launchers.
    /// </summary>
    public string WorkerDest => Path.Combine(LocalAppData, "voice-chat-worker");
    public string WorkerScript => Path.Combine(WorkerDest, "scripts", "worker.py");
    public string WorkerLog => Path.Combine(WorkerDest, "worker.log");
    public string NameFile => Path.Combine(WorkerDest, "name");
    public string JoinLauncher => Path.Combine(WorkerDest, "run.ps1");
    public string JoinWslLauncher => Path.Combine(WorkerDest, "run-wsl.ps1");
    /// <summary>
    /// A command file in the roaming Startup folder, which Windows runs at each sign-in.
    /// </summary>
    public string JoinStartup => Path.Combine(RoamingAppData, "Microsoft", "Windows", "Start Menu", "Programs", "Startup", "voice-chat-worker.cmd");
    public string StartMenuShortcut => Path.Combine(RoamingAppData, "Microsoft", "Windows", "Start Menu", "Programs", "Torritia.lnk");
    public string LocalBin => Path.Combine(UserProfile, ".local", "bin");
}
