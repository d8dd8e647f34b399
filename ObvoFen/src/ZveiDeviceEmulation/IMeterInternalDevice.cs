/*
 * Declares internal device identifiers starting with None, and an emulated device that reads and
 * writes string data at string addresses. It reports success as a bool and raises read and write
 * request events.
 */
namespace ObvoFen.ZveiDeviceEmulation {
    public enum enCeInternalDevice {
        None,
        Ram,
        Eeprom,
        Flash1,
        Flash2,
        Flash3,
        Rtc,
        ADE,
        ST,
        SetReq,
        CommandReq,
        WriteReq,
        ReadReq
    }

    public delegate void MemoryAccessEventHandler(object sender, MemoryAccessRequestArgs args);

    public interface IMeterInternalDevice {
        event MemoryAccessEventHandler OnReadRequest;
        event MemoryAccessEventHandler OnWriteRequest;

        bool Write(string address, string data);

        bool Read(string address, int len, out string data);

        enCeInternalDevice Id { get; set;  }
    }

}
