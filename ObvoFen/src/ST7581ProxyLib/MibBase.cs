using System;
using System.ComponentModel;
using System.Xml.Linq;
using ObvoFen.Common;

namespace ObvoFen.ST7581ProxyLib
{
    /// <summary>
    /// One MIB block of the modem: its id and a raw value of fixed length, written to and read from
    /// the modem through St7581Modem, and kept in a ModemConfig file as an element named after its
    /// type.
    /// </summary>
    public class MibBase : INotifyPropertyChanged
    {
        public enum enType
        {
            Mac,
            PhysicalLayer,
            Stat,
            SecurityFlags,
            Timeouts,
        }

        protected RawData rawData_;
        protected enType type_;
        protected byte id_;

        public MibBase(int byteLen, enType type, byte id)
        {
            this.rawData_ = new RawData(byteLen);
            this.type_ = type;
            this.id_ = id;
            this.rawData_.PropertyChanged += new PropertyChangedEventHandler(data__PropertyChanged);
        }

        #region Properties
        public byte Id
        {
            get { return this.id_; }
        }

        public RawData RawData
        {
            get { return this.rawData_; }
        }

        public St7581Modem Modem { get; set; }
        #endregion

        #region Modem
        public bool ReadFromModem()
        {
            return this.Modem.ReadMib(this);
        }

        public bool WriteToModem()
        {
            return this.Modem.WriteMib(this);
        }
        #endregion

        #region Xml
        public virtual XElement SerializeToXml()
        {
            return new XElement(this.type_.ToString(), this.rawData_.HexString);
        }

        /// <summary>
        /// Finds its own element among the children of parentNode and takes its value; returns the
        /// element, or null when there is none.
        /// </summary>
        public virtual XElement DeserializeFromXml(XElement parentNode)
        {
            XElement element = parentNode.Element(this.type_.ToString());
            if (element != null)
                this.rawData_.HexString = element.Value;

            return element;
        }
        #endregion

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void data__PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged("RawData");
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
