/*
 * Describes a PC user by PC name, an optional friendly name and a last-modified time. Each setter
 * raises PropertyChanged. The class converts to and from an XElement whose date text uses one
 * fixed invariant-culture layout on both sides. Equality between two instances depends on PcName
 * alone.
 */
using System;
using System.Xml.Linq;
using System.Globalization;
using System.ComponentModel;

namespace ObvoFen.DeviceInfo
{
    public class MeterUser : INotifyPropertyChanged
    {
        protected string pcName_ = "";
        protected string friendlyName_ = "";
        protected DateTime lastModifiedDate_ = new DateTime();

        public string PcName
        {
            get { return pcName_; }
            set
            {
                pcName_ = value;
                NotifyPropertyChanged("PcName");
            }
        }

        public string FriendlyName
        {
            get
            {
                // An empty friendly name falls back to PcName. Because ToXElement writes this
                // getter's value, a user without a friendly name is saved with PcName in
                // FriendlyName, and after loading that value counts as an explicit name.
                if (friendlyName_ == "")
                    return pcName_;
                else
                    return friendlyName_;
            }
            set
            {
                friendlyName_ = value;
                NotifyPropertyChanged("FriendlyName");
            }
        }

        public DateTime LastModifiedDate
        {
            get { return lastModifiedDate_; }
            set
            {
                lastModifiedDate_ = value;
                NotifyPropertyChanged("LastModifiedDate");
            }
        }



        public void LoadFromXElement(XElement sourceElement)
        {
            // PcName and LastModifiedDate must be present, since .Value is read from them
            // directly. A missing FriendlyName element clears the name instead.
            PcName = sourceElement.Element("PcName").Value;
            if (sourceElement.Element("FriendlyName") != null)
                FriendlyName = sourceElement.Element("FriendlyName").Value;
            else
                FriendlyName = "";
            // ParseExact with the invariant culture accepts only the layout ToXElement writes, so
            // any other date text throws.
            LastModifiedDate = DateTime.ParseExact(sourceElement.Element("LastModifiedDate").Value, "yyyy.MMM.dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        public XElement ToXElement(string elementName)
        {
            // Builds the date text by hand as a four-digit year, the invariant abbreviated month
            // name, then two-digit day, hour, minute and second. This is the layout
            // LoadFromXElement parses.
            XElement retElement = new XElement(elementName,
                                               new XElement("PcName", PcName),
                                               new XElement("FriendlyName", FriendlyName),
                                               new XElement("LastModifiedDate", string.Format("{0:d4}.{1:s}.{2:d2} {3:d2}:{4:d2}:{5:d2}", LastModifiedDate.Year, CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames[LastModifiedDate.Month - 1], LastModifiedDate.Day, LastModifiedDate.Hour, LastModifiedDate.Minute, LastModifiedDate.Second)));
            return retElement;
        }

        public static bool operator ==(MeterUser x, MeterUser y)
        {
            // Both operands must be non-null, since PcName is read from each of them.
            return x.PcName == y.PcName;
        }

        public static bool operator !=(MeterUser x, MeterUser y)
        {
            return x.PcName != y.PcName;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }
}
