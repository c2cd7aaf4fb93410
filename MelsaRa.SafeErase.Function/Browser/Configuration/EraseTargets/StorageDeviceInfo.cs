using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets
{
    /// <summary>
    /// Device-level metadata for a logical storage device, taken from a
    /// <see cref="DriveProperty"/>. Empty or whitespace-only texts are stored as null.
    /// </summary>
    /// <remarks>
    /// <para>Implemented as a <c>record class</c> — value equality with no manual
    /// override and no boilerplate.</para>
    /// </remarks>
    public sealed record StorageDeviceInfo(
        string Manufacturer,
        string Model,
        string SerialNumber,
        string Firmware,
        int StorageBusType,
        long CapacityBytes,
        int LogicalSectorSize,
        string UniqueId = null,
        string LayoutId = null)
    {
        public static StorageDeviceInfo From(DriveProperty drive) => new(
            NullIfEmpty(drive.Manufacturer),
            NullIfEmpty(drive.Model),
            NullIfEmpty(drive.SerialNumber),
            NullIfEmpty(drive.Revision),
            drive.StorageBusType,
            drive.Size,
            drive.LogicalSectorSize,
            NullIfEmpty(drive.UniqueId),
            NullIfEmpty(drive.LayoutId));

        private static string NullIfEmpty(string text) =>
            string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }
}
