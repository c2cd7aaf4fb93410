/*
 * Decides when an erase of a solid-state target is switched to the Solid method instead of the
 * selected one, and supplies the localized texts that note this switch for log items and the
 * report header. AppliesTo is the one test: the setting must be on, the selected method must not
 * already be Solid, and the target must be a disk or partition typed SSD. GetEffectiveMethod,
 * AppliesToAny and Annotate build on it, while ApplyToReportHeader rewrites the method fields of
 * the report.
 */
using System.Collections.Generic;
using System.Linq;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Orchestration;

internal static class SolidEraseOverride
{
    public static bool AppliesTo(EraseTarget target, EraseMethod selectedMethod, bool solidEraseEnabled)
    {
        // With Solid already selected there is nothing to switch, so the result is false.
        if (!solidEraseEnabled || selectedMethod == EraseMethod.Solid)
        {
            return false;
        }

        // Targets of any other type never qualify.
        var disk = target as DiskTarget;
        var partition = target as PartitionTarget;
        return (disk is not null && disk.DiskType == XmlDiskType.SSD)
            || (partition is not null && partition.DiskType == XmlDiskType.SSD);
    }

    /// <summary>
    /// The method actually used for a target. Equals the selected method unless the target is SSD and the override is on.
    /// </summary>
    public static EraseMethod GetEffectiveMethod(EraseTarget target, EraseMethod selectedMethod, bool solidEraseEnabled)
    {
        return AppliesTo(target, selectedMethod, solidEraseEnabled) ? EraseMethod.Solid : selectedMethod;
    }

    public static bool AppliesToAny(IEnumerable<BaseTask> tasks, EraseMethod selectedMethod, bool solidEraseEnabled)
    {
        // Disk erase tasks check every target, free-space wiping tasks only their partition
        // targets, and other task kinds never count; Any stops at the first match.
        return tasks.Any(task =>
            task switch
            {
                DiskEraseTask => task.PredefinedAndUserEraseTargets.Any(t => AppliesTo(t, selectedMethod, solidEraseEnabled)),
                FreeSpaceWipingTask => task.PredefinedAndUserEraseTargets.OfType<PartitionTarget>()
                    .Any(t => AppliesTo(t, selectedMethod, solidEraseEnabled)),
                _ => false
            });
    }

    public static string GetItemNote(EraseMethod selectedMethod)
    {
        // Placeholder {0} gets the Solid method name and {1} the selected one.
        return string.Format(
            Strings.SolidEraseOverride_ItemNote,
            Constants.MethodTranslations[EraseMethod.Solid],
            Constants.MethodTranslations[selectedMethod]);
    }

    public static string AppendItemNote(string? message, EraseMethod selectedMethod)
    {
        // A null or empty message yields the note alone; otherwise the note is joined after an en
        // dash.
        return string.IsNullOrEmpty(message)
            ? GetItemNote(selectedMethod)
            : message + " – " + GetItemNote(selectedMethod);
    }

    public static string Annotate(string? message, EraseTarget target, EraseMethod selectedMethod, bool solidEraseEnabled)
    {
        // When the override does not apply, the message is returned unchanged, null included.
        return AppliesTo(target, selectedMethod, solidEraseEnabled)
            ? AppendItemNote(message, selectedMethod)
            : message!;
    }

    public static string FormatMethodWithOverride(string selectedMethodText, string solidEraseText)
    {
        return string.Format(Strings.SolidEraseOverride_ReportMethod, selectedMethodText, solidEraseText);
    }

    public static void ApplyToReportHeader(XmlReport report, EraseMethod selectedMethod)
    {
        // The selected method's name is passed first and Solid second, the reverse of GetItemNote.
        report.DeleteMethod = FormatMethodWithOverride(
            Constants.MethodTranslations[selectedMethod],
            Constants.MethodTranslations[EraseMethod.Solid]);
        // The hint is appended after any existing brief description with a space, or stands alone
        // when there is none.
        report.DeleteMethodBriefDescription = string.IsNullOrEmpty(report.DeleteMethodBriefDescription)
            ? Strings.SolidEraseOverride_ReportHint
            : report.DeleteMethodBriefDescription + " " + Strings.SolidEraseOverride_ReportHint;
    }
}
