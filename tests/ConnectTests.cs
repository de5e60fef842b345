using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using weltetra.reader.api;
using Xunit;

namespace ReaderTests
{
    public class ConnectTests
    {
        [Fact]
        public void ConnectsOverTcpAndClosesWithItsCloseType()
        {
            using (Device device = new Device())
            {
                Events events;
                Reader reader = Events.Connect(device, out events);
                reader.GetVersion(1);
                Assert.Equal(">v1ReaderDevice 1.0", events.NextText(ReaderEventKind.Version));
                reader.Close(CloseType.Close);
                Assert.Equal(CloseType.Close, events.Next(ReaderEventKind.Disconnected).CloseType);
            }
        }

        [Fact]
        public void ConnectTimeOutGivesOneDisconnectedAndDropsTheHalfOpenConnection()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start(0);
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (TcpClient queued = new TcpClient("127.0.0.1", port))
            {
                Reader reader = new Reader(ConnectType.Tcp);
                Events events = new Events(reader);
                reader.ConnectTimeOut = 300;
                reader.ConnectSocket("127.0.0.1", port);
                Assert.Equal(new SocketException(10060).Message, events.Next(ReaderEventKind.Disconnected).Message);
                Assert.True(events.None(ReaderEventKind.Connected, 1000));
                string remote = ":" + port.ToString("X4") + " ";
                Assert.DoesNotContain(File.ReadAllLines("/proc/net/tcp").Skip(1), row => row.Substring(20, 15).Contains(remote));
            }
            listener.Stop();
        }
    }
}
