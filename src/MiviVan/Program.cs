using System;
using System.IO;
using System.Net;
using System.Threading;

using DalroMex;
using MiviVan.Agents;
using MiviVan.Global;
using MiviVan.Messages;
using MiviVan.Transport;

namespace MiviVan
{
    /// <summary>
    /// MiviVan.exe listen [port]
    /// MiviVan.exe send &lt;host&gt; &lt;port&gt; &lt;localFile&gt; &lt;remoteFile&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Set before any trace or settings call, because log folders and registry keys include
            // this name.
            CGlobal.strPathApplication = "MiviVan";

            int rc = Run(args);

            // CTrace's flusher is a background thread that ends with the process, so what it
            // still holds is written here.
            CTrace.vLogMasterFlushToDisk();
            return (rc);
        }

        public static int Run(string[] args)
        {
            // A port that is not a number makes int.Parse throw out of Run instead of printing the
            // usage.
            if (args.Length >= 1 && args.Length <= 2 && args[0] == "listen")
                return (iListen(args.Length == 2 ? int.Parse(args[1]) : CSupportGlobal.iTcpPort));

            if (args.Length == 5 && args[0] == "send")
                return (iSend(args[1], int.Parse(args[2]), args[3], args[4]));

            // Exit codes: 0 success, 1 usage, 2 cannot listen or local file missing, 3 cannot
            // connect.
            Console.Error.WriteLine("Usage: MiviVan.exe listen [port] | MiviVan.exe send <host> <port> <localFile> <remoteFile>");
            return (1);
        }

        static int iListen(int iPort)
        {
            ManualResetEvent evtPeerLeft = new ManualResetEvent(false);

            Console.WriteLine("Listening on port " + iPort);
            // Listen returns once a peer is connected or listening has failed. Each message goes
            // to vPrintMessage, and the second callback runs when the peer goes and releases the
            // wait below.
            CTransport objTransport = CTransport.Listen(IPAddress.Any, iPort, vPrintMessage, (o, strName) => evtPeerLeft.Set());
            if (!objTransport.bConnectComplete)
            {
                Console.Error.WriteLine("Could not listen on port " + iPort);
                return (2);
            }

            Console.WriteLine("Peer connected: " + objTransport._epRemote);
            evtPeerLeft.WaitOne();
            Console.WriteLine("Peer left.");
            return (0);
        }

        static int iSend(string strHost, int iPort, string strLocalFile, string strRemoteFile)
        {
            if (!File.Exists(strLocalFile))
            {
                Console.Error.WriteLine("File not found: " + strLocalFile);
                return (2);
            }

            CTransport objTransport = CTransport.connect(strHost, iPort);
            if (!objTransport.bConnectComplete)
            {
                Console.Error.WriteLine("Could not connect to " + strHost + ":" + iPort);
                return (3);
            }

            // Start returns the transfer uid, which the receiver finds in both the command and its
            // data block.
            Guid uid = new CAgentFileTransfer(objTransport, strLocalFile, strRemoteFile).Start();
            Console.WriteLine("Transfer " + uid + ": " + strLocalFile + " -> " + strRemoteFile);

            // Shuts down right after Start; ProgramTests checks that the listener still gets both
            // the command and its block.
            objTransport.Shutdown();
            return (0);
        }

        /// <summary>
        /// One console line per message: the type name, plus fields for the types below; any other
        /// type prints its name only.
        /// </summary>
        static void vPrintMessage(CMessage m)
        {
            string s = m.ThisMessageType.ToString();

            switch (m.ThisMessageType)
            {
                case CMessage.MessageType.FileSystem:
                    CMsgFileSystem objFileSystem = (CMsgFileSystem)m;
                    if (objFileSystem.fsc != null)
                    {
                        s += " command " + objFileSystem.fsc.operation + " uid " + objFileSystem.fsc.uid;
                        CMsgFileSystem.fscTransferFile fsc = objFileSystem.fsc as CMsgFileSystem.fscTransferFile;
                        if (fsc != null)
                            s += " local " + fsc.strLocalFilePath + " remote " + fsc.strRemoteFilePath;
                    }
                    else if (objFileSystem.data != null)
                    {
                        // A data payload must be a FileTransferDataBlock here, or the cast throws.
                        CMsgFileSystem.FileTransferDataBlock block = (CMsgFileSystem.FileTransferDataBlock)objFileSystem.data.data;
                        s += " block uid " + block.uid + " number " + block.blocknum + " offset " + block.offset + " bytes " + block.ab.Length;
                    }
                    break;
                case CMessage.MessageType.ScreenBlockUpdate:
                    CMsgScreenBlockUpdate objBlock = (CMsgScreenBlockUpdate)m;
                    s += " at " + objBlock.x + "," + objBlock.y + " size " + objBlock.iBlockWidth + "x" + objBlock.iBlockHeight + " image " + objBlock.cbImage + " bytes";
                    break;
                case CMessage.MessageType.MousePosition:
                    CMsgMousePosition objMouse = (CMsgMousePosition)m;
                    s += " " + objMouse.X + "," + objMouse.Y;
                    break;
                case CMessage.MessageType.Rdp:
                    CMsgRdp objRdp = (CMsgRdp)m;
                    s += " uid " + objRdp._uid + " text " + objRdp._str;
                    break;
                case CMessage.MessageType.RdpSwitchRoles:
                    CMsgRdpSwitchRoles objRoles = (CMsgRdpSwitchRoles)m;
                    s += " uid " + objRoles._uid + " role " + objRoles._role + " text " + objRoles._str;
                    break;
            }

            Console.WriteLine(s);
        }
    }
}
