/*
 * Runs Dh971 read work orders against a concentrator reached through a ZVEI COM device channel.
 * ExecuteTransaction sends each order to Read, Write or Set. Read first checks the session: a
 * session idle too long is closed, and it is reopened when autoconnect is on. SplitWorkOrder then
 * groups the items by message size and by table, row and cell. Each group becomes a hex request
 * sent synchronously, and the hex reply is cut into one report item per order item. The channel is
 * created lazily from CommPortName by the DeviceChannel getter, and transaction ids cycle through
 * a fixed range.
 */
using System;
using System.Collections;
using ObvoFen.MeterProxyLib;

namespace ObvoFen.Dh971Protocol
{
    public class Dh971ZveiAdapter : IDh971Adapter
    {
        protected ZVEIOBJECTSLIBLib.IDh971 deviceChannel_;
        /// <summary>
        /// Upper bound on the summed item lengths of one request, used by SplitWorkOrder. Changing
        /// it changes how many requests a read needs.
        /// </summary>
        protected int maxMessageLen_ = 60;
        protected ZVEIOBJECTSLIBLib.enConnectionSpeed startSpeed_;
        protected ZVEIOBJECTSLIBLib.enConnectionSpeed sessionSpeed_;
        /// <summary>
        /// The default is 24 characters, the only length the AccessKey setter accepts.
        /// </summary>
        protected string accessKey_ = "000000000000000000000000";
        protected bool enableAutoconnect_;
        /// <summary>
        /// Starts at MinValue, so the first DisconnectByTimeout call always closes the session,
        /// which also creates the channel.
        /// </summary>
        protected DateTime lastMessageTimeStamp_ = DateTime.MinValue;
        protected ZVEIOBJECTSLIBLib.enErrCode lastError_;
        protected int requestTransactionId_ = 0;
        protected string commPortName_;
        /// <summary>
        /// Transaction ids handed out by GetNewRequestTransactionId cycle through 10000 to 12047.
        /// </summary>
        protected const int GB_MIN_TRANSACTION_ID = 10000;
        protected const int GB_MAX_TRANSACTION_ID = 12047;
        protected const int TB_MIN_TRANSACTION_ID = 12048;
        protected const int TB_MAX_TRANSACTION_ID = 19999;

        ZVEIOBJECTSLIBLib.ZveiDeviceManagerClass deviceManager_ = new ZVEIOBJECTSLIBLib.ZveiDeviceManagerClass();
        ZVEIOBJECTSLIBLib.ZveiGenericDevice genericDevice_;
        ZVEIOBJECTSLIBLib.ZveiConcentrator concentrator_;

        #region IDh971Channel Members

        /// <summary>
        /// A None type and any unlisted type throw. Set throws NotSupportedException. Write returns
        /// true with an empty report and sends nothing.
        /// </summary>
        bool IDh971Adapter.ExecuteTransaction(Dh971WorkOrder wo, out Dh971Report report)
        {
            bool result = false;

            switch (wo.Type)
            {
                case Dh971WorkOrder.enWorkOrderType.None:
                    throw (new Exception("Invalid work order type"));
                case Dh971WorkOrder.enWorkOrderType.Read:
                    result = Read(wo, out report);
                    break;
                case Dh971WorkOrder.enWorkOrderType.Write:
                    result = Write(wo, out report);
                    break;
                case Dh971WorkOrder.enWorkOrderType.Set:
                    result = Set(wo, out report);
                    break;
                default:
                    throw (new Exception("Invalid work order type"));
            }

            return (result);
        }

        /// <summary>
        /// Reads deviceChannel_ directly, so it is false until the DeviceChannel getter has run.
        /// </summary>
        bool IDh971Adapter.IsConnected()
        {
            if (deviceChannel_ != null && deviceChannel_.SessionIsOpen)
                return (true);
            else
                return false;
        }

        bool IDh971Adapter.Connect()
        {
            return (Connect());
        }

        void IDh971Adapter.Disconnect()
        {
            Disconnect();
        }

        #endregion

        protected bool Set(Dh971WorkOrder wo, out Dh971Report report)
        {
            throw (new NotSupportedException("Set work orders are not supported"));
        }

        protected bool Write(Dh971WorkOrder wo, out Dh971Report report)
        {
            report = new Dh971Report();
            return (true);
        }

