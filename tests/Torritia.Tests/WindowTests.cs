/*
 * The main window and the app's pages: the commands the pages post, through the host as the pages
 * call it, the page served with the catalog in use, and the window without the WebView2 Runtime
 * (as under Wine).
 */
using System.Text.Json;

namespace Torritia.Tests;

public class WindowTests
{
    /// <summary>
    /// Parses a command's JSON body the way the pages post it.
    /// </summary>
    static JsonElement Message(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Reads "error" from WelcomeState after JSON serialization, as the page would see it.
    /// </summary>
    static string? Error(AppHost host) => JsonSerializer.SerializeToElement(host.WelcomeState()).GetProperty("error").GetString();

    [Fact]
    public void WelcomeServerKeepsAGoodAddressAndSaysABadOne()
    {
        using var home = new Home();
        var host = new AppHost(background: true);
        // A good http address is kept both in Core and in the saved Settings.
        host.OnWelcome("server", Message("{\"value\":\"http://127.0.0.1:9\"}"));
        Assert.Equal("http://127.0.0.1:9", host.Core.Server);
        Assert.Equal("http://127.0.0.1:9", Settings.Load(home.Paths).Server);
        Assert.Null(Error(host));

        // A non-http address is refused. The earlier server stays, and the error names the
        // rejected value.
        host.OnWelcome("server", Message("{\"value\":\"ftp://example.com\"}"));
        Assert.Equal("http://127.0.0.1:9", host.Core.Server);
        Assert.Contains("ftp://example.com", Error(host));
    }

    [Fact]
    public void SettingsSignInOpensTheWindowTorritiaSettingsOnlyWhenSignedIn()
    {
        using var home = new Home();
        var host = new AppHost(background: true);
        try
        {
            // In a fresh home nobody is signed in, so torritiaSettings opens no window.
            host.OnSettings("torritiaSettings", Message("{}"));
            Assert.Empty(Application.OpenForms.OfType<AppWindow>());
            host.OnSettings("signIn", Message("{}"));
            Assert.True(Assert.Single(Application.OpenForms.OfType<AppWindow>()).Visible);
        }
        finally { foreach (var w in Application.OpenForms.OfType<AppWindow>().ToList()) w.Dispose(); }
    }

    [Fact]
    public void WithoutTheRuntimeTheWindowOffersIt()
    {
        using var home = new Home();
        Assert.False(WebViewRuntime.Available());
        using var w = new AppWindow(new AppHost(background: true));
        w.ShowWelcome(new { page = "state" });
        var all = Controls(w).ToList();
        Assert.Contains(all.OfType<Label>(), l => l.Text.Contains("WebView2 Runtime"));
        Assert.Contains(all.OfType<Button>(), b => b.Text == "Get the WebView2 Runtime");
        // Without the runtime, OpenWeb and ClearData still finish at once rather than hang, and no
        // web page is shown.
        Assert.True(w.OpenWeb(Home.Server, "#/settings").IsCompletedSuccessfully);
        Assert.False(w.ShowingWeb(Home.Server));
        Assert.True(w.ClearData().IsCompletedSuccessfully);

        // Walks the tree depth-first, with each control ahead of its descendants.
        static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(x => Controls(x).Prepend(x));
    }

    [Fact]
    public void PagesCarryTheCatalogInUse()
    {
        // Use returns true for a known catalog. The finally goes back to "en" so later tests see
        // English.
        Assert.True(Lang.Use("ko"));
        try
        {
            // The served page has the catalog's word pairs inlined as JS strings, the page
            // language set, and the placeholder replaced.
            var page = AppPages.Html("settings.html")!;
            var (english, korean) = Lang.Words.First();
            Assert.Contains(Strings.JsString(english) + ":" + Strings.JsString(korean), page);
            Assert.Contains("document.documentElement.lang = \"ko\"", page);
            Assert.DoesNotContain("<!--WORDS-->", page);
            Assert.Null(AppPages.Html("nothing.html"));
        }
        finally { Lang.Use("en"); }
    }
}
