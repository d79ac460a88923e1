/*
 * This PC as a worker: the worker's code and name in its folder, a Run key value that starts the
 * runner at each sign-in to Windows, and the runner itself (Torritia.exe --run-worker), which keeps
 * worker.py going under Python with this server's address, name and token, and appends its output
 * to the worker's log. A named mutex marks the running runner; a named event asks it to stop.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Torritia;

/// Installing, starting, stopping and removing the worker on this PC.
internal static class WorkerService
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// The worker's own Run value, apart from Setup's "Torritia"; a test home keeps its own.
    static string RunValue => "Torritia worker" + Program.Suffix;

    /// Held by the running runner, for this user and this test home.
    internal static string RunnerMutex => "Local\\ai.obberia.torritia-windows.runner" + Program.Suffix;

    /// Set to ask the runner to stop.
    internal static string StopEvent => "Local\\ai.obberia.torritia-windows.runner-stop" + Program.Suffix;

    static bool Off => Testing.On("TORRITIA_NO_TASKS");      // keeps a test run out of the real Run key

    /// <summary>The name of a worker joined with a command, or null when there is none. Such an
    /// install leaves its launchers and its name file in the worker's folder; a name file that
    /// state.json names is this install's own.</summary>
    public static string? OtherInstall(Paths p)
    {
        if (!File.Exists(p.JoinLauncher) && !File.Exists(p.JoinWslLauncher) && !File.Exists(p.JoinStartup))
            return null;
        var name = ReadName(p);
        if (name is null) return null;
        return string.Equals(State.Load(p)?.Name, name, StringComparison.OrdinalIgnoreCase) ? null : name;
    }

    /// The worker's name from its name file; null when there is none.
    internal static string? ReadName(Paths p)
    {
        try { return File.ReadAllText(p.NameFile).Trim() is { Length: > 0 } n ? n : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// Unpacks the server's bundle into the worker's folder.
    public static void InstallCode(byte[] tgz, Paths p) => WorkerBundle.Install(tgz, p.WorkerDest);

    public static void WriteName(string name, Paths p)
    {
        Directory.CreateDirectory(p.WorkerDest);
        File.WriteAllText(p.NameFile, name);
    }

    /// <summary>Makes <c>exe --run-worker</c> start at each sign-in to Windows, with a Run key value
    /// (schtasks isn't used: it fails under Wine). Returns what it registered, for the log.</summary>
    public static string Register(Paths p, string exe)
    {
        if (Off) return "not registered (TORRITIA_NO_TASKS)";
        var command = $"\"{exe}\" --run-worker";
        using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
        key.SetValue(RunValue, command);
        return $@"HKCU\{RunKey} ""{RunValue}"": {command}";
    }

    static void Unregister()
    {
        if (Off) return;
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        key?.DeleteValue(RunValue, throwOnMissingValue: false);
    }

    /// Starts the runner on its own, with no window; a second one exits at once.
    public static void StartRunner(Paths p, string exe)
    {
        // Through the shell, so the runner inherits none of this process's handles: a console's
        // redirected output would otherwise stay open for as long as the runner runs.
        var psi = new ProcessStartInfo(exe, "--run-worker")
        {
            UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(exe))!,
        };
        Process.Start(psi)?.Dispose();
    }

    public static bool RunnerRunning()
    {
        if (!Mutex.TryOpenExisting(RunnerMutex, out var m)) return false;
        m.Dispose();
        return true;
    }

    /// Asks the runner to stop and waits for it: true when none is running any more.
    public static bool StopRunner(TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        var asked = false;
        while (RunnerRunning())
        {
            if (DateTime.UtcNow >= until) return false;
            // A runner just starting may not have its event yet: asked again until it has.
            if (!asked && EventWaitHandle.TryOpenExisting(StopEvent, out var stop))
            {
                using (stop) stop.Set();
                asked = true;
            }
            Thread.Sleep(100);
        }
        return true;
    }

    public static void RestartRunner(Paths p, string exe)
    {
        if (!StopRunner(TimeSpan.FromSeconds(15)))
            Log.Write("worker: the runner didn't stop in 15 s");
        StartRunner(p, exe);
    }

    /// Claude Code's own installer puts claude.exe in ~\.local\bin.
    public static bool ClaudeInstalled(Paths p) => File.Exists(Path.Combine(p.LocalBin, "claude.exe"));

    /// Git for Windows: git.exe on PATH, or in its usual install folders.
    public static bool GitInstalled() => OnPath("git.exe") is not null
        || new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
        }.Any(dir => dir.Length > 0 && File.Exists(Path.Combine(dir, "Git", "cmd", "git.exe")));

    /// The first <paramref name="file"/> in a folder on PATH; null when there is none.
    internal static string? OnPath(string file) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => { try { return Path.Combine(dir.Trim().Trim('"'), file); } catch (ArgumentException) { return null; } })
            .FirstOrDefault(f => f != null && File.Exists(f));

    /// <summary>This PC no longer a worker: the runner stopped, its Run value, the name file,
    /// state.json and the worker token gone. The code stays.</summary>
    public static void Disconnect(Paths p, string server) => Undo(p, server);

    /// <summary><see cref="Disconnect"/>, and the worker's folder removed – unless a worker joined
    /// with a command lives there, which stays as it is.</summary>
    public static void Uninstall(Paths p, string? server)
    {
        if (!Undo(p, server)) return;
        try { if (Directory.Exists(p.WorkerDest)) Directory.Delete(p.WorkerDest, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Log.Write("worker: its folder stays: " + e.Message); }
    }

    /// The local undoing of a pairing; false when the worker's folder belongs to another install,
    /// whose name file is then kept.
    static bool Undo(Paths p, string? server)
    {
        var other = OtherInstall(p);
        if (!StopRunner(TimeSpan.FromSeconds(15)))
            Log.Write("worker: the runner didn't stop in 15 s");
        Unregister();
        if (other is null)
        {
            try { File.Delete(p.NameFile); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        State.Remove(p);
        if (server is not null) Credentials.Delete("worker", server);
        return other is null;
    }
}

/// <summary>The process that keeps the worker going (<c>--run-worker</c>): one per user, it
/// starts worker.py, starts it again when it ends, and stops when asked.</summary>
internal static class Runner
{
    static readonly TimeSpan Pause = TimeSpan.FromSeconds(10);       // after the worker ends
    static readonly TimeSpan Retry = TimeSpan.FromSeconds(60);       // when it can't start
    static readonly object LogLock = new();

    public static int Run(Paths p)
    {
        using var mutex = new Mutex(false, WorkerService.RunnerMutex);
        bool mine;
        try { mine = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { mine = true; }   // the last runner died: it's ours now
        if (!mine) return 0;
        try
        {
            using var stop = new EventWaitHandle(false, EventResetMode.ManualReset, WorkerService.StopEvent, out var fresh);
            if (!fresh) stop.Reset();     // left set for a runner that is gone
            string? said = null;
            while (!stop.WaitOne(0))
            {
                var why = RunOnce(p, stop);
                if (why is null) { said = null; stop.WaitOne(Pause); continue; }
                // A reason is noted once, not at every try.
                if (why != said) Note(p, why + ": trying again every " + Retry.TotalSeconds + " s");
                said = why;
                stop.WaitOne(Retry);
            }
            Note(p, "stopped");
            return 0;
        }
        finally { mutex.ReleaseMutex(); }
    }

    /// <summary>Runs the worker once, to its end or until asked to stop (then it's killed).
    /// Returns why it couldn't start, or null when it ran.</summary>
    static string? RunOnce(Paths p, EventWaitHandle stop)
    {
        var python = Python();
        if (python is null) return "no Windows Python here (python.exe or py.exe on PATH): the worker can't run";
        if (!File.Exists(p.WorkerScript)) return "the worker's code isn't there (" + p.WorkerScript + ")";
        var st = State.Load(p);
        if (st is null) return "this PC isn't one of the servers (no state.json)";
        string? token;
        try { token = Credentials.Load("worker", st.Server); }
        catch (InvalidOperationException e) { return e.Message; }
        if (token is null) return "no worker token in Credential Manager";

        var psi = new ProcessStartInfo(python)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = p.WorkerDest,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        if (Path.GetFileName(python).Equals("py.exe", StringComparison.OrdinalIgnoreCase)) psi.ArgumentList.Add("-3");
        psi.ArgumentList.Add("-u");
        psi.ArgumentList.Add(p.WorkerScript);
        psi.Environment["TORRITIA_SERVER"] = st.Server;
        psi.Environment["TORRITIA_NAME"] = WorkerService.ReadName(p) ?? st.Name;
        psi.Environment["TORRITIA_TOKEN"] = token;
        psi.Environment["PYTHONIOENCODING"] = "utf-8";

        using var proc = new Process { StartInfo = psi };
        proc.OutputDataReceived += (_, e) => { if (e.Data != null) Append(p, e.Data); };
        proc.ErrorDataReceived += (_, e) => { if (e.Data != null) Append(p, e.Data); };
        try { proc.Start(); }
        catch (System.ComponentModel.Win32Exception e) { return "Python didn't start (" + python + "): " + e.Message; }
        Note(p, $"the worker started ({python}, process {proc.Id})");
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        using var ended = new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(proc.Handle, false) };
        if (WaitHandle.WaitAny([stop, ended]) == 0)
        {
            try { proc.Kill(entireProcessTree: true); }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
        proc.WaitForExit();      // the last of its output
        Note(p, $"the worker ended (exit code {proc.ExitCode})");
        return null;
    }

    /// <summary>python.exe, else py.exe, on PATH. The Microsoft Store's python.exe stand-in (in
    /// WindowsApps, with no Python package beside it) only opens the Store: it isn't taken.</summary>
    static string? Python()
    {
        var python = WorkerService.OnPath("python.exe");
        if (python is not null && Path.GetDirectoryName(python) is { } dir
            && dir.EndsWith("WindowsApps", StringComparison.OrdinalIgnoreCase)
            && !Directory.EnumerateDirectories(dir, "PythonSoftwareFoundation.Python.*").Any())
            python = null;
        return python ?? WorkerService.OnPath("py.exe");
    }

    /// The runner's own line in the worker's log.
    static void Note(Paths p, string s) => Append(p, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} runner: {s}");

    /// One line at the end of the worker's log, which turns over past 4 MiB into one .1 file.
    static void Append(Paths p, string line)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(p.WorkerDest);
                var file = new FileInfo(p.WorkerLog);
                if (file.Exists && file.Length > 4 << 20) File.Move(p.WorkerLog, p.WorkerLog + ".1", overwrite: true);
                File.AppendAllText(p.WorkerLog, line + Environment.NewLine);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
