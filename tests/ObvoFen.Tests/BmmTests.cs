/*
 * Tests a BmmProxy against a BmmConcentrator that listens on a free loopback port. The
 * concentrator holds two meters, each with rows (1,1) and (1,2). Each test gets a new concentrator
 * and proxy from the constructor, and Dispose stops the concentrator. The tests cover opening a
 * session, listing meters, polled replies, and list-changed notices pushed to a SocketServer that
 * the proxy listens on. They also drive Dh960BmmAdapter with work orders that PostOrder queues and
 * Done waits on.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ObvoFen.BmmProxyLib;
using ObvoFen.Common;
using ObvoFen.Dh960Automation;
using ObvoFen.Dh960Protocol;
using ObvoFen.MeterProxyLib;
using ObvoFen.SocketLib;
using ObvoFen.Stubs.Devices;
using Xunit;
using enErrCode = ZVEIOBJECTSLIBLib.enErrCode;

namespace ObvoFen.Tests
{
    public class BmmTests : IDisposable
    {
        /// <summary>
        /// Meter ids are 12 hex digits (six bytes). The 10-digit address at 611 is expected to give
        /// InvalidData.
        /// </summary>
        const string Meter1 = "010203040506", Meter2 = "0A0B0C0D0E0F";
        readonly BmmConcentrator bmm_;
        readonly BmmProxy proxy_ = new BmmProxy();

        public BmmTests()
        {
            int port = FreePort();
            bmm_ = new BmmConcentrator(port);
            foreach (string id in new[] { Meter1, Meter2 })
            {
                // TableIndex is the count so far plus 4, so Meter1 gets 4 and Meter2 gets 5, which
                // 539 expects.
                BmmMeter meter = new BmmMeter() { NeuronId = id, TableIndex = bmm_.Meters.Count + 4 };
                // Rows are keyed by (table, row). Both meters start with the same bytes, so a read
                // of either meter expects 11121314 for row (1,1).
                meter.Rows[Tuple.Create(1, 1)] = new byte[] { 0x11, 0x12, 0x13, 0x14 };
                meter.Rows[Tuple.Create(1, 2)] = new byte[] { 0x21, 0x22, 0x23, 0x24 };
                bmm_.Meters.Add(meter);
            }
            // The concentrator is started before the proxy gets a client pointing at the same
            // port.
            bmm_.Start();
            proxy_.SocketClient = new SocketClient(IPAddress.Loopback, port);
            proxy_.Protocol = new SoapProtocol();
        }

        public void Dispose() { bmm_.Stop(); }

        static int FreePort()
        {
            // Binding port 0 lets the system pick an unused port, which is read back and released
            // for the concentrator or server to bind.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void ProxyOpensSessionListsMetersAndPollsAReply()
        {
            // A SendMessage before OpenSession is expected to return BmmNotConnected rather than
            // throw.
            Assert.Equal(enErrCode.BmmNotConnected, proxy_.SendMessage(new RawData(Meter1), "06", "0102"));
            Assert.True(proxy_.OpenSession());
            Assert.True(proxy_.GetMeterCount(out int count));
            Assert.Equal(2, count);
            proxy_.UpdateMeterList();
            Assert.Equal(new[] { Meter1, Meter2 }, proxy_.MeterList.Select(m => m.Aca.HexString));
            Assert.Equal(new[] { 4, 5 }, proxy_.MeterList.Select(m => m.BmmMeterTableIndex));

            // SendMessage only queues the request and returns Pending. GetReply then hands back id
            // "07" and data "01" followed by Meter2's row (1,2) bytes.
            Assert.Equal(enErrCode.Pending, proxy_.SendMessage(new RawData(Meter2), "06", "0102"));
            Assert.Equal(enErrCode.Ok, proxy_.GetReply(out string replyId, out string replyData));
            Assert.Equal(BmmProxy.enStatus.Connected, proxy_.Status);
            Assert.Equal("07", replyId);
            Assert.Equal("0121222324", replyData);
        }

        [Fact]
        public void ListChangedNoticeIsAckedAndRefreshesTheList()
        {
            // A second port is used for the proxy's own SocketServer, which the concentrator's
            // list-changed notice is sent to.
            int port = FreePort();
            SocketServer server = new SocketServer(IPAddress.Loopback, port);
            proxy_.SocketServer = server;
            proxy_.Protocol = new SoapProtocol();
            server.Start();
            try
            {
                proxy_.UpdateMeterList();
                bmm_.Meters.Add(new BmmMeter() { NeuronId = "1112131415AB", TableIndex = 9 });
                // The refreshed list is checked right after the notice returns true, so the proxy
                // is expected to have refreshed it by then.
                Assert.True(bmm_.NotifyNeuronIdListChanged(port));
                Assert.Equal("1112131415AB", proxy_.MeterList.Last().Aca.HexString);
                Assert.Equal(3, proxy_.MeterList.Count);
                bmm_.Meters.RemoveAt(0);
                Assert.True(bmm_.NotifyNeuronIdListChanged(port));
                Assert.Equal(new[] { Meter2, "1112131415AB" }, proxy_.MeterList.Select(m => m.Aca.HexString));
            }
            finally { server.Stop(); }
        }

        static Dh960WorkOrder Order(Dh960WorkOrder.enType type, string address, params string[] rows)
        {
            // Adds one item per string: table 1, rows numbered from 1, four bytes each. An empty
            // string gives a read item with no data.
            Dh960WorkOrder wo = new Dh960WorkOrder() { Type = type, TargetAddress = new RawData(address) };
            for (int i = 0; i < rows.Length; i++)
            {
                Dh960WorkOrderItem item = wo.AddItem();
                item.TableId = 1;
                item.RowId = i + 1;
                item.ByteLen = 4;
                item.AccessMode = enAccessMode.Full;
                item.RawData = new RawData(rows[i]);
            }
            return wo;
        }

        static Dh960Report Done(Dh960WorkOrder wo)
        {
            // Waits on a worker thread with a 5000 ms limit, so a hung order fails the test
            // instead of blocking it.
            Task<Dh960Report> wait = Task.Run(() => { wo.WaitCompletion(out Dh960Report r); return r; });
            Assert.True(wait.Wait(5000));
            return wait.Result;
        }

        [Fact]
        public void AdapterReadsWritesReadsBackAndFailsCleanlyForUnknownMeters()
        {
            IDh960Adapter adapter = new Dh960BmmAdapter() { BmmProxy = proxy_ };
            proxy_.OpenSession();
            try
            {
                Dh960Report read = Done(PostOrder(adapter, Dh960WorkOrder.enType.Read, Meter1, "", ""));
                Assert.Equal(Dh960Report.enReportResult.Ok, read.OverallResult);
                Assert.Equal(enErrCode.EC_ACK_OK, read.DhErrCode);
                Assert.Equal(new[] { "11121314", "21222324" }, read.ItemList.Select(i => i.RawData.HexString));

                // The write puts A1A2A3A4 and B1B2B3B4 into rows (1,1) and (1,2), and the read
                // that follows must return them.
                Assert.Equal(Dh960Report.enReportResult.Ok, Done(PostOrder(adapter, Dh960WorkOrder.enType.Write, Meter1, "A1A2A3A4", "B1B2B3B4")).OverallResult);
                read = Done(PostOrder(adapter, Dh960WorkOrder.enType.Read, Meter1, "", ""));
                Assert.Equal(new[] { "A1A2A3A4", "B1B2B3B4" }, read.ItemList.Select(i => i.RawData.HexString));
                // A Set order carrying one empty item is expected to come back as Nack.
                Assert.Equal(Dh960Report.enReportResult.Nack, Done(PostOrder(adapter, Dh960WorkOrder.enType.Set, Meter1, "")).OverallResult);

                // Queued behind the unknown meter's order: a short address, then a good read.
                Dh960WorkOrder unknown = PostOrder(adapter, Dh960WorkOrder.enType.Read, "FFEEDDCCBBAA", "");
                Dh960WorkOrder shortAddress = PostOrder(adapter, Dh960WorkOrder.enType.Read, "0102030405", "");
                Dh960WorkOrder good = PostOrder(adapter, Dh960WorkOrder.enType.Read, Meter2, "");
                Assert.Equal(Dh960Report.enReportResult.Nack, Done(unknown).OverallResult);
                // The proxy keeps the text of the last failed request in LastTbResultInfo.
                Assert.Equal("Unknown neuron id FFEEDDCCBBAA", proxy_.LastTbResultInfo);
                Assert.Equal(Dh960Report.enReportResult.InvalidData, Done(shortAddress).OverallResult);
                Assert.Equal("11121314", Done(good).ItemList[0].RawData.HexString);
                // The unknown-meter order is Failed, yet both orders queued behind it still
                // finished.
                Assert.Equal(Dh960WorkOrder.enStatus.Failed, unknown.Status);
            }
            finally { adapter.Disconnect(); }
        }

        [Fact]
        public void AdapterResetsRunsARawListReadsAModelRowAndDisconnectsRightAfterAnOrder()
        {
            IDh960Adapter adapter = new Dh960BmmAdapter() { BmmProxy = proxy_ };
            proxy_.OpenSession();
            // A Reset order with data "01" leaves a reply with id "77" that the proxy can still
            // fetch with GetReply.
            Assert.Equal(Dh960Report.enReportResult.Ok, Done(PostOrder(adapter, Dh960WorkOrder.enType.Reset, Meter1, "01")).OverallResult);
            Assert.Equal(enErrCode.Ok, proxy_.GetReply(out string replyId, out _));
            Assert.Equal("77", replyId);

            Dh960RawWorkOrder raw = new Dh960RawWorkOrder() { Type = Dh960WorkOrder.enType.RawMessageList, TargetAddress = new RawData(Meter1), MessageList = new RawMessageList() { new RawMessage("060101"), new RawMessage("0A0101A1A2A3A4") } };
            adapter.PostWorkOrder(raw);
            Dh960Report report = Done(raw);
            for (int i = 0; i < raw.MessageList.Count; i++)
                raw.MessageList[i].SetResult(report.ItemList[i]);
            Assert.Equal(new[] { "070111121314", "" }, raw.MessageList.Select(m => m.Result));

            // Model files are loaded from the models folder next to the test binaries. Row (1,1)
            // is then read through the adapter for Meter2.
            MeterMemoryModel model = new MeterMemoryModel() { MeterProxy = new GenericMeterProxy() { Adapter = adapter, AbsoluteAddress = new RawData(Meter2) } };
            model.AddModelFiles(System.IO.Path.Combine(AppContext.BaseDirectory, "models"));
            Assert.Equal(Dh960Report.enReportResult.Ok, Done(model.FindRow(1, 1).DoOperation(GenericMeterProxy.enOperation.Read)).OverallResult);
            Assert.Equal("11121314", model.FindRow(1, 1).RawData.HexString);
            // Repeats Connect, a Reset, then Disconnect 100 times. Each Done must finish within
            // its timeout, which exercises disconnecting right after an order completes.
            for (int i = 0; i < 100; i++)
            {
                adapter.Connect();
                Done(PostOrder(adapter, Dh960WorkOrder.enType.Reset, Meter1, "01"));
                adapter.Disconnect();
            }
        }

        static Dh960WorkOrder PostOrder(IDh960Adapter adapter, Dh960WorkOrder.enType type, string address, params string[] rows)
        {
            // Builds the order, posts it and returns it, so the caller can wait on it with Done or
            // check its Status.
            Dh960WorkOrder wo = Order(type, address, rows);
            adapter.PostWorkOrder(wo);
            return wo;
        }
    }
}
