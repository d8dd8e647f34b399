using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ObvoFen.Common;
using ObvoFen.Dh960Automation;
using ObvoFen.Dh960Protocol;
using ObvoFen.MeterProxyLib;
using ObvoFen.ST7581ProxyLib;
using ObvoFen.Stubs.Devices;
using Xunit;

namespace ObvoFen.Tests
{
    /// <summary>
    /// Dh960 orders and network commands over the modem stand-in, which holds two meters; the
    /// second one also serves as repeater.
    /// </summary>
    [Collection("St7581")]
    public class St7581AdapterTests : IClassFixture<St7581AdapterTests.Line>
    {
        public const string Meter1 = "000000000001", Meter2 = "000000000002", Silent = "0000000000FF";

        public sealed class Line : IDisposable, IValbezaKeyDataBase
        {
            public PtyPair Pty = new PtyPair();
            public St7581 Device;
            public St7581Modem Modem;
            public Dh960ST7581Adapter Adapter = new Dh960ST7581Adapter();

            public Line()
            {
                ThreadPool.SetMinThreads(8, 8);
                Device = new St7581(Pty.B);
                Device.Meters.Add(PlcMeter.Parse(Meter1 + ":0101=0A0B,0102=11223344,0201=77"));
                Device.Meters.Add(PlcMeter.Parse(Meter2 + ":0201=55,0202=6677"));
                Modem = new St7581Modem() { SerialPortName = Pty.A };
                Assert.True(Modem.Connect());
                Adapter.Modem = Modem;
            }

            public bool GetKeys(string aca, out string readKey, out string writeKey)
            {
                readKey = writeKey = aca;
                return true;
            }

            public void Dispose()
            {
                Modem.Disconnect();
                Device.Dispose();
                Pty.Dispose();
            }
        }

        private readonly Line line_;

        public St7581AdapterTests(Line line)
        {
            line_ = line;
        }

        /// <summary>
        /// An order to target; items "ttrr=hex" (for a read, hex only gives the length).
        /// </summary>
        private static Dh960WorkOrder Order(Dh960WorkOrder.enType type, string target, params string[] items)
        {
            Dh960WorkOrder wo = new Dh960WorkOrder() { Type = type, TargetAddress = new RawData(target) };
            foreach (string item in items)
            {
                Dh960WorkOrderItem i = wo.AddItem();
                i.TableId = Convert.ToInt32(item.Substring(0, 2), 16);
                i.RowId = Convert.ToInt32(item.Substring(2, 2), 16);
                i.RawData = new RawData(item.Substring(5));
                i.ByteLen = i.RawData.ByteLen;
                i.AccessMode = enAccessMode.Full;
            }
            return wo;
        }

        private Dh960Report Run(Dh960WorkOrder wo)
        {
            Dh960Report report;
            Assert.True(((IDh960Adapter)line_.Adapter).ProcessWorkOrder(wo, out report));
            return report;
        }

        private static string Rows(Dh960Report report)
        {
            return string.Join(" ", report.ItemList.Select(i => i.RawData.HexString));
        }

        [Fact]
        public void ReadsWritesReadsBackAuthenticatedAndThroughARepeater()
        {
            Dh960Report report = Run(Order(Dh960WorkOrder.enType.Read, Meter1, "0101=0000", "0102=00000000"));
            Assert.True(report.IsOk);
            Assert.Equal("0A0B 11223344", Rows(report));
            // Connect while the worker runs wakes it with no order queued: it runs none again.
            int begun = 0;
            ((IDh960Adapter)line_.Adapter).WorkOrderBegin += (s, e) => begun++;
            ((IDh960Adapter)line_.Adapter).Connect();
            Thread.Sleep(500);
            Assert.Equal(0, begun);
            // An order of no type fails with its own report.
            Assert.False(Run(Order(Dh960WorkOrder.enType.None, Meter1)).IsOk);
            // Items that cannot be read (or written) send nothing and leave the report empty.
            Dh960WorkOrder none = Order(Dh960WorkOrder.enType.Read, Meter1, "0101=0000");
            none.ItemList[0].AccessMode = enAccessMode.WriteOnly;
            Assert.Empty(Run(none).ItemList);
            none = Order(Dh960WorkOrder.enType.Write, Meter1, "0101=CAFE");
            none.ItemList[0].AccessMode = enAccessMode.ReadOnly;
            Assert.Empty(Run(none).ItemList);
            // With no modem a disconnect order fails with a report.
            Dh960Report noModem;
            ((IDh960Adapter)new Dh960ST7581Adapter()).ProcessWorkOrder(new Dh960WorkOrder() { Type = Dh960WorkOrder.enType.Disconnect }, out noModem);
            Assert.False(noModem.IsOk);

            Assert.True(Run(Order(Dh960WorkOrder.enType.Write, Meter1, "0101=CAFE")).IsOk);
            Assert.Equal("CAFE", line_.Device.Meters[0].Rows[0x0101].HexString);
            // A row the meter lacks is refused (FF).
            Assert.Equal(Dh960Report.enReportResult.Nack, Run(Order(Dh960WorkOrder.enType.Write, Meter1, "0109=00")).OverallResult);

            // Without a key database a secured order is refused before it is sent; with one it goes.
            Dh960WorkOrder wo = Order(Dh960WorkOrder.enType.Read, Meter1, "0101=0000");
            wo.OverallSecurityLevel = GenericMeterProxy.enSecurityLevel.Authentication;
            Run(wo);
            Assert.Equal(NetworkActivityResult.enNetworkErrCode.BadParamError, wo.NetworkResult.GetNodeResults(wo.TargetAddress).GetNodeResult());
            line_.Adapter.KeyDataBase = line_;
            wo = Order(Dh960WorkOrder.enType.Read, Meter1, "0101=0000");
            wo.OverallSecurityLevel = GenericMeterProxy.enSecurityLevel.Authentication;
            Assert.Equal("CAFE", Rows(Run(wo)));

            // Two tables (pairs of table and row) from meter 1 through meter 2.
            wo = Order(Dh960WorkOrder.enType.Read, Meter1, "0101=0000", "0201=00");
            wo.RepeaterChain.Add(new RawData(Meter2));
            Assert.Equal("CAFE 77", Rows(Run(wo)));
            Assert.Equal(NetworkActivityResult.enNetworkErrCode.Ack, wo.NetworkResult.GetNodeResults(new RawData(Meter2)).GetNodeResult());
        }

