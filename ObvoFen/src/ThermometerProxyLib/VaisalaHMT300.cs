using System;
using System.ComponentModel;
using System.IO.Ports;

using LOGGERATLLib;
using ObvoFen.Logger;
using ObvoFen.Common;
using System.Text;
using System.Windows;
using System.Globalization;

//Baud rate: 19200
//Parity: None
//Data bits: 8
//Stop bits: 1
//handshake : none
//DTR: Disable
//RTS: Disable

/* r Start continuous sending of relative humidity and temperature measurement (once per second).
 * s Stop continuous data sending.
 * 
 * In continuous send mode the automatic output of measurement data is:
     RH=ref value 01.12.49.87 RH=   31.15 %RH
	 T= xxx.xx 'C
	Where the ref value field corresponds to the sensor identification. This field holds the sensor
	batch number and unique serial number with units. %RH and °C are parts of the response string.

*/
namespace ObvoFen.ThermometerProxyLib
{
    public class VaisalaHMT300 : System.ComponentModel.INotifyPropertyChanged
    {
        protected const System.IO.Ports.Parity PARITY = System.IO.Ports.Parity.None;
        protected const byte DATA_BITS = 8;
        protected const System.IO.Ports.StopBits STOP_BITS = System.IO.Ports.StopBits.One;
        protected const int BAUDRATE = 19200;
        protected const System.IO.Ports.Handshake HANDSHAKE = System.IO.Ports.Handshake.None;
        protected const bool DTR_ENABLE = false;
        protected const int READ_TIMEOUT = -1;
        protected const int WRITE_TIMEOUT = -1;
        protected const int RECEIVED_BYTES_THRESHOLD = 1;

        protected SerialPort serialPort_;
        protected string serialPortName_ = "";
        protected bool isConnected_;
        protected double temperature_;
        protected double relativeHumidity_;
        protected string inputBuffer_ = "";
        protected DateTime lastUpdate_ = new DateTime(2000, 1, 1);

        #region errors
        public enum enVaisalaErrorCode
        {
            Ack, Nack
        }
        #endregion

        #region commands availaible
        /// <summary>
        /// Enumeration of use full commands.
        /// </summary>
        public enum enCommand
        {
            /// <summary>
            /// StartContinousOutputting
            /// </summary>
            StartContinousOutputting,

            /// <summary>
            /// StopContinousOutputting
            /// </summary>
            StopContinousOutputting
        }
        #endregion

        #region constructor
        /// <summary>
        /// Constructor (set log class).
        /// </summary>
        public VaisalaHMT300()
        {
            LogServiceManager.Instance[this].ClassName = "VaisalaHMT300";
        }
        #endregion

        #region Connect and Disconnect functions
        /// <summary>
        /// Connect the serial port to the actual COM port.
        /// </summary>
        /// <returns>False if not COM port device is available. True if successfull.</returns>
        public bool Connect()
        {
            // A repeated Connect on a live connection returns early and does not reopen the port.
            if((serialPort_ != null) && isConnected_)
            {
                return true;
            }
            // A port left open by an earlier Connect that got no reading is closed first, so it
            // can be opened again.
            Disconnect();

            if(serialPortName_ == "")
            {
                LogServiceManager.Instance[this].Log(enLogLevel.LOG_ERROR, "Connect", "Serial port not configured.");
                return false;
            }

            serialPort_ = new SerialPort(serialPortName_);
            serialPort_.BaudRate = BAUDRATE;
            serialPort_.Parity = PARITY;
            serialPort_.DataBits = DATA_BITS;
            serialPort_.StopBits = STOP_BITS;
            serialPort_.DtrEnable = DTR_ENABLE;
            serialPort_.Handshake = HANDSHAKE;
            serialPort_.ReadTimeout = READ_TIMEOUT;
            serialPort_.WriteTimeout = WRITE_TIMEOUT;
            serialPort_.ReceivedBytesThreshold = RECEIVED_BYTES_THRESHOLD;
            serialPort_.Encoding = Encoding.ASCII;
            serialPort_.DataReceived += new SerialDataReceivedEventHandler(serialPort__DataReceived);
            serialPort_.ErrorReceived += new SerialErrorReceivedEventHandler(serialPort__ErrorReceived);

            try
            {
                LogServiceManager.Instance[this].Log(enLogLevel.LOG_DEBUG, "Connect", "Opening port " + serialPortName_);
                serialPort_.Open();
                SendCommand(enCommand.StartContinousOutputting);
                // The 5 s wait gives the sensor time to send at least one line. Without a parsed
                // reading in that window, isConnected_ stays false while the port stays open.
                System.Threading.Thread.Sleep(5000);
                Console.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " VAISALA ***** check lastupdate");
                isConnected_ =  (DateTime.Now - LastUpdate).TotalMilliseconds < 5000;
            }
            catch(Exception exp)
            {
                // The port is closed on failure but kept in serialPort_. Disconnect later clears
                // it.
                LogServiceManager.Instance[this].Log(enLogLevel.LOG_DEBUG, "Connect", "VaisalaHMT300 Connect error " + exp.Message);
                if(serialPort_.IsOpen)
                {
                    serialPort_.Close();
                }
            }
            return isConnected_;
        }

