using System;
using System.IO;
using System.Text;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// Prepares a PC for sale with the device push-button reset and starts it on demand. The
/// preparation stages the erase module and its job under the OEM recovery folder. The start
/// triggers the remote wipe from Windows.
/// </summary>
public sealed class ResetForSaleService
{
    private readonly IResetEnvironment _environment;
    private readonly Func<DateTime> _clock;

    /// <summary>
    /// The minimum free space the Windows volume needs for the reset.
    /// </summary>
    public const long MinimumFreeBytes = 4L * 1024 * 1024 * 1024;

    public ResetForSaleService(IResetEnvironment environment, Func<DateTime>? clock = null)
    {
        _environment = environment;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public static ResetForSaleService ForThisComputer() => new(new WindowsResetEnvironment());

    /// <summary>
    /// Asks whether the preparation would succeed, without changing anything. When a target is
    /// given, its reachability is probed.
    /// </summary>
    public ResetForSaleCheck Check(ResetForSaleRequest request, string? clientSid = null)
    {
        var check = new ResetForSaleCheck { WindowsVolume = _environment.WindowsVolume };
        var preconditions = check.Preconditions;

        preconditions.Add(new ResetPrecondition(ResetPreconditionId.FeatureEnabled,
            _environment.FeatureEnabled));
        preconditions.Add(new ResetPrecondition(ResetPreconditionId.PolicyAllows,
            _environment.PolicyAllowsFreeSpace(clientSid)));
        preconditions.Add(new ResetPrecondition(ResetPreconditionId.InstalledWindows,
            !_environment.InRecoveryEnvironment));
        preconditions.Add(new ResetPrecondition(ResetPreconditionId.ModuleInstalled,
            File.Exists(Path.Combine(_environment.ModuleSource,
                ResetForSaleStaging.ModuleExeName)),
            _environment.ModuleSource));
        preconditions.Add(new ResetPrecondition(ResetPreconditionId.RecoveryEnvironmentEnabled,
            _environment.RecoveryEnvironmentEnabled()));
        preconditions.Add(new ResetPrecondition(ResetPreconditionId.RemoteWipeAvailable,
            _environment.RemoteWipeAvailable(out var remoteWipeDetail), remoteWipeDetail));
        preconditions.Add(new ResetPrecondition(ResetPreconditionId.OnAcPower,
            _environment.OnAcPower()));
        try
        {
            (check.WindowsVolumeFreeBytes, check.WindowsVolumeSizeBytes) =
                _environment.VolumeSpace(_environment.WindowsVolume);
            preconditions.Add(new ResetPrecondition(ResetPreconditionId.EnoughFreeSpace,
                check.WindowsVolumeFreeBytes >= MinimumFreeBytes,
                $"{check.WindowsVolumeFreeBytes} bytes free"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or ArgumentException)
        {
            preconditions.Add(new ResetPrecondition(ResetPreconditionId.EnoughFreeSpace, false, ex.Message));
        }
        var targetError = request is { HasTarget: true }
            ? _environment.ProbeTarget(request)
            : "No target";
        preconditions.Add(new ResetPrecondition(ResetPreconditionId.TargetReachable,
            targetError == null, targetError));

        check.IsSsd = _environment.IsSsd(_environment.WindowsVolume);
        check.BitLockerOn = _environment.BitLockerOn(_environment.WindowsVolume);
        check.WindowsBefore = _environment.WindowsDescription();
        check.ManufacturerScript = ResetConfigFile.HasManufacturerScript(_environment.OemFolder);
        return check;
    }

    /// <summary>
    /// Stages the erase module, its job and the record of the run, then saves the logs to the
    /// target. When a precondition is unmet, nothing is changed.
    /// </summary>
    public ResetForSaleCheck Prepare(ResetForSaleRequest request, string? clientSid = null,
        string? clientAccount = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        var check = Check(request, clientSid);
        if (!check.AllMet)
        {
            Internals.Log?.Warning("Reset for sale not prepared: " + string.Join(", ", check.Unmet));
            return check;
        }

        var job = new ResetJob
        {
            JobId = Guid.NewGuid().ToString("D"),
            CreatedUtc = _clock(),
            ComputerName = _environment.ComputerName,
            WindowsBefore = check.WindowsBefore ?? string.Empty,
            ResetMethod = "MDM_RemoteWipe.doWipe",
            IsSsd = check.IsSsd == true,
            KeepFiles = request.KeepFiles,
            Target = new ResetJobTarget
            {
                VolumePath = string.IsNullOrWhiteSpace(request.VolumePath) ? null : request.VolumePath,
                SharePath = string.IsNullOrWhiteSpace(request.VolumePath) ? request.SharePath : null,
                ShareUser = string.IsNullOrWhiteSpace(request.VolumePath) ? request.ShareUser : null,
                SharePassword = string.IsNullOrWhiteSpace(request.VolumePath) ? request.SharePassword : null
            }
        };

        AddRecord(job, clientAccount);
        ResetForSaleStaging.Stage(job, _environment.OemFolder, _environment.ModuleSource);
        Internals.Log?.Info($"Reset for sale prepared: run {job.JobId}, {check.WindowsBefore}, " +
                            $"SSD {check.IsSsd}, BitLocker {check.BitLockerOn}, record authorized: " +
                            $"{job.Authorization != null}");
        var savePath = _environment.SaveLogsToTarget(request, Summary(job, check));
        if (savePath != null)
        {
            Internals.Log?.Info("Logs before the reset saved to " + savePath);
        }
        check.JobId = job.JobId;
        return check;
    }

    /// <summary>
    /// Draws the record of the reset from the shared template and authorizes the run with
    /// this installation's signing key, when one is installed.
    /// </summary>
    private void AddRecord(ResetJob job, string? clientAccount)
    {
        var runGuid = Guid.Parse(job.JobId);
        var template = ResetRecord.CreateTemplate(runGuid, job.CreatedUtc, _environment.RecordProduct(),
            _environment.RecordHost(), _environment.RecordOperator(clientAccount), job.WindowsBefore);
        job.RecordTemplate = ErasureRecordSerializer.Serialize(template, true);
        var signer = _environment.AuthorizationSigner(out var signerDetail);
        if (signer == null)
        {
            Internals.Log?.Warning("The record of the reset is not authorized by this installation: " + signerDetail);
        }
        var (authorization, recordKey) = ResetAuthorization.Create(runGuid, job.ComputerName,
            job.CreatedUtc, signer);
        job.Authorization = authorization == null ? null : Convert.ToBase64String(authorization);
        job.RecordKey = Convert.ToBase64String(recordKey);
    }

    /// <summary>
    /// Withdraws the preparation: the registration and the staged module are removed and the
    /// customer can go on working after all.
    /// </summary>
    public void Cancel()
    {
        ResetForSaleStaging.Unstage(_environment.OemFolder);
        Internals.Log?.Info("Reset for sale cancelled, preparation removed");
    }

    /// <summary>
    /// Starts the prepared reset from Windows. It first checks that the module is still staged
    /// and still belongs to run <paramref name="jobId"/>. Returns null on success, otherwise the
    /// reason it did not start.
    /// </summary>
    public string? Start(string jobId)
    {
        var oemFolder = _environment.OemFolder;
        var jobPath = Path.Combine(oemFolder, ResetForSaleStaging.ModuleFolderName, ResetJob.FileName);
        try
        {
            if (!ResetForSaleStaging.IsStaged(oemFolder))
            {
                return "Not prepared";
            }
            if (string.IsNullOrEmpty(jobId) || ResetJob.Read(jobPath).JobId != jobId)
            {
                return "Another run is prepared";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or System.Text.Json.JsonException or InvalidDataException)
        {
            return ex.Message;
        }
        if (!_environment.FeatureEnabled)
        {
            return "Switched off";
        }
        Internals.Log?.Info("Starting \"Reset this PC\" for run " + jobId + " (MDM_RemoteWipe.doWipe)");
        _environment.StartRemoteWipe();
        return null;
    }

    /// <summary>
    /// The summary of a prepared run, saved with the logs to the target.
    /// </summary>
    internal static string Summary(ResetJob job, ResetForSaleCheck check)
    {
        var text = new StringBuilder();
        text.AppendLine("ALRITRA SafeErase: Prepare PC for sale");
        text.AppendLine($"Run: {job.JobId}");
        text.AppendLine($"Prepared (UTC): {job.CreatedUtc:yyyy-MM-dd HH:mm:ss}");
        text.AppendLine($"Computer: {job.ComputerName}");
        text.AppendLine($"Windows: {job.WindowsBefore}");
        text.AppendLine($"Volume: {check.WindowsVolume} ({check.WindowsVolumeFreeBytes} of " +
                        $"{check.WindowsVolumeSizeBytes} bytes free)");
        text.AppendLine($"SSD: {check.IsSsd?.ToString() ?? "unknown"}, " +
                        $"BitLocker: {check.BitLockerOn?.ToString() ?? "unknown"}");
        text.AppendLine("Manufacturer script at the same phase: " + check.ManufacturerScript);
        text.AppendLine($"Reset: {job.ResetMethod}");
        return text.ToString();
    }
}
