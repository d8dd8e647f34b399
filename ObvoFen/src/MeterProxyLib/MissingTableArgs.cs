using System;

namespace ObvoFen.MeterProxyLib
{
    /// <summary>
    /// Data associated with table missing events
    /// </summary>
    public class MissingTableArgs : EventArgs
    {
        /// <summary>
        /// Table id
        /// </summary>
        public int TableId { get; set; }
        /// <summary>
        /// Table name
        /// </summary>
        public string TableName { get; set; }
        /// <summary>
        /// Table instance
        /// </summary>
        public MeterTable Table { get; set; }
    }
}
