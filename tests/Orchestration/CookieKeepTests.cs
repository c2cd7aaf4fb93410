using System.Data.SQLite;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Browser.Cookies;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Tests.Orchestration;

public class CookieKeepTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("se-cookies-").FullName;

    public void Dispose()
    {
        SQLiteConnection.ClearAllPools();
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    // A cookie task of a browser whose store is cleaned with SQL: the kept domains stay, everything else goes.
    [Theory]
    [InlineData("Cookies", "cookies", "host_key")]
    [InlineData("cookies.sqlite", "moz_cookies", "host")]
    public void KeptDomainsSurviveTheCleaningOfTheCookieStore(string fileName, string table, string hostColumn)
    {
        var database = Path.Combine(_root, fileName);
        Execute(database, $"CREATE TABLE {table} ({hostColumn} TEXT, name TEXT);" +
                          $"INSERT INTO {table} VALUES ('.example.org','a'),('example.org','b'),('www.example.org','c')," +
                          "('tracker.net','d'),('keep.com','e'),('sub.keep.com','f'),('notexample.org','g');");
        var task = new DeleteInternetFilesTask { InternetFileType = XmlInternetFileType.Cookies, ProgramName = "Browser" };
        task.PredefinedEraseTargets.Add(new FileTarget(database, new FileInfo(database).Length));
        var targets = task.ResolveEraseTargets();
        List<XmlSqLiteToModifyObject>? scripts = null;

        var rewritten = CookieKeepPlan.Apply(task,
            [new CookieKeepEntry("https://Example.org/login", true), new CookieKeepEntry("keep.com", false), new CookieKeepEntry("bad%", true)],
            ref targets, ref scripts);

        Assert.Equal([database], rewritten);
        Assert.Empty(targets!);
        var script = Assert.Single(scripts!);
        Execute(database, script.Script, script.Parameters);
        var sources = CookieHostReader.FindSources([task]);
        var scan = CookieHostReader.Read(sources);
        Assert.Empty(scan.UnreadableBrowsers);
        Assert.Equal(["example.org", "keep.com", "www.example.org"], scan.Hosts.Select(host => host.Host));
        Assert.Equal(2, scan.Hosts[0].CookieCount);
    }

    [Fact]
    public void NothingKeptLeavesThePlanAsItIs()
    {
        var database = Path.Combine(_root, "Cookies");
        Execute(database, "CREATE TABLE cookies (host_key TEXT);");
        var task = new DeleteInternetFilesTask { InternetFileType = XmlInternetFileType.Cookies };
        task.PredefinedEraseTargets.Add(new FileTarget(database, 0));
        var targets = task.ResolveEraseTargets();
        List<XmlSqLiteToModifyObject>? scripts = null;

        Assert.Empty(CookieKeepPlan.Apply(task, [new CookieKeepEntry("not a domain", true)], ref targets, ref scripts));
        Assert.Single(targets!);
        Assert.Null(scripts);
    }

    private static void Execute(string database, string script, IReadOnlyDictionary<string, object?>? parameters = null)
    {
        using var connection = new SQLiteConnection($"Data Source={database};Pooling=False");
        connection.Open();
        using var command = new SQLiteCommand(script, connection);
        foreach (var (name, value) in parameters ?? new Dictionary<string, object?>())
        {
            command.Parameters.AddWithValue(name, value);
        }
        command.ExecuteNonQuery();
    }
}
