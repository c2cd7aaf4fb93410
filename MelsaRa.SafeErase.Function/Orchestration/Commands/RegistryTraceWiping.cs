/*
 * Walks a sequence of registry targets and either checks whether each key exists (analysis) or
 * deletes it, reporting each outcome through two static events. Every report raises
 * InsertItemsIntoReport first and then ChangedState, which carries the task, a success flag and a
 * message. A stop request is checked before each target, so the remaining targets are skipped once
 * it is set.
 */
using System;
using System.Collections.Generic;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Utilities.Registry;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Orchestration.Commands;

/// <summary>
/// Removes a list of registry trace keys, or counts them when analyzing only.
/// </summary>
internal static class RegistryTraceWiping
{
    internal static event EventHandler<ExecutionEventArgs> ChangedState;
    internal static event EventHandler<InsertItemsIntoReportEventArgs> InsertItemsIntoReport;

    internal static void StartProcessing(bool analyzeOnly, IEnumerable<RegistryTarget> targets, BaseTask task)
    {
        foreach (RegistryTarget target in targets)
        {
            if (MessageChannel.StopProcessingRequested)
            {
                return;
            }

            // Trailing backslashes are removed, so "HKCU\Software\X\" and "HKCU\Software\X" pass
            // the same path on to the eraser.
            string keyPath = target.KeyPath.TrimEnd('\\');

            if (analyzeOnly)
            {
                // During analysis only existing keys are reported, with an empty message, and
                // missing keys add no entry.
                if (RegistryTraceEraser.Exists(keyPath))
                {
                    Report(task, keyPath, true, string.Empty);
                }
            }
            else
            {
                switch (RegistryTraceEraser.Delete(keyPath))
                {
                    case RegistryTraceResult.Deleted:
                        Report(task, keyPath, true, Strings.RegistryKeyDeleted);
                        break;
                    case RegistryTraceResult.NotFound:
                        // A key that is already absent is still reported as a success; only
                        // NotAllowed and the other results count as failures.
                        Report(task, keyPath, true, Strings.RegistryKeyNotFound);
                        break;
                    case RegistryTraceResult.NotAllowed:
                        Report(task, keyPath, false, Strings.RegistryKeyNotAllowed);
                        break;
                    default:
                        Report(task, keyPath, false, Strings.RegistryKeyNotDeleted);
                        break;
                }
            }
        }
    }

    private static void Report(BaseTask task, string key, bool success, string result)
    {
        // The sender is null because the class is static and has no instance.
        InsertItemsIntoReport?.Invoke(null, new InsertItemsIntoReportEventArgs(key, 0, result));
        ChangedState?.Invoke(null, new ExecutionEventArgs(task)
        {
            Result = success,
            ObjectName = key,
            DatagridViewLogRowMessage = result.Length == 0 ? key : key + " " + result,
            ErrMsg = success ? null : result
        });
    }
}
