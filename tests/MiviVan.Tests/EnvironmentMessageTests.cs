using System;
using System.Data;
using System.Linq;

using Microsoft.Win32;
using MiviVan.Messages;
using Xunit;

namespace MiviVan.Tests
{
    public class EnvironmentMessageTests
    {
        public EnvironmentMessageTests()
        {
            TestSupport.vInit();
        }

        [Fact]
        public void EnvironmentMessageHoldsTheTaskListAndTheInstalledPrograms()
        {
            string strName = "mivivan-test-" + Guid.NewGuid().ToString("N");
            string strKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + strName;
            // Registry64 puts the key in the 64-bit Uninstall branch, not under WOW6432Node, even
            // from a 32-bit host.
            using (RegistryKey keyBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey key = keyBase.CreateSubKey(strKey))
                {
                    key.SetValue("DisplayName", "MiviVan Test");
                    key.SetValue("DisplayVersion", "1.2");
                }

                CMsgEnvironment o;
                try
                {
                    o = CMsgEnvironment.CreateEnvironmentMessage();
                }
                finally
                {
                    // Removed before the asserts, so a failing assert leaves nothing behind in
                    // HKLM.
                    keyBase.DeleteSubKeyTree(strKey);
                }

                Assert.Contains("testhost", o.strTaskList);
                DataRow r = o.dtInstalledPrograms.Rows.Cast<DataRow>().Single(dr => (string)dr["RegKey"] == strName);
                Assert.Equal("MiviVan Test", r["DisplayName"]);
                Assert.Equal("1.2", r["DisplayVersion"]);
                // A stream frame starts with the body length, then the message type at byte 4.
                Assert.Equal((int)CMessage.MessageType.Environment, BitConverter.ToInt32(o.ToStreamBytes(), 4));
            }
        }
    }
}
