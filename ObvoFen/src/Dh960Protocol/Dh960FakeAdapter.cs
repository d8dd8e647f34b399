/*
 * Stands in for a Dh960 adapter without a device. Work orders run at once inside ProcessWorkOrder,
 * and PostWorkOrder calls it too. A Hashtable keyed by table and row keeps the last data written
 * or first read, so later reads return it. Every connection query reports connected, and
 * subscriptions to the adapter events are dropped, so no event is ever raised. Nothing is queued,
 * so there is nothing pending to remove.
 */
using System;
using System.Collections;
using ObvoFen.Common;
using ObvoFen.MeterProxyLib;
using ZVEIOBJECTSLIBLib;
using LOGGERATLLib;

namespace ObvoFen.Dh960Protocol
{
    public class Dh960FakeAdapter : IDh960Adapter
    {
        /// <summary>
        /// Keys are the table id and the row id as two uppercase hex digits each, for example table
        /// 0x12 and row 0x03 give "1203". Values are the Dh960WorkOrderItem stored for that cell.
        /// </summary>
        Hashtable cache_ = new Hashtable();

        #region Events

        /// <summary>
        /// The empty add and remove accessors drop every handler. Completion is reported only
        /// through wo.NotifyCompletion in ProcessWorkOrder.
        /// </summary>
        event EventHandler IDh960Adapter.WorkOrderBegin
        {
            add { }
            remove { }
        }

        event EventHandler<WorkOrderItemArgs> IDh960Adapter.WorkOrderItemProcessed
        {
            add { }
            remove { }
        }

        event EventHandler<ObvoFen.Dh960Protocol.Dh960Report> IDh960Adapter.WorkOrderComplete
        {
            add {}
            remove { }
        }

        event EventHandler<Dh960Report> IDh960Adapter.WorkOrderFailed
        {
            add { }
            remove { }
        }

        event EventHandler<Dh960AdapterStatusInfo> IDh960Adapter.StatusChanged
        {
            add { }
            remove { }
        }

        event EventHandler IDh960Adapter.HeartBeatRequest
        {
            add { }
            remove { }
        }

        #endregion

        #region Methods


        /// <summary>
        /// Always succeeds and opens nothing. IsConnected and Status report connected whether or
        /// not this is called.
        /// </summary>
        bool IDh960Adapter.Connect()
        {
            return(true);
        }

        void IDh960Adapter.Disconnect()
        {
        }

        /// <summary>
        /// Sends the order to Read, Write or Reset by type. A None order returns true with a null
        /// report, and that null is what NotifyCompletion receives. An unknown type throws before
        /// any completion is notified.
        /// </summary>
        bool IDh960Adapter.ProcessWorkOrder(Dh960WorkOrder wo, out Dh960Report report)
        {
            bool result = false;
            report = null;
            switch (wo.Type)
            {
                case Dh960WorkOrder.enType.None:
                    result = true;
                    break;
                case Dh960WorkOrder.enType.Read:
                    result = Read(wo, out report);
                    break;
                case Dh960WorkOrder.enType.Write:
                    result = Write(wo, out report);
                    break;
                case Dh960WorkOrder.enType.Reset:
                    result = Reset(wo, out report);
                    break;
                default:
                    throw (new Exception("Invalid work order type"));
            }

            // The order is done at once: its completion is notified here, as the queuing adapters do.
            wo.NotifyCompletion(report);
            return (result);
        }

        /// <summary>
        /// Runs the order at once.
        /// </summary>
        bool IDh960Adapter.PostWorkOrder(Dh960WorkOrder wo)
        {
            Dh960Report report;
            // Runs the order on the calling thread. The report is dropped, but the order still
            // receives it through NotifyCompletion.
            return (this as IDh960Adapter).ProcessWorkOrder(wo, out report);
        }

        void IDh960Adapter.RemovePendingWorkOrders()
        {
        }

        #endregion

        #region Properties

        bool IDh960Adapter.IsConnected
        {
            get { return (true); }
        }

        enAdapterStatus IDh960Adapter.Status
        {
            get { return (enAdapterStatus.Connected); }
        }


        ILogManager IDh960Adapter.LogManager
        {
            get;
            set;
        }

