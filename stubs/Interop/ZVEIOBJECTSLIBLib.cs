// Stand-in for the ZVEIOBJECTSLIB COM type library (ZVEI optical probe: meter and concentrator sessions), which cannot be had here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using LOGGERATLLib;

namespace ZVEIOBJECTSLIBLib {
    /// <summary>
    /// Error codes. The files of the project were written against several versions of the library,
    /// each file with its own names: every name stands here, each with its own value.
    /// </summary>
    public enum enErrCode {
        Ok, Nack, Busy, Timeout, Pending, ArgumentError, BmmNotConnected,
        TimeOut, AckNoInfo, AckWrongOwner, NackBadCrc, NackExist, NackProtocol, NackReadWrite,
        NackSizeProtocol, NackSizeSimple, NackStatus, NackTableBusy, NackTableExist, NackUnsupported, NackVersion,
        Ack, NoData, NotConnected,
        ErrCodeOk, ErrCodeBusy, ErrCodeConnectionAlreadyOpen,
        ERR_ACK, ERR_COMM,
        ERR_NONE, ERR_TIMEOUT, ERR_ON_METER, ERR_EP_AUTH, ERR_ON_MODEM, DL_EP_TIMEOUT, DL_NOT_SUPPORTED, DL_INCOMPLETE_IMAGE,
        enErrCode_Ok, enErrCode_Ack, enErrCode_AckData, enErrCode_Nack, enErrCode_Timeout, enErrCode_Error,
        enErrCode_InvalidParameter, enErrCode_LostConnection, enErrCode_NotAuthenticated, enErrCode_NotInitialized, enErrCode_SendError,
        EC_ACK_OK, EC_ACK_NACK, EC_ACK_TIMEOUT, EC_ACK_AMR_READ, EC_ACK_AMR_WRITE, EC_NACK_OTHER, EC_OTHER_ERR,
        EC_PORT_NOT_FOUND, EC_PORT_NOT_CONNECTED, EC_LOGICAL_ADDRESS_NOT_FOUND, EC_LOGICAL_ADDRESS_NOT_CONNECTED, EC_USER_METER_NOT_SELECTED
    }
    public enum enConnectionSpeed {
        Connection_300_BPS, Connection_9600_BPS, Connection_19200_BPS
    }
    /// <summary>
    /// Same values as Dh960CommandDictionary.enAuthenticationMode, which the adapter casts to this.
    /// </summary>
    public enum enAuthenticationMode { None, Telvolor }
    public enum enDeviceType { enDevTypeActarisConcentrator }

    public interface IDh960 {
        bool SessionIsOpen { get; }
        enErrCode LastError { get; }
        void OpenSession(string accessKey, enConnectionSpeed startSpeed, enConnectionSpeed sessionSpeed, int timeout);
        void CloseSession();
        enErrCode SendMessage(string requestId, string requestData, ref object replyId, ref object replyData);
    }
    public interface IDh962Valbeza {
        string ReadKey { get; set; }
        string WriteKey { get; set; }
        bool AuthenticationEnabled { get; set; }
        bool EncryptionEnabled { get; set; }
        string NetworkAddress { get; set; }
    }
    public interface IDh971 {
        bool SessionIsOpen { get; }
        enErrCode OpenSession(string accessKey, bool p2, int p3, int p4);
        void CloseSession();
        enErrCode SendMessageSync(int p1, int p2, int transactionId, int p4, string requestData,
            ref object actualBitrate, ref object eventDecoded, ref object packetsLost, ref object accessLink, ref object responseData);
    }
    public interface ZveiMeter : IDh960 { }
    public interface ZveiConcentrator { }
    public interface ZveiGenericDevice {
        enAuthenticationMode AuthenticationMode { get; set; }
        void SetLogManagerAsVariant(object logManager);
        ZveiMeter Meter { get; }
        ZveiConcentrator Concentrator { get; }
        string SerialNumberStr { get; }
        bool SerialNumberValidation { get; set; }
        enDeviceType DeviceType { get; set; }
    }
    public interface IZveiDeviceManager {
        int DeviceCount { get; }
        ZveiGenericDevice get_device(string name);
    }
    [ComImport, Guid("5E7A0C1D-2B3F-4A6E-9C8D-0F1E2D3C4B5A"), CoClass(typeof(ZveiDeviceManagerClass))]
    public interface ZveiDeviceManager : IZveiDeviceManager { }

