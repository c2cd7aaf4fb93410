using System.Diagnostics;
using System.Text;
using System.Xml.Serialization;
using MelsaRa.SafeErase.Function.Configuration.Settings;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Tests.Records;

namespace MelsaRa.SafeErase.Tests.Cli;

/// <summary>
/// SafeEraseCmd started as a program (the SafeEraseCmd.dll beside the tests, run by dotnet): what it answers
/// without the licence and how the licence stand-in stops it.
/// </summary>
public class SafeEraseCmdTests : IClassFixture<SafeEraseCmdTests.InstalledSettings>
{
    /// <summary>
    /// The computer's settings file that an installation of SafeErase leaves (GlobalSettings.xml in the common
    /// application data folder): without it the command line stops at "settings could not be read" before it asks
    /// the licence. Made empty when there is none, and left there as an installation leaves it: test runs of this
    /// machine overlap, and one that removed it would pull it away from the other.
    /// </summary>
    public sealed class InstalledSettings
    {
        public InstalledSettings()
        {
            if (File.Exists(GlobalSettings.DefaultPath))
                return;

            Directory.CreateDirectory(Path.GetDirectoryName(GlobalSettings.DefaultPath));
            var made = GlobalSettings.DefaultPath + "." + Guid.NewGuid().ToString("N");
            using (var stream = File.Create(made))
                new XmlSerializer(typeof(GlobalSettings)).Serialize(stream, new GlobalSettings());
            // Another run may have made it meanwhile: the file is never seen half written.
            File.Move(made, GlobalSettings.DefaultPath, overwrite: true);
        }
    }

    internal static (int ExitCode, string Output, string Error) Run(params string[] args)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SafeEraseCmd.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);

        using var process = Process.Start(start);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(60_000))
        {
            process.Kill(true);
            Assert.Fail($"SafeEraseCmd {string.Join(' ', args)} did not end.");
        }
        return (process.ExitCode, output.Result, error.Result);
    }

    [Theory]
    [InlineData(0, "USAGE:", "--help")]
    [InlineData(0, "MelsaRa SafeErase v", "--version")]
    [InlineData(1, "--bogus is not valid for list-methods", "list-methods", "--bogus")]
    [InlineData(1, "--file needs a value", "wipe-file", "--file")]
    [InlineData(1, "Usage: SafeEraseCmd verify <file>", "verify")]
    [InlineData(1, "Unknown erase method: Quick", "list-methods", "--method", "Quick")]
    public void Start_AnswersWithoutTheEngine(int exitCode, string text, params string[] args)
    {
        var run = Run(args);

        Assert.Equal(exitCode, run.ExitCode);
        Assert.Contains(text, run.Output + run.Error);
    }

    [Fact]
    public void ListMethods_Quiet_NeedsNoLicence()
    {
        var run = Run("list-methods", "--quiet");

        Assert.Equal(0, run.ExitCode);
        Assert.Equal("", run.Error);
    }

    [Theory]
    [InlineData("Not activated on this computer.", "license", "status")]
    [InlineData("Not activated on this computer.", "license")]
    [InlineData("The license server refused the activation.", "license", "activate", "ABCD-1234-EFGH-5678")]
    [InlineData("The license server refused the activation.", "license", "activate", "--serial", "ABCD-1234-EFGH-5678")]
    [InlineData("No valid license on this computer.", "license", "validate")]
    public void License_RefusedByTheLicenceServer(string message, params string[] args)
    {
        var run = Run(args);

        Assert.Equal(2, run.ExitCode);
        Assert.Contains(message, run.Error);
    }

    [Theory]
    [InlineData("wipe-file", "--file", "secret.txt", "--force")]
    [InlineData("wipe-folder", "--directory", "old")]
    [InlineData("wipe-directory", "-d", "old", "--yes")]
    [InlineData("wipe-freespace", "--volume", @"C:\")]
    [InlineData("wipe-disk", "--disk", "1", "--yes", "--serial", "4C530001230", "--expect-size", "64023257088")]
    [InlineData("wipe-region", "--disk", "0", "--region", "1")]
    [InlineData("wipe-partition", "-d", "0", "-r", "1", "--analyze-only")]
    [InlineData("list", "--list-file", "files.txt")]
    [InlineData("wipe-trash", "--all-users", "--yes")]
    [InlineData("wipe-recyclebin")]
    [InlineData("list-trash", "--drives-only")]
    [InlineData("list-recyclebin")]
    [InlineData("secure-move", "--source", "a.txt;b.txt", "--target", "archive", "--method", "Zeros")]
    public void ErasingCommands_StopAtTheLicenceCheck(params string[] args)
    {
        var run = Run(args);

        Assert.Equal(2, run.ExitCode);
        Assert.Contains("SafeErase is not activated on this computer.", run.Error);
        Assert.Contains("Activate a license with: SafeEraseCmd license activate <serial number>", run.Error);
    }

    [Theory]
    [InlineData("record.oose", false, 0, "VALID (without timestamp)")]
    [InlineData("report.xml", false, 0, "VALID (without timestamp)")]
    [InlineData("record.oose", true, 20, "CHANGED")]
    [InlineData("legacy.xml", false, 22, "UNSIGNED - legacy report")]
    public void Verify_ChecksTheSignedRecord(string file, bool changed, int exitCode, string status)
    {
        var folder = Directory.CreateTempSubdirectory("se-cli-verify-").FullName;
        try
        {
            // Signed as the product signs a record without the agent: the ephemeral key, no time stamp.
            var seal = new CmsErasureRecordSealer(new EphemeralSigningKeyProvider(EphemeralSigningKeyProvider.WithoutService))
                .Seal(RecordSamples.Record());
            var content = seal.Content;
            if (changed)
            {
                var name = Encoding.UTF8.GetBytes("salary.xlsx");
                var at = content.AsSpan().IndexOf(name);
                Assert.True(at >= 0);
                content[at] = (byte)'S';
            }
            File.WriteAllBytes(Path.Combine(folder, "record" + seal.FileExtension), content);
            // An XML report has its record beside it, under its own name.
            File.WriteAllBytes(Path.Combine(folder, "report" + seal.FileExtension), content);
            File.WriteAllText(Path.Combine(folder, "report.xml"), "<Report />");
            File.WriteAllText(Path.Combine(folder, "legacy.xml"), "<Report />");

            var run = Run("verify", Path.Combine(folder, file));

            Assert.Equal(exitCode, run.ExitCode);
            Assert.Contains("Status:    " + status, run.Output);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
