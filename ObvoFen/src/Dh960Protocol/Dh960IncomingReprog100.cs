using System;
using System.Linq;

using ObvoFen.Common;

namespace ObvoFen.Dh960Protocol
{
    /// <summary>
    /// Incomming reprogram 100 (from slave to master)
    /// </summary>
    public class Dh960IncomingReprog100 : EventArgs
    {
        /// <summary>
        /// AdditionalData
        /// </summary>
        public RawData AdditionalData { get; set; }

        public Dh960Message Request { get; set; }

        public Dh960Report Report { get; set; }

        /// <summary>
        /// Handled
        /// </summary>
        public bool Handled { get; set; }
    }
}
