// Example: the DISM wrapper. Run elevated on Windows: DismExample <image.wim> [offline image directory]
using MelsaRa.Shared.WinRE.Dism;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: DismExample <image.wim|.esd|.ffu> [offline image directory]");
    return 2;
}

using var host = new DismHost(DismLogLevel.LogErrorsWarnings);

foreach (var image in host.GetImageInfo(args[0]))
{
    Console.WriteLine($"#{image.ImageIndex} {image.ImageName} {image.Architecture} {image.ProductVersion} [{string.Join(", ", image.Languages)}]");
}

using var session = args.Length > 1 ? host.OpenOfflineSession(args[1]) : host.OpenOnlineSession();

foreach (var driver in session.GetDrivers())
{
    Console.WriteLine($"driver  {driver.PublishedName} {driver.ClassName} {driver.ProviderName} {driver.Version} {driver.Signature}");
}

foreach (var package in session.GetPackages())
{
    Console.WriteLine($"package {package.PackageName} {package.PackageState} {package.ReleaseType} {package.InstallTime:u}");
}

return 0;
