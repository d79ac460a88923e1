namespace Torritia.Tests;

/// The command line's jobs, through Program's switches or the Core calls they make, against the
/// stand-in server.
public class CliTests
{
    [Fact]
    public async Task SignInPrintsThePairPageThenSignsInAndMakesThisPCAServer()
    {
        using var home = new Home();
        using var p = App.Start("--sign-in", Home.Server);
        var printed = new List<string>();
        string? line;
        // Reads the app's output until it ends. The line that carries the /pair link is approved
        // through Stub, so the app's wait for approval can finish.
        while ((line = await p.StandardOutput.ReadLineAsync()) != null)
        {
            printed.Add(line);
            // at is where the link starts in the line, so any words before it are cut off.
            if (line.IndexOf(Home.Server + "/pair?", StringComparison.Ordinal) is var at and >= 0)
                await Stub.Approve(new Uri(line[at..].Trim()));
        }
        await p.WaitForExitAsync();
        // On failure the message holds all printed lines and the error output.
        Assert.True(p.ExitCode == 0, string.Join("\n", printed) + await p.StandardError.ReadToEndAsync());
        Assert.Contains(printed, l => l.StartsWith("Signed in as "));
        var st = State.Load(home.Paths)!;
        // One printed line ends with the server name that State saved.
        Assert.Contains(printed, l => l.EndsWith(": " + st.Name));
        Assert.NotNull(Credentials.Load("device", Home.Server));
        Assert.NotNull(Credentials.Load("worker", Home.Server));
        // The tokens are in Credential Manager only.
        foreach (var f in Directory.EnumerateFiles(home.Paths.Data, "*.json"))
            Assert.DoesNotMatch(@"vc[dw]1\.", File.ReadAllText(f));
        // ...and a running runner.
        Assert.True(Home.Until(WorkerService.RunnerRunning));

        // --uninstall un-pairs, signs out and removes the worker.
        Assert.Equal(0, (await App.Run("--uninstall")).Code);
        Assert.False(WorkerService.RunnerRunning());
        Assert.Null(State.Load(home.Paths));
        Assert.Null(Account.Load(home.Paths));
        Assert.Null(Credentials.Load("worker", Home.Server));
        Assert.Null(Credentials.Load("device", Home.Server));
        Assert.False(Directory.Exists(home.Paths.WorkerDest));
        // After --uninstall, Status for the old server name is expected to give null.
        Assert.Null(await new ServerApi(Home.Server).Status(st.Name, "any"));
    }

    [Fact]
    public async Task ASignInThatComesBackEndedEndsTheWait()
    {
        using var home = new Home();
        var back = System.Threading.Channels.Channel.CreateUnbounded<string>();
        var e = await Assert.ThrowsAsync<SignInError>(() => new DeviceSignIn(Home.Server, "windows-test").Run(u =>
        {
            var pair = System.Web.HttpUtility.ParseQueryString(u.Query)["pair"];
            back.Writer.TryWrite("torritia://paired?pair=p_other&grant=g");   // another sign-in's: passes by, unclaimed
            back.Writer.TryWrite($"torritia://paired?pair={pair}&error=ended");
            return Task.CompletedTask;
        }, back.Reader, _ => { }, CancellationToken.None));
        Assert.Equal("That sign-in took too long. Sign in again.", e.Message);
    }

    [Fact]
    public async Task ABadAddressFailsWithTheAppsOwnWords()
    {
        using var home = new Home();
        var (code, _, err) = await App.Run("--sign-in", "ftp://x");
        Assert.Equal(1, code);
        Assert.Equal("torritia: Not a Torritia server's address: ftp://x", err.Trim());
    }

