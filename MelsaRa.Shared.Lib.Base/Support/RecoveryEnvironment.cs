using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Base.Support
{
    /// <summary>
    /// The system the process runs on.
    /// </summary>
    public static class RecoveryEnvironment
    {
        private static readonly Lazy<bool> _amIRecoveryEnvironment = new Lazy<bool>(Detect);

        /// <summary>True inside Windows PE/RE (a recovery system): there the key SYSTEM\CurrentControlSet\Control\MiniNT exists.</summary>
        public static bool AmIRecoveryEnvironment => _amIRecoveryEnvironment.Value;

        private static bool Detect()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT"))
                    return key != null;
            }
            catch (Exception)
            {
                // An unreadable registry is no sign of a recovery system.
                return false;
            }
        }
    }
}
