using System;
using System.Collections.Generic;

namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// Utfallet av WinRE-körningen: överskrivningen av det fria utrymmet på Windows-volymen.
/// </summary>
public sealed record ResetOutcome(
    DateTime StartedUtc,
    DateTime EndedUtc,
    bool Completed,
    string Volume,
    string FileSystem,
    long? VolumeSizeBytes,
    bool IsSsd,
    long BytesWritten,
    IReadOnlyList<string> Errors,
    string Trim);
