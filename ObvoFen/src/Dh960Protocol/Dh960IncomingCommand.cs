/*
 * Event data that pairs a work order with an opcode, additional raw data and a settable Handled
 * flag.
 */
using System;

namespace ObvoFen.Dh960Protocol
{
    public class Dh960IncomingCommand : EventArgs
    {
        public Dh960WorkOrder WorkOrder { get; set; }

        public Dh960CommandDictionary.enOpCodes Code { get; set; }

        public ObvoFen.Common.RawData AdditionalData { get; set; }

        public bool Handled { get; set; }
    }
}
