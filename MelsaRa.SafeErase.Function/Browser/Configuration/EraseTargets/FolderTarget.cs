using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets
{
    /// <summary>
    /// Erase target for a folder and, by default, its subfolders.
    /// </summary>
    [XmlType(Namespace = "http://tempuri.org/XmlPrograms.xsd")]
    public class FolderTarget : EraseTarget
    {
        /// <summary>
        /// Parameterless constructor for XML serialization.
        /// </summary>
        public FolderTarget() { }

        /// <param name="path">The folder.</param>
        /// <param name="preserveRoot">Whether the folder itself stays and only its content is erased (the TEMP folders).</param>
        public FolderTarget(string path, bool preserveRoot) : base(path)
        {
            PreserveRoot = preserveRoot;
        }

        [XmlElement("IncludeSubfolders")]
        public bool IncludeSubfolders { get; set; } = true;

        [XmlElement("PreserveRoot")]
        public bool PreserveRoot { get; set; }

        [XmlElement("IsReparsePoint")]
        public bool IsReparsePoint { get; set; }

        [XmlElement("ExcludeSubfolder")]
        public List<string> ExcludeSubfolders { get; set; } = [];

        [XmlIgnore]
        public override string TargetType => "Folder";

        [XmlIgnore]
        public override bool Exists => Directory.Exists(Path);
    }
}
