/*
 * This build's stamps, as --version prints them.
 */
namespace Torritia;

/// What this copy of Torritia is: its version, the source it was built from, and the keys
/// its releases are signed with.
internal static class Build
{
    public const string Version = "2.518.0";
    public const string Source = "787c2db1a036b1d6";
    public const string DeployContent = "548b5370c8";

    /// A Debug build is a testing build: only there do the TORRITIA_* switches work.
#if TESTING
    public const bool Testing = true;
#else
    public const bool Testing = false;
#endif

    /// Key id -> base64 SubjectPublicKeyInfo of each key a release may be signed with. None is
    /// known to this build, so no release passes Release.WhyNot's signature rule.
    public static readonly IReadOnlyDictionary<string, string> ReleaseKeys = new Dictionary<string, string>();
}
