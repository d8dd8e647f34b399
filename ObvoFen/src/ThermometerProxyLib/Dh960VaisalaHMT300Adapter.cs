/*
 * Adapts a Vaisala HMT300 temperature and humidity transmitter to the IDh960Adapter work-order
 * interface. Callers post work orders into one queue per priority. A single background automaton
 * thread wakes on a queued-order or abort event, makes sure the device is connected, and dequeues
 * one order per pass. Read orders are answered from the device's last received Temperature and
 * RelativeHumidity, written as hex strings in a Dh960Report. Every status change goes through
 * UpdateStatus, which raises StatusChanged and runs a five-second activity timer only while
 * Connected. The timer disconnects the device when no update has arrived for over five seconds.
 */
using System;
using System.Threading;
using ZVEIOBJECTSLIBLib;
using LOGGERATLLib;
using System.Collections.Generic;
using System.Collections;
using System.IO.Ports;
using ObvoFen.Dh960Protocol;
using ObvoFen.Common;

using System.Diagnostics;
using System.Timers;

namespace ObvoFen.ThermometerProxyLib
{
	//=====================================================================
	/// <summary>
	/// Implements adaptation layer for
    /// <c><see cref="VaisalaHMT300">VaisalaHMT300</see></c> thermometers specifications.
	/// </summary>
	//=====================================================================
	public class Dh960VaisalaHMT300Adapter : IDh960Adapter
	{
		#region Fields

		/// <summary>
		/// VaisalaHMT300 component delegate instance
		/// </summary>
		private VaisalaHMT300 vaisalaHMT300_;

        /// <summary>
        /// Last error identifier
        /// </summary>
        protected enErrCode lastError_ = enErrCode.Ok;

        /// <summary>
        /// Protocol unit log manager
        /// </summary>
		protected ILogManager logManager_;

        /// <summary>
        /// Protocol unit log client instance
        /// </summary>
		protected ILogClient logClient_;

        /// <summary>
        /// When true (default) the automaton manager start connection at startup
        /// </summary>
        protected bool connectAtStartup_;

        /// <summary>
        /// Activity monitoring timer
        /// </summary>
        protected System.Timers.Timer activityTimer_;

        /// <summary>
        /// Serial port names (COMn...) managing
        /// </summary>
        protected ZveiDeviceManager deviceManagerClass_;

        /// <summary>
        /// Current adapter status
        /// </summary>
        private enAdapterStatus status_;

        /// <summary>
        /// Work order queues by priority
        /// </summary>
        private SortedList<Dh960WorkOrder.enPriority, Queue<Dh960WorkOrder>> woList_;

        /// <summary>
        /// Automaton thread
        /// </summary>
        protected Thread automatonManager_;

        /// <summary>
        /// Events notified with status changes
        /// </summary>
        protected List<ManualResetEvent> postConnectionEvents_;

        /// <summary>
        /// Signaled when a work order is queued
        /// </summary>
        protected ManualResetEvent woQueuedEvent_;

        /// <summary>
        /// Signaled to stop the automaton thread
        /// </summary>
        protected ManualResetEvent woProcessAbort_;

        /// <summary>
        /// Initialization complete event
        /// </summary>
        protected ManualResetEvent initCompleteEvent_;

        /// <summary>
        /// Message posted event
        /// </summary>
        protected AutoResetEvent messagePostedOverPlc_;

        /// <summary>
        /// Reply received event
        /// </summary>
        protected AutoResetEvent plcReplyReceived_;

        /// <summary>
        /// Last work order
        /// </summary>
        protected Dh960WorkOrder lastWorkOrder_;
        #endregion

        #region constructor

