/*
 * Records exception reports in NTFS alternate data streams of the trace log file, and can add
 * full-memory minidumps. vLogException writes the exception and two CTraceCollection snapshots
 * with BinaryFormatter into one stream named from the exception's hash code. Each of the three
 * blocks is an 8-byte length followed by its bytes, and vReadException walks that layout in the
 * same order to rebuild them. Before writing, vMakeSerializable replaces values that cannot be
 * serialized with text built by DumpPriv and DumpType, which call each other. Failures are caught
 * and sent to CTrace.vLastResortLog instead of being thrown.
 */
using System;
using System.Windows;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.XPath;

using iThreadID = System.Int64;
using Microsoft.Win32;
using System.Runtime.InteropServices.ComTypes;

namespace DalroMex
{
    #region TraceLogEntry
    /// <summary>
    /// Data holder for one trace entry: its thread, its time, an optional milestone and its name,
    /// and the module, function and description text.
    /// </summary>
    class CLogEntry
    {
        public Int32 iThread;
        public DateTime dt;
        public bool bMilestone;
        public String strMilestoneName;
        public String strModule;
        public String strFunction;
        public String strDescription;
    }
    #endregion

    public class CTraceExitEvent
    {
        #region destructor
        /// <summary>
        /// Runs only when the garbage collector finalizes an instance, so the runtime decides when
        /// the exit line is written and the master log is flushed.
        /// </summary>
        ~CTraceExitEvent() //destructor
        {
            CTrace.vLog("CTraceExitEvent() Exit.");
            CTrace.vLogMasterFlushToDisk();
        }
        #endregion
    }

    #region CTraceStackCollection

    /// <summary>
    /// Snapshot of argument, local and global values for an exception report. It is marked
    /// Serializable for BinaryFormatter, but its arrays may hold values that are not serializable;
    /// vMakeSerializable replaces those entries in place before writing.
    /// </summary>
    [Serializable()]
    public class CTraceCollection
    {
        public object[] _aArguments = null;
        public object[] _aLocals = null;
        public object[] _aGlobals = null;

        public CTraceCollection(object[] aArguments, object[] aLocals, object[] aGlobals)
        {
            _aArguments = aArguments;
            _aLocals = aLocals;
            _aGlobals = aGlobals;
        }
    }

    #endregion

    #region CTraceException

    public static class CTraceException
    {
        /// <summary>
        /// Flags for MiniDumpWriteDump in dbghelp. Apart from MiniDumpNormal (0), each value is a
        /// single bit, so they can be OR-ed together; only MiniDumpWithFullMemory is used here.
        /// </summary>
        internal enum MINIDUMP_TYPE : int
        {
            MiniDumpNormal = 0,
            MiniDumpWithDataSegs = 1,
            MiniDumpWithFullMemory = 2,
            MiniDumpWithHandleData = 4,
            MiniDumpFilterMemory = 8,
            MiniDumpScanMemory = 16,
            MiniDumpWithUnloadedModules = 32,
            MiniDumpWithIndirectlyReferencedMemory = 64,
            MiniDumpFilterModulePaths = 128,
            MiniDumpWithProcessThreadData = 256,
            MiniDumpWithPrivateReadWriteMemory = 512,
            MiniDumpWithoutOptionalData = 1024,
            MiniDumpWithFullMemoryInfo = 2048,
            MiniDumpWithThreadInfo = 4096,
            MiniDumpWithCodeSegs = 8192
        }

        /// <summary>
        /// Writes a dump of the given process into an open Win32 file handle. Both callers pass
        /// IntPtr.Zero for the last three pointers, so no exception, user or callback data is
        /// added.
        /// </summary>
        [DllImport("dbghelp.dll")]
        static extern bool MiniDumpWriteDump(
            IntPtr hProcess,
            int ProcessId,
            IntPtr hFile,
            MINIDUMP_TYPE DumpType,
            IntPtr ExceptionParam,
            IntPtr UserStreamParam,
            IntPtr CallackParam);

        /// <summary>
        /// An existing file is opened in append mode, and a missing one is created. The native call
        /// only borrows the handle, and the FileStream that owns it is closed afterwards.
        /// </summary>
        public static void MiniDumpToFile(String fileToDump)
        {
            FileStream fileStream = null;

            if (File.Exists(fileToDump))
                fileStream = File.Open(fileToDump, FileMode.Append);
            else
                fileStream = File.Create(fileToDump);

            Process currentProcess = Process.GetCurrentProcess();

            MiniDumpWriteDump(
                currentProcess.Handle,
                currentProcess.Id,
                fileStream.SafeFileHandle.DangerousGetHandle(),
                MINIDUMP_TYPE.MiniDumpWithFullMemory,
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero);
            fileStream.Close();
        }

