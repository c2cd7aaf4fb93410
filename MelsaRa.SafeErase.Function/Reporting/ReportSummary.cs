using System.Collections.Concurrent;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.Function.Reporting
{
    /// <summary>
    /// The facts about a report the history list shows, read out of its body where the header does not hold them.
    /// </summary>
    public sealed class ReportSummary
    {
        private const string AnalysisMethod = "Analysis";

        private static readonly XmlReaderSettings ReaderSettings = new()
        {
            // Reports are local but still parsed: refuse anything that could expand, and skip what the summary does not need.
            DtdProcessing = DtdProcessing.Prohibit,

            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            IgnoreWhitespace = true,
        };

        private static readonly ConcurrentDictionary<string, (long Size, DateTime Modified, ReportSummary Summary)> Cache = new(StringComparer.OrdinalIgnoreCase);


        /// <summary>
        /// The file's name, including its extension.
        /// </summary>
        public required string FileName { get; init; }


        /// <summary>
        /// When the report was created.
        /// </summary>
        public DateTime CreationDate { get; init; }


        /// <summary>
        /// The kind of run the report records.
        /// </summary>
        public ReportKind Kind { get; init; }


        /// <summary>
        /// How the run ended.
        /// </summary>
        public XmlReportStatus Status { get; init; }


        /// <summary>
        /// The tasks the run was made of, without repeats and in the order they ran.
        /// </summary>
        public IReadOnlyList<string> TaskNames { get; init; } = [];


        /// <summary>
        /// How many objects the run handled; zero when neither the header nor the body says.
        /// </summary>
        public int ItemCount { get; init; }


        /// <summary>
        /// How long the run took, or nothing when either end of it is unknown or they do not form an interval.
        /// </summary>
        public TimeSpan? Duration { get; init; }


        /// <summary>
        /// The overwrite method the report says it used, as written in the report; nothing for an analysis, which overwrites nothing.
        /// </summary>
        public string? Method { get; init; }


        /// <summary>
        /// The summary of <paramref name="report"/>, read from its file.
        /// </summary>
        /// <remarks>
        /// When the header already holds the item count and the task names, the body is read only up to the first task. The answer is
        /// remembered for as long as the file's size and modification time stay the same, which keeps the history list cheap.
        /// </remarks>
        public static ReportSummary FromReport(XmlReportLite report)
        {
            long size = 0L;

            DateTime modified = default;

            try
            {
                var info = new FileInfo(report.FileName);

                size = info.Length;

                modified = info.LastWriteTimeUtc;

                if (Cache.TryGetValue(report.FileName, out var cached) && cached.Size == size && cached.Modified == modified)
                {
                    return cached.Summary;
                }
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
            }

            bool headerHasTasks = report.ItemCount is not null && report.XmlReportTasks.Any(name => !string.IsNullOrWhiteSpace(name));

            ReportContent? content = null;

            try
            {
                using var stream = new StreamReader(report.FileName, detectEncodingFromByteOrderMarks: true);

                using XmlReader reader = XmlReader.Create(stream, ReaderSettings);

                content = ReportContent.Read(reader, stopAtFirstTask: headerHasTasks);
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
            }

            var summary = Create(report.FileName, report.CreationDate, report.ReportStatus, report.IsAnalyse, report.IsClean, report.XmlReportTasks, content, report.ItemCount);

            // Cached only when the body was read, so a failed read is tried again next time.
            if (content is not null)
            {
                Cache[report.FileName] = (size, modified, summary);
            }

            return summary;
        }


        /// <summary>
        /// Gathers what the history list shows about a report, including what only its body records.
        /// </summary>
        public static ReportSummary Create(string fileName, DateTime creationDate, XmlReportStatus status, bool isAnalysis, bool isClean, IEnumerable<string> taskNames, XDocument? document)
        {
            ReportContent? content = null;

            if (document is not null)
            {
                using XmlReader reader = document.CreateReader();

                content = ReportContent.Read(reader, stopAtFirstTask: false);
            }

            return Create(fileName, creationDate, status, isAnalysis, isClean, taskNames, content, itemCount: null);
        }


        private static ReportSummary Create(string fileName, DateTime creationDate, XmlReportStatus status, bool isAnalysis, bool isClean, IEnumerable<string> taskNames, ReportContent? content, int? itemCount)
        {
            bool isAnalyserReport = content?.IsAnalyserReport == true;

            // An analysis overwrites nothing, so it has no method to show.
            string? method = content?.Method;

            if (isAnalysis || isAnalyserReport || method == AnalysisMethod)
            {
                method = null;
            }

            var names = taskNames.Select(name => name.Trim()).Where(name => name.Length > 0).Distinct().ToList();

            if (names.Count == 0 && content is not null)
            {
                names = content.TaskNames.Distinct().ToList();
            }

            return new ReportSummary
            {
                FileName = fileName,
                CreationDate = creationDate,
                Kind = isAnalysis || isAnalyserReport ? ReportKind.Analysis : isClean ? ReportKind.UnusedSpace : ReportKind.Erasure,
                Status = status,
                TaskNames = names,
                ItemCount = itemCount ?? content?.ItemCount ?? 0,
                Duration = ParseDuration(content?.StartTime, content?.EndTime),
                Method = string.IsNullOrWhiteSpace(method) ? null : method.Trim(),
            };
        }


        /// <summary>
        /// Ends minus starts, when both were written and they form an interval; nothing otherwise.
        /// </summary>
        public static TimeSpan? ParseDuration(string? start, string? end)
        {
            if (!TryParseTime(start, out var begin) || !TryParseTime(end, out var stop))
            {
                return null;
            }

            var elapsed = stop - begin;

            // A clock set back between the two, or a file edited to say so, is unknown rather than negative.
            return elapsed >= TimeSpan.Zero ? elapsed : null;
        }


        private static bool TryParseTime(string? text, out DateTime time)
        {
            time = default;

            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Reports write yyyy-MM-dd HH:mm:ss; the current and the invariant culture are the fallbacks.
            return DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time)
                || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out time)
                || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
        }


        /// <summary>
        /// What the summary reads out of a report's body.
        /// </summary>
        /// <remarks>
        /// <see cref="Read"/> stops at the first task when asked to, so a report whose header already holds its tasks is not read to the end.
        /// </remarks>
        private sealed class ReportContent
        {
            public bool IsAnalyserReport { get; private set; }

            public string? Method { get; private set; }

            public string? StartTime { get; private set; }

            public string? EndTime { get; private set; }

            public int ItemCount { get; private set; }

            public List<string> TaskNames { get; } = [];


            public static ReportContent Read(XmlReader reader, bool stopAtFirstTask)
            {
                var content = new ReportContent();

                if (reader.MoveToContent() != XmlNodeType.Element)
                {
                    return content;
                }

                content.IsAnalyserReport = reader.LocalName == "XmlAnalyserReport";

                string taskElement = content.IsAnalyserReport ? "XmlAnalyserReportTask" : "XmlReportTask";

                ReadChildren(reader, () =>
                {
                    switch (reader.LocalName)
                    {
                        case "DeleteMethod": content.Method ??= ReadText(reader); break;
                        case "StartTime":    content.StartTime ??= ReadText(reader); break;
                        case "EndTime":      content.EndTime ??= ReadText(reader); break;

                        case var _ when reader.LocalName == taskElement:
                        {
                            if (stopAtFirstTask)
                            {
                                return false;
                            }

                            content.ReadTask(reader);

                            break;
                        }

                        default: reader.Skip(); break;
                    }

                    return true;
                });

                return content;
            }


            private void ReadTask(XmlReader reader)
            {
                string? name = null;

                ReadChildren(reader, () =>
                {
                    if (reader.LocalName == "Name")
                    {
                        string text = ReadText(reader);

                        name ??= text;
                    }
                    else if (IsAnalyserReport && reader.LocalName == "XMLAnalyserReportObject")
                    {
                        ItemCount++;
                        reader.Skip();
                    }
                    else if (!IsAnalyserReport && reader.LocalName == "XmlReportDeletedObject")
                    {
                        // Only deleted objects that carry a name are counted.
                        if (!string.IsNullOrEmpty(ReadChildText(reader, "ObjectName")))
                        {
                            ItemCount++;
                        }
                    }
                    else
                    {
                        reader.Skip();
                    }

                    return true;
                });

                if (!string.IsNullOrEmpty(name))
                {
                    TaskNames.Add(name);
                }
            }


            private static string? ReadChildText(XmlReader reader, string childName)
            {
                string? text = null;

                ReadChildren(reader, () =>
                {
                    if (text is null && reader.LocalName == childName)
                    {
                        text = ReadText(reader);
                    }
                    else
                    {
                        reader.Skip();
                    }

                    return true;
                });

                return text;
            }


            /// <summary>
            /// Visits the element's direct child elements, one at a time, until there are none left or <paramref name="onChild"/> decides against reading.
            /// </summary>
            private static void ReadChildren(XmlReader reader, Func<bool> onChild)
            {
                if (reader.IsEmptyElement)
                {
                    reader.Read();

                    return;
                }

                int parentDepth = reader.Depth;

                reader.Read();

                while (!reader.EOF && reader.Depth > parentDepth)
                {
                    // Anything that is not an element is passed over; a handler moves past its whole element.
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        reader.Read();

                        continue;
                    }

                    if (!onChild())
                    {
                        return;
                    }
                }

                // Move past the parent's end element.
                if (!reader.EOF)
                {
                    reader.Read();
                }
            }


            private static string? ReadText(XmlReader reader)
            {
                return ((XElement)XNode.ReadFrom(reader)).Value;
            }
        }
    }
}
