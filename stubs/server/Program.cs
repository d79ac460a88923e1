// A stand-in for the Torritia server, for tests and tries on this machine. It answers the
// HTTP API the Windows app calls (src/ServerApi.cs), serves the /pair sign-in page, the
// worker's code (a stand-in worker.py) and the Windows app entry. Not the real server: all
// state is in memory and gone when it stops; every answer is worked out from what was asked.
//
// Run it from the repository's root:
//   dotnet run --project stubs/server -- --urls http://127.0.0.1:8787 \
//       [--App=<path to an .exe> --AppVersion=<version> --AppSource=<16 lowercase hex>] \
//       [--Account=<name>] [--ClaimOnly=true]
//
// Configuration keys (ASP.NET Core configuration: `--Key=value` or `--Key value`, any case):
//   App         the file /api/app/windows describes and /download/windows serves.
//               Unset: {"available": false}.
//   AppVersion  that file's version; needed with App (also spelt --app-version).
//   AppSource   its source id, 16 lowercase hex; needed with App (also spelt --app-source).
//   AppMinWindows  the Windows version it needs (default 10.0.17763).
//   Account     the account's name, the servers' owner_name (default "Tester").
//   ClaimOnly   true: Approve on /pair only hands out the grant, and the poll says
//               "approved" once the app has claimed it (the torritia://paired way back).
//               Default false: the poll says "approved" as soon as Approve is pressed.
//
// The release key is a P-256 key made at each start; its id and SubjectPublicKeyInfo are
// printed then. The app doesn't know it, so it refuses this server's app as unsigned by its
// keys - that is intended.
using System.Formats.Tar;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var cfg = app.Configuration;
string? Setting(string key, string alias) =>
    cfg[key] is { Length: > 0 } v ? v : cfg[alias] is { Length: > 0 } w ? w : null;

var account = cfg["Account"] is { Length: > 0 } who ? who : "Tester";
var claimOnly = cfg.GetValue("ClaimOnly", false);
var appFile = cfg["App"] is { Length: > 0 } a ? Path.GetFullPath(a) : null;
var appVersion = Setting("AppVersion", "app-version");
var appSource = Setting("AppSource", "app-source");
var minWindows = cfg["AppMinWindows"] is { Length: > 0 } mw ? mw : "10.0.17763";
if (appFile != null)
{
    string? wrong = !File.Exists(appFile) ? "--App: there is no file " + appFile
        : appVersion == null ? "--AppVersion is needed with --App"
        : appSource == null || !Web.IsHex(appSource, 16) ? "--AppSource must be 16 lowercase hex digits"
        : null;
    if (wrong != null) { Console.Error.WriteLine("stub server: " + wrong); return 2; }
}

using var releaseKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var keyId = Convert.ToHexStringLower(SHA256.HashData(releaseKey.ExportSubjectPublicKeyInfo()))[..16];

var gate = new object();
var pairings = new Dictionary<string, Pairing>();
var devices = new Dictionary<string, Device>();   // by device token
var servers = new Dictionary<string, Server>(StringComparer.OrdinalIgnoreCase);
var pairingLife = TimeSpan.FromMinutes(10);

// A pairing still going, under the gate; an ended one is dropped.
Pairing? Live(string? id)
{
    if (id == null || !pairings.TryGetValue(id, out var p)) return null;
    if (DateTimeOffset.UtcNow - p.Started <= pairingLife) return p;
    pairings.Remove(id);
    return null;
}

Device? DeviceOf(HttpRequest req) =>
    Web.Bearer(req) is { } t && devices.TryGetValue(t, out var d) ? d : null;

// ---- signing in: start, the /pair page, poll, claim, forgetting a device ----

app.MapPost("/api/device/start", async (HttpRequest req) =>
{
    if (await Web.Body<StartBody>(req) is not { } b) return Web.Error(400, "expected a JSON body {client, name}");
    var p = new Pairing("p_" + Web.Random(12), Web.Code(), Web.Random(24), b.Client ?? "",
        Web.Clean(b.Name) ?? "PC", DateTimeOffset.UtcNow);
    lock (gate)
    {
        foreach (var old in pairings.Keys.ToList()) Live(old);
        pairings[p.Id] = p;
    }
    return Web.Ok(new { pair = p.Id, code = p.Code, secret = p.Secret, signin = true });
});

