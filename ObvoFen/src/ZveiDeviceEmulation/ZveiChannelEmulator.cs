/*
 * Emulates a meter on a serial port. Bytes from DataReceived collect in currentMsg_, and
 * protocolStatus_ moves Idle, WaitSpeedSwitch, WaitP2 and then IdleSession or IdleNLSession as
 * regex tokens match that buffer. A break token in any state returns to Idle and reopens the port
 * at the initial speed. In a session, the current IZveiProtocol validates and parses each request,
 * OnRequest subscribers fill the reply and set Handled, and SendMessage writes it. NL sessions
 * split each command on its delimiters and answer ACK or NACK through NL events. EmulationMode
 * picks the speeds, framing and protocol, and PortName takes effect only at the next reopen.
 */
using System;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ObvoFen.Common;
using ObvoFen.Dh960Protocol;
using ObvoFen.DeviceEmulation;
using ObvoFen.ZveiDeviceEmulation;

namespace ObvoFen.ZveiDeviceEmulation 
{
	/// <summary>
	/// Except for the property setters, events are raised from the SerialPort DataReceived handler,
	/// so handlers run on the port's event thread.
	/// </summary>
	public class ZveiChannelEmulator : IDh960ChannelEmulator, IChannelEmulatorInfo
	{
		public event EventHandler<Dh960TransactionArgs> OnRequest; // El consumidor recibe la petición en busca de la respuesta;
		public event EventHandler<Dh960TransactionArgs> OnInvalidRequest; // El consumidor recibe la petición no válida para que le pueda dar la respuesta adecuada;
		public event EventHandler OnSessionEstablished; // El consumidor recibe la notificación de que se ha abierto sesión;
		public event EventHandler OnNegotiationBegin; // El consumidor recibe la notificación de que se está realizando negociación;
		public event EventHandler OnSessionClosed; // El consumidor recibe la notificación de que se ha cerrado sesión;
		public event EventHandler OnSessionClosedByTimeout; // El consumidor notifica de que se ha cerrado sesión por timeout;
		public event EventHandler<NLRequestArgs> OnNlAddressChangeRequest; // El consumidor recibe la petición que designa cambio de dirección de NL
		/// <summary>
		/// Raised for W1 and R1 commands in an NL session. Setting Cancel on the args turns the
		/// reply into NACK.
		/// </summary>
		public event EventHandler<NLRequestArgs> OnNlWriteRequest; 
		public event EventHandler<NLRequestArgs> OnNlReadRequest; 
		/// <summary>
		/// Raised once, when the first message that is not P2 moves the channel into an NL session.
		/// </summary>
		public event EventHandler OnNlSessionEstablished; 
		// Propiedades
		protected string uniqueKey_;
		protected string lastError_; 
		protected string protocolInfo_;
		protected bool isEnabled_;
		protected bool isOk_;


		public event EventHandler<SerialPortError> SerialPortError;

		#region enMatchResult
		/// <summary>
		/// Ok means a full match, and the buffer offset has been cleared. Partial means the bytes
		/// so far match once the filler pads them. Fail means neither.
		/// </summary>
		protected enum enMatchResult {Ok, Partial, Fail};
		#endregion
		#region enProtocolStatus
		public enum enProtocolStatus {Idle, WaitSpeedSwitch, WaitP2, IdleSession, IdleNLSession};
		#endregion
		#region enEmulationMode
		public enum enEmulationMode {KaifaMeter, AmpyMeter, TestBoard, Elvis, ValbezaMeter};
		#endregion

		
		/// <summary>
		/// Changed only through Status, which IsEnabled sets to Disabled.
		/// </summary>
		protected ObvoFen.DeviceEmulation.enDh960ChannelStatus status_ = ObvoFen.DeviceEmulation.enDh960ChannelStatus.Idle; 
		/// <summary>
		/// The constructor sets the protocol of the default Kaifa mode and the EmulationMode
		/// setter changes it. SendMessage, ProcessIncomingMsg and a break check in IdleSession all
		/// use it.
		/// </summary>
		private IZveiProtocol currentProtocol_;
		internal ZveiEvvanixProtocol evvanixProtocol_ = new ZveiEvvanixProtocol(); 
		internal ZveiElvisProtocol elvisProtocol_ = new ZveiElvisProtocol();
		internal ZveiValbezaProtocol valbezaProtocol_ = new ZveiValbezaProtocol();
		
