/*
 * Turns the process arguments into a CommandLineParseResult and then into the erase tasks to run.
 * ParseArguments walks the arguments once, skipping the executable path at index 0, and sets flags
 * for the switches it recognizes. It collects file paths either from a context-menu list file,
 * read together with an optional hash, or from a pipe-delimited /FILE value or a lone standalone
 * argument. CreateTasksFromArguments takes that result: it returns no tasks after a failed parse,
 * adds the recycler task when requested, and adds the file task only for paths that pass
 * validation and exist. Failures are reported through ErrorMessage or the service log rather than
 * thrown.
 */
using System.IO;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources;

namespace MelsaRa.SafeErase.Function.Configuration
{
    public class CommandLineParseResult
    {
        public bool Success { get; set; }
        public bool WipeRecycler { get; set; }
        public bool FileShredder { get; set; }
        /// <summary>
        /// Stays null unless a list argument is seen; ParseArguments tests it against null to
        /// prefer the list file over /FILE or standalone paths.
        /// </summary>
        public string FileListPath { get; set; } = null!;
        public string[] FilePaths { get; set; } = Array.Empty<string>();
        public bool IsSilentMode { get; set; }
        public bool DoAnalyseOnStart { get; set; }
        public bool CompatMode { get; set; }
        public string ErrorMessage { get; set; } = null!;
        public string OriginalCommandLine { get; set; } = null!;

        /// <summary>
        /// Success starts true; ParseArguments sets it again at the end of the parse or in its
        /// catch.
        /// </summary>
        public CommandLineParseResult()
        {
            Success = true;
        }
    }

