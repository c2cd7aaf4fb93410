using System.Globalization;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Browser.Services;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Tests.Orchestration;

public class TaskConversionTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("se-catalog-").FullName;

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public void TheCatalogueBecomesTasksWithTextsOfTheUiLanguage()
    {
        var catalog = TaskConversionService.LoadCatalog();
        foreach (var program in catalog.Programs)
        {
            program.OnlyShowIfInstalled = false;
        }
        var culture = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
        List<BaseTask> tasks;
        try
        {
            tasks = new TaskConversionService().ConvertProgramsToTasks(catalog);
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }

        Assert.Equal(catalog.Programs.Sum(program => program.Tasks.Count), tasks.Count);
        var history = Assert.IsType<DeleteInternetFilesTask>(tasks.Single(task => task.Id == new Guid(DeleteIEHistoryTask.IdString)));
        Assert.Equal("Verlauf", history.Name);
        Assert.Equal("ie", history.ProgramKey);
        Assert.Equal(["iexplore"], history.ProcessNames);
        Assert.Equal(XmlInternetFileType.History, history.InternetFileType);
        Assert.Same(history, BaseTask.AllTasks[history.Id]);
        var firefoxCookies = (DeleteInternetFilesTask)tasks.Single(task => task.ProgramName == "Mozilla Firefox" && task.InternetFileType == XmlInternetFileType.Cookies);
        Assert.Equal("Cookies", firefoxCookies.Name);
        Assert.EndsWith("profiles.ini", firefoxCookies.AdditionalConfigFile);
    }

    [Fact]
    public void TheTargetsOfATaskAreTheCatalogueFilesThatExist()
    {
        var edge = TaskConversionService.LoadCatalog().Programs.Single(program => program.Key == "edge");
        var historyTask = edge.Tasks.Single(task => task.PrivacyCategory == XmlPrivacyCategory.History);
        // The catalogue writes Windows paths: below the folder of %LOCALAPPDATA% as the catalogue joins them.
        var localAppData = Path.Combine(_root, "AppData");
        var profile = localAppData + @"\Microsoft\Edge\User Data\Default";
        var journal = Create(profile + @"\History-journal");
        var database = profile + @"\History";
        var task = new DeleteInternetFilesTask();

        TaskConversionService.ResolveDerivedTargets(task, edge, historyTask,
            new PathResolutionService(new Dictionary<string, string> { { "%LOCALAPPDATA%", localAppData } }));

        var target = Assert.IsType<FileTarget>(Assert.Single(task.PredefinedEraseTargets));
        Assert.Equal(journal, target.Path);
        var script = Assert.Single(task.SqLiteModifikationObjects!);
        Assert.Equal(database, script.Path);
        Assert.StartsWith("DELETE FROM visits;", script.Script);
    }

    [Fact]
    public void AFolderThatStaysIsEmptiedAndTheOthersGo()
    {
        var cache = Path.Combine(_root, "Cache");
        Create(Path.Combine(cache, "index", "data_1"));
        var history = Path.GetDirectoryName(Create(Path.Combine(_root, "History", "visits")))!;

        var paths = EraseTarget.CreateListForSafeEraseEngine([new FolderTarget(cache, true), new FolderTarget(history, false)], typeof(FolderTarget));

        Assert.True(Eal.RunList(paths, EraseMethod.Zeros, false, null));
        Assert.Empty(Directory.GetFileSystemEntries(cache));
        Assert.False(Directory.Exists(history));
    }

    [Fact]
    public void WithoutBrowserTextsTheCatalogueNameIsShown()
    {
        Assert.Equal("Google Chrome", BrowserDiscoveryService.GetBrowserDisplayName("CHROME.EXE", "Google Chrome", new Version(120, 0), @"C:\Program Files\Google\Chrome\Application"));
        Assert.Equal("Google Chrome", BrowserDiscoveryService.GetBrowserDisplayName("CHROMEBETA.EXE", "Google Chrome", new Version(121, 0), @"C:\Program Files\Google\Chrome Beta\Application"));
    }

    private static string Create(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
        return path;
    }
}
