using System.Text.Json;
using System.Text.Json.Nodes;

namespace Torritia;

/// <summary>The business logic shared by sessions (<see cref="Local"/>) and
/// the UI (<see cref="Window"/>): the server address, device credentials,
/// the PC-as-a-worker lifecycle.</summary>
internal sealed class Core(Paths? paths = null, string? executable = null)
{
    public readonly Paths Paths = paths ?? new();
    public readonly string Executable = executable ?? Environment.ProcessPath ?? "Torritia.exe";

    public State? State => State.Load(Paths);
    public Account? Account => Account.Load(Paths);
    public string Server
    {
        get => State?.Server ?? Account?.Server
            ?? ServerAddress.Normalize(Settings.Load(Paths).Server, AnyHttp) ?? "https://service.example";
        set
        {
            var s = Settings.Load(Paths);
            s.Server = value;
            s.Save(Paths);
        }
    }

    /// <summary>Whether the server address may be http:// of any host – a
    /// testing switch, off unless set.</summary>
    public static bool AnyHttp => Testing.On("TORRITIA_ANY_HTTP");

    public string ClientId
    {
        get
        {
            var s = Settings.Load(Paths);
            if (string.IsNullOrEmpty(s.Client))
            {
                s.Client = Guid.NewGuid().ToString();
                s.Save(Paths);
            }
            return s.Client;
        }
    }

