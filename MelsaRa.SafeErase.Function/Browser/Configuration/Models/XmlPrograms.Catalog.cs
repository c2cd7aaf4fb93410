using System;
using System.Linq;
using System.Xml.Serialization;
using MelsaRa.SafeErase.Function.Browser.Services;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.Models
{
    public partial class XmlPrograms
    {
        private static readonly Lazy<XmlPrograms> LoadedCatalog = new(TaskConversionService.LoadCatalog);

        /// <summary>
        /// The catalogue of this assembly, read once.
        /// </summary>
        [XmlIgnore]
        public static XmlPrograms Catalog => LoadedCatalog.Value;

        /// <summary>
        /// The program of the catalogue with this key, or null.
        /// </summary>
        public static XmlProgram? GetProgram(string key) =>
            string.IsNullOrEmpty(key)
                ? null
                : Catalog.Programs.FirstOrDefault(program => string.Equals(program.Key, key, StringComparison.OrdinalIgnoreCase));

    }
}
