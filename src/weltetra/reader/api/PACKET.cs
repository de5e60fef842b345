using System;

namespace weltetra.reader.api
{
    /// <summary>
    /// One command frame as the reader reads it: '>' + payload + "\r\n".
    /// </summary>
    internal class PACKET
    {
        public byte[] packet;
        public bool bResponseRequired;

        public PACKET(byte[] payload, int length, bool bResponseRequired)
        {
            packet = new byte[length + 3];
            packet[0] = (byte)'>';
            Array.Copy(payload, 0, packet, 1, length);
            packet[length + 1] = (byte)'\r';
            packet[length + 2] = (byte)'\n';
            this.bResponseRequired = bResponseRequired;
        }
    }
}
