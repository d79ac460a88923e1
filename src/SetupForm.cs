namespace Torritia;

/// <summary>Installing, with a window - or being updated. A frame with something spinning around while the disk works.</summary>
sealed class SetupForm : Form
{
    readonly Label line;

    SetupForm()
    {
        Text = Lang.T("Torritia");
        Icon = AppIcons.App;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(360, 210);
        var dark = AppWindow.Dark;
        BackColor = dark ? Color.Black : Color.White;
        line = new Label
        {
            Text = Lang.T("Installing Torritia…"), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Top, Height = 40,
            ForeColor = dark ? Color.White : Color.FromArgb(13, 13, 13),
            Font = Fonts.Ui(11f, false)
        };
        var mark = new PictureBox
        {
            Image = new Icon(AppIcons.App, 96, 96).ToBitmap(), SizeMode = PictureBoxSizeMode.CenterImage,
            Dock = DockStyle.Top, Height = 120
        };
        var bar = new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Dock = DockStyle.Top, Height = 6 };
        var pad = new Panel { Dock = DockStyle.Top, Height = 14 };
        Controls.Add(bar); Controls.Add(pad); Controls.Add(line); Controls.Add(mark);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Before it's drawn, so the titlebar matches the body from the first paint
        Native.DarkTitleBar(Handle, AppWindow.Dark);
    }

    /// <summary>
    /// Install this build unless a newer one is installed already, then open the installed copy (with the link, when
    /// there is one). Returns the process exit code.
    /// </summary>
    public static int Run(Paths p, string? url)
    {
        var me = Environment.ProcessPath ?? throw new InvalidOperationException(Lang.T("where is this program?"));
        var installed = Setup.Installed(p);
        if (installed is { } had && Versions.Compare(had.Version, Build.Version) > 0)
        {
            // Downgrading a newer install is never what anyone wants from a launch: open that one instead
            Log.Write($"setup: Torritia {had.Version} is installed already, newer than this {Build.Version}: opening it");
            Launch(p, url);
            return 0;
        }
        var form = new SetupForm();
        int code = 0;
        form.Shown += (_, _) => { _ = run(); };
        Application.Run(form);
        return code;

        async Task run()
        {
            try
            {
                await Task.Run(() => Install(p, me, first: installed is null));
                Launch(p, url);
            }
            catch (Exception e)
            {
                Log.Write("setup: " + e);
                Dialogs.Note(form, Lang.T("Couldn't install Torritia"), Strings.Short(e, 300), true);
                code = 1;
            }
            form.Close();
        }
    }

    /// <summary>
    /// Put this executable (and the payload, and the registrations) in place - asking an already-running copy to quit
    /// and waiting it out, and stopping a running runner while its files are replaced, starting it again afterwards.
    /// </summary>
    internal static void Install(Paths p, string me, bool first)
    {
        if (Mutex.TryOpenExisting(Program.AppMutex, out var busy))
        {
            busy.Dispose();
            Program.Forward("quit");
            for (int i = 0; i < 75 && Mutex.TryOpenExisting(Program.AppMutex, out var still); i++)
            { still.Dispose(); Thread.Sleep(200); }
        }
        var running = WorkerService.RunnerRunning();
        if (running) WorkerService.StopRunner(TimeSpan.FromSeconds(15));   // its files can't be overwritten while it runs
        Setup.PlaceExe(p, me);
        Setup.Unpack(p);
        Setup.Register(p, first);

        if (running || State.Load(p)?.Name != null) WorkerService.StartRunner(p, p.InstalledExe);
        Log.Write($"setup: Torritia {Build.Version} ({Build.DeployContent}) installed at {p.InstalledExe}" + (first ? " (first install)" : ""));
    }

    static void Launch(Paths p, string? url)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(p.InstalledExe) { UseShellExecute = false, WorkingDirectory = p.InstallDir };
        if (url != null) psi.ArgumentList.Add(url);
        System.Diagnostics.Process.Start(psi)?.Dispose();
    }
}
