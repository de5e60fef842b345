/*
 * Drives an RFID reader over an outgoing TCP connection, an accepted inbound socket or a serial
 * port, turning method calls into short ASCII or binary commands and reader output into
 * ReaderEvent callbacks. Command methods queue payloads through AddPacket. A background handler
 * thread polls the link, uses Analyzable to decide when buffered bytes form a complete frame,
 * passes complete frames to Analyze for dispatch, then sends at most one queued packet per pass.
 * The stopwatch watch, started after sends that expect a reply, raises a timeout event when no
 * complete frame follows in time. A ReaderEvent handler should be attached before connecting.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO.Ports;
using System.IO;
using System.Diagnostics;
namespace weltetra.reader.api
{
    public partial class Reader: IDisposable  
    {
        /// <summary>
        /// Fills the shared lookup tables once per process: reply-code texts, state names and model
        /// names. It also sets the fixed buffer sizes, the 12000 ms reply timeout that the handlers
        /// check against watch, and the 1024-byte block that ftp reads per step.
        /// </summary>
        static Reader()
        {
            M_RCVBUF = 5120;
            M_SNDBUF = 5120;
            M_TIMEOUT = 12000;
            M_BLOCK = 1024;

            // Keys are the two-character codes cut from reply text, such as the two characters
            // after ">9C" in a tag response line. When a key is assigned twice, as "0F" is, the
            // dictionary keeps the later text.
            responses = new Dictionary<string, string>();
            responses["01"] = "Success";
            responses["90"] = "Execute wait ready";
            responses["91"] = "Execute duplication";
            responses["92"] = "Execute fail";
            responses["05"] = "Tag response rsv";
            responses["0A"] = "Tag response over";
            responses["0F"] = "Tag response per";
            responses["21"] = "Tag Backscatter";
            responses["22"] = "Tag Timeout";
            responses["23"] = "Tag CRC";
            responses["25"] = "Invalid Password";
            responses["26"] = "Tag not found";
            responses["88"] = "Tag function error";
            responses["99"] = "Invalid Tag parameter";
            responses["FF"] = "MAC value error";
            responses["00"] = "Other error";
            responses["03"] = "Memory overrun";
            responses["04"] = "Memory locked";
            responses["0B"] = "Insufficient power";
            responses["0F"] = "Non-specific error";
            responses["40"] = "Success";
            responses["41"] = "Handle Mismatch";
            responses["42"] = "Bad CRC";
            responses["43"] = "No Reply";
            responses["44"] = "Invalid password";
            responses["45"] = "Zero Kill password";
            responses["46"] = "Tag Lost";
            responses["47"] = "CMD Format error";
            responses["48"] = "Read count invalid";
            responses["49"] = "Retry count exceeded";
            responses["4A"] = "Access Fail";

            // Keys are the trimmed text that follows ">v9" in a state reply, so "2" maps to READY
            // while "02" finds nothing.
            states = new Dictionary<string, string>();
            states["1"] = "INIT";
            states["2"] = "READY";
            states["3"] = "QUERY";
            states["4"] = "SELECT";
            states["5"] = "PSOTSELECT";
            states["6"] = "WRITE";
            states["7"] = "BANKREAD";
            states["8"] = "LOCK";
            states["9"] = "KILL";
            states["10"] = "TEST";
            states["50"] = "TAGMOE";
            states["13"] = "XXXX";

            // The array has one slot per ModelType value below Max. Slots not set here stay null
            // and never match a non-null name in GetModelType.
            ModelNames = new string[(int)ModelType.Max];
            ModelNames[(int)ModelType.NL_NONE] = "NL-NONE";
            ModelNames[(int)ModelType.NL_RF100] = "NL-RF100";
            ModelNames[(int)ModelType.NL_RF1000] = "NL-RF1000";
            ModelNames[(int)ModelType.NL_RF2000] = "NL-RF2000";
            ModelNames[(int)ModelType.NL_RF2200] = "NL-RF2200";
        }
        /// <summary>
        /// TryGetValue leaves result null on a miss, so null, empty and unlisted codes all come
        /// back as "unknown". For example, "26" gives "Tag not found" and "7Z" gives "unknown".
        /// </summary>
        public static string Responses(string code)
        {
            string result = null;
            if (!string.IsNullOrEmpty(code))
            {
                responses.TryGetValue(code, out result);
            }
            return (!string.IsNullOrEmpty(result)? result:"unknown");
        }
        /// <summary>
        /// Same lookup as Responses, over the state table: "3" gives "QUERY", and anything unlisted
        /// gives "unknown".
        /// </summary>
        public static string States(string code)
        {
            string result = null;
            if (!string.IsNullOrEmpty(code))
            {
                states.TryGetValue(code, out result);
            }
            return (!string.IsNullOrEmpty(result)? result:"unknown");
        }
        [DllImport("User32.dll")]
        private static extern Boolean MessageBeep(UInt32 beepType);
        /// <summary>
        /// Only records the link type and a default tag type. Receive and send buffers are
        /// allocated later, by Initialize, when a connection is made.
        /// </summary>
        public Reader(ConnectType connectType)
        {
            this.connectType = connectType;
            tagType = TagType.ISO18000_6C_GEN2;
        }
        /// <summary>
        /// Dispose(false) releases nothing, because all the cleanup in Dispose(bool) sits under the
        /// disposing branch.
        /// </summary>
        ~Reader()
        {
            Dispose(false);
        }
        /// <summary>
        /// Finalization is suppressed before cleanup runs, so the finalizer stays off even if
        /// Dispose(true) throws.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }
        /// <summary>
        /// Records closeType first, so the Disconnected event raised by the handler thread reports
        /// why the link ended, and clears IsRunningThread so SocketHandler leaves its loop at its
        /// next check. Shutdown is attempted only while the Handling flag is set, and its errors
        /// are ignored. Dispose then closes the socket, which makes a pending Receive in the
        /// handler throw ObjectDisposedException. The serial handler never reads IsRunningThread;
        /// it ends through one of its catch blocks once Dispose has closed and cleared port.
        /// </summary>
        public void Close(CloseType closeType)
        {
            this.closeType = closeType;
            IsRunningThread = false;
            if (IsHandling && socket != null)
            {
                try 
                { 
                    socket.Shutdown(SocketShutdown.Both); 
                }
                catch
                { }
            }
            Dispose();
        }
        /// <summary>
        /// lock(this) serialises cleanup between Close, Dispose and the handler threads, and shares
        /// its monitor with the synchronized ReaderEvent accessors. The command queue is emptied,
        /// then the socket, the transfer file and the serial port are closed. Only port is reset to
        /// null afterwards, so a repeat call skips it, while socket and ftpFile keep their
        /// references and are closed again.
        /// </summary>
        private void Dispose(bool disposing)
        {
            lock (this)
            {
                if (disposing)
                {
                    if (ReaderQueue != null)
                    {
                        ReaderQueue.Clear();
                    }
                    if (socket != null)
                    {
                        socket.Close();
                    }
                    if (ftpFile != null)
                    {
                        ftpFile.Close();
                    }
                    if (port != null)
                    {
                        // Pending input is discarded only while the port is open, because
                        // DiscardInBuffer requires an open port.
                        if (port.IsOpen)
                        {
                            port.DiscardInBuffer();
                            port.Close();
                        }
                        port.Dispose();
                        port = null;
                    }
                }
            }
        }
        /// <summary>
        /// An exception from Close is swallowed so that Dispose(true) still runs and releases the
        /// port.
        /// </summary>
        private void CloseSerialonExit()
        {
            try { port.Close(); } catch (Exception e) { e.ToString(); }
            Dispose(true);
        }
        public ModelType ModelType { get { return modelType; } set { modelType = value; } }
        public bool IsRf1000Series { get { return Rf1000Series(modelType); } }
        /// <summary>
        /// True for RF1000, RF2000 and RF2200. The flag switches several command formats:
        /// zero-padding of single-digit ports in GetPower and SetPower, the channel command in
        /// SetChannelNumber, the carrier-wave payload and the port text in SetAntennaConfiguration.
        /// </summary>
        public static bool Rf1000Series(ModelType modelType) 
        { 
            return (modelType == ModelType.NL_RF1000 || modelType == ModelType.NL_RF2000 || modelType == ModelType.NL_RF2200); 
        }
        /// <summary>
        /// Walks ModelNames with an ordinal, case-sensitive comparison and stops at the first
        /// match, so "NL-RF2000" gives NL_RF2000. When nothing matches, the loop runs off the end
        /// and returns the value equal to ModelNames.Length, which is ModelType.Max. A miss is
        /// therefore signalled by Max, not by NL_NONE.
        /// </summary>
        public static ModelType GetModelType(string szModelName)
        {
            ModelType nType;
            for (nType = ModelType.NL_NONE; (int)nType < ModelNames.Length; nType++)
            {
                if (string.Compare(ModelNames[(int)nType], szModelName, StringComparison.Ordinal) == 0) break;
            }
            return nType;
        }
        /// <summary>
        /// Setting a queue subscribes ReaderQueue_StartDataSend to its StartDataSend event. A queue
        /// assigned earlier keeps its subscription, and assigning the same queue twice subscribes
        /// the handler twice. Setting null detaches nothing, but it makes AddPacket fall back to
        /// the internal send list.
        /// </summary>
        public ReaderCommandQueue ReaderQueue 
        {
            get { return readerqueue; }
            set 
            { 
                readerqueue = value;
                if (readerqueue != null)
                {
                    readerqueue.StartDataSend += ReaderQueue_StartDataSend;
                }
            }
        }
        public ConnectType ConnectType { get { return connectType; } set { connectType = value; } }
        public PacketType PacketType { get { return packetType; } set { packetType = value; } }
        public int ConnectTimeOut { set { connectTimeOut = value; } }
        public int KeepAliveTime { set { keepAliveTime = value; } }
        public string IpAddr { get { return ipAddr; } set { ipAddr = value; } }
        public int AntennaState { get { return antennaState; } set { antennaState = value; } }
        public TagType TagType { get { return tagType; } set { tagType = value; } }
        /// <summary>
        /// MethodImplOptions.Synchronized makes add and remove lock this instance, the same monitor
        /// Dispose(bool) takes, so handlers are never added or removed while cleanup holds it.
        /// </summary>
        public event ReaderEventHandler ReaderEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { readerEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { readerEvent -= value; }
        }
        //lock
        private void SetReaderState(ReaderState state)
        {
            // Sets one flag under lockReaderState and keeps the rest, except that the two reading
            // modes exclude each other. Inventorying also clears TagReading, Monitoring and
            // Connecting, and TagReading clears Inventorying. For example, with
            // Handling|TagReading set, SetReaderState(Inventorying) leaves Handling|Inventorying,
            // which turns later "T" lines in Analyze from GetTagMemory into TagId events.
            lock (lockReaderState)
            {
                if (state == ReaderState.Inventorying)      //clear TagReading sub state
                {
                    readerState &= (~(ReaderState.TagReading | ReaderState.Monitoring | ReaderState.Connecting));
                }
                else if (state == ReaderState.TagReading)   //clear Inventorying sub state
                {
                    readerState &= (~ReaderState.Inventorying);
                }
                readerState |= state;
            }
        }
        /// <summary>
        /// Clears only the given bits. Passing ReaderState.All, as the handlers do on disconnect,
        /// clears every flag.
        /// </summary>
        private void UnSetReaderState(ReaderState state)
        {
            lock (lockReaderState)
            {
                readerState &= ~state;
            }
        }
        /// <summary>
        /// Returns a snapshot taken under the lock. The flags may change as soon as it returns.
        /// </summary>
        private ReaderState GetReaderState()
        {
            lock (lockReaderState)
            {
                return readerState;
            }
        }
        public bool IsHandling
        {
            get { return (0 < (GetReaderState() & ReaderState.Handling)); }
        }
        public bool IsConnecting
        {
            get { return (0 < (GetReaderState() & ReaderState.Connecting)); }
        }
        public bool IsMonitoring
        {
            get { return (0 < (GetReaderState() & ReaderState.Monitoring)); }
        }
        public bool IsInventorying
        {
            get { return (0 < (GetReaderState() & ReaderState.Inventorying)); }
        }
        /// <summary>
        /// Counts Monitoring and Connecting as tag reading too, so while either is set, Analyze
        /// reports "T" lines as GetTagMemory rather than TagId.
        /// </summary>
        public bool IsTagReading
        {
            get { return (0 < (GetReaderState() & (ReaderState.TagReading|ReaderState.Monitoring|ReaderState.Connecting))); }
        }

        // Timeout timer
        public void SetTimer(int interval, string message)
        {
            // Uses a Windows Forms timer, whose Tick is raised through the message loop of the
            // thread that created it, so the first call needs a thread with a message loop. The
            // timer and its Tick handler are created only once. Later calls replace the message
            // and interval and restart the countdown.
            if (timer == null)
            {
                timer = new System.Windows.Forms.Timer();
                timer.Tick += new EventHandler(TimerHandler);
            }
            timerMessage = message;
            timer.Interval = interval;
            timer.Enabled = true;
        }
        public void StopTimer()
        {
            if (timer != null)
            {
                timer.Enabled = false;
            }
        }
        /// <summary>
        /// One-shot: the timer disables itself before raising a Timer event that carries the
        /// message given to SetTimer.
        /// </summary>
        private void TimerHandler(Object sender, EventArgs e)
        {
            timer.Enabled = false;
            if (readerEvent != null) readerEvent(this, new ReaderEventArgs(ReaderEventKind.Timer, timerMessage, null, 0));
        }
        public bool IsTiming { get { return (timer != null && timer.Enabled); } }

        // Socket
        private void Initialize()
        {
            // Resets per-connection state before each connect or accept: packet type back to
            // Default, no pending reply kind, all state flags cleared, reply timer stopped and
            // zeroed, queued packets dropped. The buffers are allocated only the first time and
            // are reused across reconnects.
            packetType = PacketType.Default;
            currentEvent = ReaderEventKind.None;
            closeType = CloseType.None;
            readerState = ReaderState.None;
            watch.Reset();
            nTotalSend = 0;
            nTotalReceive = 0;
            packets.Clear();

            if (rcvBuf == null)
            {
                rcvBuf = new byte[M_RCVBUF];
                sndBuf = new byte[M_SNDBUF];
            }
        }
        /// <summary>
        /// Starts an asynchronous TCP connect and blocks the caller for up to connectTimeOut
        /// milliseconds (1000 by default) while it finishes. On success it returns without raising
        /// anything; the Connected event and the handler thread come from OnConnected. A timeout
        /// closes the socket, calls NetworkUtil.CloseRemoteIPPort and becomes a TimedOut
        /// SocketException, so it shares the error path. Any other exception, such as from an
        /// ipAddr that IPAddress.Parse rejects, leaves the message as Unknown. Every failure here
        /// clears Connecting and raises Disconnected.
        /// </summary>
        public void ConnectSocket(string ipAddr, int port)
        {
            Initialize();
            this.ipAddr = ipAddr;
            this.socketPort = port;
            // eventKind stays Disconnected unless the wait below succeeds, and the code after the
            // try uses it to decide whether to report a failure.
            ReaderEventKind eventKind = ReaderEventKind.Disconnected;
            string message = Unknown;
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                SocketOption.SetKeepAlive(socket, keepAliveTime);

                AsyncCallback onConnected = new AsyncCallback(OnConnected);
                SetReaderState(ReaderState.Connecting);
                IAsyncResult iaSyncResult = socket.BeginConnect(new IPEndPoint(IPAddress.Parse(ipAddr), port), onConnected, socket);                
                // WaitOne returns true when the connect attempt completes either way. A refused
                // connect therefore passes this check and is reported later, by OnConnected.
                bool success = iaSyncResult.AsyncWaitHandle.WaitOne(connectTimeOut, true);

                if (!success)
                {
                    socket.Close();
                    NetworkUtil.CloseRemoteIPPort(this.ipAddr, this.socketPort);
                    throw new SocketException((int)SocketError.TimedOut);
                }
                eventKind = ReaderEventKind.None;
            }
            catch (SocketException se)
            {
                message = se.Message;
            }
            catch
            { 
            }
            if (eventKind != ReaderEventKind.None)
            {
                UnSetReaderState(ReaderState.Connecting);
                if (readerEvent != null) readerEvent(this, new ReaderEventArgs(eventKind, message, null, 0));
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread when the connect attempt finishes. EndConnect rethrows a
        /// refused or failed connect as a SocketException, which is reported as Disconnected with
        /// its message. After a timeout, ConnectSocket has already closed the socket, so EndConnect
        /// throws ObjectDisposedException and this callback stays silent instead of reporting a
        /// second failure. On success, IsRunningThread is set before the handler thread starts so
        /// its loop does not exit at once. Connecting is cleared on every path.
        /// </summary>
        private void OnConnected(IAsyncResult ar)
        {
            ReaderEventKind eventKind = ReaderEventKind.Disconnected;
            string message = Unknown;
            try
            {
                Socket socket = (Socket)ar.AsyncState;
                if (socket != null)
                {
                    socket.EndConnect(ar);
                    Thread thread = new Thread(new ParameterizedThreadStart(SocketHandler));
                    IsRunningThread = true;
                    thread.Start(this);
                    eventKind = ReaderEventKind.Connected;
                    message = eventKind.ToString();
                    if (readerEvent != null) readerEvent(this, new ReaderEventArgs(eventKind, message, null, 0));
                }
            }
            catch (SocketException se)
            {
                message = se.Message;
                if (readerEvent != null) readerEvent(this, new ReaderEventArgs(eventKind, message, null, 0));
            }
            catch (ObjectDisposedException)
            {
            }
            catch
            {
            }
            UnSetReaderState(ReaderState.Connecting);
        }
        /// <summary>
        /// Called when the command queue signals that it wants to send. The head command is peeked,
        /// not removed, and sent through Command without expecting a reply. AddPacket puts it on
        /// the send list only while the queue reports IsSending; otherwise it goes back into the
        /// queue. An empty string is skipped.
        /// </summary>
        void ReaderQueue_StartDataSend(object sender)
        {
            ReaderCommandQueue queue = sender as ReaderCommandQueue;
            if (queue != null && queue.Count > 0)
            {
                string cmd = queue.Peek();
                if (cmd != "")
                {
                    Command(cmd, false);
                }
            }
        }
        public string MacAddress { get; private set; }
        public bool IsClient { get; private set; }
        /// <summary>
        /// Takes over a connection accepted elsewhere, such as a reader connecting in to this host.
        /// The peer's IPv4 address is resolved to a MAC address through ARP. The model is inferred
        /// from the MAC prefix, and any prefix not listed falls back to NL_RF1000. The Connected
        /// event is raised before the handler thread starts and without a null check, so a
        /// ReaderEvent handler must be attached before calling this.
        /// </summary>
        public void Accept(Socket socket)
        {
            Initialize();
            ipAddr = ((IPEndPoint)socket.RemoteEndPoint).Address.ToString();
            MacAddress = GetMacAddress(IPAddress.Parse(ipAddr));
            IsClient = true;
            // The prefixes are written in GetMacAddress's format, where each byte loses a leading
            // zero digit, so bytes 00 26 F4 02 appear as "0:26:F4:2:".
            ModelType nModel = MacAddress.StartsWith("0:11:22:33", StringComparison.OrdinalIgnoreCase) || MacAddress.StartsWith("0:26:F4:0:",StringComparison.OrdinalIgnoreCase)  ? ModelType.NL_RF100 :
                               MacAddress.StartsWith("0:26:F4:2:", StringComparison.OrdinalIgnoreCase) ? ModelType.NL_RF2000 :
                               MacAddress.StartsWith("0:26:F4:3:", StringComparison.OrdinalIgnoreCase) ? ModelType.NL_RF2200:ModelType.NL_RF1000;
            this.ModelType = nModel;
            this.socket = socket;
            readerEvent(this, new ReaderEventArgs(ReaderEventKind.Connected, ReaderEventKind.Connected.ToString(), null, 0));
            Thread thread = new Thread(new ParameterizedThreadStart(SocketHandler));
            IsRunningThread = true;
            thread.Start(this);
        }
        /// <summary>
        /// Asks the operating system's ARP service for the hardware address of ipAddress. The IPv4
        /// bytes are packed with BitConverter so they keep network order in memory, as SendARP
        /// takes them. Each byte is written as hex with a leading zero dropped, and the bytes are
        /// joined with colons: bytes 00 0A 1B print as "0:A:1B".
        /// </summary>
        private string GetMacAddress(IPAddress ipAddress)
        {
            byte[] macAddr = new byte[6];
            int phyAddrLen = 6;
            SendARP(BitConverter.ToInt32(ipAddress.GetAddressBytes(), 0), 0, macAddr, ref phyAddrLen);
            string sMacAddress = "";
            for (int i = 0; i < 6; i++)
            {
                string hex = BitConverter.ToString(macAddr, i, 1);
                sMacAddress+= ":" + (hex.Substring(0, 1) == "0" ? hex.Substring(1, 1):hex);
            }
            return sMacAddress.Substring(1);
        }
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        public static extern int SendARP(Int32 DestIP, Int32 SrcIP, [Out] Byte[] pMacAddr, ref Int32 PhyAddrLen);
        /// <summary>
        /// Runs on its own thread for the life of a TCP link, alternating one non-blocking receive
        /// with one send per pass. nTick is the idle sleep: 3 ms while nothing arrives, and 0 right
        /// after data so a burst is drained quickly. bSingleRead is fixed when the thread starts.
        /// In Monitor mode, bytes are read one at a time so Analyzable sees every possible frame
        /// end, including the fixed-size report. Changing PacketType later does not change the read
        /// size.
        /// </summary>
        private void SocketHandler(Object state)
        {
            int nReceive;
            int nSend;
            int nTick = 3;    // 3mSec
            bool bResponseRequired;
            bool bSingleRead = packetType == PacketType.Monitor;
            try
            {
                socket.Blocking = false;
                SetReaderState(ReaderState.Handling);
                while (IsRunningThread)
                {
                    Thread.Sleep(nTick);
                    // The reply timer runs after a send that expects an answer, or while a frame
                    // is only partly received. If it passes M_TIMEOUT (12000 ms), the partial data
                    // is dropped, monitoring is abandoned and a timeout event is raised.
                    if (watch.IsRunning && watch.ElapsedMilliseconds > M_TIMEOUT)
                    {
                        watch.Reset();
                        nTotalReceive = 0;
                        UnSetReaderState(ReaderState.Monitoring);
                        if (readerEvent != null) readerEvent(this, new ReaderEventArgs(ReaderEventKind.timeout, ReaderEventKind.timeout.ToString(), null, 0));
                    }
                    try
                    {
                        // Reads into rcvBuf at offset nTotalReceive, so a frame split across
                        // several reads is rebuilt in place. Outside Monitor mode, the read is
                        // capped at the space left in rcvBuf.
                        nReceive = socket.Receive(rcvBuf, nTotalReceive, bSingleRead ? 1:M_RCVBUF - nTotalReceive, SocketFlags.None);
                        if (nReceive > 0)
                        {
                            nTick = 0;
                            // A partial frame starts or continues the reply timer. A complete
                            // frame stops and zeroes the timer, is dispatched, and resets the fill
                            // level to zero for the next frame. In Default mode with a handler
                            // attached, Analyze also swaps in a fresh rcvBuf, so no bytes from
                            // this frame linger.
                            if (!Analyzable(nReceive))
                            {
                                watch.Start();
                            }
                            else
                            {
                                watch.Reset();
                                Analyze(rcvBuf);
                                rcvBuf.Initialize();
                                nTotalReceive = 0;
                            }
                        }
                        else
                        {
                            // 상대에서 closesocket을 한 경우
                            this.Close(CloseType.Close);
                        }
                    }
                    catch (ObjectDisposedException ode)
                    {
                        // Means the socket has been closed, for example by Close or Dispose on
                        // another thread. All flags are cleared and Disconnected is raised with
                        // the recorded closeType before the loop ends.
                        UnSetReaderState(ReaderState.All);
                        if (readerEvent != null) readerEvent(this, new ReaderEventArgs(ReaderEventKind.Disconnected, ode.Message, closeType));
                        break;
                    }
                    catch (SocketException se)
                    {
                        // 수신큐에 넣어둔 데이터가 없는 상태에서 non block socket에 수신을 요구하면 
                        // SocketException(10035 : WSAEWOULDBLOCK) 이 발생할 수 있음
                        // 송신요구에 대한 응답으로 느린속도의 응답이 필요한 것은 일정시간 watch실행하여 대기함.
                        nTick = 3;
                        // Any other socket error raises Disconnected, disposes the reader and ends
                        // the thread. The two ignored codes fall through to the send step below.
                        if (se.ErrorCode == (int)SocketError.WouldBlock || se.ErrorCode == (int)SocketError.InProgress)
                        {
                        }
                        else
                        {
                            if (readerEvent != null) readerEvent(this, new ReaderEventArgs(ReaderEventKind.Disconnected, se.Message, closeType));
                            Dispose();
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        // Any other failure is treated as a lost link in the same way.
                        if (readerEvent != null) readerEvent(this, new ReaderEventArgs(ReaderEventKind.Disconnected, e.Message, closeType));
                        Dispose();
                        break;
                    }

                    // At most one queued packet is sent per pass, so commands go out no faster
                    // than the loop turns. A packet that expects a reply starts the reply timer
                    // only after all its bytes are sent.
                    nSend = GetPacket(sndBuf, out bResponseRequired);
                    if (nSend > 0)
                    {
                        if (Send(socket, sndBuf, nSend, M_TIMEOUT)) //폴링
                        {
                            if (bResponseRequired)
                            {
                                watch.Start();
                            }
                        }
                    }
                }
                // The final Disconnected event fires only when the loop ended because
                // IsRunningThread was cleared, as Close does. Catch blocks that break while the
                // flag is still set have already raised their own event.
                UnSetReaderState(ReaderState.All);
                if (!IsRunningThread && readerEvent != null) readerEvent(this, new ReaderEventArgs(ReaderEventKind.Disconnected, "Disconnected", closeType));
            }
            catch
            {
            }
            // Reset on every exit, including failures swallowed by the outer catch.
            IsRunningThread = false;
        }
        /// <summary>
        /// Adds the new byte count to nTotalReceive and reports whether rcvBuf now holds a whole
        /// frame, using one rule per packet type. Default: more than three bytes, ending in LF
        /// (0x0A). So "&gt;9C01\r\n" (7 bytes) is complete, while "\r\n" alone is not. Variable:
        /// bytes 2 and 3 hold the total length, low byte first, header included. So a frame whose
        /// length bytes are 0E 00 is complete at 14 bytes.
        /// </summary>
        private bool Analyzable(int nReceive)
        {
            bool bDone = false;
            nTotalReceive += nReceive;
            if (packetType == PacketType.Default)
            {
                if (nTotalReceive > 3 && rcvBuf[nTotalReceive - 1] == 0x0A)
                {
                    bDone = true;
                }
            }
            else if (packetType == PacketType.Variable)
            {
                if (nTotalReceive >= 4)
                {
                    int nLength = rcvBuf[3];
                    nLength <<= 8;
                    nLength |= rcvBuf[2];
                    if (nLength == nTotalReceive)
                    {
                        bDone = true;
                    }
                }
            }
            else if (packetType == PacketType.Monitor)
            {
                // In Monitor mode the rule depends on monitorState. The first two stages end at
                // LF. In the Report stage, a frame is complete when it starts with '>' and ends in
                // LF, or as soon as it reaches exactly 54 bytes, the length Analyze treats as a
                // sensor report.
                if (monitorState == MonitorState.Monitor || monitorState == MonitorState.Start)
                {
                    if (rcvBuf[nTotalReceive - 1] == 0x0A)
                    {
                        bDone = true;
                    }
                }
                else if (monitorState == MonitorState.Report)
                {
                    if (nTotalReceive > 3)
                    {
                        if (rcvBuf[0] == 0x3E /* > */ && rcvBuf[nTotalReceive - 1] == 0x0A)
                        {
                            bDone = true;
                        }
                        if (nTotalReceive == 54)
                        {
                            bDone = true;
                        }
                    }
                }
            }
            return bDone;
        }
        /// <summary>
        /// Dispatches the frame held in rcvBuf according to packetType. Default text frames become
        /// typed ReaderEvent calls and are left untouched when no handler is attached. Variable
        /// frames carry the file-transfer steps handled by ftp. Monitor frames advance the
        /// monitorState stages.
        /// </summary>
        private void Analyze(params byte[] packet)
        {
            if (packetType == PacketType.Default)
            {
                if (readerEvent != null)
                {
                    if (connectType == ConnectType.NLNetwork)
                    {
                        // NLNetwork links may deliver several reply lines in one frame. The whole
                        // buffer is split on CRLF, and each line that starts with '>' is handled
                        // on its own.
                        string text = Encoding.ASCII.GetString(rcvBuf);
                        string[] lineText = text.Trim().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        int nCount = 0;
                        if (text.Substring(text.Length - 1 - 2, 2) != "\r\n") nCount = lineText.Length - 1;
                        else nCount = lineText.Length;
                        for (int i = 0; i < nCount; i++)
                        {
                            // filter non command lines
                            if (lineText[i].Substring(0, 1) == ">")
                            {
                                string resp = lineText[i] + "\r\n";
                                byte[] rsp = Encoding.ASCII.GetBytes(resp);
                                // The character at index 2 picks the reply family. In the
                                // synthetic ">9C91\r\n" raised by ReadTagMemory, index 2 is 'C'
                                // and characters 3-4, "91", are the response code, which Responses
                                // turns into "Execute duplication".
                                var identifier = resp.Substring(2, 1);
                                switch (identifier)
                                {
                                    case "T": // tag 
                                        if (IsTagReading)
                                        {
                                            readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.GetTagMemory, string.Empty, rsp, rsp.Length));
                                        }
                                        else
                                        {
                                            readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.TagId, string.Empty, rsp, rsp.Length));
                                        }
                                        break;
                                    case "G": // gpio
                                        // Characters 5-6 carry the GPIO code: "99" is reported as
                                        // a press and "02" as a release.
                                        if (resp.Substring(5, 2) == "99")
                                        {
                                            readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.GPIOPress, string.Empty, rsp, rsp.Length));
                                        }
                                        else if (resp.Substring(5, 2) == "02")
                                        {
                                            readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.GPIORelease, string.Empty, rsp, rsp.Length));
                                        }
                                        else if (resp.Substring(2, 1) == "2")
                                        {
                                            readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.GPIOState, string.Empty, rsp, rsp.Length));
                                        }
                                        break;
                                    case "S": // stop operation response
                                        readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.StopOperation, string.Empty, rsp, rsp.Length));
                                        break;
                                    case "R": // single tag read results;
                                        readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.RSSI, string.Empty, rsp, rsp.Length));
                                        break;
                                    case "H":
                                        readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.StateReport, "HeartBeat", rsp, rsp.Length));
                                        break;
                                    case "C": // Tag response code
                                        // A "C" line with code "01" clears the inventory flag, so
                                        // tag memory commands are no longer refused. Every "C"
                                        // line is then reported with its code translated through
                                        // Responses.
                                        if (resp.Substring(3, 2) == "01") // Memory Tag Read Result
                                        {
                                            UnSetReaderState(ReaderState.Inventorying);
                                        }
                                        readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.TagResponseCode, Responses(resp.Substring(3, 2)), rsp, rsp.Length));
                                        break;
                                    default:
                                        // Smart IO replies start with ">#PPAC", and characters 6-7
                                        // name the reply. For BT and BF, the character at index 7
                                        // ('T' or 'F') picks the edge text, so BT reports a rising
                                        // edge and BF a falling one. Reply names not listed raise
                                        // nothing.
                                        if (resp.StartsWith(">#PPAC"))
                                        {
                                            string responseType = resp.Substring(6, 2);
                                            switch (responseType)
                                            {
                                                case "IN":
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.SioConnected, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case "IS":
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.SioInputStatus, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case "OS":
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.SioOutputStatus, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case "BT":
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.SioInputTrigger, resp.Substring(7, 1) == "T" ? "Signal Rising Edge" : "Signal Falling Edge", rsp, rsp.Length));
                                                    break;
                                                case "BF":
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.SioInputTrigger, resp.Substring(7, 1) == "T" ? "Signal Rising Edge" : "Signal Falling Edge", rsp, rsp.Length));
                                                    break;
                                                case "GV":
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.SioVersion, string.Empty, rsp, rsp.Length));
                                                    break;
                                            }
                                            break;
                                        }

                                        else
                                        {
                                            // all things labeled case in rsp[1] switch statement are function responses 
                                            switch (rsp[1])
                                            {
                                                // Replies not claimed above are matched on the
                                                // character at index 1, the same letters the query
                                                // methods send. A reply beginning ">v9" is a state
                                                // reply: its remainder, trimmed, is looked up in
                                                // States, so ">v92" yields READY.
                                                case (byte)'v':
                                                    if (resp.Substring(0, 3) == ">v9")
                                                    {
                                                        readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.State, States(resp.Trim().Substring(3)), rsp, rsp.Length));
                                                    }
                                                    else
                                                    {
                                                        readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.Version, string.Empty, rsp, rsp.Length));
                                                    }
                                                    break;
                                                case (byte)'.':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.StateReportTerm, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'e':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.AntennaState, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'p':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.Power, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'s':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.Session, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'b':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.Buzzer, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'y':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.TagInformations, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'t':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.InventoryTime, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'r':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.IpAddress, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'2':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.WritePort, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'x':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.OperationMode, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'F':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.FrequencyBand, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'n':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.ChannelNumber, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'o':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.FHSS, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'c':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.ContinueMode, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'O':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.InventorySubMode, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'0':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.InventorySubModePurgeTime, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'!':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.InventoryBufferClearTime, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'q':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.QValue, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'Q':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.AlgorithmParameter, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'%':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.Power, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'A':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.InventoryAutoRun, string.Empty, rsp, rsp.Length));
                                                    break;
                                                case (byte)'D':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.DebugMode, string.Empty, rsp, rsp.Length));
                                                    break;
                                                default:
                                                    // Anything else is labelled with currentEvent, the
                                                    // kind set by the last command method, so a reply to
                                                    // a query not listed here still reaches the handler
                                                    // under the kind its caller chose.
                                                    readerEvent.Invoke(this, new ReaderEventArgs(currentEvent, string.Empty, rsp, rsp.Length));
                                                    break;
                                            }
                                            break;
                                        }  
                                }
                            }
                        }
                        // This frame consumes the pending kind. A fresh buffer is allocated so
                        // that stale bytes from a longer earlier frame are never read as part of
                        // the next one.
                        currentEvent = ReaderEventKind.None;
                        rcvBuf = new byte[M_RCVBUF];
                    }
                    // TCP functions 
                    else
                    {
                        // seek '>'
                        int count = 0;
                        // Other link types treat the buffer as one reply. The code skips to the
                        // first '>' and accepts the frame only if the character two places later
                        // is neither a space nor CR.
                        for (; count < nTotalReceive; count++)
                        {
                            if (rcvBuf[count] == (byte)'>') break;
                        }
                        if (count < nTotalReceive && rcvBuf[count + 2] != (byte)' ' && rcvBuf[count + 2] != (byte)'\r')
                        {
                            string text = Encoding.ASCII.GetString(rcvBuf);
                            int startPos = text.IndexOf(">");
                            int endPos = text.LastIndexOf("\r\n");

                            if (startPos >= 0 && endPos >= 0)
                            {
                                // The frame is cut from the first '>' through the last CRLF, and
                                // rcvBuf is replaced by just those bytes, so handlers receive an
                                // array sized to the reply rather than the whole receive buffer.
                                text = text.Substring(startPos, endPos - startPos + 2);
                                rcvBuf = Encoding.ASCII.GetBytes(text);
                                var identifier = text.Substring(2, 1);
                                switch (identifier)
                                {
                                    case "T": // tag
                                        if (IsTagReading)
                                        {
                                            readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.GetTagMemory, string.Empty, rcvBuf, rcvBuf.Length));
                                        }
                                        else
                                        {
                                            readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.TagId, string.Empty, rcvBuf, rcvBuf.Length));
                                        }
                                        break;
                                    case "G":// gpio
                                        if (text.Substring(5, 2) == "99")
                                        {
                                            readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.GPIOPress, string.Empty, rcvBuf, rcvBuf.Length));
                                        }
                                        else if (text.Substring(5, 2) == "02")
                                        {
                                            readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.GPIORelease, string.Empty, rcvBuf, rcvBuf.Length));
                                        }
                                        else if (text.Substring(2, 1) == "2")
                                        {
                                            readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.GPIOState, string.Empty, rcvBuf, rcvBuf.Length));
                                        }
                                        break;
                                    case "S": // Stop operation response
                                        readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.StopOperation, string.Empty, rcvBuf, rcvBuf.Length));
                                        break;
                                    case "R": // sng Tag read results
                                        readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.RSSI, string.Empty, rcvBuf, rcvBuf.Length));
                                        break;
                                    case "H":// respond Heartbeat
                                        readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.StateReport, string.Empty, rcvBuf, rcvBuf.Length));
                                        break;
                                    case "C": // tag response code
                                        if (text.Substring(3, 2) == "01") // Memory Tag Read Result
                                        {
                                            UnSetReaderState(ReaderState.Inventorying);
                                        }
                                        readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.TagResponseCode, string.Empty, rcvBuf, rcvBuf.Length));
                                        break;
                                    default:
                                        if (text.StartsWith(">#PPAC"))
                                        {// sio commands 
                                            string responseType = text.Substring(6, 2); // get response type
                                            switch (responseType)
                                            {
                                                case "IN":
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.SioConnected, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case "IS":
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.SioInputStatus, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case "OS":
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.SioOutputStatus, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case "BT": // SioInputTrigger
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.SioInputTrigger, text.Substring(7, 1) == "T" ? "Signal Rising Edge" : "Signal Falling Edge", rcvBuf, rcvBuf.Length));
                                                    break;
                                                case "BF":
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.SioInputTrigger, text.Substring(7, 1) == "T" ? "Signal Rising Edge" : "Signal Falling Edge", rcvBuf, rcvBuf.Length));
                                                    break;
                                                case "GV":
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.SioVersion, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                            }
                                            break;
                                        }
                                        else
                                        {
                                            switch (rcvBuf[1])
                                            {
                                                // all rcvBuf[1] settings appear to be function responses

                                                case (byte)'v':
                                                    // Unlike the NLNetwork branch, this branch passes a
                                                    // ">v9" state reply, and "C" lines above, with an
                                                    // empty message, so handlers must read the code from
                                                    // the bytes.
                                                    if (text.Substring(0, 3) == ">v9")
                                                    {
                                                        readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.State, string.Empty, rcvBuf, rcvBuf.Length));
                                                    }
                                                    else
                                                    {
                                                        readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.Version, string.Empty, rcvBuf, rcvBuf.Length));
                                                    }
                                                    break;
                                                case (byte)'.':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.StateReportTerm, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'e':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.AntennaState, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'p':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.Power, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'s':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.Session, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'b':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.Buzzer, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'y':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.TagInformations, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'t':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.InventoryTime, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'r':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.IpAddress, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'2':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.WritePort, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'x':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.OperationMode, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'F':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.FrequencyBand, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'n':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.ChannelNumber, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'o':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.FHSS, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'c':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.ContinueMode, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'O':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.InventorySubMode, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'0':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.InventorySubModePurgeTime, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'!':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.InventoryBufferClearTime, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'q':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.QValue, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'Q':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.AlgorithmParameter, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'%':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.Power, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'A':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.InventoryAutoRun, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                case (byte)'D':
                                                    readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.DebugMode, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                                default:
                                                    readerEvent.Invoke(this, new ReaderEventArgs(currentEvent, string.Empty, rcvBuf, rcvBuf.Length));
                                                    break;
                                            }
                                            break;
                                        }
                                }
                            }
                        }
                        currentEvent = ReaderEventKind.None;
                        rcvBuf = new byte[M_RCVBUF];
                    }
                    return;
                }
            }
            else
            {
                if (packetType == PacketType.Variable)
                {
                    // Variable frames start with a command type byte. Only the file-transfer type
                    // is handled; other values are ignored.
                    CommandType command = (CommandType)rcvBuf[0];
                    switch (command)
                    {
                        case CommandType.ftp: ftp(); break;
                    }

                    return;
                }
                else if (packetType == PacketType.Monitor)
                {
                    // First stage: the first reply after Monitor is reported as TagCounts and
                    // restarts the reply timer for what follows. Second stage: the next frame only
                    // moves the state to Report. In Report, 54-byte frames are SensorReport and
                    // keep monitoring active, while any other frame is the MonitorReport that ends
                    // it by clearing Monitoring.
                    if (monitorState == MonitorState.Monitor)
                    {
                        readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.TagCounts, string.Empty, rcvBuf, nTotalReceive));
                        monitorState = MonitorState.Start;
                        watch.Start();
                        return;
                    }
                    else if (monitorState == MonitorState.Start)
                    {
                        monitorState = MonitorState.Report;
                        return;
                    }
                    else if (monitorState == MonitorState.Report)
                    {
                        bool bMoreSize = (nTotalReceive == 54);
                        if (!bMoreSize)
                        {
                            UnSetReaderState(ReaderState.Monitoring);
                        }
                        ReaderEventKind eventKind = (bMoreSize) ? ReaderEventKind.SensorReport : ReaderEventKind.MonitorReport;
                        // The event receives the whole rcvBuf, with nTotalReceive as its length,
                        // so handlers must honour that length. The buffer is not replaced here;
                        // SocketHandler reuses it from offset 0.
                        readerEvent.Invoke(this, new ReaderEventArgs(eventKind, rcvBuf, nTotalReceive));
                    }
                }
            }
        }
        /// <summary>
        /// Pushes nLength bytes through the non-blocking socket, resuming after partial sends at
        /// offset nTotalSend. WouldBlock and InProgress are retried every 9 ms until nTimeOut
        /// milliseconds pass; a disposed socket or any other socket error stops at once. Returns
        /// true only when every byte went out; a 10-byte packet accepted as 6 and then 4 bytes
        /// succeeds on the second pass. The local stopwatch is separate from the reply timer field.
        /// </summary>
        private bool Send(Socket socket, byte[] packet, int nLength, long nTimeOut)
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();
            nTotalSend = 0;
            int nSendLeft = nLength;
            do
            {
                try
                {
                    int nSend = socket.Send(packet, nTotalSend, nSendLeft, SocketFlags.None);
                    if (nSend > 0)
                    {
                        nTotalSend += nSend;
                        nSendLeft = nSendLeft - nSend;
                        if (nSendLeft == 0)
                        {
                            return true;
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (SocketException se)
                {
                    if (se.ErrorCode == (int)SocketError.WouldBlock || se.ErrorCode == (int)SocketError.InProgress)
                    { 
                    }
                    else
                    {
                         break;
                    }
                }
                if (watch.ElapsedMilliseconds >= nTimeOut) break;
                Thread.Sleep(9);
            } while (true);
            return false;
        }
        /// <summary>
        /// Routes an outgoing payload under lockOfPackets. With a command queue attached and not
        /// sending, the payload is decoded as ASCII text and handed to the queue, which later
        /// pushes it back through ReaderQueue_StartDataSend; length and bResponseRequired are not
        /// carried along that route. Without a queue, or while the queue is sending, the payload
        /// joins the packets list, which the handler threads drain in order.
        /// </summary>
        private void AddPacket(byte[] payload, int length, bool bResponseRequired)
        {
            lock (lockOfPackets)
            {
                if (ReaderQueue != null)
                {
                    if (!ReaderQueue.IsSending)
                    {   
                        // first command must execute send 
                        ReaderQueue.Enqueue(Encoding.ASCII.GetString(payload));
                    }
                    else
                    {
                        // after first command, don't execute but add instead.
                        PACKET packet = new PACKET(payload, length, bResponseRequired);
                        packets.Add(packet);
                    }
                }
                else
                {
                    PACKET packet = new PACKET(payload, length, bResponseRequired);
                    packets.Add(packet);
                }
            }
        }
        /// <summary>
        /// Removes the oldest packet and copies it into the caller's buffer, returning its byte
        /// count. When nothing is queued, it returns 0 with bResponseRequired false. The count is
        /// the stored array's length. A packet longer than the destination buffer (5120 bytes for
        /// sndBuf) makes Array.Copy throw.
        /// </summary>
        private int GetPacket(byte[] packet, out bool bResponseRequired)
        {
            lock (lockOfPackets)
            {
                bResponseRequired = false;
                int length = 0;
                if (packets.Count > 0)
                {
                    PACKET p = packets[0];
                    bResponseRequired = p.bResponseRequired;
                    length = p.packet.Length;
                    Array.Copy(p.packet, packet, length);
                    packets.RemoveAt(0);
                }
                return length;
            }
        }
        // network interface
        public void Send(byte[] payload, int length, bool bResponseRequired)
        {
            // Raw send entry point. It marks the pending reply kind as Command, so a reply not
            // recognised by Analyze is reported under that kind.
            currentEvent = ReaderEventKind.Command;
            AddPacket(payload, length, bResponseRequired);
        }
        /// <summary>
        /// Encodes the text as ASCII, where any non-ASCII character becomes '?'. The reply timer
        /// starts only if bResponseRequired is true.
        /// </summary>
        public void Command(string cmd, bool bResponseRequired)
        {
            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            Send(payload, payload.Length, bResponseRequired);
        }
        
        // command interface begin
        public void ReadTagId(TagType tagType, ReadType readType)
        {
            // Starts inventory. Inventorying is set first, which clears TagReading, so tag lines
            // are reported as TagId and tag memory commands are refused until a "C" line with code
            // "01" arrives. For Gen2, a single command byte is queued: ONE selects
            // SINGLE_INVENTORY, MULTI selects NORMAL_INVENTORY, and any other read type
            // SELECT_INVENTORY. For ISO18000_6B nothing is queued, yet the state and the pending
            // kind still change.
            SetReaderState(ReaderState.Inventorying);
            currentEvent = ReaderEventKind.TagId;
            switch (tagType)
            {
                case TagType.ISO18000_6B: break;
                case TagType.ISO18000_6C_GEN2:
                    byte cmd = (readType == ReadType.ONE) ? (byte)GpioMapCommand.SINGLE_INVENTORY : (readType == ReadType.MULTI) ? (byte)GpioMapCommand.NORMAL_INVENTORY : (byte)GpioMapCommand.SELECT_INVENTORY;
                    byte[] payload = new byte[1] { cmd };
                    AddPacket(payload, 1, false);
                    break;
            }
        }
        /// <summary>
        /// Queues the stop byte without touching the state flags. Inventorying stays set until
        /// Analyze clears it on a "C" line with code "01".
        /// </summary>
        public void StopOperation()
        {
            currentEvent = ReaderEventKind.None;
            byte[] payload = new byte[1] { (byte)GpioMapCommand.STOP_INVENTORY };
            AddPacket(payload, 1, false);
        }
        /// <summary>
        /// Get commands share one shape. They set currentEvent to the expected kind, then queue
        /// "y", a space and a query letter with a reply expected, which starts the reply timer once
        /// the bytes are sent. Analyze's index-1 table uses the same letters to name the reply.
        /// </summary>
        public void GetBuzzer()
        {
            currentEvent = ReaderEventKind.Buzzer;
            byte[] payload = new byte[3]{(byte)'y',(byte)' ',(byte)'b'};
            AddPacket(payload,payload.Length, true);
        }
        public void GetContinueMode()
        {
            currentEvent = ReaderEventKind.ContinueMode;
            byte[] payload = new byte[3] { (byte)'y', (byte)' ', (byte)'c' };
            AddPacket(payload, payload.Length, true);
        }
        public void GetQValue()
        {
            currentEvent = ReaderEventKind.QValue;
            byte[] payload = new byte[3] { (byte)'y', (byte)' ', (byte)'q'};
            AddPacket(payload, payload.Length, true);
        }
        /// <summary>
        /// Algorithm and index are concatenated without a separator. Algorithm 1 with index 2 sends
        /// "y Q 12", and index 12 would send "y Q 112". Monitor uses the same letter with "9".
        /// </summary>
        public void GetAlgorithmParameter(int algorithm, int index)
        {
            currentEvent = ReaderEventKind.AlgorithmParameter;
            string cmd = "y Q " + algorithm + index;
            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, true);
        }
        public void GetAntennaState()
        {
            currentEvent = ReaderEventKind.AntennaState;
            byte[] payload = new byte[3] { (byte)'y', (byte)' ', (byte)'e' };
            AddPacket(payload, payload.Length, true);
        }
        public void GetPower()
        {
            currentEvent = ReaderEventKind.Power;
            byte[] payload = new byte[3] { (byte)'y', (byte)' ', (byte)'p' };
            AddPacket(payload, payload.Length, true);
        }
        /// <summary>
        /// Queries one antenna port. RF1000-series readers take a two-digit port, so port 3 becomes
        /// "y % 03" there and "y % 3" on other models. Ports with two or more digits are sent
        /// unchanged. GetAntennaRegister, GetInventoryCycleTime and GetAntennaDurationTime all send
        /// this same query.
        /// </summary>
        public void GetPower(int port)
        {
            currentEvent = ReaderEventKind.Power;
            string cmd = port.ToString();
            if (IsRf1000Series && cmd.Length == 1)
            {
                cmd = "0" + cmd;
            }
            cmd = "y % "+ cmd;
            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, true);
        }

        public void GetAntennaRegister(int port) { GetPower(port); }
        public void GetInventoryCycleTime(int port) { GetPower(port); }

        public void GetAntennaDurationTime(int port) { GetPower(port); } 
        public void GetSession()
        {
            currentEvent = ReaderEventKind.Session;
            byte[] payload = new byte[3] { (byte)'y', (byte)' ', (byte)'s' };
            AddPacket(payload, payload.Length, true);
        }
        public void GetIpAddress()
        {
            currentEvent = ReaderEventKind.IpAddress;
            byte[] payload = new byte[3] { (byte)'y', (byte)' ', (byte)'r' };
            AddPacket(payload, payload.Length, true);
        }
        /// <summary>
        /// nType is appended after a space, so 1 gives "y r 1". The reply is still reported as
        /// IpAddress.
        /// </summary>
        public void GetIpConfig(int nType)
        {
            currentEvent = ReaderEventKind.IpAddress;
            string cmd = "y r " + nType;
            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, true);
        }
        public void GetWritePort()
        {
            currentEvent = ReaderEventKind.WritePort;
            byte[] payload = new byte[3] { (byte)'y', (byte)' ', (byte)'2' };
            AddPacket(payload, payload.Length, true);
        }
        /// <summary>
        /// Analyze's letter table has no 'm' or 'g' entry, so these replies are labelled through
        /// the currentEvent set here.
        /// </summary>
        public void GetSelectMask()
        {
            currentEvent = ReaderEventKind.SelectMask;
            byte[] payload = new byte[3] { (byte)'y', (byte)' ', (byte)'m' };
            AddPacket(payload, payload.Length, true);
        }
        public void GetSelectAction()
        {
            currentEvent = ReaderEventKind.SelectAction;
            byte[] payload = new byte[3] { (byte)'y', (byte)' ', (byte)'g' };
            AddPacket(payload, payload.Length, true);
        }
        public void GetTagInformations()
        {
            currentEvent = ReaderEventKind.TagInformations;
            byte[] payload = new byte[3] { (byte)'y', (byte)' ', (byte)'y' };
            AddPacket(payload, payload.Length, true);
        }
        /// <summary>
        /// type is appended to the version query, so 9 gives "y v 9". Analyze reports any reply
        /// beginning "&gt;v9" as State and other 'v' replies as Version.
        /// </summary>
        public void GetVersion(int type)
        {
            currentEvent = ReaderEventKind.Version;
            string cmd = "y v " + type;
            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, true);
        }
        public void GetInventoryTime()
        {
            currentEvent = ReaderEventKind.InventoryTime;
            byte[] payload = new byte[3] { (byte)'y', (byte)' ', (byte)'t' };
            AddPacket(payload, payload.Length, true);
        }
        public void GetOperationMode()
        {
            currentEvent = ReaderEventKind.OperationMode;
            byte[] payload = new byte[3] { (byte)'y', (byte)' ', (byte)'x' };
            AddPacket(payload, payload.Length, true);
        }
        public void GetFrequencyBand()
        {
            currentEvent = ReaderEventKind.FrequencyBand;
            byte[] payload = new byte[3] { (byte)'y', (byte)' ', (byte)'F' };
            AddPacket(payload, payload.Length, true);
        }
        public void GetFhss()
        {
            currentEvent = ReaderEventKind.FHSS;
            byte[] payload = new byte[3] { (byte)'y', (byte)' ', (byte)'o' };
            AddPacket(payload, payload.Length, true);
        }
        public void GetChannelNumber()
        {
            currentEvent = ReaderEventKind.ChannelNumber;
            byte[] payload = new byte[3] { (byte)'y', (byte)' ', (byte)'n' };
            AddPacket(payload, payload.Length, true);
        }
        /// <summary>
        /// Builds "y G " followed by 2 for outputs or 3 for inputs, then the port, so output port 1
        /// becomes "y G 21". Any other IOType queues nothing.
        /// </summary>
        public void GetGpioState(IOType type, int port)
        {
            currentEvent = ReaderEventKind.GPIOState;
            string cmd = "";
            switch (type)
            {
                case IOType.Output: cmd = "y G 2" + port; break;
                case IOType.Input: cmd = "y G 3" + port; break;
            }
            if (cmd != "")
            {
                byte[] payload = Encoding.ASCII.GetBytes(cmd);
                AddPacket(payload, payload.Length, true);
            }
        }
        /// <summary>
        /// Sets an output port; enabling port 1 sends "x G 21 1". No currentEvent is set, so an
        /// unrecognised reply is labelled with whatever kind was already pending.
        /// </summary>
        public void SetGpioState(int port, bool enable)
        {
            string cmd = "x G 2" + port + " " + (enable?"1":"0");
            if (cmd != "")
            {
                byte[] payload = Encoding.ASCII.GetBytes(cmd);
                AddPacket(payload, payload.Length, true);
            }
        }
        /// <summary>
        /// Queues up to two commands, in order. The supply-voltage selection is sent only for
        /// Voltage_5 or Voltage_12; the enable switch is always sent.
        /// </summary>
        public void SetEmioPower(bool enable, IOType powerlevel)
        {
            string cmd = "";
            switch (powerlevel)
            {
                case IOType.Voltage_5: cmd = "x G 13 0"; break;
                case IOType.Voltage_12: cmd = "x G 13 1"; break;
            }
            if (cmd != "")
            {
                byte[] payload = Encoding.ASCII.GetBytes(cmd);
                AddPacket(payload, payload.Length, true);
            }
            cmd = "x G 14 " + (enable ? "1":"0");
            if (cmd != "")
            {
                byte[] payload = Encoding.ASCII.GetBytes(cmd);
                AddPacket(payload, payload.Length, true);
            }
        }
        public void GetStateReportTerm()
        {
            currentEvent = ReaderEventKind.StateReportTerm;
            string cmd = "y .";
            if (cmd != "")
            {
                byte[] payload = Encoding.ASCII.GetBytes(cmd);
                AddPacket(payload, payload.Length, true);
            }
        }
        /// <summary>
        /// time is sent as given, so 5 gives "x . 5". The reply arrives under the '.' entry of
        /// Analyze's table.
        /// </summary>
        public void SetStateReportTerm(int time)
        {
            currentEvent = ReaderEventKind.StateReportTerm;
            string cmd = "x . "+ time;
            if (cmd != "")
            {
                byte[] payload = Encoding.ASCII.GetBytes(cmd);
                AddPacket(payload, payload.Length, true);
            }
        }
        public void GetInventoryAutoRun()
        {
            currentEvent = ReaderEventKind.InventoryAutoRun;
            string cmd = "y A";
            if (cmd != "")
            {
                byte[] payload = Encoding.ASCII.GetBytes(cmd);
                AddPacket(payload, payload.Length, true);
            }
        }
        /// <summary>
        /// Maps the read type to a letter: MULTI is f, ONE is e, SELECT is g, and NONE is 0, which
        /// switches auto-run off. Any other value queues nothing.
        /// </summary>
        public void SetInventoryAutoRun(ReadType readtype)
        {
            currentEvent = ReaderEventKind.InventoryAutoRun;
            string cmd = "";
            switch (readtype)
            {    
                case ReadType.MULTI: cmd = "x A f";break;
                case ReadType.ONE: cmd = "x A e";break;
                case ReadType.SELECT: cmd = "x A g";break;
                case ReadType.NONE: cmd = "x A 0"; break;
            }
            if (cmd != "")
            {
                byte[] payload = Encoding.ASCII.GetBytes(cmd);
                AddPacket(payload, payload.Length, true);
            }
        }
        public void GetGpioMapCommand(int buttonindex)
        {
            currentEvent = ReaderEventKind.GPIOMapCommand;
            string cmd = "y C I " + buttonindex.ToString();
            if (cmd != "")
            {
                byte[] payload = Encoding.ASCII.GetBytes(cmd);
                AddPacket(payload, payload.Length, true);
            }

        }
        /// <summary>
        /// The GpioMapCommand value is appended as a single character, the same byte that ReadTagId
        /// and StopOperation send on its own.
        /// </summary>
        public void SetGpioMapCommand(int buttonindex, GpioMapCommand command)
        {
            currentEvent = ReaderEventKind.GPIOMapCommand;
            string cmd = "x C I "+ buttonindex.ToString() +" "+ (char)command;
            if (cmd != "")
            {
                byte[] payload = Encoding.ASCII.GetBytes(cmd);
                AddPacket(payload, payload.Length, true);
            }
        }
        public void GetGpioBlinkTime()
        {
            currentEvent = ReaderEventKind.GPIOBlinkTime;
            string cmd = "y C O";
            if (cmd != "")
            {
                byte[] payload = Encoding.ASCII.GetBytes(cmd);
                AddPacket(payload, payload.Length, true);
            }
        }
        /// <summary>
        /// blinktime is multiplied by 1000 before sending, so index 1 with 2 becomes "x C O 1
        /// 2000".
        /// </summary>
        public void SetGpioBlinkTime(int index, int blinktime)
        {
            currentEvent = ReaderEventKind.GPIOBlinkTime;
            string cmd = "x C O " + index.ToString() +" "+ (blinktime * 1000).ToString();
            if (cmd != "")
            {
                byte[] payload = Encoding.ASCII.GetBytes(cmd);
                AddPacket(payload, payload.Length, true);
            }
        }

        // SET /////////////////////////////////////////////////////////////////////////////////////////////////////////

        public void SetBuzzer(bool state)
        {
            // Set commands mirror the get queries with "x" in place of "y". They expect no reply
            // and leave currentEvent unchanged. 0x31 and 0x30 are the ASCII digits '1' and '0'.
            byte[] payload = new byte[5] { (byte)'x', (byte)' ', (byte)'b', (byte)' ', (byte)(state ? 0x31 : 0x30) };
            AddPacket(payload, payload.Length, false);
        }
        public void SetContinueMode(bool state)
        {
            byte[] payload = new byte[5] { (byte)'x', (byte)' ', (byte)'c', (byte)' ', (byte)(state ? 0x31 : 0x30) };
            AddPacket(payload, payload.Length, false);
        }
        public void SetQValue(int value)
        {
            string cmd = "x q " + value;

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        /// <summary>
        /// Same concatenation as GetAlgorithmParameter. A null or empty value sends only the
        /// selector, such as "x Q 12".
        /// </summary>
        public void SetAlgorithmParameter(int algorithm, int index, string value)
        {
            string cmd = "x Q " + algorithm + index;
            if (!string.IsNullOrEmpty(value))
            {
                cmd += " " + value;
            }
            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        /// <summary>
        /// The command is always queued, but the cached antennaState follows only values below 50.
        /// </summary>
        public void SetAntennaState(int value)
        {
            if (value < 50)
            {
                antennaState = value;
            }

            string cmd = "x e " + value;

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        /// <summary>
        /// Packs the four switches into a bitmask, with port 1 as bit 0 through port 4 as bit 3.
        /// Ports 1 and 3 give 1 + 4 = 5 and send "x e 5". The result is at most 15, so the cached
        /// value is always updated.
        /// </summary>
        public void SetAntennaActivate(bool port1, bool port2, bool port3, bool port4)
        {
            int value = (port1 ? 1 : 0) + ((port2 ? 1 : 0) << 1) + ((port3 ? 1 : 0) << 2) + ((port4 ? 1 : 0) << 3);
            if (value < 50)
            {
                antennaState = value;
            }

            string cmd = "x e " + value;

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        /// <summary>
        /// Puts the setting type's number in front of the port as text. RF1000-series readers get
        /// the digits as they are, while other models pass them through Convert.ToInt32, which
        /// drops leading zeros. So type 0 with port 3 sends "x % 03" plus the value on RF1000 and
        /// "x % 3" plus the value elsewhere.
        /// </summary>
        public void SetAntennaConfiguration(AntennaSetType settype, int port, string value)
        {
            string cmd = ((int)settype).ToString() + port.ToString();
            if (!IsRf1000Series)
            {
                cmd = Convert.ToInt32(cmd).ToString();
            }
            cmd = "x % "+ cmd +" "+value;

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        public void SetPower(int value)
        {
            string cmd = "x p " + value;

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        /// <summary>
        /// Same two-digit padding rule as GetPower(int) for RF1000-series models, with value
        /// appended after a space.
        /// </summary>
        public void SetPower(int port, string value)
        {
            string cmd = port.ToString();
            if (IsRf1000Series && cmd.Length == 1)
            {
                cmd = "0" + cmd;
            }
            cmd = "x % " + cmd + " " + value;

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        /// <summary>
        /// Suspend and resume both use the port selector 99, with 1 to suspend and 0 to resume.
        /// </summary>
        public void SuspendAntennaPortSettings()
        {
            string cmd = "x % 99 1";

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        public void ResumeAntennaPortSettings()
        {
            string cmd = "x % 99 0";

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        public void SetSession(int value)
        {
            string cmd = "x s " + value;

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }

        /// <summary>
        /// Sets the Session, Select, and Target settings.
        /// </summary>
        /// <param name="select">Target the tags in this session attribute.</param>
        /// <param name="session">The session attribute to be changed.</param>
        /// <param name="target">Sets the inventory flag</param>
        public void SetSession(int select, int session, int target)
        {
            string cmd = "x s " + select + " " + session + " " + target;

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }

        public void SetIpAddress(string ipAddr)
        {
            string cmd = "x r " + ipAddr;
            
            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }

        public void SetIpConfig(int nType, string value)
        {
            string cmd = "x r " + nType + " " + value;

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }

        public void SetWritePort(int port)
        {
            string cmd = "x 2 " + port;

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        /// <summary>
        /// The cached antennaState is set to 1 immediately, before the reader confirms the reset.
        /// </summary>
        public void SetDefault()
        {
            antennaState = 1;

            byte[] payload = new byte[3] { (byte)'x', (byte)' ', (byte)'d' };
            AddPacket(payload, payload.Length, false);
        }
        public void SetSelectMask(int bank, int offset, int count, string mask)
        {
            string cmd = "x m " + bank + " " + offset + " " + count + " " + mask;

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        public void SetSelectAction(int target, int action, int truncate)
        {
            string cmd = "x g " + target + " " + action + " " + truncate;

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        public void SetTagInformations(TagInformations info)
        {
            string cmd = "x y " + (int)info;

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        /// <summary>
        /// Sent as raw text, without the x or y prefix most commands use.
        /// </summary>
        public void Reboot()
        {
            string cmd = "0 reboot -f";

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        /// <summary>
        /// Milliseconds are divided by 10 with truncation, so 250 sends "x t 25" and any value
        /// below 10 sends 0.
        /// </summary>
        public void SetInventoryTime(int msec)
        {
            msec = msec / 10;
            string cmd = "x t " + msec;

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        public void SetOperationMode()
        {
            byte[] payload = new byte[3] { (byte)'x', (byte)' ', (byte)'X' };   
            AddPacket(payload, payload.Length, false);
        }
        /// <summary>
        /// Starts the monitor sequence. monitorState goes to Monitor and Monitoring is set before
        /// "y Q 9" is queued with a reply expected. The staged parsing in Analyze applies only when
        /// PacketType is Monitor, and SocketHandler reads single bytes only if PacketType was
        /// Monitor when that thread started.
        /// </summary>
        public void Monitor()
        {
            monitorState = MonitorState.Monitor;
            SetReaderState(ReaderState.Monitoring);
            byte[] payload = new byte[5] { (byte)'y',(byte)' ',(byte)'Q',(byte)' ',(byte)'9'};
            AddPacket(payload, payload.Length, true);
        }
        public void SetFrequencyBand(int band)
        {
            string cmd = "x F " + band;

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        public void SetFhss(bool state)
        {
            byte[] payload = new byte[5] { (byte)'x', (byte)' ', (byte)'o', (byte)' ', (byte)(state?0x31:0x30) };
            AddPacket(payload, payload.Length, false);
        }
        /// <summary>
        /// RF1000-series readers use the bare "t" form and other models use "x n", so 5 gives "t 5"
        /// or "x n 5".
        /// </summary>
        public void SetChannelNumber(int number)
        {
            string cmd = (IsRf1000Series? "t ":"x n ") + number;

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        /// <summary>
        /// Other models take a single byte chosen by state. RF1000-series readers take the same
        /// lead byte, followed by a space and an ASCII '1' or '0'.
        /// </summary>
        public void SetCarrierWave(bool state)
        {
            byte[] payload;
            if (!IsRf1000Series)
            {
                payload = new byte[1] { (byte)(state?0x73:0x33) };
            }
            else
            {
                payload = new byte[3] { 0x73, (byte)' ', (byte)(state ? 0x31 : 0x30) };
            }
            AddPacket(payload, payload.Length, false);
        }
        public void SetModulationType(int type)
        {
            string cmd = "v " + type;

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        //Smart IO Module Function
        public void GetSioOutputControl()
        {
            // Smart IO commands wrap a "<#PPAC...#" frame in an "x _" command. The two-letter
            // names in the queries match the reply names Analyze dispatches on: OS for output
            // status, IS for input status, GV for version.
            string cmd = "x _ <#PPACOS00#";
            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        /// <summary>
        /// Port and param are concatenated into the frame, so port 1 with param 0 sends "x _
        /// &lt;#PPACLE10#". A GetSioOutputControl read is queued straight after the change.
        /// </summary>
        public void SetSioOutputControl(int port, int param)
        {
            string cmd = "x _ <#PPACLE" + port.ToString() + param.ToString() + "#";
            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
            GetSioOutputControl();
        }
        //Smart IO Module Input Control
        public void GetSioInputControl()
        {
            string cmd = "x _ <#PPACIS00#";

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }

        /// <summary>
        /// led and param digits are concatenated into the frame, so led 2 with param 1 gives
        /// "&lt;#PPACST21#".
        /// </summary>
        public void SetSioStatusLedControl(int led, int param)
        {
            string cmd = "x _ <#PPACST" + led.ToString() + param.ToString() + "#";

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        public void GetSioVersion()
        {
            string cmd = "x _ <#PPACGV00#";
            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        public void SetSioTxRxClear()
        {
            string cmd = "x _ <#PPACCL00#";
            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        /// <summary>
        /// enable is placed after a fixed 0, so 1 gives "&lt;#PPACPR01#". A two-digit value
        /// lengthens the field.
        /// </summary>
        public void SetSioTestMode(int enable)
        {
            string cmd = "x _ <#PPACPR0" + enable.ToString() + "#";
            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, false);
        }
        /// <summary>
        /// Refuses while Inventorying is set: instead of queuing, it raises a synthetic
        /// TagResponseCode event carrying "&gt;9C91\r\n" and the "91" text, the same shape a reader
        /// reply has. Otherwise TagReading is set, which clears Inventorying, so the "T" lines that
        /// follow are reported as GetTagMemory. Bank 3, word 0 and length 4 without a password send
        /// "r 3 0 4". ISO18000_6B queues nothing.
        /// </summary>
        public void ReadTagMemory(TagType type, uint bank, uint location, uint length, string password)
        {
            currentEvent = ReaderEventKind.GetTagMemory;
            if ((readerState & ReaderState.Inventorying) > 0)
            {
                if (readerEvent != null) readerEvent(this, new ReaderEventArgs(ReaderEventKind.TagResponseCode, responses["91"], Encoding.ASCII.GetBytes(">9C91\r\n"), 7));
                return;
            }

            SetReaderState(ReaderState.TagReading);
            switch (type)
            {
                case TagType.ISO18000_6B: break;
                case TagType.ISO18000_6C_GEN2:
                    string cmd = "r " + bank + " " + location + " " + length;
                    if (!string.IsNullOrEmpty(password))
                    {
                        cmd += " " + password;
                    }
                    byte[] payload = Encoding.ASCII.GetBytes(cmd);
                    AddPacket(payload, payload.Length, true);
                    break;
            }
        }
        /// <summary>
        /// Same refusal while inventorying as ReadTagMemory, but TagReading is not set. A reply
        /// that matches no known family is therefore labelled through currentEvent, as
        /// SetTagMemory.
        /// </summary>
        public void WriteTagMemory(TagType type, uint bank, uint location, string data, string password)
        {
            currentEvent = ReaderEventKind.SetTagMemory;
            if ((readerState & ReaderState.Inventorying) > 0)
            {
                if (readerEvent != null) readerEvent(this, new ReaderEventArgs(ReaderEventKind.TagResponseCode, responses["91"], Encoding.ASCII.GetBytes(">9C91\r\n"), 7));
                return;
            }
            switch (type)
            {
                case TagType.ISO18000_6B: break;
                case TagType.ISO18000_6C_GEN2:
                    string cmd = "w " + bank + " " + location + " " + data;

                    if (!string.IsNullOrEmpty(password))
                    {
                        cmd += " " + password;
                    }
                    byte[] payload = Encoding.ASCII.GetBytes(cmd);
                    AddPacket(payload, payload.Length, true);
                    break;
            }
        }
        /// <summary>
        /// Writes tagId as an EPC to bank 1, starting at word 1. The data comes from
        /// MakeEpcHexFromText and begins with the matching PC word, so "ABCD" sends "w 1 1
        /// 100041424344" when no password is given.
        /// </summary>
        public void WriteTagMemory(string tagId, string password)
        {
            currentEvent = ReaderEventKind.SetTagMemory;
            if ((readerState & ReaderState.Inventorying) > 0)
            {
                if (readerEvent != null) readerEvent(this, new ReaderEventArgs(ReaderEventKind.TagResponseCode, responses["91"], Encoding.ASCII.GetBytes(">9C91\r\n"), 7));
                return;
            }

            //epc
            int nBank = 1;
            int nLocation = 1;

            string cmd = "w " + nBank + " " + nLocation + " " + MakeEpcHexFromText(tagId);

            if (!string.IsNullOrEmpty(password))
            {
                cmd += " " + password;
            }
            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, true);
        }

        /// <summary>
        /// Lock and kill follow the same pattern: refused with the synthetic "91" reply while
        /// inventorying, otherwise queued with a reply expected. A null or empty password is left
        /// out of the lock command.
        /// </summary>
        public void LockTag(string mask, string action, string password)
        {
            currentEvent = ReaderEventKind.LockTag;
            if ((readerState & ReaderState.Inventorying) > 0)
            {
                if (readerEvent != null) readerEvent(this, new ReaderEventArgs(ReaderEventKind.TagResponseCode, responses["91"], Encoding.ASCII.GetBytes(">9C91\r\n"), 7));
                return;
            }
            string cmd = "l " + mask + " " + action;

            if (!string.IsNullOrEmpty(password))
            {
                cmd += " " + password;
            }
            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, true);
        }
        public void KillTag(string password)
        {
            currentEvent = ReaderEventKind.KillTag;
            if ((readerState & ReaderState.Inventorying) > 0)
            {
                if (readerEvent != null) readerEvent(this, new ReaderEventArgs(ReaderEventKind.TagResponseCode, responses["91"], Encoding.ASCII.GetBytes(">9C91\r\n"), 7));
                return;
            }
            string cmd = "k " + password;

            byte[] payload = Encoding.ASCII.GetBytes(cmd);
            AddPacket(payload, payload.Length, true);
        }

        /// <summary>
        /// Turns text into a PC word followed by EPC hex. The UTF-8 bytes become hex, and an odd
        /// byte count is padded with 20 so the data fills whole 16-bit words. The prefix works out
        /// to the word count times 0x800 in hex: 1 word gives "0800", 2 words "1000", 3 words
        /// "1800". For example, "ABC" is 414243, padded to 41424320 (2 words), giving
        /// "100041424320". Beyond 31 words the prefix grows to five digits.
        /// </summary>
        public string MakeEpcHexFromText(string tagId)
        {
            byte[] b = Encoding.UTF8.GetBytes(tagId);
            string hex = BitConverter.ToString(b).Replace("-", "");
            if (((hex.Length >> 1) % 2) > 0) hex += "20"; // pcbits must be %4=0 
            int nPCBitsLength = (hex.Length >> 2) + 1; // bitsTilEPC/4+1
            int nEvenLength = nPCBitsLength >> 1; 
            int nOddLength = nPCBitsLength % 2; 
            string hexPCBits = (nOddLength == 0) ? String.Format("{0:X}800", nEvenLength - 1) : String.Format("{0:X}000", nEvenLength);
            hex = hexPCBits + hex;
            return hex;
        }

        /// <summary>
        /// Reverses the hex step and decodes the bytes as UTF-8; an odd-length string returns
        /// empty. Digits are read as uppercase hex: any character from 'A' upward counts as a
        /// letter, so "414243" gives "ABC", while lowercase letters produce other byte values.
        /// </summary>
        public string MakeTextFromHex(string hex)
        {
            if ((hex.Length % 2) > 0) return string.Empty;

            int i;
            char c, c1;
            byte b;
            byte b1;

            byte[] bytes = new byte[hex.Length >> 1];
            for (i = 0; i < hex.Length; i += 2)
            {
                c = hex[i];
                c1 = hex[i + 1];
                b = (byte)((c >= 'A') ? (c - 'A' + 10) : (c - '0'));
                b1 = (byte)((c1 >= 'A') ? (c1 - 'A' + 10) : (c1 - '0'));
                bytes[i >> 1] = (byte)((b << 4) + b1);
            }
            Decoder uniDecoder = Encoding.UTF8.GetDecoder();
            int nCharCount = uniDecoder.GetCharCount(bytes, 0, bytes.Length);
            char[] text = new char[nCharCount];
            nCharCount = uniDecoder.GetChars(bytes, 0, bytes.Length, text, 0);
            return new string(text);
        }
        // command interface end


        //////////
        private bool Send(byte category,byte command,byte[] payload, int length, bool bResponseRequired)
        {
            // Builds a binary frame in sndBuf: category, command, then the total length including
            // the 4-byte header, low byte first, followed by the payload. A 10-byte payload gives
            // a length of 14, so bytes 2 and 3 are 0E and 00. When payload is null but length is
            // positive, as in the ftp ready step, the data already placed at offset 4 is framed
            // unchanged. The frame is sent from the calling thread, and a reply expectation starts
            // the reply timer.
            int nLength = (4 + length);
            sndBuf[0] = category;
            sndBuf[1] = command;
            sndBuf[2] = (byte)(nLength);
            sndBuf[3] = (byte)(nLength >> 8);
            if (payload != null && length > 0)
            {
                Array.Copy(payload, 0, sndBuf, 4, length);
            }
            if (Send(socket, sndBuf, nLength, M_TIMEOUT))
            {
                if (bResponseRequired)
                {
                    watch.Start();
                }
                return true;
            }
            return false;
        }
        public string UpgradeFileName { get { return upgradefilename; } }
        private string upgradefilename = "";
        /// <summary>
        /// Starts sending a file. The file is opened for shared reading and kept in ftpFile. A
        /// transfer frame is then sent with a reply expected; it carries the name after the last
        /// backslash, the length and an optional item, joined by '|' in the system default
        /// encoding, so a 2048-byte file "a.bin" gives "a.bin|2048". Replies are Variable frames,
        /// so PacketType must be Variable for Analyzable to find them; ftp then streams the blocks.
        /// Failure to open or send raises FtpFileError.
        /// </summary>
        public void transfer(string fileName, string item)
        {
            bool bOpen = false;
            ReaderEventKind eventKind = ReaderEventKind.None;
            upgradefilename = fileName;
            try
            {                
                ftpFile = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                bOpen = true;
            }
            catch (Exception)  
            { 
                eventKind = ReaderEventKind.FtpFileError;  
            }
            if (bOpen)
            {
                int nPos = fileName.LastIndexOf('\\')+1;
                string filename = fileName.Substring(nPos, fileName.Length - nPos);
                string upgradeInfo = filename + "|" + ftpFile.Length.ToString();
                if (!string.IsNullOrEmpty(item))
                {
                    upgradeInfo += "|" + item;
                }
                byte[] payload = Encoding.Default.GetBytes(upgradeInfo);
                bool bResponse = Send((byte)CommandType.ftp, (byte)FtpCommandType.transfer, payload, payload.Length, true);
                eventKind = (bResponse)? ReaderEventKind.None : ReaderEventKind.FtpFileError;
                if (!bResponse)
                {
                    ftpFile.Close();
                }
            }
            if (eventKind != ReaderEventKind.None && readerEvent != null)
            {
                readerEvent.Invoke(this, new ReaderEventArgs(eventKind, string.Empty, null, 0)); 
            }
        }
        private enum CommandType
        {
            ftp = 1,
        }
        private enum FtpCommandType
        {
            /// <summary>
            /// Step codes carried in the second header byte. transfer is 1 and the rest follow in
            /// order, so ready is 2, error 3, block 4 and eof 5.
            /// </summary>
            transfer = 1, ready, error,block,eof,
        }
        /// <summary>
        /// Handles one file-transfer frame from rcvBuf, acting as sender or receiver depending on
        /// the step. As receiver, a transfer request creates the file and is answered with ready or
        /// error, and each block is appended and answered with ready. As sender, each ready is
        /// answered with the next block of up to 1024 bytes, or with eof once the file is
        /// exhausted. error and eof from the peer close the file and raise the matching event; no
        /// frame is sent back.
        /// </summary>
        private void ftp()
        {
            char[] separator = new char[] { '|' };
            string[] package;
            bool bResponse;
            ReaderEventKind eventKind = ReaderEventKind.None;
            string message = string.Empty;
            FtpCommandType command = (FtpCommandType)rcvBuf[1];
            switch (command)
            {
                case FtpCommandType.transfer:
                    // The request is the text after the 4-byte header, split on '|'. Only the
                    // first field, the name, is read here.
                    string strText = Encoding.Default.GetString(rcvBuf, 4, nTotalReceive - 4);
                    package = strText.Split(separator, StringSplitOptions.None); 
                    bool bOpen = false;
                    try
                    {
                        // Path.GetFileName strips any directory part, and empty, "." or ".." names
                        // are rejected. The file is therefore created under the current working
                        // directory, and FileMode.Create overwrites an existing file of that name.
                        string receiveName = Path.GetFileName(package[0]);
                        if (string.IsNullOrEmpty(receiveName) || receiveName == "." || receiveName == "..")
                        {
                            throw new IOException(package[0]);
                        }
                        ftpFile = new FileStream(receiveName, FileMode.Create, FileAccess.Write, FileShare.None);
                        bOpen = true;
                    }
                    catch (Exception)
                    {
                        eventKind = ReaderEventKind.FtpFileError;
                    }
                    // bOpen decides both the step sent back and whether a reply is awaited
                    // afterwards.
                    command = (bOpen) ? FtpCommandType.ready : FtpCommandType.error;
                    bResponse = Send((byte)CommandType.ftp, (byte)command,null, 0 , bOpen);
                    if (bOpen)
                    {
                        eventKind = (bResponse) ? ReaderEventKind.None : ReaderEventKind.FtpFileError;
                        if (!bResponse)
                        {
                            ftpFile.Close();
                        }
                    }
                    if (eventKind != ReaderEventKind.None && readerEvent != null)
                    {
                        readerEvent.Invoke(this, new ReaderEventArgs(eventKind, string.Empty, null, 0));
                    }
                    return;
                case FtpCommandType.ready:
                    bool bReadOk = false;
                    int count = 0;
                    try
                    {
                        // The block is read straight into sndBuf after the header slot, so the
                        // Send below frames it in place with count as the payload length. A read
                        // of 0 bytes means end of file, and eof is sent without expecting a reply.
                        // A 2500-byte file goes out as blocks of 1024, 1024 and 452 bytes, then
                        // eof.
                        count = ftpFile.Read(sndBuf, 4, M_BLOCK);
                        bReadOk = true;
                    }
                    catch (IOException)
                    {
                        eventKind = ReaderEventKind.FtpFileError;
                    }
                    command = (bReadOk)? (count > 0)? FtpCommandType.block:FtpCommandType.eof: FtpCommandType.error;
                    bResponse = Send((byte)CommandType.ftp, (byte)command,null, count, command == FtpCommandType.block);
                    if (bReadOk)
                    {
                        // After a block, the progress message is position/length, such as
                        // "2048/2500". After eof, the file is closed and FtpCompleted is set.
                        eventKind = (bResponse) ? (command != FtpCommandType.block)? ReaderEventKind.FtpEof: ReaderEventKind.FtpBlock : ReaderEventKind.FtpFileError;
                        if (eventKind == ReaderEventKind.FtpBlock)
                        {
                            message = ftpFile.Position.ToString() + "/" + ftpFile.Length.ToString();
                        }
                        else
                        {
                            ftpFile.Close();
                            if (eventKind == ReaderEventKind.FtpEof)
                            {
                                FtpCompleted = true; //upgrade
                            }
                        }
                    }
                    else
                    {
                        ftpFile.Close();
                    }
                    if (readerEvent != null)
                    {
                        readerEvent.Invoke(this, new ReaderEventArgs(eventKind,message, null, 0));
                    }
                    return;
                case FtpCommandType.block:
                    bool bWriteOk = false;
                    try
                    {
                        // The payload is everything after the 4-byte header, nTotalReceive - 4
                        // bytes. The Variable length rule in Analyzable guarantees the whole frame
                        // is present.
                        ftpFile.Write(rcvBuf, 4, nTotalReceive - 4);
                        bWriteOk = true;
                    }
                    catch (IOException)
                    {
                        eventKind = ReaderEventKind.FtpFileError;
                    }
                    command = (bWriteOk) ? FtpCommandType.ready : FtpCommandType.error;
                    bResponse = Send((byte)CommandType.ftp, (byte)command,null, 0, bWriteOk);
                    if (bWriteOk)
                    {
                        eventKind = (bResponse) ? ReaderEventKind.FtpBlock : ReaderEventKind.FtpFileError;
                        if (!bResponse)
                        {
                            ftpFile.Close();
                        }
                    }
                    else
                    {
                        ftpFile.Close();
                    }
                    if (readerEvent != null)
                    {
                        readerEvent.Invoke(this, new ReaderEventArgs(eventKind, string.Empty, null, 0));
                    }
                    return;
                case FtpCommandType.error:
                    ftpFile.Close();
                    if (readerEvent != null)
                    {
                        readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.FtpFileError, string.Empty, null, 0));
                    };
                    break;
                case FtpCommandType.eof:
                    ftpFile.Close();
                    if (readerEvent != null)
                    {
                        readerEvent.Invoke(this, new ReaderEventArgs(ReaderEventKind.FtpEof, string.Empty, null, 0));
                    };
                    break;
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////
        //
        // Serial interface
        //
        public bool ConnectSerial(string portName, int baudRate)
        {
            // Opens a serial link after confirming the name appears in SerialPort.GetPortNames by
            // substring match, so "COM1" is also accepted when only "COM10" exists. An unknown
            // port returns false without raising any event. The port is 8N1 at baudRate, with a
            // 333 ms read timeout and a 2664 ms write timeout. SerialHandler starts before the
            // Connected event is raised. Any open failure raises Disconnected with the exception
            // message.
            Initialize();
            bool rt = false;
            ReaderEventKind eventKind = ReaderEventKind.Disconnected;
            string message;
            foreach (string s in SerialPort.GetPortNames())
            {
                if (s.Contains(portName))
                {
                    rt = true;
                }
            }
            if (!rt)
            {
                return rt;
            }
            rt = false;
            try
            {
                port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
                port.ReadTimeout = 333;   // fixed minimum = 306(one byte time, 38400bps). 
                port.WriteTimeout = 8 * 333;
                port.Open();
                Thread myThread = new Thread(new ParameterizedThreadStart(SerialHandler));
                myThread.Start(this);
                rt = true;
                eventKind = ReaderEventKind.Connected;
                message = eventKind.ToString();
            }
            catch (InvalidOperationException ioe)
            {
                message = ioe.Message;
            }
            catch (IOException ioe)
            {
                message = ioe.Message;
            }
            catch (UnauthorizedAccessException uae)
            {
                message = uae.Message;
            }
            catch (Exception)
            {
                message = Unknown;
            }
            if (readerEvent != null)
            {
                readerEvent.Invoke(this, new ReaderEventArgs(eventKind, message, null, 0));
            }
            return rt;
        }
        /// <summary>
        /// Serial counterpart of SocketHandler. It reads one byte at a time, letting the 333 ms
        /// read timeout pace the loop instead of a sleep, then sends at most one queued packet. A
        /// TimeoutException only means no byte arrived. The loop has no exit flag: it leaves
        /// through a catch block that disposes the reader and raises Disconnected, for example once
        /// Dispose has closed and cleared port. Unlike the socket handler, a reply timeout here
        /// does not clear Monitoring.
        /// </summary>
        private void SerialHandler(Object state)
        {
            SetReaderState(ReaderState.Handling);
            try
            {
                while (true)
                {
                    if (watch.IsRunning && watch.ElapsedMilliseconds > M_TIMEOUT)
                    {
                        watch.Reset();
                        nTotalReceive = 0;
                        if (readerEvent != null) readerEvent(this, new ReaderEventArgs(ReaderEventKind.timeout, ReaderEventKind.timeout.ToString(), null, 0));
                    }
                    int nReceive;
                    try
                    {
                        nReceive = port.Read(rcvBuf, nTotalReceive, 1);
                        if (nReceive > 0)
                        {
                            // Partial frames do not start the reply timer here; only sends that
                            // expect a reply do.
                            if (Analyzable(nReceive))
                            {
                                watch.Reset();
                                Analyze(rcvBuf);
                                nTotalReceive = 0;
                            }
                        }
                    }
                    catch (TimeoutException)
                    {
                    }
                    catch (IOException ioe)
                    {
                        UnSetReaderState(ReaderState.All);
                        Dispose();  
                        if (readerEvent != null) readerEvent(this, new ReaderEventArgs(ReaderEventKind.Disconnected, ioe.Message, closeType));   //port close exception
                        break;
                    }
                    catch (ObjectDisposedException ode)
                    {
                        UnSetReaderState(ReaderState.All);
                        Dispose();  // for reconnect
                        if (readerEvent != null) readerEvent(this, new ReaderEventArgs(ReaderEventKind.Disconnected, ode.Message, closeType));   //port close exception
                        break;
                    }
                    catch (Exception)
                    {
                        UnSetReaderState(ReaderState.All);
                        Dispose();  
                        if (readerEvent != null) readerEvent(this, new ReaderEventArgs(ReaderEventKind.Disconnected, Unknown, closeType));  //Open, UnAuthorized
                        break;
                    }

                    bool bResponseRequired;
                    int nSend = GetPacket(sndBuf, out bResponseRequired);
                    if (nSend > 0)
                    {
                        if (Send(port, sndBuf, nSend))
                        {
                            if (bResponseRequired)
                            {
                                watch.Start();
                            }
                        }
                    }
                }
                UnSetReaderState(ReaderState.All);
            }
            catch (Exception e)
            {
                if (readerEvent != null) readerEvent(this, new ReaderEventArgs(ReaderEventKind.Disconnected, e.Message, closeType));
            }
        }
        /// <summary>
        /// Blocking write of the whole packet. A timeout after WriteTimeout, or any other
        /// exception, returns false and leaves nTotalSend at 0.
        /// </summary>
        private bool Send( SerialPort port, byte[] packet, int nLength)
        {
            bool success = false;
            nTotalSend = 0;
            try
            {
                port.Write(packet, 0, nLength);
                nTotalSend = nLength;
                success = true;
            }
            catch(InvalidOperationException)
            { 
            }
            catch(TimeoutException)
            {
            }
            catch(Exception)
            {
            }
            return success;
        }
    }
 }
