using System;
using System.Collections.Generic;
using System.Linq;

namespace Torritia;

public static class SecretsWindows
{
    public const string Scheme = "torritia-secrets";

    private const int MaxOrigins = 8;

    // Where the page appears to be, in a closed shape: normalised, deduplicated,
    // and capped so a long list does not become a long line of JS.
    public static string[] Origins(IEnumerable<string> urls)
    {
        return urls
            .Select(u => ServerAddress.Normalize(u, false))
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxOrigins)
            .ToArray();
    }

    public static bool At(string url, IReadOnlyCollection<string> origins)
    {
        if (origins.Count == 0 || url == null || !url.Contains("://")) return false;
        var o = ServerAddress.Normalize(url, false);
        return o != null && origins.Contains(o, StringComparer.OrdinalIgnoreCase);
    }

    // A bridge request is ours only when both the page and where it came from are
    // known origins.
    public static bool Ours(string url, string from, IReadOnlyCollection<string> origins)
        => At(url, origins) && At(from, origins);

    // A sign-in ceremony address: http(s), a host, path "/", no fragment or user
    // info, exactly one ceremony step and at most the app flag besides it.
    public static bool IsCeremony(Uri u)
    {
        var https = u.Scheme == "https" || u.Scheme == "http";
        if (!https || string.IsNullOrEmpty(u.Host) || u.AbsolutePath != "/" || u.Fragment.Length > 0 || u.UserInfo.Length > 0)
            return false;

        var query = Query(u);
        var steps = query.Where(i => i.Name == "ceremony").ToList();
        return steps.Count == 1 && StepId(steps[0].Value)
            && query.All(i => i.Name == "ceremony" || (i.Name == "app" && i.Value == "1"));
    }

    // A step token: 22 to 64 characters from "A–Za–z0–9_-", so a % etc. fails.
    private static bool StepId(string s)
    {
        var len = s.Length;
        return len is >= 22 and <= 64
            && s.All(ch => ch < 128 && (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_'));
    }

    public static string WithAppFlag(Uri u) => Rebuild(u, true);
    public static string WithoutAppFlag(Uri u) => Rebuild(u, false);

    private static string Rebuild(Uri u, bool flag)
    {
        var items = Query(u).Where(i => i.Name != "app").Select(i => Uri.EscapeDataString(i.Name) + "=" + Uri.EscapeDataString(i.Value));
        if (flag) items = items.Append("app=1");
        var builder = new UriBuilder(u) { Query = string.Join("&", items), Fragment = "" };
        return builder.Uri.AbsoluteUri;
    }

    private static List<(string Name, string Value)> Query(Uri u)
    {
        return u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .Select(p => (Uri.UnescapeDataString(p[0].Replace('+', ' ')),
                          p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "")).ToList();
    }

    // ---- the handler side: null for anything not on this scheme ----
    public static string End(string url)
    {
        if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Scheme) return null;
        return u.Host.Equals("browser", StringComparison.OrdinalIgnoreCase) ? "browser" : "done";
    }
}
