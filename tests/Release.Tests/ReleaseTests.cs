/*
 * Tests Release.WhyNot, which gives null for a release the updater takes and a reason otherwise.
 * The key is a P-256 key made for this class, and the key table holds only that key under the id
 * Release.KeyId gives it. Signed signs Release.Manifest of a record in IEEE P1363 form. The local
 * WhyNot fills in this machine's version, source, arch and Windows version. Each test changes one
 * fact of Newer, or of the machine, and checks the reason.
 */
using System.Security.Cryptography;
using Torritia;
using Xunit;

namespace Release.Tests;

/// Release.WhyNot with a key pair of the test's own: what the updater takes and refuses.
public class ReleaseTests
{
    const string Mine = "2.518.0", MySource = "787c2db1a036b1d6", Windows = "10.0.26100";
    static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly string Spki = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());
    static readonly string Id = Torritia.Release.KeyId(Key.ExportSubjectPublicKeyInfo());
    static readonly Dictionary<string, string> Keys = new() { [Id] = Spki };

    static AppInfo Signed(AppInfo i, ECDsa key = null, string id = null)
    {
        // The id is set first, so the signature is made over the record as it is returned, bar the
        // signature itself.
        i = i with { Key = id ?? Id };
        var sig = (key ?? Key).SignData(Torritia.Release.Manifest(i), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return i with { Signature = Convert.ToBase64String(sig) };
    }

    /// <summary>
    /// Newer is a valid update for the defaults: 2.519.0 against Mine's 2.518.0, a source other
    /// than MySource, and a minimum of 10.0.17763 under 10.0.26100. Its URL names its build,
    /// bbbbbbbbbbbbbbbb.
    /// </summary>
    static readonly AppInfo Newer = Signed(new AppInfo(true, "Torritia-Setup.exe", "2.519.0", 1234,
        new string('a', 64), new string('b', 16), "0123456789abcdef", "/download/windows/bbbbbbbbbbbbbbbb.exe",
        "10.0.17763", "x64"));

    static string WhyNot(AppInfo i, string version = Mine, string source = MySource, string arch = "x64",
        string windows = Windows) => Torritia.Release.WhyNot(i, version, source, arch, windows, Keys);

    [Fact]
    public void ANewerSignedReleaseIsTaken() => Assert.Null(WhyNot(Newer));

    [Fact]
    public void AFactChangedAfterSigningIsRefused()
    {
        Assert.Contains("signature", WhyNot(Newer with { Size = 1235 }));
        Assert.Contains("signature", WhyNot(Newer with { Version = "2.520.0" }));
        Assert.Contains("signature", WhyNot(Newer with { Sha256 = new string('c', 64) }));
        Assert.Contains("signature", WhyNot(Newer with { MinWindows = "10.0.10240" }));
        // A wrong name gets its own exact reason, not a signature one.
        Assert.Equal("not Torritia-Setup.exe", WhyNot(Newer with { Name = "Torritia.exe" }));
    }

    [Fact]
    public void AnUnknownKeyIsRefused()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var otherId = Torritia.Release.KeyId(other.ExportSubjectPublicKeyInfo());
        // Signed with a key whose id isn't in Keys.
        Assert.Contains("signature", WhyNot(Signed(Newer, other, otherId)));
        // Signed by another key under the known key's id: the id is the known key's, the signature isn't.
        Assert.Contains("signature", WhyNot(Signed(Newer, other, Id)));
        // A table whose value isn't the key its id names.
        Assert.False(Torritia.Release.Verify(Torritia.Release.Manifest(Newer), Newer.Signature, Id,
            new Dictionary<string, string> { [Id] = Convert.ToBase64String(other.ExportSubjectPublicKeyInfo()) }));
        // With an empty key table, even a release signed with the test key is refused.
        Assert.Contains("signature", Torritia.Release.WhyNot(Newer, Mine, MySource, "x64", Windows,
            new Dictionary<string, string>()));
    }

    [Fact]
    public void OnlyANewerBuildForThisMachineIsTaken()
    {
        // Running 2.520.0 makes 2.519.0 older, and running 2.519.0 makes it this same version. A
        // source equal to Newer's is this very build, and an empty source is a copy not built as a
        // release.
        Assert.Contains("older", WhyNot(Newer, version: "2.520.0"));
        Assert.Contains("this version", WhyNot(Newer, version: "2.519.0"));
        Assert.Equal("this very build", WhyNot(Newer, source: Newer.Source));
        Assert.Equal("this copy wasn't built as a release", WhyNot(Newer, source: ""));
        Assert.Contains("arm64", WhyNot(Newer, arch: "arm64"));
        Assert.Contains("needs Windows", WhyNot(Newer, windows: "6.1.7601"));
        Assert.Equal("the server has no Windows app", WhyNot(new AppInfo(false)));
        Assert.Equal("the server's answer isn't a whole one", WhyNot(Newer with { Url = "https://elsewhere/x.exe" }));
    }
}