        /// <summary>
        /// One queue per priority, the automaton's events, the post-connection list and the
        /// activity timer.
        /// </summary>
        public Dh960VaisalaHMT300Adapter()
        {
            // SortedList orders its keys by the enum's underlying value, and every scan of
            // woList_.Values follows that order, so the automaton serves the queue of the
            // lowest-valued priority first.
            woList_ = new SortedList<Dh960WorkOrder.enPriority, Queue<Dh960WorkOrder>>();
            // A queue is created for every defined priority, so woList_[wo.Priority] in
            // PostWorkOrder finds a queue for any defined value.
            foreach (Dh960WorkOrder.enPriority priority in Enum.GetValues(typeof(Dh960WorkOrder.enPriority)))
                woList_.Add(priority, new Queue<Dh960WorkOrder>());
            postConnectionEvents_ = new List<ManualResetEvent>();
            // Both events start unsignaled; woQueuedEvent_ is set by PostWorkOrder and reset by
            // the automaton once the queues are empty, while woProcessAbort_ is set only by
            // StopAutomatonManager.
            woQueuedEvent_ = new ManualResetEvent(false);
            woProcessAbort_ = new ManualResetEvent(false);
            // The timer is created disabled; UpdateStatus enables it only while the status is
            // Connected.
            InitializeActivityTimer();
        }
        #endregion

		#region Dh960Adapter events management

        /// <summary>
        /// Dh960Adapter OnStatusChanged event
        /// </summary>
        protected event EventHandler<Dh960AdapterStatusInfo> OnStatusChanged;

        /// <summary>
        /// Dh960Adapter OnHeartBeatRequest event
        /// </summary>
        protected event EventHandler OnHeartBeatRequest;

        /// <summary>
        /// Dh960Adapter OnWorkOrderBegin event
        /// </summary>
        protected event EventHandler OnWorkOrderBegin;

        /// <summary>
        /// Dh960Adapter OnWorkOrderItemProcessed event
        /// </summary>
        protected event EventHandler<WorkOrderItemArgs> OnWorkOrderItemProcessed;

        /// <summary>
        /// Dh960Adapter OnWorkOrderComplete event
        /// </summary>
        protected event EventHandler<Dh960Report> OnWorkOrderComplete;

        /// <summary>
        /// Dh960Adapter OnWorkOrderFailed event
        /// </summary>
        protected event EventHandler<Dh960Report> OnWorkOrderFailed;
		#endregion

		#region private methods

        /// <summary>
        /// OnDeviceRemoved event handler 
        /// </summary>
        /// <param name="deviceName"></param>
        private void deviceManagerClass__OnDeviceRemoved(string deviceName)
        {
            // Only the removal of the port this device uses triggers a disconnect; other removed
            // devices are ignored.
            if (vaisalaHMT300_.SerialPortName == deviceName)
            {
                // Asks the runtime not to run the finalizer of the removed port's stream, then
                // stops the automaton through the interface Disconnect, which blocks until the
                // thread has disconnected the device.
                GC.SuppressFinalize(vaisalaHMT300_.SerialPort.BaseStream);
                ((IDh960Adapter)this).Disconnect();
            }
        }

        /// <summary>
        /// Initializes the activity timer
        /// </summary>
        private void InitializeActivityTimer()
        {
            // Elapsed of a System.Timers.Timer fires on a thread-pool thread every 5000 ms while
            // enabled, so the handler runs alongside the automaton thread.
            activityTimer_ = new System.Timers.Timer();
            activityTimer_.Elapsed += new ElapsedEventHandler(activityTimer__Elapsed);
            activityTimer_.Interval = 5000;
        }

        /// <summary>
        /// ActivityTimer OnElapsed event handler
        /// </summary>
        private void activityTimer__Elapsed(object sender, ElapsedEventArgs e)
        {
            // With LastUpdate 6 s ago the span is 6000 ms, which is over 5000, so the device is
            // treated as lost; at 4 s nothing happens.
            if ((DateTime.Now-vaisalaHMT300_.LastUpdate).TotalMilliseconds>5000)
            {
                // Setting Disconnected also stops this timer in UpdateStatus, because the status
                // is no longer Connected, so the check does not repeat until a reconnect.
                UpdateStatus(enAdapterStatus.Disconnected);
                vaisalaHMT300_.Disconnect();
            }
        }
        #endregion

