using ObvoFen.Dh960Protocol;

namespace ObvoFen.MeterProxyLib {
    // DON'T make this public or ending up in a full public header file
    internal interface IDeviceChannel {

        /// <summary>
        /// Both directions take a work order and return the device's reply.
        /// </summary>
        bool WriteToDevice(Dh960WorkOrder request, out Dh960Report reply);
        bool ReadFromDevice(Dh960WorkOrder workOrder, out Dh960Report reply);
    }
}
