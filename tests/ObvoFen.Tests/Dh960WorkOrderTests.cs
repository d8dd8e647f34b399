/*
 * Covers the work-order lifecycle and the pieces around it. AddItem builds an order,
 * NotifyCompletion finishes it with a Dh960Report, and WaitCompletion hands that report back,
 * returning true for an acknowledged report and false for a Timeout. Around that sit callback and
 * status events, the item version-support check, packet bookkeeping for download orders, and
 * opcode lookups in Dh960CommandDictionary. The in-memory Dh960FakeAdapter is also tested, along
 * with RawMessageList parsing a command file into messages whose replies fill in through
 * SetResult.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ObvoFen.Common;
using ObvoFen.Dh960Automation;
using ObvoFen.Dh960Protocol;
using ObvoFen.MeterProxyLib;
using Xunit;

namespace ObvoFen.Tests
{
    public class Dh960WorkOrderTests
    {
        [Fact]
        public void CompletionStoresTheReportRunsItsCallbacksOnceAndReleasesTheWaiter()
        {
            // With this security level both IsAuthenticated and IsEncrypted hold, and the two
            // items make the order multi-table.
            Dh960WorkOrder wo = new Dh960WorkOrder() { OverallSecurityLevel = GenericMeterProxy.enSecurityLevel.AuthenticationAndEncryption };
            wo.AddItem().TableId = 1;
            wo.AddItem().TableId = 2;
            List<string> seen = new List<string>();
            wo.StatusChanged += (s, e) => seen.Add(wo.Status.ToString());
            wo.AddCallBack(Dh960WorkOrder.enStatus.Completed, w => seen.Add("ok"));
            wo.AddCallBack(Dh960WorkOrder.enStatus.Failed, w => seen.Add("fail"));
            Dh960Report report = new Dh960Report(wo) { OverallResult = Dh960Report.enReportResult.Ack };

            // The first call, with an Ack report, raises StatusChanged and the Completed callback.
            // The second call, with no report, raises StatusChanged again but not the callback,
            // which gives the recorded sequence Completed, ok, Completed.
            wo.NotifyCompletion(report);
            wo.NotifyCompletion();
            // The order is already complete, so WaitCompletion returns at once with the report
            // from the first call.
            Assert.True(wo.WaitCompletion(out Dh960Report got));
            Assert.Same(report, got);
            Assert.Equal(new[] { "Completed", "ok", "Completed" }, seen);
            Assert.True(wo.IsAuthenticated && wo.IsEncrypted && wo.IsMultiTable);
            // Defaults: an all-zero six-byte target address and Low priority; PostConnection sorts
            // below Low.
            Assert.Equal("000000000000", wo.TargetAddress.HexString);
            Assert.Equal(Dh960WorkOrder.enPriority.Low, wo.Priority);
            Assert.True(Dh960WorkOrder.enPriority.PostConnection < Dh960WorkOrder.enPriority.Low);
        }

        [Fact]
        public void AnItemTheSoftwareVersionLacksIsNeitherReadNorWritten()
        {
            Dh960WorkOrderItem item = new Dh960WorkOrderItem() { AccessMode = enAccessMode.Full };
            // The handler runs when IsReadable and IsWritable are queried, and its answer
            // overrides the Full access mode.
            item.QueryVersionDbSupport += (s, e) => item.IsSupportedByCurrentSoftwareVersion = false;
            Assert.False(item.IsReadable);
            Assert.False(item.IsWritable);
        }

        [Fact]
        public void WaitCompletionIsReleasedByAFailure()
        {
            Dh960WorkOrder wo = new Dh960WorkOrder();
            // The waiter blocks on a pool thread until NotifyCompletion arrives; the five-second
            // bound keeps a missed release from hanging the test.
            Task<bool> waiter = Task.Run(() => wo.WaitCompletion(out _));
            wo.NotifyCompletion(new Dh960Report(wo) { OverallResult = Dh960Report.enReportResult.Timeout });
            Assert.True(waiter.Wait(5000));
            Assert.False(waiter.Result);
            Assert.Equal(Dh960WorkOrder.enStatus.Failed, wo.Status);
        }

        [Fact]
        public void DownloadOrderHandsOutItsPacketsAndCountsThemSent()
        {
            Dh960BinDownloadWorkOrder wo = new Dh960NetworkDownloadWorkOrder();
            wo.Packets.Add(new RawData("0102"));
            wo.Packets.Add(new RawData("0304"));
            List<int> sent = new List<int>();
            wo.ItemCompleted += (s, e) => sent.Add(e.Index);
            // NotifyPacketSent raises ItemCompleted with the packet index and records it as
            // LastSentPacketIndex.
            wo.NotifyPacketSent(1);
            Assert.Equal(Dh960WorkOrder.enType.NetworkDownload, wo.Type);
            Assert.Equal("0304", wo.GetPacket(1).HexString);
            Assert.Equal(new[] { 1 }, sent);
            Assert.Equal(1, wo.LastSentPacketIndex);
        }

        [Fact]
        public void CommandDictionaryClassifiesOpcodes()
        {
            // Lookups from the dictionary: 0x6A counts as a read. GetAuthVersion maps 6 to 106 and
            // gives null for an opcode without one, GetNotAuthVersion maps 110 back to 10, and the
            // friendly name pads the id to three digits.
            Assert.Equal(Dh960CommandDictionary.enCmdType.Read, Dh960CommandDictionary.GetCommandType(0x6A));
            Assert.Equal("Write", Dh960CommandDictionary.GetTypeStr(0x0A));
            Assert.Equal((byte)106, Dh960CommandDictionary.GetAuthVersion(6));
            Assert.Null(Dh960CommandDictionary.GetAuthVersion(0x34));
            Assert.Equal((byte)10, Dh960CommandDictionary.GetNotAuthVersion(110));
            Assert.Equal("READTAB_REQ_006", Dh960CommandDictionary.GetCmdFriendlyName(6));
        }

        [Fact]
        public void FakeAdapterKeepsWhatIsWrittenAndResets()
        {
            // The fake adapter keeps written data by table and row. A later read of table 3, row 4
            // returns BEEF, and an item with nothing stored returns ByteLen zero bytes: three give
            // 000000.
            IDh960Adapter adapter = new Dh960FakeAdapter();
            Dh960WorkOrder write = new Dh960WorkOrder() { Type = Dh960WorkOrder.enType.Write };
            Dh960WorkOrderItem item = write.AddItem();
            item.TableId = 3; item.RowId = 4; item.ByteLen = 2; item.RawData.HexString = "BEEF";
            Assert.True(adapter.ProcessWorkOrder(write, out Dh960Report report));
            Assert.Equal(new[] { "BEEF" }, report.ItemList.Select(i => i.RawData.HexString));

            Dh960WorkOrder read = new Dh960WorkOrder() { Type = Dh960WorkOrder.enType.Read };
            read.AddItem().RowId = 4;
            read.ItemList[0].TableId = 3;
            read.AddItem().ByteLen = 3;
            Assert.True(adapter.ProcessWorkOrder(read, out report));
            Assert.True(report.IsOk);
            Assert.Equal(new[] { "BEEF", "000000" }, report.ItemList.Select(i => i.RawData.HexString));
            Assert.True(adapter.ProcessWorkOrder(new Dh960WorkOrder() { Type = Dh960WorkOrder.enType.Reset }, out report) && report.IsOk);
        }

        [Fact]
        public void CommandFileLinesAreCheckedAgainstTheSecurityLevels()
        {
            string file = Path.GetTempFileName();
            // The first line has a space after the opcode, the second none, and the third is not
            // hex. The second carries 0x6A, the authenticated form of 6, under two None security
            // levels.
            File.WriteAllLines(file, new[] { "06 0102", "6A0102", "zz" });
            RawMessageList list = new RawMessageList();
            Assert.True(list.ParseCommandFile(file, GenericMeterProxy.enSecurityLevel.None, GenericMeterProxy.enSecurityLevel.None));
            File.Delete(file);
            Dh960RawWorkOrder wo = new Dh960RawWorkOrder() { Type = Dh960WorkOrder.enType.RawMessageList, MessageList = list };

            // Parsing succeeds as a whole while marking the second message invalid. The
            // unparseable line becomes an UnKnown message with empty data and AuthVersion 100.
            Assert.Equal(new[] { true, false, true }, wo.MessageList.Select(m => m.IsValid));
            Assert.Equal(new[] { "0102", "0102", "" }, list.Select(m => m.MessageData));
            Assert.Equal(Dh960CommandDictionary.enCmdType.UnKnown, list[2].Type);
            Assert.Equal(new byte?[] { 106, 106, 100 }, list.Select(m => m.AuthVersion));
            // The file was deleted above, so parsing it now returns false.
            Assert.False(list.ParseCommandFile(file, GenericMeterProxy.enSecurityLevel.None, GenericMeterProxy.enSecurityLevel.None));
        }

        [Fact]
        public void ReplySetsTheMessageResult()
        {
            RawMessage msg = new RawMessage("0601");
            // On Ok the first reply byte is the reply id (07), the rest is the data (01AA), and
            // Result is the whole reply in hex. On Nack the id is empty, the data null, and Result
            // the enum name.
            msg.SetResult(new Dh960ReportItem() { RawData = new RawData("0701AA"), Result = Dh960Report.enReportResult.Ok });
            Assert.Equal(new[] { "07", "01AA", "0701AA" }, new[] { msg.ReplyIdHex, msg.ReplyData, msg.Result });
            msg.SetResult(new Dh960ReportItem() { Result = Dh960Report.enReportResult.Nack });
            Assert.Equal(new[] { "", null, "Nack" }, new[] { msg.ReplyIdHex, msg.ReplyData, msg.Result });
        }
    }
}
