/*
 * Presents a bit range of a RawData buffer as an indexed array of byte, short or int items, and
 * also as one hex string. Items are read and written through RawData.GetValue and SetValue at
 * offsets counted back from the end of the range, so index 0 holds the highest bits. Writes
 * through the indexer raise PropertyChanged named "RawVector", and so does any change in the
 * RawData itself. The HexString setter parses the text item by item and stores each item through
 * the indexer.
 */
#region

using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
#endregion

namespace ObvoFen.Common
{
    public class RawVector<T> : INotifyPropertyChanged where T : IConvertible
    {
        /// <summary>
        /// Shared buffer: other views of the same RawData see writes made here.
        /// </summary>
        private RawData rawData_;
        /// <summary>
        /// First bit of this vector's range inside the RawData.
        /// </summary>
        private int     bitOffset_;
        private int     bitLen_;
        /// <summary>
        /// Width in bits of one item; bitLen_ / itemBitSize_ gives the item count.
        /// </summary>
        private int     itemBitSize_;

        public RawVector(ref RawData rawData, int bitOffset, int bitLen, int itemBitSize)
        {
            rawData_            = rawData;
            // Subscribing here forwards changes made to the RawData from elsewhere as "RawVector"
            // changes of this vector.
            rawData_.PropertyChanged += rawData__PropertyChanged;
            bitOffset_          = bitOffset;
            bitLen_             = bitLen;
            itemBitSize_        = itemBitSize;
        }

        void rawData__PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The RawData's property name is ignored; every change is reported under the single
            // name "RawVector".
            NotifyPropertyChange("RawVector");
        }

        public T this[int index]
        {
            get 
            {
                int rawValue;
                T   result;
                Type type = typeof(T);

                // GetValue returns an int, and the switch narrows it to T by T's full type name;
                // the cast goes through Object because a generic T cannot be cast directly from
                // byte or short.
                rawValue = rawData_.GetValue(CalculateItemBitOffset(index), itemBitSize_);

                switch(type.FullName)
                {
                    case "System.Byte":
                        // The cast keeps only the low 8 bits, so a raw value of 0x1FF would come
                        // back as 0xFF.
                        result = (T)(Object)(byte)rawValue;
                        break;

                    case "System.Int16":
                        result = (T)(Object)(short)rawValue;
                        break;
     
                    case "System.Int32":
                        result = (T)(Object)(Int32)rawValue;
                        break;

                    default:
                        // Other IConvertible types such as long pass the generic constraint but
                        // are rejected here, at read time rather than at construction.
                        throw new Exception("Invalid template <T> type");

                }
     
                return result;
            }

            set 
            {
                // Convert.ToInt32 widens the item to an int for storage and throws
                // OverflowException if the value does not fit.
                rawData_.SetValue(CalculateItemBitOffset(index), itemBitSize_, Convert.ToInt32(value));
                NotifyPropertyChange("RawVector");
            }
        }

        private int CalculateItemBitOffset(int index)
        {
            // Example: with bitOffset 0, bitLen 32 and itemBitSize 8, index 0 maps to offset 24
            // and index 3 maps to offset 0.
            return (bitOffset_ + bitLen_ - ((index + 1) * itemBitSize_));
        }
     
        public int ByteLen
        {
            get
            {
                // Integer division drops partial bytes, so a 12-bit range reports 1.
                return bitLen_ / 8;
            }
        }

        public string HexString
        {
            set 
            {
                Type    type = typeof(T);

                // The text must hold exactly two hex digits per byte; a 4-byte range needs 8
                // characters, such as "0A0B0C0D".
                if (value.Length != ByteLen * 2)
                {
                    throw new Exception("Invalid ByteLen <T> type");
                }
                else
                {
                    // The loop runs once per item, and each pass raises a change notification
                    // through the indexer.
                    for (int index = 0; index < bitLen_ / itemBitSize_; index++)
                    {
                        switch(type.FullName)
                        {
                            case "System.Byte":
                                // The substring positions assume the item width matches T: 2
                                // characters per byte item, 4 per Int16 and 8 per Int32.
                                this[index] = (T)(Object)(byte.Parse(
                                                    value.Substring(index * 2, 2), 
                                                    System.Globalization.NumberStyles.HexNumber));
                                break;

                            case "System.Int16":
                                // Parsing with HexNumber reads the digits as two's complement, so
                                // "FFFF" becomes -1 and the getter prints it back as "FFFF".
                                this[index] = (T)(Object)(Int16.Parse(
                                                    value.Substring(index * 4, 4), 
                                                    System.Globalization.NumberStyles.HexNumber));
                                break;

                            case "System.Int32":
                                this[index] = (T)(Object)(Int32.Parse(
                                                    value.Substring(index * 8, 8), 
                                                    System.Globalization.NumberStyles.HexNumber));
                                break;

                            default:
                                throw new Exception("Invalid template <T> type");
                       }
                    }
                }
            }
            get
            {
                string  result  = "";
                string  format  = "";
                Type    type    = typeof(T);

                // Items are appended in index order, so the highest bits come first; byte items
                // 0x0A and 0x0B give "0A0B".
                for (int index = 0; index < bitLen_ / itemBitSize_; index++)
                {
                    switch(type.FullName)
                    {
                        case "System.Byte":
                            format = "{0:X02}";
                            break;

                        case "System.Int16":
                            format = "{0:X04}";
                            break;
     
                        case "System.Int32":
                            format = "{0:X08}";
                            break;

                        default:
                            throw new Exception("Invalid template <T> type");
                    }

                    result += String.Format(format, this[index]);
                }

                return result;
            }
        }

        #region INotifyPropertyChanged event
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChange(string propertyName)
        {
            // The event is raised only when it has subscribers.
            if(PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

    }
        
}
