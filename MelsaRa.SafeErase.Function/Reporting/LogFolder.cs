/*
 * Creates per-run log folders and copies log files and folders to a destination such as a USB
 * stick. GetPath builds the wanted path, Create turns it into a new, unused directory, and Copy
 * walks the sources through CopyFile and CopyDirectory. Failures on single items are caught,
 * logged and collected as messages, so one bad file does not stop the rest, and the count and
 * messages come back in a LogCopyResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Reporting;

public static class LogFolder
{
	/// <summary>
	/// Characters not allowed in file names become '_', so a name such as A/B gives A_B; an empty
	/// or whitespace-only result falls back to PC.
	/// </summary>
	public static string GetPath(string root, string computerName, DateTime time)
	{
		var invalid = Path.GetInvalidFileNameChars();
		var safeName = new string(computerName.Select(c => invalid.Contains(c) ? '_' : c).ToArray());

		if (string.IsNullOrWhiteSpace(safeName))
		{
			safeName = "PC";
		}

		// The stamp has one-second resolution in invariant culture, so two runs in the same second
		// get the same name, which Create resolves.
		var name = safeName + '_' + time.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);

		return Path.Combine(root, SharedGlobals.LogsFolderName, name);
	}

	public static string Create(string root, string computerName, DateTime time)
	{
		var wanted = GetPath(root, computerName, time);
		var folder = wanted;
		var suffix = 2;

		// If the wanted folder exists, tries wanted_2, wanted_3 and so on, and creates the first
		// one that does not exist.
		while (Directory.Exists(folder))
		{
			folder = wanted + '_' + suffix.ToString(CultureInfo.InvariantCulture);
			suffix++;
		}

		Directory.CreateDirectory(folder);

		return folder;
	}

	/// <summary>
	/// Kopierar filer och mappar till destinationen. Filer som redan ligger i destinationen och
	/// mappar som innehåller destinationen hoppas över: destinationen är vanligen USB-minnet, och
	/// väljer man hela USB-minnet som källa skulle kopian annars kopiera in i sig själv.
	/// </summary>
	public static LogCopyResult Copy(IEnumerable<string> sources, string destination)
	{
		var copied = 0;
		var failed = new List<string>();

		var fullDestination = Path.GetFullPath(destination);

		// Blank entries are dropped, and entries that differ only in case are copied once.
		var distinct = sources
			.Where(source => !string.IsNullOrWhiteSpace(source))
			.Distinct(StringComparer.OrdinalIgnoreCase);

		foreach (var source in distinct)
		{
			var fullSource = Path.GetFullPath(source);

			if (File.Exists(fullSource))
			{
				if (IsInside(fullSource, fullDestination))
				{
					continue;
				}

				// An existing name in the destination gets a numbered suffix, because CopyFile
				// opens the target with CreateNew and would fail otherwise.
				var fileTarget = UniquePath(Path.Combine(fullDestination, Path.GetFileName(fullSource)));
				CopyFile(fullSource, fileTarget, ref copied, failed);
			}
			else if (Directory.Exists(fullSource) && !IsInside(fullDestination, fullSource))
			{
				// Trimming backslash and colon lets a drive root like E:\ yield the name E;
				// GetFileName of E:\ itself is empty, and the copy would then land directly in the
				// destination.
				var folderTarget = UniquePath(Path.Combine(fullDestination, Path.GetFileName(fullSource.TrimEnd('\\', ':'))));
				CopyDirectory(fullSource, folderTarget, ref copied, failed);
			}
		}

		return new LogCopyResult(destination, copied, failed);
	}

	/// <summary>
	/// Only a failure to create or list this folder ends it early and is recorded against the
	/// folder; file failures are caught in CopyFile and subfolder failures in their own call.
	/// </summary>
	private static void CopyDirectory(string source, string destination, ref int copied, List<string> failed)
	{
		try
		{
			Directory.CreateDirectory(destination);

			foreach (var file in Directory.GetFiles(source))
			{
				CopyFile(file, Path.Combine(destination, Path.GetFileName(file)), ref copied, failed);
			}

			foreach (var folder in Directory.GetDirectories(source))
			{
				CopyDirectory(folder, Path.Combine(destination, Path.GetFileName(folder)), ref copied, failed);
			}
		}
		catch (Exception ex)
		{
			Helper.LogException(ex);
			failed.Add(source + ": " + ex.Message);
		}
	}

	private static void CopyFile(string source, string destination, ref int copied, List<string> failed)
	{
		try
		{
			// Sharing write and delete lets a file still held open by another process, such as a
			// live log, be read.
			using (var input = new FileStream(source, FileMode.Open, FileAccess.Read,
				FileShare.Read | FileShare.Write | FileShare.Delete))
			using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				input.CopyTo(output);
				// Flushes to the device before the stream closes, which matters when the stick is
				// pulled right after copying.
				output.Flush(true);
			}

			File.SetLastWriteTime(destination, File.GetLastWriteTime(source));

			copied++;
		}
		catch (Exception ex)
		{
			Helper.LogException(ex);
			failed.Add(source + ": " + ex.Message);
		}
	}

	/// <summary>
	/// For an existing log.txt returns log_2.txt, then log_3.txt; a folder E becomes E_2. Names
	/// taken by files and by folders both count as taken.
	/// </summary>
	private static string UniquePath(string path)
	{
		if (!File.Exists(path) && !Directory.Exists(path))
		{
			return path;
		}

		var folder = Path.GetDirectoryName(path) ?? string.Empty;
		var name = Path.GetFileNameWithoutExtension(path);
		var extension = Path.GetExtension(path);

		var suffix = 2;
		while (true)
		{
			var candidate = Path.Combine(folder, name + '_' + suffix.ToString(CultureInfo.InvariantCulture) + extension);

			if (!File.Exists(candidate) && !Directory.Exists(candidate))
			{
				return candidate;
			}

			suffix++;
		}
	}

	/// <summary>
	/// Appending a backslash before the prefix test keeps C:\Logs2 from counting as inside C:\Logs;
	/// equal paths count as inside.
	/// </summary>
	private static bool IsInside(string path, string folder)
	{
		var basePath = folder.TrimEnd('\\') + '\\';

		return string.Equals(path.TrimEnd('\\'), folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
		       || path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
	}
}
