using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.SafeErase.Tests.Storage;

public class FileStoreFactoryTests
{
    [Fact]
    public void Create_PicksTheStoreByKindAnyCaseAndRefusesOneNobodyRegistered()
    {
        using (var store = FileStoreFactory.Create(TestServers.WebDav() with { Kind = "WebDAV" }))
            Assert.IsType<WebDavFileStore>(store);

        // Nothing in the product registers "local".
        Assert.Throws<NotSupportedException>(() => FileStoreFactory.CreateForLocalPath(Path.GetTempPath()));
    }
}