        #region Read Exception

        /// <summary>
        /// All out parameters start as null and every exception is caught and logged. A caller
        /// therefore gets null for anything that could not be read, never an exception.
        /// </summary>
        public static void vReadException(string strFilePathLog, String strExceptionId, out Exception objException, out CTraceCollection tcInit, out CTraceCollection tcException, out CTraceSourceLocation objTraceSourceLocation)
        {
            objException = null;
            tcInit = null;
            tcException = null;
            objTraceSourceLocation = null;

            try
            {
                String strStreamName = CTraceStream.strStreamName(CTraceStream.TraceStream.ExceptionInstance, strExceptionId);

                Byte[] aData;
                CNTFSSTream.hrReadNTFSStream(strFilePathLog, strStreamName, out aData);

                // Example: a 500-byte exception, no init collection and a 200-byte exception
                // collection put the lengths at offsets 0, 508 and 516. The exception bytes sit at
                // 8..507 and the collection bytes at 524..723. A stored length of 0 means the
                // block has no payload.
                int iIndex = 0;

                //--- (1) Exception ---

                long lSize = BitConverter.ToInt64(aData, iIndex);
                iIndex += sizeof(long);

                if (lSize > 0)
                {
                    Byte[] aException = new byte[lSize];

                    //Read Exception Data
                    Array.Copy(aData, iIndex, aException, 0, lSize);

                    //Deserialize into Exception object...
                    using (var stream = new MemoryStream(aException))
                    {
                        objException = (Exception)new BinaryFormatter().Deserialize(stream);
                    }

                    iIndex += (int)lSize;
                }

                //--- (2) Trace Collection 1 ---

                long lSizeTraceCollection1 = BitConverter.ToInt64(aData, iIndex);
                iIndex += sizeof(long);

                if (lSizeTraceCollection1 > 0)
                {
                    Byte[] aTraceCollection1 = new byte[lSizeTraceCollection1];

                    //Read Trace Collection Data
                    Array.Copy(aData, iIndex, aTraceCollection1, 0, lSizeTraceCollection1);

                    //Deserialize into Trace Collection object...
                    using (var stream = new MemoryStream(aTraceCollection1))
                    {
                        tcInit = (CTraceCollection)new BinaryFormatter().Deserialize(stream);
                    }

                    iIndex += (int)lSizeTraceCollection1;
                }

                //--- (3) Trace Collection 2 ---

                long lSizeTraceCollection2 = BitConverter.ToInt64(aData, iIndex);
                iIndex += sizeof(long);

                if (lSizeTraceCollection2 > 0)
                {
                    Byte[] aTraceCollection2 = new byte[lSizeTraceCollection2];

                    //Read Trace Collection Data
                    Array.Copy(aData, iIndex, aTraceCollection2, 0, lSizeTraceCollection2);

                    //Deserialize into Trace Collection object...
                    using (var stream = new MemoryStream(aTraceCollection2))
                    {
                        tcException = (CTraceCollection)new BinaryFormatter().Deserialize(stream);
                    }

                    iIndex += (int)lSizeTraceCollection2;
                }

                try
                {
                    Regex rx = new Regex(@"at (?<namespace>.*)\.(?<class>.*)\.(?<method>.*(.*)) in (?<file>.*):(line )?(?<line>\d*)");
                    Match m = rx.Match(objException.StackTrace);

                    if (m.Success)
                    {
                        objTraceSourceLocation = new CTraceSourceLocation();
                        objTraceSourceLocation._namespace = m.Groups["namespace"].Value.ToString();
                        objTraceSourceLocation._class = m.Groups["class"].Value.ToString();
                        objTraceSourceLocation._method = m.Groups["method"].Value.ToString();
                        objTraceSourceLocation._file = m.Groups["file"].Value.ToString();
                        objTraceSourceLocation._line = m.Groups["line"].Value.ToString();
                    }
                }
                catch (Exception e)
                {
                    CTrace.vLastResortLog("vReadException", "Failed to parse stack location. Exception " + e.ToString());
                }
            }
            catch (Exception e)
            {
                CTrace.vLastResortLog("vReadException", "Exception " + e.ToString());
            }
        }

