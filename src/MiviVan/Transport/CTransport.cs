using MiviVan.Messages;
using System;
using System.Net.Sockets;
using System.Net;
using DalroMex;
using System.Threading;

namespace MiviVan.Transport
{
    /// <summary>
    /// Owns one TCP link, made either by Connect (this end dials) or Listen (this end accepts).
    /// Received bytes are joined into whole messages and passed to OnRecvMsg.
    /// </summary>
    public class CTransport
    {
        public enum eConnectBy
        {
            Unknown,
            ThisEnd,
            OtherEnd
        }

        /// <summary>
        /// Not used by any code in this class.
        /// </summary>
        private struct DataPattern
        {
            public int iSeq;
            public DateTime dtSent;
            public DateTime dtAcked;
            public Int64 lTicks;
            public int iBytes;
        }


        public IPAddress ipRemote = null;
        public IPAddress ipLocal = null;
        public int iRemotePort;
        public int iLocalPort;

        public IPEndPoint _epRemote = null;
        public IPEndPoint epLocal = null;
        private DateTime dtDisconnected;

        public event DataReceived evtDataReceived = null;
        public delegate void DataReceived(int iDpSeq);

        public event Disconnected OnDisconnect = null;
        public delegate void Disconnected(CTransport objNetMsg, string strName);

        public event Reconnected evtReconnected = null;
        public delegate void Reconnected(CTransport objNetMsg, string strName, DateTime dtDisconnected);

        public event NewConnection evtNewConnection = null;
        public delegate void NewConnection(CTransport objNetMsg);

        public event NewMessageEx evtNewMessageEx = null;
        public delegate void NewMessageEx(CTransport objNetMsg, CMessage msg);

      
        public int iReceiveBufferSize;
        public bool bConnectComplete = false;

        public EndPoint epRemote
        {
            get 
            {
                if (sktControl == null)
                    return (null);
                else
                    return (sktControl.RemoteEndPoint); 
            }
        }

        public delegate void ___RecvMsg(CMessage objMessage);
        public delegate void ___SendMsg(CMessage objMessage);
        public event ___RecvMsg OnRecvMsg = null;
        public event ___SendMsg OnSendMsg = null;
        public TcpClient objTcpClient = null;
        public NetworkStream objNetworkStream = null;

        private byte[] abRecvBuffer = null;
        private byte[] abRecvPartial = new byte[0];

        private TcpClient objTcpClientControl = null;
        private Socket sktControl = null;
        private string strIpOtherEnd = null;
        private int iPortOtherEnd = -1;
        private string strIpLocal = null;
        private int iPortLocal = -1;
        public string strName = null;

        // Stats
        private int iOnWire = 0;
        private int iSend = 0;
        private int iRecv = 0;
        private int iDpSeq = 0;


        private bool bShutdown = false;

        /// <summary>
        /// Not used by the framing. Frames carry no marker, only a length and a type.
        /// </summary>
        byte[] abSig = { 0xcd, 0xee, 0x01, 0xab };

        public object Async = null;

        // 
        // Async Receive
        //
        public enum eAsyncReceiveState
        {
            NotStarted,
            Idle,
            Active
        }
        public eAsyncReceiveState iAsyncReceiveState = eAsyncReceiveState.NotStarted;

        eConnectBy iConnectedBy = eConnectBy.Unknown;
        Thread tReconnect = null;
        public bool bDoReconnection = true;
        private DateTime dtLastDataReceived = new DateTime(2000, 1, 1);
        /// <summary>
        /// bConnected reports false once no data has arrived for this many seconds, even while the
        /// socket still says it is connected.
        /// </summary>
        int iReceiveTimeOutForConnectedStatus = 25; // Seconds
        bool bDisconnected = true;
        bool bReceiveAsyncEnabled = false;

        private AutoResetEvent evtShutdown = new AutoResetEvent(false);

