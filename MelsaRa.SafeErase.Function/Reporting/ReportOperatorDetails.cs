using Microsoft.Win32;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Reporting
{
    /// <summary>
    /// The operator details that go into reports and erasure records: who erased, in which role and organization, where, and how to
    /// reach them.
    /// </summary>
    public sealed record ReportOperatorDetails(string Name, string Title, string Organization, string Location, string Contact)
    {
        /// <summary>The value names under the settings key of the user profile.</summary>
        private const string OperatorKeyName = "Operator";

        /// <summary>
        /// The operator details set up on this computer, from the settings of the user profile (HKCU\Software\...\Settings\Operator).
        /// </summary>
        /// <exception cref="System.Security.SecurityException">The profile cannot be read.</exception>
        public static ReportOperatorDetails Current()
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                $"Software\\{Constants.PublisherRegistryPath}\\{Constants.MajorAssemblyVersion}\\Settings\\{OperatorKeyName}", false);

            return new ReportOperatorDetails(
                Read(key, nameof(Name)),
                Read(key, nameof(Title)),
                Read(key, nameof(Organization)),
                Read(key, nameof(Location)),
                Read(key, nameof(Contact)));
        }

        /// <summary>The operator block of a record; an anonymized record names nobody.</summary>
        /// <param name="account">The account the erasure ran under.</param>
        /// <param name="anonymized">Whether the record is anonymized.</param>
        public RecordOperator ToRecordOperator(string account, bool anonymized = false)
        {
            if (anonymized)
            {
                return new RecordOperator();
            }

            return new RecordOperator
            {
                Account = string.IsNullOrWhiteSpace(account) ? null : account,
                Name = Name,
                Title = Title,
                Organization = Organization,
                Location = Location,
                Contact = Contact
            };
        }

        private static string Read(RegistryKey? key, string name)
        {
            return key?.GetValue(name) is string value && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
        }
    }
}
