/*
 * This PC as the server sees it: its name, and the Windows version a release may need.
 */
namespace Torritia;

internal static class Machine
{
    /// The PC's name, as Windows shows it.
    public static string DeviceName() => Environment.MachineName;

    /// The Windows version as major.minor.build, for example 10.0.26100.
    public static string WindowsVersion()
    {
        var v = Environment.OSVersion.Version;
        return $"{v.Major}.{v.Minor}.{v.Build}";
    }
}
