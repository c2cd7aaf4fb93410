using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Function.Browser.Cookies;

/// <summary>
/// Rewrites a prepared erase plan so that the scripts spare the selected cookies.
/// </summary>
public static class CookieKeepPlan
{
    /// <summary>
    /// Whether a task is an internet-files task that erases cookies.
    /// </summary>
    public static bool AppliesTo(BaseTask task) =>
        task is DeleteInternetFilesTask && task.InternetFileType == XmlInternetFileType.Cookies;

    /// <summary>
    /// Replaces the whole-file targets of cookie databases with SQL-filtered ones.
    /// A no-op when nothing is kept, so empty lists keep the native erase behaviour.
    /// </summary>
    /// <returns>Paths of the databases that were rewritten.</returns>
    public static IReadOnlyList<string> Apply(
        BaseTask task,
        IEnumerable<CookieKeepEntry>? keep,
        ref List<EraseTarget>? targets,
        ref List<XmlSqLiteToModifyObject>? sqLiteObjects)
    {
        ArgumentNullException.ThrowIfNull(task);

        if (!AppliesTo(task))
        {
            return [];
        }

        // Only files the task itself predefines may be rewritten, compared without regard to case.
        var predefinedFiles = new HashSet<string>(
            (task.PredefinedEraseTargets ?? []).OfType<FileTarget>().Select(target => target.Path),
            StringComparer.OrdinalIgnoreCase);

        return Apply(keep, ref targets, ref sqLiteObjects, path => predefinedFiles.Contains(path));
    }

    internal static IReadOnlyList<string> Apply(
        IEnumerable<CookieKeepEntry>? keep,
        ref List<EraseTarget>? targets,
        ref List<XmlSqLiteToModifyObject>? sqLiteObjects,
        Func<string, bool>? isCandidate = null)
    {
        // The list must exist even though the parameter is nullable.
        ArgumentNullException.ThrowIfNull(targets);

        var entries = CookieKeepSql.Distinct(keep);
        // Nothing kept leaves both lists untouched and the native erase in place.
        if (entries.Count == 0)
        {
            return [];
        }

        var rewritten = new List<EraseTarget>();
        // A copy, so the caller's script list is replaced only when at least one database is
        // rewritten.
        var rewrittenScripts = sqLiteObjects is not null ? [.. sqLiteObjects] : new List<XmlSqLiteToModifyObject>();
        var rewrittenPaths = new List<string>();

        foreach (var target in targets)
        {
            // Anything else stays a whole-file erase. An unreadable header (null) does not equal
            // false, so that file is still rewritten. With no isCandidate, every cookie store
            // counts.
            if (target is not FileTarget file
                || !CookieStore.TryGetKind(file.Path, out var kind)
                || isCandidate?.Invoke(file.Path) == false
                || IsSqLiteDatabase(file.Path) == false)
            {
                rewritten.Add(target);
                continue;
            }

            // A second target for the same database is dropped, and no second script is added.
            if (rewrittenPaths.Contains(file.Path, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            var (script, parameters) = CookieKeepSql.BuildDeleteScript(kind, entries).Value;

            rewrittenScripts.Add(new XmlSqLiteToModifyObject
            {
                Path = file.Path,
                Script = script,
                Parameters = parameters,
            });

            rewrittenPaths.Add(file.Path);
        }

        // Nothing matched, so both ref arguments keep their original lists.
        if (rewrittenPaths.Count == 0)
        {
            return [];
        }

        // The database's FileTarget is gone from the new list, so the file is no longer deleted
        // whole; its script removes rows instead.
        targets = rewritten;
        sqLiteObjects = rewrittenScripts;
        return rewrittenPaths;
    }

    /// <summary>
    /// <c>-wal</c>, <c>-shm</c> and <c>-journal</c> file names in a target folder. A database
    /// whose SQL pass fails keeps its full content; deleting these three files beside it would
    /// cost the user exactly the cookies that were selected to stay.
    /// </summary>
    private static readonly string[] CompanionSuffixes = ["-wal", "-shm", "-journal"];

    /// <summary>
    /// Drops the companion files of databases whose SQL pass failed. Non-file targets always stay.
    /// With no failures, the same list instance is returned.
    /// </summary>
    public static List<EraseTarget> KeepCompanionFiles(
    List<EraseTarget> targets,
    IEnumerable<string> failedDatabases)
    {
        ArgumentNullException.ThrowIfNull(targets);

        var companions = new HashSet<string>(
            failedDatabases.SelectMany(database => CompanionSuffixes.Select(suffix => database + suffix)),
            StringComparer.OrdinalIgnoreCase);

        if (companions.Count == 0)
        {
            return targets;
        }

        return targets
            .Where(target => target is not FileTarget || !companions.Contains(target.Path))
            .ToList();
    }

    private static readonly byte[] SqLiteHeader = "SQLite format 3\0"u8.ToArray();

    internal static bool? IsSqLiteDatabase(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

            Span<byte> header = stackalloc byte[16];
            // A file shorter than 16 bytes is reported as not SQLite rather than as an error.
            return stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length
                && header.SequenceEqual(SqLiteHeader);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Unknown: the file could not be opened to check its header.
            return null;
        }
    }
}
