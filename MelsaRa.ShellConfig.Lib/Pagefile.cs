using System.Management;

namespace MelsaRa.ShellConfig.Lib
{
    /// <summary>
    /// The page files in use.
    /// </summary>
    public class Pagefile : Base
    {
        public override void Scan()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name, AllocatedBaseSize FROM Win32_PageFileUsage"))
            {
                foreach (ManagementBaseObject pagefile in searcher.Get())
                {
                    Diagnostics.Report(Diagnostics.Severity.Info, nameof(Pagefile), $"Page file {pagefile["Name"]}: {pagefile["AllocatedBaseSize"]} MB");
                }
            }

            _onFinished?.Invoke();
        }
    }
}
