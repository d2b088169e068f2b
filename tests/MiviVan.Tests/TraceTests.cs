using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using DalroMex;
using Xunit;

namespace MiviVan.Tests
{
    public class TraceTests
    {
        public TraceTests()
        {
            TestSupport.vInit();
        }

        /// <summary>
        /// The offset is a byte offset into the UTF-8 file. The returned line may keep a trailing
        /// '\r', and offsets must fit in an int.
        /// </summary>
        static string strLineAt(string strLogFile, long lOffset)
        {
            byte[] ab = File.ReadAllBytes(strLogFile);
            return (Encoding.UTF8.GetString(ab, (int)lOffset, ab.Length - (int)lOffset).Split('\n')[0]);
        }

        /// <summary>
        /// Reads the "file:stream" NTFS alternate data stream, a run of 8-byte Int64 offsets. A
        /// trailing partial entry is ignored, so 20 bytes give 2 offsets.
        /// </summary>
        static List<long> lOffsets(string strLogFile, string strStream)
        {
            byte[] ab = File.ReadAllBytes(strLogFile + ":" + strStream);
            return (Enumerable.Range(0, ab.Length / 8).Select(i => BitConverter.ToInt64(ab, i * 8)).ToList());
        }

        [Fact]
        public void LogWritesANewFileWithTheEnvironmentAndIndexStreams()
        {
            string strMilestone = "M" + Guid.NewGuid().ToString("N");
            string strRolledTo = null;
            // A fresh application path forces a new log file. The rollover callback must then
            // report it, and its first line holds the environment ("Location: ").
            CGlobal.strPathApplication = "MiviVan.Tests." + strMilestone;
            CTrace._vLogRollOver = s => strRolledTo = s;
            try
            {
                CTrace.vLog("Failed to open {0}", "x.txt");
                CTrace.vLog(0, "Exception seen at level {0}", 0);
                CTrace.vLogMaster(CTrace.eType.Information, "ModA", "FuncA", "master line");
                CTrace.vLogMilestone("ModA", "FuncA", strMilestone, "reached");
                // Flushes before the file and its streams are read.
                CTrace.vLogMasterFlushToDisk();
            }
            finally
            {
                CTrace._vLogRollOver = null;
            }

            string strLog = CTrace.strLogFName;
            Assert.Equal(strLog, strRolledTo);
            Assert.StartsWith(CGlobal.strPath("Log"), strLog);
            Assert.Contains("Location: ", File.ReadLines(strLog).First());
            Assert.Contains("ModA FuncA() master line", File.ReadAllText(strLog));
            // The "FailedTo" stream indexes the "Failed to ..." line, which ends with the calling
            // method's name.
            Assert.Contains(lOffsets(strLog, "FailedTo"), o => strLineAt(strLog, o).EndsWith("LogWritesANewFileWithTheEnvironmentAndIndexStreams() Failed to open x.txt"));
            Assert.Contains(lOffsets(strLog, "Exception"), o => strLineAt(strLog, o).Contains("Exception seen at level 0"));
            // The per-milestone stream holds exactly one offset, which must also appear in the
            // shared Milestones stream.
            long lMilestone = Assert.Single(lOffsets(strLog, "Milestone-" + strMilestone));
            Assert.Contains(lMilestone, lOffsets(strLog, "Milestones"));
            Assert.EndsWith(" Milestone: " + strMilestone + " : reached", strLineAt(strLog, lMilestone).TrimEnd('\r'));

            List<string> lCallback = new List<string>();
            // While the callback is set, lines go to it instead of the file.
            CTrace._vLog = (s, a) => lCallback.Add(string.Format(s, a));
            try
            {
                CTrace.vLog("to callback {0}", 1);
            }
            finally
            {
                CTrace._vLog = null;
            }
            // Flushing first means the absence checked below is real and not just unwritten data.
            CTrace.vLogMasterFlushToDisk();
            Assert.Contains("to callback 1", lCallback);
            Assert.DoesNotContain("to callback", File.ReadAllText(strLog));
        }

