namespace Torritia;

// SKELETON (issue 3)
internal static class Cli
{
    public static void Out(string s) => throw new NotImplementedException("issue 3");
    public static void Err(string s) => throw new NotImplementedException("issue 3");
    public static int Wait(Func<Task> work) => throw new NotImplementedException("issue 3");
    public static int Status() => throw new NotImplementedException("issue 3");
    public static int SignIn(string server, bool pairServer) => throw new NotImplementedException("issue 3");
    public static int CheckUpdate(string server, string version) => throw new NotImplementedException("issue 3");
}
internal static class Credentials
{
    public static void Save(string kind, string server, string token) => throw new NotImplementedException("issue 3");
    public static string? Load(string kind, string server) => throw new NotImplementedException("issue 3");
    public static void Delete(string kind, string server) => throw new NotImplementedException("issue 3");
}
