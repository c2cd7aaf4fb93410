/*
 * Sanitizes SQLite databases: it runs each database's SQL script, writes a compacted copy with
 * VACUUM INTO and, unless only analyzing, puts that copy in place of the original. The displaced
 * file and its -wal, -shm and -journal companions are then wiped. DoProcessing drives a loop over
 * the objects. For each one, PrepareScript resolves the folder tag, ExecuteScript splits the
 * script with SplitStatements and binds values through BindParameters and MaskQuoted, and
 * ReplaceDatabase performs the swap. Failing paths are collected into a case-insensitive set that
 * is returned, and failures are announced through the ChangedState and InsertItemsIntoReport
 * events. Wiping goes through an injected delegate, and the events are forwarded to
 * FileFoldersWiping only while that delegate runs.
 */
#region

using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MelsaRa.SafeErase.Function.Browser.Cookies;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Resources.Properties;

#endregion

namespace MelsaRa.SafeErase.Function.Orchestration.Commands;

internal static class SqLiteDBDelete
{
    /// <summary>
    /// Assigned to the calling thread's UI culture at the start of DoProcessing, so the Strings
    /// texts raised in events are looked up in that culture.
    /// </summary>
    private static readonly CultureInfo CurrentCulture = SharedConfig.CurrentCulture;
    private static readonly Regex ParameterName = new(@"[@:$][A-Za-z_][A-Za-z0-9_]*", RegexOptions.CultureInvariant);

    /// <summary>
    /// Names the file that File.Replace moves the original to, e.g. "History" becomes
    /// "History_OOSE_old".
    /// </summary>
    internal const string OldCopySuffix = "_OOSE_old";

    // Replaced in a script by the folder of the database.
    internal const string DatabaseFolderTag = "%DBFOLDER%";

    /// <summary>
    /// Raised with a null sender; during wipes it is also subscribed to FileFoldersWiping's state
    /// event.
    /// </summary>
    internal static event EventHandler<ExecutionEventArgs>? ChangedState;
    internal static event EventHandler<InsertItemsIntoReportEventArgs>? InsertItemsIntoReport;

    /// <summary>
    /// Uses the task's own objects and ignores the set of failed databases.
    /// </summary>
    public static void DoProcessing(bool analyzeOnly, BaseTask taskToDo)
    {
        DoProcessing(analyzeOnly, taskToDo, taskToDo.SqLiteModifikationObjects);
    }

    /// <summary>
    /// Wipes with FileFoldersWiping.SecureDeleteFile and swaps files with File.Replace.
    /// </summary>
    public static IReadOnlyCollection<string> DoProcessing(bool analyzeOnly, BaseTask taskToDo,
        IEnumerable<XmlSqLiteToModifyObject>? objectsToModify)
    {
        return DoProcessing(analyzeOnly, taskToDo, objectsToModify, FileFoldersWiping.SecureDeleteFile);
    }

