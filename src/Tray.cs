using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Torritia;

/// The tray icon and its menu. The menu is shown from a window of our own, set to the
/// foreground first, so that it goes away when the person clicks elsewhere.
sealed class Tray : IDisposable
{
  readonly AppHost host;
  readonly NotifyIcon icon = new();
  readonly MenuOwner owner = new();
  string which = "";
  int size;

  public Tray(AppHost host)
  {
    this.host = host;
    icon.Text = Lang.T("Torritia");
    icon.MouseClick += (_, e) =>
    {
      if (e.Button == System.Windows.Forms.MouseButtons.Left) host.ShowMain();
      else if (e.Button == System.Windows.Forms.MouseButtons.Right) Menu();
    };
    Native.FollowDarkMode();
    // Painted as not paired until the host says otherwise.
    Draw(new Phase.NotPaired());
    icon.Visible = true;
  }

  /// Paint the tray: no overlay while something is in progress, otherwise an overlay by
  /// the connection's state; the tip says the version and what is going on.
  public void Draw(Phase phase, string? busy = null)
  {
    var overlay = busy is not null ? ""
      : phase is Phase.Connected ? "on"
      : phase is Phase.Offline or Phase.Removed ? "off"
      : "";
    var small = SystemInformation.SmallIconSize.Width;
    if (overlay != which || small != size)
    {
      var old = icon.Icon;
      icon.Icon = AppIcons.Tray(overlay, small);
      old?.Dispose();
      which = overlay;
      size = small;
    }
    var line = busy ?? phase.Line;
    const int Limit = 127;
    var tip = Lang.T("Torritia {0}: {1}", Build.Version, line);
    icon.Text = tip.Length > Limit ? tip[..(Limit - 1)] + "…" : tip;
  }

  /// A balloon out of the tray, for the things that stop working of their own accord.
  public void Balloon(string title, string text)
    => icon.ShowBalloonTip(5000, title, text, ToolTipIcon.None);

  internal record Item(string Text, Action? Act = null, bool Enabled = true, bool Checked = false, uint Dot = 0);

  internal List<Item?> Items()
  {
    var h = host;
    var can = !h.Setting;
    List<Item?> items =
    [
      new Item(Lang.T("Torritia {0}", Build.Version), Enabled: false),
      new Item(h.Busy ?? h.Phase.Line, h.ShowSettings, Dot: h.Busy != null ? 0xFF9B9B9Bu
        : h.Phase is Phase.Connected ? 0xFF2FA84Fu
        : h.Phase is Phase.Offline or Phase.Removed ? 0xFFE8590Cu
        : 0xFF9B9B9Bu),
      null,
      new Item(Lang.T("Open Torritia"), () => h.ShowMain()),
    ];
    switch (h.Phase)
    {
      case Phase.NotPaired or Phase.Removed:
        if (h.Core.Account?.LoadToken() is not null)
          items.Add(new Item(Lang.T("Run sessions on this PC"), h.RunSessions, can && h.Core.CantRunSessions() is null));
        else
          items.Add(new Item(Lang.T("Sign in to run sessions on this PC…"), () => h.ShowMain(), can));
        break;
      case Phase.OtherInstall:
        items.Add(new Item(Lang.T("A server joined with a command runs here"), Enabled: false));
        break;
      default:
        items.Add(new Item(Lang.T("Restart the worker"), h.RestartWorker, can));
        items.Add(new Item(Lang.T("Show the log"), h.ShowLog));
        items.Add(new Item(Lang.T("Disconnect this PC…"), h.Disconnect, can));
        break;
    }
    // The claude CLI, then git: the menu says when one is missing and offers to get it.
    if (!WorkerService.ClaudeInstalled(h.Core.Paths))
    {
      items.Add(null);
      items.Add(new Item(Lang.T("Claude Code isn't installed here: install it…"),
        h.InstallClaude));
    }
    else if (!WorkerService.GitInstalled())
    {
      items.Add(null);
      items.Add(new Item(Lang.T("Git for Windows isn't installed (Claude Code needs it): get it…"),
        h.GetGit));
    }
    items.Add(null);
    // The update, when there is one: its line, and the step it leads to.
    if (h.Updater.Phase.MenuLine is { } update)
      items.Add(new Item(update, h.Updater.Phase.Kind is UpdateKind.Ready or UpdateKind.Manual ? h.ApplyUpdate : h.About));
    items.Add(new Item(Lang.T("Settings…"), h.ShowSettings));
    items.Add(new Item(Lang.T("About Torritia"), h.About));
    items.Add(null);
    items.Add(new Item(Lang.T("Quit Torritia (this PC stays connected)"), h.Quit));
    return items;
  }

  /// Open the tray menu in a window of our own, and dismiss it the way Windows wants it
  /// to be dismissed: by the thread whose window owns the menu (Old New Thing, "the menu
  /// on my notify icon doesn't go away on the second click").
  void Menu()
  {
    host.RefreshSoon();
    var items = Items();
    var menu = Native.CreatePopupMenu();
    var dots = new List<nint>();
    try
    {
      var dpi = Native.GetDpiForWindow(owner.Handle);
      var side = Math.Max(16, 16 * (dpi > 0 ? dpi : 96) / 96);
      for (var i = 0; i < items.Count; i++)
      {
        var it = items[i];
        if (it is null) { Native.AppendMenu(menu, Native.MF_SEPARATOR, UIntPtr.Zero, null); continue; }
        var flags = Native.MF_STRING
          | (it.Enabled ? 0u : Native.MF_GRAYED)
          | (it.Checked ? Native.MF_CHECKED : 0u);
        Native.AppendMenu(menu, flags, (UIntPtr)(i + 1), it.Text.Replace("&", "&&"));
        if (it.Dot != 0)
        {
          var mark = Native.Dot(it.Dot, side);
          dots.Add(mark);
          var mi = new Native.MENUITEMINFO { cbSize = Marshal.SizeOf<Native.MENUITEMINFO>(), fMask = Native.MIIM_BITMAP, hbmpItem = mark };
          Native.SetMenuItemInfo(menu, (uint)(i + 1), false, ref mi);
        }
      }
      var cur = Cursor.Position;
      Native.SetForegroundWindow(owner.Handle);
      var chosen = Native.TrackPopupMenuEx(menu,
        Native.TPM_RETURNCMD | Native.TPM_RIGHTBUTTON | Native.TPM_NONOTIFY | 0x20u /* TPM_BOTTOMALIGN */,
        cur.X, cur.Y, owner.Handle, IntPtr.Zero);
      Native.PostMessage(owner.Handle, 0, IntPtr.Zero, IntPtr.Zero);
      if (chosen > 0 && chosen <= items.Count && items[chosen - 1] is { Act: { } act, Enabled: true })
        act();
    }
    finally
    {
      Native.DestroyMenu(menu);
      foreach (var d in dots) Native.DeleteObject(d);
    }
  }

  /// A window that is never shown, only there to own the tray menu for TrackPopupMenuEx.
  sealed class MenuOwner : NativeWindow
  {
    public MenuOwner() => CreateHandle(new CreateParams { Caption = "Torritia tray" });
  }

  public void Dispose()
  {
    icon.Visible = false;
    icon.Icon?.Dispose();
    icon.Dispose();
    owner.DestroyHandle();
  }
}
