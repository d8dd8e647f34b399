/*
 * Runs a SocketServer and a SocketClient over loopback with SoapProtocol. It checks that a
 * MessageReceived handler's reply returns to the sender, that Stop ends the session and later
 * sends fail, and that malformed requests draw a system error reply. StartServer and Connect set
 * up each side, and Exchange sends raw bytes for requests the client would never compose.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ObvoFen.SocketLib;
using Xunit;

namespace ObvoFen.Tests
{
    [Collection("LogServiceManager")]
    public class SocketTests
    {
        static SocketServer StartServer(out int port)
        {
            // Binding port 0 makes the OS choose a free port, which is read back here; the
            // listener is stopped at once so the server can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            SocketServer server = new SocketServer(IPAddress.Loopback, port) { Protocol = new SoapProtocol() };
            server.Start();
            return server;
        }

        static SocketClient Connect(int port)
        {
            SocketClient client = new SocketClient(IPAddress.Loopback, port) { Protocol = new SoapProtocol() };
            // Connect is retried for up to 5 s until it returns true, which covers a server that
            // is not listening yet.
            Assert.True(SpinWait.SpinUntil(client.Connect, 5000));
            return client;
        }

        [Fact]
        public void ClientRequestsReachTheHandlerAndItsRepliesComeBackUntilStop()
        {
            SocketServer server = StartServer(out int port);
            server.MessageReceived += (s, e) =>
            {
                // The handler fills e.Reply: its name is the request name plus Reply, and Echo
                // copies the Text parameter, which the client then checks.
                e.Reply = new GenericMessage { Name = e.Request.Name + "Reply" };
                e.Reply.AddParameter("Echo", "string", e.Request.GetParamValue("Text"));
            };
            SocketClient client = Connect(port);
            foreach (string text in new[] { "first", "second" })
            {
                GenericMessage request = new GenericMessage { Name = "Ping" };
                request.AddParameter("Text", "string", text);
                Assert.True(client.Send(request, out GenericMessage reply));
                Assert.Equal("PingReply", reply.Name);
                Assert.Equal(text, reply.GetParamValue("Echo"));
            }
            Assert.Equal("InSession", server.State);

            server.Stop();
            Assert.Equal("Idle", server.State);
            client.Disconnect();
            // After Stop and Disconnect, a send returns false instead of a reply.
            Assert.False(client.Send(new GenericMessage { Name = "Ping" }, out _));

            // A client that closes its end ends the session; a new Start serves the next client.
            server.Start();
            Connect(port).Disconnect();
            Assert.True(SpinWait.SpinUntil(() => server.State == "Idle", 5000));
            server.Start();
            GenericMessage ping = new GenericMessage { Name = "Ping" };
            ping.AddParameter("Text", "string", "again");
            Assert.True(Connect(port).Send(ping, out GenericMessage again));
            Assert.Equal("again", again.GetParamValue("Echo"));
            server.Stop();
        }

        [Fact]
        public void InvalidOversizedAndUnansweredRequestsGetErrorReplies()
        {
            SocketServer server = StartServer(out int port);
            using (TcpClient tcp = new TcpClient())
            {
                // A raw TcpClient is used so that bytes SoapProtocol would not compose can be
                // sent.
                Assert.True(SpinWait.SpinUntil(() => { try { tcp.Connect(IPAddress.Loopback, port); return true; } catch (SocketException) { return false; } }, 5000));
                string start = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>";
                Assert.Equal("InvalidMessage:Initial tag not found", Exchange(tcp, Encoding.ASCII.GetBytes(new string('x', 100))));
                // The envelope start is padded with x to 10000 characters, which is enough for it
                // to be refused as too long.
                Assert.Equal("InvalidMessage:Message too long", Exchange(tcp, Encoding.ASCII.GetBytes(start.PadRight(10000, 'x'))));
                // A well-formed Ping reaches a server that has no MessageReceived handler
                // attached, so the server answers with an internal error.
                Assert.Equal("InternalError:Problem notifying incoming message", Exchange(tcp, new SoapProtocol().ComposeMessage(new GenericMessage { Name = "Ping" })));
            }
            server.Stop();
        }

        static string Exchange(TcpClient tcp, byte[] request)
        {
            SoapProtocol protocol = new SoapProtocol();
            tcp.GetStream().Write(request);
            byte[] buffer = new byte[10000];
            int count = 0;
            // Reads into the 10000-byte buffer, appending after count, until Validate reports a
            // complete message.
            do count += tcp.GetStream().Read(buffer, count, buffer.Length - count);
            while (protocol.Validate(buffer, count) != enErrCode.Ok);
            protocol.Parse(buffer, count, out GenericMessage reply);
            Assert.Equal(SystemErrorMessage.MessageName, reply.Name);
            return reply.GetParamValue("Result") + ":" + reply.GetParamValue("Description");
        }
    }
}
