/*
 * Pairs a RawData value, Aca, with a table index, initially null and zero.
 */
using ObvoFen.Common;

namespace ObvoFen.BmmProxyLib
{
    public class BmmMeterInfo
    {
        public RawData Aca { get; set; }
        public int BmmMeterTableIndex { get; set; }

        public BmmMeterInfo()
        {
        }
    }
}
