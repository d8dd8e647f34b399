using System;
using System.Linq;
using ObvoFen.MeterProxyLib;

namespace ObvoFen.Dh971Protocol
{
    /// <summary>
    /// DH971 Work Order Item
    /// </summary>
    public class Dh971WorkOrderItem
    {
        /// <summary>
        /// Only the low 32 bits are set, so a 64-bit CellId marks an invalid cell only when it is
        /// exactly 4294967295.
        /// </summary>
        public const ulong INVALID_CELL_ID = 0xFFFFFFFF;
        /// <summary>
        /// Table ID
        /// </summary>
        protected byte tableId_;

        /// <summary>
        /// Row ID
        /// </summary>
        protected ushort rowId_;       
        
        /// <summary>
        /// Cell (Column) ID
        /// </summary>
        protected ulong cellId_;   

        /// <summary>
        /// Raw data
        /// </summary>
        protected byte[] rawData_;

        /// <summary>
        /// Is item optional
        /// </summary>
        protected bool isOptional_;

        /// <summary>
        /// Byte Length (zero if unknown)
        /// </summary>
        protected byte byteLen_;

        /// <summary>
        /// Access mode
        /// </summary>
        protected enAccessMode accessMode_;

        /// <summary>
        /// RowStruct (or null if undefined)
        /// </summary>
        protected byte[] rowStruct_;
        
        /// <summary>
        /// Table ID
        /// </summary>
        public byte TableId
        {
            get { return tableId_; }
            set { tableId_ = value; }
        }

        /// <summary>
        /// Row ID
        /// </summary>
        public UInt16 RowId
        {
            get { return rowId_; }
            set { rowId_ = value; }
        }

        /// <summary>
        /// Cell ID
        /// </summary>
        public UInt64 CellId
        {
            // Note: currently "cellId" implementation is different from embedded one
            // i.e. embeded supports only 32bit, and SmartMeter library uses 64bit
            get { return cellId_; }
            // Any 64-bit value is accepted, and nothing here limits it to 32 bits.
            set { cellId_ = value; }
        }
        
        /// <summary>
        /// RawData
        /// </summary>
        public byte[] RawData
        {
            get { return rawData_; }
            // Stores the caller's array itself, so later changes to that array show here.
            set { rawData_ = value; }
        }

        /// <summary>
        /// IsOptional
        /// </summary>
        public bool IsOptional
        {
            get { return isOptional_; }
            set { isOptional_ = value; }
        }

        /// <summary>
        /// Item byte length
        /// </summary>
        public byte ByteLen
        {
            // A byte, so the length is 0 to 255, with zero meaning unknown. Nothing here checks it
            // against RawData's length.
            get { return byteLen_; }
            set { byteLen_=value; }
        }

        /// <summary>
        /// Access Mode
        /// </summary>
        public enAccessMode AccessMode
        {
            get { return accessMode_; }
            set { accessMode_ = value; }
        }

        /// <summary>
        /// Row Struct (optional, can be null if undefined)
        /// </summary>
        public byte[] RowStruct
        {
            get { return rowStruct_; }
            // Null is allowed and means the row structure is undefined.
            set { rowStruct_ = value; }
        }
    }

    /// <summary>
    /// Represents one Report Item
    /// </summary>
    public class Dh971ReportItem : Dh971WorkOrderItem
    {
        /// <summary>
        /// Action result
        /// </summary>
        protected Dh971Report.enReportResult result_;

        /// <summary>
        /// Result
        /// </summary>
        public Dh971Report.enReportResult Result
        {
            // The report item carries every work order field plus this result.
            get { return result_; }
            set { result_ = value; }
        }
    }

}
