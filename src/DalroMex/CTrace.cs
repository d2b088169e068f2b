using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Management;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Collections;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Net;
using System.Net.NetworkInformation;

namespace DalroMex
{
  public static partial class CTrace
  {
    public delegate void __vLog(string strFormat, params object[] a);
    public static __vLog _vLog = null;

    public delegate void __vLogRollOver(string strLogFileNameNew);
    public static __vLogRollOver _vLogRollOver = null;


    public static int _iLoggingLevel = 0; // if 0, then logging is off.
    /// <summary>
    /// Base name for today's log file, with a placeholder for the instance. The property
    /// strLogFName fills the placeholder in and rebuilds this field on every read.
    /// </summary>
    public static string strLogFNameBase = String.Format(@"{0}\{1}-%Instance%.log", CGlobal.strPath("Log"), DateTime.Now.ToString("yyyyMMdd"));
    public static string strFilePathLastRestortLog = @"c:\windows\temp\GarvirioError.log";

    public enum eType { FunctionEntry, FunctionExit, BlockEntry, BlockExit, Failure, Exception, Variable, Information, Progress, Warning };

    /// <summary>
    /// Nothing in this file reads or writes this collection. Buffered entries live in dInstances.
    /// </summary>
    private static StringCollection scLog = new StringCollection();
    private static Thread t = null;
    public static Module mModule = null;
    /// <summary>
    /// Guards dInstances and every per-module entry list. Add, build and clear all take this lock
    /// so entries are not lost or duplicated between a logger and a flush.
    /// </summary>
    private static readonly object objLock = new object();
    /// <summary>
    /// Serialises uploads, so the background agent and a log roll never run a delete and a PUT
    /// against the same URL at the same time.
    /// </summary>
    private static readonly object objLockLogUpload = new object();

    // Static memory only trace variables
    private static Dictionary<ulong, ArrayList> dInstances = new Dictionary<ulong, ArrayList>();

    // Public attributes
    public static bool bLogging = true;
    /// <summary>
    /// When true, every logged line is flushed to disk synchronously. When false, the 4000 ms
    /// background flusher does it.
    /// </summary>
    public static bool bRealTimeLogging = false;
    public static bool bLogLevelToDisk = false; // Flag to control streaming of Level values to a disk file.
    /// <summary>
    /// The only exit condition of vLogToDisk_Background. Nothing in this file sets it.
    /// </summary>
    private static bool bShutDownLogging = false;

    private static Hashtable htModulesOfInterest = new Hashtable();
    private static Hashtable htFunctionOfInterest = new Hashtable();

    /// <summary>
    /// Base URL of the folder that receives uploads. Null disables uploading entirely.
    /// </summary>
    public static string strUrlLogFolder = null;
    /// <summary>
    /// Milliseconds between upload attempts in vLogUploadAgent.
    /// </summary>
    public static int iLogUploadPollPeriod = 60000;

    /*------------------------------------------------------------------------------------*\
      Property        : strLogFName
      Description     : 
    \*------------------------------------------------------------------------------------*/

    public static string strLogFName
    {
      // The name is rebuilt on every read, so it changes at midnight. The flusher then finds no
      // file under the new name, and that is what triggers a roll-over. Example: process id 4312
      // and module base 4194304 give "<Log>\yyyyMMdd-4312-4194304-yyMMdd.log".
      get
      {
        try
        {
          // 0 when the module cannot be resolved. The name then still forms, with 0 in the
          // base-address slot.
          ulong ulModuleBaseAddress = iGetModule();
          strLogFNameBase = String.Format(@"{0}\{1}-%Instance%.log", CGlobal.strPath("Log"), DateTime.Now.ToString("yyyyMMdd"));
          return (strLogFNameBase.Replace("%Instance%", System.Diagnostics.Process.GetCurrentProcess().Id + "-" + ulModuleBaseAddress + "-" + DateTime.Now.ToString("yyMMdd")));

        }
        catch (Exception e)
        {
          vLastResortLog("strLogFName", "Exception Message:" + e.Message);
          vLastResortLog("strLogFName", "Exception:" + e);
        }

        // Callers get null if path building failed. Every use of this property then goes through
        // its own catch.
        return (null);
      }
    }


    /*------------------------------------------------------------------------------------*\
      Function        : vLog()
      Description     :
    \*------------------------------------------------------------------------------------*/

    public static void vLog(string strFormat, params object[] a)
    {
      // A registered callback takes over completely. Nothing is buffered, filtered or written to
      // the local file on this path.
      if ( _vLog != null )
      {
        _vLog(strFormat, a); // Invoke the callback function.
        return;
      }

      try
      {

        // Recalculate the name of the log file in case we crossed over midnight on a long running process.
        strLogFNameBase = String.Format(@"{0}\{1}-%Instance%.log", CGlobal.strPath("Log"), DateTime.Now.ToString("yyyyMMdd"));

        string s1 = null;
        // An empty argument list skips String.Format, so literal text containing braces such as
        // "{x}" does not throw a FormatException.
        if ( a != null && a.Length == 0 )
        {
          s1 = strFormat;
        }
        else
        {
          s1 = String.Format(strFormat, a);
        }

        // Module and function are null here, so vLogMaster resolves the caller from the stack.
        vLogMaster(eType.Information, null, null, s1);
      }
      catch (Exception e)
      {
        vLastResortLog("vLog", "Exception Message: " + e.Message);

        // The catch only writes the format and simple-valued arguments (strings, DateTime, value
        // types) to the last-resort file. Other objects are skipped, which avoids a ToString that
        // could throw again.
        if ( !String.IsNullOrWhiteSpace(strFormat) )
          vLastResortLog("vLog", "Argument  Name: 'strFormat' Value: " + strFormat);

        if ( a != null )
        {
          vLastResortLog("vLog", "Argument  Type: 'Array' Name: 'a' NumberOfElementsInArray: " + a.Length);
          for ( int i = 0 ; i < a.Length ; i++ )
          {
            if ( a[i] == null )
              vLastResortLog("vLog", "Argument  Type: 'Array' Name: 'a' IndexOfElement: " + i + " [NULL]");
            else if ( ((a[i] is string) || (a[i] is DateTime) || (a[i].GetType().IsValueType == true)) == true )
            {
              string strValue = a[i].ToString();
              vLastResortLog("vLog", "Argument  Type: 'Array' Name: 'a' IndexOfElement: " + i + " '" + strValue + "'");
            }
          }
        }

      }
    }

