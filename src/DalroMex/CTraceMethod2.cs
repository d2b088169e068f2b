/*
 * Traces one method call per instance to a tab-separated log file. The constructor reads the
 * caller's stack frame by reflection to fill in method, module, assembly and declaring-type names,
 * then writes an Entry line and one Arg line per argument, with each argument serialized to XML.
 * Dispose removes the tracer from a static table of live tracers and writes Exit. Methods can be
 * excluded by Guid before they are constructed. The log path is built on the first write, cached
 * per instance, and its folder and file are given Everyone access. Errors inside the tracer go to
 * a fallback log under the machine TEMP folder.
 */
using DalroMex;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace DalroMex
{
    public class CTraceMethod2 : IDisposable
    {
        #region Instance Fields
        /// <summary>
        /// Used only to take a hash code for the log lines; null gives 0.
        /// </summary>
        private object _oInstance = null;
        object[] args = null;
        private Guid _id = new Guid();
        private string _strAssemblyName = null;
        private string _strModuleName = null;
        private string _strMethodName = null;
        private ulong _iModuleInstance = 0;
        private int _iMethodInstance = 0;
        private string _strDeclaringType = null;
        private string[] _aStrArgName = null;
        private object[] arg = null;
        private bool bExclude = false;
        private bool bExcludeMethodExceptions = false;
        private int _iProcessId = 0;
        private int _iThreadId = 0;
        private int _iInstanceHashCode = 0;
        private int _iWinStationId = 0;
        /// <summary>
        /// Key of this tracer in dctStack, kept so Dispose removes the same entry vInit added.
        /// </summary>
        private int _iHashCodeStackFrame = 0;
        public enum eLogFolder
        {
            MyDocuments,
            CommonProgramData
        }
        /// <summary>
        /// The path is fixed on the first write, which happens inside the constructor's Entry line,
        /// so changing this afterwards has no effect unless strFilePath is also set back to null.
        /// </summary>
        public eLogFolder _LogFolder = eLogFolder.CommonProgramData;
        /// <summary>
        /// Cached log path; assigning a non-null value redirects every later line from this
        /// instance.
        /// </summary>
        public string strFilePath = null;
        #endregion
        #region Constructor
        /// <summary>
        /// Dispose writes the matching Exit line, so the object's lifetime should span the traced
        /// method's body.
        /// </summary>
        public CTraceMethod2(object objInstance, Guid id, string[] aStrArgName, object[] arg, string strAssemblyName = null, string strModuleName = null, string strMethodName = null)

        {
            // Taken here rather than in vInit so that frame 0 is this constructor and frame 1 is
            // the traced method; building it one call deeper would shift the frame vInit reads.
            StackTrace objStackTrace = new StackTrace();
            vInit(objStackTrace, objInstance, id, aStrArgName, arg, strAssemblyName, strModuleName, strMethodName);
        }
        public CTraceMethod2(Guid id, string[] aStrArgName, object[] arg, string strAssemblyName = null, string strModuleName = null, string strMethodName = null)

        {
            StackTrace objStackTrace = new StackTrace();
            // Variant with no instance, so the instance hash in every line is 0.
            vInit(objStackTrace, null, id, aStrArgName, arg, strAssemblyName, strModuleName, strMethodName);
        }
        // Shared by the threads that trace; an entry goes when its method's Dispose runs.
        private static ConcurrentDictionary<int, CTraceMethod2> dctStack = new ConcurrentDictionary<int, CTraceMethod2>();
        #endregion
        #region Dispose
        public void Dispose()
        {
            // Excluded tracers were never added to dctStack and write nothing, so they also write
            // no Exit line.
            if (bExclude)
                return;
            CTraceMethod2 o;
            dctStack.TryRemove(_iHashCodeStackFrame, out o);
            vLog("Exit");
        }
        /// <summary>
        /// One lock for all instances, so lines written by different threads in this process are
        /// not interleaved within the file.
        /// </summary>
        public static object objLock = new object();
        ~CTraceMethod2()
        {
        }
        public void vLog(string strDesc, string strLogFilePath = null)
        {
            // Resolving the path before taking the lock means strGetFilePath's own header write
            // can take the lock without nesting.
            if (strLogFilePath == null)
                strLogFilePath = strGetFilePath();
            lock (objLock)
            {
                // Fields are thread id, instance hash, trace id, declaring type, method name,
                // method hash and the caller's text; for example, vLogInfo("ready") puts
                // "Info\tready" in the last field.
                string s = string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}",
                   _iThreadId,
                   _iInstanceHashCode,
                   _id.ToString(),
                   _strDeclaringType,
                   _strMethodName,
                   _iMethodInstance,
                   strDesc
                   );
                // The second field is the character count of s, which lets a reader check that the
                // line is complete. Write failures are not caught here: vInit and vLogExeception
                // catch them, while Dispose, lv and vLogInfo pass them to their caller.
                string s2 = DateTime.Now.ToString("yyMMdd HH:mm:ss.fffff") + "\t" + s.Length + "\t" + s + Environment.NewLine;
                File.AppendAllText(strLogFilePath, s2);
            }
        }
        #endregion
        public void lv(Guid guidOperationId, string strVariableName, object objVariable)
        {
            if (bExclude)
                return;
            // The value goes through string.Format, so it is written with its ToString and null
            // becomes an empty field.
            string s = string.Format("Var\t{0}\t{1}\t{2}", guidOperationId, strVariableName, objVariable);
            vLog(s);
        }
        public void vLogVariable(string strName, string strValue)
        {
            lv(new Guid(), strName, strValue);
        }
        public void vLogInfo(string strDescription)
        {
            if (bExclude)
                return;
            string s = string.Format("Info\t{0}", strDescription);
            vLog(s);
        }
        /// <summary>
        /// Written by FilterAddMethodExclusion and read only in vInit, so an exclusion affects
        /// tracers created after it is added.
        /// </summary>
        private static HashSet<Guid> hsExcludeMethod = new HashSet<Guid>();
        private static HashSet<Guid> hsExcludeMethodExceptions = new HashSet<Guid>();
        /// <summary>
        /// Adds id to the exclusion set and, when asked, also to the set that stops exception
        /// lines; repeated calls with the same id change nothing.
        /// </summary>
        public static void FilterAddMethodExclusion(Guid id, bool bExcludeExceptions = false)
        {
            if (!hsExcludeMethod.Contains(id))
                hsExcludeMethod.Add(id);
            if (bExcludeExceptions)
            {
                if (hsExcludeMethodExceptions.Contains(id))
                    return;
                hsExcludeMethodExceptions.Add(id);
            }
        }
        /// <summary>
        /// Cached across all instances; a caller may assign it first to choose which module's
        /// handle appears in the log.
        /// </summary>
        public static Module _objModule;
        private ulong iGetModule()
        {
            try
            {
                if (_objModule == null)
                {
                    // Falls back to the calling assembly when there is no managed entry assembly.
                    if (Assembly.GetEntryAssembly() != null)
                        _objModule = Assembly.GetEntryAssembly().GetModules()[0];
                    else
                        _objModule = Assembly.GetCallingAssembly().GetModules()[0];
                }
                if (_objModule == null)
                    return 0;
                IntPtr p = Marshal.GetHINSTANCE(_objModule);
                // Goes through long so a pointer with its high bit set keeps its bits as a large
                // unsigned number instead of failing the conversion.
                ulong i = (ulong)(long)p;
                return i;
            }
            catch (Exception ex)
            {
                vLastResortLogging("Exception Message:" + ex.Message, "iGetModule");
                vLastResortLogging("Exception:" + ex.Message, "iGetModule");
            }
            return 0;
        }
        #region Private Methods
        private void vInit(StackTrace objStackTrace, object oInstance, Guid id, string[] aStrArgName, object[] arg, string strAssemblyName = null, string strModuleName = null, string strMethodName = null)
        {
            try
            {
                _oInstance = oInstance;
                _id = id;
                _strModuleName = strModuleName;
                _strMethodName = strMethodName;
                // Read before the exclusion check, so even a fully excluded tracer carries its
                // exception setting.
                bExcludeMethodExceptions = hsExcludeMethodExceptions.Contains(id);
                if (hsExcludeMethod.Contains(id))
                {
                    bExclude = true;
                    return;
                }
                // Runs also when every name is passed: the ids and the declaring type come from here,
                // and only the names that were not passed are filled in.
                {
                    // Frame 1 is the method that called the constructor, because the trace was
                    // taken inside the constructor.
                    StackFrame thisStackFrame = objStackTrace.GetFrame(1);
                    int iHashCodeStackFrame = thisStackFrame.GetHashCode();
                    _iHashCodeStackFrame = iHashCodeStackFrame;
                    // TryAdd keeps any entry already stored under the same hash and does not
                    // overwrite it.
                    dctStack.TryAdd(iHashCodeStackFrame, this);
                    // A tracer found under this key passes on its process, session, thread and
                    // module values, which saves querying the process again.
                    int iHashCodeParentStack = objStackTrace.GetHashCode();
                    CTraceMethod2 oParent;
                    if (dctStack.TryGetValue(iHashCodeParentStack, out oParent))
                    {
                        _iProcessId = oParent._iProcessId;
                        _iWinStationId = oParent._iWinStationId;
                        _iThreadId = oParent._iThreadId;
                        _iModuleInstance = oParent._iModuleInstance;
                    }
                    else
                    {
                        // The Process object is disposed as soon as its id and session id have
                        // been read.
                        using (Process proc = Process.GetCurrentProcess())
                        {
                            _iProcessId = proc.Id;
                            _iWinStationId = proc.SessionId;
                        }
                        _iThreadId = Thread.CurrentThread.ManagedThreadId;
                        _iInstanceHashCode = _oInstance == null ? 0 : _oInstance.GetHashCode();
                        _iModuleInstance = iGetModule();
                    }
                    MethodBase thisMethodBase = null;
                    thisMethodBase = thisStackFrame.GetMethod();

                    // Names passed by the caller win, and reflection fills only the ones left
                    // null; the declaring type always comes from reflection.
                    if (strMethodName == null)
                        strMethodName = thisMethodBase.Name;
                    _strMethodName = strMethodName;
                    _iMethodInstance = thisMethodBase.GetHashCode();
                    Module thisModule = thisMethodBase.Module;
                    if (strModuleName == null)
                        strModuleName = thisModule.Name;
                    _strModuleName = strModuleName;
                    Assembly thisAssembly = thisMethodBase.Module.Assembly;
                    if (strAssemblyName == null)
                        strAssemblyName = thisAssembly.GetName().Name;
                    _strAssemblyName = strAssemblyName;
                    Type thisType = thisMethodBase.DeclaringType;
                    _strDeclaringType = thisType.FullName;
                    Debug.Print("This Stack HashCode {0} has Parent {1} {2}", iHashCodeStackFrame, iHashCodeParentStack, _strMethodName);
                }
                // For example, process 4100 in session 1 writes "Entry\t4100\t1\t<method
                // hash>\t<module handle>" as the description.
                string s_ = string.Format("Entry\t{0}\t{1}\t{2}\t{3}", _iProcessId, _iWinStationId, _iMethodInstance, _iModuleInstance);
                vLog(s_);
                int i = 0;
                // Names are matched to arguments by position, so aStrArgName needs at least
                // arg.Length entries. A null arg array throws after the Entry line, and the
                // exception goes to the fallback log.
                for (int j = 0; j < arg.Length; j++)
                {
                    i = j + 1;
                    string strArgName = aStrArgName[j];
                    // An int argument 5 named "count" serializes to "<int>5</int>", which is 12
                    // characters long, so the line is "Arg\t1\tcount\t12\t<int>5</int>".
                    string strPara = SerializeObject(arg[j]);
                    int length = strPara.Length;
                    string s = string.Format("Arg\t{0}\t{1}\t{2}\t{3}", i, strArgName, length, strPara);
                    vLog(s);
                }
            }
            catch (Exception ex)
            {
                vLastResortLogging("Exception: " + ex.Message, "vInit");
            }
        }
        public void vLogExeception(Exception ex)
        {
            try
            {
                // Only this flag is checked, so a method that is excluded without its exceptions
                // still writes exception lines.
                if (bExcludeMethodExceptions)
                    return;
                int iExceptionHashCode = ex.GetHashCode();
                string strMessage = ex.Message;
                string typeName = ex.GetType().Name;
                string s = string.Format("Exception\t{0}\t{1}\t{2}", iExceptionHashCode, typeName, strMessage);
                vLog(s);
                if (ex.InnerException != null)
                {
                    Exception exInner = ex.InnerException;
                    int iExceptionHashCodeInner = exInner.GetHashCode();
                    string strMessageInner = exInner.Message;
                    string typeNameInner = exInner.GetType().Name;
                    // Only the first inner exception is written, and it is tied to its outer
                    // exception by the outer hash code.
                    string sInner = string.Format("Exception Inner\t{0}\t{1}\t{2}\t{3}", iExceptionHashCode, iExceptionHashCodeInner, typeNameInner, strMessageInner);
                    vLog(sInner);
                }
                string strPara = SerializeObject(ex);
                string x = SerializeObject(ex);
            }
            catch (Exception exCatch)
            {
                vLastResortLogging("Exception: " + exCatch.Message, "vLogExeception");
            }
        }
        public string SerializeObject(object toSerialize)
        {
            try
            {
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                // An empty prefix-to-namespace mapping keeps the serializer from adding namespace
                // declarations to the root element.
                ns.Add("", "");
                using (StringWriter textWriter = new StringWriter())
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.OmitXmlDeclaration = true;
                    using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, settings))
                    {
                        XmlSerializer xmlSerializer = new XmlSerializer(toSerialize.GetType());
                        xmlSerializer.Serialize(xmlWriter, toSerialize, ns);
                        // Flushing pushes buffered output into the StringWriter before it is read.
                        xmlWriter.Flush();
                        return textWriter.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                vLastResortLogging("CTraceMethod::SerializeObject() Exception: " + ex.Message);
                // A null value fails at GetType and is written as an empty string; types the
                // serializer rejects are written with ToString.
                return Convert.ToString(toSerialize);
            }
        }
        #endregion
        #region Static Functions
        private static string strGetAppName()
        {
            try
            {
                // Uses the configured application name when it is not blank, otherwise the name of
                // this assembly; returns an empty string on any error.
                string strAppName = string.IsNullOrWhiteSpace(CGlobal.strPathApplication) ? Assembly.GetExecutingAssembly().GetName().Name : CGlobal.strPathApplication;
                return strAppName;
            }
            catch { }
            return "";
        }
        #endregion

        #region Log Error Last Resort
        private void vLastResortLogging(string s1, string strFunction = "")
        {
            try
            {
                // Uses the machine-level TEMP variable rather than the current user's, so every
                // process writes to the same folder.
                string s = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine);
                string strFilePath = s + "\\GarvirioError.log";
                string strAppName = strGetAppName();
                string strProcessId = null;
                using (Process proc = Process.GetCurrentProcess())
                {
                    strProcessId = proc.Id.ToString();
                }
                using (StreamWriter w = File.AppendText(strFilePath))
                {
                    w.WriteLine(DateTime.Now.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss.fffff") + "\t" + strAppName + "\t" + strProcessId + "\tCTraceMethod2::" + strFunction + "\t" + Thread.CurrentThread.ManagedThreadId + " " + s1);
                    w.Close();
                }
            }
            catch (Exception ex)
            {
                // This is the last fallback: any failure here goes only to the debug output and is
                // never thrown.
                Debug.Print("CTraceMethod2::vLastResortLogging() Exception: " + ex.Message);
            }
        }
        #endregion LogError Last Resort
        #region LogFolder
        public static void SetupFolderEveryonePermission(string strPath)
        {
            try
            {
                DirectoryInfo info = new DirectoryInfo(strPath);
                DirectorySecurity ds = info.GetAccessControl();
                // Only explicit rules are read, not inherited ones, and identities are translated
                // to account names.
                AuthorizationRuleCollection rules = ds.GetAccessRules(true, false, typeof(NTAccount));
                bool bAccessRuleEveryoneFound = false;
                foreach (FileSystemAccessRule rule in rules)
                {
                    CTrace.vLog(5, "CTraceMethod2::SetupFolderEveryonePermission() " + rule.IdentityReference.Value);
                    // Everyone is matched by account name or by the world SID.
                    if (rule.IdentityReference.Value.ToString() == "Everyone"
                        || rule.IdentityReference == new SecurityIdentifier(WellKnownSidType.WorldSid, null))
                    {
                        bAccessRuleEveryoneFound = true;
                        // An existing Everyone rule is never changed; if it is anything other than
                        // plain Write with no inheritance, a warning is logged.
                        if (rule.FileSystemRights != FileSystemRights.Write
                            || rule.InheritanceFlags != InheritanceFlags.None)
                            CTrace.vLog("CTraceMethod2::SetupFolderEveryonePermission() Warning: EVERYONE permission is not set to WRITE.");
                    }
                }
                if (!bAccessRuleEveryoneFound)
                {
                    CTrace.vLog(5, "CTraceMethod2::SetupFolderEveryonePermission()  About to set WRITE permission for EVERYONE.");
                    // Grants Write to the world SID on this folder only, with no inheritance to
                    // the files in it.
                    FileSystemAccessRule accessRule2 = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.Write, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow);
                    ds.AddAccessRule(accessRule2);
                    info.SetAccessControl(ds);
                    CTrace.vLog(5, "CTraceMethod2::SetupFolderEveryonePermission() Set WRITE permission for EVERYONE - done.");

                }
            }
            catch (Exception ex)
            {
                CTrace.vLog("CTraceMethod2::SetupFolderEveryonePermission() Path: '" + strPath + "' Exception " + ex);
            }
        }
        public static void SetupFileEveryonePermission(string strFilePath)
        {
            try
            {
                FileInfo info = new FileInfo(strFilePath);
                FileSecurity ds = info.GetAccessControl();
                AuthorizationRuleCollection rules = ds.GetAccessRules(true, false, typeof(NTAccount));
                bool bAccessRuleEveryoneFound = false;
                foreach (FileSystemAccessRule rule in rules)
                {
                    CTrace.vLog(5, "CTraceMethod2::SetupEveryonePermission() " + rule.IdentityReference.Value);
                    if (rule.IdentityReference.Value.ToString() == "Everyone"
                        || rule.IdentityReference == new SecurityIdentifier(WellKnownSidType.WorldSid, null))
                    {
                        bAccessRuleEveryoneFound = true;
                        // Same check as for folders, but the expected right is AppendData.
                        if (rule.FileSystemRights != FileSystemRights.AppendData
                            || rule.InheritanceFlags != InheritanceFlags.None)
                            CTrace.vLog("CTraceMethod2::SetupEveryonePermission() Warning: EVERYONE permission is not set to APPEND.");
                    }
                }
                if (!bAccessRuleEveryoneFound)
                {
                    CTrace.vLog(5, "CTraceMethod2::SetupEveryonePermission()  About to set APPEND permission for EVERYONE.");
                    // Appending is all the added rule grants, which is the only access vLog needs
                    // when writing with File.AppendAllText.
                    FileSystemAccessRule accessRule2 = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.AppendData, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow);
                    ds.AddAccessRule(accessRule2);
                    info.SetAccessControl(ds);
                    CTrace.vLog(5, "CTraceMethod2::SetupEveryonePermission() Set APPEND permission for EVERYONE - done.");
                }
            }
            catch (Exception ex)
            {
                CTrace.vLog("CTraceMethod2::SetupEveryonePermission() Path: '" + strFilePath + "' Exception " + ex);
            }
        }
        private string strGetFilePath()
        {
            try
            {
                // Once built, the path is reused for the instance's lifetime, so the date in the
                // name is the date of its first write.
                if (strFilePath != null)
                    return strFilePath;
                // The name is made from the application name, the date, the process id and the
                // module handle; the default branch runs only when _LogFolder holds a value
                // outside the enum.
                switch (_LogFolder)
                {
                    case eLogFolder.MyDocuments:
                        {
                            strFilePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\" + CGlobal.strPathApplication + @"\Logging\" + @"GARVIRIO-" + CGlobal.strPathApplication + "-" + DateTime.Now.ToString("yyMMdd") + "-" + _iProcessId + "-" + _iModuleInstance + ".log";
                            break;
                        }
                    case eLogFolder.CommonProgramData:
                        {
                            strFilePath = string.Format(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + CGlobal.strPathCompany + @"\" + CGlobal.strPathApplication + @"\Log\GARVIRIO - " + CGlobal.strPathApplication + "-" + DateTime.Now.ToString("yyMMdd")) + _iProcessId + "-" + _iModuleInstance + "-" + ".log";
                            break;
                        }
                    default:
                        {
                            string strTempEnv = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine);
                            strFilePath = strTempEnv + @"\" + @"GARVIRIO-" + CGlobal.strPathApplication + DateTime.Now.ToString("yyMMdd") + _iProcessId + "-" + _iModuleInstance + ".log";
                            break;
                        }
                }
                string strDir = Path.GetDirectoryName(strFilePath);
                // Folder permissions are set only when this call creates the folder; existing
                // folders are left as they are.
                if (!Directory.Exists(strDir))
                {
                    Directory.CreateDirectory(strDir);
                    SetupFolderEveryonePermission(strDir);
                    SetupFolderEveryonePermission(strDir);
                }
                if (!File.Exists(strFilePath))
                {
                    // A new file gets a header line before its permission is set; the path is
                    // passed explicitly so vLog does not call back into this method.
                    vLog("Log Type: {3A8464D9-F863-49BE-B383-85FE2886B884}", strFilePath);
                    SetupFileEveryonePermission(strFilePath);
                }
                return strFilePath;
            }
            catch (Exception ex)
            {
                vLastResortLogging("Exception: " + ex.Message, "strGetFilePath");
            }
            // Returned after a failure has been written to the fallback log.
            return null;
        }
        #endregion LogFolder


    }
}
