/*
 * Gives the single MAC byte typed receive and transmit modes. Each setter writes its nibble into
 * the shared raw buffer and then notifies under its own property name.
 */
using System;

namespace ObvoFen.ST7581ProxyLib
{
    /// <summary>
    /// MAC MIB of one byte: receive mode in bits 0 to 3, transmit mode in bits 4 to 7.
    /// </summary>
    public class MibMac : MibBase
    {
        public enum enRxMode
        {
            RxNormal = 0,
        }

        public enum enTxMode
        {
            TxNormal = 0,
        }

        public MibMac()
            : base(1, enType.Mac, 0x00)
        {
        }

        public enRxMode RxMode
        {
            // The cast succeeds for any nibble from 0 to 15, so a non-zero mode comes back as an
            // unnamed enum value.
            get { return (enRxMode)rawData_.GetValue(0, 4); }
            set
            {
                rawData_.SetValue(0, 4, (int)value);
                NotifyPropertyChanged("RxMode");
            }
        }

        public enTxMode TxMode
        {
            get { return (enTxMode)rawData_.GetValue(4, 4); }
            set
            {
                rawData_.SetValue(4, 4, (int)value);
                NotifyPropertyChanged("TxMode");
            }
        }
    }
}
