using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.Models
{
    /// <summary>
    /// The catalogue of supported programs (SupportedPrograms_v2.xml, an embedded resource of this assembly):
    /// per program where it keeps its data and which tasks erase it.
    /// </summary>
    [XmlRoot("XmlPrograms", Namespace = Namespace)]
    [XmlType(Namespace = Namespace)]
    public partial class XmlPrograms
    {
        public const string Namespace = "http://tempuri.org/XmlPrograms.xsd";

        [XmlElement("Program")]
        public List<XmlProgram> Programs { get; set; } = [];

        /// <summary>
        /// The tags of the catalogue paths that stand for a folder of the current user.
        /// </summary>
        [XmlIgnore]
        public static IReadOnlyDictionary<string, string> BasicKnownXmlTags { get; } = new Dictionary<string, string>
        {
            { "%APPDATA%", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) },
            { "%LOCALAPPDATA%", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) },
            { "%USERPROFILE%", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) },
        };
    }

    /// <summary>
    /// One program of the catalogue.
    /// </summary>
    [XmlType(Namespace = XmlPrograms.Namespace)]
    public class XmlProgram
    {
        /// <summary>
        /// The internal key of the program (e.g. "edge").
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// The name shown; the reader replaces it with the name and version it found installed.
        /// </summary>
        public string Name { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// The executable, several separated by ';'.
        /// </summary>
        public string ExecutableName { get; set; } = string.Empty;

        /// <summary>
        /// The processes of the program, separated by ';'.
        /// </summary>
        public string ProcessName { get; set; } = string.Empty;

        public string UninstallRegistryName { get; set; }

        public string UninstallRegistryPublisher { get; set; }

        public string AdditionalConfigFile { get; set; }

        [XmlIgnore]
        public IEnumerable<string> ExecutableNames =>
            ExecutableName.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>
        /// The data folders of the program (%BROWSERDATA%).
        /// </summary>
        [XmlElement("DataFolder")]
        public List<string> DataFolders { get; set; } = [];

        public MajorVersionRange SupportedMajorVersions { get; set; } = new();

        public bool OnlyShowIfInstalled { get; set; }

        public XmlProfileLayout ProfileLayout { get; set; }

        [XmlArray("Tasks")]
        [XmlArrayItem("Task")]
        public List<XmlTask> Tasks { get; set; } = [];
    }

    /// <summary>
    /// One task of a program of the catalogue.
    /// </summary>
    [XmlType(Namespace = XmlPrograms.Namespace)]
    public class XmlTask
    {
        /// <summary>
        /// The task's Guid.
        /// </summary>
        public string Id { get; set; }

        public XmlLanguageText Name { get; set; }

        public XmlLanguageText NameForAnalyser { get; set; }

        public XmlLanguageText Description { get; set; }

        /// <summary>
        /// A number of BaseTask.IgnoreID.
        /// </summary>
        public int IgnoreId { get; set; }

        public XmlPrivacyCategory PrivacyCategory { get; set; }

        public XmlInternetFileType InternetFileType { get; set; }

        [XmlArray("EraseTargets")]
        [XmlArrayItem("File", typeof(FileTarget))]
        [XmlArrayItem("Folder", typeof(FolderTarget))]
        [XmlArrayItem("Disk", typeof(DiskTarget))]
        [XmlArrayItem("Partition", typeof(PartitionTarget))]
        [XmlArrayItem("Registry", typeof(RegistryTarget))]
        public List<EraseTarget> EraseTargets { get; set; } = [];

        [XmlArray("SqLiteToModify")]
        [XmlArrayItem("Database")]
        public List<XmlSqLiteToModifyObject> SqLiteToModify { get; set; }
    }

    /// <summary>
    /// A text of the catalogue in each UI language, one property per two-letter language code;
    /// a language without its own text shows the English one.
    /// </summary>
    [XmlType(Namespace = XmlPrograms.Namespace)]
    public class XmlLanguageText
    {
        private string _de, _fr, _es, _it, _nl, _pt;

        public string en { get; set; }

        public string de { get => _de ?? en; set => _de = value; }

        public string fr { get => _fr ?? en; set => _fr = value; }

        public string es { get => _es ?? en; set => _es = value; }

        public string it { get => _it ?? en; set => _it = value; }

        public string nl { get => _nl ?? en; set => _nl = value; }

        public string pt { get => _pt ?? en; set => _pt = value; }

        public override string ToString() => en;
    }

    /// <summary>
    /// A SQLite database of a program and the script that cleans it.
    /// </summary>
    [XmlType(Namespace = XmlPrograms.Namespace)]
    public class XmlSqLiteToModifyObject
    {
        public string Path { get; set; }

        public string Script { get; set; }

        /// <summary>
        /// Values of the script's parameters (@name), set for generated scripts.
        /// </summary>
        [XmlIgnore]
        public IReadOnlyDictionary<string, object?>? Parameters { get; set; }
    }

    /// <summary>
    /// The major versions of a program the catalogue supports, both ends included.
    /// </summary>
    [XmlType(Namespace = XmlPrograms.Namespace)]
    public class MajorVersionRange
    {
        [XmlAttribute("Min")]
        public int Min { get; set; }

        [XmlAttribute("Max")]
        public int Max { get; set; } = int.MaxValue;

        public bool Contains(Version version) =>
            version is not null && version.Major >= Min && version.Major <= Max;
    }

    public enum XmlDiskType
    {
        Unknown,
        HDD,
        SSD,
        FLOPPY
    }

    public enum XmlBusType
    {
        ebtUnknown,
        ebtLegacy,
        ebtBusTypeUsb,
        ebtBusTypeSd,
        ebtBusTypeMmc,
        ebtBusTypeFileBackedVirtual
    }

    public enum XmlFileSystemObjectType
    {
        Unknown,
        File,
        Folder,
        Disk,
        Region,
        Registry
    }

    public enum XmlInternetFileType
    {
        Other,
        Cookies,
        History,
        Cache,
        Passwords,
        FormData,
        Downloads,
        Session
    }

    public enum XmlPrivacyCategory
    {
        None,
        History,
        Cookies,
        Cache,
        Passwords,
        FormData,
        Downloads,
        Session
    }

    public enum XmlProfileLayout
    {
        Chromium,
        Opera
    }
}
