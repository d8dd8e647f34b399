namespace ObvoFen.MeterProxyLib
{
    /// <summary>
    /// Message to a meter over the power line; NetworkManagementCommands sends its command codes as
    /// request ids and compares the first data byte of a reply with them.
    /// </summary>
    public class MeterMessage
    {
        public enum enCommandCode : byte
        {
            CmdADCEreq = 0x50,                   //!< address detection request (broadcast)
            CmdADCEdet = 0x51,                   //!< a device answers an address detection with its address
            CmdADCEredo = 0x52,                  //!< a device answers a relayed address detection
            CmdAdceDetectionAndAdceReq = 0x53,   //!< address detection relayed by a repeater
            CmdAssignTCT = 0x54,                 //!< assigns a repeater (TCT) level
        }
    }
}
