/*
 * Runs meter work orders one at a time on a background automaton thread that owns the Zvei COM
 * objects and the meter channel, while callers only post orders. PostWorkOrder starts the thread
 * if needed, enqueues under the woList_ lock and sets woQueuedEvent_. The thread then dequeues the
 * first non-empty queue in priority key order, checks the link through ConnectionIsActive (which
 * can close an idle session and reopen it when autoconnect is on), and dispatches to Read, Write,
 * Reset, SendRawMessages, Download or QueryAca. Each operation fills a Dh960Report and raises
 * per-item events; the loop then raises WorkOrderComplete or WorkOrderFailed and calls
 * NotifyCompletion. Status changes raise StatusChanged and start or stop a monitor thread that
 * asks for heartbeats when the line goes quiet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections;
using System.Diagnostics;
using ObvoFen.MeterProxyLib;
using ObvoFen.Common;

using LOGGERATLLib;
using ZVEIOBJECTSLIBLib;

namespace ObvoFen.Dh960Protocol
{
    // className : Dh960ZveiAdapter
    // Description :
    // Automaton thread (manager) - thread safety -
    // Work order process thread safety -
    public class Dh960ZveiAdapter : IDh960Adapter
    {
        #region Private Attributes

        /// <summary>
        /// Seconds of silence after which ConnectionIsInactive turns true. The test is strictly
        /// greater, so 55.0 s keeps the session and 55.5 s makes the next ConnectionIsActive call
        /// force it closed.
        /// </summary>
        protected const int MAX_INACTIVITY_INTERVAL = 55;
        /// <summary>
        /// Seconds of silence after which ActivityMonitor raises HeartBeatRequest. The monitor
        /// polls every 5 s, so a request comes between 45 and 50 s after the last reply, ahead of
        /// the 55 s closure. This value must stay below MAX_INACTIVITY_INTERVAL.
        /// </summary>
        protected const int HEARTBEAT_INTERVAL = 45;

        /// <summary>
        /// Byte budget per request that SplitWorkOrder uses to cut a work order into several
        /// messages. It counts bytes, not hex characters.
        /// </summary>
        protected int maxMessageLen_ = 60;

        /// <summary>
        /// Created by InitializeZveiObjects on the automaton thread through a ref argument, and
        /// nulled by ReleaseZveiObjects. Connect reads the serial number from it, and the work loop
        /// reads its AuthenticationMode.
        /// </summary>
        private ZveiGenericDevice genericDevice_;
        /// <summary>
        /// Set to the meter object during initialization and used for every SendMessage.
        /// ConnectionIsActive and Connect return false while it is null.
        /// </summary>
        protected IDh960 deviceChannel_;
        /// <summary>
        /// Start and session speeds handed to OpenSession. Connect overwrites both with its
        /// arguments.
        /// </summary>
        protected enConnectionSpeed startSpeed_;
        protected enConnectionSpeed sessionSpeed_ = enConnectionSpeed.Connection_9600_BPS;

        /// <summary>
        /// Default value of accessKey_. It has exactly the 24 characters that the AccessKey setter
        /// requires.
        /// </summary>
        public const string KP = "FEB0FEB0FEB0FEB0FEB0FEB0";
        public const string K0 = "000000000000000000000000";

        /// <summary>
        /// Keys copied onto an IDh962Valbeza channel by SetupValbezaMeter before each work order in
        /// that authentication mode. Unlike AccessKey, their length is not checked here.
        /// </summary>
        public string ValbezaReadKey { get; set; }
        public string ValbezaWriteKey { get; set; }


        /// <summary>
        /// Overwritten by each Connect call that actually opens a session, and reused by the
        /// auto-connect path in ConnectionIsActive.
        /// </summary>
        protected string accessKey_ = KP;
        /// <summary>
        /// When false, ConnectionIsActive never opens a session itself. A closed session then still
        /// reports true, because retVal keeps its initial value.
        /// </summary>
        protected bool enableAutoconnect_;
        /// <summary>
        /// Set by Connect from the channel on failure, reset to Ok by InternalDisconnect, and
        /// copied into the NotConnected reports built by the work loop.
        /// </summary>
        protected enErrCode lastError_;
        /// <summary>
        /// Starts at DateTime.MinValue, so the elapsed time is huge until a session opens. The
        /// first ConnectionIsActive call therefore forces InternalDisconnect(true) before
        /// connecting. Replies other than timeouts refresh this value in each operation.
        /// </summary>
        protected DateTime lastMessageTimeStamp_ = DateTime.MinValue;
        /// <summary>
        /// Copied to the generic device only in InitializeZveiObjects. A change made after the
        /// thread has started does not reach the device until it is initialized again.
        /// </summary>
        protected enAuthenticationMode authenticationMode_ ;
        /// <summary>
        /// Pushed to genericDevice_ at each Connect attempt.
        /// </summary>
        protected bool serialNumberValidation_;
        /// <summary>
        /// Read from the device once OpenSession succeeds; it stays unset before that.
        /// </summary>
        protected string serialNumber_;
        /// <summary>
        /// Read once per thread start by InitializeZveiObjects. A null or empty value fails
        /// initialization, and the automaton thread then exits.
        /// </summary>
        protected string serialPortName_ ;
        protected string serialPortDescription_;

        #endregion Private Attributes

        public Dh960ZveiAdapter()
        { 
            // Creates one queue per enPriority value, so woList_[wo.Priority] in PostWorkOrder
            // finds a queue for any defined priority. SortedList keeps keys in ascending enum
            // value, and the loop serves the lowest value first.
            foreach (Dh960WorkOrder.enPriority prio in Enum.GetValues(typeof(Dh960WorkOrder.enPriority)))
               woList_.Add(prio, new Queue<Dh960WorkOrder>());

            // Defaults for the channel keys, which callers may replace before posting orders.
            ValbezaWriteKey = "FEB0FEB0FEB0FEB0FEB0FEB0FEB0FEB0";
            ValbezaReadKey = "FEB0FEB0FEB0FEB0FEB0FEB0FEB0FEB0";
        }

        ~Dh960ZveiAdapter()
        {
            // Signals the automaton thread to stop and joins it, so the thread runs its shutdown
            // path and releases the COM objects.
            StopAutomatonManager();
        }

        #region Public Methods

        public bool CommunicationAutomatonIsActive
        {
            // False before the first start, after the thread exits, and when initialization
            // failed, because AutomatonManager then sets automatonManager_ to null.
            get { return (automatonManager_ != null) && automatonManager_.IsAlive; }
        }

        #endregion Public Methods

        #region IDh960 implementation

        bool IDh960Adapter.Connect()
        {
            // Just ensure that the thread is running. That 
            // will call ConnectionIsActive until port is opened
            StartAutomatonManager(true);
            // The flag only makes the thread skip one wait on the queue event. With empty queues,
            // no session is opened until an order arrives and reaches ConnectionIsActive. The
            // method returns true whatever the thread state.
            return true;
        }

        void IDh960Adapter.Disconnect()
        {
            // Just ensure that the thread is running. 
            StartAutomatonManager(true);
            // Disconnection is queued like any other order rather than done here, so it runs on
            // the automaton thread, which owns the channel. The result of PostWorkOrder is not
            // checked.
            Dh960WorkOrder wo = new Dh960WorkOrder();
            wo.Type = Dh960WorkOrder.enType.Disconnect;
            wo.Priority = Dh960WorkOrder.enPriority.Low;
            (this as IDh960Adapter).PostWorkOrder(wo);
        }

        bool IDh960Adapter.ProcessWorkOrder(Dh960WorkOrder wo, out Dh960Report report)
        {
            // Synchronous form of PostWorkOrder. The report stays null when posting fails.
            // Otherwise the caller blocks until the automaton thread calls NotifyCompletion on
            // this order.
            bool retVal = (this as IDh960Adapter).PostWorkOrder(wo);
            report = null;

             
            if (retVal)
            {
                // Wait until this work order completes
                // Just wait the report to be available
                wo.WaitCompletion(out report);
            }
            return retVal;
        }

        /// <summary>
        /// Post a work order (a task) to be processed to the automaton manager
        /// </summary>
        /// <param name="wo">Work order to be processed</param>
        /// <returns>True on successful placement of work order on the queue</returns>
        bool IDh960Adapter.PostWorkOrder(Dh960WorkOrder wo)
        {
            // Starting the thread blocks on initCompleteEvent_ until the thread has created or
            // failed to create its COM objects. After that, CommunicationAutomatonIsActive
            // reflects the real outcome.
            Trace.WriteLine(System.DateTime.Now.ToLogTimeFormat() + "Starting workOrderProcessor");

            // Ensure the automaton manager is running
            StartAutomatonManager(false);

            // Reached when initialization failed (no port name, no device or an exception) or the
            // thread has already ended. The order is marked Failed and never queued.
            if (!CommunicationAutomatonIsActive)
            {
                // No way to post the work order
                if (logClient_ != null)
                    logClient_.Log(enLogLevel.enLogLevel_MESSAGE, "IDh960Adapter.PostWorkOrder",
                       "Unable to post work order", false);

                wo.Status = Dh960WorkOrder.enStatus.Failed;
                return false;
            }

            Trace.WriteLine(System.DateTime.Now.ToLogTimeFormat() + "workOrderProcessor started");

            // Internal Priority employed to queue a work order at the front of the standard queue
            if (wo.Priority == Dh960WorkOrder.enPriority.PostConnection &&
                status_ != enAdapterStatus.WaitingPostConnectionWorkOrders)
            {
                // PostConnection orders are accepted only while ConnectionIsActive holds the
                // adapter in WaitingPostConnectionWorkOrders, that is, from StatusChanged handlers
                // in the window after a new session opens. status_ is read here without a lock.
                throw (new InvalidOperationException(
                    "PostConnection priority is allowed only when Dh960Adapter is Waiting for post connection orders"));
            }

            //Insert the work order in its right queue priority position
            lock (woList_)
            {
                // Enqueue and Set happen inside the same lock that the thread holds while it
                // dequeues and resets the event. The thread therefore cannot reset the event after
                // an order has been added but before it was seen.
                woList_[wo.Priority].Enqueue(wo);
                wo.Status = Dh960WorkOrder.enStatus.Queued;
                System.Diagnostics.Trace.WriteLine(System.DateTime.Now.ToLogTimeFormat() + " Dh960Adapter.PostWorkOrder : wo queued");
               
                // A manual-reset event stays set until the thread finds all queues empty, so one
                // Set covers any number of orders posted before the thread wakes.
                woQueuedEvent_.Set();
            }

            return true;
        }

        /// <summary>
        /// Remove all pending work orders
        /// </summary>
        void IDh960Adapter.RemovePendingWorkOrders()
        {
            // Cleared orders receive no NotifyCompletion and no failure event. woQueuedEvent_ may
            // stay set; the thread then wakes, finds nothing and resets it.
            lock (woList_)
            {
                foreach (Queue<Dh960WorkOrder> woQueue in woList_.Values)
                   woQueue.Clear();
            }
        }

        bool IDh960Adapter.IsConnected
        {
            // True only in Connected, not during Connecting or WaitingPostConnectionWorkOrders,
            // even though the session is already open in the latter.
            get { return (status_ == enAdapterStatus.Connected); }
        }

        event EventHandler<Dh960AdapterStatusInfo> IDh960Adapter.StatusChanged
        {
            // The interface events forward to the protected field-like events below, which this
            // class raises directly.
            add { OnStatusChanged += value; }
            remove { OnStatusChanged -= value; }
        }
        event EventHandler IDh960Adapter.HeartBeatRequest
        {
            add { OnHeartBeatRequest += value; }
            remove { OnHeartBeatRequest -= value; }
        }
        event EventHandler IDh960Adapter.WorkOrderBegin
        {
            add { OnWorkOrderBegin += value; }
            remove { OnWorkOrderBegin -= value; }
        }
        event EventHandler<WorkOrderItemArgs> IDh960Adapter.WorkOrderItemProcessed
        {
            add { this.OnWorkOrderItemProcessed += value; }
            remove { this.OnWorkOrderItemProcessed -= value; }
        }
        event EventHandler<Dh960Report> IDh960Adapter.WorkOrderComplete 
        {
            add { OnWorkOrderComplete += value; }
            remove { OnWorkOrderComplete -= value; }
        }
        event EventHandler<Dh960Report> IDh960Adapter.WorkOrderFailed 
        {
            add { OnWorkOrderFailed += value; }
            remove { OnWorkOrderFailed -= value; }
        }
        #region Events
        /// <summary>
        /// Raised on whichever thread changes status: mostly the automaton thread, or a caller
        /// thread for a public Connect. Handlers run inline, and the work loop waits for them.
        /// </summary>
        protected event EventHandler<Dh960AdapterStatusInfo> OnStatusChanged;
        /// <summary>
        /// Raised on the activity monitor thread, not on the automaton thread.
        /// </summary>
        protected event EventHandler OnHeartBeatRequest;
        protected event EventHandler OnWorkOrderBegin;
        protected event EventHandler<WorkOrderItemArgs> OnWorkOrderItemProcessed;
        protected event EventHandler<Dh960Report> OnWorkOrderComplete;
        protected event EventHandler<Dh960Report> OnWorkOrderFailed;
        #endregion Events

        public enAdapterStatus Status
        {
            get { return status_; }
        }

        ILogManager IDh960Adapter.LogManager 
        { 
            get { return logManager_; }
            // Obtains the log client immediately, so a null value fails here. It should be set
            // before the thread starts, because InitializeZveiObjects hands logManager_ to the
            // device only at that time.
            set { 
                    logManager_ = value;
                    logClient_ = logManager_.GetLogClient("Dh960ZveiAdapter", "");
                }
        }
        string IDh960Adapter.SerialNumber 
        { 
            // Empty until Connect has opened a session and read it from the device.
            get { return serialNumber_; } 
        }
        #endregion IDh960 implementation

        #region Operation Based Private Methods

        private bool Read(Dh960WorkOrder wo, out Dh960Report report)
        {
            // Reads table rows in groups built by SplitWorkOrder, with one request per group: the
            // table id byte followed by each row id. The reply data is cut in item order after a
            // 2-character header. For ByteLen 4 then 2, the first item takes hex characters 2 to 9
            // and the second 10 to 13. Item indices run from 0 across all groups. A Timeout or any
            // other non-success reply stops before later groups.
            string requestCommand;
            string requestData;

            object replyCommand = new object();
            object replyData = new object();

            enErrCode retErr = enErrCode.enErrCode_Ok;

            ArrayList woSplit = new ArrayList();
            int tableId;
            int i = 0;
            int filteredItemsCount;

            DateTime tItemStart = DateTime.Now;
            DateTime tItemEnd = DateTime.Now;

            report = new Dh960Report(wo);
            // Starts as Ok; only the failure branches below overwrite it.
            report.OverallResult = Dh960Report.enReportResult.Ok;

            // The authenticated flag on the order selects the op code, which is sent as two hex
            // digits.
            if (wo.IsAuthenticated)
                requestCommand = string.Format("{0:X2}", (byte)Dh960CommandDictionary.enOpCodes.READTAB_REQ_AUTH_106);
            else
                requestCommand = string.Format("{0:X2}", (byte)Dh960CommandDictionary.enOpCodes.READTAB_REQ_006);

            // SplitWorkOrder returns true or throws, so this return is not taken with the shown
            // splitter.
            if (!SplitWorkOrder(wo, out woSplit, out tableId, out filteredItemsCount))
                return false;

            // SplitWorkOrder always creates a first group. With no readable items, that group is
            // empty and a request carrying only table id "00" is still sent.
            foreach (ArrayList reqItemList in woSplit)
            {
                // Table id is the first three bytes
                requestData = string.Format("{0:X2}", tableId);

                foreach (Dh960WorkOrderItem woItem in reqItemList)
                        requestData += string.Format("{0:X2}", woItem.RowId);

                // All items in a group share one start and end time, because a single message
                // serves them.
                tItemStart = DateTime.Now;
                retErr = deviceChannel_.SendMessage(requestCommand, requestData, ref replyCommand, ref replyData);
                tItemEnd = DateTime.Now;

                RawData result = new RawData();
                // pos counts hex characters, so 2 characters skip one byte. It advances by
                // ByteLen*2 for each item.
                int pos = 2; // Skip table header
                foreach (Dh960WorkOrderItem woItem in reqItemList)
                {
                    Dh960ReportItem repItem = report.AddItem();

                    repItem.TableId = woItem.TableId;
                    repItem.RowId = woItem.RowId;
                    repItem.StartTime = tItemStart;
                    repItem.EndTime = tItemEnd;

                    switch (retErr)
                    {
                        case enErrCode.enErrCode_AckData:
                        case enErrCode.enErrCode_Ok:
                            // Need to spliut returned data between items
                            // Little helper to know if data colud be obtained 
                            // with the expected lenght
                            string hex = (string)replyData;

                            // The item fits only if its full slice lies within the reply. A reply
                            // of 12 characters holds 2 + 10, enough for items of 4 and 1 bytes but
                            // not 4 and 2.
                            if ((pos + woItem.ByteLen * 2) <= ((string)replyData).Length)
                            {
                                result.HexString = hex.Substring(pos, woItem.ByteLen * 2);    
                                repItem.Result = Dh960Report.enReportResult.Ok;
                                repItem.RawData.HexString = result.HexString;
                            }
                            else
                            {
                                // On a short reply, the whole reply is kept on the item so that
                                // the mismatch can be inspected.
                                result.HexString = (string)replyData;
                                repItem.Result = Dh960Report.enReportResult.InvalidData;
                                repItem.RawData.HexString = result.HexString;
                                report.ErrorDescription = "Operation type: Read\n";
                                report.ErrorDescription += "Target: " + 
                                    string.Format("Table 0x{0:X2}, Row 0x{1:X2}",woItem.TableId,woItem.RowId) + "\n";
                                report.ErrorDescription += "Received bytes: " +
                                    ((((string)replyData).Length - 2)/2).ToString() + "\n";
                                report.ErrorDescription += "Expected bytes: " + woItem.ByteLen.ToString();

                                // Returns at once. This item gets no item event, and later items
                                // and groups get no report items at all.
                                report.OverallResult = Dh960Report.enReportResult.Nack;
                                report.DhErrCode = retErr;
                                return false;
                            }

                            pos += (woItem.ByteLen * 2);
                            // Any reply, including a Nack, proves the link is alive and resets the
                            // inactivity clock. Timeouts do not.
                            lastMessageTimeStamp_ = System.DateTime.Now;
                            break;
                        case enErrCode.enErrCode_Nack:
                            repItem.Result = Dh960Report.enReportResult.Nack;
                            report.ErrorDescription = "Nack";
                            lastMessageTimeStamp_ = System.DateTime.Now;
   
                            break;
                        case enErrCode.enErrCode_Timeout:
                            repItem.Result = Dh960Report.enReportResult.Timeout;
                            report.ErrorDescription = "Timeout";

                            break;
                        case enErrCode.enErrCode_NotAuthenticated:
                            repItem.Result = Dh960Report.enReportResult.AuthenticationFailed;
                            report.ErrorDescription = "Authentication Failed";

                            break;
                        // Unlisted codes are recorded as Timeout items, but the check after the
                        // loop marks the report Nack for them.
                        default:
                            repItem.Result = Dh960Report.enReportResult.Timeout;
                            report.ErrorDescription = "Timeout";

                            break;
                    }

                    // Index and total let subscribers show progress. The total counts only items
                    // that passed the filter in SplitWorkOrder.
                    if (OnWorkOrderItemProcessed != null)
                    {
                        WorkOrderItemArgs args = new WorkOrderItemArgs();
                        args.TotalCount = filteredItemsCount;
                        args.Index = i;
                        args.ReportItem = repItem;
                        OnWorkOrderItemProcessed(this, args);
                    }

                    wo.NotifyItemCompletion(i, filteredItemsCount, repItem);
                    i++;
                }

                // Group-level failure is decided only after every item in the group has its result
                // and events.
                if (retErr == enErrCode.enErrCode_Timeout)
                {
                    report.OverallResult = Dh960Report.enReportResult.Timeout;
                    report.DhErrCode = retErr;
                    return false;
                }

                if (retErr != enErrCode.enErrCode_AckData &&
                    retErr != enErrCode.enErrCode_Ok)
                {
                    report.OverallResult = Dh960Report.enReportResult.Nack;
                    report.DhErrCode = retErr;
                    return false;
                }
            }

            // On success, DhErrCode holds the code of the last group's reply.
            report.DhErrCode = retErr;
            return true;
        }

        private bool Write(Dh960WorkOrder wo, out Dh960Report report)
        {
            // Writes rows in groups from SplitWorkOrder; each request is the table id, then each
            // row id followed by that item's data. Table 0x05 with row 0x01 and data "AABB" gives
            // "0501AABB". Here item indices start at 1, while Read and SendRawMessages start at 0.
            // Only Ack and AckData count as success; an enErrCode_Ok reply takes the default
            // branch as Nack.
            string requestCommand;
            string requestData;

            object replyCommand = new object();
            object replyData = new object();

            enErrCode retErr = enErrCode.enErrCode_Ok;
            ArrayList woSplit;
            int tableId;
            int i = 1;
            int filteredItemsCount;
            DateTime tItemStart = DateTime.Now;
            DateTime tItemEnd = DateTime.Now;

            report = new Dh960Report(wo);
            report.OverallResult = Dh960Report.enReportResult.Ok;
            if (wo.IsAuthenticated)
                requestCommand = string.Format("{0:X2}", (byte)Dh960CommandDictionary.enOpCodes.WRITETAB_REQ_AUTH_110);
            else
                requestCommand = string.Format("{0:X2}", (byte)Dh960CommandDictionary.enOpCodes.WRITETAB_REQ_10);
            if (!SplitWorkOrder(wo, out woSplit, out tableId, out filteredItemsCount))
                return false;

            // Overwrites the start time that the work loop set just before dispatch.
            wo.StartTime = DateTime.Now;
            foreach (ArrayList reqItemList in woSplit)
            {
                // Empty groups are skipped. With no writable items, nothing is sent, the report
                // has no items and the write returns true.
                if (reqItemList.Count == 0)
                    continue; // Do not process empty group of items

                requestData = String.Format("{0:X2}", tableId);
                foreach (Dh960WorkOrderItem woItem in reqItemList)
                   requestData += String.Format("{0:X2}", woItem.RowId) + 
                                  woItem.RawData.HexString;

                tItemStart = DateTime.Now;
                retErr = deviceChannel_.SendMessage(requestCommand, requestData, ref replyCommand, ref replyData);
                tItemEnd = DateTime.Now;

                RawData result = new RawData();

                foreach (Dh960WorkOrderItem woItem in reqItemList)
                {
                    Dh960ReportItem repItem = report.AddItem();

                    repItem.TableId = woItem.TableId;
                    repItem.RowId = woItem.RowId;
                    repItem.StartTime = tItemStart;
                    repItem.EndTime = tItemEnd;

                    // Every item in a group shares the group's outcome, because one message wrote
                    // them all.
                    if (retErr == enErrCode.enErrCode_Ack ||
                        retErr == enErrCode.enErrCode_AckData)
                        repItem.Result = Dh960Report.enReportResult.Ok;
                    else
                        repItem.Result = Dh960Report.enReportResult.Nack;

                    if (OnWorkOrderItemProcessed != null)
                    {
                        WorkOrderItemArgs args = new WorkOrderItemArgs();
                        args.TotalCount = filteredItemsCount;
                        args.Index = i;
                        args.ReportItem = repItem;
                        OnWorkOrderItemProcessed(this, args);
                    }

                    wo.NotifyItemCompletion(i, filteredItemsCount, repItem);
                    i++;
                }

                switch (retErr)
                {
                    // A Nack marks the report but lets later groups still be sent; the final
                    // return then yields false.
                    case enErrCode.enErrCode_Nack:
                        report.OverallResult = Dh960Report.enReportResult.Nack;
                        report.DhErrCode = retErr;
                        report.ErrorDescription = "Nack";
                        lastMessageTimeStamp_ = System.DateTime.Now;
                        break;
                    case enErrCode.enErrCode_Ack:
                    case enErrCode.enErrCode_AckData:
                        lastMessageTimeStamp_ = System.DateTime.Now;
                        break;
                    case enErrCode.enErrCode_Timeout:
                        report.OverallResult = Dh960Report.enReportResult.Timeout;
                        report.ErrorDescription = "Timeout";

                        // Timeout, authentication failure and other codes notify the order and
                        // raise WorkOrderFailed here. On the false result, the work loop raises
                        // WorkOrderFailed and calls NotifyCompletion again with the same report.
                        wo.NotifyCompletion(report);

                        if (OnWorkOrderFailed != null)
                            OnWorkOrderFailed(this, report);

                        return false;
                    case enErrCode.enErrCode_NotAuthenticated:
                        report.OverallResult = Dh960Report.enReportResult.AuthenticationFailed;
                        report.ErrorDescription = "Authentication Failed";
                        
                        wo.NotifyCompletion(report);

                        if (OnWorkOrderFailed != null)
                            OnWorkOrderFailed(this, report);

                        return false;
                    default:
                        report.OverallResult = Dh960Report.enReportResult.Nack;
                        // The default branch stores the reply code but describes it as a timeout.
                        report.ErrorDescription = "Timeout";
                        report.DhErrCode = retErr;

                        wo.NotifyCompletion(report);

                        if (OnWorkOrderFailed != null)
                            OnWorkOrderFailed(this, report);

                        return false;
                }
            }

            // A Nack in an earlier group has already set the report to Nack, so the order fails
            // even when the last group succeeds.
            if (retErr != enErrCode.enErrCode_Ok &&
                retErr != enErrCode.enErrCode_AckData &&
                retErr != enErrCode.enErrCode_Ack)
            {
                report.OverallResult = Dh960Report.enReportResult.Nack;
                report.DhErrCode = retErr;
                return false;
            }

            return (report.OverallResult == Dh960Report.enReportResult.Ok);

        }


        private bool Reset(Dh960WorkOrder wo, out Dh960Report report)
        {
            // Sends one command byte taken from the single item's data. It checks the order's
            // OverallSecurityLevel, while Read and Write check IsAuthenticated. No report items or
            // item events are produced.
            string requestCommand;

            object replyCommand = new object();
            object replyData = new object();
            enErrCode retErr = enErrCode.enErrCode_Ok;
            report = new Dh960Report(wo);
            report.OverallResult = Dh960Report.enReportResult.Ok;

            if (wo.OverallSecurityLevel == GenericMeterProxy.enSecurityLevel.None)
                requestCommand = Dh960CommandDictionary.OpCodeToHex(Dh960CommandDictionary.enOpCodes.COMMAND_REQ_018);
            else
                requestCommand = Dh960CommandDictionary.OpCodeToHex(Dh960CommandDictionary.enOpCodes.COMMAND_REQ_AUTH_118);

            // Exactly one item is required; otherwise the result is InvalidItem and nothing is
            // sent.
            if (wo.ItemList.Count != 1)
            {
                report.OverallResult = Dh960Report.enReportResult.InvalidItem;
                return false;
            }

            Dh960WorkOrderItem woItem = wo.ItemList[0];
            // The item must hold one byte, i.e. two hex characters such as "01"; any other length
            // is rejected before sending.
            if (woItem.RawData.ByteLen != 1)
            {
                report.OverallResult = Dh960Report.enReportResult.InvalidItem;
                return false;
            }

            retErr = deviceChannel_.SendMessage(requestCommand, woItem.RawData.HexString, 
                                                ref replyCommand, ref replyData);

            RawData result = new RawData();

            switch (retErr)
            {
                // A Nack still refreshes the inactivity clock, because the meter answered.
                case enErrCode.enErrCode_Nack:
                    report.OverallResult = Dh960Report.enReportResult.Nack;
                    report.DhErrCode = retErr;
                    lastMessageTimeStamp_ = System.DateTime.Now;
                    break;
                case enErrCode.enErrCode_Ack:
                        lastMessageTimeStamp_ = System.DateTime.Now;
                    break;
                // AckData, Timeout and any other code mark the reset as Nack with that code; only
                // a timeout-free reply refreshes the clock.
                default:
                    report.OverallResult = Dh960Report.enReportResult.Nack;
                    report.DhErrCode = retErr;
                    break;
            }

            // Only an Ack leaves the report Ok; any other reply fails the reset.
            return (report.OverallResult == Dh960Report.enReportResult.Ok);
        }


        private bool Disconnect(Dh960WorkOrder wo, out Dh960Report report)
        {
            // Forces CloseSession even when the channel reports no open session, and always
            // succeeds. The work loop calls NotifyCompletion for it but raises no Begin or
            // Complete events.
            report = new Dh960Report(wo);
            InternalDisconnect(true);
            
            report.OverallResult = Dh960Report.enReportResult.Ok;
            return true;
           
        }


        private bool SendRawMessages(Dh960WorkOrder wo, out Dh960Report report)
        {
            object replyCommand = new object();
            object replyData = new object();
            enErrCode retErr = enErrCode.enErrCode_Ok;
            ArrayList woSplit = new ArrayList();
            int i = 0;

            // Sends each message of a raw order as given, one SendMessage per message, and records
            // one report item per message actually sent.
            Dh960RawWorkOrder woRaw = wo as Dh960RawWorkOrder;
            GenericMeterProxy.enSecurityLevel secLevel = wo.OverallSecurityLevel;

            report = new Dh960Report(wo);

            // An order that is not a Dh960RawWorkOrder fails before anything is sent.
            if (woRaw == null)
                return false;

            report.OverallResult = Dh960Report.enReportResult.Ok;

            foreach (ObvoFen.Dh960Automation.RawMessage msg in woRaw.MessageList)
            {
                string messageId = "";

                // Unknown messages are skipped without a report item or an index step. The final
                // index can therefore stay below the MessageList.Count total reported in events.
                if (msg.Type == Dh960CommandDictionary.enCmdType.UnKnown)
                    continue;

                // The action on the order decides what happens when the message does not suit the
                // order's security level: skip it, send its own id, or swap in the op code variant
                // that matches the level.
                if (!msg.IsSecurityCompatible(secLevel))
                {
                    switch(woRaw.SecurityIncompatibleCmdAction)
                    {
                        case Dh960RawWorkOrder.enSecurityIncompatibleCmdAction.Skip:
                            continue;
                        case Dh960RawWorkOrder.enSecurityIncompatibleCmdAction.SendAsIs:
                            messageId = msg.MessageIdHex;
                            break;
                        case Dh960RawWorkOrder.enSecurityIncompatibleCmdAction.ForceToSecurityLevel:
                            // The replacement id is formatted as two hex digits, from
                            // NotAuthVersion when the level is None and from AuthVersion
                            // otherwise.
                            messageId = secLevel == GenericMeterProxy.enSecurityLevel.None
                                            ? String.Format("{0:X02}",msg.NotAuthVersion)
                                            : String.Format("{0:X02}",msg.AuthVersion);
                            break;
                        // With an unlisted action, messageId stays empty and the message is still
                        // sent with that id.
                        default:
                            break;
                    }
                }
                else
                    messageId = msg.MessageIdHex;

                retErr = deviceChannel_.SendMessage(messageId, 
                                                    msg.MessageData, 
                                                    ref replyCommand, ref replyData);

                // Any reply but a timeout counts as activity for the inactivity and heartbeat
                // timers.
                if (retErr != enErrCode.enErrCode_Timeout)
                    lastMessageTimeStamp_ = System.DateTime.Now;

                Dh960ReportItem repItem = report.AddItem();

                switch (retErr)
                {
                    case enErrCode.enErrCode_Ok:
                    case enErrCode.enErrCode_AckData:
                        // The item's raw data is the reply id followed by the reply data, so
                        // callers can parse the full answer.
                        repItem.RawData = new RawData(((string)replyCommand + (string)replyData));
                        repItem.Result = Dh960Report.enReportResult.Ok;
                        break;
                    case enErrCode.enErrCode_Ack:
                        repItem.Result = Dh960Report.enReportResult.Ack;
                        break;
                    case enErrCode.enErrCode_NotInitialized:
                    case enErrCode.enErrCode_NotAuthenticated:
                        repItem.Result = Dh960Report.enReportResult.NotConnected;
                        break;
                    case enErrCode.enErrCode_Error:
                    case enErrCode.enErrCode_SendError:
                    case enErrCode.enErrCode_LostConnection:
                        repItem.Result = Dh960Report.enReportResult.Error;
                        break;
                    case enErrCode.enErrCode_Nack:
                        repItem.Result = Dh960Report.enReportResult.Nack;
                        break;
                    case enErrCode.enErrCode_InvalidParameter:
                        repItem.Result = Dh960Report.enReportResult.InvalidItem;
                        break;
                    case enErrCode.enErrCode_Timeout:
                        repItem.Result = Dh960Report.enReportResult.Timeout;
                        break;
                    default:
                        repItem.Result = Dh960Report.enReportResult.Error;
                        break;
                }

                if (OnWorkOrderItemProcessed != null)
                {
                    WorkOrderItemArgs args = new WorkOrderItemArgs();
                    args.TotalCount = woRaw.MessageList.Count;
                    args.Index = i;
                    args.ReportItem = repItem;
                    OnWorkOrderItemProcessed(this, args);
                }

                wo.NotifyItemCompletion(i, woRaw.MessageList.Count, repItem);
                i++;

                // With StopOnError, the first reply other than Ok, AckData or Ack ends the order
                // as Nack. Without it, failures stay on the items, the overall result remains Ok
                // and the method returns true.
                if (retErr != enErrCode.enErrCode_AckData &&
                    retErr != enErrCode.enErrCode_Ok &&
                    retErr != enErrCode.enErrCode_Ack &&
                    woRaw.StopOnError)
                {
                    report.OverallResult = Dh960Report.enReportResult.Nack;
                    report.DhErrCode = retErr;
                    return false;
                }

                // A 200 ms pause follows every message, including the last, so a list of ten
                // messages adds about 2 s.
                Thread.Sleep(200);
            }

            report.DhErrCode = retErr;

            return true;
        }

        /// <summary>
        /// Work order with a block
        /// </summary>
        /// <param name="wo"></param>
        /// <param name="report"></param>
        /// <returns></returns>
        private bool Download(Dh960WorkOrder wo, out Dh960Report report)
        {
            // Sends the packets of a binary download in index order with fixed request id "64",
            // going through SendPacket for retries. Item objects are built with new rather than
            // report.AddItem, so the report carries no items. Only an Ack for every packet gives
            // success.
            Dh960BinDownloadWorkOrder dwo = wo as Dh960BinDownloadWorkOrder;
            DateTime t1, t2;

            enErrCode retErr = enErrCode.enErrCode_Ok;
            object replyCommand = new object();
            object replyData = new object();
            string requestCommand = "64";

            report = new Dh960Report(wo);
            report.OverallResult = Dh960Report.enReportResult.Ok;

            // The abort flag is read before each packet, so an abort takes effect only between
            // packets, after any retries of the current one.
            for (int i = 0; i < dwo.PacketsCount; i++)
            {
                Dh960ReportItem repItem = new Dh960ReportItem();
                t1 = DateTime.Now;
                if (dwo.AbortPending)
                {
                    repItem.Result = Dh960Report.enReportResult.Aborted;
                    report.ErrorDescription = "Aborted";
                    report.OverallResult = Dh960Report.enReportResult.Aborted;
                    return false;
                }

                retErr = SendPacket(report, dwo, ref replyCommand, ref replyData, requestCommand, repItem, i);
                t2 = DateTime.Now;

                repItem.StartTime = t1;
                repItem.EndTime = t2;

                switch (retErr)
                {
                    // Only an Ack advances the download. The item event and NotifyPacketSent fire
                    // once per acknowledged packet.
                    case enErrCode.enErrCode_Ack:
                        repItem.Result = Dh960Report.enReportResult.Ack;
                         if (OnWorkOrderItemProcessed != null)
                         {
                            WorkOrderItemArgs args = new WorkOrderItemArgs();
                            args.TotalCount = dwo.PacketsCount;
                            args.Index = i;
                            args.ReportItem = repItem;
                            OnWorkOrderItemProcessed(this, args);
                         }
                        dwo.NotifyPacketSent(i);
                        lastMessageTimeStamp_ = System.DateTime.Now;
                        break;
                    // Reaching here means SendPacket got a Nack on all three attempts.
                    case enErrCode.enErrCode_Nack:
                        repItem.Result = Dh960Report.enReportResult.Nack;
                        report.ErrorDescription = "Nack";
                        report.OverallResult = Dh960Report.enReportResult.Nack;

                        lastMessageTimeStamp_ = System.DateTime.Now;
                        return false;
                    case enErrCode.enErrCode_Timeout:
                        repItem.Result = Dh960Report.enReportResult.Timeout;
                        report.ErrorDescription = "Timeout";
                        report.OverallResult = Dh960Report.enReportResult.Timeout;

                        return false;
                    // AckData, Ok and any other code end the download as Timeout.
                    default:
                        repItem.Result = Dh960Report.enReportResult.Timeout;
                        report.ErrorDescription = "Timeout";
                        report.OverallResult = Dh960Report.enReportResult.Timeout;

                        return false;
                }
            }

            report.OverallResult = Dh960Report.enReportResult.Ok;
            return true;

        }

        private enErrCode SendPacket(Dh960Report report, 
                                     Dh960BinDownloadWorkOrder downloadWo, 
                                     ref object replyId, ref object replyData, 
                                     string requestId, Dh960ReportItem repItem, int i)
        {
            // Builds the request as a four-digit hex packet index followed by the packet data;
            // packet 10 gives "000A" plus its hex. It tries up to three times. A Nack retries
            // after 250 ms, a Timeout closes the session and retries only if ConnectionIsActive
            // reopens it, and any other code returns at once. Timeout, Nack, Nack therefore
            // returns Nack after three sends and three pauses.
            string requestData;
            enErrCode retErr = enErrCode.enErrCode_Timeout;

            requestData = String.Format("{0:X04}",i) 
                          + downloadWo.GetPacket(i).HexString;

            // Retry
            for (int j = 0; j < 3; j++)
            {
                retErr = deviceChannel_.SendMessage(requestId, requestData, ref replyId, ref replyData);

                switch (retErr)
                {
                    // The non-forced disconnect closes the session only if the channel still
                    // reports it open.
                    case enErrCode.enErrCode_Timeout:
                       // Assume communications has been lost. Disconnect ports
                        // and reopen
                        InternalDisconnect();
                        break;
                    case enErrCode.enErrCode_Nack:
                        break;
                    default:
                        return retErr;

                }

                // Also checked after a Nack. An open session passes straight through, while a
                // closed one is reopened only when autoconnect is enabled and the key is valid.
                if (!ConnectionIsActive)
                {
                    report.ErrorDescription = "Timeout";
                    report.OverallResult = Dh960Report.enReportResult.Timeout;
                    report.DhErrCode = retErr;

                    repItem.Result = Dh960Report.enReportResult.Timeout;
                    return enErrCode.enErrCode_Timeout;
                }

                // The pause also follows the last attempt before the loop ends.
                Thread.Sleep(250);
            }

            return retErr;
        }

        /// <summary>
        /// Always fails with an empty report.
        /// </summary>
        private bool QueryAca(Dh960WorkOrder wo, out Dh960Report report)
        {
            report = new Dh960Report(wo);
            return (false);
        }

        #endregion Operation Based Private Methods 

        #region Public Properties

        public int MaxMessageLen
        {
            // Read by SplitWorkOrder on each Read or Write. A smaller value yields more, smaller
            // requests.
            get { return maxMessageLen_; }
            set { maxMessageLen_ = value; }
        }

        public enConnectionSpeed StartSpeed
        {
            get { return this.startSpeed_; }
            set { this.startSpeed_ = value; }
        }


        public enConnectionSpeed SessionSpeed
        {
            get { return sessionSpeed_;}
            set { sessionSpeed_ = value; }
        }

        public bool EnableAutoConnect
        {
            get { return enableAutoconnect_; }
            set { enableAutoconnect_ = value; }
        }

        public string AccessKey
        {
            get { return accessKey_; }
            set
            {
                // Exactly 24 characters are accepted; a null value fails on the Length access.
                // Connect assigns accessKey_ directly and skips this check.
                if (value.Length != 24)
                    throw (new Exception("Invalid key lenght"));

                accessKey_ = value; 
            }
        }

        public enErrCode LastError 
        { 
            get { return lastError_; } 
            set { lastError_ = value; } 
        }

        public enAuthenticationMode AuthenticationMode
        { 
          get { return (authenticationMode_); } 
          set { 
                // Applied to the device only when InitializeZveiObjects runs at thread start.
                authenticationMode_ = value; 
              }
        }

        public bool SerialNumberValidation
        { 
            get { return serialNumberValidation_; } 
            // Pushed to the generic device on each Connect attempt.
            set { serialNumberValidation_ = value;}
        }

        public string SerialPortName 
        { 
            get { return serialPortName_; }
            // Read only when the automaton thread initializes. A change takes effect after the
            // thread is stopped and started again.
            set { serialPortName_ = value;}
        }

        public string SerialPortDescription 
        { 
            get { return serialPortDescription_; }
            set { serialPortDescription_ = value;}
        }


        public IDh960 DeviceChannel 
        { 
          get { return deviceChannel_; }
          // The automaton thread overwrites this with the meter object at initialization and sets
          // it to null on release.
          set { deviceChannel_ = value; }
        }

        #endregion Public Properties

        #region Protected Methods

        // property Description : 
        // Returns true if connection is ok
        // Avoid disconnections by inactivity, and
        // initiate connection
        protected bool ConnectionIsActive
        {
            get
            {
                // First closes an idle session through DisconnectByTimeout. An open session then
                // passes. A closed one is reopened only with autoconnect, using the stored key and
                // speeds. If the session is closed and autoconnect is off, retVal keeps its
                // initial true.
                bool retVal = true;

                // The instance of the class that handles the port must 
                // be ok to establish the connection
                if (deviceChannel_ == null)
                    return false;

                // Closing an idle session here means an order after a long pause reconnects
                // instead of talking to a session the meter may have dropped.
                DisconnectByTimeout();

                if (deviceChannel_.SessionIsOpen)
                    return true;
                else if (enableAutoconnect_)
                {
                    // Port is not connected but should start the connection
                    UpdateStatus(enAdapterStatus.Connecting);

                    // Session can be openned only once
                    retVal = Connect(accessKey_, startSpeed_, sessionSpeed_);

                    if (retVal)
                    {
                        // StatusChanged handlers fire at this point with an emptied
                        // postConnectionEvents_ list. They may add events to it and post
                        // PostConnection orders before the wait below.
                        UpdateStatus(enAdapterStatus.WaitingPostConnectionWorkOrders);

                        // Wait until for other work automaton post
                        // put orders in the front of the queue
                        if (postConnectionEvents_.Count > 0)
                            WaitHandle.WaitAll(postConnectionEvents_.ToArray());


                        UpdateStatus(enAdapterStatus.Connected);
                    }
                    else
                        UpdateStatus(enAdapterStatus.ConnectionError);
                }

                return retVal;
            }
            
        }

        protected bool DisconnectByTimeout()
        {
            // Forces CloseSession even when the channel already reports the session closed, then
            // returns whether closure was due.
            bool ret = ConnectionIsInactive;

            if (ret)
                InternalDisconnect(true);

            return ret;
        }

        protected bool ConnectionIsInactive
        {
            get
            {
                return (ElapsedSinceLastCommunication.TotalSeconds > MAX_INACTIVITY_INTERVAL);
            }
        }

        protected TimeSpan ElapsedSinceLastCommunication
        {
            get
            {
                // Uses local time. With the DateTime.MinValue start value, the span is huge and
                // counts as inactive.
                return System.DateTime.Now - lastMessageTimeStamp_;
            }
        }

        // Must be called by user with a valid key and a proper
        // start speed only at the begining of the session (once it is estabished 
        // no other attempt will be actually performed
        public bool Connect(string accessKey, enConnectionSpeed startSpeed,
                            enConnectionSpeed sessionSpeed)
        {
            // Does nothing when a session is already open, so a new key or speeds are applied only
            // on a fresh session. genericDevice_ must exist, which holds only after the automaton
            // thread has initialized.
            if (deviceChannel_ == null)
                return false;

            if (deviceChannel_.SessionIsOpen)
                return true;

            accessKey_ = accessKey;
            startSpeed_ = startSpeed;
            sessionSpeed_ = sessionSpeed;

            genericDevice_.SerialNumberValidation = SerialNumberValidation;

            // A second Connecting update from ConnectionIsActive is a no-op, because UpdateStatus
            // ignores repeats.
            UpdateStatus(enAdapterStatus.Connecting);

            // Establish session connection
            deviceChannel_.OpenSession(accessKey_, startSpeed_, sessionSpeed_, 1000);

            if (deviceChannel_.SessionIsOpen)
            {
                // A fresh session counts as activity, which stops DisconnectByTimeout from closing
                // it on the next check.
                lastMessageTimeStamp_ = System.DateTime.Now;
                lastError_ = enErrCode.enErrCode_Ok;

                serialNumber_ = genericDevice_.SerialNumberStr;

                return true;
            }

            lastError_ = deviceChannel_.LastError;
            // Even when the session did not open, a channel error of Ok, AckData or Ack makes this
            // return true.
            return (IsSuccess(lastError_));
        }

        bool IsSuccess(enErrCode errCode)
        {
            // The three reply codes treated as success, for example when Connect returns without
            // an open session.
            return (errCode == enErrCode.enErrCode_Ok) ||
                (errCode == enErrCode.enErrCode_AckData) ||
                (errCode == enErrCode.enErrCode_Ack);
        }

        #endregion Protected Methods

        #region Automaton Manager

        /// <summary>
        /// Thread that handles all protocol communications. Can be aborted at any time. There must be
        /// an instace open to use it. It communicates with the instance mainly by using events.
        /// </summary>
        /// <param name="obj">Adapter object</param>
        static void AutomatonManager(object obj)
        {
            // Owns the COM objects for its whole life. It creates them, signals the starter, then
            // loops: wait for an order or abort, take one order, check the connection, apply
            // per-order channel setup, run the operation, and notify. Exceptions other than
            // ThreadAbortException leave only through finally and skip the final release.
            Dh960ZveiAdapter adapter = (Dh960ZveiAdapter)obj;
            Dh960WorkOrder wo = null;
            Dh960Report report = null;

            ZveiDeviceManager devManager = null;
            ZveiMeter meterDevice = null;

            int waitRetVal;


            // The adapter's own fields are passed by ref, so the objects land directly in
            // genericDevice_ and deviceChannel_.
            bool retVal = adapter.InitializeZveiObjects(ref devManager, ref adapter.genericDevice_, ref meterDevice, ref adapter.deviceChannel_);

            if (retVal == false)
            {
                // No other option here than exit since invalid port name or the port is already open
                System.Diagnostics.Trace.WriteLine(System.DateTime.Now.ToLogTimeFormat() + " ******* AutomatonManager zvei objects not created (configuration error) ...");
                // Clearing automatonManager_ before releasing the starter makes
                // StartAutomatonManager and PostWorkOrder see the thread as inactive.
                adapter.InternalDisconnect();
                adapter.UpdateStatus(enAdapterStatus.Disconnected);
                adapter.automatonManager_ = null;
                adapter.initCompleteEvent_.Set();

                return;
            }

            // initCompleteEvent_ is an AutoResetEvent, so this Set releases the single
            // StartAutomatonManager call that is waiting.
            adapter.initCompleteEvent_.Set();

            try
            {
                System.Diagnostics.Trace.WriteLine(System.DateTime.Now.ToLogTimeFormat() + " ******* AutomatonManager started");

                while (true)
                {
                    // user attribute set to be reconnected at the startup
                    if (adapter.connectAtStartup_)
                    {
                        // The startup flag skips only this one wait, so the loop looks at the
                        // queues right away.
                        adapter.connectAtStartup_ = false;
                    }
                    else
                    {
                        // waiting work orders queued
                        waitRetVal = WaitHandle.WaitAny(
                            new WaitHandle[] { adapter.woProcessAbort_, 
                                               adapter.woQueuedEvent_} );

                        // WaitAny returns the lowest signalled index. Abort therefore wins when
                        // both events are set, and pending orders are aborted rather than run.
                        if (waitRetVal == 0)
                        {
                            // Abort event was set, shutdown
                            adapter.AbortAllWorkOrders();
                            // Queued orders get Aborted reports, then the COM objects are released
                            // on this same thread before it ends.
                            adapter.ReleaseZveiObjects(ref devManager, ref adapter.genericDevice_, ref meterDevice, ref adapter.deviceChannel_);
                            return;
                        }
                    }

                    // Acquire one workorder from the queue
                    System.Diagnostics.Trace.WriteLine(System.DateTime.Now.ToLogTimeFormat() + " ******* AutomatonManager wo queued detect");
                    lock (adapter.woList_)
                    {
                        // An order left here by a path that ended with continue is not taken again.
                        wo = null;
                        // Queues are visited in ascending priority key order, and one order is
                        // taken per loop pass.
                        foreach (Queue<Dh960WorkOrder> woQueue in adapter.woList_.Values)
                        {
                            if (woQueue.Count != 0)
                            {
                                wo = woQueue.Dequeue();
                                Trace.WriteLine(System.DateTime.Now.ToLogTimeFormat() + " ******* AutomatonManager wo in progress ...");
                                break;
                            }
                        }

                        // The event is reset only when every queue is empty, and under the same
                        // lock PostWorkOrder uses, so no order can be left without a signal. The
                        // lock is re-entrant, so this nested use does not block.
                        if (adapter.WaitingWorkOrdersCount == 0)
                            adapter.woQueuedEvent_.Reset();
                    }

                    if (wo != null)
                    {
                        // Check for disconnect
                        if (wo.Type == Dh960WorkOrder.enType.Disconnect)
                        {
                            // Disconnect orders skip the connection check and the per-order setup,
                            // so they also run when the link is down.
                            adapter.Disconnect(wo, out report);
                            wo.NotifyCompletion(report);
                            wo = null;
                            continue;
                        }

                        // Check for communication lost. Just fail the work order, but for dislay
                        // purposes just get a proper report (the disconnect() does not do it)
                        if (!adapter.ConnectionIsActive)
                        {
                            // The handlers for the failed orders run while the queue lock is held.
                            // Other threads posting orders wait until all queues are drained.
                            lock (adapter.woList_)
                            {
                                // The order taken above is failed with the queued ones.
                                adapter.woList_[wo.Priority].Enqueue(wo);
                                foreach (Queue<Dh960WorkOrder> woQueue in adapter.woList_.Values)
                                {
                                    while (woQueue.Count > 0)
                                    {
                                        wo = woQueue.Dequeue();

                                        report = new Dh960Report(wo);
                                        report.OverallResult = Dh960Report.enReportResult.NotConnected;
                                        report.DhErrCode = adapter.lastError_;
                                        // The description is the text form of the adapter status
                                        // at the time of failure, and the error code is the last
                                        // stored error.
                                        report.ErrorDescription = ObvoFen.Common.EnumHelper.AdapterStatus2String(adapter.status_);

                                        Trace.WriteLine(System.DateTime.Now.ToLogTimeFormat() + " ******* WorkOrderProcessor " +
                                                Enum.GetName(typeof(Dh960Report.enReportResult), report.OverallResult));

                                        // Notify almost in polling mode
                                        wo.NotifyCompletion(report);

                                        if (adapter.OnWorkOrderFailed != null)
                                            adapter.OnWorkOrderFailed(adapter, wo.Report);
                                    }
                                }

                                // The event is reset inside the lock after draining, so only
                                // orders posted later wake the loop again.
                                adapter.woQueuedEvent_.Reset();
                            }

                            continue;
                        }

                        retVal = true;
                        // Configures the aut for this workorder
                        if (adapter.genericDevice_.AuthenticationMode == (enAuthenticationMode)
                                Dh960CommandDictionary.enAuthenticationMode.Telvolor)
                        {
                            // Runs for each order in this authentication mode, so the channel
                            // keys, address and encryption always match the order about to run. On
                            // failure the setup has already notified the order.
                            retVal = adapter.SetupValbezaMeter(wo, ref report);

                            if (!retVal)
                                continue;
                        }

                        wo.Status = Dh960WorkOrder.enStatus.InProgress;
                        wo.StartTime = System.DateTime.Now;

                        // WorkOrderBegin receives the order's own Report property, not the report
                        // built below.
                        if (adapter.OnWorkOrderBegin != null)
                            adapter.OnWorkOrderBegin(adapter, wo.Report);

                        // Finally process the work order; None and other types fail with an
                        // empty report.
                        report = new Dh960Report(wo);
                        // QueryAca fails with an empty report, and None or unlisted types fail
                        // with the report built just above.
                        switch (wo.Type)
                        {
                            case Dh960WorkOrder.enType.None:
                                retVal = false;
                                break;
                            case Dh960WorkOrder.enType.Read:
                                retVal = adapter.Read(wo, out report);
                                break;
                            case Dh960WorkOrder.enType.Write:
                                retVal = adapter.Write(wo, out report);
                                break;
                            case Dh960WorkOrder.enType.Reset:
                                retVal = adapter.Reset(wo, out report);
                                break;
                            case Dh960WorkOrder.enType.RawMessageList:
                                retVal = adapter.SendRawMessages(wo, out report);
                                break;
                            case Dh960WorkOrder.enType.Download:
                                retVal = adapter.Download(wo, out report);
                                break;
                            case Dh960WorkOrder.enType.QueryAca:
                                retVal = adapter.QueryAca(wo, out report);
                                break;
                            default:
                                retVal = false;
                                break;
                        }

                        wo.EndTime = System.DateTime.Now; 
                        // Notify user
                        if (retVal)
                        {
                            if (adapter.OnWorkOrderComplete != null)
                                adapter.OnWorkOrderComplete(adapter, report);
                        }
                        else
                        {
                            if (adapter.OnWorkOrderFailed != null)
                                adapter.OnWorkOrderFailed(adapter, report);
                        }

                        Trace.WriteLine(System.DateTime.Now.ToLogTimeFormat() + " ******* WorkOrderProcessor " +
                                Enum.GetName(typeof(Dh960Report.enReportResult), report.OverallResult));

                        // Notify user
                        wo.NotifyCompletion(report);

                        wo = null;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                Trace.WriteLine(System.DateTime.Now.ToLogTimeFormat() + " ******* WorkOrderProcessor aborted");
                adapter.AbortAllWorkOrders();
            }
            finally
            {
                // Releases a waiter on an order left in hand when the loop exits through an
                // exception.
                if (wo != null)
                    wo.NotifyCompletion(report);
            }

            adapter.ReleaseZveiObjects(ref devManager, ref adapter.genericDevice_, ref meterDevice, ref adapter.deviceChannel_);
        }


        /// <summary>
        /// Iterate work orders to abort
        /// </summary>
        void AbortAllWorkOrders()
        {
            // Drains every queue and gives each order an Aborted report through NotifyCompletion;
            // no WorkOrderFailed event is raised. It then closes the session only if it is open.
            Dh960WorkOrder wo;

            lock (woList_)
            {
                foreach (Queue<Dh960WorkOrder> woQueue in woList_.Values)
                {
                    while (woQueue.Count != 0)
                    {
                        wo = woQueue.Dequeue();

                        Trace.WriteLine(System.DateTime.Now.ToLogTimeFormat() + " ******* aborting work order " +
                                wo.Id.ToString());

                        wo.NotifyCompletion(new Dh960Report(wo) { OverallResult = Dh960Report.enReportResult.Aborted });
                    }
                }
            }
            System.Diagnostics.Trace.WriteLine(System.DateTime.Now.ToLogTimeFormat() + " ******* AutomatonManager closing thread ...");
            InternalDisconnect();
        }

        /// <summary>
        /// Meter configuration setup complti to avoid dynamic state isssues !
        /// Address from work order
        /// </summary>
        /// <param name="wo"></param>
        /// <param name="report"></param>
        /// <returns></returns>
        private bool SetupValbezaMeter(Dh960WorkOrder wo, ref Dh960Report report)
        {
            // Only channels implementing IDh962Valbeza are configured; any other channel returns
            // true unchanged. The report is replaced only on failure.
            IDh962Valbeza valbezaChannel = deviceChannel_ as IDh962Valbeza;

            if (valbezaChannel != null)
            {
                valbezaChannel.ReadKey = ValbezaReadKey;
                valbezaChannel.WriteKey = ValbezaWriteKey;

                // Orders flagged as old modem version run with channel authentication off; all
                // other orders run with it on.
                if (wo.IsOldModemVersion)
                    valbezaChannel.AuthenticationEnabled = false;
                else
                    valbezaChannel.AuthenticationEnabled = true;

                // The target address must be 6 bytes (12 hex characters). Any other length fails
                // the order here with InvalidData, a WorkOrderFailed event and NotifyCompletion.
                if (wo.TargetAddress.ByteLen != 6)
                {
                    logClient_?.Log(enLogLevel.enLogLevel_MESSAGE,"SetupValbezaMeter",
                        "Invalid Target Address", false);

                    report = new Dh960Report(wo);
                    report.OverallResult = Dh960Report.enReportResult.InvalidData;
                    report.ErrorDescription = "Invalid Target Address " + wo.TargetAddress.HexString;

                    if (OnWorkOrderFailed != null)
                        OnWorkOrderFailed(this,report);

                    wo.NotifyCompletion(report);

                    return false;
                }

                valbezaChannel.NetworkAddress = wo.TargetAddress.HexString;

                // Downloads always run unencrypted; other types follow the order's IsEncrypted
                // flag.
                if (wo.Type == Dh960WorkOrder.enType.Download)
                    valbezaChannel.EncryptionEnabled = false; // No encryption for downloads
                else
                    valbezaChannel.EncryptionEnabled = wo.IsEncrypted;
            }

            return true;
        }

        void StartActivityMonitor()
        {
            // At most one monitor runs. UpdateStatus calls this on every status change that leaves
            // the adapter Connected.
            if (inactivityMonitor_ == null)
            {
                inactivityMonitor_ = new Thread(ActivityMonitor);
                inactivityMonitor_.IsBackground = true;
                inactivityMonitor_.Start(this);
            }
        }

        void StopActivityMonitor()
        {
            if (inactivityMonitor_ != null)
            {
                // Thread.Interrupt ends the monitor's sleep; the monitor catches the
                // ThreadInterruptedException and only logs it.
                inactivityMonitor_.Interrupt();
                // Clearing the field lets the next Connected status start a new monitor. If the
                // monitor is busy rather than sleeping, the interrupt arrives at its next Sleep.
                inactivityMonitor_ = null;
            }
        }


        /// <summary>
        /// Start automaton manager
        /// </summary>
        /// <param name="connectAtStartup"></param>
        /// <returns></returns>
        bool StartAutomatonManager(bool connectAtStartup)
        {
            // The flag is set even when the thread already runs, and the next loop pass after its
            // current wait then skips one wait.
            connectAtStartup_ = connectAtStartup;

            if (!CommunicationAutomatonIsActive)
            {
                // The abort event is manual-reset, so it must be cleared before a new thread
                // starts, or WaitAny would end that thread at once.
                woProcessAbort_.Reset();
                automatonManager_ = new Thread(AutomatonManager);
                automatonManager_.IsBackground = true;
                automatonManager_.Start(this);
                // Blocks until the new thread has finished creating its COM objects, whether that
                // worked or not.
                initCompleteEvent_.WaitOne();
            }

            return CommunicationAutomatonIsActive;
        }

        
        public void StopAutomatonManager()
        {
            if (CommunicationAutomatonIsActive)
            {
                // Join waits for the thread to run its abort path. Calling this from a handler
                // running on the automaton thread would make Join wait for the calling thread
                // itself.
                woProcessAbort_.Set();
                automatonManager_.Join();
            }
        }
        
        /// <summary>
        /// Initaliza zvei objectrs (assumed not thread safe, call onlly from automaton manager thread) 
        /// </summary>
        /// <param name="deviceManager"></param>
        /// <param name="genericDevice"></param>
        /// <param name="meterDevice"></param>
        /// <param name="channel"></param>
        /// <returns></returns>
        bool InitializeZveiObjects(ref ZveiDeviceManager deviceManager, ref ZveiGenericDevice genericDevice,
                                   ref ZveiMeter meterDevice, ref IDh960 channel)
        {
            // Any objects from an earlier run are released before new ones are created.
            ReleaseZveiObjects(ref deviceManager, ref genericDevice, ref meterDevice, ref channel);

            if ((serialPortName_ == null) || (serialPortName_ == ""))
            {
                if (logClient_ != null)
                {
                    logClient_.Log(enLogLevel.enLogLevel_ERROR, "InitializeZveiObjects", "SerialPortName not set", true);
                }

                return false;
            }

            try
            {
                // Any exception from creating or configuring the COM objects returns false, which
                // ends the automaton thread.
                deviceManager = new ZveiDeviceManager();

                // Without a LogManager there is no log client and nothing is logged.
                logClient_?.Log(enLogLevel.enLogLevel_DEBUG, "InitializeZveiObjects",
                    "Retrieving device on port " + serialPortName_ + " (" + serialPortDescription_ + ")", false);

                // No need to close it since the ZveiDeviceManager
                // will be automatically deleted
                genericDevice = deviceManager.get_device(serialPortName_);

                // A null device means the configured port could not be obtained.
                if (genericDevice == null)
                {
                    logClient_?.Log(enLogLevel.enLogLevel_MESSAGE, "InitializeZveiObjects",
                        String.Format("Unable to open configured port {0:s}", serialPortName_), false);

                    return false;
                }

                genericDevice.AuthenticationMode = authenticationMode_;
                genericDevice.SetLogManagerAsVariant(logManager_);

                meterDevice = genericDevice.Meter;
                // The meter object is the channel that every operation uses to send messages.
                channel = meterDevice;

                logClient_?.Log(enLogLevel.enLogLevel_INFO, "InitializeZveiObjects",
                    String.Format("Port {0:s} allocated.", serialPortName_), false);
            }
            catch (Exception e)
            {
                // Fatal error without recovery so exit
                logClient_?.Log(enLogLevel.enLogLevel_MESSAGE, "InitializeZveiObjects",
                    e.Message, true);

                return false;
            }

            return true;
        }

        void ReleaseZveiObjects(ref ZveiDeviceManager devManager, ref ZveiGenericDevice genDevice,
                                 ref ZveiMeter meterDevice, ref IDh960 channel)
        {
            try
            {
                // Each released reference is set to null through its ref argument, which clears
                // the adapter fields passed in by AutomatonManager. The objects are released in
                // order: channel, meter, generic device, then manager. Exceptions are swallowed,
                // so release always completes.
                if (channel != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(channel);

                channel = null;

                if (deviceChannel_ != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(channel);

                channel = null;

                if (meterDevice != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(meterDevice);

                meterDevice = null; 

                if (genDevice != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(genDevice);

                genDevice = null;

                if (devManager != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(devManager);

                devManager = null;
            }
            catch
            {
                //Do nothing silently
            }

        }

        private void UpdateStatus(enAdapterStatus newStatus)
        {
            // Repeats are ignored, so handlers see only real transitions.
            if (status_ == newStatus)
                return;

            status_ = newStatus;

            if (OnStatusChanged != null)
            {
                // Synchonization events works work orders from 
                // connection to disconnection routine
                postConnectionEvents_.Clear();
                OnStatusChanged(this, 
                                new Dh960AdapterStatusInfo(postConnectionEvents_) { Status = status_});
            }

            // The monitor runs only while the status is Connected; every other status stops it.
            if ((this as IDh960Adapter).IsConnected)
                StartActivityMonitor();
            else
                StopActivityMonitor();
        }

        int WaitingWorkOrdersCount
        {
            get
            {
                // Locks woList_ itself. Callers already holding the lock re-enter it, because
                // Monitor locks are re-entrant.
                int totalCount = 0;

                lock (woList_)
                {
                    foreach (Queue<Dh960WorkOrder> woQueue in woList_.Values)
                       totalCount += woQueue.Count;
                }

                return (totalCount);
            }
        }


        void InternalDisconnect()
        {
            // The non-forced form closes the session only when the channel reports it open.
            InternalDisconnect(false);
        }

        void InternalDisconnect(bool forceDisconnectionAlways)
        {
            // Without a channel there is nothing to close, so only the status is set.
            if (deviceChannel_ == null)
            {
                UpdateStatus(enAdapterStatus.Disconnected);
                return;
            }

            bool openned = deviceChannel_.SessionIsOpen;

            if (openned || forceDisconnectionAlways)
            {
                // StatusChanged fires with Disconnecting before the close and with Disconnected
                // after it.
                UpdateStatus(enAdapterStatus.Disconnecting);
                deviceChannel_.CloseSession();
            }

            // The stored error is reset, so a later NotConnected report shows the error from a
            // newer Connect.
            lastError_ = enErrCode.enErrCode_Ok;

            UpdateStatus(enAdapterStatus.Disconnected);
        }


        // static Method Description 
        // Called internally by the objet instance to enfoce
        // inactive clossure or ping meters to keep the connection
        // alive
        static private void ActivityMonitor(object param)
        {
            // Polls every 5 s and raises HeartBeatRequest on each poll while the silence exceeds
            // HEARTBEAT_INTERVAL. If the last reply came at 0 s, the check at 45 s does not fire
            // and the one at 50 s does. Requests repeat every 5 s until a reply refreshes
            // lastMessageTimeStamp_.
            Dh960ZveiAdapter adapter = (Dh960ZveiAdapter)param;

            try
            {
                while (true)
                {
                    Thread.Sleep(5000);

                    if (adapter.deviceChannel_ != null)
                    {
                        // Send heartbeats to avoid that the meter closes its win32 port
                        if (adapter.ElapsedSinceLastCommunication.TotalSeconds > HEARTBEAT_INTERVAL)
                        {
                            if (adapter.OnHeartBeatRequest != null)
                            {
                                Console.WriteLine(System.DateTime.Now.ToLogTimeFormat() + " requesting heartbeat");
                                adapter.OnHeartBeatRequest(adapter, new EventArgs());
                            }

                        }
                    }
                }
            }
            catch (ThreadInterruptedException excep)
            {
                // An interrupt from StopActivityMonitor ends the loop, and the thread then exits.
                Trace.WriteLine(System.DateTime.Now.Ticks.ToString() + " ActivityMonitor : " + excep.Message);
            }
        }

        private bool SplitWorkOrder(Dh960WorkOrder wo, 
                                    out ArrayList requestList, 
                                    out int tableId, out int filteredItemsCount)
        {
            // Splits the order's items into groups that each fit maxMessageLen_, filtering out
            // items the order type cannot use. Write groups start at 17 and add ByteLen + 1 per
            // item for the row id. With max 60, items of 20, 20 and 20 bytes give 38, then 59,
            // then 80, so the third item opens a new group. Read groups start at 1 and add
            // ByteLen, so the same items give 21, 41, then 61, also splitting at the third.
            int wrItemLen = 17; // Write command default lenght without rows
            int rdItemLen = 1; // Read command default lenght without rows

            tableId = 0;
            filteredItemsCount = 0;

            requestList = new ArrayList(); // Each items is an array to group read/write request
            // The first group exists before any item is tested. If the first item already exceeds
            // the budget, this group stays empty: Write skips it and Read still sends it.
            requestList.Add(new ArrayList());

            if (wo.Type == Dh960WorkOrder.enType.None)
                throw (new Exception("SplitWordOrder Work Order Type not specified"));

            foreach (Dh960WorkOrderItem woItem in wo.ItemList)
            {
                // Assume next item over the limit is false
                bool newGroup = false;

                // Invalid property so discard item for this operation
                bool discardItem = false;

                switch (wo.Type)
                {
                    case Dh960WorkOrder.enType.Read:
                        if (woItem.IsReadable)
                        {
                            // The group total is increased below, once the item joins its group.
                            newGroup = ((rdItemLen + woItem.ByteLen) > maxMessageLen_);
                        }
                        else
                            discardItem = true;
                        break;
                    case Dh960WorkOrder.enType.Write:
                        if (woItem.IsWritable)
                        {
                            // Consider the row id space
                            newGroup = ((wrItemLen + woItem.ByteLen + 1) > maxMessageLen_);
                        }
                        else
                            discardItem = true;
                        break;
                    default:
                        throw (new Exception("SplitWordOrder Invalid Work Order Type"));
                }


                if (!discardItem)
                {
                    if (newGroup)
                    {
                        // Commands must be grouped in messages smaller than maxMessageLen_
                        // Split in diferent requestLists when the new item makes the current
                        // command excced that lenght
                        requestList.Add(new ArrayList());
                        // The new group's running total restarts from the base lengths and then
                        // grows by the item added below.
                        rdItemLen = 1;
                        wrItemLen = 17;
                    }

                    // Assume one table per workorder
                    // Assume one group becomes one item (one connection)
                    ((ArrayList)requestList[requestList.Count - 1]).Add(woItem);
                    wrItemLen += (woItem.ByteLen + 1);
                    rdItemLen += woItem.ByteLen;

                    // The table id is taken from the last accepted item, so all items are expected
                    // to belong to one table.
                    tableId = woItem.TableId;

                    // Counts only accepted items; Read and Write report this number as the
                    // progress total.
                    filteredItemsCount++;
                }
            }

            // Returns true in every case that does not throw.
            return (true);
        }

        #endregion Automaton Manager

        #region Protected Attributes

        protected ILogManager logManager_;    // Client object to push log messages
        /// <summary>
        /// Null until LogManager is set; each use checks for null first.
        /// </summary>
        protected ILogClient logClient_;     // Started log instance to log messages


        /*********************************** Automaton control variables *************************************/
        /// <summary>
        /// Thread used to run work orders in its own context
        /// </summary>
        protected Thread automatonManager_;
        /// <summary>
        /// Set by public method to enforce connection at thread startup
        /// </summary>
        protected bool connectAtStartup_ = false;
        /// <summary>
        /// Current adapter status
        /// </summary>
        private enAdapterStatus status_ = enAdapterStatus.Disconnected;
        /// <summary>
        /// Queued work orders by priority
        /// </summary>
        private SortedList<Dh960WorkOrder.enPriority, Queue<Dh960WorkOrder>> woList_
            = new SortedList<Dh960WorkOrder.enPriority, Queue<Dh960WorkOrder>>();
        /// <summary>
        /// Used to signal that a work order must be processed
        /// </summary>
        protected ManualResetEvent woQueuedEvent_ = new ManualResetEvent(false);
        /// <summary>
        /// Used to signal that the automaton manager thread should abort
        /// </summary>
        protected ManualResetEvent woProcessAbort_ = new ManualResetEvent(false);
        /// <summary>
        /// Used to park other work orders after a new connection has been established. Other work
        /// orders must wait until the execution of a postconnection event
        /// </summary>
        protected List<ManualResetEvent> postConnectionEvents_ = new List<ManualResetEvent>();


        /*********************************** Over time monitor control variables *************************************/
        /// <summary>
        /// Monitor thread to disconnect if communication is inactive long
        /// </summary>
        protected Thread inactivityMonitor_;

        /// <summary>
        /// Set by AutomatonManager once initialization has succeeded or failed.
        /// StartAutomatonManager waits on it, so callers see the thread's real state. The auto
        /// reset means each start consumes its own signal.
        /// </summary>
        protected AutoResetEvent initCompleteEvent_ = new AutoResetEvent(false);

        #endregion Protected Attributes
    }
}
