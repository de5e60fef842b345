/*
 * Runs one Reader connection from the command line and prints each event it raises, until a
 * Disconnected event releases the final wait.
 */
using System;
using System.Text;
using System.Threading;
using weltetra.reader.api;

namespace ReaderExample
{
    /// <summary>
    /// mono ReaderExample.exe host port: connects a Reader, prints each event, gets the version,
    /// inventories for a moment, stops and closes.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Reader reader = new Reader(ConnectType.Tcp);
            ManualResetEvent disconnected = new ManualResetEvent(false);
            reader.ReaderEvent += (sender, e) =>
            {
                // Payload is null on events that carry no data; otherwise only its first Length
                // bytes are decoded as ASCII and trimmed.
                string payload = e.Payload == null ? "" : Encoding.ASCII.GetString(e.Payload, 0, e.Length).Trim();
                Console.WriteLine("{0} {1} {2}", e.EventKind, e.Message, payload);
                if (e.EventKind == ReaderEventKind.Disconnected) disconnected.Set();
            };
            // args[0] is the host and args[1] the port; a missing or non-numeric argument throws
            // before anything connects.
            reader.ConnectSocket(args[0], int.Parse(args[1]));
            // Fixed pauses space the commands, and nothing waits for an answer, so a slow answer
            // can print after the next command has gone out.
            Thread.Sleep(500);
            reader.GetVersion(1);
            Thread.Sleep(500);
            reader.ReadTagId(TagType.ISO18000_6C_GEN2, ReadType.MULTI);
            Thread.Sleep(1000);
            reader.StopOperation();
            Thread.Sleep(500);
            reader.Close(CloseType.Close);
            // Waits at most 2000 ms for the Disconnected event, then ends either way.
            disconnected.WaitOne(2000);
        }
    }
}
