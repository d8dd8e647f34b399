using System;
using System.Collections.Generic;
using System.Linq;       
using System.Text;
using System.Threading;
using System.IO.Ports;
using ObvoFen.Common;
using ObvoFen.MeterProxyLib;

namespace ObvoFen.ST7581ProxyLib
{
    /// <summary>
    /// This class represents a ST7581 modem, which uses the standard CEI communications protocol (DLMS)
    /// as described in the "Validated System for ZigBee Metering with DLMS/COSEM through G3-PLC medium" document
    /// </summary>
    public class St7581Modem
    {
        #region Constants

        /// <summary>
        /// Outcome of a send to the modem through PostRawMessage.
        /// </summary>
        public enum enModemErrCode
        {
            Unknown = 0,    //!< The operation did not even started OR... the error cannot be resolved into any other category.
            Ack,            //!< The send succede
            Nack,           //!< The send was nacked by the peer - Valbeza's test plan may request Valbeza App to retry or resend
            Timeout,        //!< The ack was not received within the given period of time
        }

        protected const int DEFAULT_TIMEOUT = 2000;    //!< ms

        public const byte CMD_WRITE_MIB = 0x08;
        public const byte CMD_READ_MIB = 0x0C;

        public const byte CODE_ACK = 0xF7;

        public const Byte STX = 0x02;
        public const Byte ACK = 0x06;
        public const Byte NACK = 0x15;

        public const Byte STATUS_MESSAGE_BEGIN = 0x3f;

        protected System.IO.Ports.SerialPort serialPort_;
        
        protected AutoResetEvent ackReceived_;
        protected AutoResetEvent nackReceived_;
        protected AutoResetEvent statusMessageReceived_;
        protected AutoResetEvent genericEventReceived_;

        protected ModemMessage lastMessage_;

        protected bool isConnected_;
        protected String serialPortName_;

        internal ProtocolValbeza valbezaProtocol_;

        protected ZVEIOBJECTSLIBLib.ZveiDeviceManager serialPortManager_;

        //! Raw hex representation of device status (RS232)
        protected RawData lastStatus_;

        
        //! Every RS232 signal string recevived is
        //! stored here to "defragment" message in case
        //! some signals come splitted
        protected RawData inputBuffer_;

        protected ModemConfig config_;

        void serialPortManager__OnDeviceAdded(string deviceName)
        {
            if (deviceName == serialPortName_)
            {
                Console.WriteLine(Common.DateExtender.ToLogTimeFormat(DateTime.Now) + "Device " + deviceName + " has been restored");
                this.Connect();
            }
        }

        void serialPortManager__OnDeviceRemoved(string deviceName)
        {
            if (deviceName == serialPortName_)
            {
                Console.WriteLine(Common.DateExtender.ToLogTimeFormat(DateTime.Now) + "Device " + deviceName + " has been removed");
                this.Disconnect();
            }
        }

        #endregion


        #region Constructors

        /// <summary>
        /// Creates a modem with no port (set SerialPortName before Connect), the default
        /// configuration and its network-management commands.
        /// </summary>
        public St7581Modem()
        {
            this.ackReceived_ = new AutoResetEvent(false);
            this.nackReceived_ = new AutoResetEvent(false);
            this.statusMessageReceived_ = new AutoResetEvent(false);
            this.genericEventReceived_ = new AutoResetEvent(false);

            this.serialPortName_ = "";
            this.inputBuffer_ = new RawData();
            this.valbezaProtocol_ = new ProtocolValbeza();
            this.Config = new ModemConfig();
            this.NetworkManagementCommands = new NetworkManagementCommands() { Modem = this };
        }

        #endregion

        
        #region Events

        /// <summary>
        /// Event raised when a message is received from the modem
        /// </summary>
        public event EventHandler<ModemMessageArgs> OnGoodMessageReceived;
        
