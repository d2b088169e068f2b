using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using MiviVan.Messages;
using MiviVan.Transport;
using Xunit;

namespace MiviVan.Tests
{
    public class TransportTests
    {
        public TransportTests()
        {
            TestSupport.vInit();
        }

        /// <summary>
        /// The 10-second wait makes a missing message fail instead of hang. The cast assumes only
        /// mouse positions are sent.
        /// </summary>
        static int iX(BlockingCollection<CMessage> bc)
        {
            CMessage m;
            Assert.True(bc.TryTake(out m, 10000));
            return (((CMsgMousePosition)m).X);
        }

        [Fact]
        public void DropIsSeenOnceTheDialledLinkReconnectsAndShutdownEndsIt()
        {
            int iPort = TestSupport.iFreePort();
            BlockingCollection<CMessage> bcServer = new BlockingCollection<CMessage>();
            BlockingCollection<CMessage> bcClient = new BlockingCollection<CMessage>();
            // The handler throws on negative X. The link must survive, so the X=1 message is the
            // first one queued.
            Task<CTransport> tServer = Task.Run(() => CTransport.Listen(IPAddress.Loopback, iPort, m => { if (((CMsgMousePosition)m).X < 0) throw new InvalidOperationException(); bcServer.Add(m); }));
            CTransport objClient = TestSupport.objConnect(iPort);
            int iDisconnects = 0;
            ManualResetEvent evtDropped = new ManualResetEvent(false);
            ManualResetEvent evtReconnected = new ManualResetEvent(false);
            objClient.OnRecvMsg += m => bcClient.Add(m);
            objClient.OnDisconnect += (o, strName) => { Interlocked.Increment(ref iDisconnects); evtDropped.Set(); };
            objClient.evtReconnected += (o, strName, dt) => evtReconnected.Set();

            objClient.SendMsg(new CMsgMousePosition(-1, 0));
            objClient.SendMsg(new CMsgMousePosition(1, 0));
            Assert.Equal(1, iX(bcServer));

            // The server shutdown drops the client, which then keeps dialling the same port.
            tServer.Result.Shutdown();
            Assert.True(evtDropped.WaitOne(10000));
            Assert.False(objClient.bConnected);

            // Rebinds the same port; the client must reconnect within 20 seconds.
            Task<CTransport> tServer2 = Task.Run(() => CTransport.Listen(IPAddress.Loopback, iPort, m => bcServer.Add(m)));
            Assert.True(evtReconnected.WaitOne(20000));
            objClient.SendMsg(new CMsgMousePosition(2, 0));
            Assert.Equal(2, iX(bcServer));
            CTransport objServer2 = tServer2.Result;
            objServer2.SendMsg(new CMsgMousePosition(3, 0));
            Assert.Equal(3, iX(bcClient));

            ManualResetEvent evtServerDropped = new ManualResetEvent(false);
            objServer2.OnDisconnect += (o, strName) => evtServerDropped.Set();
            // The client's own shutdown ends redialling and raises no OnDisconnect of its own.
            // Only the earlier drop is counted.
            objClient.Shutdown();
            Assert.True(evtServerDropped.WaitOne(10000));

            TcpListener objListener = new TcpListener(IPAddress.Loopback, iPort);
            objListener.Start();
            // Gives a redial attempt 2.5 seconds to show up as a pending connection.
            Thread.Sleep(2500);
            bool bRedialled = objListener.Pending();
            objListener.Stop();
            Assert.False(bRedialled);
            Assert.Equal(1, iDisconnects);
        }
    }
}
