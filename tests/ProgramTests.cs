/*
 * Runs the program's entry point end to end against a small synthetic super image, built with the
 * same external tools the API calls. Each test checks exit codes and output, and extracts the
 * partition afterwards to check its files. Every test works in a fresh temporary folder set as the
 * current directory, so relative names never collide.
 */
using System;
using System.IO;
using System.Linq;
using Viper.EROFS;
using Xunit;
using static Viper.EROFS.ViperErofsApi;

namespace ViperErofsCli.Tests;

public class ProgramTests
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own folder.
    /// </summary>
    public ProgramTests() => Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);

    (int, string) Main(params string[] args)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetError(output);
        // The entry point takes the arguments as its single string[] parameter; its returned value
        // is read as the exit code.
        var code = (int)typeof(ViperErofsApi).Assembly.EntryPoint.Invoke(null, new object[] { args });
        return (code, output.ToString());
    }

    // super.img: LP metadata naming one 64 KiB partition at 1 MiB, which holds a small EROFS tree.
    string Super()
    {
        var tree = "tree/";
        foreach (var (name, text) in new[] { ("build.prop", "ro.build.display.id=stock\n"), ("etc/hosts", "127.0.0.1 localhost\n"), ("app/Bloat/Bloat.apk", ""), ("app/Keep/Keep.apk", "") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(tree + name));
            File.WriteAllText(tree + name, text);
        }
        Run("mkfs.erofs", "--quiet", "tree.img", tree);
        // 0x110000 bytes are 1 MiB before the partition plus its 64 KiB, so tree.img must fit in
        // 64 KiB.
        var super = new byte[0x110000];
        File.ReadAllBytes("tree.img").CopyTo(super, 0x100000);
        // Geometry magic, header size, table descriptors, extent count, the extent's sectors and start.
        foreach (var (at, value) in new (int, long)[] { (4096, 0x616C4467), (12296, 128), (12372, 1), (12376, 52), (12380, 52), (12388, 24), (12460, 1), (12468, 128), (12480, 2048) })
        {
            BitConverter.GetBytes(value).CopyTo(super, at);
        }
        File.WriteAllBytes("super.img", super);
        return "super.img";
    }

    string Extract(string raw)
    {
        // Everything from 1 MiB to the end is taken as the partition.
        File.WriteAllBytes("part", File.ReadAllBytes(raw)[0x100000..]);
        Run("fsck.erofs", "--extract=x", "part");
        return "x";
    }

    [Fact]
    public void UsageExitsZeroAndAFolderWithoutImageExitsOne()
    {
        Assert.Equal(0, Main().Item1);
        var (code, output) = Main(".");
        Assert.Equal(1, code);
        Assert.Contains("[ERROR]", output);
    }

    [Fact]
    public void PatchesARawSuperImage()
    {
        var super = Super();
        // The CRLF ending, the leading space, the ".apk" suffix and the blank line test input
        // normalisation; "$1" tests literal insertion.
        File.WriteAllText("hosts.txt", "0.0.0.0 ads.example\r\n");
        File.WriteAllText("apks.txt", " Bloat.apk\n\n");
        Assert.Equal(0, Main(super, "--sig", "Viper $1", "--hosts", "hosts.txt", "--apks", "apks.txt").Item1);
        var x = Extract(super);
        Assert.Equal("ro.build.display.id=Viper $1\n", File.ReadAllText(x + "/build.prop"));
        Assert.Equal("127.0.0.1 localhost\n0.0.0.0 ads.example\n", File.ReadAllText(x + "/etc/hosts"));
        Assert.False(Directory.Exists(x + "/app/Bloat"));
        Assert.True(File.Exists(x + "/app/Keep/Keep.apk"));
    }

    [Fact]
    public void PatchesAFolderOfSparseChunks()
    {
        Run("img2simg", Super(), "simg");
        // Chunks of at most 40000 bytes force the patch to rejoin and re-split.
        Run("simg2simg", "simg", "super.img_sparsechunk", "40000");
        Assert.Equal(0, Main(".", "--sig", "Chunked").Item1);
        Run("simg2img", "super.img_sparsechunk.0", "super.img_sparsechunk.1", "joined");
        Assert.Contains("=Chunked\n", File.ReadAllText(Extract("joined") + "/build.prop"));
    }

    [Fact]
    public void WarnsWhenNoApkIsListedAndWhenRulesDoNotFit()
    {
        // 5000 random GUID lines cannot compress into the 64 KiB partition, so the rebuild fails
        // the size check.
        File.WriteAllLines("hosts.txt", Enumerable.Range(0, 5000).Select(i => Guid.NewGuid() + ""));
        File.WriteAllText("apks.txt", "Missing\n");
        var (code, output) = Main(Super(), "--hosts", "hosts.txt", "--apks", "apks.txt");
        // The size error and a warning that no listed APK existed yield exit code 2.
        Assert.Equal(2, code);
        Assert.Contains("no cabe", output);
        Assert.Contains("[WARN] APKs: No modificado", output);
    }
}
