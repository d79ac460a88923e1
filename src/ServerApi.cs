/*
 * The Torritia server's HTTP API, as this app calls it. Every failure comes out as a
 * ServerError: the HTTP status, or 0 when no answer came at all.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torritia;

/// A failed call to the server: its HTTP status, 0 when there was no answer.
internal sealed class ServerError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// Installing the worker failed on this PC.
internal sealed class InstallError(string message) : Exception(message);

/// A device sign-in begun: the pairing, the code the /pair page shows, the secret only this app
/// holds, and whether the server does in-browser sign-in.
internal sealed record DeviceStart(string Pair, string Code, string Secret, bool? Signin);

/// The poll's answer: pending, approved (with the device token) or ended.
internal sealed record DevicePoll(string State, string? Token, string? DeviceId, string? Name);

/// This PC made one of the account's servers: its name and its worker token.
internal sealed record Paired(string Token, string Name);

/// What the server says of one of its servers.
internal sealed record ServerStatus(string Name, bool Connected, string? DisplayName, string? OwnerName);

internal sealed class ServerApi(string server)
{
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static HttpClient MakeClient(TimeSpan timeout)
    {
        var http = new HttpClient { Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("TorritiaWindows/" + Build.Version);
        return http;
    }

    public Task<DeviceStart> DeviceStartAsync(string client, string name, CancellationToken ct = default) =>
        Send<DeviceStart>(HttpMethod.Post, "/api/device/start", null, new { client, name }, ct);

    /// Waits on the server up to <paramref name="wait"/> seconds for the pairing to change.
    public Task<DevicePoll> DevicePollAsync(string pair, string secret, int wait, CancellationToken ct = default) =>
        Send<DevicePoll>(HttpMethod.Post, "/api/device/poll", null, new { pair, secret, wait }, ct,
            TimeSpan.FromSeconds(wait + 15));

    /// Hands the grant the browser brought back to the server, which approves the pairing.
    public Task DeviceClaim(string pair, string secret, string grant, CancellationToken ct = default) =>
        Send<JsonElement>(HttpMethod.Post, "/api/device/claim", null, new { pair, secret, grant }, ct);

    /// Makes this PC one of the account's servers, under the device token.
    public Task<Paired> PairServer(string device, string client, CancellationToken ct = default) =>
        Send<Paired>(HttpMethod.Post, "/api/servers", device, new { client, name = Machine.DeviceName() }, ct);

    /// The server's word on one of its servers, asked with that server's own token; null when
    /// it no longer knows the name.
    public async Task<ServerStatus?> Status(string name, string token)
    {
        try { return await Send<ServerStatus>(HttpMethod.Get, "/api/servers/" + Uri.EscapeDataString(name), token, null, default); }
        catch (ServerError e) when (e.Status == 404) { return null; }
    }

    /// Takes this PC off the account's servers, with its own token.
    public Task Leave(string name, string token) =>
        Send<JsonElement>(HttpMethod.Delete, "/api/servers/" + Uri.EscapeDataString(name), token, null, default);

    /// Forgets this device, with its own token.
    public Task LeaveDevice(string token, string deviceId) =>
        Send<JsonElement>(HttpMethod.Delete, "/api/devices/" + Uri.EscapeDataString(deviceId), token, null, default);

    /// The worker's code, a .tgz.
    public async Task<byte[]> Bundle(CancellationToken ct = default)
    {
        using var resp = await Call(HttpMethod.Get, "/api/worker/bundle", null, null, ct, TimeSpan.FromMinutes(5));
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// The Windows app this server offers.
    public Task<AppInfo> AppInfoAsync(CancellationToken ct = default) =>
        Send<AppInfo>(HttpMethod.Get, "/api/app/windows", null, null, ct);

    async Task<T> Send<T>(HttpMethod method, string path, string? token, object? body, CancellationToken ct,
        TimeSpan? timeout = null)
    {
        using var resp = await Call(method, path, token, body, ct, timeout ?? TimeSpan.FromSeconds(30));
        try
        {
            if (typeof(T) == typeof(JsonElement) && resp.Content.Headers.ContentLength == 0) return default!;
            return await resp.Content.ReadFromJsonAsync<T>(Options, ct)
                ?? throw new ServerError((int)resp.StatusCode, Lang.T("{0} answered nothing", ServerAddress.Host(server)));
        }
        catch (JsonException e)
        {
            throw new ServerError((int)resp.StatusCode, Lang.T("{0} answered something else: {1}", ServerAddress.Host(server), e.Message));
        }
    }

    async Task<HttpResponseMessage> Call(HttpMethod method, string path, string? token, object? body,
        CancellationToken ct, TimeSpan timeout)
    {
        using var http = MakeClient(timeout);
        using var req = new HttpRequestMessage(method, server + path);
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) req.Content = JsonContent.Create(body, options: Options);
        HttpResponseMessage resp;
        try { resp = await http.SendAsync(req, ct); }
        catch (HttpRequestException e)
        { throw new ServerError(0, Lang.T("can't reach {0} ({1})", ServerAddress.Host(server), e.Message)); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        { throw new ServerError(0, Lang.T("can't reach {0} (timed out)", ServerAddress.Host(server))); }
        if (resp.IsSuccessStatusCode) return resp;
        var status = (int)resp.StatusCode;
        string said = "";
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            if (doc.RootElement.TryGetProperty("error", out var err)) said = err.GetString() ?? "";
        }
        catch (JsonException) { }
        resp.Dispose();
        throw new ServerError(status, said.Length > 0
            ? Lang.T("{0} (HTTP {1})", said, status)
            : Lang.T("the server said no (HTTP {0})", status));
    }
}
