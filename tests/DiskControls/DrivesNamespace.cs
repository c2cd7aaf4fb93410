// DestinationDrive.cs (compiled in) imports MelsaRa.Shared.Lib.DiskControls.Drives, whose only file (IDriveRow) holds WPF types.
namespace MelsaRa.Shared.Lib.DiskControls.Drives
{
}
