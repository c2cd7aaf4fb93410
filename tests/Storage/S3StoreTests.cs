using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.SafeErase.Tests.Storage;

/// <summary>The S3 stores as FileStoreFactory creates them, against s3rver.</summary>
public class S3StoreTests : IDisposable
{
    private readonly string _source = Path.GetTempFileName();
    private readonly string _run = "run-" + Guid.NewGuid().ToString("N");

    public S3StoreTests() => File.WriteAllText(_source, "backup content");

    public void Dispose() => File.Delete(_source);

    [Fact]
    public void BucketStore_UploadsListsReadsMovesAndDeletes()
    {
        using var store = FileStoreFactory.Create(TestServers.S3());
        Assert.IsType<S3FileStore>(store);
        store.EnsureAvailable();

        var sha = ((IChecksummedFileStore)store).WriteFileWithSha256(_source, _run + "\\docs\\a.txt", overwrite: false);
        store.WriteBytes(_run + "\\top.txt", "top"u8.ToArray());
        Assert.Throws<IOException>(() => store.WriteFile(_source, _run + "\\top.txt", overwrite: false));

        var listed = store.Enumerate(_run, recursive: false).ToList();
        Assert.Contains(listed, e => e.IsDirectory && e.RelativePath == _run + "\\docs");
        Assert.Contains(listed, e => !e.IsDirectory && e.RelativePath == _run + "\\top.txt" && e.Length == 3);
        Assert.Equal(sha, ((IChecksummedFileStore)store).GetStoredSha256(_run + "\\docs\\a.txt"));
        Assert.Equal("backup content", TestServers.ReadAll(store, _run + "\\docs\\a.txt"));

        store.Move(_run + "\\docs\\a.txt", _run + "\\docs\\b.txt");
        Assert.False(store.FileExists(_run + "\\docs\\a.txt"));
        Assert.Equal("backup content", TestServers.ReadAll(store, _run + "\\docs\\b.txt"));

        store.DeleteFile(_run + "\\docs\\b.txt");
        store.DeleteFile(_run + "\\docs\\b.txt");
        Assert.Null(store.GetEntry(_run + "\\docs\\b.txt"));
        Assert.Throws<FileNotFoundException>(() => TestServers.ReadAll(store, _run + "\\docs\\b.txt"));
    }

    [Fact]
    public void BucketStore_ShipsALargeFileInPartsAndClearsItsResumeState()
    {
        var large = Path.GetTempFileName();
        try
        {
            var content = new byte[S3FileStore.MultipartThreshold + 1];
            for (var i = 0; i < content.Length; i++) content[i] = (byte)(i % 251);
            File.WriteAllBytes(large, content);
            var saved = new List<ResumableUploadState?>();
            using var store = FileStoreFactory.Create(TestServers.S3());

            var sha = ((IResumableFileStore)store).WriteFileResumable(large, _run + "\\large.bin", overwrite: false, new UploadResume(null, saved.Add));

            Assert.Equal(2, saved.Count);
            Assert.Equal(S3FileStore.PartSize, saved[0]!.PartSize);
            Assert.Null(saved[1]);
            Assert.Equal(sha, ((IChecksummedFileStore)store).GetStoredSha256(_run + "\\large.bin"));
            using var read = store.OpenRead(_run + "\\large.bin");
            Assert.Equal(sha, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(read)).ToLowerInvariant());
            store.DeleteFile(_run + "\\large.bin");
        }
        finally
        {
            File.Delete(large);
        }
    }

    [Fact]
    public void BucketStore_CreatesMovesAndDeletesFolders()
    {
        using var store = FileStoreFactory.Create(TestServers.S3());
        var folders = (IFolderOperations)store;

        folders.CreateFolder(_run + "\\empty");
        store.WriteBytes(_run + "\\full\\inner\\x.txt", "x"u8.ToArray());
        Assert.True(store.DirectoryExists(_run + "\\empty"));

        folders.MoveFolder(_run + "\\full", _run + "\\moved");
        Assert.False(store.DirectoryExists(_run + "\\full"));
        Assert.Equal("x", TestServers.ReadAll(store, _run + "\\moved\\inner\\x.txt"));
        Assert.Throws<IOException>(() => folders.MoveFolder(_run + "\\moved", _run + "\\moved\\below"));

        folders.DeleteFolder(_run + "\\moved");
        folders.DeleteFolder(_run + "\\empty");
        Assert.Empty(store.Enumerate(_run, recursive: true));
    }

    [Fact]
    public void BucketStore_DeletesADirectoryWithItsFolderMarkers()
    {
        using var store = FileStoreFactory.Create(TestServers.S3());
        var folders = (IFolderOperations)store;
        folders.CreateFolder(_run + "\\dir");
        folders.CreateFolder(_run + "\\dir\\empty");
        store.WriteBytes(_run + "\\dir\\x.txt", "x"u8.ToArray());

        store.DeleteDirectory(_run + "\\dir", recursive: true);

        Assert.False(store.DirectoryExists(_run + "\\dir"));
        Assert.Empty(store.Enumerate(_run, recursive: false));
    }

    [Fact]
    public void ServiceStore_ListsBucketsAndWorksInsideOne()
    {
        using var store = FileStoreFactory.Create(TestServers.S3(bucket: ""));
        Assert.IsType<S3ServiceFileStore>(store);
        store.EnsureAvailable();

        Assert.Contains(store.Enumerate(string.Empty, recursive: false), e => e.IsDirectory && e.RelativePath == TestServers.Bucket);
        Assert.True(store.DirectoryExists(TestServers.Bucket));
        Assert.False(store.DirectoryExists("no-such-bucket"));

        var path = TestServers.Bucket + "\\" + _run + "\\s.txt";
        store.WriteFile(_source, path, overwrite: true);
        Assert.Equal(path, store.GetEntry(path)!.RelativePath);
        Assert.Equal("backup content", TestServers.ReadAll(store, path));
        Assert.Throws<FileStoreBucketException>(() => store.WriteBytes(TestServers.Bucket, new byte[1]));
        store.DeleteFile(path);
        Assert.False(store.FileExists(path));
    }
}
