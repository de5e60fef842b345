/*
 * Drives a Reader through its public API and asserts the text of the events that come back.
 * Events.Connect returns a connected Reader along with an Events object, which the tests read one
 * event at a time, by kind or in arrival order, with optional timeouts. Device is disposed at the
 * end of each test. device.Type feeds a frame from the device side, which the Reader is expected
 * to report as an event nobody asked for. The tests cover settings round trips, inventory, tag
 * memory access, I/O modules, the heartbeat and command queueing.
 */
using System;
using System.Text;
using weltetra.reader.api;
using Xunit;

namespace ReaderTests
{
    public class CommandTests
    {
        [Fact]
        public void SettingsAnswerAsTheirKindAndAValueSetIsTheValueGot()
        {
            using (Device device = new Device())
            {
                Events events;
                Reader reader = Events.Connect(device, out events);
                // Runs the optional setter, then the getter, and takes the next event of the given
                // kind. Each pair thus checks that the value just set is the one read back; a null
                // setter checks a value read with no set before it.
                Action<Action, Action, ReaderEventKind, string> check = (set, get, kind, expected) =>
                {
                    if (set != null) set();
                    get();
                    Assert.Equal(expected, events.NextText(kind));
                };
                check(() => reader.SetBuzzer(false), reader.GetBuzzer, ReaderEventKind.Buzzer, ">b0");
                check(() => reader.SetContinueMode(true), reader.GetContinueMode, ReaderEventKind.ContinueMode, ">c1");
                check(() => reader.SetQValue(6), reader.GetQValue, ReaderEventKind.QValue, ">q6");
                check(() => reader.SetAlgorithmParameter(1, 2, "5"), () => reader.GetAlgorithmParameter(1, 2), ReaderEventKind.AlgorithmParameter, ">Q125");
                check(() => reader.SetAntennaState(3), reader.GetAntennaState, ReaderEventKind.AntennaState, ">e3");
                // Activating the first and third antennas is expected to read back as 5, the bit
                // values 1 + 4, replacing the 3 set on the line before.
                check(() => reader.SetAntennaActivate(true, false, true, false), reader.GetAntennaState, ReaderEventKind.AntennaState, ">e5");
                check(() => reader.SetPower(270), reader.GetPower, ReaderEventKind.Power, ">p270");
                // With a port, power is read back under '%' with the port number in front: port 2
                // and 250 give %2250.
                check(() => reader.SetPower(2, "250"), () => reader.GetPower(2), ReaderEventKind.Power, ">%2250");
                // The cycle time for port 1 is read back through GetInventoryCycleTime(21) and
                // arrives as a Power event.
                check(() => reader.SetAntennaConfiguration(AntennaSetType.CycleTime, 1, "200"), () => reader.GetInventoryCycleTime(21), ReaderEventKind.Power, ">%21200");
                // Suspend and resume are checked through power key 99, which should read 1 while
                // suspended and 0 after resuming.
                check(reader.SuspendAntennaPortSettings, () => reader.GetPower(99), ReaderEventKind.Power, ">%991");
                check(reader.ResumeAntennaPortSettings, () => reader.GetPower(99), ReaderEventKind.Power, ">%990");
                check(() => reader.SetSession(1), reader.GetSession, ReaderEventKind.Session, ">s1");
                check(() => reader.SetSession(0, 1, 2), reader.GetSession, ReaderEventKind.Session, ">s0 1 2");
                check(null, reader.GetIpAddress, ReaderEventKind.IpAddress, ">r127.0.0.1");
                check(() => reader.SetIpAddress("127.0.0.2"), reader.GetIpAddress, ReaderEventKind.IpAddress, ">r127.0.0.2");
                check(() => reader.SetIpConfig(1, "255.255.255.0"), () => reader.GetIpConfig(1), ReaderEventKind.IpAddress, ">r1255.255.255.0");
                check(() => reader.SetWritePort(6000), reader.GetWritePort, ReaderEventKind.WritePort, ">26000");
                check(() => reader.SetSelectMask(1, 32, 16, "3008"), reader.GetSelectMask, ReaderEventKind.SelectMask, ">m1 32 16 3008");
                check(() => reader.SetSelectAction(0, 1, 0), reader.GetSelectAction, ReaderEventKind.SelectAction, ">g0 1 0");
                // The two flags combined are expected to read back as 9.
                check(() => reader.SetTagInformations(TagInformations.IpAddress | TagInformations.RSSI), reader.GetTagInformations, ReaderEventKind.TagInformations, ">y9");
                // Version 9 is answered as a State event; 2 is expected here because no inventory
                // is running.
                check(null, () => reader.GetVersion(9), ReaderEventKind.State, ">v92");
                // A set of 500 is expected back as 50, a tenth.
                check(() => reader.SetInventoryTime(500), reader.GetInventoryTime, ReaderEventKind.InventoryTime, ">t50");
                check(reader.SetOperationMode, reader.GetOperationMode, ReaderEventKind.OperationMode, ">x0");
                check(() => reader.SetFrequencyBand(2), reader.GetFrequencyBand, ReaderEventKind.FrequencyBand, ">F2");
                check(() => reader.SetFhss(false), reader.GetFhss, ReaderEventKind.FHSS, ">o0");
                check(() => reader.SetChannelNumber(7), reader.GetChannelNumber, ReaderEventKind.ChannelNumber, ">n7");
                check(() => reader.SetInventoryAutoRun(ReadType.SELECT), reader.GetInventoryAutoRun, ReaderEventKind.InventoryAutoRun, ">Ag");

                // RF1000-series models write port numbers with two digits, and set the channel with 't'
                reader.ModelType = ModelType.NL_RF1000;
                // After the model change, port 1 is expected to be written as two digits, "01".
                check(() => reader.SetPower(1, "280"), () => reader.GetPower(1), ReaderEventKind.Power, ">%01280");
                check(() => reader.SetChannelNumber(4), reader.GetChannelNumber, ReaderEventKind.ChannelNumber, ">n4");
                // Carrier wave and modulation type are only sent, and no answer is checked.
                reader.SetCarrierWave(true);
                reader.SetModulationType(2);

                // SetDefault should undo the SetBuzzer(false) above, so the buzzer reads 1 again.
                check(reader.SetDefault, reader.GetBuzzer, ReaderEventKind.Buzzer, ">b1");
                reader.Reboot();
                // A reboot is expected to end the connection with CloseType.Close.
                Assert.Equal(CloseType.Close, events.Next(ReaderEventKind.Disconnected).CloseType);
            }
        }

