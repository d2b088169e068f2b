using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

using DalroMex;
using Xunit;

namespace MiviVan.Tests
{
    public class EnvironmentAndFilterTests
    {
        public EnvironmentAndFilterTests()
        {
            TestSupport.vInit();
        }

        static void vRun(string strArguments)
        {
            // Runs the iproute2 ip tool; adding and deleting a veth pair needs network admin
            // rights.
            using (Process p = Process.Start(new ProcessStartInfo("ip", strArguments) { UseShellExecute = false }))
            {
                p.WaitForExit();
            }
        }

        /// <summary>
        /// NoInlining keeps vIncluded and vExcluded as their own stack frames, so the filter sees
        /// them as the calling function.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void vIncluded(string s)
        {
            CTrace.vLog(s);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void vExcluded(string s)
        {
            CTrace.vLog(s);
        }

        [Fact]
        public void EnvironmentIsLoggedInANewFileOnAnAddressChangeAndForAnUnhandledException()
        {
            string strTag = Guid.NewGuid().ToString("N");
            // A new application name per run gives a new log folder, so lines from earlier runs
            // cannot satisfy the asserts.
            CGlobal.strPathApplication = "MiviVan.Tests.Env" + strTag;
            CTrace.vSetupEnvironmentChangeLoggers();
            CTrace.vSetupGlobalExceptionLoggers();
            // Raises the unhandled-exception path directly, as if a WinForms thread had thrown.
            Application.OnThreadException(new InvalidOperationException("unhandled " + strTag));

            string strLog = CTrace.strLogFName;
            Assert.Contains("Main::vGlobalException() System.InvalidOperationException: unhandled " + strTag, File.ReadAllText(strLog));
            try
            {
                vRun("link add mvx0 type veth peer name mvx1");
                vRun("addr add 127.0.0.77/32 dev mvx0");
                // Waits up to 50 × 200 ms = 10 s for the address-change entry, flushing each time
                // because the log is written from a buffer.
                for (int i = 0; i < 50 && !(File.Exists(strLog) && File.ReadAllText(strLog).Contains("Adapter: mvx0")); i++)
                {
                    CTrace.vLogMasterFlushToDisk();
                    Thread.Sleep(200);
                }
            }
            finally
            {
                vRun("link del mvx0");
            }

            string s = File.ReadAllText(strLog);
            Assert.Contains("Location: ", s);
            Assert.Contains("Num Workstation Screens: 1", s);
            Assert.Contains("Volumes (Disk Drives)", s);
            Assert.Contains("Is Offline: False", s);
            // Holds only when the tests run as the system account, where iLogonType is 0.
            Assert.Contains("Logon Type  . . . . . : System Account", s);
            Assert.Contains("vLogMachineJoinDetails()  Failed to get Domain Join Info.", s);
            Assert.Contains("Adapter: mvx0 Status: Down Address: 127.0.0.77 DHCP: False", s);
        }

        [Fact]
        public void CaptureFilterKeepsIncludedModulesFunctionsAndTypes()
        {
            string strTag = Guid.NewGuid().ToString("N");
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(@"<?xml version=""1.0""?>
                <TraceCapture bIncludeAll=""false"" bIncludeExceptions=""false"" bIncludeFailures=""false"" bIncludeWarnings=""true"">
                  <ModulesIncluded>
                    <Module Name=""MiviVan.Tests.dll"" bDefaultInclude=""true""><FunctionExcluded Name=""vExcluded"" /></Module>
                    <Module Name=""DalroMex.dll"" bDefaultInclude=""true"" />
                    <Module Name=""ModB""><FunctionIncluded Name=""Shown"" /></Module>
                  </ModulesIncluded>
                </TraceCapture>");

            try
            {
                // Going by the asserts: a module included by default keeps everything except its
                // FunctionExcluded, ModB keeps only Shown, and warnings pass while a plain failure
                // from an unlisted module is dropped.
                CTraceFilter.hrRegisterNewCaptureFilter(xml);
                vIncluded("included " + strTag);
                vExcluded("excluded " + strTag);
                CTrace.vLogMaster(CTrace.eType.Information, "ModB", "Shown", "shown " + strTag);
                CTrace.vLogMaster(CTrace.eType.Information, "ModB", "Hidden", "hidden " + strTag);
                CTrace.vLog(0, CTrace.eType.Warning, "ModX", "F", "warning " + strTag);
                CTrace.vLog(0, CTrace.eType.Failure, "ModX", "F", "plainfailure " + strTag);
                CTrace.vLogException(new InvalidOperationException("exception " + strTag));

                // With bIncludeAll set, the TEAC default filter keeps EA-Status vLogStatus and
                // failures but drops other functions and exceptions.
                CTraceFilter.bIncludeAll = true;
                CTraceFilter.hrSetDefaultCaptureFilter("TEAC");
                CTrace.vLogMaster(CTrace.eType.Information, "EA-Status", "vLogStatus", "status " + strTag);
                CTrace.vLogMaster(CTrace.eType.Information, "EA-Status", "vOther", "other " + strTag);
                CTrace.vLogMaster(CTrace.eType.Failure, "ModX", "F", "teac failure " + strTag);
                CTrace.vLogMaster(CTrace.eType.Exception, "ModX", "F", "teac exception " + strTag);
            }
            finally
            {
                // The filter flags are static, so they are reset for the tests that run after this
                // one.
                CTraceFilter.bIncludeAll = true;
                CTraceFilter.bIncludeFailures = false;
                CTraceFilter.bIncludeWarnings = false;
            }
            CTrace.vLogMasterFlushToDisk();

            string s = File.ReadAllText(CTrace.strLogFName);
            Assert.Contains("MiviVan.Tests.dll vIncluded() included " + strTag, s);
            Assert.Contains("ModB Shown() shown " + strTag, s);
            Assert.Contains("ModX F() warning " + strTag, s);
            Assert.Contains("Message: exception " + strTag, s);
            Assert.Contains("EA-Status vLogStatus() status " + strTag, s);
            Assert.Contains("ModX F() teac failure " + strTag, s);
            foreach (string strDropped in new[] { "excluded ", "hidden ", "plainfailure ", "other ", "teac exception " })
                Assert.DoesNotContain(strDropped + strTag, s);
        }
    }
}
