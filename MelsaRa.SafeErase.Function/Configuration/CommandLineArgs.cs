using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Configuration
{
    public static class CommandLineArgs
    {
        #region Properties
        private static string SilentModeCommandLineArgument { get; set; } = "/SILENT";
        private static string FileShredderCommandLineArgument { get; set; } = "/FILE";
        public static string PingCommandLineArgument { get; set; } = "/PING";
        public static string RestartCommandLineArgument { get; set; } = "/RESTART";
        public static string InstallCommandLineArgument { get; set; } = "/INSTALL";
        public static string UninstallCommandLineArgument { get; set; } = "/UNINSTALL";
        public static string CompatCommandLineArgument { get; set; } = "/COMPAT";
        public static string StartServiceCommandLineArgument { get; set; } = "/STARTSVC";
        public static string PrepareUninstallCommandLineArgument { get; set; } = "/PREPAREUNINSTALL";
        private static string EmptyTrashCommandLineArgument { get; set; } = "/EMPTYREC";
        private static string DoAnalyseOnStartCommandLineArgument { get; set; } = "/DOANALYZEONSTART";
        public static string FreeSpaceCommandLineArgument { get; set; } = "/FREESPACE";

        public static bool Success { get; private set; }
        public static bool RecyclerWiping { get; private set; }
        public static bool StartInSilentMode { get; private set; }
        public static bool DoAnalyseOnStart { get; private set; }
        public static bool StartedFromFileShredder { get; private set; }
        public static bool CompatMode { get; private set; }
        public static bool StartService { get; private set; }
        public static string? StartCmdLine { get; private set; }
        public static string? WorkingDirectory { get; private set; }

        // Installation actions as launch options (mutually exclusive, exit after doing the work).
        public static bool Install { get; private set; }
        public static bool Uninstall { get; private set; }
        public static bool PrepareUninstall { get; private set; }
        public static string? MaintenanceToken { get; private set; }
        /// <summary>Volumes named by <see cref="FreeSpaceCommandLineArgument"/>; <c>null</c> when the argument is absent.</summary>
        public static IReadOnlyList<string>? FreeSpaceVolumes { get; private set; }

        /// <summary>
        /// Splits a /FREESPACE parameter — "C:|D:", "C:;D:" or any mix of '|' and ';' — into normalized volumes, without
        /// repeats. A missing or empty parameter gives no volumes.
        /// </summary>
        public static IReadOnlyList<string> ParseVolumeList(string? volumes)
        {
            if (string.IsNullOrWhiteSpace(volumes))
            {
                return Array.Empty<string>();
            }
            var result = new List<string>();
            foreach (var volume in volumes.Split(new[] { '|', ';' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeVolume).Where(volume => volume.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                result.Add(volume);
            }

            return result;
        }

        /// <summary>
        /// A volume in the canonical form the erase targets use: "C:" rather than "c" or "C:\". Anything that is not a
        /// volume — a path, a word — comes back only trimmed, so the caller can tell it is nonsense.
        /// </summary>
        public static string NormalizeVolume(string volume)
        {
            var normalized = volume.Trim().Trim('"').TrimEnd('\\');
            return normalized.Length == 2 && char.IsLetter(normalized[0]) && normalized[1] == ':'
                ? char.ToUpperInvariant(normalized[0]) + ":"
                : normalized;
        }

        /// <summary>
        /// Arguments for a helper launch: the service and compat switches first, as requested, followed by the given
        /// arguments without the service switch (and without the compat switch when it is already added).
        /// </summary>
        public static string BuildRestartArguments(IEnumerable<string> arguments, bool restartService, bool useCompatMode)
        {
            var helperArguments = new List<string>();
            if (restartService)
            {
                helperArguments.Add(StartServiceCommandLineArgument);
            }
            if (useCompatMode)
            {
                helperArguments.Add(CompatCommandLineArgument);
            }
            helperArguments.AddRange(arguments
                .Where(arg => !arg.Equals(StartServiceCommandLineArgument, StringComparison.OrdinalIgnoreCase)
                              && (!useCompatMode || !arg.Equals(CompatCommandLineArgument, StringComparison.OrdinalIgnoreCase)))
                .ToList());
            return BuildCommandLine(helperArguments);
        }

        public static string BuildCommandLine(IEnumerable<string> arguments)
            => string.Join(" ", arguments.Select(QuoteArgument));

        /// <summary>
        /// Arguments for handing <paramref name="paths"/> to a helper process for shredding: the silent flag, the file switch, and
        /// every path joined by '|' into one quoted argument behind it.
        /// </summary>
        public static string BuildFileShredderArguments(IEnumerable<string> paths)
            => $"{SilentModeCommandLineArgument} {FileShredderCommandLineArgument} {QuoteArgument(string.Join("|", paths))}";

        /// <summary>
        /// The inverse of the standard command-line parsing rules: a path with a space in it has to come back as one argument,
        /// a backslash only matters in front of a quote, and a path's trailing backslash has to be doubled — otherwise it would
        /// escape the quote that closes the argument.
        /// </summary>
        public static string QuoteArgument(string argument)
        {
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return argument;
            }
            var result = new System.Text.StringBuilder("\"");
            var backslashes = 0;
            foreach (var character in argument)
            {
                if (character == '\\')
                {
                    backslashes++;
                    continue;
                }
                result.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
                result.Append(character);
                backslashes = 0;
            }
            result.Append('\\', backslashes * 2);
            result.Append('"');
            return result.ToString();
        }
        #endregion

        public static void ResetArgs()
        {
            StartedFromFileShredder = false;
            StartInSilentMode = false;
            FreeSpaceVolumes = null;
        }

        public static void SetArgs(IEnumerable<string> argList)
        {
            Success = true;
            PrepareUninstall = false;
            MaintenanceToken = null;
            for (int i = 0; i < argList.Count(); i++)
            {
                string? arg = argList.ElementAt(i);
                if (i == 0 && arg != null)
                {
                    StartCmdLine = arg.ToLower().Replace(".dll", ".exe");
                    WorkingDirectory = AppContext.BaseDirectory;
                    continue;
                }

                if (arg == null)
                {
                    continue;
                }
                if (arg.Equals(SilentModeCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                {
                    StartInSilentMode = true;
                }
                else if (arg.Equals(EmptyTrashCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                {
                    RecyclerWiping = true;
                }
                else if (arg.Equals(DoAnalyseOnStartCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                {
                    DoAnalyseOnStart = true;
                }
                else if (arg.Equals(FileShredderCommandLineArgument, StringComparison.CurrentCultureIgnoreCase)
                         || ContextMenuFileList.IsListArgument(arg)
                         || ContextMenuFileList.IsHashArgument(arg))
                {
                    StartedFromFileShredder = true;
                    // When the paths travel as a list file (or with their hash), the next argument is not part of them.
                    if (i + 1 < argList.Count() && !ContextMenuFileList.IsListArgument(arg) && !ContextMenuFileList.IsHashArgument(arg))
                    {
                        i++;
                    }
                }
                else if (arg.Equals(CompatCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                {
                    CompatMode = true;
                }
                else if (arg.Equals(StartServiceCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                {
                    StartService = true;
                }
                else if (arg.Equals(FreeSpaceCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                {
                    // The value — "C:|D:", "C:;D:", or nothing — is only skipped over when it is not itself a switch.
                    var volumes = i + 1 < argList.Count() ? argList.ElementAt(i + 1) : null;
                    if (volumes != null && !volumes.StartsWith('/'))
                    {
                        i++;
                    }
                    else
                    {
                        volumes = null;
                    }
                    FreeSpaceVolumes = ParseVolumeList(volumes);
                }
                else if (arg.Equals(InstallCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                {
                    Install = true;
                }
                else if (arg.Equals(UninstallCommandLineArgument, StringComparison.CurrentCultureIgnoreCase))
                {
                    Uninstall = true;
                }
                else if (arg.Equals(PrepareUninstallCommandLineArgument, StringComparison.OrdinalIgnoreCase)
                         || arg.StartsWith(PrepareUninstallCommandLineArgument + ":", StringComparison.OrdinalIgnoreCase))
                {
                    PrepareUninstall = true;
                    MaintenanceToken = arg.Length > PrepareUninstallCommandLineArgument.Length + 1
                        ? arg[(PrepareUninstallCommandLineArgument.Length + 1)..] : null;
                }
                else
                {
                    Success = false;
                    return;
                }
            }
        }
    }
}