app.MapGet("/pair", (string? pair, string? code) =>
{
    lock (gate)
    {
        var p = Live(pair);
        return p == null || p.Code != code ? Web.NoPairing() : Web.Page(200, PairPage(p));
    }
});

app.MapPost("/pair/approve", async (HttpRequest req) =>
{
    if (!req.HasFormContentType) return Web.NoPairing();
    var form = await req.ReadFormAsync();
    string pair = form["pair"].ToString(), code = form["code"].ToString();
    lock (gate)
    {
        var p = Live(pair);
        if (p == null || p.Code != code) return Web.NoPairing();
        if (p.Grant == null)
        {
            p.Device = new Device("d_" + Web.Random(8), "vcd1." + Web.Random(24), p.Name);
            devices[p.Device.Token] = p.Device;
            p.Grant = Web.Random(16);
            p.Approved = !claimOnly;
        }
    }
    return Results.Redirect($"/pair?pair={Uri.EscapeDataString(pair)}&code={Uri.EscapeDataString(code)}");
});

app.MapPost("/api/device/poll", async (HttpRequest req, CancellationToken ct) =>
{
    if (await Web.Body<PollBody>(req) is not { } b) return Web.Error(400, "expected a JSON body {pair, secret, wait}");
    var until = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(b.Wait ?? 0, 0, 25));
    while (true)
    {
        Device? d;
        lock (gate)
        {
            var p = Live(b.Pair);
            if (p == null || p.Secret != b.Secret) return Web.Error(404, "no such sign-in, or it has ended");
            d = p.Approved ? p.Device : null;
        }
        if (d != null) return Web.Ok(new { state = "approved", token = d.Token, device_id = d.Id, name = d.Name });
        if (DateTimeOffset.UtcNow >= until) return Web.Ok(new { state = "pending" });
        try { await Task.Delay(250, ct); }
        catch (OperationCanceledException) { return Results.Empty; }
    }
});

app.MapPost("/api/device/claim", async (HttpRequest req) =>
{
    if (await Web.Body<ClaimBody>(req) is not { } b) return Web.Error(400, "expected a JSON body {pair, secret, grant}");
    lock (gate)
    {
        var p = Live(b.Pair);
        if (p == null || p.Secret != b.Secret || p.Grant == null || p.Grant != b.Grant)
            return Web.Error(404, "no such sign-in or grant");
        p.Approved = true;
    }
    return Web.Ok(new { });
});

app.MapDelete("/api/devices/{deviceId}", (string deviceId, HttpRequest req) =>
{
    lock (gate)
    {
        if (DeviceOf(req) is not { } d) return Web.Error(401, "signed out: sign in again");
        if (d.Id != deviceId) return Web.Error(404, "no such device");
        devices.Remove(d.Token);
        foreach (var p in pairings.Values.Where(p => p.Device == d).ToList()) pairings.Remove(p.Id);
    }
    return Web.Ok(new { });
});

// ---- the account's servers and their workers ----

app.MapPost("/api/servers", async (HttpRequest req) =>
{
    var b = await Web.Body<ServerBody>(req);
    lock (gate)
    {
        if (DeviceOf(req) is not { } d) return Web.Error(401, "signed out: sign in again");
        if (b == null) return Web.Error(400, "expected a JSON body {client, name}");
        var display = Web.Clean(b.Name) ?? d.Name;
        var stem = Web.Slug(display);
        var name = stem;
        for (var i = 2; servers.ContainsKey(name); i++) name = $"{stem}-{i}";
        var s = new Server(name, display, "vcw1." + Web.Random(24), d.Id, b.Client ?? "");
        servers[name] = s;
        return Web.Ok(new { token = s.Token, name = s.Name });
    }
});