		protected enProtocolStatus protocolStatus_;
		// Comunicación
		protected SerialPort commPort_ = new System.IO.Ports.SerialPort();
		/// <summary>
		/// Holds the received bytes. When the offset reaches 1000 it wraps to 0, and new bytes
		/// overwrite the start.
		/// </summary>
		protected byte[] currentMsg_ = new byte[1000];
		/// <summary>
		/// Count of valid bytes in currentMsg_. It is reset to 0 after each matched token, sent
		/// reply or break.
		/// </summary>
		protected int currentMsgOffset_;
		// Datos
		protected RawData hhuAddress_ = new RawData(6);
		protected RawData meterAddress_ = new RawData(6);
		protected System.Collections.ArrayList data_;
		// Auxiliares de parseo
		protected int dataStartOffset_;
		protected int crcPos_;
		protected byte expectedLen_;
		protected enEmulationMode emulationMode_;

		/// <summary>
		/// The same instance is returned by SerialPortInfo and inside EmulationLayers. Open
		/// attempts and port errors update its IsOk.
		/// </summary>
		protected EmulationLayerInfo serialPortInfo_ = new EmulationLayerInfo() {Description = "Serial Port"}; 
		/// <summary>
		/// The defaults match KaifaMeter, and the EmulationMode setter overwrites them.
		/// </summary>
		protected int initialSpeed_ = 300;
		protected int sessionSpeed_ = 9600;
		protected string portName_ = "COM1";

		/// <summary>
		/// Sent as ASCII followed by CR LF in answer to a matched challenge.
		/// </summary>
		protected string serialNumber_ = "/EDi6\\2VALBEZA00001000";
		/// <summary>
		/// Read only by MaxSpeed2Byte.
		/// </summary>
		protected int maxSpeed_ = 9600;
		#region MaxSpeed notes
		// Possible values: 300, 9600, 19200
		#endregion

		public ZveiChannelEmulator()
		{            
			// The handlers are wired once here. The port stays closed until SetStatusIdle opens
			// it.
			commPort_.DataReceived += new SerialDataReceivedEventHandler(commPort__DataReceived);
            commPort_.ErrorReceived += new SerialErrorReceivedEventHandler(commPort__ErrorReceived);
			commPort_.RtsEnable = false;
			commPort_.DtrEnable = false;
			currentProtocol_ = evvanixProtocol_;
		}



		/// <summary>
		/// Marks the serial layer as failing. Only a later successful TryOpenPort marks it OK
		/// again.
		/// </summary>
		private void commPort__ErrorReceived(object sender, System.IO.Ports.SerialErrorReceivedEventArgs e)
		{
			if (SerialPortError != null)
				SerialPortError(this, new SerialPortError() { ErrorMessage = e.ToString() });

			serialPortInfo_.IsOk = false;
			serialPortInfo_.ErrorDescription = e.ToString();
		}