        /// <summary>
        /// Event raised when a CRP error arrives
        /// </summary>
        public event EventHandler<ModemMessageArgs> OnBadMessageReceived;

        /// <summary>
        /// Event raised when a message is received from the modem while the device is in sniffer mode
        /// </summary>
        public event EventHandler<ModemMessageArgs> OnSnifferMessageReceived;


        void serialPort__PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            Console.WriteLine(Common.DateExtender.ToLogTimeFormat(DateTime.Now) + " Pin Changed");
        }

        void serialPort__ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logERROR, "serialPort__ErrorReceived", Enum.GetName(typeof(System.IO.Ports.SerialError), e.EventType));
        }

        /// <summary>
        /// Drains all pending bytes into inputBuffer_, so frames split across several events are
        /// joined before parsing.
        /// </summary>
        void serialPort__DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            while(this.serialPort_.BytesToRead > 0)
                this.inputBuffer_.Add((byte)this.serialPort_.ReadByte());

            Console.WriteLine(Common.DateExtender.ToLogTimeFormat(DateTime.Now) + " " + this.inputBuffer_.HexString);
            this.ParseInputBuffer();
        }

        #endregion


        #region Methods

        /// <summary>
        /// Parse the input buffer in search for protocol strings
        /// </summary>
        private void ParseInputBuffer()
        {
            if (this.inputBuffer_.ByteLen == 0)
                return;

            int bytesProcessed;

            do
            {
                bytesProcessed = 0;

                byte b = this.inputBuffer_[0];
                switch (b)
                {
                    case ACK:
                        Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logVERY_DETAILED, "ParseInpufBuffer", "<- ACK");
                        bytesProcessed = 1;

                        Console.WriteLine(Common.DateExtender.ToLogTimeFormat(DateTime.Now) + " ParseInpuBuffer ackReceived_.Set()");
                        this.ackReceived_.Set();
                        break;

                    case NACK:
                        Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logVERY_DETAILED, "ParseInpufBuffer", "<- NACK");
                        bytesProcessed = 1;
                        this.nackReceived_.Set();
                        break;

                    /* ref. 2.1.7. CR MESSAGE STRUCTURE
                     * Field        Size (octets)   Value
                     * STL Head     1               0x0002
                     * MSD Cont     n (≤ 255)       Data
                     * ISL Cont     2               CRC
                    */
                    case STX:
                        // Cleared first so ReadMib never picks up a reply from an earlier frame
                        // when this one is incomplete.
                        this.lastMessage_ = null;
                        ModemMessage msg;
                        bytesProcessed = this.ParseGenericMessage(this.inputBuffer_, out msg);

                        // Zero means the frame is not complete yet, so the loop stops and the
                        // bytes are kept.
                        if (bytesProcessed != 0)
                        {
                            this.lastMessage_ = msg;
                            // Every complete frame is acknowledged before it is dispatched to
                            // listeners.
                            this.serialPort_.Write( new byte[]{St7581Modem.ACK},0, 1);
                            Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logVERY_DETAILED, "ParseInpufBuffer", "-> ACK");

                            // fire up received event
                            this.genericEventReceived_.Set();

                            if (!this.lastMessage_.IsDiscarded)
                            {
                                if (this.lastMessage_.CommandCode == ModemMessage.enCommandCode.BiosReset_Indication)
                                {
                                    // Reconfiguration runs on its own thread because
                                    // InitializeModem waits on replies that this receive handler
                                    // has to deliver.
                                    Thread th = new Thread(new ThreadStart(this.InitializeModem));
                                    th.Start();
                                }

                                if (this.lastMessage_.ProtocolInfo.ProtocolType == ModemMessage_ProtocolInfo.enProtocolType.Sniffer &&
                                        this.lastMessage_.CommandCode == ModemMessage.enCommandCode.MacData_Indication)
                                {
                                    if (OnSnifferMessageReceived!=null)
                                        OnSnifferMessageReceived(this, new ModemMessageArgs() { ModemMessage = this.lastMessage_ });
                                }
                                else if (lastMessage_.IsCrp)
                                {
                                    if (OnBadMessageReceived != null)
                                        OnBadMessageReceived(this, new ModemMessageArgs() { ModemMessage = this.lastMessage_ });
                                }
                                else if (OnGoodMessageReceived!=null)
                                    OnGoodMessageReceived(this, new ModemMessageArgs() { ModemMessage = this.lastMessage_ });
                            }

                        }
                        break;
                    /* ref. 2.1.5. STATUS MESSAGE STRUCTURE
                     * Field        Size (octets)   Value
                     * STL Head     1               0x3F
                     * MSD Cont     2               Status
                     * ISL Cont     1               0xFF
                    */
                    case STATUS_MESSAGE_BEGIN:
                        // A status frame is 4 bytes; while fewer are buffered, bytesProcessed
                        // stays 0 and the bytes are kept.
                        if (this.inputBuffer_.ByteLen >= 4)
                        {
                            Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logVERY_DETAILED, "ParseInpufBuffer", "<- STATUS: " + this.inputBuffer_.HexString.Substring(0, 8));
                            bytesProcessed = 4;
                            // Hex characters 2 and 3 are byte 1, the status byte tested by
                            // PostRawMessage.
                            this.lastStatus_ = new RawData(this.inputBuffer_.HexString.Substring(2, 2));
                            this.statusMessageReceived_.Set();
                        }
                        break;

                    default:
                        // An unknown lead byte is dropped one at a time so the parser can find the
                        // next frame start.
                        Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logVERY_DETAILED, "ParseInpufBuffer", "<- UNKNOWN " + this.inputBuffer_[0].ToString() + " discarded");
                        bytesProcessed = 1;
                        break;
                }

                if (bytesProcessed > 0)
                    this.inputBuffer_.HexString = this.inputBuffer_.HexString.Substring(bytesProcessed * 2);

            } while ((bytesProcessed > 0) && (this.inputBuffer_.ByteLen > 0));
        }
                
        /// <summary>
        /// Parse an input buffer in search for a generic message. If a successful decode is made, msg
        /// will hold the parsed message.
        /// </summary>
        /// <param name="inputBuffer"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        private int ParseGenericMessage(RawData inputBuffer, out ModemMessage msg)
        {
            msg = null;

            /* ref. 2.1.7. CR MESSAGE STRUCTURE
             * Field        Size (octets)   Value
             * STL Head     1               0x0002
             * MSD Cont     n (≤ 255)       Data
             * ISL Cont     2               CRC
            */
            
            // 1.- wait for more chars 
            if (inputBuffer.ByteLen < 2)
                return 0;

            // 2.- is the buffer long enough ? if not, wait for more data
            int msgLen = inputBuffer[1] + 1 + 5;
            if (inputBuffer.ByteLen < msgLen)
                return 0;

            // Byte 3 selects the protocol type, which decides whether a sniffer message or a
            // generic message is built.
            ModemMessage_ProtocolInfo protocolInfo = new ModemMessage_ProtocolInfo(inputBuffer[3]);

            // 3.- chose messcage type
            if (protocolInfo.ProtocolType == ModemMessage_ProtocolInfo.enProtocolType.Sniffer)
                msg = ModemMessageFactory.CreateMessage(ModemMessage.enMessageType.Sniffer);
            else
                msg = ModemMessageFactory.CreateMessage(ModemMessage.enMessageType.Generic);

            // 4.- parse buffer
            int numBytes = msg.ParseBuffer(inputBuffer, protocolInfo);

            // 5.- log it
            if(msg.ProtocolInfo.ProtocolType != ModemMessage_ProtocolInfo.enProtocolType.Sniffer)
            {
                if (msg.IsDiscarded)
                    Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logDETAILED, "ParseInpufBuffer", "<- " + this.inputBuffer_.HexString.Substring(0, msgLen * 2) + " (MessageValid = " + msg.IsValid.ToString() + ", Discarded slave data indication)");
                else if (msg.IsCrp)
                    Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logERROR, "ParseInpufBuffer", "<- " + this.inputBuffer_.HexString.Substring(0, msgLen * 2) + " (MessageValid = " + msg.IsValid.ToString() + ", CRP error)");
                else
                    Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logVERY_DETAILED, "ParseInpufBuffer", "<- " + this.inputBuffer_.HexString.Substring(0, msgLen * 2) + " (MessageValid = " + msg.IsValid.ToString() + ")");
            }
            else
                Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logDETAILED, "ParseInpufBuffer", "<- " + this.inputBuffer_.HexString.Substring(0, msgLen * 2) + " (MessageValid = " + msg.IsValid.ToString() + ", SNIFFER)");



            return numBytes;
        }

        /// <summary>
        /// Connect to the modem via RS232
        /// </summary>
        public bool Connect()
        {
            // Already open means connected, so no new port is created and the modem is not
            // configured again.
            if (this.serialPort_ != null && this.serialPort_.IsOpen)
                return true;

            if (this.SerialPortName == "")
            {
                Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logERROR, "Connect", "Serial port not configured.");
                return false;
            }

            this.serialPort_ = new SerialPort(this.SerialPortName);
            this.serialPort_.DtrEnable = false;
            this.serialPort_.Handshake = Handshake.None;
            this.serialPort_.Parity = Parity.None;
            this.serialPort_.ParityReplace = 0x3F;
            this.serialPort_.ReadTimeout = -1;
            this.serialPort_.WriteTimeout = -1;
            this.serialPort_.BaudRate = 57600;
            this.serialPort_.StopBits = StopBits.One;
            this.serialPort_.ReceivedBytesThreshold = 1;
            this.serialPort_.Encoding = Encoding.ASCII;
            this.serialPort_.DataReceived += new SerialDataReceivedEventHandler(serialPort__DataReceived);
            this.serialPort_.ErrorReceived += new SerialErrorReceivedEventHandler(serialPort__ErrorReceived);
            this.serialPort_.PinChanged += new SerialPinChangedEventHandler(serialPort__PinChanged);
           
            try
            {
                Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logVERY_DETAILED, "Connect", "Opening port " + SerialPortName);
                this.serialPort_.Open();
                // The port must already be open here, since configuring writes MIBs over it and
                // waits for their replies.
                this.InitializeModem();
                // isConnected_ is set only when both the open and the configuration finish without
                // an exception.
                this.isConnected_ = true;
            }
            catch (Exception e)
            {
                Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logERROR, "Connect", "ST7581Modem Connect error " + e.Message);
            }

            return this.isConnected_;
        }

        /// <summary>
        /// Writes the physical, timeout, MAC and security MIBs in that order, with 500 ms between
        /// them; it stops at the first failure and logs it.
        /// </summary>
        private void InitializeModem()
        {
            Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logVERY_DETAILED, "InitializeModem", "Configuring Physical layer ...");
            bool success = this.config_.MibPhysical.WriteToModem();

            if (!success)
            {
                Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logERROR, "InitializeModem", "Configuration failed");
                return;
            }

            Thread.Sleep(500);
            Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logVERY_DETAILED, "InitializeModem", "Configuring Timeouts ...");
            success = this.config_.MibTimeouts.WriteToModem();
            if (!success)
            {
                Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logERROR, "InitializeModem", "Configuration failed");
                return;
            }

            Thread.Sleep(500);
            Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logVERY_DETAILED, "InitializeModem", "Configuring MAC ...");
            success = this.config_.MibMac.WriteToModem();
            if (!success)
            {
                Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logERROR, "InitializeModem", "Configuration failed");
                return;
            }

            Thread.Sleep(500);
            Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logVERY_DETAILED, "InitializeModem", "Configuring Security Flags ...");
            success = this.config_.MibSecurityFlags.WriteToModem();
            if (!success)
            {
                Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logERROR, "InitializeModem", "Configuration failed");
                return;
            }

            Thread.Sleep(500);
            Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logDETAILED, "InitializeModem", "Configuration complete");
        }

        /// <summary>
        /// Builds STX, a length byte, the command code, then the MIB id, and for a write also the
        /// MIB data, followed by a CRC.
        /// </summary>
        private RawData GetMibConfigurationMessage(MibBase mib, byte commandCode)
        {
            /* ref. 2.2.3. MIB CONFIGURATION MESSAGE STRUCTURE
             * Field        Size (octets)   Value
             * STL Head     1               0x02
             * MSD Cont     n (≤ 253)       (see description below)
             * ISL Cont     2               CRC
            */

            RawData ret = new RawData();

            string s = string.Format("{0:X02}", mib.Id);
            if (commandCode == CMD_WRITE_MIB)
                s += mib.RawData.HexString;

            
            // 1.- Stuffing Layer Head
            ret.Add(St7581Modem.STX);
            // s holds hex characters, so s.Length/2 is the number of bytes. Example: an id alone
            // gives 0, and an id with 4 data bytes gives 4.
            ret.Add((Byte)((s.Length / 2)-1));

            // 2.- MSD Layer
            ret.Add(commandCode);
            ret.Add(s);

            // 3.- Coding layer
            long crc = ProtocolValbeza.CalculateCrc(ret, 1, ret.ByteLen - 1);
            // The CRC is sent low byte first.
            ret.Add(string.Format("{0:X02}{1:X02}", crc & 0x00ff, (crc >> 8) & 0x00ff));

            return ret;
        }

        /// <summary>
        /// Send a raw message to the modem
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public enModemErrCode PostRawMessage(RawData msg)
        {
            return this.PostRawMessage(msg, DEFAULT_TIMEOUT);
        }


        /// <summary>
        /// Up to 3 send attempts. Before each one, RTS is raised and a status frame is awaited, up
        /// to 5 times. Status bit 3 set means the modem is busy.
        /// </summary>
        private enModemErrCode PostRawMessage(RawData msg, int timeout)
        {
            bool statusReceived;
            enModemErrCode ret = enModemErrCode.Timeout;

            try
            {
                // 1.- at most 3 tries to avoid status flags confusing (persistent) status bits
                for (int k = 0; k < 3; k++)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logDETAILED, "PostRawMessage", "Raising RTS", false, 0);
                        this.serialPort_.RtsEnable = true;
                        // Status is requested by raising RTS; the reply sets
                        // statusMessageReceived_ from ParseInputBuffer.
                        statusReceived = this.statusMessageReceived_.WaitOne(250);

                        // status response expected; de modem timeout spec is 100ms + async operation master->modem 
                        if (!statusReceived) 
                        {
                            Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logERROR, "PostRawMessage", "Status message not received", false, 0);
                            this.serialPort_.RtsEnable = false;
                            ret = enModemErrCode.Timeout;
                        }
                        else
                        {
                            ret = enModemErrCode.Ack;

                            if (!this.lastStatus_.GetBitValue(3))
                                break;

                            if (this.lastStatus_.GetBitValue(2))
                                Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logERROR, "PostRawMessage", "modem is busy on RX", false, 0);
                            else
                                Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logERROR, "PostRawMessage", "modem is busy on TX", false, 0);

                            Thread.Sleep(100); // according to the serial modem protocol specification
                        }
                    }

                    // Returns Timeout only if the last status poll gave no reply; a busy status
                    // lets the frame go out anyway.
                    if (ret == enModemErrCode.Timeout)
                        return ret;

                    Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logVERY_DETAILED, "PostRawMessage", "-> " + msg.HexString);
                    this.serialPort_.Write(msg.ByteArray, 0, msg.ByteLen);
                    // RTS is lowered after the frame, so the next poll raises it again.
                    this.serialPort_.RtsEnable = false;
                    System.Console.WriteLine(Common.DateExtender.ToLogTimeFormat(DateTime.Now) + " ParseInpuBuffer waitAny ...");
                    int evt = System.Threading.WaitHandle.WaitAny(new WaitHandle[]
                        {this.ackReceived_, this.nackReceived_}, 100);
                    System.Console.WriteLine(Common.DateExtender.ToLogTimeFormat(DateTime.Now) + " ParseInpuBuffer OK!");

                    switch (evt)
                    {
                        case 0:
                            return enModemErrCode.Ack;

                        case 1:
                            // NACK and timeout both fall through to the next attempt; after 3
                            // attempts the last result is returned.
                            ret = enModemErrCode.Nack; // retry transmittion
                            break;

                        case WaitHandle.WaitTimeout: // no ack received
                            Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logVERY_DETAILED, "PostRawMessage", "timeout");
                            ret = enModemErrCode.Timeout;
                            break;

                        default:
                            return enModemErrCode.Timeout;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(Common.DateExtender.ToLogTimeFormat(DateTime.Now) + e.Message);
                return enModemErrCode.Unknown;
            }

            return ret;


        }

        /// <summary>
        /// Disconnect from the modem (if connnected)
        /// </summary>
        public void Disconnect()
        {
            this.isConnected_ = false;
            try
            {
                if (this.serialPort_ != null)
                {
                    // forcing port to close after wrong serial port name config may stall
                    // ObvoFen.DevProxy application without any warning. (A reset may be required)
                    // SerialPort raises DataReceived under the lock of its stream: discarding and closing
                    // under it let a running handler finish and keep a queued one from reading a closed port.
                    // A port that is not open has no stream: the port itself is locked.
                    lock (this.serialPort_.IsOpen ? this.serialPort_.BaseStream : (object)this.serialPort_)
                    {
                        // A vanished device, or a port that is not open, cannot discard: the port is closed all the same.
                        try
                        {
                            this.serialPort_.DiscardInBuffer();
                            this.serialPort_.DiscardOutBuffer();
                        }
                        catch
                        {
                        }
                        this.serialPort_.Close();
                    }
                    this.serialPort_.Dispose();
                    // Forces collection after Dispose so the port handle is released before a
                    // later reopen of the same port.
                    GC.Collect();
                    this.serialPort_ = null;
                }
            }
            catch (Exception e)
            {
                Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logERROR, "Disconnect", "ST7581Modem Disconnect error " + e.Message);
            }
        }

        /// <summary>
        /// Sends without security, using a zero counter and empty keys.
        /// </summary>
        public enModemErrCode PostMessage(RawData targetAddress, IEnumerable<RawData> repeaterChain, 
                                        string requestId, string requestData, int timeout)
        {
            return this.PostMessage(targetAddress, repeaterChain, GenericMeterProxy.enSecurityLevel.None, 0, "", "",
                                    requestId, requestData, timeout);
        }

        /// <summary>
        /// Post a DLMS/COSEM message to the network
        /// </summary>
        /// <param name="targetAddress"></param>
        /// <param name="repeaterChain"></param>
        /// <param name="securityLevel"></param>
        /// <param name="lmon"></param>
        /// <param name="readKey"></param>
        /// <param name="writeKey"></param>
        /// <param name="requestId"></param>
        /// <param name="requestData"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public enModemErrCode PostMessage(RawData targetAddress, IEnumerable<RawData> repeaterChain,
        GenericMeterProxy.enSecurityLevel securityLevel, ulong lmon, string readKey, string writeKey,
        string requestId, string requestData, int timeout)
        {
            // 2.0.- create Valbeza Command Request
            RawData dlmsCommandFrame = this.valbezaProtocol_.ComposeRequest(targetAddress, repeaterChain,
                                            securityLevel, lmon, readKey, writeKey,
                                            requestId, requestData, timeout);

            // 3.- Send Valbeza DLMS/COSEM command (must be resend untill response is received)
            return this.PostRawMessage(dlmsCommandFrame, timeout);
        }


        #endregion


        #region Properties
        public bool IsConnected
        {
            get { return this.isConnected_; }
        }

       
        /// <summary>
        /// Port to connect to
        /// </summary>
        public string SerialPortName
        {
            get { return this.serialPortName_; }
            set 
            { 
                this.serialPortName_ = value;
                // The logger instance is named after the port, so log entries show which modem
                // wrote them.
                Logger.LogServiceManager.Instance[this].InstanceName = this.serialPortName_;
            }
        }

        public ModemConfig Config
        {
            set
            {
                this.config_ = value;
                // Links the config back to this modem, because WriteToModem on its MIBs sends
                // through it.
                this.config_.Modem = this;
            }
            get { return this.config_; }
        }



        public NetworkManagementCommands NetworkManagementCommands
        {
            get;
            private set;
        }




        #endregion

