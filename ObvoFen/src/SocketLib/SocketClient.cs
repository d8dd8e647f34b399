/*
 * A request/reply TCP client. Send composes the request bytes with the IProtocol, connects on
 * demand and writes them. It then appends reads into a 10000-byte buffer until the protocol's
 * Validate reports Ok or Invalid, or until an Incomplete result outlasts 10 s. Protocol must be
 * set before Send. Protocol errors come back as SystemErrorMessage replies with a false return. An
 * exception during the exchange closes the socket and returns a null reply.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace ObvoFen.SocketLib
{
	public class SocketClient
	{
		private IPAddress ip_;
		private int port_;
		private IProtocol protocol_;
		
		public IProtocol Protocol
		{
			get { return protocol_; }
			set { protocol_ = value; }
		}
		
		private TcpClient tcpClient_ = new TcpClient();
		
		// Constructors
		
		public SocketClient(IPAddress ip, int port)
		{
			ip_ = ip; port_ = port;
		}
		
		// Public methods

		public bool Connect()
		{
			// Check if already open 
			try
			{
				// An open connection is reused. Connected reflects the state as of the last socket
				// operation.
				if (tcpClient_.Connected) return true;
			}
			catch (Exception ex)
			{
				System.Console.WriteLine(ex.Message);
				return false;
			}
			
			bool ret = false;
			
			try
			{
				// A fresh TcpClient is made for each attempt, because a closed TcpClient cannot
				// connect again.
				tcpClient_ = new TcpClient();
				System.Console.WriteLine(DateTime.Now.ToString() + ": Socket Client Connecting.....");
				tcpClient_.Connect(ip_, port_);
				System.Console.WriteLine(DateTime.Now.ToString() + ": Socket Client Connected");
				ret = true;
			}
			catch (Exception ex)
			{
				System.Console.WriteLine(DateTime.Now.ToString() + ": Socket Client Error..... " + ex.Message);
			}
			
			return ret;
		}
		
		public void Disconnect()
		{
			if (tcpClient_ != null) tcpClient_.Close();
		}
		
		public bool Send(GenericMessage request, out GenericMessage reply)
		{
			bool ret = false;
		
			byte[] composedBuffer = protocol_.ComposeMessage(request);
			
			reply = new GenericMessage();
			
			// When connecting fails, the caller gets false with the empty reply created above.
			if (!Connect()) return false;
			
			try
			{
				// This 10000 ms limit makes a single blocking Read throw, which the catch below
				// handles. It is also the limit on total time spent while replies stay Incomplete.
				tcpClient_.ReceiveTimeout = 10000;
				NetworkStream stream = tcpClient_.GetStream();
				stream.Write(composedBuffer, 0, composedBuffer.Length);
				
				byte[] received = new byte[10000];
				int nReaded = 0;
				DateTime beg = DateTime.Now;
				enErrCode err;
				
				while (true)
				{
					DateTime t = DateTime.Now;
					Console.Write(t.ToString() + ": Waiting.....");
					
					// Reads append at offset nReaded, so Validate always sees every byte received
					// so far.
					nReaded += stream.Read(received, nReaded, received.Length - nReaded);
					Console.Write("k = " + nReaded + "\n");
					
					err = protocol_.Validate(received, nReaded);
					Console.WriteLine(DateTime.Now.ToString() + ": ErrCode = " + err.ToString() + ", ParseError = " + protocol_.ParseError);
					
					switch (err)
					{
						case enErrCode.Ok:
							ret = protocol_.Parse(received, nReaded, out reply);
							t = DateTime.Now;
							Console.WriteLine(t.ToString() + ": Received");
							return ret;
						case enErrCode.Incomplete:
							// Checked only after a Read returns. For example, a read that finishes
							// at 10.5 s with the message still Incomplete ends with a TimeOut
							// reply and false.
							if ((DateTime.Now - beg).TotalMilliseconds > tcpClient_.ReceiveTimeout)
							{
								reply = new SystemErrorMessage { Result = "TimeOut", Description = "Connection timeout"};
								t = DateTime.Now;
								Console.WriteLine(t.ToString() + ": Error.....Timeout");
								return ret;
							}
							break;
						case enErrCode.Invalid:
							reply = new SystemErrorMessage { Result = "Invalid", Description = "Invalid request message"};
							Console.WriteLine(DateTime.Now.ToString() + ": Error.....Invalid");
							return ret;
					}
				}
			}
			catch
			{
				// Any exception closes the client, so the next Connect builds a new one. The reply
				// is then set to null, not an error message.
				tcpClient_.Close();
			}	
			
			reply = null;
			return ret;
		}
	}
}
