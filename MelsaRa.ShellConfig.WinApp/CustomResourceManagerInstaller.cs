/*
 * Registers this assembly with CustomResourceManager when the module loads, through
 * ModuleInitializer, before other code in the module runs.
 */
using System.Runtime.CompilerServices;
using MelsaRa.Shared.Lib.Base.Localization;

namespace MelsaRa.ShellConfig.WinApp
{
    internal static class CustomResourceManagerInstaller
    {
        [ModuleInitializer]
        internal static void Install()
        {
            CustomResourceManager.Install(typeof(CustomResourceManagerInstaller).Assembly);
        }
    }
}
