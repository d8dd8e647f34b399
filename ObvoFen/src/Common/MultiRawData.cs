using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvoFen.Common
{
    /// <summary>
    /// MultiRawData
    /// </summary>
    public class MultiRawData : System.ComponentModel.INotifyPropertyChanged
    {
        // A no. of RawData items
        protected RawData[] rawDataList_;

        /// <summary>
        /// Validation request event
        /// </summary>
        public event ValidationRequestEventHandler ValidationRequest;

        /// <summary>
        /// Validation request event handler (multicast delegate)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public delegate void ValidationRequestEventHandler(object sender, RawDataValidationRequestArgs e);

        /// <summary>
        /// MultiRawData constructor
        /// </summary>
        public MultiRawData()
        {
        }

        /// <summary>
        /// MultiRawData constructor
        /// </summary>
        /// <param name="rawDataList"></param>
        public MultiRawData(RawData[] rawDataList)
        {
            rawDataList_ = rawDataList;
        }

        /// <summary>
        /// RawDataList
        /// </summary>
        public RawData[] RawDataList
        {
            get { return rawDataList_; }
            set { rawDataList_ = value; }
        }

        /// <summary>
        /// ByteLen
        /// </summary>
        public int ByteLen
        {
            // Zero when there is no list.
            get { return rawDataList_ != null ? rawDataList_.Sum(f => f.ByteLen) : 0; }
        }

        /// <summary>
        /// HexString
        /// </summary>
        public string HexString
        {
            get 
            {
                if (rawDataList_ == null) return "";
                
                // Item hex strings are joined in list order. For example, "0A" and "1B2C" give
                // "0A1B2C".
                return rawDataList_.Aggregate((x,y) => new RawData(x.HexString + y.HexString)).HexString;
            }

            set
            {
                // && binds before ||, so the equality check runs only when the list exists. Null
                // or odd-length text returns here with no change and no error.
                if (rawDataList_ != null && HexString == value || value == null || value.Length % 2 != 0) return;

                // Text must hold exactly two hex characters per byte across all items. For
                // example, items of 2 and 3 bytes need 10 characters.
                if (value.Length != ByteLen * 2) throw new Exception("Hex String Lenght mismatch");
                // An item ignores text that does not parse, so the whole text is checked before any
                // item is changed.
                if (new RawData(value).ByteLen != ByteLen) throw new FormatException("Hex String is not hexadecimal");

                try
                {
                    int indx = 0;
                    // allocate HEX chars between byte items
                    for (int i = 0; i < rawDataList_.Length; i++)
                    {
                        // Each item takes the next ByteLen*2 characters in list order. For
                        // example, items of 1 and 2 bytes split "0A1B2C" into "0A" and "1B2C".
                        rawDataList_[i].HexString = value.Substring(indx, rawDataList_[i].ByteLen * 2);
                        indx = indx + rawDataList_[i].ByteLen*2;
                    }
                    NotifyPropertyChange("HexString");
                }
                catch (Exception ex)
                {
                    // A failure here is logged and swallowed. Items already assigned keep their
                    // new text, and no change is notified.
                    Console.WriteLine("MultiRawData.HexString (set) value = {0}, exception message={1}", value, ex.Message);
                }
            }
        }

        /// <summary>
        /// ByteLenIsLocked - True if all items are locked
        /// </summary>
        public bool ByteLenIsLocked
        {
            // All() is true for an empty array, so an empty list reports locked.
            get { return rawDataList_ != null ? rawDataList_.All(f => f.ByteLenIsLocked) : false; }
            set { if (rawDataList_ != null) foreach (RawData item in rawDataList_) item.ByteLenIsLocked = value; }
        }

        /// <summary>
        /// ByteArray
        /// </summary>
        public byte[] ByteArray
        {
            get 
            {
                // Returns null rather than an empty array when there are no bytes.
                if (rawDataList_ == null || ByteLen == 0) return null;

                // allocate data array
                byte[] data = new byte[rawDataList_.Sum(f => f.ByteLen)];
                // fill up array from all items
                int i = 0;
                foreach(RawData item in rawDataList_)
                {
                    item.ByteArray.CopyTo(data, i);
                    i += item.ByteLen; 
                }

                return data;
            }

            set
            {
                // A length change is allowed only when not every item is locked. The same length
                // skips this check.
                if (ByteLen != value.Length) VerifyByteLenLock();

                // Subscribers see the whole incoming value as one RawData and can veto it. With no
                // subscriber, the value is always taken.
                if (ValidationRequest != null)
                {
                    RawDataValidationRequestArgs valArgs = new RawDataValidationRequestArgs();
                    valArgs.RawData = new RawData(value);
                    ValidationRequest(this, valArgs);  // raise the event

                    if (!valArgs.ValidationOk) return;
                }

                // fill up array from all items
                int i = 0;
                for (int n = 0; n < rawDataList_.Length; n++)
                {
                    // take out needed no. of bytes from "value" array
                    byte[] byteArray = new byte[rawDataList_[n].ByteLen];
                    // Slices value in list order by each item's ByteLen. Array.Copy throws if
                    // value is shorter than ByteLen.
                    Array.Copy(value, i, byteArray, 0, rawDataList_[n].ByteLen);
                    rawDataList_[n].ByteArray = byteArray;
                    i += rawDataList_[n].ByteLen;
                }
                NotifyPropertyChange("ByteArray");
            }
        }

        /// <summary>
        /// RawData index (indxer)
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public Byte this[int index]
        {
            get 
            {
                int ix = index;
                // Walks the items, subtracting each length. For example, with lengths 2 and 3,
                // index 3 reads byte 1 of the second item.
                foreach (RawData item in rawDataList_)
                {
                    if (ix < item.ByteLen)
                        return item[ix];
                    ix -= item.ByteLen;
                }
                throw new IndexOutOfRangeException();
            }

            set
            {
                if (index < 0 || index >= ByteLen)
                    throw new IndexOutOfRangeException();

                int ix = index;
                foreach (RawData item in rawDataList_)
                {
                    if (ix < item.ByteLen)
                    {
                        item[ix] = value;
                        break;
                    }
                    ix -= item.ByteLen;

                }
            }
        }

        /// <summary>
        /// PropertyChanged (event)
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// NotifyPropertyChange (method)
        /// </summary>
        /// <param name="propertyName"></param>
        protected void NotifyPropertyChange(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Verify ByteLenLock method (throws exception if is not locked)
        /// </summary>
        private void VerifyByteLenLock()
        {
            if (ByteLenIsLocked)
                throw new InvalidOperationException("ByteLen is locked");
        }
    }
}
