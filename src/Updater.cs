using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torritia;

/// What the updater is doing, and the line the tray menu gives it.
sealed record UpdatePhase(UpdateKind Kind, string? Version = null, string? Why = null)
{
  /// The line this phase is on in the menu, null when it has nothing to say.
  public string? MenuLine => Kind switch
  {
    UpdateKind.Checking => Lang.T("Checking for updates…"),
    UpdateKind.Downloading => Lang.T("Downloading Torritia {0}…", Version!),
    UpdateKind.Ready => Lang.T("Restart to update to Torritia {0}", Version!),
    UpdateKind.Manual => Lang.T("Torritia {0} is out: download it…", Version!),
    UpdateKind.Failed => Lang.T("Couldn't update: {0}", Why!),
    _ => null,
  };
}

/// Checks for a newer Torritia, downloads it, checks the download against the server's
/// signed entry, and puts it in place when nobody is in a session: the next start is
/// the new one.
sealed class Updater(Core core)
{
  public static readonly TimeSpan Every = TimeSpan.FromHours(4);

  bool busy, installing;
  public AppInfo? Latest { get; private set; }
  /// The binary downloaded and checked, waiting to be put in place.
  public (string Path, string Version)? Staged { get; private set; }

  UpdatePhase phase = new(UpdateKind.Idle);
  public UpdatePhase Phase
  {
    get => phase;
    private set { if (value == phase) return; phase = value; Changed?.Invoke(); }
  }
  public event Action? Changed;

  /// Whether nobody is in a session right now: only then is a checked update installed.
  public Func<bool> NobodyInIt = () => false;
  /// Whether the microphone or the camera is in use: the update is not put in place then.
  public Func<bool> Capturing = () => false;
  /// Starts the program again with the given arguments once the update is in place.
  public Action<string[]> Relaunch = _ => { };

  /// The server updates come from: the account's, else the pairing's, else the default.
  public string Server => core.Account?.Server ?? core.State?.Server ?? core.Server;

  /// Why this copy can't update itself, or null when it can: it must be the installed
  /// one, in a folder this account can write to.
  public string? CantUpdateHere()
  {
    if (!Setup.RunningInstalled(core.Paths))
      return Lang.T("this copy of Torritia isn't the installed one");
    try
    {
      var probe = System.IO.Path.Combine(core.Paths.InstallDir, $".probe-{Environment.ProcessId}");
      System.IO.File.WriteAllText(probe, "");
      System.IO.File.Delete(probe);
      return null;
    }
    catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
    { return Lang.T("this account can't change {0}", core.Paths.InstallDir); }
  }

  public async Task Check(bool manual = false)
  {
    if (busy || installing) return;
    if (Phase.Kind == UpdateKind.Ready)
    {
      // One was taken and not installed: install it now if nobody is in a session.
      if (NobodyInIt()) await Install(relaunch: true, background: !manual);
      return;
    }
    busy = true;
    try
    {
      if (manual) Phase = new UpdatePhase(UpdateKind.Checking);
      var api = new ServerApi(Server);
      var info = await api.AppInfoAsync();
      Latest = info;
      var source = Testing.Get("TORRITIA_SOURCE") ?? Build.Source;
      var why = Release.WhyNot(info, Build.Version, source, "x64", Machine.WindowsVersion(),
        Build.ReleaseKeys);
      if (why is not null)
      {
        if (manual || Phase.Kind != UpdateKind.Ready) Phase = new UpdatePhase(UpdateKind.Current);
        // A release from another source is worth a log line, with the reason it isn't taken.
        if (info.Available && info.Source != source)
          Log.Write($"updater: not taking {info.Version} ({info.Source}): {why}");
        return;
      }
      var newer = info.Version!;
      if (CantUpdateHere() is { } blocked)
      {
        // Not a failure: the menu says it needs doing by hand.
        Log.Write($"updater: Torritia {newer} is out; {blocked}");
        Phase = new UpdatePhase(UpdateKind.Manual, newer);
        return;
      }
      Phase = new UpdatePhase(UpdateKind.Downloading, newer);
      string file = await Download(info);
      string? fault = await Task.Run(() => CheckFile(file, info, core.Paths));
      if (fault is not null) { File.Delete(file); throw new InstallError(fault); }
      Staged = (file, newer);
      Phase = new UpdatePhase(UpdateKind.Ready, newer);
      Log.Write($"updater: Torritia {newer} ({info.Source}) downloaded and checked");
      if (NobodyInIt()) await Install(relaunch: true, background: true);
    }
    catch (Exception e)
    {
      // Only a manual check shows the failure; otherwise it is only logged.
      Log.Write("updater: " + e.Message);
      Phase = manual ? new UpdatePhase(UpdateKind.Failed, Why: Strings.Short(e, 160))
        : Staged is not null ? Phase : new UpdatePhase(UpdateKind.Idle);
    }
    finally { busy = false; }
  }

