/*
 * Extends the work-order arguments with a raw data payload for reprogramming.
 */
using ObvoFen.Common;

namespace ObvoFen.Dh960Protocol {
    public class WorkOrderReprogArgs : WorkOrderArgs {
        public RawData Data { get; set; }
    }
}
