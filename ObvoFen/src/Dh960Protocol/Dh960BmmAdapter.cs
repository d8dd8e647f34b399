/*
 * Carries out Dh960 work orders through a BmmProxy. Callers queue orders through the IDh960Adapter
 * interface, and one background thread takes them one at a time and turns each into proxy
 * messages. Orders wait in woList_, which holds one FIFO queue per priority and is also the lock
 * shared by posting threads and the worker. woQueuedEvent_ wakes the worker and woProcessAbort_
 * stops it. On each wake the worker checks the proxy connection, then dispatches by order type to
 * Read, Write, Reset or SendRawMessages, which send requests, poll for replies, fill a Dh960Report
 * and raise per-item progress; each finished order is reported through WorkOrderComplete or
 * WorkOrderFailed and handed to the order's NotifyCompletion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ObvoFen.BmmProxyLib;
using LOGGERATLLib;
using ZVEIOBJECTSLIBLib;
using ObvoFen.Logger;
using System.Threading;
using ObvoFen.Common;
using ObvoFen.Dh960Automation;
using System.Diagnostics;

namespace ObvoFen.Dh960Protocol
{
    /// <summary>
    /// Interface members are implemented explicitly, so connecting, posting orders and subscribing
    /// need an IDh960Adapter reference. Status, MaxMessageLen, BmmProxy, Connect(accessKey, ...)
    /// and StopAutomatonManager are public on the class itself.
    /// </summary>
    public class Dh960BmmAdapter : IDh960Adapter
    {

        #region interface members

        /// <summary>
        /// Backing events for the explicit interface events below. WorkOrderBegin,
        /// WorkOrderItemProcessed, WorkOrderComplete and WorkOrderFailed are raised on the worker
        /// thread. StatusChanged is raised there and also on whichever thread calls Disconnect.
        /// </summary>
        protected event EventHandler<Dh960AdapterStatusInfo> OnStatusChanged;
        protected event EventHandler OnHeartBeatRequest;
        protected event EventHandler OnWorkOrderBegin;
        protected event EventHandler<WorkOrderItemArgs> OnWorkOrderItemProcessed;
        protected event EventHandler<Dh960Report> OnWorkOrderComplete;
        protected event EventHandler<Dh960Report> OnWorkOrderFailed;

        /// <summary>
        /// Byte limit that SplitWorkOrder compares its running size counters against when deciding
        /// to open a new chunk; MaxMessageLen replaces it with no range check.
        /// </summary>
        protected int maxMessageLen_ = 64;

        /// <summary>
        /// Creates one empty queue per enPriority value before any order can be posted, so
        /// woList_[wo.Priority] in PostWorkOrder finds a queue for every defined priority. The log
        /// client made here is replaced if LogManager is set.
        /// </summary>
        public Dh960BmmAdapter()
        {
            foreach (Dh960WorkOrder.enPriority priority in
                    Enum.GetValues(typeof(Dh960WorkOrder.enPriority)))
            {
                woList_.Add(priority, new Queue<Dh960WorkOrder>());
            }
            logClient_ = LogServiceManager.Instance.GetLogClient("Dh960BmmAdapter", "");
        }

        bool IDh960Adapter.Connect()
        {
            // Only starts the worker thread if none is alive and returns true regardless; no
            // connection is attempted here. The proxy socket is first contacted when the worker
            // wakes for a queued order.
            StartAutomatonManager(true);
            return true;
        }

        void IDh960Adapter.Disconnect()
        {
            // The status becomes Disconnected here and again on the worker as it exits, so
            // StatusChanged subscribers can get two Disconnected notifications.
            // StopAutomatonManager then blocks until the worker returns.
            InternalDisconnect();
            StopAutomatonManager();
        }

        bool IDh960Adapter.ProcessWorkOrder(Dh960WorkOrder wo, out Dh960Report report)
        {
            ((IDh960Adapter)this).PostWorkOrder(wo);
            wo.WaitCompletion(out report);
            return true;
        }

        bool IDh960Adapter.PostWorkOrder(Dh960WorkOrder wo)
        {
            Trace.WriteLine(DateTime.Now.ToLogTimeFormat() + "Starting workOrderProcessor");
            // The worker is started, or left running, before the priority check below, so a
            // rejected PostConnection order still leaves the thread running.
            StartAutomatonManager(false);
            Trace.WriteLine(DateTime.Now.ToLogTimeFormat() + "workOrderProcessor started");

            // PostConnection orders are accepted only in this one status. In any other status this
            // throws before the order is queued, so the order's Status is not changed.
            if (wo.Priority == Dh960WorkOrder.enPriority.PostConnection &&
                status_ != enAdapterStatus.WaitingPostConnectionWorkOrders)
            {
                throw new InvalidOperationException(
                    "PostConnection priority is allowed only when " +
                    "Dh960Adapter is Waiting for post connection orders");
            }

            // Enqueue and Set happen under the same lock the worker holds while it counts the
            // queues and resets the event, so an order posted during that check cannot be left
            // queued with the event cleared.
            lock (woList_)
            {
                woList_[wo.Priority].Enqueue(wo);
                wo.Status = Dh960WorkOrder.enStatus.Queued;
                Trace.WriteLine(DateTime.Now.ToLogTimeFormat() + " Dh960Adapter.PostWorkOrder : wo queued");
                woQueuedEvent_.Set();
            }
            return true;
        }

        void IDh960Adapter.RemovePendingWorkOrders()
        {
            // Drops every queued order with no report, no NotifyCompletion call and no event. An
            // order the worker has already dequeued is not affected.
            lock (woList_)
            {
                foreach (Queue<Dh960WorkOrder> q in woList_.Values)
                {
                    q.Clear();
                }
            }
        }

        bool IDh960Adapter.IsConnected
        {
            // Reflects the last status written by UpdateStatus, which ConnectionIsActive refreshes
            // only when the worker wakes; the proxy is not queried here.
            get { return status_ == enAdapterStatus.Connected; }
        }

        event EventHandler<Dh960AdapterStatusInfo> IDh960Adapter.StatusChanged
        {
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
            add { OnWorkOrderItemProcessed += value; }
            remove { OnWorkOrderItemProcessed -= value; }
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

        public enAdapterStatus Status { get { return status_; } }

        ILogManager IDh960Adapter.LogManager {
            get { return logManager_; }
            // Setting this also replaces logClient_ with a client from the new manager, so a null
            // value fails on the GetLogClient call.
            set { logManager_ = value; logClient_ = logManager_.GetLogClient("Dh960BmmAdapter","");}
        }

        string IDh960Adapter.SerialNumber
        {
            get { return serialNumber_; }
        }

        #endregion

        #region private members

        /// <summary>
        /// Reads table rows one chunk at a time: each chunk from SplitWorkOrder becomes one
        /// request, the reply is polled for, and the reply hex is sliced into one report item per
        /// requested row. It returns false at the first refused send, failed reply or short reply,
        /// keeping the items already added.
        /// </summary>
        private bool Read(Dh960WorkOrder wo, out Dh960Report report)
        {
            ArrayList requestList = new ArrayList();
            int tableId;
            int itemsCount;
            int itemIndex = 0;
            report = new Dh960Report(wo);
            report.OverallResult = Dh960Report.enReportResult.Ok;

            // The opcode byte as two upper-case hex digits, the form SendMessage takes for the
            // message id.
            string messageId = String.Format("{0:X2}", (byte)Dh960CommandDictionary.enOpCodes.READTAB_REQ_006);
            string messageData;
            string replyId;
            string replyData;

            if (!SplitWorkOrder(wo, out requestList, out tableId, out itemsCount))
            {
                return false;
            }

            // Every chunk is sent with the single tableId from SplitWorkOrder. The data is that id
            // followed by each row id, two hex digits each: table 0x12 with rows 0x01 and 0x05
            // gives "120105".
            foreach (ArrayList chunk in requestList)
            {
                messageData = String.Format("{0:X2}", tableId);
                foreach (Dh960WorkOrderItem item in chunk)
                {
                    messageData += String.Format("{0:X2}", item.RowId);
                }

                logClient_.Log(enLogLevel.LOG_INF, "Read", "Request [" + wo.TargetAddress.HexString + "] -> Id=" + messageId + "; Data=" + messageData, false, 0);
                enErrCode err = bmmProxy_.SendMessage(wo.TargetAddress, messageId, messageData);
                // Pending is the only SendMessage code taken as "request accepted". Any
                // other code ends the order before polling.
                if (err != enErrCode.Pending)
                {
                    switch (err)
                    {
                        case enErrCode.Timeout:
                            report.OverallResult = Dh960Report.enReportResult.Error;
                            report.ErrorDescription = "Bmm server not found";
                            logClient_.Log(enLogLevel.LOG_ERR, "Read", report.ErrorDescription, false, 0);
                            break;
                        case enErrCode.ArgumentError:
                            report.OverallResult = Dh960Report.enReportResult.InvalidData;
                            report.ErrorDescription = "No meter selected";
                            logClient_.Log(enLogLevel.LOG_ERR, "Read", report.ErrorDescription, false, 0);
                            break;
                        default:
                            report.OverallResult = Dh960Report.enReportResult.NotConnected;
                            report.ErrorDescription = "Bmm server not connected to LVC";
                            logClient_.Log(enLogLevel.LOG_ERR, "Read", report.ErrorDescription, false, 0);
                            break;
                    }
                    return false;
                }
                // Polls every 500 ms, with no upper bound, for as long as the proxy reports
                // WaitingTbReply. SendRawMessages caps the same wait at 20 polls.
                do
                {
                    System.Threading.Thread.Sleep(500);
                    err = bmmProxy_.GetReply(out replyId, out replyData);
                } while(bmmProxy_.Status == BmmProxy.enStatus.WaitingTbReply);

                // Parsing starts at hex offset 2, skipping the first reply byte, and advances by
                // ByteLen * 2 per item in request order. For items of 2 and 4 bytes, the first
                // takes characters 2 to 5 and the second 6 to 13, so replyData needs at least 14
                // characters.
                ObvoFen.Common.RawData reply = new RawData();
                int dataIndex = 2; 
                // Holds the last GetReply code until the closing switch below or a failure path
                // overwrites it.
                report.DhErrCode = err;
                foreach (Dh960WorkOrderItem woItem in chunk)
                {
                    Dh960ReportItem reportItem = report.AddItem();
                    reportItem.TableId = woItem.TableId;
                    reportItem.RowId = woItem.RowId;

                    // Whether an item succeeded is decided by the proxy's LastTbResult, not by the
                    // code GetReply returned.
                    switch (bmmProxy_.LastTbResult)
                    {
                        case BmmProxy.enTbResult.Ack:
                            // A reply too short for this item fails the whole order as Nack with
                            // EC_NACK_OTHER and stores the full reply in the item. The received
                            // count assumes the same one-byte prefix: a 10-character reply gives
                            // (10 - 2) / 2 = 4 bytes.
                            if (dataIndex + (woItem.ByteLen * 2) <= replyData.Length)
                            {
                                reply.HexString = replyData.Substring(dataIndex, woItem.ByteLen * 2);
                                reportItem.Result = Dh960Report.enReportResult.Ok;
                                reportItem.RawData.HexString = reply.HexString;
                                logClient_.Log(enLogLevel.LOG_INF, "Read", "Reply = " + reply.HexString, false, 0);
                            }
                            else
                            {
                                reply.HexString = replyData;
                                reportItem.Result = Dh960Report.enReportResult.InvalidData;
                                reportItem.RawData.HexString = reply.HexString;
                                report.ErrorDescription = "Operation type: Read\n";
                                report.ErrorDescription += "Target: "
                                    + string.Format("Table 0x{0:X2}, Row 0x{1:X2}", woItem.TableId, woItem.RowId) + "\n";
                                report.ErrorDescription += "Received bytes: " + ((replyData.Length - 2) / 2).ToString() + "\n";
                                report.ErrorDescription += "Expected bytes: " + woItem.ByteLen.ToString();
                                report.OverallResult = Dh960Report.enReportResult.Nack;
                                report.DhErrCode = enErrCode.EC_NACK_OTHER;
                                logClient_.Log(enLogLevel.LOG_ERR, "Read", "Nack", false, 0);
                                return false;
                            }
                            dataIndex += woItem.ByteLen * 2;
                            break;

                        // Nack, Timeout and any other result stop the order at the first item of
                        // the chunk, so later items and chunks get no report entry.
                        case BmmProxy.enTbResult.Nack:
                            reportItem.Result = report.OverallResult = Dh960Report.enReportResult.Nack;
                            report.ErrorDescription = "Nack";
                            logClient_.Log(enLogLevel.LOG_ERR, "Read", "Nack", false, 0);
                            return false;

                        case BmmProxy.enTbResult.Timeout:
                            reportItem.Result = report.OverallResult = Dh960Report.enReportResult.Timeout;
                            report.ErrorDescription = "Timeout";
                            logClient_.Log(enLogLevel.LOG_ERR, "Read", "Timeout", false, 0);
                            return false;

                        default:
                            reportItem.Result = Dh960Report.enReportResult.Error;
                            report.ErrorDescription = "Generic Error";
                            logClient_.Log(enLogLevel.LOG_ERR, "Read", "Generic Error", false, 0);
                            return false;

                    }

                    // Progress is sent only when WorkOrderItemProcessed has a subscriber.
                    // NotifyItemCompletion sits inside the same check, so without a subscriber the
                    // order gets no per-item notification. Indices start at 0 and keep counting
                    // across chunks.
                    if (OnWorkOrderItemProcessed != null)
                    {
                        OnWorkOrderItemProcessed(this, new WorkOrderItemArgs()
                            {
                                TotalCount = itemsCount,
                                Index = itemIndex,
                                ReportItem = reportItem
                            });
                        wo.NotifyItemCompletion(itemIndex, itemsCount, reportItem);
                    }

                    itemIndex++;
                }
                // For a chunk whose items were all taken as Ack, this records Ok and EC_ACK_OK. An
                // empty chunk skips the item loop, so its result comes straight from LastTbResult.
                // A non-Ack result there is stored but does not stop the loop or change the true
                // return.
                switch (bmmProxy_.LastTbResult)
                {
                    case BmmProxy.enTbResult.Ack:
                        report.OverallResult = Dh960Report.enReportResult.Ok;
                        report.DhErrCode = enErrCode.EC_ACK_OK;
                        break;
                    case BmmProxy.enTbResult.Nack:
                        report.OverallResult = Dh960Report.enReportResult.Nack;
                        report.DhErrCode = enErrCode.EC_ACK_NACK;
                        break;
                    case BmmProxy.enTbResult.Timeout:
                        report.OverallResult = Dh960Report.enReportResult.Timeout;
                        report.DhErrCode = enErrCode.EC_ACK_TIMEOUT;
                        break;
                    default:
                        report.OverallResult = Dh960Report.enReportResult.Timeout;
                        report.DhErrCode = enErrCode.EC_ACK_TIMEOUT;
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes rows one chunk at a time, like Read, but each row id is followed by that row's
        /// data. Success is judged from the GetReply code instead of LastTbResult, and a successful
        /// run returns true without setting DhErrCode.
        /// </summary>
        private bool Write(Dh960WorkOrder wo, out Dh960Report report)
        {
            ArrayList requestList = new ArrayList();
            int itemsCount, tableId;
            // Progress indices start at 1 here, unlike Read and SendRawMessages, and advance only
            // while a WorkOrderItemProcessed subscriber exists.
            int itemIndex = 1;
            report = new Dh960Report(wo);
            report.OverallResult = Dh960Report.enReportResult.Ok;

            string messageId = String.Format("{0:X2}", (byte)Dh960CommandDictionary.enOpCodes.WRITETAB_REQ_AUTH_110);
            string messageData;
            string replyId;
            string replyData;

            if (!SplitWorkOrder(wo, out requestList, out tableId, out itemsCount))
            {
                return false;
            }

            enErrCode wError;
            foreach (ArrayList chunk in requestList)
            {
                // Example: table 0x20, with row 0x03 carrying AABB and row 0x04 carrying 01, gives
                // "2003AABB0401".
                messageData = String.Format("{0:X2}", tableId);
                foreach (Dh960WorkOrderItem item in chunk)
                {
                    messageData += String.Format("{0:X2}", item.RowId) + item.RawData.HexString;
                }

                logClient_.Log(enLogLevel.LOG_INF, "Write", "Request [" + wo.TargetAddress.HexString + "] -> Id=" + messageId + "; Data=" + messageData, false, 0);
                wError = bmmProxy_.SendMessage(wo.TargetAddress, messageId, messageData);
                if (wError != enErrCode.Pending)
                {
                    switch (wError)
                    {
                        case enErrCode.Timeout:
                            report.OverallResult = Dh960Report.enReportResult.Error;
                            report.ErrorDescription = "Bmm server not found";
                            logClient_.Log(enLogLevel.LOG_ERR, "Write", report.ErrorDescription, false, 0);
                            break;
                        case enErrCode.ArgumentError:
                            report.OverallResult = Dh960Report.enReportResult.InvalidData;
                            report.ErrorDescription = "No meter selected";
                            logClient_.Log(enLogLevel.LOG_ERR, "Write", report.ErrorDescription, false, 0);
                            break;
                        default:
                            report.OverallResult = Dh960Report.enReportResult.NotConnected;
                            report.ErrorDescription = "Bmm server not connected to LVC";
                            logClient_.Log(enLogLevel.LOG_ERR, "Write", report.ErrorDescription, false, 0);
                            break;
                    }
                    return false;
                }
                // Same unbounded 500 ms poll as Read. The last GetReply code decides the outcome
                // for every item in the chunk.
                do
                {
                    System.Threading.Thread.Sleep(500);
                    wError = bmmProxy_.GetReply(out replyId, out replyData);
                } while (bmmProxy_.Status == BmmProxy.enStatus.WaitingTbReply);

                ObvoFen.Common.RawData reply = new RawData();
                foreach (Dh960WorkOrderItem woItem in chunk)
                {
                    Dh960ReportItem reportItem = report.AddItem();
                    reportItem.TableId = woItem.TableId;
                    reportItem.RowId = woItem.RowId;

                    // One reply code covers the whole chunk. Ok counts
                    // as success for every item in it.
                    if (wError == enErrCode.Ok)
                    {
                        logClient_.Log(enLogLevel.LOG_SUC, "Write", "Ack", false, 0);
                        reportItem.Result = Dh960Report.enReportResult.Ok;
                        if (OnWorkOrderItemProcessed != null)
                        {
                            OnWorkOrderItemProcessed(this, new WorkOrderItemArgs()
                            {
                                TotalCount = itemsCount,
                                Index = itemIndex,
                                ReportItem = reportItem
                            });
                            wo.NotifyItemCompletion(itemIndex, itemsCount, reportItem);
                            itemIndex++;
                        }
                    }
                    else
                    {
                        // The first item of a failing chunk takes the error and the method returns
                        // at once, so the remaining items and chunks are neither sent nor
                        // reported. Codes with no case are described by their enum name.
                        switch (wError)
                        {
                            case enErrCode.Timeout:
                                reportItem.Result = report.OverallResult = Dh960Report.enReportResult.Timeout;
                                report.ErrorDescription = "Timeout";
                                break;
                            case enErrCode.Nack:
                                reportItem.Result = report.OverallResult = Dh960Report.enReportResult.Nack;
                                report.ErrorDescription = "Nack";
                                break;
                            default:
                                reportItem.Result = Dh960Report.enReportResult.Error;
                                report.OverallResult = Dh960Report.enReportResult.Error;
                                report.ErrorDescription = Enum.GetName(typeof(enErrCode), wError);
                                break;
                        }
                        logClient_.Log(enLogLevel.LOG_SUC, "Write", report.ErrorDescription, false, 0);
                        report.DhErrCode = wError;
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Sends one command whose data is the single byte of the order's only item. No reply is
        /// polled for: Pending from SendMessage is taken as success on its own.
        /// </summary>
        private bool Reset(Dh960WorkOrder wo, out Dh960Report report)
        {
            report = new Dh960Report(wo);
            report.OverallResult = Dh960Report.enReportResult.Ok;
            string messageId = Dh960CommandDictionary.OpCodeToHex(Dh960CommandDictionary.enOpCodes.COMMAND_REQ_AUTH_118);
            string messageData;

            // Any item count other than one fails with InvalidItem before anything is sent.
            if (wo.ItemList.Count != 1)
            {
                report.OverallResult = Dh960Report.enReportResult.InvalidItem;
                return false;
            }

            Dh960WorkOrderItem item = wo.ItemList[0];
            // A data length other than one byte also fails before sending, but the report keeps
            // OverallResult Ok and no description; only the worker's WorkOrderFailed event marks
            // it as failed.
            if (item.RawData.ByteLen != 1)
            {
                return false;
            }

            messageData = item.RawData.HexString;
            logClient_.Log(enLogLevel.LOG_INF, "Reset", "Request [" + wo.TargetAddress.HexString + "] -> Id=76; Data=" + messageData, false, 0);
            enErrCode wError = bmmProxy_.SendMessage(wo.TargetAddress, messageId, messageData);

            ObvoFen.Common.RawData reply = new RawData();

            // Every code other than Pending is recorded as Nack, yet the method still returns
            // true and the worker raises WorkOrderComplete. The failure shows only in
            // OverallResult and DhErrCode.
            switch (wError)
            {
                case enErrCode.EC_ACK_NACK:
                    report.OverallResult = Dh960Report.enReportResult.Nack;
                    report.DhErrCode = wError;
                    break;
                case enErrCode.Pending:
                    break;
                default:
                    report.OverallResult = Dh960Report.enReportResult.Nack;
                    report.DhErrCode = wError;
                    break;
            }
            return true;
        }

        /// <summary>
        /// Sends each RawMessage of a Dh960RawWorkOrder in list order, waits up to 10 s for each
        /// reply and adds one report item per message. It stops at the first refused send, or at
        /// the first reply code other than Ok, EC_ACK_AMR_READ or EC_ACK_AMR_WRITE.
        /// </summary>
        private bool SendRawMessages(Dh960WorkOrder wo, out Dh960Report report)
        {
            string replyId="";
            string replyData="";
            // Because of this starting value, an empty MessageList ends with DhErrCode
            // EC_ACK_AMR_WRITE, OverallResult Ok and a true return.
            enErrCode err = enErrCode.EC_ACK_AMR_WRITE;
            ArrayList requestList = new ArrayList();
            int itemIndex = 0;
            Dh960RawWorkOrder rawWo = wo as Dh960RawWorkOrder;
            report = new Dh960Report(wo);

            // An order of any other class fails before OverallResult is set, so the report carries
            // whatever value Dh960Report starts with.
            if (rawWo == null)
            {
                return false;
            }
            report.OverallResult = Dh960Report.enReportResult.Ok;

            foreach (RawMessage msg in rawWo.MessageList)
            {
                logClient_.Log(enLogLevel.LOG_INF, "SendRawmessage", "Request [" + wo.TargetAddress.HexString + "] -> " +
                    string.Format("{0:X02}", msg.MessageId) + " " + msg.MessageData,
                    false, 0);
                // The message id is formatted as at least two upper-case hex digits; MessageData
                // is passed on as given.
                err = bmmProxy_.SendMessage(wo.TargetAddress, string.Format("{0:X02}", msg.MessageId), msg.MessageData);
                // A refused send ends the order without adding a report item for this message.
                if (err != enErrCode.Pending)
                {
                    switch (err)
                    {
                        case enErrCode.Timeout:
                            report.OverallResult = Dh960Report.enReportResult.Error;
                            report.ErrorDescription = "Bmm server not found";
                            break;
                        case enErrCode.ArgumentError:
                            report.OverallResult = Dh960Report.enReportResult.InvalidData;
                            report.ErrorDescription = "No meter selected";
                            break;
                        default:
                            report.OverallResult = Dh960Report.enReportResult.NotConnected;
                            report.ErrorDescription = "Bmm server not connected to LVC";
                            break;
                    }
                    logClient_.Log(enLogLevel.LOG_INF, "SendRawmessage", report.ErrorDescription,
                        false, 0);
                    return false;
                }
                // Waits at most 20 x 500 ms = 10 s. If the proxy is still WaitingTbReply after that,
                // err is just the last GetReply result.
                for (int i = 0; i < 20; i++)
                {
                    System.Threading.Thread.Sleep(500);
                    err = bmmProxy_.GetReply(out replyId, out replyData);
                    if (bmmProxy_.Status != BmmProxy.enStatus.WaitingTbReply) break;
                }

                Dh960ReportItem reportItem = report.AddItem();
                // Several codes share each item result. Codes with no case become Error and are
                // logged as Generic Error, while the listed Error codes are not logged.
                switch (err)
                {
                    case enErrCode.Ok:
                    case enErrCode.EC_ACK_AMR_READ:
                    case enErrCode.EC_ACK_AMR_WRITE:
                        logClient_.Log(enLogLevel.LOG_INF, "SendRawmessage", "Reply <- " +
                            replyId + replyData, false, 0);
                        // Reply id and data are joined into the item's RawData only when replyData
                        // is non-empty; otherwise the item keeps the RawData it was created with.
                        if (replyData != null && replyData.Length > 0)
                        {
                            reportItem.RawData = new RawData(replyId + replyData);
                        }
                        reportItem.Result = Dh960Report.enReportResult.Ok;
                        break;

                    case enErrCode.EC_LOGICAL_ADDRESS_NOT_CONNECTED:
                    case enErrCode.EC_PORT_NOT_CONNECTED:
                        reportItem.Result = Dh960Report.enReportResult.NotConnected;
                        logClient_.Log(enLogLevel.LOG_INF, "SendRawmessage", "Not Connected",
                            false, 0);
                        break;

                    case enErrCode.EC_PORT_NOT_FOUND:
                    case enErrCode.EC_OTHER_ERR:
                    case enErrCode.EC_NACK_OTHER:
                    case enErrCode.EC_LOGICAL_ADDRESS_NOT_FOUND:
                        reportItem.Result = Dh960Report.enReportResult.Error;
                        break;

                    case enErrCode.Nack:
                        reportItem.Result = Dh960Report.enReportResult.Nack;
                        logClient_.Log(enLogLevel.LOG_INF, "SendRawmessage", "Nack : " + bmmProxy_.LastTbResultInfo,
                            false, 0);
                        break;

                    case enErrCode.EC_USER_METER_NOT_SELECTED:
                        reportItem.Result = Dh960Report.enReportResult.InvalidItem;
                        logClient_.Log(enLogLevel.LOG_INF, "SendRawmessage", "InvalidItem",
                            false, 0);
                        break;

                    case enErrCode.Timeout:
                        reportItem.Result = Dh960Report.enReportResult.Timeout;
                        logClient_.Log(enLogLevel.LOG_INF, "SendRawmessage", "Timeout",
                            false, 0);
                        break;

                    default:
                        reportItem.Result = Dh960Report.enReportResult.Error;
                        logClient_.Log(enLogLevel.LOG_INF, "SendRawmessage", "Generic Error",
                            false, 0);
                        break;
                }
                if (OnWorkOrderItemProcessed != null)
                {
                    OnWorkOrderItemProcessed(this, new WorkOrderItemArgs()
                    {
                        TotalCount = rawWo.MessageList.Count,
                        Index = itemIndex,
                        ReportItem = reportItem
                    });
                    wo.NotifyItemCompletion(itemIndex, rawWo.MessageList.Count, reportItem);
                    itemIndex++;
                }
                // Any code outside the three accepted ones ends the order and overwrites
                // OverallResult with Nack, even when the item itself shows NotConnected, Timeout
                // or InvalidItem.
                if (err != enErrCode.EC_ACK_AMR_WRITE &&
                    err != enErrCode.EC_ACK_AMR_READ &&
                    err != enErrCode.Ok)
                {
                    report.OverallResult = Dh960Report.enReportResult.Nack;
                    report.DhErrCode = err;
                    return false;
                }
            }
            report.DhErrCode = err;
            return true;
        }

        /// <summary>
        /// Groups the order's items into chunks, each an ArrayList of items, so that Read and Write
        /// can send one request per chunk. Items not readable for a Read, or not writable for a
        /// Write, are skipped and left out of filteredItemsCount. It returns true on every path
        /// that does not throw; a None or unlisted type throws instead.
        /// </summary>
        private bool SplitWorkOrder
        (
            Dh960WorkOrder wo,
            out ArrayList requestList,
            out int tableId,
            out int filteredItemsCount
        )
        {
            // Running size counters, starting at 0x11 for writes and 1 for reads, that are checked
            // against maxMessageLen_.
            int writeMessageLen = 0x11;
            int readMessageLen = 1;
            tableId = 0;
            filteredItemsCount = 0;
            requestList = new ArrayList();
            // The list starts with one empty chunk. With no accepted items, tableId stays 0, and
            // Read and Write still send one request carrying only "00".
            requestList.Add(new ArrayList());    // subword order 1

            if (Dh960WorkOrder.enType.None == wo.Type)
            {
                throw new Exception("SplitWordOrder Work Order Type not specified");
            }

            foreach (Dh960WorkOrderItem item in wo.ItemList)
            {
                bool notCompatible = false;
                bool mustSplit = true;

                switch (wo.Type)
                {
                    case Dh960WorkOrder.enType.Read:
                        if (item.IsReadable)
                        {                           
                            // Each accepted item is added to its counter here and again after it
                            // is placed, unless a split reset the counter in between. With limit
                            // 64 and 10-byte readable items the counter goes 21, 41, 61; the
                            // fourth item tests 71 > 64 and opens a new chunk, where the counter
                            // restarts at 1 and ends at 11, so three such items fit per chunk.
                            mustSplit = (readMessageLen + item.ByteLen) > maxMessageLen_;
                            readMessageLen += item.ByteLen;
                        }
                        else
                        {
                            notCompatible = true;
                        }
                        break;

                    case Dh960WorkOrder.enType.Write:
                        if (item.IsWritable)
                        {
                            // Each written item adds ByteLen + 1 for its row id byte. With limit
                            // 64 and 5-byte items the counter reaches 29, 41, 53 and 65 after four
                            // items; the fifth tests 71 > 64 and opens a new chunk.
                            mustSplit = (writeMessageLen + item.ByteLen + 1) > maxMessageLen_;
                            writeMessageLen += item.ByteLen + 1;
                        }
                        else
                        {
                            notCompatible = true;
                        }
                        break;

                    default:
                        throw new Exception("SplitWordOrder Invalid Work Order Type");
                }

                if (!notCompatible)
                {
                    // A split opens a new chunk even when the current one is empty. A first item
                    // of 64 bytes or more in a Read therefore leaves the first chunk empty, and
                    // that empty chunk is still sent with only the table id.
                    if (mustSplit)
                    {                       
                        requestList.Add(new ArrayList());
                        readMessageLen = 1;
                        writeMessageLen = 0x11;
                    }
                    ((ArrayList)requestList[requestList.Count - 1]).Add(item);
                    writeMessageLen += item.ByteLen + 1;
                    readMessageLen += item.ByteLen;
                    // Overwritten by each accepted item, so tableId ends as the TableId of the
                    // last one.
                    tableId = item.TableId;
                    filteredItemsCount++;
                }
            }
            return true;
        }
        #endregion

        #region public members + properties

        public int MaxMessageLen 
        {
            get { return maxMessageLen_; } 
            set { maxMessageLen_ = value; }
        }
        protected LOGGERATLLib.ILogManager logManager_;
        protected LOGGERATLLib.ILogClient logClient_;
        protected string serialNumber_;
        protected ObvoFen.BmmProxyLib.BmmProxy bmmProxy_;
        /// <summary>
        /// Must be set before orders are processed. With no proxy, ConnectionIsActive returns false
        /// and the worker fails every queued order as not connected.
        /// </summary>
        public ObvoFen.BmmProxyLib.BmmProxy BmmProxy
        {
            get { return bmmProxy_; }
            set { bmmProxy_ = value; }
        }

        /// <summary>
        /// This getter has side effects. Every read raises StatusChanged, and when the proxy is
        /// neither Connected nor WaitingTbReply it tries to reconnect the socket. The worker reads it
        /// once per wake, so a reconnect is attempted each time work is queued.
        /// </summary>
        protected bool ConnectionIsActive
        {
            get
            {
                if (bmmProxy_ == null)
                {
                    UpdateStatus(enAdapterStatus.Disconnected);
                    return false;
                }

                if (bmmProxy_.Status == BmmProxy.enStatus.Connected ||
                    bmmProxy_.Status == BmmProxy.enStatus.WaitingTbReply)
                {
                    UpdateStatus(enAdapterStatus.Connected);
                    return true;
                }
                // This is the only place the socket is reconnected. Its result decides whether
                // queued orders are processed or all failed.
                if (bmmProxy_.SocketClient.Connect())
                {
                    UpdateStatus(enAdapterStatus.Connected);
                    return true;
                }
                else
                {
                    UpdateStatus(enAdapterStatus.Disconnected);
                    return false;
                }
            }
        }

        /// <summary>
        /// Ignores its arguments and returns true without touching the proxy, the status or the
        /// worker.
        /// </summary>
        public bool Connect(string accessKey, enConnectionSpeed startSpeed,
            enConnectionSpeed sessionSpeed)
        {
            return true;
        }

        /// <summary>
        /// automatonManager_ is cleared both by the worker as it exits and by StopAutomatonManager.
        /// In this class status_ is written only through UpdateStatus.
        /// </summary>
        protected Thread automatonManager_;
        protected bool connectAtStartup_;
        protected enAdapterStatus status_;

        /// <summary>
        /// Worker loop run on a background thread, with the adapter passed in as obj. Each pass
        /// waits for abort or for queued orders. On abort it marks the adapter disconnected and
        /// exits. Otherwise it either fails every queued order when there is no connection, or
        /// takes one order and runs it.
        /// </summary>
        private static void AutomatonManager(object obj)
        {
            Dh960BmmAdapter adapter = (Dh960BmmAdapter)obj;
            Dh960WorkOrder wo = null;
            Dh960Report report = null;

            try
            {
                Trace.WriteLine(DateTime.Now.ToLogTimeFormat() +
                    " ******* AutomatonManager started");
                while (true)
                {
                    // WaitAny reports the lowest signalled index, so abort wins even while orders
                    // are queued. Those orders stay in woList_ with no report.
                    int whereSignaled = WaitHandle.WaitAny(
                        new WaitHandle[] { adapter.woProcessAbort_, adapter.woQueuedEvent_ });

                    // process abort event
                    if (whereSignaled == 0)
                    {
                        Trace.WriteLine(DateTime.Now.ToLogTimeFormat() +
                            " ******* AutomatonManager closing thread ...");
                        adapter.InternalDisconnect();
                        adapter.UpdateStatus(enAdapterStatus.Disconnected);
                        adapter.automatonManager_ = null;
                        return;
                    }

                    // new work orders available
                    if (!adapter.ConnectionIsActive)
                    {
                        // With no connection, every queued order in all priorities completes as
                        // NotConnected with EC_LOGICAL_ADDRESS_NOT_CONNECTED. NotifyCompletion
                        // runs before WorkOrderFailed, which receives wo.Report rather than the
                        // local report. Handlers run inside the lock, so PostWorkOrder on other
                        // threads waits until all orders are failed.
                        lock (adapter.woList_)
                        {
                            foreach (Queue<Dh960WorkOrder> q in adapter.woList_.Values)
                            {
                                while (q.Count > 0)
                                {
                                    wo = q.Dequeue();
                                    report = new Dh960Report(wo);
                                    report.OverallResult = Dh960Report.enReportResult.NotConnected;
                                    report.DhErrCode = enErrCode.EC_LOGICAL_ADDRESS_NOT_CONNECTED;
                                    Trace.WriteLine(DateTime.Now.ToLogTimeFormat() +
                                                    " ******* WorkOrderProcessor " +
                                                    Enum.GetName(typeof(Dh960Report.enReportResult), report.OverallResult));
                                    wo.NotifyCompletion(report);
                                    if (adapter.OnWorkOrderFailed != null)
                                    {
                                        adapter.OnWorkOrderFailed(adapter, wo.Report);
                                    }
                                }
                            }
                            // Reset while the lock is held and the queues are empty, so no order
                            // posted in the meantime is missed.
                            adapter.woQueuedEvent_.Reset();
                        }
                    }
                    else
                    {

                        Trace.WriteLine(DateTime.Now.ToLogTimeFormat() +
                                    " ******* AutomatonManager wo queued detect");
                        lock (adapter.woList_)
                        {
                            wo = null;
                            // SortedList enumerates its keys in ascending order, so the order
                            // taken is the oldest one in the queue with the smallest enPriority
                            // value.
                            foreach (Queue<Dh960WorkOrder> q in adapter.woList_.Values)
                            {
                                if (q.Count != 0)
                                {
                                    wo = q.Dequeue();
                                    Trace.WriteLine(DateTime.Now.ToLogTimeFormat() +
                                        " ******* AutomatonManager wo in progress ...");
                                    break;
                                }
                            }
                            // The event stays set while orders remain, so WaitAny returns at once
                            // and the next order is taken on the following pass. The abort check
                            // runs between orders.
                            if (adapter.WaitingWorkOrdersCount == 0)
                            { adapter.woQueuedEvent_.Reset(); }

                        }
                        bool wo_result = true;
                        if (wo != null)
                        {
                            // Only 6-byte target addresses are processed. Any other length fails
                            // with InvalidData without reaching the proxy, setting InProgress or
                            // raising WorkOrderBegin, and here WorkOrderFailed fires before
                            // NotifyCompletion.
                            if (wo.TargetAddress.ByteLen != 6)
                            {
                                adapter.logClient_.Log(enLogLevel.LOG_ERR, "SendRawMessage", "Invalid TargetAbsoluteAddress", false, 0);
                                report = new Dh960Report(wo);
                                report.OverallResult = Dh960Report.enReportResult.InvalidData;
                                report.ErrorDescription = "Invalid TargetAbsolute Address " + wo.TargetAddress.HexString;

                                if (adapter.OnWorkOrderFailed != null)
                                {
                                    adapter.OnWorkOrderFailed(adapter, report);
                                }

                                wo.NotifyCompletion(report);
                                continue;
                            }

                            wo.Status = Dh960WorkOrder.enStatus.InProgress;

                            if (adapter.OnWorkOrderBegin != null)
                            {
                                // Passes null as the event arguments, so handlers are not told
                                // which order started.
                                adapter.OnWorkOrderBegin(adapter, null);
                            }

                            // A type served by none of the cases below fails with a Nack report of
                            // its own, not the previous order's.
                            report = new Dh960Report(wo) { OverallResult = Dh960Report.enReportResult.Nack };
                            switch (wo.Type)
                            {
                                case Dh960WorkOrder.enType.None:
                                    wo_result = false;
                                    break;
                                case Dh960WorkOrder.enType.Read:
                                    wo_result = adapter.Read(wo, out report);
                                    break;
                                case Dh960WorkOrder.enType.Write:
                                    wo_result = adapter.Write(wo, out report);
                                    break;
                                case Dh960WorkOrder.enType.Reset:
                                    wo_result = adapter.Reset(wo, out report);
                                    break;
                                case ObvoFen.Dh960Protocol.Dh960WorkOrder.enType.RawMessageList:
                                    wo_result = adapter.SendRawMessages(wo, out report);
                                    break;
                                default:
                                    wo_result = false;
                                    break;
                            }

                            // The handler's boolean alone chooses the event. A report whose
                            // OverallResult is not Ok can still arrive through WorkOrderComplete,
                            // as Reset's Nack path shows.
                            if (wo_result)
                            {
                                if (adapter.OnWorkOrderComplete != null)
                                {
                                    adapter.OnWorkOrderComplete(adapter, report);
                                }
                            }
                            else
                            {
                                if (adapter.OnWorkOrderFailed != null)
                                {
                                    adapter.OnWorkOrderFailed(adapter, report);
                                }
                            }

                            Trace.WriteLine(DateTime.Now.ToLogTimeFormat() +
                                            " ******* WorkOrderProcessor " +
                                            Enum.GetName(typeof(Dh960Report.enReportResult), report.OverallResult));
                            // Called after the completion or failure event, so those handlers have
                            // run before the order is notified.
                            wo.NotifyCompletion(report);
                        }
                    }
                }
            }
            catch (ThreadAbortException e)
            {
                // Only ThreadAbortException is caught here. Any other exception from a handler or
                // the proxy escapes this method, ending the thread without failing the remaining
                // orders or clearing automatonManager_.
                Trace.WriteLine(DateTime.Now.ToLogTimeFormat() +
                                " ******* WorkOrderProcessor aborted " + e.Message);
                adapter.automatonManager_ = null;
            }
        }

        /// <summary>
        /// Starts a new worker only when none is alive, so repeated Connect or PostWorkOrder calls
        /// share one thread. connectAtStartup_ is still overwritten on each call.
        /// </summary>
        private void StartAutomatonManager(bool connectAtStartup)
        {
            connectAtStartup_ = connectAtStartup;
            if (automatonManager_ == null || !automatonManager_.IsAlive)
            {
                // A previous Stop leaves the abort event set, and WaitAny would end the new worker
                // at once, so the event must be reset before the thread starts.
                woProcessAbort_.Reset();
                automatonManager_ = new Thread(new ParameterizedThreadStart(AutomatonManager));
                // As a background thread, the worker does not keep the process alive on shutdown.
                automatonManager_.IsBackground = true;
                automatonManager_.Start(this);
            }
        }

        public void StopAutomatonManager()
        {
            // The worker sees the abort only between orders, so Join can block for as long as a
            // running order keeps polling the proxy.
            if (automatonManager_ != null && automatonManager_.IsAlive)
            {
                woProcessAbort_.Set();
                automatonManager_?.Join(); // the worker clears the field as it ends
                automatonManager_ = null;
            }
        }

        private void InternalDisconnect()
        {
            // Only updates the status and raises StatusChanged; no proxy or socket call is made.
            UpdateStatus(enAdapterStatus.Disconnected);            
        }

        /// <summary>
        /// One FIFO queue per priority, keyed by enPriority. The list also serves as the lock
        /// guarding all the queues.
        /// </summary>
        private SortedList<Dh960WorkOrder.enPriority, Queue<Dh960WorkOrder>> woList_ =
            new SortedList<Dh960WorkOrder.enPriority, Queue<Dh960WorkOrder>>();

        protected ManualResetEvent woQueuedEvent_ = new ManualResetEvent(false);    // new work order available, initially no work order available
        /// <summary>
        /// Set by StopAutomatonManager and reset by StartAutomatonManager; it is index 0 in the
        /// worker's WaitAny, so it is checked before queued orders.
        /// </summary>
        protected ManualResetEvent woProcessAbort_ = new ManualResetEvent(false);
        protected List<ManualResetEvent> postConnectionEvents_ = new List<ManualResetEvent>();

        private void UpdateStatus(enAdapterStatus newStatus)
        {
            // status_ is written even when nobody is subscribed, and the event fires on every
            // call, including repeats of the same status.
            status_ = newStatus;

            if (OnStatusChanged != null)
            {
                // The same list object is cleared and passed in every notification, so anything a
                // handler added to it is gone at the next status change.
                postConnectionEvents_.Clear();

                OnStatusChanged(this, new Dh960AdapterStatusInfo(postConnectionEvents_)
                {
                    Status = this.status_
                });
            }
        }

        private int WaitingWorkOrdersCount
        {
            get
            {
                // Sums the lengths of all queues under woList_. The worker calls this while it
                // already holds that lock, which works because Monitor locks are re-entrant on the
                // same thread.
                int totalCount = 0;
                lock (woList_)
                {
                    foreach (var item in woList_.Values)
                    {
                        totalCount += item.Count;
                    }
                }
                return totalCount;
            }
        }
        #endregion
    }
}