		#region commPort__DataReceived
		private void commPort__DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			try
			{
				// Drains every available byte before any matching, so one event may bring part of
				// a token or more than one.
				for (; commPort_.BytesToRead > 0; ) 
				{
					byte received = (byte) commPort_.ReadByte();
					if (currentMsgOffset_ < 0 || currentMsgOffset_ >= currentMsg_.Length)
						currentMsgOffset_ = 0;
					currentMsg_[currentMsgOffset_] = received;
					currentMsgOffset_++;
				};

				// The break is checked first in every state, so it wins over any other token in
				// the same buffer.
				var mr = FindBreak();
				switch (mr) 
				{
					case enMatchResult.Ok:
						SetStatusIdle();
						if(OnSessionClosed != null)
							OnSessionClosed(this, new EventArgs());
						currentMsgOffset_ = 0;
						return;
					case enMatchResult.Partial:
					case enMatchResult.Fail:
					default:
						break;
				}
				switch (protocolStatus_) 
				{
					case enProtocolStatus.Idle:
						var challengeResult = FindChallenge();
						switch (challengeResult) 
						{
							case enMatchResult.Partial:
								break;
							case enMatchResult.Fail:
								break;
							case enMatchResult.Ok:
								SetStatusWaitSpeedChange();
								currentMsgOffset_ = 0;
								break;
							default:
								break;
						}
						break;
					// Partial leaves the state unchanged to wait for more bytes. Fail reopens the
					// port at the initial speed in Idle.
					case enProtocolStatus.WaitSpeedSwitch:
						var speedChangeResult = FindSpeedChangeMsg();
						switch (speedChangeResult) 
						{
							case enMatchResult.Ok:
				                // The Valbeza meter has no P2 exchange. Its speed confirmation
				                // opens the session directly: the echo goes out at the initial
				                // speed, then the port switches to the session speed.
				                if (emulationMode_ == enEmulationMode.ValbezaMeter)
				                {
                                    SetStatusIdleSession();
                                    commPort_.BaudRate = sessionSpeed_;
				                }
				                else
				                {
                                    SetStatusWaitP2();
				                }
                                break;
							case enMatchResult.Fail:
								SetStatusIdle();
								break;
						}
						break;
					case enProtocolStatus.WaitP2:
						var p2Result = FindP2Msg();
						switch (p2Result) 
						{
							case enMatchResult.Ok:
								SetStatusIdleSession();
								break;
							// Anything that does not match P2 is handled as an NL request in its
							// own session. The FindNlMsg result does not change this path, and
							// the offset it clears on a match is kept for the request.
							case enMatchResult.Fail:
							    int nlMsgLen = currentMsgOffset_;
							    FindNlMsg();
							    currentMsgOffset_ = nlMsgLen;
							    SetStatusIdleNLSession();
								ProcessIncomingNLMsg();
								break;
						}
						break;
					case enProtocolStatus.IdleNLSession:
							ProcessIncomingNLMsg();
						break;
					case enProtocolStatus.IdleSession:
							ProcessIncomingMsg();
						break;
				}
			}
			catch 
			{
			}
		}
		#endregion
		#region SendMessage
		/// <summary>
		/// ComposeReply turns the message into wire bytes for the current protocol. The copy is
		/// written and logged as hex, and the buffer is cleared so the next request starts at
		/// offset 0.
		/// </summary>
		private void SendMessage(Dh960Message msg)
		{
			byte[] reply;

			currentProtocol_.ComposeReply(msg, out reply);

			byte[] rep = new byte[reply.Length];
			for (int i=0;i<reply.Length;i++) 
			{
				rep[i] = reply[i];
			}
			commPort_.Write(rep, 0, rep.Length);
			Console.WriteLine(DateTime.Now.ToLogTimeFormat() + " Reply = " + new RawData(rep).HexString);
			currentMsgOffset_ = 0;
		}
		#endregion
		#region CalculateCrc
		/// <summary>
		/// XORs the bytes from index 1 up to byteCount - 1, skipping the first. For example, {0x01,
		/// 0x50, 0x30} with byteCount 3 gives 0x50 ^ 0x30 = 0x60.
		/// </summary>
		private byte CalculateCrc(ArrayList reply, int byteCount)
		{
			byte crc = 0;
			byte currentByte;
			for (int i=1 ; i < byteCount ; i++) 
			{
				currentByte = Convert.ToByte(reply[i]);
				crc ^= currentByte;
			}
			return crc;
		}
		#endregion

		#region SetStatus sets
		/// <summary>
		/// Closes and reopens the port at the initial speed with the current mode's framing before
		/// the state returns to Idle.
		/// </summary>
		protected void SetStatusIdle()
		{
            OpenPort(initialSpeed_);
			protocolStatus_ = enProtocolStatus.Idle;
		}
		#endregion

		#region Comm Port management
		/// <summary>
		/// Reopens the port at initialSpeed_ with the mode's framing and reports whether it ended
		/// up open.
		/// </summary>
		private bool OpenPort_HDLC()
		{
			commPort_.Close();
			commPort_.BaudRate = initialSpeed_;
			commPort_.StopBits = System.IO.Ports.StopBits.One;
			commPort_.Parity = EmulationParity;
			commPort_.PortName = portName_;
			commPort_.DataBits = EmulationDataBits;

			TryOpenPort();
		    return commPort_.IsOpen;
		}

		/// <summary>
		/// Makes at most one open attempt. The result is the port's open state afterwards, not an
		/// exception.
		/// </summary>
		private bool OpenPort(int speed)
		{
			commPort_.Close();
			commPort_.BaudRate = speed;
			commPort_.StopBits = System.IO.Ports.StopBits.One;
			commPort_.Parity = EmulationParity;
			commPort_.PortName = portName_;
			commPort_.DataBits = EmulationDataBits;
			TryOpenPort();
            return commPort_.IsOpen;
			
		}
		/// <summary>
		/// Changes the rate of the open port without reopening it and drops both buffers, so bytes
		/// from the old rate are discarded.
		/// </summary>
		private void ChangeSpeed(int speed)
		{
			commPort_.BaudRate = speed;
			commPort_.DiscardOutBuffer();
			commPort_.DiscardInBuffer();
		}

