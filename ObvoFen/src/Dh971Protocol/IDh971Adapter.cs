/*
 * Dh971 adapter contract: transactions returning a report, and connection control.
 */
using ObvoFen.Common;

namespace ObvoFen.Dh971Protocol {
    public interface IDh971Adapter {

        bool ExecuteTransaction(Dh971WorkOrder wo, out Dh971Report report);

        bool IsConnected();
        bool Connect();
        void Disconnect();
    }
}