        [Fact]
        public void ExceptionIsWrittenBesideTheLogAndReadBack()
        {
            Exception ex = null;
            try
            {
                throw new InvalidOperationException("boom");
            }
            catch (Exception e)
            {
                ex = e;
            }

            // The first collection carries arguments and the second carries locals; an anonymous
            // object stands in for the locals.
            CTrace.vLogException(ex, new CTraceCollection(new object[] { 42, "arg" }, null, null), new CTraceCollection(null, new object[] { new { iLocal = 4242 } }, null), false);

            Exception exBack;
            CTraceCollection tcInit, tcException;
            CTraceSourceLocation location;
            // The exception is stored and read back by its hash code.
            CTraceException.vReadException(CTrace.strLogFName, ex.GetHashCode().ToString(), out exBack, out tcInit, out tcException, out location);

            // The expected text has two spaces after the closing bracket.
            Assert.Contains("Exception: [" + ex.GetHashCode() + "]  Function: TraceTests.ExceptionIsWrittenBesideTheLogAndReadBack Assembly: MiviVan.Tests.dll Type: System.InvalidOperationException Message: boom", File.ReadAllText(CTrace.strLogFName));
            Assert.Equal("boom", exBack.Message);
            Assert.Equal(new object[] { 42, "arg" }, tcInit._aArguments);
            Assert.Contains("4242", (string)tcException._aLocals[0]);
            Assert.Equal("TraceTests", location._class);
            Assert.StartsWith("ExceptionIsWrittenBesideTheLogAndReadBack", location._method);
            Assert.EndsWith("TraceTests.cs", location._file);
        }

        [Fact]
        public void MemoryDumpGetsItsStreamBesideTheLog()
        {
            Exception ex = new InvalidOperationException("dump");

            // A true dump flag adds a MiniDump stream beside the exception's own stream.
            CTrace.vLogException(ex, null, null, true);

            Assert.True(File.Exists(CTrace.strLogFName + ":ExceptionInstance." + ex.GetHashCode() + ".MiniDump"));
            Assert.True(File.Exists(CTrace.strLogFName + ":ExceptionInstance." + ex.GetHashCode()));
        }

        [Fact]
        public void LoggingLevelIsKeptForALaterRun()
        {
            try
            {
                CTrace.vSetLoggingLevelSetting(3);
                CTrace._iLoggingLevel = 1;
                // The setting persists, so it overrides the in-memory level.
                CTrace.vGetLoggingLevelSetting();
                Assert.Equal(3, CTrace._iLoggingLevel);
                Assert.True(CTrace.bLogging);

                // Level 0 turns logging off when it is read back.
                CTrace.vSetLoggingLevelSetting(0);
                CTrace.bLogging = true;
                CTrace.vGetLoggingLevelSetting();
                Assert.False(CTrace.bLogging);

                // An application with no stored setting falls back to level 5.
                CGlobal.strPathApplication = "MiviVan.Tests." + Guid.NewGuid().ToString("N");
                CTrace.vGetLoggingLevelSetting();
                Assert.Equal(5, CTrace._iLoggingLevel);
                Assert.True(CTrace.bLogging);
            }
            finally
            {
                // Restores static state shared with other tests.
                CTrace._iLoggingLevel = 0;
                CTrace.bLogging = true;
            }
        }

        [Fact]
        public void UploadAgentDeletesThenPutsTheLog()
        {
            int iPort = TestSupport.iFreePort();
            List<string> lRequests = new List<string>();
            byte[] abPut = null;
            HttpListener objListener = new HttpListener();
            objListener.Prefixes.Add("http://127.0.0.1:" + iPort + "/");
            objListener.Start();
            Thread tServer = new Thread(() =>
            {
                // The server serves exactly two requests. DELETE gets 404, so the agent must still
                // go on to PUT when there is nothing to delete.
                for (int i = 0; i < 2; i++)
                {
                    HttpListenerContext c = objListener.GetContext();
                    lRequests.Add(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath);
                    if (c.Request.HttpMethod == "PUT")
                    {
                        MemoryStream ms = new MemoryStream();
                        c.Request.InputStream.CopyTo(ms);
                        abPut = ms.ToArray();
                    }
                    c.Response.StatusCode = c.Request.HttpMethod == "DELETE" ? 404 : 201;
                    c.Response.Close();
                }
            });
            tServer.Start();

            // Real-time logging to a new file, with the folder set, warns of the missing file.
            CGlobal.strPathApplication = "MiviVan.Tests.Upload" + Guid.NewGuid().ToString("N");
            CTrace.strUrlLogFolder = "http://127.0.0.1:" + iPort + "/logs";
            CTrace._iLoggingLevel = 5;
            CTrace.bRealTimeLogging = true;
            CTrace.vLog("line to upload");
            CTrace.bRealTimeLogging = false;
            CTrace._iLoggingLevel = 0;
            // A long poll period keeps the agent to a single upload round while the listener is
            // up.
            CTrace.iLogUploadPollPeriod = 60000;
            Thread tAgent = new Thread(CTrace.vLogUploadAgent);
            try
            {
                tAgent.Start();
                Assert.True(tServer.Join(20000));
            }
            finally
            {
                // Both the flag and the event are set so the agent wakes and exits. The flag is
                // cleared again because it is shared static state.
                CGlobal.bShutdown = true;
                CGlobal.evtShutdown.Set();
                tAgent.Join(20000);
                CGlobal.bShutdown = false;
                CTrace.strUrlLogFolder = null;
                objListener.Stop();
            }

            // The remote name is the machine name, a dash, and the local log file name.
            string strPath = "/logs/" + Environment.MachineName + "-" + Path.GetFileName(CTrace.strLogFName);
            Assert.Equal(new[] { "DELETE " + strPath, "PUT " + strPath }, lRequests);
            Assert.Contains("line to upload", Encoding.UTF8.GetString(abPut));
        }

