/*
 * Builds the runtime list of browser-cleaning tasks from an XML catalog embedded in the assembly.
 * The catalog is deserialized, and then each program entry is probed through Program Files checks
 * and the uninstall registry to find an installed, supported version, its folder and a display
 * name. Each catalog task of a program that passes the installation filter becomes a
 * DeleteInternetFilesTask. The task's erase targets and SQLite edits have their catalog tags
 * expanded into concrete paths by one shared PathResolutionService. Every created task is returned
 * and is also stored in BaseTask.AllTasks under its Id.
 */
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Function.Utilities.Registry;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;

namespace MelsaRa.SafeErase.Function.Browser.Services;

public class TaskConversionService
{
    /// <summary>
    /// Converts the embedded browser catalog into the runtime task list.
    /// </summary>
    public List<BaseTask> ToTaskList()
    {
        var xmlPrograms = LoadCatalog();
        return ConvertProgramsToTasks(xmlPrograms);
    }

    /// <summary>
    /// Loads the embedded supported-programs catalog from assembly resources.
    /// </summary>
    /// <returns>The parsed <see cref="XmlPrograms"/> object.</returns>
    public static XmlPrograms LoadCatalog()
    {
        var xmlData = LoadSupportedProgramsFromResources();
        return GetAllXmlPrograms(xmlData);
    }

