using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace MelsaRa.SafeErase.Function.ResetForSale;

/// <summary>
/// ResetConfig.xml in the OEM folder: the scripts the push-button reset runs. The entry script of the erase module
/// (VelmeLio\reset.cmd) is registered at FactoryReset_AfterImageApply. A configuration of the manufacturer is kept
/// as ResetConfig.xml.oose-backup in the module folder, and its script at the same phase is called by oem-run.cmd,
/// which the entry script runs first.
/// </summary>
public static class ResetConfigFile
{
    public const string FileName = "ResetConfig.xml";

    public const string BackupFileName = FileName + ".oose-backup";

    public const string Phase = "FactoryReset_AfterImageApply";

    internal const string ManufacturerScriptName = "oem-run.cmd";

    private static string EntryPath => ResetForSaleStaging.ModuleFolderName + "\\" + ResetForSaleStaging.EntryScriptName;

    /// <summary>
    /// Registers the entry script, keeping the configuration of the manufacturer.
    /// </summary>
    public static void Register(string oemFolder)
    {
        var path = Path.Combine(oemFolder, FileName);
        var moduleFolder = Path.Combine(oemFolder, ResetForSaleStaging.ModuleFolderName);
        var backup = Path.Combine(moduleFolder, BackupFileName);
        Directory.CreateDirectory(moduleFolder);

        XDocument config;
        if (File.Exists(path))
        {
            config = XDocument.Load(path);
            if (!IsRegistered(config))
            {
                File.Copy(path, backup, true);
            }
        }
        else
        {
            config = new XDocument(new XElement("Reset"));
        }

        var manufacturerScript = ManufacturerScript(config)
            ?? (File.Exists(backup) ? ManufacturerScript(XDocument.Load(backup)) : null);
        var oemRun = Path.Combine(moduleFolder, ManufacturerScriptName);
        if (manufacturerScript is not null)
        {
            File.WriteAllText(oemRun, "@echo off\r\ncall \"%~dp0..\\" + manufacturerScript + "\"\r\n", Encoding.ASCII);
        }
        else if (File.Exists(oemRun))
        {
            File.Delete(oemRun);
        }

        config.Root.Elements("Run").Where(run => (string)run.Attribute("Phase") == Phase).Remove();
        config.Root.Add(new XElement("Run", new XAttribute("Phase", Phase),
            new XElement("Path", EntryPath),
            new XElement("Duration", 2)));
        config.Save(path);
    }

    /// <summary>
    /// Puts back the configuration of the manufacturer, or removes ResetConfig.xml when there was none.
    /// </summary>
    public static void Restore(string oemFolder)
    {
        var path = Path.Combine(oemFolder, FileName);
        var backup = Path.Combine(oemFolder, ResetForSaleStaging.ModuleFolderName, BackupFileName);
        if (File.Exists(backup))
        {
            File.Copy(backup, path, true);
            File.Delete(backup);
        }
        else if (IsRegistered(oemFolder))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Whether the entry script of the erase module is registered.
    /// </summary>
    public static bool IsRegistered(string oemFolder)
    {
        var path = Path.Combine(oemFolder, FileName);
        return File.Exists(path) && IsRegistered(XDocument.Load(path));
    }

    /// <summary>
    /// Whether the manufacturer has a script of its own at the phase of the entry script.
    /// </summary>
    public static bool HasManufacturerScript(string oemFolder)
    {
        var path = Path.Combine(oemFolder, FileName);
        var backup = Path.Combine(oemFolder, ResetForSaleStaging.ModuleFolderName, BackupFileName);
        return new[] { path, backup }.Any(file => File.Exists(file) && ManufacturerScript(XDocument.Load(file)) is not null);
    }

    private static bool IsRegistered(XDocument config) =>
        PhaseScripts(config).Any(script => string.Equals(script, EntryPath, StringComparison.OrdinalIgnoreCase));

    private static string? ManufacturerScript(XDocument config) =>
        PhaseScripts(config).FirstOrDefault(script => !string.Equals(script, EntryPath, StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<string> PhaseScripts(XDocument config) =>
        config.Root?.Elements("Run")
            .Where(run => (string)run.Attribute("Phase") == Phase)
            .Select(run => ((string)run.Element("Path"))?.Trim())
            .Where(script => !string.IsNullOrEmpty(script))
        ?? [];
}
