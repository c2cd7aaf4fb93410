using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Xml;

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.reports.example/AnalyserStatusLimits.xsd")]
[System.Xml.Serialization.XmlRootAttribute(Namespace = "http://www.reports.example/AnalyserStatusLimits.xsd", IsNullable = false)]
public class AnalyserStatusLimits {
    
    private AnalyserStatusLimit warningLevelZeroField;
    
    private AnalyserStatusLimit warningLevelOneField;
    
    private AnalyserStatusLimit warningLevelTwoField;
    
    private AnalyserStatusLimit warningLevelThreeField;
    
    private AnalyserStatusLimit warningLevelFourField;

    /// <remarks/>
    public AnalyserStatusLimit WarningLevelZero {
        get {
            return this.warningLevelZeroField;
        }
        set {
            this.warningLevelZeroField = value;
        }
    }

    /// <remarks/>
    public AnalyserStatusLimit WarningLevelOne {
        get {
            return this.warningLevelOneField;
        }
        set {
            this.warningLevelOneField = value;
        }
    }

    /// <remarks/>
    public AnalyserStatusLimit WarningLevelTwo {
        get {
            return this.warningLevelTwoField;
        }
        set {
            this.warningLevelTwoField = value;
        }
    }

    /// <remarks/>
    public AnalyserStatusLimit WarningLevelThree {
        get {
            return this.warningLevelThreeField;
        }
        set {
            this.warningLevelThreeField = value;
        }
    }

    /// <remarks/>
    public AnalyserStatusLimit WarningLevelFour {
        get {
            return this.warningLevelFourField;
        }
        set {
            this.warningLevelFourField = value;
        }
    }
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.reports.example/AnalyserStatusLimits.xsd")]
public class AnalyserStatusLimit {
    
    private long foundInternetFilesThresholdField;
    
    private long foundWindowsFilesThresholdField;
    
    private long foundNotProperlyDeletedFilesThresholdField;
    
    private int timeThresholdField;

    /// <remarks/>
    public long FoundInternetFilesThreshold {
        get {
            return this.foundInternetFilesThresholdField;
        }
        set {
            this.foundInternetFilesThresholdField = value;
        }
    }

    /// <remarks/>
    public long FoundWindowsFilesThreshold {
        get {
            return this.foundWindowsFilesThresholdField;
        }
        set {
            this.foundWindowsFilesThresholdField = value;
        }
    }

    /// <remarks/>
    public long FoundNotProperlyDeletedFilesThreshold {
        get {
            return this.foundNotProperlyDeletedFilesThresholdField;
        }
        set {
            this.foundNotProperlyDeletedFilesThresholdField = value;
        }
    }