    /*------------------------------------------------------------------------------------*\
      Function        : vLog()
      Description     :
    \*------------------------------------------------------------------------------------*/

    public static void vLog(int iLoggingLevel, string strTemplate, params object[] a)
    {
      // A message passes when its level is at or below the configured level. With _iLoggingLevel
      // 3, levels 0 to 3 are logged and 4 and above are dropped.
      if ( iLoggingLevel <= _iLoggingLevel )
      {
        vLog(strTemplate, a);
      }
    }

    /*------------------------------------------------------------------------------------*\
      Function        : strWin32Error()
      Description     :
    \*------------------------------------------------------------------------------------*/

    public static string strWin32Error(int iError)
    {
      // Win32Exception maps the error code to the system message text. Any failure yields an empty
      // string rather than an exception.
      try
      {
        Win32Exception w32ex = new Win32Exception(iError);
        return w32ex.Message;
      }
      catch (Exception)
      {
        // Consume
      }

      return ("");
    }


    /*------------------------------------------------------------------------------------*\
      Function        : vLogException()
      Description     : vLogs a formatted exception. Overload of function
                          vLogException( Exception *pobjException, [CTraceCollection *ptcInit],
                          [CTraceCollection *ptcException], [bool bMemoryDump] );
    \*------------------------------------------------------------------------------------*/

    public static void vLogException(Exception objException)
    {
      vLogException(objException, null, null, false);
    }

    /*------------------------------------------------------------------------------------*\
        Function        : vLogException()
        Description     : Outputs a formatted exception.

                          Not easily inlineable if we need to drill down into the exception details.
                          So we outline it and inline the intermediate function that determines if
                          the exception is intercepted. Note, this does not ensure that we destroy
                          the performance counters as planned.
    \*------------------------------------------------------------------------------------*/

    public static void vLogException(Exception objException, CTraceCollection tcInit, CTraceCollection tcException, bool bMemoryDump)
    {
      // Swallows everything. An exception thrown while logging an exception must never reach the
      // caller.
      try
      {
        if ( bLogging == false )
          return;

        string strFunction = null;
        string strModule = null;
        // Both refs start null, so vCaller fills both with the first frame outside the logging
        // methods.
        vCaller(ref strFunction, ref strModule);

        if ( CTraceFilter.bCaptureFilterIncludes(strModule, strFunction, eType.Exception) == false )
          return;

        vLog("Exception: [" + objException.GetHashCode() + "]  Function: " + strFunction + " Assembly: " + strModule + " Type: " + objException.GetType() + " Message: " + objException.Message);
        vLog("Exception: [" + objException.GetHashCode() + "]  Stackframe: ");
        // The true argument requests file and line information. Frames without debug symbols give
        // a null file name and line 0.
        StackTrace stackTrace = new StackTrace(objException, true);
        StackFrame[] stackFrames = stackTrace.GetFrames();

        foreach ( StackFrame stackFrame in stackFrames )
        {
          vLog("Exception: [" + objException.GetHashCode() + "] " +
            String.Format("at {0} {1} line {2} column {3} \n",
            stackFrame.GetFileName() == null ? String.Empty : stackFrame.GetFileName(),
            stackFrame.GetMethod().ToString(),
            stackFrame.GetFileLineNumber(),
            stackFrame.GetFileColumnNumber()));
        }

        if ( objException is SqlException )
        {
          SqlException sqlEx = (SqlException)objException;
          vLog(0, eType.Exception, "", "", "SQLException Line Number: " + sqlEx.LineNumber);

          // Extended windows last known error is a bit pointless because the message as usually the same.
          uint rc = (uint)sqlEx.ErrorCode;
          if ( rc != 0x80131904 ) // .Net Framework Data Provides for SQL Server produce 0000002 - A Network error was encountered while reading data from the stream.
          {
            vLog(0, eType.Exception, "", "", "SQLException ErrorNumber: " + rc.ToString("X") + " " + strWin32Error((int)rc));
          }

          int iErrorCount = 1;
          foreach ( SqlError sqlError in sqlEx.Errors )
          {
            vLog(0, eType.Exception, "", "", "SQLException Error: " + iErrorCount + " Line Number: " + sqlError.LineNumber);
            iErrorCount++;
          }

          vLog("CSQL::vExecuteQuery() Query: ");
        }


        // Exceptions are written to disk immediately rather than waiting up to 4000 ms for the
        // background flush.
        CTraceException.vLogException(objException, tcInit, tcException, bMemoryDump);
        vLogMasterFlushToDisk();
      }
      catch (Exception e)
      {
        vLastResortLog("vLogException", "Exception Message:" + e.Message);
        vLastResortLog("vLogException", "Exception:" + e);
      }

      return;

    }


    /*------------------------------------------------------------------------------------*\

      This function determines the assembly name and function name associated with the
      caller. This allows us to filter based on function or assembly name.

    \*------------------------------------------------------------------------------------*/

    #region Caller

    public static void vCaller(ref string strFunction, ref string strModule)
    {
      try
      {
        // Built inside vCaller, so frame 0 is vCaller itself and the walk starts at frame 1.
        StackTrace stackTrace = new StackTrace();
        int iLevel = 1;

        while ( true )
        {
          string strStackFunction = stackTrace.GetFrame(iLevel).GetMethod().DeclaringType.Name + "." + stackTrace.GetFrame(iLevel).GetMethod().Name;
          string strStackModule = stackTrace.GetFrame(iLevel).GetMethod().Module.Name;

          // Steps over frames of the logging methods, however deeply they nest, so the recorded
          // function is the real caller.
          if ( ( strStackFunction != "CTrace.vLog"
              && strStackFunction != "CTrace.vLogMaster"
              && strStackFunction != "CTrace.vCaller"
              && strStackFunction != "CTrace.vLogException" ) == false )
          {
            iLevel++;
            continue;
          }


          // Only null refs are filled, so values the caller already supplied are kept.
          if ( strFunction == null )
            strFunction = strStackFunction;

          if ( strModule == null )
            strModule = strStackModule;

          break;

        }
      }
      catch (Exception e)
      {
        vLastResortLog("vCaller", "Exception Message" + e.Message);
        vLastResortLog("vCaller", "Exception: " + e);
      }

    }

