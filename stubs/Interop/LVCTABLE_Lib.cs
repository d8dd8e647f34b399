// Stand-in for the LVCTABLE COM type library (LVC table model), which cannot be had here: TableModel.Load reads a plain XML model file.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace LVCTABLE_Lib
{
    public enum enDataType { Selector, Binary, BCD, Bitmapped, DateAndTime, String, Tariff, Version, Integer }

    public enum enValueDataType { Binary, BCD, Bitmapped, DateAndTime, String, Tariff, Version, Integer }

    public interface ILvcTable_SubFieldMap
    {
        void MoveFirst();
        bool GetPair(ref string key, ref SubField subField);
        void MoveNext();
    }

    public interface ILvcTable_CellMap
    {
        int GetSize();
        void MoveFirst();
        bool GetPair(ref string key, ref Cell cell);
        void MoveNext();
    }

    public interface ILvcTable_RowStructure
    {
        ILvcTable_CellMap CellMap { get; }
    }

    /// <summary>
    /// Named entries in file order, walked by MoveFirst / GetPair / MoveNext.
    /// </summary>
    public class PairMap<T>
    {
        internal readonly List<KeyValuePair<string, T>> pairs_ = new List<KeyValuePair<string, T>>();
        private int position_;

        public int GetSize() { return pairs_.Count; }

        public void MoveFirst() { position_ = 0; }

        public void MoveNext() { position_++; }

        public bool GetPair(ref string key, ref T value)
        {
            if (position_ >= pairs_.Count)
            {
                return false;
            }
            key = pairs_[position_].Key;
            value = pairs_[position_].Value;
            return true;
        }
    }

    public class SubFieldMap : PairMap<SubField>, ILvcTable_SubFieldMap { }

    public class CellMap : PairMap<Cell>, ILvcTable_CellMap { }

    public class SubField
    {
        public int BitLen { get; internal set; }
        public int BitOffset { get; internal set; }
        public string Description_ENG { get; internal set; }
        public enValueDataType ValueDataType { get; internal set; }
    }

    public class Cell
    {
        public int index { get; internal set; }
        public string Name { get; internal set; }
        public string Description_ENG { get; internal set; }
        public int ByteLen { get; internal set; }
        public enDataType DataType { get; internal set; }
        public bool Optional { get; internal set; }
        public object SubFieldMap { get; internal set; }
    }

    public class RowStructure : ILvcTable_RowStructure
    {
        public ILvcTable_CellMap CellMap { get; internal set; }
    }

    /// <summary>
    /// A table model read from a file such as
    /// &lt;Table Id="7" Name="Status" Description="..." Rows="2"&gt;
    ///   &lt;Cell Index="0" Name="Flags" ByteLen="1" Type="Selector" Optional="false"&gt;
    ///     &lt;SubField Name="Alarm" BitOffset="0" BitLen="1" Type="Bitmapped" Description="..."/&gt;
    ///   &lt;/Cell&gt;
    /// &lt;/Table&gt;
    /// Description and Optional may be left out; every other attribute must be there.
    /// </summary>
    public class TableModel
    {
        public int Id { get; private set; }
        public string Name { get; private set; }
        public string Description_ENG { get; private set; }
        public int MaxRowNumber { get; private set; }
        public RowStructure RowStructure { get; private set; }

        /// <summary>
        /// Returns false, and keeps the model as it was, when the file is missing or is not such a model.
        /// </summary>
        public bool Load(string modelFileName)
        {
            try
            {
                XElement table = XDocument.Load(modelFileName).Root;
                if (table.Name != "Table")
                {
                    return false;
                }
                CellMap cells = new CellMap();
                foreach (XElement c in table.Elements("Cell"))
                {
                    SubFieldMap subFields = new SubFieldMap();
                    foreach (XElement s in c.Elements("SubField"))
                    {
                        subFields.pairs_.Add(new KeyValuePair<string, SubField>(Text(s, "Name"), new SubField
                        {
                            BitOffset = Number(s, "BitOffset"),
                            BitLen = Number(s, "BitLen"),
                            ValueDataType = Enum.Parse<enValueDataType>(Text(s, "Type")),
                            Description_ENG = (string)s.Attribute("Description") ?? "",
                        }));
                    }
                    Cell cell = new Cell
                    {
                        index = Number(c, "Index"),
                        Name = Text(c, "Name"),
                        Description_ENG = (string)c.Attribute("Description") ?? "",
                        ByteLen = Number(c, "ByteLen"),
                        DataType = Enum.Parse<enDataType>(Text(c, "Type")),
                        Optional = (bool?)c.Attribute("Optional") ?? false,
                        SubFieldMap = subFields,
                    };
                    cells.pairs_.Add(new KeyValuePair<string, Cell>(cell.Name, cell));
                }
                int id = Number(table, "Id");
                string name = Text(table, "Name");
                int rows = Number(table, "Rows");

                Id = id;
                Name = name;
                Description_ENG = (string)table.Attribute("Description") ?? "";
                MaxRowNumber = rows;
                RowStructure = new RowStructure { CellMap = cells };
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Text(XElement e, string attribute)
        {
            return (string)e.Attribute(attribute) ?? throw new FormatException(e.Name + " lacks " + attribute);
        }

        private static int Number(XElement e, string attribute)
        {
            return int.Parse(Text(e, attribute));
        }
    }
}
