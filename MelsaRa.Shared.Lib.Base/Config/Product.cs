using System.Diagnostics;
using System.Reflection;

namespace MelsaRa.Shared.Lib.Base.Config
{
    /// <summary>
    /// The running product: read from the entry assembly and the process.
    /// </summary>
    public static class Product
    {
        private static Assembly EntryAssembly => Assembly.GetEntryAssembly();

        /// <summary>The product name of the entry assembly (AssemblyProduct); empty when it carries none.</summary>
        public static string ProductName => EntryAssembly?.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? string.Empty;

        /// <summary>The version of the entry assembly, null when unknown.</summary>
        public static Version Version => EntryAssembly?.GetName().Version;

        /// <summary>The file version of the entry assembly, else its version; empty when unknown.</summary>
        public static string VersionString =>
            EntryAssembly?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? Version?.ToString() ?? string.Empty;

        /// <summary>The path of the running executable.</summary>
        public static string ExecutablePath => Environment.ProcessPath;

        /// <summary>The name of the running process.</summary>
        public static string ProcessName
        {
            get
            {
                using (Process process = Process.GetCurrentProcess())
                    return process.ProcessName;
            }
        }
    }
}
