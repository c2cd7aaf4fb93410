/*
 * Registers this assembly with the shared CustomResourceManager as soon as the module loads, with
 * no explicit call needed.
 */
using System.Runtime.CompilerServices;
using MelsaRa.Shared.Lib.Base.Localization;

namespace MelsaRa.SafeErase.Resources;
#pragma warning disable CA2255
internal static class CustomResourceManagerInstaller
{
    /// <summary>
    /// The runtime runs this once, before any other code in this assembly executes.
    /// </summary>
    [ModuleInitializer]
    internal static void Install() // Call required. Else the localization get lost!
    {
        // Taking the assembly from this type registers the assembly that contains this class.
        CustomResourceManager.Install(typeof(CustomResourceManagerInstaller).Assembly);
    }
}
#pragma warning restore CA2255
