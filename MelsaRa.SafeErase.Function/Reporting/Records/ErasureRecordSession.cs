/*
 * Records what happened during one erasure run and turns it into an erasure record. Erase calls
 * and eraser callbacks go through this class: disk, partition and free-space erases become targets
 * held by the collector, and list and folder callbacks add per-item entries. Build is called once
 * at the end. It adds confirmed skipped targets, derives a job status no better than the recorded
 * outcomes, and assembles the record. State shared between callbacks and Build (the target cache,
 * items, counters, the completed flag and LastActivityUtc) is guarded by one lock. After Build,
 * erase calls still run but nothing more is recorded.
 */
using System.Globalization;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Platform;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Function.Orchestration.Commands;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Reporting.Records;

/// <summary>
/// Collects, while one erasure run runs, what its erasure record will hold.
/// </summary>
public sealed class ErasureRecordSession
{
    /// <summary>
    /// Prefix of the error message for a free-space erase that neither returned true nor was
    /// stopped; any exception message is appended after it.
    /// </summary>
    private const string FreeSpaceNotErased = "The free space was not erased.";
    /// <summary>
    /// Message given to skipped targets that are confirmed to belong to the running system.
    /// </summary>
    private const string PartOfRunningWindows = "Part of the running Windows; not erased.";

    /// <summary>
    /// Holds per-target progress and results; Build reads the finished targets from it.
    /// </summary>
    private readonly ErasureRecordCollector _collector;
    /// <summary>
    /// Drive enumeration source, called again on each lookup, so every lookup sees the drives as
    /// they are at that moment.
    /// </summary>
    private readonly Func<IEnumerable<DriveProperty>> _drives;
    private readonly bool _isRecoveryEnvironment;
    private readonly object _lock = new();
    /// <summary>
    /// Cache of resolved targets. A disk key uses -1 for both region and offset. A partition key
    /// uses its partition offset when the identity has one, otherwise -1, so repeated calls for the
    /// same target share one instance.
    /// </summary>
    private readonly Dictionary<(RecordTargetKind Kind, int DiskId, int RegionId, long PartitionOffset), EraseTarget> _targets = [];
    private readonly List<RecordItem> _items = [];
    /// <summary>
    /// Keeps counting after the inline list stops growing; BuildItems uses it to choose between an
    /// inline list and a summary.
    /// </summary>
    private long _itemCount;
    /// <summary>
    /// Sticky: once any item is recorded as failed, it stays true.
    /// </summary>
    private bool _itemFailed;
    /// <summary>
    /// Set only by Build; afterwards erases pass through unrecorded and AddItem ignores new items.
    /// </summary>
    private bool _completed;

    public ErasureRecordSession(
        Guid recordId,
        ErasureRecordStart start,
        string account,
        DateTime startedUtc,
        Func<IEnumerable<DriveProperty>> drives = null,
        bool? isRecoveryEnvironment = null,
        RecordProduct product = null,
        RecordHost host = null)
    {
        ArgumentNullException.ThrowIfNull(start);

        RecordId = recordId;
        Start = start.Normalize();
        Account = ErasureRecordText.Clean(account);
        StartedUtc = startedUtc;
        LastActivityUtc = startedUtc;
        _drives = drives ?? GetAllDriveProperties;
        _isRecoveryEnvironment = isRecoveryEnvironment ?? SharedConfig.IsRecoveryEnvironment;
        Product = product ?? ErasureRecordContext.CurrentProduct();
        Host = host ?? ErasureRecordContext.CurrentHost();
        // The collector gets the same drive source, so both see the same drives.
        _collector = new ErasureRecordCollector(Start.SelectedMethod, _drives);
    }

    public Guid RecordId { get; }
    public ErasureRecordStart Start { get; }
    public string Account { get; }
    public DateTime StartedUtc { get; }
    public RecordProduct Product { get; }
    public RecordHost Host { get; }
    public DateTime LastActivityUtc { get; private set; }

    public bool IsCompleted
    {
        // Read under the same lock that Build uses to set the flag.
        get { lock (_lock) return _completed; }
    }

    /// <summary>Erases one disk or partition and records its real outcome.</summary>
    public bool EraseDiskOrPartition(
        RecordTargetKind kind,
        int diskId,
        int regionId,
        EraseMethod method,
        EraseTargetIdentity identity,
        DiskCallback callback,
        Func<DiskCallback, bool> erase,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(erase);
        // Free space has its own method because its outcome comes from the erase's return value,
        // not from a Done flag.
        if (kind == RecordTargetKind.FreeSpace)
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Free space is erased with EraseFreeSpace.");
        }
        if (IsCompleted)
        {
            // After Build the erase still runs; a null callback is treated as "continue", but
            // nothing is recorded.
            return erase(data => callback?.Invoke(data) ?? true);
        }

