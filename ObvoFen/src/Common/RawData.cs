using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;

namespace ObvoFen.Common
{
    /// <summary>
    /// Bytes are stored in a BitArray in reverse order, so bit 0 is the least significant bit of
    /// the last byte of ByteArray. Bit offsets count from that end, and byte indexes count from the
    /// front.
    /// </summary>
    public class RawData : INotifyPropertyChanged, IComparable
    {
        #region Constructors

        /// <summary>
        /// Default constructor;
        /// </summary>
		public RawData()
		{
			created_ = DateTime.Now;
		}

		/// <summary>
		/// Create a RawData object for a specific array of byte.
		/// </summary>
		/// <param name="data">Raw data structure. The bytes are ordered in the following way:
		/// LSB comes first</param>
		/// <example:>
		/// If you have 0x01 0x02 0x03, LSB is 0x01 and MSB is 0x03.
		/// This means:
		/// ByteArray[0] = 0x01
		/// ByteArray[1] = 0x02
		/// ByteArray[2] = 0x03
		/// </example:>
		public RawData(byte[] data)
		{
			ByteArray = data;
			created_ = DateTime.Now;
		}

		public RawData(byte[] data, int offset)
		{
			// Skip and Take clamp to the array, so an offset past the end gives an empty array
			// instead of throwing.
			ByteArray = data.Skip(offset).ToArray<byte>();
			created_ = DateTime.Now;
		}

		public RawData(byte[] data, int offset, int count)
		{
			ByteArray = data.Skip(offset).Take(count).ToArray<byte>();
			created_ = DateTime.Now;
		}

		public RawData(RawData data)
		{
			// This copies through the getter, which builds a new array, so the two instances do
			// not share bits. The creation time is not set here.
			ByteArray = data.ByteArray;
		}

		/// <summary>
		/// Create a RawData object from a string representing a rawData object
		/// </summary>
		/// <param name="hexString">string "1020" generates the RawData : 0x10 0x20</param>
		public RawData(string hexString)
		{
			// When the string is null, has an odd length or does not parse, the setter returns
			// without changing anything, and data_ stays null.
			HexString = hexString;
		}

		public RawData(int byteLen)
		{
			ByteArray = new byte[byteLen];
		}
        #endregion

        #region Properties

		/// <summary>
		/// Get length in byte of RawData structure.
		/// </summary>
		/// <remarks>Ex: RawData.Length = 2 means that the RawData structure covers 2Bytes (16 bits)</remarks>
		public int ByteLen
		{
			get { return byteLen_; }
			set
			{
				VerifyByteLenLock();
				byteLen_ = value;
				// Resizing clears every bit, and the old contents are not kept.
				data_ = new BitArray(byteLen_ * 8);
				NotifyPropertyChange("ByteArray");
			}
		}
		
		
		/// <summary>
		/// Get raw data in a hexadecimal string format.
		/// </summary>
		public string HexString
		{
			get
			{
				if((data_ == null) || (data_.Length==0))
				{
					return "";
				}

				byte[] ba = this.ByteArray;
				string result = "";
				for(int i = 0; i < ba.Length; i++)
				{
					result += string.Format("{0:X2}", ba[i]);
				}
				return result;
			}
			set
			{
				
				//sanity check
				if (data_ != null && this.HexString == value) return;
				if (value==null || value.Length % 2 != 0) return;

				try
				{
					byte[] res = new byte[value.Length/2];
				
					//set the new length
					if (byteLen_ != value.Length/2)
					{
						// The lock only blocks a change in length, so a locked buffer can still be
						// rewritten at the same length.
						VerifyByteLenLock();
					}

					//check with validator
					if (ValidationRequest != null)
					{
						RawDataValidationRequestArgs args 
							= new RawDataValidationRequestArgs() {RawData = new RawData(value)};
						ValidationRequest(this, args);
						if (!args.ValidationOk) return;
					}

					for(int i=0; i<value.Length; i+=2)
					{
						// Any parse failure is swallowed by the empty catch below, and the buffer
						// is left as it was.
						res[i/2] = byte.Parse(value.Substring(i,2), System.Globalization.NumberStyles.HexNumber);
					}
		
					//set the new values
					this.ByteArray = res;
					NotifyPropertyChange("HexString");
				}
				catch
				{
				
				}
			}
		}


