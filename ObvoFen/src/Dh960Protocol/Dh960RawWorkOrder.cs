/*
 * Describes a Dh960 raw work order. It holds a RawMessageList, an action for commands whose
 * security does not fit, a stop-on-error flag, and overall read and write security levels.
 */
using ObvoFen.Dh960Automation;
using ObvoFen.MeterProxyLib;

namespace ObvoFen.Dh960Protocol
{
    public class Dh960RawWorkOrder : Dh960WorkOrder
    {
        public RawMessageList MessageList { get; set; }
        public enum enSecurityIncompatibleCmdAction
        {
            SendAsIs,
            Skip,
            ForceToSecurityLevel
        }
        public enSecurityIncompatibleCmdAction SecurityIncompatibleCmdAction { get; set; }
        /// <summary>
        /// StopOnError
        /// </summary>
        public bool StopOnError { get; set; }
        public GenericMeterProxy.enSecurityLevel OverallReadSecurityLevel { get; set; }
        public GenericMeterProxy.enSecurityLevel OverallWriteSecurityLevel { get; set; }

        public Dh960RawWorkOrder()
        {
        }
    }
}
