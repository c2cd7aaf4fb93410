// Stand-in for ManagedEsent (Microsoft.Isam.Esent.Interop), which is not served by the package mirror.
// It carries only the members ESENTHelper calls, each doing its work through esent.dll (the Extensible
// Storage Engine of Windows) by P/Invoke; an ESE error comes back as EsentErrorException like in the original.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Isam.Esent.Interop
{
    public struct JET_INSTANCE
    {
        public IntPtr Value;

        public static JET_INSTANCE Nil => default;
    }

    public struct JET_SESID
    {
        public IntPtr Value;

        public static JET_SESID Nil => default;
    }

    public struct JET_DBID
    {
        public uint Value;
    }

    public enum JET_err
    {
        FileAccessDenied = -1032,
        NoCurrentRecord = -1603
    }

    public enum JET_dbstate
    {
        JustCreated = 1,
        DirtyShutdown = 2,
        CleanShutdown = 3,
        BeingConverted = 4,
        ForceDetach = 5
    }

    public enum JET_DbInfo
    {
        Misc = 14,
        PageSize = 17
    }

    public enum JET_param
    {
        SystemPath = 0,
        TempPath = 1,
        LogFilePath = 2,
        Recovery = 34,
        DatabasePageSize = 64,
        NoInformationEvent = 112
    }

    [Flags]
    public enum AttachDatabaseGrbit
    {
        None = 0,
        ReadOnly = 0x1
    }

    [Flags]
    public enum OpenDatabaseGrbit
    {
        None = 0,
        Exclusive = 0x2
    }

    [Flags]
    public enum CloseDatabaseGrbit
    {
        None = 0
    }

    [Flags]
    public enum CommitTransactionGrbit
    {
        None = 0
    }

    [Flags]
    public enum CompactGrbit
    {
        None = 0
    }

    /// <summary>
    /// The miscellaneous information of a database file; only its state is read.
    /// </summary>
    public class JET_DBINFOMISC
    {
        public JET_dbstate dbstate { get; internal set; }
    }

    public class EsentErrorException : Exception
    {
        public EsentErrorException(string message, JET_err error) : base(message)
        {
            Error = error;
        }

        public JET_err Error { get; }
    }

    public class EsentFileAccessDeniedException : EsentErrorException
    {
        public EsentFileAccessDeniedException() : base("Cannot access file, the file is locked or in use", JET_err.FileAccessDenied)
        {
        }
    }

    public static class Api
    {
        // JET_DBINFOMISC: ulVersion, ulUpdate, signDb (28 bytes), then dbstate.
        private const int DbStateOffset = 36;
        private const uint ObjectTypeTable = 1;
        private const uint ObjectInfoListNoStats = 1;
        private const uint ObjectFlagSystem = 0x80000000;
        private const int MoveFirst = unchecked((int)0x80000000);
        private const int MoveNext = 1;

        public static void JetGetDatabaseFileInfo(string databaseName, out int value, JET_DbInfo infoLevel)
        {
            Check(Native.JetGetDatabaseFileInfoW(databaseName, out value, sizeof(int), (uint)infoLevel));
        }

        public static void JetGetDatabaseFileInfo(string databaseName, out JET_DBINFOMISC dbinfomisc, JET_DbInfo infoLevel)
        {
            var buffer = new byte[1024];
            Check(Native.JetGetDatabaseFileInfoW(databaseName, buffer, (uint)buffer.Length, (uint)infoLevel));
            dbinfomisc = new JET_DBINFOMISC { dbstate = (JET_dbstate)BitConverter.ToInt32(buffer, DbStateOffset) };
        }

        public static void JetSetSystemParameter(JET_INSTANCE instance, JET_SESID sesid, JET_param paramid, int paramValue, string? paramString)
        {
            if (instance.Value == IntPtr.Zero)
            {
                Check(Native.JetSetSystemParameterW(IntPtr.Zero, sesid.Value, (uint)paramid, paramValue, paramString));
            }
            else
            {
                Check(Native.JetSetSystemParameterW(ref instance.Value, sesid.Value, (uint)paramid, paramValue, paramString));
            }
        }

        public static void JetAttachDatabase(JET_SESID sesid, string database, AttachDatabaseGrbit grbit) =>
            Check(Native.JetAttachDatabaseW(sesid.Value, database, (uint)grbit));

        public static void JetDetachDatabase(JET_SESID sesid, string database) =>
            Check(Native.JetDetachDatabaseW(sesid.Value, database));

        public static void JetCompact(JET_SESID sesid, string sourceDatabase, string destinationDatabase, object? statusCallback,
            object? ignored, CompactGrbit grbit) =>
            Check(Native.JetCompactW(sesid.Value, sourceDatabase, destinationDatabase, IntPtr.Zero, IntPtr.Zero, (uint)grbit));

        public static void JetOpenDatabase(JET_SESID sesid, string database, string? connect, out JET_DBID dbid, OpenDatabaseGrbit grbit)
        {
            Check(Native.JetOpenDatabaseW(sesid.Value, database, connect, out var value, (uint)grbit));
            dbid = new JET_DBID { Value = value };
        }

        public static void JetCloseDatabase(JET_SESID sesid, JET_DBID dbid, CloseDatabaseGrbit grbit) =>
            Check(Native.JetCloseDatabase(sesid.Value, dbid.Value, (uint)grbit));

        public static void JetDeleteTable(JET_SESID sesid, JET_DBID dbid, string table) =>
            Check(Native.JetDeleteTableW(sesid.Value, dbid.Value, table));

        /// <summary>
        /// The names of the user tables of the database, from the object list of the catalogue.
        /// </summary>
        public static IEnumerable<string> GetTableNames(JET_SESID sesid, JET_DBID dbid)
        {
            var list = new JET_OBJECTLIST { cbStruct = (uint)Marshal.SizeOf<JET_OBJECTLIST>() };
            Check(Native.JetGetObjectInfoW(sesid.Value, dbid.Value, ObjectTypeTable, null, null, ref list, list.cbStruct, ObjectInfoListNoStats));
            var names = new List<string>();
            try
            {
                for (var result = Native.JetMove(sesid.Value, list.tableid, MoveFirst, 0);
                     result != (int)JET_err.NoCurrentRecord;
                     result = Native.JetMove(sesid.Value, list.tableid, MoveNext, 0))
                {
                    Check(result);
                    var flags = RetrieveColumn(sesid, list.tableid, list.columnidflags);
                    if (flags.Length < sizeof(uint) || (BitConverter.ToUInt32(flags, 0) & ObjectFlagSystem) == 0)
                    {
                        names.Add(Text(RetrieveColumn(sesid, list.tableid, list.columnidobjectname)));
                    }
                }
            }
            finally
            {
                Native.JetCloseTable(sesid.Value, list.tableid);
            }
            return names;
        }

        private static byte[] RetrieveColumn(JET_SESID sesid, IntPtr tableid, uint columnid)
        {
            var buffer = new byte[512];
            Check(Native.JetRetrieveColumn(sesid.Value, tableid, columnid, buffer, (uint)buffer.Length, out var actual, 0, IntPtr.Zero));
            Array.Resize(ref buffer, (int)Math.Min(actual, (uint)buffer.Length));
            return buffer;
        }

        // The catalogue gives the names as ASCII or, from the Unicode API, as UTF-16.
        private static string Text(byte[] bytes)
        {
            var utf16 = bytes.Length >= 2 && bytes.Length % 2 == 0 && bytes[1] == 0;
            return (utf16 ? Encoding.Unicode : Encoding.ASCII).GetString(bytes).TrimEnd('\0');
        }

        internal static void Check(int error)
        {
            if (error >= 0)
            {
                return;
            }
            if (error == (int)JET_err.FileAccessDenied)
            {
                throw new EsentFileAccessDeniedException();
            }
            throw new EsentErrorException($"ESE error {error}", (JET_err)error);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct JET_OBJECTLIST
        {
            public uint cbStruct;
            public IntPtr tableid;
            public uint cRecord;
            public uint columnidcontainername;
            public uint columnidobjectname;
            public uint columnidobjtyp;
            public uint columniddtCreate;
            public uint columniddtUpdate;
            public uint columnidgrbit;
            public uint columnidflags;
            public uint columnidcRecord;
            public uint columnidcPage;
        }

        private static class Native
        {
            private const string Esent = "esent.dll";

            [DllImport(Esent, CharSet = CharSet.Unicode)]
            internal static extern int JetGetDatabaseFileInfoW(string szDatabaseName, out int pvResult, uint cbMax, uint InfoLevel);

            [DllImport(Esent, CharSet = CharSet.Unicode)]
            internal static extern int JetGetDatabaseFileInfoW(string szDatabaseName, byte[] pvResult, uint cbMax, uint InfoLevel);

            [DllImport(Esent, CharSet = CharSet.Unicode)]
            internal static extern int JetSetSystemParameterW(IntPtr pinstance, IntPtr sesid, uint paramid, IntPtr lParam, string? szParam);

            [DllImport(Esent, CharSet = CharSet.Unicode)]
            internal static extern int JetSetSystemParameterW(ref IntPtr pinstance, IntPtr sesid, uint paramid, IntPtr lParam, string? szParam);

            internal static int JetSetSystemParameterW(IntPtr pinstance, IntPtr sesid, uint paramid, int lParam, string? szParam) =>
                JetSetSystemParameterW(pinstance, sesid, paramid, (IntPtr)lParam, szParam);

            internal static int JetSetSystemParameterW(ref IntPtr pinstance, IntPtr sesid, uint paramid, int lParam, string? szParam) =>
                JetSetSystemParameterW(ref pinstance, sesid, paramid, (IntPtr)lParam, szParam);

            [DllImport(Esent, CharSet = CharSet.Unicode)]
            internal static extern int JetCreateInstanceW(out IntPtr pinstance, string szInstanceName);

            [DllImport(Esent)]
            internal static extern int JetInit(ref IntPtr pinstance);

            [DllImport(Esent)]
            internal static extern int JetTerm(IntPtr instance);

            [DllImport(Esent, CharSet = CharSet.Unicode)]
            internal static extern int JetBeginSessionW(IntPtr instance, out IntPtr psesid, string? szUserName, string? szPassword);

            [DllImport(Esent)]
            internal static extern int JetEndSession(IntPtr sesid, uint grbit);

            [DllImport(Esent)]
            internal static extern int JetBeginTransaction(IntPtr sesid);

            [DllImport(Esent)]
            internal static extern int JetCommitTransaction(IntPtr sesid, uint grbit);

            [DllImport(Esent)]
            internal static extern int JetRollback(IntPtr sesid, uint grbit);

            [DllImport(Esent, CharSet = CharSet.Unicode)]
            internal static extern int JetAttachDatabaseW(IntPtr sesid, string szFilename, uint grbit);

            [DllImport(Esent, CharSet = CharSet.Unicode)]
            internal static extern int JetDetachDatabaseW(IntPtr sesid, string szFilename);

            [DllImport(Esent, CharSet = CharSet.Unicode)]
            internal static extern int JetCompactW(IntPtr sesid, string szDatabaseSrc, string szDatabaseDest, IntPtr pfnStatus, IntPtr pconvert, uint grbit);

            [DllImport(Esent, CharSet = CharSet.Unicode)]
            internal static extern int JetOpenDatabaseW(IntPtr sesid, string database, string? szConnect, out uint dbid, uint grbit);

            [DllImport(Esent)]
            internal static extern int JetCloseDatabase(IntPtr sesid, uint dbid, uint grbit);

            [DllImport(Esent, CharSet = CharSet.Unicode)]
            internal static extern int JetDeleteTableW(IntPtr sesid, uint dbid, string szTableName);

            [DllImport(Esent, CharSet = CharSet.Unicode)]
            internal static extern int JetGetObjectInfoW(IntPtr sesid, uint dbid, uint objtyp, string? szContainerName, string? szObjectName,
                ref JET_OBJECTLIST pvResult, uint cbMax, uint InfoLevel);

            [DllImport(Esent)]
            internal static extern int JetMove(IntPtr sesid, IntPtr tableid, int cRow, uint grbit);

            [DllImport(Esent)]
            internal static extern int JetRetrieveColumn(IntPtr sesid, IntPtr tableid, uint columnid, byte[] pvData, uint cbData,
                out uint pcbActual, uint grbit, IntPtr pretinfo);

            [DllImport(Esent)]
            internal static extern int JetCloseTable(IntPtr sesid, IntPtr tableid);
        }

        internal static class Instances
        {
            internal static IntPtr Create(string name)
            {
                Check(Native.JetCreateInstanceW(out var instance, name));
                return instance;
            }

            internal static void Init(ref IntPtr instance) => Check(Native.JetInit(ref instance));

            internal static void Term(IntPtr instance) => Native.JetTerm(instance);

            internal static IntPtr BeginSession(IntPtr instance)
            {
                Check(Native.JetBeginSessionW(instance, out var sesid, string.Empty, string.Empty));
                return sesid;
            }

            internal static void EndSession(IntPtr sesid) => Native.JetEndSession(sesid, 0);

            internal static void BeginTransaction(IntPtr sesid) => Check(Native.JetBeginTransaction(sesid));

            internal static void Commit(IntPtr sesid, uint grbit) => Check(Native.JetCommitTransaction(sesid, grbit));

            internal static void Rollback(IntPtr sesid) => Native.JetRollback(sesid, 0);
        }
    }

    /// <summary>
    /// An ESE instance of its own (JetCreateInstance, JetInit, JetTerm).
    /// </summary>
    public sealed class Instance : IDisposable
    {
        private JET_INSTANCE _instance;

        public Instance(string name)
        {
            _instance.Value = Api.Instances.Create(name);
            Parameters = new InstanceParameters(this);
        }

        internal JET_INSTANCE JetInstance => _instance;

        public InstanceParameters Parameters { get; }

        public void Init() => Api.Instances.Init(ref _instance.Value);

        public void Dispose()
        {
            if (_instance.Value != IntPtr.Zero)
            {
                Api.Instances.Term(_instance.Value);
                _instance.Value = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// The system parameters of an instance, set before Init.
    /// </summary>
    public sealed class InstanceParameters
    {
        private readonly Instance _instance;

        internal InstanceParameters(Instance instance)
        {
            _instance = instance;
        }

        public bool Recovery
        {
            set => Set(JET_param.Recovery, 0, value ? "On" : "Off");
        }

        public bool NoInformationEvent
        {
            set => Set(JET_param.NoInformationEvent, value ? 1 : 0, null);
        }

        public string SystemDirectory
        {
            set => Set(JET_param.SystemPath, 0, value);
        }

        public string TempDirectory
        {
            set => Set(JET_param.TempPath, 0, value);
        }

        public string LogFileDirectory
        {
            set => Set(JET_param.LogFilePath, 0, value);
        }

        private void Set(JET_param param, int value, string? text) =>
            Api.JetSetSystemParameter(_instance.JetInstance, JET_SESID.Nil, param, value, text);
    }

    /// <summary>
    /// A session of an instance (JetBeginSession, JetEndSession); it stands for its JET_SESID.
    /// </summary>
    public sealed class Session : IDisposable
    {
        private JET_SESID _sesid;

        public Session(Instance instance)
        {
            _sesid.Value = Api.Instances.BeginSession(instance.JetInstance.Value);
        }

        public static implicit operator JET_SESID(Session session) => session._sesid;

        public void Dispose()
        {
            if (_sesid.Value != IntPtr.Zero)
            {
                Api.Instances.EndSession(_sesid.Value);
                _sesid.Value = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// A transaction of a session, rolled back unless committed.
    /// </summary>
    public sealed class Transaction : IDisposable
    {
        private readonly JET_SESID _sesid;
        private bool _open;

        public Transaction(JET_SESID sesid)
        {
            _sesid = sesid;
            Api.Instances.BeginTransaction(sesid.Value);
            _open = true;
        }

        public void Commit(CommitTransactionGrbit grbit)
        {
            Api.Instances.Commit(_sesid.Value, (uint)grbit);
            _open = false;
        }

        public void Dispose()
        {
            if (_open)
            {
                Api.Instances.Rollback(_sesid.Value);
                _open = false;
            }
        }
    }
}