		private void TryOpenPort()
		{
			// The counter limit of 1 allows a single attempt, and none if the port is already
			// open. A failure waits 250 ms, raises SerialPortError and marks the layer as failing.
			for (int tryCounter=0; tryCounter < 1 && !commPort_.IsOpen; tryCounter++)
			{
				Trace.WriteLine(string.Format("Opening port ..."));
				try
				{
					commPort_.Open();
					Trace.WriteLine(string.Format("Port open OK"));
					serialPortInfo_.IsOk = true;
					serialPortInfo_.ErrorDescription = "";
				}
				catch (Exception ex)
				{
					Trace.WriteLine(string.Format("Attempt n.{0:d} failed: {1:s}", tryCounter + 1,ex.Message));
					Thread.Sleep(250);
					if (SerialPortError != null)
                        SerialPortError(this, new SerialPortError() { ErrorMessage = ex.Message });
					serialPortInfo_.IsOk = false;
					serialPortInfo_.ErrorDescription = ex.Message;
				}
			}
		}

		#endregion
		#region protected EmulationParity
		/// <summary>
		/// Kaifa, Ampy and TestBoard use even parity with 7 data bits. Elvis and Valbeza use no
		/// parity with 8 data bits. Both use one stop bit.
		/// </summary>
		protected System.IO.Ports.Parity EmulationParity
		{
			get 
			{
				// Even is also the result for any value outside the listed modes.
				System.IO.Ports.Parity pr = System.IO.Ports.Parity.Even;
				switch (emulationMode_) 
				{
					case enEmulationMode.KaifaMeter:
						pr = System.IO.Ports.Parity.Even;
						break;
					case enEmulationMode.AmpyMeter:
						pr = System.IO.Ports.Parity.Even;
						break;
					case enEmulationMode.TestBoard:
						pr = System.IO.Ports.Parity.Even;
						break;
					case enEmulationMode.Elvis:
						pr = System.IO.Ports.Parity.None;
						break;
					case enEmulationMode.ValbezaMeter:
						pr = System.IO.Ports.Parity.None;
						break;
				}
				return pr;
			}
		}
		#endregion
		#region protected EmulationDataBits
		protected int EmulationDataBits
		{
			get 
			{
				// Any mode outside the listed ones gets 7 data bits.
				int db = 7;
				switch (emulationMode_) 
				{
					case enEmulationMode.KaifaMeter:
					case enEmulationMode.AmpyMeter:
					case enEmulationMode.TestBoard:
						db = 7;
						break;
					case enEmulationMode.Elvis:
					case enEmulationMode.ValbezaMeter:
						db = 8;
						break;
				}
				return db;
			}
		}
		#endregion

		#region Properties

		#region internal CurrentProtocol
		internal IZveiProtocol CurrentProtocol
		{
			get { return currentProtocol_; }
			set { currentProtocol_ = value; }
		}
		#endregion
		
		#region public ProtocolStatus
		/// <summary>
		/// Read-only, because only the SetStatus methods move the state machine.
		/// </summary>
		public enProtocolStatus ProtocolStatus
		{
			get { return protocolStatus_; }
		}
		#endregion

		#region public SerialNumber
		public string SerialNumber
		{
			get { return serialNumber_; }
			set { serialNumber_ = value; }
		}
		#endregion

		#region public MaxSpeed
		public int MaxSpeed
		{
			get { return maxSpeed_; }
			set { maxSpeed_ = value;}
		}
		#endregion

		#region public EmulationMode
		/// <summary>
		/// Setting it reopens the port at once through SetStatusIdle, dropping any session in
		/// progress.
		/// </summary>
		public enEmulationMode EmulationMode
		{
			get { return emulationMode_; }
			set 
			{
				// Sets the negotiation speed and the session speed. For example, Kaifa and Ampy
				// open at 300 and switch to 9600, and Valbeza opens at 9600 and switches to
				// 19200.
				switch (value) 
				{
					case enEmulationMode.KaifaMeter:
					case enEmulationMode.AmpyMeter:
						initialSpeed_ = 300;
						sessionSpeed_ = 9600;
						currentProtocol_ = evvanixProtocol_;
						break;
					case enEmulationMode.Elvis:
						initialSpeed_ = 19200;
						sessionSpeed_ = 19200;
						currentProtocol_ = elvisProtocol_;
						break;
					case enEmulationMode.TestBoard:
						initialSpeed_ = 9600;
						sessionSpeed_ = 9600;
						currentProtocol_ = evvanixProtocol_;
						break;
					case enEmulationMode.ValbezaMeter:
						initialSpeed_ = 9600;
						sessionSpeed_ = 19200;
						currentProtocol_ = valbezaProtocol_;
						break;
				}
				// emulationMode_ is assigned first, so the port is opened with the parity and data
				// bits of the new mode.
				emulationMode_ = value; 
				SetStatusIdle();
			}
		}
		#endregion

