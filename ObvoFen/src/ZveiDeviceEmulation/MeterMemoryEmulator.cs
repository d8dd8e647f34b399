/*
 * Emulates a meter's internal memory as a set of devices keyed by enCeInternalDevice, with one
 * device selected at a time. Writes and reads go to the selected device at CurrentAddress. A write
 * to address "FFFF" is a select command that switches devices instead of storing data. Callers set
 * CurrentAddress, and CurrentDataLen for reads, before each call.
 */
using System.Collections.Generic;
using ObvoFen.Common;

namespace ObvoFen.ZveiDeviceEmulation
{
    public class MeterMemoryEmulator
    {
        /// <summary>
        /// Holds exactly twelve devices, fixed by the constructor; None has no entry, so looking it
        /// up throws KeyNotFoundException.
        /// </summary>
        protected SortedList<enCeInternalDevice, IMeterInternalDevice> deviceList_
            = new SortedList<enCeInternalDevice, IMeterInternalDevice>();

        public MeterMemoryEmulator()
        {
            deviceList_.Add(enCeInternalDevice.ADE, new MeterDevice_GenericMemory(enCeInternalDevice.ADE));
            deviceList_.Add(enCeInternalDevice.CommandReq, new MeterDevice_GenericMemory(enCeInternalDevice.CommandReq));
            deviceList_.Add(enCeInternalDevice.Eeprom, new MeterDevice_GenericMemory(enCeInternalDevice.Eeprom));
            deviceList_.Add(enCeInternalDevice.Flash1, new MeterDevice_GenericMemory(enCeInternalDevice.Flash1));
            deviceList_.Add(enCeInternalDevice.Flash2, new MeterDevice_GenericMemory(enCeInternalDevice.Flash2));
            deviceList_.Add(enCeInternalDevice.Flash3, new MeterDevice_GenericMemory(enCeInternalDevice.Flash3));
            deviceList_.Add(enCeInternalDevice.Ram, new MeterDevice_GenericMemory(enCeInternalDevice.Ram));
            // ReadReq and WriteReq get their own device types; the other ten use generic memory.
            deviceList_.Add(enCeInternalDevice.ReadReq, new MeterDevice_ReadReq(enCeInternalDevice.ReadReq));
            deviceList_.Add(enCeInternalDevice.Rtc, new MeterDevice_GenericMemory(enCeInternalDevice.Rtc));
            deviceList_.Add(enCeInternalDevice.SetReq, new MeterDevice_GenericMemory(enCeInternalDevice.SetReq));
            deviceList_.Add(enCeInternalDevice.ST, new MeterDevice_GenericMemory(enCeInternalDevice.ST));
            deviceList_.Add(enCeInternalDevice.WriteReq, new MeterDevice_WriteReq(enCeInternalDevice.WriteReq));

            // Ram is selected until a select command chooses another device.
            SelectedDevice = enCeInternalDevice.Ram;
        }

        public enCeInternalDevice SelectedDevice { set; get; }

        public string CurrentAddress { set; get; }

        public byte CurrentDataLen { set; get; }

        public IMeterInternalDevice this[enCeInternalDevice deviceId]
        {
            get { return deviceList_[deviceId]; }
        }

        /// <summary>
        /// At "FFFF" the data must be exactly four bytes, 00 01 00 followed by a device code, so 00
        /// 01 00 02 selects Flash1. Any other form returns false and leaves the selection
        /// unchanged.
        /// </summary>
        public bool Write(RawData data)
        {
            // handle the device select command
            if (CurrentAddress == "FFFF")
            {
                // check the required properties
                // 1. rawData length must be 4
                if (data.ByteLen != 4)
                {
                    return false;
                }

                // 2. rawData[0..2] must be $000100
                if (data[0] != 0 || data[1] != 1 || data[2] != 0)
                {
                    return false;
                }

                // set the current device; a code with no device is rejected
                if (!deviceList_.ContainsKey(DeviceCode2Enum(data[3])))
                {
                    return false;
                }
                SelectedDevice = DeviceCode2Enum(data[3]);

                return true;
            }

            // select the target device
            IMeterInternalDevice aDevice = deviceList_[SelectedDevice];
            // Drops the first four hex characters before passing the rest to the device; the text
            // must hold at least four characters, or Substring throws.
            string aDataHex = data.HexString.Substring(4);
            return aDevice.Write(CurrentAddress, aDataHex);
        }

        /// <summary>
        /// Maps a device select code to a device. WriteReq has no code here, and unlisted codes
        /// such as 8 or 19 give None, which has no entry in deviceList_, so Write rejects them.
        /// </summary>
        private enCeInternalDevice DeviceCode2Enum(byte devCode)
        {
            enCeInternalDevice aDevice = enCeInternalDevice.None;

            switch (devCode)
            {
                case 0:
                    aDevice = enCeInternalDevice.Ram;
                    break;
                case 1:
                    aDevice = enCeInternalDevice.Eeprom;
                    break;
                case 2:
                    aDevice = enCeInternalDevice.Flash1;
                    break;
                case 3:
                    aDevice = enCeInternalDevice.Flash2;
                    break;
                case 4:
                    aDevice = enCeInternalDevice.Flash3;
                    break;
                case 5:
                    aDevice = enCeInternalDevice.Rtc;
                    break;
                case 6:
                    aDevice = enCeInternalDevice.ADE;
                    break;
                case 7:
                    aDevice = enCeInternalDevice.ST;
                    break;
                case 16:
                    aDevice = enCeInternalDevice.SetReq;
                    break;
                case 17:
                    aDevice = enCeInternalDevice.CommandReq;
                    break;
                case 18:
                    aDevice = enCeInternalDevice.ReadReq;
                    break;
            }

            return aDevice;
        }

        /// <summary>
        /// Reads CurrentDataLen from CurrentAddress on the selected device; on failure, data is
        /// null and the result is false.
        /// </summary>
        public bool Read(out RawData data)
        {
            string aData;
            bool readOk = deviceList_[SelectedDevice].Read(CurrentAddress, CurrentDataLen, out aData);
            data = readOk ? new RawData(aData) : null;
            return readOk;
        }

        public SortedList<enCeInternalDevice, IMeterInternalDevice> DeviceList
        {
            get { return deviceList_; }
        }
    }
}