        [Fact]
        public void InventoryReadsTheTagsInTheFieldUntilStopped()
        {
            using (Device device = new Device())
            {
                Events events;
                Reader reader = Events.Connect(device, out events);
                reader.ReadTagId(TagType.ISO18000_6C_GEN2, ReadType.MULTI);
                for (int i = 1; i <= 6; i++)
                {
                    // The PC word 3000 is 0x3000 >> 11 = 6 EPC words, or 24 hex digits. The three
                    // tags are expected in turn over two rounds: for i = 4, (4 - 1) % 3 + 1 = 1,
                    // so the fourth read is the first tag again.
                    Assert.Equal(">9T3000300833B2DDD901400000000" + ((i - 1) % 3 + 1), events.NextText(ReaderEventKind.TagId));
                }
                Assert.True(reader.IsInventorying);
                reader.StopOperation();
                // Stopping is expected to give a StopOperation event and then response code 01,
                // after which IsInventorying is false.
                events.Next(ReaderEventKind.StopOperation);
                Assert.Equal(">9C01", events.NextText(ReaderEventKind.TagResponseCode));
                Assert.False(reader.IsInventorying);

                // ONE is expected to run a single round: three tag ids, a response code, then no
                // further tag id for 300 ms.
                reader.ReadTagId(TagType.ISO18000_6C_GEN2, ReadType.ONE);
                events.Next(ReaderEventKind.TagId);
                events.Next(ReaderEventKind.TagId);
                events.Next(ReaderEventKind.TagId);
                events.Next(ReaderEventKind.TagResponseCode);
                Assert.True(events.None(ReaderEventKind.TagId, 300));

                // Offset 32 bits skips the CRC and PC words of bank 1, and 96 bits is 24 hex
                // digits, so only the tag ending in 2 should match. Two reads of it in a row show
                // that SELECT keeps running until stopped.
                reader.SetSelectMask(1, 32, 96, "300833B2DDD9014000000002");
                reader.ReadTagId(TagType.ISO18000_6C_GEN2, ReadType.SELECT);
                Assert.Equal(">9T3000300833B2DDD9014000000002", events.NextText(ReaderEventKind.TagId));
                Assert.Equal(">9T3000300833B2DDD9014000000002", events.NextText(ReaderEventKind.TagId));
                reader.StopOperation();
                events.Next(ReaderEventKind.StopOperation);
                reader.Close(CloseType.Close);
            }
        }

