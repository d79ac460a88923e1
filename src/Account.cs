using System;
using System.IO;

namespace Torritia;

// This machine's standing with a server: which server, the device id and name,
// and when it signed in. The token itself is not kept here.
internal sealed record Account(string Server, string DeviceId, string Name, double SignedInAt)
{
    // A file still holding a plaintext token from an older build is rewritten
    // at once, without it.
    public static Account Load(Paths p)
    {
        var account = Json.Read<Account>(p.AccountFile);
        try { if (account != null && File.ReadAllText(p.AccountFile).Contains("vcd1.")) account.Save(p); }
        catch (IOException) { }
        return account;
    }

    public void Save(Paths p) => Json.Write(p.AccountFile, this);
    public static void Remove(Paths p) => Json.Delete(p.AccountFile);

    // The token lives in the credential store, under the server's name.
    public string LoadToken()
    {
        try { return Credentials.Load("device", Server); }
        catch (InvalidOperationException) { return null; }
    }
}
