/*
 * Adapts Dh960 work orders to an ST7581 power-line modem. Callers queue orders by priority, and
 * one background thread runs them one at a time, then reports each outcome through the order's
 * completion methods and the adapter's events. Read and write orders are cut into messages no
 * longer than MaxMessageLen, while reset, raw, download and broadcast orders compose their own
 * messages. Every message goes through SendMessage, which fetches keys for secured levels, posts
 * the frame, waits for the modem's MAC acknowledgement and then for the meter's indication, and
 * maps the result onto the repeater chain and target. The modem's receive callbacks hand replies
 * over through lastPlcReply_ and three wait handles that all sends share.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Globalization;

using ZVEIOBJECTSLIBLib;
using LOGGERATLLib;
using METERTABLE_Lib;
using ObvoFen.Common;
using ObvoFen.Logger;
using ObvoFen.Dh960Protocol;
using ObvoFen.Dh960Automation;
using ObvoFen.MeterProxyLib;

namespace ObvoFen.ST7581ProxyLib
{
  public class Dh960ST7581Adapter : IDh960Adapter
  {
    /// <summary>
    /// Upper bound on sends per download packet in SendPacket; the loop there stops earlier at the
    /// first acknowledged send.
    /// </summary>
    private const int MAX_METER_RETRIES = 5;

    /// <summary>
    /// Largest length, in bytes, that SplitWorkOrder lets one read or write message reach before it
    /// opens a new part; MaxMessageLen reads and writes it.
    /// </summary>
    protected int maxMessageLen_ = 74;
    protected St7581Modem modem_; //modem with st7581 modem
    /// <summary>
    /// Last indication or corrupted frame that the modem handlers stored while a reply was awaited;
    /// SendMessage clears it before each post and afterwards reads either its data or its CRP node.
    /// </summary>
    protected ModemMessage lastPlcReply_;
    /// <summary>
    /// Copied into each finished order's CommResults.LastResult and into NotConnected reports; in
    /// this class only the private Connect and the LastError setter change it.
    /// </summary>
    protected enErrCode lastError_ = enErrCode.ERR_NONE;
    protected int QUERY_ACA_TIMEOUT = 5000;
    /// <summary>
    /// True from the modem's MAC acknowledgement until the reply wait ends; while it is false the
    /// receive handlers drop indications and corrupted frames as unexpected.
    /// </summary>
    protected bool waitingForMeterReply_;
    protected ILogManager logManager_;
    protected ILogClient logClient_;
    //work orders

    SortedList<Dh960WorkOrder.enPriority, Queue<Dh960WorkOrder>> woList_ = new SortedList<Dh960WorkOrder.enPriority, Queue<Dh960WorkOrder>>();

    /// <summary>
    /// List handed to StatusChanged subscribers inside Dh960AdapterStatusInfo; it is emptied before
    /// each notification, so it only holds handles added during the latest one.
    /// </summary>
    protected List<ManualResetEvent> postConnectionEvents_ = new List<ManualResetEvent>();

    /// <summary>
    /// Fills woList_ with one empty queue per enPriority value, so PostWorkOrder and reposting can
    /// index it by any priority without a missing key. The SortedList keeps the queues in ascending
    /// order of the enum value, which is the order in which the automaton scans them.
    /// </summary>
    public Dh960ST7581Adapter()
    {
      foreach(Dh960WorkOrder.enPriority priority in Enum.GetValues(typeof(Dh960WorkOrder.enPriority)))
      {
        woList_.Add(priority, new Queue<Dh960WorkOrder>());
      }
      LogServiceManager.Instance[this].ClassName = "Dh960ST7581Adapter";
    }

    #region events

    protected event EventHandler<Dh960AdapterStatusInfo> OnStatusChanged;
    protected event EventHandler OnHeartBeatRequest;
    protected event EventHandler OnWorkOrderBegin;
    protected event EventHandler<WorkOrderItemArgs> OnWorkOrderItemProcessed;
    protected event EventHandler<Dh960Report> OnWorkOrderComplete;
    protected event EventHandler<Dh960Report> OnWorkOrderFailed;

    #endregion

    #region events ready to use

    /// <summary>
    /// Manual-reset signal that work is queued. PostWorkOrder and reposting set it, and the
    /// automaton resets it under the woList_ lock once every queue is empty, so a post made in
    /// between cannot be lost.
    /// </summary>
    protected ManualResetEvent woQueuedEvent_ = new ManualResetEvent(false);
    /// <summary>
    /// Set by StopAutomatonManager to make the automaton disconnect and return;
    /// StartAutomatonManager resets it before starting a new thread.
    /// </summary>
    protected ManualResetEvent woProcessAbort_ = new ManualResetEvent(false);
    protected ManualResetEvent initCompleteEvent_ = new ManualResetEvent(false);
    /// <summary>
    /// Auto-reset signals fed by the modem callbacks: the MAC acknowledgement of a posted frame, a
    /// good indication, and a corrupted frame while a reply is awaited. SendMessage resets all
    /// three before posting so that stale signals from an earlier exchange are not taken as
    /// answers.
    /// </summary>
    protected AutoResetEvent messagePostedOverPlc_ = new AutoResetEvent(false);
    protected AutoResetEvent plcGoodReplyReceived_ = new AutoResetEvent(false);
    protected AutoResetEvent plcBadReplyReceived_ = new AutoResetEvent(false);

    #endregion

    #region communication automaton (run in separated thread)

    /// <summary>
    /// true if automaton is started and running
    /// </summary>
    public bool CommunicationAutomatonIsActive
    {
      // A thread that has ended, through the abort path or Thread.Abort, counts as inactive, so
      // the next post or connect starts a fresh one.
      get { return automatonManager_ != null && automatonManager_.IsAlive; }
    }

    /// <summary>
    /// Counter passed with every posted frame. It is incremented before each secured post,
    /// overwritten from a meter's synchronization reply and set back to 0 by ResetDeviceInfo.
    /// </summary>
    protected ulong lmon_ = 0;
    /// <summary>
    /// Set while a message is resent after a synchronization reply, so a second synchronization
    /// reply during that resend ends with LmonSynchFail instead of resending again.
    /// </summary>
    protected bool synchronizingLmon_;
    /// <summary>
    /// When true, the automaton skips its wait once and scans the queues at once; the thread clears
    /// it after that single use.
    /// </summary>
    protected bool connectAtStartup_;

    /// <summary>
    /// Worker thread running AutomatonManager; null until the first start and again after
    /// StopAutomatonManager.
    /// </summary>
    protected Thread automatonManager_;
    
    protected Dh960WorkOrder lastWorkOrder_;
    /// <summary>
    /// Changed only through UpdateStatus, which raises StatusChanged on each real change.
    /// </summary>
    private enAdapterStatus status_ = enAdapterStatus.Disconnected;

    /// <summary>
    /// manages the modem depending on the work orders
    /// </summary>
    /// <param name="obj"></param>
    private static void AutomatonManager(object obj)
    {
      // Thread body of the automaton. Each pass waits for an abort or a queued order, takes one
      // order, checks the connection, runs the matching handler with retries, completes the order,
      // raises the completion events and may requeue a failed order. It ends only on the abort
      // signal or a thread abort, and disconnects the modem in both cases.
      Dh960ST7581Adapter adapter = (Dh960ST7581Adapter)obj;
      Dh960WorkOrder currentWo = null;
      Dh960Report currentReport = null;
      try
      {
        Trace.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " ******* AutomatonManager started");
        while (true)
        {
          int index;
          //some classes should connect in constructor (e.g. DownloadManager) 
          if (adapter.connectAtStartup_)
          {
            // Consuming the flag here limits the skip to a single pass per StartAutomatonManager
            // call; later passes block in the wait below.
            adapter.connectAtStartup_ = false;
          }
          else
          {
            //waits for abort signal or work order queued
            index = WaitHandle.WaitAny(new WaitHandle[] { adapter.woProcessAbort_, adapter.woQueuedEvent_ });
            //if woProcessAbort_ disconnect
            if (index == 0)
            {
              // Abort path: report Disconnecting, close the modem, report Disconnected and end the
              // thread; orders still queued stay in woList_.
              Console.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " ******* AutomatonManager closing thread ...");
              adapter.UpdateStatus(enAdapterStatus.Disconnecting);
              adapter.modem_.Disconnect();
              adapter.UpdateStatus(enAdapterStatus.Disconnected);
              return;
            }
          }

          Console.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " ******* AutomatonManager wo queued detect");
          
          //returns the wo with the highest priority (null otherwise)
          lock (adapter.woList_)
          { 
            // Queues are scanned in ascending key order, and only the head of the first non-empty
            // queue is taken, so an order under a later key waits until every earlier queue is
            // empty. The signal is reset inside the same lock only when nothing remains, so a
            // remaining order triggers the next pass straight away.
            currentWo = null;
            foreach (Queue<Dh960WorkOrder> q in adapter.woList_.Values)
            {
              if (q.Count > 0)
              {
                currentWo = q.Dequeue();
                Console.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " ******* AutomatonManager wo in progress ...");
                break;
              }
            }
            if (adapter.WaitingWorkOrdersCount == 0)
            {
              adapter.woQueuedEvent_.Reset();
            }
          }

          if (currentWo != null)
          {

            //work order valid?
            if (currentWo.Type != Dh960WorkOrder.enType.Disconnect && !adapter.ConnectionIsActive)
            {
              // Reading ConnectionIsActive calls modem_.Connect and updates the status each time.
              // When it fails for any order but a Disconnect, the taken order is completed as
              // Failed and every queued order of every priority is drained. Each drained order
              // gets a NotConnected report with one item per work-order item, the last error and
              // the status text, and OnWorkOrderFailed is raised for it before the loop returns to
              // waiting.
              lock (adapter.woList_)
              {
                currentWo.Status = Dh960WorkOrder.enStatus.Failed;
                currentWo.NotifyCompletion();
                foreach (Queue<Dh960WorkOrder> q in adapter.woList_.Values)
                {
                  while (q.Count > 0)
                  {
                    currentWo = q.Dequeue();
                    currentWo.Report.OverallResult = Dh960Report.enReportResult.NotConnected;
                    currentWo.Report.DhErrCode = adapter.lastError_;
                    currentWo.Report.ErrorDescription = EnumHelper.AdapterStatus2String(adapter.status_);
                    //initializes the report item list with failures
                    foreach (Dh960WorkOrderItem item in currentWo.ItemList)
                    {
                      // Each requested item gets a report item stamped with the current time and a
                      // RawData sized to the item's byte length, so consumers see the whole item
                      // list although nothing was sent.
                      Dh960ReportItem repItem = new Dh960ReportItem();
                      repItem.TableId = item.TableId;
                      repItem.RowId = item.RowId;
                      repItem.StartTime = repItem.EndTime = DateTime.Now;
                      repItem.Result = Dh960Report.enReportResult.NotConnected;
                      repItem.RawData = new RawData(item.ByteLen);
                      currentWo.Report.ItemList.Add(repItem);
                    }
                    Trace.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " ******* WorkOrderProcessor " + Enum.GetName(typeof(Dh960Report.enReportResult), currentWo.Report.OverallResult));
                    currentWo.Status = Dh960WorkOrder.enStatus.Failed;
                    currentWo.NotifyCompletion();
                    if (adapter.OnWorkOrderFailed != null)
                    {
                      adapter.OnWorkOrderFailed(adapter, currentWo.Report);
                    }
                  }
                }
                // All queues were drained above, so the signal is cleared before the next wait.
                adapter.woQueuedEvent_.Reset();
                continue;
              }
            }

            bool success = true;

            if (currentWo != null)
            {
              // The start time and InProgress status are set, and OnWorkOrderBegin raised, once
              // per pass through the automaton, before any retry of the handler.
              currentWo.Status = Dh960WorkOrder.enStatus.InProgress;
              currentWo.StartTime = DateTime.Now;

              if (adapter.OnWorkOrderBegin != null)
              {
                adapter.OnWorkOrderBegin(adapter, null);
              }

              int iAttempts = 0;
              // An order of no type, or of a type this adapter does not run, fails with a report of
              // its own.
              currentReport = new Dh960Report(currentWo);

              // The handler runs once, and again while it fails, retry is enabled and iAttempts is
              // at most MaxRetryCount. With MaxRetryCount 2, a handler that keeps failing runs
              // three times and TotalRetryCount grows by 2. Each run builds a new report through
              // its out parameter, so only the last attempt's report is kept.
              do
              {
                //always call process work order, even after retries
                //onWorkOrderItemProcessed will be called multiple times but onWorkOrderComplete
                //and onWorkOrderFailed should only once.

                switch (currentWo.Type)
                {
                  case Dh960WorkOrder.enType.None:
                    success = false;
                    break;
                  case Dh960WorkOrder.enType.Read:
                    success = adapter.Read(currentWo, out currentReport);
                    break;
                  case Dh960WorkOrder.enType.Write:
                    success = adapter.Write(currentWo, out currentReport);
                    break;
                  case Dh960WorkOrder.enType.Reset:
                    success = adapter.Reset(currentWo, out currentReport);
                    break;
                  case Dh960WorkOrder.enType.RawMessageList:
                    success = adapter.SendRawMessages(currentWo, out currentReport);
                    break;
                  case Dh960WorkOrder.enType.Download:
                    success = adapter.Download(currentWo, out currentReport);
                    break;
                  case Dh960WorkOrder.enType.NetworkDownload:
                    success = adapter.NetworkDownload(currentWo, out currentReport);
                    break;
                  case Dh960WorkOrder.enType.Disconnect:
                    success = adapter.Disconnect(currentWo, out currentReport);
                    break;
                  default:
                    success = false;
                    break;
                }
                //update the number of attempts
                iAttempts++;
              } while (!success && iAttempts <= currentWo.CommSettings.MaxRetryCount && currentWo.CommSettings.EnableRetryOnFail);

              // The recorded result is the adapter-wide lastError_, not a value returned by the
              // handler.
              currentWo.CommResults.LastResult = adapter.lastError_;
              if (currentWo.CommSettings.EnableRetryOnFail)
              {
                currentWo.CommResults.TotalRetryCount += iAttempts - 1;
              }

              currentWo.EndTime = DateTime.Now;
              Trace.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " ******* WorkOrderProcessor " + Enum.GetName(typeof(Dh960Report.enReportResult), currentReport.OverallResult));

              // The order is completed with the final report before OnWorkOrderComplete or
              // OnWorkOrderFailed fires, so both see the same report object.
              currentWo.NotifyCompletion(currentReport);
              if (success)
              {
                if (adapter.OnWorkOrderComplete != null)
                {
                  adapter.OnWorkOrderComplete(adapter, currentReport);
                }
              }
              else
              {
                if (adapter.OnWorkOrderFailed != null)
                {
                  adapter.OnWorkOrderFailed(adapter, currentReport);
                }
                // A failed order goes back to the end of its own priority queue while RepostCount
                // is below MaxRepostCount; with MaxRepostCount 2 it passes through the automaton
                // up to three times, each pass with its own retries. Download reads RepostCount to
                // resume from the last acknowledged packet.
                if (currentWo.CommSettings.EnableRepostOnFail)
                {
                  if (currentWo.CommResults.RepostCount < currentWo.CommSettings.MaxRepostCount)
                  {
                    lock (adapter.woList_)
                    {
                      Console.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " reposting wo " + currentWo.Tag);
                      adapter.woList_[currentWo.Priority].Enqueue(currentWo);
                      currentWo.CommResults.RepostCount++;
                      adapter.woQueuedEvent_.Set();
                    }
                  }
                }
              }
            }
          }
        }
      }
      catch (ThreadAbortException)
      {
        // A thread abort still disconnects the modem through the Modem property; the status is not
        // updated on this path.
        Trace.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " ******* WorkOrderProcessor aborted");
        adapter.Modem.Disconnect();
      }
    }

    private void StartAutomatonManager(bool connectAtStartup)
    {
      // The flag is written even when the thread is already running, so a running loop skips its
      // next wait instead.
      connectAtStartup_ = connectAtStartup;
      if (!CommunicationAutomatonIsActive)
      {
        // Reset before starting so that an abort signal left by an earlier StopAutomatonManager
        // does not end the new thread at its first wait.
        woProcessAbort_.Reset();
        automatonManager_ = new Thread(new ParameterizedThreadStart(AutomatonManager));
        automatonManager_.IsBackground = true; //thread will die if main thread dies!
        automatonManager_.Start(this);
      }
    }

    private void StopAutomatonManager()
    {
      if (automatonManager_ != null && automatonManager_.IsAlive)
      {
        // Signals the loop and blocks until it has disconnected the modem and returned; a loop
        // busy with an order only sees the signal at its next wait, where the abort handle wins
        // because WaitAny reports the lowest signalled index.
        woProcessAbort_.Set();
        automatonManager_.Join();
        automatonManager_ = null;
      }
    }

    private void UpdateStatus(enAdapterStatus newStatus)
    {
      // Subscribers are notified only on a real change and only when any are attached; the events
      // list is emptied first so they can fill it for the new status.
      if (status_ != newStatus)
      {
        status_ = newStatus;
        if (OnStatusChanged != null)
        {
          postConnectionEvents_.Clear();
          OnStatusChanged(this, new Dh960AdapterStatusInfo(postConnectionEvents_) { Status = status_ });
        }
      }
    }

    private int WaitingWorkOrdersCount
    {
      get
      {
        // The lock is reentrant, so the automaton can read this count while it already holds
        // woList_.
        int wos = 0;
        lock (woList_)
        {
          foreach (Queue<Dh960WorkOrder> q in woList_.Values)
          {
            wos += q.Count;
          }
        }
        return wos;
      }
    }
    #endregion

    #region private work order processing functions

    /// <summary>
    /// Network command - timeout depends on wo
    /// </summary>
    /// <param name="wo"></param>
    /// <param name="requestId"></param>
    /// <param name="requestData"></param>
    /// <param name="replyId"></param>
    /// <param name="replyData"></param>
    /// <returns></returns>
    private NetworkActivityResult SendMessage(Dh960WorkOrder wo, string requestId, string requestData, out string replyId, out string replyData)
    {
      // Retrying overload. The timeout from CalculateTimeout serves every attempt, and sending
      // stops at the first Ack from the target node, when retry is off, or after MaxRetryCount
      // sends. Every attempt, the first included, adds one to TotalRetryCount when retry is
      // enabled, and a MaxRetryCount of 0 or 1 still sends once. Read, Write and Reset use this
      // overload; the overloads taking a security level send once.
      int timeout = CalculateTimeout(wo);
      int i = 0;

      NetworkActivityResult result;
      do
      {
        result = SendMessage(wo, requestId, requestData, out replyId, out replyData, timeout);
        i++;
        if (wo.CommSettings.EnableRetryOnFail)
        {
          wo.CommResults.TotalRetryCount++;
        }
      }
      while (result.TargetNodeResult != NetworkActivityResult.enNetworkErrCode.Ack && wo.CommSettings.EnableRetryOnFail && i < wo.CommSettings.MaxRetryCount);

      return result;
    }

    private static int CalculateTimeout(Dh960WorkOrder wo)
    {
      // Reply wait in milliseconds: 500 plus 2 × 500 gives 1500, and each repeater adds 350, so a
      // chain of three repeaters gives 1500 + 1050 = 2550. A null or empty chain keeps 1500.
      int timeout = 500;
      timeout += 2 * 500;

      if (wo.RepeaterChain != null && wo.RepeaterChain.Count > 0)
      {
        timeout += wo.RepeaterChain.Count * 350;
      }
      return timeout;
    }

    /// <summary>
    /// Network command - timeout passed as argument
    /// </summary>
    /// <param name="wo"></param>
    /// <param name="requestId"></param>
    /// <param name="requestData"></param>
    /// <param name="replyId"></param>
    /// <param name="replyData"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    private NetworkActivityResult SendMessage(Dh960WorkOrder wo, string requestId, string requestData, out string replyId, out string replyData, int timeout)
    {
      // Uses the order's overall security level.
      return SendMessage(wo, wo.OverallSecurityLevel, requestId, requestData, out replyId, out replyData, timeout);
    }
    /// <summary>
    /// Network command - timeout depends on wo
    /// </summary>
    /// <param name="wo"></param>
    /// <param name="requestId"></param>
    /// <param name="requestData"></param>
    /// <param name="replyId"></param>
    /// <param name="replyData"></param>
    /// <returns></returns>
    private NetworkActivityResult SendMessage(Dh960WorkOrder wo, 
      GenericMeterProxy.enSecurityLevel securityLevel, 
      string requestId, string requestData,
      out string replyId, out string replyData)
    {
      // Single-send overload with an explicit level; raw messages and download packets call it so
      // their level can differ from the order's.
      return SendMessage(wo, securityLevel, requestId, requestData, out replyId, out replyData, CalculateTimeout(wo));
    }

    /// <summary>
    /// Network command - timeout passed as argument
    /// </summary>
    /// <param name="wo"></param>
    /// <param name="requestId"></param>
    /// <param name="requestData"></param>
    /// <param name="replyId"></param>
    /// <param name="replyData"></param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    private NetworkActivityResult SendMessage(
      Dh960WorkOrder wo,
      GenericMeterProxy.enSecurityLevel securityLevel,
      string requestId, string requestData, out string replyId, out string replyData, int timeout)
    {
      // Core single exchange. Without usable keys it returns BadParamError for every node before
      // anything is posted. Otherwise it clears the reply state, advances lmon_ for secured
      // levels, posts through the modem, waits 250 ms for the MAC acknowledgement and then up to
      // timeout for a good or corrupted indication, and maps the outcome onto the repeater chain
      // and target. A good reply is split into a one-byte id and data, and a synchronization reply
      // reloads lmon_ and resends once.
      bool success;
      St7581Modem.enModemErrCode stErrCode;

      //before send a message, query for keys
      string readKey = "";
      string writeKey = "";

      replyId = "";
      replyData = "";

      //check if keys are correct before
      if (KeyDataBase == null && securityLevel != GenericMeterProxy.enSecurityLevel.None)
      {
        // A secured level without a key database fails as an authentication parameter error; lmon_
        // is not advanced and no frame is posted.
        NetworkActivityResult networkActivityResult = new NetworkActivityResult() { Type = NetworkActivityResult.enType.BadParamError, TypeDetail = NetworkActivityResult.enTypeDetail.BadParamError_Authentication };
        networkActivityResult.AddNodeResult(wo.RepeaterChain, NetworkActivityResult.enNetworkErrCode.BadParamError);
        networkActivityResult.SetTargetNodeResult(wo.TargetAddress, NetworkActivityResult.enNetworkErrCode.BadParamError);
        return networkActivityResult;
      }

      if (securityLevel != GenericMeterProxy.enSecurityLevel.None)
      {
        LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelDebug, "SendMessage", "querying key database ...");
        // Keys are looked up by the target's hex address; a miss gives the same BadParamError
        // result as a missing database.
        success = KeyDataBase.GetKeys(wo.TargetAddress.HexString, out readKey, out writeKey);
        if (!success)
        {
          LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelError, "SendMessage", "keys not found ...");

          NetworkActivityResult networkActivityResult = new NetworkActivityResult() { Type = NetworkActivityResult.enType.BadParamError, TypeDetail = NetworkActivityResult.enTypeDetail.BadParamError_Authentication };
          networkActivityResult.AddNodeResult(wo.RepeaterChain, NetworkActivityResult.enNetworkErrCode.BadParamError);
          networkActivityResult.SetTargetNodeResult(wo.TargetAddress, NetworkActivityResult.enNetworkErrCode.BadParamError);
          return networkActivityResult;
        }
        LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelDebug, "SendMessage", "keys found ...");
      }
      // Clearing the stored reply and the three signals before posting keeps a late answer from an
      // earlier exchange from being read as this one's.
      lastPlcReply_ = null;
      plcGoodReplyReceived_.Reset();
      messagePostedOverPlc_.Reset();
      plcBadReplyReceived_.Reset();


      if (securityLevel != GenericMeterProxy.enSecurityLevel.None)
      {
        // Incremented before posting, so after ResetDeviceInfo the first secured frame carries 1.
        // Unsecured frames leave it unchanged but still pass the current value to PostMessage.
        lmon_++;
        LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelInfo, "SendMessage", string.Format("new lmon is {0:X08}", lmon_));
      }

      //send
      stErrCode = St7581Modem.enModemErrCode.Ack;
      // For secured levels the sixteen hex zeros, eight bytes, from GetFakeDateBytes are appended
      // to the request data; unsecured frames get nothing appended.
      stErrCode = modem_.PostMessage(
        wo.TargetAddress,
        wo.RepeaterChain,
        securityLevel,
        lmon_,
        readKey,
        writeKey,
        requestId, requestData + GetFakeDateBytes(securityLevel), timeout);


      // A refused post counts as a media error on every node; MediaResult is Nack only when the
      // modem returned Nack, and Timeout for any other code.
      if (stErrCode != St7581Modem.enModemErrCode.Ack)
      {
        LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelError, "SendMessage", string.Format("Error sending message to modem ({0:s})", Enum.GetName(typeof(St7581Modem.enModemErrCode), stErrCode)));

        NetworkActivityResult networkActivityResult = new NetworkActivityResult() { Type = NetworkActivityResult.enType.MediaError, MediaResult = stErrCode == St7581Modem.enModemErrCode.Nack ? NetworkActivityResult.enNetworkErrCode.Nack : NetworkActivityResult.enNetworkErrCode.Timeout };
        networkActivityResult.AddNodeResult(wo.RepeaterChain, NetworkActivityResult.enNetworkErrCode.MediaError);
        networkActivityResult.SetTargetNodeResult(wo.TargetAddress, NetworkActivityResult.enNetworkErrCode.MediaError);

        return networkActivityResult;
      }

      // Waits up to 250 ms for the modem's MacData_Ack. At this point stErrCode is Ack, so the
      // MediaResult expression below yields Timeout.
      success = messagePostedOverPlc_.WaitOne(250);//timeout of ack from plc
      if (!success)
      {
        LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelError, "SendMessage", string.Format("Message posted to plc not received", stErrCode));
        NetworkActivityResult networkActivityResult = new NetworkActivityResult() { Type = NetworkActivityResult.enType.MediaError, MediaResult = stErrCode == St7581Modem.enModemErrCode.Nack ? NetworkActivityResult.enNetworkErrCode.Nack : NetworkActivityResult.enNetworkErrCode.Timeout };
        networkActivityResult.AddNodeResult(wo.RepeaterChain, NetworkActivityResult.enNetworkErrCode.MediaError);
        networkActivityResult.SetTargetNodeResult(wo.TargetAddress, NetworkActivityResult.enNetworkErrCode.MediaError);

        return networkActivityResult;
      }
      // Set only after the modem has confirmed the post, so the handlers accept indications from
      // here on; it is cleared as soon as the reply wait ends.
      waitingForMeterReply_ = true;
      LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelDebug, "SendMessage", "Message posted over plc");

      NetworkActivityResult result = new NetworkActivityResult();
      // WaitAny reports the lowest signalled index, so when a corrupted frame and a good
      // indication are both signalled, the corrupted frame wins; a timeout lands in the default
      // case.
      int index = WaitHandle.WaitAny(new WaitHandle[] { plcBadReplyReceived_, plcGoodReplyReceived_ }, timeout);
      waitingForMeterReply_ = false;

      switch (index)
      {
        //bad reply
        case 0:
          // Corrupted reply: the stored frame's CRP node names the last node that relayed. Every
          // repeater up to and including it is marked Ack, the next one Timeout, and later ones
          // and the target RepeaterError. With chain A, B, C and CRP node B: A Ack, B Ack, C
          // Timeout, target RepeaterError. If no repeater matches, all are Ack and the target gets
          // no entry. Errors while walking the chain are logged and the partial result is
          // returned.
          try
          {
            LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelError, "SendMessage", "Timeout (CRP)");

            replyId = "";
            replyData = "";

            //iterate through list of repeaters
            if (wo.RepeaterChain != null)
            {
              for (int i = 0; i <= (wo.RepeaterChain.Count()) - 1; i++)
              {
                if (wo.RepeaterChain.ElementAt(i).HexString != lastPlcReply_.CrpLastNode.HexString)
                {//repeater is responsive (CRP shows a different repeater)
                  result.AddNodeResult(wo.RepeaterChain.ElementAt(i), NetworkActivityResult.enNetworkErrCode.Ack);
                }
                else
                {//repeater is responsive..
                  result.AddNodeResult(wo.RepeaterChain.ElementAt(i), NetworkActivityResult.enNetworkErrCode.Ack);
                  //get next repeater
                  if (i + 1 < wo.RepeaterChain.Count())
                  {
                    //next repeater is target of timeout, all previous ones ok (but not terminal) and all subsequent ones wait...
                    result.AddNodeResult(wo.RepeaterChain.ElementAt(i + 1), NetworkActivityResult.enNetworkErrCode.Timeout);
                    //add rest...
                    for (int j = (i + 2); j < wo.RepeaterChain.Count; j++)
                    {
                      result.AddNodeResult(wo.RepeaterChain.ElementAt(j), NetworkActivityResult.enNetworkErrCode.RepeaterError);
                    }
                    result.SetTargetNodeResult(wo.TargetAddress, NetworkActivityResult.enNetworkErrCode.RepeaterError);
                    break;//breaks addresses cycle
                  }
                }
              }//for i
            }

            // When the CRP node is the last repeater, the target itself is the silent node and is
            // given Timeout.
            if (wo.RepeaterChain != null && wo.RepeaterChain.Count > 0 && wo.RepeaterChain.Last().HexString == lastPlcReply_.CrpLastNode.HexString)
            {
              //last node responsive (target of the timeout, but not terminal)
              result.AddNodeResult(wo.TargetAddress, NetworkActivityResult.enNetworkErrCode.Timeout);
            }
          }
          catch (Exception ex)
          {
            LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelError, "SendMessage", "Exception while updating statistics (CRP)");
            LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelError, "SendMessage", "Exception: " + ex.Message);
            LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelError, "SendMessage", "Stack Trace: " + ex.StackTrace);
          }
          return result;
        //good reply
        case 1:
          LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelInfo, "SendMessage", "Reply received");
          break;
        default: //timeout
          // No answer at all within the timeout: the first repeater gets Timeout and the rest plus
          // the target get RepeaterError; without repeaters the target alone gets Timeout.
          try
          {
            //add first repeater with timeout
            if (wo.RepeaterChain != null && wo.RepeaterChain.Count() > 0)
            {
              result.AddNodeResult(wo.RepeaterChain[0], NetworkActivityResult.enNetworkErrCode.Timeout);
              //add rest with repeater error
              for (int i = 1; i < wo.RepeaterChain.Count; i++)
              {
                result.AddNodeResult(wo.RepeaterChain[i], NetworkActivityResult.enNetworkErrCode.RepeaterError);
              }
              result.SetTargetNodeResult(wo.TargetAddress, NetworkActivityResult.enNetworkErrCode.RepeaterError);
              LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelError, "SendMessage", "Timeout (Repeater)");
            }
            else
            { //add error to target
              result.SetTargetNodeResult(wo.TargetAddress, NetworkActivityResult.enNetworkErrCode.Timeout);
              LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelError, "SendMessage", "Timeout (Target)");
            }
          }
          catch (Exception ex)
          {
            LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelError, "SendMessage", "Exception while updating statistics (Timeout)");
            LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelError, "SendMessage", "Exception: " + ex.Message);
            LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelError, "SendMessage", "Stack Trace: " + ex.StackTrace);
          }
          return result;
      }


      //epurate id
      Console.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " reply received from plc");
      // The reply id is the first byte of the indication's data, which starts behind the
      // repeater chain, and the payload is the rest of it.
      replyId = this.lastPlcReply_.Data.HexString.Substring(0, 2);
      replyData = this.lastPlcReply_.Data.HexString.Substring(2);
      //check if it's a synchronization frame (id=F5)
      if (replyId == "F5" && replyData.Substring(0, 2) == "0A")
      {
        // A reply with id F5 whose data begins with 0A is treated as a synchronization frame
        // rather than the authentication Nack handled below. The rest of its data is
        // byte-reversed, and the first 16 hex characters of the result, eight bytes, become the
        // new lmon_.
        string lmonData = replyData.Substring(2);
        if (synchronizingLmon_)
        {
          synchronizingLmon_ = false;
          NetworkActivityResult networkActivityRes = new NetworkActivityResult() { Type = NetworkActivityResult.enType.TargetError, TypeDetail = NetworkActivityResult.enTypeDetail.TargetError_LmonSynchFail };
          return networkActivityRes;
        }
        else
        {
          // First synchronization frame: lmon_ is replaced and the whole message is sent again
          // through the retrying overload at the order's overall security level, which advances
          // lmon_ by one before posting. A second synchronization frame during that resend finds
          // the flag set and ends with TargetError and LmonSynchFail; the flag is cleared on both
          // paths.
          synchronizingLmon_ = true;
          lmonData = RawData.Reverse(new RawData(lmonData)).HexString.Substring(0, 16) ; 
          lmon_ = ulong.Parse(lmonData, NumberStyles.HexNumber);
          LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelInfo, "SendMessage", string.Format("Synchronizing lmon. received {0:X08}", lmon_));
          NetworkActivityResult networkActivityRes = SendMessage(wo, requestId, requestData, out replyId, out replyData);
          synchronizingLmon_ = false;
          return networkActivityRes;
        }
      }
      else
      {
        // Any answer means every repeater relayed, so all are marked Ack. The first reply byte
        // then decides the target: 0xFF gives Nack, 0xF5 gives TargetError with AuthenticationFail
        // on the result but Nack on the target node, and 0xFD, 0xF3 or any other id give Ack with
        // an Ok type.
        RawData idRaw = new RawData(replyId);
        if (wo.RepeaterChain != null)
        {
          foreach (RawData repeater in wo.RepeaterChain)
          {
            result.AddNodeResult(repeater, NetworkActivityResult.enNetworkErrCode.Ack);
          }
        }
        string replySuffix;
        enLogLevel logLevel;
        switch (idRaw[0])
        {
          case 0xff:
            result.Type = NetworkActivityResult.enType.TargetError;
            result.SetTargetNodeResult(wo.TargetAddress, NetworkActivityResult.enNetworkErrCode.Nack);
            replySuffix = " (Nack)";
            logLevel = enLogLevel.enLogLevelWarning;
            break;
          case 0xf5:
            result.Type = NetworkActivityResult.enType.TargetError;
            result.TypeDetail = NetworkActivityResult.enTypeDetail.TargetError_AuthenticationFail;
            result.SetTargetNodeResult(wo.TargetAddress, NetworkActivityResult.enNetworkErrCode.Nack);
            replySuffix = " (Auth Nack)";
            logLevel = enLogLevel.enLogLevelWarning;
            break;
          case 0xfd:
            result.Type = NetworkActivityResult.enType.Ok;
            result.SetTargetNodeResult(wo.TargetAddress, NetworkActivityResult.enNetworkErrCode.Ack);
            replySuffix = " (Ack)";
            logLevel = enLogLevel.enLogLevelInfo;
            break;
          case 0xf3:
            result.Type = NetworkActivityResult.enType.Ok;
            result.SetTargetNodeResult(wo.TargetAddress, NetworkActivityResult.enNetworkErrCode.Ack);
            replySuffix = " (Auth Ack)";
            logLevel = enLogLevel.enLogLevelInfo;
            break;
          default:
            result.Type = NetworkActivityResult.enType.Ok; 
            result.SetTargetNodeResult(wo.TargetAddress, NetworkActivityResult.enNetworkErrCode.Ack);
            replySuffix = "";
            logLevel = enLogLevel.enLogLevelInfo;
            break;
        }
        //if authenticated remove the trailing 16 hex characters
        if(securityLevel!=GenericMeterProxy.enSecurityLevel.None && replyData.Length>16)
        {
          // Removes as many characters as GetFakeDateBytes adds; a secured reply of 16 characters
          // or fewer is left whole.
          replyData=replyData.Substring(0, replyData.Length-16);
        }
        LogServiceManager.Instance[this].Log(logLevel, "SendMessage", "Reply id=" + replyId + " data=" + replyData + replySuffix);
        return result;
      }
    }

    /// <summary>
    /// network command sending messages that don't require a reply e.g. broadcasting NETWORK DOWNLOADS 
    /// </summary>
    private NetworkActivityResult SendMessageNoReply(Dh960WorkOrder wo, GenericMeterProxy.enSecurityLevel securityLevel, string requestId, string requestData, int timeout)
    {
      // Same key checks, lmon_ handling and post as SendMessage, but with a 300 ms wait for the
      // MAC acknowledgement and no wait for a meter reply. Success means the modem confirmed the
      // frame, reported as MediaResult Ack with an Ok type and no node results.
      bool success;
      St7581Modem.enModemErrCode stErrCode;

      //before send a message, query for keys
      string readKey = "";
      string writeKey = "";

      //check if keys are correct before
      if (KeyDataBase == null && securityLevel != GenericMeterProxy.enSecurityLevel.None)
      {
        NetworkActivityResult networkActivityResult = new NetworkActivityResult() { Type = NetworkActivityResult.enType.BadParamError, TypeDetail = NetworkActivityResult.enTypeDetail.BadParamError_Authentication };
        networkActivityResult.AddNodeResult(wo.RepeaterChain, NetworkActivityResult.enNetworkErrCode.BadParamError);
        networkActivityResult.SetTargetNodeResult(wo.TargetAddress, NetworkActivityResult.enNetworkErrCode.BadParamError);
        return networkActivityResult;
      }

      if (securityLevel != GenericMeterProxy.enSecurityLevel.None)
      {
        LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelDebug, "SendMessage", "querying key database ...");
        success = KeyDataBase.GetKeys(wo.TargetAddress.HexString, out readKey, out writeKey);
        if (!success)
        {
          LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelError, "SendMessage", "keys not found ...");

          NetworkActivityResult networkActivityResult = new NetworkActivityResult() { Type = NetworkActivityResult.enType.BadParamError, TypeDetail = NetworkActivityResult.enTypeDetail.BadParamError_Authentication };
          networkActivityResult.AddNodeResult(wo.RepeaterChain, NetworkActivityResult.enNetworkErrCode.BadParamError);
          networkActivityResult.SetTargetNodeResult(wo.TargetAddress, NetworkActivityResult.enNetworkErrCode.BadParamError);
          return networkActivityResult;
        }
        LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelDebug, "SendMessage", "keys found ...");
      }
      lastPlcReply_ = null;
      plcGoodReplyReceived_.Reset();
      messagePostedOverPlc_.Reset();
      plcBadReplyReceived_.Reset();


      if (securityLevel != GenericMeterProxy.enSecurityLevel.None)
      {
        lmon_++;
        LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelInfo, "SendMessage", string.Format("new lmon is {0:X08}", lmon_));
      }

      //send
      stErrCode = St7581Modem.enModemErrCode.Ack;
      stErrCode = modem_.PostMessage(
        wo.TargetAddress,
        wo.RepeaterChain,
        securityLevel,
        lmon_,
        readKey,
        writeKey,
        requestId, requestData + GetFakeDateBytes(securityLevel), timeout);


      if (stErrCode != St7581Modem.enModemErrCode.Ack)
      {
        LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelError, "SendMessage", string.Format("Error sending message to modem ({0:s})", Enum.GetName(typeof(St7581Modem.enModemErrCode), stErrCode)));

        NetworkActivityResult networkActivityResult = new NetworkActivityResult() { Type = NetworkActivityResult.enType.MediaError, MediaResult = stErrCode == St7581Modem.enModemErrCode.Nack ? NetworkActivityResult.enNetworkErrCode.Nack : NetworkActivityResult.enNetworkErrCode.Timeout };
        networkActivityResult.AddNodeResult(wo.RepeaterChain, NetworkActivityResult.enNetworkErrCode.MediaError);
        networkActivityResult.SetTargetNodeResult(wo.TargetAddress, NetworkActivityResult.enNetworkErrCode.MediaError);

        return networkActivityResult;
      }

      success = messagePostedOverPlc_.WaitOne(300);//timeout of ack from plc
      if (!success)
      {
        LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelError, "SendMessage", string.Format("Message posted to plc not received", stErrCode));
        NetworkActivityResult networkActivityResult = new NetworkActivityResult() { Type = NetworkActivityResult.enType.MediaError, MediaResult = stErrCode == St7581Modem.enModemErrCode.Nack ? NetworkActivityResult.enNetworkErrCode.Nack : NetworkActivityResult.enNetworkErrCode.Timeout };
        networkActivityResult.AddNodeResult(wo.RepeaterChain, NetworkActivityResult.enNetworkErrCode.MediaError);
        networkActivityResult.SetTargetNodeResult(wo.TargetAddress, NetworkActivityResult.enNetworkErrCode.MediaError);

        return networkActivityResult;
      }
      waitingForMeterReply_ = true;
      LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelDebug, "SendMessage", "Message posted over plc");

      return new NetworkActivityResult() { MediaResult = NetworkActivityResult.enNetworkErrCode.Ack, Type = NetworkActivityResult.enType.Ok };
    }

    /// <summary>
    /// Returns sixteen hex zeros for any secured level and an empty string otherwise; SendMessage
    /// and SendMessageNoReply append it to the request data.
    /// </summary>
    string GetFakeDateBytes(GenericMeterProxy.enSecurityLevel securityLevel)
    {
      if (securityLevel == GenericMeterProxy.enSecurityLevel.None)
      {
        //no security at all
        return "";
      }
      else
      {
        return "0000000000000000";
      }
    }

    /// <summary>
    /// Builds a label from the request id and level: "(AUTH)", "(ENC)", "(AUTH + ENC)", or an empty
    /// string when neither applies. Authentication comes from the command dictionary's view of the
    /// request id, encryption from the level.
    /// </summary>
    private static string GetSecurityTag(GenericMeterProxy.enSecurityLevel securityLevel, string requestId)
    {
      string tag, auth = "", enc = "";
      if (Dh960CommandDictionary.IsAuthenticated(requestId))
      {
        auth = "AUTH";

      }
      if (securityLevel == GenericMeterProxy.enSecurityLevel.Encryption || securityLevel == GenericMeterProxy.enSecurityLevel.AuthenticationAndEncryption)
      {
        enc = "ENC";
      }
      if (auth != "" && enc != "")
      {
        tag = auth + " + " + enc;
      }
      else
      {
        tag = auth + enc;
      }
      if (tag == "")
      {
        return tag;
      }
      else
      {
        return "(" + tag + ")";
      }

    }
    #endregion

    #region Work orders

    /// <summary>
    /// Cuts the readable items of a read order, or the writable items of a write order, into parts,
    /// each an ArrayList of items, opening a new part when the next item would take the running
    /// length over maxMessageLen_. Read lengths restart at 0 for multi-table and 1 for single-table
    /// orders, write lengths at 2 + 15 = 17 with one byte added per item beyond its length. Items
    /// that cannot be read or written are left out, and tableIds and filteredItemsCount cover only
    /// the kept items. Any other order type throws.
    /// </summary>
    private bool SplitWorkOrder(Dh960WorkOrder wo, out ArrayList requestList, out List<int> tableIds, out int filteredItemsCount)
    {
      //header 
      int writeLen = 2 + 15;
      int readLen;
      if (wo.IsMultiTable)
      {
        readLen = 0;
      }
      else
      {
        readLen = 1;
      }
      tableIds = new List<int>();
      filteredItemsCount = 0;

      requestList = new ArrayList();
      requestList.Add(new ArrayList());
      if (wo.Type == Dh960WorkOrder.enType.None)
      {
        throw new Exception("SplitWordOrder Work Order Type not specified");
      }
      foreach (Dh960WorkOrderItem item in wo.ItemList)
      {
        bool skip = false;
        bool split = true;
        switch (wo.Type)
        {
          case Dh960WorkOrder.enType.Read:
            if (item.IsReadable)
            {
              split = (readLen + item.ByteLen) > maxMessageLen_;
              readLen += item.ByteLen;
            }
            else
            {
              skip = true;
            }
            break;
          case Dh960WorkOrder.enType.Write:
            if (item.IsWritable)
            {
              split = (writeLen + item.ByteLen + 1) > maxMessageLen_;
              writeLen += item.ByteLen + 1;
            }
            else
            {
              skip = true;
            }
            break;
          default:
            throw new Exception("SplitWordOrder Invalid Work Order Type");
        }

        if (!skip)
        {
          if (split)
          {
            requestList.Add(new ArrayList());
            if (wo.IsMultiTable)
            {
              readLen = 0;
            }
            else
            {
              readLen = 1;
            }
            writeLen = 2 + 15;
          }
          ((ArrayList)requestList[requestList.Count - 1]).Add(item);
          writeLen += item.ByteLen + 1;
          readLen += item.ByteLen;
          // tableIds gets one entry per kept item, in order; single-table reads and writes only
          // use its first entry.
          tableIds.Add(item.TableId);
          filteredItemsCount++;
        }
      }
      return true;
    }

    /// <summary>
    /// Sends read commands by sending concatenating null requests
    /// </summary>
    /// <returns></returns>
    private bool Read(Dh960WorkOrder wo, out Dh960Report report)
    {
      // Picks the request id from two flags, multi-table or single-table and authenticated or not.
      // Each part is sent through the retrying SendMessage, and every item in it gets a report
      // item and progress notifications. The first part whose target result is not Ack ends the
      // read with false, so later parts are never sent.
      string requestId;
      string requestData, replyData, replyId;
      ArrayList requestList;
      List<int> tableIds;
      int filteredItemsCount;
      int itemIndex = 0;
      report = new Dh960Report(wo);
      report.OverallResult = Dh960Report.enReportResult.Ok;

      if (wo.IsMultiTable)
      {
        if (wo.IsAuthenticated)
        {
          requestId = string.Format("{0:X2}", (byte)Dh960RequestId.AuthMultiTableRead);
        }
        else
        {
          requestId = string.Format("{0:X2}", (byte)Dh960RequestId.MultiTableRead);
        }
      }
      else
      {
        if (wo.IsAuthenticated)
        {
          requestId = string.Format("{0:X2}", (byte)Dh960RequestId.AuthSingleTableRead);
        }
        else
        {
          requestId = string.Format("{0:X2}", (byte)Dh960RequestId.SingleTableRead);
        }
      }

      //split wo
      if (!SplitWorkOrder(wo, out requestList, out tableIds, out filteredItemsCount))
      {
        return false;
      }
      wo.StartTime = DateTime.Now;
      //foreach part of the wo...
      NetworkActivityResult result;
      foreach (ArrayList woPartList in requestList)
      {
        // Only the first part can be empty, when no item is readable or the first one opened a new
        // part; it sends no message.
        if (woPartList.Count == 0)
          continue;
        //compose string request data
        if (wo.IsMultiTable)
        {
          // Multi-table parts list table and row per item, two hex digits each: table 0x10 row
          // 0x03 and table 0x11 row 0x01 give "10031101". Single-table parts name the table once,
          // taken from the first kept item, then the rows: "10" + "03" + "04" gives "100304".
          requestData = "";
          foreach (Dh960WorkOrderItem item in woPartList)
          {
            requestData += string.Format("{0:X2}{1:X2}", item.TableId, item.RowId);
          }
        }
        else
        {
          requestData = string.Format("{0:X2}", tableIds[0]);
          foreach (Dh960WorkOrderItem item in woPartList)
          {
            requestData += string.Format("{0:X2}", item.RowId);
          }
        }


        DateTime t1 = DateTime.Now;

        result = SendMessage(wo, requestId, requestData, out replyId, out replyData);
        //update wo stats
        wo.NetworkResult += result;
        DateTime t2 = DateTime.Now;
        //fill the report
        RawData raw = new RawData();
        int index;
        // Reply data is cut item by item at a running hex offset, and single-table replies start
        // two characters in. With offset 2 and items of 2 and 4 bytes, the first item takes
        // characters 2 to 5 and the second 6 to 13.
        if (wo.IsMultiTable)
        {
          index = 0;
        }
        else
        {
          index = 2;// id tableId
        }
        foreach (Dh960WorkOrderItem item in woPartList)
        {
          Dh960ReportItem repItem = report.AddItem();
          repItem.TableId = item.TableId;
          repItem.RowId = item.RowId;
          repItem.StartTime = t1;
          repItem.EndTime = t2;
          // One target result applies to every item of the part; only Ack reads data, and other
          // codes map to an item result, with repeater, media and unknown errors all shown as
          // Timeout.
          NetworkActivityResult.enNetworkErrCode targetResult = result.GetNodeResults(wo.TargetAddress).GetNodeResult();
          switch (targetResult)
          {
            case NetworkActivityResult.enNetworkErrCode.Ack:
              {
                // A reply too short for the next item stores the whole reply data as InvalidData,
                // writes a description and ends the read with an overall Nack; this item raises no
                // progress event and later items get no report entry.
                if (index + item.ByteLen * 2 <= replyData.Length)
                {
                  raw.HexString = replyData.Substring(index, item.ByteLen * 2);
                  repItem.Result = Dh960Report.enReportResult.Ok;
                  repItem.RawData.HexString = raw.HexString;//call requires null or matches with byteLen 
                }
                else
                {
                  raw.HexString = replyData;
                  repItem.Result = Dh960Report.enReportResult.InvalidData;
                  repItem.RawData.HexString = raw.HexString;
                  report.ErrorDescription = "Operation type: Read\n";
                  report.ErrorDescription += "Target: " + string.Format("Table 0x{0:X2}, Row 0x{1:X2}", item.TableId, item.RowId) + "\n";
                  report.ErrorDescription += "Received bytes: " + ((replyData.Length - 2) / 2).ToString() + "\n";
                  report.ErrorDescription += "Expected bytes: " + item.ByteLen.ToString();
                  //try to update report and return
                  report.OverallResult = Dh960Report.enReportResult.Nack;
                  return false;
                }

                index += (item.ByteLen * 2);
                break;
              }
            case NetworkActivityResult.enNetworkErrCode.Nack:
              repItem.Result = Dh960Report.enReportResult.Nack;
              break;
            case NetworkActivityResult.enNetworkErrCode.Timeout:
              repItem.Result = Dh960Report.enReportResult.Timeout;
              break;
            case NetworkActivityResult.enNetworkErrCode.AuthenticationFailed:
              repItem.Result = Dh960Report.enReportResult.AuthenticationFailed;
              break;
            case NetworkActivityResult.enNetworkErrCode.BadParamError:
              repItem.Result = Dh960Report.enReportResult.InvalidData;
              break;
            case NetworkActivityResult.enNetworkErrCode.RepeaterError:
              repItem.Result = Dh960Report.enReportResult.Timeout;
              break;
            case NetworkActivityResult.enNetworkErrCode.MediaError:
              repItem.Result = Dh960Report.enReportResult.Timeout;
              break;
            case NetworkActivityResult.enNetworkErrCode.Unknown:
            default:
              repItem.Result = Dh960Report.enReportResult.Timeout;
              break;
          }

          if (OnWorkOrderItemProcessed != null)
          {
            OnWorkOrderItemProcessed(this, new WorkOrderItemArgs() { TotalCount = filteredItemsCount, Index = itemIndex, ReportItem = repItem });
          }
          wo.NotifyItemCompletion(itemIndex, filteredItemsCount, repItem);
          itemIndex++;
        }

        wo.EndTime = DateTime.Now;


        // After the items, the part's target result decides the report: Ack sets an overall Ack
        // and moves on to the next part, and each code listed below it sets a matching overall
        // result and description and returns false.
        switch (result.GetNodeResults(wo.TargetAddress).GetNodeResult())
        {
          case NetworkActivityResult.enNetworkErrCode.Unknown:
            report.OverallResult = Dh960Report.enReportResult.Nack;
            report.ErrorDescription = "Unknown";
            return false;
          case NetworkActivityResult.enNetworkErrCode.Ack:
            report.OverallResult = Dh960Report.enReportResult.Ack;
            break;
          case NetworkActivityResult.enNetworkErrCode.Nack:
            report.OverallResult = Dh960Report.enReportResult.Nack;
            report.ErrorDescription = "Nack";
            return false;
          case NetworkActivityResult.enNetworkErrCode.Timeout:
            report.OverallResult = Dh960Report.enReportResult.Timeout;
            report.ErrorDescription = "Timeout";
            return false;
          case NetworkActivityResult.enNetworkErrCode.AuthenticationFailed:
            report.OverallResult = Dh960Report.enReportResult.AuthenticationFailed;
            report.ErrorDescription = "Authentication Failed";
            return false;
          case NetworkActivityResult.enNetworkErrCode.BadParamError:
            report.OverallResult = Dh960Report.enReportResult.Timeout;
            report.ErrorDescription = "Bad Parameter Error";
            return false;

          case NetworkActivityResult.enNetworkErrCode.MediaError:
            report.OverallResult = Dh960Report.enReportResult.Timeout;
            report.ErrorDescription = "Media Error";
            return false;
          case NetworkActivityResult.enNetworkErrCode.RepeaterError:
            report.OverallResult = Dh960Report.enReportResult.Timeout;
            report.ErrorDescription = "Repeater Error";
            return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Sends write commands by sending concatenating write requests
    /// </summary>
    /// <returns></returns>
    private bool Write(Dh960WorkOrder wo, out Dh960Report report)
    {
      // Parts come from SplitWorkOrder and are sent through the retrying SendMessage. Only
      // acknowledged items raise progress, numbered from 1. A Nack marks the report but the
      // remaining parts are still sent, while Timeout or any other non-Ack result stops with
      // false.
      string requestId;
      string requestData, replyData, replyId;
      NetworkActivityResult result;
      ArrayList requestList;
      List<int> tableIds;
      int filteredItemsCount;
      int itemIndex = 1;
      report = new Dh960Report(wo);
      report.OverallResult = Dh960Report.enReportResult.Ok;

      if (wo.IsAuthenticated)
      {
        requestId = string.Format("{0:X2}", (byte)Dh960RequestId.AuthWrite);
      }
      else
      {
        requestId = string.Format("{0:X2}", (byte)Dh960RequestId.Write);
      }

      //split wo
      if (!SplitWorkOrder(wo, out requestList, out tableIds, out filteredItemsCount))
      {
        return false;
      }

      //foreach part of the wo...
      foreach (ArrayList woPartList in requestList)
      {
        // Only the first part can be empty, when no item is writable or the first one opened a new
        // part; it sends no message.
        if (woPartList.Count == 0)
          continue;
        //compose string request data
        requestData = string.Format("{0:X2}", tableIds[0]);
        // The request is the table id of the first kept item followed, for each item, by its row
        // id and raw bytes: table 0x10, row 0x03 and data AABB give "1003AABB".
        foreach (Dh960WorkOrderItem item in woPartList)
        {
          requestData += string.Format("{0:X2}", item.RowId) + item.RawData.HexString;
        }
        result = SendMessage(wo, requestId, requestData, out replyId, out replyData);
        //update the report
        wo.NetworkResult += result;
        RawData raw = new RawData();
        Dh960ReportItem repItem;
        foreach (Dh960WorkOrderItem item in woPartList)
        {
          repItem = report.AddItem();
          repItem.TableId = item.TableId;
          repItem.RowId = item.RowId;
        
          // On Ack each item is reported Ok and progress is notified; otherwise the item is marked
          // Nack with no notification and itemIndex stays where it is.
          if (result.GetNodeResults(wo.TargetAddress).GetNodeResult() == NetworkActivityResult.enNetworkErrCode.Ack)
          {
            repItem.Result = Dh960Report.enReportResult.Ok;
            wo.NotifyItemCompletion(itemIndex, filteredItemsCount, repItem);
            if (OnWorkOrderItemProcessed != null)
            {
              OnWorkOrderItemProcessed(this, new WorkOrderItemArgs() { TotalCount = filteredItemsCount, Index = itemIndex, ReportItem = repItem });
            }
            itemIndex++;
          }
          else
          {
            repItem.Result = Dh960Report.enReportResult.Nack;
          }
        }
       
        switch (result.GetNodeResults(wo.TargetAddress).GetNodeResult())
        {
          case NetworkActivityResult.enNetworkErrCode.Nack:
            report.OverallResult = Dh960Report.enReportResult.Nack;
            report.ErrorDescription = "Nack";
            break;
          case NetworkActivityResult.enNetworkErrCode.Timeout:
            report.OverallResult = Dh960Report.enReportResult.Timeout;
            report.ErrorDescription = "Timeout";
            return false;
          default:
            report.OverallResult = Dh960Report.enReportResult.Nack;
            report.ErrorDescription = "Timeout";
            return false;
          case NetworkActivityResult.enNetworkErrCode.Ack:
            //..and report
            break;
        }
      }

      return true;
    }

    /// <summary>
    /// Reset client
    /// </summary>
    /// <returns></returns>
    private bool Reset(Dh960WorkOrder wo, out Dh960Report report)
    {
      // Needs exactly one item whose raw data is one byte; that byte, as two hex digits, is the
      // whole request. A wrong item count gives InvalidItem and a wrong byte length returns false
      // with the default report. A Nack from the target returns true with an overall Nack, while
      // Timeout and other non-Ack codes return false.
      report = new Dh960Report(wo);
      report.OverallResult = Dh960Report.enReportResult.Ok;
      string requestId;
      if (wo.IsAuthenticated)
      {
        requestId = string.Format("{0:X2}", (byte)Dh960RequestId.AuthClientReset);
      }
      else
      {
        requestId = string.Format("{0:X2}", (byte)Dh960RequestId.ClientReset);
      }


      if (wo.ItemList.Count != 1)
      {
        report.OverallResult = Dh960Report.enReportResult.InvalidItem;
        return false;
      }
      string requestData, replyData, replyId;

      Dh960WorkOrderItem item = wo.ItemList[0];


      if (item.RawData.ByteLen != 1)
      {
        return false;
      }
      requestData = string.Format("{0:X2}", item.RawData[0]); ;

      // Replaces the order's network result instead of adding to it.
      wo.NetworkResult = SendMessage(wo, requestId, requestData, out replyId, out replyData);

      RawData raw = new RawData();
      switch (wo.NetworkResult.GetNodeResults(wo.TargetAddress).GetNodeResult())
      {

        case NetworkActivityResult.enNetworkErrCode.Nack:
          report.OverallResult = Dh960Report.enReportResult.Nack;
          report.ErrorDescription = "Nack";
          return true;
        case NetworkActivityResult.enNetworkErrCode.Timeout:
          report.OverallResult = Dh960Report.enReportResult.Timeout;
          report.ErrorDescription = "Timeout";
          return false;
        default:
          report.OverallResult = Dh960Report.enReportResult.Nack;
          report.ErrorDescription = "Timeout";
          return false;
        case NetworkActivityResult.enNetworkErrCode.Ack:
          return true;
      }
    }

    private bool SendRawMessages(Dh960WorkOrder wo, out Dh960Report report)
    {
      // Sends each raw message once through the single-send overload, at the order's security
      // level unless the message does not fit that level. Messages of unknown type are skipped
      // without a report item. Each sent message adds a report item and a progress notification
      // numbered from 0, with MessageList.Count as the total.
      string requestId, replyData, replyId;
      int itemIndex = 0;
      NetworkActivityResult result;
      Dh960RawWorkOrder rawWo = wo as Dh960RawWorkOrder;
      report = new Dh960Report(wo);
      if (rawWo == null)
      {
        return false;
      }
      report.OverallResult = Dh960Report.enReportResult.Ok;

      //for each raw message  
      foreach (RawMessage raw in rawWo.MessageList)
      {
        requestId = "";

        //message type is known
        if (raw.Type != Dh960CommandDictionary.enCmdType.UnKnown)
        {
          GenericMeterProxy.enSecurityLevel securityLevel = wo.OverallSecurityLevel;
          //check if message is incompatible with selected security profile
          if (!raw.IsSecurityCompatible(securityLevel))
          {
            // For a message that does not fit the level: Skip drops it; SendAsIs sends its own id,
            // authenticated or plain according to the message; ForceToSecurityLevel swaps in its
            // plain variant id when the order's level is None and its authenticated variant
            // otherwise, still sent at the order's level.
            switch (rawWo.SecurityIncompatibleCmdAction)
            {
              case Dh960RawWorkOrder.enSecurityIncompatibleCmdAction.Skip:
                continue;
              case Dh960RawWorkOrder.enSecurityIncompatibleCmdAction.SendAsIs:
                requestId = raw.MessageIdHex;
                securityLevel=raw.IsAuthenticated ? GenericMeterProxy.enSecurityLevel.Authentication : GenericMeterProxy.enSecurityLevel.None;
                break;
              case Dh960RawWorkOrder.enSecurityIncompatibleCmdAction.ForceToSecurityLevel:
                if(securityLevel==GenericMeterProxy.enSecurityLevel.None)
                {//force to none
                  requestId = string.Format("{0:X02}", raw.NotAuthVersion);
                }
                else
                {
                  requestId = string.Format("{0:X02}", raw.AuthVersion);
                }
                break;
              default:
                break;
            }
          }
          else
          {
            requestId = raw.MessageIdHex;
          }
     

          result = SendMessage(wo, securityLevel, requestId, raw.MessageData == null ? "" : raw.MessageData, out replyId, out replyData);

          //copy the new set of stats
          wo.NetworkResult += result;
          Dh960ReportItem repItem = report.AddItem();

          NetworkActivityResult.enNetworkErrCode targetNodeResult = result.GetNodeResults(wo.TargetAddress).GetNodeResult();
          switch (targetNodeResult)
          {
            case NetworkActivityResult.enNetworkErrCode.Ack:
              // An acknowledged message stores reply id and reply data together as the item's raw
              // data.
              repItem.RawData = new RawData(replyId + replyData);
              repItem.Result = Dh960Report.enReportResult.Ack;
              break;
            case NetworkActivityResult.enNetworkErrCode.AuthenticationFailed:
              repItem.Result = Dh960Report.enReportResult.AuthenticationFailed;
              break;
            case NetworkActivityResult.enNetworkErrCode.Nack:
              repItem.Result = Dh960Report.enReportResult.Nack;
              break;
            case NetworkActivityResult.enNetworkErrCode.Timeout:
              repItem.Result = Dh960Report.enReportResult.Timeout;
              break;
            default:
              repItem.Result = Dh960Report.enReportResult.Error;
              break;

          }
          if (OnWorkOrderItemProcessed != null)
          {
            OnWorkOrderItemProcessed(this, new WorkOrderItemArgs() { TotalCount = rawWo.MessageList.Count, Index = itemIndex, ReportItem = repItem });
          }
          wo.NotifyItemCompletion(itemIndex, rawWo.MessageList.Count, repItem);
          itemIndex++;

          // The overall result and error code follow the latest failing message; with StopOnError
          // a failure ends the order at once with false, otherwise sending continues.
          switch (targetNodeResult)
          {
            case NetworkActivityResult.enNetworkErrCode.Ack:
              break;
            case NetworkActivityResult.enNetworkErrCode.Unknown:
            case NetworkActivityResult.enNetworkErrCode.Timeout:
              report.OverallResult = Dh960Report.enReportResult.Timeout;
              report.DhErrCode = enErrCode.ERR_TIMEOUT;
              break;
            case NetworkActivityResult.enNetworkErrCode.Nack:
              report.OverallResult = Dh960Report.enReportResult.Nack;
              report.DhErrCode = enErrCode.ERR_ON_METER;
              break;
            case NetworkActivityResult.enNetworkErrCode.AuthenticationFailed:
              report.OverallResult = Dh960Report.enReportResult.AuthenticationFailed;
              report.DhErrCode = enErrCode.ERR_EP_AUTH;
              break;
            default:
              report.OverallResult = Dh960Report.enReportResult.Error;
              report.DhErrCode = enErrCode.ERR_ON_MODEM;
              break;
          }
          if (targetNodeResult != NetworkActivityResult.enNetworkErrCode.Ack)
          {

            if (rawWo.StopOnError)
            {
              return false;
            }
          }
        }
      }
      //if no errors so far
      report.DhErrCode = enErrCode.ERR_NONE;

      // Reaching the end clears DhErrCode and returns true even when messages failed without
      // StopOnError; OverallResult still holds the last failure.
      return true;
    }

    private bool Disconnect(Dh960WorkOrder wo, out Dh960Report report)
    {
      // Closes the modem link directly and fails only when no modem is set; the automaton runs
      // this order type even without an active connection.
      LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelInfo, "Disconnect", "Begin");
      report = new Dh960Report(wo);
      if (modem_ == null)
      {
        return false;
      }
      modem_.Disconnect();
      report.OverallResult = Dh960Report.enReportResult.Ok;
      LogServiceManager.Instance[this].Log(enLogLevel.enLogLevelInfo, "Disconnect", "Done");
      return true;
    }

    private bool Download(Dh960WorkOrder wo, out Dh960Report report)
    {
      // Sends packets from startIndex up to PacketsCount - 1 with request id 64 through
      // SendPacket, checking AbortPending before each one. A first run starts at packet 0, and a
      // reposted order restarts at LastSentPacketIndex, the last acknowledged packet, so that
      // packet is sent again. The first packet that is not acknowledged ends the download with a
      // Nack or Timeout report.
      Dh960BinDownloadWorkOrder downloadWo = wo as Dh960BinDownloadWorkOrder;


      string requestId = "64";
      report = new Dh960Report(wo);
      report.OverallResult = Dh960Report.enReportResult.Ok;
      NetworkActivityResult networkResult;
      string replyId, replyData;
      DateTime t1, t2;

      int startIndex;
      if (wo.CommResults.RepostCount == 0)
      {
        startIndex = 0;
      }
      else
      {
        //if last result is the same...start with current?
        startIndex = downloadWo.LastSentPacketIndex;
      }
      //packetsCount has already an offset of 1
      for (int i = startIndex; i < downloadWo.PacketsCount; i++)
      {
        // The per-packet report item only travels with progress events; it is not added to the
        // report's item list.
        Dh960ReportItem repItem = new Dh960ReportItem();
        t1 = DateTime.Now;

        //check if wo has been canceled
        if (downloadWo.AbortPending)
        {
          repItem.Result = Dh960Report.enReportResult.Aborted;
          report.ErrorDescription = "Aborted";
          report.OverallResult = Dh960Report.enReportResult.Aborted;
          return false;
        }
        networkResult = SendPacket(report, downloadWo, out replyId, out replyData, requestId, repItem, i);

        t2 = DateTime.Now;
        repItem.StartTime = t1;
        repItem.EndTime = t2;
        switch (networkResult.GetNodeResults(wo.TargetAddress).GetNodeResult())
        {
          case NetworkActivityResult.enNetworkErrCode.Ack:
            repItem.Result = Dh960Report.enReportResult.Ack;
            // Recorded on every acknowledged packet so that a repost of this order resumes from
            // here.
            downloadWo.LastSentPacketIndex = i;
            if (OnWorkOrderItemProcessed != null)
            {
              OnWorkOrderItemProcessed(this, new WorkOrderItemArgs() { TotalCount = downloadWo.PacketsCount, Index = i, ReportItem = repItem });
            }

            downloadWo.NotifyPacketSent(i);
            break;
          case NetworkActivityResult.enNetworkErrCode.Nack:
            repItem.Result = Dh960Report.enReportResult.Nack;
            report.ErrorDescription = "Nack";
            report.OverallResult = Dh960Report.enReportResult.Nack;
            return false;
          case NetworkActivityResult.enNetworkErrCode.Timeout:
            repItem.Result = Dh960Report.enReportResult.Timeout;
            report.ErrorDescription = "Timeout";
            report.OverallResult = Dh960Report.enReportResult.Timeout;
            return false;
          default:
            repItem.Result = Dh960Report.enReportResult.Timeout;
            report.ErrorDescription = "Timeout";
            report.OverallResult = Dh960Report.enReportResult.Timeout;
            return false;
        }
      }
      //end cycle 
      report.OverallResult = Dh960Report.enReportResult.Ok;
      return true;
    }

    private bool NetworkDownload(Dh960WorkOrder wo, out Dh960Report report)
    {
      // Broadcasts each index in PacketsToSend with request id 65 without waiting for replies and
      // without checking each result; AbortPending is checked before every packet, and the order
      // succeeds once the list is done.
      Dh960NetworkDownloadWorkOrder networkDownloadWo = wo as Dh960NetworkDownloadWorkOrder;
      string requestId = "65";
      report = new Dh960Report(wo);
      report.OverallResult = Dh960Report.enReportResult.Ok;

      //broadcast every selected packet
      for (int i = 0; i < networkDownloadWo.PacketsToSend.Count; i++)
      {
        Dh960ReportItem repItem = new Dh960ReportItem();

        //check if wo has been canceled
        if (networkDownloadWo.AbortPending)
        {
          report.ErrorDescription = "Aborted";
          report.OverallResult = Dh960Report.enReportResult.Aborted;
          return false;
        }
        BroadcastPacket(report, networkDownloadWo, requestId, repItem, networkDownloadWo.PacketsToSend[i]);
      }
      report.OverallResult = Dh960Report.enReportResult.Ok;
      return true;
    }

    /// <summary>
    /// The request is the packet index as four hex digits followed by the packet bytes, so packet
    /// 10 starts with "000A". It is sent unsecured through the single-send overload up to
    /// MAX_METER_RETRIES times, five in all, and the first target Ack raises progress and
    /// NotifyPacketSent and ends the loop. The last result is returned either way.
    /// </summary>
    private NetworkActivityResult SendPacket(Dh960Report report, Dh960BinDownloadWorkOrder downloadWo, out string replyId, out string replyData, string requestId, Dh960ReportItem repItem, int packetIndex)
    {
      //exact same logic as in meters
      string requestData;
      NetworkActivityResult networkResult;
     
      int retries = 0;

      //compose packet id, data packet
      requestData = string.Format("{0:X04}", packetIndex) + downloadWo.GetPacket(packetIndex).HexString;


      do
      {
        //try to post the message.
        networkResult = SendMessage(downloadWo, GenericMeterProxy.enSecurityLevel.None, requestId, requestData, out replyId, out replyData);
        if (networkResult.GetNodeResults(downloadWo.TargetAddress).GetNodeResult() == NetworkActivityResult.enNetworkErrCode.Ack)
        {//packet sent
          if (OnWorkOrderItemProcessed != null)
          {
            OnWorkOrderItemProcessed(this, new WorkOrderItemArgs() { TotalCount = downloadWo.PacketsCount, Index = packetIndex, ReportItem = repItem });
          }
          downloadWo.NotifyPacketSent(packetIndex);
          break;//exit 
        }
        retries++;
      }
      while (retries < MAX_METER_RETRIES);
        
      return networkResult;
    }

    /// <summary>
    /// Uses the same packet layout as SendPacket, sent unsecured once through SendMessageNoReply;
    /// success is judged on MediaResult alone, since no node results are set there. With a repeater
    /// chain the thread then sleeps 310 ms per repeater plus 150 ms, so two repeaters give 770 ms,
    /// an empty chain still waits 150 ms, and a null chain does not wait.
    /// </summary>
    private NetworkActivityResult BroadcastPacket(Dh960Report report, Dh960BinDownloadWorkOrder downloadWo, string requestId, Dh960ReportItem repItem, int packetIndex)
    {
      //compose packet id, data packet
      string requestData = string.Format("{0:X04}", packetIndex) + downloadWo.GetPacket(packetIndex).HexString;

      //broadcast the message with NO reply expected.
      NetworkActivityResult networkResult = SendMessageNoReply(downloadWo,GenericMeterProxy.enSecurityLevel.None, requestId, requestData, CalculateTimeout(downloadWo));
      //no reply is expected, therefore, we consider "Ack" has been sent
      if (networkResult.MediaResult == NetworkActivityResult.enNetworkErrCode.Ack)
      {
        if (OnWorkOrderItemProcessed != null)
        {
          OnWorkOrderItemProcessed(this, new WorkOrderItemArgs() { TotalCount = downloadWo.PacketsCount, Index = packetIndex, ReportItem = repItem });
        }
        downloadWo.NotifyPacketSent(packetIndex);
      }
      if (downloadWo.RepeaterChain != null)
      {
        //15 predecessors + 15 final node response + 31 periodic  message + 1 buffer * 10ms
        Thread.Sleep(310*downloadWo.RepeaterChain.Count+150);
      }
      return networkResult;
    }
    #endregion

    #region public properties

    /// <summary> 
    /// ST7581 modem loaded
    /// </summary> 
    public St7581Modem Modem
    {
      get { return modem_; }
      // Needs a non-null modem; the handlers attached here are the only path by which SendMessage
      // learns of acknowledgements and replies.
      set
      {
        modem_ = value;
        //suscribe for async rx of ST7581 filtered messages.
        modem_.OnGoodMessageReceived += modem__OnMessageReceived;
        modem_.OnBadMessageReceived += modem__OnBadMessageReceived;
      }
    }

    /// <summary>
    /// This variable can be used to discriminate if a received corrupted message corresponds to a meter reply
    /// or some other unrelated message.
    /// </summary>
    private void modem__OnBadMessageReceived(object sender, ModemMessageArgs e)
    {
      // A corrupted frame is kept only while a reply is awaited; it then ends the reply wait
      // through the bad-reply signal, and SendMessage reads its CRP node.
      if (waitingForMeterReply_)
      {
        lastPlcReply_ = e.ModemMessage;
        plcBadReplyReceived_.Set();
      }
      else
      {
        Console.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " modem__OnBadMessageReceived UNEXPECTED MESSAGE *********** ");
      }
    }

    /// <summary>
    /// This variable can be used to get the control of the messages back when required.
    /// That's also to help discriminate what type of messages to have for further back door management
    /// </summary>
    private void modem__OnMessageReceived(object sender, ModemMessageArgs e)
    {
      // MacData_Ack is signalled whenever it arrives, while an indication is stored and signalled
      // only during a reply wait; other command codes are ignored.
      switch (e.ModemMessage.CommandCode)
      {
        case ModemMessage.enCommandCode.MacData_Ack:
          messagePostedOverPlc_.Set();
          break;
        case ModemMessage.enCommandCode.MacData_Indication:
          if (waitingForMeterReply_)
          {
            lastPlcReply_ = e.ModemMessage;
            plcGoodReplyReceived_.Set();
          }
          else
          {
            Console.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " modem__OnMessageReceived UNEXPECTED MESSAGE *********** ");
          }
          break;
      }
    }

    /// <summary>
    /// Max message length using st7581/concentrator mode
    /// </summary> 
    public int MaxMessageLen
    {
      // A new value applies from the next SplitWorkOrder call.
      get { return maxMessageLen_; }
      set { maxMessageLen_ = value; }
    }

    /// <summary>
    /// returns lastError detected
    /// </summary>  
    public enErrCode LastError
    {
      get { return lastError_; }
      set { lastError_ = value; }
    }

    /// <summary>
    /// key database storing concentrator positional keys
    /// </summary> 
    public IValbezaKeyDataBase KeyDataBase
    {
      // May stay null while only unsecured messages are sent; secured sends then fail with
      // BadParamError.
      get;
      set;
    }
    #endregion

    #region protected methods

    /// <summary>
    /// check whether the connection is active.
    /// Connection will start as long as thre is no bad connectivity 
    /// </summary>
    protected bool ConnectionIsActive
    {
      // Each read calls modem_.Connect and moves the status through Connecting to Connected or
      // ConnectionError, and a missing modem gives ConnectionError. The value returned is the
      // modem's IsConnected after that attempt.
      get
      {
        if (modem_ == null)
        {
          UpdateStatus(enAdapterStatus.ConnectionError);
          return false;
        }
        else
        {
          UpdateStatus(enAdapterStatus.Connecting);
          if (modem_.Connect())
          {
            UpdateStatus(enAdapterStatus.Connected);
          }
          else
          {
            UpdateStatus(enAdapterStatus.ConnectionError);
          }
          return modem_.IsConnected;
        }
      }
    }

    private bool Connect(
      string accessKey,
      enConnectionSpeed startSpeed,
      enConnectionSpeed sessionSpeed)
    {
      // Connects without the automaton; a missing modem returns false with no status change,
      // otherwise lastError_ becomes ERR_NONE or DL_EP_TIMEOUT according to the modem's answer.
      if (modem_ == null)
      {
        return false;
      }
      UpdateStatus(enAdapterStatus.Connecting);
      if (modem_.Connect())
      {
        lastError_ = enErrCode.ERR_NONE;
        return true;
      }
      else
      {
        lastError_ = enErrCode.DL_EP_TIMEOUT;
        return false;
      }
    }

    // ------------------------- UTILITY

    private bool IsSuccess(enErrCode errCode)
    {
      // Counts ERR_NONE, DL_NOT_SUPPORTED and DL_INCOMPLETE_IMAGE as success.
      return errCode == enErrCode.ERR_NONE || errCode == enErrCode.DL_NOT_SUPPORTED || errCode == enErrCode.DL_INCOMPLETE_IMAGE;
    }

    #endregion

    #region IDh960Adapter Members


    bool IDh960Adapter.Connect()
    {
      // Starts the automaton with the startup flag, so its first pass scans the queues without
      // waiting; the method always returns true.
      StartAutomatonManager(true);
      return true;
    }

    void IDh960Adapter.Disconnect()
    {
      // The Disconnect order is queued at Low priority, so orders in queues scanned before Low run
      // first, and the automaton thread keeps running afterwards.
      StartAutomatonManager(true);
      ((IDh960Adapter)this).PostWorkOrder(new Dh960WorkOrder { Type = Dh960WorkOrder.enType.Disconnect, Priority = Dh960WorkOrder.enPriority.Low});
    }

    bool IDh960Adapter.ProcessWorkOrder(Dh960WorkOrder wo, out Dh960Report report)
    {
      // Blocks the caller until the posted order completes; the report stays null when posting
      // fails.
      bool success = ((IDh960Adapter)this).PostWorkOrder(wo);
      report = null;
      if (success)
      {
        wo.WaitCompletion(out report);
      }
      return success;
    }

    bool IDh960Adapter.PostWorkOrder(Dh960WorkOrder wo)
    {
      Trace.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + "Starting workOrderProcessor");
      // Starts the automaton if it is not running; if it still is not active, the failure is
      // logged through logClient_, which exists only after LogManager has been set.
      StartAutomatonManager(false);
      if (!CommunicationAutomatonIsActive)
      {
        logClient_.Log(enLogLevel.enLogLevelError, "Dh960ST7581Adapter.PostWorkOrder", "Unable to post work order", false, 0);
        return false;
      }
      Trace.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + "workOrderProcessor started");
      // PostConnection orders raise an exception unless the status is
      // WaitingPostConnectionWorkOrders.
      if (wo.Priority == Dh960WorkOrder.enPriority.PostConnection && status_ != enAdapterStatus.WaitingPostConnectionWorkOrders)
      {
        throw new InvalidOperationException("PostConnection priority is allowed only when Dh960Adapter is Waiting for post connection orders");
      }
      lock (woList_)
      {
        // Enqueueing, marking the order Queued and setting the signal happen under the lock the
        // automaton uses for its reset, so the automaton cannot miss this order.
        woList_[wo.Priority].Enqueue(wo);
        wo.Status = Dh960WorkOrder.enStatus.Queued;
        Trace.WriteLine(DateExtender.ToLogTimeFormat(DateTime.Now) + " Dh960Adapter.PostWorkOrder : wo queued");
        woQueuedEvent_.Set();
      }

      return true;
    }

    void IDh960Adapter.RemovePendingWorkOrders()
    {
      // Orders removed here are neither completed nor reported.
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
      get
      {
        return status_ == enAdapterStatus.Connected;
      }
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

    #endregion

    public enAdapterStatus Status
    {
      get
      {
        return status_;
      }
    } 

    #region IDh960Adapter Members


    ILogManager IDh960Adapter.LogManager
    {
      get
      {
        return logManager_;
      }
      set
      {
        logManager_ = value;
        // Setting the manager also creates the log client that PostWorkOrder uses for its failure
        // message.
        logClient_ = logManager_.GetLogClient("Dh960ST7581Adapter", "");
      }
    }

    #endregion

    string IDh960Adapter.SerialNumber
    {
      get { return ""; }
    }

    public void ResetDeviceInfo()
    {
      // Back to 0, so the next secured frame carries 1 unless a synchronization reply replaces the
      // counter first.
      lmon_ = 0;
    }
  }
}
