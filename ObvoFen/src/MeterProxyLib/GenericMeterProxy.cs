using System.Collections.Generic;
using ObvoFen.Common;
using ObvoFen.Dh960Protocol;

namespace ObvoFen.MeterProxyLib
{
    /// <summary>
    /// Front object for one meter. A client reaches the meter through the adapter it posts work
    /// orders to, with the meter's address, repeater chain and per-operation security level. An
    /// emulated meter answers work orders from the memory model instead.
    /// </summary>
    public class GenericMeterProxy
    {
        public enum enOperation
        {
            Read,
            Write,
            Set
        }

        public enum enSecurityLevel
        {
            None,
            Authentication,
            Encryption,
            AuthenticationAndEncryption
        }

        protected SortedList<enOperation, enSecurityLevel> securityLevels_ = new SortedList<enOperation, enSecurityLevel>();

        public GenericMeterProxy()
        {
            AbsoluteAddress = new RawData(6);
            RepeaterChain = new List<RawData>();
        }

        #region Properties

        public RawData AbsoluteAddress { get; set; }
        public List<RawData> RepeaterChain { get; set; }

        /// <summary>
        /// The adapter work orders are posted to.
        /// </summary>
        public IDh960Adapter Adapter { get; set; }

        /// <summary>
        /// The rows an emulated meter answers from.
        /// </summary>
        public MeterMemoryModel MemoryModel { get; set; }

        #endregion Properties

        #region Work orders

        /// <summary>
        /// A Set goes to the meter as a write.
        /// </summary>
        public static Dh960WorkOrder.enType Operation2WorkOrderType(enOperation op)
        {
            return op == enOperation.Read ? Dh960WorkOrder.enType.Read : Dh960WorkOrder.enType.Write;
        }

        /// <summary>
        /// None for an operation never set.
        /// </summary>
        public enSecurityLevel GetOperationSecurityLevel(enOperation op)
        {
            enSecurityLevel level;
            securityLevels_.TryGetValue(op, out level);
            return level;
        }

        public void SetOperationSecurityLevel(enOperation op, enSecurityLevel level)
        {
            securityLevels_[op] = level;
        }

        public bool PostWorkOrder(Dh960WorkOrder wo)
        {
            return Adapter.PostWorkOrder(wo);
        }

        /// <summary>
        /// Runs the order to its end.
        /// </summary>
        public bool ProcessWorkOrder(Dh960WorkOrder wo, out Dh960Report report)
        {
            return Adapter.ProcessWorkOrder(wo, out report);
        }

        #endregion Work orders

        #region Emulation

        /// <summary>
        /// Answers a read from the memory model: one report item per order item, Ok with the row's
        /// bytes, or InvalidItem with no bytes for a row the model lacks.
        /// </summary>
        public bool ReadCache(Dh960WorkOrder wo)
        {
            foreach (Dh960WorkOrderItem item in wo.ItemList)
            {
                Dh960ReportItem repItem = wo.Report.AddItem();
                repItem.TableId = item.TableId;
                repItem.RowId = item.RowId;
                MeterRow row = MemoryModel.FindRow(item.TableId, item.RowId);
                if (row != null)
                {
                    repItem.ByteLen = row.ByteLen;
                    repItem.RawData.HexString = row.RawData.HexString;
                    repItem.Result = Dh960Report.enReportResult.Ok;
                }
                else
                    repItem.Result = Dh960Report.enReportResult.InvalidItem;
            }
            wo.Report.OverallResult = Dh960Report.enReportResult.Ok;
            return true;
        }

        /// <summary>
        /// Copies each item's bytes into its row. A row the model lacks, or bytes of another
        /// length, make the report a Nack; the other rows are still written.
        /// </summary>
        public bool WriteCache(Dh960WorkOrder wo)
        {
            bool result = true;
            foreach (Dh960WorkOrderItem item in wo.ItemList)
            {
                MeterRow row = MemoryModel.FindRow(item.TableId, item.RowId);
                if (row == null || !row.Update(item.RawData.ByteArray))
                    result = false;
            }
            if (!result)
                wo.Report.OverallResult = Dh960Report.enReportResult.Nack;
            return result;
        }

        /// <summary>
        /// 0 for a row the model lacks.
        /// </summary>
        public int GetByteLen(byte tableId, byte rowId)
        {
            MeterRow row = MemoryModel.FindRow(tableId, rowId);
            return row == null ? 0 : row.ByteLen;
        }

        #endregion Emulation
    }
}