app.MapGet("/api/servers/{name}", (string name, HttpRequest req) =>
{
    lock (gate)
    {
        if (!servers.TryGetValue(name, out var s)) return Web.Error(404, "no such server");
        if (Web.Bearer(req) != s.Token) return Web.Error(401, "not this server's token");
        var connected = s.LastReport is { } t && DateTimeOffset.UtcNow - t <= TimeSpan.FromSeconds(60);
        return Web.Ok(new { name = s.Name, connected, display_name = s.DisplayName, owner_name = account });
    }
});

app.MapDelete("/api/servers/{name}", (string name, HttpRequest req) =>
{
    lock (gate)
    {
        if (!servers.TryGetValue(name, out var s)) return Web.Error(404, "no such server");
        if (Web.Bearer(req) != s.Token) return Web.Error(401, "not this server's token");
        servers.Remove(s.Name);
    }
    return Web.Ok(new { });
});

app.MapPost("/api/worker/report", async (HttpRequest req) =>
{
    var b = await Web.Body<ReportBody>(req);
    lock (gate)
    {
        if (b?.Name == null || !servers.TryGetValue(b.Name, out var s) || Web.Bearer(req) != s.Token)
            return Web.Error(401, "not a worker of this server: pair it again");
        s.LastReport = DateTimeOffset.UtcNow;
    }
    return Web.Ok(new { });
});

app.MapGet("/api/worker/bundle", () =>
{
    var script = new[] { AppContext.BaseDirectory, app.Environment.ContentRootPath }
        .Select(dir => Path.Combine(dir, "worker.py")).FirstOrDefault(File.Exists);
    if (script == null) return Web.Error(500, "the stub has no worker.py beside it");
    var rw = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead;
    var x = UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;
    var when = File.GetLastWriteTimeUtc(script);
    var tgz = new MemoryStream();
    using (var gz = new GZipStream(tgz, CompressionLevel.Optimal, leaveOpen: true))
    using (var tar = new TarWriter(gz, TarEntryFormat.Ustar, leaveOpen: true))
    {
        tar.WriteEntry(new UstarTarEntry(TarEntryType.Directory, "scripts/") { Mode = rw | x, ModificationTime = when });
        tar.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, "scripts/worker.py")
        { Mode = rw | x, ModificationTime = when, DataStream = new MemoryStream(File.ReadAllBytes(script)) });
    }
    return Results.File(tgz.ToArray(), "application/gzip", "worker.tgz");
});

// ---- the Windows app ----

(long size, string sha256) Measure()
{
    using var f = File.OpenRead(appFile!);
    return (f.Length, Convert.ToHexStringLower(SHA256.HashData(f)));
}

app.MapGet("/api/app/windows", () =>
{
    if (appFile == null) return Web.Ok(new { available = false });
    var (size, sha256) = Measure();
    const string name = "Torritia-Setup.exe", arch = "x64";
    // The text src/Release.cs's Manifest builds, signed P-256 / SHA-256 / IEEE P1363.
    var manifest = $"torritia-windows-release 1\nname {name}\nversion {appVersion}\nsource {appSource}\n"
        + $"arch {arch}\nmin_windows {minWindows}\nsize {size.ToString(CultureInfo.InvariantCulture)}\nsha256 {sha256}\n";
    byte[] signature;
    lock (releaseKey)
        signature = releaseKey.SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    var build = sha256[..16];
    return Web.Ok(new
    {
        available = true, name, version = appVersion, size, sha256, build, source = appSource,
        url = $"/download/windows/{build}.exe", min_windows = minWindows, arch, key_id = keyId,
        signature = Convert.ToBase64String(signature),
    });
});

IResult Download(string? file)
{
    if (appFile == null) return Web.Error(404, "this server has no Windows app");
    if (file != null && file != Measure().sha256[..16] + ".exe") return Web.Error(404, "no such build");
    return Results.File(appFile, "application/octet-stream", "Torritia-Setup.exe");
}
app.MapGet("/download/windows", () => Download(null));
app.MapGet("/download/windows/{file}", (string file) => Download(file));

app.MapFallback(() => Web.Error(404, "no such path on this server"));

Console.WriteLine($"Torritia stand-in server: account \"{account}\", "
    + (appFile == null ? "no Windows app" : $"app {appFile} {appVersion} ({appSource})")
    + (claimOnly ? ", poll approves on claim only" : ""));
