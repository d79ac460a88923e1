namespace Torritia;

// SKELETON (issue 7)
internal static class Native
{
    public const uint MF_STRING = 0, MF_GRAYED = 1, MF_CHECKED = 8, MF_SEPARATOR = 0x800;
    public const uint MIIM_BITMAP = 0x80;
    public const uint TPM_RIGHTBUTTON = 2, TPM_NONOTIFY = 0x80, TPM_RETURNCMD = 0x100;
    public struct MENUITEMINFO { public int cbSize; public uint fMask; public nint hbmpItem; }
    public static nint CreatePopupMenu() => throw new NotImplementedException("issue 7");
    public static bool AppendMenu(nint menu, uint flags, UIntPtr id, string? text) => throw new NotImplementedException("issue 7");
    public static bool SetMenuItemInfo(nint menu, uint item, bool byPosition, ref MENUITEMINFO mi) => throw new NotImplementedException("issue 7");
    public static int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, IntPtr tpm) => throw new NotImplementedException("issue 7");
    public static bool PostMessage(nint hwnd, uint msg, IntPtr w, IntPtr l) => throw new NotImplementedException("issue 7");
    public static bool DestroyMenu(nint menu) => throw new NotImplementedException("issue 7");
    public static bool DeleteObject(nint o) => throw new NotImplementedException("issue 7");
    public static int GetDpiForWindow(nint hwnd) => throw new NotImplementedException("issue 7");
    public static bool SetForegroundWindow(nint hwnd) => throw new NotImplementedException("issue 7");
    public static bool AllowSetForegroundWindow(int pid) => throw new NotImplementedException("issue 7");
    public static nint Dot(uint argb, int side) => throw new NotImplementedException("issue 7");
    public static void FollowDarkMode() => throw new NotImplementedException("issue 7");
    public static void DarkTitleBar(nint hwnd, bool dark) => throw new NotImplementedException("issue 7");
    public static void Shortcut(string lnk, string target, string description, string workdir) => throw new NotImplementedException("issue 6");
    public static void SHChangeNotify(int eventId, uint flags, IntPtr a, IntPtr b) => throw new NotImplementedException("issue 6");
    public static int VerifyAuthenticode(string path) => throw new NotImplementedException("issue 6");
}
