/*
 * Declares the contract for a Dh960 adapter connection, plus its status, reset-mode and
 * adapter-status enums. ProcessWorkOrder returns a report through an out parameter, while
 * PostWorkOrder has none; the work-order events carry reports, and pending work orders can be
 * removed.
 */
using System;
using ObvoFen.Common;
using LOGGERATLLib;

namespace ObvoFen.Dh960Protocol {
    public interface IDh960Adapter {
        event EventHandler<Dh960AdapterStatusInfo> StatusChanged;
        event EventHandler HeartBeatRequest;
        event EventHandler WorkOrderBegin;
        event EventHandler<WorkOrderItemArgs> WorkOrderItemProcessed;
        event EventHandler<Dh960Report> WorkOrderComplete;
        event EventHandler<Dh960Report> WorkOrderFailed;

        bool Connect();
        void Disconnect();
        bool ProcessWorkOrder(Dh960WorkOrder wo, out Dh960Report report);
        bool PostWorkOrder(Dh960WorkOrder wo);
        void RemovePendingWorkOrders();

        bool IsConnected { get; }
        enAdapterStatus Status { get;  }
        ILogManager LogManager { get; set;  }

        string SerialNumber { get;  }
    }

    public enum enAdapterStatus {
        Disconnected,
        ConnectionError,
        Connected,
        Connecting,
        Disconnecting,
        WaitingPostConnectionWorkOrders
    }

    /// <summary>
    /// Byte-backed, with StatusWord set to 0x01, so the later members take 0x02, 0x03 and 0x04.
    /// </summary>
    public enum enResetMode : byte {
        StatusWord = 0x01,
        StatusWordEx,
        StatusWordBoth,
        ResetK2
    }

}
