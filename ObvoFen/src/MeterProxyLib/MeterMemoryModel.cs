using System;
using System.Collections.Generic;
using System.IO;
using METERTABLE_Lib;

namespace ObvoFen.MeterProxyLib
{
    /// <summary>
    /// The tables of one meter, by id, and the proxy that reaches the meter. A table is built from
    /// its table model file when it is first asked for; a table with no model file is asked for
    /// through MissingTable.
    /// </summary>
    public class MeterMemoryModel
    {
        protected SortedList<int, MeterTable> tables_ = new SortedList<int, MeterTable>();
        protected SortedList<int, ModelFile> modelFiles_ = new SortedList<int, ModelFile>();

        /// <summary>
        /// A handler may put the table in Table; it is then added to the model.
        /// </summary>
        public event EventHandler<MissingTableArgs> MissingTable;

        public GenericMeterProxy MeterProxy { get; set; }

        public SortedList<int, MeterTable> Tables
        {
            get { return tables_; }
        }

        /// <summary>
        /// Takes note of every valid table model file (*.xml) of the folder and returns their count.
        /// </summary>
        public int AddModelFiles(string folder)
        {
            int count = 0;
            foreach (string fileName in Directory.GetFiles(folder, "*.xml"))
            {
                ModelFile modelFile = new ModelFile(fileName);
                if (modelFile.IsValidModel)
                {
                    modelFiles_[modelFile.TableId] = modelFile;
                    count++;
                }
            }
            return count;
        }

        public void AddTable(MeterTable table)
        {
            table.MemoryModel = this;
            tables_[table.Id] = table;
        }

        /// <summary>
        /// Null when neither a model file nor a MissingTable handler gives the table.
        /// </summary>
        public MeterTable FindTable(int tableId)
        {
            lock (tables_)
            {
                MeterTable table;
                if (tables_.TryGetValue(tableId, out table))
                    return table;

                if (modelFiles_.ContainsKey(tableId))
                {
                    table = new MeterTable(tableId);
                    table.Name = modelFiles_[tableId].TableName;
                    foreach (Row row in TableModelReader.ReadRows(modelFiles_[tableId].FileName))
                        table.AddRow(row);
                }
                else if (MissingTable != null)
                {
                    MissingTableArgs args = new MissingTableArgs() { TableId = tableId, TableName = MeterTable.GetTableName(tableId) };
                    MissingTable(this, args);
                    table = args.Table;
                }

                if (table != null)
                    AddTable(table);
                return table;
            }
        }

        public MeterRow FindRow(int tableId, int rowId)
        {
            MeterTable table = FindTable(tableId);
            return table == null ? null : table.FindRow(rowId);
        }
    }
}
