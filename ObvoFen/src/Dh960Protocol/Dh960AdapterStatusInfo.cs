using System;
using System.Collections.Generic;
using System.Threading;

namespace ObvoFen.Dh960Protocol
{
    /// <summary>
    /// Carries the adapter's new status along with the events to signal after connecting.
    /// </summary>
    public class Dh960AdapterStatusInfo : EventArgs
    {
        private List<ManualResetEvent> postConnectionEvents_;

        /// <summary>
        /// Create a Dh960AdapterStatusInfo instance
        /// </summary>
        /// <param name="events">The list of post connection ManualResetEvent's</param>
        public Dh960AdapterStatusInfo(List<ManualResetEvent> events)
        {
            // Stores the caller's list by reference, so later changes to it are seen through this
            // object.
            postConnectionEvents_ = events;
        }

        /// <summary>
        /// The list of post connection ManualResetEvent's
        /// </summary>
        public List<ManualResetEvent> PostConnectionEvents
        {
            get
            {
                return postConnectionEvents_;
            }
        }

        /// <summary>
        /// New status of the adapter
        /// </summary>
        public enAdapterStatus Status { get; set; }
    }
}
