using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.Function.Browser.Cookies;

/// <summary>
/// Locates the cookie databases of a prepared erase plan and reads their hosts.
/// Read-only.
/// </summary>
public static class CookieHostReader
{
	/// <summary>
	/// Resolves the cookie databases among the plan's file targets, taken from the same tasks
	/// that will later run the erase script.
	/// </summary>
	public static IReadOnlyList<CookieSource> FindSources(IEnumerable<BaseTask> tasks)
	{
		var sources = new List<CookieSource>();

		foreach (var task in tasks ?? [])
		{
			if (!CookieKeepPlan.AppliesTo(task) || task.PredefinedEraseTargets is null)
			{
				continue;
			}

			foreach (var target in task.PredefinedEraseTargets.OfType<FileTarget>())
			{
				if (CookieStore.IsCookieDatabase(target.Path)
					&& !sources.Any(source => string.Equals(source.DatabasePath, target.Path, StringComparison.OrdinalIgnoreCase)))
				{
					sources.Add(new CookieSource(task.ProgramName ?? string.Empty, target.Path));
				}
			}
		}

		return sources;
	}

	/// <summary>
	/// Reads the hosts of all reachable databases in one pass. A database that cannot be read
	/// is reported, not thrown.
	/// </summary>
	public static CookieHostScan Read(IEnumerable<CookieSource> sources)
	{
		ArgumentNullException.ThrowIfNull(sources);

		var totals = new Dictionary<string, (int count, SortedSet<string> browsers)>(StringComparer.Ordinal);
		var unreadable = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);

		foreach (var source in sources)
		{
			if (!CookieStore.TryGetKind(source.DatabasePath, out var kind))
			{
				continue;
			}

			var rows = ReadDatabase(source.DatabasePath, kind);
			if (rows is null)
			{
				unreadable.Add(source.BrowserName);
				continue;
			}

			foreach (var (host, count) in rows)
			{
				var normalized = CookieDomain.NormalizeHost(host);
				if (normalized.Length == 0)
				{
					continue;
				}

				if (!totals.TryGetValue(normalized, out var total))
				{
					total = (0, new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase));
				}

				total.browsers.Add(source.BrowserName);
				totals[normalized] = (total.count + count, total.browsers);
			}
		}

		var hosts = totals
			.Select(pair => new CookieHostInfo(pair.Key, pair.Value.count, [.. pair.Value.browsers]))
			.OrderBy(info => info.Host, StringComparer.Ordinal)
			.ToList();

		return new CookieHostScan(hosts, [.. unreadable]);
	}

	/// <summary>
	/// Groups a database's cookie rows by host with a fixed read-only statement. Two connection
	/// strings are tried: a plain read-only one, then an immutable URI for databases that the
	/// running browser keeps locked.
	/// </summary>
	/// <returns>
	/// Cookie count per host, or <see langword="null"/> when the file cannot be read.
	/// </returns>
	internal static IReadOnlyList<(string Host, int Count)>? ReadDatabase(string path, CookieStoreKind kind)
	{
		var column = CookieStore.HostColumn(kind);
		var statement = $"SELECT {column}, COUNT(*) FROM {CookieStore.TableName(kind)} GROUP BY {column}";

		var connectionStrings = new[]
		{
			$"Data Source={path};Read Only=True;FailIfMissing=True;Pooling=False;Default Timeout=2",
			$"FullUri={new Uri(path).AbsoluteUri}?immutable=1;Read Only=True;FailIfMissing=True;Pooling=False",
		};

		foreach (var connectionString in connectionStrings)
		{
			try
			{
				var rows = new List<(string Host, int Count)>();

				using var connection = new SQLiteConnection(connectionString);
				connection.Open();

				using var command = new SQLiteCommand(statement, connection);
				using var reader = command.ExecuteReader();
				while (reader.Read())
				{
					if (!reader.IsDBNull(0))
					{
						rows.Add((reader.GetValue(0)?.ToString() ?? string.Empty, Convert.ToInt32(reader.GetValue(1))));
					}
				}

				return rows;
			}
			catch (Exception exception)
			{
				Log?.Info("Cookie hosts not readable from " + path + ": " + exception.Message.Replace("\r\n", " "));
			}
		}

		return null;
	}
}
