using MelsaRa.SafeErase.Function.Reporting;

namespace MelsaRa.SafeErase.Tests.Records;

/// <summary>The support QR payload of a run, and the rules of the network log location.</summary>
public class SupportAndShareTests
{
    private static SupportRunInfo Run(int errors) => new()
    {
        Product = "QUALERIO",
        Version = "22.0.10100.0",
        Edition = "Pro",
        Environment = "Win11",
        Start = new DateTime(2026, 7, 14, 18, 2, 33),
        Duration = new TimeSpan(0, 12, 41),
        Method = "DoD 5220.22-M (E)",
        Status = SupportRunStatus.Warnings,
        ErrorCount = errors,
        Logs = SupportLogLocation.RamDisk,
        Disks =
        [
            new SupportDisk(1, "Virtual Disk", 200_000_000_000, 3, false, SupportDiskResult.Failed, 0x80070005),
            new SupportDisk(0, "SAMSUNG MZVLB1T0HALR-000AL", 954_000_000_000, 17, true, SupportDiskResult.Erased)
        ],
        Errors = [.. Enumerable.Range(0, errors).Select(i => new SupportError(1, 0x80070005, $@"Access denied: C:\Users\erik\file{i}.txt"))]
    };

    [Fact]
    public void The_support_payload_lists_the_run_its_disks_and_anonymized_errors()
    {
        var lines = SupportQrPayload.Build(Run(1)).Split('\n');

        Assert.Equal(
        [
            SupportQrPayload.Header,
            "P=QUALERIO 22.0.10100.0 Pro Win11",
            "T=2026-07-14T18:02:33 0:12:41",
            "M=DoD 5220.22-M (E)",
            "S=WARN 1",
            "L=R",
            "D0=SAMSUNG MZVLB1T0HALR-000AL|954GB|NVMe SSD|OK",
            "D1=Virtual Disk|200GB|ATA HDD|ERR 0x80070005",
            @"E=1 0x80070005 Access denied: C:\*\*\*"
        ], lines);
    }

    [Fact]
    public void A_payload_over_the_limit_leaves_out_the_oldest_errors_and_counts_them()
    {
        var payload = SupportQrPayload.Build(Run(8), maxBytes: 400);

        Assert.True(System.Text.Encoding.UTF8.GetByteCount(payload) <= 400);
        var lines = payload.Split('\n');
        var shown = lines.Count(line => line.StartsWith("E="));
        Assert.Equal("X=+" + (8 - shown), lines[^1]);
        Assert.Equal(@"E=1 0x80070005 Access denied: C:\*\*\*", lines[^2]);
        Assert.Contains("D1=Virtual Disk|200GB|ATA HDD|ERR 0x80070005", lines);
    }

    [Fact]
    public void An_error_with_a_code_and_no_message_is_listed_by_its_code()
    {
        var run = new SupportRunInfo { Product = "QUALERIO", Version = "22.0.10100.0", Method = "Random", ErrorCount = 1, Errors = [new SupportError(1, 0x80070005, null)] };

        Assert.Equal("E=1 0x80070005", SupportQrPayload.Build(run).Split('\n')[^1]);
    }

    [Theory]
    [InlineData(@"  \\nas01\logs\safeerase\ ", true, NetworkSharePathError.None, @"\\nas01\logs\safeerase", @"\\nas01\logs")]
    [InlineData("//nas01/logs", true, NetworkSharePathError.None, @"\\nas01\logs", @"\\nas01\logs")]
    [InlineData("", false, NetworkSharePathError.Empty, "", "")]
    [InlineData(@"C:\logs", false, NetworkSharePathError.NotUnc, "", "")]
    [InlineData(@"\\?\UNC\nas01\logs", false, NetworkSharePathError.DevicePath, "", "")]
    [InlineData(@"\\nas01", false, NetworkSharePathError.MissingShareName, "", "")]
    [InlineData(@"\\\logs", false, NetworkSharePathError.MissingServerName, "", "")]
    [InlineData(@"\\nas01\logs\..\admin$", false, NetworkSharePathError.RelativeSegment, "", "")]
    [InlineData(@"\\nas01\logs\run.", false, NetworkSharePathError.InvalidName, "", "")]
    public void A_log_location_is_accepted_only_as_a_plain_unc_path(string input, bool accepted, NetworkSharePathError error, string path, string remoteName)
    {
        Assert.Equal(accepted, NetworkLogShare.TryNormalize(input, out var normalized, out var remote, out var reason));
        Assert.Equal(error, reason);
        Assert.Equal(path, normalized);
        Assert.Equal(remoteName, remote);
    }

