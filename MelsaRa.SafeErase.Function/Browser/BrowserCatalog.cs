using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.SafeErase.Function.Browser.Configuration;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;

namespace MelsaRa.SafeErase.Function.Browser;

public static class BrowserCatalog
{
    /// <summary>
    /// The internal program key of Microsoft Edge.
    /// </summary>
    public const string EdgeKey = "edge";

    /// <summary>
    /// Additional task id of the Edge history task, added to the catalog's
    /// history task ids of Edge.
    /// </summary>
    public static readonly Guid LegacyEdgeHistoryTaskId =
        new("68C8094D-92B2-4664-9328-D733016DA2AB");

    /// <summary>
    /// Rebuilt from the catalog on every access, so each read filters and sorts again and returns a
    /// new list.
    /// </summary>
    public static IReadOnlyList<XmlProgram> Browsers =>
        GetBrowsers(XmlPrograms.Catalog);

    public static IEnumerable<string> Keys => Browsers.Select(program => program.Key);


    /// <summary>
    /// All programs of the given catalog that carry a key, sorted by
    /// display name.
    /// </summary>
    public static IReadOnlyList<XmlProgram> GetBrowsers(XmlPrograms catalog)
    {
        var browsers = new List<XmlProgram>();
        browsers.AddRange(catalog.Programs
            .Where(program => !string.IsNullOrWhiteSpace(program.Key))
            .OrderBy(DisplayNameOf, StringComparer.OrdinalIgnoreCase));
        return browsers.AsReadOnly();
    }

    /// <summary>
    /// Falls back from DisplayName to Name to Key, and to an empty string when all three are
    /// missing.
    /// </summary>
    public static string DisplayNameOf(XmlProgram program) =>
        string.IsNullOrWhiteSpace(program.DisplayName)
            ? string.IsNullOrWhiteSpace(program.Name) ? program.Key ?? string.Empty : program.Name
            : program.DisplayName;

    public static string DisplayNameOf(string key)
    {
        var program = XmlPrograms.GetProgram(key);
        // An unknown key is shown as the key itself.
        return program is null ? key : DisplayNameOf(program);
    }

    /// <summary>
    /// Filled once per category and never cleared, so later catalog changes do not reach TaskIdsOf.
    /// </summary>
    private static readonly ConcurrentDictionary<XmlPrivacyCategory, IReadOnlyDictionary<string, Guid[]>> _taskIds = new();

    /// <summary>
    /// Browser key -> task ids of the category, computed once per category
    /// from the catalog.
    /// </summary>
    public static IReadOnlyDictionary<string, Guid[]> TaskIdsOf(XmlPrivacyCategory category) =>
        _taskIds.GetOrAdd(category, value => GetTaskIds(XmlPrograms.Catalog, value));

    public static IReadOnlyDictionary<string, Guid[]> GetTaskIds(XmlPrograms catalog, XmlPrivacyCategory category)
    {
        var result = new Dictionary<string, Guid[]>(StringComparer.OrdinalIgnoreCase);
        // The default category yields an empty map.
        if (category == default)
            return result;
        foreach (var program in GetBrowsers(catalog))
        {
            var ids = new List<Guid>();
            foreach (var task in program.Tasks.Where(task => task.PrivacyCategory == category))
                if (Guid.TryParse(task.Id, out var id))
                    ids.Add(id);
            if (category == XmlPrivacyCategory.History && string.Equals(program.Key, EdgeKey, StringComparison.OrdinalIgnoreCase))
                ids.Add(LegacyEdgeHistoryTaskId);
            // Browsers without ids get no entry, so callers must handle missing keys.
            if (ids.Count > 0)
                result[program.Key] = ids.ToArray();
        }
        return result;
    }

    /// <summary>
    /// All known browsers minus the given deselected keys.
    /// </summary>
    public static HashSet<string> SelectedKeys(IEnumerable<string> deselectedKeys) =>
        SelectedKeys(Keys, deselectedKeys);

    public static HashSet<string> SelectedKeys(IEnumerable<string> keys,
        IEnumerable<string> deselectedKeys)
    {
        var selected = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
        // Uses the set's comparer, so deselection ignores case; unknown keys have no effect.
        selected.ExceptWith(deselectedKeys);
        return selected;
    }
}
