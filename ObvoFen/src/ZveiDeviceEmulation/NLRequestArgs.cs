using System;

namespace ObvoFen.ZveiDeviceEmulation
{
    /// <summary>
    /// One request of an NL session (NL selects an address and a length, W1 writes, R1 reads). A
    /// handler answers a read through ReplyData and refuses any request through Cancel.
    /// </summary>
    public class NLRequestArgs : EventArgs
    {
        public string CommandCode { get; set; }
        public string Address { get; set; }
        public byte ByteLen { get; set; }
        public string Data { get; set; }
        public string ReplyData { get; set; }
        public bool Cancel { get; set; }
    }
}
