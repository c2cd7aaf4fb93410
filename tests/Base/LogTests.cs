using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Tests.Base;

public class LogTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("se-log-").FullName;

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Initialize_FileReceivesTheLevelsSet(bool logDebug)
    {
        string file = Path.Combine(_folder, "logs", "ShellConfig.log");
        var log = new Log();
        log.Initialize(file, "ShellConfig", 50, logDebug, false, true);

        log.Debug("scan details");
        log.Info("version {0} started", "1.2");
        log.Warning("no network");
        log.Error(new InvalidOperationException("disk gone"), "erasing disk {0} failed", 3);
        log.DeInitialize();
        log.Info("after the close");

        string text = File.ReadAllText(file);
        Assert.Equal(logDebug, text.Contains("[DEBUG]") && text.Contains("scan details"));
        Assert.Contains("[INFO]", text);
        Assert.Contains("version 1.2 started", text);
        Assert.Contains("[WARNING]", text);
        Assert.Contains("no network", text);
        Assert.Contains("erasing disk 3 failed", text);
        Assert.Contains("InvalidOperationException: disk gone", text);
        Assert.DoesNotContain("after the close", text);
    }

    [Fact]
    public void TextWithoutArguments_IsWrittenAsItIs_ADictionaryIsAppended()
    {
        string file = Path.Combine(_folder, "agent.log");
        var log = new Log();
        log.Initialize(file, "Agent", 50, false, false, true);

        log.Info(@"Deleting C:\Temp\{a1b2}\file.tmp");
        log.Info("Operation started", new Dictionary<string, object> { ["Operation"] = "EraseFiles", ["Items"] = 2 });
        log.DeInitialize();

        string text = File.ReadAllText(file);
        Assert.Contains(@"Deleting C:\Temp\{a1b2}\file.tmp", text);
        Assert.Contains("Operation started Operation=EraseFiles, Items=2", text);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void Initialize_AppendKeepsThePreviousSession(bool append, bool previousKept)
    {
        string file = Path.Combine(_folder, "app.log");
        File.WriteAllText(file, "previous session" + Environment.NewLine);
        var log = new Log();
        log.Initialize(file, "App", 50, false, false, append);
        log.Info("this session");
        log.DeInitialize();

        string text = File.ReadAllText(file);
        Assert.Equal(previousKept, text.Contains("previous session"));
        Assert.Contains("this session", text);
    }
}