        /// <summary>
        /// This getter has side effects. The first time it finds the link down it marks it
        /// disconnected, sets receive to Idle and raises OnDisconnect. Later reads raise nothing
        /// until bDisconnected is cleared again.
        /// </summary>
        public bool bConnected
        {
            get
            {
                // The 2000-01-01 sentinel means no data yet. It is treated as zero elapsed time,
                // so a fresh link is not timed out before its first message.
                TimeSpan tsSinceDataReceived = DateTime.Now - (dtLastDataReceived == new DateTime(2000, 1, 1) ? DateTime.Now : dtLastDataReceived);
                bool bSocketConnected = sktControl != null;
                bool bNoMsgReceivedTimeOut = tsSinceDataReceived.TotalSeconds < iReceiveTimeOutForConnectedStatus;
                bool bPollTest = true;

                bool bConnected = false;

                if (!bSocketConnected)
                {
                    CTrace.vLog("Name: " + strName + " Disconnected (NULL)");
                    bConnected = false;
                }
                else
                {
                    bool bConnectedStatus = sktControl.Connected;
                    bool bcc = bConnectedStatus && bNoMsgReceivedTimeOut && bPollTest;

                    bConnected = bcc;

                    if (!bConnected)
                    {
                        CTrace.vLog("Disconnect. 1-Socket)" + bConnectedStatus.ToString() + " 2-NoMsgReceived) " + bNoMsgReceivedTimeOut.ToString() + " Seconds: " + tsSinceDataReceived.TotalSeconds + " 3-Poll) " + bPollTest.ToString());
                    }
                }

                // bDisconnected keeps OnDisconnect to one call per drop, however often bConnected
                // is read.
                if (!bConnected && !bDisconnected)
                {
                    bDisconnected = true;
                    iAsyncReceiveState = eAsyncReceiveState.Idle;
                    if (OnDisconnect != null)
                        OnDisconnect(this, strName);
                }

                return (bConnected);
            }
        }


        public CTransport()
        {
        }


        /// <summary>
        /// Blocking send of a whole frame on the caller's thread. Only Connect and Listen set
        /// objTcpClient, so calling this before either has run fails.
        /// </summary>
        public void SendMsg(CMessage objMessage)
        {
            byte[] ab = objMessage.ToStreamBytes();
            iSend++;
            int i = ab.Length;
            objTcpClient.Client.Send(ab);
        }

        /// <summary>
        /// Keeps the textual address and port, so later log lines show them. Throws FormatException
        /// on an unparsable address before any socket is made.
        /// </summary>
        public static CTransport connect(string strIpOtherEnd, int iPortOtherEnd, string strLocalIp = null, int iLocalPort = 0, string strName = null) 
        {
            CTransport o = Connect(IPAddress.Parse(strIpOtherEnd), iPortOtherEnd, strLocalIp == null ? null : IPAddress.Parse(strLocalIp), iLocalPort, strName);
            o.strIpOtherEnd = strIpOtherEnd;
            o.iPortOtherEnd = iPortOtherEnd;

            return (o);
        }

