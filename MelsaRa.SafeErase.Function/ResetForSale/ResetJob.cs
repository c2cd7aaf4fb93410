using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// The job staged for the erase module: the run, the computer, the record of the run and
/// where its logs go.
/// </summary>
public sealed class ResetJob
{
    /// <summary>
    /// The file name in the staging folder.
    /// </summary>
    public const string FileName = "reset-job.json";

    /// <summary>
    /// The current schema version.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// The job's schema version.
    /// </summary>
    public int Version { get; set; } = CurrentVersion;

    /// <summary>
    /// The run's id. Before the reset starts, it is checked that the staged job belongs to it.
    /// </summary>
    public string JobId { get; set; } = string.Empty;

    /// <summary>
    /// The computer's name when the job was staged.
    /// </summary>
    public string ComputerName { get; set; } = string.Empty;

    /// <summary>
    /// When the job was staged (UTC).
    /// </summary>
    public DateTime CreatedUtc { get; set; }

    /// <summary>
    /// The operating system that will be wiped. It is carried onto the record.
    /// </summary>
    public string WindowsBefore { get; set; } = string.Empty;

    /// <summary>
    /// How the reset is started.
    /// </summary>
    public string ResetMethod { get; set; } = string.Empty;

    /// <summary>
    /// The erase method recorded for the run.
    /// </summary>
    public int EraseMethod { get; set; } = (int)Core.EraseMethod.Random;

    /// <summary>
    /// Whether the Windows volume is on an SSD.
    /// </summary>
    public bool IsSsd { get; set; }

    /// <summary>
    /// Whether the personal files are kept.
    /// </summary>
    public bool KeepFiles { get; set; }

    /// <summary>
    /// Where the logs of the run are saved.
    /// </summary>
    public ResetJobTarget Target { get; set; } = new();

    /// <summary>
    /// The record of the reset drawn from the shared template, serialized.
    /// </summary>
    public string? RecordTemplate { get; set; }

    /// <summary>
    /// The run's authorization, Base64, signed with this installation's signing key. Null when
    /// no signing key is installed.
    /// </summary>
    public string? Authorization { get; set; }

    /// <summary>
    /// The shared record key, Base64.
    /// </summary>
    public string? RecordKey { get; set; }

    /// <summary>
    /// Reads a staged job.
    /// </summary>
    public static ResetJob Read(string path)
    {
        var job = JsonSerializer.Deserialize(
            File.ReadAllText(path), ResetJobJsonContext.Default.ResetJob);
        if (job is not { Version: CurrentVersion })
        {
            throw new InvalidDataException($"{path}: unsupported reset job version {job?.Version}");
        }
        return job;
    }

    public void Write(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(this, ResetJobJsonContext.Default.ResetJob));
}

/// <summary>
/// Where the logs are saved: a volume path, or a share with its credentials. At most one of
/// the two paths is present; the other is null.
/// </summary>
public sealed class ResetJobTarget
{
    /// <summary>
    /// Set for a local or removable volume.
    /// </summary>
    public string? VolumePath { get; set; }

    public string? SharePath { get; set; }

    public string? ShareUser { get; set; }

    public string? SharePassword { get; set; }

    [JsonIgnore]
    public bool IsShare => !string.IsNullOrEmpty(SharePath);
}