    [Fact]
    public void A_path_longer_than_the_limit_is_refused()
    {
        Assert.False(NetworkLogShare.TryNormalize(@"\\nas01\logs\" + new string('a', NetworkLogShare.MaxPathLength), out _, out _, out var reason));
        Assert.Equal(NetworkSharePathError.TooLong, reason);
    }

    [Theory]
    [InlineData(0, NetworkShareFailure.None)]
    [InlineData(1222, NetworkShareFailure.NoNetwork)]
    [InlineData(67, NetworkShareFailure.NotFound)]
    [InlineData(1326, NetworkShareFailure.LogonFailure)]
    [InlineData(5, NetworkShareFailure.AccessDenied)]
    [InlineData(1219, NetworkShareFailure.CredentialConflict)]
    [InlineData(87, NetworkShareFailure.Other)]
    public void Connection_errors_are_told_apart_for_the_operator(int win32Error, NetworkShareFailure failure)
    {
        Assert.Equal(failure, NetworkLogShare.Classify(win32Error));
    }

    [Fact]
    public void The_run_folder_lies_in_the_logs_folder_of_the_share()
    {
        Assert.Equal(Path.Combine(@"\\nas01\logs", "Logs", "PC_1_20261210_093000"),
            NetworkLogShare.GetRunFolder(@"\\nas01\logs", "PC/1", new DateTime(2026, 12, 10, 9, 30, 0)));
    }

    private sealed class FakeConnector(int connectError, Exception? probeFailure) : INetworkShareConnector
    {
        public List<string> Calls { get; } = [];

        public int Connect(string remoteName, string? userName, nint password)
        {
            Calls.Add($"connect {remoteName} {userName} {(password == 0 ? "no password" : "password")}");
            return connectError;
        }

        public int Disconnect(string remoteName)
        {
            Calls.Add("disconnect " + remoteName);
            return 0;
        }

        public void Probe(string path)
        {
            Calls.Add("probe " + path);
            if (probeFailure is not null)
            {
                throw probeFailure;
            }
        }

        public string CreateFolder(string path, string computerName, DateTime time) => path + "|" + computerName;

        public bool IsNetworkAvailable() => true;
    }

    [Fact]
    public void A_share_that_takes_no_logs_is_disconnected_again()
    {
        var connector = new FakeConnector(0, new UnauthorizedAccessException("read-only"));

        var result = NetworkLogSession.Connect(@"\\nas01\logs\run", " ", null, connector);

        Assert.False(result.Success);
        Assert.Equal(NetworkShareFailure.AccessDenied, result.Failure);
        Assert.Equal([@"connect \\nas01\logs  no password", @"probe \\nas01\logs\run", @"disconnect \\nas01\logs"], connector.Calls);
    }

    [Fact]
    public void A_connected_session_writes_until_it_is_disposed()
    {
        var connector = new FakeConnector(0, null);
        var password = new System.Security.SecureString();
        password.AppendChar('x');

        var session = NetworkLogSession.Connect(@"\\nas01\logs", "erik", password, connector).Session!;

        Assert.Equal(@"\\nas01\logs|PC1", session.CreateRunFolder("PC1", DateTime.Now));
        session.Dispose();
        Assert.Throws<InvalidOperationException>(() => session.CreateRunFolder("PC1", DateTime.Now));
        Assert.Equal([@"connect \\nas01\logs erik password", @"probe \\nas01\logs", @"disconnect \\nas01\logs"], connector.Calls);
    }

    [Fact]
    public void A_refused_logon_is_reported_without_a_session()
    {
        var connector = new FakeConnector(1326, null);

        var result = NetworkLogSession.Connect(@"\\nas01\logs", "erik", null, connector);

        Assert.Null(result.Session);
        Assert.Equal(NetworkShareFailure.LogonFailure, result.Failure);
        Assert.Equal(1326, result.Win32Error);
        Assert.Single(connector.Calls);
    }
}