		#region public methods

        /// <summary>
        /// Returns if automaton thread is running
        /// </summary>
        public bool CommunicationAutomatonIsActive
        {
            get 
            {
                // True only while the thread object exists and has not ended; the automaton clears
                // automatonManager_ itself when it returns or is aborted.
                return ((automatonManager_ != null) && (automatonManager_.IsAlive));
            }
        }

        /// <summary>
        /// Connection process request
        /// </summary>
        bool IDh960Adapter.Connect()
        {
            // With true, the automaton does one pass at once without waiting for a queued order,
            // so a connection is attempted right away; the returned value does not reflect whether
            // it succeeded.
            StartAutomatonManager(/*auto=*/true);
            return true;
        }

        /// <summary>
        /// Disconnection process request
        /// </summary>
        void IDh960Adapter.Disconnect()
        {
            // Signals the automaton to stop and waits for it to finish disconnecting the device.
            StopAutomatonManager();
        }

        /// <summary>
        /// Process work order request
        /// </summary>
        bool IDh960Adapter.ProcessWorkOrder(Dh960WorkOrder wo, out Dh960Report report)
        {
            // Synchronous form of PostWorkOrder: report stays null when posting fails; otherwise
            // the caller blocks in WaitCompletion until the automaton calls NotifyCompletion on
            // this order.
            bool success = ((IDh960Adapter)this).PostWorkOrder(wo);
            report=null;
            if (success)
                wo.WaitCompletion(out report);
            return success;
        }

