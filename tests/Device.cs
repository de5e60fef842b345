/*
 * Device runs ReaderDevice.exe under mono in a fresh temp folder and reads its port from its first
 * output line. Events queues everything a Reader raises and lets a test wait, with a deadline, for
 * one kind. Events.Connect ties them together, subscribing before ConnectSocket so that Connected
 * cannot be raised before the queue exists.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using weltetra.reader.api;
using Xunit;

namespace ReaderTests
{
    /// <summary>The stand-in reader (stubs/ReaderDevice) in its own process, on 127.0.0.1 and a free port.</summary>
    sealed class Device : IDisposable
    {
        private readonly Process process;
        public readonly int Port;
        /// <summary>
        /// A new GUID per device, used as the process's working folder, so files the device writes
        /// land here and tests never collide.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public Device(string args = "0")
        {
            Directory.CreateDirectory(Folder);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReaderDevice.exe");
            // The exe path is quoted so a base directory with spaces survives. Both redirections
            // are needed: stdout for the port line, stdin for Type.
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Folder,
            });
            // Blocks until the device prints its first line. Only the text after the last colon is
            // parsed, so a line ending in ":40123" gives Port 40123.
            string line = process.StandardOutput.ReadLine();
            Port = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
        }
        public void Type(string line)
        {
            process.StandardInput.WriteLine(line);
            // Flushing hands the line to the device at once rather than leaving it in the writer's
            // buffer.
            process.StandardInput.Flush();
        }
        public void Dispose()
        {
            // Kill is only called while the process runs; WaitForExit then waits until it has
            // ended.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>A Reader's events as they come, read with a deadline.</summary>
    sealed class Events
    {
        /// <summary>
        /// Filled from whatever thread raises ReaderEvent and drained by the test thread.
        /// </summary>
        private readonly BlockingCollection<ReaderEventArgs> queue = new BlockingCollection<ReaderEventArgs>();

        public Events(Reader reader)
        {
            // a payload may be the reader's receive buffer, which the next frame overwrites: keep a copy
            reader.ReaderEvent += (sender, e) => queue.Add(e.Payload == null ? e : new ReaderEventArgs(e.EventKind, e.Message, (byte[])e.Payload.Clone(), e.Length));
        }
        public ReaderEventArgs Next(ReaderEventKind? kind = null, int ms = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            ReaderEventArgs e;
            // Each wait uses only what is left of ms, so with ms 5000 and 4800 already spent it
            // waits 200 ms. Events of other kinds are taken and dropped, and with ms 0 only events
            // already queued are seen.
            while (queue.TryTake(out e, Math.Max(0, ms - (int)watch.ElapsedMilliseconds)))
            {
                if (kind == null || e.EventKind == kind)
                {
                    // the handler runs on the reader's thread, which resets the last command's kind after
                    // raising an answer: let it finish before the test sends the next command
                    Thread.Sleep(50);
                    return e;
                }
            }
            // For example "no Timer within 0 ms".
            throw new Xunit.Sdk.XunitException("no " + kind + " within " + ms + " ms");
        }
        public string NextText(ReaderEventKind kind, int ms = 5000)
        {
            return Text(Next(kind, ms));
        }
        public bool None(ReaderEventKind? kind, int ms)
        {
            try
            {
                // Any event found is consumed, so None(kind, ms) returns true only when nothing
                // matching arrives in time.
                Next(kind, ms);
                return false;
            }
            catch (Xunit.Sdk.XunitException)
            {
                return true;
            }
        }
        public static string Text(ReaderEventArgs e)
        {
            // Only the first Length bytes are decoded, not the whole buffer, and trailing CR, LF
            // and NUL are stripped.
            return Encoding.ASCII.GetString(e.Payload, 0, e.Length).TrimEnd('\r', '\n', '\0');
        }

        public static Reader Connect(Device device, out Events events, ConnectType type = ConnectType.Tcp)
        {
            Reader reader = new Reader(type);
            events = new Events(reader);
            reader.ConnectSocket("127.0.0.1", device.Port);
            events.Next(ReaderEventKind.Connected);
            return reader;
        }
    }
}
