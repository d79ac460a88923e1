/*
 * Hosts one WebView2 window opened by AppWindow, either for a blank window the server asked for or
 * for a step of a flow limited to a set of secret sites. The caller constructs it, then awaits
 * Init with a shared environment. Init's handlers decide what stays here, what goes to the default
 * browser, and when the window closes.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Torritia;

/// A window of its own for pages the paper opens: a blank window from the server, or
/// the steps of a flow through the secret sites.
internal sealed class PopupForm : Form
{
    public readonly WebView2 Web;
    readonly AppWindow owner;
    readonly string server;
    readonly IReadOnlyCollection<string>? secrets;
    readonly Uri? step;
    bool blank, answered;

    public PopupForm(AppWindow owner, string server, System.Drawing.Size size, bool blank,
        IReadOnlyCollection<string>? secrets = null, Uri? step = null)
    {
        Web = new WebView2 { Dock = DockStyle.Fill };
        this.owner = owner;
        this.server = server;
        this.blank = blank;
        this.secrets = secrets;
        this.step = step;
        Text = Lang.T("Torritia");
        Icon = AppIcons.App;
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterParent;
        // Requested sizes are clamped; for example, 200×2000 becomes 360×1200.
        ClientSize = new(Math.Clamp(size.Width, 360, 1600), Math.Clamp(size.Height, 360, 1200));
        Controls.Add(Web);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Native.DarkTitleBar(Handle, AppWindow.Dark);
    }

    public async Task Init(CoreWebView2Environment env)
    {
        await Web.EnsureCoreWebView2Async(env);
        var c = Web.CoreWebView2;
        c.Settings.UserAgent += " TorritiaWindows/" + Build.Version;
        c.Settings.IsStatusBarEnabled = false;
        c.Settings.IsPasswordAutosaveEnabled = false;
        // A blank window's first real navigation decides it: off the server, it goes to the
        // browser and this window closes.
        c.NavigationStarting += (_, e) =>
        {
            // about: pages keep the window blank, and the first other navigation clears the flag,
            // so only that one is checked. A same-server address stays in this window.
            if (!blank || e.Uri.StartsWith("about:")) return;
            blank = false;
            // Closing is deferred with BeginInvoke so the window isn't disposed while WebView2 is
            // still raising this event.
            if (!ServerAddress.Same(e.Uri, server)) { e.Cancel = true; AppWindow.OpenExternal(e.Uri); BeginInvoke(Close); }
        };
        if (secrets != null)
        {
            // The flow's end closes the window (and, when it ends in the browser, opens the step
            // there); anything off the secret sites goes to the browser.
            c.NavigationStarting += (_, e) =>
            {
                // A non-null result means the address ends the flow. answered then keeps
                // OnFormClosed from reporting the window as abandoned.
                var how = SecretsWindows.End(e.Uri);
                if (how != null)
                {
                    e.Cancel = true;
                    answered = true;
                    if (how == "browser" && step is not null) AppWindow.OpenExternal(SecretsWindows.WithoutAppFlag(step));
                    BeginInvoke(Close);
                }
                else if (!e.Uri.StartsWith("about:") && !e.Uri.StartsWith("blob:")
                      && !e.Uri.StartsWith("data:") && !SecretsWindows.At(e.Uri, secrets))
                    { e.Cancel = true; AppWindow.OpenExternal(e.Uri); }
            };
        }
        c.NewWindowRequested += (_, e) =>
        {
            // Marked handled, so WebView2 never opens its own popup. Secret-site windows go
            // through the owner, and everything else goes to the browser.
            e.Handled = true;
            if (secrets != null && SecretsWindows.At(e.Uri, secrets)) owner.OpenSecrets(e.Uri);
            else AppWindow.OpenExternal(e.Uri);
        };
        c.PermissionRequested += (_, e) =>
        {
            // Only the server's own pages get clipboard reading and autoplay. Notifications are
            // denied everywhere, and other kinds keep WebView2's default.
            bool own = ServerAddress.Same(e.Uri, server) &&
                e.PermissionKind is CoreWebView2PermissionKind.ClipboardRead or CoreWebView2PermissionKind.Autoplay;
            if (own) e.State = CoreWebView2PermissionState.Allow;
            else if (e.PermissionKind == CoreWebView2PermissionKind.Notifications)
                e.State = CoreWebView2PermissionState.Deny;
        };
        c.WindowCloseRequested += (_, _) => BeginInvoke(Close);
        // Off the server, the title names the site's host.
        c.DocumentTitleChanged += (_, _) => Retitle();
        c.SourceChanged += (_, _) => Retitle();
    }
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        // A step window closed without reaching an end tells the owner, so it can react to the
        // abandoned flow.
        if (step != null && !answered) owner.SecretsWindowClosed();
    }

    void Retitle()
    {
        var c = Web.CoreWebView2;
        var title = string.IsNullOrWhiteSpace(c.DocumentTitle) ? Lang.T("Torritia") : c.DocumentTitle;
        var address = c.Source ?? "";
        bool site = Uri.TryCreate(address, UriKind.Absolute, out var u) && u.Scheme is "https" or "http";
        Text = site && !ServerAddress.Same(address, server) ? u!.Host + " · " + title : title;
    }
}
