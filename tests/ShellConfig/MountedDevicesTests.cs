using System.Text;
using MelsaRa.ShellConfig.Lib;

namespace MelsaRa.SafeErase.Tests.ShellConfig;

// The drive letters of the target Windows (its MountedDevices values) are put back on the volumes whose partition
// identity matches (FixupDriveLetters): the identity read from the registry must have the form VolumeLocator gives a volume.
public class MountedDevicesTests
{
    public static TheoryData<string, byte[], TargetSystem.MountedDevice.DeviceType, string?, string> Values()
    {
        Guid partition = new Guid("0b7c3a3e-91d2-4c5f-a1e2-3f4b5c6d7e8f");
        return new()
        {
            // MBR: disk signature and partition offset in bytes, both little-endian
            { @"\DosDevices\d:", [0x78, 0x56, 0x34, 0x12, 0x00, 0x00, 0x10, 0x00, 0x00, 0x00, 0x00, 0x00], TargetSystem.MountedDevice.DeviceType.MbrPartition, "D:", "MBR:12345678:1048576" },
            // GPT: "DMIO:ID:" and the partition GUID
            { @"\??\Volume{5a1c0000-0000-0000-0000-000000000000}", [.. Encoding.ASCII.GetBytes("DMIO:ID:"), .. partition.ToByteArray()], TargetSystem.MountedDevice.DeviceType.GptPartition, null, "GPT:{0B7C3A3E-91D2-4C5F-A1E2-3F4B5C6D7E8F}" },
            // a device path: a virtual disk is never given a letter back
            { @"\DosDevices\V:", Encoding.Unicode.GetBytes(@"\??\SCSI#Disk&Ven_Msft&Prod_Virtual_Disk#2&1f4adffe&0&000001#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}"), TargetSystem.MountedDevice.DeviceType.VirtualDisk, "V:", @"\??\SCSI#Disk&Ven_Msft&Prod_Virtual_Disk#2&1f4adffe&0&000001#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}" },
        };
    }

    [Theory]
    [MemberData(nameof(Values))]
    public void AValueGivesTypeLetterAndIdentity(string name, byte[] data, TargetSystem.MountedDevice.DeviceType type, string? mountPoint, string identity)
    {
        TargetSystem.MountedDevice device = TargetSystem.ToMountedDevice(name, data);

        Assert.Equal(type, device.Type);
        Assert.Equal(mountPoint, device.MountPoint);
        Assert.Equal(identity, device.PartitionIdentity);
    }
}
