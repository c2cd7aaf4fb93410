using System.Runtime.InteropServices;

namespace MelsaRa.Shared.WinRE.Dism.Native;

// Laid out as dismapi.h declares them (inside #pragma pack(push, 1)); read with Marshal.PtrToStructure.

[UnmanagedFunctionPointer(CallingConvention.StdCall)]
internal delegate void DismProgressCallback(uint current, uint total, IntPtr userData);

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct SystemTime
{
    public ushort Year;
    public ushort Month;
    public ushort DayOfWeek;
    public ushort Day;
    public ushort Hour;
    public ushort Minute;
    public ushort Second;
    public ushort Milliseconds;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
internal struct DismImageInfo_
{
    public DismImageType ImageType;
    public uint ImageIndex;
    public string ImageName;
    public string ImageDescription;
    public ulong ImageSize;
    public DismProcessorArchitecture Architecture;
    public string ProductName;
    public string EditionId;
    public string InstallationType;
    public string Hal;
    public string ProductType;
    public string ProductSuite;
    public uint MajorVersion;
    public uint MinorVersion;
    public uint Build;
    public uint SpBuild;
    public uint SpLevel;
    public DismImageBootable Bootable;
    public string SystemRoot;
    public IntPtr Language;
    public uint LanguageCount;
    public uint DefaultLanguageIndex;
    public IntPtr CustomizedInfo;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
internal struct DismMountedImageInfo_
{
    public string MountPath;
    public string ImageFilePath;
    public uint ImageIndex;
    public DismMountMode MountMode;
    public DismMountStatus MountStatus;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
internal struct DismDriverPackage_
{
    public string PublishedName;
    public string OriginalFileName;
    [MarshalAs(UnmanagedType.Bool)]
    public bool InBox;
    public string CatalogFile;
    public string ClassName;
    public string ClassGuid;
    public string ClassDescription;
    [MarshalAs(UnmanagedType.Bool)]
    public bool BootCritical;
    public DismDriverSignature DriverSignature;
    public string ProviderName;
    public SystemTime Date;
    public uint MajorVersion;
    public uint MinorVersion;
    public uint Build;
    public uint Revision;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
internal struct DismPackage_
{
    public string PackageName;
    public DismPackageFeatureState PackageState;
    public DismReleaseType ReleaseType;
    public SystemTime InstallTime;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
internal struct DismPackageInfo_
{
    public string PackageName;
    public DismPackageFeatureState PackageState;
    public DismReleaseType ReleaseType;
    public SystemTime InstallTime;
    [MarshalAs(UnmanagedType.Bool)]
    public bool Applicable;
    public string Copyright;
    public string Company;
    public SystemTime CreationTime;
    public string DisplayName;
    public string Description;
    public string InstallClient;
    public string InstallPackageName;
    public SystemTime LastUpdateTime;
    public string ProductName;
    public string ProductVersion;
    public DismRestartType RestartRequired;
    public DismFullyOfflineInstallableType FullyOffline;
    public string SupportInformation;
    public IntPtr CustomProperty;
    public uint CustomPropertyCount;
    public IntPtr Feature;
    public uint FeatureCount;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
internal struct DismPackageInfoEx_
{
    public DismPackageInfo_ PackageInfo;
    public string CapabilityId;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
internal struct DismCustomProperty_
{
    public string Name;
    public string Value;
    public string Path;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
internal struct DismFeature_
{
    public string FeatureName;
    public DismPackageFeatureState State;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct DismWimCustomizedInfo_
{
    public uint Size;
    public uint DirectoryCount;
    public uint FileCount;
    public SystemTime CreatedTime;
    public SystemTime ModifiedTime;
}
