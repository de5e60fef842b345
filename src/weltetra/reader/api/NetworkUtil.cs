/*
 * Finds IPv4 TCP connections to a given remote address and port in the Windows TCP table from
 * iphlpapi.dll, and asks Windows to delete them so the local side drops them without a normal
 * close. The table is read into unmanaged memory, scanned as MIB_TCPROW structs and freed in the
 * finally block.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace weltetra.reader.api
{
    public static class NetworkUtil
    {
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const int MIB_TCP_STATE_DELETE_TCB = 12;

        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW
        {
            public int dwState;
            public int dwLocalAddr;
            public int dwLocalPort;
            public int dwRemoteAddr;
            public int dwRemotePort;
        }

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int GetTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder);
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SetTcpEntry(ref MIB_TCPROW pTcpRow);

        /// <summary>
        /// Drops this machine's TCP connections to ip:port.
        /// </summary>
        public static void CloseRemoteIPPort(string ip, int port)
        {
            // With size 0 and a zero pointer, the first call reports the needed size by returning
            // 122; freeing the zero pointer on the first pass does nothing.
            int size = 0;
            IntPtr table = IntPtr.Zero;
            try
            {
                // the table may grow between asking its size and reading it
                while (GetTcpTable(table, ref size, false) == ERROR_INSUFFICIENT_BUFFER)
                {
                    Marshal.FreeHGlobal(table);
                    table = Marshal.AllocHGlobal(size);
                }
                // The address bytes are already in network order, which is how dwRemoteAddr holds
                // them, so the two ints compare directly.
                int remoteAddr = BitConverter.ToInt32(IPAddress.Parse(ip).GetAddressBytes(), 0);
                // On a little-endian host this swaps the bytes: port 5578 (0x15CA) becomes 0xCA15,
                // 51733. The ushort cast keeps ports above 32767 from turning negative.
                int remotePort = (ushort)IPAddress.HostToNetworkOrder((short)port);
                int rowSize = Marshal.SizeOf(typeof(MIB_TCPROW));
                // The table starts with a 4-byte entry count, so row i is read at offset 4 + i *
                // rowSize.
                int count = Marshal.ReadInt32(table);
                for (int i = 0; i < count; i++)
                {
                    MIB_TCPROW row = (MIB_TCPROW)Marshal.PtrToStructure(new IntPtr(table.ToInt64() + 4 + i * rowSize), typeof(MIB_TCPROW));
                    // Only the low 16 bits of dwRemotePort are compared, because the Win32 docs
                    // leave the upper bits undefined.
                    if (row.dwRemoteAddr == remoteAddr && (row.dwRemotePort & 0xFFFF) == remotePort)
                    {
                        row.dwState = MIB_TCP_STATE_DELETE_TCB;
                        SetTcpEntry(ref row);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
        }
    }
}
