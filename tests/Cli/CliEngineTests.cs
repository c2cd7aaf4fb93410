using MelsaRa.SafeErase.CLI;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Core;

namespace MelsaRa.SafeErase.Tests.Cli;

/// <summary>
/// Behind the licence check: the engine as wipe-folder and list call it, and what the command line makes of the items
/// it reports (exit code 6 when an item was not overwritten).
/// </summary>
// SafeEraseEngine's executor is static: the classes that set it never run at the same time.
[Collection("SafeEraseEngine")]
public class CliEngineTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("se-cli-engine-").FullName;

    public CliEngineTests() => SafeEraseEngine.UseAgent(null);

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Theory]
    [InlineData(false, "only the link was removed, its target was not changed")]
    [InlineData(true, null)]
    public void WipeFolder_ALinkIsOnlyRemovedUnlessFollowed(bool followLinks, string? note)
    {
        var outside = Path.Combine(_root, "outside.txt");
        File.WriteAllText(outside, "kept unless followed");
        var folder = Directory.CreateDirectory(Path.Combine(_root, "folder")).FullName;
        File.WriteAllText(Path.Combine(folder, "data.txt"), "data");
        File.CreateSymbolicLink(Path.Combine(folder, "link.txt"), outside);
        var notes = new List<string>();
        using var engine = new SafeEraseEngine();
        engine.ProgressChanged += data =>
        {
            if (Program.NotOverwrittenText(data.IsItemDone, data.Outcome) is { } text)
                notes.Add(text);
            return true;
        };

        Assert.True(engine.WipeDirectory(folder, EraseMethod.Zeros, followLinks));

        Assert.False(Directory.Exists(folder));
        Assert.Equal(!followLinks, File.Exists(outside));
        Assert.Equal(note == null ? [] : [note], notes);
    }

    [Fact]
    public void List_ForcedErasesAProtectedEntry()
    {
        // The common application data folder (C:\ProgramData, /usr/share here) is protected
        var folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "se-cli-force-" + Guid.NewGuid().ToString("N"))).FullName;
        var file = Path.Combine(folder, "a.txt");
        File.WriteAllText(file, "protected");
        try
        {
            Assert.False(SafeEraseEngine.WipeList([file], EraseMethod.Zeros, false, _ => true));
            Assert.True(SafeEraseEngine.WipeList([file], EraseMethod.Zeros, false, _ => true, force: true));
            Assert.False(File.Exists(file));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