    /// <remarks/>
    public int TimeThreshold {
        get {
            return this.timeThresholdField;
        }
        set {
            this.timeThresholdField = value;
        }
    }
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.reports.example/")]
[System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.reports.example/", IsNullable=false)]
public class XmlAnalyserReport {
    
    private string productVersionField;
    
    private string usernameField;
    
    private string deleteMethodField;
    
    private string deleteMethodBriefDescriptionField;
    
    private string analyzeOnlyWarningField;
    
    private string startTimeField;
    
    private string endTimeField;
    
    private XmlAnalyserReportStatus statusField;
    
    private string productNameField;
    
    private XmlAnalyserReportTask[] xmlAnalyserReportTaskField;
    
    private string statusStringField;
    
    private bool showLocationAndSignatureField;
    
    private string computerNameField;
    
    private string additionalErrorMessageField;

    public static Dictionary<XmlAnalyserReportStatus, string> ReportStatusTranslations => new() 
    { 
        { XmlAnalyserReportStatus.Aborted, Resources.Properties.Strings.CancelledByUser },
        { XmlAnalyserReportStatus.Error, Resources.Properties.Strings.Error },
        { XmlAnalyserReportStatus.Success, Resources.Properties.Strings.Successful },
        { XmlAnalyserReportStatus.Warning, Resources.Properties.Strings.Warning }
    };
    public string FileNameOfReport { get; set; }

    /// <remarks/>
    public string ProductVersion {
        get {
            return this.productVersionField;
        }
        set {
            this.productVersionField = value;
        }
    }

    /// <remarks/>
    public string Username {
        get {
            return this.usernameField;
        }
        set {
            this.usernameField = value;
        }
    }

    /// <remarks/>
    public string DeleteMethod {
        get {
            return this.deleteMethodField;
        }
        set {
            this.deleteMethodField = value;
        }
    }

    /// <remarks/>
    public string DeleteMethodBriefDescription {
        get {
            return this.deleteMethodBriefDescriptionField;
        }
        set {
            this.deleteMethodBriefDescriptionField = value;
        }
    }

    /// <remarks/>
    public string AnalyzeOnlyWarning {
        get {
            return this.analyzeOnlyWarningField;
        }
        set {
            this.analyzeOnlyWarningField = value;
        }
    }

    /// <remarks/>
    public string StartTime {
        get {
            return this.startTimeField;
        }
        set {
            this.startTimeField = value;
        }
    }

    /// <remarks/>
    public string EndTime {
        get {
            return this.endTimeField;
        }
        set {
            this.endTimeField = value;
        }
    }

    /// <remarks/>
    public XmlAnalyserReportStatus Status {
        get {
            return this.statusField;
        }
        set {
            this.statusField = value;
        }
    }

    /// <remarks/>
    public string ProductName {
        get {
            return this.productNameField;
        }
        set {
            this.productNameField = value;
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute("XmlAnalyserReportTask")]
    public XmlAnalyserReportTask[] XmlAnalyserReportTask {
        get {
            return this.xmlAnalyserReportTaskField;
        }
        set {
            this.xmlAnalyserReportTaskField = value;
        }
    }

    /// <remarks/>
    public string StatusString {
        get {
            return this.statusStringField;
        }
        set {
            this.statusStringField = value;
        }
    }

    /// <remarks/>
    public bool ShowLocationAndSignature {
        get {
            return this.showLocationAndSignatureField;
        }
        set {
            this.showLocationAndSignatureField = value;
        }
    }

    /// <remarks/>
    public string ComputerName {
        get {
            return this.computerNameField;
        }
        set {
            this.computerNameField = value;
        }
    }

    /// <remarks/>
    public string AdditionalErrorMessage {
        get {
            return this.additionalErrorMessageField;
        }
        set {
            this.additionalErrorMessageField = value;
        }
    }

    internal static string MetaDataStatusVariable = "$Status";
    internal static string MetaDataTasksVariable = "$Tasks";
    internal static string MetaDataAnalyseVariable = "$IsAnalyse";
    internal static string MetaDataCleanVariable = "$IsClean";

    public static string ToFileSystem(XmlAnalyserReport report)
    {
        var path = CreateFullReportNameWithPath(SharedConfig.UserSettings.ReportsFolder);
        if (!ToFileSystem(report, path))
        {
            path = string.Empty;
        }
        if (report != null)
        {
            report.FileNameOfReport = Path.GetFileName(path);
        }
        return path;
    }

    public static string CreateFullReportNameWithPath(string path)
    {
        return CreateFullReportNameWithPath(path, DateTime.Now);
    }

    public static string CreateFullReportNameWithPath(string path, DateTime dateTime)
    {
        if (string.IsNullOrEmpty(path))
        {
            path = SharedConfig.UserSettings.ReportsFolder;
        }
        var extension = "xml";
        string reportName = $"{dateTime.Year}-{dateTime.Month}-{dateTime.Day}-{dateTime.Hour}-{dateTime.Minute}-{dateTime.Second}.{extension}";
        return Path.Combine(path, reportName);
    }

    private static void WriteMetaData(TextWriter sw, XmlAnalyserReport report)
    {
        int itemCount = 0;

        foreach (var task in report.XmlAnalyserReportTask ?? [])
        {
            itemCount += task?.XMLAnalyserReportObject?.Length ?? 0;
        }

        var statusLine = "<!-- " + XmlAnalyserReport.MetaDataStatusVariable + report.Status.ToString() + " -->";
        sw.WriteLine(statusLine);

        var analyseLine = "<!-- " + XmlAnalyserReport.MetaDataAnalyseVariable + "true -->";
        sw.WriteLine(analyseLine);

        var cleanLine = "<!-- " + XmlAnalyserReport.MetaDataCleanVariable + "false -->";
        sw.WriteLine(cleanLine);

        var tasksLine = "<!-- " + XmlAnalyserReport.MetaDataTasksVariable;

        if (report.XmlAnalyserReportTask != null)
        {
            foreach (var task in report.XmlAnalyserReportTask)
            {
                tasksLine = tasksLine + task.Name + ",";
            }
            tasksLine = tasksLine.TrimEnd(',');
        }
        tasksLine += "-->";

        sw.WriteLine(tasksLine);

        sw.WriteLine("<!-- " + XmlReport.MetaDataItemCountVariable + itemCount.ToString() + " -->");
    }

    public static bool ToFileSystem(XmlAnalyserReport report, string path)
    {
        if (report == null)
        {
            return false;
        }

        report.StatusString = ReportStatusTranslations[report.Status];

        try
        {
            if (!Directory.Exists(Path.GetDirectoryName(path)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }
            SequentialSave(path, report);
        }
        catch (Exception ex)
        {
            Helper.LogException(ex);
            if (ex is UnauthorizedAccessException || ex is IOException)
            {
                if (MessageChannel.QuestionEventListenersExist)
                {
                    var message = string.Format(Resources.Properties.Strings.ReportCannotWriteToGivenPath, SharedConfig.UserSettings.ReportsFolder);
                    var eventArgs = new MessageChannel.QuestionEventArgs();
                    eventArgs.QuestionParameters.Caption = Resources.Properties.Strings.Error;
                    eventArgs.QuestionParameters.MessageText = message;
                    eventArgs.QuestionParameters.ButtonRightText = Resources.Properties.Strings.DontSaveReport;
                    eventArgs.QuestionParameters.ButtonRightResult = Resources.Properties.Strings.Ignore;
                    eventArgs.QuestionParameters.ButtonMiddleText = "";
                    eventArgs.QuestionParameters.ButtonMiddleResult = "";
                    eventArgs.QuestionParameters.ButtonLeftText = Resources.Properties.Strings.Retry;
                    eventArgs.QuestionParameters.ButtonLeftResult = Resources.Properties.Strings.Retry;
                    eventArgs.QuestionParameters.MessageIcon = MessageChannel.EIcon.Error;
                    MessageChannel.SendQuestionEvent(eventArgs, true);
                    if (MessageChannel.PressedButtonResult == Resources.Properties.Strings.Retry)
                    {
                        return ToFileSystem(report, path);
                    }
                    else if (MessageChannel.PressedButtonResult == Resources.Properties.Strings.Yes)
                    {
                        MessageChannel.PathResult = string.Empty;
                        var newPath = AskForANewPath();
                        if (string.IsNullOrEmpty(newPath))
                        {
                            ToFileSystem(report);
                        }
                        else
                        {
                            ToFileSystem(report, newPath);
                        }
                    }
                    return false;
                }
                else
                {
                    throw;
                }
            }
            return false;
        }
        return true;
    }

    private static void SequentialSave(string path, XmlAnalyserReport report)
    {
        var directory = Path.GetDirectoryName(path);
        var fileName = Path.GetFileNameWithoutExtension(path);
        var full = Path.Combine(directory, fileName + ".xml");
        var serialized = GetXmlFromObject(report);
        if (string.IsNullOrWhiteSpace(serialized))
        {
            throw new InvalidOperationException("Failed to serialize report: serialization produced no output.");
        }
        File.WriteAllText(full, serialized);
    }

    public static string GetXmlFromObject(XmlAnalyserReport o)
    {
        StringWriter sw = new Utf8StringWriter();
        XmlTextWriter tw = null;
        try
        {
            XmlSerializer serializer = new(o.GetType());
            tw = new XmlTextWriter(sw)
            {
                Formatting = Formatting.Indented
            };
            serializer.Serialize(tw, o);
        }
        catch (Exception ex)
        {
            Helper.LogException(ex);
            return string.Empty;
        }
        finally
        {
            WriteMetaData(sw, o);
            sw.Close();
            tw?.Close();
        } 
        return sw.ToString();
    }

    private static string AskForANewPath()
    {
        if (MessageChannel.PathNessaryEvent == null)
        {
            return MessageChannel.PathResult;
        }
        else
        {
            MessageChannel.WaitHandle.Reset();
            MessageChannel.PathNessaryEvent(null, new MessageChannel.PathNessaryEventArgs());
            MessageChannel.WaitHandle.WaitOne();
            return MessageChannel.PathResult;
        }
    }
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.reports.example/")]
public class XmlAnalyserReportTask {
    
    private string nameField;
    
    private XmlAnalyserReportTaskType xmlAnalyserReportTaskTypeField;
    
    private string[] XMLAnalyserReportObjectField;

    /// <remarks/>
    public string Name {
        get {
            return this.nameField;
        }
        set {
            this.nameField = value;
        }
    }

    /// <remarks/>
    public XmlAnalyserReportTaskType XmlAnalyserReportTaskType {
        get {
            return this.xmlAnalyserReportTaskTypeField;
        }
        set {
            this.xmlAnalyserReportTaskTypeField = value;
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute("XMLAnalyserReportObject")]
    public string[] XMLAnalyserReportObject {
        get {
            return this.XMLAnalyserReportObjectField;
        }
        set {
            this.XMLAnalyserReportObjectField = value;
        }
    }
}
