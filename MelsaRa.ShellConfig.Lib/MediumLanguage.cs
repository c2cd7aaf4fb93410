using System;
using System.IO;
using Microsoft.Win32;

namespace MelsaRa.ShellConfig.Lib
{
    /// <summary>
    /// The language the BlueCon medium was created with.
    /// </summary>
    public static class MediumLanguage
    {
        private const string BlueConFolder = @"x:\Program Files\OOBC";
        private const string BlueConKey = @"SOFTWARE\O&O\O&O BlueCon";

        /// <summary>
        /// The language code stored in the BlueCon medium's registry key (value "Language"), or null outside
        /// a BlueCon image or when the medium names none.
        /// </summary>
        public static string? Read()
        {
            if (!Directory.Exists(BlueConFolder))
            {
                return null;
            }

            try
            {
                using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(BlueConKey);
                string? language = (key?.GetValue("Language") as string)?.Trim();
                return string.IsNullOrEmpty(language) ? null : language;
            }
            catch (Exception ex)
            {
                Diagnostics.Report(Diagnostics.Severity.Warning, nameof(MediumLanguage), "The language of the BlueCon medium could not be read", ex);
                return null;
            }
        }
    }
}