  /// Downloads the new file named by `info`, verifying size and SHA-256 while streaming,
  /// and removes download files from older versions.
  async Task<string> Download(AppInfo info)
  {
    Directory.CreateDirectory(core.Paths.Updates);
    // An interrupted older download, or an `.exe` from an update that was never used.
    foreach (var f in Directory.EnumerateFiles(core.Paths.Updates))
      try { File.Delete(f); }
      catch (IOException) { }
    var dest = Path.Combine(core.Paths.Updates, info.BuildId + ".exe");

    using var http = ServerApi.MakeClient(timeout: TimeSpan.FromMinutes(30));
    // The update file is never named by server JSON.
    using var resp = await http.GetAsync(Server + info.Url,
      HttpCompletionOption.ResponseHeadersRead);
    if (resp.StatusCode != HttpStatusCode.OK)
      throw new InstallError(Lang.T("the download answered HTTP {0}", (int)resp.StatusCode));
    using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    var got = 0L;
    await using (var body = await resp.Content.ReadAsStreamAsync())
    await using (var f = new FileStream(dest, FileMode.Create, FileAccess.Write))
    {
      var buf = new byte[64 * 1024];
      int n;
      while ((n = await body.ReadAsync(buf)) > 0)
      {
        got += n;
        if (info.Size is { } expected && got > expected) break;  // stop, don't store it
        sha.AppendData(buf, 0, n);
        await f.WriteAsync(buf.AsMemory(0, n));
      }
    }
    if (got != info.Size || Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() != info.Sha256)
    {
      File.Delete(dest);
      throw new InstallError(Lang.T("the download arrived changed (its size or SHA-256 isn't the signed one)"));
    }
    // The signature is checked afterwards, in `CheckFile`.
    return dest;
  }

  /// Checks a downloaded file: its bytes against the entry's signed size and SHA-256,
  /// the version stamp against what the entry says it is, and the Authenticode
  /// signature against whatever signs the running program. Null when it checks out.
  public static string? CheckFile(string path, AppInfo info, Paths p)
  {
    var f = new FileInfo(path);
    if (!f.Exists || f.Length != info.Size) return Lang.T("its size isn't the signed one");
    using (var s = File.OpenRead(path))
      if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s)).ToLowerInvariant() != info.Sha256)
        return Lang.T("its SHA-256 isn't the signed one");
    var stamp = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
    if (stamp.ProductName != "Torritia" || stamp.ProductVersion != info.Version + "+" + info.Source)
      return Lang.T("it says it's {0} {1}, not Torritia {2}+{3}",
        stamp.ProductName!, stamp.ProductVersion!, info.Version!, info.Source!);
    // The running program's signer is remembered once its signature verifies; from then
    // on an update must verify and carry the same signer. With none remembered, an
    // unsigned file is let through, one whose signature fails is not.
    var running = Environment.ProcessPath;
    var settings = Settings.Load(p);
    if (running != null && Native.VerifyAuthenticode(running) == 0)
      if (Signer(running) is { } theirs && settings.SignedBy != theirs)
      { settings.SignedBy = theirs; settings.Save(p); }
    var code = Native.VerifyAuthenticode(path);
    var pinned = settings.SignedBy;
    if (pinned != null)
    {
      // Even with the same subject, only a signature that verifies is accepted.
      if (code != 0)
        return Lang.T("Torritia here is signed by its publisher and the update isn't (WinVerifyTrust {0})", $"{code:x8}");
      if (Signer(path) != pinned)
        return Lang.T("the update is signed by another publisher");
    }
    else if (code is not (0 or unchecked((int)0x800B0100)))
    { return Lang.T("its signature is there but doesn't verify (WinVerifyTrust {0})", $"{code:x8}"); }
    return null;
  }

  /// The signer's subject, without checking the chain (WinVerifyTrust, not this, says
  /// whether the signature is good).
  static string? Signer(string path)
  {
    try { return X509Certificate.CreateFromSignedFile(path).Subject; }
    catch (Exception) { return null; }
  }

  /// Puts the staged file in the place of the running binary, unless the microphone or
  /// camera is in use, and then hands over to the new copy with `--after-update`.
  public async Task<bool> Install(bool relaunch, bool background = false)
  {
    if (installing || Staged is not { } staged) return false;
    if (Capturing())
    { Log.Write("updater: a call or the voice uses the microphone or camera: the update waits for it to end"); return false; }
    installing = true;
    try
    {
      if (!await Task.Run(() => PutInPlace(staged))) return false;
    }
    finally { installing = false; }
    if (relaunch)
    {
      // An update taken on its own starts the new copy with `--background`.
      Relaunch(background ? ["--after-update", Environment.ProcessId.ToString(), "--background"]
        : ["--after-update", Environment.ProcessId.ToString()]);
    }
    return true;
  }

  bool PutInPlace((string Path, string Version) staged)
  {
    var p = core.Paths;
    var running = WorkerService.RunnerRunning();
    if (running && !WorkerService.StopRunner(TimeSpan.FromSeconds(15)))
      // A running program can be renamed: the swap goes ahead anyway.
      Log.Write("updater: the worker's runner didn't stop in 15 s: swapping anyway (a running program can be renamed)");
    try { Setup.SwapIn(staged.Path, p.InstalledExe); }
    catch (Exception e)
    {
      Log.Write("updater: couldn't put Torritia " + staged.Version + " in place: " + e.Message);
      // The runner was stopped for the swap: start it again.
      if (running) WorkerService.StartRunner(p, p.InstalledExe);
      Phase = new UpdatePhase(UpdateKind.Failed, Why: Strings.Short(e, 160));
      return false;
    }
    Staged = null;
    Log.Write("updater: Torritia " + staged.Version + " is in place at " + p.InstalledExe);
    // Let the new binary unpack what it carries, waiting a minute at most.
    try
    {
      var unpack = new System.Diagnostics.ProcessStartInfo(p.InstalledExe)
        { UseShellExecute = false, CreateNoWindow = true };
      unpack.ArgumentList.Add("--unpack");
      using var u = System.Diagnostics.Process.Start(unpack);
      if (u != null && !u.WaitForExit(60_000)) Log.Write("updater: --unpack is taking long; going on");
    }
    catch (Exception e) { Log.Write("updater: --unpack: " + e.Message); }
    if (running || core.State is { Name: not null }) WorkerService.StartRunner(p, p.InstalledExe);
    return true;
  }
}
