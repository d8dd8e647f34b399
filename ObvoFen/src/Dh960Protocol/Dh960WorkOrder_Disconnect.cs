using System;

namespace ObvoFen.Dh960Protocol
{
    /// <summary>
    /// DH960 Disconnect work order class
    /// </summary>
    class Dh960WorkOrder_Disconnect : Dh960WorkOrder
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public Dh960WorkOrder_Disconnect()
        {
            // Only the type set here distinguishes this from the base work order.
            Type = Dh960WorkOrder.enType.Disconnect;
        }
    }
}