        /// <summary>
        /// Groups items into requests whose summed lengths stay under maxMessageLen_. The first
        /// group is created empty and dropped at the end if a split on the first item (or no item)
        /// left it so. Items whose access mode doesn't match the order type are skipped. tableId
        /// ends up as the table of the last accepted item.
        /// </summary>
        private bool SplitWorkOrder(Dh971WorkOrder wo, out ArrayList requestList, out byte tableId)
        {
            // Running byte counts of the current group. After a split both restart at 1, so each
            // new group counts one byte besides its items.
            int byteLen_write = 0;
            int byteLen_read = 0;
            tableId = 0;
            bool split;
            requestList = new ArrayList();
            requestList.Add(new ArrayList());
            bool skipItem;
            Dh971WorkOrderItem prev = null;
            foreach (Dh971WorkOrderItem woi in wo.Items)
            {
                skipItem = false;
                split = true;
                switch (wo.Type)
                {
                    case Dh971WorkOrder.enWorkOrderType.None:
                        throw (new Exception("SplitWordOrder Invalid Work Order Type"));
                    case Dh971WorkOrder.enWorkOrderType.Read:
                        if (woi.AccessMode == enAccessMode.Full || woi.AccessMode == enAccessMode.ReadOnly)
                        {
                            // Example: with maxMessageLen_ 60, 58 bytes so far and a 4-byte item,
                            // 62 > 60, so a new group is started. A group holds either whole rows
                            // or cells of one table and row, so a change of those starts one too.
                            split = (byteLen_read + woi.ByteLen > maxMessageLen_ || (prev != null
                                && (prev.CellId == Dh971WorkOrderItem.INVALID_CELL_ID ? woi.CellId != Dh971WorkOrderItem.INVALID_CELL_ID
                                    : woi.CellId == Dh971WorkOrderItem.INVALID_CELL_ID || prev.TableId != woi.TableId || prev.RowId != woi.RowId))) ? true : false;
                        }
                        else
                            skipItem = true;
                        break;
                    case Dh971WorkOrder.enWorkOrderType.Write:
                        if (woi.AccessMode == enAccessMode.WriteOnly || woi.AccessMode == enAccessMode.Full)
                        {
                            // Each write item counts its length plus one byte. For example, 55
                            // bytes so far and a 4-byte item give 60, which is not above 60, so no
                            // split. A following 1-byte item gives 62 and starts a new group.
                            split = (byteLen_write + woi.ByteLen + 1 > maxMessageLen_) ? true : false;
                            byteLen_write += woi.ByteLen + 1;
                        }
                        else
                            skipItem = true;
                        break;
                    default:
                        throw (new Exception("SplitWordOrder Invalid Work Order Type"));
                }

                if (!skipItem)
                {
                    if (split)
                    {
                        requestList.Add(new ArrayList());
                        byteLen_read = 1;
                        byteLen_write = 1;
                    }
                    ((ArrayList)requestList[requestList.Count - 1]).Add(woi); 
                    // The read length of an accepted item is counted here, once.
                    byteLen_read += woi.ByteLen;
                    tableId = woi.TableId;
                    prev = woi;
                }

            }

            if (((ArrayList)requestList[0]).Count == 0)
                requestList.RemoveAt(0);
            return (true);
        }

        /// <summary>
        /// Takes effect on the next SplitWorkOrder. No range is enforced here.
        /// </summary>
        public int MaxMessageLen { get { return maxMessageLen_; } set { maxMessageLen_ = value; } }
        public ZVEIOBJECTSLIBLib.enConnectionSpeed StartSpeed { get { return startSpeed_; } set { startSpeed_ = value; } }
        public ZVEIOBJECTSLIBLib.enConnectionSpeed SessionSpeed { get { return sessionSpeed_; } set { sessionSpeed_ = value; } }
        public bool EnableAutoConnect { get { return enableAutoconnect_; } set { enableAutoconnect_ = value; } }
        /// <summary>
        /// A value that is not 24 characters long throws and leaves the old key. A null value
        /// throws a NullReferenceException from the Length check.
        /// </summary>
        public string AccessKey
        {
            get
            {
                return (accessKey_);
            }
            set
            {
                if (value.Length != 24)
                {
                    throw (new Exception("Invalid key lenght"));
                }
                accessKey_ = value;
            }
        }
        public ZVEIOBJECTSLIBLib.enErrCode LastError { get { return (lastError_); } set { lastError_ = value; } }
        public string CommPortName { get { return (commPortName_); } set { commPortName_ = value; } }

        /// <summary>
        /// Runs the idle check first, so a session that timed out is closed even if it would be
        /// reused. With autoconnect on, a closed session is reopened with the stored key and
        /// speeds.
        /// </summary>
        private bool ConnectionIsOk()
        {
            bool result = true;

            DisconnectByTimeout();

            if (DeviceChannel.SessionIsOpen)
                return (true);

            if (enableAutoconnect_)
            {
                result = Connect(accessKey_, startSpeed_, sessionSpeed_);
            }


            return (result);
        }

