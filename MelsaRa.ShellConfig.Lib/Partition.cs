using System.Collections.ObjectModel;
using System.Management;
using ROOT.CIMV2.Win32;

namespace MelsaRa.ShellConfig.Lib
{
    /// <summary>
    /// The volumes (partitions) of this PC.
    /// </summary>
    public class Partition : Base
    {
        public class PartitionEntry
        {
            public Volume? Partition { get; set; }

            public override string ToString() => $"{Partition?.DriveLetter} {Partition?.DeviceID}".Trim();
        }

        public ObservableCollection<PartitionEntry> Partitions { get; } = new ObservableCollection<PartitionEntry>();

        public override void Scan()
        {
            lock (ScanCollectionLock)
            {
                Partitions.Clear();
            }

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Volume"))
            {
                foreach (ManagementObject volume in searcher.Get())
                {
                    lock (ScanCollectionLock)
                    {
                        Partitions.Add(new PartitionEntry { Partition = new Volume(volume) });
                    }
                }
            }

            _onFinished?.Invoke();
        }
    }
}
