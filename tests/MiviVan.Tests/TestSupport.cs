using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using DalroMex;
using MiviVan.Transport;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiviVan.Tests
{
    /// <summary>
    /// Tests run one at a time because they share CGlobal and CTraceFilter statics and the console.
    /// </summary>
    static class TestSupport
    {
        public static void vInit()
        {
            CGlobal.strPathApplication = "MiviVan.Tests";
        }

        public static int iFreePort()
        {
            // Port 0 lets the OS pick a free port, which is read back and then released.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int iPort = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return (iPort);
        }

        /// <summary>
        /// Dials until a listener that is still starting accepts.
        /// </summary>
        public static CTransport objConnect(int iPort)
        {
            for (int i = 0; i < 100; i++)
            {
                CTransport o = CTransport.connect("127.0.0.1", iPort);
                if (o.bConnectComplete)
                    return (o);
                Thread.Sleep(100);
            }
            throw new TimeoutException("No listener on port " + iPort);
        }

        public static string strCaptureConsole(Action a)
        {
            StringWriter sw = new StringWriter();
            TextWriter twOld = Console.Out;
            // Synchronized because the code under test writes to the console from other threads.
            Console.SetOut(TextWriter.Synchronized(sw));
            try
            {
                a();
            }
            finally
            {
                Console.SetOut(twOld);
            }
            return (sw.ToString());
        }
    }
}
