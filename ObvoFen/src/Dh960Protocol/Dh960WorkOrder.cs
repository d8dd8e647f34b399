using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ObvoFen.Common;
using ObvoFen.MeterProxyLib;

namespace ObvoFen.Dh960Protocol
{
    /// <summary>
    /// Called when a work order reaches the status it was added for.
    /// </summary>
    public delegate void WorkOrderCallback(Dh960WorkOrder wo);

    /// <summary>
    /// A task for a Dh960 adapter: the rows to read or write, where the meter is, and the report
    /// the adapter fills in. Adapters queue orders by priority and notify completion here.
    /// </summary>
    public class Dh960WorkOrder
    {
        #region Enums

        /// <summary>
        /// Adapters serve their queues in ascending order, so PostConnection orders run first.
        /// </summary>
        public enum enPriority
        {
            PostConnection,
            Low
        }

        public enum enStatus
        {
            Queued,
            InProgress,
            Completed,
            Failed
        }

        public enum enType
        {
            None,
            Read,
            Write,
            Set,
            Reset,
            Download,
            NetworkDownload,
            QueryAca,
            RawMessageList,
            Disconnect
        }

        #endregion Enums

        #region Data Members

        private static int lastId_ = 0;

        protected enStatus status_ = enStatus.Queued;
        protected List<Dh960WorkOrderItem> itemList_ = new List<Dh960WorkOrderItem>();
        protected List<KeyValuePair<enStatus, WorkOrderCallback>> callbacks_ = new List<KeyValuePair<enStatus, WorkOrderCallback>>();
        protected ManualResetEvent completedEvent_ = new ManualResetEvent(false);

        #endregion Data Members

        #region Events

        /// <summary>
        /// Raised on every assignment of Status.
        /// </summary>
        public event EventHandler StatusChanged;

        /// <summary>
        /// Raised when an adapter has processed one item or sent one packet of this order.
        /// </summary>
        public event EventHandler<WorkOrderItemArgs> ItemCompleted;

        #endregion Events

        #region Constructors

        public Dh960WorkOrder()
        {
            Id = Interlocked.Increment(ref lastId_);
            Priority = enPriority.Low;
            TargetAddress = new RawData(6);
            RepeaterChain = new List<RawData>();
            CommResults = new Dh960CommResults();
            CommSettings = new Dh960CommSettings();
            NetworkResult = new NetworkActivityResult();
            Report = new Dh960Report(this);
        }

        #endregion Constructors

        #region Properties

        public int Id { get; private set; }
        public object Tag { get; set; }
        public enType Type { get; set; }
        public enPriority Priority { get; set; }

        public enStatus Status
        {
            get { return status_; }
            set
            {
                status_ = value;
                if (StatusChanged != null)
                    StatusChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Six bytes, all zero until the caller sets them.
        /// </summary>
        public RawData TargetAddress { get; set; }
        public List<RawData> RepeaterChain { get; set; }
        public GenericMeterProxy.enSecurityLevel OverallSecurityLevel { get; set; }

        public bool IsAuthenticated
        {
            get
            {
                return OverallSecurityLevel == GenericMeterProxy.enSecurityLevel.Authentication ||
                       OverallSecurityLevel == GenericMeterProxy.enSecurityLevel.AuthenticationAndEncryption;
            }
        }

        public bool IsEncrypted
        {
            get
            {
                return OverallSecurityLevel == GenericMeterProxy.enSecurityLevel.Encryption ||
                       OverallSecurityLevel == GenericMeterProxy.enSecurityLevel.AuthenticationAndEncryption;
            }
        }

        /// <summary>
        /// True when the items address more than one table.
        /// </summary>
        public bool IsMultiTable
        {
            get { return itemList_.Select(item => item.TableId).Distinct().Count() > 1; }
        }

        public bool IsOldModemVersion { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public Dh960CommResults CommResults { get; set; }
        public Dh960CommSettings CommSettings { get; set; }
        public NetworkActivityResult NetworkResult { get; set; }
        public Dh960Report Report { get; set; }

        public List<Dh960WorkOrderItem> ItemList
        {
            get { return itemList_; }
        }

        #endregion Properties

        #region Methods

        public Dh960WorkOrderItem AddItem()
        {
            Dh960WorkOrderItem item = new Dh960WorkOrderItem();
            itemList_.Add(item);
            return item;
        }

        /// <summary>
        /// The callback runs once, when the order next reaches the given status. Null is ignored.
        /// </summary>
        public void AddCallBack(enStatus status, WorkOrderCallback callback)
        {
            if (callback == null)
                return;
            lock (callbacks_)
                callbacks_.Add(new KeyValuePair<enStatus, WorkOrderCallback>(status, callback));
        }

        public void NotifyCompletion()
        {
            NotifyCompletion(null);
        }

        /// <summary>
        /// Stores the report (a null report keeps the current one), sets Completed when it is Ok or
        /// Ack and Failed otherwise, runs the callbacks of that status and then releases
        /// WaitCompletion, so a waiting caller sees what the StatusChanged handlers did.
        /// </summary>
        public void NotifyCompletion(Dh960Report report)
        {
            if (report != null)
                Report = report;
            Status = Report.IsOk ? enStatus.Completed : enStatus.Failed;

            List<KeyValuePair<enStatus, WorkOrderCallback>> due;
            lock (callbacks_)
            {
                due = callbacks_.Where(c => c.Key == status_).ToList();
                callbacks_.RemoveAll(c => c.Key == status_);
            }
            foreach (KeyValuePair<enStatus, WorkOrderCallback> c in due)
                c.Value(this);

            completedEvent_.Set();
        }

        public void NotifyItemCompletion(int index, int totalCount, Dh960ReportItem reportItem)
        {
            if (ItemCompleted != null)
                ItemCompleted(this, new WorkOrderItemArgs() { Index = index, TotalCount = totalCount, ReportItem = reportItem });
        }

        /// <summary>
        /// Blocks until NotifyCompletion. Returns true when the order completed, false when it failed.
        /// </summary>
        public bool WaitCompletion(out Dh960Report report)
        {
            completedEvent_.WaitOne();
            report = Report;
            return status_ == enStatus.Completed;
        }

        #endregion Methods
    }
}
