using System.IO;
using System.Text;

namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// Stages the erase module and its job under the OEM recovery folder. It also registers the
/// entry script in ResetConfig.xml so the push-button reset runs it.
/// </summary>
public static class ResetForSaleStaging
{
    /// <summary>
    /// The folder under the OEM folder that holds the erase module and its job.
    /// </summary>
    public const string ModuleFolderName = "VelmeLio";

    /// <summary>
    /// The script the push-button reset runs.
    /// </summary>
    public const string EntryScriptName = "reset.cmd";

    /// <summary>
    /// The marker file whose presence tells the entry script that the personal files are kept.
    /// </summary>
    internal const string KeepFilesMarker = "keep-files";

    /// <summary>
    /// The entry script. It runs a manufacturer script if one is present, then the erase
    /// module. Unless the files are kept, it then restores ResetConfig.xml and removes the
    /// staging folder.
    /// </summary>
    internal const string EntryScript =
        "@echo off\r\n" +
        "rem ALRITRA SafeErase: PC zum Verkauf vorbereiten (OOSE-894). Run by push-button reset at FactoryReset_AfterImageApply.\r\n" +
        "set \"HERE=%~dp0\"\r\n" +
        "if exist \"%HERE%oem-run.cmd\" call \"%HERE%oem-run.cmd\"\r\n" +
        "\"%HERE%VelmeLioReset.exe\" --phase\r\n" +
        "if exist \"%HERE%keep-files\" exit /b 0\r\n" +
        "if exist \"%HERE%ResetConfig.xml.oose-backup\" (copy /y \"%HERE%ResetConfig.xml.oose-backup\" \"%HERE%..\\ResetConfig.xml\" >nul) else (del /f /q \"%HERE%..\\ResetConfig.xml\" 2>nul)\r\n" +
        "cd /d \"%HERE%..\"\r\n" +
        "(goto) 2>nul & rd /s /q \"%HERE%\" & exit /b 0\r\n";

    /// <summary>
    /// The erase module started by the entry script. The precondition check also looks for
    /// this installed module.
    /// </summary>
    public const string ModuleExeName = "VelmeLioReset.exe";

    /// <summary>
    /// The subfolder of the installation that carries the module.
    /// </summary>
    public const string InstalledModuleFolderName = "ResetModule";

    /// <summary>
    /// The OEM folder on the system drive.
    /// </summary>
    public static string DefaultOemFolder =>
        Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "Recovery", "OEM");

    /// <summary>
    /// The folder carrying the erase module, next to the running code.
    /// </summary>
    public static string DefaultModuleSource =>
        Path.Combine(AppContext.BaseDirectory, InstalledModuleFolderName);

    /// <summary>
    /// Stages the module, the job and the entry script and registers the entry. On any failure
    /// it removes the staging again. Returns the folder under the OEM folder that holds the
    /// erase module and its job.
    /// </summary>
    public static string Stage(ResetJob job, string? oemFolder = null, string? moduleSource = null)
    {
        ArgumentNullException.ThrowIfNull(job);
        oemFolder ??= DefaultOemFolder;
        moduleSource ??= DefaultModuleSource;
        // Checked before anything is created, so a missing module throws without calling Unstage.
        if (!File.Exists(Path.Combine(moduleSource, ModuleExeName)))
        {
            throw new FileNotFoundException(
                "The erase module for the reset is not installed", Path.Combine(moduleSource, ModuleExeName));
        }
        var moduleFolder = Path.Combine(oemFolder, ModuleFolderName);
        try
        {
            Directory.CreateDirectory(moduleFolder);
            foreach (var file in Directory.GetFiles(moduleSource))
            {
                // Overwrites, so staging again replaces the earlier module files; subfolders of
                // the source are not copied.
                File.Copy(file, Path.Combine(moduleFolder, Path.GetFileName(file)), true);
            }
            // The job and entry script are written after the copy, so a source file with the same
            // name never replaces them.
            job.Write(Path.Combine(moduleFolder, ResetJob.FileName));
            // ASCII writes no byte-order mark, which cmd would read as part of "@echo off".
            File.WriteAllText(Path.Combine(moduleFolder, EntryScriptName), EntryScript, Encoding.ASCII);
            var markerPath = Path.Combine(moduleFolder, KeepFilesMarker);
            if (job.KeepFiles)
            {
                File.WriteAllText(markerPath, string.Empty);
            }
            else
            {
                // Clears a marker left by an earlier staging that kept files; otherwise the entry
                // script would skip restoring ResetConfig.xml and removing the folder. A missing
                // file does not throw.
                File.Delete(markerPath);
            }
            // Registered last, so the entry is only registered once every file it needs is in
            // place.
            ResetConfigFile.Register(oemFolder);
            return moduleFolder;
        }
        catch
        {
            // Also removes an earlier complete staging, not only the partial one.
            Unstage(oemFolder);
            throw;
        }
    }

    /// <summary>
    /// Removes the staging again: it restores ResetConfig.xml and deletes the module folder.
    /// </summary>
    public static void Unstage(string? oemFolder = null)
    {
        oemFolder ??= DefaultOemFolder;
        // Runs before the delete, since the entry script keeps its ResetConfig.xml backup in that
        // folder.
        ResetConfigFile.Restore(oemFolder);
        var moduleFolder = Path.Combine(oemFolder, ModuleFolderName);
        // Nothing staged is no error; Stage's failure path can get here before the folder exists.
        if (Directory.Exists(moduleFolder))
        {
            Directory.Delete(moduleFolder, true);
        }
    }

    /// <summary>
    /// Whether a preparation is in place: the staged job and the registered entry.
    /// </summary>
    public static bool IsStaged(string? oemFolder = null)
    {
        oemFolder ??= DefaultOemFolder;
        // Either half alone, job or registration, counts as not staged.
        return File.Exists(Path.Combine(oemFolder, ModuleFolderName, ResetJob.FileName))
               && ResetConfigFile.IsRegistered(oemFolder);
    }
}
