/*
 * Tells native DISM calls whether an image or package argument is an index, a name or a path.
 */
namespace MelsaRa.Shared.WinRE.Dism.Native;

internal enum DismImageIdentifier
{
    ImageIndex = 0,
    ImageName = 1,
}

internal enum DismPackageIdentifier
{
    None = 0,
    Name = 1,
    Path = 2,
}
