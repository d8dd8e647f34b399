/*
 * Drives ZveiChannelEmulator end to end over a pseudo-terminal pair. Rig joins the chain a request
 * travels: the emulator, a Dh960Dispatcher, and a GenericMeterEmulator whose proxy uses a
 * MeterMemoryModel loaded from the models folder, so reads return the model's rows and writes
 * change them. Each test sends a frame built by its own helpers, builds the expected reply with
 * the same protocol class's ComposeReply, and compares the bytes. The NL test instead routes reads
 * and writes through emulator events to a MeterMemoryEmulator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using ObvoFen.Common;
using ObvoFen.DeviceEmulation;
using ObvoFen.Dh960Protocol;
using ObvoFen.MeterProxyLib;
using ObvoFen.ST7581ProxyLib;
using ObvoFen.ZveiDeviceEmulation;
using Xunit;
using Mode = ObvoFen.ZveiDeviceEmulation.ZveiChannelEmulator.enEmulationMode;

namespace ObvoFen.Tests
{
    /// <summary>
    /// The emulated meter on one end of a pty pair; the test plays the hand-held unit on the other.
    /// </summary>
    public class EmulationTests
    {
        /// <summary>
        /// This is the data of a 0x07 reply to a read of table 1: the table id, then row 1's four
        /// bytes and row 2's one byte, seeded by the Rig constructor.
        /// </summary>
        const string Rows = "01" + "00003039" + "0B"; // table 1, rows 1 and 2 as the model holds them

        sealed class Rig : IDisposable
        {
            /// <summary>
            /// The rig owns the pty pair and disposes it last, after the port that uses it is
            /// closed.
            /// </summary>
            readonly PtyPair pty_ = new PtyPair();
            public readonly SerialPort Hhu;
            public readonly ZveiChannelEmulator Emulator;
            public readonly Dh960Dispatcher Dispatcher = new Dh960Dispatcher();
            public readonly GenericMeterEmulator Meter = new GenericMeterEmulator();
            public readonly MeterMemoryModel Model;

            /// <summary>Joined as a caller does: emulator, dispatcher with the rows' lengths, meter over table 1.</summary>
            public Rig(Mode mode)
            {
                // The model and the meter's proxy reference each other, and both links are set
                // before rows are seeded.
                Model = new MeterMemoryModel() { MeterProxy = Meter.MeterProxy };
                Model.AddModelFiles(Path.Combine(AppContext.BaseDirectory, "models"));
                Meter.MeterProxy.MemoryModel = Model;
                Model.FindRow(1, 1).RawData.HexString = "00003039";
                Model.FindRow(1, 2).RawData.HexString = "0B";
                // The 4-second timeout makes a missing reply fail the test with an exception
                // instead of blocking the read loop in Ask.
                Hhu = new SerialPort(pty_.B, 9600) { ReadTimeout = 4000 };
                Hhu.Open();
                Emulator = new ZveiChannelEmulator() { PortName = pty_.A, EmulationMode = mode, SerialNumber = "/EMU5TEST" };
                Dispatcher.ChannelEmulator = Emulator;
                // ByteLenList is keyed by table id shifted left 8 plus the row id: table 1, row 2
                // gives 258.
                foreach (MeterRow row in Model.FindTable(1).RowsById.Values)
                    Dispatcher.ByteLenList[(1 << 8) + row.Id] = row.ByteLen;
                Meter.Dh960Dispatcher = Dispatcher;
                Emulator.IsEnabled = true;
                Dispatcher.Enabled = true;
            }

            public byte[] Ask(byte[] request, int replyLen)
            {
                Hhu.Write(request, 0, request.Length);
                byte[] b = new byte[replyLen];
                // SerialPort.Read may return fewer bytes than asked, so the loop reads until
                // replyLen bytes have arrived.
                for (int i = 0; i < replyLen; ) i += Hhu.Read(b, i, replyLen - i);
                return b;
            }

            public void AskUnanswered(byte[] request)
            {
                Hhu.Write(request, 0, request.Length);
                // The second of waiting gives a reply time to arrive before asserting that none
                // came.
                Thread.Sleep(1000);
                Assert.Equal(0, Hhu.BytesToRead);
            }

            /// <summary>Identification and speed change of an IEC session, up to the meter's P0.</summary>
            public void OpenIecSession()
            {
                // The sign-on request is answered with the serial number and CRLF, 11 bytes. The
                // acknowledgement that follows gets the P0 frame, 24 bytes.
                Assert.Equal("/EMU5TEST\r\n", Ascii(Ask(Ascii("/?!\r\n"), 11)));
                Assert.Equal(Iec("P0", "", "F7F911B951CE41DB"), Ask(Ascii("\u0006051\r\n"), 24));
            }

            public void Dispose()
            {
                // The dispatcher is disabled before the port and pty are closed.
                Dispatcher.Enabled = false;
                Hhu.Close();
                pty_.Dispose();
            }
        }

        static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);
        static string Ascii(byte[] b) => Encoding.ASCII.GetString(b);
        /// <summary>
        /// XOR of all bytes, starting from zero.
        /// </summary>
        static byte Xor(IEnumerable<byte> b) => b.Aggregate((byte)0, (x, y) => (byte)(x ^ y));
        /// <summary>
        /// Falls back to an empty array where ByteArray is null, so frames with no data still
        /// build.
        /// </summary>
        static byte[] Bytes(string hex) => new RawData(hex).ByteArray ?? new byte[0];

        /// <summary>SOH cmd STX id ( data ) ETX BCC, as a hand-held unit frames IEC requests.</summary>
        static byte[] Iec(string cmd, string id, string data)
        {
            byte[] f = Ascii("\u0001" + cmd + "\u0002" + id + "(" + data + ")\u0003");
            // The block check covers every byte after SOH, ETX included.
            return f.Append(Xor(f.Skip(1))).ToArray();
        }

        static byte[] Elvis(byte id, string data)
        {
            // Frame layout: 0x7E, a length counting the id plus the data bytes, the id, the data,
            // then the XOR of everything after 0x7E. For data "010102" the length is 4.
            byte[] f = new byte[] { 0x7E, (byte)(1 + data.Length / 2), id }.Concat(Bytes(data)).ToArray();
            return f.Append(Xor(f.Skip(1))).ToArray();
        }

        static byte[] Valbeza(string address, byte id, string data)
        {
            // Frame layout: 0x02, a length of six address bytes plus the id plus the data bytes (7
            // + 3 = 10 for "010102"), the address, the id and the data. Then comes the CRC over
            // the bytes after 0x02, low byte first.
            byte[] f = new byte[] { 0x02, (byte)(7 + data.Length / 2) }.Concat(Bytes(address)).Append(id).Concat(Bytes(data)).ToArray();
            long crc = ProtocolValbeza.CalculateCrc(new RawData(f), 1, f.Length - 1);
            return f.Append((byte)crc).Append((byte)(crc >> 8)).ToArray();
        }

        /// <summary>What the protocol composes for a reply to request.</summary>
        static byte[] Reply(IZveiProtocol protocol, byte[] request, byte id, string data)
        {
            protocol.ParseRequest(request, request.Length, out _, out _);
            protocol.ComposeReply(new Dh960Message() { Id = id, Data = new RawData(data) }, out byte[] reply);
            return reply;
        }

        [Fact]
        public void KaifaSessionIdentifiesChangesSpeedReadsWritesAndBreaks()
        {
            using Rig rig = new Rig(Mode.KaifaMeter);
            ZveiEvvanixProtocol p = new ZveiEvvanixProtocol();
            rig.OpenIecSession();
            // After P0 the P2 frame is answered by a single ACK byte.
            Assert.Equal(new byte[] { 0x06 }, rig.Ask(Iec("P2", "", "00010C05090B2B00C8A27D81792ABBD6"), 1));

            byte[] read = Iec("R1", "06", "010102");
            // The expected reply to the read carries the rows exactly as Rows.
            byte[] expected = Reply(p, read, 0x07, Rows);
            Assert.Equal(expected, rig.Ask(read, expected.Length));
            // A served read leaves the dispatcher InSession.
            Assert.Equal(enDh960ChannelStatus.InSession, rig.Dispatcher.Status);
            // The write of 05 into table 1, row 2 is answered by the protocol's single Ack byte,
            // and the model row changes with it.
            Assert.Equal(new byte[] { p.Ack }, rig.Ask(Iec("W1", "0A", "010205"), 1));
            Assert.Equal("05", rig.Model.FindRow(1, 2).RawData.HexString);
            // A data field with an odd number of hex digits is rejected by ParseRequest as
            // ProtocolError.
            byte[] odd = Iec("R1", "06", "01010");
            Assert.Equal(enStubErrCode.ProtocolError, p.ParseRequest(odd, odd.Length, out _, out _));

            // The break frame gets no reply, and it returns both the emulator and the dispatcher
            // to Idle.
            rig.AskUnanswered(Ascii("\u0001B0\u0003q"));
            Assert.Equal(ZveiChannelEmulator.enProtocolStatus.Idle, rig.Emulator.ProtocolStatus);
            Assert.Equal(enDh960ChannelStatus.Idle, rig.Dispatcher.Status);
            Assert.Equal("Zvei Channel Emulator::Idle", rig.Dispatcher.ProtocolDescription);

            rig.Emulator.Stop(); // an emulator left in the default mode, EmulationMode never assigned
            // The second emulator opens the port the rig's emulator has just stopped using; the
            // IEC session still opens through it.
            ZveiChannelEmulator plain = new ZveiChannelEmulator() { PortName = rig.Emulator.PortName, SerialNumber = "/EMU5TEST", IsEnabled = true };
            Assert.True(plain.Start());
            rig.OpenIecSession();
            Assert.Equal(new byte[] { 0x06 }, rig.Ask(Iec("P2", "", "00010C05090B2B00C8A27D81792ABBD6"), 1));
            rig.AskUnanswered(Ascii("\u0001B0\u0003q"));
            plain.Stop();
            Assert.Equal(ZveiChannelEmulator.enProtocolStatus.Idle, plain.ProtocolStatus);
        }

        [Fact]
        public void ElvisMeterReadsAndWritesItsRows()
        {
            using Rig rig = new Rig(Mode.Elvis);
            ZveiElvisProtocol p = new ZveiElvisProtocol();
            // In this mode the emulator sends an ACK byte as soon as it starts, so it is read
            // before the first request.
            Assert.Equal(0x06, rig.Hhu.ReadByte()); // the session opens at start

            byte[] read = Elvis(0x06, "010102");
            byte[] expected = Reply(p, read, 0x07, Rows);
            Assert.Equal(expected, rig.Ask(read, expected.Length));
            byte[] write = Elvis(0x0A, "010100000042");
            // An Elvis Ack reply with no data is four bytes: marker, length, id and check.
            Assert.Equal(Reply(p, write, p.Ack, ""), rig.Ask(write, 4));
            Assert.Equal("00000042", rig.Model.FindRow(1, 1).RawData.HexString);
            p.ComposeReply(new Dh960Message() { Id = 0x0A, Data = new RawData("01010000007E") }, out write); // framed and escaped as a hand-held unit sends it
            Assert.Equal(Reply(p, write, p.Ack, ""), rig.Ask(write, 4));
            Assert.Equal("0000007E", rig.Model.FindRow(1, 1).RawData.HexString);
            // Reflection reads the private port so the test can check that switching to KaifaMeter
            // reconfigures it to 7 data bits and even parity.
            SerialPort port = (SerialPort)typeof(ZveiChannelEmulator).GetField("commPort_", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rig.Emulator);
            rig.Emulator.EmulationMode = Mode.KaifaMeter;
            Assert.Equal((7, Parity.Even), (port.DataBits, port.Parity));
        }

        [Fact]
        public void ValbezaMeterAnswersItsOwnAddressOnly()
        {
            using Rig rig = new Rig(Mode.ValbezaMeter);
            rig.Meter.Address.HexString = "010203040506";
            ZveiValbezaProtocol p = new ZveiValbezaProtocol();
            Assert.Equal("/EMU5TEST\r\n", Ascii(rig.Ask(Ascii("/?!\r\n"), 11)));
            // The acknowledgement is echoed back as is, six bytes.
            Assert.Equal("\u0006262\r\n", Ascii(rig.Ask(Ascii("\u0006262\r\n"), 6)));

            byte[] read = Valbeza("010203040506", 0x06, "010102");
            byte[] expected = Reply(p, read, 0x07, Rows);
            Assert.Equal(expected, rig.Ask(read, expected.Length));
            // After the speed-change exchange the port runs at 19200 baud.
            Assert.Equal(19200, ((SerialPort)typeof(ZveiChannelEmulator).GetField("commPort_", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rig.Emulator)).BaudRate);
            // A frame for another address gets no reply at all.
            rig.AskUnanswered(Valbeza("0A0B0C0D0E0F", 0x06, "0101"));
        }

        [Fact]
        public void CommandsAndImagePacketsReachOnlyTheMeterAddressed()
        {
            using Rig rig = new Rig(Mode.ValbezaMeter);
            rig.Meter.Address.HexString = "010203040506";
            // The second meter shares the dispatcher, so both meters see every frame but only the
            // addressed one acts. A Valbeza reply with no data is 11 bytes: marker, length, six
            // address bytes, id and two CRC bytes.
            GenericMeterEmulator other = new GenericMeterEmulator() { Dh960Dispatcher = rig.Dispatcher };
            other.Address.HexString = "0A0B0C0D0E0F";
            List<string> seen = new List<string>();
            rig.Meter.Command += (s, e) => seen.Add("A");
            other.Command += (s, e) => seen.Add("B");
            rig.Meter.BeforeReprog += (s, e) => e.Cancel = true;
            ZveiValbezaProtocol p = new ZveiValbezaProtocol();
            Assert.Equal("/EMU5TEST\r\n", Ascii(rig.Ask(Ascii("/?!\r\n"), 11)));
            Assert.Equal("\u0006262\r\n", Ascii(rig.Ask(Ascii("\u0006262\r\n"), 6)));

            byte[] command = Valbeza("010203040506", 118, "01");
            // Command 118 to meter A raises only A's Command event.
            Assert.Equal(Reply(p, command, p.Ack, ""), rig.Ask(command, 11));
            Assert.Equal(new[] { "A" }, seen);
            byte[] packet = Valbeza("010203040506", 100, "0000A1A2");
            // A's BeforeReprog handler cancels, so its image packet (id 100) is Nacked while the
            // same packet to B is Acked.
            Assert.Equal(Reply(p, packet, p.Nack, ""), rig.Ask(packet, 11));
            packet = Valbeza("0A0B0C0D0E0F", 100, "0000A1A2");
            Assert.Equal(Reply(p, packet, p.Ack, ""), rig.Ask(packet, 11));
            byte[] unknown = Valbeza("111111111111", 118, "01");
            // An address no meter has is Nacked and raises no Command event.
            Assert.Equal(Reply(p, unknown, p.Nack, ""), rig.Ask(unknown, 11));
            Assert.Equal(new[] { "A" }, seen);
        }

        [Fact]
        public void NlSessionSelectsADeviceWritesItsMemoryAndReadsItBack()
        {
            using Rig rig = new Rig(Mode.KaifaMeter);
            MeterMemoryEmulator memory = new MeterMemoryEmulator();
            // The NL request sets address and length, and a failed memory write or read sets
            // Cancel, which the exchanges below expect the emulator to answer without an ACK.
            rig.Emulator.OnNlAddressChangeRequest += (s, e) => { memory.CurrentAddress = e.Address; memory.CurrentDataLen = e.ByteLen; };
            rig.Emulator.OnNlWriteRequest += (s, e) => e.Cancel = !memory.Write(new RawData(e.Data));
            rig.Emulator.OnNlReadRequest += (s, e) => { e.Cancel = !memory.Read(out RawData d); e.ReplyData = d?.HexString; };
            rig.OpenIecSession();

            byte[] ack = { 0x06 };
            Assert.Equal(ack, rig.Ask(Iec("NL", "FFFF", "04"), 1));
            // At address FFFF the written data selects the device; its last byte is the device
            // code, and 1 picks Eeprom.
            Assert.Equal(ack, rig.Ask(Iec("W1", "FFFF", "00010001"), 1));
            Assert.Equal(enCeInternalDevice.Eeprom, memory.SelectedDevice);
            Assert.Equal(ack, rig.Ask(Iec("NL", "0010", "04"), 1));
            // The data starts with the address 0010, followed by the four bytes 11223344 to store.
            Assert.Equal(ack, rig.Ask(Iec("W1", "0010", "001011223344"), 1));
            byte[] split = Iec("W1", "0010", "001011223344");
            // The first four bytes go out alone and the pause lets them arrive as a separate
            // receive event. The emulator must join them with the rest before it answers.
            rig.Hhu.Write(split, 0, 4); // the same command again, over two receive events
            Thread.Sleep(500);
            Assert.Equal(ack, rig.Ask(split[4..], 1));

            byte[] read = Iec("R1", "0010", "04");
            byte[] expected = Reply(new ZveiEvvanixProtocol(), read, 0x07, "11223344");
            // The R1 reply returns the four bytes stored by the writes.
            Assert.Equal(expected, rig.Ask(read, expected.Length));
            Assert.True(memory[enCeInternalDevice.Eeprom].Read("0010", 4, out string data));
            Assert.Equal("11223344", data);
            // The handler replaces what the device returns, and Read passes the shorter data
            // through unchanged.
            memory[enCeInternalDevice.Eeprom].OnReadRequest += (s, e) => e.Data = new RawData("AB"); // a shorter reply
            Assert.True(memory[enCeInternalDevice.Eeprom].Read("0010", 4, out data));
            Assert.Equal("AB", data);
            memory.CurrentAddress = "FFFF";
            Assert.False(memory.Write(new RawData("00010008"))); // no device has code 8
        }

        [Fact]
        public void BadChecksumIsDroppedAndUnknownRowOrVetoedWriteIsNacked()
        {
            using Rig rig = new Rig(Mode.Elvis);
            ZveiElvisProtocol p = new ZveiElvisProtocol();
            rig.Hhu.ReadByte();
            byte[] bad = Elvis(0x06, "0101");
            // Flipping the check byte makes the frame fail its check, so the emulator stays
            // silent.
            bad[^1] ^= 0xFF;
            rig.AskUnanswered(bad);

            // Table 1 has no row 9, so this write is Nacked.
            byte[] unknownRow = Elvis(0x0A, "010905");
            Assert.Equal(Reply(p, unknownRow, p.Nack, ""), rig.Ask(unknownRow, 4));
            // This read, with id 02 and data 010101, is Nacked.
            byte[] oddRead = Elvis(0x02, "010101");
            Assert.Equal(Reply(p, oddRead, p.Nack, ""), rig.Ask(oddRead, 4));
            WorkOrderArgs vetoed = null;
            // The veto turns the write into a Nack and leaves row 2 at 0B. The captured args show
            // the order the meter built, with row 2 as its first item.
            rig.Meter.BeforeWrite += (s, e) => { vetoed = e; e.Cancel = true; };
            byte[] write = Elvis(0x0A, "010205");
            Assert.Equal(Reply(p, write, p.Nack, ""), rig.Ask(write, 4));
            Assert.Equal(2, vetoed.WorkOrder.ItemList[0].RowId);
            Assert.Equal("0B", rig.Model.FindRow(1, 2).RawData.HexString);
            // Vetoing BeforeRead makes even a plain read of table 1 come back as a Nack.
            rig.Meter.BeforeRead += (s, e) => e.Cancel = true;
            byte[] read = Elvis(0x02, "0101");
            Assert.Equal(Reply(p, read, p.Nack, ""), rig.Ask(read, 4));
        }
    }
}