        /// <summary>
        /// Never throws for socket errors. On failure it logs and returns an unconnected object, so
        /// callers must check bConnected or bConnectComplete.
        /// </summary>
        public static CTransport Connect(IPAddress ipRemote, int iRemotePort, IPAddress ipLocal = null, int iLocalPort = 0, string strName = null, ___RecvMsg OnReceiveMsg = null, Disconnected OnDisconnect = null)
        {
            CTransport o = new CTransport();
            try
            {
                if (OnReceiveMsg != null)
                    o.OnRecvMsg += OnReceiveMsg;

                if (OnDisconnect != null)
                   o.OnDisconnect += OnDisconnect;
 
                if (strName == null)
                    strName = "<NoName>";

                o.strName = strName;

                o.ipRemote = ipRemote;
                o.iRemotePort = iRemotePort;
                o.ipLocal = ipLocal;
                o.iLocalPort = iLocalPort;
                if (o.strIpOtherEnd == null)
                    o.strIpOtherEnd = ipRemote.ToString();

                // Setup local endpoint
                if (ipLocal == null)
                {
                    o.objTcpClient = new TcpClient();
                }
                else
                {
                    o.epLocal = new IPEndPoint(ipLocal, iLocalPort);
                    o.objTcpClient = new TcpClient(o.epLocal);
                }
 
                o._epRemote = new IPEndPoint(ipRemote, iRemotePort);
                o.objTcpClient.Client.NoDelay = true;
                // 3 MB send buffer lets large screen updates queue without blocking Send as soon.
                o.objTcpClient.SendBufferSize = 3 * 1024 * 1024;
                o.objTcpClient.Connect(o._epRemote);
                o.bConnectComplete = true;
                o.sktControl = o.objTcpClient.Client;
                o.iConnectedBy = eConnectBy.ThisEnd;

                o.abRecvBuffer = new byte[o.objTcpClient.ReceiveBufferSize];
                o.objNetworkStream = o.objTcpClient.GetStream();
                // The receive buffer itself is the async state, so ReadCallback can reissue the
                // read with the same array.
                o.objNetworkStream.BeginRead(o.abRecvBuffer, 0, o.abRecvBuffer.Length, o.ReadCallback, o.abRecvBuffer);


                //
                // Initialise
                //
                o.bDisconnected = false;
                // Reset after BeginRead so the idle timeout counts from now and not from an old
                // value.
                o.dtLastDataReceived = new DateTime(2000, 1, 1);

                //
                // Setup Auto-Reconnect
                //
                o.OnDisconnect += o.HandleDisconnect;
                o.evtDataReceived += o.HandleDataReceived;
            }
            catch (SocketException e)
            {
                if (strName == null)
                    strName = "<NoName>";
                CTrace.vLog("Name: " + strName + " IP: " + o.strIpOtherEnd + " Port: " + o.iPortOtherEnd + " Error Code:" + e.ErrorCode + " Message: " + e.Message + " SocketErrorCode: " + e.SocketErrorCode + " NativeErrorCode: " + e.NativeErrorCode);
            }
            catch (Exception e)
            {
                CTrace.vLogException(e);
            }

            return (o);
        }

        private void HandleDataReceived(int iDpSeq)
        {
            CTrace.vLog("Data Received. Sequence: " + iDpSeq);
        }

        private void HandleDisconnect(CTransport objNetMsg, string strName)
        {
            if (strName == null)
                strName = "<NoName>";
            CTrace.vLog("Disconnected." + strName);
            dtDisconnected = DateTime.Now;
            if (bDoReconnection)
            {
                // The lock keeps a second reconnect thread from starting while one is still
                // running.
                lock (this)
                {
                    if (tReconnect == null)
                    {
                        tReconnect = new Thread(vReconnect);
                        tReconnect.Name = "NetMsg Reconnect " + strName;
                        tReconnect.Start();
                    }
                }
            }
        }

        ~CTransport()
        {
            bShutdown = true;
        }

        void vReconnect()
        {
            try
            {
                if (strName == null)
                    strName = "<NoName>";

                CTrace.vLog("Reconnect NetMsg: " + strName);

                bReceiveAsyncEnabled = false;

                switch (iConnectedBy)
                {
                    case eConnectBy.ThisEnd:
                        vReconnectFromThisEnd();
                        break;
                    case eConnectBy.OtherEnd:
                        // Returns without clearing tReconnect. For a link made by the other end,
                        // HandleDisconnect will not start another thread.
                        return;
                }

                // Reading bConnected here can raise OnDisconnect again when the reconnect failed.
                if (bConnected)
                {
                    CTrace.vLog("Reconnected Transport: " + strName);
                    bDisconnected = false;
                    if (evtReconnected != null)
                        evtReconnected(this, strName, dtDisconnected);
                    if (iAsyncReceiveState == eAsyncReceiveState.Idle)
                    {
                        iAsyncReceiveState = eAsyncReceiveState.Active;
                    }
                }

                // Cleared only after a pass through the ThisEnd path, so a later drop can start a
                // new thread.
                tReconnect = null;

            }
            catch (Exception e)
            {
                CTrace.vLogException(e);
            }
        }

