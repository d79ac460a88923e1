/*
 * The tray program's own parts: the menu for each phase and what its items call, a second start
 * handing its word to the running copy over the pipe, and a dialog's answer reaching its caller.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Torritia.Tests;

public class TrayTests
{
    [Fact]
    public void TheMenuFollowsThePhase()
    {
        using var home = new Home();
        OnUi(() =>
        {
            var host = new AppHost(background: true);
            using var tray = new Tray(host);
            string[] Texts() => tray.Items().Select(i => i?.Text ?? "-").ToArray();
            Tray.Item Named(string text) => tray.Items().Single(i => i?.Text == text)!;

            // Signed out: the way to sign in, and nothing for a worker that isn't there.
            Assert.Contains("Sign in to run sessions on this PC…", Texts());
            Assert.DoesNotContain("Disconnect this PC…", Texts());
            Assert.Equal((Action)host.Quit, Named("Quit Torritia (this PC stays connected)").Act);

            // Signed in: making this PC a server.
            new Account(Home.Server, "d1", "Ana", 0).Save(home.Paths);
            Credentials.Save("device", Home.Server, "vcd1.test");
            try
            {
                var run = Named("Run sessions on this PC");
                Assert.True(run.Enabled);
                Assert.Equal((Action)host.RunSessions, run.Act);
            }
            finally { Credentials.Delete("device", Home.Server); }

            // Paired, with no worker token kept: offline, with the worker's items.
            new State(Home.Server, "pc-7", 0).Save(home.Paths);
            Until(() => { host.RefreshSoon(); return host.Phase is Phase.Offline; });
            var line = tray.Items()[1]!;
            Assert.Equal("pc-7: offline (no token in Credential Manager)", line.Text);
            Assert.Equal(0xFFE8590Cu, line.Dot);
            Assert.Equal((Action)host.RestartWorker, Named("Restart the worker").Act);
            Assert.Equal((Action)host.ShowLog, Named("Show the log").Act);
            Assert.Equal((Action)host.Disconnect, Named("Disconnect this PC…").Act);
            Assert.DoesNotContain("Run sessions on this PC", Texts());

            Named("Quit Torritia (this PC stays connected)").Act!();
            Assert.True(host.Quitting);
        });
    }

    [Fact]
    public void ASecondStartHandsItsWordToTheFirst()
    {
        using var home = new Home();
        var exe = App.Exe;
        using var first = Process.Start(exe, "--background");
        try
        {
            Until(() => { if (!Mutex.TryOpenExisting(Program.AppMutex, out var m)) return false; m.Dispose(); return true; }, 60);
            Assert.Empty(Windows(first.Id));

            // A plain second start says "show": the first copy opens its window, the second leaves.
            using (var second = Process.Start(exe))
            {
                Assert.True(second.WaitForExit(30000));
                Assert.Equal(0, second.ExitCode);
            }
            Until(() => Windows(first.Id).Count > 0, 30);

            Assert.True(Program.Forward("quit"));
            Assert.True(first.WaitForExit(30000));
            Assert.Equal(0, first.ExitCode);
        }
        finally { if (!first.HasExited) first.Kill(); }
    }

    [Fact]
    public void TheAnswerIsTheButtonPressed()
    {
        using var home = new Home();
        OnUi(() =>
        {
            Application.EnableVisualStyles();   // as Program does: task dialogs need comctl32 6
            Assert.True(Answer("Disconnect", () => Dialogs.Confirm(null, "Disconnect pc-7?", "It stops.", "Disconnect", false)));
            Assert.False(Answer("Not now", () => Dialogs.Confirm(null, "Install it?", "It installs.", "Install", false, "Not now")));
            // A danger question's default is Cancel: Enter doesn't do it.
            Assert.False(Answer(null, () => Dialogs.Confirm(null, "Uninstall Torritia?", "It goes.", "Uninstall", true)));
        });
    }

    /// Shows a dialog and, from another thread, presses its button with that text (null: Enter).
    /// A dialog whose button isn't found is closed, and the test fails.
    static bool Answer(string? button, Func<bool> ask)
    {
        var pressed = false;
        var presser = new Thread(() =>
        {
            nint dialog = 0;
            for (var i = 0; i < 100 && !pressed; i++, Thread.Sleep(100))
            {
                dialog = Windows(Environment.ProcessId).FirstOrDefault(w => Text(w) == "Torritia");
                if (dialog == 0) continue;
                nint found = 0;
                EnumChildWindows(dialog, (w, _) => { if (Text(w) == button) found = w; return found == 0; }, 0);
                if (button is null) pressed = PostMessage(dialog, 0x100 /* WM_KEYDOWN */, 0x0D /* VK_RETURN */, 0);
                else if (found != 0) pressed = PostMessage(found, 0xF5 /* BM_CLICK */, 0, 0);
            }
            if (!pressed) PostMessage(dialog, 0x10 /* WM_CLOSE */, 0, 0);
        });
        presser.Start();
        var said = ask();
        presser.Join();
        Assert.True(pressed, "no such button: " + button);
        return said;
    }

    /// Runs the body on a thread of its own with a Windows Forms context, as the app's UI thread
    /// is: what it leaves behind (timers, windows) goes with that thread.
    static void OnUi(Action body)
    {
        Exception? failed = null;
        var t = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try { body(); } catch (Exception e) { failed = e; }
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        if (failed != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failed);
    }

    /// Waits, handling this thread's messages, until done says so.
    static void Until(Func<bool> done, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Application.DoEvents();
            Thread.Sleep(100);
        }
    }

    /// The process's visible top-level windows.
    static List<nint> Windows(int pid)
    {
        var found = new List<nint>();
        EnumWindows((w, _) =>
        {
            GetWindowThreadProcessId(w, out var owner);
            if (owner == pid && IsWindowVisible(w)) found.Add(w);
            return true;
        }, 0);
        return found;
    }

    static string Text(nint w) { var b = new StringBuilder(256); GetWindowText(w, b, b.Capacity); return b.ToString(); }

    delegate bool EnumProc(nint w, nint l);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc f, nint l);
    [DllImport("user32.dll")] static extern bool EnumChildWindows(nint parent, EnumProc f, nint l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(nint w, StringBuilder b, int max);
    [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(nint w, out int pid);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint w);
    [DllImport("user32.dll")] static extern bool PostMessage(nint w, uint msg, nint wp, nint lp);
}
