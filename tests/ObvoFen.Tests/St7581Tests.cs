/*
 * Drives St7581Modem against the St7581 device stub over a pseudo-terminal pair. It covers
 * connecting and the MIB exchange, frame acknowledgement, the routing of received frames to the
 * good, bad and sniffer events, disconnecting while data arrives, and the save and load of
 * messages and of ModemConfig. The tests share the St7581 collection, which xUnit runs without
 * parallel tests because of the modem's timing. Frame builds test frames with a valid CRC so the
 * modem accepts them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using ObvoFen.Common;
using ObvoFen.ST7581ProxyLib;
using ObvoFen.Stubs.Devices;
using Xunit;

namespace ObvoFen.Tests
{
    /// <summary>
    /// The modem waits 100 ms for an ACK or a reply: these tests run alone, not beside others.
    /// </summary>
    [CollectionDefinition("St7581", DisableParallelization = true)]
    public class St7581Collection
    {
    }

    [Collection("St7581")]
    public class St7581Tests
    {
        public St7581Tests()
        {
            // SerialPort raises DataReceived on the thread pool, and a test blocks a pool thread
            // while it waits on the modem: more threads from the start than the 2 cores give.
            ThreadPool.SetMinThreads(8, 8);
        }

        /// <summary>
        /// 02 L CC payload and its CRC, as bytes.
        /// </summary>
        private static byte[] Frame(string hexWithoutCrc)
        {
            RawData frame = new RawData(hexWithoutCrc);
            // The CRC covers every byte after the leading 02, from index 1 to the end.
            long crc = ProtocolValbeza.CalculateCrc(frame, 1, frame.ByteLen - 1);
            // The CRC is appended low byte first, so a CRC of 0x1234 adds the hex 3412.
            frame.Add(string.Format("{0:X02}{1:X02}", crc & 0xFF, crc >> 8));
            return frame.ByteArray;
        }

        [Fact]
        public void ConnectWritesTheMibsReadAllMibsReadsThemAndFramesAreAcknowledged()
        {
            using (PtyPair pty = new PtyPair())
            using (St7581 device = new St7581(pty.B))
            {
                St7581Modem modem = new St7581Modem() { SerialPortName = pty.A };
                modem.Config.MibTimeouts.AckTimeout = 90;
                Assert.True(modem.Connect());
                // Connect has written the modem's MIB values into the device, and they are read
                // back here from the device's table by MIB index.
                Assert.Equal("15970A3B589B", device.Mibs[0x02]);
                Assert.Equal("C85A28", device.Mibs[0x0E]);
                Assert.Equal("00", device.Mibs[0x00]);
                Assert.Equal("02", device.Mibs[0x09]);

                device.Mibs[0x02] = "15970A3B5800";
                modem.Config.MibMac.RawData.HexString = "33";
                // ReadAllMibs copies the device's MIBs into Config: the changed physical MIB
                // arrives, and the local MAC edit to 33 is replaced by the device's 00.
                modem.ReadAllMibs();
                Assert.Equal("15970A3B5800", modem.Config.MibPhysical.RawData.HexString);
                Assert.Equal("00", modem.Config.MibMac.RawData.HexString);

                RawData frame = new RawData(Frame("02000C02"));
                Assert.Equal(St7581Modem.enModemErrCode.Ack, modem.PostRawMessage(frame));
                // The frame is four bytes plus two CRC bytes, so index 4 is the CRC's low byte;
                // flipping it breaks the CRC and the exchange gives Nack.
                frame[4] ^= 0xFF;
                Assert.Equal(St7581Modem.enModemErrCode.Nack, modem.PostRawMessage(frame));
                modem.Disconnect();
                // The device is gone: the port no longer opens.
                modem.SerialPortName = pty.A + ".gone";
                Assert.False(modem.Connect());
                Assert.False(modem.IsConnected);
                // Disconnect releases the port that did not open.
                modem.Disconnect();
                // Reflection reads the private serialPort_ field to show that it is null after
                // Disconnect.
                Assert.Null(typeof(St7581Modem).GetField("serialPort_", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(modem));
            }
        }

        [Fact]
        public void FramesFromTheModemReachTheirEventsAndASnifferFrameIsSavedAndLoaded()
        {
            using (PtyPair pty = new PtyPair())
            using (St7581 device = new St7581(pty.B))
            {
                St7581Modem modem = new St7581Modem() { SerialPortName = pty.A };
                Assert.True(modem.Connect());
                // The handlers only append to the lists, which are checked after the wait and
                // Disconnect.
                List<ModemMessage> good = new List<ModemMessage>(), bad = new List<ModemMessage>(), sniffed = new List<ModemMessage>();
                modem.OnGoodMessageReceived += (s, e) => good.Add(e.ModemMessage);
                modem.OnBadMessageReceived += (s, e) => bad.Add(e.ModemMessage);
                modem.OnSnifferMessageReceived += (s, e) => sniffed.Add(e.ModemMessage);

                List<byte> bytes = new List<byte>();
                bytes.AddRange(Frame("020F2601000F66554433221103C6C5C4C3C2C1"));   // CRP: last node C1..C6
                bytes.AddRange(Frame("02000A0E"));                                        // short frame
                bytes.AddRange(new byte[] { 0x02, 0x00, 0x09, 0x02, 0x00, 0x00 });         // bad CRC
                bytes.AddRange(Frame("021A2681020E66554433221125030005112233DEADBEEF051012012C0301"));
                // All four frames go out in one write, so the modem must split a single byte
                // stream into frames.
                device.Write(bytes.ToArray());
                // Waits up to 2 s (100 times 20 ms) for the sniffer frame, which is the last one
                // written.
                for (int i = 0; i < 100 && sniffed.Count == 0; i++) Thread.Sleep(20);
                modem.Disconnect();

                // Assert.Single shows that the CRP frame is the only one raised as bad.
                Assert.Equal("C1C2C3C4C5C6", Assert.Single(bad).CrpLastNode.HexString);
                Assert.Equal(0x0100, bad[0].TransactionId);   // bytes 3 and 4: 01 00
                Assert.Equal(2, good.Count);
                Assert.Equal(ModemMessage.enCommandCode.MibWrite_Nack, good[0].CommandCode);
                Assert.Equal("0E", good[0].Info.HexString);
                Assert.True(good[0].IsValid);
                // The second good message is not valid, so an OnGoodMessageReceived event does not
                // by itself mean IsValid.
                Assert.False(good[1].IsValid);

                // The MacData indication arrives as a ModemMessage_Sniffer whose fields are parsed
                // from the frame.
                ModemMessage_Sniffer sniffer = Assert.IsType<ModemMessage_Sniffer>(Assert.Single(sniffed));
                Assert.Equal("112233", sniffer.Payload.HexString);
                Assert.Equal("DEADBEEF", sniffer.MacCrc.HexString);
                Assert.Equal("112233445566", sniffer.Address.HexString);
                Assert.Equal(ModemMessage_Sniffer.enQualityLevel.Medium, sniffer.FrozenPgaQuality);
                Assert.Equal(ModemMessage_Sniffer.enQualityLevel.High, sniffer.SnrQuality);
                Assert.Equal(0x2C, sniffer.RxZcDelay);
                Assert.Equal(ModemMessage.enEncryptionMode.AesCtrWriteKey, sniffer.EncryptionMode);

                string file = Path.GetTempFileName();
                Assert.True(sniffer.Save(file));
                ModemMessage loaded = ModemMessageFactory.LoadMessage(file);
                File.Delete(file);
                Assert.IsType<ModemMessage_Sniffer>(loaded);
                // Round trips are compared through the XML text from SerializeToXml, which covers
                // every serialized field at once.
                Assert.Equal(sniffer.SerializeToXml().ToString(), loaded.SerializeToXml().ToString());

                // A frame that is not a MacData indication, and a new sniffer message, are saved too.
                Assert.True(good[0].Save(file));
                Assert.Equal(good[0].SerializeToXml().ToString(), ModemMessageFactory.LoadMessage(file).SerializeToXml().ToString());
                Assert.True(new ModemMessage_Sniffer().Save(file));
                // A body that does not deserialize gives no message.
                File.WriteAllText(file, "<ModemMessage><Type>Generic</Type><CommandCode>MacData_Ack</CommandCode></ModemMessage>");
                Assert.Null(ModemMessageFactory.LoadMessage(file));
                File.Delete(file);
            }
        }

        [Fact]
        public void DisconnectWhileBytesArriveLeavesNoHandlerReadingAClosedPort()
        {
            using (PtyPair pty = new PtyPair())
            using (St7581 device = new St7581(pty.B))
            {
                St7581Modem modem = new St7581Modem() { SerialPortName = pty.A };
                Assert.True(modem.Connect());
                // A second thread keeps the device writing single ACK bytes, so data is still
                // arriving when Disconnect runs about 20 ms later.
                Thread sender = new Thread(() => { for (int i = 0; i < 300; i++) device.Write(new byte[] { St7581Modem.ACK }); });
                sender.Start();
                Thread.Sleep(20);
                modem.Disconnect();
                // Join makes sure every write has been made before the final wait.
                sender.Join();
                Thread.Sleep(200);   // a handler left on a closed port would end the test process here
            }
        }

        [Fact]
        public void ModemConfigIsSavedAndLoadedBackEqual()
        {
            ModemConfig config = new ModemConfig();
            config.MibTimeouts.StatusTimeout = 150;
            config.MibSecurityFlags.ProtectionEnabled = true;
            // Twelve bytes form six two-byte groups; Timeouts then reads 6, which matches the last
            // group.
            config.MibStat.RawData.HexString = "000100020003000400050006";
            config.MibMac.RawData.HexString = "21";
            string file = Path.GetTempFileName();
            Assert.True(config.Save(file));

            ModemConfig loaded = new ModemConfig();
            Assert.True(loaded.Load(file));
            File.Delete(file);
            Assert.Equal(150, loaded.MibTimeouts.StatusTimeout);
            Assert.Equal(6, loaded.MibStat.Timeouts);
            St7581Modem modem = new St7581Modem();
            // Both constructors, from a modem or from its Config, bind the new ModemConfig to that
            // same modem.
            Assert.Same(modem, new ModemConfig(modem).Modem);
            Assert.Same(modem, new ModemConfig(modem.Config).Modem);
            // Each selector picks one MIB, so the loop compares the raw hex of the five MIBs
            // between the saved config and the loaded one.
            foreach (Func<ModemConfig, MibBase> mib in new Func<ModemConfig, MibBase>[] {
                c => c.MibMac, c => c.MibPhysical, c => c.MibStat, c => c.MibSecurityFlags, c => c.MibTimeouts })
                Assert.Equal(mib(config).RawData.HexString, mib(loaded).RawData.HexString);
        }
    }
}