    #endregion Caller

    /*------------------------------------------------------------------------------------*\
        Function        : vLog( eType eEntryType )
        Description     : This function perfroms tracing in memory until it is flushed to the
                          log file. This prevents considerable i/o. The only time we flush
                          to the log file immediately is if the log entry type is 'exception'.
       
                          A quasi-circular buffer is creates in order to maximise performance
                          while logging to memory.
       
                          We use function calls for logging instead of macros because macros
                          have the following problems....
       
                          1) They are slower, because there is no function stack shortcut
                          2) Code development is easier because you can set breakpoints.
    \*------------------------------------------------------------------------------------*/

    public static void vLog(int iLoggingLevel, CTrace.eType iType, string strModule, string strFunction, string strTemplate, params object[] a)
    {

      // We only live if logging is turned on.
      try
      {
        if ( bLogging == false )
          return;


        // Thread hash code, not ManagedThreadId. It is only used as a tag in the output line.
        int iThread = System.Threading.Thread.CurrentThread.GetHashCode();

        if ( strFunction == null )
        {
          // Find out who our caller is.
          StackTrace stackTrace = new StackTrace();
          // Fixed frame depths: 2 is the direct caller when this method is called from outside.
          // Frames 3 and 4 cover one or two extra vLog or vLogMaster wrappers. A deeper chain
          // records a wrapper name.
          strFunction = stackTrace.GetFrame(2).GetMethod().Name;
          if ( strFunction == "vLog" | strFunction == "vLogMaster" )
          {
            strFunction = stackTrace.GetFrame(3).GetMethod().Name;
            if ( strFunction == "vLog" | strFunction == "vLogMaster" )
            {
              strFunction = stackTrace.GetFrame(4).GetMethod().Name;
              if ( strModule == null )
                strModule = stackTrace.GetFrame(4).GetMethod().Module.Name;
            }
            else
            {
              if ( strModule == null )
                strModule = stackTrace.GetFrame(3).GetMethod().Module.Name;
            }
          }
          else
          {
            if ( strModule == null )
              strModule = stackTrace.GetFrame(2).GetMethod().Module.Name;
          }

        }


        // The filter is asked once the caller's module and function are known.
        if ( CTraceFilter.bCaptureFilterIncludes(strModule, strFunction, iType) == false )
          return;

        // vLogPerDllInstance is only called with this lock held, because dInstances and its lists
        // are not thread-safe.
        lock ( objLock )
        {
          try
          {
            CLogEntry objLogEntry = new CLogEntry();
            objLogEntry.iThread = iThread;
            objLogEntry.dt = DateTime.Now;
            objLogEntry.strModule = strModule;
            objLogEntry.strFunction = strFunction;
            // The template is formatted even with no arguments, so braces in literal text throw
            // here and are caught below. The entry is then lost.
            objLogEntry.strDescription = String.Format(strTemplate, a);
            vLogPerDllInstance(objLogEntry);
          }
          catch (Exception e)
          {
            vLastResortLog("vLog", "LogEntry Exception Message:" + e.Message);
            vLastResortLog("vLog", "LogEntry Exception:" + e);
          }
        }

        if ( bRealTimeLogging == true )
        {
          vLogMasterFlushToDisk();
        }
        else
        {
          // The background flusher is started lazily, by the first buffered entry.
          if ( t == null )
          {
            hrInit();
          }
        }
      }
      catch (Exception e)
      {
        vLastResortLog("vLog", "Exception Message:" + e.Message);
        vLastResortLog("vLog", "Exception:" + e);
      }
    }

    /*------------------------------------------------------------------------------------*\
      Function        : vLogMaster()
      Description     : Version of vTrace that actually does the tracing. This version gives
                        control of the Thread Id and the date to be logged (which can be
                        modified to the raw less frequently logged data). This provides
                        greater control of the value to be logged other than using the current,
                        however this version of the function is for internal use only.

                        Use the non master version with out additional arguments.
    \*------------------------------------------------------------------------------------*/

    public static void vLogMaster(eType iType, string strModule, string strFunction, string s1, int iThread, DateTime dt)
    {
      // We only live if logging is turned on.
      try
      {

        if ( bLogging == false )
          return;

        if ( strFunction == null )
        {
          // Find out who our caller is.
          StackTrace stackTrace = new StackTrace();
          strFunction = stackTrace.GetFrame(2).GetMethod().Name;
          if ( strFunction == "vLog" | strFunction == "vLogMaster" )
          {
            strFunction = stackTrace.GetFrame(3).GetMethod().Name;
            if ( strFunction == "vLog" | strFunction == "vLogMaster" )
            {
              strFunction = stackTrace.GetFrame(4).GetMethod().Name;
              if ( strModule == null )
                strModule = stackTrace.GetFrame(4).GetMethod().Module.Name;
            }
            else
            {
              if ( strModule == null )
                strModule = stackTrace.GetFrame(3).GetMethod().Module.Name;
            }
          }
          else
          {
            if ( strModule == null )
              strModule = stackTrace.GetFrame(2).GetMethod().Module.Name;
          }

        }


        // A filtered-out entry never reaches memory, so it cannot appear in any later flush. The
        // filter is asked once the caller's module and function are known.
        if ( CTraceFilter.bCaptureFilterIncludes(strModule, strFunction, iType) == false )
          return;

        lock ( objLock )
        {
          try
          {
            CLogEntry objLogEntry = new CLogEntry();
            // Thread and timestamp come from the caller, not from the current thread. This lets
            // replayed entries keep their original values.
            objLogEntry.iThread = iThread;
            objLogEntry.dt = dt;
            objLogEntry.strModule = strModule;
            objLogEntry.strFunction = strFunction;
            objLogEntry.strDescription = s1;
            vLogPerDllInstance(objLogEntry);

          }
          catch (Exception e)
          {
            vLastResortLog("vLogMaster", "LogEntry Exception Message:" + e.Message);
            vLastResortLog("vLogMaster", "LogEntry Exception:" + e);
          }
        }

        // These do not really make much sense if the call to vLog adds messages on a background thread.
        if ( bRealTimeLogging == true )
        {
          vLogMasterFlushToDisk();
        }
        else
        {
          if ( t == null )
          {
            hrInit();
          }
        }

      }
      catch (Exception e)
      {
        vLastResortLog("vLogMaster", "Exception Message:" + e.Message);
        vLastResortLog("vLogMaster", "Exception:" + e);
      }
    }

