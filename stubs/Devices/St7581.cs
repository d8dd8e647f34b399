// Stand-in for the ST7581 power-line modem on a serial port: acknowledges frames, keeps the MIBs written to it, answers MIB reads and BiosReset.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using ObvoFen.Common;
using ObvoFen.ST7581ProxyLib;

namespace ObvoFen.Stubs.Devices
{
    /// <summary>
    /// The modem's side of the serial line (57600 8N1). Every frame 02 L CC payload CRC from the host
    /// is answered with ACK (06), or NACK (15) when its CRC is wrong, then handled by HandleFrame.
    /// A pty has no RTS line, so the status frame (3F status 00 FF) that the host asks for before each
    /// frame is sent ahead: one after each frame, and again while the line is idle (SerialPort raises
    /// no DataReceived for bytes that came before it opened, until more come).
    /// </summary>
    public class St7581 : IDisposable
    {
        protected SerialPort port_;
        protected List<byte> input_ = new List<byte>();
        protected byte status_ = 0x00;   // status byte 1: bit 3 busy, bit 2 busy on RX
        protected Thread reader_;
        protected volatile bool closing_ = false;
        protected List<byte> held_ = null;   // the answer to a frame, while it is being made

        /// <summary>
        /// The MIBs written by the host, by id, as hex.
        /// </summary>
        public Dictionary<byte, string> Mibs { get; } = new Dictionary<byte, string>();

        public St7581(string portName)
        {
            port_ = new SerialPort(portName, 57600, Parity.None, 8, StopBits.One) { ReadTimeout = 200 };
            port_.Open();
            reader_ = new Thread(ReadLoop) { IsBackground = true };
            reader_.Start();
        }

        public static int Run(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Devices st7581 <port>");
                return 2;
            }
            using (new St7581(args[1]))
            {
                Console.WriteLine("st7581 on " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        private void ReadLoop()
        {
            byte[] read = new byte[256];
            while (!closing_)
            {
                try
                {
                    int n = port_.Read(read, 0, read.Length);
                    for (int i = 0; i < n; i++)
                        input_.Add(read[i]);
                    ParseInput();
                }
                catch (TimeoutException)
                {
                    // Idle line: the status frame again, so that a host that has just opened its port hears one.
                    SendStatus();
                }
                catch (Exception) when (closing_)
                {
                }
            }
        }

        /// <summary>
        /// Takes each whole frame from the input, acknowledges it and hands it to HandleFrame.
        /// </summary>
        private void ParseInput()
        {
            while (true)
            {
                // Bytes before an STX are the host's ACK/NACK of our frames.
                while (input_.Count > 0 && input_[0] != St7581Modem.STX)
                    input_.RemoveAt(0);
                if (input_.Count < 2 || input_.Count < input_[1] + 6)
                    return;

                int frameLen = input_[1] + 6;
                RawData frame = new RawData(input_.GetRange(0, frameLen).ToArray());
                input_.RemoveRange(0, frameLen);
                Console.WriteLine("<- " + frame.HexString);

                // The whole answer (ACK, reply frames, next status) goes out in one write.
                lock (port_)
                {
                    held_ = new List<byte>();
                    if (ProtocolValbeza.CrcIsValid(frame))
                    {
                        Write(new byte[] { St7581Modem.ACK });
                        HandleFrame((ModemMessage.enCommandCode)frame[2], frame.GetRange(3, frameLen - 5));
                    }
                    else
                        Write(new byte[] { St7581Modem.NACK });
                    SendStatus();
                    byte[] answer = held_.ToArray();
                    held_ = null;
                    Write(answer);
                }
            }
        }

        /// <summary>
        /// Answers one acknowledged frame from the host (payload: the bytes between the command code
        /// and the CRC).
        /// </summary>
        protected virtual void HandleFrame(ModemMessage.enCommandCode commandCode, RawData payload)
        {
            byte mibId = payload[0];
            switch (commandCode)
            {
                case ModemMessage.enCommandCode.MibWrite_Write:
                    Mibs[mibId] = payload.HexString.Substring(2);
                    SendFrame(ModemMessage.enCommandCode.MibWrite_Ack, payload.GetRange(0, 1));
                    break;

                case ModemMessage.enCommandCode.MibWrite_Read:
                    string value;
                    if (Mibs.TryGetValue(mibId, out value) && value.Length > 0)
                        SendFrame(ModemMessage.enCommandCode.MibWrite_Indication, new RawData(value));
                    else
                        SendFrame(ModemMessage.enCommandCode.MibWrite_Nack, payload.GetRange(0, 1));
                    break;

                case ModemMessage.enCommandCode.BiosReset_Request:
                    // A reset modem has lost its configuration.
                    Mibs.Clear();
                    SendFrame(ModemMessage.enCommandCode.BiosReset_Indication, payload);
                    break;
            }
        }

        /// <summary>
        /// Sends 02 L CC payload CRC, L being the payload length minus one.
        /// </summary>
        public void SendFrame(ModemMessage.enCommandCode commandCode, RawData payload)
        {
            RawData frame = new RawData();
            frame.Add(St7581Modem.STX);
            frame.Add((byte)(payload.ByteLen - 1));
            frame.Add((byte)commandCode);
            frame.Add(payload);
            long crc = ProtocolValbeza.CalculateCrc(frame, 1, frame.ByteLen - 1);
            frame.Add((byte)(crc & 0xFF));
            frame.Add((byte)(crc >> 8));
            Console.WriteLine("-> " + frame.HexString);
            Write(frame.ByteArray);
        }

        protected void SendStatus()
        {
            Write(new byte[] { St7581Modem.STATUS_MESSAGE_BEGIN, status_, 0x00, 0xFF });
        }

        /// <summary>
        /// Writes raw bytes to the host, as they would come from the modem.
        /// </summary>
        public void Write(byte[] bytes)
        {
            lock (port_)
            {
                if (held_ != null)
                    held_.AddRange(bytes);
                else if (port_.IsOpen)
                    port_.Write(bytes, 0, bytes.Length);
            }
        }

        public void Dispose()
        {
            closing_ = true;
            lock (port_)
                port_.Close();
        }
    }
}
