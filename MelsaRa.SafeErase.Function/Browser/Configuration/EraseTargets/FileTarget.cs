using System;
using System.IO;
using System.Xml.Serialization;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets
{
    /// <summary>
    /// Erase target for a single file.
    /// </summary>
    [XmlType(Namespace = "http://tempuri.org/XmlPrograms.xsd")]
    public class FileTarget : EraseTarget
    {
        /// <summary>
        /// Parameterless constructor for XML serialization.
        /// </summary>
        public FileTarget() { }

        public FileTarget(string path, long size) : base(path)
        {
            Size = size;
        }

        [XmlIgnore]
        public override string TargetType => "File";

        [XmlIgnore]
        public override bool Exists => File.Exists(Path);
    }
}
