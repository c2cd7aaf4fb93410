using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Isam.Esent.Interop;
using MelsaRa.SafeErase.Function.Core;

namespace MelsaRa.SafeErase.Function.Browser.WebCache;
    public class ESENTHelper
    {
        public const int DeletedNotCompacted = 2;

        /// <summary>
        /// The esentutl invocation that repairs a database left in a dirty
        /// state, run hidden and without shell execution.
        /// </summary>
        internal static ProcessStartInfo CreateRepairStartInfo(string filePath)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "esentutl.exe"));
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.UseShellExecute = false;
            startInfo.ArgumentList.Add("/p");
            startInfo.ArgumentList.Add(filePath);
            startInfo.ArgumentList.Add("/o");
            return startInfo;
        }
        
        /// <summary>
        /// Opens a database file and deletes tables.
        /// 
        /// For Microsoft.Isam.Esent.Interop.EsentErrorException error codes see
        /// https://learn.microsoft.com/en-us/windows/win32/extensible-storage-engine/jet-error-definitions
        /// </summary>
        /// <param name="filePath">Path to the database file.</param>
        /// <param name="toDelete">search string to delete table names</param>
        /// <param name="logFunc">Function to execute to log</param>
        /// <returns>
        /// 0 okay (also when the file does not exist)
        /// 1 unknown problems occurred or the repair timed out
        /// DeletedNotCompacted when the tables are deleted but the file
        /// could not be compacted and replaced
        /// the exit code of esentutl when the repair failed
        /// the Jet error code of an EsentErrorException otherwise</returns>
        public static int DeleteTablesFromDB(string filePath, string toDelete, ServiceInterface._LogFunc logFunc)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    logFunc($@"File does not exist {filePath}");
                    return 0;
                }
                
                logFunc($"Folderpath to DB is {filePath}");
                
                if (NeedsRepair(filePath, logFunc))
                {
                    var repairResult = Repair(filePath, logFunc);
                    if ( repairResult != 0)
                    {
                        return repairResult;
                    }
                }
                
                DeleteTables(filePath, toDelete, logFunc);
                logFunc($"Editing DB ended successfully");

                return CompactAndEraseOld(filePath, logFunc) ? 0 : DeletedNotCompacted;
            }
            catch (EsentErrorException e)
            {
                logFunc(e.Message);
                return (int)e.Error;
            }
            catch (Exception e)
            {
                logFunc(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Compacts the edited database into a new file and erases the old
        /// one afterwards, so that the pages of the deleted tables do not
        /// remain in the file.
        /// </summary>
        internal static bool CompactAndEraseOld(string filePath, ServiceInterface._LogFunc logFunc)
        {
            var folder = Path.GetDirectoryName(filePath)!;
            var compacted = Path.Combine(folder, $@"oose-compact-{Guid.NewGuid():N}.dat");
            var old = Path.Combine(folder, $@"oose-old-{Guid.NewGuid():N}.dat");
            try
            {
                Compact(filePath, compacted, logFunc);
                logFunc($"Compacted DB into {compacted}");
            }
            catch (Exception e) when (e is EsentErrorException or IOException or UnauthorizedAccessException)
            {
                logFunc($"DB could not be compacted: {e.Message}");
                TryDelete(compacted, logFunc);
                TryDelete(Path.ChangeExtension(compacted, ".jfm"), logFunc);
                return false;
            }
            var attributes = File.GetAttributes(filePath);
            try
            {
                File.Move(filePath, old);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                logFunc($"DB could not be replaced by the compacted copy: {e.Message}");
                TryDelete(compacted, logFunc);
                return false;
            }
            try
            {
                File.Move(compacted, filePath);
                File.SetAttributes(filePath, attributes);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                logFunc($"Compacted DB could not be put in place, the old one is restored: {e.Message}");
                File.Move(old, filePath);
                TryDelete(compacted, logFunc);
                return false;
            }
            var eraseResult = SafeEraseCore.WipeFile(old, EraseMethod.Zeros, null);
            if (!eraseResult)
            {
                logFunc($"The old copy of the DB could not be overwritten: {old}");
            }
            TryDelete(Path.ChangeExtension(filePath, ".jfm"), logFunc);
            TryDelete(Path.ChangeExtension(compacted, ".jfm"), logFunc);
            return EraseTransactionLogs(folder, logFunc) && eraseResult;
        }
        
        /// <summary>
        /// Compacts <paramref name="source"/> into <paramref name="destination"/>
        /// with JetCompact in a private instance, using the page size of the
        /// source database.
        /// </summary>
        static void Compact(string source, string destination, ServiceInterface._LogFunc logFunc)
        {
            Api.JetGetDatabaseFileInfo(source, out int pageSize, JET_DbInfo.PageSize);
            Api.JetSetSystemParameter(JET_INSTANCE.Nil, JET_SESID.Nil, JET_param.DatabasePageSize, pageSize, null);
            WithInstance(session =>
            {
                Api.JetAttachDatabase(session, source, AttachDatabaseGrbit.ReadOnly);
                try
                {
                    Api.JetCompact(session, source, destination, null, null, CompactGrbit.None);
                }
                finally
                {
                    Api.JetDetachDatabase(session, source);
                }
            }, logFunc);
        }

        internal static IEnumerable<string> TransactionLogs(string folder) =>
            Directory.EnumerateFiles(folder, "V01*").Where(file =>
            {
                var extension = Path.GetExtension(file).ToLowerInvariant();
                return extension is ".log" or ".jrs" or ".chk";
            });

        /// <summary>
        /// Overwrites the transaction log, reserve and checkpoint files of the
        /// database, which may still hold data of the deleted tables.
        /// </summary>
        static bool EraseTransactionLogs(string folder, ServiceInterface._LogFunc logFunc)
        {
            var allOverwritten = true;
            foreach (var logFile in TransactionLogs(folder).ToList())
            {
                if (!SafeEraseCore.WipeFile(logFile, EraseMethod.Zeros, null))
                {
                    logFunc($@"Transaction log could not be overwritten: {logFile}");
                    allOverwritten = false;
                }
            }
            return allOverwritten;
        }

        static void TryDelete(string path, ServiceInterface._LogFunc logFunc)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                logFunc($@"Could not delete {path}: {e.Message}");
            }
        }

        /// <summary>
        /// Runs the action in a private instance whose system, temp and log
        /// files live in a fresh work folder that is deleted afterwards.
        /// </summary>
        static void WithInstance(Action<Session> action, ServiceInterface._LogFunc logFunc)
        {
            var work = Path.Combine(Path.GetTempPath(), $@"VelmeLio-ESE-{Guid.NewGuid():N}");
            Directory.CreateDirectory(work);
            try
            {
                using var instance = new Instance($@"VelmeLio-{Guid.NewGuid():N}");
                var directory = $@"{work}{Path.DirectorySeparatorChar}";
                instance.Parameters.Recovery = false;
                instance.Parameters.NoInformationEvent = true;
                instance.Parameters.SystemDirectory = directory;
                instance.Parameters.TempDirectory = directory;
                instance.Parameters.LogFileDirectory = directory;
                instance.Init();
                using var session = new Session(instance);
                action(session);
            }
            finally
            {
                try
                {
                    Directory.Delete(work, true);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    logFunc($@"ESE work folder could not be deleted: {e.Message}");
                }
            }
        }
        
        /// <summary>
        /// Checks the db state.
        /// </summary>
        /// <returns>
        /// true if state != JET_dbstate.CleanShutdown or the state could not be read
        /// false otherwise</returns>
        /// <exception cref="EsentFileAccessDeniedException">when the file cannot be accessed</exception>
        internal static bool NeedsRepair(string filePath, ServiceInterface._LogFunc logFunc)
        {
            try
            {
                Api.JetGetDatabaseFileInfo(filePath, out JET_DBINFOMISC dbinfomisc, JET_DbInfo.Misc);
                logFunc("DB state " + dbinfomisc.dbstate);
                return dbinfomisc.dbstate != JET_dbstate.CleanShutdown;
            }
            catch (EsentFileAccessDeniedException)
            {
                throw;
            }
            catch (EsentErrorException e)
            {
                logFunc($"DB state could not be read: {e.Message}");
                return true;
            }
        }

        /// <summary>
        /// Runs esentutl /p for the given database, bounded in time: a wedged
        /// repair must not hold the erase back forever.
        /// </summary>
        static int Repair(string filePath, ServiceInterface._LogFunc logFunc)
        {
            var startInfo = CreateRepairStartInfo(filePath);
            logFunc($@"Starting {startInfo.FileName} {string.Join(" ", startInfo.ArgumentList.Select(a => a.Contains(' ') ? '\"' + a + '\"' : a))}");
            using Process repairProgram = Process.Start(startInfo) ?? throw new InvalidOperationException("esentutl.exe could not be started");
            if (!repairProgram.WaitForExit((int)TimeSpan.FromSeconds(20).TotalMilliseconds))
            {
                logFunc($@"waiting for {repairProgram.ProcessName} timed out. Not able to delete webcachev01");
                return 1;
            } 
            logFunc($@"esenutl.exe ended DB repair with Exitcode {repairProgram.ExitCode}");
            return repairProgram.ExitCode;
        }

        /// <summary>
        /// Delete all tables matching <paramref name="toDelete"/>
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="toDelete"></param>
        /// <exception cref="EsentErrorException"></exception>
        static void DeleteTables(string filePath, string toDelete, ServiceInterface._LogFunc logFunc)
        {
            Api.JetGetDatabaseFileInfo(filePath, out int pageSize, JET_DbInfo.PageSize);
            Api.JetSetSystemParameter(JET_INSTANCE.Nil, JET_SESID.Nil, JET_param.DatabasePageSize, pageSize, null);

            WithInstance(session =>
            {
                Api.JetAttachDatabase(session, filePath, AttachDatabaseGrbit.None);
                Api.JetOpenDatabase(session, filePath, null, out var dbid, OpenDatabaseGrbit.Exclusive);
                logFunc("successfully opened DB");

                using (var transaction = new Transaction(session))
                {
                    foreach (var tableName in Api.GetTableNames(session, dbid).ToList())
                    {
                        if (tableName.Contains(toDelete))
                        {
                            Api.JetDeleteTable(session, dbid, tableName);
                            logFunc($@"Delete Table {tableName}");
                        }
                    }

                    transaction.Commit(CommitTransactionGrbit.None);
                }
                logFunc("successfully committed Transaction");
                
                Api.JetCloseDatabase(session, dbid, CloseDatabaseGrbit.None);
                Api.JetDetachDatabase(session, filePath);
            }, logFunc);
        }
    }
