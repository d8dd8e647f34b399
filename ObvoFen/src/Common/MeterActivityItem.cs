/*
 * Holds one timestamped network error code together with a count.
 */
using System;

namespace ObvoFen.Common
{
    public class MeterActivityItem
    {
        public DateTime TimeStamp { get; set; }
        public NetworkActivityResult.enNetworkErrCode NetworkErrorCode { get; set; }
        public int Count { get; set; }
    }
}
