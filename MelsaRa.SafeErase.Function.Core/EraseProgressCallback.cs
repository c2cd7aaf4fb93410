namespace MelsaRa.SafeErase.Function.Core;

/// <summary>
/// Receives an erase progress report; returning false cancels the erase.
/// </summary>
public delegate bool EraseProgressCallback(EraseProgressData data);
