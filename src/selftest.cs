/*
 * Runs the app's self-test offline. Run feeds fixed inputs to the core helpers and reports each
 * outcome to one shared Checks, which counts failures and keeps one line per failure for the
 * caller. The areas covered are server addresses, sign-in return links, the secrets window's
 * rules, versions, user-facing strings and languages. It also installs worker update bundles that
 * Tgz and TgzLink build in memory, into a throwaway temp folder. The release rules run only when
 * both keys and a signed release are passed in. The language checks change the app's current
 * language and always put the previous one back in a finally block.
 */
using System.IO.Compression;
using System.Formats.Tar;

namespace Torritia;

/// <summary>
/// A passing check leaves no trace, so Failed at zero with an empty Lines means every check passed.
/// </summary>
public sealed class Checks
{
    /// <summary>
    /// A public mutable count that the caller reads after Run; Check only ever increments it.
    /// </summary>
    public int Failed;
    public readonly List<string> Lines = [];

    /// <summary>
    /// Records nothing when ok is true; otherwise it bumps Failed and adds one line built from
    /// what, so what should read as a short statement of the expectation.
    /// </summary>
    public void Check(bool ok, string what)
    {
        if (!ok)
        {
            Failed++;
            Lines.Add($"selftest: FAILED {what}");
        }
    }

    /// <summary>
    /// Records a failure, as Check does, unless the action throws a T.
    /// </summary>
    public void Throws<T>(Action act, string what) where T : Exception
    {
        try { act(); }
        catch (T) { return; }
        catch (Exception e) { Check(false, $"{what} (threw {e.GetType().Name})"); return; }
        Check(false, what);
    }
}

/// <summary>
/// --selftest: the core checks, offline and with no release keys, so the release rules are skipped.
/// </summary>
internal static class SelfTest
{
    public static int Run()
    {
        var c = new Checks();
        CoreChecks.Run(c);
        foreach (var line in c.Lines) Cli.Out(line);
        Cli.Out(c.Failed == 0 ? "selftest: all passed" : $"selftest: {c.Failed} failed");
        return c.Failed == 0 ? 0 : 1;
    }
}