    /// <summary>Stores the server's sign-in answer. The account's token is
    /// the DEVICE token: the one the server deletes when this device is
    /// forgotten (see <see cref="SignOut"/>).</summary>
    public Account KeepSignIn(SignedIn s, string server)
    {
        Credentials.Save("device", server, s.Token);

        var acc = new Account(server, s.DeviceId, s.Name, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        acc.Save(Paths);
        return acc;
    }

    /// <summary>Tells the server to forget this device, and drops the sign-in.
    /// If the server can't be reached, the local account is dropped anyway.</summary>
    public async Task SignOut()
    {
        var acc = Account;
        if (acc is null) return;
        var token = acc.LoadToken();
        if (token is not null)
        {
            try { await new ServerApi(acc.Server).LeaveDevice(token, acc.DeviceId); }
            catch (ServerError e) { Log.Write("sign out: the server: " + e.Message); }
        }
        Credentials.Delete("device", acc.Server);
        Account.Remove(Paths);
    }

    // ---- the PC-as-a-worker state -- see WorkerService for the machinery ----

    /// <summary>Set by <see cref="OtherInstallNow"/>: whether another install
    /// holds this PC's worker token (see <see cref="WorkerService.OtherInstall"/>
    /// for how that's known).</summary>
    public string? OtherInstall { get; private set; }

    /// <summary>Refreshes <see cref="OtherInstall"/>, off the calling thread.</summary>
    public async Task<string?> OtherInstallNow() =>
        OtherInstall = await Task.Run(() => WorkerService.OtherInstall(Paths));

    /// <summary>Why this PC can't run voice chat sessions, or <c>null</c>
    /// when it can. Refused when another install holds this PC's worker
    /// token (<see cref="OtherInstallNow"/> must have been asked just
    /// before), when this copy isn't the installed one, or when the PC is
    /// one of the account's servers already.</summary>
    public string? CantRunSessions()
    {
        if (OtherInstall is { } name)
            return Lang.T("This PC is a server already ({0}), joined with a command.", name);
        if (!Setup.RunningInstalled(Paths) && !Testing.On("TORRITIA_ANYWHERE"))
            return Lang.T("Install Torritia first, to run sessions on this PC.");
        if (State?.Name is not null)
            return Lang.T("This PC is one of your servers already.");
        return null;
    }

    /// <summary>Registers this PC with the account's server (under the
    /// account's device token), then makes it a worker: runner script,
    /// name, service, runner started. Refused if another install holds
    /// this PC's worker token (see <see cref="WorkerService.OtherInstall"/>),
    /// and rolled back if any of it fails, so a failed pairing never leaves
    /// the PC half-registered.</summary>
    public async Task<Paired> PairWithDevice(
        Account a, Action<string>? progress = null, CancellationToken ct = default)
    {
        if (await OtherInstallNow() is { } other)
            throw new InstallError(Lang.T("this PC is a server already ({0}), joined with a command: uninstall that first ({1})", other,
                "%LOCALAPPDATA%\\voice-chat-worker\\uninstall.ps1"));
        var device = a.LoadToken()
            ?? throw new ServerError(401, Lang.T("signed out: sign in again"));
        progress?.Invoke(Lang.T("Connecting this PC…"));
        var got = await new ServerApi(a.Server).PairServer(device, "windows-" + ClientId, ct);
        try
        {
            Credentials.Save("worker", a.Server, got.Token);
            new State(a.Server, got.Name, DateTimeOffset.UtcNow.ToUnixTimeSeconds()).Save(Paths);
            progress?.Invoke(Lang.T("Installing…"));
            await Install(a.Server, got.Name, ct);
        }
        catch (Exception e)
        {
            Log.Write($"worker: this PC didn't become a server ({Strings.Short(e, 300)}): undone");
            try { await new ServerApi(a.Server).Leave(got.Name, got.Token); }
            catch (ServerError le) { Log.Write("worker: undoing it on the server: " + le.Message); }
            await Task.Run(() => WorkerService.Disconnect(Paths, a.Server));
            throw;
        }
        return got;
    }

    /// <summary>Downloads the worker scripts from <paramref name="server"/>
    /// and installs them: code, name, service registered, and the runner
    /// started.</summary>
    public async Task Install(string server, string name, CancellationToken ct = default)
    {
        var tgz = await new ServerApi(server).Bundle(ct);
        ct.ThrowIfCancellationRequested();
        await Task.Run(() =>
        {
            WorkerService.InstallCode(tgz, Paths);
            WorkerService.WriteName(name, Paths);
            Log.Write("worker: its service is "
                + WorkerService.Register(Paths, Executable));
            WorkerService.StartRunner(Paths, Executable);
        });
    }

    /// <summary>Where this PC stands (see <see cref="Phase"/>): another
    /// install, the local pairing file, the worker token, the server's
    /// status (asked with the worker's own token), and whether the runner
    /// is running.</summary>
    public async Task<Phase> PhaseNow()
    {
        if (await OtherInstallNow() is { } other) return new Phase.OtherInstall(other);
        var st = State;
        if (st?.Name is null) return new Phase.NotPaired();
        string? token;
        try { token = Credentials.Load("worker", st.Server); }
        catch (InvalidOperationException) { token = null; }
        if (token is null)
            return new Phase.Offline(st.Name, Lang.T("no token in Credential Manager"));
        try
        {
            var self = await new ServerApi(st.Server).Status(st.Name, token);
            if (self is null) return new Phase.Removed(st.Name);
            if (self.Connected)
                return new Phase.Connected(self.DisplayName ?? self.Name, self.OwnerName);
        }
        catch (ServerError)
        {
            return new Phase.Offline(st.Name, Lang.T("can't reach {0}", ServerAddress.Host(st.Server)));
        }
        return WorkerService.RunnerRunning()
            ? new Phase.Offline(st.Name, Lang.T("starting"), Starting: true)
            : new Phase.Offline(st.Name, Lang.T("the worker isn't running"));
    }

    /// <summary>Un-pairs this PC: tells the server with the worker's token,
    /// then removes it locally. With <paramref name="force"/> the local
    /// removal goes through even when the server fails to answer.</summary>
    public async Task Disconnect(bool force = false)
    {
        var st = State;
        if (st is null) return;
        string? token = null;
        try { token = Credentials.Load("worker", st.Server); }
        catch (InvalidOperationException) { }
        if (st.Name is not null && token is not null)
        {
            try { await new ServerApi(st.Server).Leave(st.Name, token); }
            catch (ServerError) when (force) { }
        }
        await Task.Run(() => WorkerService.Disconnect(Paths, st.Server));
    }

    /// <summary>Removes the install itself: un-pairs first, signs out, then
    /// <see cref="WorkerService.Uninstall"/> does the rest.</summary>
    public async Task Uninstall(bool force = false)
    {
        var server = State?.Server;
        if (State is not null) await Disconnect(force);
        await SignOut();
        await Task.Run(() => WorkerService.Uninstall(Paths, server));
    }
}
