/*
 * Tokens live in Windows Credential Manager, one generic credential per kind and server, never
 * in a file. A test home (TORRITIA_HOME) keeps its own names, as it keeps its own mutex.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Torritia;

internal static class Credentials
{
    const int CRED_TYPE_GENERIC = 1, CRED_PERSIST_LOCAL_MACHINE = 2, ERROR_NOT_FOUND = 1168;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CREDENTIAL
    {
        public int Flags, Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist, AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias, UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredWrite(ref CREDENTIAL credential, int flags);
    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredRead(string target, int type, int flags, out IntPtr credential);
    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredDelete(string target, int type, int flags);
    [DllImport("advapi32.dll")]
    static extern void CredFree(IntPtr buffer);

    static string Target(string kind, string server) => $"Torritia{Program.Suffix}/{kind}/{server}";

    public static void Save(string kind, string server, string token)
    {
        var blob = Encoding.UTF8.GetBytes(token);
        var mem = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, mem, blob.Length);
            var c = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC, TargetName = Target(kind, server), UserName = kind,
                CredentialBlob = mem, CredentialBlobSize = blob.Length, Persist = CRED_PERSIST_LOCAL_MACHINE,
            };
            if (!CredWrite(ref c, 0))
                throw new InvalidOperationException(Lang.T("Credential Manager didn't keep the token: {0}",
                    new Win32Exception(Marshal.GetLastWin32Error()).Message));
        }
        finally { Marshal.FreeHGlobal(mem); }
    }

    /// The token, or null when there is none; InvalidOperationException when the store can't be read.
    public static string? Load(string kind, string server)
    {
        if (!CredRead(Target(kind, server), CRED_TYPE_GENERIC, 0, out var p))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ERROR_NOT_FOUND) return null;
            throw new InvalidOperationException(Lang.T("Credential Manager can't be read: {0}", new Win32Exception(error).Message));
        }
        try
        {
            var c = Marshal.PtrToStructure<CREDENTIAL>(p);
            var blob = new byte[c.CredentialBlobSize];
            if (blob.Length > 0) Marshal.Copy(c.CredentialBlob, blob, 0, blob.Length);
            return Encoding.UTF8.GetString(blob);
        }
        finally { CredFree(p); }
    }

    public static void Delete(string kind, string server) => CredDelete(Target(kind, server), CRED_TYPE_GENERIC, 0);
}
