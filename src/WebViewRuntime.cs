/*
 * The WebView2 Runtime: whether Windows has it, and the one environment every web view of the app
 * shares (its user data under Paths.WebView, its own words in the language chosen).
 */
using Microsoft.Web.WebView2.Core;

namespace Torritia;

/// The WebView2 Runtime the app's windows run on.
internal static class WebViewRuntime
{
    static Task<CoreWebView2Environment>? made;

    /// Whether the runtime is installed.
    public static bool Available()
    {
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch (WebView2RuntimeNotFoundException) { return false; }
        catch (Exception e) { Log.Write("webview: can't tell whether its runtime is here: " + e.Message); return false; }
    }

    /// The one shared environment, made at the first call; one that failed is made again at the next.
    public static Task<CoreWebView2Environment> Environment(Paths p)
    {
        if (made is null or { IsFaulted: true } or { IsCanceled: true }) made = Make(p);
        return made;
    }

    static Task<CoreWebView2Environment> Make(Paths p)
    {
        var options = new CoreWebView2EnvironmentOptions();
        // No choice of a language this build carries: WebView2 follows Windows.
        if (Lang.WebLocale(Settings.Load(p).Language) is { } locale) options.Language = locale;
        return CoreWebView2Environment.CreateAsync(null, p.WebView, options);
    }
}
