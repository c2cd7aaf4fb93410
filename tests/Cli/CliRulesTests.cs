using MelsaRa.SafeErase.CLI;
using MelsaRa.SafeErase.Function.Reporting.Records;

namespace MelsaRa.SafeErase.Tests.Cli;

/// <summary>
/// The rules the command line applies before it erases: the command and its options, the paths, the disk guards
/// and the confirmation.
/// </summary>
public class CliRulesTests
{
    [Theory]
    [InlineData("wipe-file", "--method", "Zeros", "wipe-file", "--file", "x")]
    [InlineData("list-methods", "--quiet", "list-methods")]
    // The value of an option is never the command, even when it is spelled like one.
    [InlineData("wipe-file", "--file", "list", "wipe-file")]
    [InlineData("wipe-disk", "-d", "-5", "wipe-disk")]
    [InlineData(null, "--verbose", "-m", "Random")]
    public void FindCommand_SkipsOptionsAndTheirValues(string? expected, params string[] args)
    {
        Assert.Equal(expected, CliArguments.FindCommand(args));
    }

    [Theory]
    [InlineData(null, "wipe-file", "--file", "x", "--force", "-q")]
    [InlineData(null, "wipe-file", "--FILE", "x", "--Method", "Zeros")]
    [InlineData(null, "wipe-directory", "-d", "x", "-y", "--follow-links")]
    [InlineData(null, "wipe-disk", "--disk", "1", "--format", "--serial", "S1", "--expect-size", "100")]
    [InlineData(null, "license", "activate", "1234", "--verbose")]
    [InlineData("not valid", "wipe-file", "--file", "x", "--yes")]
    [InlineData("not valid", "wipe-region", "-d", "1", "-r", "0", "--format")]
    [InlineData("not valid", "verify", "record.oose", "--force")]
    [InlineData("more than once", "wipe-file", "--file", "x", "-f", "y")]
    [InlineData("more than once", "wipe-folder", "--directory", "x", "--folder", "y")]
    [InlineData("more than once", "list-methods", "--quiet", "-q")]
    [InlineData("needs a value", "wipe-file", "--file")]
    [InlineData("needs a value", "wipe-file", "--file", "--force")]
    public void Check_RefusesOptionsTheHelpDoesNotList(string? expectedError, params string[] args)
    {
        var error = CliArguments.Check(args, CliArguments.FindCommand(args));

        if (expectedError == null)
            Assert.Null(error);
        else
            Assert.Contains(expectedError, error);
    }

    [Fact]
    public void TargetPolicy_ResolvesRelativePathsAndRefusesRootsBeforeProtectedOnes()
    {
        var current = Directory.CreateTempSubdirectory("se-cli-").FullName;
        try
        {
            var root = Path.GetPathRoot(current);
            var climbToRoot = string.Join(Path.DirectorySeparatorChar, Enumerable.Repeat("..", 64));
            var protectedFolder = Path.Combine(current, "Windows");

            var cases = new (string Path, Func<string, bool> IsProtected, CliTargetVerdict Verdict, string FullPath)[]
            {
                ("", _ => false, CliTargetVerdict.Invalid, null),
                ("a\"b", _ => false, CliTargetVerdict.Invalid, null),
                (@"\\.\PhysicalDrive0", _ => false, CliTargetVerdict.Invalid, null),
                (@"\\?\GLOBALROOT\Device\Harddisk0", _ => false, CliTargetVerdict.Invalid, null),
                (Path.Combine("sub", "file.txt"), _ => false, CliTargetVerdict.Allowed, Path.Combine(current, "sub", "file.txt")),
                (root, _ => true, CliTargetVerdict.Root, root),
                (climbToRoot, _ => false, CliTargetVerdict.Root, root),
                ("Windows", p => p == protectedFolder, CliTargetVerdict.Protected, protectedFolder),
            };

            foreach (var c in cases)
            {
                var verdict = CliTargetPolicy.Check(c.Path, current, c.IsProtected, out var fullPath);
                Assert.True(c.Verdict == verdict, $"{c.Path}: {verdict}, expected {c.Verdict}");
                Assert.Equal(c.FullPath, fullPath);
            }

            Assert.Contains("--force", CliTargetPolicy.Explain(CliTargetVerdict.Protected, "Windows", protectedFolder));
        }
        finally
        {
            Directory.Delete(current, true);
        }
    }

    [Theory]
    [InlineData("  4C530001230 ", 1000L, "4c530001230", null, true)]
    [InlineData("4C530001230", 1000L, null, 1000L, true)]
    [InlineData("4C530001230", 1000L, "", null, false)]   // an empty --serial is refused
    [InlineData("4C530001230", 1000L, "4C530001231", null, false)]
    [InlineData(null, 1000L, "4C530001230", null, false)]
    [InlineData("4C530001230", 1000L, "4C530001230", 1001L, false)]
    public void DiskGuard_ErasesOnlyTheExpectedDisk(string? actualSerial, long actualSize, string? expectedSerial, long? expectedSize, bool passes)
    {
        var refusal = CliDiskGuard.Check("Disk 3", actualSerial, actualSize, expectedSerial, expectedSize);

        if (passes)
            Assert.Null(refusal);
        else
            Assert.StartsWith("Disk 3 ", refusal);
    }

    [Theory]
    [InlineData("64023257088", 64023257088L)]
    [InlineData("0", null)]
    [InlineData("-1", null)]
    [InlineData("+5", null)]
    [InlineData(" 5", null)]
    [InlineData("1,000", null)]
    [InlineData("64 GB", null)]
    [InlineData("99999999999999999999", null)]
    public void DiskGuard_SizeIsWholeBytes(string text, long? expected)
    {
        Assert.Equal(expected.HasValue, CliDiskGuard.TryParseSize(text, out var bytes));
        if (expected.HasValue)
            Assert.Equal(expected.Value, bytes);
    }

    [Theory]
    [InlineData(true, false, false, nameof(EraseConfirmation.SecurityCode))]
    [InlineData(true, true, false, nameof(EraseConfirmation.SecurityCode))]
    [InlineData(true, true, true, nameof(EraseConfirmation.NotPossible))]
    [InlineData(true, false, true, nameof(EraseConfirmation.NotPossible))]
    [InlineData(false, true, true, nameof(EraseConfirmation.Skip))]
    [InlineData(false, true, false, nameof(EraseConfirmation.Skip))]
    [InlineData(false, false, true, nameof(EraseConfirmation.NotPossible))]
    [InlineData(false, false, false, nameof(EraseConfirmation.AnyKey))]
    public void Confirmation_YesNeverReplacesTheSecurityCode(bool operatingSystem, bool yes, bool redirected, string expected)
    {
        Assert.Equal(expected, EraseConfirmationRule.Decide(operatingSystem, yes, redirected).ToString());
    }

    [Theory]
    [InlineData(0, RecordStatus.Success)]
    [InlineData(6, RecordStatus.Warning)]
    [InlineData(5, RecordStatus.Aborted)]
    [InlineData(130, RecordStatus.Aborted)]
    [InlineData(1, RecordStatus.Error)]
    [InlineData(3, RecordStatus.Error)]
    public void Record_StatusFollowsTheExitCode(int exitCode, RecordStatus expected)
    {
        Assert.Equal(expected, CliErasureRecord.StatusOf(exitCode));
    }
}
