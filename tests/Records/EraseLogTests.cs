using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Reporting.Xml;

namespace MelsaRa.SafeErase.Tests.Records;

/// <summary>The complete erase log (CSV) the Controller writes through EraseLogSink.</summary>
public sealed class EraseLogTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("melsara-eraselog-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void The_erase_log_holds_header_rows_and_footer_with_names_anonymized_and_formulas_neutralized()
    {
        var report = new XmlReport { ProductName = "MelsaRa SafeErase", ProductVersion = "22.0", DeleteMethod = "Random", Username = "erik", ComputerName = "PC1", StartTime = "09:30", EndTime = "09:31", Status = XmlReportStatus.Error };

        string path;
        using (var sink = EraseLogSink.TryCreate(_folder, "20261210_093000", anonymize: true, flushEachLine: true)!)
        {
            sink.WriteHeader(report);
            sink.Write(new Controller.EngineProgressEventArgs.EngineProgress { DataGridLogMessage = @"Erased C:\Users\erik\salary.xlsx", CurrentTaskName = "Files", DiskId = 1 });
            sink.Write(new Controller.EngineProgressEventArgs.EngineProgress { DataGridLogMessage = "=HYPERLINK(\"x\"), failed", CurrentTaskName = "Files", Result = false });
            sink.Write(new Controller.EngineProgressEventArgs.EngineProgress { DataGridLogMessage = string.Empty });
            sink.WriteFooter(report);
            path = sink.PrimaryPath;
            Assert.Null(sink.FailureMessage);
        }

        var lines = File.ReadAllLines(path);
        Assert.Equal("ContosoSafeErase_Log_20261210_093000.csv", Path.GetFileName(path));
        Assert.Contains("# File and folder names are anonymized", lines);
        var rows = lines.SkipWhile(line => line != "Timestamp,Result,Task,DiskId,Message").Skip(1).Where(line => !line.StartsWith('#')).ToList();
        Assert.Equal(2, rows.Count);
        Assert.EndsWith(@",OK,Files,1,Erased C:\*\*\*", rows[0]);
        Assert.EndsWith(",ERROR,Files,,\"'=HYPERLINK(\"\"x\"\"), failed\"", rows[1]);
        Assert.Equal(["# Status: Error", "# End of log"], lines[^2..]);
    }
}