        // The target is resolved and registered with the collector before the erase starts, so
        // errors and progress have something to attach to.
        var target = BeginTarget(kind, diskId, regionId, identity, method);
        var stopped = false;
        try
        {
            // Progress is recorded before the caller's callback runs; stopped remembers whether
            // the caller asked to stop, which the finally block reports as a stopped end.
            return erase(data =>
            {
                ObserveDiskProgress(target, data);
                var shouldContinue = callback?.Invoke(data) ?? true;
                if (!shouldContinue)
                {
                    stopped = true;
                }
                return shouldContinue;
            });
        }
        catch (Exception exception)
        {
            // The exception message is recorded with error code 0 and rethrown; the finally block
            // still ends the target and updates the activity time.
            _collector.ReportError(target, exception.Message, 0);
            throw;
        }
        finally { _collector.End(target, stopped || cancellationToken.IsCancellationRequested); Touch(); }
    }

    /// <summary>Erases the disk or partition's free space and records its real outcome.</summary>
    public bool EraseFreeSpace(
        int diskId,
        int regionId,
        EraseMethod method,
        FreeSpaceCallback callback,
        Func<FreeSpaceCallback, bool> erase,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(erase);
        if (IsCompleted)
        {
            // After Build the caller's callback is passed on unchanged.
            return erase(callback);
        }

        var target = BeginTarget(RecordTargetKind.FreeSpace, diskId, regionId, null, method);
        var stopped = false;
        // With no callback there is nothing to wrap: progress does not update the activity time,
        // and stopped can only stay false.
        FreeSpaceCallback observed = callback is null ? null : data =>
        {
            Touch();
            var shouldContinue = callback(data);
            if (!shouldContinue)
            {
                stopped = true;
            }
            return shouldContinue;
        };

        // returned stays false when erase throws, so the finally block picks between stopped and
        // error.
        var returned = false;
        string failure = null;
        try
        {
            returned = erase(observed);
            return returned;
        }
        catch (Exception exception)
        {
            failure = exception.Message;
            throw;
        }
        finally
        {
            // true means Complete; otherwise a stop or a cancellation means a stopped end, and
            // anything else is an error. Example: erase throws "Disk full" with no cancellation,
            // so the message is "The free space was not erased. Disk full".
            if (returned)
            {
                _collector.Complete(target);
            }
            else if (stopped || cancellationToken.IsCancellationRequested)
            {
                _collector.End(target, stopped: true);
            }
            else
            {
                // An incomplete free-space erase is never a success.
                _collector.ReportError(target,
                    string.IsNullOrWhiteSpace(failure) ? FreeSpaceNotErased : FreeSpaceNotErased + " " + failure,
                    win32Error: 0);
            }
            Touch();
        }
    }

    /// <summary>
    /// Wraps a list eraser callback and records each item's outcome.
    /// </summary>
    public ListCallback ObserveList(string task, ListCallback callback)
    {
        // The task name is cleaned once per wrapper, not once per item.
        var taskName = ErasureRecordText.Clean(task);
        return data =>
        {
            // File-not-found and path-not-found errors are recorded with their message but not
            // marked failed. An error with code 0 falls through to the item-done check.
            if (data.IsErrorOccurred && data.Win32Error != 0)
            {
                AddItem(taskName, data.ItemName, data.ItemDoneSize,
                    ErrorText(data.Win32Error), failed: !IsMissingObject(data.Win32Error));
            }
            else if (data.IsItemDone)
            {
                // The recorded name takes the outcome and link target into account, for example
                // for removed links.
                AddItem(taskName, EraseOutcomeTexts.ObjectName(data.ItemName, data.Outcome, data.LinkTarget),
                    data.ItemDoneSize,
                    OutcomeText(data.Outcome), failed: false);
            }
            return callback?.Invoke(data) ?? true;
        };
    }

    /// <summary>Wraps a folder eraser callback.</summary>
    public MoveCallback ObserveMove(string task, MoveCallback callback)
    {
        var taskName = ErasureRecordText.Clean(task);
        return data =>
        {
            // Unlike ObserveList, every error with a nonzero code is marked failed, including
            // missing objects.
            if (data.IsErrorOccurred && data.Win32Error != 0)
            {
                AddItem(taskName, data.ItemDoneName, data.ItemDoneSize,
                    ErrorText(data.Win32Error), failed: true);
            }
            else if (data.IsItemDone)
            {
                // Every finished folder item is recorded as overwritten.
                AddItem(taskName, data.ItemDoneName, data.ItemDoneSize,
                    OutcomeText(EraseOutcome.Overwritten), failed: false);
            }
            return callback?.Invoke(data) ?? true;
        };
    }

    /// <summary>Completes the record. The job status is never better than what the
    /// recorded targets and items show.</summary>
    public ErasureRecord Build(ErasureRecordEnd end, DateTime endedUtc)
    {
        ArgumentNullException.ThrowIfNull(end);
        end = end.Normalize();

        lock (_lock)
        {
            // Checking and setting in one lock lets exactly one Build proceed; any later call
            // throws.
            if (_completed)
            {
                throw new InvalidOperationException("The erasure record of this run is already complete.");
            }
            _completed = true;
        }

        // Skipped targets are added after _completed is set, so erase calls that arrive now no
        // longer add targets.
        RecordSkipped(end.Skipped);

        var targets = _collector.BuildTargets();
        // The end's attachment name wins over the start's; it is used only when items are
        // summarised.
        var items = BuildItems(end.AttachmentFileName ?? Start.AttachmentFileName, out var itemFailed);

        var context = new ErasureRecordContext
        {
            RecordId = RecordId,
            SelectedMethod = Start.SelectedMethod,
            JobType = Start.JobType,
            StartedUtc = StartedUtc,
            EndedUtc = endedUtc,
            Product = Product,
            Host = Host
        };

        return new ErasureRecord
        {
            RecordId = RecordId,
            Product = Product,
            Host = Host,
            Operator = (Start.Operator ?? new ReportOperatorDetails(null, null, null, null, null)).ToRecordOperator(Account, Start.Anonymized),
            Job = new RecordJob
            {
                Type = Start.JobType,
                StartedUtc = StartedUtc,
                EndedUtc = endedUtc,
                Status = GetStatus(end.Status, targets, itemFailed),
                Classification = Start.Classification
            },
            Method = ErasureRecordMapper.ApplyRecordMethod(context, targets, items is not null),
            Targets = targets,
            Items = items,
            Anonymized = Start.Anonymized
        };
    }

    internal static RecordStatus GetStatus(RecordStatus stated, IReadOnlyCollection<RecordTarget> targets, bool itemFailed)
    {
        // Precedence: an item or target failure gives Failed, then any aborted target gives
        // Aborted, then any skipped target gives Warning, otherwise Success.
        var derived = itemFailed || targets.Any(t => t.Result == RecordTargetResult.Failed)
            ? RecordStatus.Failed
            : targets.Any(t => t.Result == RecordTargetResult.Aborted)
                ? RecordStatus.Aborted
                : targets.Any(t => t.Result == RecordTargetResult.Skipped)
                    ? RecordStatus.Warning
                    : RecordStatus.Success;

        // Statuses not listed rank as 3, the same as Failed.
        static int Rank(RecordStatus status) => status switch
        {
            RecordStatus.Success => 0,
            RecordStatus.Warning => 1,
            RecordStatus.Aborted => 2,
            _ => 3
        };
        // The worse of the stated and derived statuses is returned, and a tie keeps the stated
        // one. Example: stated Success with one skipped target gives Warning; stated Aborted with
        // derived Warning stays Aborted.
        return Rank(derived) > Rank(stated) ? derived : stated;
    }

    private EraseTarget BeginTarget(
        RecordTargetKind kind,
        int diskId,
        int regionId,
        EraseTargetIdentity identity,
        EraseMethod method)
    {
        var target = ResolveTarget(kind, diskId, regionId, identity);
        _collector.BeginTarget(target, kind, method);
        Touch();
        return target;
    }

    internal EraseTarget ResolveTarget(RecordTargetKind kind, int diskId, int regionId, EraseTargetIdentity identity)
    {
        var isDisk = kind == RecordTargetKind.PhysicalDisk;
        // Example: a partition in region 2 of disk 0 with no partition identity gets the key
        // (Partition, 0, 2, -1), while any region given for a disk collapses to -1.
        var key = (kind, diskId, RegionId: isDisk ? -1 : regionId, Offset: !isDisk && identity is { HasPartition: true }
            ? identity.PartitionOffset
            : -1L);

        lock (_lock)
        {
            // The first check is under the lock; the drive lookup below runs outside it.
            if (_targets.TryGetValue(key, out var existing))
            {
                return existing;
            }
        }

        // If the lookup finds nothing, a bare target carrying only its ids is recorded.
        var resolved = LookUpTarget(isDisk, diskId, regionId, identity)
                       ?? (isDisk ? new DiskTarget { DiskId = diskId } : new PartitionTarget { DiskId = diskId, RegionId = regionId });

        // Asset tag and disposition come from the disk declared at start that matches by id and
        // serial; this happens only when a target is newly resolved.
        if (isDisk && resolved is DiskTarget disk &&
            Start.Disks.FirstOrDefault(d => d.Matches(diskId, disk.SerialNumber)) is { } declared)
        {
            disk.AssetTag = declared.AssetTag;
            disk.Disposition = declared.Disposition;
        }

        lock (_lock)
        {
            // A thread that lost the race returns the instance stored first and discards its own.
            if (_targets.TryGetValue(key, out var raced))
            {
                return raced;
            }
            _targets[key] = resolved;
        }
        return resolved;
    }

    private EraseTarget LookUpTarget(bool isDisk, int diskId, int regionId, EraseTargetIdentity identity)
    {
        try
        {
            var drives = _drives();
            // A null identity accepts any drive with this disk number.
            var drive = drives.FirstOrDefault(d =>
                (long)d.DiskNumber == diskId && (identity is null || identity.MatchesDisk(d)));
            if (drive is null)
            {
                return null;
            }

            // Targets are built for this single drive only, with nothing excluded or disabled.
            var targets = ManagedMethods.CreateEraseTargets(
                [drive],
                excludeRawPartitions: false,
                excludeUnpartitionedAreas: false,
                disableDisks: false,
                disableRegions: false,
                isRecoveryEnvironment: _isRecoveryEnvironment);

            if (isDisk)
            {
                return targets.OfType<DiskTarget>().FirstOrDefault();
            }

            var partitions = targets.OfType<PartitionTarget>();
            // With a known partition, both the start cluster and the size must equal the
            // identity's offset and size.
            if (identity is { HasPartition: true })
            {
                return partitions.FirstOrDefault(p =>
                    p.StartCluster == identity.PartitionOffset && p.Size == identity.PartitionSize);
            }
            // The erase task's own numbering; disk-local, right when one
            // disk's partitions are all that record says about a disk.
            return partitions.FirstOrDefault(p => p.RegionId == regionId);
        }
        catch (Exception exception)
        {
            // Any failure is logged and gives null, so ResolveTarget falls back to a bare target.
            Helper.LogException(exception);
            return null;
        }
    }

    private void ObserveDiskProgress(EraseTarget target, DiskEraseCallbackData data)
    {
        Touch();
        // Progress is reported on every callback, before any error check.
        _collector.ReportSectorProgress(target, data.PassCurrent, data.SectorCurrent, data.SectorTotal);
        if (data.IsErrorOccurred)
        {
            // A Win32 code takes precedence over an engine code; if both are zero, no error is
            // recorded.
            if (data.Win32Error != 0)
            {
                _collector.ReportError(target, ManagedMethods.GetWin32ErrMsg(data.Win32Error), data.Win32Error);
            }
            else if (data.SafeEraseError != 0)
            {
                _collector.ReportError(target,
                    string.Create(CultureInfo.InvariantCulture, $"Engine error {data.SafeEraseError}."),
                    win32Error: 0);
            }
            // An errored callback never completes the target, even if Done is set.
            return;
        }

        if (data.Done)
        {
            _collector.Complete(target);
        }
    }

    private void RecordSkipped(IReadOnlyCollection<RecordSkippedTarget> skipped)
    {
        // Returns early so the drives are not enumerated when there is nothing to do.
        if (skipped.Count == 0)
        {
            return;
        }

        List<EraseTarget> drives;
        try
        {
            drives = ManagedMethods.CreateEraseTargets(
                _drives(),
                excludeRawPartitions: false,
                excludeUnpartitionedAreas: false,
                disableDisks: false,
                disableRegions: false,
                isRecoveryEnvironment: _isRecoveryEnvironment);
        }
        catch (Exception exception)
        {
            // If the drives cannot be listed, no skipped targets are recorded.
            Helper.LogException(exception);
            return;
        }

        foreach (var entry in skipped)
        {
            // A negative region id marks a whole disk.
            var isDisk = entry.RegionId < 0;
            // A disk match needs a matching serial (a blank stated serial accepts any). A
            // partition matches by offset when the offset is not negative, otherwise by region id.
            var match = isDisk
                ? (EraseTarget) drives.OfType<DiskTarget>().FirstOrDefault(d =>
                    d.DiskId == entry.DiskId && SerialMatches(d.SerialNumber, entry.SerialNumber))
                : drives.OfType<PartitionTarget>().FirstOrDefault(p =>
                    p.DiskId == entry.DiskId &&
                    (entry.PartitionOffset >= 0 ? p.StartCluster == entry.PartitionOffset : p.RegionId == entry.RegionId));
            // Only targets confirmed to be part of the running system are recorded as skipped; the
            // rest are logged and dropped.
            if (match is null || !ManagedMethods.IsPartOfRunningSystem(match, drives))
            {
                ServiceInterface.WriteToLog($"Erasure record {RecordId}: skipped target of disk {entry.DiskId}, region {entry.RegionId} not confirmed, not recorded");
                continue;
            }

            var kind = isDisk ? RecordTargetKind.PhysicalDisk : RecordTargetKind.Partition;
            // The identity taken from the confirmed partition makes the cache key use its start
            // cluster, matching the key an erase of the same partition would use when it has that
            // identity.
            var target = ResolveTarget(kind, entry.DiskId, entry.RegionId,
                match is PartitionTarget confirmedPartition
                    ? new EraseTargetIdentity(confirmedPartition.SerialNumber, -1, confirmedPartition.StartCluster,
                        confirmedPartition.Size, null, null)
                    : null);
            _collector.Skip(target, kind, PartOfRunningWindows);
        }
    }

    internal static bool IsMissingObject(uint win32Error) =>
        win32Error is ErrorFileNotFound or ErrorPathNotFound;

    private void AddItem(string task, string name, long size, string message, bool failed)
    {
        // Items without a name are neither counted nor stored.
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        lock (_lock)
        {
            if (_completed)
            {
                return;
            }
            _itemCount++;
            _itemFailed |= failed;
            LastActivityUtc = DateTime.UtcNow;
            // Past the cap the count and failure flag still change, but the item itself is not
            // stored.
            if (_items.Count > ErasureRecord.MaxInlineItems)
            {
                return;
            }
            _items.Add(new RecordItem
            {
                Task = task,
                Name = Start.Anonymized ? ReportAnonymizer.Anonymize(name) ?? name : name,
                SizeBytes = size > 0 ? size : null,
                TimeUtc = DateTime.UtcNow,
                Message = message
            });
        }
    }

    private RecordItems BuildItems(string attachmentFileName, out bool itemFailed)
    {
        lock (_lock)
        {
            itemFailed = _itemFailed;
            if (_itemCount == 0)
            {
                // No items at all gives null Items rather than an empty list.
                return null;
            }

            // Above the cap only the count and the attachment name go into the record; otherwise
            // the record gets a copy of the list.
            return _itemCount > ErasureRecord.MaxInlineItems
                ? RecordItems.Summary(_itemCount, attachmentFileName, null)
                : RecordItems.FromList([.. _items]);
        }
    }

    /// <summary>
    /// Every other outcome, including a plain overwrite, uses the generic text.
    /// </summary>
    internal static string OutcomeText(EraseOutcome outcome) => outcome switch
    {
        EraseOutcome.DeletedCloudOnly => "Deleted without overwriting: the content was only in the cloud.",
        EraseOutcome.LinkRemoved => "Only the link was removed; its target was not changed.",
        EraseOutcome.HardLinkNameRemoved => "Only this name of a file with several names (hard links) was removed.",
        EraseOutcome.LinkFollowed => "Link followed: the link was removed and its target erased.",
        EraseOutcome.OverwrittenLocationNotGuaranteed => "Overwritten and deleted; the file system (compression, deduplication or ReFS) may keep the old content elsewhere.",
        _ => "Overwritten and deleted."
    };

    private static string ErrorText(uint win32Error)
    {
        // When the flag bits are set, the code is looked up as a user-defined message rather than
        // a Win32 message.
        var text = (win32Error & ManagedMethods.userDefinedErrorMessageFlag) == ManagedMethods.userDefinedErrorMessageFlag
            ? ManagedMethods.GetUserDefinedErrorMessage(win32Error)
            : ManagedMethods.GetWin32ErrMsg(win32Error);
        // The code is printed as eight hex digits, for example 0x00000005. TrimEnd removes
        // trailing whitespace such as a line break at the end of a system message.
        return string.Create(CultureInfo.InvariantCulture, $"Not erased (0x{win32Error:X8}): {text}").TrimEnd();
    }

    private void Touch()
    {
        lock (_lock)
        {
            // Written under the lock, as AddItem does, because progress callbacks also call this.
            LastActivityUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// A blank stated serial matches anything; otherwise the comparison is trimmed and
    /// case-insensitive, and a null listed serial does not match.
    /// </summary>
    internal static bool SerialMatches(string listed, string stated) =>
        string.IsNullOrWhiteSpace(stated) ||
        string.Equals(listed?.Trim(), stated.Trim(), StringComparison.OrdinalIgnoreCase);
}