    public static class CommandLineInitializer
    {
        /// <summary>
        /// Parses the command-line arguments for file/folder deletion and cleanup actions.
        /// </summary>
        /// <param name="args">Command line arguments</param>
        /// <returns>Parsed command line options</returns>
        public static CommandLineParseResult ParseArguments(string[] args)
        {
            // The arguments are joined with single spaces and no quoting, so a path containing
            // spaces cannot be split back out of OriginalCommandLine unambiguously.
            var result = new CommandLineParseResult
            {
                OriginalCommandLine = string.Join(" ", args)
            };

            try
            {
                string standalonePath = null;
                string filePath = null;
                string argListSha256 = null;

                // i is also advanced inside the loop by /FILE and /FREESPACE, so their values are
                // not read as separate arguments.
                for (var i = 0; i < args.Length; i++)
                {
                    var arg = args[i];

                    // The first argument is the executable path
                    if (i == 0)
                        continue;

                    if (arg.Equals("/SILENT", StringComparison.OrdinalIgnoreCase))
                    {
                        result.IsSilentMode = true;
                    }
                    else if (arg.Equals("/EMPTYREC", StringComparison.OrdinalIgnoreCase))
                    {
                        result.WipeRecycler = true;
                    }
                    else if (arg.Equals("/DOANALYZEONSTART", StringComparison.OrdinalIgnoreCase))
                    {
                        result.DoAnalyseOnStart = true;
                    }
                    else if
                    (
                        arg.Equals("/FILE", StringComparison.OrdinalIgnoreCase)
                    )
                    {
                        result.FileShredder = true;
                        if (i + 1 < args.Length)
                        {
                            // The next argument is taken as the path value even if it starts with
                            // '/'; a /FILE at the very end sets FileShredder with no value.
                            filePath = args[++i];
                        }
                    }
                    else if (arg.Equals("/COMPAT", StringComparison.OrdinalIgnoreCase))
                    {
                        result.CompatMode = true;
                    }
                    else if (arg.Equals(CommandLineArgs.StartServiceCommandLineArgument, StringComparison.OrdinalIgnoreCase)
                             || LaunchOrigin.IsOriginArgument(arg))
                    {
                        // Launch options that do not concern the tasks.
                    }
                    else if (arg.Equals(CommandLineArgs.FreeSpaceCommandLineArgument, StringComparison.OrdinalIgnoreCase))
                    {
                        // Here the volume value is only stepped over, and only when it is not
                        // itself a switch, so in "/FREESPACE /SILENT" the /SILENT is still seen.
                        if (i + 1 < args.Length && !args[i + 1].StartsWith('/'))
                        {
                            i++;
                        }
                    }
                    else if (ContextMenuFileList.IsListArgument(arg))
                    {
                        // Drops the prefix and any surrounding quotes to leave the list file path.
                        result.FileListPath = arg.Substring(ContextMenuFileList.ListPrefix.Length).Trim('"');
                    }
                    else if (ContextMenuFileList.IsHashArgument(arg))
                    {
                        argListSha256 = arg.Substring(ContextMenuFileList.HashPrefix.Length);
                    }
                    else
                    {
                        // Every unrecognized argument lands here, so a later one replaces an
                        // earlier one and a misspelled switch is taken as a path.
                        standalonePath = arg; // Handle legacy standalone path
                    }
                }

                // Either a /FILE value or a standalone path, but not both.
                string filePathString = filePath == null || standalonePath == null ? filePath ?? standalonePath : null;

                // A list file wins over /FILE and standalone paths, which are used only when
                // exactly one of the two is present: /FILE "C:\a|C:\b" plus a stray "C:\c" gives a
                // null string and no paths.
                if (result.FileListPath != null)
                {
                    result.FileShredder = true;
                    // The hash is null when no hash argument was given; any exception from Read
                    // ends in the catch below with Success false.
                    result.FilePaths = ContextMenuFileList.Read(result.FileListPath, argListSha256).ToArray();
                }
                else if (!string.IsNullOrEmpty(filePathString))
                {
                    result.FilePaths = ParseFilePaths(filePathString);
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                // Flags set before the exception stay set, but Success false makes
                // CreateTasksFromArguments return no tasks.
                result.Success = false;
                result.ErrorMessage = $"Failed to parse command-line arguments: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Parses file paths from command line string, supporting pipe-delimited format.
        /// </summary>
        /// <param name="pathString">Pipe-delimited file paths</param>
        /// <returns>Array of file paths</returns>
        private static string[] ParseFilePaths(string pathString)
        {
            // Example: "C:\a| C:\b||" splits into "C:\a" and " C:\b", and TrimStart makes the
            // second "C:\b"; trailing whitespace in a path is kept.
            if (string.IsNullOrEmpty(pathString))
                return Array.Empty<string>();

            // Split by pipe character and trim leading whitespace
            return pathString.Split('|', StringSplitOptions.RemoveEmptyEntries)
                                 .Select(p => p.TrimStart())
                                 .Where(p => !string.IsNullOrEmpty(p))
                                 .ToArray();
        }

        /// <summary>
        /// Creates the appropriate tasks based on parsed command line arguments.
        /// </summary>
        /// <param name="parseResult">Parsed command line options</param>
        /// <returns>List of tasks ready for execution</returns>
        public static List<BaseTask> CreateTasksFromArguments(CommandLineParseResult parseResult)
        {
            var tasks = new List<BaseTask>();

            // A failed parse gives an empty list rather than null, so callers can iterate the
            // result without a check.
            if (!parseResult.Success)
            {
                return tasks;
            }

            try
            {
                // Create recycler wiping task if requested
                if (parseResult.WipeRecycler)
                {
                    // Added before the file task, so the recycler task comes first in the returned
                    // order.
                    tasks.Add(DeleteRecyclerTask.Instance);
                }

                // Create file/folder deletion task if we have file paths
                if (parseResult.FileShredder && parseResult.FilePaths.Length > 0)
                {
                    // Null when no path survives validation; then only the recycler task, if any,
                    // is returned.
                    var fileTask = CreateDeleteFilesFoldersTask(parseResult.FilePaths);
                    if (fileTask != null)
                    {
                        tasks.Add(fileTask);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged; any task added before it is still returned.
                ServiceInterface.WriteToLog($"CommandLineInitializer: Failed to create tasks: {ex.Message}");
            }

            return tasks;
        }

        /// <summary>
        /// Creates a DeleteFilesFoldersTask with the specified file paths.
        /// </summary>
        /// <param name="filePaths">Array of file/folder paths</param>
        /// <returns>Configured DeleteFilesFoldersTask or null if creation failed</returns>
        private static DeleteFilesFoldersTask CreateDeleteFilesFoldersTask(string[] filePaths)
        {
            // Validate paths before adding
            var validPaths = new List<string>();
            foreach (var path in filePaths)
            {
                if (string.IsNullOrEmpty(path))
                    continue;

                // IsUsable rejects blank, quoted, relative, device-namespace, root and protected
                // paths; each rejected path is logged and skipped without stopping the others.
                if (!CommandLinePaths.IsUsable(path))
                {
                    ServiceInterface.WriteToLog($"CommandLineInitializer: Path is not fully qualified or a root: {path}");
                    continue;
                }

                // A path counts whether it names a file or a directory; a missing path is logged
                // and dropped.
                if (System.IO.File.Exists(path) || System.IO.Directory.Exists(path))
                {
                    validPaths.Add(path);
                }
                else
                {
                    ServiceInterface.WriteToLog($"CommandLineInitializer: Path does not exist: {path}");
                }
            }

            // Returning null tells CreateTasksFromArguments to add no file task.
            if (validPaths.Count == 0)
            {
                ServiceInterface.WriteToLog("CommandLineInitializer: No valid file paths found");
                return null;
            }

            // Create the task instance
            var fileTask = DeleteFilesFoldersTask.Instance;
            // The task comes from the shared Instance property rather than a new object; a null
            // instance is logged and no task is returned.
            if (fileTask == null)
            {
                ServiceInterface.WriteToLog("CommandLineInitializer: Failed to get DeleteFilesFoldersTask instance");
                return null;
            }

            // Add objects to the task
            fileTask.AddObjectNamesToSelectedObjects(validPaths.ToArray(), true);
            
            // Verify the task has objects
            if (fileTask.UserSelectedEraseTargets?.Count > 0)
            {
                // Returned only when adding the paths left at least one erase target; a null
                // target list compares as not greater than zero and falls to the else branch.
                return fileTask;
            }
            else
            {
                ServiceInterface.WriteToLog("CommandLineInitializer: No objects were added to DeleteFilesFoldersTask");
                return null;
            }
        }
    }
}
