/*
 * Builds table 1 from the shipped models folder into a MeterMemoryModel whose GenericMeterProxy
 * posts work orders to a Dh960FakeAdapter. Written rows are therefore kept in memory and come back
 * on later reads. The tests cover lookups and the MissingTable event, synchronous and marked-row
 * operations, and row length checks with change notification. They also cover duplicate rows and
 * subfield XML.
 */
using System;
using System.IO;
using System.Linq;
using ObvoFen.Dh960Protocol;
using ObvoFen.MeterProxyLib;
using Xunit;

namespace ObvoFen.Tests
{
    public class MeterModelTests
    {
        /// <summary>Table 1 of the shipped model file, its proxy posting to a Dh960FakeAdapter.</summary>
        internal static MeterTable LoadTable1(out MeterMemoryModel model)
        {
            // The proxy is set before loading so the tables and rows built from the files can post
            // through it.
            model = new MeterMemoryModel() { MeterProxy = new GenericMeterProxy() { Adapter = new Dh960FakeAdapter() } };
            model.AddModelFiles(Path.Combine(AppContext.BaseDirectory, "models"));
            return model.FindTable(1);
        }

        [Fact]
        public void ModelFileBuildsTheTableAndAMissingTableIsAskedFor()
        {
            MeterTable table = LoadTable1(out MeterMemoryModel model);
            MissingTableArgs asked = null;
            // The handler records each request and supplies a table only for id 9; FindTable adds
            // the supplied table to Tables and links it to the model.
            model.MissingTable += (s, e) => { asked = e; if (e.TableId == 9) e.Table = new MeterTable(9); };

            Assert.Equal(new[] { "SerialNumber", "Status", "Label" }, table.RowsById.Values.Select(r => r.Name));
            Assert.Equal(new[] { "Alarm", "Mode" }, model.FindRow(1, 2).Subfields.Select(s => s.Name));
            Assert.Null(model.FindRow(1, 7));
            Assert.Null(model.FindTable(8));
            // An unknown table's name is Tab followed by its id in three digits.
            Assert.Equal("Tab008", asked.TableName);
            Assert.Same(model, model.FindTable(9).MemoryModel);
            Assert.Same(model.FindTable(9), model.Tables[9]);
        }

        [Fact]
        public void DoOperationSyncWritesThroughTheAdapterAndReadsBackIntoTheRows()
        {
            MeterTable table = LoadTable1(out _);
            table.FindRow("SerialNumber").RawData.HexString = "00003039";
            // The fake adapter keeps the written rows, so clearing the serial and reading back
            // restores 00003039.
            Assert.True(table.DoOperationSync(GenericMeterProxy.enOperation.Write));
            table.FindRow("SerialNumber").RawData.HexString = "00000000";

            Assert.True(table.DoOperationSync(GenericMeterProxy.enOperation.Read));
            Assert.Equal("00003039", table.FindRow(1).RawData.HexString);
            // Row 2 was never written with a value, so the read returns one zero byte for its
            // one-byte length.
            Assert.Equal("00", table.FindRow(2).RawData.HexString);
        }

        [Fact]
        public void MarkedOnlyTakesTheMarkedRowsAndCallsBackOnCompletion()
        {
            MeterTable table = LoadTable1(out _);
            // After the marks are cleared, only row 3 is marked for write, so the marked-only
            // order holds that row alone.
            table.ClearMarks();
            table.FindRow(3).SetOperationMark(GenericMeterProxy.enOperation.Write, true);
            Dh960WorkOrder done = null;
            MemoryModelOperation op = new MemoryModelOperation() { OperationCode = GenericMeterProxy.enOperation.Write, MarkedOnly = true, SuccessCallback = wo => done = wo };

            Dh960WorkOrder order = table.DoOperation(op);
            Assert.Equal(new[] { 3 }, order.ItemList.Select(i => i.RowId));
            // With the fake adapter the order finishes before DoOperation returns, and the success
            // callback receives that same order.
            Assert.Same(order, done);
            // No row is marked for read, so a marked-only read order is empty.
            Assert.Empty(table.CreateWorkOrder(GenericMeterProxy.enOperation.Read, true).ItemList);
        }

        [Fact]
        public void RowOperationReadsTheRowThroughThePostedOrder()
        {
            MeterTable table = LoadTable1(out _);
            table.FindRow(2).RawData.HexString = "0B";
            table.FindRow(2).DoOperation(GenericMeterProxy.enOperation.Write);
            table.FindRow(2).RawData.HexString = "00";

            // A row-level operation returns its order already Completed, with the row refreshed
            // from the adapter.
            Dh960WorkOrder wo = table.FindRow(2).DoOperation(GenericMeterProxy.enOperation.Read);
            Assert.Equal(Dh960WorkOrder.enStatus.Completed, wo.Status);
            Assert.Equal("0B", table.FindRow(2).RawData.HexString);
        }

        [Fact]
        public void RowRefusesDataOfAnotherLength()
        {
            MeterRow row = LoadTable1(out _).FindRow(1);
            // Row 1 is four bytes long: two-byte data is refused by Update and throws on
            // assignment, and the row keeps 00000000.
            Assert.False(row.Update(new byte[] { 1, 2 }));
            Assert.ThrowsAny<Exception>(() => row.RawData = new ObvoFen.Common.RawData("0102"));
            Assert.Equal("00000000", row.RawData.HexString);

            int writes = 0;
            ((MemoryModelItem)row).PropertyChanged += (s, e) => writes++;
            ObvoFen.Common.RawData fresh = new ObvoFen.Common.RawData("00000001");
            row.RawData = fresh;
            fresh.SetValue(0, 8, 2);
            // The count includes the assignment and the later SetValue on the assigned buffer; the
            // assertion only needs one notification.
            Assert.NotEqual(0, writes);
        }

        [Fact]
        public void ADuplicateRowReplacesTheOldOneInBothIndexes()
        {
            MeterTable table = new MeterTable(5);
            // Adding id 1 again replaces row A, so the name A goes too. Adding id 2 with the name
            // B then replaces that row, so id 1 goes, leaving name B under id 2.
            table.AddRow(1, "A");
            table.AddRow(1, "B");
            table.AddRow(2, "B");
            Assert.Equal(new[] { "B" }, table.RowsByName.Keys);
            Assert.Equal(new[] { 2 }, table.RowsById.Keys);
        }

        [Fact]
        public void SubfieldValuesAndXml()
        {
            MeterTable table = LoadTable1(out _);
            table.FindRow(2).RawData.HexString = "0B";
            table.FindRow(3).RawData.HexString = "53495445";
            MeterRow status = table.FindRow(2);

            // 0x0B gives Alarm True and Mode 5, written as the Value attribute.
            Assert.Equal(new[] { "True", "5" }, status.Subfields.Select(s => s.SerializeToXml(status).Attribute("Value").Value));
            Assert.Equal("<MeterSubfield BitLen=\"32\" BitOffset=\"0\" DataType=\"vdtString\" Value=\"SITE\" Name=\"Value\" />",
                table.FindRow(3).Subfields[0].SerializeToXml(table.FindRow(3)).ToString());
            // The subfield reads the row it is given: 0x3039 is 12345 in decimal.
            Assert.Equal("12345", table.FindRow(1).Subfields[0].SerializeToXml(new MeterRow(1) { ByteLen = 4, RawData = new ObvoFen.Common.RawData("00003039") }).Attribute("Value").Value);
        }
    }
}
