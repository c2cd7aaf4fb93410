/*
 * Streams an erase log into CSV files in one folder, one row per progress event that carries a log
 * message, with the header and footer written as '#' comment rows. TryCreate makes the folder and
 * opens the first file; callers then write the header, the rows and the footer, and finally
 * dispose. Each public method takes one lock, so progress callbacks on different threads write
 * whole lines in turn. After each row the counted size is checked, and once it passes the limit
 * the writer moves on to a numbered .partN file that repeats the column header. A failure inside
 * WriteHeader, Write or WriteFooter logs the exception, records its message and makes every later
 * call return at once.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using static MelsaRa.SafeErase.Function.Orchestration.Controller;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Orchestration;

/// <summary>
/// Writes the complete erase log as CSV. The header, footer and method description go in as
/// '#'-prefixed comment rows.
/// </summary>
public sealed class EraseLogSink : IDisposable
{
    /// <summary>
    /// 200 × 1024 × 1024 = 209,715,200 bytes; the check runs after a row is written, so a file can
    /// pass this by up to one row.
    /// </summary>
    private const long DefaultMaxBytesPerFile = 200L * 1024 * 1024;
    /// <summary>
    /// Used when flushEachLine is false, so up to 63 rows can still sit in the writer's buffer
    /// between flushes.
    /// </summary>
    private const int FlushEveryLines = 64;
    private const string ColumnHeader = "Timestamp,Result,Task,DiskId,Message";

    private readonly string _folder;
    private readonly string _baseNameWithoutExt;
    private readonly long _maxBytesPerFile;
    private readonly bool _anonymize;
    private readonly int _flushEveryLines;
    private readonly object _lock = new();

    private StreamWriter? _writer;
    private string _currentPath = string.Empty;
    /// <summary>
    /// Counts UTF-8 bytes of each line plus its newline, as added by WriteRaw; the byte order mark
    /// is not counted.
    /// </summary>
    private long _bytesInCurrentFile;
    /// <summary>
    /// Part 1 has no suffix; parts 2 and up are named .part2, .part3 and so on.
    /// </summary>
    private int _part = 1;
    private int _linesSinceFlush;
    private bool _disposed;

    /// <summary>
    /// Path of the first file written. Stable even if the writer later rolled over to .partN.
    /// </summary>
    public string PrimaryPath { get; private set; } = string.Empty;

    /// <summary>
    /// Message of the failure that disabled the sink. Null while writing works.
    /// </summary>
    public string? FailureMessage { get; private set; }

    /// <summary>
    /// The first file is opened here, so a file error throws out of the constructor and TryCreate
    /// turns it into null.
    /// </summary>
    private EraseLogSink(string folder, string baseNameWithoutExt, long maxBytesPerFile, bool anonymize, bool flushEachLine)
    {
        _folder = folder;
        _baseNameWithoutExt = baseNameWithoutExt;
        _maxBytesPerFile = maxBytesPerFile;
        _anonymize = anonymize;
        // A threshold of 1 flushes after every row.
        _flushEveryLines = flushEachLine ? 1 : FlushEveryLines;

        OpenNextFile(firstFile: true);
    }

    /// <summary>
    /// Creates the sink, returns null when folder/file can't be created.
    /// </summary>
    public static EraseLogSink? TryCreate(
        string folder,
        string timeStamp,
        bool anonymize,
        long maxBytesPerFile = DefaultMaxBytesPerFile,
        bool flushEachLine = false)
    {
        try
        {
            // A blank folder returns null without logging anything.
            if (string.IsNullOrWhiteSpace(folder))
            {
                return null;
            }

            Directory.CreateDirectory(folder);
            // The timeStamp goes into the name unchanged, so it must be valid in a file name; the
            // first file is the base name plus .csv.
            var baseName = "ContosoSafeErase_Log_" + timeStamp;
            return new EraseLogSink(folder, baseName, maxBytesPerFile, anonymize, flushEachLine);
        }
        catch (Exception ex)
        {
            Helper.LogException(ex);
            return null;
        }
    }

    public void WriteHeader(XmlReport? report)
    {
        lock (_lock)
        {
            if (_disposed || _writer is null)
            {
                return;
            }

            try
            {
                WriteComment("Contoso SafeErase - complete erase log");
                if (report is not null)
                {
                    WriteComment("Product: " + report.ProductName + " " + report.ProductVersion);
                    WriteComment("Method: " + report.DeleteMethod);
                    WriteComment("User: " + report.Username + "  Computer: " + report.ComputerName);
                    WriteComment("Start: " + report.StartTime);
                }

                if (_anonymize)
                {
                    WriteComment("File and folder names are anonymized");
                }

                // The column header comes after the comments and is flushed at once, so the file
                // can be read before any row arrives.
                WriteRaw(ColumnHeader);
                _writer.Flush();
            }
            catch (Exception ex)
            {
                DisableAfterFailure(ex);
            }
        }
    }

    public void Write(EngineProgressEventArgs.EngineProgress? e)
    {
        // Events without a message are dropped before taking the lock.
        if (e is null || string.IsNullOrEmpty(e.DataGridLogMessage))
        {
            return;
        }

        lock (_lock)
        {
            if (_disposed || _writer is null)
            {
                return;
            }

            try
            {
                var message = e.DataGridLogMessage ?? string.Empty;
                if (_anonymize)
                {
                    message = Anonymize(message);
                }

                // The sentinel DISKID_NOT_DEFINED leaves the DiskId column empty.
                var diskId = e.DiskId != Constants.DISKID_NOT_DEFINED
                    ? e.DiskId.ToString(CultureInfo.InvariantCulture)
                    : string.Empty;

                // The order must match ColumnHeader; the timestamp is local time with
                // milliseconds.
                var fields = new[]
                {
                    Csv(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)),
                    Csv(e.Result ? "OK" : "ERROR"),
                    Csv(e.CurrentTaskName ?? string.Empty),
                    Csv(diskId),
                    Csv(message)
                };

                WriteRaw(string.Join(",", fields));

                _linesSinceFlush++;
                if (_linesSinceFlush >= _flushEveryLines)
                {
                    _writer.Flush();
                    _linesSinceFlush = 0;
                }

                // Example: a row that brings the count to 209,715,250 bytes is kept in this file,
                // and the next row goes to the .part2 file.
                if (_bytesInCurrentFile >= _maxBytesPerFile)
                {
                    _part++;
                    OpenNextFile(firstFile: false);
                }
            }
            catch (Exception ex)
            {
                DisableAfterFailure(ex);
            }
        }
    }

    public void WriteFooter(XmlReport? report)
    {
        lock (_lock)
        {
            if (_disposed || _writer is null)
            {
                return;
            }

            try
            {
                if (report is not null)
                {
                    WriteComment("End: " + report.EndTime);
                    WriteComment($"Status: {report.Status}");
                }

                WriteComment("End of log");
                _writer.Flush();
            }
            catch (Exception ex)
            {
                DisableAfterFailure(ex);
            }
        }
    }

    /// <summary>
    /// Errors while closing are ignored; _disposed set to true makes every public method, Dispose
    /// included, return without doing anything.
    /// </summary>
    private void DisableAfterFailure(Exception ex)
    {
        Helper.LogException(ex);
        FailureMessage = ex.Message;
        _disposed = true;
        try { _writer?.Dispose(); } catch { }
        _writer = null;
    }

    /// <summary>
    /// Flushes and closes any previous writer before opening the next path.
    /// </summary>
    private void OpenNextFile(bool firstFile)
    {
        _writer?.Flush();
        _writer?.Dispose();

        var suffix = _part == 1 ? string.Empty : $".part{_part}";
        _currentPath = Path.Combine(_folder, _baseNameWithoutExt + suffix + ".csv");
        // FileMode.Create replaces an existing file of the same name; FileShare.Read lets other
        // processes read the log while it is being written.
        var stream = new FileStream(_currentPath, FileMode.Create, FileAccess.Write, FileShare.Read);
        _writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        _bytesInCurrentFile = 0;
        _linesSinceFlush = 0;

        if (firstFile)
        {
            PrimaryPath = _currentPath;
        }
        else
        {
            // Each continuation part starts with its own comment and column header, so it can be
            // parsed alone; these lines count toward the new file's size.
            WriteComment($"continued (part {_part})");
            WriteRaw(ColumnHeader);
        }
    }

    private void WriteComment(string text)
    {
        // Line breaks become spaces so a comment can never spill onto a second, non-comment line.
        WriteRaw("# " + text.Replace('\r', ' ').Replace('\n', ' '));
    }

    private void WriteRaw(string line)
    {
        if (_writer is null)
        {
            return;
        }

        _writer.WriteLine(line);
        // Environment.NewLine is ASCII, so its character count equals its byte count.
        _bytesInCurrentFile += Encoding.UTF8.GetByteCount(line) + Environment.NewLine.Length;
    }

    private static string Csv(string field)
    {
        if (string.IsNullOrEmpty(field))
        {
            return string.Empty;
        }

        // Neutralize spreadsheet formula injection (=, +, -, @, tab) before CSV quoting.
        if (field[0] is '=' or '+' or '-' or '@' or '\t')
        {
            field = "'" + field;
        }

        // Quotes are always doubled, but the field is wrapped only when it holds a comma, quote,
        // CR or LF.
        var needsQuoting = field.IndexOfAny([',', '"', '\r', '\n']) >= 0;
        var escaped = field.Replace("\"", "\"\"");
        return needsQuoting ? "\"" + escaped + "\"" : escaped;
    }

    private static string Anonymize(string message)
    {
        try
        {
            // A null result or any exception returns the message unchanged, so logging goes on.
            return MelsaRa.SafeErase.Function.Reporting.ReportAnonymizer.Anonymize(message) ?? message;
        }
        catch
        {
            return message;
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // A second Dispose, or Dispose after a failure, does nothing.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            try
            {
                _writer?.Flush();
                _writer?.Dispose();
            }
            catch (Exception ex)
            {
                Helper.LogException(ex);
            }
            finally
            {
                _writer = null;
            }
        }
    }
}
