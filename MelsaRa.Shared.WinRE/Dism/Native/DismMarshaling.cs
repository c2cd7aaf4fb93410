/*
 * Turns the results of DISM API calls into managed objects. Each getter calls a native function
 * and checks its HRESULT with ThrowIfFailed. It then copies the returned unmanaged array of
 * structs into a list through ReadArray and a per-item converter, and releases the native buffer
 * with DismDelete in a finally block. Converters read nested pointers (languages, customized info,
 * custom properties, features) while that buffer is still alive. GetPackageInfo tries the extended
 * package-info call first and records a fallback in a shared static flag so later calls go
 * straight to the basic call.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.WinRE.Dism.Native;

internal static class DismMarshaling
{
    /// <summary>
    /// These HRESULTs are the results that GetPackageInfo treats as "extended call not available"
    /// or "no data returned".
    /// </summary>
    private const int E_NOTIMPL = unchecked((int)0x80004001);
    private const int HRESULT_NOT_SUPPORTED = unchecked((int)0x80070032);
    private const int E_POINTER = unchecked((int)0x80004003);

    /// <summary>
    /// Shared by all threads and never reset once set. Volatile makes a write from one thread
    /// visible to others; a race costs at most one extra extended attempt.
    /// </summary>
    private static volatile bool s_packageInfoExUnavailable;

    internal static IReadOnlyList<DismImageInfo> GetImageInfo(string imageFilePath)
    {
        // On success the native side hands back a buffer that this code must free with DismDelete.
        // The finally below does that only after ReadArray has copied every string and value out.
        NativeMethods.ThrowIfFailed(NativeMethods.DismGetImageInfo(imageFilePath, out var arrayPtr, out var count), "GetImageInfo");
        try
        {
            return ReadArray<DismImageInfo_, DismImageInfo>(arrayPtr, count, ToImageInfo);
        }
        finally
        {
            // The guard skips DismDelete when no buffer came back.
            if (arrayPtr != IntPtr.Zero)
            {
                NativeMethods.DismDelete(arrayPtr);
            }
        }
    }

    internal static IReadOnlyList<DismMountedImageInfo> GetMountedImages()
    {
        NativeMethods.ThrowIfFailed(NativeMethods.DismGetMountedImageInfo(out var arrayPtr, out var count), "GetMountedImages");
        try
        {
            return ReadArray<DismMountedImageInfo_, DismMountedImageInfo>(arrayPtr, count, ToMountedImageInfo);
        }
        finally
        {
            if (arrayPtr != IntPtr.Zero)
            {
                NativeMethods.DismDelete(arrayPtr);
            }
        }
    }

    /// <summary>
    /// The allDrivers flag is passed unchanged to DismGetDrivers.
    /// </summary>
    internal static IReadOnlyList<DismDriverPackage> GetDrivers(IntPtr session, bool allDrivers)
    {
        NativeMethods.ThrowIfFailed(NativeMethods.DismGetDrivers(session, allDrivers, out var arrayPtr, out var count), "GetDrivers");
        try
        {
            return ReadArray<DismDriverPackage_, DismDriverPackage>(arrayPtr, count, ToDriverPackage);
        }
        finally
        {
            if (arrayPtr != IntPtr.Zero)
            {
                NativeMethods.DismDelete(arrayPtr);
            }
        }
    }

    internal static IReadOnlyList<DismPackage> GetPackages(IntPtr session)
    {
        NativeMethods.ThrowIfFailed(NativeMethods.DismGetPackages(session, out var arrayPtr, out var count), "GetPackages");
        try
        {
            return ReadArray<DismPackage_, DismPackage>(arrayPtr, count, ToPackage);
        }
        finally
        {
            if (arrayPtr != IntPtr.Zero)
            {
                NativeMethods.DismDelete(arrayPtr);
            }
        }
    }

    /// <summary>
    /// Returns package details, using the extended call only when the caller asks for it and no
    /// earlier call has found it unavailable.
    /// </summary>
    internal static DismPackageInfo GetPackageInfo(IntPtr session, string identifier, DismPackageIdentifier kind, bool extended)
    {
        var hr = 0;
        IntPtr infoPtr = IntPtr.Zero;
        var useExtended = extended && !s_packageInfoExUnavailable;

        if (useExtended)
        {
            try
            {
                hr = NativeMethods.DismGetPackageInfoEx(session, identifier, kind, out infoPtr);
                // Only a not-implemented or not-supported result triggers the fallback. Any other
                // failure keeps useExtended true and is thrown below under the GetPackageInfoEx
                // name.
                if (hr == E_NOTIMPL || hr == HRESULT_NOT_SUPPORTED)
                {
                    s_packageInfoExUnavailable = true;
                    useExtended = false;
                }
            }
            catch (EntryPointNotFoundException)
            {
                // This exception is raised when the loaded library lacks the DismGetPackageInfoEx
                // export, so the flag is set as for the HRESULT case.
                s_packageInfoExUnavailable = true;
                useExtended = false;
            }
        }

        if (!useExtended)
        {
            // The basic call overwrites both hr and infoPtr, so only its outcome is checked and
            // converted.
            hr = NativeMethods.DismGetPackageInfo(session, identifier, kind, out infoPtr);
        }

        // The operation name reported in the exception reflects which call produced hr.
        NativeMethods.ThrowIfFailed(hr, useExtended ? "GetPackageInfoEx" : "GetPackageInfo");
        try
        {
            // A success code with a null pointer is reported as an E_POINTER failure. The finally
            // then has nothing to free.
            if (infoPtr == IntPtr.Zero)
            {
                throw DismNativeException.FromHResult(E_POINTER, "GetPackageInfo");
            }

            if (useExtended)
            {
                // The extended struct wraps the basic struct and adds a capability id, so both
                // paths share ToPackageInfo.
                var native = Marshal.PtrToStructure<DismPackageInfoEx_>(infoPtr);
                return ToPackageInfo(native.PackageInfo, native.CapabilityId, hasExtendedInfo: true);
            }

            var inner = Marshal.PtrToStructure<DismPackageInfo_>(infoPtr);
            return ToPackageInfo(inner, null, hasExtendedInfo: false);
        }
        finally
        {
            if (infoPtr != IntPtr.Zero)
            {
                NativeMethods.DismDelete(infoPtr);
            }
        }
    }

    /// <summary>
    /// Reads count structs laid out back to back from basePtr, stepping by the marshaled size. For
    /// example, with a 40-byte struct, item 2 is read at basePtr + 80. A zero pointer yields an
    /// empty list even when count is nonzero.
    /// </summary>
    internal static List<TManaged> ReadArray<TNative, TManaged>(IntPtr basePtr, uint count, Func<TNative, TManaged> convert)
        where TNative : struct
    {
        var result = new List<TManaged>((int)count);
        if (basePtr == IntPtr.Zero)
        {
            return result;
        }

        var size = Marshal.SizeOf<TNative>();
        for (var i = 0; i < count; i++)
        {
            var native = Marshal.PtrToStructure<TNative>(basePtr + (i * size));
            result.Add(convert(native));
        }

        return result;
    }

    internal static DismImageInfo ToImageInfo(DismImageInfo_ native)
    {
        // ProductVersion packs major, minor, build and SpBuild. For example, 10, 0, 19041, 1 gives
        // 10.0.19041.1. The native unsigned fields are cast to int.
        return new DismImageInfo
        {
            ImageType = native.ImageType,
            ImageIndex = (int)native.ImageIndex,
            ImageName = native.ImageName,
            ImageDescription = native.ImageDescription,
            ImageSize = native.ImageSize,
            Architecture = native.Architecture,
            ProductName = native.ProductName,
            EditionId = native.EditionId,
            InstallationType = native.InstallationType,
            Hal = native.Hal,
            ProductType = native.ProductType,
            ProductSuite = native.ProductSuite,
            ProductVersion = new Version((int)native.MajorVersion, (int)native.MinorVersion, (int)native.Build, (int)native.SpBuild),
            SpBuild = (int)native.SpBuild,
            SpLevel = (int)native.SpLevel,
            Bootable = native.Bootable,
            SystemRoot = native.SystemRoot,
            Languages = ReadLanguages(native.Language, native.LanguageCount),
            DefaultLanguageIndex = (int)native.DefaultLanguageIndex,
            CustomizedInfo = ReadCustomizedInfo(native.CustomizedInfo),
        };
    }

    internal static DismDriverPackage ToDriverPackage(DismDriverPackage_ native)
    {
        // Only the name fields are coerced from null to empty. The remaining strings can stay
        // null.
        return new DismDriverPackage
        {
            PublishedName = native.PublishedName ?? string.Empty,
            OriginalFileName = native.OriginalFileName ?? string.Empty,
            InBox = native.InBox,
            CatalogFile = native.CatalogFile,
            ClassName = native.ClassName,
            ClassGuid = native.ClassGuid,
            ClassDescription = native.ClassDescription,
            BootCritical = native.BootCritical,
            Signature = native.DriverSignature,
            ProviderName = native.ProviderName,
            Date = ToDateTime(native.Date),
            Version = new Version((int)native.MajorVersion, (int)native.MinorVersion, (int)native.Build, (int)native.Revision),
        };
    }

    internal static DismPackage ToPackage(DismPackage_ native)
    {
        return new DismPackage
        {
            PackageName = native.PackageName ?? string.Empty,
            PackageState = native.PackageState,
            ReleaseType = native.ReleaseType,
            InstallTime = ToDateTime(native.InstallTime),
        };
    }

    /// <summary>
    /// CustomProperty and Feature are pointers into the same native allocation as the struct, so
    /// ReadArray must run here, before GetPackageInfo frees infoPtr.
    /// </summary>
    internal static DismPackageInfo ToPackageInfo(DismPackageInfo_ native, string? capabilityId, bool hasExtendedInfo)
    {
        return new DismPackageInfo
        {
            PackageName = native.PackageName ?? string.Empty,
            PackageState = native.PackageState,
            ReleaseType = native.ReleaseType,
            InstallTime = ToDateTime(native.InstallTime),
            Applicable = native.Applicable,
            Copyright = native.Copyright,
            Company = native.Company,
            CreationTime = ToDateTime(native.CreationTime),
            DisplayName = native.DisplayName,
            Description = native.Description,
            InstallClient = native.InstallClient,
            InstallPackageName = native.InstallPackageName,
            LastUpdateTime = ToDateTime(native.LastUpdateTime),
            ProductName = native.ProductName,
            ProductVersion = native.ProductVersion,
            RestartRequired = native.RestartRequired,
            FullyOffline = native.FullyOffline,
            SupportInformation = native.SupportInformation,
            CustomProperties = ReadArray<DismCustomProperty_, DismCustomProperty>(native.CustomProperty, native.CustomPropertyCount, ToCustomProperty),
            Features = ReadArray<DismFeature_, DismFeature>(native.Feature, native.FeatureCount, ToFeature),
            CapabilityId = capabilityId,
            HasExtendedInfo = hasExtendedInfo,
        };
    }

    private static DismCustomProperty ToCustomProperty(DismCustomProperty_ native)
    {
        return new DismCustomProperty
        {
            Name = native.Name ?? string.Empty,
            Value = native.Value,
            Path = native.Path,
        };
    }

    private static DismFeature ToFeature(DismFeature_ native)
    {
        return new DismFeature
        {
            FeatureName = native.FeatureName ?? string.Empty,
            State = native.State,
        };
    }

    private static DismMountedImageInfo ToMountedImageInfo(DismMountedImageInfo_ native)
    {
        return new DismMountedImageInfo
        {
            MountPath = native.MountPath ?? string.Empty,
            ImageFilePath = native.ImageFilePath ?? string.Empty,
            ImageIndex = (int)native.ImageIndex,
            MountMode = native.MountMode,
            MountStatus = native.MountStatus,
        };
    }

    /// <summary>
    /// The language field is an array of pointers to UTF-16 strings, read at a stride of
    /// IntPtr.Size. For example, on 64-bit the third pointer is at offset 16. Null entries are
    /// dropped, so the result can be shorter than count.
    /// </summary>
    private static IReadOnlyList<string> ReadLanguages(IntPtr languageArray, uint count)
    {
        if (languageArray == IntPtr.Zero || count == 0)
        {
            return Array.Empty<string>();
        }

        var result = new List<string>((int)count);
        for (var i = 0; i < count; i++)
        {
            var itemPtr = Marshal.ReadIntPtr(languageArray, i * IntPtr.Size);
            var value = Marshal.PtrToStringUni(itemPtr);
            if (value is not null)
            {
                result.Add(value);
            }
        }

        return result;
    }

    private static DismWimCustomizedInfo? ReadCustomizedInfo(IntPtr customizedInfo)
    {
        // A null pointer means no customized info, and the property is left null.
        if (customizedInfo == IntPtr.Zero)
        {
            return null;
        }

        var native = Marshal.PtrToStructure<DismWimCustomizedInfo_>(customizedInfo);
        return new DismWimCustomizedInfo(
            native.Size,
            native.DirectoryCount,
            native.FileCount,
            ToDateTime(native.CreatedTime),
            ToDateTime(native.ModifiedTime));
    }

    /// <summary>
    /// Builds a DateTime from the SYSTEMTIME fields and labels it as UTC without converting it. A
    /// zero year is treated as unset and gives default(DateTime). Fields that DateTime rejects,
    /// such as month 13, give default(DateTime) as well, so callers cannot tell an invalid value
    /// from an unset one.
    /// </summary>
    private static DateTime ToDateTime(SystemTime time)
    {
        try
        {
            if (time.Year == 0)
            {
                return default;
            }

            return new DateTime(
                time.Year,
                time.Month,
                time.Day,
                time.Hour,
                time.Minute,
                time.Second,
                time.Milliseconds,
                DateTimeKind.Utc);
        }
        catch (ArgumentOutOfRangeException)
        {
            return default;
        }
    }
}