public static class CoreChecks
{
    /// <summary>
    /// keys and signed default to null, and without both of them the release checks are skipped
    /// while everything else still runs.
    /// </summary>
    public static void Run(Checks c, IReadOnlyDictionary<string, string>? keys = null,
                           AppInfo? signed = null)
    {
        // The server's address
        c.Check(ServerAddress.Normalize("service.example") == "https://service.example", "a bare host gets https");
        // Normalize keeps only scheme, host and port, so the path and trailing slash are dropped
        // and the host is lowercased.
        c.Check(ServerAddress.Normalize("https://SERVICE.example/some/path/") == "https://service.example",
            "the path goes, the host is lowercase");
        c.Check(ServerAddress.Normalize("http://127.0.0.1:8787") == "http://127.0.0.1:8787",
            "plain http to this PC");
        // Without anyHttp, http to any host outside Local gives null rather than an https upgrade.
        c.Check(ServerAddress.Normalize("http://service.example") == null, "never plain http elsewhere");
        // true as the second argument lifts the local-only rule for http, and the port is kept.
        c.Check(ServerAddress.Normalize("http://192.168.1.5:8787", true) == "http://192.168.1.5:8787",
            "a test build's http elsewhere");
        // A scheme other than http or https gives null, and whitespace-only input trims to empty
        // and gives null.
        c.Check(ServerAddress.Normalize("ftp://x") == null && ServerAddress.Normalize("  ") == null,
            "not an address");
        // Credentials in the address are the classic way to lead the user astray, and the
        // server's name is the only thing a Windows user can recognise it by
        c.Check(ServerAddress.Normalize("https://user:pw@service.example") == null, "no credentials in the address");
        // Host only strips the scheme prefix, so a non-default port stays part of the name shown.
        c.Check(ServerAddress.Host("https://service.example") == "service.example"
            && ServerAddress.Host("http://127.0.0.1:8787") == "127.0.0.1:8787", "the server's name");
        // Same ignores the path and fragment, but an explicit 8443, http's port 80 and a longer
        // host that merely begins with the server's name all differ in scheme, host or port.
        c.Check(ServerAddress.Same("https://service.example/#/talk", "https://service.example")
            && !ServerAddress.Same("https://service.example:8443/", "https://service.example")
            && !ServerAddress.Same("http://service.example/", "https://service.example")
            && !ServerAddress.Same("https://service.example.evil.com/", "https://service.example"), "the server's own pages");

        // The way an app sign-in comes back on torritia://
        var ok = SignInReturn.Parse("torritia://paired?pair=p_1&grant=g%2Bx");
        // Query values are URL-decoded, so %2B comes back as the plus inside the grant.
        c.Check(ok?.pair == "p_1" && ok?.grant == "g+x", "the sign-in's way back");
        var ended = SignInReturn.Parse("torritia://paired?pair=p_1&error=ended");
        // An error value with no grant still returns the pair with a null grant, which the
        // positional pattern matches.
        c.Check(ended is ("p_1", null), "a sign-in that ended");
        // Each is refused for a different reason: another scheme, no pair, a host other than
        // paired, and a string that doesn't parse as an absolute URI.
        c.Check(SignInReturn.Parse("torritia-server://paired?pair=a&grant=b") is null
            && SignInReturn.Parse("torritia://paired?grant=b") is null
            && SignInReturn.Parse("torritia://other?pair=a&grant=b") is null
            && SignInReturn.Parse("not a url") is null, "not the sign-in's");

        SecretsWindowChecks(c);

        // Parts compare as integers, so 97 beats 96 and 9 loses to 10, and a missing part counts
        // as 0, so 2.97 equals 2.97.0.
        c.Check(Versions.Compare("2.97.0", "2.96.10") == 1 && Versions.Compare("2.97", "2.97.0") == 0
                && Versions.Compare("2.9.0", "2.10.0") == -1, "versions compare by number");
        c.Check(Strings.JsString("a\"b") == "\"a\\u0022b\"" && !Strings.JsString("</script>").Contains("</"),
            "a JavaScript string");
        // Only the first letter is uppercased, and an empty string stays empty.
        c.Check(Strings.Capital("this copy") == "This copy" && Strings.Capital("") == "",
            "a reason starts a sentence");
        // Uninstall says what it takes, and that a joined server's worker stays
        c.Check(Strings.UninstallText(null).Contains("the worker, its code and VC Computer are taken off")
                && Strings.UninstallText("PC-7").Contains("joined with a command here (PC-7) stays")
                && !Strings.UninstallText("PC-7").Contains("taken off it"),
            "Uninstall says a joined server's worker stays");
        // A PC the server refuses says who can add their own servers, and what then, once
        var why = Strings.NotServerWhy(403,
            "this account can't add servers of its own: ask the admin to turn on "
            + "Their own servers (HTTP 403)");
        // The server's 403 reason is reworded into this exact sentence, so any change to that
        // wording must change the expected text here as well.
        c.Check(why == "Your account can't add servers of its own yet: ask your admin to "
                     + "turn on Their own servers, then turn this on.", "a PC the server refused "
            + "(no servers of the account's own) says who can change that, and what then");
        // Status 0 and status 500 both wrap the given reason between the same lead-in and the same
        // retry hint.
        c.Check(Strings.NotServerWhy(0, "can't reach service.example (timed out).")
                    == "It couldn't connect: can't reach service.example (timed out). Turn this on to try again."
                && Strings.NotServerWhy(500, "the server said no (HTTP 500)")
                    == "It couldn't connect: the server said no (HTTP 500). Turn this on to try again.",
            "any other failure says what went wrong and how to try again");

        // The two flags choose the row: both true gives Claude Code, only the second gives Git for
        // Windows, and neither gives null.
        c.Check(
            Strings.MissingTool(true, true) is { Title: "Claude Code", Cmd: "installClaude", Button: "Install…" }
            && Strings.MissingTool(false, true) is { Title: "Git for Windows", Cmd: "getGit", Button: "Get it…" }
            && Strings.MissingTool(false, false) == null,
            "a server here asks for Claude Code first, then Git for Windows, then nothing");

        // The app's language
        c.Check(Lang.Resolve(null, "zh-CN") == "en" && Lang.Resolve("", "ko-KR") == "en",
            "never told a language: English");
        // With system, the Windows culture picks the language only when it maps onto one the app
        // has; Traditional Chinese cultures, unknown ones and a null culture fall back to en.
        c.Check(Lang.Resolve("system", "zh-CN") == "zh-Hans"
                && Lang.Resolve("system", "zh-Hans-SG") == "zh-Hans"
                && Lang.Resolve("system", "ko-KR") == "ko"
                && Lang.Resolve("system", "en-GB") == "en"
                && Lang.Resolve("system", "zh-TW") == "en"   // the app's Chinese is Simplified
                && Lang.Resolve("system", "zh-HK") == "en"
                && Lang.Resolve("system", "fr-FR") == "en"   // a language the app hasn't
                && Lang.Resolve("system", null) == "en",
            "Same as the device: Windows' own language when the app has it (not Traditional "
            + "Chinese), else English");
        // A language chosen is that language, whatever the Windows's is
        c.Check(Lang.Resolve("zh-Hans", "en-US") == "zh-Hans"
                && Lang.Resolve("ko", "zh-CN") == "ko"
                && Lang.Resolve("en", "zh-CN") == "en"
                && Lang.Resolve("ZH-hans", "en-US") == "zh-Hans",
            "a language chosen is that language");
        // A language the app hasn't can't be stored, and a value out of the catalog's
        // files is never markup
        c.Check(Lang.Resolve("tlh", "zh-CN") == "zh-Hans"
                && Lang.Resolve("<b>", "ko-KR") == "ko"
                && Lang.Choice("<b>") == "system"
                && Lang.Choice(" ko ") == "ko",
            "a language the app hasn't, or no language at all: as Same as the device");
        // WebView2's own words in the chosen language: Chinese goes as the app's Simplified
        // (not Traditional), Korean as Korean, English as English, and Same as the device
        // passes null so WebView2 reads Windows itself
        c.Check(Lang.WebLocale(null) == null && Lang.WebLocale("system") == null
                && Lang.WebLocale("tlh") == null
                && Lang.WebLocale("zh-Hans") == "zh-CN"
                && Lang.WebLocale("ko") == "ko-KR"
                && Lang.WebLocale("en") == "en-US",
            "WebView2's own words: the chosen language's locale, else Windows' own");
        // The slots fill in the shipped app's way: one pass, a value's markup left alone
        c.Check(Lang.Fill("{0} on {1}", "a{1}", "b") == "a{1} on b"
                && Lang.Fill("{0} and {2}", "x") == "x and {2}",
            "slots are filled once, in one pass");
        // The languages the app has, English always first and the rest by the login's picker
        c.Check(Lang.Codes.Count >= 3 && Lang.Codes[0] == "en"
                && Lang.Codes.Contains("zh-Hans") && Lang.Codes.Contains("ko"),
            "the app has English, Chinese and Korean: " + string.Join(", ", Lang.Codes));
        // The current language is saved so the finally block can restore it whatever the checks
        // below change or throw.
        var before = Lang.Code;
        try
        {
            // Starting from English means the first check sees the code's own text as both key and
            // result.
            Lang.Use("en");
            c.Check(Lang.T("Sign in") == "Sign in"
                    && Lang.T("Disconnect {0}?", "PC-7") == "Disconnect PC-7?",
                "English is the code's own words");
            // Use is expected to return true because the language actually changes; the Chinese
            // results are compared exactly as written, including the full-width brackets around
            // the slot.
            c.Check(Lang.Use("zh-Hans") && Lang.Code == "zh-Hans"
                    && Lang.T("Sign in") == "登录"
                    && Lang.T("Disconnect {0}?", "PC-7") == "要断开 PC-7 吗？"
                    && Strings.UninstallText("PC-7").Contains("（PC-7）")
                    && Strings.MissingTool(true, true).Button == "安装…",
                "Chinese, with its slots");
            // In Korean the slot value comes first in the sentence, the product name is expected
            // unchanged, and NotServerWhy's framing around the reason still holds.
            c.Check(Lang.Use("ko") && Lang.T("Sign in") == "로그인"
                    && Lang.T("Disconnect {0}?", "PC-7") == "PC-7 연결을 해제할까요?"
                    && Lang.T("Torritia") == "Torritia"
                    && Strings.NotServerWhy(0, "x.").Contains(": x. "),
                "Korean, with its slots");
            // Use on the language already in use returns false, and a key absent from the catalog
            // comes back as itself.
            c.Check(!Lang.Use("ko") && Lang.T("not a word it has") == "not a word it has",
                "a word a catalog lacks stays English");
        }
        finally { Lang.Use(before); }

        // The bundle's paths: what they may be and what an update may install
        c.Check(WorkerBundle.Checked("./scripts/worker.py") == "scripts/worker.py"
            && WorkerBundle.Checked("./") == null, "a bundle's paths");
        // Each of these must make Checked throw BundleError: parent steps, a rooted or drive path,
        // a top-level file outside the allowed folders, and an empty path segment.
        foreach (var bad in new[] { "../x", "scripts/../../x", "/etc/passwd", "evil.txt",
                                    "C:/x", "scripts//x" })
            c.Throws<BundleError>(() => WorkerBundle.Checked(bad), $"refuses {bad}");

        // And an update installs: the code next to the last one, a link never
        var tmp = Path.Combine(Path.GetTempPath(), "torritia-selftest-" + Guid.NewGuid().ToString("N")[..8]);
        // The temp folder ends in eight random hex digits so separate runs don't collide, and the
        // finally block deletes it even when a check throws.
        try
        {
            // dest doesn't exist yet, so the first Install has to create it.
            var dest = Path.Combine(tmp, "dest");
            WorkerBundle.Install(Tgz(("scripts/worker.py", "print(1)\n"),
                                     ("assets/a.txt", "x")), dest);
            c.Check(File.Exists(Path.Combine(dest, "scripts", "worker.py")), "the code installed");
            // The second Install must move the previous scripts folder to scripts.prev before it
            // writes the new one.
            WorkerBundle.Install(Tgz(("scripts/worker.py", "print(2)\n")), dest);
            c.Check(File.ReadAllText(Path.Combine(dest, "scripts.prev", "worker.py")) == "print(1)\n"
                    && File.ReadAllText(Path.Combine(dest, "scripts", "worker.py")) == "print(2)\n",
                "the old copy kept");
            // From here on every bundle is refused, and the last check proves that none of them
            // changed the installed print(2) copy.
            c.Throws<BundleError>(() => WorkerBundle.Install(
                Tgz(("scripts/worker.py", "x"), ("evil.txt", "y")), dest),
                "a file outside scripts/ and assets/ is refused");
            // A bundle without scripts/worker.py is refused even though its only path is allowed.
            c.Throws<BundleError>(() => WorkerBundle.Install(
                Tgz(("assets/a.txt", "x")), dest), "no worker.py, no install");
            // TgzLink's second entry is a symbolic link, so the refusal here comes from the entry
            // type.
            c.Throws<BundleError>(() => WorkerBundle.Install(TgzLink(), dest), "a link is refused");
            c.Check(File.ReadAllText(Path.Combine(dest, "scripts", "worker.py")) == "print(2)\n",
                "a refused bundle changes nothing");
            // A bundle may open with a PAX global header, as git archive writes: the list passes
            // it by, as Unpack does.
            var headed = new MemoryStream();
            using (var gz = new GZipStream(headed, CompressionLevel.Fastest, true))
            using (var tar = new TarWriter(gz, TarEntryFormat.Pax, true))
            {
                tar.WriteEntry(new PaxGlobalExtendedAttributesTarEntry(new Dictionary<string, string> { ["comment"] = "x" }));
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "scripts/worker.py"));
            }
            c.Check(WorkerBundle.List(headed.ToArray()) is ["scripts/worker.py"], "a bundle's list");
        }
        catch (Exception e) { c.Check(false, $"the bundle: {e}"); }
        finally { try { Directory.Delete(tmp, true); } catch (IOException) { } }

        // The release that is taken: new enough, and naming what it is
        if (keys != null && signed != null)
        {
            // The signed build's own version, used to show that an equal version is not taken as
            // an update.
            var mine = signed.Version;
            // The baseline passes every rule, so WhyNot returns null; each later call changes one
            // argument or one signed fact and expects a reason string instead.
            c.Check(Release.WhyNot(signed, "0.0.1", "0000000000000000", signed.Arch, "10.0.26100",
                                   keys) == null, "a newer signed build is taken");
            c.Check(Release.WhyNot(signed, mine, "0000000000000000", signed.Arch, "10.0.26100",
                                   keys) != null,
                    "never another build of the same version (an older one could be passed off as it)");
            // Passing the release's own Source in the source position is refused.
            c.Check(Release.WhyNot(signed, mine, signed.Source, signed.Arch, "10.0.26100",
                                   keys) != null, "not this very build");
            c.Check(Release.WhyNot(signed, "999.0.0", "0000000000000000",
                                   signed.Arch, "10.0.26100", keys) != null, "never an older one");
            // A null source is refused even when every other argument passes.
            c.Check(Release.WhyNot(signed, "0.0.1", null, signed.Arch, "10.0.26100", keys) != null,
                    "not outside a release");
            c.Check(Release.WhyNot(signed, "0.0.1", "0000000000000000", "arm64",
                                   "10.0.26100", keys) != null, "not another arch");
            // A Windows version lower than the baseline's 10.0.26100 is refused.
            c.Check(Release.WhyNot(signed, "0.0.1", "0000000000000000",
                                   signed.Arch, "6.1.7601", keys) != null,
                    "never one this Windows doesn't run");
            // Everything that is taken is signed: change a fact after signing and it's refused
            c.Check(Release.WhyNot(signed with { Size = signed.Size + 1 }, "0.0.1",
                                   "0000000000000000", signed.Arch, "10.0.26100", keys) != null
                    && Release.WhyNot(signed with { Version = "999.0.0" }, "0.0.1",
                                      "0000000000000000", signed.Arch, "10.0.26100", keys) != null
                    && Release.WhyNot(signed with { Sha256 = new string('0', 64) }, "0.0.1",
                                      "0000000000000000", signed.Arch, "10.0.26100", keys) != null,
                    "a fact changed after signing is refused");
            // The with expressions copy the record with one changed property; a Key that keys
            // doesn't hold is refused.
            c.Check(Release.WhyNot(signed with { Key = "0000000000000000" }, "0.0.1",
                                   "0000000000000000", signed.Arch, "10.0.26100", keys) != null,
                    "an unknown key is refused");
            // A Name other than the installer's expected file name is refused even though nothing
            // else changed.
            c.Check(Release.WhyNot(signed with { Name = "Torritia.exe" }, "0.0.1",
                                   "0000000000000000", signed.Arch, "10.0.26100", keys) != null,
                    "only Torritia-Setup.exe");
        }
    }

    // Check it can, without being signed in or online: Secrets' optional second app in its
    // own window at the server's own addresses, waking Windows Hello in that window when its
    // ceremony step asks, and never at about:srcdoc (the shell's own page)
    private static void SecretsWindowChecks(Checks c)
    {
        // The origins an off setting leaves are one address from a server list: the same
        // host named again, saying it twice, and anything that isn't https are not origins
        // to keep
        var origins = SecretsWindows.Origins([
            "https://vault-voice-agent.apps.example.ai",
            "https://vault.service.example/",
            "https://VAULT.service.example",               // the same host: said once
            "http://vault.service.example",                 // not https
            "not an address",
            null]);
        // Origins keeps one entry per host, compared without case, in first-seen order with the
        // trailing slash dropped, and skips http, unparseable and null entries.
        c.Check(origins.SequenceEqual(["https://vault-voice-agent.apps.example.ai",
                                       "https://vault.service.example"]),
            "Secrets' origins: https, each once");

        // A ceremony step address: the root page with a single ceremony value of exactly 22
        // letters.
        const string step = "https://vault.service.example/?ceremony=AbCdEfGhIjKlMnOpQrStUv";
        // A window opened from Secrets' page at the very step carries that trust
        c.Check(SecretsWindows.Ours(step, "https://vault.service.example/#/unlock", origins)
                && SecretsWindows.Ours("https://vault.service.example/", "https://vault.service.example/", origins)
                && SecretsWindows.Ours("https://vault-voice-agent.apps.example.ai/" +
                                          "?ceremony=AbCdEfGhIjKlMnOpQrStUv",
                                       "https://vault.service.example/", origins),
            "a Secrets frame's window at a Secrets origin is the app's");
        // ...and no other window's: another of the server's, an address outside the list,
        // WebView2's own page, and no requesting frame
        c.Check(!SecretsWindows.Ours(step, "https://service.example/", origins)
                && !SecretsWindows.Ours(step, "https://art.service.example/", origins)
                && !SecretsWindows.Ours("https://evil.example/?ceremony=" +
                                           "AbCdEfGhIjKlMnOpQrStUv", "https://vault.service.example/", origins)
                && !SecretsWindows.Ours(step, null, origins)
                && !SecretsWindows.Ours(step, "about:srcdoc", origins)
                && !SecretsWindows.Ours(step, "https://vault.service.example/", []),
            "anyone else's window isn't");

        // The step is that app's page with 22+ `ceremony` letters and nothing else
        c.Check(SecretsWindows.IsCeremony(new Uri(step))                          // every challenge
                && SecretsWindows.IsCeremony(new Uri(step + "&app=1")),            // created already flagged
            "Windows Hello's step");
        c.Check(!SecretsWindows.IsCeremony(new Uri("https://vault.service.example/"))      // the app's home
                && !SecretsWindows.IsCeremony(new Uri(step + "&x=1"))              // another parameter
                && !SecretsWindows.IsCeremony(new Uri(
                    "https://vault.service.example/other?ceremony=AbCdEfGhIjKlMnOpQrStUv")) // another page
                && !SecretsWindows.IsCeremony(new Uri(
                    "https://vault.service.example/?ceremony=short"))                       // not a step
                && !SecretsWindows.IsCeremony(new Uri(step + "#x"))                // a fragment
                && !SecretsWindows.IsCeremony(new Uri(   // a ceremony repeated is no step
                    step + "&ceremony=AbCdEfGhIjKlMnOpQrStUv")),
            "not a step");
        // The flag the new window bears: added once to the address it's opened at, and gone
        // at the way back when it arrives as a step page
        c.Check(SecretsWindows.WithAppFlag(new Uri(step)) == step + "&app=1"
                && SecretsWindows.WithAppFlag(new Uri(step + "&app=1")) == step + "&app=1"
                && SecretsWindows.WithoutAppFlag(new Uri(step + "&app=1")) == step,
            "the window's flag, once");

        // The way back, and which window it's back for
        c.Check(SecretsWindows.End("torritia-secrets://done") == "done"
                && SecretsWindows.End("torritia-secrets://browser") == "browser"
                && SecretsWindows.End("https://vault.service.example/") == null
                && SecretsWindows.End(null) == null,
            "the page's way back");
    }

    // The archives the update takes: a gzipped tar the way this one makes them
    public static byte[] Tgz(params (string Path, string Data)[] files)
    {
        // leaveOpen true on both writers keeps buf open when the using blocks dispose them, and
        // that disposal is what writes the tar end and the gzip trailer before ToArray.
        var buf = new MemoryStream();
        using (var gz = new GZipStream(buf, CompressionLevel.Fastest, true))
        using (var tar = new TarWriter(gz, TarEntryFormat.Pax, true))
            foreach (var (path, data) in files)
            {
                // Each file becomes a PAX regular-file entry whose data is its text as UTF-8.
                var e = new PaxTarEntry(TarEntryType.RegularFile, path)
                {
                    DataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(data)),
                };
                tar.WriteEntry(e);
            }
        // buf was left open, so ToArray returns the whole compressed archive.
        return buf.ToArray();
    }

    /// <summary>
    /// Builds a bundle that would pass except for its symbolic-link entry, so only link handling
    /// can refuse it.
    /// </summary>
    private static byte[] TgzLink()
    {
        var buf = new MemoryStream();
        using (var gz = new GZipStream(buf, CompressionLevel.Fastest, true))
        using (var tar = new TarWriter(gz, TarEntryFormat.Pax, true))
        {
            // A valid worker.py comes first, so the missing-worker rule can't be what refuses this
            // bundle.
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "scripts/worker.py")
            { DataStream = new MemoryStream(new byte[] { 1 }) });
            // The link's target climbs out of the destination folder, and Install must refuse the
            // entry before anything is written.
            tar.WriteEntry(new PaxTarEntry(TarEntryType.SymbolicLink, "scripts/link") { LinkName = "../../etc/passwd" });
        }
        return buf.ToArray();
    }
}
