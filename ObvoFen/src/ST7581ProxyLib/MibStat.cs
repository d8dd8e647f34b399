/*
 * Presents a statistics MIB as six read-only 16-bit counters read from the base class's raw data.
 * Any change notification from that data is raised for all six properties, so listeners of every
 * counter are told.
 */
using System;
using System.Xml.Linq;

namespace ObvoFen.ST7581ProxyLib {
    public class MibStat : MibBase {
        public MibStat() : base(12, enType.Stat, 1) {}


        /// <summary>
        /// Fields are 16 wide at 0, 16, 32, 48, 64 and 80, one per counter in property order.
        /// </summary>
        public UInt16 Timeouts {
            get { return (UInt16)rawData_.GetValue(0, 16); }
        }


        public UInt16 TransmittedPackets {
            get { return (UInt16)rawData_.GetValue(16, 16); }
        }


        public UInt16 TransmittedPacketsRefused {
            get { return (UInt16)rawData_.GetValue(32, 16); }
        }


        public UInt16 ReceivedPackets {
            get { return (UInt16)rawData_.GetValue(48, 16); }
        }


        public UInt16 ReceivedBadSvt {
            get { return (UInt16)rawData_.GetValue(64, 16); }
        }


        public UInt16 UwRefused {
            get { return (UInt16)rawData_.GetValue(80, 16); }
        }


        /// <summary>
        /// A single raw-data change may touch any counter, so all six names are raised.
        /// </summary>
        protected override void data__PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            NotifyPropertyChanged("Timeouts");
            NotifyPropertyChanged("TransmittedPackets");
            NotifyPropertyChanged("TransmittedPacketsRefused");
            NotifyPropertyChanged("ReceivedPackets");
            NotifyPropertyChanged("ReceivedBadSvt");
            NotifyPropertyChanged("UwRefused");
        }


        public override XElement SerializeToXml() {
            return base.SerializeToXml();
        }


        public override XElement DeserializeFromXml(XElement parentNode) {
            return base.DeserializeFromXml(parentNode);
        }
    }
}
