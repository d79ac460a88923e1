/*
 * The Win32 calls the app makes itself: the tray menu's, the dark title bars and menus, bringing
 * a window to the front, the Start menu's shortcut, and the Authenticode check of an update.
 * Calls that some Windows (or Wine) lacks are looked up or caught, and skipped where they're missing.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Torritia;

internal static class Native
{
    public const uint MF_STRING = 0, MF_GRAYED = 1, MF_CHECKED = 8, MF_SEPARATOR = 0x800;
    public const uint MIIM_BITMAP = 0x80;
    public const uint TPM_RIGHTBUTTON = 2, TPM_NONOTIFY = 0x80, TPM_RETURNCMD = 0x100;

    /// A menu item's settings, as SetMenuItemInfo takes them; fMask says which are set.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MENUITEMINFO
    {
        public int cbSize;
        public uint fMask, fType, fState, wID;
        public nint hSubMenu, hbmpChecked, hbmpUnchecked, dwItemData, dwTypeData;
        public uint cch;
        public nint hbmpItem;
    }

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint CreatePopupMenu();
    [DllImport("user32.dll", EntryPoint = "AppendMenuW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool AppendMenu(nint menu, uint flags, UIntPtr id, string? text);
    [DllImport("user32.dll", EntryPoint = "SetMenuItemInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetMenuItemInfo(nint menu, uint item, bool byPosition, ref MENUITEMINFO mi);
    /// With TPM_RETURNCMD: the chosen item's id, 0 when none was chosen.
    [DllImport("user32.dll", SetLastError = true)]
    public static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, IntPtr tpm);
    [DllImport("user32.dll", EntryPoint = "PostMessageW", SetLastError = true)]
    public static extern bool PostMessage(nint hwnd, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool DestroyMenu(nint menu);
    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint o);
    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hwnd);
    /// -1 (ASFW_ANY): whichever process comes next may bring its window to the front.
    [DllImport("user32.dll")]
    public static extern bool AllowSetForegroundWindow(int pid);
    [DllImport("shell32.dll")]
    public static extern void SHChangeNotify(int eventId, uint flags, IntPtr a, IntPtr b);

    [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
    static extern int DpiForWindow(nint hwnd);

    /// The window's DPI; 96 where Windows has no GetDpiForWindow (before Windows 10 1607).
    public static int GetDpiForWindow(nint hwnd)
    {
        try { return DpiForWindow(hwnd); }
        catch (EntryPointNotFoundException) { return 96; }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    [DllImport("gdi32.dll")]
    static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER bmi, uint usage, out nint bits, nint section, uint offset);

    /// A menu item's mark: a round dot of the colour (0xAARRGGBB), smoothed at the edge, in a
    /// transparent square of side pixels. A 32-bit top-down DIB section with premultiplied
    /// alpha, which is what menus draw with transparency. The caller deletes it (DeleteObject).
    public static nint Dot(uint argb, int side)
    {
        var bmi = new BITMAPINFOHEADER { biSize = Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = side, biHeight = -side, biPlanes = 1, biBitCount = 32 };
        var bitmap = CreateDIBSection(0, ref bmi, 0 /* DIB_RGB_COLORS */, out var bits, 0, 0);
        if (bitmap == 0) return 0;
        var pixels = new int[side * side];
        // The dot takes five eighths of the square, centred; each pixel is covered by the part of
        // its 4×4 samples that fall inside the circle.
        double r = side * 5 / 16.0, c = side / 2.0;
        uint a = argb >> 24, red = (argb >> 16) & 0xFF, green = (argb >> 8) & 0xFF, blue = argb & 0xFF;
        for (var y = 0; y < side; y++)
            for (var x = 0; x < side; x++)
            {
                var inside = 0;
                for (var sy = 0; sy < 4; sy++)
                    for (var sx = 0; sx < 4; sx++)
                    {
                        double dx = x + (sx + 0.5) / 4 - c, dy = y + (sy + 0.5) / 4 - c;
                        if (dx * dx + dy * dy <= r * r) inside++;
                    }
                var alpha = a * (uint)inside / 16;
                pixels[y * side + x] = (int)(alpha << 24 | red * alpha / 255 << 16 | green * alpha / 255 << 8 | blue * alpha / 255);
            }
        Marshal.Copy(pixels, 0, bits, pixels.Length);
        return bitmap;
    }

    [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode)]
    static extern nint LoadLibrary(string name);
    [DllImport("kernel32.dll")]
    static extern nint GetProcAddress(nint module, nint ordinal);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate int SetPreferredAppMode(int mode);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate void FlushMenuThemes();

    /// Context menus follow Windows' dark mode: uxtheme's SetPreferredAppMode (ordinal 135)
    /// with AllowDark, then FlushMenuThemes (136). Windows exports them by number only and
    /// only from Windows 10 1903 (build 18362) on; Wine doesn't have them. Missing: skipped.
    public static void FollowDarkMode()
    {
        if (Environment.OSVersion.Version.Build < 18362) return;
        var uxtheme = LoadLibrary("uxtheme.dll");
        if (uxtheme == 0) return;
        var set = GetProcAddress(uxtheme, 135);
        var flush = GetProcAddress(uxtheme, 136);
        if (set == 0 || flush == 0) return;
        Marshal.GetDelegateForFunctionPointer<SetPreferredAppMode>(set)(1 /* AllowDark */);
        Marshal.GetDelegateForFunctionPointer<FlushMenuThemes>(flush)();
    }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// A dark or light title bar (DWMWA_USE_IMMERSIVE_DARK_MODE). Windows that don't know
    /// the attribute keep theirs.
    public static void DarkTitleBar(nint hwnd, bool dark)
    {
        var on = dark ? 1 : 0;
        try { DwmSetWindowAttribute(hwnd, 20, ref on, sizeof(int)); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink { }

    /// The shell's link object; only the calls up to SetPath, in their order, are spelled out.
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    interface IShellLinkW
    {
        void GetPath([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file, int max, IntPtr data, uint flags);
        void GetIDList(out IntPtr list);
        void SetIDList(IntPtr list);
        void GetDescription([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short key);
        void SetHotkey(short key);
        void GetShowCmd(out int show);
        void SetShowCmd(int show);
        void GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder path, int max, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    /// Writes a shortcut (.lnk) at lnk to target, with its description (the tip) and the
    /// folder it starts in. A COM failure comes out as an exception.
    public static void Shortcut(string lnk, string target, string description, string workdir)
    {
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(target);
            link.SetDescription(description);
            link.SetWorkingDirectory(workdir);
            ((IPersistFile)link).Save(lnk, true);
        }
        finally { Marshal.FinalReleaseComObject(link); }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WINTRUST_FILE_INFO
    {
        public int cbStruct;
        public nint pcwszFilePath, hFile, pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WINTRUST_DATA
    {
        public int cbStruct;
        public nint pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public nint pSignatureSettings;
    }

    [DllImport("wintrust.dll")]
    static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);

    /// WinVerifyTrust's answer on the file's Authenticode signature: 0 when it verifies,
    /// 0x800B0100 (TRUST_E_NOSIGNATURE) when there is none, another error when it's there
    /// and doesn't verify. No UI, and no revocation check: an update is checked offline too.
    public static int VerifyAuthenticode(string path)
    {
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");   // WINTRUST_ACTION_GENERIC_VERIFY_V2
        var name = Marshal.StringToHGlobalUni(path);
        var file = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(new WINTRUST_FILE_INFO { cbStruct = Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = name }, file, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,             // WTD_UI_NONE
                fdwRevocationChecks = 0,    // WTD_REVOKE_NONE
                dwUnionChoice = 1,          // WTD_CHOICE_FILE
                pFile = file,
                dwStateAction = 1,          // WTD_STATEACTION_VERIFY
                dwProvFlags = 0x10,         // WTD_REVOCATION_CHECK_NONE
            };
            var result = WinVerifyTrust(-1 /* INVALID_HANDLE_VALUE: no UI */, ref action, ref data);
            data.dwStateAction = 2;         // WTD_STATEACTION_CLOSE
            WinVerifyTrust(-1, ref action, ref data);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(file);
            Marshal.FreeHGlobal(name);
        }
    }
}
