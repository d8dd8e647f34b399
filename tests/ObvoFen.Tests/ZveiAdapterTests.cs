/*
 * Drives the DH960 and DH971 adapters end to end over a pseudo-terminal pair, with the adapter on
 * end A and an emulated meter or concentrator on end B. Helpers build a meter whose table 1 comes
 * from the shipped model files, an auto-connecting adapter, and work orders whose items all target
 * table 1. The tests run orders of each kind and check report data, results, error codes, event
 * order and the meter memory afterwards. The meter must be built and enabled before the adapter
 * connects. Each test ends by stopping the adapter's automaton manager and disabling the
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LOGGERATLLib;
using ObvoFen.Common;
using ObvoFen.Dh960Automation;
using ObvoFen.Dh960Protocol;
using ObvoFen.Dh971Protocol;
using ObvoFen.MeterProxyLib;
using ObvoFen.ZveiDeviceEmulation;
using Xunit;
using ZVEIOBJECTSLIBLib;

namespace ObvoFen.Tests
{
    public class ZveiAdapterTests
    {
        /// <summary>A Kaifa (or other) meter emulated on pty B, answering from table 1 of the shipped model.</summary>
        static GenericMeterEmulator EmulatedMeter(PtyPair pty, out Dh960Dispatcher dispatcher, ZveiChannelEmulator.enEmulationMode mode = ZveiChannelEmulator.enEmulationMode.KaifaMeter)
        {
            // The emulator takes end B of the pair, leaving end A for the adapter under test.
            ZveiChannelEmulator emulator = new ZveiChannelEmulator() { PortName = pty.B };
            emulator.EmulationMode = mode;
            // The tests later expect the adapter to report exactly this string as its serial
            // number.
            emulator.SerialNumber = "/KFM5METER0001";
            dispatcher = new Dh960Dispatcher() { ChannelEmulator = emulator };
            GenericMeterEmulator meter = new GenericMeterEmulator();
            // The memory model gets its back-reference to the proxy, then loads tables from the
            // models folder copied next to the test binaries.
            meter.MeterProxy.MemoryModel = new MeterMemoryModel() { MeterProxy = meter.MeterProxy };
            meter.MeterProxy.MemoryModel.AddModelFiles(Path.Combine(AppContext.BaseDirectory, "models"));
            MeterTable table = meter.MeterProxy.MemoryModel.FindTable(1);
            // The dispatcher's length list is keyed by table id shifted left eight bits plus row
            // id; for example, table 1 row 3 gives 256 + 3 = 259.
            foreach (MeterRow row in table.RowsById.Values)
                dispatcher.ByteLenList[(1 << 8) + row.Id] = row.ByteLen;
            // Rows 1 and 2 are seeded with the values the read assertions expect back.
            table.FindRow(1).RawData.HexString = "00003039";
            table.FindRow(2).RawData.HexString = "0B";
            meter.Dh960Dispatcher = dispatcher;
            // Emulator and dispatcher are enabled only after the dispatcher is attached and the
            // rows are seeded.
            emulator.IsEnabled = true;
            dispatcher.Enabled = true;
            return meter;
        }

        static IDh960Adapter Adapter(string port)
        {
            // Auto-connect is on, and every adapter built here logs through a fresh log manager; a
            // later test shows an adapter also works without one.
            IDh960Adapter adapter = new Dh960ZveiAdapter() { SerialPortName = port, EnableAutoConnect = true };
            adapter.LogManager = new LogManagerClass();
            return adapter;
        }

        /// <summary>
        /// Each (row, hex) pair becomes a full-access item in table 1 with ByteLen set to half the
        /// hex length, so "41424344" gives 4 bytes. For reads, the zero strings only size the item.
        /// </summary>
        static Dh960WorkOrder Order(Dh960WorkOrder.enType type, params (int row, string data)[] rows)
        {
            Dh960WorkOrder wo = new Dh960WorkOrder() { Type = type };
            foreach (var (row, data) in rows)
            {
                Dh960WorkOrderItem item = wo.AddItem();
                item.TableId = 1;
                item.RowId = row;
                item.ByteLen = data.Length / 2;
                item.AccessMode = enAccessMode.Full;
                item.RawData.HexString = data;
            }
            return wo;
        }

        /// <summary>
        /// One connection carries read, write, reset, raw, binary download and posted orders,
        /// followed by several refused orders whose event trail is checked at the end.
        /// </summary>
        [Fact]
        public void AdapterRunsEveryOrderKindAgainstAnEmulatedMeter()
        {
            using PtyPair pty = new PtyPair();
            GenericMeterEmulator meter = EmulatedMeter(pty, out Dh960Dispatcher dispatcher);
            List<string> packets = new List<string>();
            // Each reprogramming packet seen by the meter is recorded. Any write whose first item
            // is row 2 is cancelled, which produces the Nack results later and keeps row 2 at its
            // seeded "0B".
            meter.BeforeReprog += (s, e) => packets.Add(e.Data.HexString);
            meter.BeforeWrite += (s, e) => e.Cancel = e.WorkOrder.ItemList[0].RowId == 2;
            IDh960Adapter adapter = Adapter(pty.A);
            Dh960Report report;

            Assert.True(adapter.Connect());
            // The zero placeholders are replaced in the report by the seeded meter values, in item
            // order.
            Assert.True(adapter.ProcessWorkOrder(Order(Dh960WorkOrder.enType.Read, (1, "00000000"), (2, "00")), out report));
            Assert.Equal(new[] { "00003039", "0B" }, report.ItemList.Select(i => i.RawData.HexString));
            Assert.True(adapter.IsConnected);
            Assert.Equal("/KFM5METER0001", adapter.SerialNumber);

            // The write is checked twice: directly in the meter memory and through a read-back
            // over the adapter.
            Assert.True(adapter.ProcessWorkOrder(Order(Dh960WorkOrder.enType.Write, (3, "41424344")), out report));
            Assert.Equal("41424344", meter.MeterProxy.MemoryModel.FindRow(1, 3).RawData.HexString);
            Assert.True(adapter.ProcessWorkOrder(Order(Dh960WorkOrder.enType.Read, (3, "00000000")), out report));
            Assert.Equal("41424344", report.ItemList[0].RawData.HexString);

            // A reset carrying one data byte succeeds when the order asks for authentication-level
            // security.
            Dh960WorkOrder reset = Order(Dh960WorkOrder.enType.Reset, (0, "01"));
            reset.OverallSecurityLevel = GenericMeterProxy.enSecurityLevel.Authentication;
            Assert.True(adapter.ProcessWorkOrder(reset, out report));
            Assert.Equal(Dh960Report.enReportResult.Ok, report.OverallResult);

            // Raw messages are passed through as given. The report holds one item per message: the
            // first returns data with Ok, the second returns an empty payload with Ack.
            Dh960RawWorkOrder raw = new Dh960RawWorkOrder() { Type = Dh960WorkOrder.enType.RawMessageList, MessageList = new RawMessageList() { new RawMessage("060101"), new RawMessage("0A010300000001") } };
            Assert.True(adapter.ProcessWorkOrder(raw, out report));
            Assert.Equal(new[] { "070100003039", "" }, report.ItemList.Select(i => i.RawData.HexString));
            Assert.Equal(new[] { Dh960Report.enReportResult.Ok, Dh960Report.enReportResult.Ack }, report.ItemList.Select(i => i.Result));

            Dh960BinDownloadWorkOrder download = new Dh960BinDownloadWorkOrder();
            // Each packet reaches the meter prefixed with its two-byte sequence index, so "A1A2",
            // "B1B2" and "C1" arrive as "0000A1A2", "0001B1B2" and "0002C1".
            download.Packets.AddRange(new[] { new RawData("A1A2"), new RawData("B1B2"), new RawData("C1") });
            Assert.True(adapter.ProcessWorkOrder(download, out report));
            Assert.Equal(new[] { "0000A1A2", "0001B1B2", "0002C1" }, packets);

            List<string> events = new List<string>();
            // Handlers are attached only now, so none of the earlier orders appear in the events
            // list.
            adapter.WorkOrderBegin += (s, e) => events.Add("begin");
            adapter.WorkOrderItemProcessed += (s, e) => events.Add("item " + e.ReportItem.RawData.HexString);
            adapter.WorkOrderComplete += (s, e) => events.Add("complete");
            adapter.WorkOrderFailed += (s, e) => events.Add("failed " + e.OverallResult);
            Dh960WorkOrder posted = Order(Dh960WorkOrder.enType.Read, (1, "00000000"));
            // PostWorkOrder queues the order and returns at once; WaitCompletion blocks until its
            // report is ready.
            Assert.True(adapter.PostWorkOrder(posted));
            Assert.True(posted.WaitCompletion(out report));
            // The QueryAca order fails without processing any item; its event entry is "failed
            // None".
            adapter.ProcessWorkOrder(new Dh960WorkOrder() { Type = Dh960WorkOrder.enType.QueryAca }, out report);
            Assert.False(report.IsOk);
            // This write is cancelled by the BeforeWrite handler. It still produces one empty
            // report item before failing with Nack.
            adapter.ProcessWorkOrder(Order(Dh960WorkOrder.enType.Write, (2, "0F")), out report);
            Assert.Equal(enErrCode.enErrCode_Nack, report.DhErrCode);
            // A plain reset (opcode 18) is refused by the emulated meter; a two-byte reset is not sent.
            adapter.ProcessWorkOrder(Order(Dh960WorkOrder.enType.Reset, (0, "01")), out report);
            // Events show the one-byte reset as "failed Nack" and the two-byte reset as "failed
            // InvalidItem".
            adapter.ProcessWorkOrder(Order(Dh960WorkOrder.enType.Reset, (0, "0102")), out report);
            // One group per item: row 2 is refused, row 3 written.
            (adapter as Dh960ZveiAdapter).MaxMessageLen = 20;
            adapter.ProcessWorkOrder(Order(Dh960WorkOrder.enType.Write, (2, "0F"), (3, "45464748")), out report);
            // Each order adds "begin" plus one "item" per processed item and then either
            // "complete" or "failed" with the overall result; the groups follow the order of the
            // calls above.
            Assert.Equal(new[] { "begin", "item 00003039", "complete", "begin", "failed None", "begin", "item ", "failed Nack",
                                 "begin", "failed Nack", "begin", "failed InvalidItem", "begin", "item ", "item ", "failed Nack" }, events);
            // Row 2 keeps its seeded value because every write to it was cancelled.
            Assert.Equal("0B", meter.MeterProxy.MemoryModel.FindRow(1, 2).RawData.HexString);

            adapter.Disconnect();
            // Disconnect finishes asynchronously, so the status is polled up to 100 times at 20 ms
            // intervals, about two seconds.
            for (int i = 0; i < 100 && (adapter as Dh960ZveiAdapter).Status != enAdapterStatus.Disconnected; i++) System.Threading.Thread.Sleep(20);
            Assert.Equal(enAdapterStatus.Disconnected, (adapter as Dh960ZveiAdapter).Status);
            Dh960WorkOrder disconnect = new Dh960WorkOrder() { Type = Dh960WorkOrder.enType.Disconnect };
            // The Disconnect order runs on a task so that a hang fails the five-second wait
            // instead of blocking the test run.
            Assert.True(System.Threading.Tasks.Task.Run(() => adapter.ProcessWorkOrder(disconnect, out _)).Wait(5000));
            (adapter as Dh960ZveiAdapter).StopAutomatonManager();
            dispatcher.Enabled = false;
        }

        [Fact]
        public void TelvolorOrdersGoToTheMeterAtTheirTargetAddress()
        {
            using PtyPair pty = new PtyPair();
            // The meter answers in the ValbezaMeter emulation mode and is given a six-byte address
            // that orders must target.
            GenericMeterEmulator meter = EmulatedMeter(pty, out Dh960Dispatcher dispatcher, ZveiChannelEmulator.enEmulationMode.ValbezaMeter);
            meter.Address.HexString = "010203040506";
            IDh960Adapter adapter = Adapter(pty.A);
            Dh960ZveiAdapter zvei = (Dh960ZveiAdapter)adapter;
            // Telvolor authentication is used, starting at 9600 bps and switching to 19200 bps for
            // the session.
            zvei.AuthenticationMode = enAuthenticationMode.Telvolor;
            zvei.StartSpeed = enConnectionSpeed.Connection_9600_BPS;
            zvei.SessionSpeed = enConnectionSpeed.Connection_19200_BPS;
            Dh960Report report;
            Assert.True(adapter.Connect());

            Dh960WorkOrder write = Order(Dh960WorkOrder.enType.Write, (3, "41424344"));
            write.TargetAddress.HexString = "010203040506";
            Assert.True(adapter.ProcessWorkOrder(write, out report));
            Assert.Equal("41424344", meter.MeterProxy.MemoryModel.FindRow(1, 3).RawData.HexString);
            Dh960WorkOrder read = Order(Dh960WorkOrder.enType.Read, (1, "00000000"), (3, "00000000"));
            read.TargetAddress.HexString = "010203040506";
            Assert.True(adapter.ProcessWorkOrder(read, out report));
            // Both items come from the addressed meter: row 1 keeps its seed and row 3 holds the
            // value just written.
            Assert.Equal(new[] { "00003039", "41424344" }, report.ItemList.Select(i => i.RawData.HexString));
            Assert.Equal("/KFM5METER0001", adapter.SerialNumber);

            Dh960WorkOrder nobody = Order(Dh960WorkOrder.enType.Read, (1, "00000000"));
            nobody.TargetAddress.HexString = "0A0B0C0D0E0F";
            // No meter answers at this address, so the report is not Ok.
            adapter.ProcessWorkOrder(nobody, out report);
            Assert.False(report.IsOk);
            Dh960WorkOrder shortAddress = Order(Dh960WorkOrder.enType.Read, (1, "00000000"));
            // A five-byte target address is rejected as InvalidData, while the six-byte address
            // above is accepted.
            shortAddress.TargetAddress = new RawData("0102030405");
            adapter.ProcessWorkOrder(shortAddress, out report);
            Assert.Equal(Dh960Report.enReportResult.InvalidData, report.OverallResult);
            zvei.StopAutomatonManager();
            dispatcher.Enabled = false;
        }

        /// <summary>
        /// Nothing listens on end B, yet Connect and ProcessWorkOrder both return true; the failure
        /// is only visible in the report as NotConnected with a Timeout error code.
        /// </summary>
        [Fact]
        public void OrderOnAPortWithNothingOnItFailsNotConnected()
        {
            using PtyPair pty = new PtyPair();
            IDh960Adapter adapter = Adapter(pty.A);

            Assert.True(adapter.Connect());
            Assert.True(adapter.ProcessWorkOrder(Order(Dh960WorkOrder.enType.Read, (1, "00000000")), out Dh960Report report));
            Assert.Equal(Dh960Report.enReportResult.NotConnected, report.OverallResult);
            Assert.Equal(enErrCode.enErrCode_Timeout, report.DhErrCode);
            (adapter as Dh960ZveiAdapter).StopAutomatonManager();

            // Without a log manager nothing is logged.
            adapter = new Dh960ZveiAdapter() { SerialPortName = pty.A, EnableAutoConnect = true };
            // This adapter has no log manager and was never explicitly connected, so auto-connect
            // is attempted, and the order still reports NotConnected.
            Assert.True(adapter.ProcessWorkOrder(Order(Dh960WorkOrder.enType.Read, (1, "00000000")), out report));
            Assert.Equal(Dh960Report.enReportResult.NotConnected, report.OverallResult);
            (adapter as Dh960ZveiAdapter).StopAutomatonManager();
        }
        /// <summary>
        /// Builds items in table 1 with one shared cell id. ByteLen is cast to byte, so hex longer
        /// than 510 characters would wrap, and the data is the decoded bytes.
        /// </summary>
        static Dh971WorkOrder Dh971Order(Dh971WorkOrder.enWorkOrderType type, ulong cellId, params (ushort row, string data)[] rows)
        {
            Dh971WorkOrder wo = new Dh971WorkOrder() { Type = type };
            foreach (var (row, data) in rows)
            {
                Dh971ReportItem item = wo.AddItem();
                item.TableId = 1;
                item.RowId = row;
                item.CellId = cellId;
                item.ByteLen = (byte)(data.Length / 2);
                item.AccessMode = enAccessMode.Full;
                item.RawData = Convert.FromHexString(data);
            }
            return wo;
        }

        static string[] Bytes(Dh971Report report)
        {
            // Convert.ToHexString yields uppercase hex, which matches the expected strings.
            return report.Items.Cast<Dh971ReportItem>().Select(i => Convert.ToHexString(i.RawData)).ToArray();
        }

        [Fact]
        public void Dh971AdaptersWriteThenReadATable()
        {
            IDh971Adapter fake = new Dh971FakeAdapter();
            // The fake adapter echoes written data back in its report.
            Assert.True(fake.ExecuteTransaction(Dh971Order(Dh971WorkOrder.enWorkOrderType.Write, 0, (1, "0A0B"), (2, "0C")), out Dh971Report report));
            Assert.Equal(new[] { "0A0B", "0C" }, Bytes(report));
            // Whole-row reads (no cell id), with no row structure and with one; row 3 was never written.
            Dh971WorkOrder rows = Dh971Order(Dh971WorkOrder.enWorkOrderType.Read, Dh971WorkOrderItem.INVALID_CELL_ID, (1, "0000"), (2, "00"), (3, "0000"));
            ((Dh971WorkOrderItem)rows.Items[1]).RowStruct = new byte[] { 0 };
            Assert.True(fake.ExecuteTransaction(rows, out report));
            // The unwritten row 3 comes back as two zero bytes, the length of its placeholder, and
            // the result stays Ok.
            Assert.Equal(new[] { "0A0B", "0C", "0000" }, Bytes(report));
            Assert.Equal(Dh971Report.enReportResult.Ok, report.OverallResult);

            using PtyPair pty = new PtyPair();
            // The concentrator belongs to the device that the device manager returns for end A,
            // and its cells are set directly.
            ZveiConcentratorClass concentrator = (ZveiConcentratorClass)new ZveiDeviceManagerClass().get_device(pty.A).Concentrator;
            // Cells are set as (table, row, cell). Row 2 has two one-byte cells, so a whole-row
            // read of it returns "0C0D", while table 2 holds a single cell.
            concentrator.SetCell(1, 1, 0, new byte[] { 0x0A, 0x0B });
            concentrator.SetCell(1, 2, 0, new byte[] { 0x0C });
            concentrator.SetCell(1, 2, 1, new byte[] { 0x0D });
            concentrator.SetCell(2, 1, 0, new byte[] { 0x0E });
            IDh971Adapter zvei = new Dh971ZveiAdapter() { CommPortName = pty.A };
            // A newly built adapter reports not connected before Connect is called.
            Assert.False(zvei.IsConnected());
            // A read before any connect opens the session itself when autoconnect is on.
            Assert.True(((IDh971Adapter)new Dh971ZveiAdapter() { CommPortName = pty.A, EnableAutoConnect = true }).ExecuteTransaction(Dh971Order(Dh971WorkOrder.enWorkOrderType.Read, Dh971WorkOrderItem.INVALID_CELL_ID, (1, "0000")), out report));
            Assert.Equal(new[] { "0A0B" }, Bytes(report));
            Assert.True(zvei.Connect());
            // Writes are not carried out by this adapter: the concentrator keeps its cells.
            Assert.True(zvei.ExecuteTransaction(Dh971Order(Dh971WorkOrder.enWorkOrderType.Write, 0, (1, "FFFF")), out report));
            Assert.True(zvei.ExecuteTransaction(Dh971Order(Dh971WorkOrder.enWorkOrderType.Read, Dh971WorkOrderItem.INVALID_CELL_ID, (1, "0000"), (2, "0000")), out report));
            Assert.Equal(new[] { "0A0B", "0C0D" }, Bytes(report));
            // Cell id 1 selects only the second cell of row 2.
            Assert.True(zvei.ExecuteTransaction(Dh971Order(Dh971WorkOrder.enWorkOrderType.Read, 1, (2, "00")), out report));
            Assert.Equal(new[] { "0D" }, Bytes(report));
            // Cells of several rows and tables, and a whole row.
            Dh971WorkOrder cells = Dh971Order(Dh971WorkOrder.enWorkOrderType.Read, 0, (1, "0000"), (2, "00"), (2, "0000"), (1, "00"));
            ((Dh971WorkOrderItem)cells.Items[2]).CellId = Dh971WorkOrderItem.INVALID_CELL_ID;
            ((Dh971WorkOrderItem)cells.Items[3]).TableId = 2;
            Assert.True(zvei.ExecuteTransaction(cells, out report));
            Assert.Equal(new[] { "0A0B", "0C", "0C0D", "0E" }, Bytes(report));
            // With a 1-byte limit every item, the first one too, goes in a request of its own.
            ((Dh971ZveiAdapter)zvei).MaxMessageLen = 1;
            // Splitting the items into one request each gives the same bytes as a single request.
            Assert.True(zvei.ExecuteTransaction(Dh971Order(Dh971WorkOrder.enWorkOrderType.Read, Dh971WorkOrderItem.INVALID_CELL_ID, (1, "0000"), (2, "0000")), out report));
            Assert.Equal(new[] { "0A0B", "0C0D" }, Bytes(report));
            // Row 2 has no cell 5, so the call returns false and the overall result is Nack.
            Assert.False(zvei.ExecuteTransaction(Dh971Order(Dh971WorkOrder.enWorkOrderType.Read, 5, (2, "00")), out report));
            Assert.Equal(Dh971Report.enReportResult.Nack, report.OverallResult);
            // A key the concentrator refuses fails the connect.
            zvei.Disconnect();
            Assert.False(zvei.IsConnected());
            ((Dh971ZveiAdapter)zvei).AccessKey = "111111111111111111111111";
            Assert.False(zvei.Connect());
        }
    }
}
