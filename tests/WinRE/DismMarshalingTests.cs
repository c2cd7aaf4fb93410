using System.Runtime.InteropServices;
using MelsaRa.Shared.WinRE.Dism;
using MelsaRa.Shared.WinRE.Dism.Native;

namespace MelsaRa.SafeErase.Tests.WinRE;

// DismApi.dll hands out arrays of the dismapi.h structures; here they are built in memory as it would lay them out.
public class DismMarshalingTests : IDisposable
{
    private readonly List<IntPtr> _blocks = [];

    public void Dispose()
    {
        foreach (var block in _blocks) Marshal.FreeHGlobal(block);
    }

    private IntPtr Alloc(int size)
    {
        var block = Marshal.AllocHGlobal(size);
        _blocks.Add(block);
        return block;
    }

    private IntPtr Text(string value)
    {
        var block = Marshal.StringToHGlobalUni(value);
        _blocks.Add(block);
        return block;
    }

    // The strings StructureToPtr allocates for the elements stay allocated: a few bytes per test run.
    private IntPtr Array<T>(params T[] items) where T : struct
    {
        var size = Marshal.SizeOf<T>();
        var block = Alloc(size * Math.Max(items.Length, 1));
        for (var i = 0; i < items.Length; i++) Marshal.StructureToPtr(items[i], block + i * size, false);
        return block;
    }

    private static SystemTime Time(ushort year, ushort month, ushort day, ushort hour = 0, ushort minute = 0, ushort second = 0)
        => new() { Year = year, Month = month, Day = day, Hour = hour, Minute = minute, Second = second };

    // Sizes of the dismapi.h structures under #pragma pack(1) in a 64-bit process.
    [Theory]
    [InlineData(typeof(DismImageInfo_), 140)]
    [InlineData(typeof(DismMountedImageInfo_), 28)]
    [InlineData(typeof(DismDriverPackage_), 100)]
    [InlineData(typeof(DismPackage_), 32)]
    [InlineData(typeof(DismPackageInfo_), 172)]
    [InlineData(typeof(DismPackageInfoEx_), 180)]
    [InlineData(typeof(DismCustomProperty_), 24)]
    [InlineData(typeof(DismFeature_), 12)]
    [InlineData(typeof(DismWimCustomizedInfo_), 44)]
    public void NativeStructures_HaveTheDismApiLayout(Type structure, int size)
    {
        Assert.Equal(8, IntPtr.Size);
        Assert.Equal(size, Marshal.SizeOf(structure));
    }

    [Fact]
    public void ImageInfoArray_BecomesImagesWithLanguagesAndCustomizedInfo()
    {
        var languages = Alloc(2 * IntPtr.Size);
        Marshal.WriteIntPtr(languages, 0, Text("de-DE"));
        Marshal.WriteIntPtr(languages, IntPtr.Size, Text("en-US"));
        var customized = Array(new DismWimCustomizedInfo_
        {
            Size = 4096, DirectoryCount = 12, FileCount = 340,
            CreatedTime = Time(2024, 5, 17, 8, 30, 15), ModifiedTime = Time(0, 0, 0),
        });
        var images = Array(
            new DismImageInfo_
            {
                ImageType = DismImageType.Wim, ImageIndex = 1, ImageName = "Windows 11 Pro", ImageSize = 20_000_000_000,
                Architecture = DismProcessorArchitecture.AMD64, EditionId = "Professional",
                MajorVersion = 10, MinorVersion = 0, Build = 26100, SpBuild = 2605, Bootable = DismImageBootable.BootableNo,
                SystemRoot = "WINDOWS", Language = languages, LanguageCount = 2, DefaultLanguageIndex = 1, CustomizedInfo = customized,
            },
            new DismImageInfo_ { ImageType = DismImageType.Wim, ImageIndex = 2, ImageName = "Windows 11 Home", Architecture = DismProcessorArchitecture.ARM64 });

        var result = DismMarshaling.ReadArray<DismImageInfo_, DismImageInfo>(images, 2, DismMarshaling.ToImageInfo);

        Assert.Equal(2, result.Count);
        var pro = result[0];
        Assert.Equal((1, "Windows 11 Pro", 20_000_000_000UL, "Professional"), (pro.ImageIndex, pro.ImageName, pro.ImageSize, pro.EditionId));
        Assert.Equal(new Version(10, 0, 26100, 2605), pro.ProductVersion);
        Assert.Equal(["de-DE", "en-US"], pro.Languages);
        Assert.Equal(1, pro.DefaultLanguageIndex);
        Assert.Equal((4096u, 12u, 340u), (pro.CustomizedInfo!.Size, pro.CustomizedInfo.DirectoryCount, pro.CustomizedInfo.FileCount));
        Assert.Equal(new DateTime(2024, 5, 17, 8, 30, 15, DateTimeKind.Utc), pro.CustomizedInfo.CreatedTime);
        Assert.Equal(default, pro.CustomizedInfo.ModifiedTime);
        Assert.Equal((2, "Windows 11 Home", DismProcessorArchitecture.ARM64), (result[1].ImageIndex, result[1].ImageName, result[1].Architecture));
        Assert.Empty(result[1].Languages);
        Assert.Null(result[1].CustomizedInfo);
    }

