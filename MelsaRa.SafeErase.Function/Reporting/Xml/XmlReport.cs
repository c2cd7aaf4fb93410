using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;



namespace MelsaRa.SafeErase.Function.Reporting.Xml
{
	[GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
	[SerializableAttribute()]
	[DesignerCategoryAttribute("code")]
	[XmlTypeAttribute(Namespace="http://www.vendor.example/")]
	[XmlRootAttribute(Namespace="http://www.vendor.example/", IsNullable=false)]
	public class XmlReport
	{
		#region Private fields

		private string productVersionField;

		private string usernameField;

		private string deleteMethodField;

		private string deleteMethodBriefDescriptionField;

		private string analyzeOnlyWarningField;

		private string startTimeField;

		private string endTimeField;

		private XmlReportStatus statusField;

		private string productNameField;

		private XmlReportTask[] xmlReportTaskField;

		private string statusStringField;

		private bool showLocationAndSignatureField;

		private bool isAutoClean;

		private bool isAnonymized;

		private string computerNameField;

		// Guards the task array and the task object buffers against concurrent writers and serialization.
		private readonly object _lockObject = new object();

		#endregion

		#region Metadata constants
		// Metadata appended as XML comments at the end of .xml report files.
		// Used for quick scanning and filtering of report lists (status, tasks, flags, count).
		// Prefixed with $ for easy identification.
		internal static string MetaDataStatusVariable = "$Status";
		internal static string MetaDataTasksVariable = "$Tasks";
		internal static string MetaDataAnalyseVariable = "$IsAnalyse";
		internal static string MetaDataCleanVariable = "$IsClean";
		internal static string MetaDataItemCountVariable = "$ItemCount";
		#endregion

		#region Report size limit state

		// Maximum number of report objects admitted into the report before admission cuts off and a single truncation note is recorded.
		internal const int MaxReportObjects = 100000;

		// Admission count of report objects; the truncation note does not count.
		private int _totalReportObjectCount;

		// Once-only flag marking the truncation note as recorded; once set, every later entry is dropped without any buffer mutation.
		private bool _reportTruncated;

		// Count of every offered report entry, including the ones dropped past the cap.
		private long _offeredObjectCount;

		#endregion Report size limit state

		public string ProductVersion 
		{
			get 
			{
				return this.productVersionField;
			}
			set 
			{
				this.productVersionField = value;
			}
		}
		
		public string Username 
		{
			get 
			{
				return this.usernameField;
			}
			set 
			{
				this.usernameField = value;
			}
		}
		
		public string DeleteMethod 
		{
			get 
			{
				return this.deleteMethodField;
			}
			set 
			{
				this.deleteMethodField = value;
			}
		}
		
		public string DeleteMethodBriefDescription 
		{
			get 
			{
				return this.deleteMethodBriefDescriptionField;
			}
			set 
			{
				this.deleteMethodBriefDescriptionField = value;
			}
		}
		
		public string AnalyzeOnlyWarning 
		{
			get 
			{
				return this.analyzeOnlyWarningField;
			}
			set 
			{
				this.analyzeOnlyWarningField = value;
			}
		}
		
		public string StartTime 
		{
			get 
			{
				return this.startTimeField;
			}
			set 
			{
				this.startTimeField = value;
			}
		}
		
		public string EndTime 
		{
			get 
			{
				return this.endTimeField;
			}
			set 
			{
				this.endTimeField = value;
			}
		}
		
		public XmlReportStatus Status 
		{
			get 
			{
				return this.statusField;
			}
			set 
			{
				this.statusField = value;
			}
		}
		
		public string ProductName 
		{
			get 
			{
				return this.productNameField;
			}
			set 
			{
				this.productNameField = value;
			}
		}
		
		[XmlElementAttribute("XmlReportTask")]
		public XmlReportTask[] XmlReportTask 
		{
			get 
			{
				return this.xmlReportTaskField;
			}
			set 
			{
				this.xmlReportTaskField = value;
			}
		}
		
		public string StatusString 
		{
			get 
			{
				return this.statusStringField;
			}
			set 
			{
				this.statusStringField = value;
			}
		}
		
		public bool ShowLocationAndSignature 
		{
			get 
			{
				return this.showLocationAndSignatureField;
			}
			set 
			{
				this.showLocationAndSignatureField = value;
			}
		}


	    public bool IsAutoClean 
        {
	        get 
            {
	            return this.isAutoClean;
	        }
	        set 
            {
	            this.isAutoClean = value;
	        }
	    }

	    public bool IsAnonymized 
        {
	        get 
            {
	            return this.isAnonymized;
	        }
	        set 
            {
	            this.isAnonymized = value;
	        }
	    }

	    public string ComputerName
        {
            get
            {
                return this.computerNameField;
            }
            set
            {
                this.computerNameField = value;
            }
        }

		[XmlIgnore]
		internal long OfferedObjectCount
		{
			// Interlocked read to pair with the Interlocked increment on the recording path.
			get { return Interlocked.Read(ref _offeredObjectCount); }
		}

		[XmlIgnore]
		internal bool IsTruncated
		{
			get { return _reportTruncated; }
		}

		public static Dictionary<XmlReportStatus, string> ReportStatusTranslations
		{
			get
			{
				return new Dictionary<XmlReportStatus, string>
				{
					{ XmlReportStatus.Aborted, Strings.CancelledByUser },
					{ XmlReportStatus.Error, Strings.Error },
					{ XmlReportStatus.Success, Strings.Successful },
					{ XmlReportStatus.Warning, Strings.Warning }
				};
			}
		}


		public static string ToFileSystem(XmlReport report)
		{
			return ToFileSystem(report, string.Empty);
		}

		/// <summary>
		/// Build a report filename with timestamp (yyyyMMdd_HHmmss) in the specified folder.
		/// </summary>
		/// <param name="path">Folder path where report should be saved (uses SharedConfig.UserSettings.ReportsFolder if empty)</param>
		/// <returns>Full report path without extension</returns>
		public static string CreateFullReportNameWithPath(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				path = SharedConfig.UserSettings.ReportsFolder;
			}
			string reportFileNameTemp = string.Format(Strings.TotalEraseReportWithDate, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
			return Path.Combine(path, reportFileNameTemp);
		}

		/// <summary>
		/// Save current report to disk with timestamp-based filename.
		/// Creates directory if needed, handles write errors with retry options.
		/// </summary>
		/// <returns>Full path to saved report file</returns>
		public static string ToFileSystem(XmlReport report, string path)
		{
			if (path == null || string.IsNullOrEmpty(path))
			{
				path = CreateFullReportNameWithPath(string.Empty);
			}
			report.StatusString = ReportStatusTranslations[report.Status];
			try
			{
				string directory = Path.GetDirectoryName(path);
				if (!Directory.Exists(directory))
				{
					Directory.CreateDirectory(directory);
				}
				SequentialSave(path, report);
			}
			catch (Exception ex)
			{
				Helper.LogException(ex);

				if (MessageChannel.QuestionEventListenersExist)
				{
					throw;
				}

				if (ex is UnauthorizedAccessException or IOException)
				{
					string message = string.Format(Strings.ReportCannotWriteToGivenPath, SharedConfig.UserSettings.ReportsFolder);
					var eventArgs = new MessageChannel.QuestionEventArgs();
					eventArgs.QuestionParameters.Caption = Strings.Error;
					eventArgs.QuestionParameters.MessageText = message;
					eventArgs.QuestionParameters.ButtonRightText = Strings.DontSaveReport;
					eventArgs.QuestionParameters.ButtonRightResult = Strings.Ignore;
					eventArgs.QuestionParameters.ButtonMiddleText = "";
					eventArgs.QuestionParameters.ButtonMiddleResult = "";
					eventArgs.QuestionParameters.ButtonLeftText = Strings.Retry;
					eventArgs.QuestionParameters.ButtonLeftResult = Strings.Retry;
					eventArgs.QuestionParameters.MessageIcon = MessageChannel.EIcon.Error;
					MessageChannel.SendQuestionEvent(eventArgs, waitForAnswer: true);
					if (MessageChannel.PressedButtonResult == Strings.Retry)
					{
						path = ToFileSystem(report);
					}
					else if (MessageChannel.PressedButtonResult == Strings.Yes)
					{
						MessageChannel.PathResult = string.Empty;
						string newPath = AskForANewPath();
						path = ((!string.IsNullOrEmpty(newPath)) ? ToFileSystem(report, newPath) : ToFileSystem(report));
					}
					return path;
				}

				throw; // Re-throw non-handled exceptions
			}
			return path;
		}

		private static void WriteMetaData(TextWriter sw, XmlReport report)
		{
			// Count all objects including subtasks to accurately reflect the total number of deleted items
			int itemCount = 0;
			foreach (var task in report.XmlReportTask ?? Array.Empty<XmlReportTask>())
			{
				foreach (var deletedObject in task?.XmlReportDeletedObject ?? Array.Empty<XmlReportDeletedObject>())
				{
					if (!string.IsNullOrEmpty(deletedObject?.ObjectName))
					{
						itemCount++; // Count all objects regardless of size or deletion status
					}
				}
			}
			string statusLine = "<!-- " + MetaDataStatusVariable + report.Status.ToString() + " -->";
			sw.WriteLine(statusLine);
			string analyseLine = "<!-- " + MetaDataAnalyseVariable + "false -->";
			sw.WriteLine(analyseLine);
			string cleanLine = "<!-- " + MetaDataCleanVariable + report.IsAutoClean.ToString() + " -->";
			sw.WriteLine(cleanLine);
			string tasksLine = "<!-- " + MetaDataTasksVariable;
			if (report.XmlReportTask != null)
			{
				foreach (XmlReportTask task in report.XmlReportTask)
				{
					tasksLine += task.Name + ",";
				}
				tasksLine = tasksLine.TrimEnd(',');
			}
			tasksLine += "-->"; // Always close the comment, even if XmlReportTask is null
			sw.WriteLine(tasksLine);
			// Write ItemCount metadata
			string itemCountLine = "<!-- " + MetaDataItemCountVariable + itemCount.ToString() + " -->";
			sw.WriteLine(itemCountLine);
		}

		private static void SequentialSave(string path, XmlReport report)
		{
			string dirPath = Path.GetDirectoryName(path);
			string fileName = Path.GetFileNameWithoutExtension(path);
			string xmlPath = Path.Combine(dirPath, fileName + ".xml");

			string xmlData = GetXmlFromObject(report);
			if (string.IsNullOrWhiteSpace(xmlData))
			{
				Helper.LogException(new InvalidOperationException("Report serialization produced empty content. This may indicate a problem with the report data structure."));
				throw new InvalidOperationException("Failed to serialize report: serialization produced no output.");
			}

			File.WriteAllText(xmlPath, xmlData);
		}

		public static string GetXmlFromObject(XmlReport o)
		{
			// Copy the list-backed task object buffers into the serialized arrays before serialization.
			o.MaterializeReportObjects();

			StringWriter stringWriter = new Utf8StringWriter();
			XmlTextWriter xmlTextWriter = null;
			try
			{
				XmlSerializer xmlSerializer = new XmlSerializer(o.GetType());
				xmlTextWriter = new XmlTextWriter(stringWriter)
				{
					Formatting = Formatting.Indented
				};

				xmlSerializer.Serialize(xmlTextWriter, o);
			}
			catch (Exception ex)
			{
				Helper.LogException(ex);
				Helper.LogException(new InvalidOperationException($"Failed to serialize XmlReport. Tasks count: {o.XmlReportTask?.Length ?? -1}, " +
					$"Status: {o.Status}, Product: {o.ProductName}", ex));
				return string.Empty;
			}
			finally
			{
				WriteMetaData(stringWriter, o);
				stringWriter.Close();
				if (xmlTextWriter != null)
				{
					xmlTextWriter.Close();
				}
			}
			return stringWriter.ToString();
		}

		private static string AskForANewPath()
		{
			if (MessageChannel.PathNessaryEvent != null)
			{
				MessageChannel.WaitHandle.Reset();
				MessageChannel.PathNessaryEvent(null, new MessageChannel.PathNessaryEventArgs());
				// Blocks until the handler signals the wait handle
				MessageChannel.WaitHandle.WaitOne();
			}
			return MessageChannel.PathResult;
		}

		public void InsertNewReportTask(BaseTask task)
		{
			lock (_lockObject)
			{
				this.XmlReportTask ??= Array.Empty<XmlReportTask>();
				XmlReportTask[] previousTasks = new XmlReportTask[this.XmlReportTask.Length];
				this.XmlReportTask.CopyTo(previousTasks, 0);
				this.XmlReportTask = new XmlReportTask[previousTasks.Length + 1];
				previousTasks.CopyTo(this.XmlReportTask, 0);
				int lastIndex = this.XmlReportTask.Length - 1;
				this.XmlReportTask[lastIndex] = new XmlReportTask
				{
					Name = (!string.IsNullOrEmpty(task.ProgramName) ? task.Name + " (" + task.ProgramName + ") " : task.Name)
				};
			}
		}

		public void InsertNewReportTaskObject(string firstCol, string secondCol, bool isSubTask)
		{
			InsertNewReportTaskObject(firstCol, secondCol, isSubTask, Constants.DISKID_NOT_DEFINED);
		}

		public void InsertNewReportTaskObject(string firstCol, string secondCol, bool isSubTask, int diskId)
		{
			lock (_lockObject)
			{
				XmlReportDeletedObject objectToInsert = new XmlReportDeletedObject
				{
					IsSubTask = isSubTask,
					ObjectName = AnonymizeIfRequested(firstCol),
					ObjectSize = secondCol,
					DiskId = diskId
				};
				WriteNewReportTaskObject(objectToInsert, diskId);
			}
		}

		public void InsertNewReportTaskObject(string objectName, long size, DateTime dt, string result, bool isSubTask, int diskId, bool isTargetEntry = false)
		{
			lock (_lockObject)
			{
				var reportTaskObject = new XmlReportDeletedObject();

				reportTaskObject.ObjectName = AnonymizeIfRequested(objectName);
				reportTaskObject.IsSubTask = isSubTask;
				reportTaskObject.DiskId = diskId;
				reportTaskObject.IsTargetEntry = isTargetEntry;

				// Leave size fields empty for zero size so the table cell stays blank
				// The SizeBytes property stays null as well
				if (size > 0)
				{
					reportTaskObject.ObjectSize = Helper.GetReadableFileSize(size);
					reportTaskObject.SizeBytes = size;
				}
				reportTaskObject.AdditionalMessage = AnonymizeIfRequested(result);

				if (dt != default)
				{
					reportTaskObject.ObjectTime = dt.ToString();
					reportTaskObject.TimeUtc = dt.ToUniversalTime();
				}

				WriteNewReportTaskObject(reportTaskObject, diskId);
			}
		}

		/// <summary>
		/// Apply anonymization to the given text if IsAnonymized is true, otherwise return as-is.
		/// </summary>
		private string AnonymizeIfRequested(string text)
		{
			if (!IsAnonymized)
			{
				return text;
			}
			return ReportAnonymizer.Anonymize(text);
		}

		private void WriteNewReportTaskObject(XmlReportDeletedObject objectToInsert, int diskId)
		{
			if (this.XmlReportTask == null || this.XmlReportTask.Length == 0)
			{
				Helper.LogException(new InvalidOperationException(
					$"Cannot insert report object '{objectToInsert?.ObjectName ?? "unknown"}': Report has no tasks. " +
					"This indicates the report was not properly initialized before deletion operations began."));
				return;
			}

			int idx = this.XmlReportTask.Length - 1;
			Interlocked.Increment(ref _offeredObjectCount);
			var buffer = this.XmlReportTask[idx].ObjectBuffer;

			// Once the cap is reached, drop the remainder for the rest of the session under the lock (no Add/Insert) and record exactly one truncation note; _offeredObjectCount above keeps counting the dropped ones.
			if (_totalReportObjectCount >= MaxReportObjects)
			{
				if (_reportTruncated)
				{
					return;
				}
				_reportTruncated = true;
				InsertIntoBuffer(buffer, new XmlReportDeletedObject
				{
					ObjectName = string.Format(Strings.ReportTruncatedNote, MaxReportObjects),
					DiskId = Constants.DISKID_NOT_DEFINED
				}, Constants.DISKID_NOT_DEFINED);
				return;
			}

			_totalReportObjectCount++;
			InsertIntoBuffer(buffer, objectToInsert, diskId);
		}

		/// <summary>
		/// Insert the object into a disk-aware position within the buffer.
		/// Scans backward to find the last object with the same DiskId,
		/// placing the new object right after it. If no object with the
		/// matching DiskId exists, appends at the end.
		/// This keeps each disk's entries grouped together in the report.
		/// </summary>
		private static void InsertIntoBuffer(List<XmlReportDeletedObject> buffer, XmlReportDeletedObject objectToInsert, int diskId)
		{
			int insertPos = buffer.Count;
			for (int i = buffer.Count - 1; i >= 0; i--)
			{
				if (buffer[i].DiskId == diskId)
				{
					insertPos = i + 1;
					break;
				}
			}
			if (insertPos >= buffer.Count)
			{
				buffer.Add(objectToInsert);
			}
			else
			{
				buffer.Insert(insertPos, objectToInsert);
			}
		}

		/// <summary>
		/// Flush ObjectBuffer contents into XmlReportDeletedObject array for serialization
		/// Call this before serializing XmlReport to ensure all objects are included
		/// </summary>
		public void MaterializeReportObjects()
		{
			lock (_lockObject)
			{
				if (this.XmlReportTask == null)
				{
					return;
				}
				foreach (var task in this.XmlReportTask)
				{
					task?.MaterializeObjects();
				}
			}
		}
	}

	[GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
	[SerializableAttribute()]
	[DesignerCategoryAttribute("code")]
	[XmlTypeAttribute(Namespace="http://www.vendor.example/")]
	public class XmlReportTask
	{
		private string nameField;
		
		private XmlReportDeletedObject[] xmlReportDeletedObjectField;

		private List<XmlReportDeletedObject> _objectBuffer;
		
		public string Name 
		{
			get 
			{
				return this.nameField;
			}
			set 
			{
				this.nameField = value;
			}
		}
		
		[XmlElementAttribute("XmlReportDeletedObject")]
		public XmlReportDeletedObject[] XmlReportDeletedObject 
		{
			get 
			{
				return this.xmlReportDeletedObjectField;
			}
			set 
			{
				this.xmlReportDeletedObjectField = value;
			}
		}

		/// <summary>
		/// Internal list-backed collection for high-performance report generation
		/// Materializes to XmlReportDeletedObject array before serialization
		/// </summary>
		[XmlIgnore]
		internal List<XmlReportDeletedObject> ObjectBuffer
		{
			get
			{
				// Created on first access from the serialized array, if it holds any objects
				_objectBuffer ??= this.XmlReportDeletedObject?.Length > 0
					? new List<XmlReportDeletedObject>(this.XmlReportDeletedObject)
					: new List<XmlReportDeletedObject>();
				return _objectBuffer;
			}
		}

		/// <summary>
		/// Serializes the ObjectBuffer into the XmlReportDeletedObject array property for XML serialization
		/// </summary>
		internal void MaterializeObjects()
		{
			if (_objectBuffer != null)
			{
				// Only update if the array is missing or its length differs from the buffer
				if (this.XmlReportDeletedObject == null || this.XmlReportDeletedObject.Length != _objectBuffer.Count)
				{
					this.XmlReportDeletedObject = _objectBuffer.ToArray();
				}
			}
		}
	}
	
	[GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
	[SerializableAttribute()]
	[DesignerCategoryAttribute("code")]
	[XmlTypeAttribute(Namespace="http://www.vendor.example/")]
	public class XmlReportDeletedObject
	{
		private string objectNameField;

		private string displayNameField;

		private string objectSizeField;
		
		private string additionalMessageField;
		
		private string objectTimeField;

		private int diskIdField;

		private bool isSubTaskField;
		
		public string ObjectName 
		{
			get 
			{
				return this.objectNameField;
			}
			set 
			{
				this.objectNameField = value;
			}
		}
		
		[XmlElementAttribute(IsNullable=false)]
		public string DisplayName
		{
			get 
			{
				return this.displayNameField;
			}
			set 
			{
				this.displayNameField = value;
			}
		}
		
		public string ObjectSize 
		{
			get 
			{
				return this.objectSizeField;
			}
			set 
			{
				this.objectSizeField = value;
			}
		}
		
		public string AdditionalMessage
		{
			get 
			{
				return this.additionalMessageField;
			}
			set 
			{
				this.additionalMessageField = value;
			}
		}
		
		public string ObjectTime 
		{
			get 
			{
				return this.objectTimeField;
			}
			set 
			{
				this.objectTimeField = value;
			}
		}

		public int DiskId
		{
			get
			{
				return this.diskIdField;
			}
			set
			{
				this.diskIdField = value;
			}
		}

		public bool IsSubTask
		{
			get
			{
				return this.isSubTaskField;
			}
			set
			{
				this.isSubTaskField = value;
			}
		}

		/// <summary>
		/// Non-serialized byte count of the object.
		/// </summary>
		[XmlIgnore]
		internal long? SizeBytes { get; set; }

		/// <summary>
		/// Non-serialized UTC time of the entry.
		/// </summary>
		[XmlIgnore]
		internal DateTime? TimeUtc { get; set; }

		/// <summary>
		/// True only for the row carrying the item's own result; false for companion rows.
		/// Never serialized into the XML report.
		/// </summary>
		[XmlIgnore]
		internal bool IsTargetEntry { get; set; }
	}

	/// <summary>
	/// A StringWriter that declares UTF-8, the encoding the reports are saved in.
	/// </summary>
	internal sealed class Utf8StringWriter : StringWriter
	{
		public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
	}
}
