using System.Runtime.InteropServices;

namespace MelsaRa.Shared.Lib.Base.Support
{
    /// <summary>
    /// The power supply of this computer (GetSystemPowerStatus).
    /// </summary>
    public static class PowerStatus
    {
        private const byte AcLineOffline = 0;

        /// <summary>
        /// Whether the computer runs on its battery; false on AC power and when the state is unknown.
        /// </summary>
        public static bool IsOnBattery()
        {
            return GetSystemPowerStatus(out var status) && status.ACLineStatus == AcLineOffline;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_POWER_STATUS
        {
            public byte ACLineStatus;
            public byte BatteryFlag;
            public byte BatteryLifePercent;
            public byte SystemStatusFlag;
            public int BatteryLifeTime;
            public int BatteryFullLifeTime;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS lpSystemPowerStatus);
    }
}
