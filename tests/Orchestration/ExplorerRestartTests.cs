using MelsaRa.SafeErase.Function.Orchestration.Commands;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Tests.Orchestration;

// The picture preview cache: File Explorer is closed for the erase and started again only when it alone holds the files
// and the user agreed.
public class ExplorerRestartTests
{
    private static readonly string Local = Path.Combine(Path.GetTempPath(), "Local");
    private static readonly string Cache = Path.Combine(Local, "Microsoft", "Windows", "Explorer", "thumbcache_256.db");
    private readonly List<string> _calls = [];

    [Theory]
    [InlineData(true, true, ExplorerRestartResult.Restarted, "shutdown,erase,restart")]
    [InlineData(true, false, ExplorerRestartResult.Declined, "erase")]
    [InlineData(false, true, ExplorerRestartResult.NotLockedByExplorer, "erase")]
    public void TheImageCacheIsErasedWithFileExplorerClosedOnlyWhenItAloneHoldsItAndTheUserAgrees(
        bool lockedByExplorer, bool userAgrees, ExplorerRestartResult expected, string calls)
    {
        var locker = new LockingProcess(42, DateTime.UtcNow, "Windows Explorer", IsExplorer: lockedByExplorer);
        var messages = new List<string>();
        var restart = new ExplorerRestartForImageCache(new FakeRestartManager(this, locker), new FakeShell(), () => userAgrees,
            (text, _) => messages.Add(text));

        var result = restart.Erase([Cache, Path.Combine(Local, "notes.txt")], canAskUser: true, () => _calls.Add("erase"));

        Assert.Equal(expected, result);
        Assert.Equal(calls, string.Join(",", _calls));
        Assert.Equal(expected == ExplorerRestartResult.Restarted ? [Strings.ClosingFileExplorer, Strings.FileExplorerRestarted] : [], messages);
    }

    [Theory]
    [InlineData(true, "explorer", true)]
    [InlineData(true, "explorer,OneDrive", false)]
    [InlineData(false, "explorer", false)]
    public void TheLockMessageNamesFileExplorerOnlyForItsOwnCache(bool inExplorerFolder, string processes, bool inUseByExplorer)
    {
        var path = inExplorerFolder ? Cache : Path.Combine(Local, "thumbcache_256.db");
        var message = FileFoldersWiping.LockedErrorMessage(path, processes.Split(','));

        Assert.Equal(inUseByExplorer, message == Strings.InUseByFileExplorer);
    }

    private sealed class FakeRestartManager(ExplorerRestartTests test, LockingProcess locker) : IRestartManager, IRestartManagerSession
    {
        public IRestartManagerSession StartSession() => this;
        public void RegisterFiles(IEnumerable<string> files) => Assert.Equal([Cache], files);
        public IReadOnlyList<LockingProcess> GetLockingProcesses() => [locker];
        public void Shutdown() => test._calls.Add("shutdown");
        public void Restart() => test._calls.Add("restart");
        public void Dispose() { }
    }

    private sealed class FakeShell : IExplorerShell
    {
        public bool IsElevated => false;
        public bool WaitForTaskbar(TimeSpan timeout) => true;
        public void Start() => throw new InvalidOperationException("not needed after RmRestart");
    }
}
