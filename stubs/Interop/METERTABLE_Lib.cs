// Stand-in for the METERTABLE COM type library (meter table model database), which cannot be had here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace METERTABLE_Lib {
    public enum enAccessMode { amAccessNone, amAccessReadOnly, amAccessWriteOnly, amAccessFull }

    public enum enDataType { Boolean, Byte, Int16, Int32, String, ByteArray, Int16Array, Int32Array, Password, DateTime_4Bytes, Date_3Bytes, SubField }

    /// <summary>
    /// Value types of a sub-field. The files of the project were written against two versions of the
    /// library: the vdt names (EnumHelper) and the plain names (MeterSubfield) both stand here.
    /// </summary>
    public enum enValueDataType {
        vdtBoolean, vdtByte, vdtUInt16, vdtUInt32, vdtString, vdtByteString, vdtInt16Array, vdtUInt32Array, vdtPassword,
        Boolean, Numeric, DateTimeMeter, Float, ArrayUint8, ArrayUint16, ArrayUint32, DateTimeUnix, String
    }

    public interface SubField {
        string Name { get; }
        int BitOffset { get; }
        int BitLen { get; }
        enValueDataType ValueDataType { get; }
    }

    /// <summary>
    /// A cursor over a row's sub-fields by name: MoveFirst, then GetPair and MoveNext until GetPair
    /// returns false.
    /// </summary>
    public interface ISubFieldMap {
        void MoveFirst();
        bool GetPair(out string key, out SubField subField);
        void MoveNext();
    }

    public interface Row {
        byte index { get; }
        string Name { get; }
        int ByteLen { get; }
        string Description_ENG { get; }
        bool Optional { get; }
        enDataType DataType { get; }
        ISubFieldMap SubFieldMap { get; }
    }

    /// <summary>
    /// Reads a table model file:
    /// <code>
    /// &lt;Table&gt;
    ///   &lt;Id&gt;1&lt;/Id&gt;
    ///   &lt;Row index="1" Name="Serial" ByteLen="4" DataType="Int32" Optional="false" Description_ENG="..." /&gt;
    ///   &lt;Row index="2" Name="Status" ByteLen="1" DataType="SubField"&gt;
    ///     &lt;SubField Name="Alarm" BitOffset="0" BitLen="1" ValueDataType="Boolean" /&gt;
    ///   &lt;/Row&gt;
    /// &lt;/Table&gt;
    /// </code>
    /// Optional and Description_ENG may be left out.
    /// </summary>
    public static class TableModelReader {
        public static List<Row> ReadRows(string fileName) {
            return XElement.Load(fileName).Elements("Row").Select(e => (Row)new RowClass(e)).ToList();
        }

        private class RowClass : Row {
            public RowClass(XElement e) {
                index = byte.Parse(e.Attribute("index").Value);
                Name = e.Attribute("Name").Value;
                ByteLen = int.Parse(e.Attribute("ByteLen").Value);
                DataType = Enum.Parse<enDataType>(e.Attribute("DataType").Value);
                Optional = (bool?)e.Attribute("Optional") ?? false;
                Description_ENG = (string)e.Attribute("Description_ENG") ?? "";
                SubFieldMap = new SubFieldMapClass(e.Elements("SubField").Select(s => (SubField)new SubFieldClass(s)).ToList());
            }
            public byte index { get; }
            public string Name { get; }
            public int ByteLen { get; }
            public string Description_ENG { get; }
            public bool Optional { get; }
            public enDataType DataType { get; }
            public ISubFieldMap SubFieldMap { get; }
        }

        private class SubFieldClass : SubField {
            public SubFieldClass(XElement e) {
                Name = e.Attribute("Name").Value;
                BitOffset = int.Parse(e.Attribute("BitOffset").Value);
                BitLen = int.Parse(e.Attribute("BitLen").Value);
                ValueDataType = Enum.Parse<enValueDataType>(e.Attribute("ValueDataType").Value);
            }
            public string Name { get; }
            public int BitOffset { get; }
            public int BitLen { get; }
            public enValueDataType ValueDataType { get; }
        }

        private class SubFieldMapClass : ISubFieldMap {
            private readonly List<SubField> subFields_;
            private int position_;
            public SubFieldMapClass(List<SubField> subFields) { subFields_ = subFields; }
            public void MoveFirst() { position_ = 0; }
            public void MoveNext() { position_++; }
            public bool GetPair(out string key, out SubField subField) {
                subField = position_ < subFields_.Count ? subFields_[position_] : null;
                key = subField?.Name;
                return subField != null;
            }
        }
    }
}