		public bool ByteLenIsLocked
		{
			get;
			set;
		}

		/// <summary>
		/// Get raw data as byte array.
		/// </summary>
		public byte[] ByteArray
		{
			get
			{
				if((data_ == null) || (data_.Length==0))
				{
					// An empty buffer gives null, not an empty array, so callers must check for
					// null.
					return null;
				}
				byte[] result = new byte[data_.Length/8];
				byte[] reversed ;

				reversed = this.BitArrayToByteArray(data_) ;
				for(int i = 0; i < result.Length; i++)
				{
					// This undoes the reversal the setter applies. For 0x01 0x02 stored,
					// BitArrayToByteArray returns {0x02,0x01}, and this loop gives back
					// {0x01,0x02}.
					result[i] = reversed[result.Length-i-1];
				}

				return result;
			}
			set
			{
				//set the new length
				if (byteLen_ != value.Length)
				{
					VerifyByteLenLock();
				}

				//check with validator
				if (ValidationRequest != null)
				{
					RawDataValidationRequestArgs args 
						= new RawDataValidationRequestArgs() {RawData = new RawData(value)};
					ValidationRequest(this, args);
					if (!args.ValidationOk) return;
				}

				// A null value throws a NullReferenceException at the length check above, before
				// anything is changed.
				byteLen_ = value.Length;
				byte[] temp = new byte[byteLen_];
				for(int i=0; i<temp.Length; i++)
				{ 
					// Reversing puts the last byte in the BitArray's low bits. For {0x10,0x20},
					// temp becomes {0x20,0x10}, so bit 0 is the LSB of 0x20.
					temp[i] = value[byteLen_-i-1];
				}
				data_ = new BitArray(temp);
				NotifyPropertyChange("ByteArray");
			}
		}

		/// <summary>
		/// Indexer
		/// </summary>
		/// <param name="index">index (0 to byteLen -1)</param>
		/// <returns>The byte pointed by index within the RawData</returns>
		public byte this[int index]
		{
			get
			{
				// The getter does not check the range. An out-of-range index makes GetValue return
				// 0 when its range check fails.
				return (byte)GetValue(ByteIndex2BitOffset(index), 8);
			}
			set
			{
				if (index < 0 || index >= byteLen_)
				{
					throw new Exception("Invalid index");
				}
				// Index 0 is the first byte of ByteArray, which is stored in the highest bits.
				SetValue(ByteIndex2BitOffset(index), 8, (int)value);
			}
		}
		#endregion

		public static RawData Reverse(RawData rawData)
		{
			return Reverse(rawData.HexString);
		}

		public static RawData Reverse(string hexString)
		{
			RawData result = new RawData();
			// This walks the hex pairs backwards. For "A1B2C3" it gives "C3B2A1". An odd-length
			// string drops its first character.
			for(int i = hexString.Length - 2; i >= 0; i -= 2)
			{
				result.Add(hexString.Substring(i, 2));
			}
			return result;
		}

