using System.Globalization;

namespace MelsaRa.Shared.Lib.Base.Storage
{
    /// <summary>
    /// S3 storage classes, and the restore rules that go with the archival ones.
    /// </summary>
    public static class StorageClasses
    {
        public const string Standard = "STANDARD";
        public const string StandardIa = "STANDARD_IA";
        public const string OneZoneIa = "ONEZONE_IA";
        public const string IntelligentTiering = "INTELLIGENT_TIERING";
        public const string GlacierInstantRetrieval = "GLACIER_IR";
        public const string Glacier = "GLACIER";
        public const string DeepArchive = "DEEP_ARCHIVE";
        public const string ArchiveAccess = "ARCHIVE_ACCESS";
        public const string DeepArchiveAccess = "DEEP_ARCHIVE_ACCESS";

        /// <summary>Classes a copy can be uploaded directly into.</summary>
        public static IReadOnlyList<string> ForUpload { get; } = new[]
        {
            Standard, IntelligentTiering, StandardIa, OneZoneIa, GlacierInstantRetrieval, Glacier, DeepArchive
        };

        /// <summary>
        /// True when objects in this class or archive state must be restored before they
        /// can be read or copied.
        /// Standard - including Standard-IA, One Zone-IA and Glacier Instant Retrieval,
        /// which stay online - is not archival.
        /// </summary>
        public static bool IsArchival(string storageClass, string archiveStatus = null)
        {
            return Is(storageClass, Glacier) ||
                   Is(storageClass, DeepArchive) ||
                   Is(archiveStatus, ArchiveAccess) ||
                   Is(archiveStatus, DeepArchiveAccess);
        }

        /// <summary>True for a storage class that is anything other than Standard.</summary>
        public static bool IsNonStandard(string storageClass)
        {
            return !string.IsNullOrEmpty(storageClass) && !Is(storageClass, Standard);
        }

        /// <summary>
        /// Minimum days an object is billed for once it is deleted, moved to another
        /// storage class, or restored. Zero means there is no minimum.
        /// </summary>
        public static int MinimumStorageDays(string storageClass)
        {
            return Is(storageClass, DeepArchive)
                ? 180
                : Is(storageClass, Glacier) || Is(storageClass, GlacierInstantRetrieval)
                    ? 90
                    : Is(storageClass, StandardIa) || Is(storageClass, OneZoneIa)
                        ? 30
                        : 0;
        }

        /// <summary>Restore tiers, cheapest last, valid for <paramref name="storageClass"/>.</summary>
        public static IReadOnlyList<RestoreTier> TiersFor(string storageClass, string archiveStatus = null)
        {
            if (Is(storageClass, Glacier) && string.IsNullOrEmpty(archiveStatus))
            {
                return new[] { RestoreTier.Expedited, RestoreTier.Standard, RestoreTier.Bulk };
            }
            // Deep Archive does not expose Expedited.
            return new[] { RestoreTier.Standard, RestoreTier.Bulk };
        }

        /// <summary>
        /// Parses <c>x-amz-restore</c>, e.g.
        /// <c>ongoing-request="true"</c> or
        /// <c>ongoing-request="false", expiry-date="Fri, 23 Dec 2012 00:00:00 GMT"</c>.
        /// </summary>
        public static (bool? Ongoing, DateTime? ExpiresUtc) ParseRestoreHeader(string header)
        {
            if (string.IsNullOrWhiteSpace(header))
            {
                return (null, null);
            }

            bool? ongoing = null;
            DateTime? expires = null;

            var ongoingValue = ValueOf(header, "ongoing-request");
            if (ongoingValue != null)
            {
                ongoing = string.Equals(ongoingValue, "true", StringComparison.OrdinalIgnoreCase);
            }

            var expiryValue = ValueOf(header, "expiry-date");
            if (expiryValue != null && DateTime.TryParse(
                    expiryValue,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var parsed))
            {
                expires = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            }

            return (ongoing, expires);
        }

        private static string ValueOf(string header, string name)
        {
            var index = header.IndexOf(name + "=\"", StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return null;
            }
            var start = index + name.Length + 2;
            var end = header.IndexOf('"', start);
            return end < 0 ? null : header.Substring(start, end - start);
        }

        private static bool Is(string value, string expected)
        {
            return string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}
