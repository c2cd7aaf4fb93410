/*
 * Records a log copy outcome: the target folder, the copied count and the failed items.
 */
using System.Collections.Generic;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Reporting;

public sealed record LogCopyResult(
    string Folder,
    int Copied,
    IReadOnlyList<string> Failed)
{
    /// <summary>
    /// Zero copied counts as a failure even when Failed is empty.
    /// </summary>
    public bool Success => Copied > 0 && Failed.Count == 0;
}
