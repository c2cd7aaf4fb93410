using System.Security.Cryptography;
using System.Xml.Linq;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.ResetForSale;

namespace MelsaRa.SafeErase.Tests.Orchestration;

public class ResetForSaleTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("se-reset-").FullName;
    private readonly FakeEnvironment _environment;

    public ResetForSaleTests()
    {
        _environment = new FakeEnvironment(Path.Combine(_root, "OEM"), Directory.CreateDirectory(Path.Combine(_root, "ResetModule")).FullName);
        File.WriteAllText(Path.Combine(_environment.ModuleSource, ResetForSaleStaging.ModuleExeName), "module");
        Directory.CreateDirectory(_environment.OemFolder);
    }

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public void CheckNamesWhatIsUnmetAndTravelsAsJson()
    {
        _environment.OnAc = false;
        _environment.Free = ResetForSaleService.MinimumFreeBytes - 1;

        var check = new ResetForSaleService(_environment).Check(new ResetForSaleRequest());
        var json = check.ToJson();

        Assert.False(check.AllMet);
        Assert.Equal([ResetPreconditionId.OnAcPower, ResetPreconditionId.EnoughFreeSpace, ResetPreconditionId.TargetReachable], check.Unmet.Select(p => p.Id));
        Assert.Contains("\"id\":\"EnoughFreeSpace\"", json);
        Assert.Equal(check.Unmet.Select(p => p.Id), ResetForSaleCheck.FromJson(json)!.Unmet.Select(p => p.Id));
    }

    [Fact]
    public void PrepareStagesTheRunBesideTheManufacturersScriptAndCancelPutsItBack()
    {
        var config = Path.Combine(_environment.OemFolder, ResetConfigFile.FileName);
        var manufacturer = "<Reset><Run Phase=\"FactoryReset_AfterImageApply\"><Path>Vendor\\setup.cmd</Path><Duration>5</Duration></Run></Reset>";
        File.WriteAllText(config, manufacturer);
        var service = new ResetForSaleService(_environment, () => new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc));

        // Prepared twice: the second run is registered over the first and still calls the manufacturer's script.
        service.Prepare(new ResetForSaleRequest { VolumePath = _root });
        var check = service.Prepare(new ResetForSaleRequest { VolumePath = _root, KeepFiles = true });

        Assert.True(check.AllMet);
        Assert.True(check.ManufacturerScript);
        var module = Path.Combine(_environment.OemFolder, ResetForSaleStaging.ModuleFolderName);
        var job = ResetJob.Read(Path.Combine(module, ResetJob.FileName));
        Assert.Equal(check.JobId, job.JobId);
        Assert.Equal(_root, job.Target.VolumePath);
        Assert.Null(job.Authorization);
        ECDsa.Create().ImportPkcs8PrivateKey(Convert.FromBase64String(job.RecordKey!), out _);
        Assert.Contains(check.JobId!, job.RecordTemplate);
        Assert.True(File.Exists(Path.Combine(module, "keep-files")));
        Assert.True(ResetConfigFile.IsRegistered(_environment.OemFolder));
        Assert.Contains("Vendor\\setup.cmd", File.ReadAllText(Path.Combine(module, "oem-run.cmd")));
        Assert.Contains("Run: " + job.JobId, _environment.SavedSummary);

        Assert.Equal("Another run is prepared", service.Start(Guid.NewGuid().ToString("D")));
        Assert.Null(service.Start(job.JobId));
        Assert.True(_environment.WipeStarted);

        service.Cancel();
        Assert.False(Directory.Exists(module));
        Assert.True(XNode.DeepEquals(XDocument.Parse(manufacturer), XDocument.Load(config)));
    }

    [Fact]
    public void AnUnmetPreconditionStagesNothing()
    {
        _environment.Enabled = false;
        var service = new ResetForSaleService(_environment);

        var check = service.Prepare(new ResetForSaleRequest { VolumePath = _root });

        Assert.Null(check.JobId);
        Assert.Empty(Directory.GetFileSystemEntries(_environment.OemFolder));
        Assert.Equal("Not prepared", service.Start("any"));
    }

    private sealed class FakeEnvironment(string oemFolder, string moduleSource) : IResetEnvironment
    {
        public bool Enabled = true, OnAc = true, WipeStarted;
        public long Free = 100L << 30;
        public string? SavedSummary;

        public bool FeatureEnabled => Enabled;
        public bool InRecoveryEnvironment => false;
        public string ModuleSource => moduleSource;
        public string OemFolder => oemFolder;
        public string WindowsVolume => "C:\\";
        public string ComputerName => "PC-4711";
        public bool PolicyAllowsFreeSpace(string? clientSid) => true;
        public bool RecoveryEnvironmentEnabled() => true;
        public bool RemoteWipeAvailable(out string? detail) { detail = null; return true; }
        public bool OnAcPower() => OnAc;
        public (long Free, long Size) VolumeSpace(string volume) => (Free, 500L << 30);
        public bool? IsSsd(string volume) => true;
        public bool? BitLockerOn(string volume) => false;
        public string WindowsDescription() => "Windows 11 Pro 24H2 (26100.4061)";
        public string? ProbeTarget(ResetForSaleRequest request) => request.HasTarget ? null : "No target";
        public string? SaveLogsToTarget(ResetForSaleRequest request, string summary) { SavedSummary = summary; return request.VolumePath; }
        public void StartRemoteWipe() => WipeStarted = true;
        public RecordSigningIdentity? AuthorizationSigner(out string? problem) { problem = "No signing key"; return null; }
        public RecordProduct RecordProduct() => new() { Name = "SafeErase", Version = "1.0", Edition = "Pro" };
        public RecordHost RecordHost() => new() { ComputerName = ComputerName };
        public RecordOperator RecordOperator(string? account) => new() { Account = account };
    }
}