		#region public EmulationLayers
		/// <summary>
		/// Builds a new collection on each read. The first entry is always reported OK, and the
		/// second is the live serialPortInfo_ instance.
		/// </summary>
		public ObservableCollection<EmulationLayerInfo> EmulationLayers
		{
			get
			{
				return new ObservableCollection<EmulationLayerInfo>()
				{
					new EmulationLayerInfo()
					{
						Name = Enum.GetName(emulationMode_.GetType(), emulationMode_),
						Description = "Zvei protocol emulator",
						IsOk = true,
						ErrorDescription = ""
					},
					serialPortInfo_
				};		
			}
		}
		#endregion

		#region public PortName
		/// <summary>
		/// Does not reopen the port. The new name is used by the next OpenPort, for example when
		/// EmulationMode or IsEnabled is set.
		/// </summary>
		public string PortName
		{ 
			get { return portName_; }
			set 
			{
                    portName_ = value;
			        serialPortInfo_.Name = portName_;
			}
		}
		#endregion

		#region MaxSpeed
		/// <summary>
		/// Maps 300, 9600 and 19200 to their byte codes. Any other maxSpeed_ gets the same code as
		/// 9600.
		/// </summary>
		private byte MaxSpeed2Byte()
		{
			byte rv;
			switch (maxSpeed_) 
			{
				case 300:
					rv = 0x31;
					break;
				case 9600:
					rv = 0x35;
					break;
				case 19200:
					rv = 0x36;
					break;
				default:
					rv = 0x35;
					break;
			}
			return rv;
		}
		#endregion

		#region public SerialPortInfo
		public EmulationLayerInfo SerialPortInfo
		{
			get { return serialPortInfo_; }
		}
		#endregion


		#endregion
		
		#region Set the status
		/// <summary>
		/// Answers the challenge at the initial speed, clears the buffer and waits for the peer's
		/// speed confirmation. OnNegotiationBegin gets null args.
		/// </summary>
		protected void SetStatusWaitSpeedChange()
		{
			// Encoding.ASCII turns any character above 0x7F in the serial number into '?'.
			byte[] speedChangeMessage = Encoding.ASCII.GetBytes(serialNumber_ + "\x0d\x0a");
			commPort_.Write(speedChangeMessage, 0, speedChangeMessage.Length);
			currentMsgOffset_ = 0;
			protocolStatus_ = enProtocolStatus.WaitSpeedSwitch;
			if (OnNegotiationBegin != null)
				OnNegotiationBegin(this, null);
		}
		protected void SetStatusWaitP2()
		{
			// Blocks the receive handler for two seconds before switching to the session speed and
			// writing the fixed frame.
			Thread.Sleep(2000);
			ChangeSpeed(sessionSpeed_);

			byte[] preP2 = new byte[] {0x01, 0x50, 0x30, 0x02, 0x28, 0x46, 0x37, 0x46, 0x39, 0x31, 0x31, 0x42, 0x39, 0x35, 0x31, 0x43, 0x45, 0x34, 0x31, 0x44, 0x42, 0x29, 0x03, 0x14} ;
			commPort_.Write(preP2,0,preP2.Length);
            currentMsgOffset_ = 0;
            protocolStatus_ = enProtocolStatus.WaitP2;
		}
		/// <summary>
		/// Writes the acknowledgement that opens the session. For ValbezaMeter it is ACK followed
		/// by "262" and CR LF, the same sequence FindSpeedChangeMsg expects from the peer.
		/// </summary>
		protected void SetStatusIdleSession()
		{
			protocolStatus_ = enProtocolStatus.IdleSession;
		    if (emulationMode_ == enEmulationMode.ValbezaMeter)
				commPort_.Write(new byte[]{0x06, 0x32, 0x36, 0x32, 0x0D, 0x0A}, 0, 6);
		    else
                commPort_.Write(new byte[]{0x06},0,1);

		    EventArgs e = new EventArgs();
			if (OnSessionEstablished != null)
				OnSessionEstablished(this, e);
		}

