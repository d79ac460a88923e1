namespace Torritia;

// A server's address as Windows stores it: one spelling, never trusting what was typed
public static class ServerAddress
{
    public const string Default = "https://service.example";

    // HTTPS, a public name or an address, keeping the port. Plain http is let only when it
    // points at this PC (the worker may run one) or on a test build, because anywhere else
    // it's readable by anyone on the network.
    public static string? Normalize(string? s, bool anyHttp = false)
    {
        string t = (s ?? "").Trim();
        if (t.Length == 0) return null;
        if (!t.Contains("://")) t = "https://" + t;
        if (!Uri.TryCreate(t, UriKind.Absolute, out var u) || string.IsNullOrEmpty(u.Host)) return null;
        var scheme = u.Scheme.ToLowerInvariant();
        if (scheme != "https" && scheme != "http") return null;
        // Uri.Host keeps the brackets of an IPv6 literal, which is why Local lists ::1 both with
        // and without them.
        if (scheme == "http" && !anyHttp && !Local.Contains(u.Host)) return null;
        if (!string.IsNullOrEmpty(u.UserInfo)) return null;  // never carry credentials
        // IPv6 hosts are rewrapped in brackets, and other hosts use the lowercased IdnHost; the
        // default port is dropped, so :443 and no port give the same string.
        var host = u.HostNameType == UriHostNameType.IPv6
            ? "[" + u.IdnHost.Trim('[', ']') + "]" : u.IdnHost.ToLowerInvariant();
        return u.IsDefaultPort ? $"{scheme}://{host}" : $"{scheme}://{host}:{u.Port}";
    }

    public static string Host(string server) => server.Replace("https://", "").Replace("http://", "");

    // The server itself, normalized. A settings string may hold anything a JSON editor
    // wrote into it; the window must still be told to go where every other window goes.
    public static string Origin(string server) => Normalize(server, true) ?? server;

    // Whether a window is showing one of the server's own pages: same scheme, host and
    // port, rather than only a name that starts the same.
    public static bool Same(Uri? u, string server)
    {
        // A server string that doesn't parse never matches, so a bad setting fails closed.
        if (u == null || !Uri.TryCreate(server, UriKind.Absolute, out var o)) return false;
        return string.Equals(u.Scheme, o.Scheme, StringComparison.OrdinalIgnoreCase)
               && string.Equals(u.IdnHost, o.IdnHost, StringComparison.OrdinalIgnoreCase)
               && u.Port == o.Port;
    }

    public static bool Same(string url, string server) =>
        Uri.TryCreate(url ?? "", UriKind.Absolute, out var u) && Same(u, server);

    static readonly string[] Local = ["127.0.0.1", "localhost", "::1", "[::1]"];
}
