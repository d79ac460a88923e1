namespace Torritia;

// The way an app sign-in comes back on the address the server's own page returned the
// grant on. A link the computer is handed is a stranger: one computer on the list, one
// query value per key, and nothing more from it.
public static class SignInReturn
{
    public const string Scheme = "torritia";

    // The computer and the grant, or the computer and null when the sign-in ended; null
    // for a link that is no sign-in's.
    public static (string pair, string? grant)? Parse(string? url)
    {
        if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out var u)
            || !string.Equals(u.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)
            || u.Host != "paired")
            return null;
        var d = Query(u.Query);
        // pair must be 1 to 64 characters; grant wins over error when both are present, and a link
        // with neither is not a sign-in.
        if (!d.TryGetValue("pair", out var pair) || pair.Length == 0 || pair.Length > 64) return null;
        if (d.TryGetValue("grant", out var grant) && grant.Length > 0) return (pair, grant);
        if (d.TryGetValue("error", out var error) && error.Length > 0) return (pair, null);
        return null;
    }

    // Decoded the way a form writes it, the first value of each key kept
    public static Dictionary<string, string> Query(string query)
    {
        var d = new Dictionary<string, string>();
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // With no = sign the whole part is the name and its value is empty.
            int i = part.IndexOf('=');
            string name = System.Net.WebUtility.UrlDecode(i < 0 ? part : part[..i]);
            string value = i < 0 ? "" : System.Net.WebUtility.UrlDecode(part[(i + 1)..]);
            // TryAdd keeps the first value of a repeated key, so a later duplicate can't override
            // it.
            d.TryAdd(name, value);
        }
        return d;
    }
}
