/*
 * Holds the per-instance state that Reader's connection code, handler threads and command methods
 * share, plus static lookup tables that the static constructor fills. rcvBuf and nTotalReceive
 * form the receive buffer and its fill level. packets is the outgoing queue, guarded by
 * lockOfPackets, and readerState is guarded by lockReaderState.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO.Ports;
using System.IO;
using System.Diagnostics;

namespace weltetra.reader.api
{
    public partial class Reader : IDisposable
    {
        private static Dictionary<string, string> responses;
        private static Dictionary<string, string> states;
        private ReaderCommandQueue readerqueue;
        private ModelType modelType;
        public static string[] ModelNames;
        private ConnectType connectType;
        private PacketType packetType;
        private Socket socket;
        private int antennaState;
        private TagType tagType;
        private ReaderEventHandler readerEvent;
        private ReaderEventKind currentEvent;
        private CloseType closeType;
        private ReaderState readerState;
        private MonitorState monitorState;
        public const int delay = 132;
        private int connectTimeOut = 1000;
        private int keepAliveTime = 60000;
        private string ipAddr = string.Empty;
        private int socketPort = 5578;
        private Object lockReaderState = new Object();
        private System.Windows.Forms.Timer timer;
        private string timerMessage = string.Empty;
        /// <summary>
        /// These are the buffer sizes, the reply timeout in milliseconds and the file block size.
        /// All four are assigned once, in the static constructor.
        /// </summary>
        private static readonly int M_RCVBUF;
        private static readonly int M_SNDBUF;
        private static readonly int M_TIMEOUT;
        private Stopwatch watch = new Stopwatch();
        private int nTotalSend;
        private int nTotalReceive;
        private byte[] rcvBuf;
        private byte[] sndBuf;
        private List<PACKET> packets = new List<PACKET>();
        private Object lockOfPackets = new Object();
        /// <summary>
        /// Set when a handler thread starts and cleared by Close, which ends the socket handler
        /// loop at its next check.
        /// </summary>
        private bool IsRunningThread;
        private FileStream ftpFile;
        private static readonly int M_BLOCK;
        public bool FtpCompleted;
        private SerialPort port;
        public const string Unknown = "Unknown";
    }
}
