/*
 * Timeout block that keeps three timeout values in the raw data held by MibBase, each read and
 * written at its own position and announced through NotifyPropertyChanged.
 */
using System;


namespace ObvoFen.ST7581ProxyLib
{
    public class MibTimeouts : MibBase
    {
        public MibTimeouts()
            : base(3, MibBase.enType.Timeouts, 0x0e)
        {
        }

        public UInt16 StatusTimeout
        {
            get
            {
                // Getter and setter pass the same (16, 8) arguments; the three properties differ
                // only in the first argument, 16, 8 or 0.
                return (UInt16)rawData_.GetValue(16, 8);
            }
            set
            {
                rawData_.SetValue(16, 8, value);
                NotifyPropertyChanged("StatusTimeout");
            }
        }

        public UInt16 AckTimeout
        {
            get
            {
                return (UInt16)rawData_.GetValue(8, 8);
            }
            set
            {
                rawData_.SetValue(8, 8, value);
                NotifyPropertyChanged("AckTimeout");
            }
        }

        public UInt16 InterCharTimeout
        {
            get
            {
                return (UInt16)rawData_.GetValue(0, 8);
            }
            set
            {
                rawData_.SetValue(0, 8, value);
                NotifyPropertyChanged("InterCharTimeout");
            }
        }

        /// <summary>
        /// A change in the underlying raw data may alter any field, so all three property names are
        /// raised together.
        /// </summary>
        protected override void data__PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged("StatusTimeout");
            NotifyPropertyChanged("AckTimeout");
            NotifyPropertyChanged("InterCharTimeout");
        }
    }
}