        [Fact]
        public void TagMemoryIsReadWrittenLockedAndKilled()
        {
            using (Device device = new Device())
            {
                Events events;
                Reader reader = Events.Connect(device, out events);
                // Reads words 0 to 3 of bank 2, the TID, from the first tag.
                reader.ReadTagMemory(TagType.ISO18000_6C_GEN2, 2, 0, 4, "");
                Assert.Equal(">9TE2003412013A0001", events.NextText(ReaderEventKind.GetTagMemory));
                Assert.Equal(">9C01", events.NextText(ReaderEventKind.TagResponseCode));

                reader.WriteTagMemory("ABCD", "");
                Assert.Equal(">9C01", events.NextText(ReaderEventKind.TagResponseCode));
                reader.ReadTagId(TagType.ISO18000_6C_GEN2, ReadType.ONE);
                string tagId = events.NextText(ReaderEventKind.TagId);
                // PC 1000 gives 0x1000 >> 11 = 2 EPC words, so the EPC is 41424344, the hex of the
                // text written.
                Assert.Equal(">9T100041424344", tagId);
                // Substring(7) skips ">9T" and the four PC digits.
                Assert.Equal("ABCD", reader.MakeTextFromHex(tagId.Substring(7)));
                events.Next(ReaderEventKind.TagResponseCode);

                // an access password, then a wrong one, and a locked EPC
                reader.WriteTagMemory(TagType.ISO18000_6C_GEN2, 0, 0, "8765432111112222", "");
                Assert.Equal(">9C01", events.NextText(ReaderEventKind.TagResponseCode));
                reader.ReadTagMemory(TagType.ISO18000_6C_GEN2, 3, 0, 1, "00000000");
                // A password other than the access password just written is expected to give 25.
                Assert.Equal(">9C25", events.NextText(ReaderEventKind.TagResponseCode));
                // In the ten-bit layout (kill, access, EPC, TID and user, two bits each from the
                // top), 0x020 is bit 5, the first bit of the EPC pair. The unprotected write to
                // bank 1 that follows is then expected to give 04.
                reader.LockTag("020", "020", "11112222");
                Assert.Equal(">9C01", events.NextText(ReaderEventKind.TagResponseCode));
                reader.WriteTagMemory(TagType.ISO18000_6C_GEN2, 1, 2, "AAAA", "");
                Assert.Equal(">9C04", events.NextText(ReaderEventKind.TagResponseCode));
                reader.KillTag("87654321");
                Assert.Equal(">9C01", events.NextText(ReaderEventKind.TagResponseCode));
                reader.ReadTagMemory(TagType.ISO18000_6C_GEN2, 2, 0, 4, "");
                // After the kill, the first tag is gone, so the TID read now reaches the tag
                // ending in 0002.
                Assert.Equal(">9TE2003412013A0002", events.NextText(ReaderEventKind.GetTagMemory));
                events.Next(ReaderEventKind.TagResponseCode);

                // busy while inventorying: answered at once, without the reader
                reader.ReadTagId(TagType.ISO18000_6C_GEN2, ReadType.MULTI);
                reader.ReadTagMemory(TagType.ISO18000_6C_GEN2, 3, 0, 1, "");
                ReaderEventArgs busy = events.Next(ReaderEventKind.TagResponseCode);
                Assert.Equal("Execute duplication", busy.Message);
                Assert.Equal(">9C91", Events.Text(busy));
                reader.StopOperation();
                events.Next(ReaderEventKind.StopOperation);
                reader.Close(CloseType.Close);
            }
        }

        [Fact]
        public void GpioAndEmioSettingsAndTheButton()
        {
            using (Device device = new Device())
            {
                Events events;
                Reader reader = Events.Connect(device, out events);
                reader.SetGpioState(1, true);
                reader.GetGpioState(IOType.Output, 1);
                Assert.Equal(">G211", events.NextText(ReaderEventKind.GPIOState));
                reader.GetGpioState(IOType.Input, 2);
                Assert.Equal(">G320", events.NextText(ReaderEventKind.GPIOState));
                reader.SetEmioPower(true, IOType.Voltage_12);
                reader.SetGpioMapCommand(1, GpioMapCommand.SINGLE_INVENTORY);
                reader.GetGpioMapCommand(1);
                // SINGLE_INVENTORY mapped to input 1 is expected to read back as 'e'.
                Assert.Equal(">CI1e", events.NextText(ReaderEventKind.GPIOMapCommand));
                reader.SetGpioBlinkTime(1, 2);
                reader.GetGpioBlinkTime();
                // A blink time of 2 is expected back as 2000, a thousandfold.
                Assert.Equal(">CO1 2000", events.NextText(ReaderEventKind.GPIOBlinkTime));

                // These frames come from the device side unrequested; the Reader is expected to
                // sort them into press and release events by their content.
                device.Type(">9G0199");
                Assert.Equal(">9G0199", events.NextText(ReaderEventKind.GPIOPress));
                device.Type(">9G0102");
                Assert.Equal(">9G0102", events.NextText(ReaderEventKind.GPIORelease));
                reader.Close(CloseType.Close);
            }
        }

