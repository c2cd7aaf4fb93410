/*
 * Builds a short newline-separated text payload from a run summary that must fit a UTF-8 byte
 * budget. Build puts together fixed head lines, one line per disk and the newest distinct error
 * lines. It retries with shorter disk models and fewer errors until the joined text fits, and
 * counts any errors it drops on an X=+ line. If nothing fits, it keeps only the head and
 * model-less disk lines and cuts trailing lines. Clean normalizes free text, and every number is
 * formatted with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MelsaRa.SafeErase.Function.Reporting;

/// <summary>
/// Encodes a <see cref="SupportRunInfo"/> as the compact support QR payload, for example:
///
/// QUALERIO-SI 1
/// P=QUALERIO 22.0.10100.0 Pro Win11|VM
/// T=2026-07-14T18:02:33 0:12:41
/// M=DoD 5220.22-M (E)
/// S=WARN 3
/// L=R
/// D0=SAMSUNG MZVLB1T0HALR-000AL|954GB|NVMe SSD|OK
/// D1=Virtual Disk|200GB|ATA HDD|ERR 0x80070005
/// E=1 0x80070005 Access denied
/// X=+4
///
/// Every line name is a fixed semantic (P/T/M/S/L/Dn/E/X) and the first line
/// carries the protocol header.
///
/// Build scales down until the payload fits the byte limit: model names shrink first,
/// then the oldest errors are left out and counted as +X; as a last resort trailing
/// disk lines are cut.
/// Serial numbers and WWNs never go on the label, and error messages are anonymized
/// via <see cref="ReportAnonymizer"/>.
/// </summary>
/// <seealso cref="SupportRunInfo"/>
public static class SupportQrPayload
{
    public const string Header = "QUALERIO-SI 1";

    public const int DefaultMaxBytes = 620;
    public const int MaxDisks = 12;
    public const int MaxErrors = 8;
    public const int MaxModelLength = 28;
    public const int MaxMessageLength = 90;

    public static string Build(SupportRunInfo info, int maxBytes = DefaultMaxBytes)
    {
        ArgumentNullException.ThrowIfNull(info);

        var head = BuildHead(info);
        var visibleErrors = LastDistinct(info.Errors, MaxErrors);
        // Counts errors that will never appear: the larger of the reported count and the list
        // size, minus those kept. Example: ErrorCount 11, 9 listed, 8 kept gives 3.
        var missingErrors = Math.Max(0, Math.Max(info.ErrorCount, info.Errors.Count) - visibleErrors.Count);
        // Rescue order: model names shrink first
        int[] modelLengths = [MaxModelLength, MaxDisks, 0];
        // The model length goes from 28, to 12 (the value of MaxDisks), to 0, which leaves the
        // model field empty.
        for (var mi = 0; mi < modelLengths.Length; mi++)
        {
            var disks = BuildDiskLines(info.Disks, modelLengths[mi]);
            // shown is how many of the oldest kept errors are skipped. When it equals the kept
            // count, no E lines remain.
            for (var shown = 0; shown <= visibleErrors.Count; shown++)
            {
                var listed = visibleErrors.Skip(shown).Select(FormatError);
                List<string> body = [.. head, .. disks, .. listed];
                // Example: 3 missing plus 2 skipped gives "X=+5".
                var notShown = missingErrors + shown;
                if (notShown > 0) body.Add("X=+" + notShown.ToString(CultureInfo.InvariantCulture));

                var candidate = string.Join('\n', body);
                // The budget is in UTF-8 bytes, not characters, because models and messages may
                // hold multibyte text.
                if (Encoding.UTF8.GetByteCount(candidate) <= maxBytes) return candidate;
            }
        }
        // At this point nothing fit, so the fallback has no error or X lines and no models.
        var scan = string.Join('\n', [.. head, .. BuildDiskLines(info.Disks, 0)]);

        return CutToBytes(scan, maxBytes);
    }

    private static List<string> BuildHead(SupportRunInfo info)
    {
        var product = string.Join(' ', new[] { info.Product, info.Version, info.Edition, info.Environment }
            .Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => Clean(part, 40)));
        return
        [
            Header,
            "P=" + product,
            "T=" + info.Start.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + " "
                 + FormatDuration(info.Duration),
            "M=" + Clean(info.Method, 24),
            "S=" + StatusText(info.Status) + " " + info.ErrorCount.ToString(CultureInfo.InvariantCulture),
            "L=" + info.Logs switch
            {
                SupportLogLocation.Target => "T",
                SupportLogLocation.RamDisk => "R",
                _ => "-"
            }
        ];
    }

    private static List<string> BuildDiskLines(IReadOnlyList<SupportDisk> disks, int modelLength)
    {
        var lines = new List<string>();
        // At most 12 disks are listed, in DiskId order, and the rest are counted on the D+ line
        // below.
        foreach (var disk in disks.OrderBy(d => d.DiskId).Take(MaxDisks))
        {
            // A '|' inside a model is replaced so it can't be read as a field separator.
            var model = modelLength > 0 && !string.IsNullOrWhiteSpace(disk.Model)
                ? Clean(disk.Model!, modelLength).Replace('|', '/')
                : string.Empty;
            var result = disk.Result switch
            {
                SupportDiskResult.Erased => "OK",
                SupportDiskResult.Failed => disk.ErrorCode != 0 ? "ERR " + FormatCode(disk.ErrorCode) : "ERR",
                _ => "-"
            };
            lines.Add($"D{disk.DiskId.ToString(CultureInfo.InvariantCulture)}={model}|{FormatSize(disk.Size)}"
                      + $"|{BusName(disk.StorageBusType)} {(disk.IsSsd ? "SSD" : "HDD")}|{result}");
        }
        if (disks.Count > MaxDisks)
        {
            lines.Add("D+=" + (disks.Count - MaxDisks).ToString(CultureInfo.InvariantCulture));
        }
        return lines;
    }

    private static List<SupportError> LastDistinct(IReadOnlyList<SupportError> errors, int count)
    {
        var result = new List<SupportError>();
        var seen = new HashSet<(int, uint, string)>();
        // Walks from the newest entry back and stops once count distinct entries are found.
        // Insert(0) puts them back in oldest-first order, so Skip in Build drops the oldest first.
        for (var i = errors.Count - 1; i >= 0 && result.Count < count; i--)
        {
            var error = errors[i];
            // Entries with neither a message nor a code carry nothing worth showing.
            if (string.IsNullOrWhiteSpace(error.Message) && error.Code == 0) continue;
            // The key maps every negative disk id to -1 and trims the message, so repeats that
            // differ only by surrounding whitespace count once.
            if (seen.Add((error.DiskId < 0 ? -1 : error.DiskId, error.Code, error.Message?.Trim())))
            {
                result.Insert(0, error);
            }
        }
        return result;
    }

    private static string FormatError(SupportError error)
    {
        var disk = error.DiskId >= 0 ? error.DiskId.ToString(CultureInfo.InvariantCulture) : "-";
        var code = error.Code == 0 ? "-" : FormatCode(error.Code);
        // TrimEnd removes the trailing space left when the message is empty, e.g. "E=- 0x5".
        return $"E={disk} {code} {Clean(ReportAnonymizer.Anonymize(error.Message) ?? string.Empty, MaxMessageLength)}".TrimEnd();
    }

    /// <summary>
    /// Uppercase hex without padding: 5 gives "0x5".
    /// </summary>
    private static string FormatCode(uint code) => "0x" + code.ToString("X", CultureInfo.InvariantCulture);

    private static string StatusText(SupportRunStatus status) => status switch
    {
        SupportRunStatus.Success => "OK",
        SupportRunStatus.Warnings => "WARN",
        SupportRunStatus.Errors => "ERR",
        _ => "ABORT"
    };

    /// <summary>
    /// Negative spans are clamped to zero. Hours are not wrapped at 24: 26 h 5 min 3 s gives
    /// "26:05:03".
    /// </summary>
    public static string FormatDuration(TimeSpan duration)
    {
        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }
        return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}",
            (long)duration.TotalHours, duration.Minutes, duration.Seconds);
    }

    /// <summary>
    /// Zero or negative sizes give "?". From 10 TB up the value is in TB with one decimal
    /// (12,345,000,000,000 gives 12.3TB). From 1 GB it is whole GB (954,000,000,000 gives 954GB).
    /// Smaller sizes are whole MB with at least 1, so 300,000 gives 1MB.
    /// </summary>
    public static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "?";
        if (bytes >= 10_000_000_000_000) return Math.Round(bytes / 1e12, 1).ToString(CultureInfo.InvariantCulture) + "TB";
        if (bytes >= 1_000_000_000) return Math.Round(bytes / 1e9).ToString(CultureInfo.InvariantCulture) + "GB";

        return Math.Max(1, Math.Round(bytes / 1e6)).ToString(CultureInfo.InvariantCulture) + "MB";
    }

    /// <summary>
    /// Non-positive values give "?" and values above 19 give "Bus" plus the number.
    /// </summary>
    public static string BusName(int storageBusType) => storageBusType switch
    {
        <= 0 => "?",
        1 => "SCSI",
        2 => "ATAPI",
        3 => "ATA",
        4 => "1394",
        5 => "SSA",
        6 => "FC",
        7 => "USB",
        8 => "RAID",
        9 => "iSCSI",
        10 => "SAS",
        11 => "SATA",
        12 => "SD",
        13 => "MMC",
        14 => "Virtual",
        15 => "VHD",
        16 => "Spaces",
        17 => "NVMe",
        18 => "SCM",
        19 => "UFS",
        _ => "Bus" + storageBusType.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Runs of whitespace and control characters become a single space, with none at either end.
    /// When maxLength is at least 3, the result never exceeds it. Example: a 30-character model
    /// with maxLength 12 keeps 9 characters, trims them and adds "...".
    /// </summary>
    private static string Clean(string text, int maxLength)
    {
        var sb = new StringBuilder(text.Length);
        var gap = false;

        foreach (var ch in text.Trim())
        {
            if (char.IsControl(ch) || char.IsWhiteSpace(ch))
            {
                gap = true;
                continue;
            }
            // sb.Length > 0 keeps a leading gap from turning into a space.
            if (gap && sb.Length > 0) sb.Append(' ');
            gap = false;
            sb.Append(ch);
        }
        var result = sb.ToString();

        return result.Length <= maxLength ? result : result[..Math.Max(0, maxLength - 3)].TrimEnd() + "...";
    }

    private static string CutToBytes(string text, int maxBytes)
    {
        while (Encoding.UTF8.GetByteCount(text) > maxBytes)
        {
            // Drops the last line each pass. A cut at or before index 0 means only one line is
            // left.
            var cut = text.LastIndexOf('\n');
            if (cut <= 0)
            {
                // Falls back to the bare header, or an empty string if even that is over the
                // budget.
                return Header.Length <= maxBytes ? Header : string.Empty;
            }
            text = text[..cut];
        }
        return text;
    }
}
