using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;


namespace ObvoFen.SocketLib
{
/// <summary>
/// Listens on one address and port, serves one client per Start and answers each request with a
/// subscriber's reply or an error message. State is "Idle", "Waiting connection" or "InSession".
/// </summary>
public class SocketServer
{

    /// <summary>
    ///  Socket delivery point IP Address
    /// </summary>
    protected IPAddress ip_;

    /// <summary>
    ///  Socket delivery point IP Port
    /// </summary>
    protected int port_;

    protected string state_;

    protected Thread serverMainThread_;

    protected IProtocol protocol_;

    public event EventHandler<MessageReceivedArgs> MessageReceived;

    public event EventHandler StatusChanged;




    /// <summary>
    ///  Socket server constructor.
    /// </summary>
    public SocketServer(IPAddress ipAddr, int port)
    {
        ip_ = ipAddr;
        port_ = port;
        state_ = "Idle";
    }


    public void Start()
    {

        // A previous session thread is stopped and joined first, so at most one session thread
        // runs.
        if (serverMainThread_ != null && serverMainThread_.IsAlive)
        {
            Stop();
        }

        serverMainThread_ = new Thread(new ParameterizedThreadStart(MainThread));
        serverMainThread_.Start(this);
    }

    public void Stop()
    {
        // Stopping the listener unblocks a pending AcceptSocket, and closing the session socket
        // ends a running session.
        tcpListener_.Stop();
        if (sessionSocket_ != null) sessionSocket_.Close();
        serverMainThread_.Join();
    }


    protected TcpListener tcpListener_;

    protected Socket sessionSocket_;



    /// <summary>
    ///  Process main Socket thread of execution
    /// </summary>
    protected static void MainThread(object p)
    {
        // Static and given the server as its parameter because it runs as a
        // ParameterizedThreadStart.
        SocketServer self = p as SocketServer;

        // Main loop
        self.state_ = "Waiting connection";
        if (self.StatusChanged != null)
        {
            self.StatusChanged(self, new EventArgs());
        }

        self.tcpListener_ = new TcpListener(self.ip_, self.port_);

        try
        {
            self.tcpListener_.Start();

            // Only one client is accepted, so the listener is stopped and the port freed. When that
            // session ends the thread returns, and Start must be called again.
            Socket s = self.sessionSocket_ = self.tcpListener_.AcceptSocket();
            self.tcpListener_.Stop();
            self.state_ = "InSession";
            if (self.StatusChanged != null)
            {
                self.StatusChanged(self, new EventArgs());
            }

            self.ProcessIncomingMessages(s);
        }
        catch
        {
            // Any failure, including the listener or session socket closed by Stop or Start, sets
            // the state back to Idle.
            self.state_ = "Idle";
            if (self.StatusChanged != null)
            {
                self.StatusChanged(self, new EventArgs());
            }
        }
    }


    private void ProcessIncomingMessages(Socket s)
    {
        try
        {
            GenericMessage request;
            // Request bytes collect here, up to 10000. The count of bytes held is kept in
            // received.
            byte[] message = new byte[10000];
            int received = 0;
            byte[] answer;
            IProtocol protocol = protocol_ ?? new SoapProtocol();

            // The loop ends only by an exception, which closes the socket. A client that closes
            // its end leaves the socket readable with nothing available.
            while (true)
            {
                if (s.Available > 0)
                {
                    // Reads no more than the free space. For example, with 9990 bytes held and 50
                    // available, it reads 10.
                    int qty = Math.Min(s.Available, message.Length - received);
                    byte[] buffer = new byte[qty];

                    int count = s.Receive(buffer);
                    for (int j = received; j < received + count; j++)
                    {
                        message[j] = buffer[j - received];
                    }
                    received += count;

                    enErrCode result = protocol.Validate(message, received);
                    if (result == enErrCode.Invalid)
                    {
                        answer = protocol.ComposeMessage(new SystemErrorMessage() { Result = "InvalidMessage", Description = protocol.ParseError });
                        s.Send(answer);
                        received = 0;
                        continue;
                    }
                    // Any other result means the message is not complete yet. More bytes are
                    // awaited unless the buffer is already full.
                    if (result != enErrCode.Ok)
                    {
                        if (received >= message.Length)
                        {
                            answer = protocol.ComposeMessage(new SystemErrorMessage() { Result = "InvalidMessage", Description = "Message too long" });
                            s.Send(answer);
                            received = 0;
                        }
                        continue;
                    }

                    protocol.Parse(message, received, out request);
                    // Subscribers answer by setting args.Reply. With no subscriber or no reply, an
                    // InternalError message is sent instead.
                    if (MessageReceived != null)
                    {
                        MessageReceivedArgs args = new MessageReceivedArgs() { Request = request };
                        MessageReceived(this, args);
                        if (args.Reply != null)
                        {
                            answer = protocol.ComposeMessage(args.Reply);
                        }
                        else
                        {
                            answer = protocol.ComposeMessage(new SystemErrorMessage() { Result = "InternalError", Description = "Reply not found" });
                        }
                    }
                    else
                    {
                        answer = protocol.ComposeMessage(new SystemErrorMessage() { Result = "InternalError", Description = "Problem notifying incoming message" });
                    }
                    s.Send(answer);
                    // The whole buffer is dropped after each reply.
                    received = 0;
                }
                else if (s.Poll(100000, SelectMode.SelectRead) && s.Available == 0)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
            }
        }
        catch
        {
            ObvoFen.Logger.LogServiceManager.Instance[this].Log(LOGGERATLLib.enLogLevel.enLogLevelDebug, "ProcessIncomingMessage", "Closing socket......");
            s.Close();
            // The session's end, by the client or by Stop or Start, ends the main thread as a
            // failure, which sets the state back to Idle.
            throw;
        }
    }


    public string State
    {
        get
        {
            return state_;
        }
    }


    public IProtocol Protocol
    {
        get
        {
            return protocol_;
        }
        set
        {
            protocol_ = value;
        }
    }


}

}
