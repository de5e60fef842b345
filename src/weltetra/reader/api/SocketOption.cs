using System;
using System.Net.Sockets;

namespace weltetra.reader.api
{
    public static class SocketOption
    {
        /// <summary>
        /// Turns TCP keep-alive on: the first probe after keepAliveTime ms idle, then one each keepAliveTime ms.
        /// </summary>
        public static void SetKeepAlive(Socket socket, int keepAliveTime)
        {
            byte[] values = new byte[12];
            BitConverter.GetBytes(1).CopyTo(values, 0);
            BitConverter.GetBytes(keepAliveTime).CopyTo(values, 4);
            BitConverter.GetBytes(keepAliveTime).CopyTo(values, 8);
            socket.IOControl(IOControlCode.KeepAliveValues, values, null);
        }
    }
}