        protected void SetStatusIdleNLSession()
        {
            protocolStatus_ = enProtocolStatus.IdleNLSession;
            if (OnNlSessionEstablished != null)
                OnNlSessionEstablished(this, new EventArgs());
        }

		#endregion


		#region FindXXXX finds a match
		/// <summary>
		/// An Ok result also clears the buffer offset through FindToken.
		/// </summary>
		protected enMatchResult FindBreak()
		{
			string pattern;
			string filler;
			// Only an established session uses the current protocol's break tokens. Every other
			// step uses the Evvanix tokens.
			if (protocolStatus_ == enProtocolStatus.IdleSession)
				currentProtocol_.GetBreakTokens(out pattern, out filler);
			else
				evvanixProtocol_.GetBreakTokens(out pattern, out filler);

			return FindToken(pattern, filler);
		}
		#region protected FindChallenge
		/// <summary>
		/// The short challenge is tried first, and its Ok or Partial result is returned as is. The
		/// form with a six-digit hex address is tried only after the short form fails.
		/// </summary>
		protected enMatchResult FindChallenge()
		{
			enMatchResult mr = FindToken("/[?]!\r\n", "/?!\r\n");
			if (mr != enMatchResult.Fail)
				return mr;

			mr = FindToken("/[?][0-9a-fA-F]{6}!\r\n", "/?012345!\r\n");
			if (mr == enMatchResult.Ok) 
			{ 
				string s = "";
				for (int i=0; i < 6; i++) 
				{
					// Reads the address from indices 2 to 7. This works because FindToken clears
					// only the offset, not the bytes, and it assumes the challenge began at the
					// start of the buffer. For example, "/?0A1B2C!\r\n" gives "0A1B2C".
					s += (char) currentMsg_[i+2];
				}
				hhuAddress_.HexString = s; 
				Trace.WriteLine("hhuAddress = 0x{0:s}",  hhuAddress_.HexString);
			}
			return mr;
		}
		#endregion
		#region FindP2Msg
		/// <summary>
		/// Matches SOH, "P2", STX, 32 hex digits in parentheses, ETX and one more byte. The filler
		/// only pads partial input.
		/// </summary>
		protected enMatchResult FindP2Msg()
		{
			return FindToken(    "\\x01P2\\x02[(][0-9a-fA-F]{32}[)]\\x03.{1}", "\u0001P2\u0002(00010C05090B2B00C8A27D81792ABBD6)\u0003c");
		}
		#endregion
		#region FindNlMsg
		protected enMatchResult FindNlMsg()
		{
			return FindToken(    "\\x01NL\\x02+[0-9a-fA-F]{4}[(][0-9a-fA-F]{2}[)]\\x03", "\u0001NL\u0002FFFF(02)\u0003");
		}
		#endregion

		#region FindToken
		/// <summary>
		/// Tests buffered input against an unanchored pattern. Input shorter than the filler is
		/// padded with the filler's remaining characters, so a correct prefix can match. For
		/// example, with filler "/?!\r\n", "/?" pads to "/?!\r\n" and gives Partial, the full
		/// "/?!\r\n" gives Ok, and "/X" gives Fail. A null filler can never give Partial.
		/// </summary>
		protected enMatchResult FindToken(string pattern, string partialMatchFiller)
		{
			partialMatchFiller = partialMatchFiller == null ? "" : partialMatchFiller;
			Match mr;
			bool returnValue;
			// Bytes above 0x7F decode as '?', so they cannot match hex-digit classes.
			string currentData = Encoding.ASCII.GetString(currentMsg_, 0, currentMsgOffset_);
			string matchToken = currentData;
			if (matchToken.Length < partialMatchFiller.Length)
				matchToken += partialMatchFiller.Substring(currentData.Length);
			mr = Regex.Match(matchToken, pattern);
			returnValue = mr.Success;

			if (returnValue) 
			{
				if (currentData.Length < partialMatchFiller.Length) 
				{
					return enMatchResult.Partial;
				} 
				else 
				{
					// Only the offset is reset, and the bytes stay in currentMsg_ for callers such
					// as FindChallenge.
					currentMsgOffset_ = 0;
					Console.Write(DateTime.Now.ToLogTimeFormat() + " FindToken pattern match => " + pattern);
					return enMatchResult.Ok;
				}
			} 
			return enMatchResult.Fail;
		}
		#endregion
		#region CrcOk
		protected bool CrcOk()
		{
			return true;
		}
		#endregion
		#region FindSpeedChangeMsg
		/// <summary>
		/// ValbezaMeter expects ACK, "262", CR LF. In other modes the alternation splits the whole
		/// pattern, so it matches ACK followed by "001", or "051" followed by CR LF.
		/// </summary>
		protected enMatchResult FindSpeedChangeMsg()
		{
			if (emulationMode_ == enEmulationMode.ValbezaMeter)
				return FindToken("\\x06262\\r\\n", "\u0006262\r\n");
			return FindToken("\\x06(001)|(051){1}\\r\\n", "\u0006001\r\n");
		}
		#endregion
		#endregion