        [Fact]
        public void MethodLogWritesEachLineAndAnExcludedMethodIsSilent()
        {
            Guid id = Guid.NewGuid();
            string strFile;
            using (CTraceMethod2 tm = new CTraceMethod2(this, id, new[] { "iCount", "strNull", "strName" }, new object[] { 5, null, "five" }))
            {
                tm.lv(Guid.Empty, "iVar", 7);
                tm.vLogInfo("some info");
                tm.vLogExeception(new InvalidOperationException("bad"));
                strFile = tm.strFilePath;
            }

            // Takes the text after the id, one tab field and a signed integer. Header ("Log Type")
            // and non-matching lines are dropped.
            string[] aDesc = File.ReadAllLines(strFile).Select(l => Regex.Match(l, id + @"\t.*?\t-?\d+\t(.*)$").Groups[1].Value).Where(l => l != "" && !l.StartsWith("Log Type")).ToArray();
            Assert.Equal(8, aDesc.Length);
            Assert.Matches(@"^Entry\t\d+\t", aDesc[0]);
            Assert.StartsWith("Arg\t1\tiCount\t", aDesc[1]);
            // A null argument is written as 0 with an empty value.
            Assert.Equal("Arg\t2\tstrNull\t0\t", aDesc[2]);
            Assert.StartsWith("Arg\t3\tstrName\t", aDesc[3]);
            Assert.Equal("Var\t" + Guid.Empty + "\tiVar\t7", aDesc[4]);
            Assert.Equal("Info\tsome info", aDesc[5]);
            Assert.Matches(@"^Exception\t-?\d+\tInvalidOperationException\tbad$", aDesc[6]);
            Assert.Equal("Exit", aDesc[7]);
            Assert.Contains("<int>5</int>", File.ReadAllText(strFile));
            Assert.Contains("<string>five</string>", File.ReadAllText(strFile));

            // A method that passes its names logs to the same file, with its thread and type.
            using (CTraceMethod2 tm = new CTraceMethod2(this, id, new string[0], new object[0], "Asm", "Mod", "Named"))
                Assert.Equal(strFile, tm.strFilePath);
            // The line carries thread id, object hash, id, full type name and the given method
            // name.
            Assert.Contains(Thread.CurrentThread.ManagedThreadId + "\t" + GetHashCode() + "\t" + id + "\tMiviVan.Tests.TraceTests\tNamed\t", File.ReadAllText(strFile));

            Guid idExcluded = Guid.NewGuid();
            // The exclusion is added before construction, so no line with that id reaches any
            // GARVIRIO* file in the folder.
            CTraceMethod2.FilterAddMethodExclusion(idExcluded);
            using (CTraceMethod2 tm = new CTraceMethod2(this, idExcluded, new[] { "i" }, new object[] { 1 }))
            {
                tm.lv(Guid.Empty, "iVar", 7);
                tm.vLogInfo("hidden");
            }
            Assert.DoesNotContain(Directory.GetFiles(Path.GetDirectoryName(strFile), "GARVIRIO*").SelectMany(File.ReadAllLines), l => l.Contains(idExcluded.ToString()));
        }
    }
}
