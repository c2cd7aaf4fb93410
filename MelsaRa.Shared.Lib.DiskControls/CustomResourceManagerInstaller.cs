/*
 * Passes this assembly to CustomResourceManager.Install from a module initializer, so registration
 * happens before other code in the assembly runs.
 */
using MelsaRa.Shared.Lib.Base.Localization;

namespace MelsaRa.Shared.Lib.DiskControls
{
    internal static class CustomResourceManagerInstaller
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Install()
        {
            CustomResourceManager.Install(typeof(CustomResourceManagerInstaller).Assembly);
        }
    }
}
