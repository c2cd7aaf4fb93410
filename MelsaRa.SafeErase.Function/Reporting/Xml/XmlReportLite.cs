using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Reporting.Xml
{
	public class XmlReportLite
	{
		/// <summary>Signature verdict of the report.</summary>
		public ReportSignatureState SignatureState { get; set; }
		public DateTime CreationDate;
		public bool IsAnalyse;
		public bool IsClean;
		public XmlReportStatus ReportStatus;
		public Collection<string> XmlReportTasks;
		/// <summary>
		/// Gets the erasure record that belongs to this report - the .oose envelope of a
		/// signed report, or the legacy .json file otherwise.
		/// </summary>
		public string ErasureRecordFileName
		{
			get
			{
				var envelope = Path.ChangeExtension(FileName, ".oose");
				return File.Exists(envelope) ? envelope : Path.ChangeExtension(FileName, ".json");
			}
		}

		/// <summary>
		/// Gets all erasure record files that may belong to this report (both supported extensions).
		/// </summary>
		public IEnumerable<string> ErasureRecordFiles
			=> new[] { ".oose", ".json" }.Select(extension => Path.ChangeExtension(FileName, extension));

		/// <summary>
		/// Reads the record id of this report's erasure record, or null when there is no record or it
		/// cannot be read - only used to delete the record along with the report.
		/// </summary>
		private Guid? ReadRecordId()
		{
			try
			{
				var recordPath = ReportVerification.FindRecord(FileName);
				return recordPath != null
					? ErasureRecordVerifier.Verify(File.ReadAllBytes(recordPath)).Record?.RecordId
					: null;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				CommonUtilities.LogException(ex);
				return null;
			}
		}

		/// <summary>Gets or sets the path to the report XML file.</summary>
		public string FileName = string.Empty;
		private const int MetaDataTailLength = 65536;

		/// <summary>Number of report items read from the report metadata, or null when it is not present.</summary>
		public int? ItemCount;

		private XmlReportLite()
		{
			ReportStatus = XmlReportStatus.Success;
			XmlReportTasks = [];
		}
		/// <summary>
		/// Securely wipes the report and its erasure records; returns false when a file still exists afterwards.
		/// </summary>
		public bool SecureDeleteReport(MelsaRa.SafeErase.Function.Core.EraseMethod method)
		{
			try
			{
				// The report file and its erasure record are used for authenticity checks,
				// so both must be wiped like an erased file.
				var targets = new[] { FileName }.Concat(ErasureRecordFiles).Where(File.Exists).ToArray();
				if (targets.Length == 0)
				{
					return true;
				}

				var recordId = ReadRecordId();
				ServiceInterface.RunList(targets, method, false, false);

				// Do not touch the signature database when the wipe did not finish
				// (still locked, access denied, ...) - the record then still authenticates this file.
				var stillThere = targets.FirstOrDefault(File.Exists);
				if (stillThere != null)
				{
					ServiceInterface.WriteToLog("SecureDeleteReport: report still exists after wiping: " + stillThere);
					return false;
				}

				// Drop the erasure record from the signature database as well, otherwise the
				// database would still authenticate the (now destroyed) record file.
				if (recordId != null)
				{
					var error = ServiceInterface.DeleteErasureRecord(recordId.Value);
					if (error != null)
					{
						ServiceInterface.WriteToLog($"SecureDeleteReport: erasure record {recordId} stays in the store: {error}");
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				CommonUtilities.LogException(ex);
				throw;
			}
		}

		/// <summary>
		/// Gets all existing Reports from the Report Path and creates a XmlReportLite for every xml file found
		/// </summary>
		/// <returns> List of XmlReportLite Clases</returns>
		public static List<XmlReportLite> GetAllReports()
		{
			var xmlReports = new List<XmlReportLite>();

			try
			{
				if (!Directory.Exists(SharedConfig.UserSettings.ReportsFolder))
				{
					Directory.CreateDirectory(SharedConfig.UserSettings.ReportsFolder);
				}

				foreach (var file in Directory.GetFiles(SharedConfig.UserSettings.ReportsFolder, "*.xml", SearchOption.TopDirectoryOnly))
				{
					xmlReports.Add(FromFile(file));
				}
			}
			catch (Exception ex)
			{
				CommonUtilities.LogException(ex);
				throw;
			}

			return xmlReports;
		}

		internal static XmlReportLite FromFile(string file)
		{
			// Load metadata lines once and reuse for all parsing operations
			var metaDataLines = ReadMetaDataLines(file);
			var creationDate = File.GetLastWriteTime(file);
			var reportStatus = GetStatusOutOfReport(metaDataLines);
			var isAnalyse = GetIsAnalyseReportOfReportFile(metaDataLines);
			var isClean = GetIsCleanReportOfReportFile(metaDataLines);
			var tasks = GetTasksOutOfReport(metaDataLines);
			var itemCount = GetItemCountOutOfReport(metaDataLines);
			return new XmlReportLite
			{
				FileName = file,
				CreationDate = creationDate,
				ReportStatus = reportStatus,
				IsAnalyse = isAnalyse,
				IsClean = isClean,
				XmlReportTasks = new Collection<string>(tasks),
				ItemCount = itemCount
			};
		}

		private static int? GetItemCountOutOfReport(List<string> metaDataLines)
		{
			var line = GetLineWithMetaDataParam(XmlReport.MetaDataItemCountVariable, metaDataLines);
			var variableIndex = line.IndexOf(XmlReport.MetaDataItemCountVariable, StringComparison.Ordinal);
			if (variableIndex < 0)
			{
				return null;
			}
			var valueStart = variableIndex + XmlReport.MetaDataItemCountVariable.Length;
			var valueEnd = line.IndexOf("-->", valueStart, StringComparison.Ordinal);
			if (valueEnd < 0)
			{
				return null;
			}
			return int.TryParse(line.AsSpan(valueStart, valueEnd - valueStart).Trim(), out var count) && count >= 0
				? count
				: null;
		}

		/// <summary>
		/// Read metadata comment lines from the END of a report XML file.
		/// For large files (>64 KB) reads the tail first and falls back to reading the whole file if needed.
		/// Lines are in XML comment format (<!-- ... -->) with $ prefix identifiers.
		/// </summary>
		/// <param name="pathToFile">Full path to report XML file</param>
		/// <returns>List of metadata lines parsed from file</returns>
		private static List<string> ReadMetaDataLines(string pathToFile)
		{
			using var fileStream = new FileStream(pathToFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			bool isSmallFile = fileStream.Length <= MetaDataTailLength;
			if (!isSmallFile)
			{
				fileStream.Seek(-MetaDataTailLength, SeekOrigin.End);
			}
			using StreamReader sr = new StreamReader(fileStream);
			var lines = GetMetaDataLines(sr);
			if (!isSmallFile)
			{
				bool hasStatus = lines.Exists(line => line.Contains(XmlReport.MetaDataStatusVariable));
				//if we didn't find status in the last rows then the xml file is broken or
				//the report file has readonly attribute set -> it doesn't contain metadata
				if (!hasStatus)
				{
					fileStream.Seek(0, SeekOrigin.Begin);
					sr.DiscardBufferedData();
					lines = GetMetaDataLines(sr);
				}
			}
			return lines;
		}

		private static List<string> GetMetaDataLines(TextReader reader)
		{
			var lines = new List<string>();
			while (true)
			{
				var readLine = reader.ReadLine();
				if (readLine == null)
				{
					break;
				}
				if (readLine.Contains("<!-- $", StringComparison.Ordinal))
				{
					lines.Add(readLine);
				}
			}
			return lines;
		}

		private static string[] GetTasksOutOfReport(List<string> metaDataLines)
		{
			var line = GetLineWithMetaDataParam(XmlReport.MetaDataTasksVariable, metaDataLines);
			if (line == string.Empty)
			{
				return [];
			}
			//create line to parse
			var indexTask = line.IndexOf(XmlReport.MetaDataTasksVariable, 0);
			var indexFin = line.IndexOf("-->");
			if (indexTask > 0 && indexFin > 0)
			{
				var lenPre = XmlReport.MetaDataTasksVariable.Length;
				return line[(indexTask + lenPre)..indexFin].Split(',');
			}
			return [];
		}

		private static XmlReportStatus GetStatusOutOfReport(List<string> metaDataLines)
		{
			var line = GetLineWithMetaDataParam(XmlReport.MetaDataStatusVariable, metaDataLines);
			if (line == string.Empty)
			{
				return XmlReportStatus.Success;
			}
			//create line to parse
			var indexStatus = line.IndexOf(XmlReport.MetaDataStatusVariable, 0);
			var indexFin = line.IndexOf("-->");
			if (indexStatus > 0 && indexFin > 0)
			{
				var lenPre = XmlReport.MetaDataStatusVariable.Length;
				var status = line.Substring(indexStatus + lenPre, indexFin - indexStatus - lenPre);
				return (XmlReportStatus)Enum.Parse(typeof(XmlReportStatus), status);
			}
			return XmlReportStatus.Success;
		}

		private static string GetLineWithMetaDataParam(string paramToSearch, List<string> metaDataLines)
		{
			return metaDataLines.Find(line => line.Contains(paramToSearch)) ?? string.Empty;
		}

		private static bool GetIsAnalyseReportOfReportFile(List<string> metaDataLines)
		{
			var line = GetLineWithMetaDataParam(XmlReport.MetaDataAnalyseVariable, metaDataLines);
			if (line == string.Empty)
			{
				return false;
			}
			//create line to parse
			var indexParam = line.IndexOf(XmlReport.MetaDataAnalyseVariable, 0);
			var indexFin = line.IndexOf("-->");
			if (indexParam > 0 && indexFin > 0)
			{
				var lenPre = XmlReport.MetaDataAnalyseVariable.Length;
				var value = line.Substring(indexParam + lenPre, indexFin - indexParam - lenPre);
				if (string.IsNullOrWhiteSpace(value))
				{
					return false;
				}
				bool.TryParse(value, out var isAnalyse);
				return isAnalyse;
			}
			return false;
		}

		private static bool GetIsCleanReportOfReportFile(List<string> metaDataLines)
		{
			var line = GetLineWithMetaDataParam(XmlReport.MetaDataCleanVariable, metaDataLines);
			if (line == string.Empty)
			{
				return false;
			}
			//create line to parse
			var indexParam = line.IndexOf(XmlReport.MetaDataCleanVariable, 0);
			var indexFin = line.IndexOf("-->");
			if (indexParam > 0 && indexFin > 0)
			{
				var lenPre = XmlReport.MetaDataCleanVariable.Length;
				var value = line.Substring(indexParam + lenPre, indexFin - indexParam - lenPre);
				if (string.IsNullOrWhiteSpace(value))
				{
					return false;
				}
				bool.TryParse(value, out var isClean);
				return isClean;
			}
			return false;
		}
	}
}
