using System;
using System.Collections.Generic;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;

namespace MelsaRa.SafeErase.Function.Tasks
{
    /// <summary>
    /// A task of a program of the catalogue (a browser's history, cookies, cache ...), made by TaskConversionService.
    /// </summary>
    [Serializable]
    public class DeleteInternetFilesTask : BaseTask
    {
        /// <summary>
        /// The key of the program in the catalogue.
        /// </summary>
        public string ProgramKey { get; set; }

        public string AdditionalConfigFile { get; set; }

        public string ProgramInstallationFolder { get; set; }

        public string UninstallRegistryName { get; set; }

        public string UninstallRegistryPublisher { get; set; }

        public XmlProgram CatalogProgram { get; set; }

        public XmlTask CatalogTask { get; set; }

        public IgnoreID IgnoreId { get; set; }

        public XmlPrivacyCategory PrivacyCategory { get; set; }

        public bool InstalledProgramMajorVersionIsSupported { get; set; }

        public bool OnlyShowIfInstalled { get; set; }

        public bool AllDeletableObjectsContainedOnSameDisk { get; set; }

        public Version? InstalledVersion { get; set; }

        /// <summary>
        /// The processes of the program, which keep its files open while it runs.
        /// </summary>
        public List<string> ProcessNames { get; set; } = [];
    }
}
