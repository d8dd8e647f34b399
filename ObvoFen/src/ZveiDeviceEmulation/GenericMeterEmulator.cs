/*
 * Emulates a meter that answers Dh960 work orders arriving through a dispatcher. Assigning
 * Dh960Dispatcher subscribes to incoming work orders, commands and reprogramming requests. Each of
 * these is taken only when no earlier handler marked it Handled and its target is either this
 * meter's address or the fixed address 03FFFFFFFFFF, and it is then marked Handled. Reads and
 * writes first raise BeforeRead or BeforeWrite, where listeners can cancel with a Nack, and then
 * go to the meter proxy's cache. Commands and reprogramming only set the report result after their
 * events.
 */
using System;
using ObvoFen.MeterProxyLib;
using ObvoFen.Common;
using ObvoFen.Dh960Protocol;

namespace ObvoFen.ZveiDeviceEmulation
{
    public class GenericMeterEmulator
    {
        protected GenericMeterProxy meterProxy_;
        protected Dh960Dispatcher dispatcher_;


        public delegate void WorkOrderArgsHandler(object sender, WorkOrderArgs e);
        public event WorkOrderArgsHandler BeforeRead;
        public event WorkOrderArgsHandler BeforeWrite;
        public event WorkOrderArgsHandler Command;
        public event EventHandler<WorkOrderReprogArgs> BeforeReprog;

        public GenericMeterEmulator()
        {
            Address = new RawData(6);
            Address.ByteLenIsLocked = true;
            // A default proxy exists from construction, so the Process methods work before
            // MeterProxy is assigned.
            MeterProxy = new GenericMeterProxy();
        }

        public GenericMeterProxy MeterProxy
        {
            get { return meterProxy_; }
            set { meterProxy_ = value; }
        }
        public RawData Address { get; private set; }

        public Dh960Dispatcher Dh960Dispatcher
        {
            get { return dispatcher_; }
            // Each non-null assignment adds handlers, and nothing removes them from a dispatcher
            // that is replaced.
            set
            {
                dispatcher_ = value;
                if (dispatcher_ != null)
                {
                    dispatcher_.IncomingWorkOrder += new EventHandler<Dh960IncomingWorkOrder>(dispatcher__IncomingWorkOrder);
                    // As for reads and writes: only an order for this meter that no other meter took.
                    dispatcher_.IncomingCommand += (sender, e) => { if (!e.Handled && IsOwnOrBroadcast(e.WorkOrder.TargetAddress)) { ProcessCommandRequest(e.WorkOrder); e.Handled = true; } };
                    dispatcher_.IncomingReprog100 += (sender, e) => { if (!e.Handled && IsOwnOrBroadcast(e.Request.TargetAddress)) { ProcessReprogRequest(e.Request, e.Report); e.Handled = true; } };
                }
            }
        }

        public string FriendlyName
        {
            get;
            set;
        }

        protected virtual void dispatcher__IncomingWorkOrder(object sender, Dh960IncomingWorkOrder e)
        {
            if (e.Handled)
                return;

            // Only Read and Write are acted on. An order of another type aimed at this meter is
            // still marked Handled without being answered, so later handlers never see it.
            if (e.WorkOrder.TargetAddress.HexString == Address.HexString || e.WorkOrder.TargetAddress.HexString == "03FFFFFFFFFF")
            {
                switch (e.WorkOrder.Type)
                {
                    case Dh960WorkOrder.enType.Read:
                        ProcessReadRequest(e.WorkOrder);
                        break;

                    case Dh960WorkOrder.enType.Write:
                        ProcessWriteRequest(e.WorkOrder);
                        break;

                    case Dh960WorkOrder.enType.None:
                    case Dh960WorkOrder.enType.Set:
                    case Dh960WorkOrder.enType.Reset:
                    case Dh960WorkOrder.enType.RawMessageList:
                    case Dh960WorkOrder.enType.Download:
                    case Dh960WorkOrder.enType.NetworkDownload:
                    case Dh960WorkOrder.enType.QueryAca:
                    default:
                        break;
                }
                e.Handled = true;
            }
        }

        public bool ProcessWriteRequest(Dh960WorkOrder wo)
        {
            bool result = true;
            WorkOrderArgs arg = null;

            // The report is preset to Ack before listeners run, so a listener that sets Handled
            // skips WriteCache, returns true and keeps Ack unless it changes the result itself.
            wo.Report.OverallResult = Dh960Report.enReportResult.Ack;

            if (BeforeWrite != null)
            {
                arg = new WorkOrderArgs() { Cancel = false, WorkOrder = wo, Source = this };
                BeforeWrite(this, arg);

                if (arg.Cancel == true)
                {
                    wo.Report.OverallResult = Dh960Report.enReportResult.Nack;
                    return false;
                }
            }

            // arg is null when nobody subscribed to BeforeWrite, and the write then goes straight
            // to the cache.
            if (arg == null || arg.Handled == false)
                result = meterProxy_.WriteCache(wo);

            return result;
        }

        public bool ProcessReadRequest(Dh960WorkOrder wo)
        {
            // Unlike writes, no report result is preset and Handled is ignored, so the cache read
            // runs whenever no listener cancels.
            if (BeforeRead != null)
            {
                WorkOrderArgs arg = new WorkOrderArgs() { Cancel = false, WorkOrder = wo, Source = this };
                BeforeRead(this, arg);

                if (arg.Cancel == true)
                {
                    wo.Report.OverallResult = Dh960Report.enReportResult.Nack;
                    return false;
                }
            }
            return meterProxy_.ReadCache(wo);
        }

        public bool ProcessCommandRequest(Dh960WorkOrder wo)
        {
            if (Command != null)
            {
                // Source is not set on these arguments, unlike those for reads and writes.
                WorkOrderArgs arg = new WorkOrderArgs() { Cancel = false, WorkOrder = wo };
                Command(this, arg);

                if (arg.Cancel == true)
                {
                    wo.Report.OverallResult = Dh960Report.enReportResult.Nack;
                    return false;
                }
            }
            // A command that is not cancelled reports Ok, while writes and reprogramming report
            // Ack.
            wo.Report.OverallResult = Dh960Report.enReportResult.Ok;
            return true;
        }

        internal bool ProcessReprogRequest(Dh960Message dh960Message, Dh960Report report)
        {
            // Only the report result is set here. The request data reaches BeforeReprog listeners
            // and is not used any further in this method.
            report.OverallResult = Dh960Report.enReportResult.Ack;
            if (BeforeReprog != null)
            {
                WorkOrderReprogArgs args = new ObvoFen.Dh960Protocol.WorkOrderReprogArgs() { Data = dh960Message.Data, };
                BeforeReprog(this, args);

                if (args.Cancel == true)
                {
                    report.OverallResult = Dh960Report.enReportResult.Nack;
                    return false;
                }
            }
            return true;
        }

        private bool IsOwnOrBroadcast(RawData target)
        {
            return target.HexString == Address.HexString || target.HexString == "03FFFFFFFFFF";
        }

        public int GetByteLen(byte tableId, byte rowId)
        {
            // Passes the lookup through to the meter proxy.
            return meterProxy_.GetByteLen(tableId, rowId);
        }
    }
}
