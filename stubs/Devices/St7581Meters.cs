// Stand-in for the meters behind the ST7581 modem: each holds its rows and answers the MacData requests addressed to it over the power line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObvoFen.Common;
using ObvoFen.Dh960Protocol;
using ObvoFen.MeterProxyLib;
using ObvoFen.ST7581ProxyLib;

namespace ObvoFen.Stubs.Devices
{
    /// <summary>
    /// A meter on the power line: its address, its rows (key table * 256 + row) and the packets of
    /// an image downloaded to it (key packet index).
    /// </summary>
    public class PlcMeter
    {
        public RawData Address { get; set; }
        public SortedDictionary<int, RawData> Rows { get; } = new SortedDictionary<int, RawData>();
        public SortedDictionary<int, RawData> Image { get; } = new SortedDictionary<int, RawData>();

        /// <summary>
        /// "address:ttrr=hex,ttrr=hex" (table and row in hex), as on the command line.
        /// </summary>
        public static PlcMeter Parse(string text)
        {
            string[] parts = text.Split(':');
            PlcMeter meter = new PlcMeter() { Address = new RawData(parts[0]) };
            foreach (string row in parts.Length > 1 ? parts[1].Split(',') : new string[0])
                meter.Rows[Convert.ToInt32(row.Substring(0, 4), 16)] = new RawData(row.Substring(5));
            return meter;
        }

        /// <summary>
        /// Answers one request: the reply id and its data, or null. Reads reply with the request id
        /// plus one; writes and commands with FD (F3 authenticated), an unknown row or request with
        /// FF (F5 authenticated), each followed by the request id; an ADCE request (direct or relayed)
        /// with the address.
        /// </summary>
        public RawData Answer(byte id, RawData data)
        {
            bool auth = Dh960CommandDictionary.IsAuthenticated(id);
            RawData reply = new RawData();
            reply.Add((byte)(id + 1));
            byte table = data.ByteLen > 0 ? data[0] : (byte)0;
            switch ((Dh960CommandDictionary.enOpCodes)(auth ? id - 100 : id))
            {
                case Dh960CommandDictionary.enOpCodes.READTAB_REQ_006:
                    reply.Add(table);
                    for (int i = 1; i < data.ByteLen; i++)
                        if (!AddRow(reply, table, data[i])) return Nack(auth, id);
                    return reply;
                case Dh960CommandDictionary.enOpCodes.READ_REQ_002:
                    for (int i = 0; i + 1 < data.ByteLen; i += 2)
                        if (!AddRow(reply, data[i], data[i + 1])) return Nack(auth, id);
                    return reply;
                case Dh960CommandDictionary.enOpCodes.WRITETAB_REQ_10:
                    for (int i = 1; i < data.ByteLen; )
                    {
                        RawData row;
                        if (!Rows.TryGetValue(table * 256 + data[i], out row) || i + 1 + row.ByteLen > data.ByteLen) return Nack(auth, id);
                        Rows[table * 256 + data[i]] = data.GetRange(i + 1, row.ByteLen);
                        i += 1 + row.ByteLen;
                    }
                    return Ack(auth ? "F3" : "FD", id);
                case Dh960CommandDictionary.enOpCodes.COMMAND_REQ_018:
                    return Ack(auth ? "F3" : "FD", id);
                case Dh960CommandDictionary.enOpCodes.REPROG_100:
                case Dh960CommandDictionary.enOpCodes.REPROG_AUTH_101:
                    // A packet of an image: its index (2 bytes), then its bytes; a broadcast one
                    // (101) gets no answer.
                    Image[data[0] * 256 + data[1]] = data.GetRange(2, data.ByteLen - 2);
                    return id == (byte)Dh960CommandDictionary.enOpCodes.REPROG_100 ? Ack("FD", id) : null;
            }
            switch ((MeterMessage.enCommandCode)id)
            {
                case MeterMessage.enCommandCode.CmdADCEreq:
                case MeterMessage.enCommandCode.CmdAdceDetectionAndAdceReq:
                    reply = new RawData();
                    reply.Add((byte)(id == (byte)MeterMessage.enCommandCode.CmdADCEreq ? MeterMessage.enCommandCode.CmdADCEdet : MeterMessage.enCommandCode.CmdADCEredo));
                    reply.Add(Address);
                    return reply;
                case MeterMessage.enCommandCode.CmdAssignTCT:
                    return Ack(string.Format("{0:X02}", St7581Modem.CODE_ACK), id);
            }
            return Nack(auth, id);
        }

        private bool AddRow(RawData reply, byte table, byte row)
        {
            RawData value;
            if (!Rows.TryGetValue(table * 256 + row, out value)) return false;
            reply.Add(value);
            return true;
        }

        private static RawData Nack(bool auth, byte id)
        {
            return Ack(auth ? "F5" : "FF", id);
        }

        /// <summary>
        /// An answer code followed by the id of the request it answers.
        /// </summary>
        private static RawData Ack(string code, byte id)
        {
            RawData reply = new RawData(code);
            reply.Add(id);
            return reply;
        }
    }