        void vReconnectFromThisEnd()
        {
            try
            {
                int iWaitBeforeReconnectMs = 1000;
                // Exits only on Shutdown, when bShutdown is set and evtShutdown is signalled, or
                // on a bConnected success. Each try dials with a new TcpClient, since the dropped
                // one is closed, and a success starts reading again.
                while (!bShutdown && !bConnected)
                {
                    try
                    {
                        objTcpClient = epLocal == null ? new TcpClient() : new TcpClient(epLocal);
                        objTcpClient.Client.NoDelay = true;
                        objTcpClient.Connect(_epRemote);
                        sktControl = objTcpClient.Client;
                        abRecvPartial = new byte[0];
                        objNetworkStream = objTcpClient.GetStream();
                        objNetworkStream.BeginRead(abRecvBuffer, 0, abRecvBuffer.Length, ReadCallback, abRecvBuffer);
                    }
                    catch (SocketException e)
                    {
                        if (strName == null)
                            strName = "<NoName>";
                        CTrace.vLog("Name: " + strName + " Error Code:" + e.ErrorCode + " Message: " + e.Message + " SocketErrorCode: " + e.SocketErrorCode + " NativeErrorCode: " + e.NativeErrorCode);
                    }
                    catch (Exception e)
                    {
                        CTrace.vLogException(e);
                    }

                    if (!bConnected)
                    {
                        // Linear backoff: 1 s, 2 s, 3 s … up to 60 s between tries. The wait ends
                        // early when Shutdown signals evtShutdown.
                        evtShutdown.WaitOne(iWaitBeforeReconnectMs);
                        if (iWaitBeforeReconnectMs < 60000)
                            iWaitBeforeReconnectMs += 1000;
                    }
                }

            }
            catch (Exception e)
            {
                CTrace.vLogException(e);
            }
        }

        /// <summary>
        /// Not called from the code here. It only waits with the same backoff and never reconnects.
        /// </summary>
        void vReconnectFromOtherEnd()
        {
            try
            {
                int iWaitBeforeReconnectMs = 1000;
                while (!bShutdown && !bConnected)
                {
                    if (!bConnected)
                    {
                        evtShutdown.WaitOne(iWaitBeforeReconnectMs);
                        if (iWaitBeforeReconnectMs < 60000)
                            iWaitBeforeReconnectMs += 1000;
                    }
                }

            }
            catch (Exception e)
            {
                CTrace.vLogException(e);
            }
        }

        public void disconnect()
        {
            try
            {
                if (strName == null)
                    strName = "<Unknown>";

                CTrace.vLog("Disconnect Transport: " + strName);

                if (sktControl != null)
                {
                    // Shutdown comes before Disconnect, so the other side sees the close even
                    // while a read is pending. Any exception skips the nulling of sktControl and
                    // is logged only.
                    sktControl.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                    sktControl.Disconnect(false);
                    sktControl = null;
                }

                objTcpClientControl = null;

                CTrace.vLog("Disconnect Transport: " + strName + " - done.");
            }
            catch (SocketException e)
            {
                CTrace.vLog("Name: " + strName + " IP: " + strIpOtherEnd + " Port: " + iPortOtherEnd + " Error Code:" + e.ErrorCode + " Message: " + e.Message + " SocketErrorCode: " + e.SocketErrorCode + " NativeErrorCode: " + e.NativeErrorCode);
            }
            catch (Exception e)
            {
                CTrace.vLogException(e);
            }
        }

        public void Shutdown()
        {
            try
            {
                if (strName == null)
                    strName = "<Unknown>";

                CTrace.vLog("Shutdown Transport: " + strName);
                
                // Reconnection is switched off and the wait signalled before disconnect(), so the
                // disconnect cannot start a new reconnect loop and a running one leaves its wait.
                bDoReconnection = false;
                bShutdown = true;
                evtShutdown.Set();
                bDisconnected = true;
                disconnect();
                iAsyncReceiveState = eAsyncReceiveState.NotStarted;
                CTrace.vLog("Shutdown Transport: " + strName + " - done.");

            }
            catch (Exception e)
            {
                CTrace.vLogException(e);
            }
        }


