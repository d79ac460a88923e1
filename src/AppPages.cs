/*
 * Serves the app's own pages (welcome.html, settings.html, embedded in the program) to its web
 * views, under AppHost.Origin, with the current catalog's words put in each page as it goes out.
 */
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace Torritia;

/// The app's own pages, answered from the program itself.
internal static class AppPages
{
    // Where a page takes its words: replaced by a script setting WORDS, the catalog in use, and
    // what every page calls: t("English", slots...) in the language in use, $(id), send(message).
    const string Marker = "<!--WORDS-->";
    const string Helpers = """
        function t(s, ...a) { return (WORDS[s] ?? s).replace(/\{(\d+)\}/g, (m, i) => i < a.length ? String(a[i]) : m); }
        const $ = id => document.getElementById(id);
        const send = m => window.chrome?.webview?.postMessage(m);
        """;
    const string Headers = "Content-Type: text/html; charset=utf-8\nCache-Control: no-store\n"
        + "Content-Security-Policy: default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; img-src data:";

    /// Answers a request under AppHost.Origin: the page named, at "/" + page, and nothing else (404).
    public static void Answer(CoreWebView2Environment env, CoreWebView2WebResourceRequestedEventArgs e, string page)
    {
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var u) || !ServerAddress.Same(u, AppHost.Origin)) return;
        var html = u.AbsolutePath == "/" + page ? Html(page) : null;
        e.Response = html == null
            ? env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes("Not found")), 404, "Not Found", "Content-Type: text/plain; charset=utf-8")
            : env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(html)), 200, "OK", Headers);
    }

    /// The embedded page with the words of the language in use; null for a page the program hasn't.
    internal static string? Html(string page)
    {
        using var s = typeof(AppPages).Assembly.GetManifestResourceStream(page);
        if (s == null) return null;
        var words = "{" + string.Join(",", Lang.Words.Select(w => Strings.JsString(w.Key) + ":" + Strings.JsString(w.Value))) + "}";
        return new StreamReader(s, Encoding.UTF8).ReadToEnd().Replace(Marker,
            $"<script>const WORDS = {words}; document.documentElement.lang = {Strings.JsString(Lang.Code)};\n{Helpers}</script>");
    }
}