Console.WriteLine($"release key {keyId} (made for this run): {Convert.ToBase64String(releaseKey.ExportSubjectPublicKeyInfo())}");
app.Run();
return 0;

string PairPage(Pairing p)
{
    string H(string s) => WebUtility.HtmlEncode(s);
    if (p.Grant == null)
        return $"""
            <h1>Sign in a PC</h1>
            <p>The PC <b>{H(p.Name)}</b> asks to sign in to the account <b>{H(account)}</b>.</p>
            <p>Check that the app shows this code: <b>{H(p.Code)}</b></p>
            <form method="post" action="/pair/approve">
            <input type="hidden" name="pair" value="{H(p.Id)}"><input type="hidden" name="code" value="{H(p.Code)}">
            <button type="submit">Approve</button>
            </form>
            """;
    var back = $"torritia://paired?pair={Uri.EscapeDataString(p.Id)}&grant={Uri.EscapeDataString(p.Grant)}";
    return $"""
        <h1>Signed in</h1>
        <p><b>{H(p.Name)}</b> (code {H(p.Code)}) is signed in to <b>{H(account)}</b>. You can use the app now.</p>
        <p><a href="{H(back)}">Back to the Torritia app</a></p>
        """;
}

sealed class Pairing(string id, string code, string secret, string client, string name, DateTimeOffset started)
{
    public string Id { get; } = id;
    public string Code { get; } = code;
    public string Secret { get; } = secret;
    public string Client { get; } = client;
    public string Name { get; } = name;
    public DateTimeOffset Started { get; } = started;
    public string? Grant;       // made by Approve; the way back hands it to the app
    public Device? Device;      // made by Approve
    public bool Approved;       // what the poll says
}

sealed record Device(string Id, string Token, string Name);

sealed record Server(string Name, string DisplayName, string Token, string DeviceId, string Client)
{
    public DateTimeOffset? LastReport { get; set; }
}

sealed record StartBody(string? Client, string? Name);
sealed record PollBody(string? Pair, string? Secret, int? Wait);
sealed record ClaimBody(string? Pair, string? Secret, string? Grant);
sealed record ServerBody(string? Client, string? Name);
sealed record ReportBody(string? Name);

static class Web
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static IResult Ok(object value) => Results.Json(value, Json);
    public static IResult Error(int status, string message) => Results.Json(new { error = message }, Json, statusCode: status);

    public static IResult Page(int status, string body) => Results.Content(
        "<!doctype html><html><head><meta charset=\"utf-8\"><title>Torritia</title>"
        + "<style>body{font-family:system-ui,sans-serif;max-width:34em;margin:3em auto;padding:0 1em}</style>"
        + "</head><body><p><small>Torritia stand-in server</small></p>\n" + body + "\n</body></html>\n",
        "text/html; charset=utf-8", Encoding.UTF8, status);

    public static IResult NoPairing() => Page(404,
        "<h1>No such sign-in</h1><p>This sign-in link is wrong, or the sign-in has ended. Start again from the app.</p>");

    // The request's JSON body, null when it has none or it isn't JSON.
    public static async Task<T?> Body<T>(HttpRequest req) where T : class
    {
        try { return await req.ReadFromJsonAsync<T>(Json); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or BadHttpRequestException) { return null; }
    }

    public static string? Bearer(HttpRequest req)
    {
        var h = req.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && h.Length > 7 ? h[7..].Trim() : null;
    }

    public static string Random(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    // A code a person can compare at a glance: XXXX-XXXX, no look-alike letters.
    public static string Code()
    {
        var s = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
        return s[..4] + "-" + s[4..];
    }

    // A name as given, trimmed and cut to 64 characters; null when there's none.
    public static string? Clean(string? name) =>
        name?.Trim() is { Length: > 0 } n ? n[..Math.Min(n.Length, 64)] : null;

    // A server's name made from a given one: letters, digits, - and _ kept, the rest as -.
    public static string Slug(string name)
    {
        var s = new string(name.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray()).Trim('-');
        return s.Length == 0 ? "PC" : s[..Math.Min(s.Length, 40)];
    }

    public static bool IsHex(string s, int n) => s.Length == n && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
