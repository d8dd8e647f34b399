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
    /// the request on the addressed meter (06 reads table rows, 0A/6E writes them); GetReply gives
    /// its outcome: Ack with reply id (request id + 1) and data, or Nack with the reason.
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

        public BmmConcentrator(int port)
        {
            server_ = new SocketServer(IPAddress.Loopback, port);
            server_.Protocol = protocol_;
            server_.MessageReceived += server__MessageReceived;
        }

        public List<BmmMeter> Meters { get; } = new List<BmmMeter>();
        public event Action<GenericMessage, GenericMessage> Exchanged;

        public void Start() { server_.Start(); }
        public void Stop() { server_.Stop(); }

        /// <summary>
        /// Tells a listener (BmmProxy's server) that the meter list changed; true when it acks.
        /// </summary>
        public bool NotifyNeuronIdListChanged(int listenerPort)
        {
            SocketClient client = new SocketClient(IPAddress.Loopback, listenerPort) { Protocol = protocol_ };
            GenericMessage reply;
            bool sent = client.Send(new GenericMessage() { Name = "NotifyNeuronIdListChanged" }, out reply);
            client.Disconnect();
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
            if (data.ByteLen < 1 || (opCode != 0x06 && opCode != 0x0A && opCode != 0x6E))
            {
                errorDescription_ = "Unsupported request " + requestId;
                return;
            }
            int tableId = data[0];
            List<byte> reply = new List<byte>() { (byte)tableId };
            for (int i = 1; i < data.ByteLen; )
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
        /// bmm port [neuronId ...]: serves one caller on 127.0.0.1:port; each meter (two by default)
        /// holds table 01, rows 01 to 04 of four zero bytes.
        /// </summary>
        public static int Run(string[] args)
        {
            BmmConcentrator bmm = new BmmConcentrator(int.Parse(args[1]));
            string[] ids = args.Length > 2 ? args.Skip(2).ToArray() : new string[] { "010203040506", "0A0B0C0D0E0F" };
            foreach (string id in ids)
            {
                BmmMeter meter = new BmmMeter() { NeuronId = id, TableIndex = bmm.Meters.Count + 1 };
                for (int row = 1; row <= 4; row++)
                    meter.Rows[Tuple.Create(1, row)] = new byte[4];
                bmm.Meters.Add(meter);
            }
            bmm.Exchanged += (request, reply) => Console.WriteLine("<- " + request + "\n-> " + reply);
            bmm.Start();
            Console.WriteLine("bmm concentrator on 127.0.0.1:" + args[1] + ", meters " + string.Join(", ", ids));
            return 0;
        }
    }
}
