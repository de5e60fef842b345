/*
 * Exercises the Reader's bulk paths against ReaderDevice. Monitor mode streams tag records between
 * a count frame and an end frame. Files move in both directions, with block progress events and
 * byte-for-byte checks of each copy.
 */
using System;
using System.IO;
using System.Threading;
using weltetra.reader.api;
using Xunit;

namespace ReaderTests
{
    public class TransferTests
    {
        [Fact]
        public void MonitorReportsEachTagRecordAndEnds()
        {
            using (Device device = new Device())
            {
                Events events;
                Reader reader = Events.Connect(device, out events);
                reader.PacketType = PacketType.Monitor;
                reader.Monitor();
                Assert.True(reader.IsMonitoring);
                Assert.Equal(">Q93", events.NextText(ReaderEventKind.TagCounts));
                for (int i = 1; i <= 3; i++)
                {
                    ReaderEventArgs record = events.Next(ReaderEventKind.SensorReport);
                    // Each record carries exactly 54 payload bytes, and the last digit of the tag
                    // id is the record number, 1 to 3.
                    Assert.Equal(54, record.Length);
                    Assert.StartsWith("3000300833B2DDD901400000000" + i, Events.Text(record));
                }
                Assert.Equal(">Q9E", events.NextText(ReaderEventKind.MonitorReport));
                // The end frame clears IsMonitoring.
                Assert.False(reader.IsMonitoring);
                reader.Close(CloseType.Close);
            }
        }

        [Fact]
        public void FilesTravelWholeBothWays()
        {
            using (Device device = new Device())
            {
                Events events;
                Reader reader = Events.Connect(device, out events);
                reader.PacketType = PacketType.Variable;
                reader.transfer(Path.Combine(device.Folder, "missing.bin"), null);
                // A missing source file is reported as an FtpFileError event, and the reader stays
                // usable for the next transfer.
                events.Next(ReaderEventKind.FtpFileError);

                byte[] data = new byte[2500];
                // Seed 7 makes the 2500 bytes the same on every run.
                new Random(7).NextBytes(data);
                string file = Path.Combine(Path.GetTempPath(), "upgrade-" + Guid.NewGuid().ToString("N") + ".bin");
                File.WriteAllBytes(file, data);
                reader.transfer(file, "firmware");
                // Messages are cumulative bytes over the total: 2500 = 1024 + 1024 + 452, so three
                // blocks, the last one short.
                Assert.Equal("1024/2500", events.Next(ReaderEventKind.FtpBlock).Message);
                Assert.Equal("2048/2500", events.Next(ReaderEventKind.FtpBlock).Message);
                Assert.Equal("2500/2500", events.Next(ReaderEventKind.FtpBlock).Message);
                events.Next(ReaderEventKind.FtpEof);
                Assert.True(reader.FtpCompleted);
                // The device stores the upload in its own folder under the source file's name.
                string copy = Path.Combine(device.Folder, Path.GetFileName(file));
                for (int i = 0; i < 50 && new FileInfo(copy).Length < data.Length; i++) Thread.Sleep(100); // until the device closes it
                Assert.Equal(data, File.ReadAllBytes(copy));

                // the reader sends one back: written under its own name in the current folder
                string name = "report-" + Guid.NewGuid().ToString("N") + ".bin";
                File.WriteAllBytes(Path.Combine(device.Folder, name), data);
                // Commands typed on the device's console drive it; "send" makes it push the named
                // file to the reader.
                device.Type("send " + name);
                events.Next(ReaderEventKind.FtpEof);
                // The bare name resolves against the test process's current directory, where the
                // reader wrote the file.
                Assert.Equal(data, File.ReadAllBytes(name));
                File.Delete(name);
                File.Delete(file);
                reader.Close(CloseType.Close);
            }
        }
    }
}
