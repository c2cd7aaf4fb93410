using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.SafeErase.Function.Browser.Cookies;

/// <summary>
/// The SQL that erases the cookies of a cookie database except the ones of the kept domains.
/// </summary>
public static class CookieKeepSql
{
    /// <summary>
    /// The entries with a valid domain, in normalized form, each once.
    /// </summary>
    public static List<CookieKeepEntry> Distinct(IEnumerable<CookieKeepEntry>? entries)
    {
        var result = new List<CookieKeepEntry>();
        foreach (var entry in entries ?? [])
        {
            var domain = CookieDomain.Normalize(entry?.Domain);
            if (domain is null)
            {
                continue;
            }

            var normalized = new CookieKeepEntry(domain, entry.IncludeSubdomains);
            if (!result.Contains(normalized))
            {
                result.Add(normalized);
            }
        }

        return result;
    }

    /// <summary>
    /// A DELETE of every cookie whose host no entry covers; the domains are bound as parameters. Null when nothing is kept.
    /// </summary>
    public static (string Script, IReadOnlyDictionary<string, object?> Parameters)? BuildDeleteScript(
        CookieStoreKind kind, IEnumerable<CookieKeepEntry> entries)
    {
        var kept = Distinct(entries);
        if (kept.Count == 0)
        {
            return null;
        }

        // The host as CookieKeepEntry.Matches compares it: without leading dots, in lower case.
        var host = $"lower(ltrim({CookieStore.HostColumn(kind)}, '.'))";
        var parameters = new Dictionary<string, object?>(StringComparer.Ordinal);
        var conditions = new List<string>();
        for (var index = 0; index < kept.Count; index++)
        {
            var name = "@keep" + index;
            parameters[name] = kept[index].Domain;
            conditions.Add($"{host} = {name}");
            if (kept[index].IncludeSubdomains)
            {
                var subdomains = "@keepsub" + index;
                parameters[subdomains] = "%." + kept[index].Domain.Replace("_", "\\_", StringComparison.Ordinal);
                conditions.Add($"{host} LIKE {subdomains} ESCAPE '\\'");
            }
        }

        var script = $"DELETE FROM {CookieStore.TableName(kind)} WHERE NOT ({string.Join(" OR ", conditions)});";
        return (script, parameters);
    }
}