        /// <summary>
        /// Blocks until one client connects. The listener is stopped after that single accept, so
        /// the port can be listened on again.
        /// </summary>
        public static CTransport Listen(IPAddress ipLocal, int iLocalPort, ___RecvMsg OnReceiveMsg = null, Disconnected OnDisconnect = null)
        {
            CTransport o = new CTransport();
            try
            {
                if (OnReceiveMsg != null)
                    o.OnRecvMsg += OnReceiveMsg;

                if (OnDisconnect != null)
                    o.OnDisconnect += OnDisconnect;

                o.ipLocal = ipLocal;
                o.iLocalPort = iLocalPort;

                TcpListener ttt = new TcpListener(ipLocal, iLocalPort);
                ttt.Start();
                o.objTcpClient = ttt.AcceptTcpClient();
                ttt.Stop();

                // Set after accept, so the receive buffer below is sized to 3 MB.
                o.objTcpClient.ReceiveBufferSize = 3 * 1024 * 1024;
                o.objTcpClient.Client.NoDelay = true;
                o.bConnectComplete = true;
                o.sktControl = o.objTcpClient.Client;
                // Kept before reading starts: a peer that leaves at once closes the socket.
                o._epRemote = (IPEndPoint)o.sktControl.RemoteEndPoint;

                o.abRecvBuffer = new byte[o.objTcpClient.ReceiveBufferSize];
                o.objNetworkStream = o.objTcpClient.GetStream();
                o.objNetworkStream.BeginRead(o.abRecvBuffer, 0, o.abRecvBuffer.Length, o.ReadCallback, o.abRecvBuffer);
                o.bDisconnected = false;

            }
            catch (Exception e)
            {
                CTrace.vLogException(e);
            }

            return (o);
        }


        private void ReadCallback(IAsyncResult result)
        {
            try
            {
                if (objTcpClient == null)
                    return;

                if (objNetworkStream == null)
                    return;

                // Checked before EndRead. A link judged down by the idle timeout stops reading,
                // and this read is never completed.
                if (!bConnected)
                {
                    iAsyncReceiveState = eAsyncReceiveState.Idle;
                    CTrace.vLog("Receive Not Connected");
                    return;
                }

                byte[] ab = null;

                int iBytesRead = objNetworkStream.EndRead(result);
                iRecv++;
                // Zero bytes means the peer closed. No new read is issued.
                if (iBytesRead == 0)
                {
                    CTrace.vLog("Stream length 0");
                    vLinkDropped();
                    return;
                }

                ab = result.AsyncState as byte[];

                // Leftover bytes of an incomplete frame go before the new data. Example: 5 held +
                // 100 read makes a 105-byte buffer.
                byte[] abIn = new byte[iBytesRead + abRecvPartial.Length];
                Buffer.BlockCopy(abRecvPartial, 0, abIn, 0, abRecvPartial.Length);
                Buffer.BlockCopy(ab, 0, abIn, abRecvPartial.Length, iBytesRead);

                // abRecvPartial is replaced with whatever follows the last complete frame.
                CMessage[] arrMessages = CMessage.GetMessages(abIn, out abRecvPartial);

                if (OnRecvMsg != null)
                {
                    // A handler that fails on one message is logged, and reading goes on.
                    foreach(CMessage m in arrMessages)
                    {
                        try
                        {
                            OnRecvMsg(m);
                        }
                        catch (Exception e)
                        {
                            CTrace.vLogException(e);
                        }
                    }
                }


                objNetworkStream.BeginRead(ab, 0, ab.Length, ReadCallback, ab);
            }
            catch (Exception e)
            {
                CTrace.vLogException(e);
                vLinkDropped();
            }
        }

        /// <summary>
        /// Reading has ended. This end is closed too, so bConnected turns false and, unless the
        /// drop is already known, raises OnDisconnect once.
        /// </summary>
        private void vLinkDropped()
        {
            objTcpClient.Close();
            if (!bConnected)
                CTrace.vLog("Link dropped: " + strName);
        }
    }
}