		/// <summary>
		/// Set specific raw data bits with value given as uint
		/// </summary>
		/// <param name="bitOffset">Position where data must be inserted (starting from bit 0, lsb of raw data)</param>
		/// <param name="bitLen">length of data to be inserted in bits</param>
		/// <param name="value">value to be inserted</param>
		public void SetValue(int bitOffset, int bitLen, uint value)
		{
			//convert the value in BitArray
			BitArray temporary = new BitArray(BitConverter.GetBytes(value));

			string oldHexString = this.HexString;
			if (ValidationRequest != null)
			{
				// The validator sees a copy with the change already applied, and this instance
				// stays untouched until the change is approved.
				RawData rawData = new RawData(HexString);
				RawDataValidationRequestArgs args = new RawDataValidationRequestArgs() {RawData = rawData};
				rawData.SetValue(bitOffset, bitLen, value);

				ValidationRequest(this, args);
				if (!args.ValidationOk) return;
			}

			DumpBinary();

			//change the bits at the right position within the raw data
			for(int i=0; i<bitLen;i++)
			{
				// bitOffset+bitLen must fit within data_.Length or Set throws. A bitLen over 32
				// also throws, because temporary holds only 32 bits.
				data_.Set(i+bitOffset, temporary.Get(i));
			}

			DumpBinary();

			//notify property has changed
			if (oldHexString != this.HexString)
			{
				NotifyPropertyChange("Value");
				NotifyPropertyChange("HexString");
				NotifyPropertyChange("ByteArray");
			}
		}

		/// <summary>
		/// Set specific raw data bits with value given as int
		/// </summary>
		/// <param name="bitOffset">Position where data must be inserted (starting from bit 0, lsb of raw data)</param>
		/// <param name="bitLen">length of data to be inserted in bits</param>
		/// <param name="value">value to be inserted</param>
		public void SetValue(int bitOffset, int bitLen, int value)
		{
			/* In java, when we pass an int as a argument and the method 
			 * is waiting for a uint, the value is automatically converted to a uint.
			 * In .NET this is not performed. Therefore, a copy of the initial
			 * method is necessary to avoid casting to uint in several places
			 */
			this.SetValue(bitOffset, bitLen, (uint)value);
		}

		/// <summary>
		/// Set specific raw data bits with value given as long
		/// </summary>
		/// <param name="bitOffset">Position where data must be inserted (starting from bit 0, lsb of raw data)</param>
		/// <param name="bitLen">length of data to be inserted in bits</param>
		/// <param name="value">value to be inserted</param>
		public void SetValue(int bitOffset, int bitLen, long value)
		{
			// Only the low 32 bits of the long are kept.
			SetValue(bitOffset, bitLen, (uint)value);
		}

		/// <summary>
		/// Set specific raw data bits with value given as string
		/// </summary>
		/// <param name="bitOffset">Position where data must be inserted (starting from bit 0, lsb of raw data)</param>
		/// <param name="bitLen">length of data to ber inserted in bits</param>
		/// <param name="value">value to be inserted</param>
		public void SetValue(int bitOffset, int bitLen, string value)
		{
			this.SetValue(bitOffset, bitLen, value, ' ');
		}

		/// <summary>
		/// Set specific raw data bits with value given as string
		/// </summary>
		/// <param name="bitOffset">Position where data must be inserted (starting from bit 0, lsb of raw data)</param>
		/// <param name="bitLen">length of data to ber inserted in bits</param>
		/// <param name="value">value to be inserted</param>
		/// <param name="padChar">character to use for padding when string is shorter than source value.</param>
		public void SetValue(int bitOffset, int bitLen, string value, char padChar)
		{
			// Only whole bytes are written. For bitLen 20, 2 characters are written and the
			// remaining 4 bits are left alone.
			int byteLen = bitLen / 8;
			char[] temp = new char[byteLen];
			for(int i = 0; i < value.Length && i < byteLen; i++)
			{
				temp[i] = value[i];
			}
			for(int i = value.Length; i < byteLen; i++)
			{
				temp[i] = padChar;
			}

			// This reversal puts the first character in the highest byte of the field, so it reads
			// in order through ByteArray.
			Array.Reverse(temp);
			
			for(int i = 0; i < byteLen; i++)
			{
				this.SetValue(bitOffset + i * 8, 8, (int)temp[i]);
			}
		}

		#region GetValue (int=>long=>string)

