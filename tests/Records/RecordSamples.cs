using MelsaRa.SafeErase.Function.Reporting.Records;

namespace MelsaRa.SafeErase.Tests.Records;

/// <summary>Records as the recorder builds them, for the record tests.</summary>
internal static class RecordSamples
{
    public static ErasureRecord Record() => new()
    {
        RecordId = Guid.NewGuid(),
        Product = new RecordProduct { Name = "MelsaRa SafeErase", Version = "22.0.10100.0", Build = "10100", Edition = "Professional" },
        Host = new RecordHost { ComputerName = Environment.MachineName, Domain = null, Os = "Windows 11 10.0.22631", Environment = RecordEnvironment.Standard },
        Operator = new RecordOperator { Account = @"PC\erik", Name = "Erik", Organization = "IT" },
        Job = new RecordJob
        {
            Type = RecordJobType.FileErase,
            StartedUtc = new DateTime(2026, 12, 10, 9, 30, 0, DateTimeKind.Utc),
            EndedUtc = new DateTime(2026, 12, 10, 9, 31, 5, DateTimeKind.Utc),
            Status = RecordStatus.Success
        },
        Method = new RecordMethod
        {
            Id = "Random1",
            NistMethod = NistMethod.Logical,
            Technique = RecordTechnique.Overwrite,
            Passes = [new RecordPass { Pattern = RecordPassPattern.Random }]
        },
        Items = RecordItems.FromList(
        [
            new RecordItem { Task = "Files", Name = @"C:\Users\erik\Documents\salary.xlsx", SizeBytes = 18_432, TimeUtc = new DateTime(2026, 12, 10, 9, 30, 40, DateTimeKind.Utc) }
        ])
    };
}