        /// <summary>
        /// Returns true when it closed the session. This also happens when nothing was open,
        /// because the timestamp is old or is still MinValue.
        /// </summary>
        protected bool DisconnectByTimeout()
        {
            DateTime now = DateTime.Now;
            // A session idle for more than 55 seconds is closed before the next request.
            // lastMessageTimeStamp_ is set on connect and after each message.
            if ((now - lastMessageTimeStamp_).TotalSeconds > 55)
            {
                Disconnect();
                return (true);
            }
            else
                return (false);
        }

        /// <summary>
        /// Goes through the DeviceChannel getter, so with an unknown CommPortName this throws
        /// "Invalid portName".
        /// </summary>
        private void Disconnect()
        {
            DeviceChannel.CloseSession();
            // Closing resets the error.
            lastError_ = ZVEIOBJECTSLIBLib.enErrCode.ErrCodeOk;
        }

        public bool Connect()
        {
            return (Connect(accessKey_, startSpeed_, sessionSpeed_));
        }
        /// <summary>
        /// Stores the key and speeds for later autoconnects and restarts the transaction ids at
        /// 10000 before opening.
        /// </summary>
        public bool Connect(string accessKey, ZVEIOBJECTSLIBLib.enConnectionSpeed startSpeed, ZVEIOBJECTSLIBLib.enConnectionSpeed sessionSpeed)
        {
            accessKey_ = accessKey;
            startSpeed_ = startSpeed;
            sessionSpeed_ = sessionSpeed;
            requestTransactionId_ = Dh971ZveiAdapter.GB_MIN_TRANSACTION_ID;

            lastError_ = DeviceChannel.OpenSession(accessKey_, true, 3000, 300);

            // On success the idle timer starts from now. On failure the error code decides: Busy
            // or ConnectionAlreadyOpen still count as success, but the timestamp is not refreshed.
            if (((IDh971Adapter)this).IsConnected() == true)
            {
                lastMessageTimeStamp_ = System.DateTime.Now;
                lastError_ = ZVEIOBJECTSLIBLib.enErrCode.ErrCodeOk;
                return (true);
            }
            else
            {

                return IsSuccess(lastError_);
            }
        }

        private bool IsSuccess(ZVEIOBJECTSLIBLib.enErrCode errCode)
        {
            return (errCode == ZVEIOBJECTSLIBLib.enErrCode.ErrCodeOk
                || errCode == ZVEIOBJECTSLIBLib.enErrCode.ErrCodeBusy
                || errCode == ZVEIOBJECTSLIBLib.enErrCode.ErrCodeConnectionAlreadyOpen);
        }

