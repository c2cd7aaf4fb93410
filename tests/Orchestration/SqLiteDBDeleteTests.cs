using System.Data.SQLite;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Orchestration.Commands;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Tests.Orchestration;

public class SqLiteDBDeleteTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("se-sqlite-").FullName;
    private readonly List<string> _erased = [];

    public void Dispose()
    {
        SQLiteConnection.ClearAllPools();
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public void TheScriptCleansTheDatabaseWhichReplacesTheOriginal()
    {
        var database = Path.Combine(_root, "History");
        Query(database, "CREATE TABLE urls (id INTEGER PRIMARY KEY, url TEXT); CREATE TABLE visits (url INTEGER);" +
                        "INSERT INTO urls VALUES (1, 'https://kept.example'), (2, 'https://a.example'), (3, 'https://b.example');" +
                        "INSERT INTO visits VALUES (2), (3);");
        var task = new DeleteInternetFilesTask { Name = "History" };
        XmlSqLiteToModifyObject script = new()
        {
            Path = database,
            Script = "DELETE FROM visits; DELETE FROM urls WHERE id > @keep; -- a comment; with a semicolon\nDELETE FROM favicons;",
            Parameters = new Dictionary<string, object?> { ["@keep"] = 1 },
        };

        var failed = SqLiteDBDelete.DoProcessing(false, task, [script], Erase);

        Assert.Empty(failed);
        Assert.Equal("1", Query(database, "SELECT group_concat(id) FROM urls;"));
        Assert.Equal("0", Query(database, "SELECT count(*) FROM visits;"));
        // The old copy was erased, the working copy became the database.
        Assert.Equal([database + SqLiteDBDelete.OldCopySuffix], _erased);
        Assert.Equal([database], Directory.GetFiles(_root));
    }

    [Fact]
    public void ADatabaseThatCannotBeOpenedIsReportedAndLeftAsItIs()
    {
        var database = Path.Combine(_root, "places.sqlite");
        File.WriteAllText(database, "not a database");
        var reports = new List<string>();
        EventHandler<InsertItemsIntoReportEventArgs> report = (_, e) => reports.Add(e.ObjectName + ": " + e.Result);
        SqLiteDBDelete.InsertItemsIntoReport += report;
        try
        {
            var failed = SqLiteDBDelete.DoProcessing(false, new DeleteInternetFilesTask(),
                [new XmlSqLiteToModifyObject { Path = database, Script = "DELETE FROM moz_historyvisits;" }], Erase);

            Assert.Equal([database], failed);
        }
        finally
        {
            SqLiteDBDelete.InsertItemsIntoReport -= report;
        }

        Assert.Equal("not a database", File.ReadAllText(database));
        Assert.Equal([database + ": " + MelsaRa.SafeErase.Resources.Properties.Strings.DatabaseError], reports);
    }

    private bool Erase(string file)
    {
        _erased.Add(file);
        File.Delete(file);
        return true;
    }

    private static string? Query(string database, string sql)
    {
        using var connection = new SQLiteConnection($"Data Source={database};Pooling=False");
        connection.Open();
        using var command = new SQLiteCommand(sql, connection);
        return command.ExecuteScalar()?.ToString();
    }
}
