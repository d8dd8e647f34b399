// Stand-in for the BMM concentrator: a SOAP-over-TCP server (the project's SocketServer) that holds a few meters and answers BmmProxy's requests from them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ObvoFen.Common;
using ObvoFen.SocketLib;

namespace ObvoFen.Stubs.Devices
{
    /// <summary>
    /// A meter behind the concentrator: its neuron id, its index in the concentrator's meter table
    /// and its rows, by (table id, row id).
    /// </summary>
    public class BmmMeter
    {
        public string NeuronId { get; set; }
        public int TableIndex { get; set; }
        public Dictionary<Tuple<int, int>, byte[]> Rows { get; } = new Dictionary<Tuple<int, int>, byte[]>();
    }

    /// <summary>
    /// Answers OpenSession, GetMeterCount, GetMeterInfo, SendMessage and GetReply. A SendMessage runs
    /// the request on the addressed meter (06 reads table rows, 0A/6E writes them, 76 takes a
    /// command); GetReply gives its outcome: Ack with reply id (request id + 1) and data, or Nack
    /// with the reason.
    /// </summary>
    public class BmmConcentrator
    {
        protected SocketServer server_;
        protected IProtocol protocol_ = new SoapProtocol();
        protected bool sessionOpen_;
        protected string tbResult_ = "Nack";
        protected string replyId_ = "";
        protected string replyData_ = "";
        protected string errorDescription_ = "No request sent";
        protected SocketClient listener_;
        protected int listenerPort_;

        public BmmConcentrator(int port)
        {
            server_ = new SocketServer(IPAddress.Loopback, port);
            server_.Protocol = protocol_;
            server_.MessageReceived += server__MessageReceived;
        }

        public List<BmmMeter> Meters { get; } = new List<BmmMeter>();
        public event Action<GenericMessage, GenericMessage> Exchanged;

        public void Start() { server_.Start(); }
        public void Stop()
        {
            server_.Stop();
            if (listener_ != null)
                listener_.Disconnect();
        }

        /// <summary>
        /// Tells a listener (BmmProxy's server) that the meter list changed; true when it acks. The
        /// connection is kept for the next notices: the listener serves one client.
        /// </summary>
        public bool NotifyNeuronIdListChanged(int listenerPort)
        {
            if (listener_ == null || listenerPort_ != listenerPort)
            {
                listener_ = new SocketClient(IPAddress.Loopback, listenerPort) { Protocol = new SoapProtocol() };
                listenerPort_ = listenerPort;
            }
            GenericMessage reply;
            bool sent = listener_.Send(new GenericMessage() { Name = "NotifyNeuronIdListChanged" }, out reply);
            return sent && reply.ContainsParameter("result") && reply.GetParamValue("result") == "Ack";
        }

        private void server__MessageReceived(object sender, MessageReceivedArgs e)
        {
            GenericMessage reply = new GenericMessage() { Name = "Reply" };
            lock (Meters)
            {
                switch (e.Request.Name)
                {
                    case "OpenSession":
                        sessionOpen_ = true;
                        reply.AddParameter("result", "string", "Ok");
                        break;
                    case "GetMeterCount":
                        reply.AddParameter("meterCount", "int", Meters.Count.ToString());
                        break;
                    case "GetMeterInfo":
                        int index = int.Parse(e.Request.GetParamValue("meterIndex"));
                        if (index < 0 || index >= Meters.Count)
                            return;
                        reply.AddParameter("neuronId", "string", Meters[index].NeuronId);
                        reply.AddParameter("meterTableIndex", "int", Meters[index].TableIndex.ToString());
                        break;
                    case "SendMessage":
                        reply.AddParameter("bmmStatus", "string", sessionOpen_ ? "Connected" : "NotConnected");
                        if (sessionOpen_)
                            Transact(e.Request.GetParamValue("neuronId"), e.Request.GetParamValue("requestId"),
                                new RawData(e.Request.GetParamValue("requestData")));
                        break;
                    case "GetReply":
                        reply.AddParameter("result", "string", sessionOpen_ ? "Connected" : "NotConnected");
                        reply.AddParameter("tbResult", "string", tbResult_);
                        reply.AddParameter("replyId", "string", replyId_);
                        reply.AddParameter("replyData", "string", replyData_);
                        reply.AddParameter("errorDescription", "string", errorDescription_);
                        break;
                    default:
                        return;
                }
            }
            e.Reply = reply;
            if (Exchanged != null)
                Exchanged(e.Request, reply);
        }