    /// <summary>
    /// Hands out the device on a serial port (null for a port that does not exist). The devices
    /// stand for the hardware on the ports, so every manager gets the same device for one port.
    /// </summary>
    public class ZveiDeviceManagerClass : ZveiDeviceManager {
        private static readonly Dictionary<string, ZveiDeviceClass> devices_ = new Dictionary<string, ZveiDeviceClass>();

        public virtual int DeviceCount {
            get { lock (devices_) return devices_.Count; }
        }

        public virtual ZveiGenericDevice get_device(string name) {
            if (string.IsNullOrEmpty(name) || (!File.Exists(name) && Array.IndexOf(SerialPort.GetPortNames(), name) < 0))
                return null;
            lock (devices_) {
                if (!devices_.TryGetValue(name, out ZveiDeviceClass device)) {
                    device = new ZveiDeviceClass(name);
                    devices_[name] = device;
                }
                return device;
            }
        }
    }

    /// <summary>
    /// The probe on one serial port: the meter reached through its optical port, and a concentrator.
    /// </summary>
    public class ZveiDeviceClass : ZveiGenericDevice {
        private readonly ZveiMeterClass meter_;
        private readonly ZveiConcentratorClass concentrator_ = new ZveiConcentratorClass();

        public ZveiDeviceClass(string portName) { meter_ = new ZveiMeterClass(portName); }

        public enAuthenticationMode AuthenticationMode {
            get { return meter_.AuthenticationMode; }
            set { meter_.AuthenticationMode = value; }
        }
        public ZveiMeter Meter { get { return meter_; } }
        public ZveiConcentrator Concentrator { get { return concentrator_; } }
        /// <summary>
        /// The identification line the meter sent when the last session was opened.
        /// </summary>
        public string SerialNumberStr { get { return meter_.Identification; } }
        public bool SerialNumberValidation { get; set; }
        public enDeviceType DeviceType { get; set; }

        public void SetLogManagerAsVariant(object logManager) {
            ILogManager manager = logManager as ILogManager;
            meter_.LogClient = manager == null ? null : manager.GetLogClient("ZveiMeter", meter_.PortName);
        }
    }

    /// <summary>
    /// The hand-held unit's side of a meter's optical port (IEC 62056-21 style, 7E1).
    /// OpenSession: "/?!" CR LF at the start speed, the meter's identification line, ACK "0" speed
    /// "1" CR LF, the switch to the session speed, the meter's P0 challenge and our P2 answer, the
    /// meter's ACK. SendMessage: SOH "R1"|"W1" STX id "(" data [digest] ")" ETX BCC, where BCC is
    /// the XOR of every byte after the first, up to ETX. The meter answers ACK (Ack), NACK (Nack)
    /// or STX "(" id data ")" ETX BCC (AckData, id and data handed back as hex text); nothing within
    /// the timeout is Timeout. CloseSession sends the break SOH "B0" ETX BCC.
    /// In Telvolor mode (a Valbeza meter, 8N1) the session opens with "/?!" CR LF, the meter's
    /// identification line and ACK "2" speed "2" CR LF, which the meter repeats; a request is the
    /// binary frame STX, length, the 6-byte NetworkAddress, id, data, and the 16-bit sum of the
    /// bytes from the length on (low byte first), where the length counts address, id and data.
    /// The meter answers in the same frame: id FD is Ack, FF Nack, any other id AckData. The keys
    /// and the two flags are only held.
    /// </summary>
    public class ZveiMeterClass : ZveiMeter, IDh962Valbeza {
        private const byte SOH = 0x01, STX = 0x02, ETX = 0x03, ACK = 0x06, NACK = 0x15;
        /// <summary>
        /// The meter pauses before it answers at the session speed.
        /// </summary>
        private const int SPEED_SWITCH_MS = 3000;
        /// <summary>
        /// Request ids the meter reads with ("R1"); every other id is a write ("W1").
        /// </summary>
        private static readonly byte[] readIds_ = { 0x02, 0x06, 0x08, 0x1E, 0x1F, 0x34, 102, 106, 108 };

        private SerialPort port_;
        private byte[] key_;
        private int timeout_;
        private enErrCode lastError_ = enErrCode.enErrCode_NotInitialized;

        public ZveiMeterClass(string portName) { PortName = portName; }

        public string PortName { get; private set; }
        public string Identification { get; private set; }
        internal ILogClient LogClient { get; set; }
        internal enAuthenticationMode AuthenticationMode { get; set; }

        public string ReadKey { get; set; }
        public string WriteKey { get; set; }
        public bool AuthenticationEnabled { get; set; }
        public bool EncryptionEnabled { get; set; }
        public string NetworkAddress { get; set; }

