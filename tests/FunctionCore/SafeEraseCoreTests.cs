using MelsaRa.SafeErase.Function.Core;

namespace MelsaRa.SafeErase.Tests.FunctionCore;

public class SafeEraseCoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("se-core-").FullName;

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public void WipeFile_OverwritesContentAndRemovesFile()
    {
        string file = Path.Combine(_root, "secret.txt");
        File.WriteAllBytes(file, Enumerable.Repeat((byte)0x41, 10000).ToArray());
        // A second hard link keeps the overwritten data reachable after the name is gone.
        string witness = Path.Combine(_root, "witness");
        Assert.Equal(0, link(file, witness));

        Assert.True(SafeEraseCore.WipeFile(file, EraseMethod.Zeros));

        Assert.False(File.Exists(file));
        Assert.Single(Directory.GetFiles(_root));
        Assert.All(File.ReadAllBytes(witness), b => Assert.Equal(0, b));
    }

    [Fact]
    public void WipeDirectory_RemovesWholeTree()
    {
        string tree = Path.Combine(_root, "tree");
        Directory.CreateDirectory(Path.Combine(tree, "a", "b"));
        File.WriteAllText(Path.Combine(tree, "top.txt"), "top");
        File.WriteAllText(Path.Combine(tree, "a", "mid.txt"), "mid");
        File.WriteAllText(Path.Combine(tree, "a", "b", "deep.txt"), "deep");

        Assert.True(SafeEraseCore.WipeDirectory(tree, EraseMethod.Random, null));

        Assert.False(Directory.Exists(tree));
        Assert.Empty(Directory.GetFileSystemEntries(_root));
    }

    [Fact]
    public void WipeFile_MissingFileThrows()
    {
        Assert.Throws<FileNotFoundException>(() => SafeEraseCore.WipeFile(Path.Combine(_root, "none"), EraseMethod.Zeros));
    }

    [Theory]
    [InlineData("NistClear", EraseMethod.Random, true)]
    [InlineData(" gutmann ", EraseMethod.Gutmann, true)]
    [InlineData("Shredded", EraseMethodInfo.Default, false)]
    [InlineData("99", EraseMethodInfo.Default, false)]
    public void EraseMethodInfo_ParsesNamesAndAliases(string text, EraseMethod expected, bool parsed)
    {
        Assert.Equal(parsed, EraseMethodInfo.TryParse(text, out var method));
        Assert.Equal(expected, method);
    }

    [Theory]
    [InlineData(EraseMethod.Zeros, 1)]
    [InlineData(EraseMethod.Nsa7, 7)]
    [InlineData(EraseMethod.Bsi, 6)]
    [InlineData(EraseMethod.Gutmann, 35)]
    public void EraseMethodFactory_PassCounts(EraseMethod method, int passes)
    {
        Assert.Equal(passes, EraseMethodFactory.CreateFillMethods(method).Count);
    }

    [Fact]
    public void EraseMethodFactory_RandomNeedsAPass()
    {
        Assert.Equal(3, EraseMethodFactory.CreateFillMethods(EraseMethod.Random, 3).Count);
        Assert.Throws<ArgumentOutOfRangeException>(() => EraseMethodFactory.CreateFillMethods(EraseMethod.Random, 0));
    }

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern int link(string oldpath, string newpath);
}
