/*
 * Keeps the app running in the notification area and routes commands from the tray, the main
 * window's welcome page and the Settings and About panels into Core and Updater. It holds the
 * shared state those surfaces show: the worker's Phase, the Busy label of a running operation, the
 * sign-in in progress and why this PC couldn't be made a server. Draw and PushPanels redraw
 * everything from that state on the UI thread captured at construction. Three timers drive
 * background work: a phase refresh every 30 seconds, a one-shot first update check and periodic
 * checks after it. Setting stops a second long operation from starting, and InUse holds back a
 * ready update until nobody is using the app.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Forms;

namespace Torritia;

sealed class AppHost : ApplicationContext
{
    // Where the app's own pages (welcome, settings) are served from, inside its web views only.
    public const string Origin = "https://app.torritia.invalid";
    readonly Tray tray;
    AppWindow? main;
    SettingsForm? settings;
    SettingsForm? about;
    /// <summary>
    /// Captured at construction; Post compares the current context against it to decide whether to
    /// run inline or post.
    /// </summary>
    readonly SynchronizationContext ui;
    /// <summary>
    /// Non-null only while SignIn runs; Setting, the welcome page's stop button and Quit read it.
    /// </summary>
    CancellationTokenSource? signingIn;
    /// <summary>
    /// The running sign-in, kept so the welcome page's "openAgain" can reopen its address; cleared
    /// when SignIn ends.
    /// </summary>
    DeviceSignIn? flow;
    /// <summary>
    /// Replaced at the start of each sign-in, so a way-back address left from an earlier attempt is
    /// never read by a new one.
    /// </summary>
    Channel<string> returns = Channel.CreateUnbounded<string>();
    /// <summary>
    /// The four welcome fields hold what Welcome last set, so WelcomeState gives a page that loads
    /// later the same view.
    /// </summary>
    string? welcomeBusy;
    string? welcomeError;
    bool welcomeWaiting;
    bool welcomePairing;
    /// <summary>
    /// Label of the running operation; while it is non-null, Setting is true and RefreshSoon leaves
    /// Phase as it is.
    /// </summary>
    public string? Busy { get; private set; }
    /// <summary>
    /// Set once by Quit; it stops a second Quit and any idle install from then on.
    /// </summary>
    public bool Quitting { get; private set; }
    public Phase Phase { get; private set; } = new Phase.NotPaired();
    // Why this PC couldn't be made a server, kept in the settings file too.
    (int Code, string Reason)? notServer;
    /// <summary>
    /// Text read from the settings file, kept only when no code and reason pair was saved; every
    /// change through KeepNotServer clears it.
    /// </summary>
    string? notServerSaid;
    public readonly Core Core = new();
    /// <summary>
    /// Phase refresh every 30 seconds.
    /// </summary>
    readonly System.Windows.Forms.Timer refresh = new() { Interval = 30000 };
    /// <summary>
    /// One-shot: its Tick stops it before the first update check.
    /// </summary>
    readonly System.Windows.Forms.Timer firstCheck = new() { Interval = 20000 };
    readonly System.Windows.Forms.Timer everyCheck = new() { Interval = (int)Updater.Every.TotalMilliseconds };
    /// <summary>
    /// Guard so a RefreshSoon that starts while another awaits returns at once.
    /// </summary>
    bool refreshing;
    public readonly Updater Updater;

    /// <summary>
    /// Set when the main window shows, cleared only by WindowClosed; it counts toward InUse.
    /// </summary>
    bool windowOpen;

    public AppHost(bool background)
    {
        // Falls back to a new Windows Forms context when none is current yet.
        ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        var s = Settings.Load(Core.Paths);
        // A reason saved without a status becomes code 0.
        notServer = s.NotServerReason is { } why ? (s.NotServerStatus ?? 0, why) : null;
        notServerSaid = notServer is null ? s.NotServerWhy : null;
        // The updater asks through these callbacks whether anyone uses the app and whether a call
        // is live, and relaunches through RelaunchAndQuit after an install.
        Updater = new Updater(Core) { NobodyInIt = () => !InUse, Capturing = () => (main?.LiveTracks ?? 0) > 0,
            Relaunch = args => RelaunchAndQuit(args) };
        Updater.Changed += Draw;
        tray = new Tray(this);
        refresh.Tick += (_, __) => RefreshSoon();
        refresh.Start();
        firstCheck.Tick += (_, __) => { firstCheck.Stop(); Updater.Check(false); };
        firstCheck.Start();
        everyCheck.Tick += (_, __) => Updater.Check(false);
        everyCheck.Start();
        // Reads the phase once now instead of waiting 30 seconds for the first tick.
        RefreshSoon();
        // Started in the background, only the tray shows.
        if (!background) ShowMain();
    }

    // Someone's looking or something's under way: the window, a call, a change, or one of the panels (Settings, About).
    public bool InUse =>
        windowOpen || (main?.LiveTracks ?? 0) > 0 || Setting || (settings != null && !settings.IsDisposed && settings.Visible) || (about != null && !about.IsDisposed && about.Visible);

    /// <summary>
    /// RunSessions, RestartWorker, Disconnect and Uninstall each return early while this is true.
    /// </summary>
    public bool Setting => Busy != null || signingIn != null;

    /// <summary>
    /// Called after each refresh, when the window closes and when capture changes, so a ready
    /// update goes in at the first moment nothing is in use.
    /// </summary>
    void InstallIfIdle() { if (!Quitting && Updater.Phase.Kind == UpdateKind.Ready && !InUse) _ = Updater.Install(true, true); }

    // Draws the tray and the panels, on the UI thread.
    void Draw() => Post(() => { tray.Draw(Phase, Busy); PushPanels(); });
    // What dialogs should stand above.
    IWin32Window? Front => Form.ActiveForm is { Visible: true } f ? f : main is { Visible: true } ? main : (settings is { IsDisposed: false, Visible: true } ? settings : main);
    /// <summary>
    /// Lets callers on any thread reach the controls: on the UI thread the action runs inline,
    /// elsewhere it is posted.
    /// </summary>
    void Post(Action a) { if (SynchronizationContext.Current != ui) ui.Post(_ => a(), null); else a(); }

    /// <summary>
    /// As an async void method its failures are caught and logged here, since no caller awaits it.
    /// </summary>
    public async void RefreshSoon()
    {
        if (refreshing) return;
        refreshing = true;
        try
        {
            // A tick that comes while the last read is still awaiting returns at the guard above,
            // so reads never overlap.
            var p = await Core.PhaseNow();
            // A worker that's still starting doesn't replace the Connecting phase set after pairing.
            if (Busy == null && !(Phase is Phase.Connecting && p is Phase.Offline { Starting: true })) Phase = p;
            // Any of these phases means this PC is a server, so a kept reason why it isn't is
            // cleared.
            if (p is Phase.Connected || p is Phase.Offline || p is Phase.Connecting) KeepNotServer(null);
            Draw();
            InstallIfIdle();
        }
        catch (Exception e) { Log.Write("app: refresh: " + e.Message); }
        finally { refreshing = false; }
    }

    AppWindow Main()
    {
        if (main == null || main.IsDisposed)
        {
            main = new AppWindow(this);
            // The handler only sets windowOpen; hiding the window doesn't clear it, WindowClosed
            // does.
            main.VisibleChanged += (_, __) => { if (main.Visible) windowOpen = true; };
        }
        return main;
    }

    public void ShowMain(string? route = null)
    {
        // windowOpen is set here too, because a window that is already visible raises no
        // VisibleChanged.
        main = Main(); main.Bring(); windowOpen = true;
        OpenWindowContent(route);
    }

    // The server's page when signed in, else the welcome page. The route is where the server's page lands.
    public async void OpenWindowContent(string? route = null)
    {
        var m = Main();
        var acc = Core.Account;
        // An account alone isn't enough: its token must load too.
        if (acc is { } && acc.LoadToken() is { })
        {
            // The page is reloaded only when another page is showing or a route is asked for.
            if (!m.ShowingWeb(acc.Server) || route != null) await m.OpenWeb(acc.Server, route);
        }
        else
        {
            m.ShowWelcome(WelcomeState());
        }
    }

    public void WindowClosed()
    {
        windowOpen = false;
        // Said once: the app stays in the notification area.
        var s = Settings.Load(Core.Paths);
        if (!s.TrayHintShown)
        {
            tray.Balloon(Lang.T("Torritia is still here"), Lang.T("In the notification area: a click opens it again. Quit is in its menu."));
            s.TrayHintShown = true;
            s.Save(Core.Paths);
        }
        InstallIfIdle();
    }

    public void CaptureChanged() => InstallIfIdle();

    // The welcome page's data: what to show now.
    internal object WelcomeState()
    {
        var problem = Core.CantRunSessions();
        // A paired PC has a name in State, which turns the reason line into "one of your servers
        // already".
        var already = Core.State?.Name != null;
        return new
        {
            page = "state",
            current = ServerAddress.Host(Core.Server),
            can = problem == null,
            why = already ? Lang.T("This PC is one of your servers already.") : problem,
            busy = welcomeBusy, error = welcomeError, waiting = welcomeWaiting,
            stop = signingIn is { } && welcomeBusy != null ? welcomePairing ? Lang.T("Go on without running sessions here") : Lang.T("Cancel") : null,
        };
    }

    /// <summary>
    /// Every field is set on each call, so Welcome() with no arguments clears a shown error and
    /// busy line.
    /// </summary>
    void Welcome(string? busy = null, string? error = null, bool waiting = false, bool pairing = false) { welcomePairing = pairing; welcomeBusy = busy; welcomeError = error; welcomeWaiting = waiting; main?.PostWelcome(WelcomeState()); }

    public void OnWelcome(string cmd, JsonElement m)
    {
        switch (cmd)
        {
            case "signIn":
                // Only a JSON true counts; a missing or other value means sign in without running
                // sessions.
                var runSessions = m.TryGetProperty("runSessions", out var rs) && rs.ValueKind == JsonValueKind.True;
                SignIn(runSessions);
                break;
            case "openAgain":
                // Does nothing when no sign-in runs or its address isn't known yet.
                if (flow?.Url is Uri u) OpenBrowser(u);
                break;
            case "cancel":
                signingIn?.Cancel();
                break;
            case "server":
                var v = m.TryGetProperty("value", out var val) ? val.GetString() : null;
                // Normalize yields null for an address it can't accept; Core.Server is then left
                // unchanged and the typed value shows in the error.
                var addr = ServerAddress.Normalize(v, Core.AnyHttp);
                if (addr == null) { Welcome(error: Lang.T("Not a Torritia server's address: {0}", v)); break; }
                Core.Server = addr; Welcome();
                break;
        }
    }

    static void OpenBrowser(Uri url)
    {
        // Shell execution hands the address to the default browser; a failure is only logged.
        try { Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) { Log.Write("app: couldn't open the browser: " + e.Message); }
    }

    // The browser does the sign-in, then comes back through torritia://signed-in; HandleUrl passes that
    // to the waiting flow.
    public async void SignIn(bool runSessions)
    {
        // A second sign-in while one runs is ignored.
        if (signingIn != null) return;
        var server = Core.Server;   // this window's, even if Server moves before the way back
        signingIn = new CancellationTokenSource(); returns = Channel.CreateUnbounded<string>();
        Welcome(Lang.T("Starting…"));
        try
        {
            flow = new DeviceSignIn(server, "windows-" + Core.ClientId);
            // The flow opens the browser itself, reads way-back addresses from the channel
            // HandleUrl writes to, and reports progress lines, which reach the page on the UI
            // thread; the waiting line also sets the waiting flag.
            var signed = await flow.Run(u => { OpenBrowser(u); return Task.CompletedTask; }, returns.Reader,
                t => Post(() => Welcome(t, waiting: t == DeviceSignIn.WaitingLine)), signingIn.Token);
            // Kept against the server captured above, not the one Core holds now.
            var acc = Core.KeepSignIn(signed, server);
            string? trouble = null; bool paired = false;
            if (runSessions)
            {
                // A cancel during pairing is caught here only, so the sign-in is kept and the PC
                // just isn't made a server; any other failure is kept as the reason.
                try { Welcome(Lang.T("Connecting this PC…"), pairing: true); var p = await Core.PairWithDevice(acc, t => Post(() => Welcome(t, pairing: true)), signingIn.Token);
                    Phase = new Phase.Connecting(Lang.T("Connected as {0}: starting…", p.Name));
                    paired = true; KeepNotServer(null); }
                catch (OperationCanceledException) { }
                catch (Exception e) { trouble = Strings.Short(e, 300); KeepNotServer(e); }
            }
            // The welcome state is reset and the window shown before any dialog, so the dialog has
            // a window to stand above.
            Welcome();
            ShowMain();
            RefreshSoon();
            // The install offer is made only when pairing succeeded and the tool isn't found.
            if (trouble != null) Dialogs.Note(Front!, Lang.T("Signed in, but this PC isn't a server yet"), trouble, alert: true);
            else if (paired && !WorkerService.ClaudeInstalled(Core.Paths))
                AskClaude();
        }
        catch (OperationCanceledException) { Welcome(); }
        catch (Exception e) { Welcome(error: Strings.Short(e, 300)); }
        finally { signingIn?.Dispose(); signingIn = null; flow = null; }
    }

    // A sign-in's way back: what can't be taken apart is refused.
    public void HandleUrl(string url)
    {
        // Anything the parser rejects is dropped without a trace.
        if (SignInReturn.Parse(url) == null) return;   // not the way back's scheme
        // With no sign-in waiting the address is still written; the next SignIn replaces the
        // channel, so it is never read.
        if (signingIn == null) Log.Write("app: a sign-in's way back came with no sign-in waiting");
        // The unbounded channel takes the write without waiting.
        returns.Writer.TryWrite(url);
        ShowMain();
    }

    // Signed out: the window's data cleared, then back to the welcome page saying why.
    public async void SignedOut(string why)
    {
        // The busy line shows before the slow steps; the window's data is cleared before Core
        // signs out, then the kept reason is cleared and the why shows as the error.
        Welcome(Lang.T("Signing out…"));
        var w = Main(); w.ShowWelcome(WelcomeState());
        await w.ClearData();
        await Core.SignOut();
        KeepNotServer(null);
        Welcome(error: why);
        RefreshSoon();
    }

    // The tray's Sign out: asks first, then signs out through the window.
    public void SignOutFromMenu()
    {
        // With no account there is nothing to sign out of.
        if (Core.Account == null) return;
        if (!Dialogs.Confirm(Front!, Lang.T("Sign out of Torritia?"), Lang.T("This app forgets your sign-in here. This PC stays one of your servers (Run sessions on this PC, in Torritia's Settings, takes it off)."), Lang.T("Sign out"), false)) return;
        ShowMain(); SignedOut(null);
    }

    // "Run sessions here": makes this PC one of the account's servers.
    public async void RunSessions()
    {
        if (Setting) return;
        var acc = Core.Account;
        // Without an account the window opens so the user can sign in first.
        if (acc == null) { ShowMain(); return; }
        Busy = Lang.T("Connecting this PC…"); Draw();
        try
        {
            // Progress lines replace the Busy label on the UI thread as pairing goes on.
            var paired = await Core.PairWithDevice(acc, t => Post(() => { Busy = t; Draw(); }));
            Busy = null;
            Phase = new Phase.Connecting(Lang.T("Connected as {0}: starting…", paired.Name)); KeepNotServer(null); Draw();
            // Read back after three seconds; until then Phase stays Connecting.
            await Task.Delay(3000);   // give the worker a moment before reading it back
            RefreshSoon();
        }
        catch (ServerError se) when (se.Status == 401) { Busy = null; SignedOut(Lang.T("This PC's sign-in was removed. Sign in again.")); }
        catch (Exception e) { Busy = null; KeepNotServer(e); Draw(); Dialogs.Note(Front!, Lang.T("Couldn't make this PC a server"), Strings.Short(e, 300), alert: true); }
    }

    // Keeps why this PC couldn't be made a server, in memory and in the settings file; null clears it.
    void KeepNotServer(Exception? e)
    {
        // An AggregateException is unwrapped to find a server status; the reason text still comes
        // from the outer exception.
        var inner = e is AggregateException { InnerException: { } i } ? i : e;
        (int Code, string Reason)? nowBlocked = e == null ? null : ((inner as ServerError)?.Status ?? 0, Strings.Short(e, 300));
        // Example: the same 403 failure twice writes the settings file once, unless a saved text
        // still waits to be cleared.
        if (Equals(notServer, nowBlocked) && notServerSaid == null) return;
        notServer = nowBlocked; notServerSaid = null;
        var s = Settings.Load(Core.Paths);
        // Clearing also writes nulls, so a later start finds no reason.
        s.NotServerStatus = nowBlocked?.Code; s.NotServerReason = nowBlocked?.Reason; s.NotServerWhy = null; s.Save(Core.Paths);
    }

    public async void RestartWorker()
    {
        if (Setting) return;
        Busy = Lang.T("Restarting the worker…"); Draw();
        // Run on a pool thread so the UI isn't held while the runner restarts.
        await Task.Run(() => WorkerService.RestartRunner(Core.Paths, Core.Executable));
        Busy = null; Draw();
        // Waits three seconds before reading the phase, for the worker to come back.
        await Task.Delay(3000);
        RefreshSoon();
    }

    // Opens the worker's log in Notepad, created empty if there's none yet.
    public void ShowLog()
    {
        var log = Core.Paths.WorkerLog;
        // Written empty when missing, so there is a file for Notepad to open.
        if (!File.Exists(log)) File.WriteAllText(log, "");
        // ArgumentList with no shell passes the path as one argument, spaces and all.
        var psi = new ProcessStartInfo("notepad.exe") { UseShellExecute = false };
        psi.ArgumentList.Add(log);
        Process.Start(psi)?.Dispose();
    }

    // Disconnected: this PC is taken off the account's servers and its worker stops.
    public void Disconnect()
    {
        if (Setting) return;
        // Named after the paired PC when State has a name.
        var who = Core.State?.Name ?? Lang.T("this PC");
        if (!Dialogs.Confirm(Front!, Lang.T("Disconnect {0}?", who), Lang.T("It's removed from your Servers and its worker stops. Claude sessions already running keep running until you sign out of Windows; nothing on this PC is deleted. You stay signed in to Torritia."), Lang.T("Disconnect"), false)) return;
        // Run first asks the server (force false), then offers to do it on this PC alone.
        Run(Lang.T("Disconnecting…"), force => Core.Disconnect(force), uninstalling: false);
    }

    public void Uninstall()
    {
        if (Setting) return;
        if (!Dialogs.Confirm(Front!, Lang.T("Uninstall Torritia?"), Strings.UninstallText(Core.OtherInstall), Lang.T("Uninstall"), danger: true)) return;
        Run(Lang.T("Uninstalling…"), force => Core.Uninstall(force), uninstalling: true);
    }

    // Tries with the server first; when that fails, asks before doing it on this PC alone.
    async void Run(string what, Func<bool, Task> body, bool uninstalling)
    {
        Busy = what; Draw();
        try
        {
            await body(false);
        }
        catch (Exception e)
        {
            if (!Dialogs.Confirm(Front!, Lang.T("The server can't be reached"), Strings.Short(e, 300) + "\n\n" + Lang.T("Do it on this PC anyway? The server keeps it, offline, until you remove it in the app."), Lang.T("Do it here"), danger: false))
            {
                // Declined: the busy label goes and the phase is read again, with nothing changed.
                Busy = null; RefreshSoon(); return;
            }
            try { await body(true); } catch (Exception e2) { Dialogs.Note(Front!, Lang.T("That didn't work"), Strings.Short(e2, 300), alert: true); Busy = null; RefreshSoon(); return; }
        }
        Busy = null;
        // Uninstall ends here: the window's data is cleared, registration removed, the install
        // tree marked for removal when running from it, then the app quits without installing an
        // update.
        if (uninstalling)
        {
            if (main != null) await main.ClearData();
            Setup.Unregister(Core.Paths);
            if (Setup.RunningInstalled(Core.Paths)) Setup.RemoveAfterExit(Core.Paths);
            Quit(false);   // the install tree's going away
        }
        else RefreshSoon();
    }

    public void InstallClaude()
    {
        if (!Dialogs.Confirm(Front!, Lang.T("Install Claude Code?"), Lang.T("Torritia's sessions on this PC run Claude Code for Windows. Its own installer (from claude.ai) runs in a window you can watch; then sign in to Claude there."), Lang.T("Install"), danger: false)) return;
        StartClaudeInstaller();
    }

    // Offered once this PC is a server without Claude Code.
    void AskClaude()
    {
        if (Dialogs.Confirm(Front!, Strings.ServerWithoutClaudeTitle, Strings.ServerWithoutClaudeText, Lang.T("Install"), false, Lang.T("Not now")))
            StartClaudeInstaller();
    }

    void StartClaudeInstaller()
    {
        // Shell execution opens a visible console; NoExit keeps it open after the installer script
        // it downloads and runs has finished.
        var psi = new ProcessStartInfo("powershell.exe") { UseShellExecute = true };
        psi.ArgumentList.Add("-NoProfile"); psi.ArgumentList.Add("-ExecutionPolicy"); psi.ArgumentList.Add("Bypass");
        psi.ArgumentList.Add("-NoExit"); psi.ArgumentList.Add("-Command"); psi.ArgumentList.Add("irm https://claude.ai/install.ps1 | iex");
        try { Process.Start(psi)?.Dispose(); }
        catch (Exception e) { Dialogs.Note(Front!, Lang.T("Couldn't start it"), e.Message, alert: true); }
    }

    /// <summary>
    /// Git's download page for Windows, opened outside the app.
    /// </summary>
    public void GetGit() => AppWindow.OpenExternal("https://git-scm.com/download/win");

    public void ApplyUpdate() => ApplyUpdate(ask: true);

    // A manual update opens the download page; a ready one restarts into it, never during a call.
    void ApplyUpdate(bool ask)
    {
        var p = Updater.Phase;
        // A copy that can't update itself only offers the download page; without asking, it opens
        // straight away.
        if (p.Kind == UpdateKind.Manual)
        {
            if (!ask || Dialogs.Confirm(Front!, Lang.T("Torritia {0} is out", p.Version!), Lang.T("{0}: download it and open it to install.", Strings.Capital(Updater.CantUpdateHere() ?? Lang.T("this copy can't update itself"))), Lang.T("Download"), danger: false))
                AppWindow.OpenExternal(Updater.Server + "/download/windows");
            return;
        }
        if (p.Kind != UpdateKind.Ready) return;
        // While capturing nothing is installed, even when asking is off; the update waits for the
        // call to end.
        if (Updater.Capturing())
            Dialogs.Note(Front!, Lang.T("Torritia {0} is ready", p.Version!), Lang.T("It goes in when your call ends: Torritia never restarts while the microphone or the camera is in use."), alert: false);
        else if (!ask || Dialogs.Confirm(Front!, Lang.T("Torritia {0} is ready", p.Version!), Lang.T("Restart Torritia to use it. Your sessions keep running."), Lang.T("Restart now"), danger: false))
            _ = Updater.Install(true, false);
    }

    // Saves the language choice and relabels what's open.
    public void SetLanguage(string told)
    {
        // The choice is written only when it changed.
        var l = Lang.Choice(told);
        var s = Settings.Load(Core.Paths);
        if (s.Language != l) { s.Language = l; s.Save(Core.Paths); }
        // When Lang.Use reports false, nothing is relabeled or logged.
        if (!Lang.Use(Lang.Resolve(l, Program.WindowsLanguage))) return;
        Log.Write($"app: its own words in {Lang.Code} now (the choice: {l})");
        if (main != null && !main.IsDisposed) main.Retitle();
        if (settings != null && !settings.IsDisposed) settings.Relabel();
        if (about != null && !about.IsDisposed) about.Relabel();
        Draw(); RefreshSoon();
    }

    /// <summary>
    /// Panel returns the form or null, so each field follows what is open.
    /// </summary>
    public void ShowSettings() => settings = Panel(settings, false);
    public void About() => about = Panel(about, true);

    // The Settings and About panels run on WebView2; without its runtime the main window opens instead.
    SettingsForm? Panel(SettingsForm? f, bool about)
    {
        // An open panel gets fresh state and is raised rather than opened twice.
        if (f is { } && !f.IsDisposed) { f.Post(PanelState()); f.Bring(); return f; }
        // Returns null, which clears the field the caller assigns.
        if (!WebViewRuntime.Available()) { ShowMain(); return null; }
        f = new SettingsForm(this, about);
        f.Show(); f.Bring();
        // Init comes after Show, once the form exists on screen.
        f.Init();
        RefreshSoon();
        return f;
    }

    // The panels are drawn from the same data, so what they show keeps in step with the tray.
    void PushPanels()
    {
        // No open panel, so the state isn't built at all.
        if ((settings == null || settings.IsDisposed) && (about == null || about.IsDisposed)) return;
        var state = PanelState();
        if (settings is { IsDisposed: false }) settings.Post(state);
        if (about is { IsDisposed: false }) about.Post(state);
    }

    // What both panels show: labels, states and the buttons.
    public object PanelState()
    {
        var up = Updater.Phase;
        var where = ServerAddress.Host(Updater.Server);
        // Nothing newer than this build is known.
        var latest = Updater.Latest?.Version;
        // True when no newer version is known: none was found, or the latest is not above this
        // build.
        var beenApplied = latest == null || Versions.Compare(latest, Build.Version) <= 0;
        // Each update state picks a status, a detail line, a badge and the button the panel shows;
        // any kind not listed shows the version and the check interval.
        var (status, detail, badge, button) = up.Kind switch
        {
            UpdateKind.Checking => (Lang.T("Checking for updates…"), Lang.T("Asking {0}.", where), (string?)null, (string?)null),
            UpdateKind.Downloading => (Lang.T("Downloading Torritia {0}…", up.Version!), Lang.T("It goes in when Torritia's window is closed."), (string?)null, (string?)null),
            UpdateKind.Ready => (Lang.T("Torritia {0} is ready", up.Version!),
                Updater.Capturing() ? Lang.T("It goes in when your call ends.") : Lang.T("Restart to use it; your sessions keep running."),
                "ok", "restart"),
            UpdateKind.Manual => (Lang.T("Torritia {0} is out", up.Version!), Lang.T("{0}, so it can't update itself: download it.", Strings.Capital(Updater.CantUpdateHere() ?? Lang.T("this copy can't update itself"))), "busy", "download"),
            UpdateKind.Failed => (Lang.T("Couldn't update"), up.Why ?? "", "alert", "retry"),
            UpdateKind.Current => (Lang.T("Up to date"), beenApplied ? Lang.T("Torritia {0} is the newest.", Build.Version) : Lang.T("Torritia {0}.", Build.Version), (string?)null, "check"),
            _ => (Lang.T("Torritia {0}", Build.Version), Lang.T("It looks for updates every 4 hours."), (string?)null, "check"),
        };
        // Connected, Offline and Connecting all count as this PC running sessions.
        var runs = Phase is Phase.Connected || Phase is Phase.Offline or Phase.Connecting;
        var acc = Core.Account;
        var signedIn = acc?.LoadToken() != null;
        // The reason the toggle can't turn on, null when running. Example: not running and signed
        // out with no other problem gives "Sign in first."; a server joined by a command is left
        // alone.
        var can = runs ? null : (Phase is Phase.OtherInstall ? Lang.T("A server joined with a command runs here: it's left as it is.") : Core.CantRunSessions() ?? (signedIn ? null : Lang.T("Sign in first.")));
        // Something is on the way or running, so the panel shows the live label rather than a
        // reason.
        var wait = can == null && (Busy != null || runs || Phase is Phase.Removed or Phase.Offline);
        // Busy wins over the phase; Offline and Removed both show as busy.
        var badgeIs = Busy != null ? "busy" : Phase is Phase.Connected ? "ok" : Phase is Phase.Offline or Phase.Removed ? "busy" : "";
        // The kept reason shows only when nothing else explains the state.
        var why = can != null || wait ? null : notServer is { } ns ? Strings.NotServerWhy(ns.Code, ns.Reason) : notServerSaid;
        // Missing tools are reported only while this PC runs sessions.
        var noService = runs ? Strings.MissingTool(!WorkerService.ClaudeInstalled(Core.Paths), !WorkerService.GitInstalled()) : null;
        return new
        {
            page = "settings",
            current = Build.Version,
            version = Build.Source[..8],
            update = new { status, detail, badge, button, busy = up.Kind is UpdateKind.Checking or UpdateKind.Downloading },
            openAtLogin = Setup.OpenAtLogin(),
            run = new
            {
                on = runs,
                busy = Busy != null,
                canToggle = !Setting && (runs || can == null),
                runState = can ?? (wait ? Busy ?? Phase.Line : why ?? Lang.T("Make it one of your servers: start sessions on it.")),
                badge = wait ? badgeIs : (why != null ? "alert" : null),
                runLabel = Busy ?? Phase.Line,
                labelBadge = badgeIs,
                noService = noService == null ? null : new { title = noService.Title, note = noService.Note, command = noService.Cmd, button = noService.Button },
            },
            signedIn = signedIn ? new { name = acc!.Name, server = ServerAddress.Host(acc.Server) } : null,
            browser = BrowserExtension.State(Core.Paths),
            setting = Setting,
        };
    }

    // The commands the panels post back.
    public void OnSettings(string cmd, JsonElement m)
    {
        // Read once for the commands that take an on value; a missing one means off.
        var on = m.TryGetProperty("on", out var v) && v.ValueKind == JsonValueKind.True;
        switch (cmd)
        {
            case "update":
                // The same button installs or downloads a known update without asking, else checks
                // now.
                if (Updater.Phase.Kind is UpdateKind.Ready or UpdateKind.Manual) ApplyUpdate(ask: false); else Updater.Check(true);
                break;
            case "openAtLogin":
                Setup.SetOpenAtLogin(Core.Paths, on);
                break;
            case "runSessions":
                // The toggle acts only when it differs from whether this PC runs sessions now.
                var wants = Phase is Phase.Connected || Phase is Phase.Offline or Phase.Connecting;
                if (on && !wants) RunSessions(); else if (!on && wants) Disconnect();
                break;
            case "restartWorker": RestartWorker(); break;
            case "installClaude": InstallClaude(); break;
            case "getGit": GetGit(); break;
            case "log": ShowLog(); break;
            case "signIn": ShowMain(); break;
            case "signOut": SignOutFromMenu(); break;
            case "torritiaSettings":
                if (Core.Account != null) ShowMain("#/settings");
                break;
            case "ack": Acknowledgements(); break;
            case "obberia": AppWindow.OpenExternal("https://studio.example"); break;
            // The browser extension, set up from this PC and then loaded by hand.
            case "extensionEdge":
            case "extensionChrome":
                // Any command other than the Chrome one means Edge.
                var branded = cmd == "extensionChrome" ? "chrome" : "edge";
                var why = BrowserExtension.SetUp(Core.Paths, branded);
                // SetUp returns a reason when it fails, null when the folder is ready.
                if (why != null) Dialogs.Note(Front!, Lang.T("Couldn't set it up"), why, alert: true);
                else Dialogs.Note(Front!, Lang.T("Load it in {0}", branded == "chrome" ? "Chrome" : "Edge"), Lang.T("In the extensions page that opened: turn on Developer mode, choose Load unpacked, and pick the folder that's open in File Explorer ({0}). Then pin Torritia's button, and press it (or Alt+Shift+T) on a sign-in page.", BrowserExtension.Folder(Core.Paths)), alert: false);
                break;
            case "helloPasskey":
                // the server's own page that keeps passkeys, only when signed in
                if (Core.Account != null) ShowMain("#/secrets");
                break;
            case "uninstall":
                if (!Setting) Uninstall();
                break;
        }
        // Panels are redrawn after every command, unknown ones too.
        PushPanels();
    }
    public void Acknowledgements()
    {
        // Opened only when the file ships with the install.
        var thanks = Path.Combine(Core.Paths.InstallDir, "Acknowledgements.txt");
        if (File.Exists(thanks))
        {
            var psi = new ProcessStartInfo("notepad.exe") { UseShellExecute = false };
            psi.ArgumentList.Add(thanks);
            Process.Start(psi)?.Dispose();
        }
    }

    public void Quit() => Quit(installUpdate: true);

    // Quitting with a downloaded update here installs it first.
    async void Quit(bool installUpdate)
    {
        // Runs once; later calls return at once.
        if (Quitting) return;
        Quitting = true;
        // Cancelling stops a waiting sign-in before the windows close.
        signingIn?.Cancel();
        // The install is awaited, so the windows close only after it finishes.
        if (installUpdate && Updater.Phase.Kind == UpdateKind.Ready) await Updater.Install(false, false);
        tray.Dispose();
        settings?.Close();
        about?.Close();
        main?.Close();
        // Ends the message loop this context runs, which ends the app.
        ExitThread();
    }

    // The updater put the new build in: Torritia starts up again from the install's own Torritia.exe
    // and gets out of its way. The original arguments ride along.
    void RelaunchAndQuit(string[] args)
    {
        try
        {
            // Started from the installed executable with the same arguments; a failure is logged
            // and the app still quits.
            var psi = new ProcessStartInfo(Core.Paths.InstalledExe) { UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            Process.Start(psi)?.Dispose();
        }
        catch (Exception e) { Log.Write("updater: couldn't open the new Torritia: " + e.Message); }
        Quit(false);
    }

    /// <summary>
    /// Lines from another instance: "show", "url " with an address, or "quit"; anything else is
    /// ignored.
    /// </summary>
    public void FromAnother(string line)
    {
        if (line == "show") ShowMain();
        else if (line.StartsWith("url ")) HandleUrl(line[4..]);
        else if (line == "quit") Quit(installUpdate: false);
    }
}