    /*------------------------------------------------------------------------------------*\
      Function        : vLogMilestone()
      Description     : Simplified way to log milestones to the log immediately. Not milestones
                        must be unique regardless of case.
       
                        MOVED TO SEPERATE IMPLEMENTATION:
                        The user can build a CSV of milestones and the associated log locations. This 
                        CSV is stored in the Log location passed into this function. Each log file has
                        it's own Milestone.csv, stored within the log file name stem.
    \*------------------------------------------------------------------------------------*/

    public static void vLogMilestone(string strModule, string strFunction, string strMilestoneName, string strDetails)
    {
      // Milestones bypass bLogging and the capture filter and do not start the flusher. The entry
      // waits for the next flush started by another path.
      lock ( objLock )
      {
        try
        {
          CLogEntry objLogEntry = new CLogEntry();
          objLogEntry.iThread = System.Threading.Thread.CurrentThread.GetHashCode();
          objLogEntry.dt = DateTime.Now;
          // Marks the entry for the per-milestone index written during flush. strMilestoneName
          // becomes the key.
          objLogEntry.bMilestone = true;
          objLogEntry.strMilestoneName = strMilestoneName;
          objLogEntry.strModule = strModule;
          objLogEntry.strFunction = strFunction;
          objLogEntry.strDescription = " Milestone: " + strMilestoneName + " : " + strDetails;
          vLogPerDllInstance(objLogEntry);
        }
        catch (Exception e)
        {
          vLastResortLog("vLogMilestone", "Exception Message:" + e.Message);
          vLastResortLog("vLogMilestone", "Exception:" + e);
        }
      }

    }

    /*------------------------------------------------------------------------------------*\
      Function        : iGetModule()
      Description     :
    \*------------------------------------------------------------------------------------*/

    private static ulong iGetModule()
    {
      try
      {
        // Cached after the first lookup. Every later call reports the same module, so all entries
        // share one key and one log file name.
        if ( mModule == null )
        {
          if ( Assembly.GetEntryAssembly() != null )
          {
            mModule = Assembly.GetEntryAssembly().GetModules()[0];
          }
          else
          {
            // GetEntryAssembly is null when the host is unmanaged. The calling assembly stands in
            // then.
            mModule = Assembly.GetCallingAssembly().GetModules()[0];
          }
        }

        if ( mModule == null )
          return (0);

        IntPtr ip = Marshal.GetHINSTANCE(mModule);
        // The HINSTANCE is the module's load address in the process. It serves as the dInstances
        // key and as part of the file name.
        return ((ulong)ip); // HINSTANCE is used as the assembly base address. 

      }
      catch (Exception e)
      {
        vLastResortLog("iGetModule", "Exception Message:" + e.Message);
        vLastResortLog("iGetModule", "Exception:" + e.Message);
      }

      return (0);
    }

    /*------------------------------------------------------------------------------------*\
      Function        : vLogPerDllInstance()
      Description     : Adds the entry to the in-memory list kept for the current module.
    \*------------------------------------------------------------------------------------*/

    private static void vLogPerDllInstance(CLogEntry objLogEntry)
    {
      // The caller holds objLock. The list for a module is created on its first entry.
      ulong ulModule = iGetModule();
      if ( dInstances.ContainsKey(ulModule) )
      {
        ArrayList a = dInstances[ulModule];
        a.Add(objLogEntry);
      }
      else
      {
        ArrayList a = new ArrayList();
        a.Add(objLogEntry);

        dInstances.Add(ulModule, a);
      }
    }

    /*------------------------------------------------------------------------------------*\
      Function        : vLogMaster()
      Description     : Overload of the master version of vLog that sets thread and current
                        date.
    \*------------------------------------------------------------------------------------*/

    public static void vLogMaster(eType iType, string strModule, string strFunction, string s1)
    {
      if ( bLogging == false )
        return;

      vLogMaster(iType, strModule, strFunction, s1, System.Threading.Thread.CurrentThread.GetHashCode(), DateTime.Now);
    }

    /*------------------------------------------------------------------------------------*\
      Function        : vLogMaster()
      Description     : Overload of the master version of vLog that sets thread and current
                        date.
    \*------------------------------------------------------------------------------------*/

    public static void vLogMaster(int iLoggingLevel, eType iType, string strModule, string strFunction, string s1)
    {
      if ( bLogging == false )
        return;

      if ( iLoggingLevel <= _iLoggingLevel )
      {
        vLogMaster(iType, strModule, strFunction, s1, System.Threading.Thread.CurrentThread.GetHashCode(), DateTime.Now);
      }
    }


    /*------------------------------------------------------------------------------------*\
        Function        : vLastResortLog()
        Description     : Last resort logging. Used of tracing framework is inaccessible
                          or cannot be instantiated.
    \*------------------------------------------------------------------------------------*/

    public static void vLastResortLog(string strFunction, string s1)
    {
      try
      {
        // get path from environment TEMP variable.
        string strPathTemp = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine);
        strFilePathLastRestortLog = strPathTemp + "\\GarvirioError.log";

        string strAppName = strGetAppName();
        string strPid = null;
        using ( Process currentProcess = Process.GetCurrentProcess() )
        {
          // Opens the file per call and appends one tab-separated line: time, app, process id,
          // function, managed thread id, text. Every exception is swallowed because no lower
          // fallback exists.
          strPid = currentProcess.Id.ToString();
        }

        using ( StreamWriter sw = File.AppendText(strFilePathLastRestortLog) )
        {
          sw.WriteLine(DateTime.Now.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss.fffff") + "\t" + strAppName + "\t" + strPid + "\t" + strFunction + "\t" + System.Threading.Thread.CurrentThread.ManagedThreadId + " " + s1);
          sw.Close();
        }
      }
      catch (Exception)
      {
      }
    }