    /// <summary>
    /// Converts the catalog programs into tasks and registers each task in <see cref="BaseTask.AllTasks"/>.
    /// </summary>
    public List<BaseTask> ConvertProgramsToTasks(XmlPrograms xmlPrograms)
    {
        // One UninstallRegistry and one PathResolutionService are created per call and shared by
        // every program and task in the loop.
        var list = new List<BaseTask>();
        var uninstallRegistry = new UninstallRegistry();
        var pathResolutionService = new PathResolutionService(true);

        foreach (var xmlProgram in xmlPrograms.Programs)
        {
            string? programInstallationFolder = null;
            var majorVersionIsSupported = false;
            Version? installedVersion = null;
            string? displayName = null;
            string? resolvedProgramInstallationFolder = null;

            // The Program Files flags come from the program's primary executable name and are
            // reused for every alternative executable name below.
            BrowserDiscoveryService.CheckBrowserInProgramFiles(xmlProgram.ExecutableName, out var isInProgramFiles, out var isInProgramFilesx86);

            // Reset for each program, so the stable-then-beta Edge order in GetRegistryName starts
            // over for each catalog entry.
            bool edgeChecked = false;
            foreach (var executableName in xmlProgram.ExecutableNames)
            {
                var registryName = GetRegistryName(xmlProgram, executableName, isInProgramFiles, isInProgramFilesx86, ref edgeChecked);
                // The out values are overwritten on each iteration. If no executable is supported,
                // the values from the last one probed remain and are used below.
                BrowserDiscoveryService.GetProgramInstallationFolder(registryName, executableName, xmlProgram.SupportedMajorVersions, xmlProgram.UninstallRegistryPublisher, out programInstallationFolder, out installedVersion, out majorVersionIsSupported, uninstallRegistry);
                if (majorVersionIsSupported)
                {
                    // The previous displayName is passed back in, so several supported executables
                    // can contribute to one name. resolvedProgramInstallationFolder keeps the
                    // folder of the last supported executable.
                    displayName = BrowserDiscoveryService.GetBrowserDisplayName(executableName, xmlProgram.DisplayName, installedVersion, programInstallationFolder, displayName);
                    resolvedProgramInstallationFolder = programInstallationFolder;
                }
            }
            // If at least one executable was found, we override some settings of the catalog entry with the resolved values.
            if (!string.IsNullOrEmpty(displayName))
            {
                // Name is written onto the catalog object itself, so the tasks created below, and
                // any later reader of this catalog instance, see the resolved name. Clearing
                // installedVersion means tasks of such a program carry no version.
                xmlProgram.Name = displayName;
                installedVersion = null;
                majorVersionIsSupported = true;
                programInstallationFolder = resolvedProgramInstallationFolder;
            }

            // If we don't have a program installation folder AND we should only show programs we found, we skip this program
            if (!((string.IsNullOrEmpty(programInstallationFolder) && xmlProgram.OnlyShowIfInstalled)))
            {
                // Programs not flagged OnlyShowIfInstalled still produce tasks without an
                // installation folder. Those tasks start disabled unless a supported version was
                // detected.
                foreach (var xmlTask in xmlProgram.Tasks)
                {
                    DeleteInternetFilesTask task = CreateTaskFromXmlTask(
                        xmlProgram,
                        xmlTask,
                        programInstallationFolder,
                        majorVersionIsSupported,
                        installedVersion,
                        pathResolutionService);
                    // The indexer overwrites any earlier task with the same Id, so the static
                    // registry keeps only the latest one while the returned list holds every task.
                    BaseTask.AllTasks[task.Id] = task;
                    list.Add(task);
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Chooses the uninstall registry name to look up. If either Program Files flag is set,
    /// beta-tagged executables get " Beta" appended. For the Edge beta executable, the first match
    /// within a program returns the plain name and sets edgeChecked, and later matches return the
    /// beta name. With UninstallRegistryName "X", two matches look up "X" and then "X Beta".
    /// Everything else uses the plain name.
    /// </summary>
    private static string GetRegistryName(XmlProgram program, string executableName, bool isInProgramFiles, bool isInProgramFilesx86, ref bool edgeChecked)
    {
        if (executableName.Contains(GlobalsBrowser.BrowserBetaTag, StringComparison.CurrentCultureIgnoreCase) && (isInProgramFiles || isInProgramFilesx86))
        {
            return program.UninstallRegistryName + " Beta";
        }
        if (executableName.Contains(GlobalsBrowser.BrowserMicrosoftEdgeBetaExecutable, StringComparison.CurrentCultureIgnoreCase) && (isInProgramFiles || isInProgramFilesx86))
        {
            // Edge Beta and the stable version give both the Uninstall Registry Name without a tag
            // We need to preselect the stable version for the registry name...
            if (!edgeChecked)
            {
                edgeChecked = true;
                return program.UninstallRegistryName;
            }
            // Second time around, we return the Edge Beta name
            return program.UninstallRegistryName + " Beta";
        }
        return program.UninstallRegistryName;
    }

    /// <summary>
    /// Builds one task from a catalog program and one of its tasks. new Guid throws FormatException
    /// when xmlTask.Id is not a valid GUID string, and nothing in this class catches it, so the
    /// whole conversion stops. Enabled follows version support, so missing or unsupported
    /// installations start disabled.
    /// </summary>
    private static DeleteInternetFilesTask CreateTaskFromXmlTask(
        XmlProgram program,
        XmlTask xmlTask,
        string? programInstallationFolder,
        bool majorVersionIsSupported,
        Version? installedVersion,
        PathResolutionService pathResolutionService)
    {
        DeleteInternetFilesTask task = new()
        {
            ProgramName = program.Name,
            ProgramKey = program.Key,
            PrivacyCategory = xmlTask.PrivacyCategory,
            Id = new Guid(xmlTask.Id),
            Name = GetPropertyByUiCulture(xmlTask.Name),
            NameForAnalyser = GetPropertyByUiCulture(xmlTask.NameForAnalyser),
            Description = GetPropertyByUiCulture(xmlTask.Description),
            InstalledProgramMajorVersionIsSupported = majorVersionIsSupported,
            Enabled = majorVersionIsSupported,
            InstalledVersion = installedVersion
        };

        // Only the XML load can set the value. "default" is a wrong value in .xml but it can happen that the xml is wrong. Solution: Default
        try
        {
            task.IgnoreId = (BaseTask.IgnoreID)xmlTask.IgnoreId;
        }
        catch (Exception)
        {
            task.IgnoreId = BaseTask.IgnoreID.Default;
        }
        // AdditionalConfigFile and ProgramInstallationFolder must be set before
        // ResolveDerivedTargets, because it reads both from the task to expand catalog tags.
        task.AdditionalConfigFile = program.AdditionalConfigFile;
        task.ProgramInstallationFolder = programInstallationFolder;
        task.CatalogProgram = program;
        task.CatalogTask = xmlTask;
        ResolveDerivedTargets(task, program, xmlTask, pathResolutionService);
        // ProcessName holds semicolon-separated names, so "a;b" gives the two process names "a"
        // and "b".
        task.ProcessNames = program.ProcessName.Split(';').ToList();
        task.UninstallRegistryName = program.UninstallRegistryName;
        task.UninstallRegistryPublisher = program.UninstallRegistryPublisher;
        task.OnlyShowIfInstalled = program.OnlyShowIfInstalled;
        task.InternetFileType = xmlTask.InternetFileType;

        // Reassigned so that the gui updates if the internetFileType has only some objects in this new TaskCategory
        task.AllDeletableObjectsContainedOnSameDisk = task.AllDeletableObjectsContainedOnSameDisk;
        return task;
    }

    /// <summary>
    /// Expands the task's catalog paths into concrete ones. PredefinedEraseTargets is always
    /// assigned a list, which is empty when the catalog task has no targets.
    /// SqLiteModifikationObjects stays null when the catalog task has no SqLiteToModify entry, and
    /// it becomes an empty list when that entry exists but is empty.
    /// </summary>
    internal static void ResolveDerivedTargets(DeleteInternetFilesTask programTask, XmlProgram program, XmlTask xmlTask, PathResolutionService pathResolutionService)
    {
        List<EraseTarget> predefinedEraseTargets = new();
        if (xmlTask.EraseTargets is { Count: > 0 })
        {
            predefinedEraseTargets.AddRange(ResolveEraseTargets(
                xmlTask.EraseTargets,
                programTask.ProgramInstallationFolder,
                programTask.AdditionalConfigFile,
                program,
                pathResolutionService));
        }

        List<XmlSqLiteToModifyObject>? sqLiteModifications = null;
        if (xmlTask.SqLiteToModify != null)
        {
            sqLiteModifications = new List<XmlSqLiteToModifyObject>();
            foreach (var sqLiteToModifyObject in xmlTask.SqLiteToModify)
            {
                // A single catalog path may expand to several paths. Each expansion gets its own
                // entry, and all of them share the same script.
                foreach (var sqLiteToModify in pathResolutionService.ReplaceKnownXMLTags(
                             sqLiteToModifyObject.Path,
                             XmlFileSystemObjectType.File,
                             programTask.ProgramInstallationFolder,
                             programTask.AdditionalConfigFile,
                             program))
                {
                    sqLiteModifications.Add(new XmlSqLiteToModifyObject { Path = sqLiteToModify, Script = sqLiteToModifyObject.Script });
                }
            }
        }

        programTask.PredefinedEraseTargets = predefinedEraseTargets;
        programTask.SqLiteModifikationObjects = sqLiteModifications;
    }

    /// <summary>
    /// Creates new target objects that carry concrete paths, so the catalog targets keep their
    /// template paths. Targets of any type not listed in the switch are skipped.
    /// </summary>
    private static EraseTarget[] ResolveEraseTargets(
        IEnumerable<EraseTarget> targets,
        string programInstallationFolder,
        string additionalConfigFile,
        XmlProgram program,
        PathResolutionService pathResolutionService)
    {
        var result = new List<EraseTarget>();
        foreach (EraseTarget eraseTarget in targets)
        {
            XmlFileSystemObjectType objectType = eraseTarget switch
            {
                FileTarget => XmlFileSystemObjectType.File,
                FolderTarget => XmlFileSystemObjectType.Folder,
                DiskTarget => XmlFileSystemObjectType.Disk,
                PartitionTarget => XmlFileSystemObjectType.Region,
                RegistryTarget => XmlFileSystemObjectType.Registry,
                _ => XmlFileSystemObjectType.Unknown
            };

            if (objectType == XmlFileSystemObjectType.Unknown)
            {
                continue;
            }

            foreach (var path in pathResolutionService.ReplaceKnownXMLTags(
                         eraseTarget.Path,
                         objectType,
                         programInstallationFolder,
                         additionalConfigFile,
                         program))
            {
                // Files and folders are kept only if they exist right now; disk, partition and
                // registry targets are kept without a check. For example, a folder template that
                // expands to two paths, only one of which exists, yields one FolderTarget.
                bool canResolve = eraseTarget switch
                {
                    FileTarget => System.IO.File.Exists(path),
                    FolderTarget => System.IO.Directory.Exists(path),
                    _ => true,
                };

                if (!canResolve)
                {
                    continue;
                }

                // Every property is copied explicitly, so a property that is not listed here is
                // absent from the resolved copy. ExcludeSubfolders is copied into a new list, so
                // the copy does not share that list with the catalog target.
                EraseTarget? resolved = eraseTarget switch
                {
                    FileTarget fileTarget => new FileTarget
                    {
                        Path = path,
                        Size = fileTarget.Size,
                        IsDisabled = fileTarget.IsDisabled,
                        Comment = fileTarget.Comment,
                        ReadableSizeString = fileTarget.ReadableSizeString
                    },
                    FolderTarget folderTarget => new FolderTarget
                    {
                        Path = path,
                        Size = folderTarget.Size,
                        IsDisabled = folderTarget.IsDisabled,
                        Comment = folderTarget.Comment,
                        ReadableSizeString = folderTarget.ReadableSizeString,
                        PreserveRoot = folderTarget.PreserveRoot,
                        IncludeSubfolders = folderTarget.IncludeSubfolders,
                        IsReparsePoint = folderTarget.IsReparsePoint,
                        ExcludeSubfolders = folderTarget.ExcludeSubfolders.ToList()
                    },
                    DiskTarget diskTarget => new DiskTarget
                    {
                        Path = path,
                        Size = diskTarget.Size,
                        IsDisabled = diskTarget.IsDisabled,
                        Comment = diskTarget.Comment,
                        ReadableSizeString = diskTarget.ReadableSizeString,
                        SerialNumber = diskTarget.SerialNumber,
                        VendorName = diskTarget.VendorName,
                        Revision = diskTarget.Revision,
                        DiskId = diskTarget.DiskId,
                        DiskName = diskTarget.DiskName,
                        DiskType = diskTarget.DiskType,
                        BusType = diskTarget.BusType,
                        SupportsUnErase = diskTarget.SupportsUnErase,
                        IsOnlyDestructableOffline = diskTarget.IsOnlyDestructableOffline,
                        Device = diskTarget.Device
                    },
                    PartitionTarget partitionTarget => new PartitionTarget
                    {
                        Path = path,
                        Size = partitionTarget.Size,
                        IsDisabled = partitionTarget.IsDisabled,
                        Comment = partitionTarget.Comment,
                        ReadableSizeString = partitionTarget.ReadableSizeString,
                        VolumeName = partitionTarget.VolumeName,
                        VolumeLetter = partitionTarget.VolumeLetter,
                        StartCluster = partitionTarget.StartCluster,
                        DriveNumber = partitionTarget.DriveNumber,
                        RegionNumber = partitionTarget.RegionNumber,
                        RegionId = partitionTarget.RegionId,
                        FileSystem = partitionTarget.FileSystem,
                        IsSystemDrive = partitionTarget.IsSystemDrive,
                        IsActive = partitionTarget.IsActive,
                        IsPageFileDrive = partitionTarget.IsPageFileDrive,
                        SerialNumber = partitionTarget.SerialNumber,
                        DiskId = partitionTarget.DiskId,
                        SupportsUnErase = partitionTarget.SupportsUnErase,
                        IsOnlyDestructableOffline = partitionTarget.IsOnlyDestructableOffline,
                        DiskName = partitionTarget.DiskName,
                        Device = partitionTarget.Device
                    },
                    RegistryTarget registryTarget => new RegistryTarget
                    {
                        Path = path,
                        Size = registryTarget.Size,
                        IsDisabled = registryTarget.IsDisabled,
                        Comment = registryTarget.Comment,
                        ReadableSizeString = registryTarget.ReadableSizeString
                    },
                    _ => null
                };

                if (resolved != null)
                {
                    result.Add(resolved);
                }
            }
        }

        return result.ToArray();
    }

    /// <summary>
    /// Loads the embedded supported-programs catalog from assembly resources.
    /// </summary>
    private static string LoadSupportedProgramsFromResources()
    {
        using Stream stream = typeof(TaskConversionService).Assembly.GetManifestResourceStream("MelsaRa.SafeErase.Function.Browser.Configuration.SupportedPrograms_v2.xml")
            ?? throw new InvalidOperationException("Failed to load SupportedPrograms.xml from embedded resources. The resource may be missing or not properly embedded in the assembly.");
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    private static XmlPrograms GetAllXmlPrograms(string xmlData)
    {
        StringReader? stringReader = null;
        XmlTextReader? xmlReader = null;
        try
        {
            // Deserialization errors are logged and then rethrown, so callers still see the
            // failure. Both readers are closed in finally on success and on error.
            var serializer = new XmlSerializer(typeof(XmlPrograms));
            stringReader = new StringReader(xmlData);
            xmlReader = new XmlTextReader(stringReader);
            return (XmlPrograms)serializer.Deserialize(xmlReader)!;
        }
        catch (Exception ex)
        {
            CommonUtilities.LogException(ex);
            throw;
        }
        finally
        {
            stringReader?.Close();
            xmlReader?.Close();
        }
    }

    /// <summary>
    /// Reads a localized string through reflection, using the property named after the two-letter
    /// ISO code of the current UI culture; a German UI culture, for example, reads the property
    /// "de". A null input or a null property value gives an empty string. A type without a property
    /// for that language makes InvokeMember throw.
    /// </summary>
    private static string GetPropertyByUiCulture(object ofObject)
    {
        // This is somewhat error prone because we can not fully compile check the method
        if (ofObject == null)
        {
            return string.Empty;
        }

        CultureInfo currentCulture = Thread.CurrentThread.CurrentUICulture;
        object? generatedTextProperty = ofObject.GetType().InvokeMember(currentCulture.TwoLetterISOLanguageName, System.Reflection.BindingFlags.GetProperty, null, ofObject, Array.Empty<object>());
        if (generatedTextProperty == null)
        {
            return string.Empty;
        }
        return (generatedTextProperty?.ToString())!;
    }
}
