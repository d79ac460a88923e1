/*
 * This PC as a worker: pairing's install and its undoing, the runner's one-per-user and stop,
 * another install's files, against the stand-in server.
 */
using System.Diagnostics;

namespace Torritia.Tests;

public class WorkerTests
{
    /// <summary>
    /// The tests' own copy of Torritia.exe is what starts the runner.
    /// </summary>
    static readonly string Exe = App.Exe;

    [Fact]
    public async Task PairingInstallsTheWorkerAndDisconnectTakesItAway()
    {
        using var home = new Home();
        var p = home.Paths;
        var core = new Core(p, Exe);
        var got = await core.PairWithDevice(await Stub.SignIn(core));

        Assert.True(File.Exists(p.WorkerScript));
        Assert.Equal(got.Name, File.ReadAllText(p.NameFile));
        Assert.Equal(got.Name, State.Load(p)?.Name);
        Assert.Equal(got.Token, Credentials.Load("worker", Home.Server));
        // The runner can take a while to come up, so this polls for up to about 10 s.
        Assert.True(Home.Until(WorkerService.RunnerRunning));

        await core.Disconnect();
        Assert.False(WorkerService.RunnerRunning());
        Assert.False(File.Exists(p.NameFile));
        Assert.Null(State.Load(p));
        Assert.Null(Credentials.Load("worker", Home.Server));
        // After Disconnect the server no longer knows that name and token.
        Assert.Null(await new ServerApi(Home.Server).Status(got.Name, got.Token));
    }

    [Fact]
    public async Task AFailedInstallIsUndoneHereAndOnTheServer()
    {
        using var home = new Home();
        var p = home.Paths;
        Directory.CreateDirectory(Path.GetDirectoryName(p.WorkerDest)!);
        // A plain file at WorkerDest, where a directory is expected, makes the install step fail.
        File.WriteAllText(p.WorkerDest, "in the way");
        var core = new Core(p, Exe);
        var acc = await Stub.SignIn(core);
        string? name = null, token = null;
        // At "Installing…" the state and the worker token have already been saved. They are
        // captured here to show that they existed before the failure undid them.
        await Assert.ThrowsAnyAsync<IOException>(() => core.PairWithDevice(acc, say =>
        {
            if (say != "Installing…") return;
            name = State.Load(p)?.Name;
            token = Credentials.Load("worker", Home.Server);
        }));

        Assert.NotNull(name);
        Assert.NotNull(token);
        Assert.Null(State.Load(p));
        Assert.Null(Credentials.Load("worker", Home.Server));
        // The undoing reaches the server too: the captured name and token no longer have a status
        // there.
        Assert.Null(await new ServerApi(Home.Server).Status(name, token));
    }

    [Fact]
    public void OneRunnerRunsAndStopsWhenAsked()
    {
        using var home = new Home();
        var p = home.Paths;
        WorkerService.StartRunner(p, Exe);
        try
        {
            Assert.True(Home.Until(WorkerService.RunnerRunning));
            // Only one runner may run per user, so a second start exits at once with 0.
            using (var second = Process.Start(Exe, "--run-worker"))
            {
                Assert.True(second.WaitForExit(10_000), "a second runner didn't exit at once");
                Assert.Equal(0, second.ExitCode);
            }
            Assert.True(WorkerService.RunnerRunning());
            // StopRunner returns true when the runner is gone within 15 s; the finally stops it
            // even if an assert fails.
            Assert.True(WorkerService.StopRunner(TimeSpan.FromSeconds(15)));
            Assert.False(WorkerService.RunnerRunning());
            // The runner did run and logged that it found no Windows Python.
            Assert.Contains("no Windows Python here", File.ReadAllText(p.WorkerLog));
        }
        finally { WorkerService.StopRunner(TimeSpan.FromSeconds(15)); }
    }

    [Fact]
    public async Task AWorkerJoinedWithACommandIsLeftAlone()
    {
        using var home = new Home();
        var p = home.Paths;
        // A join launcher and a name file stand for a worker joined with a command, outside this
        // app.
        Directory.CreateDirectory(p.WorkerDest);
        File.WriteAllText(p.JoinLauncher, "# run");
        File.WriteAllText(p.NameFile, "cmd-pc\n");

        Assert.Equal("cmd-pc", WorkerService.OtherInstall(p));
        // Pairing refuses with an InstallError that names the other install.
        var e = await Assert.ThrowsAsync<InstallError>(() =>
            new Core(p, Exe).PairWithDevice(new Account(Home.Server, "d", "PC", 0)));
        Assert.Contains("cmd-pc", e.Message);
        // Uninstall leaves the other install's name file in place.
        WorkerService.Uninstall(p, null);
        Assert.True(File.Exists(p.NameFile));

        // Once this app's own state names the same PC, that worker counts as this app's install,
        // not another's.
        new State(Home.Server, "cmd-pc", 0).Save(p);
        Assert.Null(WorkerService.OtherInstall(p));
    }
}