		/// <summary>
		/// Get raw data value in int format
		/// </summary>
		/// <remarks>The data cannot exceed 32 bits.</remarks>
		/// <param name="bitOffset">Bit position where data must be read, (0 is LSB of raw data.)</param>
		/// <param name="bitLen">Data length in bits</param>
		/// <returns>Raw data value</returns>
		public int GetValue(int bitOffset, int bitLen)
		{
			BitArray temporary = new BitArray(32);

			// An out-of-range request returns 0, which looks the same as a stored zero.
			if (bitOffset+bitLen > data_.Length) return 0;

			for(int i = 0; i < bitLen; i++)
			{
				temporary.Set(i, data_.Get(i+bitOffset));
			}

			byte[] b = BitArrayToByteArray(temporary);
			// Bits above bitLen stay zero, so no sign extension happens. An 8-bit 0xFF reads as
			// 255, and only a full 32-bit read can be negative.
			return BitConverter.ToInt32(b, 0);
		}

		/// <summary>
		/// Get raw data value in int format
		/// </summary>
		/// <remarks>The data cannot exceed 32 bits.</remarks>
		/// <param name="bitOffset">Bit position where data must be read, (0 is LSB of raw data.)</param>
		/// <param name="bitLen">Data length in bits</param>
		/// <returns>Raw data value</returns>
		public uint GetUInt32Value(int bitOffset, int bitLen)
		{
			BitArray temporary = new BitArray(32);

			if (bitOffset+bitLen > data_.Length) return 0;

			for(int i = 0; i < bitLen; i++)
			{
				temporary.Set(i, data_.Get(i+bitOffset));
			}

			byte[] b = BitArrayToByteArray(temporary);
			return BitConverter.ToUInt32(b, 0);
		}

		/// <summary>
		/// Get raw data value as string (8bits wide)
		/// </summary>
		/// <param name="bitOffset">Bit position where data must be read, (0 is LSB of raw data.)</param>
		/// <param name="bitLen">Data length in bits</param>
		/// <returns>Raw data value</returns>
		public string GetStringValue(int bitOffset, int bitLen)
		{
			int byteLen = bitLen / 8;
			string result = "";
			for(int i = 0; i < byteLen; i++)
			{
				int ascii = GetValue(bitOffset + i * 8, 8);
				// Prepending undoes the storage order. The low byte holds the last character.
				result = Convert.ToChar(ascii) + result;
			}
			return result;
		}

		public void SetStringValue(int bitOffset, int bitLen, string value)
		{
			int byteLen = bitLen / 8;
			for(int i = 0; i < byteLen; i++)
			{
				// A value shorter than byteLen throws IndexOutOfRangeException, and there is no
				// padding here.
				this.SetValue(bitOffset + i * 8, 8, Convert.ToInt32(value[byteLen - i - 1]));
			}
		}
		#endregion

		public void SetBitValue(int bitOffset, bool value)
		{
			SetValue(bitOffset, 1, Convert.ToInt32(value));
		}

		public bool GetBitValue(int bitOffset)
		{
			return Convert.ToBoolean(GetValue(bitOffset, 1));
		}

		public RawData GetRange(int startPos, int len)
		{
			// startPos and len count in bytes from the front of ByteArray.
			if(startPos+len > byteLen_)
			{
				Console.WriteLine("RawData.GetRange() Invalid range ! ");
				Console.WriteLine("ByteLen = " + ByteLen);
				throw new Exception("RawData.GetRange -> Invalid range.");
			}
			
			byte[] result = new byte[len];
			byte[] data = ByteArray;

			for(int i = 0; i < len; i++)
			{
				result[i] = data[startPos + i];
			}

			return new RawData(result);
		}


		public void Add(RawData data)
		{
			if (data != null) this.Add(data.HexString);
		}

		public void Add(string/*Hexa!*/ hexString)
		{
			// Appending goes through the HexString setter, so it runs the lock check and validator
			// and follows its silent rejection rules.
			this.HexString += hexString;
			NotifyPropertyChange("HexString");
		}
		public void Add(byte @byte)
		{
			this.Add(string.Format("{0:X02}", @byte));
		}

