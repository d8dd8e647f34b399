namespace ObvoFen.Dh960Protocol
{
    /// <summary>
    /// Utility class to capture information about the outcome of a number of communications
    /// </summary>
    public class Dh960CommResults
    {
        /// <summary>
        /// Only the setter changes the counters; each assignment counts once, even when the same
        /// value is set again.
        /// </summary>
        protected ZVEIOBJECTSLIBLib.enErrCode lastResult_;

        /// <summary>
        /// The number of times the last message is to be deliver
        /// </summary>
        public int RepostCount { get; set; }

        /// <summary>
        /// Total number of retries
        /// </summary>
        public int TotalRetryCount { get; set; }

        /// <summary>
        /// Total number of NACK type errors
        /// </summary>
        public int TotalNackCount { get; private set; }
        
        /// <summary>
        /// Total number of timeouts
        /// </summary>
        public int TotalTimeoutCount { get; private set; }

        /// <summary>
        /// Total number of acks
        /// </summary>
        public int TotalAckCount { get; private set; }


        /// <summary>
        /// The last error recorded. When set, and depending on the class of error, either the 
        /// nack, timeout or ack counter is incremented
        /// </summary>
        public ZVEIOBJECTSLIBLib.enErrCode LastResult
        {
            get
            {
                return lastResult_;
            }
            set
            {
                lastResult_ = value;
                // Codes not listed here are stored without changing any counter.
                switch (value)
                {
                    case ZVEIOBJECTSLIBLib.enErrCode.Ok:
                    case ZVEIOBJECTSLIBLib.enErrCode.AckNoInfo:
                    case ZVEIOBJECTSLIBLib.enErrCode.AckWrongOwner:
                        TotalAckCount++;
                        break;
                    case ZVEIOBJECTSLIBLib.enErrCode.NackBadCrc:
                    case ZVEIOBJECTSLIBLib.enErrCode.NackExist:
                    case ZVEIOBJECTSLIBLib.enErrCode.NackProtocol:
                    case ZVEIOBJECTSLIBLib.enErrCode.NackReadWrite:
                    case ZVEIOBJECTSLIBLib.enErrCode.NackSizeProtocol:
                    case ZVEIOBJECTSLIBLib.enErrCode.NackSizeSimple:
                    case ZVEIOBJECTSLIBLib.enErrCode.NackStatus:
                    case ZVEIOBJECTSLIBLib.enErrCode.NackTableBusy:
                    case ZVEIOBJECTSLIBLib.enErrCode.NackTableExist:
                    case ZVEIOBJECTSLIBLib.enErrCode.NackUnsupported:
                    case ZVEIOBJECTSLIBLib.enErrCode.NackVersion:
                        TotalNackCount++;
                        break;
                    case ZVEIOBJECTSLIBLib.enErrCode.TimeOut:
                        TotalTimeoutCount++;
                        break;
                }
            }
        }
    }
}
