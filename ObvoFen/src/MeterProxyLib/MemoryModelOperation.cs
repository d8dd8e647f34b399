using ObvoFen.Dh960Protocol;

namespace ObvoFen.MeterProxyLib
{
    /// <summary>
    /// What MeterTable.DoOperation does: the operation, on every row or on the marked ones only,
    /// posted or run to its end, with what to call when it completes or fails.
    /// </summary>
    public class MemoryModelOperation
    {
        public GenericMeterProxy.enOperation OperationCode { get; set; }
        public bool MarkedOnly { get; set; }
        public bool IsSynchronous { get; set; }
        public WorkOrderCallback SuccessCallback { get; set; }
        public WorkOrderCallback FailCallback { get; set; }
    }
}
