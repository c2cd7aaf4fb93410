using System;
using System.Xml.Serialization;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets
{
    /// <summary>
    /// Erase target for registry keys and values.
    /// </summary>
    [XmlType(Namespace = "http://tempuri.org/XmlPrograms.xsd")]
    public class RegistryTarget : EraseTarget
    {
        /// <summary>
        /// Registry key path (alias of Path for registry targets).
        /// </summary>
        [XmlElement("KeyPath")]
        public string KeyPath
        {
            // KeyPath has no storage of its own. Setting either KeyPath or Path changes both, and
            // XML deserialization fills Path through this setter.
            get => Path;
            set => Path = value;
        }

        /// <summary>
        /// Gets the target type.
        /// </summary>
        [XmlIgnore]
        public override string TargetType => "Registry";

        /// <summary>
        /// Gets whether the registry key exists.
        /// </summary>
        [XmlIgnore]
        public override bool Exists => true; // assume exists if discovered

        /// <summary>
        /// Parameterless constructor for XML serialization.
        /// </summary>
        public RegistryTarget() { }

        /// <summary>
        /// Initializes a new registry target.
        /// </summary>
        /// <param name="keyPath">Registry key path.</param>
        public RegistryTarget(string keyPath) : base(keyPath) { }

        protected override bool EqualsCore(EraseTarget other)
        {
            var otherTarget = (RegistryTarget)other;
            // Key paths compare ignoring case, so "HKLM\Software" equals "HKLM\SOFTWARE".
            return string.Equals(Path, otherTarget.Path, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Upper-casing Path keeps equal targets at equal hashes under the case-insensitive
        /// comparison.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(GetType(), Path.ToUpperInvariant());
    }
}
