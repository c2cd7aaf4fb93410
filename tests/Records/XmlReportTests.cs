using System.Xml.Linq;
using System.Xml.Serialization;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Orchestration.Commands;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Reporting.Xml;

namespace MelsaRa.SafeErase.Tests.Records;

/// <summary>
/// An anonymized XML report written to the reports folder, found again by the history list (XmlReportLite, ReportSummary) and read back.
/// </summary>
public sealed class XmlReportTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("melsara-reports-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void A_report_is_written_listed_summarized_and_read_back_anonymized()
    {
        var report = new XmlReport
        {
            ProductName = "MelsaRa SafeErase",
            ProductVersion = "22.0.10100.0",
            Username = "erik",
            ComputerName = "PC1",
            DeleteMethod = "Random (1 pass)",
            StartTime = "2026-12-10 09:30:00",
            EndTime = "2026-12-10 09:31:05",
            Status = XmlReportStatus.Warning,
            IsAnonymized = true,
            XmlReportTask = [new XmlReportTask { Name = "Files and folders" }]
        };
        report.InsertNewReportTaskObject(@"C:\Users\erik\Documents\salary.xlsx", 18_432, new DateTime(2026, 12, 10, 9, 30, 40), "Erased", false, -1);
        report.InsertNewReportTaskObject(@"C:\Users\erik\secret.txt", 0, default, "Access denied", false, -1);

        XmlReport.ToFileSystem(report, Path.Combine(_folder, "Report_20261210_093000"));
        SharedConfig.UserSettings.ReportsFolder = _folder;

        var lite = Assert.Single(XmlReportLite.GetAllReports());
        Assert.Equal(XmlReportStatus.Warning, lite.ReportStatus);
        Assert.Equal(["Files and folders"], lite.XmlReportTasks);
        Assert.Equal(2, lite.ItemCount);
        Assert.False(lite.IsAnalyse);

        var summary = ReportSummary.FromReport(lite);
        Assert.Equal(ReportKind.Erasure, summary.Kind);
        Assert.Equal(XmlReportStatus.Warning, summary.Status);
        Assert.Equal(2, summary.ItemCount);
        Assert.Equal(TimeSpan.FromSeconds(65), summary.Duration);
        Assert.Equal("Random (1 pass)", summary.Method);

        XmlReport readBack;
        // Read as text, the way the history list reads it.
        using (var stream = new StreamReader(lite.FileName))
        {
            readBack = (XmlReport)new XmlSerializer(typeof(XmlReport)).Deserialize(stream)!;
        }

        var names = readBack.XmlReportTask.Single().XmlReportDeletedObject.Select(deleted => deleted.ObjectName).ToList();
        Assert.Equal([@"C:\*\*\*\*", @"C:\*\*\*"], names);
        Assert.True(ReportAnonymizer.IsAnonymized(readBack));
        Assert.Equal(18_432L, report.XmlReportTask[0].XmlReportDeletedObject[0].SizeBytes);
        Assert.Null(ReportVerification.FindRecord(lite.FileName));
    }

    [Fact]
    public void The_rows_of_erased_files_carry_their_sizes()
    {
        var file = Path.Combine(_folder, "letter.txt");
        File.WriteAllBytes(file, new byte[1000]);
        var folder = Directory.CreateDirectory(Path.Combine(_folder, "album")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "photo.bin"), new byte[3000]);
        var sizes = new List<long>();
        EventHandler<InsertItemsIntoReportEventArgs> row = (_, e) => sizes.Add(e.Size);
        FileFoldersWiping.InsertItemsIntoReport += row;
        try
        {
            Assert.True(Eal.RunList([file, folder], EraseMethod.Zeros, false, FileFoldersWiping.DelFileCallback));
        }
        finally
        {
            FileFoldersWiping.InsertItemsIntoReport -= row;
        }

        Assert.Equal([1000L, 3000L], sizes);
    }

    [Fact]
    public void Saved_reports_are_utf8_xml_without_a_byte_order_mark()
    {
        var report = Path.Combine(_folder, "Report_20261210_093000");
        var analysis = Path.Combine(_folder, "Analysis_20261210_093000");
        XmlReport.ToFileSystem(new XmlReport { XmlReportTask = [new XmlReportTask { Name = "Files and folders" }] }, report);
        XmlAnalyserReport.ToFileSystem(new XmlAnalyserReport(), analysis);

        // XmlReportLite reads the tail of a big report as it is: the file stays UTF-8 with no byte order mark.
        Assert.All([report + ".xml", analysis + ".xml"], path =>
        {
            Assert.Equal("utf-8", XDocument.Load(path).Declaration!.Encoding);
            Assert.Equal((byte)'<', File.ReadAllBytes(path)[0]);
        });
    }

    [Theory]
    [InlineData(@"Could not open C:\Users\erik\secret.txt: denied", @"Could not open C:\*\*\*: denied")]
    [InlineData(@"\\server\share\folder\file.docx", @"\\*\*\*\*")]
    [InlineData("no path here", "no path here")]
    public void The_anonymizer_keeps_drive_letters_and_replaces_path_components(string text, string expected)
    {
        Assert.Equal(expected, ReportAnonymizer.Anonymize(text));
    }
}