        #endregion

        /// <summary>
        /// The write order is exception block, then tcInit, then tcException, and vReadException
        /// reads in the same order. Reordering either side breaks reading. If BinaryFormatter
        /// throws for the exception, the outer catch stops the whole report.
        /// </summary>
        public static void vLogException(Exception objException, CTraceCollection tcInit, CTraceCollection tcException, bool bMemoryDump)
        {

            try
            {

                String strFilePathLog = CTrace.strLogFName;
                String strStreamNameException = CTraceStream.strStreamName(CTraceStream.TraceStream.ExceptionInstance, objException.GetHashCode());

                //Serialize Exception...
                using (var stream = new MemoryStream())
                {
                    new BinaryFormatter().Serialize(stream, objException);
                    Byte[] aException = stream.ToArray();

                    long lException = aException.Length;
                    Byte[] aExceptLength = BitConverter.GetBytes(lException);

                    CNTFSSTream.hrAppendNTFSStream(strFilePathLog, strStreamNameException, aExceptLength);
                    CNTFSSTream.hrAppendNTFSStream(strFilePathLog, strStreamNameException, aException);
                }

                //Serialize Init TraceCollection...
                vStreamTraceCollection(ref tcInit, strFilePathLog, strStreamNameException);

                //Serialize Exception TraceCollection...
                vStreamTraceCollection(ref tcException, strFilePathLog, strStreamNameException);

                //Memory dump...
                if (bMemoryDump)
                {
                    // The dump goes to a separate stream of the same file, also named from the
                    // hash code. hrCreateFile returning 0 counts as success, and the handle is
                    // only written and closed in that case.
                    String strStreamNameMemoryDump = CTraceStream.strStreamName(CTraceStream.TraceStream.ExceptionInstanceMiniDump, objException.GetHashCode());
                    IntPtr hFile;

                    int iRet = CNTFSSTream.hrCreateFile(CTrace.strLogFName, strStreamNameMemoryDump, out hFile);

                    if (iRet == 0)
                    {
                        Process currentProcess = Process.GetCurrentProcess();

                        MiniDumpWriteDump(
                            currentProcess.Handle,
                            currentProcess.Id,
                            hFile,
                            MINIDUMP_TYPE.MiniDumpWithFullMemory,
                            IntPtr.Zero,
                            IntPtr.Zero,
                            IntPtr.Zero);

                        CNTFSSTream.vCloseHandle(hFile);
                    }
                }
            }
            catch (Exception e)
            {
                CTrace.vLastResortLog("vLogException", "Exception " + e.ToString());
            }
        }

        /// <summary>
        /// A null tc still writes an 8-byte zero length, which keeps the reader's offsets aligned
        /// across the three blocks. vMakeSerializable changes tc's arrays in place, so after this
        /// call the caller's collection holds strings wherever a value was not serializable.
        /// </summary>
        private static void vStreamTraceCollection(ref CTraceCollection tc, String strFilePathLog, String strStreamName)
        {
            try
            {
                using (var stream = new MemoryStream())
                {
                    if (tc == null) //Nothing to log.
                    {
                        long lEmptyLength = (long)0;
                        Byte[] aEmptyLength = BitConverter.GetBytes(lEmptyLength);
                        CNTFSSTream.hrAppendNTFSStream(strFilePathLog, strStreamName, aEmptyLength);
                        return;
                    }

                    vMakeSerializable(ref tc);

                    #region TraceStack

                    //Serialize TraceCollection...
                    new BinaryFormatter().Serialize(stream, tc);
                    Byte[] aLocal = stream.ToArray();

                    long lLocalLength = aLocal.Length;
                    Byte[] aLocalLength = BitConverter.GetBytes(lLocalLength);
                    CNTFSSTream.hrAppendNTFSStream(strFilePathLog, strStreamName, aLocalLength);
                    CNTFSSTream.hrAppendNTFSStream(strFilePathLog, strStreamName, aLocal);

                    #endregion
                }
            }
            catch (Exception e)
            {
                CTrace.vLastResortLog("vStreamTraceCollection", "Exception " + e.ToString());
            }
        }

