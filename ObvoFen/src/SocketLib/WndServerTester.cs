/*
 * A WPF user control that starts and stops a socket server on port 10000 at the first address
 * resolved for a fixed host name, and shows its state. Server events are passed to the control's
 * Dispatcher. Status changes are queued asynchronously into ServerState. Received messages are
 * handled synchronously, so a reply is set on the event args before the handler returns. Stopping
 * assumes Start has run, since srv_ stays null until then.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObvoFen;
using System.Net.Sockets;
using System.Net;

namespace ObvoFen.SocketLib
{
    /// <summary>
    /// Interaction logic for WndServerTester.xaml
    /// </summary>
    public partial class WndServerTest : UserControl
    {
        public static readonly DependencyProperty ReceivedDataProperty = DependencyProperty.Register(
                                        "ReceivedData", typeof(GenericMessage), typeof(WndServerTest), new UIPropertyMetadata(null));

        /// <summary>
        /// Shows "Not Connected" until the first StatusChanged event updates it.
        /// </summary>
        public static readonly DependencyProperty ServerStateProperty = DependencyProperty.Register(
                                                "ServerState", typeof(string), typeof(WndServerTest), new UIPropertyMetadata("Not Connected"));

        protected delegate void _UpdateServerStatus();
        protected delegate void _ProcessReceivedData(MessageReceivedArgs e);
        private SocketServer srv_;

        public WndServerTest()
        {
            InitializeComponent();
        }

        private void StartServer_Click(object sender, RoutedEventArgs e)
        {
            // Only the first resolved address is used; if resolution throws, the previous server
            // is left running.
            IPAddress[] addr = System.Net.Dns.GetHostAddresses("testhost.example");
            // Each Start click stops the previous server, freeing its port, then creates a new
            // server and replaces the reference to the previous one.
            if (srv_ != null) srv_.Stop();
            srv_ = new SocketServer(addr[0], 10000);
            srv_.MessageReceived += new EventHandler<MessageReceivedArgs>(srv__MessageReceived);
            srv_.StatusChanged += new System.EventHandler(srv__StatusChanged);
            srv_.Start();
        }

        private void EndServer_Click(object sender, RoutedEventArgs e)
        {
            srv_.Stop();
        }

        public GenericMessage ReceivedData
        {
            get { return (GenericMessage)GetValue(ReceivedDataProperty); }
            set { SetValue(ReceivedDataProperty, value); }
        }

        public string ServerState
        {
            get { return (string)GetValue(ServerStateProperty); }
            set { SetValue(ServerStateProperty, value); }
        }

        void srv__StatusChanged(object sender, EventArgs e)
        {
            // Queued without waiting, so srv_.State is read when the delegate runs, not when the
            // event fired.
            Dispatcher.BeginInvoke((_UpdateServerStatus)delegate()
            {
                ServerState = srv_.State;
            });
        }

        void srv__MessageReceived(object sender, MessageReceivedArgs e)
        {
            // Invoke blocks until ProcessReceivedData returns, so e.Reply is already set when this
            // handler returns to the server.
            Dispatcher.Invoke((_ProcessReceivedData)ProcessReceivedData, new object[] { e });
        }

        void ProcessReceivedData(MessageReceivedArgs e)
        {
            // Every received message gets this same fixed reply.
            e.Reply = new SystemErrorMessage() { Result = "Pippo", Description = "123" };
        }
    }
}