		#region private ProcessIncomingMsg
		/// <summary>
		/// Passes a copy of the buffered bytes (the range creates a new array) to the current
		/// protocol. IncompleteMsg keeps the buffer so later bytes extend it. Other error codes
		/// raise OnInvalidRequest with empty args and send nothing.
		/// </summary>
		private void ProcessIncomingMsg()
		{
			enStubErrCode ec;
			ec = currentProtocol_.ValidateRequest(currentMsg_[..currentMsgOffset_], currentMsgOffset_);
			Dh960Message request;
			Dh960TransactionArgs transactionArgs;
			RawData target;
			Dh960TransactionArgs invalidArgs;

			switch (ec) 
			{
				case enStubErrCode.Ok:
					transactionArgs = new Dh960TransactionArgs();
					// On a parse failure OnInvalidRequest receives these args, and any Reply the
					// handler sets is sent if it also sets Handled.
					ec = currentProtocol_.ParseRequest(currentMsg_[..currentMsgOffset_], currentMsgOffset_, out request, out target);
					if (ec == enStubErrCode.Ok) 
					{
						transactionArgs.Request = request;
						transactionArgs.Request.TargetAddress.HexString = target.HexString;
						if(OnRequest != null)
							OnRequest(this, transactionArgs);
					} 
					else 
					{
						if(OnInvalidRequest != null)
							OnInvalidRequest(this, transactionArgs);
					}
					if (transactionArgs.Handled)
						SendMessage(transactionArgs.Reply);
					// Cleared whether or not a reply was sent.
					currentMsgOffset_ = 0;
					break;
				case enStubErrCode.Break:
					SetStatusIdle();
					if(OnSessionClosed != null)
						OnSessionClosed(this, new EventArgs());
					break;
				case enStubErrCode.InternalError:
				default:
					invalidArgs = new Dh960TransactionArgs();
					if(OnInvalidRequest != null)
						OnInvalidRequest(this, invalidArgs);
					currentMsgOffset_ = 0;
					break;
				case enStubErrCode.IncompleteMsg:
					break;
			}
		}
		#endregion