        protected void DumpBinary()
		{
		}

        //I had to implement this!!!
        protected byte[] BitArrayToByteArray(BitArray bits)
        {            
            // Any partial trailing byte rounds up. 12 bits give 2 bytes. Bit 0 of the array
            // becomes the LSB of bytes[0].
            int len = bits.Length / 8;
            if (bits.Length % 8 > 0) len++;
            byte[] bytes = new byte[len];
            
            byte curr = 0;
            byte bit = 1;
            
            int i = 0;
            for (int counter = 0; counter < bits.Length; counter++)
            {
                if (bits[counter]) curr += bit;

                // The final partial byte is never stored, because a byte is written only after
                // every 8th bit.
                if ((counter+1) % 8 == 0)
                {
                    //put the current byte
                    bytes[i++] = curr;
                    curr = 0;
                    bit = 1;
                }
                else
                {
                    bit *= 2;//shift the current bit
                }                 
            }

            return bytes;            
        }

       
        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChange(string propName)
        {
            if(PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propName));
            }
        }
        #endregion

        #region Events

        #region ValidationRequest

		public event ValidationRequestEventHandler ValidationRequest;
		public delegate void ValidationRequestEventHandler(
			Object sender, RawDataValidationRequestArgs e);

        #endregion
        #endregion

        #region  ByteLen lock

		private void VerifyByteLenLock()
		{
			if(ByteLenIsLocked)
			{
				throw new InvalidOperationException("ByteLen is locked");
			}
		}
		
		#endregion

		#region utilities

		private int ByteIndex2BitOffset(int byteIndex)
		{
			return (byteLen_ - byteIndex - 1) * 8;
		}

		public void SetBitRange(RawData source, int bitOffset, int bitLen)
		{
			for(int i=bitOffset; (i<bitOffset+bitLen) && (i<ByteLen*8); i++)
			{
				SetBitValue(i, source.GetBitValue(i));
			}
		}
		#endregion

        #region Comparison
        public int CompareTo(Object obj)
        {
            RawData rd = obj as RawData;

            // A non-RawData argument makes rd null and throws.
            return HexString.CompareTo(rd.HexString);
        }
        #endregion

        #region Data Members
        protected int byteLen_;             //length in byte of the data
		protected BitArray data_ ;			//data bits contained in the object
        private DateTime created_;          //instance creation time
        #endregion
	}

    public static class ExceptionExtender
    {
        public static System.Xml.Linq.XElement ToXml(this System.Runtime.InteropServices.COMException ex)
        {
            System.Xml.Linq.XElement result = new System.Xml.Linq.XElement("Exception",
                new System.Xml.Linq.XElement("Date", System.DateTime.Now.ToShortDateString()),
                new System.Xml.Linq.XElement("Time", DateExtender.ToLogTimeFormat(System.DateTime.Now)),
                new System.Xml.Linq.XElement("ErrorCode", ex.ErrorCode),
                new System.Xml.Linq.XElement("Message", ex.Message)
            );

            if (ex.InnerException != null)
            {
                // This recursion can reach the Exception overload below for the inner exception,
                // because of overload resolution on its static type.
                result.Add(ToXml(ex.InnerException));
            }

            return result;
        }

        public static System.Xml.Linq.XElement ToXml(this System.Exception ex)
        {
            System.Xml.Linq.XElement result = new System.Xml.Linq.XElement("Exception",
                new System.Xml.Linq.XElement("Date", System.DateTime.Now.ToShortDateString()),
                new System.Xml.Linq.XElement("Time", DateExtender.ToLogTimeFormat(System.DateTime.Now)),
                new System.Xml.Linq.XElement("Message", ex.Message),
                new System.Xml.Linq.XElement("CallStack", ex.StackTrace)
            );

            if (ex.InnerException != null)
            {
                result.Add(ToXml(ex.InnerException));
            }

            return result;
        }
    }
}