        public bool SessionIsOpen { get { return port_ != null; } }
        public enErrCode LastError { get { return lastError_; } }

        public void OpenSession(string accessKey, enConnectionSpeed startSpeed, enConnectionSpeed sessionSpeed, int timeout) {
            if (port_ != null)
                return;
            bool telvolor = AuthenticationMode == enAuthenticationMode.Telvolor;
            SerialPort port = telvolor ? new SerialPort(PortName, Bps(startSpeed), Parity.None, 8, StopBits.One)
                                       : new SerialPort(PortName, Bps(startSpeed), Parity.Even, 7, StopBits.One);
            try {
                key_ = Convert.FromHexString(accessKey);
                port.Open();
                port.DiscardInBuffer();
                Send(port, Encoding.ASCII.GetBytes("/?!\r\n"));
                port.ReadTimeout = timeout;
                string identification = ReadLine(port);
                if (telvolor) {
                    string binaryMode = "\x06" + "2" + SpeedChar(sessionSpeed) + "2";
                    Send(port, Encoding.ASCII.GetBytes(binaryMode + "\r\n"));
                    if (ReadLine(port) != binaryMode) {
                        Fail(port, enErrCode.enErrCode_Error, "binary mode not acknowledged");
                        return;
                    }
                    port.BaudRate = Bps(sessionSpeed);
                    OpenDone(port, identification, timeout);
                    return;
                }
                Send(port, Encoding.ASCII.GetBytes("\x06" + "0" + SpeedChar(sessionSpeed) + "1\r\n"));
                port.BaudRate = Bps(sessionSpeed);
                port.ReadTimeout = timeout + SPEED_SWITCH_MS;
                string challenge = ReadFrame(port, SOH);
                port.ReadTimeout = timeout;
                if (challenge == null || !challenge.StartsWith("P0\x02(") || !challenge.EndsWith(")\x03")) {
                    Fail(port, enErrCode.enErrCode_Error, "no P0 challenge: " + challenge);
                    return;
                }
                Send(port, Frame("P2", "(" + Digest(challenge.Substring(4, challenge.Length - 6)) + ")"));
                if (port.ReadByte() != ACK) {
                    Fail(port, enErrCode.enErrCode_NotAuthenticated, "password refused");
                    return;
                }
                OpenDone(port, identification, timeout);
            }
            catch (TimeoutException) {
                Fail(port, enErrCode.enErrCode_Timeout, "no answer");
            }
            catch (Exception e) {
                Fail(port, enErrCode.enErrCode_Error, e.Message);
            }
        }

        private void OpenDone(SerialPort port, string identification, int timeout) {
            Identification = identification;
            timeout_ = timeout;
            port_ = port;
            lastError_ = enErrCode.enErrCode_Ok;
            Log("OpenSession", "session open with " + identification);
        }

        public void CloseSession() {
            if (port_ == null)
                return;
            try { Send(port_, Frame("B0", "")); } catch (Exception) { }
            port_.Close();
            port_ = null;
            lastError_ = enErrCode.enErrCode_Ok;
        }

        public enErrCode SendMessage(string requestId, string requestData, ref object replyId, ref object replyData) {
            if (port_ == null)
                return lastError_ = enErrCode.enErrCode_NotInitialized;
            byte id;
            if (!byte.TryParse(requestId, NumberStyles.HexNumber, null, out id) || requestData == null || requestData.Length % 2 != 0)
                return lastError_ = enErrCode.enErrCode_InvalidParameter;
            bool telvolor = AuthenticationMode == enAuthenticationMode.Telvolor;
            // Authenticated requests (ids above 101) carry a 16-byte digest before ')'.
            string body = requestId + "(" + requestData + (id > 101 ? Digest(requestId + requestData) : "") + ")";
            try {
                port_.DiscardInBuffer();
                Send(port_, telvolor ? ValbezaFrame(id, requestData) : Frame(Array.IndexOf(readIds_, id) >= 0 ? "R1" : "W1", body));
            }
            catch (FormatException) {
                return lastError_ = enErrCode.enErrCode_InvalidParameter;
            }
            catch (Exception e) {
                Log("SendMessage", e.Message);
                return lastError_ = enErrCode.enErrCode_SendError;
            }
            try {
                if (telvolor)
                    return lastError_ = ReadValbezaReply(ref replyId, ref replyData);
                int first = port_.ReadByte();
                if (first == ACK)
                    return lastError_ = enErrCode.enErrCode_Ack;
                if (first == NACK)
                    return lastError_ = enErrCode.enErrCode_Nack;
                string reply = first == STX ? ReadFrame(port_, -1) : null;
                if (reply == null || !reply.StartsWith("(") || !reply.EndsWith(")\x03") || reply.Length < 5)
                    return lastError_ = enErrCode.enErrCode_Error;
                replyId = reply.Substring(1, 2);
                replyData = reply.Substring(3, reply.Length - 5);
                return lastError_ = enErrCode.enErrCode_AckData;
            }
            catch (TimeoutException) {
                return lastError_ = enErrCode.enErrCode_Timeout;
            }
            catch (Exception e) {
                Log("SendMessage", e.Message);
                return lastError_ = enErrCode.enErrCode_LostConnection;
            }
        }

