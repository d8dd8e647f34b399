using System;
using ObvoFen.Common;

namespace ObvoFen.ZveiDeviceEmulation
{
    /// <summary>
    /// One read or write of an internal device's memory; a handler may replace Data or refuse the
    /// access through Cancel.
    /// </summary>
    public class MemoryAccessRequestArgs : EventArgs
    {
        public int Address { get; set; }
        public bool Cancel { get; set; }
        public RawData Data { get; set; }
        public enCeInternalDevice DevId { get; set; }
    }
}