        [Fact]
        public void SmartIoModuleAnswersAndTriggers()
        {
            using (Device device = new Device())
            {
                Events events;
                Reader reader = Events.Connect(device, out events);
                reader.SetSioOutputControl(2, 1);
                // Setting output 2 to 1 is expected to be answered at once with the output status,
                // in which the second of four digits is 1.
                Assert.Equal(">#PPACOS0100#", events.NextText(ReaderEventKind.SioOutputStatus));
                reader.GetSioInputControl();
                Assert.Equal(">#PPACIS0000#", events.NextText(ReaderEventKind.SioInputStatus));
                reader.GetSioVersion();
                Assert.Equal(">#PPACGV1.0#", events.NextText(ReaderEventKind.SioVersion));
                reader.SetSioStatusLedControl(1, 1);
                reader.SetSioTestMode(1);
                reader.SetSioTxRxClear();
                reader.GetSioOutputControl();
                // Clearing resets the outputs, so the status reads 0000 again. The LED and
                // test-mode settings before it are sent without a checked answer.
                Assert.Equal(">#PPACOS0000#", events.NextText(ReaderEventKind.SioOutputStatus));

                device.Type(">#PPACBT1#");
                // BT and BF frames are expected to be reported as rising and falling edges.
                Assert.Equal("Signal Rising Edge", events.Next(ReaderEventKind.SioInputTrigger).Message);
                device.Type(">#PPACBF1#");
                Assert.Equal("Signal Falling Edge", events.Next(ReaderEventKind.SioInputTrigger).Message);
                reader.Close(CloseType.Close);
            }
        }

        [Fact]
        public void HeartbeatComesEveryPeriod()
        {
            using (Device device = new Device())
            {
                Events events;
                Reader reader = Events.Connect(device, out events);
                reader.SetStateReportTerm(1);
                reader.GetStateReportTerm();
                Assert.Equal(">.1", events.NextText(ReaderEventKind.StateReportTerm));
                // With a one-second period, the 2000 ms timeout leaves slack for each beat.
                Assert.Equal(">9H", events.NextText(ReaderEventKind.StateReport, 2000));
                Assert.Equal(">9H", events.NextText(ReaderEventKind.StateReport, 2000));
                reader.SetStateReportTerm(0);
                events.None(ReaderEventKind.StateReport, 500); // one may be under way
                // No beat for 1500 ms, longer than one period, shows that a term of 0 stops the
                // heartbeat.
                Assert.True(events.None(ReaderEventKind.StateReport, 1500));
                reader.Close(CloseType.Close);
            }
        }

        [Fact]
        public void QueueAndRawCommandsReachTheReaderInOrderOnce()
        {
            using (Device device = new Device())
            {
                Events events;
                Reader reader = Events.Connect(device, out events);
                // A fresh queue is attached before any command, so each of the commands below goes
                // through it.
                reader.ReaderQueue = new ReaderCommandQueue();
                reader.Command("y b", true);
                reader.Command("y q", true);
                byte[] raw = Encoding.ASCII.GetBytes("y p");
                reader.Send(raw, raw.Length, true);
                reader.GetSession();
                // Next() with no kind takes whatever event arrives next, so the order of answers
                // is asserted across event kinds.
                Assert.Equal(">b1", Events.Text(events.Next()));
                Assert.Equal(">q4", Events.Text(events.Next()));
                Assert.Equal(">p300", Events.Text(events.Next()));
                Assert.Equal(">s0", events.NextText(ReaderEventKind.Session));
                // No event of any kind for 500 ms shows that no command was answered twice.
                Assert.True(events.None(null, 500));
                reader.Close(CloseType.Close);
            }
        }
    }
}