        /// <summary>
        /// An empty serial number, since no device exists.
        /// </summary>
        string IDh960Adapter.SerialNumber
        {
            get { return (""); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Adds one Ok report item per order item, copied from the cache entry. On a miss
        /// GetFromCache creates that entry from zeros, so a first read of an item with ByteLen 4
        /// returns four zero bytes.
        /// </summary>
        private bool Read(Dh960WorkOrder wo, out Dh960Report report)
        {
            report = new Dh960Report(wo);
            // Reads report Busy as their error code, which Dh971-style callers treat as success.
            report.OverallResult = Dh960Report.enReportResult.Ok;
            report.DhErrCode = enErrCode.ErrCodeBusy;
            foreach (Dh960WorkOrderItem woi in wo.ItemList)
            {
                Dh960ReportItem ri = report.AddItem();
                Dh960WorkOrderItem cachedWoi = GetFromCache(woi);
                ri.AccessMode = cachedWoi.AccessMode;
                ri.ByteLen = cachedWoi.ByteLen;
                ri.IsOptional = cachedWoi.IsOptional;
                ri.RawData = cachedWoi.RawData;
                ri.Result = Dh960Report.enReportResult.Ok;
                ri.RowId = cachedWoi.RowId;
                ri.TableId = cachedWoi.TableId;
            }


            return (true);
        }

        /// <summary>
        /// Stores each item's RawData under its table and row and echoes it into the report. A
        /// later Read of the same table and row returns that data.
        /// </summary>
        private bool Write(Dh960WorkOrder wo, out Dh960Report report)
        {
            report = new Dh960Report(wo);
            // For simulator the work order is ready ...
            report.OverallResult = Dh960Report.enReportResult.Ok;
            // and the communication channel has been "correctly" accessed
            report.DhErrCode = enErrCode.ErrCodeConnectionAlreadyOpen;

            foreach (Dh960WorkOrderItem woi in wo.ItemList)
            {
                Dh960ReportItem ri = report.AddItem();
                // Must match the key format in GetFromCache and AddtoCache, or writes and reads
                // would use different cache entries.
                string key = string.Format("{0:X2}{1:X2}", woi.TableId, woi.RowId);
                Dh960WorkOrderItem cachedWoi;
                if (cache_.ContainsKey(key))
                    cachedWoi =(Dh960WorkOrderItem) cache_[key];
                else
                {
                    // The incoming item itself is stored in the cache.
                    cachedWoi = woi;
                    cache_[key] = cachedWoi;
                }
                // On a hit, the cached item takes the new data and keeps its own AccessMode and
                // other fields. On a miss this assigns the item its own data.
                cachedWoi.RawData = woi.RawData;
                ri.TableId = woi.TableId;
                ri.RowId = woi.RowId;
                ri.ByteLen = woi.ByteLen;
                ri.RawData = cachedWoi.RawData;
                ri.Result = Dh960Report.enReportResult.Ok;
            }

            return (true);
        }

        /// <summary>
        /// Returns an Ok report with no items and leaves the cache as it is.
        /// </summary>
        private bool Reset(Dh960WorkOrder wo, out Dh960Report report)
        {
            report = new Dh960Report(wo);
            // For simulator the work order is ready ...
            report.OverallResult = Dh960Report.enReportResult.Ok;

            return (true);
        }

        /// <summary>
        /// On a miss the caller's own item object is cached, and its RawData is overwritten with
        /// ByteLen zero bytes. The caller's item therefore changes as well.
        /// </summary>
        protected Dh960WorkOrderItem GetFromCache(Dh960WorkOrderItem item)
        {
            string key = string.Format("{0:X2}{1:X2}", item.TableId, item.RowId);
            Dh960WorkOrderItem newItem;
            if (cache_.ContainsKey(key))
            {
                newItem = (Dh960WorkOrderItem)cache_[key];
            }
            else
            {
                newItem = item;
                newItem.RawData = new RawData(new byte[item.ByteLen]);
                cache_[key] = newItem;
            }

            return (newItem);
        }

        /// <summary>
        /// If the table and row already have an entry, that entry is returned unchanged and value
        /// is ignored. A new entry gets Full access and value as its data.
        /// </summary>
        protected Dh960WorkOrderItem AddtoCache(byte tableId, byte rowId, byte[] value)
        {
            string key = string.Format("{0:X2}{1:X2}", tableId, rowId);
            Dh960WorkOrderItem newItem;
            if (cache_.ContainsKey(key))
            {
                newItem = (Dh960WorkOrderItem)cache_[key];
            }
            else
            {
                newItem = new Dh960WorkOrderItem();
                newItem.TableId = tableId;
                newItem.RowId = rowId;
                newItem.AccessMode = enAccessMode.Full;
                // The length is cast to byte, so an array longer than 255 bytes wraps, for example
                // 300 becomes 44.
                newItem.ByteLen = (byte)value.Length;
                newItem.RawData = new RawData(value);
                cache_[key] = newItem;
            }

            return (newItem);
        }
        #endregion

    }
}
