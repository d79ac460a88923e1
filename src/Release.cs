using System.Security.Cryptography;
using System.Text;

namespace Torritia;

/// <summary>The app the server says it has.
/// Property names are the JSON property names.</summary>
public sealed record AppInfo(
    [property: System.Text.Json.Serialization.JsonPropertyName("available")] bool Available,
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string? Name = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("version")] string? Version = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("size")] long? Size = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("sha256")] string? Sha256 = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("build")] string? BuildId = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("source")] string? Source = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("url")] string? Url = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("min_windows")] string? MinWindows = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("arch")] string? Arch = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("key_id")] string? Key = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("signature")] string? Signature = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("authenticode")] bool? Authenticode = null);

/// <summary>
/// What a server's Download button may take: a whole answer, a newer version for this
/// machine, signed by one of the release keys.
/// </summary>
public static class Release
{
    public const string FileName = "Torritia-Setup.exe";

    const string Head = "torritia-windows-release 1";

    /// <summary>The message the release signature covers.</summary>
    public static byte[] Manifest(AppInfo i) => Encoding.UTF8.GetBytes(
        $"{Head}\nname {i.Name}\nversion {i.Version}\nsource {i.Source}\narch {i.Arch}\n" +
        $"min_windows {i.MinWindows}\nsize {i.Size?.ToString(System.Globalization.CultureInfo.InvariantCulture)}\n" +
        $"sha256 {i.Sha256}\n");

    /// <summary>The id a key is known by: the first 16 hex of the SHA-256 of its
    /// SubjectPublicKeyInfo, lower-case.</summary>
    public static string KeyId(byte[] spki) => Convert.ToHexString(SHA256.HashData(spki))[..16].ToLowerInvariant();

    /// <summary>Whether a signature is one of the given keys' (P-256, IEEE P1363; the id
    /// must be the key's own).</summary>
    public static bool Verify(byte[] message, string? signatureB64, string? keyId,
        IReadOnlyDictionary<string, string> keys)
    {
        // Missing metadata must not default to any key.
        if (signatureB64 == null || keyId == null || !keys.TryGetValue(keyId, out var spki64)) return false;
        try
        {
            var spki = Convert.FromBase64String(spki64);
            // The pin is the id of THIS key, always — a tampered table value can't carry the
            // key it claims.
            if (KeyId(spki) != keyId) return false;
            var sig = Convert.FromBase64String(signatureB64);
            if (sig.Length != 64) return false;
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(spki, out _);
            // Only a P-256 key is taken.
            if (ec.KeySize != 256 || ec.ExportParameters(false).Curve.Oid?.Value != "1.2.840.10045.3.1.7")
                return false;
            return ec.VerifyData(message, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (FormatException) { return false; }
        catch (CryptographicException) { return false; }
    }

    /// <summary>The first reason a server's answer is not this machine's to take, or null
    /// when it is.</summary>
    public static string? WhyNot(AppInfo i, string version, string source, string arch,
        string windows, IReadOnlyDictionary<string, string> keys)
    {
        if (!i.Available) return "the server has no Windows app";
        if (i.Name != FileName) return "not Torritia-Setup.exe";
        if (string.IsNullOrEmpty(source)) return "this copy wasn't built as a release";
        if (i.Version == null || i.Source == null || !Hex(i.Source, 16) || !Hex(i.Sha256, 64)
            || !Hex(i.BuildId, 16) || i.Size is not > 0 || i.Url == null || !i.Url.StartsWith('/')
            || i.MinWindows == null)
            return "the server's answer isn't a whole one";
        if (i.Source == source) return "this very build";
        if (i.Arch != arch) return "a build for " + i.Arch + ", not " + arch;
        if (Versions.Compare(i.Version, version) < 0) return i.Version + " is older than " + version;
        // An equal version is another build of the same one, and isn't taken.
        if (Versions.Compare(i.Version, version) == 0) return i.Version + " is this version (another build of it isn't taken)";
        if (Versions.Compare(i.MinWindows, windows) > 0)
            return "it needs Windows " + i.MinWindows + ", and this PC has " + windows;
        if (!Verify(Manifest(i), i.Signature, i.Key, keys))
            return "its release signature isn't one of Torritia's keys";
        return null;
    }

    static bool Hex(string? s, int n) =>
        s != null && s.Length == n && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
