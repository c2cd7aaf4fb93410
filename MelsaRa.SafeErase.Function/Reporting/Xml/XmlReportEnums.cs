namespace MelsaRa.SafeErase.Function.Reporting.Xml
{
    /// <summary>How the run of a report ended; written by name.</summary>
    public enum XmlReportStatus
    {
        Success,
        Warning,
        Error,
        Aborted
    }

    /// <summary>How the run of an analysis report ended; written by name.</summary>
    public enum XmlAnalyserReportStatus
    {
        Success,
        Warning,
        Error,
        Aborted
    }

    /// <summary>The kind of task of an analysis report; written by name.</summary>
    public enum XmlAnalyserReportTaskType
    {
        Unknown
    }
}
