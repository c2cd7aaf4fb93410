/*
 * Runs the command line erasure tool and turns every outcome into a process exit code. Main
 * handles help and version, reads the global options, finds and validates the command, and sends
 * verify and license straight to their handlers. It then applies the edition rule or the license
 * check and passes erasing commands to ExecuteCommand. ExecuteCommand chooses between the agent
 * service and erasing in this process, then calls Dispatch, whose handlers read their options with
 * GetArgValue and HasFlag, check targets, ask for confirmation and call the engine. The handlers
 * share static state: _verbose, _quiet and _defaultMethod, which ParseGlobalOptions sets before
 * any handler runs; the _notOverwritten list, filled from progress reports; and _consoleLock,
 * which every console writer takes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.License;
using MelsaRa.License.ClientLib;
using MelsaRa.License.ClientLib.Cli;
using MelsaRa.SafeErase.CLI.Licensing;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Agent;
using MelsaRa.SafeErase.Function.Agent.Executors;
using MelsaRa.SafeErase.Function.Agent.Models;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Platform;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Reporting.Records;
using MelsaRa.SafeErase.Function.Reporting.Records.Signing;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Utilities.FileSystem;
using MelsaRa.SafeErase.WinApp.Licensing;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.CLI;

class Program
{
    /// <summary>
    /// Exit code used when ErasePolicy forbids the requested kind of erasure; WipeDisk and
    /// WipeFreeSpace return it before any data is touched.
    /// </summary>
    const int ExitProhibitedByPolicy = 7;
    /// <summary>
    /// Lets TryResolveTarget accept a path that CliTargetPolicy rates Protected, and is handed on
    /// to the list erasure as force.
    /// </summary>
    const string ForceFlag = "--force";
    /// <summary>
    /// Returned through ReportNotOverwritten when the command succeeded but TrackOutcome collected
    /// at least one item that was not overwritten.
    /// </summary>
    const int ExitNotAllOverwritten = 6;
    /// <summary>
    /// Returned by ConfirmErase when EraseConfirmationRule decides that a confirmation is needed
    /// but cannot be given; the error text explains it either as missing --yes or as an operating
    /// system on the target.
    /// </summary>
    const int ExitConfirmationNotPossible = 5;
    /// <summary>
    /// Makes GetTrashOwner return the "*" owner instead of the SID of the current account.
    /// </summary>
    const string AllUsersFlag = "--all-users";
    /// <summary>
    /// Read by WipeDirectory and WipeList and passed to the engine as followLinks; WriteFollowLinks
    /// prints a warning when it is set.
    /// </summary>
    const string FollowLinksFlag = "--follow-links";

    /// <summary>
    /// Set by ParseGlobalOptions; adds stack traces and otherwise silent messages (agent connection
    /// failure, image cache check failure, the license serial) to the output.
    /// </summary>
    static bool _verbose = false;
    /// <summary>
    /// Set by ParseGlobalOptions from --quiet or -q. WriteLine, WriteSuccess and the progress bar
    /// check it, while warnings, errors and prompts are always written.
    /// </summary>
    static bool _quiet = false;
    /// <summary>
    /// Used when no valid --method or -m is given; ParseGlobalOptions replaces it at most once, and
    /// GetMethod falls back to it.
    /// </summary>
    static EraseMethod _defaultMethod = EraseMethod.Random;
    /// <summary>
    /// Every console writer and TrackOutcome lock on this object, so colour changes, the rewritten
    /// progress line and additions to the not-overwritten list do not interleave.
    /// </summary>
    static readonly object _consoleLock = new();

    // The name of the command line program of this edition, as the user types it.
    static readonly string ExeName = SharedGlobals.CommandLineBaseName;

    /// <summary>
    /// The commands Main passes on to ExecuteCommand. The set compares ordinally, so it matches
    /// only the exact spelling; Dispatch has a case for each of these names.
    /// </summary>
    static readonly HashSet<string> ErasingCommands = new(StringComparer.Ordinal)
    {
        "wipe-file", "wipe-folder", "wipe-directory", "wipe-freespace", "wipe-disk", "wipe-region",
        "wipe-partition", "list", "wipe-trash", "wipe-recyclebin", "list-trash", "list-recyclebin",
        "secure-move", "list-methods", "list-disks"
    };

    /// <summary>
    /// Filled by TrackOutcome from progress data during the one command of this run and read by
    /// ReportNotOverwritten. A non-empty list turns a successful file, folder or list erasure into
    /// exit code 6.
    /// </summary>
    static readonly List<string> _notOverwritten = new();

    /// <summary>
    /// HasFlag matches both spellings; ConfirmErase names the first one in its message for scripts.
    /// </summary>
    static readonly string[] YesFlags = { "--yes", "-y" };

    /// <summary>
    /// Returns the process exit code, and the order of the checks matters. Help and version exit
    /// before options are parsed, so they work next to any other arguments. Verify and license are
    /// handled before any license check. Any exception not caught further down ends the run with
    /// 99.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        try
        {
            // Contains without a comparer matches exactly, so only these spellings count as a
            // request for help.
            if (args.Length == 0 || args.Contains("--help") || args.Contains("-h") || args.Contains("/?"))
            {
                ShowHelp();
                return 0;
            }

            // Checked after help, so with both --help and --version only the help is shown.
            if (args.Contains("--version", StringComparer.Ordinal))
            {
                ShowVersion();
                return 0;
            }

            // Set global options
            if (!ParseGlobalOptions(args))
                return 1;

            // Find command
            var command = CliArguments.FindCommand(args);
            if (string.IsNullOrEmpty(command))
            {
                WriteError("No command specified. Use --help for usage information.");
                return 1;
            }

            // Validate the options for this command
            var optionError = CliArguments.Check(args, command);
            // Check returns an error text or null. Any text stops the run with 1, before a license
            // is checked or anything is erased.
            if (optionError != null)
            {
                WriteError(optionError);
                WriteError("Use --help for usage information.");
                return 1;
            }

            // Not every verification needs a license
            if (command == "verify")
                return VerifyRecord(args);

            // License status of this computer (LICENSE topic), no erasure engine
            if (command == "license")
                return LicenseCommand(args);

            // Commands handled by the erasure engine
            if (!ErasingCommands.Contains(command))
            {
                WriteError($"Unknown command: {command}");
                WriteError("Use --help for a list of available commands.");
                return 1;
            }

            // The listing commands only read disks or print text, so they bypass the license check
            // and are allowed under Edition.IsBlueCon even when SharedConfig.IsBlueCon is false.
            var listingOnly = command == "list-methods" || command == "list-disks";

            // Under Edition.IsBlueCon no license is ever checked; only the runtime flag
            // SharedConfig.IsBlueCon decides whether erasing commands may run, and otherwise the
            // run ends with 2.
            if (Edition.IsBlueCon)
            {
                // BlueCon erases only within BlueCon and needs no license of its own.
                if (!listingOnly && !SharedConfig.IsBlueCon)
                {
                    WriteError($"This version of {SharedGlobals.ApplicationName} is part of {SharedGlobals.BlueConName} and erases only within {SharedGlobals.BlueConName}.");
                    return 2;
                }

                return await ExecuteCommand(command, args);
            }

            // Any edition other than BlueCon needs a valid license or an unexpired trial, like the WinApp.
            // The listing commands do nothing to the data, so they work without one.
            if (!listingOnly && !SkipLicenseCheck(args))
            {
                // ValidateLicense prints its own message and returns 2 on refusal, which Main
                // passes straight on.
                var licenseResult = ValidateLicense();
                if (licenseResult != 0)
                    return licenseResult;
            }

            return await ExecuteCommand(command, args);
        }
        catch (Exception ex)
        {
            // Only the message is shown; the stack trace needs --verbose, which is still false
            // when the exception comes before ParseGlobalOptions has run.
            WriteError($"Fatal error: {ex.Message}");
            if (_verbose)
                WriteError($"Stack trace: {ex.StackTrace}");
            return 99;
        }
    }

    /// <summary>
    /// Creates the engine for one command, chooses between agent and in-process erasure, keeps the
    /// machine awake for erasing commands and completes the erasure record after Dispatch. Teardown
    /// runs in a fixed order: complete the record, detach the agent with UseAgent(null), dispose
    /// the activity, dispose the executor, and finally dispose the engine through using.
    /// </summary>
    static async Task<int> ExecuteCommand(string command, string[] args)
    {
        using var engine = new SafeEraseEngine();
        // Progress reports raised by this engine go to OnProgressChanged, which both draws the bar
        // and collects not-overwritten items.
        engine.ProgressChanged += OnProgressChanged;

        // A running agent must speak the communication protocol of this program.
        if (SafeEraseEngine.IsAgentAvailable)
        {
            // A null answer means the version could not be queried, and the run goes on; only a
            // reply marked not compatible stops it with 4.
            var agentVersion = AgentStatusChecker.QueryAgentVersion(5000);
            if (agentVersion != null && !agentVersion.IsCompatible)
            {
                WriteError(
                    $"The installed SafeErase Agent is not compatible with this program: " +
                    $"agent {agentVersion.AgentVersion ?? "unknown"} uses communication protocol {agentVersion.ProtocolVersion}, " +
                    $"this program uses protocol {AgentProtocol.Version}.");
                WriteError("Please reinstall SafeErase so that the program and the agent have the same version.");
                return 4;
            }
        }

        // ConnectAgent returns null on failure, so an available agent that cannot be connected
        // falls back to direct execution, with a warning only under --verbose.
        var operationExecutor = SafeEraseEngine.IsAgentAvailable ? ConnectAgent() : null;
        try
        {
            // The erasure runs in the agent when one is connected, otherwise in this process.
            SafeEraseEngine.UseAgent(operationExecutor);
            // The record start is built only when there is an executor; in direct execution
            // RecordStart is set to null, matching the message that no record is created.
            SafeEraseEngine.RecordStart = operationExecutor != null ? CreateRecordStart(command, args) : null;

            if (!_quiet)
            {
                if (operationExecutor != null)
                {
                    WriteLine("SafeErase Agent service detected - erasing through the Agent, with an erasure record.");
                }
                else
                {
                    WriteLine("Direct execution: erasing in this process with the rights of this console. No erasure record is created.");
                    if (!Helper.IsStartedAsAdministrator)
                        WriteWarning("Not elevated: disks, partitions and the free space need a console started as administrator.");
                }
            }

            // As in the WinApp, the machine must not go to sleep while data is erased.
            var activity = command.StartsWith("wipe", StringComparison.Ordinal) || command is "list" or "secure-move"
                ? EraseActivity.Begin()
                : null;
            // Commands starting with "wipe" include wipe-trash; list-methods and list-disks get no
            // activity. The activity is disposed whatever Dispatch returns.
            try
            {
                // Dispatch catches its own exceptions and always returns an exit code, which
                // CompleteRecord turns into the status of the record.
                var exitCode = Dispatch(engine, command, args);
                try
                {
                    CompleteRecord(exitCode);
                }
                finally
                {
                    // The agent is detached only after the record is completed, and also when
                    // completing it throws. The static engine therefore does not keep the executor
                    // that the outer finally disposes.
                    SafeEraseEngine.UseAgent(null);
                }

                return exitCode;
            }
            finally
            {
                activity?.Dispose();
            }
        }
        finally
        {
            (operationExecutor as IDisposable)?.Dispose();
        }
    }

    /// <summary>The agent service, or null when it cannot be connected.</summary>
    static IOperationExecutor ConnectAgent()
    {
        try
        {
            // Any exception while creating the executor is caught below and turned into null, so
            // callers only have to test for null.
            return ExecutionStrategyFactory.Create(OperationMode.AgentRequired, 5000);
        }
        catch (Exception exception)
        {
            if (_verbose)
                WriteWarning($"Connecting to the SafeErase Agent failed: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// The start of the erasure record. It is only created when the agent service runs the erasure.
    /// </summary>
    static ErasureRecordStart CreateRecordStart(string command, string[] args)
    {
        // Operator details are optional: if reading them throws, the record starts with null
        // details instead of the command failing.
        ReportOperatorDetails operatorDetails = null;
        try
        {
            operatorDetails = ReportOperatorDetails.Current();
        }
        catch (Exception)
        {
        }

        // GetMethod repeats the --method lookup, so the record names the same method the handler
        // uses.
        return CliErasureRecord.Start(command, GetMethod(args), operatorDetails);
    }

    /// <summary>
    /// Completes the erasure record with the outcome of the command.
    /// </summary>
    static void CompleteRecord(int exitCode)
    {
        // This method only prints; a record that cannot be completed or stored never changes the
        // exit code the command already has.
        if (!SafeEraseEngine.HasRecord)
            return;

        // StatusOf maps the exit code of the command to the status written into the record.
        var result = SafeEraseEngine.CompleteRecord(CliErasureRecord.StatusOf(exitCode));
        if (result == null)
        {
            WriteWarning("The erasure record could not be completed.");
            return;
        }

        if (result.StoreError != null)
        {
            // A record that was completed but not stored is reported with its ID, so it can still
            // be identified.
            WriteWarning($"Erasure record {result.RecordId} was not stored: {result.StoreError}");
            return;
        }

        // The store path is shown when there is one, otherwise the record ID.
        if (!_quiet)
            WriteLine($"Erasure record: {result.StorePath ?? result.RecordId.ToString()}");
    }

    /// <summary>
    /// Maps the command to its handler and converts exceptions into exit codes: a cancellation
    /// gives 130, any other exception gives 3. Aliases share a handler. Only the file, folder,
    /// free-space, disk, region and list handlers receive the engine instance.
    /// </summary>
    static int Dispatch(SafeEraseEngine engine, string command, string[] args)
    {
        try
        {
            switch (command)
            {
                case "wipe-file":
                    return WipeFile(engine, args);

                case "wipe-folder":
                case "wipe-directory":
                    return WipeDirectory(engine, args);

                case "wipe-freespace":
                    return WipeFreeSpace(engine, args);

                case "wipe-disk":
                    return WipeDisk(engine, args);

                case "wipe-region":
                case "wipe-partition":
                    return WipeRegion(engine, args);

                case "list":
                    return WipeList(engine, args);

                case "wipe-trash":
                case "wipe-recyclebin":
                    return WipeTrash(args);

                case "list-trash":
                case "list-recyclebin":
                    return ListTrash(args);

                case "secure-move":
                    return SecureMove(args);

                case "list-methods":
                    return ListMethods();

                case "list-disks":
                    return ListDisks();

                // Reached only by a name that is in ErasingCommands but has no case here.
                default:
                    WriteError($"Unknown command: {command}");
                    WriteError("Use --help for a list of available commands.");
                    return 1;
            }
        }
        catch (OperationCanceledException)
        {
            // An OperationCanceledException from any handler ends with 130, the same code
            // ConfirmErase returns when the security code is not typed.
            WriteWarning("Operation cancelled by user.");
            return 130;
        }
        catch (Exception ex)
        {
            WriteError($"Operation failed: {ex.Message}");
            if (_verbose)
                WriteError($"Stack trace: {ex.StackTrace}");
            return 3;
        }
    }

    /// <summary>
    /// Resolves the path with TryResolveTarget before the existence check, so a relative path is
    /// taken from the current directory and a protected path needs --force. Unlike the folder, list
    /// and disk commands, no confirmation is asked.
    /// </summary>
    static int WipeFile(SafeEraseEngine engine, string[] args)
    {
        var filePath = GetArgValue(args, "--file", "-f");
        if (string.IsNullOrEmpty(filePath))
        {
            WriteError("File path not specified. Use --file <path>");
            return 1;
        }

        // The out parameter replaces filePath with the full path, which every later message and
        // the engine use.
        if (!TryResolveTarget(filePath, args, out filePath))
            return 1;

        if (!File.Exists(filePath))
        {
            WriteError($"File not found: {filePath}");
            return 1;
        }

        var method = GetMethod(args);

        WriteLine($"Wiping file: {filePath}");
        WriteLine($"Method: {method}");

        // Items reported through progress during this call as not overwritten are in
        // _notOverwritten afterwards, which is why the list is checked only after the call.
        var success = engine.WipeFile(filePath, method);

        // File Explorer may still hold one of the cached images; that is only a warning, the erasure went through.
        WarnAboutImageCacheInUse(new[] { filePath });

        // Success with collected items gives exit code 6 rather than 0, and ReportNotOverwritten
        // lists them.
        if (success)
        {
            if (_notOverwritten.Count > 0)
                return ReportNotOverwritten();
            WriteSuccess($"File wiped successfully: {filePath}");
            return 0;
        }

        WriteError($"Failed to wipe file: {filePath}");
        return 3;
    }

    /// <summary>
    /// The --directory/-d value wins over --folder/-f; here -f is the folder alias, while wipe-file
    /// reads -f as --file. A folder is always confirmed, with DetectedOperatingSystem.None, so
    /// --yes is enough.
    /// </summary>
    static int WipeDirectory(SafeEraseEngine engine, string[] args)
    {
        var dirPath = GetArgValue(args, "--directory", "-d") ?? GetArgValue(args, "--folder", "-f");
        if (string.IsNullOrEmpty(dirPath))
        {
            WriteError("Directory path not specified. Use --directory <path>");
            return 1;
        }

        if (!TryResolveTarget(dirPath, args, out dirPath))
            return 1;

        if (!Directory.Exists(dirPath))
        {
            WriteError($"Directory not found: {dirPath}");
            return 1;
        }

        var method = GetMethod(args);
        var followLinks = HasFlag(args, FollowLinksFlag);

        WriteLine($"Wiping directory: {dirPath}");
        WriteLine($"Method: {method}");
        WriteFollowLinks(followLinks);

        var confirmation = ConfirmErase($"Folder {dirPath}", DetectedOperatingSystem.None, args);
        if (confirmation != 0)
            return confirmation;

        var success = engine.WipeDirectory(dirPath, method, followLinks);

        WarnAboutImageCacheInUse(new[] { dirPath });

        if (success)
        {
            if (_notOverwritten.Count > 0)
                return ReportNotOverwritten();
            WriteSuccess($"Directory wiped successfully: {dirPath}");
            return 0;
        }

        WriteError($"Failed to wipe directory: {dirPath}");
        return 3;
    }

    /// <summary>
    /// Takes the volume path as given, without TryResolveTarget and without confirmation, and
    /// checks ErasePolicy before printing anything. The three parts combine like this: no part flag
    /// gives free space only; --cluster-tips alone gives cluster tips only; --cluster-tips
    /// --free-space gives both.
    /// </summary>
    static int WipeFreeSpace(SafeEraseEngine engine, string[] args)
    {
        var volumePath = GetArgValue(args, "--volume", "-v");
        if (string.IsNullOrEmpty(volumePath))
        {
            WriteError("Volume path not specified. Use --volume <path> (e.g., C:\\)");
            return 1;
        }

        var method = GetMethod(args);
        var wipeClusterTips = HasFlag(args, "--cluster-tips");
        var wipeFileSystemRecords = HasFlag(args, "--fs-records");
        // Free space is the default only when neither of the other parts is asked for;
        // --fs-records alone switches it off.
        var wipeFreeSpace = HasFlag(args, "--free-space") || (!wipeClusterTips && !wipeFileSystemRecords);

        // The administrator's policy may prohibit erasing free space
        if (!ErasePolicy.IsAllowed(ErasePolicy.Kind.FreeSpace))
        {
            WriteError("Erasing free space is prohibited by a policy of your administrator (AllowFreeSpaceWiping).");
            return ExitProhibitedByPolicy;
        }

        WriteLine($"Wiping free space on volume: {volumePath}");
        WriteLine($"Method: {method}");
        WriteLine($"Options: ClusterTips={wipeClusterTips}, FSRecords={wipeFileSystemRecords}, FreeSpace={wipeFreeSpace}");

        var options = new FreeSpaceWipeOptions
        {
            WipeClusterTips = wipeClusterTips,
            WipeFileSystemRecords = wipeFileSystemRecords,
            WipeFreeSpace = wipeFreeSpace
        };

        var success = engine.WipeFreeSpace(volumePath, method, options);

        if (success)
        {
            WriteSuccess($"Free space wiped successfully on volume: {volumePath}");
            return 0;
        }

        WriteError($"Failed to wipe free space on volume: {volumePath}");
        return 3;
    }

    /// <summary>
    /// The disk number must parse as uint, so "-1" or "disk0" fail with 1. With --analyze-only the
    /// policy, the running-system check, the identity guard and the confirmation are all skipped,
    /// and the engine receives a null identity.
    /// </summary>
    static int WipeDisk(SafeEraseEngine engine, string[] args)
    {
        var diskId = GetArgValue(args, "--disk", "-d");
        if (string.IsNullOrEmpty(diskId) || !uint.TryParse(diskId, out var disk))
        {
            WriteError("Disk ID not specified or invalid. Use --disk <id> (e.g., --disk 0)");
            return 1;
        }

        // Parsed before the policy and the disk lookup, so a malformed --expect-size fails with 1
        // even together with --analyze-only.
        if (!TryGetDiskGuards(args, out var serialNumber, out var expectedSize))
            return 1;

        var method = GetMethod(args);
        var analyzeOnly = HasFlag(args, "--analyze-only");
        var ignoreSsd = HasFlag(args, "--ignore-ssd");
        EraseTargetIdentity identity = null;

        // The administrator's policy may prohibit erasing whole disks (AllowTotalErase)
        if (!analyzeOnly && !ErasePolicy.IsAllowed(ErasePolicy.Kind.TotalErase))
        {
            WriteError("Erasing whole disks is prohibited by a policy of your administrator (AllowTotalErase).");
            return ExitProhibitedByPolicy;
        }

        // --format never applies to an analysis, and in a recovery environment
        // (IsRecoveryEnvironment) it is dropped with a warning instead of being refused.
        var format = HasFlag(args, "--format") && !analyzeOnly;
        if (format && IsRecoveryEnvironment)
        {
            WriteWarning("--format is ignored in Fortress Mode: the disk stays unformatted.");
            format = false;
        }

        WriteLine($"Wiping disk: {disk}");
        WriteLine($"Method: {method}");
        WriteLine($"Analyze only: {analyzeOnly}");
        if (format)
            WriteLine("Format afterwards: yes");

        if (!analyzeOnly)
        {
            // The disk with the running Windows is never erased
            var drive = SafeEraseEngine.GetCurrentDrive(disk);
            // A null drive ends the run with 1 before anything else about the disk is examined.
            if (drive == null)
            {
                WriteError($"Disk {disk} not found.");
                return 1;
            }

            // Besides the running-system flag, the result names the operating system on the disk,
            // which later decides whether --yes is enough or the security code is needed.
            var check = OperatingSystemDetection.CheckErase(drive, isRecoveryEnvironment: IsRecoveryEnvironment);
            if (check.IsRunningSystem)
            {
                WriteError($"Disk {disk} holds the running Windows and cannot be erased while it is running. Erase it in Fortress Mode.");
                return 3;
            }

            // Receives the values from TryGetDiskGuards, null when they were not given; a non-null
            // text is the refusal and ends the run with 1.
            var guardRefusal = CliDiskGuard.Check($"Disk {disk}", drive.SerialNumber, drive.Size, serialNumber, expectedSize);
            if (guardRefusal != null)
            {
                WriteError(guardRefusal);
                return 1;
            }

            WriteDisk(drive);
            WriteSsdNote(drive, $"Disk {disk}", method, ignoreSsd);
            WriteWarning("WARNING: This will permanently erase ALL data on the disk!");

            var confirmation = ConfirmErase(DescribeDisk(drive), check.OperatingSystem, args);
            if (confirmation != 0)
                return confirmation;

            // Serial number and size as they were when the user confirmed; the engine receives
            // them with the job.
            identity = new EraseTargetIdentity(drive.SerialNumber, drive.Size);
        }

        DiskFormatResult formatResult = null;
        // The callback only keeps the format result of a report marked Done and returns true every
        // time. If several such reports carry a result, the last one wins.
        var success = SafeEraseEngine.WipeDisk(disk, method, analyzeOnly, data =>
        {
            if (data.Done && data.Format != null)
                formatResult = data.Format;
            return true;
        }, CancellationToken.None, identity: identity, formatAfterErase: format);

        if (success)
        {
            WriteSuccess("Disk operation completed successfully.");

            // Three outcomes follow a successful erasure: formatted, with the drive letter when
            // one was assigned; formatting failed, still exit 0 because the erasure succeeded; or
            // --format was requested but no format result came back.
            if (formatResult?.Outcome == DiskFormatOutcome.Formatted)
                WriteSuccess($"Initialized ({formatResult.PartitionStyle}) and formatted ({formatResult.FileSystem})" +
                    (string.IsNullOrEmpty(formatResult.DriveLetter) ? "." : $" as drive {formatResult.DriveLetter}."));
            else if (formatResult?.Outcome == DiskFormatOutcome.Failed)
                WriteWarning($"Disk erased, but could not be formatted: {formatResult.Error}");
            else if (format)
                WriteWarning("The disk was not formatted.");

            return 0;
        }

        WriteError($"Failed to wipe disk {disk}");
        return 3;
    }

    /// <summary>
    /// Unlike WipeDisk, the drive and the region are looked up even with --analyze-only, so an
    /// unknown disk or region fails with 1 in both modes. No ErasePolicy check is made here and
    /// --format is not read.
    /// </summary>
    static int WipeRegion(SafeEraseEngine engine, string[] args)
    {
        var diskId = GetArgValue(args, "--disk", "-d");
        var regionArg = GetArgValue(args, "--region", "-r");
        if (string.IsNullOrEmpty(diskId) || !uint.TryParse(diskId, out var disk))
        {
            WriteError("Disk ID not specified or invalid. Use --disk <id>");
            return 1;
        }

        if (string.IsNullOrEmpty(regionArg) || !uint.TryParse(regionArg, out var regionId))
        {
            WriteError("Region ID not specified or invalid. Use --region <id>");
            return 1;
        }

        if (!TryGetDiskGuards(args, out var serialNumber, out var expectedSize))
            return 1;

        var method = GetMethod(args);
        var analyzeOnly = HasFlag(args, "--analyze-only");
        var ignoreSsd = HasFlag(args, "--ignore-ssd");

        WriteLine($"Wiping region {regionId} on disk {disk}");
        WriteLine($"Method: {method}");
        WriteLine($"Analyze only: {analyzeOnly}");

        var drive = SafeEraseEngine.GetCurrentDrive(disk);
        if (drive == null)
        {
            WriteError($"Disk {disk} not found.");
            return 1;
        }

        // Only real partitions count: the whole-disk entry and zero-size entries are never a valid
        // --region, the same filter WriteDisk and ListDisks use.
        var region = drive.Regions.FirstOrDefault(r => r.RegionId == regionId && r.Type != RegionType.WholeDisk && r.Size > 0);
        if (region == null)
        {
            WriteError($"Region {regionId} not found on disk {disk}. Use list-disks to see the partitions.");
            return 1;
        }

        // Given the region ID, unlike the whole-disk check in WipeDisk; its OperatingSystem value
        // decides the kind of confirmation below.
        var check = OperatingSystemDetection.CheckErase(drive, regionId, IsRecoveryEnvironment);
        EraseTargetIdentity identity = null;

        if (!analyzeOnly)
        {
            if (check.IsRunningSystem)
            {
                WriteError($"Region {regionId} on disk {disk} belongs to the running Windows and cannot be erased while it is running. Erase it in Fortress Mode.");
                return 3;
            }

            var guardRefusal = CliDiskGuard.Check($"Disk {disk}", drive.SerialNumber, drive.Size, serialNumber, expectedSize);
            if (guardRefusal != null)
            {
                WriteError(guardRefusal);
                return 1;
            }

            WriteDisk(drive, regionId);
            WriteSsdNote(drive, $"Region {regionId} on disk {disk}", method, ignoreSsd);
            WriteWarning("WARNING: This will permanently erase ALL data on the partition!");

            var confirmation = ConfirmErase(DescribeRegion(region) + " on " + DescribeDisk(drive), check.OperatingSystem, args);
            if (confirmation != 0)
                return confirmation;

            // Besides serial number and size, the identity carries the start and size of the
            // partition as confirmed.
            identity = new EraseTargetIdentity(drive.SerialNumber, drive.Size, region.Start, region.Size);
        }

        // No progress callback is passed here, unlike WipeDisk and WipeList.
        if (SafeEraseEngine.WipePartition(disk, regionId, method, analyzeOnly, null, CancellationToken.None, identity))
        {
            WriteSuccess("Region operation completed successfully.");
            return 0;
        }

        WriteError($"Failed to wipe region {regionId} on disk {disk}");
        return 3;
    }

    /// <summary>
    /// Fortress Mode or BlueCon: the program runs from a recovery or boot environment.
    /// </summary>
    static bool IsRecoveryEnvironment => SharedConfig.IsFortressMode || SharedConfig.IsBlueCon;

    /// <summary>
    /// Reads --serial and --expect-size, the identity the disk must have to be erased.
    /// </summary>
    static bool TryGetDiskGuards(string[] args, out string serialNumber, out long? size)
    {
        // A missing --serial leaves serialNumber null. Only a present but unparsable --expect-size
        // fails, and it prints a message.
        serialNumber = GetArgValue(args, "--serial");
        size = null;

        var expectedSizeText = GetArgValue(args, "--expect-size");
        if (expectedSizeText == null)
            return true;

        if (!CliDiskGuard.TryParseSize(expectedSizeText, out var bytes))
        {
            WriteError($"--expect-size needs the size of the disk in bytes, as list-disks shows it: {expectedSizeText}");
            return false;
        }

        size = bytes;
        return true;
    }

    /// <summary>
    /// Model, serial number and size of a disk in one line, for the prompts and the list.
    /// </summary>
    static string DescribeDisk(DriveProperty drive)
    {
        // Manufacturer and model are trimmed, blanks are dropped and exact duplicates merged, so
        // Manufacturer "Acme" with Model "Acme" gives "Acme", not "Acme Acme".
        var model = string.Join(' ', new[] { drive.Manufacturer, drive.Model }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct());
        var serial = string.IsNullOrWhiteSpace(drive.SerialNumber) ? "no serial number" : $"serial {drive.SerialNumber.Trim()}";
        // Without any model text the parentheses hold only size and serial, for example "Disk 2
        // (<size>, no serial number)".
        return $"Disk {drive.DiskNumber}" + (model.Length > 0 ? $" ({model}, {Helper.GetReadableFileSize(drive.Size)}, {serial})" : $" ({Helper.GetReadableFileSize(drive.Size)}, {serial})");
    }

    /// <summary>A partition: drive letter, label and file system in one line.</summary>
    static string DescribeRegion(RegionProperty region)
    {
        var parts = new List<string>();
        // DriveLetter holds the character code of the letter, 0 for none. With a letter the label
        // follows it; without one the label stands alone. For example, letter D, label " Data "
        // and NTFS give Region 2 (D: "Data", NTFS, <size>).
        if (region.DriveLetter != 0)
            parts.Add($"{(char)region.DriveLetter}:" + (string.IsNullOrWhiteSpace(region.Label) ? "" : $" \"{region.Label.Trim()}\""));
        else if (!string.IsNullOrWhiteSpace(region.Label))
            parts.Add($"\"{region.Label.Trim()}\"");
        if (!string.IsNullOrWhiteSpace(region.FileSystem))
            parts.Add(region.FileSystem.Trim());
        parts.Add(Helper.GetReadableFileSize(region.Size));

        return $"Region {region.RegionId} ({string.Join(", ", parts)})";
    }

    /// <summary>
    /// Prints the disk with its exact size in bytes and its type, then each partition ordered by
    /// start. The partition whose ID equals regionId is marked with "-&gt;"; with regionId null no
    /// line is marked.
    /// </summary>
    static void WriteDisk(DriveProperty drive, uint? regionId = null)
    {
        var description = DescribeDisk(drive);
        WriteLine($"{description}, {drive.Size.ToString(CultureInfo.InvariantCulture)} bytes, {drive.Type}");

        foreach (var region in drive.Regions.Where(r => r.Type != RegionType.WholeDisk && r.Size > 0).OrderBy(r => r.Start))
        {
            var targeted = region.RegionId == regionId ? "->" : "  ";
            WriteLine($"  {targeted} {DescribeRegion(region)}");
        }
    }

    /// <summary>Everything that is to be seen before erasing a disk: its data and its partitions.</summary>
    static int ListDisks()
    {
        // Read the current disk and volume data
        Eal.RefreshDrives();

        // RefreshDrives runs first so the data is current, and the disks are sorted by number so
        // the output order is stable.
        var drives = Eal.GetAllDriveProperties().OrderBy(d => d.DiskNumber).ToList();
        if (drives.Count == 0)
        {
            WriteError("No disks found. Listing the disks may need a console started as administrator.");
            return 3;
        }

        foreach (var drive in drives)
        {
            var boot = drive.IsSystem || drive.IsBoot ? " - running Windows" : "";
            WriteLine(DescribeDisk(drive) + boot);

            // The serial number and the size identify the disk for --serial and --expect-size.
            var serial = string.IsNullOrWhiteSpace(drive.SerialNumber) ? "" : $"--serial \"{drive.SerialNumber.Trim()}\" ";
            // This line is ready to copy into wipe-disk or wipe-region. The size is written with
            // the invariant culture and without group separators, the form --expect-size takes,
            // and the serial part is left out when the disk reports none.
            WriteLine($"    {serial}--expect-size {drive.Size.ToString(CultureInfo.InvariantCulture)}   ({drive.Type})");

            foreach (var region in drive.Regions.Where(r => r.Type != RegionType.WholeDisk && r.Size > 0).OrderBy(r => r.Start))
                WriteLine($"    {DescribeRegion(region)}");
        }

        return 0;
    }

    /// <summary>Full path check before erasing, see <see cref="CliTargetPolicy"/>.</summary>
    static bool TryResolveTarget(string path, string[] args, out string fullPath)
    {
        // Allowed passes; Protected passes only with --force; every other verdict is refused with
        // the text from Explain. Check sets fullPath, and Explain also receives it on refusal.
        var verdict = CliTargetPolicy.Check(path, Environment.CurrentDirectory,
            LinkTargetPolicy.IsProtected, out fullPath);
        if (verdict is not (CliTargetVerdict.Allowed or CliTargetVerdict.Protected) ||
            (verdict == CliTargetVerdict.Protected && !HasFlag(args, ForceFlag)))
        {
            WriteError(CliTargetPolicy.Explain(verdict, path, fullPath));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Collects the items the operation reports as not overwritten, for the final summary.
    /// </summary>
    static void TrackOutcome(bool isItemDone, EraseOutcome outcome, string itemName)
    {
        // Only finished items with one of three outcomes produce a note; every other report
        // returns before taking the lock.
        var note = NotOverwrittenText(isItemDone, outcome);
        if (note == null)
            return;

        lock (_consoleLock)
            _notOverwritten.Add($"{itemName}: {note}");
    }

    /// <summary>
    /// What to say about an item the operation neither overwrote nor removed entirely: either a link or a
    /// hard link name was deleted, or a cloud placeholder whose content was never on this disk. Null when
    /// the item was overwritten as usual or is not finished yet.
    /// </summary>
    internal static string NotOverwrittenText(bool isItemDone, EraseOutcome outcome)
    {
        // Progress reports for unfinished items never add anything; any outcome not listed below,
        // a normal overwrite included, also returns null.
        if (!isItemDone)
            return null;

        switch (outcome)
        {
            case EraseOutcome.DeletedCloudOnly:
                return "deleted without overwriting (cloud placeholder, the content is only in the cloud)";
            case EraseOutcome.LinkRemoved:
                return "only the link was removed, its target was not changed";
            case EraseOutcome.HardLinkNameRemoved:
                return "only this name was removed, the data remains under its other names";
            default:
                return null;
        }
    }

    /// <summary>Prints the collected items and returns the distinct exit code for that case.</summary>
    static int ReportNotOverwritten()
    {
        // The count comes first, then one indented line per item in the order the items were
        // reported.
        WriteWarning($"Completed, but {_notOverwritten.Count} item(s) were not overwritten:");
        foreach (var item in _notOverwritten)
            WriteWarning("  " + item);
        return ExitNotAllOverwritten;
    }

    /// <summary>
    /// Asks for explicit confirmation of an erasure, unless --yes/-y was given. Erasing is destructive and
    /// irreversible, so a script has to ask for it by name while an interactive user is asked.
    /// When a disk or partition holds an operating system --yes is not enough: then the security code typed
    /// at the console is required, as when erasing from the app, and scripts cannot do that.
    /// </summary>
    static int ConfirmErase(string target, DetectedOperatingSystem operatingSystem, string[] args)
    {
        // A detected operating system is named before the decision, with its display name taken in
        // the invariant culture.
        var containsOperatingSystem = operatingSystem != DetectedOperatingSystem.None;
        if (containsOperatingSystem)
        {
            WriteWarning($"{target} contains an operating system ({OperatingSystemDetection.GetDisplayName(operatingSystem, CultureInfo.InvariantCulture)}).");
        }

        // EraseConfirmationRule decides from three inputs: an operating system on the target,
        // --yes/-y, and whether standard input is redirected. Skip returns 0 at once, NotPossible
        // returns 5 and AnyKey waits for one key. Any other decision falls through to the security
        // code below.
        switch (EraseConfirmationRule.Decide(containsOperatingSystem, HasFlag(args, YesFlags), Console.IsInputRedirected))
        {
            case EraseConfirmation.Skip:
                return 0;

            case EraseConfirmation.NotPossible:
                WriteError(containsOperatingSystem
                    ? $"{target} is only erased after the security code is typed at the console; --yes does not replace it."
                    : $"{target} is only erased after a confirmation. In a script, add {YesFlags[0]}.");
                return ExitConfirmationNotPossible;

            case EraseConfirmation.AnyKey:
                WritePrompt("Press Ctrl+C to cancel, or any other key to continue...");
                // Passing true keeps the pressed key from being echoed.
                Console.ReadKey(true);
                return 0;
        }

        // Next excludes the upper bound, so the code always has four digits, from 1000 to 9999.
        var code = Random.Shared.Next(1000, 10000).ToString(CultureInfo.InvariantCulture);
        WritePrompt($"Type the security code {code} to confirm, or anything else to cancel:");
        var input = Console.ReadLine();
        // The answer is trimmed and compared exactly. An empty line, a wrong number or end of
        // input (ReadLine returns null) all cancel with 130.
        if (!string.Equals(input?.Trim(), code, StringComparison.Ordinal))
        {
            WriteWarning("Operation cancelled by user.");
            return 130;
        }

        return 0;
    }

    /// <summary>
    /// Reads the list file, resolves every entry and refuses the whole list if any entry fails. It
    /// then confirms once, but not with --analyze-only, and hands the full paths to the engine with
    /// a callback that collects not-overwritten items.
    /// </summary>
    static int WipeList(SafeEraseEngine engine, string[] args)
    {
        var listFile = GetArgValue(args, "--list-file", "-l");
        if (string.IsNullOrEmpty(listFile))
        {
            WriteError("List file not specified. Use --list-file <path>");
            return 1;
        }

        if (!File.Exists(listFile))
        {
            WriteError($"List file not found: {listFile}");
            return 1;
        }

        // Lines that are blank, or whose first non-blank character is #, are skipped and the rest
        // are trimmed; for example "  C:\Data\a.txt  " becomes "C:\Data\a.txt".
        var rawPaths = File.ReadAllLines(listFile)
            .Where(line => !string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith("#"))
            .Select(line => line.Trim())
            .ToList();

        if (rawPaths.Count == 0)
        {
            WriteError("No paths found in list file.");
            return 1;
        }

        var items = new List<string>();
        var allValid = true;
        // Every entry is checked even after a failure, so each refused path gets its own error
        // before the command returns 1.
        foreach (var rawPath in rawPaths)
        {
            if (TryResolveTarget(rawPath, args, out var fullPath))
                items.Add(fullPath);
            else
                allValid = false;
        }

        // Refused up front: the list is erased in order, and a protected entry in the middle of it would
        // leave the erasure half done without warning
        if (!allValid)
            return 1;

        var method = GetMethod(args);
        var analyzeOnly = HasFlag(args, "--analyze-only");
        var followLinks = HasFlag(args, FollowLinksFlag);

        WriteLine($"Wiping {items.Count} items from list file: {listFile}");
        WriteLine($"Method: {method}");
        WriteFollowLinks(followLinks);

        // Asked once for the whole list
        if (!analyzeOnly)
        {
            var confirmation = ConfirmErase($"{items.Count} item(s) of {listFile}", DetectedOperatingSystem.None, args);
            if (confirmation != 0)
                return confirmation;
        }

        // Entries rated Protected got past TryResolveTarget only with --force, and the same flag
        // reaches the engine as force.
        var success = SafeEraseEngine.WipeList(items.ToArray(), method, analyzeOnly, data =>
        {
            TrackOutcome(data.IsItemDone, data.Outcome, data.ItemName);
            return true;
        }, followLinks: followLinks, force: HasFlag(args, ForceFlag));

        // The image cache check is skipped for an analysis.
        if (!analyzeOnly)
            WarnAboutImageCacheInUse(items);

        if (success)
        {
            if (_notOverwritten.Count > 0)
                return ReportNotOverwritten();
            WriteSuccess("List operation completed successfully.");
            return 0;
        }

        WriteError("Failed to wipe items from list");
        return 3;
    }

    /// <summary>
    /// Returns "*" for all users, otherwise the SID string of the current account. It returns null
    /// only when the account has no SID, after printing the error, and both callers then return 1.
    /// </summary>
    static string GetTrashOwner(string[] args)
    {
        if (HasFlag(args, AllUsersFlag))
            return "*";

        var sid = WindowsIdentity.GetCurrent().User?.Value;
        if (sid == null)
            WriteError("The account of this console has no SID, so its Recycle Bin is unknown.");
        return sid;
    }

    static int WipeTrash(string[] args)
    {
        var owner = GetTrashOwner(args);
        if (owner == null)
            return 1;

        var method = GetMethod(args);
        var analyzeOnly = HasFlag(args, "--analyze-only");
        // The same "*" owner is what WipeTrash passes to the engine to select all users.
        var allUsers = owner == "*";

        WriteLine(allUsers ? "Wiping the Recycle Bins of all users on all drives..." : "Wiping your Recycle Bin...");
        WriteLine($"Method: {method}");

        // Only the all-users erasure is confirmed; one's own Recycle Bin is wiped without asking.
        if (analyzeOnly)
            WriteLine("Analyze-only mode: no data will be deleted.");
        else if (allUsers)
        {
            // Erasing the bins of other users is confirmed first
            var confirmation = ConfirmErase("The Recycle Bins of all users on all drives", DetectedOperatingSystem.None, args);
            if (confirmation != 0)
                return confirmation;
        }

        if (SafeEraseEngine.WipeTrash(owner, method, analyzeOnly, null))
        {
            WriteSuccess("Recycle Bin wiped successfully.");
            return 0;
        }

        WriteError("Failed to wipe Recycle Bin.");
        return 3;
    }

    static int ListTrash(string[] args)
    {
        var owner = GetTrashOwner(args);
        if (owner == null)
            return 1;

        var drivesOnly = HasFlag(args, "--drives-only");

        WriteLine("Listing Recycle Bin contents...");

        // With --drives-only the engine is asked for the drives that have Recycle Bin items, as
        // the help text describes.
        var trashFiles = SafeEraseEngine.ListTrashFiles(owner, onlyDrivesList: drivesOnly);

        if (trashFiles.Length == 0)
        {
            WriteLine("Recycle Bin is empty.");
            return 0;
        }

        WriteLine($"Found {trashFiles.Length} item(s) in Recycle Bin:");
        foreach (var file in trashFiles)
        {
            // Empty entries are not printed.
            if (!string.IsNullOrEmpty(file))
                WriteLine($"  {file}");
        }

        return 0;
    }

    /// <summary>
    /// The target folder must already exist, and every source must exist as a file or folder before
    /// anything is moved. For example, "C:\a.docx;C:\b" gives two sources. Neither TryResolveTarget
    /// nor a confirmation is applied here.
    /// </summary>
    static int SecureMove(string[] args)
    {
        var source = GetArgValue(args, "--source", "-s");
        var target = GetArgValue(args, "--target", "-t");

        if (string.IsNullOrEmpty(source))
        {
            WriteError("Source path(s) not specified. Use --source <path1;path2;...>");
            return 1;
        }

        if (string.IsNullOrEmpty(target))
        {
            WriteError("Target directory not specified. Use --target <path>");
            return 1;
        }

        if (!Directory.Exists(target))
        {
            WriteError($"Target directory not found: {target}");
            return 1;
        }

        // RemoveEmptyEntries drops empty pieces such as the one between two adjacent semicolons
        // before each piece is trimmed.
        var sourcePaths = source.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .ToArray();

        if (sourcePaths.Length == 0)
        {
            WriteError("No valid source paths provided.");
            return 1;
        }

        foreach (var path in sourcePaths)
        {
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                WriteError($"Source path not found: {path}");
                return 1;
            }
        }

        var method = GetMethod(args);

        WriteLine($"Securely moving {sourcePaths.Length} item(s) to: {target}");
        WriteLine($"Method: {method} (for source erasure)");

        var success = SafeEraseEngine.MoveFilesSecurely(sourcePaths, target, method);

        if (success)
        {
            WriteSuccess("Secure move completed successfully.");
            return 0;
        }

        WriteError("Failed to securely move files.");
        return 3;
    }

    /// <summary>
    /// The table is fixed text and is not generated from EraseMethod, so a method added there does
    /// not appear here by itself.
    /// </summary>
    static int ListMethods()
    {
        WriteLine("Available erasure methods:");
        WriteLine("");
        // The -12 and -8 alignments left-justify the name and pass columns to fixed widths, so the
        // description column lines up.
        WriteLine($"  {"Method",-12} {"Passes",-8} Description");
        WriteLine($"  {"------",-12} {"------",-8} -----------");
        WriteLine($"  {"Random",-12} {"1",-8} NIST 800-88 Clear / BSI CON.6: one pass with random data. Default.");
        WriteLine($"  {"Zeros",-12} {"1",-8} Single pass with zeros (0x00). Fastest method.");
        WriteLine($"  {"Solid",-12} {"1",-8} One pass of random data, fewer writes (for SSDs).");
        WriteLine($"  {"Nsa3",-12} {"3",-8} Legacy: US DoD 5220.22-M (Random, Zeros, Random).");
        WriteLine($"  {"Bsi",-12} {"6",-8} Legacy: previous BSI procedure (00, FF, 00, FF, 00, Random). Not BSI CON.6.");
        WriteLine($"  {"Nsa7",-12} {"7",-8} Legacy: US DoD 5220.22-M ECE (7 passes).");
        WriteLine($"  {"Gutmann",-12} {"35",-8} Legacy: Gutmann (35 passes).");
        WriteLine("");
        WriteLine("Use --method <name> or -m <name> to select a method.");
        WriteLine("NistClear and BsiCon6 are accepted as aliases for Random.");
        WriteLine("Legacy methods are kept for compatibility; NIST SP 800-88 Rev. 2 regards multiple passes as unnecessary.");

        return 0;
    }

    static string FormatFileSize(ulong bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
    }

    /// <summary>
    /// Runs once in Main before any handler, so _quiet and _verbose apply to all later output. An
    /// unknown method ends the run with 1 here, and a valid one becomes _defaultMethod.
    /// </summary>
    static bool ParseGlobalOptions(string[] args)
    {
        _verbose = HasFlag(args, "--verbose");
        _quiet = HasFlag(args, "--quiet", "-q");

        var methodArg = GetArgValue(args, "--method", "-m");
        if (!string.IsNullOrEmpty(methodArg))
        {
            if (EraseMethodInfo.TryParse(methodArg, out var method))
            {
                _defaultMethod = method;
            }
            else
            {
                WriteError($"Unknown erase method: {methodArg}. Use list-methods for the available methods.");
                return false;
            }
        }

        return true;
    }

    static bool SkipLicenseCheck(string[] args)
    {
        return false;
    }

    /// <summary>
    /// Checks whether erasing is allowed on this computer, the same way the WinApp does: an activated
    /// license or a trial period that has not expired. BlueCon never reaches this method.
    /// </summary>
    static int ValidateLicense()
    {
        // A null result means the settings could not be read, which ends with 2.
        var license = CommandLineLicense.Open();

        if (license == null)
        {
            WriteError("The settings with the license of SafeErase could not be read.");
            return 2;
        }

        // Checks the license the same way as at the start of the WinApp
        license.ValidateLicense();

        // Trial days are read after license.ValidateLicense has run, and LicenseGate.Evaluate
        // combines the four values into one state.
        var trialDaysLeft = license.GetTrialDaysLeft();
        var state = LicenseGate.Evaluate(license.HasLicense, license.IsLicenseValid, license.IsTrial, trialDaysLeft);
        var howToActivate = $"Activate a license with: {ExeName} license activate <serial number>";

        switch (state)
        {
            case LicenseGateState.Licensed:
                if (_verbose)
                    WriteLine($"License: {license.GetSerialNoWithDashes()}");
                return 0;

            case LicenseGateState.Trial:
                // The trial warning goes to standard error, so it does not mix with the output of
                // the command on standard output.
                if (!_quiet)
                    WriteWarning($"Trial version: {trialDaysLeft} day(s) left. {howToActivate}", toStandardError: true);
                return 0;

            case LicenseGateState.TrialExpired:
                WriteError("The trial period of SafeErase has expired.");
                break;

            case LicenseGateState.Invalid:
                WriteError("The license of SafeErase is no longer valid.");
                break;

            default:
                WriteError("SafeErase is not activated on this computer.");
                break;
        }

        // Every refusing state ends with the same activation hint and exit code 2.
        WriteError(howToActivate);
        return 2;
    }

    /// <summary>
    /// <c>license activate &lt;serial&gt;</c> / <c>license status</c> / <c>license validate</c>: with the
    /// serial number as a parameter, for a server without the WinApp window.
    /// </summary>
    static int LicenseCommand(string[] args)
    {
        // Keeps the positional words after "license" and skips anything that starts with '-'. For
        // example, "license activate --serial 12-34" gives ["activate", "12-34"], because the
        // value of the option does not start with '-'.
        var parameters = args.SkipWhile(a => !a.Equals("license", StringComparison.OrdinalIgnoreCase))
            .Skip(1)
            .Where(a => !a.StartsWith('-'))
            .ToArray();

        // No positional word means "status"; the action is compared in lower case, so "STATUS"
        // works too.
        var action = parameters.FirstOrDefault()?.ToLowerInvariant() ?? "status";
        if (action is not ("status" or "activate" or "validate"))
        {
            WriteError($"Unknown license command: {action}. Use: {ExeName} license status | activate <serial number> | validate");
            return 1;
        }

        if (Edition.IsBlueCon)
        {
            // BlueCon is covered by its own license, there is nothing to activate here.
            Console.WriteLine($"{SharedGlobals.ApplicationName} is part of {SharedGlobals.BlueConName} and is covered by its license. " +
                              "No separate license is required.");
            // Under Edition.IsBlueCon only status succeeds; activate and validate return 1.
            return action == "status" ? 0 : 1;
        }

        // "license activate 123-45-678-90" or "--serial 123-45-678-90"
        var serialNumber = parameters.Skip(1).FirstOrDefault() ?? GetArgValue(args, "--serial");
        // The serial number is the second positional word, or else the value of --serial; only
        // activate requires it.
        if (action == "activate" && string.IsNullOrWhiteSpace(serialNumber))
        {
            WriteError($"Usage: {ExeName} license activate <serial number>");
            return 1;
        }

        var license = CommandLineLicense.Open();
        if (license == null)
        {
            WriteError("The settings with the license of SafeErase could not be read.");
            return 2;
        }

        var service = new LicenseCliService(new ClientLicenseOperations(license));

        CommandResult result;
        switch (action)
        {
            case "activate":
                result = service.Activate(serialNumber);
                break;
            case "validate":
                result = service.Validate();
                break;
            default:
                // Status first checks the license with ValidateLicense, as the erasing path does,
                // so the report shows the checked state.
                license.ValidateLicense();
                result = service.Status();
                break;
        }

        if (result.Success)
            Console.WriteLine(result.Message);
        else
            WriteError(result.Message);

        // A failure from the service returns 2, the same code as a missing or invalid license.
        return result.Success ? 0 : 2;
    }

    /// <summary>
    /// Reads --method/-m again on every call; a value that cannot be parsed falls back to
    /// _defaultMethod, although ParseGlobalOptions has already stopped the run for such a value.
    /// </summary>
    static EraseMethod GetMethod(string[] args)
    {
        var methodArg = GetArgValue(args, "--method", "-m");
        if (!string.IsNullOrEmpty(methodArg) && EraseMethodInfo.TryParse(methodArg, out var method))
            return method;

        return _defaultMethod;
    }

    /// <summary>
    /// Returns the word after the first matching name, compared without regard to case. The loop
    /// stops one short of the end, so a name given as the last argument yields null. The following
    /// word is taken as it is: "--file --force" returns "--force".
    /// </summary>
    static string GetArgValue(string[] args, params string[] names)
    {
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (names.Contains(args[i], StringComparer.OrdinalIgnoreCase))
                return args[i + 1];
        }
        return null;
    }

    static bool HasFlag(string[] args, params string[] names)
    {
        // True when any argument equals any of the names, ignoring case; its position among the
        // arguments does not matter.
        return args.Any(a => names.Contains(a, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Note before erasing an SSD: an overwrite goes through the logical addresses and does not reach the
    /// spare area and remapped cells.
    /// </summary>
    static void WriteSsdNote(DriveProperty drive, string target, EraseMethod method, bool ignoreSsd)
    {
        // Only drives of type SSD get the note, and --ignore-ssd suppresses all three lines.
        if (ignoreSsd || drive.Type != DiskType.SSD)
            return;

        WriteWarning($"{target} is on an SSD: overwriting does not reach the spare area and remapped cells of the SSD, remnants of the data can remain there.");
        if (method != EraseMethod.Solid)
            WriteWarning("SolidErase (--method Solid) was developed for SSDs: one pass that wears the SSD less.");
        WriteWarning("--ignore-ssd hides this note.");
    }

    /// <summary>
    /// Warns that the targets of links in folders are erased as well.
    /// </summary>
    static void WriteFollowLinks(bool followLinks)
    {
        if (followLinks)
            WriteWarning("Following links in folders: the targets of junctions and symbolic links are erased too.");
    }

    /// <summary>
    /// Collects not-overwritten items even under --quiet, then draws the bar. For example, progress
    /// 37 gives filled = (int)(37 * 40 / 100.0) = 14, so 14 full and 26 empty cells. The text reads
    /// "37.0%", because progress is an int formatted with F1. Returns true on every call.
    /// </summary>
    static bool OnProgressChanged(EraseProgressData data)
    {
        TrackOutcome(data.IsItemDone, data.Outcome, data.ItemName);

        if (_quiet)
            return true;

        lock (_consoleLock)
        {
            // The bar, the pass, the item and the shortened file name on one line that is rewritten in place.
            const int barWidth = 40;
            int progress = data.Progress;
            int filled = (int)(progress * barWidth / 100.0);
            string bar = new string('█', filled) + new string('░', barWidth - filled);

            var parts = new List<string>();
            // The pass counter appears only for methods with more than one pass, and the item
            // counter only when a total is known.
            if (data.PassTotal > 1)
                parts.Add($"Pass {data.PassCurrent}/{data.PassTotal}");
            if (data.ItemTotal > 0)
                parts.Add($"Item {data.ItemCurrent}/{data.ItemTotal}");
            if (!string.IsNullOrEmpty(data.ItemName))
            {
                var itemName = Path.GetFileName(data.ItemName);
                // Names longer than 30 characters are cut to 27 characters plus "...", 30 in all.
                if (itemName.Length > 30)
                    itemName = itemName.Substring(0, 27) + "...";
                parts.Add(itemName);
            }

            string info = parts.Count > 0 ? " - " + string.Join(" | ", parts) : "";

            // The carriage return moves back to the start of the line, so each report overwrites
            // the previous one.
            Console.Write($"\r{bar} {progress:F1}%{info}");
            // Pad with blanks to the end of the line: a shorter current file name must not leave the tail of
            // a longer one behind. Redirected output has no window (WindowWidth throws).
            if (!Console.IsOutputRedirected)
                Console.Write(new string(' ', Math.Max(0, Console.WindowWidth - Console.CursorLeft - 1)));

            // At 100 percent the line is ended, so later output starts on a fresh line.
            if (progress >= 100)
                Console.WriteLine();
        }

        return true;
    }

    static void WriteLine(string message)
    {
        // Normal output is suppressed by --quiet and written under the console lock.
        if (!_quiet)
        {
            lock (_consoleLock)
                Console.WriteLine(message);
        }
    }

    static void WriteSuccess(string message)
    {
        if (!_quiet)
        {
            lock (_consoleLock)
            {
                // The colour is reset inside the lock, so another writer does not inherit the
                // green.
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine($"✓ {message}");
                Console.ResetColor();
            }
        }
    }

    /// <summary>
    /// Warns about cached images of File Explorer that could not be deleted because only File Explorer holds them.
    /// </summary>
    static void WarnAboutImageCacheInUse(IEnumerable<string> paths)
    {
        // Any exception is swallowed, because the check runs after the erasure; its failure is
        // reported only under --verbose.
        try
        {
            var cacheFiles = ExplorerImageCache.CacheFilesIn(paths).ToList();
            // When none of the paths lies in the image cache, nothing more is checked.
            if (cacheFiles.Count == 0)
                return;

            foreach (var file in ExplorerImageCache.FindFilesLockedOnlyByExplorer(cacheFiles, RestartManager.Instance))
            {
                WriteWarning($"Not deleted, in use by File Explorer: {file}. " +
                    "Sign out or restart Windows, then delete it again. The command line does not restart File Explorer.");
            }
        }
        catch (Exception ex)
        {
            // An unexpected shell folder path must not turn a successful erasure into an error message
            if (_verbose)
                WriteWarning($"Could not check whether the image cache is in use by File Explorer: {ex.Message}");
        }
    }

    static void WritePrompt(string message)
    {
        // Prompts ignore --quiet, since ConfirmErase waits for an answer after them.
        lock (_consoleLock)
            Console.WriteLine(message);
    }

    static void WriteWarning(string message, bool toStandardError = false)
    {
        // Warnings are never suppressed; they go to standard output unless toStandardError is set.
        lock (_consoleLock)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            (toStandardError ? Console.Error : Console.Out).WriteLine($"⚠ {message}");
            Console.ResetColor();
        }
    }

    static void WriteError(string message)
    {
        // Errors always go to standard error in red, whatever --quiet says.
        lock (_consoleLock)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.Error.WriteLine($"✗ {message}");
            Console.ResetColor();
        }
    }

    /// <summary>
    /// Takes the first non-option word after "verify". An XML report is replaced by its record file
    /// through FindRecord, while any other file is read as the record itself. Without a chain from
    /// the agent service only the record is evaluated. Exit codes: 0 valid, 20 changed or any
    /// unlisted state, 21 gap in the chain, 22 unsigned.
    /// </summary>
    static int VerifyRecord(string[] args)
    {
        var target = args.SkipWhile(a => !a.Equals("verify", StringComparison.OrdinalIgnoreCase))
            .Skip(1)
            .FirstOrDefault(a => !a.StartsWith('-'));

        if (string.IsNullOrEmpty(target))
        {
            WriteError($"Usage: {ExeName} verify <file>   (an erasure record .oose/.json or an XML report)");
            return 1;
        }

        if (!File.Exists(target))
        {
            WriteError($"File not found: {target}");
            return 1;
        }

        // An XML report has no signature itself: its erasure record is the .oose/.json file next to it.
        // Verification with the service checks the position in the chain as well; without it only the record itself.
        var isReport = Path.GetExtension(target).Equals(".xml", StringComparison.OrdinalIgnoreCase);
        var recordPath = isReport ? ReportVerification.FindRecord(target) : target;

        Console.WriteLine($"File:      {Path.GetFullPath(target)}");
        // An XML report with no record next to it is the legacy case and ends with 22 before any
        // file is read.
        if (recordPath == null)
        {
            Console.WriteLine("Status:    UNSIGNED - legacy report without an erasure record");
            return 22;
        }

        var chain = ServiceInterface.GetErasureRecordChain();
        var outcome = ReportVerification.EvaluateRecord(File.ReadAllBytes(recordPath), chain);
        var status = outcome.Check;
        // Both valid states return 0; any state not listed, including a signature mismatch, falls
        // to the default with 20.
        var (text, exitCode) = outcome.State switch
        {
            ReportSignatureState.Valid => ("VALID", 0),
            ReportSignatureState.ValidWithoutTimestamp => ("VALID (without timestamp)", 0),
            ReportSignatureState.UnsignedRecord => ("UNSIGNED erasure record", 22),
            ReportSignatureState.ChainGap => ("GAP IN THE CHAIN - a record is missing without a deletion note",
                21),
            _ => ("CHANGED - the record does not match its signature or the store", 20)
        };

        Console.WriteLine($"Record:    {recordPath}");
        Console.WriteLine($"Status:    {text}");
        if (status.Error != null)
            Console.WriteLine($"Reason:    {status.Error}");

        if (status.Record is { } record)
        {
            Console.WriteLine($"Record ID: {record.RecordId}");
            Console.WriteLine($"Job:       {record.Job.Type}, {record.Job.Status}, {record.Job.StartedUtc:u} - {record.Job.EndedUtc:u}");
            Console.WriteLine($"Computer:  {record.Host.ComputerName}");
            Console.WriteLine($"Number:    {record.Sequence?.ToString(CultureInfo.InvariantCulture) ?? "not in a chain"}");
        }

        if (status.SignerInfo is { } signer)
        {
            Console.WriteLine($"Signer:    {signer.Subject}");
            Console.WriteLine($"Key:       {signer.Storage}");
            Console.WriteLine($"SHA-256:   {signer.Fingerprint}");
        }

        // The reset authorizer is shown when the check produced one; otherwise a reset in the
        // record tells whether it carried an authorization at all.
        if (status.ResetAuthorizerInfo is { } authorizer)
        {
            Console.WriteLine($"Authorized by: {authorizer.Subject}");
            Console.WriteLine($"Key:       {authorizer.Storage}");
            Console.WriteLine($"SHA-256:   {authorizer.Fingerprint}");
        }
        else if (status.Record?.Reset is { } reset)
        {
            Console.WriteLine(reset.Authorization == null
                ? "Authorized by: nobody - the one-time key of the reset was not authorized by an installation"
                : "Authorized by: not checked");
        }

        if (status.SigningTimeUtc is { } signingTimeUtc)
            Console.WriteLine($"Signed:    {signingTimeUtc:u}");

        // The timestamp line needs a time; a signed record without one prints "none" instead.
        if (status.Timestamp is { TimeUtc: { } timeUtc } timestamp)
        {
            var addedLater = timestamp.AddedLater ? " (added later)" : string.Empty;
            Console.WriteLine($"Timestamp: {timeUtc:u}{addedLater}, {timestamp.State}, {timestamp.Authority?.Subject}");
        }
        else if (status.Signer != null)
            Console.WriteLine("Timestamp: none");

        // A null chain means the service supplied none, so the chain result is reported as not
        // checked.
        Console.WriteLine($"Chain:     {(chain == null ? "not checked (no Agent service)" : outcome.Chain.ToString())}");
        return exitCode;
    }

    static void ShowVersion()
    {
        // Runs before ParseGlobalOptions, so _quiet is still false and WriteLine always prints
        // here.
        var assembly = Assembly.GetExecutingAssembly();
        var version = assembly.GetName().Version;
        var productName = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "SafeErase CLI";

        WriteLine($"{productName} v{version}");
        WriteLine("SafeErase Engine Abstraction Layer");
    }

    static void ShowHelp()
    {
        // Falls back to a fixed name when the assembly carries no product attribute.
        var productName = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "SafeErase CLI";

        // Written with Console.WriteLine rather than WriteLine, so --quiet does not hide it. In
        // this verbatim interpolated string a doubled quote prints as a single quote.
        Console.WriteLine($@"
{productName} - Secure file and disk deletion tool

USAGE:
    {ExeName} <command> [options]

COMMANDS:
    wipe-file              Securely wipe a single file
    wipe-folder            Securely wipe a folder and all its contents
    wipe-freespace         Wipe free space on a volume
    wipe-disk              Wipe an entire disk
    wipe-region            Wipe a disk partition/region
    list                   Wipe multiple files/folders from a list file
    wipe-trash             Securely wipe your Recycle Bin
    list-trash             List contents of your Recycle Bin
    secure-move            Move files/folders and securely erase the source
    list-disks             List the disks and partitions with serial number and size
    list-methods           List all available erasure methods
    verify <file>          Check an erasure record (.oose) or the record next to an XML report
    license                Show, activate or check the license (see LICENSE)

COMMON OPTIONS:
    --method, -m <method>  Erase method to use (default: Random = NIST 800-88 Clear / BSI CON.6)
                          Use 'list-methods' command to see all options.
    
    --verbose             Show detailed output
    --quiet, -q           Suppress progress output
    --help, -h, /?        Show this help message
    --version             Show version information

LICENSE:
    license status              Show the license of SafeErase on this computer
    license activate <serial>   Activate a license with its serial number
    license validate            Check the license with the Northwind license service

COMMAND-SPECIFIC OPTIONS:
    wipe-file:
        --file, -f <path>           Path to file to wipe
        --force                     Also erase a file in Windows, a program folder or a
                                    user profile folder

    wipe-folder:
        --directory, -d <path>      Path to directory to wipe (a complete path such as
                                    C:\Data\Old or a path relative to the current folder;
                                    ""C:"" alone and drive roots are refused)
        --folder, -f <path>         (alias for --directory)
        --yes, -y                   Do not ask before erasing (for scripts)
        --force                     Also erase Windows, program or user profile folders
        --follow-links              Also erase the targets of junctions and symbolic links
                                   in the folder (default: only the links are removed).
                                   Mount points, network targets, drive roots, Windows,
                                   program and user profile folders are never followed.

    wipe-freespace:
        --volume, -v <path>         Volume path (e.g., C:\)
        --cluster-tips              Wipe cluster tips
        --fs-records                Wipe filesystem records
        --free-space                Wipe free space (default if none specified)

    wipe-disk:
        --disk, -d <id>             Disk number (e.g., 0 for \\.\PhysicalDrive0)
        --serial <serial number>    Erase only if the disk has this serial number
        --expect-size <bytes>       Erase only if the disk has this size (see list-disks)
        --analyze-only              Only analyze, don't wipe
        --ignore-ssd                Do not show the note on SSDs
        --format                    Afterwards create one partition and quick-format it
                                    (internal disks: GPT/NTFS, USB drives and memory
                                    cards: exFAT, MBR up to 2 TB). Not in Fortress Mode.
        --yes, -y                   Do not ask before erasing (for scripts). A disk or
                                    partition with an operating system always needs the
                                    security code typed at the console.

    wipe-region:
        --disk, -d <id>             Disk number
        --region, -r <id>           Region/partition number
        --serial, --expect-size     Erase only on the disk with this serial number and size
        --analyze-only              Only analyze, don't wipe
        --ignore-ssd                Do not show the note on SSDs
        --yes, -y                   Do not ask before erasing (for scripts). A disk or
                                    partition with an operating system always needs the
                                    security code typed at the console.

    list:
        --list-file, -l <path>      Path to file containing list of paths to wipe
                                   (one path per line, # for comments; one invalid
                                   line stops the whole list)
        --yes, -y                   Do not ask before erasing (for scripts)
        --force                     Also erase paths in Windows, program or user profile
                                    folders
        --analyze-only              Only analyze, don't wipe
        --follow-links              Also erase the targets of links in the listed folders

    wipe-trash:
        --analyze-only              Only analyze, don't wipe
        --all-users                 The Recycle Bins of all users on all drives instead of
                                    yours (asks before erasing)
        --yes, -y                   Do not ask before erasing the bins of all users

    list-trash:
        --drives-only               Only list drives with Recycle Bin items
        --all-users                 The Recycle Bins of all users instead of yours

    secure-move:
        --source, -s <paths>        Source path(s) separated by semicolons
        --target, -t <path>         Target directory

EXAMPLES:
    # Wipe a single file with NIST 800-88 Clear / BSI CON.6 (one random pass, default)
    {ExeName} wipe-file --file ""C:\temp\secret.txt"" --method NistClear

    # Wipe a folder with the Gutmann method (legacy)
    {ExeName} wipe-folder --directory ""C:\temp\old_data"" --method Gutmann

    # Wipe free space on C: drive
    {ExeName} wipe-freespace --volume ""C:\"" --method Nsa7

    # Show the disks with serial number and size in bytes
    {ExeName} list-disks

    # Wipe entire disk 1 according to BSI CON.6 (DANGEROUS!)
    {ExeName} wipe-disk --disk 1 --method BsiCon6

    # In a script or scheduled task: erase disk 3 without asking (no operating system on it)
    # --serial and --expect-size make sure it is still the same disk (see list-disks)
    {ExeName} wipe-disk --disk 3 --method NistClear --yes --serial ""4C530001230"" --expect-size 64023257088

    # Wipe disk 2 (e.g. a USB stick) and format it afterwards, so Windows shows it again
    {ExeName} wipe-disk --disk 2 --method Zeros --format

    # Wipe partition 0 on disk 0
    {ExeName} wipe-region --disk 0 --region 0 --method Nsa3

    # Wipe multiple files from a list
    {ExeName} list --list-file ""files_to_delete.txt"" --method Zeros

    # Securely wipe the Recycle Bin
    {ExeName} wipe-trash --method Nsa3

    # List Recycle Bin contents
    {ExeName} list-trash

    # Move files securely (copy then erase source)
    {ExeName} secure-move --source ""C:\secret.docx;C:\data.xlsx"" --target ""D:\archive""

    # List all erasure methods
    {ExeName} list-methods

    # Check the erasure record of a report (signature and chain)
    {ExeName} verify ""C:\Reports\Report_20261019_083000.oose""

EXIT CODES:
    0   - Success
    1   - Invalid arguments (also an unknown or repeated option) or file not found
    2   - No valid license (not activated, trial expired, or no longer valid)
    3   - Operation failed
    4   - Agent service version does not match this program
    5   - Confirmation needed, but the input is redirected (wipe-disk, wipe-region,
          wipe-folder, list, wipe-trash --all-users): add --yes
    6   - Completed, but not every item was overwritten (only a link or a hard link
          name removed, or a cloud placeholder deleted); the items are listed
    7   - Prohibited by a policy of the administrator (wipe-disk, wipe-freespace)
    20  - verify: the erasure record was changed
    21  - verify: gap in the chain of erasure records
    22  - verify: unsigned erasure record, or legacy report without one
    99  - Fatal error
    130 - Operation cancelled by user

NOTES: 
    Licensing:
    - The command line uses the license of SafeErase on this computer, the same as the app
    - Erasing requires an activated license or a trial version that has not expired
    - 'license', 'list-methods', 'list-disks', 'verify', --help and --version work without a license
    - On a computer without the app window, e.g. a server, activate with:
      {ExeName} license activate <serial number>

    Windows-specific notes:
    - If the SafeErase Agent service is running, erases through it, the same as the app, and creates an
      erasure record; erasing through the service needs a console started as administrator
    - Otherwise erases directly in this process with the rights of the console and creates no erasure record;
      disks, partitions and the free space then need a console started as administrator
    - Disk and partition operations are DESTRUCTIVE and cannot be undone
    - SSD drives may not be securely erased using traditional overwrite methods

    Limitations relative to WinApp UI:
    - Browser data deletion (cookies, cache, history) requires the WinApp GUI
    - Windows temporary files/program data deletion requires the WinApp GUI
    - These features depend on the task orchestration framework not available in CLI

For more information, visit: https://www.northwind.example
");
    }
}
