namespace Torritia;

// SKELETON (issue 4)
internal static class WorkerService
{
    public static string? OtherInstall(Paths p) => throw new NotImplementedException("issue 4");
    public static void InstallCode(byte[] tgz, Paths p) => throw new NotImplementedException("issue 4");
    public static void WriteName(string name, Paths p) => throw new NotImplementedException("issue 4");
    public static string Register(Paths p, string exe) => throw new NotImplementedException("issue 4");
    public static void StartRunner(Paths p, string exe) => throw new NotImplementedException("issue 4");
    public static bool StopRunner(TimeSpan timeout) => throw new NotImplementedException("issue 4");
    public static void RestartRunner(Paths p, string exe) => throw new NotImplementedException("issue 4");
    public static bool RunnerRunning() => throw new NotImplementedException("issue 4");
    public static bool ClaudeInstalled(Paths p) => throw new NotImplementedException("issue 4");
    public static bool GitInstalled() => throw new NotImplementedException("issue 4");
    public static void Disconnect(Paths p, string server) => throw new NotImplementedException("issue 4");
    public static void Uninstall(Paths p, string? server) => throw new NotImplementedException("issue 4");
}
internal static class Runner
{
    public static int Run(Paths p) => throw new NotImplementedException("issue 4");
}
