/*
 * Runs VaisalaHMT300 and Dh960VaisalaHMT300Adapter against pseudo-terminal pairs, with the Hmt300
 * stub or a plain SerialPort on the far end. ConnectTo connects and reports the outcome and the
 * readings, and Order builds table-1 work orders for the adapter tests. The silent-sensor class
 * checks a failed connect and a later recovery on the same port.
 */
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObvoFen.Dh960Protocol;
using ObvoFen.Stubs.Devices;
using ObvoFen.ThermometerProxyLib;
using Xunit;

namespace ObvoFen.Tests
{
    // VaisalaHMT300.Connect waits 5 s for a reading: the classes below run side by side.
    public class VaisalaTests
    {
        /// <summary>
        /// Returns the connect result as 1 or 0, then the temperature and the humidity; these are
        /// read after Disconnect, so the values stay on the sensor object.
        /// </summary>
        static double[] ConnectTo(double temperature, double humidity)
        {
            using (PtyPair pair = new PtyPair())
            using (new Hmt300(pair.B, temperature, humidity))
            {
                VaisalaHMT300 sensor = new VaisalaHMT300() { SerialPortName = pair.A };
                bool connected = sensor.Connect();
                sensor.Disconnect();
                return new[] { connected ? 1 : 0, sensor.Temperature, sensor.RelativeHumidity };
            }
        }

        [Fact]
        public void ConnectGivesTheTemperatureAndHumidityTheSensorSends()
        {
            // Each task uses its own pair and stub, so the two connect waits overlap instead of
            // adding up.
            Task<double[]> first = Task.Run(() => ConnectTo(23.45, 41.2));
            Task<double[]> second = Task.Run(() => ConnectTo(-7.25, 88.5));
            Assert.Equal(new[] { 1, 23.45, 41.2 }, first.Result);
            Assert.Equal(new[] { 1, -7.25, 88.5 }, second.Result);

            // A line in another form (units first) is dropped; the readings after it still count.
            using (PtyPair pair = new PtyPair())
            using (SerialPort device = new SerialPort(pair.B, 19200))
            {
                // A bare SerialPort at 19200 baud lets the test send lines the stub would not
                // send.
                device.Open();
                VaisalaHMT300 sensor = new VaisalaHMT300() { SerialPortName = pair.A };
                Task.Run(() =>
                {
                    // The lines go out one second apart; the first puts units before values, and
                    // Connect still succeeds from the two later lines.
                    foreach (string line in new[] { "'C T= 20.00 %RH RH= 50.00", "RH= 50.00 %RH T= 20.00 'C", "RH= 50.00 %RH T= 20.00 'C" })
                    { Thread.Sleep(1000); device.Write(line + "\r\n"); }
                });
                Assert.True(sensor.Connect());
                sensor.Disconnect();
                Assert.Equal(20.0, sensor.Temperature);
            }
        }

        /// <summary>
        /// Items carry only table 1 and the given row ids; no data, length or access mode is set.
        /// </summary>
        internal static Dh960WorkOrder Order(Dh960WorkOrder.enType type, params int[] rows)
        {
            Dh960WorkOrder wo = new Dh960WorkOrder() { Type = type };
            foreach (int row in rows)
            {
                Dh960WorkOrderItem item = wo.AddItem();
                item.TableId = 1;
                item.RowId = row;
            }
            return wo;
        }
    }

    public class VaisalaAdapterTests
    {
        [Fact]
        public void AdapterReadsRowsOneAndTwoAsHexAndRefusesAWrite()
        {
            using (PtyPair pair = new PtyPair())
            using (new Hmt300(pair.B, -4.35, 64.35))
            {
                IDh960Adapter adapter = new Dh960VaisalaHMT300Adapter() { VaisalaHMT300 = new VaisalaHMT300() { SerialPortName = pair.A } };
                Dh960WorkOrder read = VaisalaTests.Order(Dh960WorkOrder.enType.Read, 1, 2), write = VaisalaTests.Order(Dh960WorkOrder.enType.Write, 1);
                // Both orders run before Disconnect, and the status check afterwards shows that
                // Disconnect sets the status to Disconnected.
                adapter.ProcessWorkOrder(read, out Dh960Report report);
                adapter.ProcessWorkOrder(write, out Dh960Report refused);
                adapter.Disconnect();

                Assert.Equal(Dh960WorkOrder.enStatus.Completed, read.Status);
                // The rows hold the readings times 100 as 32-bit two's complement hex: -4.35 gives
                // -435, which is FFFFFE4D, and 64.35 gives 6435, which is 00001923.
                Assert.Equal(new[] { "FFFFFE4D", "00001923" }, report.ItemList.Select(i => i.RawData.HexString));
                Assert.Equal(Dh960WorkOrder.enStatus.Failed, write.Status);
                Assert.Equal(Dh960Report.enReportResult.Nack, refused.OverallResult);
                Assert.Equal(enAdapterStatus.Disconnected, adapter.Status);
            }
        }
    }

    public class VaisalaSilentSensorTests
    {
        [Fact]
        public void ASensorThatSendsNothingLeavesTheAdapterDisconnected()
        {
            // No stub is attached to B, so nothing answers on A.
            using (PtyPair pair = new PtyPair())
            {
                IDh960Adapter adapter = new Dh960VaisalaHMT300Adapter() { VaisalaHMT300 = new VaisalaHMT300() { SerialPortName = pair.A } };
                // The read order leads to a connect attempt, which fails because no reading
                // arrives.
                adapter.ProcessWorkOrder(VaisalaTests.Order(Dh960WorkOrder.enType.Read, 1), out Dh960Report report);

                Assert.Equal(Dh960Report.enReportResult.NotConnected, report.OverallResult);
                Assert.False(adapter.IsConnected);
                Assert.Equal(enAdapterStatus.ConnectionError, adapter.Status);

                // The sensor is switched on: the next order connects on the same port, closed and opened again.
                SerialPort first = ((Dh960VaisalaHMT300Adapter)adapter).VaisalaHMT300.SerialPort;
                // The stub lives only for this order, so the read succeeds while it is running.
                using (new Hmt300(pair.B, 21.5, 40))
                    Assert.True(adapter.ProcessWorkOrder(VaisalaTests.Order(Dh960WorkOrder.enType.Read, 1), out report) && report.OverallResult == Dh960Report.enReportResult.Ok);
                Assert.False(first.IsOpen);
                adapter.Disconnect();
            }
        }
    }
}