        [Fact]
        public void ASilentMeterFailsOnTheNodeThatDidNotAnswer()
        {
            Dh960WorkOrder wo = Order(Dh960WorkOrder.enType.Read, Silent, "0101=00");
            Assert.Equal(Dh960Report.enReportResult.Timeout, Run(wo).OverallResult);
            Assert.Equal(NetworkActivityResult.enNetworkErrCode.Timeout, wo.NetworkResult.GetNodeResults(wo.TargetAddress).GetNodeResult());

            // Behind a repeater the repeater's CRP names it as the last node reached.
            wo = Order(Dh960WorkOrder.enType.Read, Silent, "0101=00");
            wo.RepeaterChain.Add(new RawData(Meter2));
            Assert.Equal(Dh960Report.enReportResult.Timeout, Run(wo).OverallResult);
            Assert.Equal(NetworkActivityResult.enNetworkErrCode.Ack, wo.NetworkResult.GetNodeResults(new RawData(Meter2)).GetNodeResult());
            Assert.Equal(NetworkActivityResult.enNetworkErrCode.Timeout, wo.NetworkResult.GetNodeResults(wo.TargetAddress).GetNodeResult());
        }

        [Fact]
        public void RunsARawMessageList()
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "060201", "0A02026E6F", "06020102" });
            Dh960RawWorkOrder wo = new Dh960RawWorkOrder() { Type = Dh960WorkOrder.enType.RawMessageList, TargetAddress = new RawData(Meter2), MessageList = new RawMessageList() };
            Assert.True(wo.MessageList.ParseCommandFile(file, GenericMeterProxy.enSecurityLevel.None, GenericMeterProxy.enSecurityLevel.None));
            File.Delete(file);
            Dh960Report report = Run(wo);
            Assert.True(report.IsOk);
            for (int i = 0; i < wo.MessageList.Count; i++)
                wo.MessageList[i].SetResult(report.ItemList[i]);
            Assert.Equal("07 0255, FD 0A, 07 02556E6F", string.Join(", ", wo.MessageList.Select(m => m.ReplyIdHex + " " + m.ReplyData)));
        }

        [Fact]
        public void AdceRequestCollectsTheMetersAndSetTctLevelIsAcknowledgedOrBlamesTheSilentNode()
        {
            List<RawData> found;
            Assert.Equal(St7581Modem.enModemErrCode.Ack, line_.Modem.NetworkManagementCommands.AdceRequest(1, out found, 800));
            Assert.Equal(new[] { Meter1, Meter2 }, found.Select(a => a.HexString));
            // Relayed by meter 2, the detection finds the meters behind it.
            Assert.Equal(St7581Modem.enModemErrCode.Ack, line_.Modem.NetworkManagementCommands.AdceIndirectRequest(1, new RawData(Meter2), out found, 800));
            Assert.Equal(new[] { Meter1 }, found.Select(a => a.HexString));
            // Right after an order of the adapter on the same modem, whose reply must not answer it.
            Assert.True(Run(Order(Dh960WorkOrder.enType.Read, Meter1, "0201=00")).IsOk);
            Assert.Equal(NetworkActivityResult.enNetworkErrCode.Ack, line_.Modem.NetworkManagementCommands.SetTctLevel(new RawData(Meter1), 2, 1000).TargetNodeResult);
            // Behind a repeater, the repeater's CRP blames the silent target.
            NetworkActivityResult crp = line_.Modem.NetworkManagementCommands.SetTctLevel(new RawData(Silent), new List<RawData>() { new RawData(Meter2) }, 2, 1000);
            Assert.Equal(NetworkActivityResult.enNetworkErrCode.Timeout, crp.GetNodeResults(new RawData(Silent)).GetNodeResult());
        }
    }
}
