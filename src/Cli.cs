/*
 * The switches' console side. Torritia is a WinExe with no console of its own, so it attaches to
 * the console of whoever started it before it writes; output redirected to a file or a pipe
 * goes there as it is.
 */
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace Torritia;

internal static class Cli
{
    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int processId);

    // ATTACH_PARENT_PROCESS; UTF-8, so that the catalogs' words and "…" come through whole.
    static readonly Lazy<bool> Attached = new(() =>
    {
        var attached = AttachConsole(-1);
        try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch (IOException) { }
        return attached;
    });

    public static void Out(string s) { _ = Attached.Value; Console.Out.WriteLine(s); Console.Out.Flush(); }
    public static void Err(string s) { _ = Attached.Value; Console.Error.WriteLine(s); Console.Error.Flush(); }

    /// Runs the work to its end, off any UI context: 0 when it's done; a failure reaches Main.
    public static int Wait(Func<Task> work)
    {
        Task.Run(work).GetAwaiter().GetResult();
        return 0;
    }

    /// --status: where this PC stands, and who is signed in.
    public static int Status() => Wait(async () =>
    {
        var core = new Core();
        Out((await core.PhaseNow()).Line);
        var acc = core.Account;
        Out(acc is null || acc.LoadToken() is null
            ? Lang.T("Not signed in")
            : Lang.T("Signed in as {0} at {1}", acc.Name, ServerAddress.Host(acc.Server)));
    });

    /// --sign-in [server] [--no-server]: the in-browser sign-in, waited out here; then, unless
    /// told not to, this PC is made one of the account's servers.
    public static int SignIn(string server, bool pairServer) => Wait(async () =>
    {
        var core = new Core();
        var address = server.Length == 0 || server.StartsWith("--") ? core.Server
            : ServerAddress.Normalize(server, Core.AnyHttp)
              ?? throw new ArgumentException(Lang.T("Not a Torritia server's address: {0}", server));
        var flow = new DeviceSignIn(address, "windows-" + core.ClientId);
        // No link comes back to a console: the poll sees the approval.
        var signed = await flow.Run(u => { Out(Lang.T("Open this address to sign in: {0}", u.AbsoluteUri)); return Task.CompletedTask; },
            Channel.CreateUnbounded<string>().Reader, Out, CancellationToken.None);
        var acc = core.KeepSignIn(signed, address);
        Out(Lang.T("Signed in as {0} at {1}", acc.Name, ServerAddress.Host(address)));
        if (!pairServer) return;
        var paired = await core.PairWithDevice(acc, Out);
        Out(Lang.T("This PC is one of your servers now: {0}", paired.Name));
    });

    /// --check-update [server] [version]: what the updater would make of that server's app, for
    /// a build of that version.
    public static int CheckUpdate(string server, string version) => Wait(async () =>
    {
        var core = new Core();
        var address = server.Length == 0 ? new Updater(core).Server
            : ServerAddress.Normalize(server, Core.AnyHttp)
              ?? throw new ArgumentException(Lang.T("Not a Torritia server's address: {0}", server));
        var mine = version.Length == 0 ? Build.Version : version;
        var info = await new ServerApi(address).AppInfoAsync();
        var why = Release.WhyNot(info, mine, Testing.Get("TORRITIA_SOURCE") ?? Build.Source, "x64",
            Machine.WindowsVersion(), Build.ReleaseKeys);
        Out(why is null
            ? Lang.T("Torritia {0} from {1} would be taken by {2}", info.Version!, ServerAddress.Host(address), mine)
            : Lang.T("Not taken by {0}: {1}", mine, why));
    });
}
