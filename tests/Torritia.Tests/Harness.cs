/*
 * What the tests share: one test at a time (they set the process's environment), a test home of
 * its own for each test, and the stand-in server's address.
 */
[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace Torritia.Tests;

/// A fresh TORRITIA_HOME for one test, with the testing switches that keep it off the real PC.
public sealed class Home : IDisposable
{
    public static readonly string Server = Environment.GetEnvironmentVariable("TORRITIA_TEST_SERVER") ?? "http://127.0.0.1:8787";
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "torritia-test-" + Guid.NewGuid().ToString("N")[..8]);

    public Home()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("TORRITIA_HOME", Dir);
        Environment.SetEnvironmentVariable("TORRITIA_NO_TASKS", "1");
        Environment.SetEnvironmentVariable("TORRITIA_ANYWHERE", "1");
    }

    internal Paths Paths => new();

    /// Whether it comes true within 10 s.
    public static bool Until(Func<bool> ok)
    {
        for (var i = 0; i < 100 && !ok(); i++) Thread.Sleep(100);
        return ok();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TORRITIA_HOME", null);
        try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// The stand-in server, as a person at its /pair page and as the worker reporting in.
public static class Stub
{
    static readonly HttpClient Http = new();

    /// Presses Approve on the /pair page the app printed or opened.
    public static async Task Approve(Uri pairPage)
    {
        var q = System.Web.HttpUtility.ParseQueryString(pairPage.Query);
        using var resp = await Http.PostAsync(new Uri(pairPage, "/pair/approve"), new FormUrlEncodedContent(
            new Dictionary<string, string> { ["pair"] = q["pair"]!, ["code"] = q["code"]! }));
        Assert.True(resp.IsSuccessStatusCode, "approve: HTTP " + (int)resp.StatusCode);
    }

    /// Signs this test home in through the app's own sign-in, approved at once.
    internal static async Task<Account> SignIn(Core core, string? server = null)
    {
        server ??= Home.Server;
        var signed = await new DeviceSignIn(server, "windows-" + core.ClientId).Run(Approve,
            System.Threading.Channels.Channel.CreateUnbounded<string>().Reader, _ => { }, CancellationToken.None);
        return core.KeepSignIn(signed, server);
    }

    /// What the stand-in worker does: reports in with this PC's name and worker token.
    public static async Task Report(string name, string token)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Home.Server + "/api/worker/report")
            { Content = System.Net.Http.Json.JsonContent.Create(new { name }) };
        req.Headers.Authorization = new("Bearer", token);
        using var resp = await Http.SendAsync(req);
        Assert.True(resp.IsSuccessStatusCode, "report: HTTP " + (int)resp.StatusCode);
    }
}

/// Torritia.exe from the tests' own folder, run with a switch as from a console.
public static class App
{
    public static string Exe => Path.Combine(AppContext.BaseDirectory, "Torritia.exe");

    public static System.Diagnostics.Process Start(params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(Exe)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            RedirectStandardInput = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        return System.Diagnostics.Process.Start(psi)!;
    }

    /// Runs it to its end: the exit code, stdout and stderr.
    public static async Task<(int Code, string Out, string Err)> Run(params string[] args)
    {
        using var p = Start(args);
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        await p.WaitForExitAsync(cts.Token);
        return (p.ExitCode, await output, await error);
    }
}
