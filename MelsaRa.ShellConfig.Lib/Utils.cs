using Microsoft.Win32;

namespace MelsaRa.ShellConfig.Lib
{
    public static class Utils
    {
        /// <summary>
        /// True inside Windows PE or Windows RE: both mark themselves with the MiniNT key.
        /// </summary>
        public static bool IsWindowsPE()
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT");
            return key != null;
        }
    }
}
