/*
 * Two immutable, value-compared records: one disk's details with its result and optional error
 * code, and one disk's error code with message.
 */
namespace MelsaRa.SafeErase.Function.Reporting;

public sealed record SupportDisk(int DiskId, string? Model, long Size, int StorageBusType, bool IsSsd, SupportDiskResult Result, uint ErrorCode = 0);



public sealed record SupportError(int DiskId, uint Code, string? Message);