        /// <summary>
        /// Runs one request on the meter and keeps its outcome for GetReply.
        /// </summary>
        private void Transact(string neuronId, string requestId, RawData data)
        {
            tbResult_ = "Nack";
            replyId_ = replyData_ = "";
            BmmMeter meter = Meters.FirstOrDefault(m => string.Equals(m.NeuronId, neuronId, StringComparison.OrdinalIgnoreCase));
            if (meter == null)
            {
                errorDescription_ = "Unknown neuron id " + neuronId;
                return;
            }
            byte opCode = Convert.ToByte(requestId, 16);
            if (data.ByteLen < 1 || (opCode != 0x06 && opCode != 0x0A && opCode != 0x6E && opCode != 0x76))
            {
                errorDescription_ = "Unsupported request " + requestId;
                return;
            }
            int tableId = data[0];
            List<byte> reply = new List<byte>() { (byte)tableId };
            for (int i = 1; opCode != 0x76 && i < data.ByteLen; )
            {
                Tuple<int, int> key = Tuple.Create(tableId, (int)data[i++]);
                byte[] row;
                if (!meter.Rows.TryGetValue(key, out row) || (opCode != 0x06 && i + row.Length > data.ByteLen))
                {
                    errorDescription_ = string.Format("Table 0x{0:X2}, row 0x{1:X2} not found or short", key.Item1, key.Item2);
                    return;
                }
                if (opCode == 0x06)
                    reply.AddRange(row);
                else
                    for (int j = 0; j < row.Length; j++)
                        row[j] = data[i++];
            }
            tbResult_ = "Ack";
            errorDescription_ = "";
            replyId_ = string.Format("{0:X2}", opCode + 1);
            replyData_ = opCode == 0x06 ? new RawData(reply.ToArray()).HexString : "";
        }

        /// <summary>
        /// Adds a meter holding table 01, rows 01 to 04 of four zero bytes.
        /// </summary>
        private void AddMeter(string neuronId)
        {
            BmmMeter meter = new BmmMeter() { NeuronId = neuronId, TableIndex = Meters.Count == 0 ? 1 : Meters.Max(m => m.TableIndex) + 1 };
            for (int row = 1; row <= 4; row++)
                meter.Rows[Tuple.Create(1, row)] = new byte[4];
            Meters.Add(meter);
        }

        /// <summary>
        /// bmm port [--listener listenerPort] [neuronId ...]: serves one caller on 127.0.0.1:port,
        /// with two meters by default. Lines on standard input add ("+ neuronId") or remove
        /// ("- neuronId") a meter; each change is then noticed to the listener on 127.0.0.1, when
        /// one was given.
        /// </summary>
        public static int Run(string[] args)
        {
            BmmConcentrator bmm = new BmmConcentrator(int.Parse(args[1]));
            int listenerPort = args.Length > 3 && args[2] == "--listener" ? int.Parse(args[3]) : 0;
            int firstId = listenerPort > 0 ? 4 : 2;
            string[] ids = args.Length > firstId ? args.Skip(firstId).ToArray() : new string[] { "010203040506", "0A0B0C0D0E0F" };
            foreach (string id in ids)
                bmm.AddMeter(id);
            bmm.Exchanged += (request, reply) => Console.WriteLine("<- " + request + "\n-> " + reply);
            bmm.Start();
            Console.WriteLine("bmm concentrator on 127.0.0.1:" + args[1] + ", meters " + string.Join(", ", ids));
            for (string line; (line = Console.ReadLine()) != null; )
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length != 2 || (words[0] != "+" && words[0] != "-"))
                {
                    Console.WriteLine("+ neuronId adds a meter, - neuronId removes one");
                    continue;
                }
                lock (bmm.Meters)
                {
                    if (words[0] == "+")
                        bmm.AddMeter(words[1]);
                    else
                        bmm.Meters.RemoveAll(m => string.Equals(m.NeuronId, words[1], StringComparison.OrdinalIgnoreCase));
                    Console.WriteLine("meters " + string.Join(", ", bmm.Meters.Select(m => m.NeuronId + "/" + m.TableIndex)));
                }
                if (listenerPort > 0)
                    Console.WriteLine("notice to 127.0.0.1:" + listenerPort + (bmm.NotifyNeuronIdListChanged(listenerPort) ? " acked" : " not acked"));
            }
            return 0;
        }
    }
}
