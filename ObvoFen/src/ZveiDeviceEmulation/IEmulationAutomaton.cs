/*
 * Pairs a check with a processor for read, write and reprogramming requests. The checks take work
 * orders or raw data; the processors take WorkOrderArgs or raw data.
 */
using ObvoFen.Dh960Protocol;
using ObvoFen.Common;

namespace ObvoFen.ZveiDeviceEmulation {
    public interface IEmulationAutomaton {

        bool CanProcessReadRequest(Dh960WorkOrder wo);
        bool CanProcessWriteRequest(Dh960WorkOrder wo);

        bool CanProcessReprogRequest(RawData request);

        // these methods effectively do the processing
        bool ProcessReadRequest(WorkOrderArgs wo);
        void ProcessWriteRequest(WorkOrderArgs wo);

        void ProcessReprogRequest(RawData request);
    }
}
