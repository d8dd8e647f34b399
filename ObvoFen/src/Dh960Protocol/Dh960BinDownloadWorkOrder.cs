using System.Collections.Generic;
using ObvoFen.Common;

namespace ObvoFen.Dh960Protocol
{
    /// <summary>
    /// Work order that sends a binary image to the meter, one packet after the other. The caller
    /// puts the packets in Packets; each packet goes out prefixed with its index.
    /// </summary>
    public class Dh960BinDownloadWorkOrder : Dh960WorkOrder
    {
        protected List<RawData> packets_ = new List<RawData>();

        public Dh960BinDownloadWorkOrder()
        {
            Type = enType.Download;
        }

        /// <summary>
        /// Checked by the adapters before each packet.
        /// </summary>
        public bool AbortPending { get; set; }

        public List<RawData> Packets
        {
            get { return packets_; }
        }

        public int PacketsCount
        {
            get { return packets_.Count; }
        }

        public int LastSentPacketIndex { get; set; }

        public RawData GetPacket(int index)
        {
            return packets_[index];
        }

        public void NotifyPacketSent(int index)
        {
            LastSentPacketIndex = index;
            NotifyItemCompletion(index, PacketsCount, null);
        }
    }
}
