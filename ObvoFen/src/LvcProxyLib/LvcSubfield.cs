using ObvoFen.Common;

namespace ObvoFen.LvcProxyLib
{
    /// <summary>
    /// A bit field of a cell, read from the cell's RawData (bit 0 is the lowest bit of the cell's last byte).
    /// </summary>
    public class LvcSubfield
    {
        #region fields

        protected RawData rawData_;
        #endregion

        public string Name { get; set; }
        public string Description { get; set; }
        public int BitOffset { get; set; }
        public int BitLen { get; set; }
        public LVCTABLE_Lib.enValueDataType DataType { get; set; }

        /// <summary>
        /// Binds the subfield to the cell's buffer.
        /// </summary>
        public void SetRawData(ref RawData rawData)
        {
            rawData_ = rawData;
        }

        /// <summary>
        /// The field's bits as a number (at most 32 bits).
        /// </summary>
        public int Value { get { return rawData_.GetValue(BitOffset, BitLen); } }
    }
}
