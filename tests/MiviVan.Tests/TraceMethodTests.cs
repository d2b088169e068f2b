using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

using DalroMex;
using Xunit;

namespace MiviVan.Tests
{
    public class TraceMethodTests
    {
        public TraceMethodTests()
        {
            TestSupport.vInit();
        }

        /// <summary>
        /// Keeps vTraced as its own stack frame, so the method lookup returns "vTraced" and the
        /// exception's stack trace contains "vTraced(" as asserted below.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void vTraced(int iCount, DateTime dt, string strName, object oNothing, object oThing, string strSession)
        {
            // The array order must match the parameter order, because the entry row pairs the
            // values with the parameter names (iCount=5, dt=..., and so on). strSession is left
            // out.
            using (CTraceMethod tm = new CTraceMethod(this, new object[] { iCount, dt, strName, oNothing, oThing }, strSession))
            {
                tm.li("Working on {0} with {1}", strName, iCount);
                tm.lf("Could not open {0}", "x.txt");
                tm.lv("iVar", 42);
                try
                {
                    throw new InvalidOperationException("thrown in " + strSession);
                }
                catch (Exception e)
                {
                    tm.le(e);
                }
            }
        }

        static DataTable dtRead(string strName)
        {
            DataTable dt = new DataTable();
            dt.ReadXml(CGlobal.strPath("TraceData") + @"\" + strName + ".dat.dat");
            return (dt);
        }

        [Fact]
        public void TracedMethodWritesItsRowsAndTheViewerExpandsThem()
        {
            // A unique session id lets the Select below pick only this run's rows from the shared
            // Trace2 table. The "N" format gives hex digits only, so the filter needs no quote
            // escaping.
            string strSession = "session-" + Guid.NewGuid().ToString("N");

            DateTime dt = new DateTime(2024, 5, 6, 7, 8, 9);
            vTraced(5, dt, "hello", null, new StringBuilder("sb"), strSession);

            DataRow[] aRows = dtRead("Trace2").Select("SessionID = '" + strSession + "'");
            // Rows come in call order: entry, the three log calls, the caught exception, and then
            // exit from Dispose.
            Assert.Equal(new[] { "FunctionEntry", "Information", "Failure", "Variable", "Exception", "FunctionExit" },
                         aRows.Select(r => ((CTraceMethod.eType)(int)r["TypeId"]).ToString()));
            // Format strings are stored unexpanded; the arguments go separately into
            // DescriptionValues.
            Assert.Contains(dtRead("UIDs").Rows.Cast<DataRow>(), r => (string)r["Value"] == "Working on {0} with {1}");
            foreach (string strTable in new[] { "Methods", "Types", "Modules", "Assemblies" })
                Assert.NotEqual(0, dtRead(strTable).Rows.Count);

            CTraceMethod.MethodDetails details = CTraceMethod.LookupMethod((Guid)aRows[0]["MethodUID"]);
            Assert.Equal("vTraced", details.strMethodName);
            Assert.Equal("TraceMethodTests", details.strDeclaringTypeName);

            // Only the entry row needs parameter names; the other rows pass null.
            string strEntry = CTraceMethod.strExpandDescription(details.strParameterNames, (Guid)aRows[0]["DescriptionUID"], (string)aRows[0]["DescriptionValues"]);
            Assert.Contains(">iCount</a>=5,", strEntry);
            Assert.Contains(">dt</a>=" + dt + ",", strEntry);
            Assert.Contains(">strName</a>=\"hello\",", strEntry);
            Assert.Contains(">oNothing</a>=NULL,", strEntry);
            Assert.Contains(">oThing</a>=[<BUTTON", strEntry);
            // Values are length-prefixed: "System.Text.StringBuilder" is 25 characters, as "iVar"
            // is 4, "System.Int32" is 12 and "'42'" holds the 2-character "42".
            Assert.Contains("[TypeName][25][System.Text.StringBuilder]", strEntry);

            Assert.Equal("Working on hello with 5", CTraceMethod.strExpandDescription(null, (Guid)aRows[1]["DescriptionUID"], (string)aRows[1]["DescriptionValues"]));
            Assert.Equal("Could not open x.txt", CTraceMethod.strExpandDescription(null, (Guid)aRows[2]["DescriptionUID"], (string)aRows[2]["DescriptionValues"]));
            Assert.EndsWith("Name: [4]iVar Value: Type: [12]System.Int32 Guid: [" + typeof(int).GUID + "] [2]'42'", CTraceMethod.strExpandDescription(null, (Guid)aRows[3]["DescriptionUID"], (string)aRows[3]["DescriptionValues"]));

            string strException = CTraceMethod.strExpandException(null, (Guid)aRows[4]["DescriptionUID"], (string)aRows[4]["DescriptionValues"]);
            Assert.Contains("Type: System.InvalidOperationException<br>", strException);
            Assert.Contains("Message: 'thrown in " + strSession + "'", strException);
            Assert.Contains("TraceMethodTests.cs</a>", strException);
            Assert.Contains("vTraced(", strException);

            // With CTrace's lines sent to a callback, rows are flushed within one ten-thousandth of
            // a second, and each keeps its own Id.
            CTrace._vLog = (s, a) => { };
            try
            {
                vTraced(1, dt, "quick", null, null, strSession + "-quick");
            }
            finally
            {
                CTrace._vLog = null;
            }
            // The quick run must still write all six rows.
            Assert.Equal(6, dtRead("Trace2").Select("SessionID = '" + strSession + "-quick'").Length);
        }
    }
}