    [Fact]
    public void DriverAndPackageArrays_BecomeDriversAndPackages()
    {
        var drivers = Array(
            new DismDriverPackage_
            {
                PublishedName = "oem3.inf", OriginalFileName = @"C:\Windows\INF\netwtw.inf", ClassName = "Net",
                BootCritical = true, DriverSignature = DismDriverSignature.Signed, ProviderName = "Intel",
                Date = Time(2023, 11, 2), MajorVersion = 23, MinorVersion = 20, Build = 0, Revision = 4,
            },
            new DismDriverPackage_ { InBox = true, DriverSignature = DismDriverSignature.Unsigned, Date = Time(2023, 2, 30) });
        var packages = Array(
            new DismPackage_
            {
                PackageName = "Package_for_KB5044284~31bf3856ad364e35~amd64~~26100.2033.1.2", PackageState = DismPackageFeatureState.Installed,
                ReleaseType = DismReleaseType.SecurityUpdate, InstallTime = Time(2024, 10, 9, 17, 5),
            },
            new DismPackage_ { PackageName = "Microsoft-Windows-LanguageFeatures-Basic-de-de-Package", PackageState = DismPackageFeatureState.Staged, ReleaseType = DismReleaseType.OnDemandPack });

        var driverList = DismMarshaling.ReadArray<DismDriverPackage_, DismDriverPackage>(drivers, 2, DismMarshaling.ToDriverPackage);
        var packageList = DismMarshaling.ReadArray<DismPackage_, DismPackage>(packages, 2, DismMarshaling.ToPackage);

        Assert.Equal(("oem3.inf", "Net", true, DismDriverSignature.Signed, "Intel"),
            (driverList[0].PublishedName, driverList[0].ClassName, driverList[0].BootCritical, driverList[0].Signature, driverList[0].ProviderName));
        Assert.Equal(new Version(23, 20, 0, 4), driverList[0].Version);
        Assert.Equal(new DateTime(2023, 11, 2, 0, 0, 0, DateTimeKind.Utc), driverList[0].Date);
        // A null name becomes empty, an impossible date (30 February) becomes default.
        Assert.Equal((string.Empty, true, default(DateTime)), (driverList[1].PublishedName, driverList[1].InBox, driverList[1].Date));
        Assert.Equal((DismPackageFeatureState.Installed, DismReleaseType.SecurityUpdate, new DateTime(2024, 10, 9, 17, 5, 0, DateTimeKind.Utc)),
            (packageList[0].PackageState, packageList[0].ReleaseType, packageList[0].InstallTime));
        Assert.Equal((DismPackageFeatureState.Staged, DismReleaseType.OnDemandPack), (packageList[1].PackageState, packageList[1].ReleaseType));
    }

    [Fact]
    public void PackageInfoEx_BecomesPackageInfoWithPropertiesFeaturesAndCapability()
    {
        var properties = Array(
            new DismCustomProperty_ { Name = "Owner", Value = "Microsoft", Path = @"\Identity" },
            new DismCustomProperty_ { Name = null!, Value = "x" });
        var features = Array(
            new DismFeature_ { FeatureName = "NetFx3", State = DismPackageFeatureState.InstallPending },
            new DismFeature_ { FeatureName = "TelnetClient", State = DismPackageFeatureState.NotPresent });
        var info = Array(new DismPackageInfoEx_
        {
            PackageInfo = new DismPackageInfo_
            {
                PackageName = "Microsoft-Windows-NetFx3-OnDemand-Package", PackageState = DismPackageFeatureState.Installed,
                ReleaseType = DismReleaseType.OnDemandPack, Applicable = true, Company = "Microsoft Corporation",
                CreationTime = Time(2024, 4, 1), DisplayName = ".NET Framework 3.5", RestartRequired = DismRestartType.Possible,
                FullyOffline = DismFullyOfflineInstallableType.Undetermined, SupportInformation = "https://support.microsoft.com",
                CustomProperty = properties, CustomPropertyCount = 2, Feature = features, FeatureCount = 2,
            },
            CapabilityId = "NetFx3~~~~",
        });

        var native = Marshal.PtrToStructure<DismPackageInfoEx_>(info);
        var result = DismMarshaling.ToPackageInfo(native.PackageInfo, native.CapabilityId, hasExtendedInfo: true);

        Assert.Equal(("Microsoft-Windows-NetFx3-OnDemand-Package", true, ".NET Framework 3.5", "https://support.microsoft.com"),
            (result.PackageName, result.Applicable, result.DisplayName, result.SupportInformation));
        Assert.Equal((DismRestartType.Possible, DismFullyOfflineInstallableType.Undetermined), (result.RestartRequired, result.FullyOffline));
        Assert.Equal(new DateTime(2024, 4, 1, 0, 0, 0, DateTimeKind.Utc), result.CreationTime);
        Assert.Equal(("NetFx3~~~~", true), (result.CapabilityId, result.HasExtendedInfo));
        Assert.Equal([("Owner", "Microsoft", @"\Identity"), (string.Empty, "x", null)],
            result.CustomProperties.Select(p => (p.Name, p.Value, p.Path)));
        Assert.Equal([("NetFx3", DismPackageFeatureState.InstallPending), ("TelnetClient", DismPackageFeatureState.NotPresent)],
            result.Features.Select(f => (f.FeatureName, f.State)));
    }
}