    public partial class St7581
    {
        protected const int HOP_DELAY = 60;   // ms a frame takes over one hop of the power line
        protected int lastTransaction_ = -1;
        protected DateTime lastTransactionAt_;

        /// <summary>
        /// The meters on the line.
        /// </summary>
        public List<PlcMeter> Meters { get; } = new List<PlcMeter>();

        /// <summary>
        /// A MacData request (the layout of ProtocolValbeza.ComposeRequest): MacData ack at once,
        /// then, after the frame has gone through the repeaters and back, an indication from the
        /// addressed meter (from each meter but the repeaters, one after another, for FFFFFFFFFFFF or
        /// 03FFFFFFFFFF, also written low byte first).
        /// When a repeater or the target is not on the line, the last repeater reached answers
        /// with a CRP; with none reached the request stays silent.
        /// </summary>
        protected void HandleMacData(RawData payload)
        {
            SendFrame(ModemMessage.enCommandCode.MacData_Ack, payload.GetRange(0, 9));
            // The same transaction again within a second is the host resending a frame whose ACK
            // came late.
            if (payload[1] == lastTransaction_ && (DateTime.Now - lastTransactionAt_).TotalMilliseconds < 1000)
                return;
            lastTransaction_ = payload[1];
            lastTransactionAt_ = DateTime.Now;

            RawData target = RawData.Reverse(payload.GetRange(3, 6));
            byte ctl = payload[9];
            int count = (ctl % 2) == 0 ? ((ctl & 0x0F) >> 1) + 1 : 0;
            int width = Adce.IsAdbr(target) ? 2 : 6;
            List<RawData> route = new List<RawData>();
            for (int i = 0; i < count; i++)
                route.Add(payload.GetRange(10 + i * width, width));
            int at = 10 + count * width;
            byte nb = payload[at], security = payload[at + 1];
            RawData message = payload.GetRange(at + 3, nb);
            if (security != 0)
                message = message.GetRange(8, message.ByteLen - 8);   // lmon
            byte id = message[0];
            RawData data = message.GetRange(1, message.ByteLen - 1);
            RawData trailer = new RawData();
            if (security != 0 && data.ByteLen >= 8)
            {
                // A secured request ends with 8 bytes that the reply carries back.
                trailer = data.GetRange(data.ByteLen - 8, 8);
                data = data.GetRange(0, data.ByteLen - 8);
            }

            RawData lastNode = null;
            int reached = 0;
            while (reached < route.Count && Meters.Any(m => IsHop(m, route[reached])))
                lastNode = route[reached++];
            bool broadcast = target.HexString == "FFFFFFFFFFFF" || Adce.IsBroadcast(target) || Adce.IsBroadcast(RawData.Reverse(target));
            List<PlcMeter> targets = Meters.Where(m => reached == route.Count && (m.Address.HexString == target.HexString || (broadcast && !route.Any(hop => IsHop(m, hop))))).ToList();
            if (targets.Count == 0 && lastNode != null)
                SendLater(HOP_DELAY * 2 * reached, Indication(payload[1], lastNode, 0x03, new List<RawData>(), lastNode, new RawData(new byte[] { id })));

            int delay = HOP_DELAY * 2 * (route.Count + 1);
            foreach (PlcMeter meter in targets)
            {
                RawData reply = meter.Answer(id, data);
                if (reply == null) continue;
                reply.Add(trailer);
                RawData rest = new RawData();
                rest.Add((byte)reply.ByteLen);
                rest.Add(security);
                rest.Add(payload[at + 2]);
                rest.Add(reply);
                SendLater(delay, Indication(payload[1], RawData.Reverse(meter.Address), (byte)((ctl & 0xF0) | (count == 0 ? 0x05 : ctl & 0x0F)), route, null, rest));
                delay += HOP_DELAY * 2;
            }
        }

        /// <summary>
        /// Whether the meter is the repeater hop (as the request carries it: low byte first).
        /// </summary>
        private static bool IsHop(PlcMeter meter, RawData hop)
        {
            return RawData.Reverse(meter.Address).HexString.StartsWith(hop.HexString);
        }

        /// <summary>
        /// Payload of a MacData indication: 01 (indication, not sniffed), the request's transaction,
        /// message length, source (low byte first), Ctl, repeaters or the last node, the rest.
        /// </summary>
        private RawData Indication(byte transaction, RawData source, byte ctl, List<RawData> route, RawData lastNode, RawData rest)
        {
            RawData message = new RawData(source);
            message.Add(ctl);
            foreach (RawData hop in route)
                message.Add(hop);
            message.Add(lastNode);
            message.Add(rest);
            RawData payload = new RawData();
            payload.Add((byte)0x01);
            payload.Add(transaction);
            payload.Add((byte)message.ByteLen);
            payload.Add(message);
            return payload;
        }

        private void SendLater(int delay, RawData indication)
        {
            Task.Delay(delay).ContinueWith(t => SendFrame(ModemMessage.enCommandCode.MacData_Indication, indication));
        }
    }
}
