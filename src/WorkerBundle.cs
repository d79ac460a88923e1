/*
 * Unpacks a gzip-compressed tar bundle of worker code, with Checked as the one name filter that
 * both Unpack and List apply to every entry. Install unpacks into a scratch folder inside the
 * destination, requires scripts/worker.py, then swaps each unpacked top-level tree into place.
 * Unpack caps the entry count and the total file bytes, and accepts only directories and regular
 * files. Every refusal is raised as a BundleError carrying a translated message.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;

namespace Torritia;

// The worker's code, unpacked from the server's .tgz bundle into
// <dest>/scripts and <dest>/assets.
public sealed class BundleError : Exception
{
    public BundleError(string m) : base(m) { }
}

public static class WorkerBundle
{
    /// <summary>
    /// 64 MiB, summed over the declared lengths of regular file entries only.
    /// </summary>
    private const long MaxBytes = 67_108_864L;
    /// <summary>
    /// Counted before PAX headers are skipped, so those headers use up the limit too.
    /// </summary>
    private const int MaxEntries = 20_000;

    // Unpack into a scratch directory under `dest` and only then replace
    // scripts/ and assets/ - one at a time, each keeping a .prev copy of the
    // tree it replaces. A bundle without scripts/worker.py is refused.
    public static void Install(byte[] tgz, string dest)
    {
        Directory.CreateDirectory(dest);
        // Keeping the scratch folder inside dest puts it on the same volume, so the later
        // Directory.Move calls are renames rather than cross-volume copies, which Directory.Move
        // rejects.
        var work = Path.Combine(dest, ".torritia-bundle-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        try
        {
            Unpack(tgz, work);
            // Checked before any live tree is touched, so a refused bundle leaves the current
            // scripts/ and assets/ as they were.
            if (!File.Exists(Path.Combine(work, "scripts", "worker.py")))
                throw new BundleError(Lang.T("the worker's code has no scripts/worker.py"));
            foreach (var part in new[] { "scripts", "assets" })
            {
                var live = Path.Combine(dest, part);
                var previous = Path.Combine(dest, part + ".prev");
                var unpacked = Path.Combine(work, part);
                // A bundle without assets/ leaves the live assets/ and its .prev untouched.
                if (!Directory.Exists(unpacked)) continue;
                if (Directory.Exists(live))
                {
                    // Only one earlier generation is kept: the older .prev is deleted so the move
                    // has a free name.
                    if (Directory.Exists(previous)) Directory.Delete(previous, true);
                    Directory.Move(live, previous);
                }
                Directory.Move(unpacked, live);
            }
        }
        finally { try { Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    // The one gate on what a bundle may name: '\\' as '/', leading "./" and a
    // trailing '/' stripped, then only scripts/ or assets/ and never '.' or '..'
    // segments.
    public static string Checked(string raw)
    {
        var n = raw.Replace('\\', '/');
        while (n.StartsWith("./", StringComparison.Ordinal)) n = n[2..];
        n = n.TrimEnd('/');
        // Null means skip, not refuse: a root entry such as "./" becomes "" and is ignored.
        if (n.Length == 0 || n == ".") return null;
        var parts = n.Split('/');
        // An empty segment catches "scripts//x"; ':' catches drive-qualified names.
        if (n.StartsWith('/') || n.Contains(':') || Array.Exists(parts, p => p == ".." || p == "." || p.Length == 0))
            throw new BundleError(Lang.T("the worker's code holds an unexpected path: {0}", raw));
        // A bare "scripts" or "assets" directory entry passes, since only the first segment is
        // tested.
        if (parts[0] != "scripts" && parts[0] != "assets")
            throw new BundleError(Lang.T("the worker's code holds an unexpected file: {0}", raw));
        return n;
    }

    public static void Unpack(byte[] tgz, string into)
    {
        using var gz = new GZipStream(new MemoryStream(tgz), CompressionMode.Decompress);
        using var tar = new TarReader(gz);
        long total = 0; var count = 0;
        // The trailing separator stops a sibling folder such as "<into>-x" from passing the prefix
        // test at 307.
        var root = Path.GetFullPath(into) + Path.DirectorySeparatorChar;
        for (TarEntry e = tar.GetNextEntry(); e != null; e = tar.GetNextEntry())
        {
            if (++count > MaxEntries) throw new BundleError(Lang.T("the worker's code has too many files"));
            if (e.EntryType is TarEntryType.GlobalExtendedAttributes or TarEntryType.ExtendedAttributes) continue; // PAX headers
            var n = Checked(e.Name);
            if (n == null) continue;
            var target = Path.GetFullPath(Path.Combine(into, n.Replace('/', Path.DirectorySeparatorChar)));
            if (!target.StartsWith(root, StringComparison.Ordinal))
                throw new BundleError(Lang.T("{0} climbs out", e.Name));
            switch (e.EntryType)
            {
                case TarEntryType.Directory:
                    Directory.CreateDirectory(target);
                    break;
                case TarEntryType.RegularFile or TarEntryType.V7RegularFile or TarEntryType.ContiguousFile:
                    // Uses the header's declared length, so an oversized bundle is refused before
                    // that entry's data is written.
                    if ((total += e.Length) > MaxBytes) throw new BundleError(Lang.T("the worker's code is too large"));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // A null data stream still leaves an empty file behind.
                    using (var f = File.Create(target)) e.DataStream?.CopyTo(f);
                    break;
                default:
                    // Symbolic links, hard links and device entries all end the unpack here.
                    throw new BundleError(Lang.T("the worker's code holds a {0} ({1}): only files", e.EntryType, e.Name));
            }
        }
    }

    // What a bundle holds, by name, in bundle order, each name passed through Checked().
    public static List<string> List(byte[] tgz)
    {
        var names = new List<string>();
        using var gz = new GZipStream(new MemoryStream(tgz), CompressionMode.Decompress);
        using var tar = new TarReader(gz);
        for (TarEntry e; (e = tar.GetNextEntry()) != null;)
        {
            if (e.EntryType is TarEntryType.GlobalExtendedAttributes or TarEntryType.ExtendedAttributes) continue; // PAX headers
            var n = Checked(e.Name);
            if (n != null) names.Add(n);
        }
        return names;
    }
}
