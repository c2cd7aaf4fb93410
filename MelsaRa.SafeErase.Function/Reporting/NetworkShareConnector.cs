using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace MelsaRa.SafeErase.Function.Reporting
{
    /// <summary>
    /// The Windows network connection API (mpr.dll) for the network log location: a connection to the server share without a drive
    /// letter, the log folders on it.
    /// </summary>
    public sealed class NetworkShareConnector : INetworkShareConnector
    {
        private const int RESOURCETYPE_DISK = 1;
        private const int CONNECT_TEMPORARY = 4;

        public int Connect(string remoteName, string? userName, nint password)
        {
            var resource = new NETRESOURCE
            {
                dwType = RESOURCETYPE_DISK,
                lpRemoteName = remoteName
            };

            return WNetAddConnection2(ref resource, password, userName, CONNECT_TEMPORARY);
        }

        public int Disconnect(string remoteName)
        {
            return WNetCancelConnection2(remoteName, 0, true);
        }

        public void Probe(string path)
        {
            NetworkLogSession.ProbeFolder(path);
        }

        public string CreateFolder(string path, string computerName, DateTime time)
        {
            return LogFolder.Create(path, computerName, time);
        }

        public bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string? lpLocalName;
            public string? lpRemoteName;
            public string? lpComment;
            public string? lpProvider;
        }

        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2W", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(ref NETRESOURCE netResource, nint password, string? userName, int flags);

        [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2W", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);
    }
}
