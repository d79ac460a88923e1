using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Torritia;

/// <summary>
/// A modeless, resizable dialog holding Settings or About (or both, as sections of one view): the app's web pages in a
/// WebView2 of its own.
/// </summary>
sealed class SettingsForm : Form
{
    readonly AppHost host;
    readonly WebView2 web;
    readonly bool about;
    CoreWebView2Environment? env;
    object? state;

    public SettingsForm(AppHost host, bool about)
    {
        web = new WebView2 { Dock = DockStyle.Fill };
        this.host = host;
        this.about = about;
        Text = about ? Lang.T("About Torritia") : Lang.T("Torritia Settings");
        Icon = AppIcons.App;
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = about ? new Size(420, 500) : new Size(480, 660);
        MinimumSize = about ? new Size(380, 420) : new Size(420, 460);
        MaximizeBox = false;
        MinimizeBox = !about;
        ShowInTaskbar = true;
        BackColor = (web.DefaultBackgroundColor = AppWindow.Dark ? Color.Black : Color.White);
        Controls.Add(web);
        // The web view eats Esc (it cancels the loading of a page) before the form ever sees it, so hear the key
        // here as well - or this window, with nothing running in it, can never again be closed from the keyboard
        web.KeyDown += (_, e) =>
        {
            if (e.KeyData is Keys.Escape or (Keys.Control | Keys.W))
            {
                e.Handled = true;
                BeginInvoke(Close);
            }
        };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Before the first paint: a dark titlebar on a white body is the ugly joint this stops - the window's own
        // frame answers to the system theme, which needn't match a theme the person changed by hand
        Native.DarkTitleBar(Handle, AppWindow.Dark);
    }

    public async Task Init()
    {
        try
        {
            env = await WebViewRuntime.Environment(host.Core.Paths);
            await web.EnsureCoreWebView2Async(env);
        }
        catch (Exception e)
        {
            Log.Write("settings: its web view didn't start: " + e.Message);
            return;
        }

        var core = web.CoreWebView2;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;

        core.AddWebResourceRequestedFilter(AppHost.Origin + "/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) => AppPages.Answer(env, e, "settings.html");
        core.NavigationStarting += (_, e) =>
        {
            if (!e.Uri.StartsWith(AppHost.Origin + "/", StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
        };
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.WebMessageReceived += OnMessage;
        core.Navigate(AppHost.Origin + "/settings.html" + fragment());

        string fragment() => about ? "#about" : "";
    }

    void OnMessage(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!e.Source.StartsWith(AppHost.Origin + "/", StringComparison.OrdinalIgnoreCase)) return;
        System.Text.Json.JsonElement msg;
        try { msg = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson).RootElement; }
        catch (System.Text.Json.JsonException) { return; }
        if (msg.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !msg.TryGetProperty("cmd", out var c) || c.ValueKind != System.Text.Json.JsonValueKind.String) return;
        var cmd = c.GetString();
        if (cmd == "ready") { Post(state ?? host.PanelState()); return; }
        if (cmd == "close") { BeginInvoke(Close); return; }
        host.OnSettings(cmd, msg);
    }

    /// <summary>Hand the page another copy of the state (the sidebar calls this when it changes).</summary>
    public void Post(object s)
    {
        state = s;
        try
        {
            web.CoreWebView2?.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(s));
        }
        catch (InvalidOperationException)
        { }
    }

    /// <summary>The language changed: put this window's name right, away from state built in the old one.</summary>
    public void Relabel()
    {
        Text = about ? Lang.T("About Torritia") : Lang.T("Torritia Settings");
        state = null;
        try { web.CoreWebView2?.Reload(); }
        catch (InvalidOperationException) { }
    }

    public void Bring()
    {
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        Native.SetForegroundWindow(Handle);
    }
}
