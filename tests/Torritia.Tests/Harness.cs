/*
 * What the tests share: one test at a time (they set the process's environment), a test home of
 * its own for each test, and the stand-in server's address.
 */
[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace Torritia.Tests;

/// A fresh TORRITIA_HOME for one test, with the testing switches that keep it off the real PC.
public sealed class Home : IDisposable
{
    public static readonly string Server = Environment.GetEnvironmentVariable("TORRITIA_TEST_SERVER") ?? "http://127.0.0.1:8787";
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "torritia-test-" + Guid.NewGuid().ToString("N")[..8]);

    public Home()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("TORRITIA_HOME", Dir);
        Environment.SetEnvironmentVariable("TORRITIA_NO_TASKS", "1");
        Environment.SetEnvironmentVariable("TORRITIA_ANYWHERE", "1");
    }

    internal Paths Paths => new();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TORRITIA_HOME", null);
        try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