    /*------------------------------------------------------------------------------------*\
      Function        : strGetAppName()
      Description     :
    \*------------------------------------------------------------------------------------*/

    private static string strGetAppName()
    {
      try
      {
        // CGlobal.strPathApplication wins when set. Otherwise the name of the assembly holding
        // this class is used.
        string strAppName = String.IsNullOrWhiteSpace(CGlobal.strPathApplication) ? Assembly.GetExecutingAssembly().GetName().Name : CGlobal.strPathApplication;

        return (strAppName);
      }
      catch
      {
      }

      return ("");
    }

    /*------------------------------------------------------------------------------------*\
        Function        : hrInit()
        Description     : Setups log file paths and anything else that this implementation
                          of the trace framework requires.
    \*------------------------------------------------------------------------------------*/

    // Synchronized, so two threads logging their first entries start one flusher between them.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public static int hrInit()
    {
      int rc = 0;

      try
      {
        string strFunctionName = "hrInit";
        // Idempotent once the thread exists. Returns 0 without starting a second flusher.
        if ( t != null )
        {
          return (0);
        }


        // Cope gracously with the target folder being mssing.
        try
        {
          // Removing the placeholder leaves a file path whose directory is the log folder. A
          // missing folder is created here, so the first append does not fail.
          string strLogFolder = Path.GetDirectoryName(strLogFNameBase.Replace("%Instance%", ""));
          if ( false == System.IO.Directory.Exists(strLogFolder) )
          {
            System.IO.Directory.CreateDirectory(strLogFolder);
          }
        }
        catch (Exception e)
        {
          vLastResortLog(strFunctionName, "Failed to setup folder to contain log files. Exception Message: " + e.Message);
        }

        // Start life (or rather, background thread)...
        try
        {
          ThreadStart ts = new ThreadStart(vLogToDisk_Background);
          t = new Thread(ts);
          // Started once. It loops until bShutDownLogging is set; as a background thread it does
          // not keep the process alive.
          t.IsBackground = true;
          t.Start();
        }
        catch (Exception e)
        {
          vLastResortLog("Trace", strFunctionName + "() Failed to setup for logging. Exception. More informatin: " + e.Message);
          // 501 is returned only when the thread could not be created or started.
          rc = 501; // General error
          return (rc);
        }

        return (rc);

      }
      catch (Exception e)
      {
        vLastResortLog("hrInit", "Exception Message:" + e.Message);
        vLastResortLog("hrInit", "Exception:" + e.Message);
      }

      return (rc);
    }


    /*------------------------------------------------------------------------------------*\
        Function        : vLogToDisk_Background()
        Description     : Flushes the log to disk on a background thread.
    \*------------------------------------------------------------------------------------*/

    public static void vLogToDisk_Background()
    {
      // Flushes first, then sleeps 4000 ms. Entries therefore reach disk up to about 4 seconds
      // after being logged. An exception in one pass is logged and the loop continues.
      while ( true && bShutDownLogging == false )
      {
        try
        {
          vLogMasterFlushToDisk();
          Thread.Sleep(4000);
        }
        catch (Exception e)
        {
          vLastResortLog("vLogToDisk_Background", "Exception Message: " + e.Message);
          vLastResortLog("vLogToDisk_Background", "Exception: " + e);
        }
      }
    }

    /*------------------------------------------------------------------------------------*\
      Function        : vLogMasterFlushToDisk()
      Description     : Flushes log to disk. Using a file filestream is not an option here
                        as a typical issue of this group is inspection of the log whilst
                        the process is running.

                        blindly flush the log to disk, without making a single decision with respect to trace buffers
                        or logging state. That is, we're running on a shared thread.

                        Something to be aware of here is that whilst thread pooling allows us to
                        use a thread over and over, it means that the CurrentThread property cannot
                        be trusted, because the process (e.g: this function) will always be
                        marked as owning the current thread.
    \*------------------------------------------------------------------------------------*/

