// Stand-in for the Vaisala HMT300 humidity and temperature sensor: on a serial port, "r" starts a reading line each second, "s" stops it.
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace ObvoFen.Stubs.Devices
{
    /// <summary>
    /// Holds a temperature ('C) and a relative humidity (%RH). Commands end with CRLF: after "r" it
    /// writes them once a second as "RH=&lt;sensor id&gt; RH=   41.20 %RH T=  23.45 'C" and CRLF, after "s"
    /// it stops. Port settings are the sensor's: 19200 8N1, no handshake.
    /// </summary>
    public class Hmt300 : IDisposable
    {
        protected SerialPort port_;
        protected Timer sendTimer_;
        protected string command_ = "";
        protected string sensorId_ = "01.12.49.87";

        public Hmt300(string portName, double temperature, double relativeHumidity)
        {
            Temperature = temperature;
            RelativeHumidity = relativeHumidity;
            port_ = new SerialPort(portName, 19200, Parity.None, 8, StopBits.One) { Encoding = Encoding.ASCII };
            port_.DataReceived += port__DataReceived;
            sendTimer_ = new Timer(SendReading);
            port_.Open();
        }

        public double Temperature { get; set; }
        public double RelativeHumidity { get; set; }
        public event Action<string> LineSent;

        void port__DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                command_ += port_.ReadExisting();
            }
            catch (Exception)
            {
                return;
            }
            int end;
            while ((end = command_.IndexOf("\r\n")) >= 0)
            {
                string command = command_.Substring(0, end).Trim();
                command_ = command_.Substring(end + 2);
                if (command == "r")
                {
                    sendTimer_.Change(0, 1000);
                }
                else if (command == "s")
                {
                    sendTimer_.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
        }

        void SendReading(object state)
        {
            string line = string.Format(CultureInfo.InvariantCulture, "RH={0} RH= {1,7:F2} %RH T= {2,7:F2} 'C\r\n",
                sensorId_, RelativeHumidity, Temperature);
            try
            {
                port_.Write(line);
            }
            catch (Exception)
            {
                return;
            }
            if (LineSent != null)
                LineSent(line);
        }

        public void Dispose()
        {
            sendTimer_.Dispose();
            port_.Close();
        }

        /// <summary>
        /// hmt300 &lt;port&gt; &lt;temperature&gt; &lt;humidity&gt;: runs until the process is stopped.
        /// </summary>
        public static int Run(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: Devices hmt300 <port> <temperature> <humidity>");
                return 2;
            }
            Hmt300 sensor = new Hmt300(args[1], double.Parse(args[2], CultureInfo.InvariantCulture),
                double.Parse(args[3], CultureInfo.InvariantCulture));
            sensor.LineSent += line => Console.Write("-> " + line);
            Console.WriteLine("hmt300 on " + args[1] + ": T=" + args[2] + " 'C, RH=" + args[3] + " %RH");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
