/*
 * Rewrites files inside the EROFS partitions of an Android super image that may be raw or sparse,
 * and single or split into numbered chunks. Each public method builds an edit callback and passes
 * it to Patch. Patch works in a temporary folder: it unsparsifies the image, finds partitions
 * through the LP metadata and extracts each one with fsck.erofs. It then runs the edit on matching
 * files and rebuilds and writes back only the partitions the edit changed. A changed sparse image
 * is re-sparsed, and re-split if it was chunked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Viper.EROFS;

/// <summary>
/// Success false with no Error means no file matched the edit; Error carries the message of a
/// failure.
/// </summary>
public record PatchResult(bool Success, string Error = null);

// Edits the EROFS partitions of a super image through erofs-utils and the Android sparse tools.
public static class ViperErofsApi
{
    public static PatchResult PatchBuild(string image, string signature)
    {
        // The lookbehind keeps the key, so only the value after "=" is replaced, on any line in
        // multiline mode.
        var id = new Regex(@"(?m)(?<=^ro\.build\.display\.id=)[^\r\n]*");
        return Patch(image, "/build.prop", f =>
        {
            var text = File.ReadAllText(f);
            // An evaluator inserts the signature literally, so "$1" in it is not read as a group
            // reference.
            File.WriteAllText(f, id.Replace(text, m => signature));
            // The match is tested on the original text; null marks a build.prop without the key as
            // not applicable.
            return id.IsMatch(text) ? true : null;
        });
    }

    public static PatchResult PatchHosts(string image, string hostsFile)
    {
        // Lines keep their spacing and only blank ones are dropped; ReadAllLines strips CRLF
        // endings, so Windows files compare equal.
        var rules = File.ReadAllLines(hostsFile).Where(l => l.Trim() != "");
        return Patch(image, "/etc/hosts", f =>
        {
            var text = File.ReadAllText(f);
            // Except drops rules already present as whole lines and also repeated rules, so two
            // copies of a new rule append it once.
            var add = string.Concat(rules.Except(File.ReadAllLines(f)).Select(l => l + "\n"));
            // A newline is prefixed only when existing non-empty text lacks a final one, so the
            // first new rule never joins the last line.
            File.AppendAllText(f, (text == "" || text.EndsWith('\n') ? "" : "\n") + add);
            // Never null, so every hosts file counts as applicable even when nothing is added.
            return add != "";
        });
    }

    public static PatchResult RemoveApks(string image, string apksFile)
    {
        // Names are trimmed and stored without ".apk", so " Bloat.apk" and "Bloat" both match
        // Bloat.apk.
        var names = File.ReadAllLines(apksFile).Select(l => l.Trim()).Where(l => l != "").Select(l => l.EndsWith(".apk") ? l[..^4] : l).ToHashSet();
        return Patch(image, ".apk", f =>
        {
            var name = Path.GetFileNameWithoutExtension(f);
            var folder = Path.GetDirectoryName(f);
            if (!names.Contains(name))
            {
                return null;
            }
            File.Delete(f);
            // The folder goes only when named after the APK: app/Bloat/Bloat.apk removes
            // app/Bloat, while an APK in a differently named folder leaves it.
            if (Path.GetFileName(folder) == name)
            {
                Directory.Delete(folder, true);
            }
            return true;
        });
    }

    // The edit returns null for a file it doesn't apply to, else whether it changed it. Success
    // when it applied to any; a partition is rebuilt when one of its files changed.
    static PatchResult Patch(string image, string ending, Func<string, bool?> edit)
    {
        var tmp = Directory.CreateTempSubdirectory("viper").FullName;
        try
        {
            // The first four bytes, read as a little-endian uint32, are compared with the Android
            // sparse-image magic.
            var sparse = Read(image, 0) == 0xED26FF3A;
            // A path ending in ".N" is a chunk: "super.img_sparsechunk.3" gives stem
            // "super.img_sparsechunk", which gathers existing siblings .0 to .999 in numeric
            // order.
            var stem = Regex.Match(image, @"^(.*)\.\d+$").Groups[1].Value;
            var chunks = stem == "" ? new[] { image } : Enumerable.Range(0, 1000).Select(i => stem + "." + i).Where(File.Exists).ToArray();
            // A raw image is not copied, so each rebuilt partition is written into it as soon as
            // it is done.
            var raw = sparse ? tmp + "/super.raw" : image;
            if (sparse)
            {
                Run("simg2img", [.. chunks, raw]);
            }

            var found = 0;
            var changed = false;
            foreach (var (start, size) in Partitions(raw))
            {
                var part = tmp + "/part" + start;
                // skip_bytes and count_bytes make skip and count byte counts rather than 1 MiB
                // blocks, copying exactly the partition's range.
                Run("dd", "status=none", "bs=1M", "iflag=skip_bytes,count_bytes", "skip=" + start, "count=" + size, "if=" + raw, "of=" + part);
                Run("fsck.erofs", "--extract=" + part + ".d", part);
                var edits = Directory.GetFiles(part + ".d", "*", SearchOption.AllDirectories).Where(f => f.EndsWith(ending)).Select(edit).ToList();
                // Counts files the edit applied to, changed or not; this alone decides Success.
                found += edits.Count(e => e != null);
                if (!edits.Contains(true))
                {
                    continue;
                }
                Run("mkfs.erofs", "--quiet", "-zlz4hc", part, part + ".d");
                // The recompressed tree can outgrow the extent, which must not spill into the next
                // partition.
                if (new FileInfo(part).Length > size)
                {
                    throw new IOException($"la partición modificada no cabe en sus {size} bytes");
                }
                // notrunc keeps the rest of the super image; bytes past a smaller rebuilt image
                // stay as they were.
                Run("dd", "status=none", "bs=1M", "oflag=seek_bytes", "conv=notrunc", "seek=" + start, "if=" + part, "of=" + raw);
                changed = true;
            }

            if (changed && sparse)
            {
                var simg = tmp + "/super.simg";
                Run("img2simg", raw, simg);
                if (stem == "")
                {
                    File.Copy(simg, image, true);
                }
                else
                {
                    // The largest old chunk sets the size limit, so new chunks are no bigger than
                    // the old ones.
                    var max = chunks.Max(c => new FileInfo(c).Length);
                    Array.ForEach(chunks, File.Delete);
                    Run("simg2simg", simg, stem, max.ToString());
                }
            }
            return new PatchResult(found > 0);
        }
        catch (Exception e)
        {
            // Tool failures and the size check become an unsuccessful result with the message;
            // nothing is thrown to the caller.
            return new PatchResult(false, e.Message);
        }
        finally
        {
            Directory.Delete(tmp, true);
        }
    }

    // (offset, size) of each EROFS partition's first extent in the LP metadata, slot 0.
    static IEnumerable<(long, long)> Partitions(string raw)
    {
        // Header fields used: +8 header size, +80/84/88 partition table offset, count and entry
        // size, +92/100 extent table offset and entry size.
        const long meta = 12288;
        var tables = meta + Read(raw, meta + 8);
        // The geometry magic at 4096 is rechecked each pass; without it nothing is yielded.
        for (var i = 0L; Read(raw, 4096) == 0x616C4467 && i < Read(raw, meta + 84); i++)
        {
            var entry = tables + Read(raw, meta + 80) + i * Read(raw, meta + 88);
            var extent = tables + Read(raw, meta + 92) + Read(raw, entry + 40) * Read(raw, meta + 100);
            // Skips partitions with no extents and keeps those whose superblock, 1024 bytes in,
            // carries the EROFS magic.
            if (Read(raw, entry + 44) > 0 && Read(raw, Read(raw, extent + 12, true) * 512 + 1024) == 0xE0F5E1E2)
            {
                // 64-bit start and sector count become bytes: sectors 2048 and 128 give (1048576,
                // 65536).
                yield return (Read(raw, extent + 12, true) * 512, Read(raw, extent, true) * 512);
            }
        }
    }

    static long Read(string file, long at, bool wide = false)
    {
        using var r = new BinaryReader(File.OpenRead(file));
        r.BaseStream.Position = at;
        // Narrow fields are unsigned, so values above 2^31 stay positive.
        return wide ? r.ReadInt64() : r.ReadUInt32();
    }

    internal static void Run(string tool, params string[] args)
    {
        // Arguments go as a list, so no shell quoting applies; only stderr is captured.
        using var p = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardError = true });
        // Draining stderr before WaitForExit keeps a full pipe from blocking the tool.
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
        {
            // Patch returns this message, with the exit code and trimmed stderr, as Error.
            throw new Exception($"{tool} terminó con código {p.ExitCode}: {error.Trim()}");
        }
    }
}
