/*
 * Records trace events for individual method calls and keeps them in DataTables that are saved as
 * XML files. Constructing a CTraceMethod inspects the calling stack frame and resolves its module,
 * assembly, declaring type and method to GUIDs through static caches; anything unseen gets a new
 * row, which is saved at once. It then queues a FunctionEntry event. lv, li, lf and le queue
 * further events tied to the same entry instance GUID, and Dispose queues FunctionExit and
 * flushes. vLogWeb queues events per session under objLock, and Flush moves them into the Trace2
 * table and rewrites the data files. The static strExpand methods parse the stored length-prefixed
 * encodings back into HTML.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Data;
using System.Xml;

using System.Security.Cryptography;


namespace DalroMex
{
    public class CTraceMethod: IDisposable
    {

        /// <summary>
        /// Kind of a trace event, kept in each CLogEntryWeb and written to the TypeId column of
        /// Trace2. The constructor writes FunctionEntry, Dispose writes FunctionExit, lv writes
        /// Variable, li writes Information, lf writes Failure and le writes Exception.
        /// </summary>
        public enum eType
        {
            FunctionEntry,
            FunctionExit,
            BlockEntry,
            BlockExit,
            Failure,
            Exception,
            Variable,
            Information,
            Progress,
            Warning,
        }

        /// <summary>
        /// Kind of interned string in the TraceUIDs table. It keys the outer level of
        /// dctUIDTypeValueToGuid and dctUIDTypeGuidToString.
        /// </summary>
        public enum eTraceUidType
        {
            Descripiton
        }
        // instance data

        public bool bThisLoggingEnabled = true;
        public bool bThisRealTimeLogging = true;


        
      
        // static data

        static DataTable dtTraceUIDs = null;
        /// <summary>
        /// The static tables are created or loaded by InitFromDb. dtTraceUIDs stays null until
        /// then, and the constructor, strExpandDescription and LookupMethod test it to trigger that
        /// first load.
        /// </summary>
        static DataTable dtTraceTypes = null;
        static DataTable dtTraceModules = null;
        static DataTable dtTraceAssemblies = null;
        static DataTable dtTraceMethods = null;
        static DataTable dtTraceWebSessions = null;
        /// <summary>
        /// Holds the flushed events, one row per CLogEntryWeb, keyed by the Id that Flush builds
        /// from the clock.
        /// </summary>
        static DataTable dtTrace2 = null;



        /// <summary>
        /// Maps a thread hash code to the last session ID seen for it; the constructor reads it to
        /// fill in a null session. It is an instance field, so each CTraceMethod starts with an
        /// empty map.
        /// </summary>
        Dictionary<Int32, string> dctThreadSessions = new Dictionary<int, string>();
        /// <summary>
        /// One queued trace event as vLogWeb builds it; Flush turns it into a Trace2 row.
        /// MethodEntryInstanceUID is the GUID the constructor creates for each call, so the entry,
        /// the exit and every event logged in between share it. aDescriptonValues holds the values
        /// for the template named by DescriptionUID.
        /// </summary>
        struct CLogEntryWeb
        {
            public DateTimeOffset dt;
            public Guid UID;
            public string strSessionId;
            public eType iType;
            public int iProcessId;
            public int iThreadId;
            public Guid MethodUID;
            public Guid MethodEntryInstanceUID;
            public Guid DescriptionUID;
            public object[] aDescriptonValues;

        }

        struct Location
        {
            public string strSessionId;
        }

        /// <summary>
        /// Caches keyed by GUID that point at rows of the matching static tables. InitFromDb
        /// rebuilds them from the rows, and the Log methods add to them as they add rows.
        /// </summary>
        static Dictionary<Guid, DataRow> dctTypes =
                    new Dictionary<Guid, DataRow>();

        static Dictionary<Guid, DataRow> dctModules =
                    new Dictionary<Guid, DataRow>();
      
        static Dictionary<Guid, DataRow> dctAssemblies =
                   new Dictionary<Guid, DataRow>();

        static Dictionary<Guid, DataRow> dctMethods =
                  new Dictionary<Guid, DataRow>();

        static Dictionary<Guid, DataRow> dctUIDs =
                  new Dictionary<Guid, DataRow>();


        static Dictionary<string, DataRow> dctWebSessions =
                  new Dictionary<string, DataRow>();



        /// <summary>
        /// Maps an assembly full name to its GUID. InitFromDb fills it from the stored rows, while
        /// dctAssembliesHashcodeToGuid starts empty and is filled by the constructor after each
        /// name lookup, as the first check on later calls.
        /// </summary>
        static Dictionary<string, Guid> dctAssembliesFullNameToGuid =
                 new Dictionary<string, Guid>();

        static Dictionary<Int32, Guid> dctAssembliesHashcodeToGuid =
                 new Dictionary<Int32, Guid>();


        /// <summary>
        /// Maps a module Name to its GUID, filled from the stored rows. The hash-code map below is
        /// filled only by the constructor.
        /// </summary>
        static Dictionary<string, Guid> dctModuleslNameToGuid =
                 new Dictionary<string, Guid>();

        static Dictionary<Int32, Guid> dctModulesHashCodeToGuid =
                 new Dictionary<Int32, Guid>();




        /// <summary>
        /// Per declaring-type GUID, maps a method name to its TraceMethods row.
        /// </summary>
        static Dictionary<Guid, Dictionary<string, DataRow>> dctTypeMethodNames =
                  new Dictionary<Guid, Dictionary<string, DataRow>>();

        /// <summary>
        /// Per declaring-type GUID, maps a method hash code to its row. Only LogMethod fills it; it
        /// is never filled from stored rows.
        /// </summary>
        static Dictionary<Guid, Dictionary<Int32, DataRow>> dctTypeMethodHashcodes =
                     new Dictionary<Guid, Dictionary<Int32, DataRow>>();




        /// <summary>
        /// Per declaring-type GUID, maps a method hash code to the method GUID. The constructor
        /// checks this map first and LogMethod fills it; InitFromDb only clears it.
        /// </summary>
        static Dictionary<Guid, Dictionary<Int32, Guid>> dctTypeMethodHashcodesToGuid =
                  new Dictionary<Guid, Dictionary<Int32, Guid>>();

        /// <summary>
        /// Per declaring-type GUID, maps a method name to the method GUID. InitFromDb rebuilds it
        /// from the TraceMethods rows, and the constructor falls back to it when the hash code is
        /// not yet mapped.
        /// </summary>
        static Dictionary<Guid, Dictionary<string, Guid>> dctTypeMethodNamesToGuid =
                  new Dictionary<Guid, Dictionary<string, Guid>>();



        /// <summary>
        /// When false, vLogWeb and the constructor return at once, so nothing is resolved or
        /// queued.
        /// </summary>
        static bool bGlobalLoggingEnabled = true;
        /// <summary>
        /// When true, every vLogWeb call flushes to disk before it returns. Otherwise vLogWeb only
        /// makes sure the flush thread object exists.
        /// </summary>
        public static bool bRealTimeLogging = false;

        /// <summary>
        /// Interning maps for UID strings, one inner map per kind: text to GUID here and GUID to
        /// text below. lv, li, lf and le look up a template's GUID in this one, and
        /// strExpandDescription turns a stored GUID back into its template through the other.
        /// </summary>
        static Dictionary<eTraceUidType, Dictionary<string, Guid>> dctUIDTypeValueToGuid =
                  new Dictionary<eTraceUidType, Dictionary<string, Guid>>();

        static Dictionary<eTraceUidType, Dictionary<System.Guid, string>> dctUIDTypeGuidToString =
          new Dictionary<eTraceUidType, Dictionary<System.Guid, string>>();


        /// <summary>
        /// Guards the static tables, all caches and the session queues. A C# lock is re-entrant for
        /// the thread that holds it, so the nested locks in Flush and the InitFromDb call made
        /// while holding it do not block.
        /// </summary>
        private static readonly object objLock = new object();

        /// <summary>
        /// Set once by InitBackgroundFlush, which returns early when it is already set.
        /// </summary>
        private static Thread tFlush = null;

        /// <summary>
        /// Description GUID that the constructor and Dispose pass for FunctionEntry and
        /// FunctionExit. strExpandDescription sends entries carrying it to
        /// strExpandFunctionEntryDescription instead of looking up a template.
        /// </summary>
        private static Guid guidBlank = new Guid("{00000000-0000-0000-0000-000000000000}");

        /// <summary>
        /// Pending events per session ID. vLogWeb appends to these lists, and Flush drains them by
        /// swapping each list for a new empty one.
        /// </summary>
        private static Dictionary<string, List<CLogEntryWeb>> dctSessionLogEntries =
                  new Dictionary<string, List<CLogEntryWeb>>();

        private object _oInstance;


        /// <summary>
        /// These fields are set at the end of a successful constructor run and reused by lv, li,
        /// lf, le and Dispose, so the events they log carry the same session, method GUID and entry
        /// instance GUID.
        /// </summary>
        private Guid _guidMethod;
        private string _strSessionID;
        private Int32 _iThreadId;
        private Int32 _iProcessId;

        private Guid _guidMethodEntryInstanceUID;
        private Guid _guidDescriptionUID;

        /// <summary>
        /// Names passed to strGetDatFilePath, which appends ".dat" again, so the Types table is
        /// stored as Types.dat.dat in the TraceData folder.
        /// </summary>
        private const string strDatTableName_Assemblies = "Assemblies.dat";
        private const string strDatTableName_Modules = "Modules.dat";
        private const string strDatTableName_Types = "Types.dat";
        private const string strDatTableName_Methods = "Methods.dat";
        private const string strDatTableName_UIDs = "UIDs.dat";
        private const string strDatTableName_Trace2 = "Trace2.dat";

        /// <summary>
        /// Queues one event for strSessionID and then triggers flushing. The entry gets a fresh
        /// UID, the current managed thread ID and a ProcessId of 0. args are kept as given and are
        /// turned into text only in Flush.
        /// </summary>
        public static void vLogWeb(
                        string strSessionID,
                        eType iType,
                        Guid MethodUID,
                        Guid MethodEntryInstanceUID,
                        Guid guidDescriptionUID,
                        params object[] args
                        )
        {
            CTrace.vLog("About to log web session...");

            if (!bGlobalLoggingEnabled) return;

            Int32 iThreadID = Thread.CurrentThread.ManagedThreadId;

            lock (objLock)
            {
                try
                {



                    CLogEntryWeb oLogEntry = new CLogEntryWeb();

                    // The timestamp is the local clock converted to the zone with ID "AUS Eastern
                    // Standard Time". FindSystemTimeZoneById throws where that ID is unknown, and
                    // the catch below then drops the entry.
                    DateTimeOffset dtLocalTime = DateTime.Now;
                    DateTimeOffset dtGMTTime =
                        TimeZoneInfo.ConvertTime(dtLocalTime, TimeZoneInfo.FindSystemTimeZoneById("AUS Eastern Standard Time"));


                    oLogEntry.dt = dtGMTTime;

                    oLogEntry.UID = Guid.NewGuid();
                    oLogEntry.strSessionId = strSessionID;
                    oLogEntry.iType = iType;
                    oLogEntry.iProcessId = 0;
                    oLogEntry.iThreadId = Thread.CurrentThread.ManagedThreadId;
                    oLogEntry.MethodUID = MethodUID;
                    oLogEntry.MethodEntryInstanceUID = MethodEntryInstanceUID;
                    oLogEntry.DescriptionUID = guidDescriptionUID;
                    oLogEntry.aDescriptonValues = args;


      
                    // A null strSessionID makes ContainsKey throw ArgumentNullException, so the
                    // catch logs it and no entry is queued. This is what happens when Dispose runs
                    // for an instance whose constructor did not finish.
                    if (!dctSessionLogEntries.ContainsKey(strSessionID))
                    {
                        dctSessionLogEntries.Add(strSessionID, new List<CLogEntryWeb>() );
                    }

                    List<CLogEntryWeb> LogEntrys = dctSessionLogEntries[strSessionID];

                    LogEntrys.Add(oLogEntry);


          
         
                    CTrace.vLog(" Log Entry                   dt: {0}", oLogEntry.dt);
                    CTrace.vLog(" Log Entry                  UID: {0}", oLogEntry.UID);
                    CTrace.vLog(" Log Entry           Session ID: {0}", oLogEntry.strSessionId);
                    CTrace.vLog(" Log Entry                 Type: {0}", oLogEntry.iType);
                    CTrace.vLog(" Log Entry            ProcessId: {0}", oLogEntry.iProcessId);
                    CTrace.vLog(" Log Entry             ThreadId: {0}", oLogEntry.iThreadId);
                    CTrace.vLog(" Log Entry            MethodUID: {0}", oLogEntry.MethodUID);
                    CTrace.vLog(" Log Entry    MethodInstanceUID: {0}", oLogEntry.MethodEntryInstanceUID);
                    CTrace.vLog(" Log Entry       DescriptionUID: {0}", oLogEntry.DescriptionUID);

                    if (oLogEntry.aDescriptonValues == null)
                    {
                        CTrace.vLog(" Log Entry   # Description Args: NULL");
                    }
                    else
                    {
                        CTrace.vLog(" Log Entry   # Description Args: {0}", oLogEntry.aDescriptonValues.Length);
                    }

                    CTrace.vLog("Number of log entries for this session: {0}", LogEntrys.Count);



                }
                catch (Exception exMain)
                {
                    CTrace.vLogException(exMain);

                }

            }

            // Flushing runs after the lock is released. Flush takes objLock again while it fills
            // and writes the tables.
            try
            {
                // In real-time mode the caller's thread writes every table file for each event.
                // Otherwise the event waits in the queue for a later Flush by the background loop,
                // Dispose or the finalizer.
                if (bRealTimeLogging)
                {
                    CTraceMethod.Flush();
                }
                else
                {
                    // tFlush is read here without the lock. InitBackgroundFlush tests it again
                    // under objLock, so two racing callers create only one thread object.
                    if (tFlush == null)
                    {
                        CTrace.vLog("About to request start of background flush thread...");

                        CTraceMethod.InitBackgroundFlush();

                        CTrace.vLog("Request start of background flush thread - done.");
                    }
                }

            }
            catch (Exception exFlush)
            {
                CTrace.vLogException(exFlush);

            }


            CTrace.vLog("Log web session - done.");

        }
        /// <summary>
        /// Creates the flush thread object once, named TraceFlush and running BackgroundFlush. The
        /// test of tFlush and its assignment both happen under objLock.
        /// </summary>
        public static void InitBackgroundFlush()
        {
            lock (objLock)
            {
                if (tFlush != null)
                {
                    return;
                }



                try
                {
                    CTrace.vLog("About to start background flush thread...");

                    ThreadStart starter = BackgroundFlush;

                    tFlush = new Thread(starter);
                    tFlush.Name = "TraceFlush";

                    CTrace.vLog("Start background flush thread - done.");

                }
                catch (Exception exFlush)
                {
                    CTrace.vLogException(exFlush);

                }


            }


        }
        /// <summary>
        /// Loop body for the flush thread. It calls Flush every four seconds until
        /// CGlobal.bShutdown turns true.
        /// </summary>
        public static void BackgroundFlush()
        {

            CTrace.vLog("BackgroundFlush Start");


            // An error is logged and the loop carries on, so one failed write does not end it. A
            // ThreadAbortException is caught without logging; the runtime rethrows it at the end
            // of the catch, so an abort still ends the loop.
            while (!CGlobal.bShutdown)
            {
                try
                {
                    Flush();

                    Thread.Sleep(4000);

                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception exBackgroundFlush)
                {
                    CTrace.vLogException(exBackgroundFlush);
                }

            }

            CTrace.vLog("BackgroundFlush Exit");

        }

        /// <summary>
        /// Copies the list so Flush can work on it after the session's queue is replaced.
        /// CLogEntryWeb is a struct, so each element is copied, though its aDescriptonValues array
        /// is still shared. Returns null if the copy fails.
        /// </summary>
        private static List<CLogEntryWeb> CloneLogEntries(List<CLogEntryWeb> orig)
        {
            try
            {
            List<CLogEntryWeb> l =
                new List<CLogEntryWeb>(orig.Count);
            l.AddRange(orig);

            return l;

            }
            catch ( Exception ex)
            {
                CTrace.vLogException(ex);

            }


            return null;
        }
        /// <summary>
        /// Schema of the event table: one column per CLogEntryWeb field plus the Id key, with
        /// DescriptionValues holding the args flattened to text. Id is the primary key so that
        /// Flush can test for taken Ids with Rows.Find.
        /// </summary>
        private static DataTable dtEmptyTrace2()
        {

            DataTable dtOut = new DataTable("Trace2");

            DataColumn colId = dtOut.Columns.Add("Id", typeof(Int64));
            dtOut.Columns.Add("dt", typeof(DateTimeOffset));
            dtOut.Columns.Add("UID", typeof(Guid));
            dtOut.Columns.Add("SessionID", typeof(string));
            dtOut.Columns.Add("TypeId", typeof(Int32));
            dtOut.Columns.Add("ProcessId", typeof(Int32));
            dtOut.Columns.Add("ThreadId", typeof(Int32));
            dtOut.Columns.Add("MethodUID", typeof(Guid));
            dtOut.Columns.Add("MethodEntryInstanceUID", typeof(Guid));
            
            dtOut.Columns.Add("DescriptionUID", typeof(Guid));
            dtOut.Columns.Add("DescriptionValues", typeof(string));

            dtOut.PrimaryKey = new DataColumn[] { colId };

            return dtOut;

        }
        /// <summary>
        /// Moves every queued event into Trace2 and rewrites all table files. The session keys are
        /// copied first, so sessions added during the run wait for the next Flush. Each session's
        /// list is cloned and replaced by an empty one, so each entry is taken from the queue only
        /// once.
        /// </summary>
        public static void Flush()
        {

            string[] aKeys = null;

            lock (objLock)
            {

                aKeys = dctSessionLogEntries.Keys.ToArray();

            }


            CTrace.vLog("Number of sessions: " + aKeys.Length);

            // The tables are filled and written under objLock, which the calls that add rows to
            // them also take, so no table changes while it is written.
            lock (objLock)
            try
            {
                foreach (string s in aKeys)
                {

                    CTrace.vLog("               SessionID: {0}", s);


                    List<CLogEntryWeb> LogEntrys = null;

                    // The nested lock re-enters objLock, which this thread already holds. The
                    // clone and the swap must happen together so that no event is added between
                    // them and lost.
                    lock (objLock)
                    {

                        LogEntrys = CloneLogEntries(dctSessionLogEntries[s]);

                        dctSessionLogEntries[s] = new List<CLogEntryWeb>();

                    }

                    CTrace.vLog("        # of Log Entries: {0}", LogEntrys.Count);

                    // dt is dtTrace2 itself, not a copy, so the rows added here are the ones saved
                    // below.
                    DataTable dt = dtTrace2;

                    int iEntryNo = 0;

                    foreach (CLogEntryWeb o in LogEntrys)
                    {
                        iEntryNo++;

                        CTrace.vLog("               Log Entry: {0}", iEntryNo);

                        DataRow dr = dt.NewRow();


                        // The Id is the number of years since 1900 plus the month, written in
                        // decimal, followed by the day, hour, minute, second and four fractional
                        // digits of the local clock. For example, a sum of 130 followed by the
                        // twelve dd HH mm ss ffff digits gives a fifteen-digit Id.
                        Int64 iId = Int64.Parse(((DateTime.Now.Year - 1900) + DateTime.Now.Month).ToString()
                                                + DateTime.Now.ToString("ddHHmmssffff"));
                        // Entries flushed within one ten-thousandth of a second take the next free Id.
                        while (dt.Rows.Find(iId) != null)
                            iId++;
                        dr["Id"] = iId;


                        dr["dt"] = o.dt;
                        dr["UID"] = o.UID;
                        dr["SessionID"] = o.strSessionId;
                        dr["TypeId"] = o.iType;
                        dr["ProcessId"] = o.iProcessId;
                        dr["ThreadId"] = o.iThreadId;
                        dr["MethodUID"] = o.MethodUID;
                        dr["MethodEntryInstanceUID"] = o.MethodEntryInstanceUID;
                        
                        dr["DescriptionUID"] = o.DescriptionUID;
                        // Each arg is written as its length followed by its text in brackets, with
                        // no separator: the args "ab" and 7 give "2[ab]1[7]". strExpandDescription
                        // and strExpandException read this form back by length, so brackets inside
                        // a value do not break parsing.
                        string strDescriptionValues = "";

                        if (o.aDescriptonValues != null)
                        {
                        foreach ( object oDescriptonValue in o.aDescriptonValues)
                        {
                                String strObjectValue =  oDescriptonValue.ToString();

                                strDescriptionValues +=  string.Format("{0}[{1}]",strObjectValue.Length, strObjectValue );
                        }
                        }

                        dr["DescriptionValues"] = strDescriptionValues;


                        dt.Rows.Add(dr);

                        CTrace.vLog(" Log Entry                   dt: {0}", o.dt);
                        CTrace.vLog(" Log Entry                  UID: {0}", o.UID);
                        CTrace.vLog(" Log Entry           Session ID: {0}", o.strSessionId);
                        CTrace.vLog(" Log Entry                 Type: {0}", o.iType);
                        CTrace.vLog(" Log Entry            ProcessId: {0}", o.iProcessId);
                        CTrace.vLog(" Log Entry             ThreadId: {0}", o.iThreadId);
                        CTrace.vLog(" Log Entry            MethodUID: {0}", o.MethodUID);
                        CTrace.vLog(" Log Entry MethodE  InstanceUID: {0}", o.MethodEntryInstanceUID);
                        CTrace.vLog(" Log Entry       DescriptionUID: {0}", o.DescriptionUID);
                        CTrace.vLog(" Log Entry          Description: {0}", strDescriptionValues);

                    }

                    dt.Dispose();

                }

                // All tables are written while objLock is still held, including those the Log
                // methods already saved. Each call replaces the whole file.
                SaveStaticDataTable(strDatTableName_Trace2, dtTrace2);

                SaveStaticDataTable(strDatTableName_Assemblies, dtTraceAssemblies);
                SaveStaticDataTable(strDatTableName_Modules, dtTraceModules);

                SaveStaticDataTable(strDatTableName_Types, dtTraceTypes);

                SaveStaticDataTable(strDatTableName_Methods, dtTraceMethods);

                SaveStaticDataTable(strDatTableName_Assemblies, dtTraceAssemblies);
                SaveStaticDataTable(strDatTableName_UIDs, dtTraceUIDs);
            }
            catch (Exception ex)
            {
                CTrace.vLogException(ex);

            }




        }

  
        /// <summary>
        /// Schema of the types table, keyed by Type.GUID. LogType copies each flag column from the
        /// matching Type property.
        /// </summary>
        private static DataTable dtEmptyTraceTypes()
        {
            DataTable t = new DataTable("TraceTypes");

            DataColumn col = t.Columns.Add("TypeUID", typeof(Guid));

            t.Columns.Add("Name", typeof(string));
            t.Columns.Add("FullName", typeof(string));


            t.Columns.Add("IsAbstract", typeof(bool));
            t.Columns.Add("IsArray", typeof(bool));
            t.Columns.Add("IsClass", typeof(bool));
            t.Columns.Add("IsEnum", typeof(bool));
            t.Columns.Add("IsInterface", typeof(bool));
            t.Columns.Add("IsPrimitive", typeof(bool));
            t.Columns.Add("IsValueType", typeof(bool));
            t.Columns.Add("Namespace", typeof(string));


            t.PrimaryKey = new DataColumn[] { col };



            return t;
        }

        /// <summary>
        /// Schema of the modules table, keyed by a GUID that LogModule creates. VersionUUID holds
        /// Module.ModuleVersionId, and FullyQualifiedName is written empty.
        /// </summary>
        private static DataTable dtEmptyTraceModules()
        {
            DataTable t = new DataTable("TraceModules");

            DataColumn col = t.Columns.Add("ModuleUID", typeof(Guid));

            t.Columns.Add("FullyQualifiedName", typeof(string));
            t.Columns.Add("Name", typeof(string));
            t.Columns.Add("VersionUUID", typeof(Guid));

            t.PrimaryKey = new DataColumn[] { col };

            return t;
        }
        /// <summary>
        /// Schema of the assemblies table, keyed by a GUID that LogAssembly creates. Location is
        /// written empty.
        /// </summary>
        private static DataTable dtEmptyTraceAssemblies()
        {
            DataTable t = new DataTable("TraceAssemblies");

            DataColumn col = t.Columns.Add("AssemblyUID", typeof(Guid));

            t.Columns.Add("Location", typeof(string));
            t.Columns.Add("FullName", typeof(string));
            t.Columns.Add("CodeBase", typeof(string));

            t.PrimaryKey = new DataColumn[] { col };

            return t;
        }
        /// <summary>
        /// Schema of the methods table. AssemblyUID, DeclaringTypeUID and ModuleUID point at rows
        /// of the other tables, which LookupMethod follows, and ParameterNames holds LogMethod's
        /// bracketed parameter records.
        /// </summary>
        private static DataTable dtEmptyTraceMethods()
        {
            DataTable t = new DataTable("TraceMethods");
            DataColumn col = t.Columns.Add("MethodUID", typeof(Guid));
            t.Columns.Add("AssemblyUID", typeof(Guid));
            t.Columns.Add("DeclaringTypeUID", typeof(Guid));
            t.Columns.Add("ModuleUID", typeof(Guid));
            t.Columns.Add("Name", typeof(string));
            t.Columns.Add("FullName", typeof(string));
         
            t.Columns.Add("ParameterNames", typeof(string));

            t.Columns.Add("IsStatic", typeof(bool));
            t.Columns.Add("IsPublic", typeof(bool));
            t.Columns.Add("MemberType", typeof(Int32));
            t.PrimaryKey = new DataColumn[] { col };
            return t;
        }

        /// <summary>
        /// Schema of the interned strings table. TypeId is the eTraceUidType as a number, and Value
        /// is the text, such as a description template.
        /// </summary>
        private static DataTable dtEmptyTraceUIDs()
        {
            DataTable t = new DataTable("TraceUIDs");

            DataColumn col = t.Columns.Add("UID", typeof(Guid));

            t.Columns.Add("TypeId", typeof(Int32));
            t.Columns.Add("Value", typeof(string));


            t.PrimaryKey = new DataColumn[] { col };

            return t;
        }


        /// <summary>
        /// Reads a table written by SaveStaticDataTable. The file carries its own schema, so a bare
        /// DataTable gets its columns, types and key back from it. DtdProcessing.Prohibit makes a
        /// DOCTYPE an error, and the null resolver leaves external references unresolved. The file
        /// must exist, since File.ReadAllBytes throws otherwise; LoadAllStaticTables checks this
        /// first.
        /// </summary>
        private static DataTable LoadStaticDataTable(string strName)
        {

            string strFilePath = strGetDatFilePath(strName);


            using (MemoryStream memStrm = new MemoryStream(File.ReadAllBytes(strFilePath)))
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;

                using (XmlReader reader = XmlReader.Create(memStrm, settings))
                {
                    DataTable dt = new DataTable();
                    dt.ReadXml(reader);
                    return dt;
                }

            }


        }

        private static string strGetDatFilePath(string strName)
        {
            return CGlobal.strPath("TraceData") + @"\" + strName + ".dat";

        }
        /// <summary>
        /// Writes the whole table with its schema, so that LoadStaticDataTable can rebuild it
        /// without the dtEmpty builders, and then replaces the file in one File.WriteAllBytes call.
        /// Because the table is serialized to memory first, a failure in WriteXml leaves the old
        /// file in place.
        /// </summary>
        private static void SaveStaticDataTable(string strName, DataTable dt)
        {


            string strFilePath = strGetDatFilePath(strName);


            using (MemoryStream memStrm = new MemoryStream())
            {


                dt.WriteXml(memStrm, XmlWriteMode.WriteSchema);


                File.WriteAllBytes(strFilePath, memStrm.ToArray());


            }

        }

        /// <summary>
        /// Replaces each table with its stored copy when the file exists; where a file is missing,
        /// the empty table InitFromDb just built stays. A loaded table takes its schema from the
        /// file.
        /// </summary>
        private static void LoadAllStaticTables()
        {
            if (File.Exists(strGetDatFilePath(strDatTableName_Assemblies)))
                dtTraceAssemblies = LoadStaticDataTable(strDatTableName_Assemblies);

            if (File.Exists(strGetDatFilePath(strDatTableName_Modules)))
                dtTraceModules = LoadStaticDataTable(strDatTableName_Modules);

            if (File.Exists(strGetDatFilePath(strDatTableName_Types)))
                dtTraceTypes = LoadStaticDataTable(strDatTableName_Types);

            if (File.Exists(strGetDatFilePath(strDatTableName_Methods)))
                dtTraceMethods = LoadStaticDataTable(strDatTableName_Methods);

            if (File.Exists(strGetDatFilePath(strDatTableName_UIDs)))
                dtTraceUIDs = LoadStaticDataTable(strDatTableName_UIDs);

            if (File.Exists(strGetDatFilePath(strDatTableName_Trace2)))
                dtTrace2 = LoadStaticDataTable(strDatTableName_Trace2);

        }


        /// <summary>
        /// Rebuilds all static tables and caches from the data files. The caches are cleared and
        /// refilled from the rows, so afterwards they point at rows of the new tables. Everything
        /// runs under objLock; an error part way through is logged and leaves the caches partly
        /// filled.
        /// </summary>
        private static void InitFromDb()
        {
            lock (objLock)
            {

                try
                {

                    CTrace.vLog("About to Load From Static File DB...");


                    // tables

                    if (dtTraceTypes != null) dtTraceTypes.Dispose();
                    if (dtTraceModules != null) dtTraceModules.Dispose();
                    if (dtTraceAssemblies != null) dtTraceAssemblies.Dispose();
                    if (dtTraceMethods != null) dtTraceMethods.Dispose();
                    if (dtTraceUIDs != null) dtTraceUIDs.Dispose();
                    if (dtTraceWebSessions != null) dtTraceWebSessions.Dispose();

                    // Each table starts empty with its full schema, so lookups work even when no
                    // file exists yet.
                    dtTraceTypes = dtEmptyTraceTypes();
                    dtTraceModules = dtEmptyTraceModules();
                    dtTraceAssemblies = dtEmptyTraceAssemblies();
                    dtTraceMethods = dtEmptyTraceMethods();
                    dtTraceUIDs = dtEmptyTraceUIDs();
                    dtTrace2 = dtEmptyTrace2();
                    LoadAllStaticTables();


                    // data structures

                    dctTypes.Clear();
                    dctModules.Clear();
                    dctAssemblies.Clear();
                    dctMethods.Clear();
                    dctUIDs.Clear();

                    dctAssembliesFullNameToGuid.Clear();
                    dctAssembliesHashcodeToGuid.Clear();

                    dctModuleslNameToGuid.Clear();
                    dctModulesHashCodeToGuid.Clear();

                    dctTypeMethodNames.Clear();
                    dctTypeMethodHashcodes.Clear();

                    dctTypeMethodHashcodesToGuid.Clear();

                    dctTypeMethodNamesToGuid.Clear();


                    dctUIDTypeValueToGuid.Clear();
                    dctUIDTypeGuidToString.Clear();


                    // Column 0 is each table's key GUID, because every dtEmpty builder adds that
                    // column first.
                    foreach (DataRow r in dtTraceTypes.Rows)
                    {
                        Guid guid = (Guid)r[0];

                        dctTypes.Add(guid, r);

                    }


                    int iRow = 0;
                    foreach (DataRow r in dtTraceUIDs.Rows)
                    {
                        iRow++;
                        Guid guid = (Guid)r[0];

                        // TypeId is cast straight to eTraceUidType.
                        eTraceUidType eType = (eTraceUidType)r["TypeId"];

                        string strValue = r["Value"] as string;


                        CTrace.vLog("dtTraceUID Row {0}: Guid: {1} Value: '{2}'",iRow,  guid.ToString() , strValue);

                        dctUIDs.Add(guid, r);


                        if (!dctUIDTypeValueToGuid.ContainsKey(eType))
                        {
                            dctUIDTypeValueToGuid.Add(eType, new Dictionary<string, Guid>());
                        }

                        Dictionary<string, Guid> dctUIDResolveValueToGuid = dctUIDTypeValueToGuid[eType];

                        // Where two rows hold the same text, the first row read keeps the
                        // text-to-GUID mapping, while both GUIDs still resolve back to the text
                        // below.
                        if (!dctUIDResolveValueToGuid.ContainsKey(strValue))
                        {

                            dctUIDResolveValueToGuid.Add(strValue, guid);
                        }


                        if (!dctUIDTypeGuidToString.ContainsKey(eType))
                        {
                            dctUIDTypeGuidToString.Add(eType, new Dictionary<Guid, string>());
                        }

                        Dictionary<Guid, string> dctUIDResolveGuidToValue = dctUIDTypeGuidToString[eType];


                        if (!dctUIDResolveGuidToValue.ContainsKey(guid))
                        {
                            dctUIDResolveGuidToValue.Add(guid, strValue);
                        }
                    }



                    // loop through each entry of each table 

                    // assemblies
                    foreach (DataRow r in dtTraceAssemblies.Rows)
                    {
                        Guid guidAssemblyUID = (Guid)r[0];

                        string strAssemblyFullName = r["FullName"] as string;


                        // Add throws if two rows share a full name; the catch then logs it, and
                        // the rows after it are not cached.
                        dctAssembliesFullNameToGuid.Add(strAssemblyFullName, guidAssemblyUID);
                        dctAssemblies.Add(guidAssemblyUID, r);

                    }
                    // modules 

                    foreach (DataRow r in dtTraceModules.Rows)
                    {
                        Guid guidModuleUID = (Guid)r[0];

                        string strModuleName = r["Name"] as string;


                        dctModuleslNameToGuid.Add(strModuleName, guidModuleUID);
                        dctModules.Add(guidModuleUID, r);

                    }


                    // method
                    foreach (DataRow r in dtTraceMethods.Rows)
                    {
                        // Methods are indexed by declaring type and then by name. Both the row map
                        // and the GUID map are filled, so the constructor can resolve a method by
                        // name on a later run.
                        Guid guidMethodUID = (Guid)r[0];
                        Guid guidMethodDeclaringTypeUID = (Guid)r["DeclaringTypeUID"];

                        dctMethods.Add(guidMethodUID, r);

                        string strMethodName = r["Name"] as string;


                        if (!dctTypeMethodNamesToGuid.ContainsKey(guidMethodDeclaringTypeUID))
                        {
                            dctTypeMethodNamesToGuid.Add(guidMethodDeclaringTypeUID, new Dictionary<string, Guid>());
                        }

                        Dictionary<string, Guid> dctNameToMethodUid = dctTypeMethodNamesToGuid[guidMethodDeclaringTypeUID];
                        dctNameToMethodUid.Add(strMethodName, guidMethodUID);


                        if (!dctTypeMethodNames.ContainsKey(guidMethodDeclaringTypeUID))
                        {
                            dctTypeMethodNames.Add(guidMethodDeclaringTypeUID, new Dictionary<string, DataRow>());
                        }

                        Dictionary<string, DataRow> dctNameToMethodUidRow =
                            dctTypeMethodNames[guidMethodDeclaringTypeUID];

                        dctNameToMethodUidRow.Add(strMethodName, r);



                    }
                }
                catch (Exception ex)
                {
                    CTrace.vLogException(ex);

                }

            }
            CTrace.vLog("Load From Staic File DB - done.");

        }




        /// <summary>
        /// Starts tracing the method that calls this constructor; frame 1 of the new StackTrace is
        /// that caller, because frame 0 is the constructor itself. args are the caller's arguments
        /// and are stringified into the FunctionEntry event. strSessionID groups the events of one
        /// session.
        /// </summary>
        public CTraceMethod(object oInstance, object[] args, string strSessionID = null, object objLocation = null)
        {

            if (!bGlobalLoggingEnabled) return;


            CTrace.vLog("About to trace method...");
            CTrace.vLog("              SessionID: " + strSessionID);

            InitBackgroundFlush();

            // The first instance loads the tables and caches. dtTraceUIDs stays non-null
            // afterwards, so later instances skip the load. The null test is inside the lock so
            // that two first callers do not both load.
            lock (objLock)
            {
                // first time to init from db

                if (dtTraceUIDs == null) InitFromDb();
            }


            AppDomain appDomain = null;

            MethodBase oMethodBase = null;


            try
            {
                StackTrace stackTrace = new StackTrace();
                // get calling method name

                StackFrame sf = stackTrace.GetFrame(1);
                oMethodBase = sf.GetMethod();

                // Each resolution step takes objLock separately. The GUIDs found are kept in these
                // locals and passed on to LogMethod.
                Guid guidModuleUID = Guid.Empty;
                Guid guidAssemblyUID = Guid.Empty;
                Guid guidTypeUID = Guid.Empty;
                Guid guidMethodUID = Guid.Empty;

                lock (objLock)
                {


                    Module oModule = oMethodBase.Module;

                    // Module
                    int iModuleHasCode = oModule.GetHashCode();

                    CTrace.vLog("Module Hashcode: " + iModuleHasCode);

                    // Modules are resolved by hash code first and then by name. An unseen name
                    // gets a new row through LogModule, which also fills the name map read just
                    // below. The hash code is then mapped to the GUID, so the next call from this
                    // module skips the name lookup.
                    if (!dctModulesHashCodeToGuid.ContainsKey(iModuleHasCode))
                    {
                        CTrace.vLog("Module: No cached entry by hashcode.");

                        string strModuleName = oModule.Name;

                        if (!dctModuleslNameToGuid.ContainsKey(strModuleName))
                        {
                            CTrace.vLog("Module: No cached entry by fullname.");
                            LogModule(oModule);
                        }

                       
                        guidModuleUID = dctModuleslNameToGuid[strModuleName];


                        CTrace.vLog("Module Guid by name: " + guidModuleUID);

                        dctModulesHashCodeToGuid.Add(iModuleHasCode, guidModuleUID);
                    }
                    else
                    {
                        guidModuleUID = dctModulesHashCodeToGuid[iModuleHasCode];

                        CTrace.vLog("Module Guid by hashcode: " + guidModuleUID);
                    }

                }
                lock (objLock)
                {
                    
                    // assembly
                    

                    Assembly oAssembly = oMethodBase.Module.Assembly;
                    int iAssemblyHashCode = oAssembly.GetHashCode();


                    CTrace.vLog("Assembly Hash Code:" + iAssemblyHashCode);

                    // Same two-step lookup for the assembly: by hash code, then by full name,
                    // adding a row through LogAssembly when the full name is new.
                    if (!dctAssembliesHashcodeToGuid.ContainsKey(iAssemblyHashCode))
                    {
                        CTrace.vLog("Assembly: No cached entry by hashcode.");

                        CTrace.vLog("Assembly FullName: " + oAssembly.FullName);


                        if (!dctAssembliesFullNameToGuid.ContainsKey(oAssembly.FullName))
                        {

                            CTrace.vLog("Assembly:No cached entry by fullname.");

                            LogAssembly(oAssembly);
                        }

                        guidAssemblyUID = dctAssembliesFullNameToGuid[oAssembly.FullName];

                        CTrace.vLog("Assembly Guid by name: " + guidAssemblyUID);

                        dctAssembliesHashcodeToGuid.Add(iAssemblyHashCode, guidAssemblyUID);
                    }
                    else
                    {
                        guidAssemblyUID = dctAssembliesHashcodeToGuid[iAssemblyHashCode];

                        CTrace.vLog("Assembly Guid by hashcode: " + guidAssemblyUID);

                    }



                }

                // Get the Type


                guidTypeUID = oMethodBase.DeclaringType.GUID;



                // Types are keyed by Type.GUID alone. A type not yet in dctTypes gets a row
                // through LogType and empty per-type method maps.
                lock (objLock)
                {

                    CTrace.vLog("Method Declaring Type UID: " + guidTypeUID);

                    if (!dctTypes.ContainsKey(guidTypeUID))
                    {
                        CTrace.vLog("DeclaringType: No cached entry by UID");


                        Type t = oMethodBase.DeclaringType;
                        LogType(t);


                        if (!dctTypeMethodNames.ContainsKey(guidTypeUID))
                        {
                            dctTypeMethodNames.Add(guidTypeUID, new Dictionary<string, DataRow>());

                        }

                        if (!dctTypeMethodHashcodes.ContainsKey(guidTypeUID))
                        {
                            CTrace.vLog("DeclaringType: No cached entry by name");

                 

                            dctTypeMethodHashcodes.Add(guidTypeUID, new Dictionary<int, DataRow>());


                        }



                    }





                }
                // method

                lock (objLock)
                {
                    // The method is looked up inside its declaring type's maps. The per-type GUID
                    // maps are created first because LogMethod indexes them without checking.
                    int iMethodHash = oMethodBase.GetHashCode();

                    CTrace.vLog("MethodHashCode:" + iMethodHash);

                    if ( !dctTypeMethodHashcodesToGuid.ContainsKey(guidTypeUID))
                    {
                        dctTypeMethodHashcodesToGuid.Add(guidTypeUID, new Dictionary<int, Guid>());
                    }


                    if (!dctTypeMethodNamesToGuid.ContainsKey(guidTypeUID))
                    {
                        dctTypeMethodNamesToGuid.Add(guidTypeUID, new Dictionary<string, Guid>());
                    }


                    Dictionary<int, Guid> dctMethodUIDs = dctTypeMethodHashcodesToGuid[guidTypeUID];


                    // On a hash miss the name map decides. A new name is recorded by LogMethod,
                    // which fills both the hash map and the name map, and the GUID is then read by
                    // name.
                    if (!dctMethodUIDs.ContainsKey(iMethodHash))
                    {
                        CTrace.vLog("Method: No cached entry by hashcode.");


                        string strMethodName = oMethodBase.Name;

                        CTrace.vLog("Method Name: {0}", strMethodName);


                        Dictionary<string, Guid> dctMethodUIDsByName = dctTypeMethodNamesToGuid[guidTypeUID];

                        if (!dctMethodUIDsByName.ContainsKey(strMethodName))
                        {
                            CTrace.vLog("Method: No cached entry by name.");


                            // log Method
                            LogMethod(guidAssemblyUID, guidModuleUID, guidTypeUID, oMethodBase);


                        }


                        guidMethodUID = dctMethodUIDsByName[strMethodName];

                        CTrace.vLog("Method Guid by name: " + guidMethodUID);


                    }
                    else
                    {
                        guidMethodUID = dctMethodUIDs[iMethodHash];

                        CTrace.vLog("Method Guid by hashcode: " + guidMethodUID);
                    }

                }

                CTrace.vLog("           Moudle GUIDd: " + guidModuleUID);

                CTrace.vLog("          Assembly GUID: " + guidAssemblyUID);

                CTrace.vLog("     DeclaringType GUID: " + guidTypeUID);

                CTrace.vLog("            Method GUID: " + guidMethodUID);

                appDomain = AppDomain.CurrentDomain;

                CTrace.vLog("AppDomain Friendly Name: " + appDomain.FriendlyName);

                CTrace.vLog("AppDomain            Id: " + appDomain.Id);



                // A null oInstance throws at GetType; the catch logs it before any entry is
                // queued, and the instance fields stay unset.
                var t1 = oInstance.GetType();

                var oHash = oInstance.GetHashCode();


                CTrace.vLog("      Instance Hashcode: " + oHash);


                CTrace.vLog(" Instance Type Hashcode: " + t1.GetHashCode());


                // The thread key here is Thread.GetHashCode, while vLogWeb stores ManagedThreadId
                // in each entry.
                _iThreadId = Thread.CurrentThread.GetHashCode();


                CTrace.vLog("               ThreadId: " + _iThreadId);

                _oInstance = oInstance;


                lock (objLock)
                {

                    // A null session ID takes the last one stored under this thread key in
                    // dctThreadSessions, or "Unknown" if there is none. A given ID is stored under
                    // that key.
                    if ((strSessionID == null))
                    {
                        if (dctThreadSessions.ContainsKey(_iThreadId))
                        {
                            strSessionID = dctThreadSessions[_iThreadId];
                        }
                        else
                        {
                            strSessionID = "Unknown";
                        }
                    }
                    else
                    {
                        if (dctThreadSessions.ContainsKey(_iThreadId))
                        {
                            dctThreadSessions[_iThreadId] = strSessionID;
                        }
                        else
                        {
                            dctThreadSessions.Add(_iThreadId, strSessionID);
                        }
                    }
                }



                //  log method entry




                Guid guidThreadID = Guid.NewGuid();
                Guid guidDescriptionUID = guidBlank;


                string[] aArgs;


                // All arguments are folded into one string, so the entry carries a single
                // description value. Flush writes it as one length-prefixed item, and
                // strExpandFunctionEntryDescription strips that outer prefix first.
                aArgs = new string[] { strStringifyArgs(args) };




                vLogWeb(strSessionID, eType.FunctionEntry, guidMethodUID, guidThreadID, guidDescriptionUID, aArgs);


                // The new GUID, named guidThreadID, is the entry instance UID. Each constructor
                // call gets its own, and lv, li, lf, le and Dispose reuse it, so all events of one
                // call can be grouped.
                _guidMethodEntryInstanceUID = guidThreadID;
                _strSessionID = strSessionID;
                _guidMethod = guidMethodUID;
                _guidDescriptionUID = guidDescriptionUID;


            }
            catch (Exception ex)
            {
                CTrace.vLogException(ex);

            }

            {
                CTrace.vLog("Trace method - done.");
            }

        }




        /// <summary>
        /// Concatenates PushValue's encoding of each argument with no separator; for example, the
        /// args "ab" and null give "[String][2][ab][NULL]". A null array gives an empty string,
        /// which Flush stores as "0[]" and strExpandFunctionEntryDescription treats as having no
        /// arguments.
        /// </summary>
        private string strStringifyArgs(object[] aArgs)
        {
            string sOut = "";
            try
            {
            if (aArgs == null)
            {
                    return sOut;

            }
                foreach (object o in aArgs)
                {
                    PushValue(o, ref sOut);
                }
                return sOut;

            }
            catch ( Exception ex)
            {
                CTrace.vLogException(ex);

            }

            return sOut;
        }

        /// <summary>
        /// Describes an object as length-prefixed tokens: its type name and GUID, its hash code,
        /// its ToString text, then each public field and property. Value types stop after ToString.
        /// A null object throws on GetType, and the catch returns "". Members are walked down to
        /// iMaxLevel only, since they can lead back to their owner without end (a Type's
        /// UnderlyingSystemType is the Type itself).
        /// </summary>
        private static String strStringifyObject(Object o, int iLevel = 0, int iMaxLevel = 2)
        {
            string sb = "";

            try
            {
                Type tType = o.GetType();


                string strType =  tType.FullName;
                int iType = strType.Length;

                string strTypeGuid = tType.GUID.ToString();


                Int32 iObjecthash = o.GetHashCode();


                // The header gives the type's full name with its length, then the type GUID and
                // the hash code; for a string it starts "[TypeName][13][System.String][TypeGuid]".
                sb += string.Format("[TypeName][{0}][{1}][TypeGuid][{2}][InstanceHashCode][{3}]", iType, strType, strTypeGuid, iObjecthash);

                // IsNullable is called with a Type, so T is Type, and the test comes down to o ==
                // null.
                if (IsNullable(tType) && o == null)
                {
                    sb += string.Format("[NULL]");

                    return sb;
                }


                // ToString can throw for some objects. Its message then stands in for the text,
                // with -1 as the length.
                try
                {
                    string strToString = o.ToString();
                    int iToString = strToString.Length;

                    sb += string.Format(@"[ToString()][{0}][{1}]", iToString, strToString);
                }
                catch (Exception ex)
                {
                    string strMessage = ex.Message;
                    int iMessage = strMessage.Length;


                    sb += string.Format(@"[ToString()][-1][Exception][{0}][{1}]", iMessage, strMessage);

                }


                if (tType.IsPrimitive) return sb;
                if (tType.IsValueType) return sb;
                // The level check comes after the header and ToString, so an object at iMaxLevel
                // is still named and printed, but its members are not.
                if (iLevel >= iMaxLevel) return sb;


                // GetFields with no flags returns the public fields, both instance and static.
                // Each field becomes "[Field]" followed by a length-prefixed block of its name,
                // type and value.
                FieldInfo[] oFields = tType.GetFields();



                foreach (FieldInfo f in oFields)
                {
                    string f1 = "";

                    string s = "?Unknown?";

                    try
                    {

                        try
                        {
                            s = f.Name;
                            PushString(s, ref f1);
                        }
                        catch (Exception ex)
                        {
                            PushString("?Unknown?", ref f1);
                            CTrace.vLogException(ex);

                        }
                        try
                        {

                            Type tField = f.FieldType;

                            PushType(tField, ref f1);




                            // The value goes one level deeper. With the defaults, a field of the
                            // top object (level 0) is described at level 1, and the values of its
                            // own members at level 2 get only a header and ToString.
                            Object oField = f.GetValue(o);

                            PushValue(oField, ref f1, iLevel + 1);

                        }
                        catch (Exception ex)
                        {
                            CTrace.vLogException(ex);

                        }

                        sb += "[Field]";
                        PushString(f1, ref sb);
                    }
                    catch (Exception ex)
                    {
                        CTrace.vLog("Unable to get value for field named '{0}'", s);

                        CTrace.vLogException(ex);
                    }



                }








                // Public properties are read the same way into "[Prop]" blocks. Indexers are
                // included, and GetValue with no index throws for them; the catch then adds an
                // extra "[Prop]" marker and carries on to the index parameters.
                PropertyInfo[] pProperties = tType.GetProperties();
                int iPropertNo = 0;

                foreach (PropertyInfo pProperty in pProperties)
                {

                    iPropertNo++;


                    string p1 = "";

                    string s = "?Unknown?";

                    try
                    {
                        s = pProperty.Name;


                        PushString(s, ref p1);
                    }
                    catch (Exception ex)
                    {
                        p1 += "[-1][Exception]";

                        CTrace.vLogException(ex);
                    }





                    try
                    {
                        Type tProperty = pProperty.PropertyType;




                        PushType(tProperty, ref p1);





                        Object oValue = pProperty.GetValue(o, null);

                        PushValue(oValue, ref p1, iLevel + 1);

                    }
                    catch (Exception ex)
                    {
                        sb += "[Prop]";

                        CTrace.vLog("Unable to get value of Property with Name '{0}'", s);

                        CTrace.vLogException(ex);
                    }


                    // indexer parameters
                    try
                    {
                        string p2Params = "";

                        int iParamNo = 0;

                        // For an indexer, each index parameter is written with its name and a type
                        // block, followed by the count. For an ordinary property, the block is the
                        // length-prefixed "[ParameterInfoCollection][0]", which is 28 characters
                        // long.
                        ParameterInfo[] aParams = pProperty.GetIndexParameters();

                        foreach (ParameterInfo pParameterInfo in aParams)
                        {
                            iParamNo++;

                            string p2Param = "";


                            try
                            {
                                string strName = pParameterInfo.Name;
                                PushString(strName, ref p2Param);
                            }
                            catch (Exception ex)
                            {
                                CTrace.vLogException(ex);

                            }

                            try
                            {
                                Type tParam = pParameterInfo.GetType();

                                PushType(tParam, ref p2Param);
                            }
                            catch (Exception ex)
                            {
                                CTrace.vLogException(ex);

                            }

                            p2Param += "[ParameterInfo]";

                            PushString(p2Param, ref p2Params);

                        }
                        p2Params += string.Format("[ParameterInfoCollection][{0}]", iParamNo);
                        PushString(p2Params, ref p1);

                    }
                    catch (Exception ex)
                    {
                        CTrace.vLogException(ex);

                    }

                    sb += "[Prop]";
                    PushString(p1, ref sb);

                }



            }
            catch (Exception ex)
            {
                CTrace.vLogException(ex);

            }


            return sb;
        }

        /// <summary>
        /// Appends s as its length and its text, each in brackets: "abc" gives "[3][abc]". The
        /// length lets a reader take the text by count even when it holds ']'. A null s throws at
        /// Length.
        /// </summary>
        private static void PushString(string s, ref string strOut)
        {
            int s1 = s.Length;
            strOut += string.Format("[{0}][{1}]", s1, s);
        }

        /// <summary>
        /// Appends "[Type][len][name][guid]" using Type.Name, not the full name. On failure, a -1
        /// length and the exception message take the place of the name and GUID.
        /// </summary>
        private static void PushType(Type t, ref string strOut)
        {
            try
            {
                string t1 = t.Name;
                Int32 tl = t1.Length;
                Guid g = t.GUID;
                string gs = g.ToString();
                strOut += string.Format("[Type][{0}][{1}][{2}]", tl, t1, gs);
            }
            catch (Exception ex)
            {
                CTrace.vLogException(ex);

                string m = ex.Message;
                Int32 l = m.Length;

                strOut += string.Format("[Type][-1][Unknown][{0}][{1}]", l, m);

            }


        }
        /// <summary>
        /// Appends one tagged value: "[NULL]", "[String][len][text]", "[Value][len][text]" for
        /// enums, numbers and other structs, nested struct fields, collections, or a full object
        /// walk for classes.
        /// Failures are appended as "[Exception][len][message]".
        /// </summary>
        private static void PushValue(Object oValue, ref string strObject, int iLevel = 0)
        {
            try
            {
                if (oValue == null)
                {
                    strObject += string.Format("[NULL]");

                    return;
                }
            }
            catch
            {

                CTrace.vLog("Failed to determine if Value is null.");
                return;

            }

            try
            {



                Type tField1 = oValue.GetType();



                if (IsNullable(tField1) && oValue == null)
                {
                    strObject += string.Format("[NULL]");

                    return;
                }




                // Strings are handled before the value-type and IEnumerable tests; a string is
                // also IEnumerable and would otherwise reach the collection branch.
                if (oValue is String)
                {


                    String so = oValue as String;
                    int l = so.Length;


                    strObject += string.Format("[String][{0}][{1}]", l, so);


                    return;



                }


                if (tField1.IsValueType)
                {
                    ValueType vt = (ValueType)oValue;


                    // Enums and the listed numeric types are written with ToString directly.
                    // BigInteger and decimal are not primitive types, which is why the list names
                    // them.
                    if (oValue is Enum)
                    {
                        string s = vt.ToString();
                        Int32 l = s.Length;
                        strObject += string.Format("[Value][{0}][{1}]", l, s);
                        return;

                    }


                    if (
                    oValue is byte ||
                    oValue is short ||
                    oValue is int ||
                    oValue is long ||
                    oValue is sbyte ||
                    oValue is ushort ||
                    oValue is uint ||
                    oValue is ulong ||
                    oValue is BigInteger ||
                    oValue is decimal ||
                    oValue is double ||
                    oValue is float
                   )
                    {
                        string s = vt.ToString();
                        Int32 l = s.Length;
                        strObject += string.Format("[Value][{0}][{1}]", l, s);
                        return;
                    }





                    // Nested value types are recursed field by field. Other structs (DateTime,
                    // Guid) go on to the "[Value]" branch below, as primitives do, unless they
                    // are collections.
                    if (tField1.IsNested)
                    {
                        FieldInfo[] aFields = tField1.GetFields();
                        string sb = "";

                        foreach (FieldInfo fi in aFields)
                        {
                            object o = fi.GetValue(oValue);

                            PushValue(o, ref sb, iLevel);



                        }

                        int s = sb.Length;

                        strObject += string.Format("[ValueNested][{0}][{1}]", s, sb);
                        return;

                    }



                }

                if (tField1.IsValueType && !(oValue is IEnumerable))
                {

                    string so = oValue.ToString();

                    Int32 l = so.Length;

                    strObject += string.Format("[Value][{0}][{1}]", l, so);

                    return;
                }

                // A COM object gets only a marker, and none of its members are read through
                // reflection.
                if (tField1.IsCOMObject)
                {
                    PushValueComObject(oValue, ref strObject);

                    return;
                }






                // Each item is described by strStringifyObject at the current level and
                // length-prefixed; then the count and the whole item block are appended, so two
                // items give "[IEnumerable][2]" and one length-prefixed block. This branch does
                // not return, so a collection that is a class is also described as an object by
                // the IsClass step below.
                if (tField1.IsArray || oValue is IEnumerable)
                {
                    string s = "";
                    int l = 0;

                    try
                    {
                        foreach (object os in (IEnumerable)oValue)
                        {
                            l++;

                            PushString(strStringifyObject(os, iLevel), ref s);

                        }


                        strObject += string.Format("[IEnumerable][{0}]", l);
                        PushString(s, ref strObject);






                    }
                    catch (Exception ex)
                    {
                        // If enumeration throws, the items read so far are kept, and the count
                        // reached follows the message.
                        string strException = ex.Message;
                        Int32 lException = strException.Length;

                        strObject += string.Format("[IEnumerable][-1][Exception][{0}][{1}][{2}]", lException, strException, l);
                        PushString(s, ref strObject);

                    }



                }




                else if (typeof(Array).IsAssignableFrom(tField1))
                {
                    Array oValueArray = (Array)oValue;

                    string s = "";
                    int l = 0;


                    try
                    {
                        foreach (object os in oValueArray)
                        {
                            l++;


                            PushString(strStringifyObject(os, iLevel), ref s);
                        }



                        strObject += string.Format("[System.Array][{0}]", l);
                        PushString(s, ref strObject);


                    }
                    catch (Exception ex)
                    {
                        string strException = ex.Message;
                        Int32 lException = strException.Length;

                        strObject += string.Format("[System.Array][-1][Exception][{0}][{1}][{2}]", lException, strException, l);
                        PushString(s, ref strObject);


                    }





                }


                // A class is walked by strStringifyObject and the result is length-prefixed, so a
                // class value reads "[len][...]". strExpandFunctionEntryDescription recognises
                // this form by the digit after the first '['.
                if (tField1.IsClass)
                {
                    string s = strStringifyObject(oValue, iLevel);
                    PushString(s, ref strObject);
                    return;

                }



            }
            catch (Exception ex)
            {
                CTrace.vLogException(ex);
                string m = ex.Message;
                Int32 ml = m.Length;

                strObject += string.Format("[Exception][{0}][{1}]", ml, m);

            }


        }


        /// <summary>
        /// Appends "[ComObject]" when Marshal.IsComObject confirms it and nothing otherwise; no
        /// members are read.
        /// </summary>
        private static void PushValueComObject(Object oValue, ref string strObject)
        {
            try
            {

                if (Marshal.IsComObject(oValue))
                {
                    string strComObject = "";


                    strComObject += "[ComObject]";


                    strObject += strComObject;
                }
            }
            catch (Exception ex)
            {
                string strException = ex.Message;
                Int32 lException = strException.Length;

                strObject += string.Format("[ComObject][-1][Exception][{0}][{1}]", lException, strException);


            }




        }






        // implement IDispoable
        public void Dispose()
        {

            CTrace.vLog("Dispose.");

            // The exit event reuses the entry's session, method and instance GUIDs, so it pairs
            // with the FunctionEntry. It passes null args, which Flush writes as an empty
            // DescriptionValues.
            vLogWeb(_strSessionID, eType.FunctionExit, _guidMethod, _guidMethodEntryInstanceUID, _guidDescriptionUID, null);



            // Flush runs on the disposing thread and writes the queued events of every session,
            // not only this call's.
            Flush();

            // Flushed already: the finalizer's Flush would rewrite the data files again at any
            // later time, while a reader may hold them open.
            GC.SuppressFinalize(this);


        }
        /// <summary>
        /// Runs only for instances that were not disposed, since Dispose suppresses it. It flushes
        /// on the finalizer thread, and any error is swallowed, because an exception escaping a
        /// finalizer would end the process.
        /// </summary>
        ~CTraceMethod()
        {
            // Finalizer (Destructor) gets run when object is GCed.
            try
            {

                CTrace.vLog("Exit");

                Flush();
            }
            catch
            {

            }

        }




        // given a variable name and the variable value, creates a debug string
        public void lv(string strVariableName, object objVariable)
        {
            try
            {
                // The template puts each value after its length in brackets. Placeholders 0 to 6
                // match the seven args below in order: name length, name, type length, type name,
                // type GUID, value length and value.
                string strDescriptionTemplate = " Name: [{0}]{1} Value: Type: [{2}]{3} Guid: [{4}] [{5}]'{6}'";


                string objValue;

                int iValueLength;


                // A null objVariable throws at GetType; the catch logs it, and no Variable event
                // is queued.
                Type tValue = objVariable.GetType();

                string strValueType = tValue.ToString();

                Guid guidValueType = tValue.GUID;


                if (IsNullable(tValue) && objVariable == null)
                {
                    iValueLength = -1;
                    objValue = "";
                }
                else
                {
                    objValue = objVariable.ToString();
                    iValueLength = objValue.Length;

                }

                object[] args = new object[]
                {
                strVariableName.Length,
                strVariableName,
                strValueType.Length,
                strValueType,
                guidValueType,
                objValue.Length,
                objValue
                };

                // Templates are interned. The first use of a template creates a UID row, and later
                // uses reuse its GUID, so rows store only the GUID and the values.
                // The template caches are shared by every thread, so they are read and filled
                // under objLock.
                Guid guidDescription;
                lock (objLock)
                {
                    if (!dctUIDTypeValueToGuid.ContainsKey(eTraceUidType.Descripiton))
                    {
                        CTrace.vLog("New cached version of Description UIDs");
                        dctUIDTypeValueToGuid.Add(eTraceUidType.Descripiton, new Dictionary<string, Guid>());
                    }


                    Dictionary<string, Guid> dUidValues = dctUIDTypeValueToGuid[eTraceUidType.Descripiton];

                    if (!dUidValues.ContainsKey(strDescriptionTemplate))
                    {
                        CTrace.vLog("Log new description template: '{0}'", strDescriptionTemplate);

                        LogDescription(strDescriptionTemplate);

                    }

                    guidDescription = dUidValues[strDescriptionTemplate];
                }



                CTrace.vLog("Description GUID: {0} Value: '{1}'", guidDescription, strDescriptionTemplate);


                // The event is tied to the traced call through the instance fields, so lv has to
                // be called on the object the constructor set up.
                vLogWeb(_strSessionID, eType.Variable, _guidMethod, _guidMethodEntryInstanceUID, guidDescription, args);


            }
            catch (Exception ex)
            {
                CTrace.vLogException(ex);


            }
            return;
        }


        /// <summary>
        /// Returns true when obj is null, when T is a reference type, or when T is
        /// Nullable&lt;&gt;. T is fixed at compile time, so when it is called with a Type, as it is
        /// in this file, T is Type and a non-null argument returns true.
        /// </summary>
        static bool IsNullable<T>(T obj)
        {

            if (obj == null) return true;
            Type type = typeof(T);
            if (!type.IsValueType) return true;
            if (Nullable.GetUnderlyingType(type) != null) return true;
            return false;// value-type
        }



        /// <summary>
        /// Logs an Information event. Only the template's GUID and the raw args are stored, and
        /// strExpandDescription later fills the template with String.Format, so it uses {0}, {1}
        /// placeholders.
        /// </summary>
        public void li(string strDescriptionTemplate, params object[] args)
        {
            try
            {
                // The template caches are shared by every thread, so they are read and filled
                // under objLock.
                Guid guidDescription;
                lock (objLock)
                {
                    if (!dctUIDTypeValueToGuid.ContainsKey(eTraceUidType.Descripiton))
                    {
                        CTrace.vLog("New cached version of Description UIDs");
                        dctUIDTypeValueToGuid.Add(eTraceUidType.Descripiton, new Dictionary<string, Guid>());
                    }


                    Dictionary<string, Guid> dUidValues = dctUIDTypeValueToGuid[eTraceUidType.Descripiton];

                    if (!dUidValues.ContainsKey(strDescriptionTemplate))
                    {
                        CTrace.vLog("Log new description template: '{0}'", strDescriptionTemplate);

                        LogDescription(strDescriptionTemplate);

                    }

                    guidDescription = dUidValues[strDescriptionTemplate];
                }



                CTrace.vLog("Description GUID: {0} Value: '{1}'", guidDescription, strDescriptionTemplate);



                vLogWeb(_strSessionID, eType.Information, _guidMethod, _guidMethodEntryInstanceUID, guidDescription, args);

            }
            catch (Exception ex)
            {
                CTrace.vLogException(ex);



            }


        }
        /// <summary>
        /// Works like li, except that the event type is Failure.
        /// </summary>
        public void lf(string strDescriptionTemplate, params object[] args)
        {
            try
            {
                // The template caches are shared by every thread, so they are read and filled
                // under objLock.
                Guid guidDescription;
                lock (objLock)
                {
                    if (!dctUIDTypeValueToGuid.ContainsKey(eTraceUidType.Descripiton))
                    {
                        CTrace.vLog("New cached version of Description UIDs");
                        dctUIDTypeValueToGuid.Add(eTraceUidType.Descripiton, new Dictionary<string, Guid>());
                    }


                    Dictionary<string, Guid> dUidValues = dctUIDTypeValueToGuid[eTraceUidType.Descripiton];

                    if (!dUidValues.ContainsKey(strDescriptionTemplate))
                    {
                        CTrace.vLog("Log new description template: '{0}'", strDescriptionTemplate);

                        LogDescription(strDescriptionTemplate);

                    }

                    guidDescription = dUidValues[strDescriptionTemplate];
                }



                CTrace.vLog("Description GUID: {0} Value: '{1}'", guidDescription, strDescriptionTemplate);



                vLogWeb(_strSessionID, eType.Failure, _guidMethod, _guidMethodEntryInstanceUID, guidDescription, args);

            }
            catch (Exception ex)
            {
                CTrace.vLogException(ex);



            }


        }


        /// <summary>
        /// Turns the DescriptionValues written for an le event into an HTML fragment: a button
        /// showing the message, which calls ToggleOnly to show a hidden details div. strArgs holds
        /// le's values in order, each as a length and bracketed text. The first eight are read, and
        /// the stringified object after them is left unread.
        /// </summary>
        public static string strExpandException(string strParameterlist, Guid guidDescriptionUID, string strArgs)
        {
            try
            {

            CTrace.vLog("strArgs: '{0}'", strArgs);



            // Each pop returns one value: for example, strArgs "16[System.Exception]2[ab]..."
            // gives "System.Exception" and leaves "2[ab]...". Numeric values such as
            // strMessageLength come back as their digit text.
            string strTypeName = strPopLengthAndBracketedString(ref strArgs);
            string strMessageLength = strPopLengthAndBracketedString(ref strArgs);
            string strMessage = strPopLengthAndBracketedString(ref strArgs);
            string strHashcode = strPopLengthAndBracketedString(ref strArgs);
            string strStackFrameLength = strPopLengthAndBracketedString(ref strArgs);
            string strStackFrame = strPopLengthAndBracketedString(ref strArgs);
            string strInnerExceptionLength= strPopLengthAndBracketedString(ref strArgs);
            string strInnerException=strPopLengthAndBracketedString(ref strArgs);



            string strNewStackFrame = "";


            string strParts = strStackFrame;
            // le writes each frame as [file length][file][method
            // length][method][hash][line][column]. So strPath receives the file, strFile the
            // method text and strMethod the hash code, followed by the line and the column. The
            // loop ends when the frames are used up.
            while (!string.IsNullOrEmpty(strParts))
            {



                string strPath = strPopBracketedLengthAndBracketedString(ref strParts);
                string strFile = strPopBracketedLengthAndBracketedString(ref strParts);



                string strMethod = strPopSquareBracketed(ref strParts);
                string strLineNo = strPopSquareBracketed(ref strParts);
                string strColNo = strPopSquareBracketed(ref strParts);


                string strDisplayName = strPath;
                try
                {
                    // The full path is kept for the title, and only the file name is shown. An
                    // empty path, which occurs when no debug information was present, yields an
                    // empty name.
                    strDisplayName = System.IO.Path.GetFileName(strPath);
                }
                catch (Exception ex)
                {
                    CTrace.vLog("Unable to get file name from path. Path: '{0}'", strPath);
                    CTrace.vLogException(ex);
                }

                string strEntryGuid = Guid.NewGuid().ToString("N");

                // Every value is HTML-encoded before it goes into the markup, and each frame's
                // hidden div gets a fresh id built from a new GUID.
                strNewStackFrame += $"<DIV id='stackframe_{strEntryGuid}' style='display:none'> at <a href='#' title='{WebUtility.HtmlEncode(strPath)}'>{WebUtility.HtmlEncode(strDisplayName)}</a> <a href='#' title='{WebUtility.HtmlEncode(strMethod)}'>{WebUtility.HtmlEncode(strFile)}</a> line {WebUtility.HtmlEncode(strLineNo)} column {WebUtility.HtmlEncode(strColNo)}</div>";


            }







                Guid guidExceptionGuid = Guid.NewGuid();
            string strExceptionGuid = "Exception_" + guidExceptionGuid.ToString("N");




            // The values placed in the fragment are HTML-encoded here; strNewStackFrame was
            // already encoded piece by piece above.
            Htmlify(ref strMessage);
            Htmlify(ref strTypeName);
            Htmlify(ref strInnerException);

            string sb = $"<button onclick=\"return ToggleOnly('{strExceptionGuid}');\">{strMessage}</button>" +
                        $"<div class='objectDetails' id='{strExceptionGuid}'>"  +
                        $"Type: {strTypeName}<br>" + 
                        $"Message: '{strMessage}'<br>" + 
                        $"StackFrame: {strNewStackFrame}<br>" + 
                        $"InnerException: '{strInnerException}'" + 
                        $"</div>";



            return sb;

        }
            catch (Exception ex)
            {
                CTrace.vLogException(ex);

            }
            // On any parse error the fragment is dropped and an empty string is returned.
            return "";

        }


        /// <summary>
        /// Reads a bracketed length and then a bracketed string of that length, the form le writes
        /// for each stack frame field. For example, "[3][abc]x" returns "abc" and leaves "x".
        /// </summary>
        static string strPopBracketedLengthAndBracketedString(ref string s)
        {
            int iLen = 0;
            CTrace.vLog("String: '{0}'", s);



            string strOut = "";

            string strLen = strPopSquareBracketed(ref s);



            // int.Parse throws on a non-numeric length; the catch in strExpandException handles
            // it.
            iLen = int.Parse(strLen);

            CTrace.vLog("Len: '{0}'", iLen);






            strOut = strPopBracketedGivenLength(ref s, iLen);




            CTrace.vLog("Out: '{0}'", strOut);




            return strOut;

        }
        /// <summary>
        /// Reads the unbracketed-length form that Flush writes: a length, then the text in
        /// brackets. "3[abc]2[xy]" returns "abc" and leaves "2[xy]". The text is taken by count,
        /// and then one more character, the closing ']', is skipped.
        /// </summary>
        static string strPopLengthAndBracketedString(ref string s)
        {
            int iLen = 0;
            CTrace.vLog("String: '{0}'", s);

            // When no '[' is left, IndexOf returns -1 and Substring throws.
            int iPos = s.IndexOf('[');

            string strLen = s.Substring(0, iPos);

            iLen = int.Parse(strLen);

            s = s.Substring(iPos + 1);

            CTrace.vLog("Len: '{0}'", iLen);

            string strOut = "";




                strOut = s.Substring(0, iLen);


            int nextchar = iLen + 1;

            s = s.Length > nextchar ? s.Substring(nextchar) : "";
            
            

            CTrace.vLog("Out: '{0}'", strOut);

       

            return strOut;

        }


        /// <summary>
        /// Overload that takes the length as digit text, the form strPopSquareBracketed returns.
        /// </summary>
        static string strPopBracketedGivenLength(ref string s, string strLen)
        {
            int iLen = int.Parse(strLen);

            return strPopBracketedGivenLength(ref s, iLen);
        }
        /// <summary>
        /// Takes iLen characters after the opening '[' and drops them along with both brackets:
        /// "[abc]x" with 3 returns "abc" and leaves "x". A missing '[' is only logged, and the
        /// first character is still skipped as if it were one.
        /// </summary>
        static string strPopBracketedGivenLength(ref string s, int iLen)
        {

            CTrace.vLog("Len: '{0}'", iLen);

            string strOut = "";


            if (!(s[0] == '['))  CTrace.vLog("Warning: Square bracketed string not starting with '['");

            strOut = s.Substring(1, iLen);

            int nextchar = iLen + 2;

            // When nothing follows the closing bracket, the stream becomes empty, which ends the
            // callers' loops.
            s = s.Length > nextchar ? s.Substring(nextchar) : "";
            
            

            CTrace.vLog("Out: '{0}'", strOut);



            return strOut;

        }


        /// <summary>
        /// Takes the text up to the first ']', without the opening '[': "[12][x]" returns "12" and
        /// leaves "[x]". Values read this way must not contain ']'. An empty stream throws at
        /// strStream[0].
        /// </summary>
        static string strPopSquareBracketed(ref string strStream)
        {
            string strOut = null;
            if (!(strStream[0] == '['))  CTrace.vLog("Warning: Square bracketed string not starting with '['. String: '{0}'",strStream);

            int endpos = strStream.IndexOf("]");

            strOut = strStream.Substring(1, endpos - 1);


            int nextchar = endpos+1; 

            strStream = strStream.Length > nextchar ? strStream.Substring(nextchar) : "";

            return strOut;

        }

        /// <summary>
        /// Replaces the string in place, through ref, with its HTML-encoded form.
        /// </summary>
        static void Htmlify(ref string strHtml)
        {

            strHtml = WebUtility.HtmlEncode(strHtml);


        }

    /// <summary>
    /// Logs an Exception event for objException. The values are packed in a fixed order that
    /// strExpandException reads back: class name, message length, message, hash code, stack text
    /// length, stack text, inner exception length and text, and then the stringified object with
    /// its length.
    /// </summary>
    public void le(Exception objException)
        {
            try
            {



            Guid descriptionGuid;

            System.Collections.ArrayList objParams = new System.Collections.ArrayList();

            string strClassName = objException.GetType().ToString();


            int iStackFrameCount = 0;


            string strStackFrame = "";



            // Passing true asks for the file, line and column. Without debug symbols the file name
            // is null, which is stored here as empty, and the line and column are 0.
            StackTrace st = new StackTrace(objException, true);

            StackFrame[] aFrames = st.GetFrames();


            foreach (StackFrame sf1 in aFrames)
            {
                iStackFrameCount++;

                var oMethod = sf1.GetMethod();


                int iMethodHash = oMethod.GetHashCode();

                string strFile = (sf1.GetFileName() == null) ? String.Empty : sf1.GetFileName();
                string strMethod = sf1.GetMethod().ToString();

                int iLine = sf1.GetFileLineNumber();
                int iColumn = sf1.GetFileColumnNumber();



                // Each frame becomes seven bracketed fields: file length, file, method length,
                // method text, method hash, line and column. The length prefixes let a path or
                // method signature contain brackets.
                string strEntry = string.Format(@"[{0}][{1}][{2}][{3}][{4}][{5}][{6}]", strFile.Length, strFile, strMethod.Length, strMethod, iMethodHash, iLine, iColumn);
                strStackFrame += strEntry;
            }



            string strInnerException = objException.InnerException == null ? String.Empty : objException.InnerException.ToString();

            // Placeholders {0} to {8} line up with the first nine values of objParams, in order.
            string strDescriptionTemplate = "Type: {0} Message: [{1}] {2} Hashcode: {3} Stackframe: [{4}]{5} InnerException: [{6}]{7} Object: [{8}][9]";


            string strMessage = objException.Message;
            int iMessageLength = strMessage.Length;

            int iHash = objException.GetHashCode();

            int iStackFrameCountLength = strStackFrame.Length;
            int iInnerExceptionLength = strInnerException.Length;



            // The exception is also walked by strStringifyObject, which reads public properties
            // such as Message, StackTrace and InnerException down to its level limit.
            string strExceptionStringify = strStringifyObject(objException);
            int iExceptionStringifyLength = strExceptionStringify.Length;





            objParams.AddRange(
                new Object[]
                {
                strClassName, iMessageLength, strMessage,

                iHash,

                iStackFrameCountLength,
                strStackFrame ,

                iInnerExceptionLength,
                strInnerException,

                iExceptionStringifyLength,
                strExceptionStringify

                }
            );


            #region Log Exception
            lock (objLock)
            {
                if (!dctUIDTypeValueToGuid.ContainsKey(eTraceUidType.Descripiton))
                {
                    CTrace.vLog("New cached version of Description UIDs");
                    dctUIDTypeValueToGuid.Add(eTraceUidType.Descripiton, new Dictionary<string, Guid>());
                }


                Dictionary<string, Guid> dUidValues = dctUIDTypeValueToGuid[eTraceUidType.Descripiton];

                if (!dUidValues.ContainsKey(strDescriptionTemplate))
                {
                    CTrace.vLog("Log new description template: '{0}'", strDescriptionTemplate);

                    LogDescription(strDescriptionTemplate);

                }
                descriptionGuid = dUidValues[strDescriptionTemplate];
            }



            CTrace.vLog("Description GUID: {0} Value: '{1}'", descriptionGuid, strDescriptionTemplate);





            object[] aresult = objParams.ToArray();

            vLogWeb(_strSessionID, eType.Exception, _guidMethod, _guidMethodEntryInstanceUID, descriptionGuid, aresult);


            #endregion

            }
            catch (Exception ex)
            {
                CTrace.vLogException(ex);


            }

        }

  

     

        /// <summary>
        /// Returns the current principal's ToString text. When the principal is not a
        /// WindowsPrincipal, the as-cast gives null and the call throws NullReferenceException.
        /// </summary>
        private string strGetUserName(object objLocation)
        {
            return (System.Threading.Thread.CurrentPrincipal as WindowsPrincipal).ToString();
        }



        /// <summary>
        /// Rebuilds the display text of one event from its DescriptionUID and DescriptionValues.
        /// guidBlank routes to strExpandFunctionEntryDescription along with the method's parameter
        /// list. Any other GUID is looked up as an interned template and filled with the
        /// HTML-encoded values by String.Format. An unknown GUID gives a message naming it, and a
        /// parse error is logged and returns an empty string.
        /// </summary>
        public static string strExpandDescription(string strParameterlist, Guid guidDescriptionUID, string strArgs)
        {

            string strOut = "";
            try
            {
            if (guidDescriptionUID.Equals(guidBlank))
            {

                    return strExpandFunctionEntryDescription(strParameterlist, strArgs);
            }



            CTrace.vLog("Args: '{0}'", strArgs);

            // Loads the tables when nothing has loaded them yet, so expansion works before any
            // CTraceMethod has been created.
            if (dtTraceUIDs==null) InitFromDb();


            // get Description Values

            if (!dctUIDTypeGuidToString.ContainsKey(eTraceUidType.Descripiton))
            {
                // When no description map exists yet, an empty one is added and an empty string is
                // returned.
                CTrace.vLog("New Description list");
                dctUIDTypeGuidToString.Add(eTraceUidType.Descripiton, new Dictionary<Guid, string>());
                return "";
            }

            Dictionary<Guid, string> dValues = dctUIDTypeGuidToString[eTraceUidType.Descripiton];

            if (!dValues.ContainsKey(guidDescriptionUID))
            {
                String strUnknownDescription = string.Format("Unknown Description Guid:{0} Value: '{1}'",guidDescriptionUID,WebUtility.HtmlEncode(strArgs));

                CTrace.vLog("Unknown Description Guid:{0} Value: '{1}'", guidDescriptionUID,strArgs);

                return strUnknownDescription;
            }


            string strDescriptionTemplate = dValues[guidDescriptionUID];



            string[] aParameters = null;

            int iParameter = 0;

            List<string> l = new List<string>();

            // strArgs is in the Flush form, a length and then bracketed text for each value, so
            // "3[abc]2[xy]" yields "abc" and "xy". Each value is HTML-encoded before formatting.
            while (strArgs.Length > 0)
            {
                iParameter++;

                CTrace.vLog("Starting parse for arg#{0}", iParameter);

                int iNextBracketPos = strArgs.IndexOf('[');

                string strLen;

                strLen = strArgs.Substring(0, iNextBracketPos);

                CTrace.vLog("arg#{0} Length: {1}", iParameter, strLen);

                strArgs = strArgs.Substring(iNextBracketPos + 1);

                int l1 = Int32.Parse(strLen);

                string strValue = strArgs.Substring(0, l1);

                l.Add(WebUtility.HtmlEncode(strValue));

                strArgs = strArgs.Substring(l1);
                // TrimStart removes the closing ']' left after the value; the next item starts
                // with its length digits.
                strArgs = strArgs.TrimStart(']');

            }

            aParameters = l.ToArray();
            CTrace.vLog("Template: '{0}'", strDescriptionTemplate);



            // String.Format throws FormatException when the template names more placeholders than
            // there are values, and the catch then returns an empty string.
            strOut = String.Format(strDescriptionTemplate, aParameters);

            }
            catch (Exception ex)
            {
            CTrace.vLog("  DescriptionUID: " + guidDescriptionUID);
            CTrace.vLog("     Description: " + strOut);
            CTrace.vLog("            Args: " + strOut);

            CTrace.vLogException(ex);

            }


                return strOut;
        }
        /// <summary>
        /// Expands a FunctionEntry value into "name=value," pairs, one for each token PushValue
        /// wrote, labelling each with the matching record of strParameterlist. strDescription is
        /// the single item Flush wrote; "0[]", a call with no arguments, returns empty.
        /// </summary>
        private static string strExpandFunctionEntryDescription(string strParameterlist, string strDescription)
        {

            string strOut = "";
            try
            {


            CTrace.vLog("Parameterlist: '{0}'", strParameterlist);
            CTrace.vLog("  Description: '{0}'", strDescription);

            if (strDescription.Length == 0) return "";

            if (strDescription.StartsWith("0[")) return "";

            // strParameterlist is LogMethod's ParameterNames text: one record per parameter, each
            // followed by a comma. Splitting on ',' therefore yields the records plus a trailing
            // empty item.
            string[] strParameters = strParameterlist.Split(',');


            int iParameter = 0;

            {
                iParameter++;

                CTrace.vLog("Starting parse for arg#{0}", iParameter);

                // This block strips the outer length and its '[' written by Flush. A single null
                // argument is stored as "6[[NULL]]", which becomes "[NULL]]" here; the loop below
                // then reads "[NULL]" and stops at the lone ']'.
                int iNextBracketPos = strDescription.IndexOf('[');

                // type is next bracketed

                strDescription = strDescription.Substring(iNextBracketPos + 1);

                CTrace.vLog("(Arg#0 - Unboxed Description: '{0}'", strDescription);



            }




            int iParamNo = 0;




            // The loop runs while more than the final ']' remains. Tokens beyond the known
            // parameters are labelled "?".
            while (strDescription.Length > 1)
            {
                string strParameter = "?";


                if (iParamNo < strParameters.Length)
                {
                    string strPara = strParameters[iParamNo];



                    // LogMethod's record: "[guid][pos][name][type][in][out][optional]".
                    string strGuid = strPopSquareBracketed(ref strPara);
                    string strPos = strPopSquareBracketed(ref strPara);
                    string strName = strPopSquareBracketed(ref strPara);
                    string strType = strPopSquareBracketed(ref strPara);
                    string strDirection = strPopSquareBracketed(ref strPara);
                    string strIsOut = strPopSquareBracketed(ref strPara);
                    string strOptional = strPopSquareBracketed(ref strPara);

                    CTrace.vLog("     ParaGuid: {0}", strGuid);
                    CTrace.vLog("     Para Pos: {0}", strPos);
                    CTrace.vLog("     ParaName: '{0}'", strName);
                    CTrace.vLog("     Para Out: {0}", strIsOut);



                    string t = String.Format("Guid: {0}", strGuid);
                    // The label shows the parameter name, prefixed with " out " when the IsOut
                    // field starts with 't', as in "True". The title carries the GUID of the
                    // parameter's type.
                    strParameter = String.Format("<a href='#' title='{1}'>{2}{0}</a>", WebUtility.HtmlEncode(strName), WebUtility.HtmlEncode(t), strIsOut.ToLower().StartsWith("t") ? " out " : "");
                }
                
                    // iParamNo advances for every token, whether labelled or not, so tokens and
                    // parameters pair up by position.
                    iParamNo++;
                    CTrace.vLog("(Parameter #{0}  Desc Reduced: '{1}'", iParamNo, strDescription);

                    // PushValue writes "[NULL]", "[len][object]" for a class, "[String][len][text]"
                    // and "[Value][len][text]".
                    if (strDescription.StartsWith("[NULL]") || char.IsDigit(strDescription[1]))
                    {

                        CTrace.vLog("(Parameter is [Object]");

                        if (strDescription.StartsWith("[NULL]"))
                        {
                            strDescription = strDescription.Substring(6);

                            strOut += string.Format("{0}=NULL,",  strParameter);
                        }
                        else
                        {

                            string strValueLen = "";

                            // An object token "[len][text]" is read by its length:
                            // "[5][hello]rest" gives "hello" and leaves "rest".
                            int j2 = strDescription.IndexOf(']');
                            strValueLen = strDescription.Substring(1, j2 - 1);
                            strDescription = strDescription.Substring(j2 + 1);

                            CTrace.vLog("OjbectLen: {0}", strValueLen);

                            int valuelen = Int32.Parse(strValueLen);


                            CTrace.vLog("OjbectLen#: {0}", valuelen);


                            string s0 = strDescription.Substring(1, valuelen);

                            strDescription = strDescription.Substring(valuelen + 2);


                            // The object text is encoded before the <BR> tags are inserted, so the
                            // tags remain markup while the characters of the text are shown
                            // literally.
                            s0 = WebUtility.HtmlEncode(s0);

                            s0 = s0.Replace("Prop: [", "<BR>Prop: [");

                            int pos0 = s0.IndexOf(" TypeGuid: ");
                            if (pos0 > 0) s0 = s0.Insert(pos0, "<BR>");

                            int pos1 = s0.IndexOf(" Namespace: ");
                            if (pos1 > 0) s0 = s0.Insert(pos1, "<BR>");


                            int pos2 = s0.IndexOf(" Prop: [");
                            if (pos2 > 0) s0 = s0.Insert(pos2, "<BR>");


                            // The details go into a div with a fresh id, which an OBJECT button
                            // shows or hides by calling ToggleOnly.
                            string strObjectValueGuid = "ObjDet_" + Guid.NewGuid().ToString("N");

                            string strDivElement = $"<div id='{strObjectValueGuid}' class='objectDetails'>{s0}</div>";


                            string strvisible = $@"<BUTTON onclick=""return ToggleOnly('{strObjectValueGuid}');"">OBJECT</BUTTON>{strDivElement}";


                            strOut += String.Format("{0}=[{1}],", strParameter, strvisible);

                        }

                    }



                    else if (strDescription.StartsWith("[String]"))
                    {
                        if (strDescription.StartsWith("strNullToken"))
                        {
                            strDescription = strDescription.Substring("[string][null][]".Length);

                            strOut += string.Format("{0}=NULL,", strParameter);
                        }
                        else
                        {



                            // A string token "[String][3][abc]rest" pops "String", then "3", and
                            // then takes three characters inside the next brackets, leaving
                            // "rest".
                            string s = strPopSquareBracketed(ref strDescription);
                            string salen = strPopSquareBracketed(ref strDescription);

                            CTrace.vLog("Length: {0}", salen);

                            int jj = Int32.Parse(salen);
                            string sa2 = strDescription.Substring(1, jj);

                            CTrace.vLog("Value: {0}", salen);

                            strDescription = strDescription.Substring(jj + 2);


                            strOut += String.Format(@"{0}=""{1}"",", strParameter, WebUtility.HtmlEncode(sa2));

                        }


                    }

                    else if (strDescription.StartsWith("[Value]"))
                    {

                        // A value token "[Value][2][42]" pops "Value", then the length, and then
                        // reads that many characters, giving 42.
                        string s = strPopSquareBracketed(ref strDescription);
                        string s1 = strPopBracketedGivenLength(ref strDescription, strPopSquareBracketed(ref strDescription));

                        strOut += String.Format("{0}={1},", strParameter, WebUtility.HtmlEncode(s1));
                    }



                    else if (strDescription.StartsWith("[Int64]"))
                    {


                        // Substring(8) drops "[Int64]" and the '[' after it, so "[Int64][42]"
                        // gives 42.
                        strDescription = strDescription.Substring(8);

                        int j = strDescription.IndexOf(']');
                        string s = strDescription.Substring(0, j);
                        strDescription = strDescription.Substring(j + 1);



                        strOut += String.Format("{0}={1},", strParameter, WebUtility.HtmlEncode(s));
                    }

                    else if (strDescription.StartsWith("[UInt64]"))
                    {
                        // The same as the Int64 case, for "[UInt64]", which is one character
                        // longer.
                        strDescription = strDescription.Substring(9);
                        int j = strDescription.IndexOf(']');
                        string s = strDescription.Substring(0, j);
                        strDescription = strDescription.Substring(j + 1);



                        strOut += String.Format("{0}={1},", strParameter, WebUtility.HtmlEncode(s));

                    }


                    else if (strDescription.StartsWith("[Double]"))
                    {
                        strDescription = strDescription.Substring(8);
                        int j = strDescription.IndexOf(']');
                        string s = strDescription.Substring(0, j);
                        strDescription = strDescription.Substring(j + 1);



                        strOut += String.Format("{0}={1},", strParameter, WebUtility.HtmlEncode(s));
                    }
                    else if (strDescription.StartsWith("[DateTime]"))
                    {

                        // The date text is taken up to the first ']' and shown between '#' marks;
                        // DateTimeOffset below uses '##'.
                        string s = strPopSquareBracketed(ref strDescription);

                        string s1 = strPopSquareBracketed(ref strDescription);

                        strOut += String.Format("{0}=#{1}#,", strParameter, WebUtility.HtmlEncode(s1));




                    }
                    else if (strDescription.StartsWith("[DateTimeOffset]"))
                {

                        string s = strPopSquareBracketed(ref strDescription);

                        string s1 = strPopSquareBracketed(ref strDescription);

                        strOut += String.Format("{0}=##{1}##,", strParameter, WebUtility.HtmlEncode(s1));




                }
                else if (strDescription.StartsWith("[Guid]"))

                    {

                        strDescription = strDescription.Substring(6);
                        int j = strDescription.IndexOf(']');
                        string s = strDescription.Substring(0, j);
                        strDescription = strDescription.Substring(j + 1);



                        strOut += String.Format("{0}={1},", strParameter, WebUtility.HtmlEncode(s));

                    }

                    else

                    {

                        strDescription = strDescription.TrimStart('[');
                        strDescription = strDescription.Substring(8);
                        int j = strDescription.IndexOf(']');
                        string s = strDescription.Substring(0, j);
                        strDescription = strDescription.Substring(j + 1);

                        strOut += String.Format(@"{0}='{1}',", strParameter, WebUtility.HtmlEncode(s));
                    }


                    // Each pair ends with two non-breaking spaces in the HTML.
                    strOut += "&nbsp;&nbsp;";


                
            }

            strDescription = strDescription.Substring(0, strDescription.Length - 13);







            
            }
            catch (Exception ex)
            {
                CTrace.vLogException(ex);

            }


            // On a parse error the pairs built so far are still returned.
            return strOut;
        }



    // implementation


private void LogDescription(string strValue)
{
                try
                {


                    CTrace.vLog("About to Log Description...");

                    // Interns strValue under a fresh GUID. It adds a TraceUIDs row, then fills the
                    // text-to-GUID and GUID-to-text maps and dctUIDs. The callers hold objLock and
                    // first check that the text is new, so each template gets one row. The table
                    // reaches the disk at the next Flush.
                    Guid g = Guid.NewGuid();

                    CTrace.vLog("            Description Guid: " + g);
                    CTrace.vLog("           Description Value: " + strValue);





                    DataTable dt = dtTraceUIDs;
                    DataRow o = dt.NewRow();





                    // 0 is the numeric value of eTraceUidType.Descripiton, so InitFromDb maps the
                    // row back to that kind.
                    Int32 iType = 0;

                    o["UID"] = g;

                    o["TypeId"] = iType;
                    o["Value"] = strValue;





                    dt.Rows.Add(o);


                CTrace.vLog("Type: {0} Guid: {1} Value: '{2}'",iType, g.ToString(),strValue);



                if (!dctUIDTypeValueToGuid.ContainsKey(eTraceUidType.Descripiton))
                {
                    CTrace.vLog("New Description list");
                    dctUIDTypeValueToGuid.Add(eTraceUidType.Descripiton, new Dictionary<string, Guid>());
                }

                Dictionary<string, Guid> dReverse = dctUIDTypeValueToGuid[eTraceUidType.Descripiton];


                if (!dReverse.ContainsKey(strValue))
                {
                    dReverse.Add(strValue,g);
                }




                if (!dctUIDTypeGuidToString.ContainsKey(eTraceUidType.Descripiton))
                {
                    dctUIDTypeGuidToString.Add(eTraceUidType.Descripiton, new Dictionary<Guid, string>());
                }

                Dictionary<Guid, string> dForward = dctUIDTypeGuidToString[eTraceUidType.Descripiton];


                if (!dForward.ContainsKey(g))
                {
                    dForward.Add(g, strValue);
                }

                               dctUIDs.Add(g, o);

                }
                catch (Exception ex)
                {

                    CTrace.vLogException(ex);
                }





}


    /// <summary>
    /// Adds a row for an assembly not yet known by full name and saves the assemblies file at once.
    /// It then fills the name map, which the constructor reads right after the call. The caller
    /// holds objLock.
    /// </summary>
    private void LogAssembly(Assembly objAssembly)
    {


        try
        {


            CTrace.vLog("About to Log Assembly...");

            Guid guid = Guid.NewGuid();

            CTrace.vLog("            Assembly      Guid: " + guid);
            CTrace.vLog("            Assembly  FullName: " + objAssembly.FullName);
            CTrace.vLog("            Assembly  CodeBase: " + objAssembly.CodeBase);



            DataTable dt = dtTraceAssemblies;
            DataRow dr = dt.NewRow();

            dr["AssemblyUID"] = guid;
            dr["Location"] = "";
            dr["FullName"] = objAssembly.FullName;
            dr["CodeBase"] = objAssembly.CodeBase;


            dt.Rows.Add(dr);
            SaveStaticDataTable(strDatTableName_Assemblies, dtTraceAssemblies);





            dctAssembliesFullNameToGuid.Add(objAssembly.FullName, guid);
            dctAssemblies.Add(guid, dr);



        }
        catch (Exception ex)
        {

            CTrace.vLogException(ex);
        }


        return;


    }
    /// <summary>
    /// Adds a module row under a new GUID and saves the modules file at once. The module is
    /// registered for lookup by Module.Name; VersionUUID stores ModuleVersionId, but lookups go by
    /// name only.
    /// </summary>
    private void LogModule(Module objModule)
    {
        try
        {

            DataTable dt = dtTraceModules;

            DataRow dr = dt.NewRow();

            Guid guid = Guid.NewGuid();


            string strName = objModule.Name;



            dr["ModuleUID"] = guid;
            dr["FullyQualifiedName"] = "";
            dr["Name"] = objModule.Name;
            dr["VersionUUID"] = objModule.ModuleVersionId;



            dt.Rows.Add(dr);
            SaveStaticDataTable(strDatTableName_Modules, dt);




            int iModuleHash = objModule.GetHashCode();





            dctModuleslNameToGuid.Add(strName, guid);
            dctModules.Add(guid, dr);



        }
        catch (Exception ex)
        {

            CTrace.vLogException(ex);
        }


        return;

    }
    /// <summary>
    /// Adds a type row keyed by Type.GUID and saves the types file. dctTypes gains the row only if
    /// the GUID is new, and Rows.Add itself throws on a duplicate key, since TypeUID is the primary
    /// key.
    /// </summary>
    private void LogType(Type t)
    {
        try
        {

            DataTable dt = dtTraceTypes;

            DataRow dr = dt.NewRow();




            dr["TypeUID"] = t.GUID;
            dr["Name"] = t.Name;
            dr["FullName"] = t.FullName;
            dr["IsAbstract"] = t.IsAbstract;
            dr["IsArray"] = t.IsArray;
            dr["IsClass"] = t.IsClass;
            dr["IsEnum"] = t.IsEnum;
            dr["IsInterface"] = t.IsInterface;
            dr["IsPrimitive"] = t.IsPrimitive;
            dr["IsValueType"] = t.IsValueType;
            dr["Namespace"] = t.Namespace;


            dt.Rows.Add(dr);
            SaveStaticDataTable(strDatTableName_Types, dtTraceTypes);



            Guid guidType = t.GUID;

            if (!dctTypes.ContainsKey(guidType))
            {
                dctTypes.Add(guidType, dr);
            }

        }
        catch (Exception ex)
        {

            CTrace.vLogException(ex);
        }


    }


    /// <summary>
    /// Flat view of one stored method along with the names of its assembly, module and declaring
    /// type, filled by LookupMethod from the cached rows.
    /// </summary>
    public struct MethodDetails
    {
        public Guid guidMethodUID;
        public string strMethodName;



        public Guid guidAssemblyUID;
        public string strAssemblyName;

        public Guid guidDeclaringTypeUID;

        public string strDeclaringTypeName;



        public Guid guidModuleUID;
        public string strModuleName;




        // methodbase

        public string strParameterNames;
        public bool bIsStatic;
        public bool bIsPublic;
        public int iMemberType;

    }

    /// <summary>
    /// Follows a method GUID to its row and from there to its assembly, module and type rows. A
    /// missing link throws inside the try and is logged, so the caller gets the struct filled up to
    /// that point. For example, a known method whose assembly has no row comes back with its own
    /// fields set and strAssemblyName, strModuleName and strDeclaringTypeName null.
    /// </summary>
    public static MethodDetails LookupMethod(Guid guidMethodUID)
    {
        MethodDetails methodDetails = new MethodDetails();



        // Loads from the files when nothing is loaded yet; InitFromDb takes objLock itself.
        if (dtTraceUIDs == null) InitFromDb();

        lock (objLock)
        {
            try
            {




                if (!dctMethods.ContainsKey(guidMethodUID))
                {
                    methodDetails.strMethodName = null;

                    throw new Exception(string.Format("Unable to get method details. Method with GUID {0} not found.", guidMethodUID));



                }

                methodDetails.guidMethodUID = guidMethodUID;
                DataRow oDataRowMethod = dctMethods[guidMethodUID];


                methodDetails.guidAssemblyUID = (Guid)oDataRowMethod["AssemblyUID"];
                methodDetails.guidDeclaringTypeUID = (Guid)oDataRowMethod["DeclaringTypeUID"];
                methodDetails.guidModuleUID = (Guid)oDataRowMethod["ModuleUID"];

                methodDetails.strMethodName = oDataRowMethod["Name"] as string;
                methodDetails.strParameterNames = oDataRowMethod["ParameterNames"] as string;
                methodDetails.bIsStatic = (bool)oDataRowMethod["IsStatic"];
                methodDetails.bIsPublic = (bool)oDataRowMethod["IsPublic"];
                methodDetails.iMemberType = (int)oDataRowMethod["MemberType"];



                if (!dctAssemblies.ContainsKey(methodDetails.guidAssemblyUID))
                {
                    methodDetails.strAssemblyName = null;
                    throw new Exception(string.Format("Unable to get method details. Assembly with GUID {0} not found.", guidMethodUID));

                }


                DataRow oDataRowAssembly = dctAssemblies[methodDetails.guidAssemblyUID];

                methodDetails.strAssemblyName = oDataRowAssembly["FullName"] as string;


                if (!dctModules.ContainsKey(methodDetails.guidModuleUID))
                {
                    methodDetails.strModuleName = null;
                    throw new Exception(string.Format("Unable to get method details. Module with GUID {0} not found.", guidMethodUID));

                }


                DataRow oDataRowModule = dctModules[methodDetails.guidModuleUID];

                methodDetails.strModuleName = oDataRowModule["Name"] as string;

                if (!dctTypes.ContainsKey(methodDetails.guidDeclaringTypeUID))
                {
                    methodDetails.strDeclaringTypeName = null;
                    throw new Exception(string.Format("Unable to get method details. Module with GUID {0} not found.", guidMethodUID));

                }

                DataRow oDataRowType = dctTypes[methodDetails.guidDeclaringTypeUID];

                methodDetails.strDeclaringTypeName = oDataRowType["Name"] as string;

            }
            catch (Exception ex)
            {
                CTrace.vLogException(ex);


            }
        }
        return methodDetails;
    }

    /// <summary>
    /// Adds a method row and wires it into every per-type map. Each parameter record is "[type
    /// GUID][position][name][type full name][IsIn][IsOut][IsOptional],"; a parameter int x gives a
    /// record ending in "[False][False][False],". The caller must already have created this type's
    /// entries in dctTypeMethodHashcodesToGuid and dctTypeMethodNamesToGuid, because they are
    /// indexed directly.
    /// </summary>
    private void LogMethod(Guid guidAssembly, Guid guidModule, Guid guidMethodDeclaringTypeUID, MethodBase objMethodBase)
    {

        try
        {

            string strParameters = "";
            // get parameters
            {
                ParameterInfo[] pParameters = objMethodBase.GetParameters();

                foreach (ParameterInfo p in pParameters)
                {


                    Type t = p.ParameterType;



                    strParameters += string.Format(@"[{0}][{1}][{2}][{3}][{4}][{5}][{6}],", t.GUID.ToString(), p.Position, p.Name, t.FullName, p.IsIn, p.IsOut, p.IsOptional);



                }

            }


            string strMethodName = objMethodBase.Name;





            DataTable dt = dtTraceMethods;

            DataRow dr = dt.NewRow();

            Guid guid = Guid.NewGuid();

            CTrace.vLog("             Method Guid: " + guid);

            CTrace.vLog("           Assembly Guid: " + guidAssembly);

            CTrace.vLog("             Module Guid: " + guidModule);

            CTrace.vLog("     Declaring Type Guid: " + guidMethodDeclaringTypeUID);

            CTrace.vLog("                    Name: " + strMethodName);


            CTrace.vLog("          ParameterNames: " + strParameters);
            CTrace.vLog("                IsStatic: " + objMethodBase.IsStatic.ToString());
            CTrace.vLog("                IsPublic: " + objMethodBase.IsPublic.ToString());
            CTrace.vLog("              MemberType: " + objMethodBase.MemberType);



            dr["MethodUID"] = guid;

            dr["AssemblyUID"] = guidAssembly;
            dr["DeclaringTypeUID"] = guidMethodDeclaringTypeUID;
            dr["ModuleUID"] = guidModule;

            dr["Name"] = strMethodName;
            dr["ParameterNames"] = strParameters;

            dr["IsStatic"] = objMethodBase.IsStatic;
            dr["IsPublic"] = objMethodBase.IsPublic;
            dr["MemberType"] = (Int32)(objMethodBase.MemberType);

            dt.Rows.Add(dr);
            // The methods file is rewritten right away, so a new method is on disk even if no
            // Flush follows.
            SaveStaticDataTable(strDatTableName_Methods, dtTraceMethods);

            dctMethods.Add(guid, dr);


            Type tDeclaringType = objMethodBase.DeclaringType;





            // This is the same hash code the constructor looks up, so the next call from this
            // method resolves by hash.
            int iMethodHash = objMethodBase.GetHashCode();



            if (!dctTypeMethodHashcodes.ContainsKey(guidMethodDeclaringTypeUID))
            {
                dctTypeMethodHashcodes.Add(guidMethodDeclaringTypeUID, new Dictionary<int, DataRow>());

            }

            Dictionary<int, DataRow> dcMethodHashCode = dctTypeMethodHashcodes[guidMethodDeclaringTypeUID];


            if (!dcMethodHashCode.ContainsKey(iMethodHash))
            {
                dcMethodHashCode.Add(iMethodHash, dr);



            }






            Dictionary<int, Guid> dcMethodHashCodeToGuid = dctTypeMethodHashcodesToGuid[guidMethodDeclaringTypeUID];


            if (!dcMethodHashCodeToGuid.ContainsKey(iMethodHash))
            {
                dcMethodHashCodeToGuid.Add(iMethodHash, guid);



            }






            // reverse
            if (!dctTypeMethodNames.ContainsKey(guidMethodDeclaringTypeUID))
            {
                dctTypeMethodNames.Add(guidMethodDeclaringTypeUID, new Dictionary<string, DataRow>());

            }

            Dictionary<string, DataRow> dcMethodName = dctTypeMethodNames[guidMethodDeclaringTypeUID];


            if (!dcMethodName.ContainsKey(strMethodName))
            {
                dcMethodName.Add(strMethodName, dr);



            }






            Dictionary<string, Guid> dcMethodNameToGuid = dctTypeMethodNamesToGuid[guidMethodDeclaringTypeUID];


            if (!dcMethodNameToGuid.ContainsKey(strMethodName))
            {
                dcMethodNameToGuid.Add(strMethodName, guid);



            }


        }
        catch (Exception ex)
        {

            CTrace.vLogException(ex);
        }


    }



}
}
