/*
 * Starts Torritia either as a one-shot command-line action or as the one tray copy for this user.
 * Switches return an exit code before any UI is set up. Otherwise, a copy that isn't installed
 * hands off to setup, and an installed one tries to claim a named mutex. The mutex owner runs
 * AppHost plus a background thread that serves a per-user pipe and posts each received line onto
 * the UI thread. Any later copy sends its link, "show" or "quit" through Forward, then exits.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Torritia;

/// One copy of Torritia runs per user: a second one hands its link (or a "show") to the first
/// over a pipe. Command-line switches do their work and exit.
internal static class Program
{
    /// What marks the running copies as one app.
    public static string AppMutex => "Local\\ai.obberia.torritia-windows.app" + Suffix;

    /// TORRITIA_HOME keeps a test copy apart from the one installed.
    internal static string Suffix =>
        Testing.Get("TORRITIA_HOME") is {} home
            ? "." + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(home)))[..8]
            : "";

    /// <summary>
    /// Built from the user's SID plus the TORRITIA_HOME suffix, which is the first 8 hex digits of
    /// that path's SHA-256. Two users, or two test homes, therefore each get their own pipe.
    /// </summary>
    private static string PipeName => "ai.obberia.torritia-windows.app." + WindowsIdentity.GetCurrent().User?.Value + Suffix;

    [System.STAThread]
    private static int Main(string[] args)
    {
        try
        {
            return Run(args);
        }
        catch (Exception e)
        {
            Log.Write("fatal: " + e);
            // Switches other than --background and --after-update come from a console, so a
            // failure there goes to stderr with exit code 1. A plain launch, or one with those two
            // switches, shows a message box instead.
            if (args.Length > 0 && args[0].StartsWith("--") && args[0] is not ("--background" or "--after-update"))
            {
                Cli.Err("torritia: " + e.Message);
                return 1;
            }
            MessageBox.Show(Lang.T("Torritia stopped: {0}", e.Message), Lang.T("Torritia"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static string Arg(string[] args, int i) => args.Length <= i ? "" : args[i];

    private static int Run(string[] args)
    {
        var p = new Paths();
        // Every case here returns before Ui(), so these switches open no window. Only
        // --uninstall-app sets up Windows Forms and the language first, because it shows dialogs.
        switch (args.Length > 0 ? args[0] : "")
        {
            case "--version":       Cli.Out($"Torritia for Windows {Build.Version} ({Build.Source}, {Build.DeployContent})"); return 0;
            case "--selftest":      return SelfTest.Run();
            case "--run-worker":    return Runner.Run(p);
            case "--status":        return Cli.Status();
            case "--sign-in":       return Cli.SignIn(Arg(args, 1), !Array.Exists(args, a => a == "--no-server"));
            case "--sign-out":      return Cli.Wait(() => new Core().SignOut());
            case "--disconnect":    return Cli.Wait(() => new Core().Disconnect(Array.Exists(args, a => a == "--force")));
            case "--uninstall":     return Cli.Wait(() => new Core().Uninstall(Array.Exists(args, a => a == "--force")));
            case "--uninstall-app": Ui(); UseLanguage(p); return UninstallApp(p, Array.Exists(args, a => a == "--quiet"));
            case "--check-update":  return Cli.CheckUpdate(Arg(args, 1), Arg(args, 2));
            case "--unpack":        Setup.Unpack(p); Setup.Register(p, first: false); BrowserExtension.Renew(p); return 0;
            case "--test-keep-token":
                // Returns 2 outside a testing build or when fewer than two values follow the
                // switch; the third value comes from standard input, trimmed.
                if (!Build.Testing || args.Length < 3) return 2;
                Credentials.Save(Arg(args, 1), Arg(args, 2), (Console.ReadLine() ?? "").Trim());
                return 0;
        }

        Ui();
        UseLanguage(p);
        // Takes the first argument with the torritia: scheme, in any letter case; it is null when
        // the launch carried no link.
        string? fromBrowser = Array.Find(args, a => a.StartsWith("torritia:", StringComparison.OrdinalIgnoreCase));

        // Not installed: setup runs first and takes the link along.
        if (!Setup.RunningInstalled(p) && !Testing.On("TORRITIA_ANYWHERE"))
            return SetupForm.Run(p, fromBrowser);

        // After an update, wait for the copy it replaced to exit.
        int after = Array.IndexOf(args, "--after-update");
        // A missing or non-numeric process id skips the wait; GetProcessById throws
        // ArgumentException when that process has already exited.
        if (after >= 0 && int.TryParse(Arg(args, after + 1), out int replaced))
        {
            try { using var old = Process.GetProcessById(replaced); old.WaitForExit(60000); }
            catch (ArgumentException) { }
        }

        // first is true only when this call created the mutex. The mutex stays owned until the
        // finally block disposes it, after the message loop ends.
        var mutex = new Mutex(initiallyOwned: true, AppMutex, out bool first);
        try
        {
            if (!first)
            {
                // A second copy started with --background exits silently. Otherwise it forwards
                // its link or asks for "show"; Forward's result is not checked, so the exit code
                // is 0 either way.
                if (!Array.Exists(args, a => a == "--background")) Forward(fromBrowser != null ? "url " + fromBrowser : "show");
                return 0;
            }
            if (after >= 0) Setup.Cleanup(p);

            var host = new AppHost(Array.Exists(args, a => a == "--background"));
            // Current is the WindowsFormsSynchronizationContext installed by Ui(), which is what
            // lets the pipe thread Post lines back to the UI thread.
            var ui = SynchronizationContext.Current!;
            new Thread(() => Listen(host, ui)) { IsBackground = true, Name = "torritia-pipe" }.Start();
            if (fromBrowser != null) host.HandleUrl(fromBrowser);
            Application.Run(host);
            GC.KeepAlive(mutex);
            return 0;
        }
        finally { mutex?.Dispose(); }
    }

    /// The Windows display language.
    public static string WindowsLanguage => System.Globalization.CultureInfo.CurrentUICulture.Name;

    internal static void UseLanguage(Paths p) => Lang.Use(Lang.Resolve(Settings.Load(p).Language, WindowsLanguage));

    private static void Ui()
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }

    private static void Listen(AppHost host, SynchronizationContext ui)
    {
        while (true)
        {
            try
            {
                // One instance, current user only. FirstPipeInstance makes creation fail when
                // another process already owns the name, and the catch then retries once a second.
                using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.FirstPipeInstance,
                    4096, 4096);
                pipe.WaitForConnection();
                var buffer = new byte[4096];
                int total = 0, read;
                // Reads until the sender closes its end or 4096 bytes arrive. Only the first line
                // is used, so an overlong message is cut and extra lines are dropped.
                while (total < buffer.Length
                    && (read = pipe.Read(buffer, total, buffer.Length - total)) > 0) total += read;
                string line = System.Text.Encoding.UTF8.GetString(buffer, 0, total).Split('\n')[0].Trim();
                if (line.Length > 0) ui.Post(_ => host.FromAnother(line), null);
            }
            catch (Exception e)
            {
                Log.Write("app: the pipe: " + e.Message);
                Thread.Sleep(1000);
            }
        }
    }

    /// Hands a line to the running copy; false when there is none to take it (it's gone,
    /// or it never came up).
    public static bool Forward(string line)
    {
        try
        {
            // Lets the running copy bring its window to the front.
            Native.AllowSetForegroundWindow(-1);
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out,
                PipeOptions.CurrentUserOnly, System.Security.Principal.TokenImpersonationLevel.Identification);
            // Waits up to 5 seconds for the listener; a timeout or a missing pipe lands in the
            // catch and returns false.
            pipe.Connect(5000);
            var bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            return true;
        }
        catch (Exception e)
        {
            Log.Write("app: couldn't reach the running Torritia: " + e.Message);
            return false;
        }
    }

    /// Removes Torritia from the PC: from the server first, or, when it can't be reached and
    /// the user agrees, from this PC only.
    private static int UninstallApp(Paths p, bool quiet)
    {
        if (!quiet && !Dialogs.Confirm(null, Lang.T("Uninstall Torritia?"),
                Strings.UninstallText(WorkerService.OtherInstall(p)), Lang.T("Uninstall"), danger: true))
            return 1;
        // The running copy is asked to quit first, and waited for up to 15 seconds.
        if (Mutex.TryOpenExisting(AppMutex, out var copy))
        {
            copy.Dispose();
            Forward("quit");
            // Polls every 200 ms and stops as soon as the mutex can no longer be opened, meaning
            // the running copy has exited. Uninstall goes on even if that copy is still there.
            for (int i = 0; i < 75 && Mutex.TryOpenExisting(AppMutex, out var still); i++)
            {
                still.Dispose();
                Thread.Sleep(200);
            }
        }
        var core = new Core(p);
        try
        {
            // Task.Run keeps the work off this thread's Windows Forms context, which GetResult
            // then blocks. Any exception from this attempt leads to the offer to uninstall locally
            // below.
            Task.Run(() => core.Uninstall(false)).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            if (!quiet && !Dialogs.Confirm(null, Lang.T("The server can't be reached"),
                    Strings.Short(e, 300) + "\n\n"
                    + Lang.T("Uninstall from this PC anyway? The server keeps it, offline, until you remove it in the app."),
                    Lang.T("Uninstall here"), danger: false))
                return 1;
            // This is the same forced call that --uninstall --force makes. A failure here isn't
            // caught, so it reaches Main, which prints it on stderr with exit code 1.
            Task.Run(() => core.Uninstall(true)).GetAwaiter().GetResult();
        }
        Setup.Unregister(p);
        Setup.RemoveAfterExit(p);
        return 0;
    }
}
