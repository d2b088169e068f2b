using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading.Tasks;

using MiviVan.Messages;
using MiviVan.Transport;
using Xunit;

namespace MiviVan.Tests
{
    public class ProgramTests
    {
        public ProgramTests()
        {
            TestSupport.vInit();
        }

        [Fact]
        public void ListenPrintsEachMessageUntilThePeerLeaves()
        {
            int iPort = TestSupport.iFreePort();
            Guid uid = Guid.NewGuid();
            int rc = -1;

            string strOut = TestSupport.strCaptureConsole(() =>
            {
                // Run blocks until the peer leaves, so it runs on a task while this thread acts as
                // the client.
                Task<int> tListen = Task.Run(() => Program.Run(new[] { "listen", iPort.ToString() }));
                // objConnect retries, because the listener may not be up yet.
                CTransport objClient = TestSupport.objConnect(iPort);
                objClient.SendMsg(new CMsgMousePosition(10, 20));
                objClient.SendMsg(new CMsgRdpSwitchRoles(uid, CMsgRdpSwitchRoles.RdpRole.GarvirioSharer, "swap"));
                objClient.Shutdown();
                // Bounded at 20 s, so a missed disconnect fails the test instead of hanging it.
                Assert.True(tListen.Wait(20000));
                rc = tListen.Result;
            });

            Assert.Equal(0, rc);
            Assert.Contains("MousePosition 10,20", strOut);
            Assert.Contains("RdpSwitchRoles uid " + uid + " role GarvirioSharer text swap", strOut);
            Assert.Contains("Peer left.", strOut);
        }

        [Fact]
        public void SendTransfersTheFileCommandAndItsBlock()
        {
            int iPort = TestSupport.iFreePort();
            string strFile = Path.GetTempFileName();
            File.WriteAllBytes(strFile, new byte[] { 1, 2, 3, 4, 5 });
            BlockingCollection<CMessage> bcReceived = new BlockingCollection<CMessage>();
            // The listener starts on another task and may not be ready when send first dials.
            Task.Run(() => CTransport.Listen(IPAddress.Loopback, iPort, m => bcReceived.Add(m)));

            int rc = 3;
            string strOut = TestSupport.strCaptureConsole(() =>
            {
                // Exit code 3 means the connect failed; try up to 100 times until the listener
                // accepts.
                for (int i = 0; i < 100 && rc == 3; i++)
                    rc = Program.Run(new[] { "send", "127.0.0.1", iPort.ToString(), strFile, @"C:\remote\five.bin" });
            });

            CMessage m1, m2;
            Assert.True(bcReceived.TryTake(out m1, 10000));
            Assert.True(bcReceived.TryTake(out m2, 10000));
            CMsgFileSystem.fscTransferFile fsc = Assert.IsType<CMsgFileSystem.fscTransferFile>(((CMsgFileSystem)m1).fsc);
            Assert.Equal(strFile, fsc.strLocalFilePath);
            Assert.Equal(@"C:\remote\five.bin", fsc.strRemoteFilePath);
            CMsgFileSystem.FileTransferDataBlock block = (CMsgFileSystem.FileTransferDataBlock)((CMsgFileSystem)m2).data.data;
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, block.ab);
            Assert.Equal(fsc.uid, block.uid);
            Assert.Equal(0, rc);
            Assert.Contains(block.uid.ToString(), strOut);
        }

        [Fact]
        public void SendReportsAMissingFileAndARefusedConnection()
        {
            string strFile = Path.GetTempFileName();
            int rcMissing = 0, rcRefused = 0;

            TestSupport.strCaptureConsole(() =>
            {
                // Port 8212 is never dialed, because the missing file returns 2 first.
                rcMissing = Program.Run(new[] { "send", "127.0.0.1", "8212", strFile + ".missing", "x" });
                // A port just released by iFreePort has no listener, so the connect fails and
                // returns 3.
                rcRefused = Program.Run(new[] { "send", "127.0.0.1", TestSupport.iFreePort().ToString(), strFile, "x" });
            });

            Assert.Equal(2, rcMissing);
            Assert.Equal(3, rcRefused);
        }
    }
}
