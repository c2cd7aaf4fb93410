/*
 * Carries the facts of one erase run in init-only properties; Product, Version and Method are
 * required, so every object initializer must set them, while the rest may keep their defaults.
 */
using System;
using System.Collections.Generic;

namespace MelsaRa.SafeErase.Function.Reporting;

/// <summary>
/// Facts about one erase run that go into the support QR payload.
/// </summary>
/// <seealso cref="SupportQrPayload"/>
public sealed class SupportRunInfo
{
    public required string Product { get; init; }

    public required string Version { get; init; }

    public string? Edition { get; init; }

    public string? Environment { get; init; }

    public DateTime Start { get; init; }

    public TimeSpan Duration { get; init; }

    public required string Method { get; init; }

    public SupportRunStatus Status { get; init; }

    public int ErrorCount { get; init; }

    public SupportLogLocation Logs { get; init; }

    /// <summary>
    /// Defaults to an empty array, so readers can enumerate Disks (and Errors below) without a null
    /// check when the initializer leaves them out.
    /// </summary>
    public IReadOnlyList<SupportDisk> Disks { get; init; } = Array.Empty<SupportDisk>();

    public IReadOnlyList<SupportError> Errors { get; init; } = Array.Empty<SupportError>();
}