		#region ProcessIncomingNLMsg
		private void ProcessIncomingNLMsg()
		{

            // A command is handled once its ETX has arrived, so one split over several receive
            // events waits for the rest.
            if (Array.IndexOf(currentMsg_, ZveiEvvanixProtocol.ETX, 0, currentMsgOffset_) < 0)
                return;
            // Splits the buffer up to the offset. The capture groups keep the
            // delimiters in the result. For example, "\x01NL\x02FFFF(02)\x03" gives [2]="NL",
            // [4]="FFFF" and [6]="02".
            string[] messageParts = Regex.Split(
                Encoding.ASCII.GetString(currentMsg_, 0, currentMsgOffset_), "(\\x01)|(\\x02)|([(])|([)])");
            // A complete frame gives exactly 9 parts, for example "", SOH, "NL", STX, "FFFF", "(",
            // "02", ")", ETX. Fewer parts mean a delimiter is missing.
            if (messageParts.Length < 9)
            {
                var invalidArgs = new Dh960TransactionArgs();
                // Without a subscriber the reply is forced to NACK. With one, whatever the handler
                // left in Reply is sent, and unlike ProcessIncomingMsg a reply always goes out.
                if (OnInvalidRequest != null)
                    OnInvalidRequest(this, invalidArgs);
                else
                    invalidArgs.Reply.Id = ZveiEvvanixProtocol.NACK;
                SendMessage(invalidArgs.Reply);
                return;
            }

            string commandCode = messageParts[2];
            string address = messageParts[4];
            string messageLen = messageParts[6];

		    // The length field is parsed as hex, so "02" gives 2 and "1F" gives 31. A non-hex
		    // value makes byte.Parse throw, the receive handler's catch swallows it, and no reply
		    // is sent.
		    if (commandCode == "NL" && OnNlAddressChangeRequest != null)
		    {
		        var requestArgs = new NLRequestArgs()
		        {
		            CommandCode = messageParts[2],
                    Address = messageParts[4],
                    ByteLen = byte.Parse(messageParts[6], NumberStyles.HexNumber)
		        };

		        OnNlAddressChangeRequest(this, requestArgs);
                SendMessage(new Dh960Message {Id = requestArgs.Cancel ? ZveiEvvanixProtocol.NACK : ZveiEvvanixProtocol.ACK});
			}
            else if (commandCode == "R1" && OnNlReadRequest != null)
            {
                ASCIIEncoding en = new ASCIIEncoding();

                var requestArgs = new NLRequestArgs()
                {
                    CommandCode = commandCode,
                    Data = messageParts[6]
                };

                OnNlReadRequest(this, requestArgs);
                var replyMsg = new Dh960Message();
                if (requestArgs.Cancel)
                {
                    replyMsg.Id = ZveiEvvanixProtocol.NACK;
                }
                else
                {
                    replyMsg.Id = 0x07;
                    replyMsg.Data.HexString = requestArgs.ReplyData;
                }
                SendMessage(replyMsg);
            }
            else if (commandCode == "W1" && OnNlWriteRequest != null)
            {
                ASCIIEncoding en = new ASCIIEncoding();

                var requestArgs = new NLRequestArgs()
                {
                    CommandCode = commandCode,
                    Data = messageParts[6]
                };

                OnNlWriteRequest(this, requestArgs);
                SendMessage(new Dh960Message { Id = requestArgs.Cancel ? ZveiEvvanixProtocol.NACK : ZveiEvvanixProtocol.ACK });
            }
            else
            {
                var invalidArgs = new Dh960TransactionArgs();
                if (OnInvalidRequest != null)
                    OnInvalidRequest(this, invalidArgs);
                else
                    invalidArgs.Reply.Id = ZveiEvvanixProtocol.NACK;
                SendMessage(invalidArgs.Reply);
            }

		}
		#endregion
		public event EventHandler StatusChanged;
		/// <summary>
		/// DhInterface Members
		/// </summary>
		public string Name 
		{
			get 
			{
				return "Zvei Channel Emulator";
			}
		}

		public string Description 
		{
			get 
			{
				return "Zvei Channel Emulator";
			}
		}

		public string UniqueKey
		{
			get { return uniqueKey_; }
			set{uniqueKey_ = value;}
		}

		public string LastError 
		{
			get 
			{
				return lastError_;
			}
		}

		public string ProtocolDescription 
		{
			get 
			{
				return protocolInfo_;
			}
		}

		/// <summary>
		/// Setting it true reopens the port in Idle. Setting it false only marks Status as Disabled
		/// and leaves the port open.
		/// </summary>
		public bool IsEnabled
		{
			get 
			{
				return isEnabled_;
			}
			set 
			{
				isEnabled_ = value;
				if (value)
					SetStatusIdle();
				else
					Status = enDh960ChannelStatus.Disabled;
			}
		}

		/// <summary>
		/// Returns false unless enabled. Elvis starts in a session, with its acknowledgement
		/// written at once, and other modes start at Idle. The port is then reopened at the initial
		/// speed and pending input is discarded.
		/// </summary>
		public bool Start()
		{
			if (!isEnabled_)
				return false;

		    if (emulationMode_ == enEmulationMode.Elvis)
                SetStatusIdleSession();
		    else
                SetStatusIdle();

		    try 
			{
				OpenPort(initialSpeed_);
				commPort_.DiscardInBuffer();
			} 
			catch (Exception ex) 
			{
				Trace.WriteLine(ex.Message);
				lastError_ = ex.Message;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Leaves protocolStatus_ as it is, and a later Start resets it.
		/// </summary>
		public bool Stop()
		{
			commPort_.Close();
			return true;
		}

		/// <summary>
		/// Returns to Idle at the initial speed without raising OnSessionClosed.
		/// </summary>
		public void CloseSession()
		{
			OpenPort(initialSpeed_);
			SetStatusIdle();
		}
		public ObvoFen.DeviceEmulation.enDh960ChannelStatus Status 
		{
			get { return status_;}
			set { status_ = value;}
		}
		public bool IsOk 
		{
			get {return isOk_;}
			set{isOk_ = value;}
		}
		/// <summary>
		/// Delegates to the current protocol, so the value changes with EmulationMode.
		/// </summary>
		public byte Nack 
		{
			get {return currentProtocol_.Nack;}
		}
		public byte Ack 
		{
			get {return currentProtocol_.Ack;}
		}
	}
}
