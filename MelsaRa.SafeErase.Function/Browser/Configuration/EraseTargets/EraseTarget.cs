using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets
{
    /// <summary>
    /// Base class of everything a task can erase: files, folders, disks, partitions and registry keys.
    /// The catalogue (SupportedPrograms_v2.xml) names them in its namespace.
    /// </summary>
    [XmlType(Namespace = "http://tempuri.org/XmlPrograms.xsd")]
    public abstract class EraseTarget
    {
        /// <summary>
        /// Parameterless constructor for XML serialization.
        /// </summary>
        protected EraseTarget() { }

        protected EraseTarget(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Path of the target: a file or folder path, a volume, a registry key.
        /// </summary>
        [XmlElement("Path")]
        public string Path { get; set; } = string.Empty;

        /// <summary>
        /// Size in bytes, as far as it is known.
        /// </summary>
        [XmlElement("Size")]
        public long Size { get; set; }

        [XmlElement("ReadableSizeString")]
        public string ReadableSizeString { get; set; }

        [XmlElement("Comment")]
        public string Comment { get; set; }

        /// <summary>
        /// A disabled target is shown but not erased.
        /// </summary>
        [XmlElement("IsDisabled")]
        public bool IsDisabled { get; set; }

        [XmlIgnore]
        public virtual string TargetType => GetType().Name;

        [XmlIgnore]
        public virtual string DisplayName => Path;

        [XmlIgnore]
        public virtual bool Exists => !string.IsNullOrEmpty(Path);

        /// <summary>
        /// Compares two targets of the same runtime type; by default by path, ignoring case.
        /// </summary>
        protected virtual bool EqualsCore(EraseTarget other) =>
            string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) =>
            obj is EraseTarget other && (ReferenceEquals(this, other) || (other.GetType() == GetType() && EqualsCore(other)));

        public override int GetHashCode() => HashCode.Combine(GetType(), Path?.ToUpperInvariant());

        public override string ToString() => DisplayName;

        /// <summary>
        /// The paths of the targets of the given types, each once, in the form the erase engine takes them:
        /// a folder that stays (PreserveRoot) hands on its content instead of itself.
        /// </summary>
        public static string[] CreateListForSafeEraseEngine(IEnumerable<EraseTarget> targets, params Type[] types)
        {
            return (targets ?? [])
                .Where(target => target is not null && !target.IsDisabled && !string.IsNullOrEmpty(target.Path)
                                 && (types.Length == 0 || types.Any(type => type.IsInstanceOfType(target))))
                .SelectMany(target => target is FolderTarget { PreserveRoot: true }
                    ? Directory.Exists(target.Path) ? Directory.GetFileSystemEntries(target.Path) : []
                    : [target.Path])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