        private byte[] ValbezaFrame(byte id, string requestData) {
            List<byte> frame = new List<byte> { STX, 0 };
            frame.AddRange(Convert.FromHexString(NetworkAddress ?? ""));
            frame.Add(id);
            frame.AddRange(Convert.FromHexString(requestData));
            frame[1] = (byte)(frame.Count - 2);
            int sum = Sum(frame, frame.Count);
            frame.Add((byte)sum);
            frame.Add((byte)(sum >> 8));
            return frame.ToArray();
        }

        private enErrCode ReadValbezaReply(ref object replyId, ref object replyData) {
            List<byte> reply = new List<byte> { (byte)port_.ReadByte(), (byte)port_.ReadByte() };
            while (reply.Count < reply[1] + 4)
                reply.Add((byte)port_.ReadByte());
            int sum = Sum(reply, reply.Count - 2);
            if (reply[0] != STX || reply[1] < 7 || reply[^2] != (byte)sum || reply[^1] != (byte)(sum >> 8))
                return enErrCode.enErrCode_Error;
            if (reply[8] == 0xFD)
                return enErrCode.enErrCode_Ack;
            if (reply[8] == 0xFF)
                return enErrCode.enErrCode_Nack;
            replyId = reply[8].ToString("X2");
            replyData = Convert.ToHexString(reply.ToArray(), 9, reply.Count - 11);
            return enErrCode.enErrCode_AckData;
        }

        /// <summary>
        /// 16-bit sum of the bytes after the first, up to count.
        /// </summary>
        private static int Sum(List<byte> frame, int count) {
            int sum = 0;
            for (int i = 1; i < count; i++)
                sum += frame[i];
            return sum & 0xFFFF;
        }

        private void Fail(SerialPort port, enErrCode error, string text) {
            lastError_ = error;
            Log("OpenSession", text);
            port.Close();
        }

        private void Log(string functionName, string text) {
            if (LogClient != null)
                LogClient.Log(enLogLevel.LOG_DEBUG, functionName, PortName + ": " + text, false);
        }

        private static int Bps(enConnectionSpeed speed) {
            return speed == enConnectionSpeed.Connection_300_BPS ? 300 : speed == enConnectionSpeed.Connection_19200_BPS ? 19200 : 9600;
        }

        private static char SpeedChar(enConnectionSpeed speed) {
            return speed == enConnectionSpeed.Connection_300_BPS ? '0' : speed == enConnectionSpeed.Connection_19200_BPS ? '6' : '5';
        }

        /// <summary>
        /// The P2 password and the digest of authenticated requests: HMAC-MD5 of the text under the
        /// access key, as 32 hex digits. The emulated meter checks only their form.
        /// </summary>
        private string Digest(string text) {
            using (HMACMD5 hmac = new HMACMD5(key_))
                return Convert.ToHexString(hmac.ComputeHash(Encoding.ASCII.GetBytes(text)));
        }

        /// <summary>
        /// SOH head STX body ETX BCC.
        /// </summary>
        private static byte[] Frame(string head, string body) {
            byte[] frame = Encoding.ASCII.GetBytes("\x01" + head + (body.Length > 0 ? "\x02" + body : "") + "\x03_");
            frame[frame.Length - 1] = Bcc(frame, frame.Length - 1);
            return frame;
        }

        private static byte Bcc(byte[] frame, int count) {
            byte bcc = 0;
            for (int i = 1; i < count; i++)
                bcc ^= frame[i];
            return bcc;
        }

        private void Send(SerialPort port, byte[] bytes) {
            port.Write(bytes, 0, bytes.Length);
        }

