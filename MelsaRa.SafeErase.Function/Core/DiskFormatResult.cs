/*
 * Records how the format step after an erase ended and turns it into one localized report line.
 * Results are built only through Formatted or Failed. Both copy the plan's style name and
 * filesystem string, so the report shows them as text, not as enum values.
 */
namespace MelsaRa.SafeErase.Function.Core
{
    public sealed class DiskFormatResult
    {
        public DiskFormatOutcome Outcome { get; set; }
        public string PartitionStyle { get; set; } = string.Empty;
        public string FileSystem { get; set; } = string.Empty;
        public string? DriveLetter { get; set; }
        public string? Error { get; set; }

        public static DiskFormatResult Formatted(DiskFormatPlan plan, char? driveLetter)
        {
            return new DiskFormatResult
            {
                Outcome = DiskFormatOutcome.Formatted,
                PartitionStyle = plan.PartitionStyleName,
                FileSystem = plan.FileSystem,
                DriveLetter = char.IsAsciiLetter(driveLetter ?? '\0') ? $"{char.ToUpperInvariant(driveLetter!.Value)}:" : null,
            };
        }

        public static DiskFormatResult Failed(DiskFormatPlan plan, string error)
        {
            return new DiskFormatResult
            {
                Outcome = DiskFormatOutcome.Failed,
                PartitionStyle = plan.PartitionStyleName,
                FileSystem = plan.FileSystem,
                Error = error,
            };
        }

        public string ToReportText()
        {
            switch (this.Outcome)
            {
                case DiskFormatOutcome.Formatted:
                    // A null or empty letter selects the shorter message, which names no drive.
                    return string.IsNullOrEmpty(this.DriveLetter)
                        ? string.Format(Resources.Properties.Strings.DiskFormatted, this.PartitionStyle, this.FileSystem)
                        : string.Format(Resources.Properties.Strings.DiskFormattedAsDrive, this.PartitionStyle, this.FileSystem, this.DriveLetter);

                case DiskFormatOutcome.Failed:
                    return string.Format(Resources.Properties.Strings.DiskFormatFailed, this.Error);

                // Any other outcome value produces empty text.
                default:
                    return string.Empty;
            }
        }
    }
}
