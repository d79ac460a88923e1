using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Torritia;

// Signing in: the app opens the server's /pair page in the real browser, then
// waits for either the grant handed back to the app or the device poll to
// report approval.
internal sealed class SignInError : Exception
{
    public static SignInError Ended => new SignInError(Lang.T("That sign-in took too long. Sign in again."));
    public static SignInError TooOld => new SignInError(Lang.T("This Torritia server is too old for the Windows app's sign-in: update it first."));
    public static SignInError BadReturn => new SignInError(Lang.T("The sign-in came back without this sign-in's grant. Sign in again."));
    private SignInError(string m) : base(m) { }
}

internal sealed record SignedIn(string Token, string DeviceId, string Name);

// One in-browser sign-in flow: visit the server's /pair, poll until the grant lands.
internal sealed class DeviceSignIn
{
    private readonly ServerApi api;
    private readonly string server;
    private readonly string client;

    // The page's address; null until Run has a server to ask.
    public Uri Url { get; private set; }

    public static string WaitingLine => Lang.T("Waiting for you to sign in in your browser…");

    public DeviceSignIn(string server, string client)
    {
        this.server = server;
        this.client = client;
        api = new ServerApi(server);
    }

    // open = where a browser window opens, returned = what the app's scheme received.
    public async Task<SignedIn> Run(Func<Uri, Task> open, ChannelReader<string> returned, Action<string> progress, CancellationToken ct)
    {
        var s = await api.DeviceStartAsync(client, Machine.DeviceName(), ct);
        // Without in-browser sign-in support the server cannot complete this flow.
        if (s.Signin != true) throw SignInError.TooOld;
        Url = new Uri($"{server}/pair?pair={Uri.EscapeDataString(s.Pair)}&code={Uri.EscapeDataString(s.Code)}");
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var poll = WaitForToken(s, cts.Token);
        var back = Returns(s, returned, progress, cts.Token);

        try
        {
            progress(WaitingLine);
            await open(Url);
            // Whichever finishes first: a failed return surfaces its error,
            // otherwise the poll delivers the sign-in.
            if (await Task.WhenAny(poll, back) == back) await back;
            return await poll;
        }
        finally { cts.Cancel(); }
    }

    // Grants handed back to the app: one for this pairing is claimed, so the
    // running poll sees the approval.
    private async Task<SignedIn> Returns(DeviceStart s, ChannelReader<string> returned, Action<string> progress, CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var grant = await returned.ReadAsync(ct);
            var got = SignInReturn.Parse(grant);
            // Anything not for this pairing passes by.
            if (got is not { } hit || hit.pair != s.Pair) continue;
            if (hit.grant == null) throw SignInError.Ended;
            progress(Lang.T("Signing in…"));
            await api.DeviceClaim(s.Pair, s.Secret, hit.grant, ct);
        }
    }

    private async Task<SignedIn> WaitForToken(DeviceStart s, CancellationToken ct)
    {
        int failures = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var pollOut = await api.DevicePollAsync(s.Pair, s.Secret, 25, ct);
                failures = 0;
                if (pollOut.State == "approved")
                {
                    if (pollOut.Token == null || !pollOut.Token.StartsWith("vcd1.") || pollOut.DeviceId == null)
                        throw SignInError.Ended;
                    return new SignedIn(pollOut.Token, pollOut.DeviceId, pollOut.Name);
                }
                if (pollOut.State != "pending")
                    throw SignInError.Ended;
            }
            catch (ServerError ex) when (ex.Status == 404) { throw SignInError.Ended; }
            catch (ServerError ex) when (ex.Status != 0 && ex.Status < 500 && ex.Status != 429) { throw; }
            catch (ServerError) when (!ct.IsCancellationRequested)
            {
                if (++failures >= 4) throw;
                await Task.Delay(2000, ct);
            }
        }
    }
}
