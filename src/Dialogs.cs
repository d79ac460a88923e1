namespace Torritia;

// SKELETON (issue 7)
internal static class Dialogs
{
    public static bool Confirm(IWin32Window? owner, string title, string text, string button, bool danger, string? cancel = null) => throw new NotImplementedException("issue 7");
    public static void Note(IWin32Window? owner, string title, string text, bool alert) => throw new NotImplementedException("issue 7");
}