    // The database is opened with System.Data.SQLite and the script of the task
    // is run on it. The sanitized result is then copied to a file of its own,
    // which replaces the original once the connection was closed.
    internal static IReadOnlyCollection<string> DoProcessing(bool analyzeOnly, BaseTask taskToDo,
        IEnumerable<XmlSqLiteToModifyObject>? objectsToModify, Func<string, bool> secureErase,
        Action<string, string, string>? replaceFile = null)
    {
        // The culture stays set on the thread after this method returns.
        System.Threading.Thread.CurrentThread.CurrentUICulture = CurrentCulture;

        // Case-insensitive, so paths that differ only in case count once.
        var databasesCouldNotBeSanitized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (objectsToModify == null)
        {
            return databasesCouldNotBeSanitized;
        }

        // Paths already reported in this call; a later object with the same path gets toReport
        // false and is not reported again.
        var reportedDatabases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var objectToModify in objectsToModify)
        {
            // Missing files are skipped silently and are not counted as failures.
            if (string.IsNullOrEmpty(objectToModify.Path) || !File.Exists(objectToModify.Path))
            {
                continue;
            }

            // A null result means a file named through the folder tag is missing; that database is
            // skipped without counting as a failure.
            var script = PrepareScript(objectToModify.Path, objectToModify.Script ?? string.Empty);
            if (script is null)
            {
                continue;
            }

            var toReport = IsReportedDatabase(objectToModify.Path) && !reportedDatabases.Contains(objectToModify.Path);
            // E.g. "places.sqlite" gets the copy "places.sqlite_OOSE" beside it.
            var copyPath = objectToModify.Path + "_OOSE";
            string oldCopyPath;
            // FailIfMissing makes Open throw rather than create an empty database if the file
            // vanished after the existence check; in analyze mode the file is opened read-only.
            using (var connection = new SQLiteConnection($"Data Source={objectToModify.Path};Read Only={analyzeOnly};FailIfMissing=True"))
            {
                try
                {
                    connection.Open();
                    // In analyze mode, or with a blank script, nothing is changed and only the
                    // copy is produced.
                    if (!analyzeOnly && !string.IsNullOrWhiteSpace(script))
                    {
                        // Set before the script so that rows it deletes have their freed space
                        // overwritten by SQLite rather than left readable.
                        ExecuteScript(connection, "PRAGMA secure_delete = ON;");
                        ExecuteScript(connection, script, objectToModify.Parameters);
                    }

                    // VACUUM INTO rejects a non-empty existing target, so a leftover copy must go
                    // first.
                    if (File.Exists(copyPath) && !EraseFile(copyPath, false))
                    {
                        throw new IOException($"The copy {copyPath} of an earlier run could not be removed.");
                    }

                    using (var command = connection.CreateCommand())
                    {
                        // Quotes in the path are doubled for the SQL literal, e.g. "O'Brien"
                        // becomes "O''Brien". The copy is rebuilt without free pages, so deleted
                        // content does not carry over.
                        command.CommandText = $"VACUUM INTO '{copyPath.Replace("'", "''")}';";
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while opening, running the script, or copying lands here; the
                    // database counts as failed and the replacement below is skipped through
                    // continue.
                    Helper.LogException(ex);
                    databasesCouldNotBeSanitized.Add(objectToModify.Path);
                    ChangedState?.Invoke(null,
                        new ExecutionEventArgs(taskToDo)
                        {
                            Status = Strings.DatabaseError,
                            Result = false,
                            ExecutionFinished = false,
                            ObjectName = objectToModify.Path,
                            ErrMsg = Strings.DatabaseError,
                            DatagridViewLogRowMessage = objectToModify.Path + " " + Strings.DatabaseError
                        });
                    if (toReport)
                    {
                        // Reports the size of the untouched original.
                        var length = new FileInfo(objectToModify.Path).Length;
                        InsertItemsIntoReport?.Invoke(null, new InsertItemsIntoReportEventArgs(objectToModify.Path, length, Strings.DatabaseError));
                        reportedDatabases.Add(objectToModify.Path);
                    }
                    continue;
                }
                finally
                {
                    // Runs before continue leaves the loop body; the replacement below happens
                    // only after the using block has released the connection.
                    connection.Close();
                }
            }

            if (analyzeOnly)
            {
                // The copy only proves the database can be read and copied, so it is wiped. If the
                // wipe fails or leaves the file, DiscardCopy tries again and falls back to a plain
                // delete.
                if (!EraseFile(copyPath, toReport) || File.Exists(copyPath))
                {
                    DiscardCopy(copyPath, file => EraseFile(file, false));
                }

                if (toReport)
                {
                    reportedDatabases.Add(objectToModify.Path);
                }
            }
            else
            {
                oldCopyPath = objectToModify.Path + OldCopySuffix;
                // On false the original is kept or moved back, and the copy is discarded when that
                // is possible.
                if (!ReplaceDatabase(objectToModify.Path, copyPath, oldCopyPath, replaceFile, file => EraseFile(file, false)))
                {
                    databasesCouldNotBeSanitized.Add(objectToModify.Path);
                    ReportFailure(taskToDo, objectToModify.Path, toReport);
                    if (toReport)
                    {
                        reportedDatabases.Add(objectToModify.Path);
                    }
                }
                else
                {
                    // After a successful swap the old copy holds the unsanitized content, so it is
                    // wiped; a failure here is reported but does not add the database to the
                    // returned set.
                    if (!EraseFile(oldCopyPath, toReport) || File.Exists(oldCopyPath))
                    {
                        ReportFailure(taskToDo, oldCopyPath, toReport);
                    }
                    // These belong to the replaced file and may still hold its content; companions
                    // that do not exist are skipped.
                    foreach (var companion in CompanionFiles(objectToModify.Path))
                    {
                        if (File.Exists(companion) && (!EraseFile(companion, toReport) || File.Exists(companion)))
                        {
                            ReportFailure(taskToDo, companion, toReport);
                        }
                    }
                    if (toReport)
                    {
                        reportedDatabases.Add(objectToModify.Path);
                    }
                }
            }
        }

        return databasesCouldNotBeSanitized;

        // Subscribes the events to FileFoldersWiping only for the duration of one wipe, and
        // forwards report entries only when report is set. Exceptions from the eraser turn into
        // false.
        bool EraseFile(string file, bool report)
        {
            FileFoldersWiping.FileFoldersWipingChangedState += ChangedState;
            if (report)
            {
                FileFoldersWiping.InsertItemsIntoReport += InsertItemsIntoReport;
            }
            try
            {
                return secureErase(file);
            }
            catch (Exception ex)
            {
                Helper.LogException(ex);
                return false;
            }
            finally
            {
                FileFoldersWiping.FileFoldersWipingChangedState -= ChangedState;
                if (report)
                {
                    FileFoldersWiping.InsertItemsIntoReport -= InsertItemsIntoReport;
                }
            }
        }
    }