        /// <summary>
        /// Disconnect the serial port if there is an open action. 
        /// Clean all resources, even those not used.
        /// </summary>
        public void Disconnect()
        {
            if(serialPort_ != null)
            {
                if(serialPort_.IsOpen)
                {
                    // The stop command goes out only when data was proven to arrive.
                    if(isConnected_)
                    {
                        SendCommand(enCommand.StopContinousOutputting);
                    }
                    serialPort_.Close();
                }

                serialPort_ = null;
                isConnected_ = false;
            }
        }
        #endregion

        #region serial port event methods
        void serialPort__ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Console.WriteLine("Error from serial port");
            LogServiceManager.Instance[this].Log(enLogLevel.LOG_ERROR, "serialPort__ErrorReceived", Enum.GetName(typeof(SerialError), e.EventType));
        }

        void serialPort__DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // This reads one byte at a time up to a CRLF, so each parse sees one line. The
                // handler runs on a serial-port thread.
                while((serialPort_ != null) && (serialPort_.BytesToRead > 0) && !inputBuffer_.EndsWith("\r\n"))
                {
                    inputBuffer_ += (char)serialPort_.ReadByte();
                }

                if(inputBuffer_.EndsWith("\r\n"))
                {
                    if(ParseInputBuffer())
                    {
                        // LastUpdate moves only on a successful parse, and Connect relies on that
                        // to decide whether it is connected.
                        lastUpdate_ = DateTime.Now;
                        Console.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " VAISALA **** " + inputBuffer_);
                        if(OnDataReceived != null)
                        {
                            OnDataReceived(this, new EventArgs());
                        }
                    }
                    inputBuffer_ = "";
                    if(serialPort_.BytesToRead > 0)
                    {
                        // Bytes left after the line seed the next buffer, so a partial next line
                        // is not lost.
                        inputBuffer_ = serialPort_.ReadExisting();
                    }
                }
            }
            catch(Exception ex)
            {
                LogServiceManager.Instance[this].Log(enLogLevel.LOG_DEBUG, "serialPort__DataReceived", "Reading serialport error " + ex.Message);
                // The line that failed is dropped, or every later event would parse it again.
                inputBuffer_ = "";
            }
        }
        #endregion

        #region Send command methods
        /// <summary>
        /// Send a vaisala command to start/stop the continous output of data.
        /// </summary>
        /// <param name="enCommand">Command to send.</param>
        private void SendCommand(enCommand enCommand)
        {
            switch(enCommand)
            {
                case enCommand.StartContinousOutputting:
                    SendCommand("r");
                    break;
                case enCommand.StopContinousOutputting:
                    SendCommand("s");
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Send the real command string.
        /// </summary>
        /// <param name="command">command string to send. A \r\n is appended to the string, as a VaisalaCommand parser.</param>
        private void SendCommand(string command)
        {
            // Any partial reply gathered so far is dropped when a command is sent.
            inputBuffer_ = "";
            System.Text.ASCIIEncoding ASCII = new System.Text.ASCIIEncoding();
            byte[] byteArray = ASCII.GetBytes(FormatCommand(command));

            if(serialPort_ != null && serialPort_.IsOpen)
            {
                serialPort_.Write(byteArray, 0, byteArray.Length);
                LogServiceManager.Instance[this].Log(enLogLevel.LOG_DEBUG, "SendCommand", "Command " + command + " sent");
            }
        }
        #endregion

        #region Format / parse methods
        /// <summary>
        /// Command string needs an \r\n at the end
        /// </summary>
        /// <param name="command">Command string</param>
        /// <returns>command string ended with \r\n</returns>
        private string FormatCommand(string command)
        {
            if(!command.EndsWith("\r\n"))
            {
                return command = command + "\r\n";
            }
            return command;
        }

        /// <summary>
        /// Process the serial port buffer.
        /// </summary>
        /// <returns>True if temperature and humidity properties have been set.</returns>
        private bool ParseInputBuffer()
        {
            bool result = false;
            if(IsValidData(inputBuffer_))
            {
                string rh = GetStringBetween(inputBuffer_, "RH=", "%RH");
                string t = GetStringBetween(inputBuffer_, "T=", "'C");

                double tempResult;
                // The invariant culture is needed because the device sends '.' decimals whatever
                // the local settings.
                result = Double.TryParse(rh, NumberStyles.Any, CultureInfo.InvariantCulture, out tempResult);
                if(result)
                {
                    RelativeHumidity = tempResult;
                }
                // result ends up reflecting only the temperature parse, so a bad humidity value
                // with a good temperature still counts as success.
                result = Double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out tempResult);
                if(result)
                {
                    Temperature = tempResult;
                }
            }
            return result;
        }

        private bool IsValidData(string reply)
        {
            // All four tags must be present, or GetStringBetween could be given a negative index
            // or length.
            if(reply.Contains("RH=") && reply.Contains("%RH") && reply.Contains("T=") && reply.Contains("'C"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Simple match string parser.
        /// </summary>
        /// <param name="inputString">Reply from vaisala unit.</param>
        /// <param name="startTag">Beginning keyword from wanted data.</param>
        /// <param name="endTag">End keyword from wanted data.</param>
        /// <returns>Closest match.</returns>
        /// <example>"RH=   2.53X %", ("RH=", "%) returns "  2.53X "</example>
        private string GetStringBetween(string inputString, string startTag, string endTag)
        {
            // The match nearest before the end tag counts. In "RH=... RH= 31.15 %RH" the second
            // "RH=" is taken, so only " 31.15 " is passed to TryParse.
            int start = inputString.LastIndexOf(startTag, inputString.IndexOf(endTag)) + startTag.Length;
            int end = inputString.IndexOf(endTag);

            int length = end - start;

            return inputString.Substring(start, length);
        }
        #endregion

        #region public properties

        /// <summary>
        /// Anounce if connection to the vaisala device is proven.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return isConnected_;
            }
        }

        /// <summary>
        /// Get or set (it internal use) the name of the serial port.
        /// </summary>
        public string SerialPortName
        {
            get
            {
                return serialPortName_;
            }
            set
            {
                serialPortName_ = value;
                LogServiceManager.Instance[this].InstanceName = serialPortName_;
            }
        }

        /// <summary>
        /// Get serialport used by the thermometer
        /// </summary>
        public SerialPort SerialPort
        {
            get
            {
                return serialPort_;
            }
        }

        /// <summary>
        /// Event raised whenever the serial port has a data buffer ready.
        /// </summary>
        public event System.EventHandler<EventArgs> OnDataReceived;

        /// <summary>
        /// Get temperature property. This proterty is updated every second if 
        /// connection to the vaisala device is proven.
        /// </summary>
        public double Temperature
        {
            get
            {
                return temperature_;
            }

            set
            {
                temperature_ = value;
                NotifyPropertyChanged("Temperature");
            }
        }

        /// <summary>
        /// Get humidity property. This proterty is updated every second if 
        /// connection to the vaisala device is proven.
        /// </summary>
        public double RelativeHumidity
        {
            get
            {
                return relativeHumidity_;
            }

            set
            {
                relativeHumidity_ = value;
                NotifyPropertyChanged("RelativeHumidity");
            }
        }

        public DateTime LastUpdate
        {
            get { return lastUpdate_; }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                RaiseOnDispatcher(propertyName);
            }
        }

        // Names WPF types, so it stays out of NotifyPropertyChanged: with no subscriber no WPF is loaded.
        private void RaiseOnDispatcher(String propertyName)
        {
                System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current != null
                    ? System.Windows.Application.Current.Dispatcher
                    : null;
                if (dispatcher == null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
                else
                {
                    // Inside a WPF app, events are marshalled to the UI thread, because readings
                    // arrive on the serial-port thread.
                    dispatcher.BeginInvoke(new Action(() => PropertyChanged(this, new PropertyChangedEventArgs(propertyName))));
                }
        }
    }
}