        /// <summary>
        /// Groups are sent one after another. The first group whose error code is neither Ok nor
        /// Busy marks its items Nack, sets the overall result to Nack and stops, so later groups
        /// are never sent.
        /// </summary>
        protected bool Read(Dh971WorkOrder wo, out Dh971Report report)
        {
            string requestData;
            object actualBitrate = new object();
            object eventDecoded = new object();
            object packetsLost = new object();
            object accessLink = new object();
            object responseData = new object();
            ZVEIOBJECTSLIBLib.enErrCode errCode = ZVEIOBJECTSLIBLib.enErrCode.ErrCodeOk;
            byte tableId;

            ArrayList requestList = new ArrayList();

            report = new Dh971Report();

            if (!ConnectionIsOk())
            {
                report.OverallResult = Dh971Report.enReportResult.NotConnected;
                return (false);
            }

            report.OverallResult = Dh971Report.enReportResult.Ok;


            // With no matching items the list is empty, so no request is sent and the report is Ok
            // with the initial Ok error code.
            if (SplitWorkOrder(wo, out requestList, out tableId) == false)
            {
                return (false);
            }


            foreach (ArrayList arr in requestList)
            {

                // SplitWorkOrder puts cell items and whole-row items in different groups, so the
                // first item decides for the whole group.
                bool sparse = IsSparseRequest(arr);
                if (sparse)
                {
                    // Sparse request format: opcode 02, table, the first item's row as 4 hex
                    // digits, then one cell byte per item. SplitWorkOrder keeps the cells of a
                    // group in that table and row.
                    requestData = string.Format("{0:X2}", Dh971Dispatcher.READTAB_SPARSECELLS_REQ);
                    requestData += string.Format("{0:X2}{1:X4}", ((Dh971WorkOrderItem)arr[0]).TableId, ((Dh971WorkOrderItem)arr[0]).RowId);
                    foreach (Dh971WorkOrderItem woi in arr)
                    {
                        requestData += string.Format("{0:X2}", woi.CellId);
                    }
                }
                else
                {
                    // Row requests list every item's row as four hex digits, for example rows 1
                    // and 2 append "00010002".
                    requestData = string.Format("{0:X2}", Dh971Dispatcher.READTAB_SPARSEROWS_REQ);
                    foreach (Dh971WorkOrderItem woi in arr)
                    {
                        requestData += string.Format("{0:X4}", woi.RowId);
                    }
                }
                // The ref objects receive the COM call's outputs. Only responseData is read
                // afterwards.
                errCode = deviceChannel_.SendMessageSync(1, 2, GetNewRequestTransactionId(),
                    1, requestData, ref actualBitrate, ref eventDecoded, ref packetsLost, ref accessLink, ref responseData);
                // Set after every send, failed or not, so the idle timeout counts from the last
                // message.
                lastMessageTimeStamp_ = DateTime.Now;

                ObvoFen.Common.RawData rd = new ObvoFen.Common.RawData();
                int offset;
                // Each item is cut where the one before it ends. Offset 2 skips one hex byte of
                // the row reply.
                if (sparse)
                    offset = 0;
                else
                    offset = 2;
                foreach (Dh971WorkOrderItem woi in arr)
                {
                    Dh971ReportItem ri = report.AddItem();
                    ri.TableId = woi.TableId;
                    ri.RowId = woi.RowId;

                    if (errCode == ZVEIOBJECTSLIBLib.enErrCode.ErrCodeOk
                        || errCode == ZVEIOBJECTSLIBLib.enErrCode.ErrCodeBusy)
                    {
                        string rxStr = (string)responseData;
                        // Example for a row reply with items of 2 and 3 bytes: the first takes 4
                        // hex characters from offset 2, the second takes 6 characters from offset
                        // 6. A reply shorter than that makes Substring throw.
                        rd.HexString = rxStr.Substring(offset, woi.ByteLen * 2);
                        ri.Result = Dh971Report.enReportResult.Ok;
                        ri.RawData = rd.ByteArray;
                        offset += woi.ByteLen * 2;
                    }
                    else
                    {
                        ri.Result = Dh971Report.enReportResult.Nack;
                    }
                }

                if (errCode != ZVEIOBJECTSLIBLib.enErrCode.ErrCodeOk &&
                    errCode != ZVEIOBJECTSLIBLib.enErrCode.ErrCodeBusy)
                {
                    report.OverallResult = Dh971Report.enReportResult.Nack;
                    report.DhErrCode = errCode;
                    return (false);
                }
            }


            // The code of the last group sent, Ok or Busy.
            report.DhErrCode = errCode;
            return (true);
        }

        /// <summary>
        /// Returns the current id and then advances it. After 12047 is handed out, the next id is
        /// 10000.
        /// </summary>
        private int GetNewRequestTransactionId()
        {
            int lastId = requestTransactionId_++;
            if (requestTransactionId_ > GB_MAX_TRANSACTION_ID)
            {
                requestTransactionId_ = GB_MIN_TRANSACTION_ID;
            }
            return (lastId);
        }

        /// <summary>
        /// An empty group throws. A group is sparse when its first item names a cell.
        /// </summary>
        protected bool IsSparseRequest(ArrayList req)
        {
            if (req.Count == 0)
                throw (new Exception("Invalid request"));
            if (((Dh971WorkOrderItem)req[0]).CellId == Dh971WorkOrderItem.INVALID_CELL_ID)
                return(false);
            else
                return(true);
        }

        /// <summary>
        /// Built once. The port is looked up by CommPortName, the device is set to the concentrator
        /// type, and its IDh971 interface is cached.
        /// </summary>
        protected ZVEIOBJECTSLIBLib.IDh971 DeviceChannel
        {
            get
            {
                int deviceCount;
                if (deviceChannel_ != null)
                    return (deviceChannel_);


                // Creation of initial device list
                deviceCount = deviceManager_.DeviceCount;

                // Retrive device with the specified port name
                genericDevice_ = deviceManager_.get_device(commPortName_);

                if (genericDevice_ == null)
                    throw (new Exception("Invalid portName"));


                genericDevice_.DeviceType = ZVEIOBJECTSLIBLib.enDeviceType.enDevTypeActarisConcentrator;
                concentrator_ = genericDevice_.Concentrator;
                // If the concentrator does not implement IDh971, the as cast gives null, the field
                // stays null, and the next access repeats the lookup.
                deviceChannel_ = concentrator_ as ZVEIOBJECTSLIBLib.IDh971;

                return (deviceChannel_);
            }
        }
    }
}