    [Fact]
    public async Task StatusSaysWhereThisPCStands()
    {
        using var home = new Home();
        var core = new Core(home.Paths);
        Assert.Equal("This PC isn't a server yet", (await App.Run("--status")).Out.Split('\n')[0].Trim());

        var acc = await Stub.SignIn(core);
        var got = await new ServerApi(Home.Server).PairServer(acc.LoadToken(), "windows-" + core.ClientId);
        Credentials.Save("worker", Home.Server, got.Token);
        new State(Home.Server, got.Name, 0).Save(home.Paths);
        // Paired, but no report has been sent yet, so the worker is counted as not running.
        Assert.Equal(new Phase.Offline(got.Name, "the worker isn't running"), await core.PhaseNow());

        await Stub.Report(got.Name, got.Token);
        var (code, output, _) = await App.Run("--status");
        Assert.Equal(0, code);
        Assert.StartsWith("Connected as " + got.Name, output);
        Assert.Contains("Signed in as " + acc.Name + " at 127.0.0.1:", output);

        await new ServerApi(Home.Server).Leave(got.Name, got.Token);
        Assert.Equal(new Phase.Removed(got.Name), await core.PhaseNow());

        // Pointing State and the worker token at the unreachable address gives Offline with a
        // reach reason.
        new State("http://127.0.0.1:9", got.Name, 0).Save(home.Paths);
        Credentials.Save("worker", "http://127.0.0.1:9", got.Token);
        Assert.Equal(new Phase.Offline(got.Name, "can't reach 127.0.0.1:9"), await core.PhaseNow());
        // The credential entries made for the unreachable address are removed, and the account
        // signed out, so later tests start without them.
        Credentials.Delete("worker", "http://127.0.0.1:9");
        await core.SignOut();
    }

    [Fact]
    public async Task SignOutForgetsTheDeviceOnTheServerAndHereEvenWithTheServerDown()
    {
        using var home = new Home();
        var core = new Core(home.Paths);
        // The device token is kept so the test can show the server no longer takes it after
        // sign-out.
        var token = (await Stub.SignIn(core)).LoadToken()!;
        Assert.Equal(0, (await App.Run("--sign-out")).Code);
        Assert.Null(core.Account);
        Assert.Null(Credentials.Load("device", Home.Server));
        var gone = await Assert.ThrowsAsync<ServerError>(() => new ServerApi(Home.Server).PairServer(token, "x"));
        Assert.Equal(401, gone.Status);

        // The server down: signed out here all the same.
        core.KeepSignIn(new SignedIn("vcd1.x", "d_1", "PC"), "http://127.0.0.1:9");
        await core.SignOut();
        Assert.Null(core.Account);
        Assert.Null(Credentials.Load("device", "http://127.0.0.1:9"));
    }

    [Fact]
    public async Task DisconnectNeedsTheServerUnlessForced()
    {
        using var home = new Home();
        new State("http://127.0.0.1:9", "PC-9", 0).Save(home.Paths);
        Credentials.Save("worker", "http://127.0.0.1:9", "vcw1.x");
        // Without --force, a server that can't be reached makes --disconnect fail and keep State.
        var (code, _, err) = await App.Run("--disconnect");
        Assert.Equal(1, code);
        Assert.StartsWith("torritia: can't reach 127.0.0.1:9", err);
        Assert.NotNull(State.Load(home.Paths));

        Assert.Equal(0, (await App.Run("--disconnect", "--force")).Code);
        Assert.Null(State.Load(home.Paths));
        Assert.Null(Credentials.Load("worker", "http://127.0.0.1:9"));
    }

    [Fact]
    public async Task CheckUpdateSaysWhyTheServersAppIsntTaken()
    {
        using var home = new Home();
        // With version 0.0.1 the release is new enough, so the signature is the reason given. With
        // 99.0.0 the version reason is given instead.
        var (code, output, _) = await App.Run("--check-update", Home.Server, "0.0.1");
        Assert.Equal(0, code);
        // The stand-in signs its app with a key of its own, which isn't one of Torritia's.
        Assert.Equal("Not taken by 0.0.1: its release signature isn't one of Torritia's keys", output.Trim());
        Assert.Equal("Not taken by 99.0.0: 2.519.0 is older than 99.0.0", (await App.Run("--check-update", Home.Server, "99.0.0")).Out.Trim());
    }

    [Fact]
    public async Task KeepTokenKeepsWhatStandardInputSays()
    {
        using var home = new Home();
        using var p = App.Start("--test-keep-token", "device", "http://127.0.0.1:9");
        // The padding spaces are expected to be trimmed from the token that is kept.
        await p.StandardInput.WriteLineAsync("  vcd1.kept  ");
        p.StandardInput.Close();
        await p.WaitForExitAsync();
        Assert.Equal(0, p.ExitCode);
        Assert.Equal("vcd1.kept", Credentials.Load("device", "http://127.0.0.1:9"));
        Credentials.Delete("device", "http://127.0.0.1:9");
    }
}
