using System;

namespace ObvoFen.Dh960Protocol
{
    /// <summary>
    /// A work order handed to a handler, which may cancel it or say it handled it itself.
    /// </summary>
    public class WorkOrderArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
        public object Source { get; set; }
        public Dh960WorkOrder WorkOrder { get; set; }
    }
}
