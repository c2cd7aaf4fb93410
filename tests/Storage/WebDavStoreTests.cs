using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.SafeErase.Tests.Storage;

/// <summary>WebDavFileStore as FileStoreFactory creates it, against webdav-server.</summary>
public class WebDavStoreTests : IDisposable
{
    private readonly string _source = Path.GetTempFileName();
    private readonly string _run = "run-" + Guid.NewGuid().ToString("N");

    public WebDavStoreTests() => File.WriteAllText(_source, "backup content");

    public void Dispose() => File.Delete(_source);

    [Fact]
    public void UploadsListsReadsMovesAndDeletes()
    {
        using var store = FileStoreFactory.Create(TestServers.WebDav());
        Assert.IsType<WebDavFileStore>(store);
        store.EnsureAvailable();

        store.CreateDirectory(_run + "\\docs");
        store.WriteFile(_source, _run + "\\docs\\a b.txt", overwrite: false);
        store.WriteBytes(_run + "\\top.txt", "top"u8.ToArray());
        Assert.Throws<IOException>(() => store.WriteFile(_source, _run + "\\top.txt", overwrite: false));

        var listed = store.Enumerate(_run, recursive: false).ToList();
        Assert.Equal(2, listed.Count);
        Assert.Contains(listed, e => e.IsDirectory && e.RelativePath == _run + "\\docs");
        Assert.Contains(listed, e => !e.IsDirectory && e.RelativePath == _run + "\\top.txt" && e.Length == 3);
        Assert.Contains(store.Enumerate(_run, recursive: true), e => e.RelativePath == _run + "\\docs\\a b.txt" && e.Length == 14);
        Assert.Equal("backup content", TestServers.ReadAll(store, _run + "\\docs\\a b.txt"));

        store.Move(_run + "\\docs\\a b.txt", _run + "\\docs\\b.txt");
        Assert.False(store.FileExists(_run + "\\docs\\a b.txt"));
        Assert.Equal("backup content", TestServers.ReadAll(store, _run + "\\docs\\b.txt"));

        store.DeleteFile(_run + "\\docs\\b.txt");
        store.DeleteFile(_run + "\\docs\\b.txt");
        Assert.Null(store.GetEntry(_run + "\\docs\\b.txt"));
        Assert.Throws<FileNotFoundException>(() => TestServers.ReadAll(store, _run + "\\docs\\b.txt"));
    }

    [Fact]
    public void CreatesMovesAndDeletesFolders()
    {
        using var store = FileStoreFactory.Create(TestServers.WebDav());

        store.CreateDirectory(_run + "\\full\\inner");
        store.WriteBytes(_run + "\\full\\inner\\x.txt", "x"u8.ToArray());
        Assert.True(store.DirectoryExists(_run + "\\full\\inner"));

        store.Move(_run + "\\full", _run + "\\moved");
        Assert.False(store.DirectoryExists(_run + "\\full"));
        Assert.Equal("x", TestServers.ReadAll(store, _run + "\\moved\\inner\\x.txt"));

        store.DeleteDirectory(_run + "\\moved", recursive: true);
        Assert.False(store.DirectoryExists(_run + "\\moved"));
        Assert.Empty(store.Enumerate(_run, recursive: true));
    }

    [Fact]
    public void Capacity_IsTheQuotaTheServerReports()
    {
        using var store = FileStoreFactory.Create(TestServers.WebDav());
        var before = store.GetCapacity()!.Value;
        store.WriteBytes(_run + ".bin", new byte[4096]);
        var after = store.GetCapacity()!.Value;
        store.DeleteFile(_run + ".bin");

        Assert.Equal(64L * 1024 * 1024, after.TotalBytes);
        Assert.True(after.FreeBytes <= before.FreeBytes - 4096);
    }
}