        private static string ReadLine(SerialPort port) {
            StringBuilder line = new StringBuilder();
            while (!line.ToString().EndsWith("\r\n"))
                line.Append((char)port.ReadByte());
            return line.ToString(0, line.Length - 2);
        }

        /// <summary>
        /// Reads a frame up to ETX and its BCC; the text after the opening byte, up to ETX, or null
        /// for a wrong BCC. With start -1 the opening byte (STX) has already been read.
        /// </summary>
        private static string ReadFrame(SerialPort port, int start) {
            List<byte> frame = new List<byte>();
            frame.Add(start < 0 ? STX : (byte)port.ReadByte());
            if (start >= 0 && frame[0] != start)
                return "";
            while (frame[frame.Count - 1] != ETX)
                frame.Add((byte)port.ReadByte());
            byte bcc = (byte)port.ReadByte();
            if (Bcc(frame.ToArray(), frame.Count) != bcc)
                return null;
            return Encoding.ASCII.GetString(frame.ToArray(), 1, frame.Count - 1);
        }
    }

    /// <summary>
    /// A concentrator holding its tables (rows of cells) and answering Dh971 reads from them:
    /// "06" and 4-digit row ids gives "07" and those rows' cells one after the other (a row read
    /// names no table: the first table holding the row, in table order, answers); "02", table,
    /// 4-digit row and cell ids gives those cells one after the other. A row or cell it lacks is Nack.
    /// A session opens only with its AccessKey; another key is Nack.
    /// </summary>
    public class ZveiConcentratorClass : ZveiConcentrator, IDh971 {
        private readonly SortedList<int, SortedList<int, SortedList<int, byte[]>>> tables_ = new SortedList<int, SortedList<int, SortedList<int, byte[]>>>();
        private bool sessionIsOpen_;

        public bool SessionIsOpen { get { return sessionIsOpen_; } }

        public string AccessKey { get; set; } = "000000000000000000000000";

        public enErrCode OpenSession(string accessKey, bool p2, int p3, int p4) {
            if (accessKey != AccessKey)
                return enErrCode.Nack;
            sessionIsOpen_ = true;
            return enErrCode.ErrCodeOk;
        }

        public void CloseSession() { sessionIsOpen_ = false; }

        /// <summary>
        /// Puts a cell's value into a table.
        /// </summary>
        public void SetCell(byte tableId, ushort rowId, byte cellId, byte[] value) {
            lock (tables_) {
                if (!tables_.TryGetValue(tableId, out var table))
                    tables_[tableId] = table = new SortedList<int, SortedList<int, byte[]>>();
                if (!table.TryGetValue(rowId, out var row))
                    table[rowId] = row = new SortedList<int, byte[]>();
                row[cellId] = (byte[])value.Clone();
            }
        }

        public enErrCode SendMessageSync(int p1, int p2, int transactionId, int p4, string requestData,
            ref object actualBitrate, ref object eventDecoded, ref object packetsLost, ref object accessLink, ref object responseData) {
            if (!sessionIsOpen_)
                return enErrCode.NotConnected;
            byte[] request;
            try { request = Convert.FromHexString(requestData); }
            catch (FormatException) { return enErrCode.ArgumentError; }
            StringBuilder reply = new StringBuilder();
            lock (tables_) {
                if (request.Length >= 3 && request[0] == 6 && request.Length % 2 == 1) {
                    reply.Append("07");
                    for (int i = 1; i < request.Length; i += 2) {
                        SortedList<int, byte[]> row = FindRow((request[i] << 8) | request[i + 1]);
                        if (row == null)
                            return enErrCode.Nack;
                        foreach (byte[] cell in row.Values)
                            reply.Append(Convert.ToHexString(cell));
                    }
                }
                else if (request.Length >= 5 && request[0] == 2) {
                    SortedList<int, byte[]> row = null;
                    if (tables_.TryGetValue(request[1], out var table))
                        table.TryGetValue((request[2] << 8) | request[3], out row);
                    for (int i = 4; i < request.Length; i++) {
                        if (row == null || !row.TryGetValue(request[i], out byte[] cell))
                            return enErrCode.Nack;
                        reply.Append(Convert.ToHexString(cell));
                    }
                }
                else
                    return enErrCode.NackProtocol;
            }
            responseData = reply.ToString();
            return enErrCode.ErrCodeOk;
        }

        private SortedList<int, byte[]> FindRow(int rowId) {
            foreach (var table in tables_.Values)
                if (table.TryGetValue(rowId, out var row))
                    return row;
            return null;
        }
    }
}
