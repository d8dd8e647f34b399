/*
 * Describes a named bit range within a meter row's raw data and writes it out as an XML element
 * whose Value attribute is that range decoded according to ValueDataType. SerializeToXml takes the
 * parent row because the subfield stores only offset, length and type, not the data itself.
 * GetValueToString reads the bits through the row's RawData and sends array types to
 * ArrayValueToString. Decoding errors are logged to the console and leave the value text empty or
 * partial rather than stopping serialization.
 */
using System;
using System.Xml.Linq;
using System.Timers;
using LOGGERATLLib;
using ObvoFen.Common;
using METERTABLE_Lib;
using ZVEIOBJECTSLIBLib;

namespace ObvoFen.MeterProxyLib
{
    public class MeterSubfield : MemoryModelItem
    {
        public const string NODENAME_METERSUBFIELD = "MeterSubfield";
        protected const string ATTRNAME_BITOFFSET = "BitOffset";
        protected const string ATTRNAME_BITLEN = "BitLen";
        protected const string ATTRNAME_DATATYPE = "DataType";
        protected const string ATTRNAME_VALUE = "Value";
        protected const string ATTRNAME_NAME = "Name";

        public MeterSubfield() : base() { }
        /// <summary>
        /// Copies name, bit offset, bit length and data type from a meter table subfield.
        /// </summary>
        public MeterSubfield(METERTABLE_Lib.SubField s) : base() {
            this.Name = s.Name;
            this.BitOffset = s.BitOffset;
            this.BitLen = s.BitLen;
            this.ValueDataType = s.ValueDataType;
        }
        public int BitOffset { get; set; }
        public int BitLen { get; set; }
        public enValueDataType ValueDataType { get; set; }
        /// <summary>
        /// Attributes are added in the order BitLen, BitOffset, DataType, Value, Name, with the
        /// type written as its enum member name.
        /// </summary>
        public XElement SerializeToXml(MeterRow parentRow)
        {
            XElement e = new XElement(NODENAME_METERSUBFIELD);
            e.Add(new XAttribute(ATTRNAME_BITLEN, BitLen));
            e.Add(new XAttribute(ATTRNAME_BITOFFSET, BitOffset));
            e.Add(new XAttribute(ATTRNAME_DATATYPE, Enum.GetName(typeof(enValueDataType), ValueDataType)));
            e.Add(new XAttribute(ATTRNAME_VALUE, GetValueToString(parentRow)));
            e.Add(new XAttribute(ATTRNAME_NAME, Name));
            return e;
        }
        /// <summary>
        /// Type values not listed in the switch produce an empty string.
        /// </summary>
        private string GetValueToString(MeterRow parentRow)
        {
            string s = "";
            try
            {
                switch (ValueDataType)
                {
                    case enValueDataType.Boolean: case enValueDataType.vdtBoolean: s = (Convert.ToBoolean(parentRow.RawData.GetValue(BitOffset, BitLen))).ToString();  break;
                    case enValueDataType.Numeric: case enValueDataType.vdtByte: case enValueDataType.vdtUInt16: case enValueDataType.vdtUInt32:
                    case enValueDataType.DateTimeMeter:   
                    case enValueDataType.Float:
                        s = (parentRow.RawData.GetValue(BitOffset, BitLen)).ToString();
                        break;
                    case enValueDataType.ArrayUint8: case enValueDataType.vdtByteString:
                    case enValueDataType.ArrayUint16: case enValueDataType.vdtInt16Array:
                    case enValueDataType.ArrayUint32: case enValueDataType.vdtUInt32Array: s = ArrayValueToString(parentRow); break;
                    case enValueDataType.DateTimeUnix: 
                        DateTime t = ((uint)parentRow.RawData.GetValue(BitOffset, BitLen)).UInt32ToUnixDate();
                        s = t.ToTimeStampFormat();
                        break;
                    case enValueDataType.String: case enValueDataType.vdtString: case enValueDataType.vdtPassword:
                        // Reads BitLen / 8 whole bytes and prepends each one, so the byte at the
                        // highest offset comes first. For example, bytes 'a', 'b', 'c' at offsets
                        // 0, 8 and 16 give "cba". Leftover bits are ignored.
                        for (int i = 0; i < BitLen / 8; i++)
                            s = Convert.ToChar(parentRow.RawData.GetValue(BitOffset + i * 8, 8)).ToString() + s;
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("MeterSubfield.GetValueAsString exception = " + e.Message + "; RowName=" + parentRow.Name + "; SubfieldName=" + Name);
            }
            return s;
        }
        public void DeserializeFromXml(XElement e)
        {
        }
        /// <summary>
        /// Splits BitLen into whole elements of 8, 16 or 32 bits and joins their values with
        /// commas. For example, ArrayUint16 with BitLen 48 reads three elements at BitOffset, +16
        /// and +32 to give "1,2,3".
        /// </summary>
        private string ArrayValueToString(MeterRow parentRow)
        {
            int elementBitLen;
            string s = "";

            switch (ValueDataType)
            {
                case enValueDataType.ArrayUint8: case enValueDataType.vdtByteString: elementBitLen = 8; break;
                case enValueDataType.ArrayUint16: case enValueDataType.vdtInt16Array: elementBitLen = 16; break;
                case enValueDataType.ArrayUint32: case enValueDataType.vdtUInt32Array: elementBitLen = 32; break;
                default: throw new InvalidOperationException("Array data type expected");
            }

            int count = BitLen / elementBitLen;

            for (int i = 0; i < count; i++)
            {
                ulong b = Convert.ToUInt64(parentRow.RawData.GetValue(BitOffset + i * elementBitLen, elementBitLen));
                s += "," + (b).ToString();
            }
            // Each value was added with a leading comma, so the first character is dropped. With
            // no elements, s is empty and Substring(1) throws, which GetValueToString catches,
            // leaving an empty value.
            return s.Substring(1);
        }
    }
}