    /// <summary>
    /// E.g. "Cookies" gives "Cookies-wal", "Cookies-shm" and "Cookies-journal".
    /// </summary>
    internal static string[] CompanionFiles(string databasePath)
    {
        return new[] { databasePath + "-wal", databasePath + "-shm", databasePath + "-journal" };
    }

    /// <summary>
    /// Returns true only when the replace delegate returns without throwing. On every false path,
    /// the copy is discarded only if the original is back at its place and no old copy remains.
    /// </summary>
    internal static bool ReplaceDatabase(string databasePath, string copyPath, string oldCopyPath,
        Action<string, string, string>? replaceFile, Func<string, bool> eraseFile)
    {
        // A leftover old copy from an earlier run is wiped first; if that fails, the copy is
        // discarded and the original stays as it is.
        if (File.Exists(oldCopyPath) && (!eraseFile(oldCopyPath) || File.Exists(oldCopyPath)))
        {
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning($"SQLite: old copy {oldCopyPath} could not be erased, {databasePath} is not replaced");
            DiscardCopy(copyPath, eraseFile);
            return false;
        }

        try
        {
            (replaceFile ?? ((source, destination, backup) => File.Replace(source, destination, backup, true)))(copyPath, databasePath, oldCopyPath);
            return true;
        }
        catch (Exception ex)
        {
            Helper.LogException(ex);
        }

        // A replace that failed after moving the original away leaves no file at databasePath;
        // moving the old copy back restores it.
        if (!File.Exists(databasePath) && File.Exists(oldCopyPath))
        {
            try
            {
                File.Move(oldCopyPath, databasePath);
            }
            catch (Exception ex)
            {
                Helper.LogException(ex);
            }
        }

        // Otherwise neither the copy nor the old copy is deleted, so one of them can still take
        // the database's place.
        if (File.Exists(databasePath) && !File.Exists(oldCopyPath))
        {
            DiscardCopy(copyPath, eraseFile);
        }
        else
        {
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error($"SQLite: {databasePath} could not be replaced, {copyPath} and {oldCopyPath} are left untouched");
        }
        return false;
    }

