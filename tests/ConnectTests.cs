/*
 * Drives a Reader against loopback sockets, the ReaderDevice process and a socat pseudo-terminal,
 * and checks the events it raises. Each test subscribes an Events queue before connecting so no
 * event is missed. It then calls a Reader method and waits on the queue for the event kind that
 * answers it. Connects, refusals, connect timeouts, dial-in accepts, serial links, NLNetwork frame
 * parsing and unanswered commands are covered. Most tests end with Close(CloseType.Close) so the
 * reader lets go of its connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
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
                Reader reader = new Reader(ConnectType.Tcp);
                Events events = new Events(reader);
                reader.KeepAliveTime = 5000;
                reader.ConnectSocket("127.0.0.1", device.Port);
                // A successful connect is reported as a Connected event whose message is the word
                // Connected.
                Assert.Equal("Connected", events.Next(ReaderEventKind.Connected).Message);
                reader.GetVersion(1);
                // NextText trims the line ending, so the device's answer to GetVersion(1) compares
                // as bare text.
                Assert.Equal(">v1ReaderDevice 1.0", events.NextText(ReaderEventKind.Version));
                reader.Close(CloseType.Close);
                // The Disconnected event carries back the CloseType that was passed to Close.
                Assert.Equal(CloseType.Close, events.Next(ReaderEventKind.Disconnected).CloseType);
            }
        }

        [Fact]
        public void ConnectTimeOutGivesOneDisconnectedAndDropsTheHalfOpenConnection()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            // Backlog 0 and a listener that never accepts: the test relies on the queued client
            // filling the pending queue, so the reader's handshake cannot finish and
            // ConnectTimeOut must expire.
            listener.Start(0);
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (TcpClient queued = new TcpClient("127.0.0.1", port))
            {
                Reader reader = new Reader(ConnectType.Tcp);
                Events events = new Events(reader);
                reader.ConnectTimeOut = 300;
                reader.ConnectSocket("127.0.0.1", port);
                // 10060 is the Winsock connection-timed-out code; the timeout is matched by that
                // exception's message text.
                Assert.Equal(new SocketException(10060).Message, events.Next(ReaderEventKind.Disconnected).Message);
                // No event of any kind may follow within a second, so the timeout yields exactly
                // one Disconnected.
                Assert.True(events.None(null, 1000));
                // /proc/net/tcp writes ports as four uppercase hex digits, so port 40000 becomes
                // ":9C40 ". Characters 20 to 34 of a row hold the remote-address column and the
                // space after it, so a match means a socket still has this listener as its peer.
                string remote = ":" + port.ToString("X4") + " ";
                Assert.DoesNotContain(File.ReadAllLines("/proc/net/tcp").Skip(1), row => row.Substring(20, 15).Contains(remote));
            }
            listener.Stop();
        }

        [Fact]
        public void EverySubscriberLearnsHowAConnectEnds()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Starting and stopping a listener on port 0 leaves a port that nothing listens on for
            // the rest of the test.
            listener.Stop();
            Reader reader = new Reader(ConnectType.Tcp);
            reader.ConnectSocket("localhost", port); // no subscriber: nobody to tell
            // Both handlers hang on the same ReaderEvent, so each queue gets its own copy of every
            // event.
            Events first = new Events(reader), second = new Events(reader);
            reader.ConnectSocket("localhost", port);
            // A connect by host name ends with Reader.Unknown as its message, while the IP literal
            // below carries the refusal text.
            Assert.Equal(Reader.Unknown, first.Next(ReaderEventKind.Disconnected).Message);
            Assert.Equal(Reader.Unknown, second.Next(ReaderEventKind.Disconnected).Message);
            // The failed attempt leaves IsConnecting cleared before the next ConnectSocket.
            Assert.False(reader.IsConnecting);
            reader.ConnectSocket("127.0.0.1", port); // refused
            // 10061 is the Winsock connection-refused code.
            Assert.Equal(new SocketException(10061).Message, first.Next(ReaderEventKind.Disconnected).Message);
            Assert.Equal(new SocketException(10061).Message, second.Next(ReaderEventKind.Disconnected).Message);
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // This listener never accepts; the connection completes in its backlog, which is
            // enough for Connected.
            reader.ConnectSocket("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            first.Next(ReaderEventKind.Connected);
            second.Next(ReaderEventKind.Connected);
            reader.Close(CloseType.Close);
            listener.Stop();
        }

        [Fact]
        public void AcceptsAReaderThatDialsIn()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (Device device = new Device("--connect 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port))
            {
                Reader reader = new Reader(ConnectType.Tcp);
                Events events = new Events(reader);
                // AcceptSocket blocks until the device process dials in; Accept then adopts that
                // socket instead of dialing.
                reader.Accept(listener.AcceptSocket());
                events.Next(ReaderEventKind.Connected);
                // A reader taken over through Accept reports IsClient as true.
                Assert.True(reader.IsClient);
                Assert.Equal("0:0:0:0:0:0", reader.MacAddress); // loopback has no ARP entry
                // The model is already known when Connected has arrived.
                Assert.Equal(ModelType.NL_RF1000, reader.ModelType);
                reader.GetBuzzer();
                Assert.Equal(">b1", events.NextText(ReaderEventKind.Buzzer));
                reader.Close(CloseType.Close);
            }
            listener.Stop();
        }

        [Fact]
        public void ConnectsOverSerial()
        {
            const string portName = "/dev/ttyUSB9";
            Reader reader = new Reader(ConnectType.Serial);
            Events events = new Events(reader);
            // A device path that does not exist gives false, not an exception.
            Assert.False(reader.ConnectSerial("/dev/ttyNONE", 115200));
            File.Delete(portName); // a link that a killed socat left behind
            using (Device device = new Device())
            using (Process socat = Process.Start("socat", "PTY,link=" + portName + ",raw,echo=0 TCP:127.0.0.1:" + device.Port))
            {
                // socat bridges a pseudo-terminal, linked at portName, to the device's TCP port.
                // This waits up to 50 × 100 ms = 5 s for the link to appear.
                for (int i = 0; i < 50 && !File.Exists(portName); i++) Thread.Sleep(100);
                Assert.True(reader.ConnectSerial(portName, 115200));
                events.Next(ReaderEventKind.Connected);
                reader.GetVersion(1);
                Assert.Equal(">v1ReaderDevice 1.0", events.NextText(ReaderEventKind.Version));
                reader.ReadTagId(TagType.ISO18000_6C_GEN2, ReadType.ONE);
                // One ReadTagId with ReadType.ONE answers with a tag frame and then a
                // response-code frame.
                Assert.Equal(">9T3000300833B2DDD9014000000001", events.NextText(ReaderEventKind.TagId));
                Assert.Equal(">9C01", events.NextText(ReaderEventKind.TagResponseCode));
                reader.Close(CloseType.Close);
                socat.Kill();
                // Waiting for exit makes sure the terminal is gone before the last connect
                // attempt.
                socat.WaitForExit();
                Assert.False(reader.ConnectSerial(portName, 115200)); // still listed, but the port behind it is gone
            }
            File.Delete(portName);
        }

        [Fact]
        public void NLNetworkRaisesAnEventForEveryFrameWithItsText()
        {
            using (Device device = new Device())
            {
                Events events;
                // Events.Connect returns only after Connected has been raised.
                Reader reader = Events.Connect(device, out events, ConnectType.NLNetwork);
                reader.GetVersion(9);
                // Under NLNetwork a version answer is raised as a State event carrying the
                // looked-up state name.
                Assert.Equal("READY", events.Next(ReaderEventKind.State).Message);
                reader.WriteTagMemory(TagType.ISO18000_6C_GEN2, 3, 0, "BEEF", "");
                // The response code is raised with its name rather than its raw frame text.
                Assert.Equal("Success", events.Next(ReaderEventKind.TagResponseCode).Message);
                reader.ReadTagId(TagType.ISO18000_6C_GEN2, ReadType.ONE);
                Assert.Equal(">9T3000300833B2DDD9014000000001", events.NextText(ReaderEventKind.TagId));
                reader.Close(CloseType.Close);
            }

            // two frames in one receive
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Reader second = new Reader(ConnectType.NLNetwork);
            Events secondEvents = new Events(second);
            // A bare listener lets the test write raw frames to the reader itself.
            second.ConnectSocket("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            using (Socket peer = listener.AcceptSocket())
            {
                secondEvents.Next(ReaderEventKind.Connected);
                // Two CRLF-terminated frames in one send must come out as two events, in order.
                peer.Send(Encoding.ASCII.GetBytes(">9S\r\n>9C01\r\n"));
                Assert.Equal(">9S", secondEvents.NextText(ReaderEventKind.StopOperation));
                Assert.Equal("Success", secondEvents.Next(ReaderEventKind.TagResponseCode).Message);
                peer.Send(Encoding.ASCII.GetBytes(">9C77\r\n"));
                // A response code missing from the table yields "unknown", as Reader.Responses
                // does.
                Assert.Equal("unknown", secondEvents.Next(ReaderEventKind.TagResponseCode).Message);
                peer.Send(Encoding.ASCII.GetBytes(">v911\r\n"));
                // A state code missing from the table yields "unknown" in the same way.
                Assert.Equal("unknown", secondEvents.Next(ReaderEventKind.State).Message);
                second.Close(CloseType.Close);
            }
            listener.Stop();
        }

        [Fact]
        public void UnansweredCommandTimesOut()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Reader reader = new Reader(ConnectType.Tcp);
            Events events = new Events(reader);
            reader.ConnectSocket("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            // The accepted socket never writes, so GetBuzzer never gets an answer.
            using (Socket silent = listener.AcceptSocket())
            {
                events.Next(ReaderEventKind.Connected);
                Stopwatch watch = Stopwatch.StartNew();
                reader.GetBuzzer();
                events.Next(ReaderEventKind.timeout, 15000);
                // The elapsed time includes the 50 ms Next sleeps after a match. The lower bound
                // requires the reader to wait at least 11.9 s before raising timeout.
                Assert.InRange(watch.ElapsedMilliseconds, 11900, 15000);
                reader.Close(CloseType.Close);
            }
            listener.Stop();
        }
    }
}
