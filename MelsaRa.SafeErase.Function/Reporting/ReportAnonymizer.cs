using System.Text.RegularExpressions;

using MelsaRa.SafeErase.Function.Reporting.Xml;

namespace MelsaRa.SafeErase.Function.Reporting
{
    /// <summary>
    /// Removes the path details a report carries from a copy of it.
    /// </summary>
    /// <remarks>
    /// Reports name the objects a run erased by their paths, which say what was on the machine. The anonymized copy keeps the drive
    /// letters and replaces every other path component.
    /// </remarks>
    public static class ReportAnonymizer
    {
        /// <summary>
        /// The placeholder a removed path component becomes.
        /// </summary>
        public const string Placeholder = "*";


        // A Windows path component: the folder names along it and the file name. The drive letter is kept.
        private static readonly Regex PathComponent = new(@"\\(?![A-Za-z]:(?:\\|$))[^\s\\:*?""<>|][^\\:*?""<>|\r\n\t]*", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches a "\*" followed by end, backslash, dot, colon or whitespace, e.g. in "C:\*\*\*".
        /// </summary>
        private static readonly Regex AnonymizedComponent = new(@"\\\*(?=$|[\\.:\s])", RegexOptions.Compiled | RegexOptions.CultureInvariant);


        /// <summary>
        /// Returns <paramref name="text"/> with each component of any path in it replaced by <see cref="Placeholder"/>.
        /// </summary>
        public static string Anonymize(string? text)
        {
            // Null and empty text come back unchanged, and so does text with no backslash, since
            // it holds no path.
            if (string.IsNullOrEmpty(text) || !text.Contains('\\'))
            {
                return text!;
            }

            // "C:\Users\a\f.txt" becomes "C:\*\*\*"; a component that is itself a drive letter, as
            // in "\D:\", is kept.
            return PathComponent.Replace(text, @"\" + Placeholder);
        }


        /// <summary>
        /// Whether <paramref name="text"/> holds a path component replaced by <see cref="Placeholder"/>.
        /// </summary>
        public static bool LooksAnonymized(string? text)
        {
            return !string.IsNullOrEmpty(text) && AnonymizedComponent.IsMatch(text);
        }


        /// <summary>
        /// Whether <paramref name="report"/> is an anonymized copy of one.
        /// </summary>
        /// <remarks>
        /// A report says so through <see cref="XmlReport.IsAnonymized"/>. Where that flag is not set, a copy is still
        /// recognized by the names of its deleted objects.
        /// </remarks>
        public static bool IsAnonymized(XmlReport? report)
        {
            if (report is null)
            {
                return false;
            }

            // The flag decides when set; the name scan below covers reports that lack it.
            if (report.IsAnonymized)
            {
                return true;
            }

            // Null task lists, tasks and entries are skipped, and the first name that looks
            // anonymized decides.
            foreach (XmlReportTask? task in report.XmlReportTask ?? [])
            {
                foreach (XmlReportDeletedObject? deleted in task?.XmlReportDeletedObject ?? [])
                {
                    if (LooksAnonymized(deleted?.ObjectName))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
