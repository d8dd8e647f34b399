using System;
using System.IO;
using ObvoFen.Dh960Protocol;
using ObvoFen.MeterProxyLib;

namespace MeterModelExample
{
    /// <summary>
    /// Builds the memory model of table 1 from models/Tab001.xml, with a proxy that posts to a
    /// Dh960FakeAdapter; writes the table's rows, reads them back and prints rows and sub-fields.
    /// </summary>
    class Program
    {
        static void Main()
        {
            GenericMeterProxy proxy = new GenericMeterProxy() { Adapter = new Dh960FakeAdapter() };
            proxy.AbsoluteAddress.HexString = "0A0B0C0D0E0F";
            MeterMemoryModel model = new MeterMemoryModel() { MeterProxy = proxy };
            model.AddModelFiles(Path.Combine(AppContext.BaseDirectory, "models"));
            MeterTable table = model.FindTable(1);

            table.FindRow("SerialNumber").RawData.HexString = "00003039";
            table.FindRow("Status").RawData.HexString = "0B";
            table.FindRow("Label").RawData.HexString = "53495445";
            Console.WriteLine("write: " + table.DoOperationSync(GenericMeterProxy.enOperation.Write));

            // Forget the values, then read them back from the meter.
            foreach (MeterRow row in table.RowsById.Values)
                row.RawData.HexString = new string('0', row.ByteLen * 2);
            Console.WriteLine("read: " + table.DoOperationSync(GenericMeterProxy.enOperation.Read));

            foreach (MeterRow row in table.RowsById.Values)
            {
                Console.WriteLine(string.Format("{0} row {1} {2} = {3}", table.Name, row.Id, row.Name, row.RawData.HexString));
                foreach (MeterSubfield subfield in row.Subfields)
                    Console.WriteLine("  " + subfield.Name + " = " + subfield.SerializeToXml(row).Attribute("Value").Value);
            }
        }
    }
}
