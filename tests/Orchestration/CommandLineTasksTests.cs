using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Tests.Orchestration;

// The WinApp's start: its command line and the context menu's selection turned into tasks.
[Collection(nameof(CommandLineTasksTests))]
public class CommandLineTasksTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("se-cmdline-").FullName;

    public CommandLineTasksTests()
    {
        DeleteFilesFoldersTask.Instance.ClearSelectedObjects();
    }

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public void AContextMenuSelectionBecomesTheFilesAndFoldersTask()
    {
        var file = Path.Combine(_root, "secret.txt");
        File.WriteAllText(file, "secret");
        var folder = Directory.CreateDirectory(Path.Combine(_root, "folder")).FullName;
        string[] args = ["SafeErase.exe", "/ORIGIN:SHELL", .. SplitArguments(CommandLineArgs.BuildFileShredderArguments([file, folder, Path.Combine(_root, "gone.txt")]))];
        // The shell extension's selection, as Windows paths: its switches start with '/', its paths don't.
        string[] selection = ["SafeErase.exe", "/ORIGIN:SHELL", .. SplitArguments(CommandLineArgs.BuildFileShredderArguments([@"C:\Users\me\secret.txt", @"C:\Users\me\my folder"]))];

        Assert.Equal(ContextMenuFunction.EraseFiles, ContextMenuStart.Determine(selection, isRecoveryEnvironment: false));
        var tasks = CommandLineInitializer.CreateTasksFromArguments(CommandLineInitializer.ParseArguments(args));

        var task = Assert.IsType<DeleteFilesFoldersTask>(Assert.Single(tasks));
        Assert.Collection(task.UserSelectedEraseTargets,
            target => Assert.Equal(file, Assert.IsType<FileTarget>(target).Path),
            target => Assert.Equal(folder, Assert.IsType<FolderTarget>(target).Path));
    }

    [Fact]
    public void TheRecyclerSwitchBecomesTheRecyclerTask()
    {
        string[] args = ["SafeErase.exe", "/SILENT", "/EMPTYREC"];

        Assert.Equal(ContextMenuFunction.EmptyRecycleBin, ContextMenuStart.Determine(args, isRecoveryEnvironment: false));
        Assert.IsType<DeleteRecyclerTask>(Assert.Single(CommandLineInitializer.CreateTasksFromArguments(CommandLineInitializer.ParseArguments(args))));
    }

    // A path is taken only when it is fully qualified and no root; /FILE and a loose path together are refused.
    [Theory]
    [InlineData("/FILE", "relative.txt")]
    [InlineData("/FILE", "/")]
    [InlineData("/FILE", "{root}/a.txt", "{root}/b.txt")]
    public void RefusedPathsGiveNoTask(params string[] arguments)
    {
        File.WriteAllText(Path.Combine(_root, "a.txt"), "a");
        File.WriteAllText(Path.Combine(_root, "b.txt"), "b");
        string[] args = ["SafeErase.exe", "/SILENT", .. arguments.Select(arg => arg.Replace("{root}", _root))];

        Assert.Empty(CommandLineInitializer.CreateTasksFromArguments(CommandLineInitializer.ParseArguments(args)));
    }

    // The arguments as the shell extension's quoted command line hands them over.
    private static string[] SplitArguments(string commandLine) =>
        commandLine.Split('"').SelectMany((part, index) => index % 2 == 1 ? [part] : part.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray();
}
