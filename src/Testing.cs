/*
 * The environment switches of a testing build (TORRITIA_HOME, TORRITIA_ANYWHERE,
 * TORRITIA_ANY_HTTP, TORRITIA_NO_TASKS, TORRITIA_SOURCE). A Release build reads none of them.
 */
namespace Torritia;

internal static class Testing
{
    /// The variable's value, or null when it is unset, empty, or this isn't a testing build.
    public static string? Get(string name) =>
        Build.Testing && Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;

    public static bool On(string name) => Get(name) != null;
}