    public static void vLogMasterFlushToDisk()
    {
      try
      {
        bool bIsNewLogFile = false;
        string strLogEntries = "";
        ArrayList arylFailedToLocations = new ArrayList();
        ArrayList arylExceptionLocations = new ArrayList();
        Hashtable htMilestone = new Hashtable();
        // Only the current module's entries are flushed. Lists under other keys are left
        // untouched.
        ulong ulModule = iGetModule();

        // There is only one log file per host. If there are multiple consumers of this Framework then all of those
        // consumers feed the same log file.
        try
        {
          // Checked before taking objLock. A missing file means a new day or first use, so
          // roll-over actions run once, ahead of the first write to the new name.
          if ( System.IO.File.Exists(strLogFName) == false )
          {
            if ( _vLogRollOver != null )
            {
              _vLogRollOver(strLogFName); // Invoke callback.
            }

            // Signal log roll to trace agent if running
            vUploadLog();

            bIsNewLogFile = true;
          }
        }
        catch (Exception e)
        {
          vLastResortLog("vLogMasterFlushToDisk", "Warning: log roll callback failed. Exception " + e);
        }

        lock ( objLock )
        {

          try
          {
            if ( bIsNewLogFile == true )
            {
              // When realtime logging, then we only have one log file, thus the environment details will never change, thus this is a waste of
              // time (particularly when trying to run the logging framework at the trace level).
              // Entries already buffered are held back, so the new file starts with the environment.
              ArrayList arylBuffered = dInstances.ContainsKey(ulModule) ? new ArrayList(dInstances[ulModule]) : new ArrayList();
              dInstances.Remove(ulModule);
              vLogEnvironment();
              foreach ( CLogEntry objLogEntry in arylBuffered )
                vLogPerDllInstance(objLogEntry);
            }

            if ( dInstances.ContainsKey(ulModule) )
            {
              ArrayList aryl = dInstances[ulModule];

              // Calculate the file offset the new file will start at.
              long lFileOffset = 0;
              if ( System.IO.File.Exists(strLogFName) )
              {
                // The new text is appended at the current end of the file. Each index offset is
                // therefore the file length plus the text already built.
                lFileOffset = new FileInfo(strLogFName).Length;
              }

              StringBuilder sbLogEntries = new StringBuilder();
              foreach ( CLogEntry objLogEntry in aryl )
              {
                if ( objLogEntry.bMilestone == true )
                {
                  if ( htMilestone.ContainsKey(objLogEntry.strMilestoneName) )
                  {
                    ArrayList aryltemp = (ArrayList)htMilestone[objLogEntry.strMilestoneName];
                    // Offset of this entry's first character. Example: file length 1000 with two
                    // earlier entries of 80 and 95 characters places a third at 1175.
                    aryltemp.Add(lFileOffset + sbLogEntries.Length);
                    // The hashtable keys on the exact milestone name. Repeats of one name collect
                    // all their offsets in a single list.
                    htMilestone[objLogEntry.strMilestoneName] = aryltemp;
                  }
                  else
                  {
                    ArrayList aryltemp = new ArrayList();
                    aryltemp.Add(lFileOffset + sbLogEntries.Length);
                    htMilestone.Add(objLogEntry.strMilestoneName, aryltemp);
                  }
                }

                // Case-sensitive substring tests. Any description containing "Failed to" or
                // "Exception" is indexed, including lines the logger writes about itself.
                if ( objLogEntry.strDescription.Contains("Failed to") )
                {
                  try
                  {
                    arylFailedToLocations.Add(lFileOffset + sbLogEntries.Length);
                  }
                  catch (Exception e)
                  {
                    vLastResortLog(objLogEntry.strFunction, objLogEntry.dt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss.fffff") + " " + objLogEntry.iThread + " " + objLogEntry.strModule + "  Failed to write 'Failed to' index stream. " + e.Message);
                  }
                }

                if ( objLogEntry.strDescription.Contains("Exception") )
                {
                  try
                  {
                    arylExceptionLocations.Add(lFileOffset + sbLogEntries.Length);
                  }
                  catch (Exception e)
                  {
                    vLastResortLog(objLogEntry.strFunction, objLogEntry.dt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss.fffff") + " " + objLogEntry.iThread + " " + objLogEntry.strModule + "  Failed to write 'Exception' index stream. " + e.Message);
                  }
                }

                // Line format: local time, thread tag, module, function followed by "()",
                // description.
                sbLogEntries.Append(objLogEntry.dt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss.fffff") + " " + objLogEntry.iThread + " " + objLogEntry.strModule + " " + objLogEntry.strFunction + "() " + objLogEntry.strDescription + System.Environment.NewLine);
                // New line is to support html code viewing, where some reader still ignore <?n> i.e. <br/>
              }

              strLogEntries = sbLogEntries.ToString();
              sbLogEntries = null;

              // The list is cleared while the lock is still held. Entries logged from now on go to
              // the next flush, and these entries are not kept for a retry if the write below
              // fails.
              aryl.Clear();
            }


          }
          catch (Exception e)
          {
            vLastResortLog("vLogMasterFlushToDisk", "Build string. Exception. Message:" + e.Message);
            vLastResortLog("vLogMasterFlushToDisk", "Build string. Exception:" + e);
          }
        }


        // Stream the log to the log file.
        try
        {
          // The file is opened and closed per flush rather than held open, so the log can be read
          // while the process runs.
          using ( StreamWriter sw = File.AppendText(strLogFName) )
          {
            sw.Write(strLogEntries);
          }
        }
        catch (Exception e)
        {
          vLastResortLog("vLogMasterFlushToDisk", "Write to file. Exception. More information:" + e.Message);
        }

        // Write the index streams.
        try
        {
          // The index streams are written only after the text. An offset then points to data
          // already in the file.
          foreach ( long lLogOffset in arylFailedToLocations )
          {
            CNTFSSTream.hrAppendNTFSStream(strLogFName, "FailedTo", lLogOffset);
          }

          foreach ( long lLogOffset in arylExceptionLocations )
          {
            CNTFSSTream.hrAppendNTFSStream(strLogFName, "Exception", lLogOffset);
          }
        }
        catch (Exception e)
        {
          vLastResortLog("vLogMasterFlushToDisk", "Write error index streams. Exception. more information:" + e.Message);
        }


        if ( htMilestone.Count > 0 )
        {
          try
          {
            foreach ( string strMilestoneName in htMilestone.Keys )
            {
              ArrayList aryltemp = (ArrayList)htMilestone[strMilestoneName];
              foreach ( long lLogOffset in aryltemp )
              {
                // Each milestone offset goes to its own stream and to the shared "Milestones"
                // stream.
                CNTFSSTream.hrAppendNTFSStream(strLogFName, "Milestone-" + strMilestoneName, lLogOffset);
                CNTFSSTream.hrAppendNTFSStream(strLogFName, "Milestones", lLogOffset);
              }
            }
          }
          catch (Exception e)
          {
            vLastResortLog("vLogMasterFlushToDisk", "Write milestone index streams. Exception Message:" + e.Message);
            vLastResortLog("vLogMasterFlushToDisk", "Write milestone index streams. Exception:" + e);
          }
        }
      }
      catch (Exception e)
      {
        vLastResortLog("vLogMasterFlushToDisk", "Exception Message:" + e.Message);
        vLastResortLog("vLogMasterFlushToDisk", "Exception:" + e);
      }
    }

    /*------------------------------------------------------------------------------------*\
      Function        : vLogEnvironment()
      Description     : Logs the environment from which the host process is running.
                        Something to be aware of is that for some reason (for example if
                        there are no events passing the trace filters) this function may not be called.
    \*------------------------------------------------------------------------------------*/
    #region Log Environment
    public static int iInstanceLogEnvironment = 0;
    private static void vLogMachineJoinDetails()
    {
      try
      {
        // The join state starts as Unknown so that a call which does not set it logs the "unknown"
        // line.
        CWin32.NetJoinStatus st = CWin32.NetJoinStatus.NetSetupUnknownStatus;
        IntPtr ptrName = IntPtr.Zero;
        int rc = CWin32.NetGetJoinInformation(null, out ptrName, out st);
        if ( rc == 0 )
        {
          String machineName = "";
          if ( ptrName != IntPtr.Zero )
            machineName = Marshal.PtrToStringUni(ptrName);

          if ( st == CWin32.NetJoinStatus.NetSetupDomainName )
            vLog("CTrace::vLogMachineJoinDetails() Machine is joined to a domain. Domain: " + machineName);
          else if ( st == CWin32.NetJoinStatus.NetSetupWorkgroupName )
            vLog("CTrace::vLogMachineJoinDetails() Machine is in a WORKGROUP. Workgroup: " + machineName);
          else if ( st == CWin32.NetJoinStatus.NetSetupUnjoined )
            vLog("CTrace::vLogMachineJoinDetails() Machine not joined to domain/workgroup.");
          else
            vLog("CTrace::vLogMachineJoinDetails() Machine domain/workgroup status is unknown.");

        }
        else
        {
          vLog("CTrace::vLogMachineJoinDetails() Failed to get Machine's Domain Join Details.");
        }

        // The name buffer is freed whenever a pointer came back, whatever the return code was.
        if ( ptrName != IntPtr.Zero )
        {
          CWin32.NetApiBufferFree(ptrName);
        }

      }
      catch (Exception)
      {
        vLog("CTrace::vLogMachineJoinDetails()  Failed to get Domain Join Info.");
      }
    }
    public static void vLogEnvironment()
    {
      int iPid = -1;

      try
      {
        // Reason for private instance member is to mitigate two threads
        // flooding the log with log environment information.
        int i = System.Threading.Interlocked.Increment(ref iInstanceLogEnvironment);
        // The finally below undoes the increment, also for this early return.
        if ( i > 1 )
        {
          return;
        }

        string strOSVersion = System.Environment.OSVersion.ToString();
        // Rewrites only the XP and Server 2003 version prefixes. Other versions pass through
        // unchanged.
        strOSVersion = strOSVersion.Replace("Microsoft Windows NT 5.1.", "Microsoft Windows XP");
        strOSVersion = strOSVersion.Replace("Microsoft Windows NT 5.2.", "Microsoft Server 2003");

        Assembly objAssembly = Assembly.GetEntryAssembly();
        // Throws when there is no entry assembly. The outer catch then logs the exception and the
        // rest of the block is skipped.
        vLog("()                  Location: " + objAssembly.Location.ToString());
        vLog("()                   Version: " + objAssembly.GetName().Version.ToString());
        vLog("()      .Net Runtime Version: " + objAssembly.ImageRuntimeVersion.ToString());

        try
        {
          Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
          iPid = currentProcess.Id;
          Int32 sessionId = currentProcess.SessionId;
          vLog("()                Process ID: " + iPid);
          vLog("()                Session ID: " + sessionId);


          //What follows is a hack inorder to give slightly more context to the process id
          String query = "root\\CIMV2";
          // WMI lookup of a service hosted by this process id. Only the first match is used, and
          // no match means no service lines are logged.
          String whereClause = @"SELECT DisplayName FROM Win32_Service WHERE ProcessId = " + iPid;
          ManagementObjectSearcher searcher = new ManagementObjectSearcher(query, whereClause);
          String serviceName = null;
          foreach ( ManagementObject svc in searcher.Get() )
          {
            serviceName = svc["DisplayName"].ToString();
            break;
          }

          if ( serviceName != null )
          {
            vLog("()Running as aWindows Service: true");
            vLog("()       Windows Service Name: " + serviceName);
          }
        }
        catch (Exception e)
        {
          // Failures in the process and service part are logged, and the rest of the environment
          // block still runs.
          vLogException(e);
        }

        vLog("() System ");
        vLog("()                OSVersion: " + strOSVersion);
        vLog("()       Friendly OSVersion: " + strFriendlyOsVersion());
        vLog("()           Processor Count: " + System.Environment.ProcessorCount);
        vLog("()              Machine Name: " + System.Environment.MachineName);

        string strHost = System.Net.Dns.GetHostName();
        string strDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
        // A blank domain gives a trailing dot, as in "HOST.".
        string strHostFQDN = strHost + "." + strDomain;
        vLog("()                 Host FQDN: " + strHostFQDN);
        vLogMachineJoinDetails();

        vLog("()        User's Domain Name: " + Environment.UserDomainName);
        vLog("()               User's Name: " + Environment.UserName);
        vLog("()               LogonServer: " + Environment.GetEnvironmentVariable("LOGONSERVER"));
        vLog("()               System Path: " + Environment.GetEnvironmentVariable("windir"));
        vLog("()       User 'TMP' Variable: " + Environment.GetEnvironmentVariable("TMP", EnvironmentVariableTarget.User));
        vLog("()      'Program Files' Path: " + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        vLog("()   'Application Data' Path: " + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        vLog("()   Machine 'TEMP' Variable: " + Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine));
        vLog("()    Machine 'TMP' Variable: " + Environment.GetEnvironmentVariable("TMP", EnvironmentVariableTarget.Machine));
        vLog("()      User 'TEMP' Variable: " + Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.User));
        vLog("()       User 'TMP' Variable: " + Environment.GetEnvironmentVariable("TMP", EnvironmentVariableTarget.User));
        vLog("()   Num Workstation Screens: " + Screen.AllScreens.Length);
        vLog("() Volumes (Disk Drives)");

        foreach ( String driveString in Environment.GetLogicalDrives() )
        {
          vLog("()            Logical Disk: " + driveString);
          DriveInfo drive = new DriveInfo(driveString);
          vLog("()               Disk Type: " + drive.DriveType);
          if ( drive.DriveType == DriveType.Fixed )
          {
            // Size, free space and label are read only for fixed disks that are ready, because
            // DriveInfo throws on a drive that is not ready.
            if ( drive.IsReady )
            {

              vLog("()  Disk Size (bytes) . . : " + drive.TotalSize);
              vLog("()  Disk Freespace (bytes): " + drive.AvailableFreeSpace);
              vLog("()  Disk Label  . . . . . : " + drive.VolumeLabel);
            }

          }

        }

        vLog("()                Is Offline: " + CGlobal.IsOffline);

        // Codes 1 and values above 13 match no case and log nothing.
        switch ( CGlobal.iLogonType )
        {
          case 0: vLog("()  Logon Type  . . . . . : System Account"); break;
          case 2: vLog("()  Logon Type  . . . . . : Interactive"); break;
          case 3: vLog("()  Logon Type  . . . . . : Network"); break;
          case 4: vLog("()  Logon Type  . . . . . : Batch"); break;
          case 5: vLog("()  Logon Type  . . . . . : Service"); break;

          case 6: vLog("()  Logon Type  . . . . . : Proxy"); break;
          case 7: vLog("()  Logon Type  . . . . . : Unlocked"); break;
          case 8: vLog("()  Logon Type  . . . . . : Network Cleartext"); break;
          case 9: vLog("()  Logon Type  . . . . . : New Credentials"); break;
          case 10: vLog("()  Logon Type  . . . . . : RemoteInteractive"); break;
          case 11: vLog("()  Logon Type  . . . . . : CachedInteractive"); break;
          case 12: vLog("()  Logon Type  . . . . . : CachedRemoteInteractive"); break;
          case 13: vLog("()  Logon Type  . . . . . : CachedUnlocked"); break;

        }
      }
      catch (Exception e)
      {
        vLog("CTrace::vLogEnvironment() Exception: " + e);
      }
      finally
      {
        System.Threading.Interlocked.Decrement(ref iInstanceLogEnvironment);
      }
    }
    #endregion Log Environment

    #region Logging Levels

    /*------------------------------------------------------------------------------------*\
       Function        : strFriendlyOsVersion()
       Description     : A 'friendly' readable string of the OS version.
   \*------------------------------------------------------------------------------------*/

    public static string strFriendlyOsVersion()
    {
      try
      {
        string result = string.Empty;
        ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
        foreach ( ManagementObject os in searcher.Get() )
        {
          result = os["Caption"].ToString();
          break;
        }

        return result;
      }
      catch (Exception)
      {
        // Consume
      }

      return string.Empty;
    }

    /*------------------------------------------------------------------------------------*\
      Function        : vGetLoggingLevel()
      Description     : Retrieves the the current logging level.
    \*------------------------------------------------------------------------------------*/

    public static void vGetLoggingLevelSetting()
    {
      try
      {
        // 5 is the default when no stored setting exists. A value of 0 turns off the bLogging
        // gate.
        _iLoggingLevel = CDynamic.iGet("LoggingLevel", 5);
        if ( _iLoggingLevel == 0 )
          bLogging = false;
        else
          bLogging = true;
      }
      catch (Exception e)
      {
        vLog("CTrace::vGetLoggingLevelSetting() Exception: " + e);
      }
    }

    /*------------------------------------------------------------------------------------*\
      Function        : vSetLoggingLevel()
      Description     : Sets the logging level.
    \*------------------------------------------------------------------------------------*/

    public static void vSetLoggingLevelSetting(int i)
    {
      try
      {
        if ( _iLoggingLevel != i )
        {
          // Logged before the new level is applied, so the change line is written under the old
          // state.
          vLog("CTrace::vSetLoggingLevelSetting() Log Level Changed: " + i);
        }

        _iLoggingLevel = i;
        if ( _iLoggingLevel == 0 )
          bLogging = false;
        else
          bLogging = true;

        // The level is persisted, so vGetLoggingLevelSetting restores it in a later run.
        CDynamic.Set("LoggingLevel", i.ToString());
      }
      catch (Exception e)
      {
        vLog("CTrace::vSetLoggingLevelSetting() Exception: " + e);
      }
    }
    #endregion Logging Levels

    #region Environment changes

    /*------------------------------------------------------------------------------------*\
      Function        : vLogUploadAgent()
      Description     : Long running function that uploads the log to a server, if that
                        server url is specified.

                        Upload is attempted first so that we can minimise the time between
                        service restarts.
    \*------------------------------------------------------------------------------------*/

    public static void vLogUploadAgent()
    {
      try
      {
        // Uploads first and only then waits. WaitOne returns early when the shutdown event is set,
        // so the loop checks bShutdown without waiting out the full period.
        while ( CGlobal.bShutdown == false )
        {
          vUploadLog();
          CGlobal.evtShutdown.WaitOne(iLogUploadPollPeriod);
        }
      }
      catch (Exception e)
      {
        vLog("CTrace::vLogUploadAgent() Exception: " + e);
      }
    }

    /*------------------------------------------------------------------------------------*\
      Function        : vUploadLog()
      Description     : Use WebDAV to PUT the log file to the server. If a log already exists
                        under that name then it is replaced.
    \*------------------------------------------------------------------------------------*/

    public static void vUploadLog()
    {
      // The warning below flushes in real-time mode, and a flush that finds no file uploads
      // again: that call on the same thread returns here.
      if ( Monitor.IsEntered(objLockLogUpload) )
        return;

      lock(objLockLogUpload)
      {
        try
        {
          // With no folder configured nothing is deleted or sent.
          if ( strUrlLogFolder == null )
          {
            return;
          }

          // Log file is missing ?!?! Log does not roll over,
          if ( System.IO.File.Exists(strLogFName) == false )
          {
            vLog(5, "CTrace::vUploadLog() Warning: Log file missing. FileName:  " + strLogFName);
            return;
          }

          // The target is "<folder>/<machine>-<log file name>". The machine prefix keeps uploads
          // from different hosts apart in a shared folder.
          string strUrl = strUrlLogFolder + "/" + System.Environment.MachineName + "-" + Path.GetFileName(strLogFName);
          // The old copy is deleted before the PUT, so the server holds the whole current file
          // rather than a merge.
          CWebRequest.vDeleteFile(strUrl);

          byte[] bFileContentLocalCaptureLog = null;
          lock(objLock)
          {
            // Reads the whole file into memory under objLock, serialising with buffer work. Memory
            // use grows with the size of the day's log.
            bFileContentLocalCaptureLog = System.IO.File.ReadAllBytes(strLogFName);
          }

          // 15000 is passed as the request timeout.
          CWebRequest.vPut(strUrl, bFileContentLocalCaptureLog, null, 15000, null);
        }
        catch (Exception e)
        {
          vLog("CTrace::vUploadLog() Exception " + e);
        }
      }
    }

    public static CTraceExitEvent objTraceExitEvent = new CTraceExitEvent();
    #endregion Retry Support
  }
}
