using MelsaRa.SafeErase.Function.Reporting.Xml;

namespace MelsaRa.SafeErase.Function.Reporting.Records;

/// <summary>
/// Maps a report already produced (<see cref="XmlReport"/>) plus the START
/// metadata into an <see cref="ErasureRecord"/>, so
/// the run's existing XML report and the new record stay one report rather
/// than log data recording it a second time.
/// </summary>
public static class ErasureRecordMapper
{
    /// <summary>
    /// The record of a finished run, taking what each target used from the recorder and
    /// the per-item list from the report.
    /// </summary>
    public static ErasureRecord FromXmlReport(XmlReport report, ErasureRecordContext context, ErasureRecordCollector collector = null)
    {
        report.MaterializeReportObjects();
        var targets = collector?.BuildTargets() ?? [];
        var items = MapItems(report, context.AttachmentFileName, targets.Count > 0);
        return new ErasureRecord
        {
            RecordId = context.RecordId,
            Product = context.Product,
            Host = context.Host,
            Operator = (context.OperatorDetails ?? NoOperatorDetails).ToRecordOperator(
                EmptyToNull(report.Username), report.IsAnonymized),
            Job = new RecordJob
            {
                Type = context.JobType,
                StartedUtc = context.StartedUtc,
                EndedUtc = context.EndedUtc,
                Status = MapStatus(report.Status),
                Classification = context.Classification,
            },
            Method = ApplyRecordMethod(context, targets, items is not null),
            Targets = targets,
            Items = items,
            Anonymized = report.IsAnonymized,
        };
    }

    /// <summary>
    /// The method the whole run carried: the targets' method when every target carries the
    /// same one and no items are recorded, otherwise the method the operator selected.
    /// Targets whose method equals the run's drop their own, so a target method is only
    /// recorded where it differs from the run's.
    /// </summary>
    internal static RecordMethod ApplyRecordMethod(ErasureRecordContext context, List<RecordTarget> targets, bool hasItems)
    {
        var method = !hasItems && targets.Count > 0 && targets.TrueForAll(
            t => SameMethod(t.Method, targets[0].Method)) ? targets[0].Method : null;
        // No common target method: the run is recorded with the method the operator asked for.
        method ??= ErasureMethodIds.Describe(context.SelectedMethod, hasItems ? NistMethod.Logical : GetNistMethod(context.JobType));
        foreach (var target in targets)
        {
            if (SameMethod(target.Method, method))
                target.Method = null;
        }
        return method;
    }

    private static bool SameMethod(RecordMethod left, RecordMethod right) =>
        left is not null && right is not null && left.Id == right.Id &&
        left.SelectedId == right.SelectedId && left.OverrideReason == right.OverrideReason &&
        left.NistMethod == right.NistMethod && left.Technique == right.Technique;

    /// <summary>
    /// The NIST kind of erase, decided from the job type: only a whole-drive erase is clear;
    /// every other job is logical.
    /// </summary>
    public static NistMethod GetNistMethod(RecordJobType jobType)
    {
        return jobType switch
        {
            RecordJobType.DriveErase => NistMethod.Clear,
            _ => NistMethod.Logical,
        };
    }

    /// <summary>Maps the report's status onto the record's vocabulary of outcomes.</summary>
    public static RecordStatus MapStatus(XmlReportStatus status)
    {
        return status switch
        {
            XmlReportStatus.Warning => RecordStatus.Warning,
            XmlReportStatus.Error => RecordStatus.Error,
            XmlReportStatus.Aborted => RecordStatus.Aborted,
            _ => RecordStatus.Success,
        };
    }

    /// <summary>
    /// Items from the report's per-object list, for jobs recorded as such; a run
    /// whose list was truncated or grew beyond the ceiling is recorded as a summary instead.
    /// </summary>
    internal static RecordItems MapItems(XmlReport report, string attachmentFileName, bool skipTargetEntries = false)
    {
        var entries = new List<RecordItem>();
        // Target entries repeat the targets: they are dropped when the targets are recorded
        // on their own, otherwise they would be counted as erased objects.
        foreach (var task in report.XmlReportTask ?? [])
        {
            if (task is null) continue;
            foreach (var deleted in task.XmlReportDeletedObject ?? [])
            {
                if (string.IsNullOrEmpty(deleted?.ObjectName))
                    continue;
                if (skipTargetEntries && deleted.IsTargetEntry)
                    continue;
                entries.Add(new RecordItem
                {
                    Task = EmptyToNull(task.Name?.Trim()),
                    Name = deleted.ObjectName,
                    SizeBytes = deleted.SizeBytes,
                    TimeUtc = deleted.TimeUtc,
                    Message = EmptyToNull(deleted.AdditionalMessage),
                });
            }
        }

        if (report.IsTruncated || entries.Count > ErasureRecord.MaxInlineItems)
        {
            return RecordItems.Summary(
                report.IsTruncated ? report.OfferedObjectCount : entries.Count,
                attachmentFileName);
        }

        return entries.Count == 0 ? null : RecordItems.FromList(entries);
    }

    private static string EmptyToNull(string text)
    {
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private static readonly ReportOperatorDetails NoOperatorDetails = new(null, null, null, null, null);
}
