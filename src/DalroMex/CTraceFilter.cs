/*
 * Decides whether a trace entry is captured, using static settings that every caller shares.
 * hrRegisterNewCaptureFilter loads the settings from an XML document, and
 * hrSetDefaultCaptureFilter loads a built-in preset chosen by application name. Each of them
 * replaces the module table, and bCaptureFilterIncludes reads it on every check. An entry passes
 * on the include-all flag, on the flag for its type (exception, failure or warning), or on its
 * module's function lists, checked in that order.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Security;
using System.Xml;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.XPath;

using iThreadID = System.Int64;
using Microsoft.Win32;
using System.Runtime.InteropServices.ComTypes;

namespace DalroMex
{
    #region CTraceFilterSettings

    // Stream Capture Filter...
    class CTraceFilterSettings
    {
        /// <summary>
        /// When true, every function of the module passes except those in lFunctionsExcluded. When
        /// false, only functions in lFunctionsIncluded pass, and if that list is null the
        /// description filters keyed by function name are consulted instead.
        /// </summary>
        public bool bDefaultInclude = false;
        public List<String> lFunctionsIncluded = null;
        public List<String> lFunctionsExcluded = null;
        public Dictionary<String, String[]> lDescriptionFilters = null;
    }

    #endregion

    public static class CTraceFilter
    {
        public static XmlDocument strCaptureFilter = null;

        /// <summary>
        /// Maps a module name to its settings. While it is null, only the global flags decide.
        /// </summary>
        private static Dictionary<String, CTraceFilterSettings> lModulesIncluded = null;
        private static Dictionary<string, string[]> lModuleFunctions = new Dictionary<string, string[]>();

        /// <summary>
        /// Starts true, so every entry is captured until a filter is registered.
        /// </summary>
        public static bool bIncludeAll = true;
        public static bool bIncludeExceptions = false;
        public static bool bIncludeFailures = false;
        public static bool bIncludeWarnings = false;

        /// <summary>
        /// The second child of the document carries the four boolean attributes, and its first
        /// child lists the modules. Each module has a Name, an optional bDefaultInclude and
        /// FunctionIncluded or FunctionExcluded children that carry a Name. The method returns 0
        /// whatever was parsed.
        /// </summary>
        public static int hrRegisterNewCaptureFilter(System.Xml.XmlDocument xmlLogFilter)
        {
            int res = 0;

            try
            {
                // The module table is replaced, not merged, before anything is read.
                lModulesIncluded = new Dictionary<string, CTraceFilterSettings>();

                XmlNode nTraceCapture = xmlLogFilter.ChildNodes[0];
                XmlNode nParameters = xmlLogFilter.ChildNodes[1];

                //Parameters
                try
                {
                    // Each flag is cleared before it is parsed, so a missing or bad attribute
                    // leaves it false rather than keeping its old value. After a registration,
                    // bIncludeAll is therefore false unless the document sets it.
                    bIncludeAll = false;
                    bIncludeAll = Boolean.Parse(nParameters.Attributes["bIncludeAll"].Value.ToString());
                }
                catch (Exception) { }

                try
                {
                    bIncludeExceptions = false;
                    bIncludeExceptions = Boolean.Parse(nParameters.Attributes["bIncludeExceptions"].Value.ToString());
                }
                catch (Exception) { }

                try
                {
                    bIncludeFailures = false;
                    bIncludeFailures = Boolean.Parse(nParameters.Attributes["bIncludeFailures"].Value.ToString());
                }
                catch (Exception) { }

                try
                {
                    bIncludeWarnings = false;
                    bIncludeWarnings = Boolean.Parse(nParameters.Attributes["bIncludeWarnings"].Value.ToString());
                }
                catch (Exception) { }

                //Modules Included
                XmlNode nModulesIncluded = nParameters.ChildNodes[0]; //Modules Included

                foreach (XmlNode nIncludedModule in nModulesIncluded.ChildNodes)
                {
                    try
                    {
                        bool bDefaultIncludeValue = false;

                        try
                        {
                            // A missing attribute makes .Value throw, and the catch then leaves
                            // the default of false.
                            String bDefaultInclude = nIncludedModule.Attributes["bDefaultInclude"].Value.ToString();
                            if (bDefaultInclude != null) { bDefaultIncludeValue = bool.Parse(bDefaultInclude); }
                        }
                        catch (Exception) { }

                        CTraceFilterSettings objSettings = new CTraceFilterSettings();

                        objSettings.bDefaultInclude = bDefaultIncludeValue;
                        objSettings.lFunctionsIncluded = new List<string>();
                        objSettings.lFunctionsExcluded = new List<string>();

                        foreach (XmlNode n in nIncludedModule.ChildNodes)
                        {
                            try
                            {
                                if (n.Name == "FunctionIncluded")
                                {
                                    objSettings.lFunctionsIncluded.Add(n.Attributes["Name"].Value.ToString());
                                }

                                if (n.Name == "FunctionExcluded")
                                {
                                    objSettings.lFunctionsExcluded.Add(n.Attributes["Name"].Value.ToString());
                                }
                            }
                            catch (Exception) { }
                        }

                        // A module without a Name throws here and is skipped. A repeated Name
                        // makes Add throw, so the first definition of that module is kept.
                        lModulesIncluded.Add(nIncludedModule.Attributes["Name"].Value.ToString(), objSettings);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            return res;
        }

        /// <summary>
        /// "TEAC" keeps only warnings, failures and four module/function pairs, and leaves
        /// bIncludeExceptions as it was. Any other name turns bIncludeAll on and leaves the module
        /// table unchanged.
        /// </summary>
        public static int hrSetDefaultCaptureFilter(string strApplication)
        {
            if (strApplication == "TEAC")
            {
                bIncludeAll = false;
                bIncludeWarnings = true;
                bIncludeFailures = true;

                lModulesIncluded = new Dictionary<string, CTraceFilterSettings>();

                // These settings leave bDefaultInclude false, so each module passes only its one
                // listed function. For example, "EA-Status" passes for "vLogStatus" and fails for
                // any other function.
                CTraceFilterSettings objSetting1 = new CTraceFilterSettings();
                objSetting1.lFunctionsIncluded = new List<string>();
                objSetting1.lFunctionsIncluded.Add("vLogList");
                lModulesIncluded.Add("EA-PSTList", objSetting1);

                CTraceFilterSettings objSetting2 = new CTraceFilterSettings();
                objSetting2.lFunctionsIncluded = new List<string>();
                objSetting2.lFunctionsIncluded.Add("vLogStatus");
                lModulesIncluded.Add("EA-Status", objSetting2);

                CTraceFilterSettings objSetting3 = new CTraceFilterSettings();
                objSetting3.lFunctionsIncluded = new List<string>();
                objSetting3.lFunctionsIncluded.Add("hrRetire_PST_File");
                lModulesIncluded.Add("EA-Migrate", objSetting3);

                CTraceFilterSettings objSetting4 = new CTraceFilterSettings();
                objSetting4.lFunctionsIncluded = new List<string>();
                objSetting4.lFunctionsIncluded.Add("vStatusUpdate");
                lModulesIncluded.Add("EA-frmPSTMigrateUpdate", objSetting4);
            }
            else if (strApplication == "EAAgentSvc")
            {
                bIncludeAll = true;
            }
            else
            {
                bIncludeAll = true;
            }

            return 0;
        }

        public static int hrRegisterModules(List<String> lModules)
        {
            return 0;
        }

        /// <summary>
        /// Returns true at the first rule that passes. A module missing from the table, or no table
        /// at all, gives false. On an exception the method logs it and returns whatever bIncluded
        /// held at that point.
        /// </summary>
        public static bool bCaptureFilterIncludes(String strModule, String strFunction, CTrace.eType iType)
        {
            bool bIncluded = false;

            try
            {
                if (bIncludeAll) { bIncluded = true; return bIncluded; }
                if (iType == CTrace.eType.Exception && bIncludeExceptions) { bIncluded = true; return bIncluded; }
                if (iType == CTrace.eType.Failure && bIncludeFailures) { bIncluded = true; return bIncluded; }
                if (iType == CTrace.eType.Warning && bIncludeWarnings) { bIncluded = true; return bIncluded; }

                if (lModulesIncluded != null)
                {
                    if (lModulesIncluded.ContainsKey(strModule))
                    {
                        CTraceFilterSettings c = lModulesIncluded[strModule];

                        if (c.bDefaultInclude)
                        {
                            bIncluded = true;
                            // Example: with an excluded list of ["vA"], "vB" passes and "vA" is
                            // rejected.
                            bIncluded = !c.lFunctionsExcluded.Contains(strFunction);
                        }
                        else
                        {
                            if (c.lFunctionsIncluded != null)
                            {
                                bIncluded = c.lFunctionsIncluded.Contains(strFunction);
                            }
                            else
                            {
                                foreach (String s in c.lDescriptionFilters[strFunction])
                                {
                                    Regex rx = new Regex(s);
                                    Match m = rx.Match(s);
                                    bIncluded = m.Success;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CTrace.vLastResortLog("bCaptureFilterIncludes", "Exception. More information: " + e.Message);
            }

            return bIncluded;
        }
    }
}