        /// <summary>
        /// Post work order request
        /// </summary>
        bool IDh960Adapter.PostWorkOrder(Dh960WorkOrder wo)
        {
            Trace.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now)+"Starting workOrderProcessor");
            // Starts the thread if it is not running, without the immediate first pass; the order
            // queued below sets woQueuedEvent_ to wake it.
            StartAutomatonManager(/*connectAtStartup=*/false);
            // False when the thread could not be started or has already ended; the order is then
            // not queued and no report is produced.
            if (!CommunicationAutomatonIsActive)
            {
                logClient_.Log(enLogLevel.LOG_WARN, "Dh960ST7581Adapter.PostWorkOrder", 
                        "Unable to post work order", false, 0);
                return false;
            }
            Trace.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + "workOrderProcessor started");
            // PostConnection orders are accepted only while the status is
            // WaitingPostConnectionWorkOrders; at any other time the call throws before anything
            // is queued.
            if (wo.Priority==Dh960WorkOrder.enPriority.PostConnection)
            {
                if (status_!=enAdapterStatus.WaitingPostConnectionWorkOrders)
                    throw new InvalidOperationException("PostConnection priority is allowed only when Dh960Adapter is Waiting for post connection orders");
            }
            // Enqueue and Set happen under the same lock the automaton holds while it dequeues and
            // resets woQueuedEvent_, so a reset cannot clear the signal of an order that is still
            // in a queue.
            lock (woList_)
            {
                woList_[wo.Priority].Enqueue(wo);
                wo.Status = Dh960WorkOrder.enStatus.Queued;
                Trace.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " Dh960Adapter.PostWorkOrder : wo queued");
                woQueuedEvent_.Set();
            }
            return true;
        }

        /// <summary>
        /// Remove any pending workOrder request
        /// </summary>
        /// <returns></returns>
        void IDh960Adapter.RemovePendingWorkOrders()
        {
            lock (woList_)
            {
                // Queued orders are dropped with no report, event or completion call;
                // woQueuedEvent_ may stay set, and the automaton's next pass then finds the queues
                // empty and resets it.
                foreach (Queue<Dh960WorkOrder> aQueue in woList_.Values)
                {
                    aQueue.Clear();
                }
            }
        }

        /// <summary>
        /// Standadr Properties
        /// </summary>
        bool IDh960Adapter.IsConnected 
        { 
            get 
            {
                // Only Connected counts; Connecting, Disconnected and the error states all read as
                // not connected.
                return status_==enAdapterStatus.Connected;
            }
        }

        /// <summary>
        /// Standadr event riased to notify status changed info
        /// </summary>
        event EventHandler<Dh960AdapterStatusInfo> IDh960Adapter.StatusChanged
        {
            add
            {
                // Each interface event forwards to the protected event of the same meaning, which
                // the automaton and Read raise directly.
                OnStatusChanged += value;
            }

            remove
            {
                OnStatusChanged -= value;
            }
        }

        /// <summary>
        /// Standadr event riased to notify PLC is alive
        /// </summary>
        event EventHandler IDh960Adapter.HeartBeatRequest
        {
            add
            {
                OnHeartBeatRequest += value;
            }

            remove
            {
                OnHeartBeatRequest -= value;
            }
        }

        /// <summary>
        /// Standadr event riased when work order begin
        /// </summary>
        event EventHandler IDh960Adapter.WorkOrderBegin
        {
            add
            {
                OnWorkOrderBegin += value;
            }

            remove
            {
                OnWorkOrderBegin -= value;
            }
        }

        /// <summary>
        /// Standadr event riased when each work order items processed
        /// </summary>
        event EventHandler<WorkOrderItemArgs> IDh960Adapter.WorkOrderItemProcessed
        {
            add
            {
                OnWorkOrderItemProcessed += value;
            }

            remove
            {
                OnWorkOrderItemProcessed -= value;
            }
        }

        /// <summary>
        /// Standadr event riased when work order complete
        /// </summary>
        event EventHandler<Dh960Report> IDh960Adapter.WorkOrderComplete
        {
            add
            {
                OnWorkOrderComplete += value;
            }

            remove
            {
                OnWorkOrderComplete -= value;
            }
        }

        /// <summary>
        /// Standadr event riased when work order failed
        /// </summary>
        event EventHandler<Dh960Report> IDh960Adapter.WorkOrderFailed
        {
            add
            {
                OnWorkOrderFailed += value;
            }

            remove
            {
                OnWorkOrderFailed -= value;
            }
        }

        /// <summary>
        /// Standadr property returns status
        /// </summary>
        enAdapterStatus IDh960Adapter.Status
        {
            get
            {
                return status_;
            }
        }

        /// <summary>
        /// Standadr property returns log manager 
        /// </summary>
        LOGGERATLLib.ILogManager IDh960Adapter.LogManager
        {
            get
            {
                return logManager_;
            }
            set
            {
                logManager_=value;
                // PostWorkOrder logs through the client obtained here, so the log manager must be
                // assigned before a post can fail.
                logClient_ = logManager_.GetLogClient("Dh960ZveiAdapter", "");
            }
        }

        /// <summary>
        /// Standadr property returns 
        /// </summary>
        string IDh960Adapter.SerialNumber
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Internal method : reads the values last received from the thermometer
        /// </summary>
        private bool Read(Dh960WorkOrder wo, out Dh960Report report)
        {
            // Runs on the automaton thread. Items are answered from cached device values without
            // talking to the device, and the first item that fails stops the loop.
            bool success = true;
            string itemHexValue="";
            int index = 0;
            enErrCode retValue = enErrCode.Ok;
            report = new Dh960Report(wo);
            report.OverallResult = Dh960Report.enReportResult.Ok;
            wo.StartTime = DateTime.Now;
            foreach(Dh960WorkOrderItem woItem in wo.ItemList)
            {
                DateTime startTime = DateTime.Now;
                // Data older than one minute counts as missing: with LastUpdate two minutes ago,
                // every item gets NoData, which the result switch below reports as Timeout.
                if (vaisalaHMT300_.LastUpdate < DateTime.Now.AddMinutes(-1))
                {
                    retValue = enErrCode.NoData;
                }
                else
                {
                    // Only table 1 is mapped, row 1 to temperature and row 2 to relative humidity;
                    // any other table or row is answered with Nack.
                    if (woItem.TableId == 1)
                    {
                        switch(woItem.RowId)
                        {
                            case 1: // Temperature
                                // The value is scaled by 100, rounded and written as 8 hex digits
                                // (a negative one in two's complement), e.g. 23.45 becomes 2345, which is "00000929".
                                itemHexValue = String.Format("{0:X08}", (int)Math.Round(vaisalaHMT300_.Temperature * 100));
                                break;
                            case 2: // Relative humidity
                                // Uses the same scaling as temperature but casts to long: 45.6
                                // becomes 4560, written as 000011D0.
                                itemHexValue = String.Format("{0:X08}", (long)Math.Round(vaisalaHMT300_.RelativeHumidity * 100));
                                break;
                            default:
                                itemHexValue = "";
                                retValue = enErrCode.Nack;
                                break;
                        }
                    }
                    else
                    {
                        retValue = enErrCode.Nack;
                        itemHexValue = "";
                    }
                }
                DateTime endTime = DateTime.Now;
                RawData rawReceivedData = new RawData();
                // The report item is added before its result is known, so a failing item still
                // appears in the report as its last entry.
                Dh960ReportItem reportItem = report.AddItem();
                reportItem.TableId = woItem.TableId;
                reportItem.RowId = woItem.RowId;
                reportItem.StartTime = startTime;
                reportItem.EndTime = endTime;
                // NoData has no case of its own and falls to default, so stale data shows as a
                // Timeout item described as Timeout, while DhErrCode keeps NoData.
                switch (retValue)
                {
                    case enErrCode.Ok:
                        reportItem.RawData.HexString = itemHexValue;
                        reportItem.Result = Dh960Report.enReportResult.Ok;
                        break;
                    case enErrCode.Nack:
                        reportItem.Result = Dh960Report.enReportResult.Nack;
                        report.ErrorDescription = "Nack";
                        break;
                    case enErrCode.TimeOut:
                    default:
                        reportItem.Result = Dh960Report.enReportResult.Timeout;
                        report.ErrorDescription = "Timeout";
                        break;
                }
                // notify each item read is complete
                if (OnWorkOrderItemProcessed != null)
                {
                    // Both the event and the work order's own item notification happen only when
                    // an item handler is subscribed; index is the zero-based position and
                    // TotalCount the number of items.
                    OnWorkOrderItemProcessed(this, new WorkOrderItemArgs { TotalCount = wo.ItemList.Count, Index = index, ReportItem = reportItem });
                    wo.NotifyItemCompletion(index, wo.ItemList.Count, reportItem);
                }
                index++;
                // Any code other than Ack or Ok ends the read. With items (1,1), (1,3), (1,2), the
                // first is read, the second gets Nack and the third is never reached, so the
                // report holds two items with OverallResult Nack.
                if ((retValue != enErrCode.Ack) && 
                    (retValue != enErrCode.Ok))
                {
                    report.OverallResult = Dh960Report.enReportResult.Nack;
                    report.DhErrCode = retValue;
                    success = false;
                    break;
                }
            }
            wo.EndTime = DateTime.Now;
            // After a full run this is Ok, the code of the last item; after a break it repeats the
            // failing code.
            report.DhErrCode = retValue;
            return success;
        }
		#endregion

		#region public properties

        /// <summary>
        /// Thermomether instance
        /// </summary>
        public VaisalaHMT300 VaisalaHMT300 
        {
            get 
            {
                return vaisalaHMT300_;
            }
            set
            {
                // Every assignment adds a subscription to the given instance's OnDataReceived.
                vaisalaHMT300_ = value;
                vaisalaHMT300_.OnDataReceived += new EventHandler<EventArgs>(vaisalaHMT300__OnDataReceived);
            }
        }

        /// <summary>
        /// Vaisala OnDataReceived event handler
        /// </summary>
        private void vaisalaHMT300__OnDataReceived(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Property provides access to the last error 
        /// taking place on protocol layer
        /// <seealso cref="lastError_" />
        /// </summary>
        public enErrCode LastError
		{
            get { return lastError_; }
            set { lastError_ = value; }
        }

        /// <summary>
        /// Property provides access to the 
        /// underlying serial port
        /// </summary>
        public string SerialPortName
        {
            // Forwards to the device instance, so VaisalaHMT300 must be assigned before this
            // property is used.
            get { return (vaisalaHMT300_.SerialPortName); }
            set { vaisalaHMT300_.SerialPortName = value; }
        }

        /// <summary>
        /// Internal property : returns is connection is active
        /// </summary>
        protected bool ConnectionIsActive
        {
            get
            {
                // This getter has side effects: each read attempts a connect and updates the
                // status.
                if (vaisalaHMT300_ == null)
                {
                    UpdateStatus(enAdapterStatus.ConnectionError);
                    return false;
                }
                // Even when already connected, the status moves to Connecting and back to
                // Connected. Every processed order therefore raises two StatusChanged
                // notifications and stops and restarts the activity timer.
                UpdateStatus(enAdapterStatus.Connecting);
                if (vaisalaHMT300_.Connect())
                {
                    UpdateStatus(enAdapterStatus.Connected);
                }
                else
                {
                    UpdateStatus(enAdapterStatus.ConnectionError);
                }
                // The result comes from the device's IsConnected, not from the Connect call above.
                return (vaisalaHMT300_.IsConnected);
            }
        }

        /// <summary>
        /// Internal connect request
        /// </summary>
        private bool Connect()
        {
            // Unlike ConnectionIsActive, this records the outcome in lastError_ as Ack or
            // NotConnected and sets only the Connecting status.
            if (vaisalaHMT300_ == null)
                return false;

            UpdateStatus(enAdapterStatus.Connecting);
            if (vaisalaHMT300_.Connect())
            {
                lastError_ = enErrCode.Ack;
                return true;
            }
            else
            {
                lastError_ = enErrCode.NotConnected;
                return false;
            }
        }

        /// <summary>
        ///  Returns if the error code stands for a successful request
        /// </summary>
        /// <param name="errCode"></param>
        /// <returns></returns>
        private bool IsSuccess(enErrCode errCode)
        {
            // TimeOut counts as success here along with Ack and Ok; every other code, including
            // Nack and NoData, does not.
            if ((errCode == enErrCode.Ack) || (errCode == enErrCode.Ok) ||
                (errCode == enErrCode.TimeOut))
                return true;
            else
                return false;
        }

        /// <summary>
        /// AutomatonManager service
        /// </summary>
        private static void AutomatonManager(object obj)
        {
            // This static thread body receives the adapter as the Thread.Start argument and
            // reaches the adapter's fields through it.
            Dh960VaisalaHMT300Adapter adapter = (Dh960VaisalaHMT300Adapter)obj;
            Dh960WorkOrder wo = null;
            Dh960Report report = null;
            try
            {
                Trace.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " ******* AutomatonManager started");
                while (true)
                {
                    // first dequeue if connectAtStartup_ is true, then 
                    // suspend on either closing event or wo ready to be processed
                    if (adapter.connectAtStartup_)
                        adapter.connectAtStartup_ = false;
                    else
                        if (WaitHandle.WaitAny(
                            new WaitHandle[] { adapter.woProcessAbort_,
                                               adapter.woQueuedEvent_ }) == 0)
                        {
                            // WaitAny returns the lowest signaled index, so when abort and queued
                            // are both set, the abort wins and pending orders stay in their
                            // queues.
                            Console.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " ******* AutomatonManager closing thread ...");
                            adapter.UpdateStatus(enAdapterStatus.Disconnecting);
                            // Disconnecting and Disconnected are reported around the device
                            // disconnect; clearing automatonManager_ here lets
                            // StartAutomatonManager create a new thread later.
                            adapter.vaisalaHMT300_.Disconnect();
                            adapter.UpdateStatus(enAdapterStatus.Disconnected);
                            adapter.automatonManager_ = null;
                            return;
                        }
                    // ConnectionIsActive tries to connect on every pass. When that fails, every
                    // queued order of every priority is failed at once rather than kept for a
                    // later attempt.
                    if (!adapter.ConnectionIsActive)
                    {
                        lock (adapter.woList_)
                        {
                            foreach (Queue<Dh960WorkOrder> aQueue in adapter.woList_.Values)
                            {
                                while (aQueue.Count > 0)
                                {
                                    wo = aQueue.Dequeue();
                                    // Each drained order gets a NotConnected report carrying
                                    // lastError_ and the current status as text, and its waiter is
                                    // released by NotifyCompletion before OnWorkOrderFailed is
                                    // raised.
                                    report = new Dh960Report(wo)
                                    {
                                        OverallResult = Dh960Report.enReportResult.NotConnected,
                                        DhErrCode = adapter.lastError_,
                                        ErrorDescription = EnumHelper.AdapterStatus2String(adapter.status_)
                                    };
                                    Trace.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " ******* WorkOrderProcessor " + Enum.GetName(typeof(Dh960Report.enReportResult), report.OverallResult));
                                    wo.NotifyCompletion(report);
                                    if (adapter.OnWorkOrderFailed != null)
                                        adapter.OnWorkOrderFailed(adapter, wo.Report);
                                }
                            }
                            // Reset under the lock after the queues are empty, so the thread
                            // blocks again until the next post.
                            adapter.woQueuedEvent_.Reset();
                        }
                        continue;
                    }
                    Console.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " ******* AutomatonManager wo queued detect");
                    wo = null;
                    lock (adapter.woList_)
                    {
                        // Only one order is taken per pass, from the first non-empty queue in
                        // priority order; remaining orders keep woQueuedEvent_ set, so the next
                        // pass returns from WaitAny at once.
                        foreach (Queue<Dh960WorkOrder> aQueue in adapter.woList_.Values)
                        {
                            if (aQueue.Count != 0)
                            {
                                wo = aQueue.Dequeue();
                                Console.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " ******* AutomatonManager wo in progress ...");
                                break;
                            }
                        }
                        // WaitingWorkOrdersCount takes the same lock again; Monitor locks are
                        // reentrant on the owning thread, so this does not block.
                        if (adapter.WaitingWorkOrdersCount == 0)
                        {
                            adapter.woQueuedEvent_.Reset();
                        }
                    }
                    bool success = true;
                    // wo stays null when the pass found no order, as after the immediate first
                    // pass started by Connect or after RemovePendingWorkOrders; the loop then
                    // waits again.
                    if (wo != null)
                    {
                        wo.Status = Dh960WorkOrder.enStatus.InProgress;
                        wo.StartTime = DateTime.Now;
                        if (adapter.OnWorkOrderBegin != null)
                            adapter.OnWorkOrderBegin(adapter, null);
                        if (success)
                        {
                            // Only Read orders are handled; any other type gets a Nack report and
                            // counts as a failure.
                            switch (wo.Type)
                            {
                                case Dh960WorkOrder.enType.Read:
                                    success = adapter.Read(wo, out report);
                                    break;
                                default:
                                    report = new Dh960Report(wo) { OverallResult = Dh960Report.enReportResult.Nack };
                                    success = false;
                                    break;
                            }
                        }
                        // EndTime is set again here, after Read's own, so it also covers the
                        // dispatch.
                        wo.EndTime = DateTime.Now;
                        if (success)
                        {
                            // Complete or failed is raised before NotifyCompletion, so event
                            // handlers run before a caller blocked in ProcessWorkOrder resumes.
                            if (adapter.OnWorkOrderComplete != null)
                                adapter.OnWorkOrderComplete(adapter, report);
                        }
                        else
                        {
                            if (adapter.OnWorkOrderFailed != null)
                                adapter.OnWorkOrderFailed(adapter, report);
                        }
                        Trace.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " ******* WorkOrderProcessor " + Enum.GetName(typeof(Dh960Report.enReportResult), report.OverallResult));
                        wo.NotifyCompletion(report);
                    }
                }
            }
            catch (ThreadAbortException)
            {
                Trace.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " ******* WorkOrderProcessor aborted");
                // An aborted thread clears the field too, so CommunicationAutomatonIsActive reads
                // false and the next start creates a new thread.
                adapter.automatonManager_ = null;
            }
        }

        /// <summary>
        /// Automaton management request
        /// </summary>
        private void StartAutomatonManager(bool connectAtStartup)
        {
            // The flag is set even when the thread is already running; a running thread reads it
            // only at the top of its next loop pass.
            connectAtStartup_ = connectAtStartup;
            if (!CommunicationAutomatonIsActive)
            {
                // A previous stop leaves the abort event set; without this reset, a new thread
                // would exit at its first wait.
                woProcessAbort_.Reset();
                automatonManager_ = new Thread(AutomatonManager);
                // A background thread does not keep the process alive at exit.
                automatonManager_.IsBackground = true;
                automatonManager_.Start(this);
            }
        }

        /// <summary>
        /// Stops the automaton thread
        /// </summary>
        private void StopAutomatonManager()
        {
            if (automatonManager_ != null && automatonManager_.IsAlive)
            {
                // The thread sees the abort only at its next WaitAny, so an order in progress
                // finishes first; Join then blocks until the device has been disconnected.
                woProcessAbort_.Set();
                automatonManager_?.Join(); // the thread clears the field as it ends
                automatonManager_ = null;
            }
        }

        /// <summary>
        /// Updated status value ;
        /// controls if activity control is required
        /// </summary>
        private void UpdateStatus(enAdapterStatus newStatus)
        {
            // Repeating the current status raises nothing and leaves the timer as it is.
            if (status_ == newStatus)
                return;
            status_ = newStatus;
            if (OnStatusChanged != null)
            {
                // The shared post-connection event list is emptied before each notification, so
                // events from an earlier status change are not carried into the new one; it is
                // left untouched when no handler is subscribed.
                postConnectionEvents_.Clear();
                OnStatusChanged(this, new Dh960AdapterStatusInfo(postConnectionEvents_) { Status = status_ });
            }
            // The activity timer runs only while Connected; every other status stops it.
            if (((IDh960Adapter)this).IsConnected)
                StartActivityTimer();
            else
                StopActivityTimer();
        }

        /// <summary>
        /// Start activity monitoring loop
        /// </summary>
        private void StartActivityTimer()
        {
            // Enabled is written only on a real change of state.
            if (!activityTimer_.Enabled)
            {
                activityTimer_.Enabled = true;
            }
        }

        /// <summary>
        /// Stops activity monitoring loop
        /// </summary>
        private void StopActivityTimer()
        {
            if (activityTimer_.Enabled)
            {
                activityTimer_.Enabled = false;
            }
        }

        /// <summary>
        /// Returns pending workOrder count
        /// </summary>
        private int WaitingWorkOrdersCount
        {
            get
            {
                // The lock is reentrant, so the automaton can read this count while it already
                // holds woList_.
                int ret = 0;
                lock (woList_)
                {
                    foreach (Queue<Dh960WorkOrder> aQueue in woList_.Values)
                    {
                        ret += aQueue.Count;
                    }
                }
                return ret;
            }
        }
	    #endregion
	}
}
