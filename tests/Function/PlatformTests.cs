using System.Reflection;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Agent;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Utilities;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Tests.Function;

// The jobs of the command line and the agent, run in this process (no agent executor set).
// SafeEraseEngine's executor is static: the classes that set it never run at the same time.
[Collection("SafeEraseEngine")]
public class PlatformTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("se-platform-").FullName;

    public PlatformTests() => SafeEraseEngine.UseAgent(null);

    public void Dispose()
    {
        SafeEraseEngine.UseAgent(null);
        SafeEraseEngine.RecordStart = null;
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    private string NewFile(string relativePath, string content)
    {
        var path = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void WipeFile_ThroughTheEngine_RemovesTheFileAndReportsProgress()
    {
        var file = NewFile("secret.txt", new string('x', 5000));
        using var engine = new SafeEraseEngine();
        var reports = new List<EraseProgressData>();
        engine.ProgressChanged += data => { reports.Add(data); return true; };

        Assert.True(engine.WipeFile(file, EraseMethod.Zeros));

        Assert.False(File.Exists(file));
        Assert.Contains(reports, data => data.ItemName == file);
    }

    [Fact]
    public void WipeDirectory_ThroughTheEngine_RemovesTheTree()
    {
        NewFile(Path.Combine("tree", "top.txt"), "top");
        NewFile(Path.Combine("tree", "a", "b", "deep.txt"), "deep");
        using var engine = new SafeEraseEngine();

        Assert.True(engine.WipeDirectory(Path.Combine(_root, "tree"), EraseMethod.Random, followLinks: false));

        Assert.Empty(Directory.GetFileSystemEntries(_root));
    }

    [Fact]
    public void RunList_ErasesEachPathAndReportsTheRun()
    {
        var file = NewFile("one.txt", "one");
        NewFile(Path.Combine("folder", "two.txt"), "two");
        var steps = new List<ListEraseProcessingStep>();

        var result = SafeEraseEngine.WipeList([file, Path.Combine(_root, "folder") + Path.DirectorySeparatorChar], EraseMethod.Nsa3, false,
            data => { steps.Add(data.ProcessStep); return true; });

        Assert.True(result);
        Assert.Empty(Directory.GetFileSystemEntries(_root));
        Assert.Equal(ListEraseProcessingStep.RunStart, steps[0]);
        Assert.Equal(ListEraseProcessingStep.RunComplete, steps[^1]);
    }

    [Fact]
    public void RunList_AMissingPathFailsTheRunButNotTheOthers()
    {
        var file = NewFile("kept-going.txt", "data");
        var errors = new List<uint>();

        var result = Eal.RunList([Path.Combine(_root, "missing.txt"), file], EraseMethod.Zeros, false,
            data => { if (data.IsErrorOccurred) errors.Add(data.Win32Error); return true; });

        Assert.False(result);
        Assert.False(File.Exists(file));
        Assert.Equal([ErrorFileNotFound], errors);
    }

    [Fact]
    public void RunList_RefusesAProtectedLocation()
    {
        // not there: had the refusal failed, the item would only be reported as missing
        var protectedPath = Path.Combine(OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.Windows)
            : "/usr", "se-" + Guid.NewGuid().ToString("N"));
        var errors = new List<uint>();

        var result = SafeEraseEngine.WipeList([protectedPath], EraseMethod.Zeros, false,
            data => { if (data.IsErrorOccurred) errors.Add(data.Win32Error); return true; });

        Assert.False(result);
        Assert.Equal([ErrorProtectedLocation], errors);
    }

    [Fact]
    public void MoveFiles_CopiesVerifiesAndErasesTheOriginals()
    {
        var file = NewFile(Path.Combine("source", "letter.txt"), "dear");
        NewFile(Path.Combine("source", "album", "photo.bin"), "pixels");
        var target = Path.Combine(_root, "target");

        Assert.True(SafeEraseEngine.MoveFilesSecurely([file, Path.Combine(_root, "source", "album")], target, EraseMethod.Zeros));

        Assert.Equal("dear", File.ReadAllText(Path.Combine(target, "letter.txt")));
        Assert.Equal("pixels", File.ReadAllText(Path.Combine(target, "album", "photo.bin")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_root, "source")));
    }

    [Fact]
    public void MoveFiles_KeepsTheOriginalWhenTheTargetHasTheName()
    {
        var file = NewFile(Path.Combine("source", "letter.txt"), "original");
        var target = Path.Combine(_root, "target");
        NewFile(Path.Combine("target", "letter.txt"), "older copy");

        Assert.False(Eal.MoveFiles([file], target, EraseMethod.Zeros, null));

        Assert.Equal("original", File.ReadAllText(file));
        Assert.Equal("older copy", File.ReadAllText(Path.Combine(target, "letter.txt")));
    }

    private static DriveProperty Disk(string serial = "WD-123", long size = 1000, string uniqueId = "U1", string layoutId = "MBR:0000ABCD") => new()
    {
        SerialNumber = serial,
        Size = size,
        UniqueId = uniqueId,
        LayoutId = layoutId,
        Regions =
        [
            new RegionProperty { Type = RegionType.Allocated, RegionId = 1, Start = 100, Size = 400 },
            new RegionProperty { Type = RegionType.Free, RegionId = 1000, Start = 500, Size = 500 }
        ]
    };

    [Theory]
    [InlineData(" wd-123 ", 1000, "U1", "MBR:0000ABCD", true)]   // serial trimmed, case ignored
    [InlineData("WD-124", 1000, "U1", "MBR:0000ABCD", false)]    // another serial
    [InlineData("WD-123", 2000, "U1", "MBR:0000ABCD", false)]    // another size
    [InlineData("WD-123", 1000, "U2", "MBR:0000ABCD", false)]    // another unique id
    [InlineData("WD-123", 1000, "", "MBR:0000ABCD", true)]       // unique id not known now
    [InlineData("WD-123", 1000, "U1", "MBR:FFFF0000", false)]    // another layout
    public void EraseTargetIdentity_MatchesOnlyTheConfirmedDisk(string serial, long size, string uniqueId, string layoutId, bool matches)
    {
        var confirmed = EraseTargetIdentity.Of(Disk());

        Assert.Equal(matches, confirmed.MatchesDisk(Disk(serial, size, uniqueId, layoutId)));
    }

    [Fact]
    public void EraseTargetIdentity_UnknownSizeAndClearedLayoutAreNotCompared()
    {
        Assert.True(new EraseTargetIdentity("WD-123", -1).MatchesDisk(Disk(size: 4242)));
        Assert.True(EraseTargetIdentity.Of(Disk()).WithoutLayout().MatchesDisk(Disk(layoutId: "{NEW-GPT-GUID}")));
        Assert.False(EraseTargetIdentity.Of(Disk()).MatchesDisk(null));
    }

    [Fact]
    public void EraseTargetIdentity_FindsThePartitionAtItsConfirmedPlace()
    {
        var drive = Disk();
        var partition = EraseTargetIdentity.Of(drive, drive.Regions[0]);

        Assert.True(partition.HasPartition);
        Assert.Same(drive.Regions[0], partition.FindPartition(drive));
        Assert.Null(new EraseTargetIdentity("WD-123", 1000, 100, 300).FindPartition(drive));   // resized
        Assert.Same(drive.Regions[1], new EraseTargetIdentity("WD-123", 1000, 500, 500).FindPartition(drive));   // a free area
        Assert.Null(EraseTargetIdentity.Of(drive).FindPartition(drive));                       // a whole disk
    }

    [Theory]
    [InlineData("*", true)]
    [InlineData("S-1-5-21-3623811015-3361044348-30300820-1013", true)]
    [InlineData("s-1-5-18", true)]
    [InlineData("", false)]
    [InlineData("S-1-5-21-1\\..\\..", false)]
    [InlineData("Administrator", false)]
    public void TrashOwner_IsValidOnlyForASidOrAllUsers(string owner, bool valid)
    {
        Assert.Equal(valid, TrashOwner.IsValid(owner));
    }

    [Fact]
    public void TrashOwner_AClientMayOnlyNameItself_AnAdministratorAlsoAllUsers()
    {
        const string client = "S-1-5-21-1-2-3-1001";

        Assert.Equal(client, TrashOwner.ForClient(null, client));
        Assert.Equal("s-1-5-21-1-2-3-1001", TrashOwner.ForClient("s-1-5-21-1-2-3-1001", client));
        Assert.Equal("S-1-5-18", TrashOwner.ForClient("S-1-5-18", null));
        Assert.Throws<ArgumentException>(() => TrashOwner.ForClient("S-1-5-21-1-2-3-1002", client));
        Assert.Throws<ArgumentException>(() => TrashOwner.ForClient(TrashOwner.AllUsers, client));
        Assert.Equal(TrashOwner.AllUsers, TrashOwner.ForClient(TrashOwner.AllUsers, client, isAdministrator: true));
    }

    [Fact]
    public void ProcessTrash_WithoutAnOwnerErasesNothing()
    {
        Assert.False(SafeEraseEngine.WipeTrash("", EraseMethod.Zeros, false, null!));
    }

    private const long MiB = 1024 * 1024;

    [Fact]
    public void DiskLayout_FreeAreasAreTheAlignedGapsBetweenThePartitions()
    {
        // GPT: the usable area of the header; a gap of 2 MiB between the partitions and the rest of the disk
        var gpt = new DiskLayout(DiskLayout.PartitionStyle.Gpt, (17408, 1000 * MiB - 34816),
            [(1 * MiB, 99 * MiB), (102 * MiB, 400 * MiB)]);

        Assert.Equal([Tuple.Create(100 * MiB, 2 * MiB), Tuple.Create(502 * MiB, 497 * MiB)], gpt.FreeAreas(1000 * MiB, 512));

        // MBR: everything behind the boot sector; a gap below 1 MiB is no area
        var mbr = new DiskLayout(DiskLayout.PartitionStyle.Mbr, null, [(1 * MiB, 10 * MiB), (11 * MiB + 4096, 89 * MiB - 4096)]);

        Assert.Empty(mbr.FreeAreas(100 * MiB, 512));
        Assert.Empty(new DiskLayout(DiskLayout.PartitionStyle.Raw, null, []).FreeAreas(100 * MiB, 512));
    }

    private static RegionProperty Partition(uint id, bool isSystem = false, bool hasPageFile = false, bool windows = false,
        string gptType = "", int mbrType = 0) => new()
    {
        Type = RegionType.Allocated, RegionId = id, IsSystem = isSystem, HasPageFile = hasPageFile, ContainsWindows = windows,
        GptType = gptType, MbrType = mbrType
    };

    [Fact]
    public void OperatingSystemDetection_TellsTheRunningWindowsOnlyOutsideTheRescueEnvironment()
    {
        var drive = Disk();
        drive.Regions = [Partition(1, isSystem: true), Partition(2, windows: true, hasPageFile: true), Partition(3)];

        Assert.True(OperatingSystemDetection.CheckErase(drive).IsRunningSystem);
        Assert.True(OperatingSystemDetection.CheckErase(drive, 2).IsRunningSystem);
        Assert.False(OperatingSystemDetection.CheckErase(drive, 3).IsRunningSystem);
        Assert.Equal(DetectedOperatingSystem.Windows, OperatingSystemDetection.CheckErase(drive).OperatingSystem);
        Assert.False(OperatingSystemDetection.CheckErase(drive, isRecoveryEnvironment: true).IsRunningSystem);
        Assert.False(OperatingSystemDetection.CheckErase(drive, 7).IsRunningSystem);   // no such region
    }

    [Theory]
    [InlineData("{0FC63DAF-8483-4772-8E79-3D69D8477DE4}", 0, DetectedOperatingSystem.Linux)]
    [InlineData("", 0x83, DetectedOperatingSystem.Linux)]
    [InlineData("{7c3457ef-0000-11aa-aa11-00306543ecac}", 0, DetectedOperatingSystem.MacOS)]
    [InlineData("{ebd0a0a2-b9e5-4433-87c0-68b99b26c7e7}", 0, DetectedOperatingSystem.None)]
    public void OperatingSystemDetection_ReadsThePartitionType(string gptType, int mbrType, DetectedOperatingSystem expected)
    {
        var drive = Disk();
        drive.Regions = [Partition(1, gptType: gptType, mbrType: mbrType)];

        Assert.Equal(expected, OperatingSystemDetection.Detect(drive));
    }

    // The agent as the engine sees it: each call is noted, erasing calls succeed.
    public class AgentExecutor : DispatchProxy
    {
        public List<(string Name, object?[] Args)> Calls { get; } = [];
        public Guid RecordId { get; } = Guid.NewGuid();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            Calls.Add((method!.Name, args!));
            return method.Name switch
            {
                nameof(IOperationExecutor.BeginErasureRecord) => RecordId,
                nameof(IOperationExecutor.GetDriveProperty) => new DriveProperty(),   // the agent's answer for an unknown disk
                _ => method.ReturnType == typeof(bool) ? true : null
            };
        }
    }

    [Fact]
    public void WithAnAgent_TheRecordIsBegunAtTheFirstEraseAndCompletedOnce()
    {
        var executor = DispatchProxy.Create<IOperationExecutor, AgentExecutor>();
        var agent = (AgentExecutor)(object)executor;
        SafeEraseEngine.UseAgent(executor);
        SafeEraseEngine.RecordStart = new ErasureRecordStart();
        using var engine = new SafeEraseEngine();

        Assert.Null(SafeEraseEngine.GetCurrentDrive(3));
        Assert.True(SafeEraseEngine.WipeList(["/data/b"], EraseMethod.Bsi, true, null!));   // an analysis erases nothing
        Assert.False(SafeEraseEngine.HasRecord);

        Assert.True(engine.WipeFile("/data/a.txt", EraseMethod.Bsi));
        Assert.True(SafeEraseEngine.WipeList(["/data/b"], EraseMethod.Bsi, false, null!));
        SafeEraseEngine.CompleteRecord(RecordStatus.Warning);

        Assert.Equal(["RefreshDrives", "GetDriveProperty", "RunList", "BeginErasureRecord", "RunList", "RunList", "CompleteErasureRecord"],
            agent.Calls.Select(call => call.Name));
        Assert.Equal(["/data/a.txt"], (string[])agent.Calls[4].Args[0]!);
        Assert.Equal(agent.RecordId, agent.Calls[6].Args[0]);
        Assert.Equal(RecordStatus.Warning, ((ErasureRecordEnd)agent.Calls[6].Args[1]!).Status);
        Assert.False(SafeEraseEngine.HasRecord);
    }
}