        /// <summary>
        /// The array overload has no catch of its own, so the first failure is logged here and the
        /// remaining arrays are left unconverted.
        /// </summary>
        private static void vMakeSerializable(ref CTraceCollection a)
        {
            try
            {
                vMakeSerializable(ref a._aLocals);

                vMakeSerializable(ref a._aGlobals);

                vMakeSerializable(ref a._aArguments);
            }
            catch (Exception e)
            {
                CTrace.vLastResortLog("vMakeSerializable", "Exception " + e.ToString());
            }
        }

        // Ref type: https://docs.microsoft.com/en-us/dotnet/api/system.type.isserializable#System_Type_IsSerializable
        private static void vMakeSerializable(ref object[] a)
        {
            if (a == null) return;

            for (int i = 0; i < a.Length; i++)
            {
                object objectToDump = a[i];
                if (objectToDump == null) continue;

                Type t = objectToDump.GetType();

                // Serializable elements and nulls stay as they are. Example: a struct of type
                // Ns.Pt that is not serializable and whose ToString() gives "(1,2)" becomes "Ns.Pt
                // (1,2)". Reference types become a multi-line field dump.
                if (!t.IsSerializable) 
                {
                    if (t.IsValueType)
                    {
                        a[i] = objectToDump.GetType().FullName + " " + objectToDump.ToString();
                    }
                    else // It's a class
                    {
                        // The depth of 15 bounds the recursion, which is what stops reference
                        // cycles from looping forever. The 10000 is only the builder's starting
                        // capacity.
                        var depth = 15;
                        StringBuilder sb = new StringBuilder(10000);
                        DumpPriv(sb, objectToDump, "[ObjectToDump]", 0, depth);
                        a[i] = sb.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Only value-typed members produce lines. Each line starts with '|' characters ending in
        /// '+', so level 3 gives "||+". Null values and anything at or beyond MaxLevel add nothing,
        /// and a reference-typed object gets no line of its own, only lines for its members. The
        /// walk covers the runtime type, then each base type up to but not including Object.
        /// </summary>
        private static void DumpPriv(StringBuilder sb, object obj, string objName, int level, int MaxLevel)
        {
            string Indent = "";

            if (obj == null) return;

            // [0, MaxLevel) MaxLevel == -1 for unlimited
            if (MaxLevel >= 0 && !(level < MaxLevel)) return;

            for (int i = 0; i < level; i++)
                if (i < level - 1)
                    Indent += "|";
                else
                    Indent += "+";

            var t = obj.GetType();
            if (t.IsValueType)
            {
                sb.Append(Indent + objName + " AS " + t.FullName + " = " + obj.ToString() + Environment.NewLine);
            }
            else
            {
                // Dump all the members of the object
                DumpType(Indent, sb, obj, level, t, MaxLevel);

                //Dump Base Type...
                Type tBase = t.BaseType;

                if (tBase == null) return; //No Base type

                while (tBase != typeof(Object)) //While there's a base type, dump it...
                {
                    DumpType(Indent, sb, obj, level, tBase, MaxLevel);
                    tBase = tBase.BaseType;

                    if (tBase == null) return; //No more base type
                }
            }
        }

        private static void DumpType(string InitialStr, StringBuilder sb, object obj, int level, Type t, int maxlevel)
        {
            try
            {
                // The exact-type test means that for a delegate instance, only the System.Delegate
                // step of the base-type walk is skipped.
                if (t == typeof(System.Delegate)) return;

                foreach (FieldInfo fi in t.GetFields(System.Reflection.BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    DumpPriv(sb, fi.GetValue(obj), fi.Name, level + 1, maxlevel);
                }

                // Dump contents if it's an enumerable...
                if (obj is System.Array)
                {
                    // Dump contents of an enumarable...
                    object[] arr = (object[])obj;
                    // Elements are named [0], [1] and so on, one level deeper. The object[] cast
                    // succeeds for arrays of reference types. Any exception in this method
                    // silently ends the output for this type.
                    for (int j = 0; j < arr.Length; j++)
                    {
                        DumpPriv(sb, arr[j], "[" + j + "]", level + 1, maxlevel);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }

    #endregion

    #region CTraceSourceLocation

    /// <summary>
    /// Holds the raw text of each regex group from vReadException, so _line is a string and may be
    /// empty.
    /// </summary>
    public class CTraceSourceLocation
    {
        public String _namespace = null;
        public String _class = null;
        public String _method = null;
        public String _file = null;
        public String _line = null;
    }

    #endregion
}