    /// <summary>
    /// Tries the eraser first and falls back to File.Delete if the eraser fails or the file
    /// remains; with no eraser it deletes directly. Errors are logged, not thrown.
    /// </summary>
    private static void DiscardCopy(string copyPath, Func<string, bool>? eraseFile = null)
    {
        if (!File.Exists(copyPath))
        {
            return;
        }
        if (eraseFile is not null && eraseFile(copyPath) && !File.Exists(copyPath))
        {
            return;
        }
        try
        {
            File.Delete(copyPath);
        }
        catch (Exception ex)
        {
            Helper.LogException(ex);
        }
    }

    private static void ReportFailure(BaseTask taskToDo, string path, bool toReport)
    {
        ChangedState?.Invoke(null,
            new ExecutionEventArgs(taskToDo)
            {
                Result = false,
                ObjectName = path,
                Status = Strings.DatabaseError,
                ErrMsg = Strings.DatabaseError,
                DatagridViewLogRowMessage = path + " " + Strings.DatabaseError
            });
        if (toReport)
        {
            InsertItemsIntoReport?.Invoke(null,
                new InsertItemsIntoReportEventArgs(path, File.Exists(path) ? new FileInfo(path).Length : 0L, Strings.DatabaseError));
        }
    }

    private static bool IsReportedDatabase(string path)
    {
        // Substring tests on the whole path. "History" is matched case-sensitively, while the
        // other names ignore case.
        return path.Contains("places.sqlite", StringComparison.OrdinalIgnoreCase)
               || path.Contains("favicons.sqlite", StringComparison.OrdinalIgnoreCase)
               || path.Contains("History", StringComparison.Ordinal)
               || CookieStore.IsCookieDatabase(path);
    }

    internal static IReadOnlyList<string> ExecuteScript(SQLiteConnection connection, string script)
    {
        return ExecuteScript(connection, script, null);
    }

    // A value is bound for every parameter the statement still refers to.
    // Statements on a missing table or column are skipped and returned.
    internal static IReadOnlyList<string> ExecuteScript(SQLiteConnection connection, string script,
        IReadOnlyDictionary<string, object?>? parameters)
    {
        var skippedStatements = new List<string>();
        try
        {
            foreach (var statement in SplitStatements(script))
            {
                using var command = new SQLiteCommand(statement, connection);
                BindParameters(command, statement, parameters);
                try
                {
                    command.ExecuteNonQuery();
                }
                catch (SQLiteException ex) when (IsMissingSchemaObject(ex))
                {
                    skippedStatements.Add(statement);
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("SQLite: statement skipped (" + ex.Message.Replace("\r\n", " ") + ") in " + connection.FileName);
                }
            }
        }
        catch
        {
            if (!connection.AutoCommit)
            {
                using var rollback = new SQLiteCommand("ROLLBACK", connection);
                rollback.ExecuteNonQuery();
            }
            throw;
        }
        return skippedStatements;
    }

    // The names the statement still refers to, bound from the values of the
    // task.
    private static void BindParameters(SQLiteCommand command, string statement,
        IReadOnlyDictionary<string, object?>? parameters)
    {
        // Without values, parameters in the statement stay unbound, which SQLite treats as NULL.
        if (parameters is null || parameters.Count == 0)
        {
            return;
        }
        // A name that repeats in a statement is bound once, and names with no entry in the
        // dictionary stay unbound.
        var bound = new HashSet<string>(StringComparer.Ordinal);
        // Masking keeps text such as '@x' inside a literal from being treated as a parameter.
        foreach (Match match in ParameterName.Matches(MaskQuoted(statement)))
        {
            if (bound.Add(match.Value) && parameters.TryGetValue(match.Value, out var value))
            {
                command.Parameters.AddWithValue(match.Value, value);
            }
        }
    }

