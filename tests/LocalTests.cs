/*
 * Checks Reader behaviour that needs no connection. The static lookups map codes and model names
 * to text and enum values. The timer raises its Timer event once while the test pumps the Windows
 * Forms message loop.
 */
using System.Diagnostics;
using System.Windows.Forms;
using weltetra.reader.api;
using Xunit;

namespace ReaderTests
{
    public class LocalTests
    {
        [Fact]
        public void LookUpsNameKnownCodesAndUnknownOnes()
        {
            Assert.Equal("Invalid Password", Reader.Responses("25"));
            Assert.Equal("unknown", Reader.Responses("7E"));
            Assert.Equal("READY", Reader.States("2"));
            Assert.Equal("unknown", Reader.States("77"));
            Assert.Equal(ModelType.NL_RF2000, Reader.GetModelType("NL-RF2000"));
            // A model name missing from the table maps to ModelType.Max.
            Assert.Equal(ModelType.Max, Reader.GetModelType("NL-RF9"));
            Assert.True(Reader.Rf1000Series(ModelType.NL_RF2200));
            Assert.False(Reader.Rf1000Series(ModelType.NL_RF100));
        }

        [Fact]
        public void TimerFiresWithItsTextUnlessStopped()
        {
            Reader reader = new Reader(ConnectType.Tcp);
            Events events = new Events(reader);
            reader.SetTimer(200, "second");
            // Stopping before the 200 ms are up cancels the timer; Pump then runs twice that long
            // to show it never fires late.
            reader.StopTimer();
            Assert.False(reader.IsTiming);
            Pump(400);
            // With ms 0 only queued events count; anything raised during Pump on this thread is
            // already queued.
            Assert.True(events.None(ReaderEventKind.Timer, 0));

            reader.SetTimer(100, "third");
            Assert.True(reader.IsTiming);
            Pump(400);
            Assert.Equal("third", events.Next(ReaderEventKind.Timer, 0).Message);
            Assert.False(reader.IsTiming);
        }

        /// <summary>
        /// Busy-loops over Application.DoEvents for ms milliseconds, processing this thread's
        /// Windows Forms messages.
        /// </summary>
        private static void Pump(int ms)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
            }
        }
    }
}
