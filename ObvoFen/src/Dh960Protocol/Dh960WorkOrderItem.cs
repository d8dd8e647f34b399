/*
 * Holds one row, identified by table and row ids, with its byte length, raw data, access mode,
 * optional flag and start and end times. Readability and writability depend on the access mode and
 * on a version-support flag that QueryVersionDbSupport handlers can update just before it is read.
 * The ids, length and data round-trip through one XML element with four attributes; the access
 * mode, optional flag and times are not written.
 */
using System;
using System.Xml.Linq;
using ObvoFen.Common;
using ObvoFen.MeterProxyLib;

namespace ObvoFen.Dh960Protocol
{
    public class Dh960WorkOrderItem
    {
        const string NAME = "Dh960WorkOrderItem";

        const string ATTRNAME_TABLEID = "TableId";
        const string ATTRNAME_ROWID = "RowId";
        const string ATTRNAME_BYTELEN = "ByteLen";
        const string ATTRNAME_RAWDATA = "RawData";


        /// <summary>
        /// Raised with this item as sender on each IsReadable or IsWritable read that gets past the
        /// access-mode check.
        /// </summary>
        public event EventHandler QueryVersionDbSupport;

        protected int tableId_ ;
        protected int rowId_ ;
        protected RawData rawData_ = new RawData();
        protected bool isOptional_ ;
        protected int byteLen_ ;
        protected enAccessMode accessMode_ ;

        public Dh960WorkOrderItem()
        {
            // Starts true, so with no handlers attached only the access mode decides.
            IsSupportedByCurrentSoftwareVersion = true;
        }

        public int TableId
        {
            get { return tableId_; }
            set { tableId_ = value; }
        }

        public int RowId
        {
            get { return rowId_; }
            set { rowId_ = value; }
        }

        public RawData RawData
        {
            get { return rawData_; }
            set { rawData_ = value; }
        }

        public bool IsOptional
        {
            get { return isOptional_; }
            set { isOptional_ = value; }
        }

        public int ByteLen
        {
            get { return byteLen_; }
            set { byteLen_ = value; }
        }

        public enAccessMode AccessMode
        {
            get { return accessMode_; }
            set { accessMode_ = value; }
        }

        public bool IsSupportedByCurrentSoftwareVersion
        {
            get;
            set;
        }

        public bool IsReadable
        {
            get
            {
                // Readable when the mode is neither None nor WriteOnly and the software version
                // supports the row; handlers are asked as for IsWritable.
                if (AccessMode == enAccessMode.None || AccessMode == enAccessMode.WriteOnly)
                    return false;
                // Handlers run synchronously, and the flag is read after they return, so a handler
                // that clears it makes this property false.
                if (this.QueryVersionDbSupport != null)
                    this.QueryVersionDbSupport(this, new EventArgs());
                return IsSupportedByCurrentSoftwareVersion;
            }
        }
        public bool IsWritable
        {
            get
            {
                // None and ReadOnly return before any handler is raised.
                if (AccessMode == enAccessMode.None || AccessMode == enAccessMode.ReadOnly)
                    return false;
                if (this.QueryVersionDbSupport != null)
                    this.QueryVersionDbSupport(this, new EventArgs());
                return IsSupportedByCurrentSoftwareVersion;
            }
        }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public TimeSpan ElapsedTime
        {
            get
            {
                // Zero when neither time is set, and negative if EndTime is earlier than
                // StartTime.
                return this.EndTime - this.StartTime;
            }
        }

        public DateTime MiddleTime
        {
            get
            {
                // Start 10:00:00 and end 10:00:10 give 10:00:05; an odd tick count loses half a
                // tick to integer division.
                return StartTime.AddTicks(ElapsedTime.Ticks/2);
            }
        }

        public virtual void DeserializeFromXml(XElement xmlNode)
        {
            // Returns without changes for a null element or a differently named one.
            if (xmlNode == null || xmlNode.Name != NAME)
                return;
            // A missing attribute or non-integer text throws partway through, leaving earlier
            // properties updated and later ones at their old values.
            try
            {
                TableId =Int32.Parse(xmlNode.Attribute(ATTRNAME_TABLEID).Value);
                RowId = Int32.Parse(xmlNode.Attribute(ATTRNAME_ROWID).Value);
                ByteLen = Int32.Parse(xmlNode.Attribute(ATTRNAME_BYTELEN).Value);
                RawData = new RawData(xmlNode.Attribute(ATTRNAME_RAWDATA).Value);
            }
            catch (Exception ex)
            {
                // The error is only written to the console; the caller is not told.
                Console.WriteLine("Dh960WorkOrderItem.DeserializeFromXml exception=" + ex.Message);
            }
        }

        public virtual XElement SerializeToXml()
        {
            // RawData is written as its HexString, which DeserializeFromXml reads back through the
            // RawData string constructor.
            XElement xElement = new XElement(NAME,
                new XAttribute(ATTRNAME_TABLEID, TableId.ToString()),
                new XAttribute(ATTRNAME_ROWID, RowId.ToString()),
                new XAttribute(ATTRNAME_BYTELEN, ByteLen.ToString()),
                new XAttribute(ATTRNAME_RAWDATA, RawData.HexString)
                );
            return xElement;
        }
    }
}