    // No name is bound which only occurs inside a literal or an identifier.
    private static string MaskQuoted(string statement)
    {
        // Every quoted character, quotes included, becomes a space, so the length is unchanged: "a
        // = '@x' AND b = @y" keeps only "@y". A doubled quote closes and reopens, so 'it''s @x'
        // stays masked throughout.
        var masked = new StringBuilder(statement.Length);
        char? quote = null;
        foreach (var character in statement)
        {
            if (quote.HasValue)
            {
                if (character == quote.Value)
                {
                    quote = null;
                }
                masked.Append(' ');
            }
            else if (character is '"' or '\'' or '[' or '`')
            {
                // A bracketed name ends at ']'; the other quote characters close themselves.
                quote = character == '[' ? ']' : character;
                masked.Append(' ');
            }
            else
            {
                masked.Append(character);
            }
        }
        return masked.ToString();
    }

    private static bool IsMissingSchemaObject(SQLiteException ex)
    {
        // Relies on both the generic error code and SQLite's English message text.
        return ex.ResultCode == SQLiteErrorCode.Error
               && (ex.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase)
                   || ex.Message.Contains("no such column", StringComparison.OrdinalIgnoreCase));
    }

    // Statements are separated at `;`. Strings, quoted names and comments are
    // kept apart, a `;` inside them does not end the statement. Empty
    // statements never reach the database.
    internal static IReadOnlyList<string> SplitStatements(string script)
    {
        var statements = new List<string>();
        var current = new StringBuilder();
        char? quote = null;
        for (var index = 0; index < script.Length; index++)
        {
            var character = script[index];
            // A doubled quote closes and immediately reopens the quote, so '' inside a literal is
            // kept and never ends a statement.
            if (quote is not null)
            {
                current.Append(character);
                if (character == quote.Value)
                {
                    quote = null;
                }
                continue;
            }
            switch (character)
            {
                case '\'':
                case '"':
                case '`':
                    quote = character;
                    current.Append(character);
                    break;
                case '[':
                    quote = ']';
                    current.Append(character);
                    break;
                // "DELETE FROM a; -- x;\nDELETE FROM b" yields "DELETE FROM a" and "DELETE FROM
                // b"; the index jumps to the newline, which the loop then steps over. An
                // unterminated comment runs to the end of the script.
                case '-' when index + 1 < script.Length && script[index + 1] == '-':
                    var lineEnd = script.IndexOf('\n', index);
                    index = lineEnd < 0 ? script.Length : lineEnd;
                    current.Append(' ');
                    break;
                case '/' when index + 1 < script.Length && script[index + 1] == '*':
                    var commentEnd = script.IndexOf("*/", index + 2, StringComparison.Ordinal);
                    // Points the index at the closing '/' so the loop increment moves past it.
                    index = commentEnd < 0 ? script.Length : commentEnd + 1;
                    current.Append(' ');
                    break;
                case ';':
                    AddStatement();
                    break;
                default:
                    current.Append(character);
                    break;
            }
        }
        AddStatement();
        return statements;

        void AddStatement()
        {
            // The ';' itself is never included, and runs like ";;" or whitespace-only text add
            // nothing.
            var statement = current.ToString().Trim();
            if (statement.Length > 0)
            {
                statements.Add(statement);
            }
            current.Clear();
        }
    }

    // The location is known only once the database was opened, the generated
    // script carries `%DBFOLDER%` instead. A tag which does not lead to an
    // existing file makes the database be skipped.
    internal static string? PrepareScript(string databasePath, string script)
    {
        if (!script.Contains(DatabaseFolderTag, StringComparison.Ordinal))
        {
            return script;
        }
        var databaseFolder = Path.GetDirectoryName(databasePath) ?? string.Empty;
        // For "ATTACH '%DBFOLDER%\favicons.sqlite' AS f" with the database at C:\P\places.sqlite,
        // C:\P\favicons.sqlite must exist. A tag not followed by a backslash is not checked but is
        // still replaced.
        foreach (Match match in Regex.Matches(script, Regex.Escape(DatabaseFolderTag) + @"\\([^']+)'"))
        {
            if (!File.Exists(Path.Combine(databaseFolder, match.Groups[1].Value)))
            {
                return null;
            }
        }
        // The tag becomes "C:\P", with quotes doubled so the folder fits inside a SQL literal.
        return script.Replace(DatabaseFolderTag, databaseFolder.Replace("'", "''"), StringComparison.Ordinal);
    }
}
