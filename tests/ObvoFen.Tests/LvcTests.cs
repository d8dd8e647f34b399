/*
 * Loads an LVC table from Data/LvcMeterStatus.xml and checks how its cells are found and how row
 * data is split. LvcBaseGbTables finds tables of an LvcMemoryModel by id or by name. A row's
 * RawData is divided among its cells in order of their byte lengths, and a cell's value among its
 * subfields by bit offset. A missing file or a file the loader rejects makes LoadModel return
 * false and leaves Cells null.
 */
using System;
using System.IO;
using ObvoFen.Common;
using ObvoFen.LvcProxyLib;
using Xunit;

namespace ObvoFen.Tests
{
    public class LvcTests
    {
        static readonly string ModelFile = Path.Combine(AppContext.BaseDirectory, "Data", "LvcMeterStatus.xml");

        /// <summary>
        /// Shared by the tests; it fails the calling test if the model file does not load.
        /// </summary>
        static LvcTable Loaded()
        {
            LvcTable table = new LvcTable();
            Assert.True(table.LoadModel(ModelFile));
            return table;
        }

        [Fact]
        public void ModelFileGivesTableWhoseCellsAreFoundByRowColumnIdAndName()
        {
            LvcTable table = Loaded();
            LvcMemoryModel model = new LvcMemoryModel();
            model.AddTable(table);
            LvcBaseGbTables tables = new LvcBaseGbTables(ref model);

            // The model file gives this table id 12 and the name MeterStatus, so both lookups
            // return it.
            Assert.Same(table, tables[12]);
            Assert.Same(table, tables["MeterStatus"]);
            Assert.Equal(2, table.RowCount);
            Assert.Equal(3, table.ColCount);
            // Cells is indexed by row then column id, so row 1 and row 0 hold separate cells with
            // the same id.
            LvcCell energy = table.Cells[1, 1];
            Assert.Equal("Energy", energy.Name);
            Assert.Equal(4, energy.ByteLen);
            Assert.Same(energy, table.Rows[1].GetCellById(1));
            Assert.Same(energy, table.Rows[1].CellsByName["Energy"]);
            Assert.NotSame(energy, table.Cells[0, 1]);

            // A cell set at (row, column) reads back there; a position with no cell is refused.
            LvcTableCache cache = new LvcTableCache(2, 3);
            LvcCell volts = new LvcCell(0) { Name = "Volts" };
            new LvcTableCellMatrix(cache)[0, 2] = volts;
            Assert.Same(volts, cache.GetCell(0, 2));
            Assert.Equal("Invalid cell id", Assert.Throws<Exception>(() => cache.GetCell(0, 0)).Message);
        }

        [Fact]
        public void RowRawDataIsSplitIntoCellsAndSubfields()
        {
            LvcRow row = Loaded().Rows[0];
            // Seven bytes split as cell 0 = 0B, cell 1 = 12345678 and Tariff = 0102.
            row.RawData = new RawData("0B123456780102");

            Assert.Equal("12345678", row.GetCellById(1).RawData.HexString);
            Assert.Equal("0102", ((LvcCell)row.CellsByName["Tariff"]).RawData.HexString);
            LvcCell flags = row.GetCellById(0);
            // 0x0B is binary 1011: the Alarm subfield reads 1, and the subfield from bit offset 1
            // reads 101, which is 5.
            Assert.Equal(1, ((LvcSubfield)flags.SubfieldsByName["Alarm"]).Value);
            Assert.Equal(5, ((LvcSubfield)flags.SubfieldByBitOffset[1]).Value);
            Assert.Equal(0x12345678, row.GetCellById(1).MainSubfield.Value);
            Assert.Equal("0B123456780102", row.RawData.HexString);
            // Data of the wrong total length (3 bytes instead of 7) throws.
            Assert.Throws<Exception>(() => row.RawData = new RawData("0B1234"));
        }

        [Fact]
        public void MissingOrMalformedModelFileIsRefused()
        {
            LvcTable table = new LvcTable();
            Assert.False(table.LoadModel(Path.Combine(AppContext.BaseDirectory, "Data", "NoSuchModel.xml")));
            string broken = Path.GetTempFileName();
            // The file declares two rows and one cell; LoadModel returns false for it.
            File.WriteAllText(broken, "<Table Id=\"3\" Name=\"Broken\" Rows=\"2\"><Cell Index=\"0\" Name=\"X\" Type=\"Binary\"/></Table>");
            Assert.False(table.LoadModel(broken));
            File.Delete(broken);
            Assert.Null(table.Cells);
        }
    }
}