#region 6.3.22. Read MIB command
        /// <summary>
        /// typically not used from outside in the current application settings
        /// </summary>
        /// <param name="mib"></param>
        /// <returns></returns>
        internal bool ReadMib(MibBase mib)
        {
            // The reply payload, when present, replaces the MIB data.
            bool ret = this.SendMibCommand(mib, St7581Modem.CMD_READ_MIB);

            if (ret && this.lastMessage_!=null)
                mib.RawData.HexString = this.lastMessage_.Info.HexString;

            return ret;
        }

        internal bool WriteMib(MibBase mib)
        {
            return this.SendMibCommand(mib, St7581Modem.CMD_WRITE_MIB);
        }

        /// <summary>
        /// Compose and send one MIB configuration message
        /// </summary>
        /// <param name="mib"></param>
        /// <param name="commandCode"></param>
        /// <returns></returns>
        /// <remarks>
        /// Based on specialized literature for this product: "Validated system for ZigBee metering with DLMS/COSEM
        /// through G3-PLC medium" -- http://www.g3-plc.com/IMG/pdf/Validated_System_for_Zigbee_Metering_with_DLMS_COSEM_through_G3-PLC_medium_1.pdf
        /// </remarks>
        protected bool SendMibCommand(MibBase mib, byte commandCode)
        {
            // Connects on demand; Connect returns true at once when the port is already open.
            if (!this.Connect())
                return false;

            Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logVERY_DETAILED, "SendMibCommand", "sending command ...");
            
            // now get and send the configuration message
            // MIBs is a special command as the sending process involve no transaction inside the NWK/"ether"
            // so the send&wait process is somewhat different, but the send process is avoided _ONLY_ if we
            // receive a "busy" response through the
            St7581Modem.enModemErrCode ret = this.PostRawMessage(this.GetMibConfigurationMessage(mib, commandCode));

            if (ret != St7581Modem.enModemErrCode.Ack)
            {
                Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logERROR, "SendMibCommand", string.Format("Unable to send command... ({0:s})", Enum.GetName(typeof(St7581Modem.enModemErrCode), ret)));
                return false;
            }

            // The ACK only confirms that the frame was received, so the actual reply frame is
            // awaited separately, for 100 ms.
            bool received = this.genericEventReceived_.WaitOne(100);

            if (!received)
            {
                Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.logERROR, "SendMibCommand", "timeout (reply not received)");
                return false;
            }

            return true;

        }
#endregion

#region
        public void WriteAllMibs()
        {
            this.config_.MibMac.WriteToModem();
            this.config_.MibPhysical.WriteToModem();
        }

        public void ReadAllMibs()
        {
            this.config_.MibMac.ReadFromModem();
            this.config_.MibPhysical.ReadFromModem();
        }
#endregion



        internal ProtocolValbeza ValbezaProtocol
        {
            get { return this.valbezaProtocol_; }
        }
    }
}
